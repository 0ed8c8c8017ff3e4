/*
 * One playlist entry: the moment a track starts and the id of the track file it plays.
 */
using System;
using System.Runtime.Serialization;

namespace Aria.Player
{
    /// <summary>
    /// One track of a playlist - start time and file.
    /// </summary>
    [DataContract]
    public class PlaylistTrackDC
    {
        [DataMember]
        public DateTime m_startTime;

        [DataMember]
        public int m_trackFileId;
    }
}
