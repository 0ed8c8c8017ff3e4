/*
 * Keeps a file-based backlog of player actions, one separated line each. Initialize fixes the path
 * once, and Append adds a line and trims the file when it grows large. ReadRecent parses the
 * oldest lines into AkcijaDC records, and RemoveOldest then drops those lines from the front.
 * All file access shares one lock, and every method does nothing until Initialize has run. Each
 * Append also writes an info line to Log and signals SyncService.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aria.Player;

namespace Alarms
{
    /// <summary>
    /// Local audit trail of the player's actions - one line per action,
    /// fields separated by '|'.
    /// </summary>
    public static class AuditLog
    {
        /// <summary>
        /// These values are the source tags passed as izvor and stored in AkcijaDC.m_izvor.
        /// </summary>
        public const string Uredjaj = "UREDJAJ";
        public const string Web = "WEB";
        public const string Cc = "CC";
        public const string Sistem = "SISTEM";

        /// <summary>
        /// This is how many of the newest lines Append keeps when it trims the file.
        /// </summary>
        private const int NajviseZapisa = 5000;

        /// <summary>
        /// This stays null until Initialize runs. Later calls to Initialize are ignored, so the
        /// path never changes once set.
        /// </summary>
        private static string _putanja;

        public static void Initialize(string folder)
        {
            if (_putanja == null)
            {
                _putanja = Path.Combine(folder, Messages.k());
            }
        }

        /// <summary>
        /// Null becomes Messages.L(). '|' becomes '/' and CR/LF become spaces, so one field can
        /// never split a record into extra fields or extra lines.
        /// </summary>
        private static string Escape(string value)
        {
            return (value ?? Messages.L()).Replace('|', '/').Replace('\n', ' ').Replace('\r', ' ');
        }

        public static void Append(string akcija, string staro, string novo, string izvor, bool uspjeh = true, string detalj = null)
        {
            if (_putanja == null)
            {
                return;
            }

            // The time is taken before waiting on the lock and is stored as raw ticks.
            DateTime vrijeme = ClockSync.Sada;
            lock (_brava)
            {
                try
                {
                    string sep = Messages.l();
                    // Fields are written as ticks, action, old, new, source, 1 or 0, and detail,
                    // which are the indices ReadRecent reads. ReadRecent splits on '|', so records
                    // come back only when this separator is that character.
                    File.AppendAllText(_putanja,
                        $"{vrijeme.Ticks}{sep}{Escape(akcija)}{sep}{Escape(staro)}{sep}{Escape(novo)}{sep}{Escape(izvor)}{sep}{(uspjeh ? 1 : 0)}{sep}{Escape(detalj)}{Messages.M()}");

                    var info = new FileInfo(_putanja);
                    // Trimming runs only past 400,000 bytes, and then only if there are more than
                    // 5000 lines. For example, 5,200 lines keep the newest 5000 and drop the 200
                    // oldest, while a large file under 5000 lines is left whole.
                    if (info.Length > 400000L)
                    {
                        string[] lines = File.ReadAllLines(_putanja);
                        if (lines.Length > NajviseZapisa)
                        {
                            File.WriteAllLines(_putanja, lines.Skip(lines.Length - NajviseZapisa));
                            _odrezano += lines.Length - NajviseZapisa;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed write is only logged. The info line and the sync signal below still
                    // run.
                    Log.LogError(Messages.m() + ex.Message);
                }
            }

            // Unlike the file record, this log line uses the raw values, without Escape.
            Log.LogInfo($"{Messages.N()}{akcija}{Messages.n()}{staro}{Messages.O()}{novo}{Messages.o()}{izvor}{(uspjeh ? Messages.L() : Messages.P())}{(string.IsNullOrEmpty(detalj) ? Messages.L() : Messages.p() + detalj)}{Messages.Q()}");
            SyncService.Instance.SignalSettingsChanged();
        }

        public static int PendingCount
        {
            get
            {
                if (_putanja == null)
                {
                    return 0;
                }

                lock (_brava)
                {
                    try
                    {
                        // This counts every line, including lines ReadRecent would skip as
                        // malformed.
                        return File.Exists(_putanja) ? File.ReadAllLines(_putanja).Length : 0;
                    }
                    catch
                    {
                        return 0;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the parsed actions and the number of lines consumed. The second value counts
        /// malformed lines too, so passing it to RemoveOldest also clears lines that could never be
        /// parsed.
        /// </summary>
        internal static (List<AkcijaDC>, int) ReadRecent(int count)
        {
            var akcije = new List<AkcijaDC>();
            int procitano = 0;
            if (_putanja == null)
            {
                return (akcije, 0);
            }

            lock (_brava)
            {
                try
                {
                    _odrezano = 0;
                    if (!File.Exists(_putanja))
                    {
                        return (akcije, 0);
                    }

                    // Lines are taken from the start of the file, so the oldest actions come
                    // first. A count of zero or less reads nothing.
                    foreach (string line in File.ReadLines(_putanja).Take(count))
                    {
                        procitano++;
                        string[] parts = line.Split('|', StringSplitOptions.None);
                        // Lines with fewer than seven fields, or with a non-numeric first field,
                        // are counted but skipped. Fields beyond the seventh are ignored.
                        if (parts.Length >= 7 && long.TryParse(parts[0], out long ticks))
                        {
                            akcije.Add(new AkcijaDC
                            {
                                m_vrijeme = new DateTime(ticks),
                                m_akcija = parts[1],
                                m_staro = parts[2],
                                m_novo = parts[3],
                                m_izvor = parts[4],
                                m_uspjeh = parts[5] != Messages.q(),
                                m_detalj = parts[6]
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError(Messages.R() + ex.Message);
                }
            }

            return (akcije, procitano);
        }

        /// <summary>
        /// A count of zero or less, or a missing file, leaves everything unchanged.
        /// </summary>
        internal static void RemoveOldest(int count)
        {
            if (_putanja == null || count <= 0)
            {
                return;
            }

            lock (_brava)
            {
                try
                {
                    if (!File.Exists(_putanja))
                    {
                        return;
                    }

                    // Skipping at least as many lines as the file holds leaves nothing, and then
                    // the file itself is deleted. Lines that a trim in Append already dropped
                    // since ReadRecent are not skipped again.
                    string[] ostatak = File.ReadAllLines(_putanja).Skip(count - _odrezano).ToArray();
                    if (ostatak.Length == 0)
                    {
                        File.Delete(_putanja);
                    }
                    else
                    {
                        File.WriteAllLines(_putanja, ostatak);
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError(Messages.r() + ex.Message);
                }
            }
        }

        /// <summary>
        /// This one lock guards every read and write of the file in this class.
        /// </summary>
        private static readonly object _brava = new object();

        /// <summary>
        /// Lines that Append trimmed from the front since the last ReadRecent.
        /// </summary>
        private static int _odrezano;
    }
}
