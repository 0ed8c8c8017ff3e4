/*
 * Defines the channel records: a play record for each channel track played, and a named, ordered
 * schedule. The schedule is a list of items, and each item maps a day and a minute range to a
 * channel id.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Aria.Player
{
    /// <summary>
    /// Evidence of one played channel track.
    /// </summary>
    [DataContract]
    public class KanalStatistikaDC
    {
        [DataMember]
        public Int32 m_kanalId;

        [DataMember]
        public DateTime m_startTime;

        [DataMember]
        public Int32 m_trackFileId;

        [DataMember]
        public Boolean m_uspjeh;

        /// <summary>
        /// Free text stored next to the m_uspjeh flag of the same play.
        /// </summary>
        [DataMember]
        public String m_komentar;

        /// <summary>The mode with which the channel was played.</summary>
        [DataMember]
        public String m_mod;
    }

    /// <summary>
    /// Channel schedule.
    /// </summary>
    [DataContract]
    public class KanalSemaDC
    {
        [DataMember]
        public Int32 m_semaId;

        [DataMember]
        public String m_naziv;

        [DataMember]
        public String m_opis;

        [DataMember]
        public Int32 m_status;

        [DataMember]
        public Int32 m_redoslijed;

        /// <summary>
        /// After deserialization this list can be null when the sender left it out, so readers must
        /// check before iterating.
        /// </summary>
        [DataMember]
        public List<KanalSemaStavkaDC> m_stavke;
    }

    /// <summary>
    /// One item of the schedule - day, range of minutes, channel.
    /// </summary>
    [DataContract]
    public class KanalSemaStavkaDC
    {
        [DataMember]
        public Int32 m_dan;

        /// <summary>
        /// m_odMin and m_doMin are plain minute counts. This record does not check their order or
        /// range, so a reader must not assume either.
        /// </summary>
        [DataMember]
        public Int32 m_odMin;

        [DataMember]
        public Int32 m_doMin;

        [DataMember]
        public Int32 m_kanalId;
    }
}
