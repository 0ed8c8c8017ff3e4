/*
 * Holds one playback handle with its length in seconds, the file id, a description and a played
 * flag.
 */
namespace Alarms
{
    internal sealed class PlaybackSlot
    {
        public int Handle;
        public double TrajanjeSek;
        public int FileId;
        public string Opis;
        internal bool Pusten;
    }
}
