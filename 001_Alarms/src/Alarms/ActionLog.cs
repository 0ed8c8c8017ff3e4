/*
 * Records played items as text lines in a file under the directory given to SetLogDirectory.
 * Before that call, writes do nothing and reads return empty or 0. Writing, counting, reading and
 * trimming share one lock. A consumer reads the first N lines, handles them, then passes the
 * returned line count to TrimEntries. Every write signals SyncService that statistics changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Alarms
{
    /// <summary>
    /// Dnevnik odsviranih stavki: jedan red po stavci, čita se i skraćuje od početka.
    /// </summary>
    static class ActionLog
    {
        private static string? _putanja;
        private static readonly object _brava = new();

        public static void SetLogDirectory(string korijen) => _putanja = System.IO.Path.Combine(korijen, ha.Messages.dC());

        /// <summary>Dodaje jedan red u dnevnik.</summary>
        public static void WriteEntry(DateTime pocetak, int fileId, string? komentar, int kanal = 0, string mod = "FAJL")
        {
            if (_putanja == null) return;
            lock (_brava)
            {
                // ReadEntries splits fields on '|' and reads one entry per line, so line breaks
                // become spaces and '|' becomes '/' to keep the comment one field.
                var c = (komentar ?? ha.Messages.L()).Replace('\r', ' ').Replace('\n', ' ').Replace('|', '/');
                try
                {
                    // Channel and mode are written only for a positive channel; shorter lines read
                    // back as channel 0.
                    System.IO.File.AppendAllText(_putanja, $"{pocetak.Ticks}{ha.Messages.l()}{fileId}{ha.Messages.l()}{c}" + (kanal <= 0 ? ha.Messages.L() : $"{ha.Messages.l()}{kanal}{ha.Messages.l()}{mod}") + ha.Messages.M());
                }
                catch (Exception greska) { Log.LogException(ha.Messages.dc(), greska); }
            }
            // Signalled outside the lock, even when the append failed.
            SyncService.Instance.SignalStatisticsChanged();
        }

        public static int PendingCount
        {
            get
            {
                if (_putanja == null) return 0;
                // Any read error counts as 0 pending lines.
                lock (_brava) { try { return System.IO.File.Exists(_putanja) ? System.IO.File.ReadAllLines(_putanja).Length : 0; } catch { return 0; } }
            }
        }

        /// <summary>Čita najviše prvih <paramref name="prvo"/> redova; vraća stavke i broj pročitanih redova.</summary>
        public static (List<LogEntry> Stavke, int BrojLinija) ReadEntries(int prvo)
        {
            var stavke = new List<LogEntry>();
            int broj = 0;
            if (_putanja == null) return (stavke, 0);
            lock (_brava)
            {
                try
                {
                    if (!System.IO.File.Exists(_putanja)) return (stavke, 0);
                    foreach (var r in System.IO.File.ReadLines(_putanja).Take(prvo))
                    {
                        // Malformed lines are counted too, so trimming by this count also removes
                        // them.
                        broj++;
                        var d = r.Split('|');
                        if (d.Length < 3 || !long.TryParse(d[0], out var t) || !int.TryParse(d[1], out var id)) continue;
                        int kanal = d.Length > 3 && int.TryParse(d[3], out var k) ? k : 0;
                        // When the mode field is absent or equals ha.Messages.L(), the mode from
                        // ha.Messages.cI() is used.
                        var mod = d.Length > 4 && d[4] != ha.Messages.L() ? d[4] : ha.Messages.cI();
                        stavke.Add(new LogEntry { Pocetak = new DateTime(t), FileId = id, Komentar = d[2], KanalId = kanal, Mod = mod, Linija = broj });
                    }
                }
                catch (Exception greska) { Log.LogException(ha.Messages.dD(), greska); }
            }
            return (stavke, broj);
        }

        /// <summary>Briše prvih <paramref name="broj"/> redova; prazan dnevnik se briše.</summary>
        public static void TrimEntries(int broj)
        {
            if (_putanja == null || broj <= 0) return;
            lock (_brava)
            {
                try
                {
                    if (!System.IO.File.Exists(_putanja)) return;
                    var svi = System.IO.File.ReadAllLines(_putanja);
                    // Skipping past the end yields an empty array, which deletes the file; the
                    // next write recreates it.
                    var ostatak = svi.Skip(broj).ToArray();
                    if (ostatak.Length == 0) System.IO.File.Delete(_putanja);
                    else System.IO.File.WriteAllLines(_putanja, ostatak);
                }
                catch (Exception greska) { Log.LogException(ha.Messages.dd(), greska); }
            }
        }

        internal sealed class LogEntry
        {
            public DateTime Pocetak;
            public int FileId;
            public string Komentar;
            public int KanalId;
            public string Mod;
            public int Linija;
        }
    }
}
