/*
 * One track of a NewPlaylistDC: start time, track file id and a per-track volume. Like its
 * playlist, it is marked both Serializable and DataContract.
 */
using System;
using System.Runtime.Serialization;

namespace Aria.Player
{
    /// <summary>
    /// A serializable type to represent the data structure of a
    /// playlist track.
    /// </summary> 
    [Serializable]
    [DataContract]
    public class NewPlaylistTrackDC
    {
        [DataMember]
        public DateTime m_startTime;

        [DataMember]
        public Int32 m_trackFileId;

        [DataMember]
        public Int32 m_trackVolume;
    }
}
