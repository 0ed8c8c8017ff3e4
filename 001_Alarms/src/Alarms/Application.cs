/*
 * Brings the whole player up and down in a fixed order, keeps persistent key-value settings,
 * flattens exception chains for logs, and holds the weekly channel schedule. Start creates the
 * folders, then sets up logging, licence and settings, the key-value store, caches and audio, and
 * finally the scheduler, sync, monitor and playout channels. Stop undoes the running parts in
 * roughly reverse order. Scheduler keeps its list in memory and persists it as one text value in
 * KeyValueStore. The schedule maps a weekday and a minute of day to a channel id, where 0 means no
 * period covers that time.
 */
using ha;
using App.Licensing.Forwarding;

namespace Alarms
{
    public static class Application
    {
        private static readonly object _brava = new ();
        /// <summary>
        /// Tags the next audit entry with the source of the command. Start and Stop reset it to the
        /// default after logging.
        /// </summary>
        public static volatile string IzvorKomande = Messages.aS ();
        /// <summary>
        /// A percentage applied on top of the stored volume by UpdateVolume; 100 leaves the volume
        /// unchanged.
        /// </summary>
        internal static volatile int FokusFaktor = 100;
        /// <summary>
        /// _radi makes Start and Stop idempotent, and _pretplaceno keeps the ParentalLock handler
        /// from being added again on a later Start.
        /// </summary>
        private static bool _radi;
        private static bool _pretplaceno;
        public static IPlatform Platforma { get; private set; } = null!;
        public static void Start (IPlatform platforma)
        {
            lock (_brava)
            {
                if (_radi) return;
                // Calls through Platforma go via WrappedSettings, while the folder and card calls
                // below use the unwrapped platform.
                Platforma = new WrappedSettings (platforma);
                Directory.CreateDirectory (platforma.Folder);
                Directory.CreateDirectory (platforma.DataFolder);
                Log.Initialize (platforma.Folder);
                // A licence or settings failure is only logged, and start-up continues.
                try { DeviceLicense.Load (platforma); Platforma.GetSettings(); }
                catch (Exception e) { Log.LogException (Messages.dH(), e); }
                // Must run before any Scheduler access, because LoadSaved reads this store and
                // would cache an empty schedule if nothing were loaded yet.
                KeyValueStore.Load (platforma.Folder);
                AuditLog.Initialize (platforma.Folder);
                FileCache.Initialize (platforma.DataFolder, Path.Combine (platforma.Folder, Messages.dh()));
                ValidityWindow.Reload(); ClockSync.Restore(); ActionLog.SetLogDirectory (platforma.Folder);
                BassAudioPlayer.Instance.IzabranaKartica = platforma.GetSelectedCard;
                // An audio initialisation failure is logged and start-up continues.
                if (!BassAudioPlayer.Instance.Initialize (out var zvGreska))
                    Log.LogException (Messages.aT() + zvGreska, null);
                Log.LogInfo ($"{Messages.dI()}{platforma.Naziv}{Messages.n()}{platforma.Verzija}{Messages.di()}{platforma.Folder}{Messages.dJ()}{platforma.DataFolder}");
                ChannelManager.RefreshChannels();
                TrackNameCache.Load (platforma.Folder);
                NameCache.SetPath (platforma.Folder);
                PlaybackScheduler.Start (platforma.Folder);
                SyncService.Instance.Start();
                ChannelManager.StartMonitor();
                Thread.Sleep (300);
                PlayoutChannel.Music.Start(); PlayoutChannel.Dzinglovi.Start();
                // Sets the initial output level from the stored volume and the lock state.
                UpdateVolume();
                if (!_pretplaceno)
                {
                    _pretplaceno = true;
                    // The handler reacts to three keys. Messages.CR() or Messages.CB() recompute
                    // the volume. Messages.CB(), when playing is not allowed, also cancels the
                    // current series. Messages.Ci() refreshes audio devices on a pool thread so
                    // the raiser of the event is not blocked.
                    ParentalLock.Promijenjeno += r => { if (r == Messages.CR() || r == Messages.CB()) UpdateVolume(); if (r == Messages.CB() && !ParentalLock.Svira) BassAudioPlayer.Instance.CancelSeries(); if (r == Messages.Ci()) Task.Run (() => BassAudioPlayer.Instance.RefreshDevices()); };
                }

                // Records the start with the command source, then resets the source so that a
                // later action is not attributed to the same caller.
                AuditLog.Append (Messages.dj(), Messages.dK(), Messages.DJ(), IzvorKomande ?? Messages.aS(), true, $"{platforma.Naziv}{Messages.n()}{platforma.Verzija}");
                IzvorKomande = Messages.aS();
                // Set last, so an exception earlier in Start leaves _radi false and Start can be
                // called again.
                _radi = true;
            }
        }
        /// <summary>
        /// The volume is the stored level (default 100) scaled by FokusFaktor in integer math, or 0
        /// when playing is not allowed and sound is not temporarily on. For example, a stored 80
        /// with FokusFaktor 50 gives 80 * 50 / 100 = 40.
        /// </summary>
        internal static void UpdateVolume()
            => BassAudioPlayer.Instance.SetGlobalVolume(ParentalLock.Svira || BassAudioPlayer.Instance.ZvukPrivremenoUkljucen ? ParentalLock.ReadInt(Messages.CR(), 100) * FokusFaktor / 100 : 0);
        public static void Stop ()
        {
            lock (_brava)
            {
                if (!_radi) return;
                // Shutdown runs roughly in reverse of Start: the monitor, then the playout
                // channels and the current track (with argument 500), then the scheduler and sync.
                ChannelManager.StopMonitor();
                PlayoutChannel.Music.Stop(); PlayoutChannel.Dzinglovi.Stop(); BassAudioPlayer.Instance.StopCurrent (500);
                PlaybackScheduler.Stop();
                SyncService.Instance.Stop();
                AuditLog.Append (Messages.dk(), Messages.DJ(), Messages.dK(), IzvorKomande ?? Messages.aS(), true, null);
                IzvorKomande = Messages.aS();
                Log.LogInfo (Messages.dL());
                _radi = false;
            }
        }
    }
}

namespace Alarms
{
    public static class KeyValueStore // perzistentna konfiguracija
    {
        private static readonly object _brava = new ();
        private static Dictionary < string, string > _vrijednosti = new ();
        private static string ? _putanja;
        /// <summary>
        /// Replaces the whole in-memory map from a JSON object of string pairs. Application.Start
        /// passes the program folder here.
        /// </summary>
        public static void Load (string folder)
        {
            lock (_brava)
            {
                _putanja = Path.Combine (folder, Messages.dl());
                try
                {
                    // A missing file keeps the current map, and a JSON null becomes an empty map.
                    if (File.Exists (_putanja))
                        _vrijednosti = System.Text.Json.JsonSerializer.Deserialize < Dictionary < string, string >>
                            (File.ReadAllText (_putanja)) ?? new Dictionary < string, string >();
                }
                catch (Exception e)
                {
                    // An unreadable or malformed file is logged and the store starts empty, so the
                    // next Set overwrites that file.
                    Log.LogException (Messages.dM(), e);
                    _vrijednosti = new Dictionary < string, string >();
                }
            }
        }
        public static string ? Get (string kljuc)
        {
            // Null means the key was never set.
            lock (_brava) { return _vrijednosti.TryGetValue (kljuc, out string ? v) ? v : null; }
        }
        /// <summary>
        /// Falls back to podraz when the key is missing or not a whole number, so '12x' gives 0 by
        /// default.
        /// </summary>
        public static long GetLong (string kljuc, long podraz = 0) => long.TryParse (Get (kljuc), out long v) ? v : podraz;
        public static void Set (string kljuc, string vrijednost)
        {
            lock (_brava)
            {
                // The map is updated first, so the value is visible in memory even before Load or
                // when saving fails.
                _vrijednosti[kljuc] = vrijednost;
                if (_putanja == null) return;
                try
                {
                    // Writes the full map to a side file and then moves it over the real one, so a
                    // failure during the write leaves the old file intact.
                    string tmp = _putanja + Messages.bb();
                    File.WriteAllText (tmp, System.Text.Json.JsonSerializer.Serialize (_vrijednosti));
                    File.Move (tmp, _putanja, true); // atomsko
                }
                catch (Exception e) { Log.LogException (Messages.dm(), e); }
            }
        }
        public static void SetLong (string kljuc, long v) => Set (kljuc, v.ToString());
    }
}

namespace Alarms
{
    public static class ExceptionFormatter
    {
        /// <summary>
        /// Walks the InnerException chain but keeps at most four levels, each as type name plus
        /// message. An exception wrapped twice yields three parts.
        /// </summary>
        public static string Flatten (Exception e)
        {
            var parts = new List < string >();
            for (Exception ? ex = e; ex != null && parts.Count < 4; ex = ex.InnerException)
                parts.Add (ex.GetType().Name + Messages.p() + ex.Message);
            return string.Join (Messages.dN(), parts);
        }
    }
    public static class Scheduler
    {
        /// <summary>
        /// Day runs 1-7 as GetDayOfWeek counts. OdMin and DoMin are minutes from midnight, with the
        /// start inclusive and the end exclusive.
        /// </summary>
        public sealed class SchedulePeriod { public int Day; public int OdMin; public int DoMin; public int KanalId; }
        public sealed class ScheduleEntry { public int Id; public string Naziv = null !; public string Opis = null !; public List < SchedulePeriod > Periodi = new (); }

        private static readonly object _brava = new ();
        // lista se drži in-mem + perzistira u konfiguraciju - preživljava restart
        private static List < ScheduleEntry > ? _seme;

        public static List < ScheduleEntry > GetAll ()
        {
            // Returns a copy of the list, but the entries are shared, so changing one changes the
            // cached schedule.
            lock (_brava) { return (_seme ??= LoadSaved()).ToList(); }
        }
        /// <summary>
        /// Copies the whole list on every call, and the first entry with the id wins.
        /// </summary>
        public static ScheduleEntry ? GetById (int id) => GetAll().FirstOrDefault (s => s.Id == id);

        // Vraća true ako se lista promijenila
        internal static bool Apply (List < Aria.Player.KanalSemaDC > seme)
        {
            // Only entries with m_status 1 are kept, ordered by m_redoslijed. Null texts become
            // Messages.L(), and null period lists become empty lists.
            var nove = seme.Where (s => s.m_status == 1).OrderBy (s => s.m_redoslijed)
                .Select (s => new ScheduleEntry
                {
                    Id = s.m_semaId, Naziv = s.m_naziv ?? Messages.L(), Opis = s.m_opis ?? Messages.L(),
                    Periodi = (s.m_stavke ?? new ()).Select (p => new SchedulePeriod { Day = p.m_dan, OdMin = p.m_odMin, DoMin = p.m_doMin, KanalId = p.m_kanalId }).ToList()
                }).ToList();
            // Change detection compares serialized text, so edits that differ only in characters
            // Sanitize replaces count as no change.
            string sig = Serialize (nove);
            // The new list replaces the cache inside the lock, but it is written to KeyValueStore
            // after the lock is released.
            lock (_brava) { if (Serialize (_seme ??= LoadSaved()) == sig) return false; _seme = nove; }
            KeyValueStore.Set (Messages.dn(), sig);  // "id|naziv|opis|Dan,OdMin,DoMin,KanalId;..\n"
            Log.LogInfo (Messages.dO() + (nove.Count == 0 ? Messages.CW() : string.Join (Messages.aC(), nove.Select (n => $"{n.Naziv}{Messages.o()}{n.Periodi.Count}{Messages.dT()}"))));
            return true;
        }
        /// <summary>
        /// Replaces the characters LoadSaved splits on, so a name such as 'A|B;C' is stored as
        /// 'A/B,C' and still parses.
        /// </summary>
        internal static string Sanitize (string ? s) => (s ?? Messages.L()).Replace ('|', '/').Replace (';', ',').Replace ('\n', ' ');
        /// <summary>
        /// Splits minutes into hours and minutes, so 810 gives 13 and 30, each formatted with
        /// Messages.bQ().
        /// </summary>
        internal static string FormatMinutes (int minute) => (minute / 60).ToString (Messages.bQ()) + Messages.bq() + (minute % 60).ToString (Messages.bQ());
        private static string Serialize (List < ScheduleEntry > lista) => string.Join (Messages.M(), lista.Select (s => $"{s.Id}{Messages.l()}{Sanitize (s.Naziv)}{Messages.l()}{Sanitize (s.Opis)}{Messages.l()}" + string.Join (Messages.bh(), s.Periodi.Select (p => $"{p.Day}{Messages.DP()}{p.OdMin}{Messages.DP()}{p.DoMin}{Messages.DP()}{p.KanalId}"))));
        private static List < ScheduleEntry > LoadSaved ()
        {
            var r = new List < ScheduleEntry >();
            // Any exception stops parsing and returns the entries read so far.
            try
            {
                string ? s = KeyValueStore.Get (Messages.dn());
                // If nothing is stored, or the store is not loaded yet, the schedule is empty.
                if (string.IsNullOrWhiteSpace (s)) return r;
                foreach (string ln in s.Split ('\n'))
                {
                    var d = ln.Split ('|');
                    // Lines with fewer than four fields or a non-numeric id are skipped, and
                    // fields beyond the fourth are ignored.
                    if (d.Length < 4 || !int.TryParse (d[0], out int id)) continue;
                    var sema = new ScheduleEntry
                    {
                        Id = id, Naziv = d[1], Opis = d[2], Periodi = new ()
                    };
                    foreach (string pt in d[3].Split (';', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var x = pt.Split (',');
                        // A period needs exactly four integers; a malformed one is dropped while
                        // the rest of the entry is kept.
                        if (x.Length != 4 || !int.TryParse (x[0], out int dan) || !int.TryParse (x[1], out int od) || !int.TryParse (x[2], out int dm) || !int.TryParse (x[3], out int ka))
                            continue;
                        sema.Periodi.Add (new SchedulePeriod
                        {
                            Day = dan, OdMin = od, DoMin = dm, KanalId = ka
                        });
                    }
                    r.Add (sema);
                }
            }
            catch { }
            return r;
        }

        // 1 = ponedjeljak ... 7 = nedjelja
        public static int GetDayOfWeek (DateTime vrijeme) => ((int)vrijeme.DayOfWeek + 6) % 7 + 1;
        public static int GetChannelAt (ScheduleEntry s, DateTime vrijeme)
        {
            // Computes the weekday and minute of day. For example, Sunday 13:30 gives dan 7 ((0 +
            // 6) % 7 + 1) and min 810.
            int dan = GetDayOfWeek (vrijeme), min = vrijeme.Hour * 60 + vrijeme.Minute;
            // When periods overlap, the first one covering that minute wins; 0 means no period
            // covers it.
            return s.Periodi.FirstOrDefault (p => p.Day == dan && p.OdMin <= min && min < p.DoMin)?.KanalId ?? 0;
        }
        public static DateTime GetNextChange (ScheduleEntry s, DateTime x)
        {
            DateTime ? best = null;
            var pocetak = x.Date;
            // Scans today and the next seven days for period starts and ends strictly after x,
            // keeping the earliest one.
            for (int d = 0; d <= 7; d++)
            {
                var dan = pocetak.AddDays (d);
                int danSedmice = GetDayOfWeek (dan);
                foreach (var p in s.Periodi.Where (p => p.Day == danSedmice))
                    foreach (int gr in new [] { p.OdMin, p.DoMin })
                    {
                        // A DoMin of 1440 lands on the next midnight.
                        var di = dan.AddMinutes (gr);
                        if (di > x && (best == null || di < best)) best = di;
                    }
                // Stops once the best boundary falls on the day just scanned or earlier, since
                // later days can only give later times.
                if (best != null && best.Value.Date <= dan) break;
            }
            // With no periods at all, the next change is a week away.
            return best ?? x.AddDays (7);
        }
        public static List < (int KanalId, DateTime Od, DateTime Do) > GetSegments (ScheduleEntry s, DateTime od, DateTime kraj, int zadaniKanal)
        {
            var r = new List < (int, DateTime, DateTime) >();
            var x = od;
            // Capped at 500 steps, so a very long range with many boundaries is cut short before
            // kraj.
            for (int i = 0; x < kraj && i < 500; i++)
            {
                var sled = GetNextChange (s, x);
                if (sled > kraj) sled = kraj;
                int kid = GetChannelAt (s, x);
                // Time not covered by any period plays zadaniKanal.
                if (kid == 0) kid = zadaniKanal;
                // A step on the same channel as the last segment extends that segment instead of
                // adding a new one. For example, Monday 08:00-17:00 on channel 5 with default 2,
                // over Monday 00:00 to Tuesday 00:00, gives (2, 00:00-08:00), (5, 08:00-17:00) and
                // (2, 17:00-24:00).
                if (r.Count > 0 && r[^1].Item1 == kid) r[^1] = (kid, r[^1].Item2, sled);
                else r.Add ((kid, x, sled));
                x = sled;
            }
            return r;
        }
        public static string Describe (ScheduleEntry s)
        {
            // A schedule with no periods gives the fixed Messages.@do() text.
            if (s.Periodi.Count == 0) return Messages.@do ();
            // Index 0 is never read, because Day is clamped to 1-7 below; dani[1] serves day 1.
            string [] dani = { Messages.L(), Messages.dP(), Messages.dp(), Messages.dQ(), Messages.dq(), Messages.dR(), Messages.dr(), Messages.dS() };
            // Lists only the first three periods, sorted by day and then start time.
            string prvi = string.Join (Messages.aC(), s.Periodi.OrderBy (p => p.Day).ThenBy (p => p.OdMin).Take (3)
            .Select (p => $"{dani[Math.Clamp(p.Day,1,7)]}{Messages.n()}{FormatMinutes (p.OdMin)}{Messages.bN()}{FormatMinutes (p.DoMin)}"));
            // When there are more than three periods, the total count is appended.
            return prvi + (s.Periodi.Count > 3 ? $"{Messages.ds()}{s.Periodi.Count}{Messages.dT()}" : Messages.L());
        }
    }
}
