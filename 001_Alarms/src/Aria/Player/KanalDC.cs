/*
 * Describes one channel offered to a player: how it is shown and ordered, whether it is the
 * default, when it is available and where its stream is. All values are plain text, numbers or
 * flags with no logic attached.
 */
using System;
using System.Runtime.Serialization;

namespace Aria.Player
{
    /// <summary>
    /// A serializable type to represent the data structure of a
    /// channel.
    /// </summary> 
    [DataContract]
    public class KanalDC
    {
        [DataMember]
        public Int32 m_kanalId;

        [DataMember]
        public Int32 m_kanalPlayerId;

        [DataMember]
        public String m_naziv;

        [DataMember]
        public String m_opis;

        [DataMember]
        public String m_slika;

        [DataMember]
        public Int32 m_redoslijed;

        [DataMember]
        public Boolean m_podrazumijevani;

        [DataMember]
        public Int32 m_status;

        /// <summary>
        /// The start and end of the time window are strings, and the type fixes no format, so
        /// parsing and validation fall to the reader.
        /// </summary>
        [DataMember]
        public String m_vrijemeOd;

        [DataMember]
        public String m_vrijemeDo;

        [DataMember]
        public String m_streamUrl;

        [DataMember]
        public Boolean m_besplatan;
    }

}
