/*
 * Holds two service records. One is the reply a device gets when it signs in: status, assigned
 * player id, token, code and message. The other is a track's metadata kept as flat text fields.
 */
using System.Runtime.Serialization;

namespace Aria.Player
{
    /// <summary>
    /// Odgovor servisa uređaju pri prijavi.
    /// </summary>
    [DataContract]
    public class DeviceDC
    {
        [DataMember] public int      m_status;
        [DataMember] public int      m_playerId;
        [DataMember] public string   m_token;
        [DataMember] public string   m_kod;
        [DataMember] public string   m_poruka;
    }

    /// <summary>
    /// Metapodaci pjesme.
    /// </summary>
    [DataContract]
    public class TrackMbDC
    {
        [DataMember] public int      m_trackId;
        [DataMember] public string   m_izvodjaci;
        [DataMember] public string   m_zanrovi;
        [DataMember] public string   m_kategorija;
        [DataMember] public string   m_stanje;
    }
}
