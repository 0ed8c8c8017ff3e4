/*
 * Writes timestamped lines tagged with a level to one diagnostic file. When the file passes about
 * a million bytes it is moved to a single backup name, so at most two files exist. LogThrottled
 * and FlushRepeats share a table keyed by the caller: an identical message under the same key is
 * held back for 30 minutes, and the held-back count is reported later. Nothing is written until
 * Initialize sets the path, and write errors are ignored so logging never throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Alarms
{
    /// <summary>
    /// Diagnostic text log with size-based rotation and suppression of repeated messages.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// The size is checked before each write, so the file can go over this by one line before
        /// it is moved.
        /// </summary>
        private const long MaxBajtova = 1000000L;

        private static string _putanja;

        /// <summary>
        /// When true, each line is also written to the console.
        /// </summary>
        public static bool NaKonzolu;

        /// <summary>
        /// Only the first call sets the path and writes the start line; later calls return at once.
        /// </summary>
        public static void Initialize(string folder)
        {
            if (_putanja != null)
            {
                return;
            }

            _putanja = Path.Combine(folder, Messages.S());
            LogInfo(Messages.s());
        }

        public static void LogInfo(string poruka)
        {
            Write(Messages.T(), poruka);
        }

        public static void LogError(string poruka)
        {
            Write(Messages.t(), poruka);
        }

        public static void LogException(string poruka, Exception ex = null)
        {
            Write(Messages.U(), ex == null ? poruka : poruka + Messages.p() + ExceptionFormatter.Flatten(ex));
        }

        /// <summary>
        /// Time is measured from the last time a line was written, because a repeat only raises the
        /// count. For example, five identical calls within ten minutes write once and count 4; a
        /// sixth call after 31 minutes is written with the count 4 appended and the count resets. A
        /// different text under the same key is written at once and also reports the earlier count.
        /// </summary>
        public static void LogThrottled(string kljuc, string poruka, Exception ex = null)
        {
            string tekst = ex == null ? poruka : poruka + Messages.p() + ExceptionFormatter.Flatten(ex);
            // This lock is taken before Write takes _brava, and Write never takes this lock, so
            // the two locks are always taken in the same order.
            lock (_ponavljanja)
            {
                if (_ponavljanja.TryGetValue(kljuc, out var zapis) && zapis.Poruka == tekst)
                {
                    if ((DateTime.Now - zapis.Vrijeme).TotalMinutes < 30d)
                    {
                        _ponavljanja[kljuc] = (zapis.Poruka, zapis.Vrijeme, zapis.Broj + 1);
                        return;
                    }
                }

                int ponovljeno = _ponavljanja.TryGetValue(kljuc, out var prethodni) ? prethodni.Broj : 0;
                _ponavljanja[kljuc] = (tekst, DateTime.Now, 0);
                string dodatak = ponovljeno <= 0
                    ? Messages.L()
                    : $"{Messages.u()}{ponovljeno}{Messages.V()}";
                Write(Messages.U(), tekst + dodatak);
            }
        }

        /// <summary>
        /// This removes the key and writes a closing line with the time of the last written message
        /// and the held-back count. An unknown key does nothing, and the next LogThrottled call for
        /// the key starts with no count.
        /// </summary>
        public static void FlushRepeats(string kljuc)
        {
            lock (_ponavljanja)
            {
                if (!_ponavljanja.Remove(kljuc, out var zapis))
                {
                    return;
                }

                string ponovljeno = zapis.Broj <= 0
                    ? Messages.L()
                    : $"{Messages.w()}{zapis.Broj}{Messages.X()}";
                Write(Messages.T(), $"{kljuc}{Messages.v()}{zapis.Vrijeme.ToString(Messages.W())}{ponovljeno}{Messages.Q()}");
            }
        }

        private static void Write(string razina, string poruka)
        {
            if (_putanja == null)
            {
                return;
            }

            lock (_brava)
            {
                try
                {
                    var info = new FileInfo(_putanja);
                    // Moving with overwrite replaces any earlier backup, so only one older file is
                    // kept.
                    if (info.Exists && info.Length > MaxBajtova)
                    {
                        File.Move(_putanja, _putanja + Messages.x(), true);
                    }

                    // The timestamp uses local DateTime.Now, while AuditLog stamps its records
                    // with ClockSync.Sada.
                    string linija = $"{DateTime.Now.ToString(Messages.Y())}{Messages.y()}{razina}{Messages.Z()}{poruka}";
                    if (NaKonzolu)
                    {
                        Console.WriteLine(linija);
                    }

                    File.AppendAllText(_putanja, linija + Messages.M());
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Reads only the current file, not the backup. A count larger than the file returns every
        /// line, a count of zero or less returns nothing, and an error comes back as text instead
        /// of an exception.
        /// </summary>
        public static string ReadTail(int count)
        {
            if (_putanja == null)
            {
                return Messages.L();
            }

            lock (_brava)
            {
                try
                {
                    if (!File.Exists(_putanja))
                    {
                        return Messages.L();
                    }

                    string[] lines = File.ReadAllLines(_putanja);
                    return string.Join(Messages.M(), lines.Skip(Math.Max(0, lines.Length - count)));
                }
                catch (Exception ex)
                {
                    return Messages.z() + ex.Message;
                }
            }
        }

        /// <summary>
        /// Deletes the current file and the backup; the LogInfo call after the lock starts a new
        /// file.
        /// </summary>
        public static void Reset()
        {
            if (_putanja == null)
            {
                return;
            }

            lock (_brava)
            {
                try
                {
                    File.Delete(_putanja);
                    File.Delete(_putanja + Messages.x());
                }
                catch
                {
                }
            }

            LogInfo(Messages.aA());
        }

        private static readonly object _brava = new object();

        /// <summary>
        /// Each key maps to the last written text, the time it was written, and how many identical
        /// calls were held back since then.
        /// </summary>
        private static readonly Dictionary<string, (string Poruka, DateTime Vrijeme, int Broj)> _ponavljanja =
            new Dictionary<string, (string Poruka, DateTime Vrijeme, int Broj)>();
    }
}
