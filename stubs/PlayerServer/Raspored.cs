// Stands in for the Player CMS server: lays out a channel's or player's playlist from a given
// time, music back to back by the files' lengths (block 1) and jingles every N minutes (block 2).
using System;
using System.Collections.Generic;
using System.Linq;
using Aria.Player;

namespace PlayerServer
{
    static class Raspored
    {
        /// <summary>
        /// Muzika se slaže u krug od ponoći dana od kojeg se traži, pa se uzimaju stavke koje
        /// sviraju u [od, od + sati): isti dan daje iste početke bez obzira kad se pita.
        /// </summary>
        public static (NewPlaylistDC Muzika, NewPlaylistDC Dzinglovi) Slozi(Lista l, Baza baza, DateTime od)
        {
            var muzika = new NewPlaylistDC { m_fadeTime = l?.Fade ?? 0, m_tracks = new List<NewPlaylistTrackDC>() };
            var dzinglovi = new NewPlaylistDC { m_fadeTime = 0, m_tracks = new List<NewPlaylistTrackDC>() };
            if (l == null) return (muzika, dzinglovi);

            var doVremena = od.AddHours(l.Sati);
            var ids = l.Muzika.Where(baza.Fajlovi.ContainsKey).ToList();
            if (ids.Count > 0)
            {
                var t = od.Date;
                for (int i = 0; t < doVremena; i++)
                {
                    var id = ids[i % ids.Count];
                    var kraj = t.AddSeconds(Math.Max(1, baza.Fajlovi[id].Trajanje));
                    if (kraj > od) muzika.m_tracks.Add(new NewPlaylistTrackDC { m_startTime = t, m_trackFileId = id, m_trackVolume = l.Jacina });
                    t = kraj;
                }
            }

            var dz = l.Dzinglovi.Where(baza.Fajlovi.ContainsKey).ToList();
            if (dz.Count > 0 && l.DzinglSvakih > 0)
            {
                var korak = TimeSpan.FromMinutes(l.DzinglSvakih);
                long prvi = (long)Math.Ceiling((od - od.Date).Ticks / (double)korak.Ticks);
                for (long k = prvi; od.Date.AddTicks(k * korak.Ticks) < doVremena; k++)
                    dzinglovi.m_tracks.Add(new NewPlaylistTrackDC { m_startTime = od.Date.AddTicks(k * korak.Ticks), m_trackFileId = dz[(int)(k % dz.Count)], m_trackVolume = l.DzinglJacina });
            }
            return (muzika, dzinglovi);
        }
    }
}
