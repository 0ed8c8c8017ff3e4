/*
 * Describes a playable track file by id, name, byte size, full path and checksum text. It differs
 * from TrackFileDC only by the added m_md5, and it performs no checks of its own.
 */
using System;
using System.Runtime.Serialization;

namespace Aria.Player
{
    /// <summary>
    /// A serializable type to represent the data structure of a
    /// TrackFile - an instance of the file that the player plays.
    /// </summary> 
    [DataContract]
    public class NewTrackFileDC
    {
        [DataMember]
        public Int32 m_id;

        [DataMember]
        public string m_name;

        /// <summary>
        /// File size in bytes. C# allows sizes up to two gigabytes.
        /// </summary>
        [DataMember]
        public Int32 m_size;

        [DataMember]
        public string m_fullPath;

        /// <summary>
        /// Checksum of the file.
        /// </summary>
        [DataMember]
        public string m_md5;
    }
}
