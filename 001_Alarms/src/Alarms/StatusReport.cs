/*
 * Stores five statistics about the node's local playlists in KeyValueStore and turns them into a
 * status text. SaveStats writes the statistics. BuildStatusText reads them, and when the
 * modification time is missing it first rebuilds all five from the two local playlist blocks.
 * Throughout, 0 ticks stands for "not set".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alarms
{
    /// <summary>
    /// Statistika lokalnog rasporeda, sačuvana u KeyValueStore, i tekst stanja za prikaz.
    /// </summary>
    public static class StatusReport
    {
        public static void SaveStats(DateTime izmijenjeno, DateTime? prviPocetak, DateTime? zadnjiPocetak, int brojStavki1, int brojStavki2)
        {
            KeyValueStore.SetLong(ha.Messages.Dq(), izmijenjeno.Ticks);
            // A null date is stored as 0, which BuildStatusText reads as missing.
            KeyValueStore.SetLong(ha.Messages.DR(), prviPocetak?.Ticks ?? 0);
            KeyValueStore.SetLong(ha.Messages.Dr(), zadnjiPocetak?.Ticks ?? 0);
            KeyValueStore.SetLong(ha.Messages.DS(), brojStavki1);
            KeyValueStore.SetLong(ha.Messages.Ds(), brojStavki2);
        }

        /// <summary>
        /// Računa statistiku iz sačuvanih rasporeda kad još nije zapisana.
        /// </summary>
        private static bool TryRebuildFromPlaylists()
        {
            try
            {
                if (Application.Platforma == null) return false;
                var r1 = PlaylistStore.LoadPlaylist(1, ha.Messages.Dn());
                var r2 = PlaylistStore.LoadPlaylist(2, ha.Messages.Dn());
                if (r1 == null && r2 == null) return false;

                // Start times from both blocks are pooled, so the stored min and max cover both
                // blocks.
                var sve = (r1?.Stavke ?? new List<PlaylistStore.PlaylistItem>()).Concat(r2?.Stavke ?? new List<PlaylistStore.PlaylistItem>()).Select(s => s.Pocetak).ToList();
                // Takes the newest UTC change among the existing blocks and converts it to local
                // time. If neither block has a date, .Value throws and the catch returns false.
                var izm = new DateTime?[] { r1?.IzmijenjenoUtc, r2?.IzmijenjenoUtc }.Where(d => d != null).Max()!.Value.ToLocalTime();
                SaveStats(izm, sve.Count > 0 ? sve.Min() : null, sve.Count > 0 ? sve.Max() : null, r1?.Stavke.Count ?? 0, r2?.Stavke.Count ?? 0);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Tekst stanja za UI; kad statistika nije zapisana, prvo je računa iz rasporeda.
        /// </summary>
        public static string BuildStatusText()
        {
            var izm = KeyValueStore.GetLong(ha.Messages.Dq(), 0L);
            // The result is read again because TryRebuildFromPlaylists stores the statistics
            // rather than returning them.
            if (izm == 0 && TryRebuildFromPlaylists()) izm = KeyValueStore.GetLong(ha.Messages.Dq(), 0L);
            if (izm == 0) return ha.Messages.DT();

            var izmijenjeno = new DateTime(izm);
            var proteklo = DateTime.Now - izmijenjeno;
            // Example: 95 minutes elapsed takes the hours branch, giving (int)TotalHours 1 and
            // Minutes 35. Anything under a minute gets a fixed text, and a day or more shows whole
            // days only.
            var protekloTekst = proteklo.TotalMinutes < 1 ? ha.Messages.Dv() : proteklo.TotalHours < 1 ? $"{ha.Messages.Dt()}{(int)proteklo.TotalMinutes}{ha.Messages.DV()}" : proteklo.TotalDays < 1 ? $"{ha.Messages.Dt()}{(int)proteklo.TotalHours}{ha.Messages.Du()}{proteklo.Minutes}{ha.Messages.DV()}" : $"{ha.Messages.Dt()}{(int)proteklo.TotalDays}{ha.Messages.DU()}";
            var prvi = KeyValueStore.GetLong(ha.Messages.DR(), 0L);
            var zadnji = KeyValueStore.GetLong(ha.Messages.Dr(), 0L);
            // The first–last range appears only when both stored ticks are above zero.
            var raspon = prvi > 0 && zadnji > 0 ? $"{ha.Messages.DW()}{new DateTime(prvi).ToString(ha.Messages.bZ())}{ha.Messages.Dw()}{new DateTime(zadnji).ToString(ha.Messages.bZ())}" : ha.Messages.L();
            return $"{ha.Messages.DX()}{izmijenjeno.ToString(ha.Messages.Dx())}{ha.Messages.o()}{protekloTekst}{ha.Messages.Q()}{raspon}{ha.Messages.M()}{ha.Messages.DY()}{KeyValueStore.GetLong(ha.Messages.DS(), 0L)}{ha.Messages.Dy()}{KeyValueStore.GetLong(ha.Messages.Ds(), 0L)}";
        }
    }
}
