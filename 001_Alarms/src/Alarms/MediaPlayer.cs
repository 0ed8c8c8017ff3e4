/*
 * Opens cached files as BassAudioPlayer playback slots and forwards play, ducked-play and release
 * calls to that player. Files over 20 MiB are handed over by path; smaller ones are read whole,
 * decrypted with Cipher and loaded from memory. Failures return a null slot and a message in the
 * out string.
 */
using System;
using System.IO;
using ManagedBass;

namespace Alarms
{
    /// <summary>
    /// Otvaranje i puštanje fajlova iz keša preko BassAudioPlayer-a.
    /// </summary>
    static class MediaPlayer
    {
        /// <summary>
        /// Fade length passed to PlayJingle for ducked playback.
        /// </summary>
        public const int UtisajMs = 2000; // 2sec
        /// <summary>
        /// 20 × 1024 × 1024 = 20,971,520 bytes; files larger than this are not decrypted here.
        /// </summary>
        public const long VelikiFajl = 20 * 1024 * 1024;

        public static volatile int FadeMs;
        public static volatile int IzvorMuzike;

        /// <summary>Otvara fajl iz keša: veliki fajl direktno s diska, ostale dešifrovane u memoriji.</summary>
        public static PlaybackSlot OpenChannelFile(int fileId, out string greska)
        {
            greska = null;
            var putanja = FileCache.Instance?.GetPath(fileId);
            // A missing cache entry and a missing file both give the same error.
            if (putanja == null || !File.Exists(putanja)) { greska = ha.Messages.DZ(); return null; }

            long velicina = 0;
            // If the size can't be read it stays 0, so the memory path runs and reports any read
            // error itself.
            try { velicina = new FileInfo(putanja).Length; } catch { }
            if (velicina > VelikiFajl) return BassAudioPlayer.Instance.LoadFromFile(putanja, out greska, fileId, $"{ha.Messages.Dz()}{fileId}");

            byte[] podaci;
            try { podaci = Cipher.Decrypt(System.IO.File.ReadAllBytes(putanja)); }
            catch (Exception greskaIO)
            {
                greska = $"{ha.Messages.at()}{greskaIO.GetBaseException().Message}";
                // The error is logged and also returned through greska.
                Log.LogException($"{ha.Messages.dA()}{fileId}{ha.Messages.p()}{greska}", null);
                return null;
            }
            return BassAudioPlayer.Instance.LoadFromMemory(podaci, out greska, fileId, $"{ha.Messages.Dz()}{fileId}");
        }

        /// <summary>Pušta od zadane pozicije uz FadeMs.</summary>
        public static bool PlayWithFade(PlaybackSlot fajl, int offsetMs, double ukupnoMs, out string greska) => BassAudioPlayer.Instance.PlayFromPosition(fajl, offsetMs, FadeMs, ukupnoMs, out greska);
        public static bool PlayDucked(PlaybackSlot fajl, int offsetMs, out string greska) => BassAudioPlayer.Instance.PlayJingle(fajl, offsetMs, UtisajMs, out greska);

        public static void Release(PlaybackSlot fajl) => BassAudioPlayer.Instance.ReleaseStream(fajl);

        public static bool MuzikaSvira => BassAudioPlayer.Instance.MuzikaSvira;
    }
}
