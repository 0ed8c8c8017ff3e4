/*
 * Describes a track file by id, name, size in bytes and full path. It has no checksum, so on its
 * own it cannot show whether a local copy differs.
 */
using System.Runtime.Serialization;

namespace Aria.Player
{
    /// <summary>
    /// A serializable type to represent the data structure of a
    /// TrackFile - an instance of the file that the player plays.
    /// </summary> 
    [DataContract]
    public class TrackFileDC
    {
        [DataMember]
        public int m_id;
        
        [DataMember]
        public string m_name;

        /// <summary>
        /// File size in bytes. C# allows sizes up to two gigabytes.
        /// </summary>
        [DataMember]
        public int m_size;
        
        [DataMember]
        public string m_fullPath;
    }
} 
