/*
 * Decides which cached audio files a secondary node must keep. It protects the server's selected
 * channel from two hours back to the end of its schedule. It also protects every known non-test
 * channel that the active scheme or a manual override plays within the look-ahead window, starting
 * 90 minutes before each segment. GetUpcomingSlots builds the (channel, from, to) segments from
 * ChannelManager and Scheduler using ClockSync's corrected time. GetProtectedFileIds turns those
 * segments into file ids through GetFilesInRange and caches the set under a key.
 * PurgeUnneededFiles deletes every other file from FileCache, but only after the selected channel
 * has stayed the same for six hours, and at most once per 30 minutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alarms
{
    /// <summary>
    /// Fajlovi koje sekundarni čvor treba da ima: segmenti kanala unaprijed,
    /// zaštićeni fajlovi i čišćenje nepotrebnih.
    /// </summary>
    static class ArchiveCatalog
    {
        /// <summary>
        /// Grace period in hours after the selected channel changes; PurgeUnneededFiles measures it
        /// from _izabranOd.
        /// </summary>
        private const double CuvajSati = 6;

        /// <summary>Koliko sati unaprijed se skupljaju fajlovi (1 do 72).</summary>
        public static double UnaprijedSati => Math.Clamp(ParentalLock.ReadInt(ha.Messages.DN(), 3), 1, 72);

        /// <summary>
        /// Zero or negative ids map to the node's own playlist label, the same one
        /// PurgeUnneededFiles and StatusReport read; a positive id is wrapped between two message
        /// strings, so each channel gets its own PlaylistStore label.
        /// </summary>
        public static string ChannelLabel(int kanal)
        {
            if (kanal <= 0) return ha.Messages.Dn();
            return $"{ha.Messages.De()}{kanal}{ha.Messages.DO()}";
        }

        /// <summary>Izabrani kanal servera; 0 kad nema izabranog ili je izabrani probni.</summary>
        public static int ServerskiKanal
        {
            get
            {
                var kanal = ChannelManager.Izabrani;
                // A test channel is treated as no selection, so callers get 0 and protect or play
                // nothing for it.
                return kanal == null || kanal.Id <= 0 || kanal.Probni ? 0 : kanal.Id;
            }
        }

        /// <summary>Segmenti (kanal, od, do) od sada do zadanog broja sati unaprijed.</summary>
        public static List<(int Kanal, DateTime Od, DateTime Do)> GetUpcomingSlots(double unaprijedSati)
        {
            // All window bounds use the corrected clock, so a calibrated offset shifts which
            // segments fall inside.
            var sada = ClockSync.Sada;
            var granica = sada.AddHours(unaprijedSati);
            var segmenti = new List<(int Kanal, DateTime Od, DateTime Do)>();

            var sk = ChannelManager.AktivnaSema;
            // With no active scheme, the server's selected channel owns the whole window, if there
            // is one.
            if (sk == null)
            {
                var kanal = ServerskiKanal;
                if (kanal > 0) segmenti.Add((kanal, sada, granica));
                return segmenti;
            }

            // A manual override runs from now to its end time (Item2), clipped to the limit; the
            // scheduler fills only the rest. Example: a 3 h window with an override ending in 1 h
            // gives the override for 0–1 h and scheduler segments for 1–3 h.
            var rucni = ChannelManager.RucnoUSemi;
            var pokrivenoDo = sada;
            if (rucni.HasValue)
            {
                var dok = rucni.Value.Item2 < granica ? rucni.Value.Item2 : granica;
                segmenti.Add((rucni.Value.Item1, sada, dok));
                pokrivenoDo = dok;
            }

            if (pokrivenoDo < granica)
                segmenti.AddRange(Scheduler.GetSegments(sk, pokrivenoDo, granica, ChannelManager.Podrazumijevani));

            // Samo segmenti s pravim kanalom koji je poznat i nije probni.
            var poznati = ChannelManager.GetAllChannels();
            // This filter also drops the override segment when its channel is 0, unknown or a test
            // channel.
            return segmenti.Where(d => d.Kanal > 0 && poznati.Any(
                g => g.Id == d.Kanal && !g.Probni)).ToList();
        }

        /// <summary>Izabrani kanal ako njegov raspored ima stavke, inače 0.</summary>
        public static int ResolveMusicChannel(int uzorakSati)
        {
            var kanal = ServerskiKanal;
            if (kanal <= 0) return 0;

            // The playlist is reloaded only when its write time changes, because the channel and
            // the ticks form the cache key; with no write time the method returns 0 without
            // loading.
            var od = PlaylistStore.GetLastWriteTime(1, ChannelLabel(kanal));
            if (od == null) return 0;

            var kljuc = $"{kanal}{ha.Messages.l()}{od.Value.Ticks}";
            if (kljuc != _imaMuzikeKljuc)
            {
                // A missing playlist makes the comparison null, which is not true, so it counts as
                // having no music.
                _imaMuzike = PlaylistStore.LoadPlaylist(1, ChannelLabel(kanal))?.Stavke.Count > 0;
                _imaMuzikeKljuc = kljuc;
            }

            return _imaMuzike ? kanal : 0;
        }

        /// <summary>
        /// -1 never equals a value ServerskiKanal returns, so the first TrackSelectedChannel call
        /// always records a change and restarts the grace period.
        /// </summary>
        private static int _zadnjiIzabrani = -1;

        /// <summary>Od kada je izabran trenutni kanal.</summary>
        private static DateTime _izabranOd = DateTime.Now;

        private static string _imaMuzikeKljuc;
        private static bool _imaMuzike;

        /// <summary>
        /// Restarts the six-hour grace whenever the selected id changes, including changes to or
        /// from 0.
        /// </summary>
        private static void TrackSelectedChannel()
        {
            var kanal = ServerskiKanal;
            if (kanal != _zadnjiIzabrani)
            {
                _zadnjiIzabrani = kanal;
                _izabranOd = DateTime.Now;
            }
        }

        /// <summary>
        /// Guards _kes and _kesKljuc as a pair, so a reader never sees a key matched with another
        /// set.
        /// </summary>
        private static readonly object _brava = new object();

        /// <summary>Fajlovi izabranog kanala i nadolazećih segmenata; rezultat se kešira po ključu.</summary>
        public static HashSet<int> GetProtectedFileIds()
        {
            var id = ServerskiKanal;
            var intervali = GetUpcomingSlots(UnaprijedSati);
            if (id <= 0 && intervali.Count == 0) return new HashSet<int>();

            // The key combines the selected channel, the write times of both of its blocks, the
            // current time in a message-defined format, and each segment's channel, start and
            // block-1 write time. A change in any of them forces a recompute.
            var kesKljuc = $"{id}{ha.Messages.l()}{PlaylistStore.GetLastWriteTime(1, ChannelLabel(id))?.Ticks}{ha.Messages.l()}{PlaylistStore.GetLastWriteTime(2, ChannelLabel(id))?.Ticks}{ha.Messages.l()}{DateTime.Now.ToString(ha.Messages.Do())}{ha.Messages.l()}" + string.Join(ha.Messages.DP(), intervali.Select(d => $"{d.Kanal}{ha.Messages.bq()}{d.Od.ToString(ha.Messages.Gx())}{ha.Messages.bq()}{PlaylistStore.GetLastWriteTime(1, ChannelLabel(d.Kanal))?.Ticks}"));
            // On a hit, every caller gets the same set instance.
            lock (_brava) if (kesKljuc == _kesKljuc) return _kes;

            var sada = ClockSync.Sada;
            var rez = new HashSet<int>();

            // Izabrani: od prije dva sata do kraja rasporeda.
            if (id > 0)
                foreach (var s in GetFilesInRange(id, sada.AddHours(-2), DateTime.MaxValue)) rez.Add(s.FileId);

            // Ostali kanali iz segmenata, sa 90 minuta prije početka segmenta.
            foreach (var d in intervali.Where(d => d.Kanal != id))
                foreach (var s in GetFilesInRange(d.Kanal, d.Od.AddMinutes(-90), d.Do)) rez.Add(s.FileId);

            // Two callers that miss at once may both compute the set; the last one to store wins.
            lock (_brava) { _kes = rez; _kesKljuc = kesKljuc; }
            return rez;
        }

        /// <summary>
        /// Each call rebuilds the segments and the key, so checking many files one by one repeats
        /// that work.
        /// </summary>
        public static bool IsProtectedFile(int fileId) => GetProtectedFileIds().Contains(fileId);

        /// <summary>Stavke oba rasporeda kanala s početkom u intervalu, sortirane po početku.</summary>
        public static List<PlaylistStore.PlaylistItem> GetFilesInRange(int kanal, DateTime od, DateTime doVremena)
        {
            var rez = new List<PlaylistStore.PlaylistItem>();
            // Blocks 1 and 2 are the two playlist files per label; items from both are merged,
            // with both range bounds inclusive.
            for (int blok = 1; blok <= 2; blok++)
            {
                var raspored = PlaylistStore.LoadPlaylist(blok, ChannelLabel(kanal));
                if (raspored != null) rez.AddRange(raspored.Stavke.Where(s => s.Pocetak >= od && s.Pocetak <= doVremena));
            }
            // Sorting restores one time order across the merged blocks.
            rez.Sort((a, b) => a.Pocetak.CompareTo(b.Pocetak));
            return rez;
        }

        public static List<int> GetFileIdsForHours(int kanal, double sati)
        {
            var sada = ClockSync.Sada;
            return GetOverlappingFileIds(kanal, sada, sada.AddHours(sati));
        }

        /// <summary>Fajlovi kanala u intervalu koji još nisu u kešu.</summary>
        public static List<int> GetOverlappingFileIds(int kanal, DateTime od, DateTime doVremena)
        {
            // When FileCache.Instance is null, no id is filtered out as already cached.
            var kes = FileCache.Instance;
            var rez = new List<int>();
            var raspored = PlaylistStore.LoadPlaylist(1, ChannelLabel(kanal));
            // Only block 1 is searched for an item that is already playing at the window start.
            var lastStavka = raspored?.Stavke.LastOrDefault(s => s.Pocetak <= od);

            // Stavka koja je počela prije intervala važi ako sljedeća ne počinje unutar 3 minute.
            if (lastStavka != null)
            {
                var prva = raspored.Stavke.FirstOrDefault(s => s.Pocetak > od);
                // Example: the window starts at 10:00 and the last item started at 9:50. If the
                // next item starts at 10:02 (within 3 min), the 9:50 item is skipped; if it starts
                // at 10:05, the 9:50 item is kept.
                if (prva == null || (prva.Pocetak - od).TotalMinutes > 3) rez.Add(lastStavka.FileId);
            }

            foreach (var s in GetFilesInRange(kanal, od, doVremena)) if (!rez.Contains(s.FileId)) rez.Add(s.FileId);
            // Ids of zero or less and files already cached are dropped, leaving only files still
            // to fetch.
            return rez.Where(id => id > 0 && kes?.Contains(id) != true).ToList();
        }

        /// <summary>Briše iz keša fajlove koji nisu zaštićeni ni u lokalnom rasporedu.
        /// Ne radi prvih 6 sati nakon promjene izabranog kanala i najviše jednom u 30 minuta.</summary>
        public static void PurgeUnneededFiles()
        {
            TrackSelectedChannel();
            // Leaving here does not stamp _ciscenoKad, so the next call checks again.
            if ((DateTime.Now - _izabranOd).TotalHours < CuvajSati || (DateTime.Now - _ciscenoKad).TotalMinutes < 30) return;
            // Stamped before the work, so a purge that throws still waits 30 minutes before the
            // next try.
            _ciscenoKad = DateTime.Now;

            var potrebni = GetProtectedFileIds();
            var vlastiti = new HashSet<int>();
            for (int blok = 1; blok <= 2; blok++)
            {
                // Items in the node's own playlist are kept even when no channel protects them.
                var r = PlaylistStore.LoadPlaylist(blok, ha.Messages.Dn());
                if (r != null) foreach (var s in r.Stavke) vlastiti.Add(s.FileId);
            }
            // The predicate marks which files to keep; the number removed is logged only when it
            // is above zero.
            var izbrisano = FileCache.Instance.RemoveUnneeded(id => potrebni.Contains(id) || vlastiti.Contains(id));
            if (izbrisano > 0) Log.LogInfo($"{ha.Messages.Dp()}{izbrisano}{ha.Messages.DQ()}");
        }

        /// <summary>
        /// _kesKljuc starts null, so the first built key never matches and the first call always
        /// computes.
        /// </summary>
        private static HashSet<int> _kes = new HashSet<int>();
        private static string _kesKljuc;
        /// <summary>
        /// MinValue lets the first purge pass the 30-minute check.
        /// </summary>
        private static DateTime _ciscenoKad = DateTime.MinValue;
    }
}
