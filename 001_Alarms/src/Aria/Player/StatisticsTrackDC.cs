/*
 * Records one played playlist song as its start time, the track file id and a free-text comment,
 * for the play statistics.
 */
using System;
using System.Runtime.Serialization;

namespace Aria.Player
{
    /// <summary>
    /// A serializable type to represent the data structure of an
    /// object StatisticsTrack (evidence of a playlist song).
    /// </summary> 
    [DataContract]
    public class StatisticsTrackDC
    {
        [DataMember]
        public DateTime m_startTime;
        
        [DataMember]
        public int m_trackFileId;
        
        [DataMember]
        public string m_trackComment;
    }
} 
