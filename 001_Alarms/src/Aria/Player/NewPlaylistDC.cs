/*
 * Describes a playlist as a fade time and a list of tracks. Each track carries a start time, a
 * file id and its own volume. The class has no logic.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Aria.Player
{
    /// <summary>
    /// A serializable type to represent the data structure of a
    /// playlist - an object instance (of tracks).
    /// </summary> 
    [Serializable]
    [DataContract]
    public class NewPlaylistDC
    {
        [DataMember]
        public Int32 m_fadeTime;

        [DataMember]
        public List<NewPlaylistTrackDC> m_tracks;

    }
}
