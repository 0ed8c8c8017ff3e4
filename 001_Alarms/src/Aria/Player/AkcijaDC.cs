/*
 * Holds one recorded player action for data-contract exchange. AuditLog.ReadRecent fills it from
 * one stored line, and there m_uspjeh is true whenever the stored flag field differs from
 * Messages.q().
 */
using System;
using System.Runtime.Serialization;

namespace Aria.Player;

/// <summary>
/// Evidencijalna akcija playera - zapis playerove vlastite radnje.
///
/// Izvori (m_izvor): AuditLog.Uredjaj (player sam), AuditLog.Web (udaljena
/// web kontrola), AuditLog.Cc (Control Center), AuditLog.Sistem. Polje je
/// string (ne enum).
/// </summary>
[DataContract]
public class AkcijaDC
{
    /// <summary>
    /// When read back by AuditLog, this is rebuilt from raw ticks with new DateTime(ticks), so its
    /// Kind is Unspecified.
    /// </summary>
    [DataMember] public DateTime m_vrijeme;
    [DataMember] public string   m_akcija;
    [DataMember] public string   m_staro;
    [DataMember] public string   m_novo;
    [DataMember] public string   m_izvor;
    [DataMember] public bool     m_uspjeh;
    [DataMember] public string   m_detalj;
}
