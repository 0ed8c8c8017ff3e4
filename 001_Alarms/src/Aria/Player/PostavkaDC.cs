/*
 * Carries one station setting as a text key and text value, together with when the value changed
 * and from which source.
 */
using System;
using System.Runtime.Serialization;

namespace Aria.Player
{
    /// <summary>
    /// Setting of a station - key, value, time and source of the change.
    /// </summary>
    [DataContract]
    public class PostavkaDC
    {
        [DataMember] public string   m_kljuc;
        /// <summary>
        /// The value is always text, whatever its meaning, so the reader must parse it.
        /// </summary>
        [DataMember] public string   m_vrijednost;
        [DataMember] public DateTime m_izmijenjeno;
        /// <summary>Source of the change - AuditLog.Uredjaj (the device itself) or an outside source.</summary>
        [DataMember] public string   m_izvor;
        [DataMember] public bool     m_korisnikMijenja;
    }
}
