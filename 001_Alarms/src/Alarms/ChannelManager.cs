/*
 * Keeps the channel list in _lista, guarded by _brava, and resolves which channel plays now.
 * RefreshChannels, UpdateChannels and UpdateNoPlayerChannels fill the list from KeyValueStore text
 * records or server data, and the record format is parsed back by splitting on '\n' and '|'. The
 * id stored in ParentalLock picks the channel: a negative id points to a schedule, and RucnoUSemi
 * can override that schedule until its next change. StartMonitor runs Petlja on its own thread,
 * which every two seconds, or sooner when _probudi is set, starts, watches or stops the network
 * stream and pauses or releases local playout. Failed starts wait 10, 20, 40 and then 60 seconds,
 * and tracks heard on a stream are logged once each.
 */
using Aria.Player;
using ManagedBass;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Alarms
{
    public static class ChannelManager
    {
        /// <summary>
        /// Null until the first load, then replaced as a whole. Index 0 always holds an Id 0 entry,
        /// because every loader builds its list around CreateManualEntry or NoPlayerEntry, and code
        /// such as Izabrani falls back to _lista[0].
        /// </summary>
        static List<Channel> _lista;

        // _lista se čita i zamjenjuje s više dretvi. List<T> nije bezbjedan za to,
        // pa se čita i mijenja pod bravom.
        static readonly object _brava = new object();

        // Izlaz petlje izvora, za prikaz korisniku
        public static volatile string Status = Messages.L();

        /// <summary>
        /// Non-null while the monitor runs, so StartMonitor can refuse to start a second loop.
        /// </summary>
        static CancellationTokenSource _cts;
        /// <summary>
        /// Set by anything that changes the selection or the list, which cuts Petlja's two-second
        /// wait short. Because it is auto-reset, several Set calls made before the wait collapse
        /// into one wake-up.
        /// </summary>
        static readonly AutoResetEvent _probudi = new AutoResetEvent(false);

        // Automatika "mod": FAJL, STREAM ili HIBRID.
        public const string ModFajl = "FAJL";
        public const string ModStream = "STREAM";
        public const string ModHibrid = "HIBRID";

        /// <summary>
        /// Set true by ObavijestiOUspjehu and false by Petlja's no-stream branch and by
        /// OdlozitiPokusaj.
        /// </summary>
        public static volatile bool StreamAktivan;

        const string RucnoKanal = "sema.rucno.kanal";
        const string RucnoDo = "sema.rucno.do";

        /// <summary>Razlog koji se daje kad se kanal ne može izabrati.</summary>
        public const string RazlogSamoStream =
            "Način reprodukcije je zaključan na stream: kanal bez streama se ne može izabrati.";

        /// <summary>
        /// Remembers the last unrecognised mode so Mod logs each distinct bad value once instead of
        /// on every loop pass.
        /// </summary>
        static volatile string _nepoznatMod;
        /// <summary>
        /// Set by the ParentalLock handler and consumed by Petlja, which then counts the pass as a
        /// change and restarts the stream.
        /// </summary>
        static volatile bool _ponovoSpoji;
        /// <summary>
        /// Playlist cached by Obavijesti, with its key made from the channel id and the file's last
        /// write ticks, so the file is reread only when it changes.
        /// </summary>
        static PlaylistStore.PlaylistFile _streamLista;
        static string _streamListaKljuc;
        /// <summary>
        /// Failures since the last success. The pause derived from it starts at 10 seconds and is
        /// recomputed on each failure.
        /// </summary>
        static int _neuspjeliPokusaji;
        static int _pauzaPokusaja = 10;

        /// <summary>
        /// Writes one record per channel with the fields id, name, Opis, StreamUrl and a flag for
        /// SamoZaSemu. Entries with Id &lt;= 0 and Probni entries are skipped, so the manual entry
        /// and the fixed defaults are rebuilt in code and never stored. Text fields pass through
        /// SanitizeText so that LoadCache's split on '\n' and '|' still finds the right fields.
        /// </summary>
        static void SaveCache(List<Channel> lista)
        {
            KeyValueStore.Set(Messages.Cr(), string.Join(Messages.M(), lista
                .Where(k => k.Id > 0 && !k.Probni)
                .Select(k => k.Id + Messages.l() + SanitizeText(k.Name) + Messages.l() + SanitizeText(k.Opis) + Messages.l() + SanitizeText(k.StreamUrl) + Messages.l() + (k.SamoZaSemu ? Messages.CS() : Messages.L()))));
        }

        /// <summary>
        /// Returns null whenever the stored text gives no usable channel, so that RefreshChannels
        /// falls back to DefaultChannels.
        /// </summary>
        static List<Channel> LoadCache()
        {
            try
            {
                string tekst = KeyValueStore.Get(Messages.Cr());
                if (string.IsNullOrWhiteSpace(tekst))
                    return null;

                // Entry 0 is always rebuilt from the current custom name rather than read from the
                // store.
                var lista = new List<Channel> { DefaultChannels()[0] };
                foreach (string red in tekst.Split('\n'))
                {
                    string[] polja = red.Split('|');
                    // A line with fewer than four fields, or with a non-numeric or non-positive
                    // id, is dropped. SamoZaSemu is set only when a fifth field matches exactly
                    // what SaveCache writes for true.
                    if (polja.Length >= 4 && int.TryParse(polja[0], out int id) && id > 0)
                        lista.Add(new Channel { Id = id, Name = polja[1], Opis = polja[2], StreamUrl = polja[3], ImaListu = true, SamoZaSemu = polja.Length >= 5 && polja[4] == Messages.CS() });
                }
                // For example, text whose only line is malformed leaves just entry 0, giving Count
                // 1 and a null result. The same null comes back if anything throws.
                return lista.Count > 1 ? lista : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reloads _lista from the store and never notifies. ReloadChannels adds the notification
        /// and the wake-up.
        /// </summary>
        internal static void RefreshChannels()
        {
            // With BezPlejera the list comes from its own store key and holds only stream
            // channels, and the cached full list is ignored.
            if (DeviceLicense.BezPlejera)
            {
                List<Channel> bezPlejera = LoadNoPlayerChannels();
                lock (_brava)
                {
                    _lista = bezPlejera;
                }
                // Skip(1) leaves the Id 0 entry out of the logged names.
                Log.LogInfo(Messages.Cs() + (bezPlejera.Count > 1 ? string.Join(Messages.aC(), bezPlejera.Skip(1).Select(k => k.Name)) : Messages.CT()));
                return;
            }

            List<Channel> kes = LoadCache();
            lock (_brava)
            {
                _lista = kes ?? DefaultChannels();
            }
            // Logged only when the cache was used; falling back to the defaults is silent.
            if (kes != null)
                Log.LogInfo(Messages.Ct() + string.Join(Messages.aC(), kes.Skip(1).Select(k => k.Name)));
        }

        static Channel NoPlayerEntry()
        {
            return new Channel { Id = 0, Name = Messages.CU(), Opis = Messages.Cu() };
        }

        /// <summary>
        /// Any exception is swallowed, and the list keeps whatever lines were parsed before it,
        /// always including entry 0.
        /// </summary>
        static List<Channel> LoadNoPlayerChannels()
        {
            var lista = new List<Channel> { NoPlayerEntry() };
            try
            {
                string tekst = KeyValueStore.Get(Messages.CV());
                if (!string.IsNullOrWhiteSpace(tekst))
                {
                    foreach (string red in tekst.Split('\n'))
                    {
                        string[] polja = red.Split('|');
                        // Besides the checks LoadCache makes, the fourth field must be non-blank,
                        // because a channel here is only useful with a stream URL.
                        if (polja.Length >= 4 && int.TryParse(polja[0], out int id) && id > 0 && !string.IsNullOrWhiteSpace(polja[3]))
                            lista.Add(new Channel { Id = id, Name = polja[1], Opis = polja[2], StreamUrl = polja[3], ImaListu = false });
                    }
                }
            }
            catch
            {
            }
            return lista;
        }

        /// <summary>
        /// Does nothing unless BezPlejera is set. Channels without a stream URL are dropped and the
        /// rest follow m_redoslijed.
        /// </summary>
        internal static void UpdateNoPlayerChannels(List<KanalDC> kanali)
        {
            if (!DeviceLicense.BezPlejera)
                return;

            var nova = new List<Channel> { NoPlayerEntry() };
            foreach (KanalDC k in kanali.Where(k => !string.IsNullOrWhiteSpace(k.m_streamUrl)).OrderBy(k => k.m_redoslijed))
                nova.Add(new Channel { Id = k.m_kanalId, Name = k.m_naziv, Opis = k.m_opis, StreamUrl = k.m_streamUrl, ImaListu = false });

            bool promijenjeno;
            lock (_brava)
            {
                // Both lists are flattened into comparable text under the lock, so a concurrent
                // replacement cannot slip between the compare and the swap. Identical server data
                // writes, notifies and wakes nothing.
                string staro = string.Join(Messages.bh(), (_lista ?? new List<Channel>()).Select(k => k.Id + Messages.l() + k.Name + Messages.l() + k.Opis + Messages.l() + k.StreamUrl));
                string novo = string.Join(Messages.bh(), nova.Select(k => k.Id + Messages.l() + k.Name + Messages.l() + k.Opis + Messages.l() + k.StreamUrl));
                promijenjeno = staro != novo;
                if (promijenjeno)
                    _lista = nova;
            }
            if (!promijenjeno)
                return;

            // Only runs on a real change. The Id 0 entry is left out because LoadNoPlayerChannels
            // recreates it.
            KeyValueStore.Set(Messages.CV(), string.Join(Messages.M(), nova
                .Where(k => k.Id > 0)
                .Select(k => k.Id + Messages.l() + SanitizeLabel(k.Name) + Messages.l() + SanitizeLabel(k.Opis) + Messages.l() + SanitizeLabel(k.StreamUrl))));
            Log.LogInfo(Messages.Cv() + (nova.Count > 1 ? string.Join(Messages.aC(), nova.Skip(1).Select(k => k.Name)) : Messages.CW()));
            SyncService.Instance.NotifyChannelChanged();
            // Wakes Petlja so a removed or changed stream is acted on at once.
            _probudi.Set();
        }

        /// <summary>
        /// Order matters: the list is reloaded before listeners are told and before the loop is
        /// woken, so both see the new list.
        /// </summary>
        internal static void ReloadChannels()
        {
            RefreshChannels();
            SyncService.Instance.NotifyChannelChanged();
            _probudi.Set();
        }

        /// <summary>
        /// Uses the stored custom name, trimmed, when one exists; otherwise a fixed name and
        /// description.
        /// </summary>
        static Channel CreateManualEntry()
        {
            string naziv = KeyValueStore.Get(Messages.Cw());
            if (!string.IsNullOrWhiteSpace(naziv))
                return new Channel { Id = 0, Name = naziv.Trim(), Opis = Messages.CX(), ImaListu = true };
            return new Channel { Id = 0, Name = Messages.Cx(), Opis = Messages.CY(), ImaListu = true };
        }

        /// <summary>
        /// Replaces '|' and '\n' like the record sanitizers and trims. A null stored name counts as
        /// Messages.L(), so passing the same value again changes nothing.
        /// </summary>
        internal static void SetCustomName(string naziv)
        {
            naziv = (naziv ?? Messages.L()).Replace('|', '/').Replace('\n', ' ').Trim();
            if (naziv == (KeyValueStore.Get(Messages.Cw()) ?? Messages.L()))
                return;

            KeyValueStore.Set(Messages.Cw(), naziv);
            lock (_brava)
            {
                // Updates entry 0 in place under the lock when it has Id 0, so the new name shows
                // without a reload.
                if (_lista != null && _lista.Count > 0 && _lista[0].Id == 0)
                    _lista[0] = CreateManualEntry();
            }
            Log.LogInfo(Messages.Cy() + (naziv.Length > 0 ? naziv : Messages.CW()));
        }

        /// <summary>
        /// The manual entry plus four fixed entries marked Probni. Probni keeps them out of
        /// SaveCache and out of track logging in Obavijesti.
        /// </summary>
        static List<Channel> DefaultChannels()
        {
            return new List<Channel>
            {
                CreateManualEntry(),
                new Channel { Id = 633, Name = Messages.CZ(), Opis = Messages.Cz(), StreamUrl = Messages.cA(), ImaListu = true, Probni = true },
                new Channel { Id = 634, Name = Messages.ca(), Opis = Messages.Cz(), StreamUrl = Messages.cB(), ImaListu = true, Probni = true },
                new Channel { Id = 636, Name = Messages.cb(), Opis = Messages.Cz(), StreamUrl = Messages.cC(), ImaListu = true, Probni = true },
                new Channel { Id = 637, Name = Messages.cc(), Opis = Messages.Cz(), StreamUrl = Messages.cD(), ImaListu = true, Probni = true }
            };
        }

        /// <summary>
        /// Loads the list lazily if nothing has filled it yet. Entries marked SamoZaSemu are hidden
        /// here, though Izabrani can still find them by id.
        /// </summary>
        public static List<Channel> GetVisibleChannels()
        {
            List<Channel> vidljivi;
            lock (_brava)
            {
                List<Channel> lista = _lista;
                if (lista == null)
                {
                    lista = DeviceLicense.BezPlejera ? LoadNoPlayerChannels() : DefaultChannels();
                    _lista = lista;
                }
                // ToList gives the caller a new list, so the schedule entries added below never
                // reach _lista.
                vidljivi = lista.Where(k => !k.SamoZaSemu).ToList();
            }

            if (DeviceLicense.BezPlejera)
            {
                // With BezPlejera only stream channels are offered. If there are none, the full
                // visible list is returned so callers still get at least entry 0.
                List<Channel> saStreamom = vidljivi.Where(k => k.ImaStream).ToList();
                if (saStreamom.Count <= 0)
                    return vidljivi;
                return saStreamom;
            }

            // Each schedule becomes a pseudo-channel with a negated id, so schedule 5 appears as
            // -5. This matches how AktivnaSema decodes a negative stored id.
            foreach (Scheduler.ScheduleEntry sema in Scheduler.GetAll())
                vidljivi.Add(new Channel { Id = -sema.Id, Name = Messages.cd() + sema.Naziv, Opis = string.IsNullOrWhiteSpace(sema.Opis) ? Scheduler.Describe(sema) : sema.Opis, ImaListu = true });
            return vidljivi;
        }

        /// <summary>
        /// Same lazy load as GetVisibleChannels, but returns a copy of every entry, including
        /// SamoZaSemu ones and excluding schedule pseudo-channels.
        /// </summary>
        public static List<Channel> GetAllChannels()
        {
            lock (_brava)
            {
                List<Channel> lista = _lista;
                if (lista == null)
                {
                    lista = DeviceLicense.BezPlejera ? LoadNoPlayerChannels() : DefaultChannels();
                    _lista = lista;
                }
                return lista.ToList();
            }
        }

        /// <summary>
        /// Gives 0 when the stored value is missing or is not an integer, and 0 selects entry 0.
        /// </summary>
        public static int Podrazumijevani
        {
            get
            {
                if (!int.TryParse(KeyValueStore.Get(Messages.cE()), out int id))
                    return 0;
                return id;
            }
        }

        /// <summary>
        /// Server channels with m_status 1 become normal entries in m_redoslijed order. Those with
        /// m_status 2 are added as SamoZaSemu unless an entry with the same id was already added.
        /// </summary>
        internal static void UpdateChannels(List<KanalDC> kanali)
        {
            var nova = new List<Channel> { DefaultChannels()[0] };
            foreach (KanalDC k in kanali.Where(k => k.m_status == 1).OrderBy(k => k.m_redoslijed))
                nova.Add(new Channel { Id = k.m_kanalId, Name = k.m_naziv, Opis = k.m_opis, StreamUrl = k.m_streamUrl, ImaListu = true });
            foreach (KanalDC k in kanali.Where(k => k.m_status == 2 && !nova.Any(c => c.Id == k.m_kanalId)))
                nova.Add(new Channel { Id = k.m_kanalId, Name = k.m_naziv, Opis = k.m_opis, StreamUrl = k.m_streamUrl, ImaListu = true, SamoZaSemu = true });

            // The default is the first m_status 1 channel flagged m_podrazumijevani, or 0 if there
            // is none. It is stored on every call, whether or not the list changed.
            KanalDC podrazumijevani = kanali.FirstOrDefault(k => k.m_status == 1 && k.m_podrazumijevani);
            KeyValueStore.Set(Messages.cE(), (podrazumijevani != null ? podrazumijevani.m_kanalId : 0).ToString());

            bool promijenjeno;
            lock (_brava)
            {
                // Before the first load, the old state is taken to be DefaultChannels. The
                // signature includes SamoZaSemu, so moving a channel between status 1 and 2 counts
                // as a change.
                string staro = string.Join(Messages.bh(), (_lista ?? DefaultChannels()).Select(k => k.Id + Messages.l() + k.Name + Messages.l() + k.Opis + Messages.l() + k.StreamUrl + Messages.l() + k.SamoZaSemu));
                string novo = string.Join(Messages.bh(), nova.Select(k => k.Id + Messages.l() + k.Name + Messages.l() + k.Opis + Messages.l() + k.StreamUrl + Messages.l() + k.SamoZaSemu));
                promijenjeno = staro != novo;
                if (promijenjeno)
                    _lista = nova;
            }
            if (promijenjeno)
            {
                SaveCache(nova);
                SyncService.Instance.NotifyChannelChanged();
                Log.LogInfo(Messages.ce() + string.Join(Messages.aC(), nova.Skip(1).Select(k => k.Name + (k.SamoZaSemu ? Messages.GX() : Messages.L()))));
            }

            // Checks that the stored selection still exists. 0 always does, a negative id needs
            // its schedule, and a positive id needs a channel in the new list that is not
            // SamoZaSemu.
            int izabrani = ParentalLock.ReadInt(Messages.CI(), 0);
            bool postoji = izabrani == 0 || (izabrani < 0 ? Scheduler.GetById(-izabrani) != null : nova.Any(k => k.Id == izabrani && !k.SamoZaSemu));
            if (!postoji)
            {
                Log.LogError((izabrani < 0 ? Messages.cf() + (-izabrani).ToString() : Messages.cF() + izabrani.ToString()) + Messages.cG() + (podrazumijevani != null ? podrazumijevani.m_naziv : Messages.cg()));
                // An invalid selection is replaced with the server default, or with 0.
                ParentalLock.UpdateState(Messages.CI(), (podrazumijevani != null ? podrazumijevani.m_kanalId : 0).ToString(), ClockSync.Sada, Messages.CQ(), !ParentalLock.IsLocked(Messages.CI()));
            }
            // Wakes the loop when either the list or the selection changed.
            if (promijenjeno || !postoji)
                _probudi.Set();
        }

        /// <summary>
        /// Notifies and wakes only when Scheduler.Update reports that something changed.
        /// </summary>
        internal static void UpdateSchedules(List<KanalSemaDC> seme)
        {
            if (!Scheduler.Apply(seme))
                return;
            SyncService.Instance.NotifyChannelChanged();
            _probudi.Set();
        }

        /// <summary>
        /// The entry as stored, which may be a schedule pseudo-channel, falling back to the first
        /// visible entry when the id is not visible. If SamoStream makes it unselectable, the
        /// resolved playing channel is returned instead.
        /// </summary>
        public static Channel IzabraniUnos
        {
            get
            {
                int id = ParentalLock.ReadInt(Messages.CI(), 0);
                Channel unos = GetVisibleChannels().FirstOrDefault(k => k.Id == id) ?? GetVisibleChannels()[0];
                if (!IsSelectable(unos))
                    return Izabrani;
                return unos;
            }
        }

        /// <summary>
        /// A negative stored id -n means schedule n. The result is null for ids &gt;= 0 or when
        /// that schedule no longer exists.
        /// </summary>
        public static Scheduler.ScheduleEntry AktivnaSema
        {
            get
            {
                int id = ParentalLock.ReadInt(Messages.CI(), 0);
                if (id >= 0)
                    return null;
                return Scheduler.GetById(-id);
            }
        }

        /// <summary>
        /// A temporary channel inside the active schedule, returned only while its expiry ticks are
        /// positive and still in the future. The stored values stay until ClearManualOverride, but
        /// once ClockSync.Sada reaches the expiry this returns null and the timetable takes over
        /// again.
        /// </summary>
        public static (int, DateTime)? RucnoUSemi
        {
            get
            {
                if (AktivnaSema == null)
                    return null;
                long doKad = KeyValueStore.GetLong(Messages.cH(), 0L);
                if (doKad <= 0L || ClockSync.Sada.Ticks >= doKad)
                    return null;
                if (!int.TryParse(KeyValueStore.Get(Messages.ch()), out int kanal))
                    return null;
                return (kanal, new DateTime(doKad));
            }
        }

        /// <summary>
        /// Skips the writes when no expiry is stored.
        /// </summary>
        static void ClearManualOverride()
        {
            if (KeyValueStore.GetLong(Messages.cH(), 0L) == 0L)
                return;
            KeyValueStore.SetLong(Messages.cH(), 0L);
            KeyValueStore.Set(Messages.ch(), Messages.L());
        }

        /// <summary>
        /// Resolves the channel that should sound now. For a negative stored id: an active override
        /// wins; otherwise the schedule's channel at this moment; otherwise, or when that is 0 or
        /// the schedule is gone, Podrazumijevani. For example, stored -3, schedule 3 present, no
        /// override, and GetChannelAt returning 0 gives Podrazumijevani.
        /// </summary>
        public static Channel Izabrani
        {
            get
            {
                int id = ParentalLock.ReadInt(Messages.CI(), 0);
                Scheduler.ScheduleEntry sema = id < 0 ? Scheduler.GetById(-id) : null;
                if (id < 0)
                {
                    (int, DateTime)? rucno = RucnoUSemi;
                    if (rucno.HasValue)
                    {
                        id = rucno.Value.Item1;
                    }
                    else if (sema != null)
                    {
                        id = Scheduler.GetChannelAt(sema, ClockSync.Sada);
                        if (id == 0)
                            id = Podrazumijevani;
                    }
                    else
                    {
                        id = Podrazumijevani;
                    }
                }

                Channel izabrani;
                lock (_brava)
                {
                    if (_lista == null)
                        _lista = DeviceLicense.BezPlejera ? LoadNoPlayerChannels() : DefaultChannels();

                    // The search covers SamoZaSemu entries too, so a schedule can point at
                    // channels hidden from the picker.
                    izabrani = _lista.FirstOrDefault(k => k.Id == id);
                    if (izabrani == null)
                    {
                        // An unknown id falls back to the first stream channel with BezPlejera,
                        // and otherwise, or if none has a stream, to entry 0.
                        if (DeviceLicense.BezPlejera)
                            izabrani = _lista.FirstOrDefault(k => k.ImaStream);
                        if (izabrani == null)
                            izabrani = _lista[0];
                    }
                }

                // The stream-only rule is applied only outside a schedule; sema is also null when
                // a negative id names a deleted schedule. The list is copied under the lock and
                // searched outside it, and if no stream channel exists the choice stays as it is.
                if (sema == null && !izabrani.ImaStream && SamoStream)
                {
                    List<Channel> kopija;
                    lock (_brava)
                    {
                        kopija = _lista.ToList();
                    }
                    izabrani = FindStreamFallback(kopija) ?? izabrani;
                }
                return izabrani;
            }
        }

        /// <summary>
        /// True only when the ParentalLock setting read with Messages.CN() is locked and Mod is not
        /// Messages.cI().
        /// </summary>
        public static bool SamoStream
        {
            get { return ParentalLock.IsLocked(Messages.CN()) && Mod != Messages.cI(); }
        }

        /// <summary>
        /// Null is never selectable. Schedule entries and stream channels always are, and other
        /// channels only when SamoStream is off.
        /// </summary>
        public static bool IsSelectable(Channel kanal)
        {
            return kanal != null && (kanal.JeSema || kanal.ImaStream || !SamoStream);
        }

        /// <summary>
        /// Prefers the default channel if it has a stream, then the first stream channel that is
        /// not SamoZaSemu. It returns null when none has a stream.
        /// </summary>
        static Channel FindStreamFallback(List<Channel> lista)
        {
            List<Channel> kandidati = lista.Where(k => !k.SamoZaSemu).ToList();
            int podrazumijevani = Podrazumijevani;
            Channel kanal = kandidati.FirstOrDefault(k => k.Id == podrazumijevani && k.ImaStream);
            if (kanal == null)
                kanal = kandidati.FirstOrDefault(k => k.ImaStream);
            return kanal;
        }

        public static bool TrySelectChannel(int id, string izvor)
        {
            return TrySelectChannelWithError(id, izvor, out _);
        }

        /// <summary>
        /// The order of checks matters. An unselectable visible channel is refused and audited as a
        /// failure, while ids not in the visible list fall through to ParentalLock.
        /// </summary>
        public static bool TrySelectChannelWithError(int id, string izvor, out string greska)
        {
            greska = null;
            Channel kanal = GetVisibleChannels().FirstOrDefault(k => k.Id == id);
            if (kanal != null && !IsSelectable(kanal))
            {
                greska = Messages.ci();
                AuditLog.Append(Messages.CI(), ParentalLock.ResolveName(Messages.CI(), ParentalLock.ReadSetting(Messages.CI())), ParentalLock.ResolveName(Messages.CI(), id.ToString()), izvor, false, Messages.cJ());
                return false;
            }

            // While a schedule is active and the selection is not locked, picking a normal channel
            // becomes an override that lasts until the schedule's next change. The stored
            // selection keeps pointing at the schedule.
            Scheduler.ScheduleEntry sema = AktivnaSema;
            if (sema != null && id >= 0 && !ParentalLock.IsLocked(Messages.CI()))
            {
                // Read before the override is stored, so the audit records the channel that was
                // playing before.
                Channel trenutni = Izabrani;
                DateTime doKad = Scheduler.GetNextChange(sema, ClockSync.Sada);
                KeyValueStore.Set(Messages.ch(), id.ToString());
                KeyValueStore.SetLong(Messages.cH(), doKad.Ticks);
                AuditLog.Append(Messages.CI(), ParentalLock.ResolveName(Messages.CI(), trenutni.Id.ToString()), ParentalLock.ResolveName(Messages.CI(), id.ToString()), izvor, true,
                    Messages.cj() + doKad.ToString(Messages.bZ()) + Messages.cK() + sema.Naziv);
                Log.LogInfo(Messages.ck() + id + Messages.cL() + doKad.ToString(Messages.bZ()) + Messages.cl() + sema.Naziv + Messages.Q());
                SyncService.Instance.NotifyChannelChanged();
                _probudi.Set();
                return true;
            }

            // Choosing the current schedule again while an override runs cancels the override.
            // Without an override, the id goes on to ApplyLockState like any other.
            if (id < 0 && id == ParentalLock.ReadInt(Messages.CI(), 0))
            {
                if (RucnoUSemi.HasValue)
                {
                    ClearManualOverride();
                    AuditLog.Append(Messages.CI(), Messages.cM(), ParentalLock.ResolveName(Messages.CI(), id.ToString()), izvor, true, Messages.cm());
                    SyncService.Instance.NotifyChannelChanged();
                    _probudi.Set();
                    return true;
                }
            }

            return ParentalLock.ApplyLockState(Messages.CI(), id.ToString(), izvor);
        }

        /// <summary>
        /// Checks the stream first, then local music; for music it looks up
        /// PlayoutChannel.Music.Kanal among all channels, using the bare number when the name is
        /// not found.
        /// </summary>
        public static (string, string) GetNowPlayingInfo()
        {
            Channel izabrani = Izabrani;
            if (BassAudioPlayer.Instance.StreamSvira)
                return (Messages.cN(), Messages.cn() + izabrani.Name);

            if (BassAudioPlayer.Instance.MuzikaSvira)
            {
                int kanal = PlayoutChannel.Music.Kanal;
                string muzika = kanal > 0
                    ? Messages.co() + (GetAllChannels().FirstOrDefault(k => k.Id == kanal)?.Name ?? kanal.ToString())
                    : Messages.cO();
                if (izabrani.ImaStream && Mod != Messages.cI())
                    return (Messages.cP(), Messages.cp() + muzika + Messages.Q());
                return (Messages.cP(), Messages.cQ() + muzika + (izabrani.ImaStream ? Messages.cq() : Messages.L()) + Messages.Q());
            }

            if (izabrani.ImaStream && Mod == Messages.cN())
                return (Messages.cR(), Messages.cr());
            return (Messages.cR(), Messages.cS());
        }

        /// <summary>
        /// Channels without a stream always report Messages.cI(), whatever Mod says.
        /// </summary>
        public static string EfektivniMod
        {
            get { return Izabrani.ImaStream ? Mod : Messages.cI(); }
        }

        /// <summary>
        /// With BezPlejera the mode is fixed. Otherwise the setting is trimmed and upper-cased, so
        /// a value differing only in case or spacing still matches one of the three accepted
        /// values.
        /// </summary>
        public static string Mod
        {
            get
            {
                if (DeviceLicense.BezPlejera)
                    return Messages.cN();

                string m = (ParentalLock.ReadSetting(Messages.CN()) ?? Messages.L()).Trim().ToUpperInvariant();
                if (m == Messages.cI() || m == Messages.cN() || m == Messages.cs())
                    return m;

                // A non-empty unknown value is logged once per distinct value and then treated as
                // Messages.cs(), as a blank setting is.
                if (m.Length > 0 && _nepoznatMod != m)
                {
                    _nepoznatMod = m;
                    Log.LogError(Messages.cT() + m + Messages.ct());
                }
                return Messages.cs();
            }
        }

        /// <summary>The handler StartMonitor attaches and StopMonitor removes.</summary>
        static Action<string> _naPromjenu;

        /// <summary>
        /// Does nothing while _cts is set. The handler turns ParentalLock changes into loop work:
        /// one key forces a reconnect, a selection change drops any override and notifies, and all
        /// three keys wake the loop.
        /// </summary>
        public static void StartMonitor()
        {
            if (_cts != null)
                return;

            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            ParentalLock.Promijenjeno += _naPromjenu = kljuc =>
            {
                if (kljuc == Messages.Cj())
                    _ponovoSpoji = true;
                if (kljuc == Messages.CI())
                    ClearManualOverride();
                if (kljuc == Messages.CI() || kljuc == Messages.CN() || kljuc == Messages.Cj())
                    _probudi.Set();
                if (kljuc == Messages.CI())
                    SyncService.Instance.NotifyChannelChanged();
            };

            // LongRunning gives the loop a dedicated thread, since it blocks in WaitOne between
            // passes.
            Task.Factory.StartNew(() => Petlja(ct), ct, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// The Set makes a waiting loop see the cancellation at once instead of after up to two
        /// seconds.
        /// </summary>
        public static void StopMonitor()
        {
            ParentalLock.Promijenjeno -= _naPromjenu;
            _cts?.Cancel();
            _cts = null;
            _probudi.Set();
        }

        /// <summary>
        /// The locals hold what the previous pass saw, so channel and mode changes can be detected.
        /// zadnjiSpremljeni starts at int.MinValue so that the first stored value never matches it.
        /// </summary>
        static void Petlja(CancellationToken ct)
        {
            int zadnji = -1;         // -1: još ništa nije uveženo
            int zadnjiSpremljeni = int.MinValue;
            string zadnjiMod = null;
            DateTime sljedeciPokusaj = DateTime.MinValue;
            DateTime zastojOd = DateTime.MinValue;

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    Channel izabrani = Izabrani;
                    string mod = Mod;
                    // A pending reconnect request counts as a change, which forces a restart of a
                    // stream that is already playing.
                    bool promjena = izabrani.Id != zadnji || mod != zadnjiMod || _ponovoSpoji;
                    _ponovoSpoji = false;
                    int spremljeni = ParentalLock.ReadInt(Messages.CI(), 0);

                    if (promjena)
                    {
                        Log.LogInfo(Messages.cU() + izabrani.Name + Messages.cu() + izabrani.Id + Messages.cV() + mod + (izabrani.ImaStream || mod == Messages.cI() ? Messages.L() : Messages.cv()));

                        Scheduler.ScheduleEntry sema = AktivnaSema;
                        // Audited only when the channel changed while the stored selection did
                        // not, meaning the schedule's timetable or an override expiry moved it.
                        // zadnji != -1 skips the first pass after start.
                        if (sema != null && zadnji != -1 && izabrani.Id != zadnji && spremljeni == zadnjiSpremljeni)
                        {
                            DateTime doKad = Scheduler.GetNextChange(sema, ClockSync.Sada);
                            AuditLog.Append(Messages.cW(), ParentalLock.ResolveName(Messages.CI(), zadnji.ToString()), ParentalLock.ResolveName(Messages.CI(), izabrani.Id.ToString()), Messages.aS(), true,
                                Messages.cf() + sema.Naziv + Messages.cw() + doKad.ToString(Messages.bZ()) + (RucnoUSemi.HasValue ? Messages.cX() : Messages.L()));
                            SyncService.Instance.NotifyChannelChanged();
                        }

                        zadnjiSpremljeni = spremljeni;
                        zadnji = izabrani.Id;
                        zadnjiMod = mod;
                        // A change resets the backoff, so a new channel or mode is tried at once
                        // instead of waiting out the previous channel's pause.
                        sljedeciPokusaj = DateTime.MinValue;
                        _neuspjeliPokusaji = 0;
                        zastojOd = DateTime.MinValue;
                    }

                    // No stream, or mode Messages.cI(): any running stream fades out over
                    // MediaPlayer.FadeMs, or 2000 ms when that is not positive, and local playout
                    // is released.
                    if (!izabrani.ImaStream || mod == Messages.cI())
                    {
                        if (BassAudioPlayer.Instance.StanjeStreama.HasValue)
                            BassAudioPlayer.Instance.StopStream(MediaPlayer.FadeMs > 0 ? MediaPlayer.FadeMs : MediaPlayer.UtisajMs);
                        Obavijesti(false);
                        StreamAktivan = false;

                        Status = izabrani.ImaListu ? izabrani.Name + Messages.cY() : izabrani.Name + Messages.cx();
                    }
                    else
                    {
                        PlaybackState? stanje = BassAudioPlayer.Instance.StanjeStreama;
                        // A start is attempted when there is no stream handle, or on a change even
                        // if the old stream still plays, but only once the backoff time has
                        // passed.
                        if (!stanje.HasValue || promjena)
                        {
                            if (DateTime.Now >= sljedeciPokusaj)
                            {
                                // Local playout is paused before the attempt. Only the no-stream
                                // branch or OdlozitiPokusaj release it again.
                                Obavijesti(true);

                                Status = izabrani.Name + Messages.cy() + ResolveStreamUrl(izabrani) + Messages.cZ();
                                Log.LogInfo(Messages.cz() + izabrani.Name + Messages.aR() + ResolveStreamUrl(izabrani) + Messages.Q());

                                if (BassAudioPlayer.Instance.PlayNetworkStream(ResolveStreamUrl(izabrani), 100, 3000, Messages.cF() + izabrani.Name + Messages.DA(), out string greska))
                                {
                                    Log.LogInfo(Messages.Da() + izabrani.Name + Messages.DB() + ResolveStreamUrl(izabrani) + Messages.Q());
                                    MediaPlayer.IzvorMuzike = -1;
                                    ObavijestiOUspjehu(izabrani);
                                    zastojOd = DateTime.MinValue;
                                    Status = izabrani.Name + Messages.Db();
                                }
                                else
                                {
                                    Log.LogThrottled(Messages.DC(), Messages.Da() + izabrani.Name + Messages.Dc() + greska, null);
                                    // A half-opened stream left by the failed start is stopped
                                    // before the next attempt is scheduled.
                                    if (BassAudioPlayer.Instance.StanjeStreama.HasValue)
                                        BassAudioPlayer.Instance.StopStream(1000);
                                    OdlozitiPokusaj(izabrani, mod);
                                    // Pauza reads the value OdlozitiPokusaj has just set, so the
                                    // first failure waits 10 s and the fourth and later wait 60 s.
                                    sljedeciPokusaj = DateTime.Now.AddSeconds(Pauza());
                                }
                            }
                        }
                        else if (stanje == PlaybackState.Playing)
                        {
                            // A playing stream clears the stall timer and records success on every
                            // pass. ObavijestiOUspjehu audits only a recovery after failures.
                            zastojOd = DateTime.MinValue;
                            ObavijestiOUspjehu(izabrani);
                            Log.FlushRepeats(Messages.DC());

                            string naslov = BassAudioPlayer.Instance.GetStreamTitle();
                            Status = izabrani.Name + Messages.Db() + (string.IsNullOrEmpty(naslov) ? Messages.L() : Messages.DD() + TrackNameCache.CleanTitle(naslov));
                            Obavijesti(izabrani, naslov);
                        }
                        else
                        {
                            // Any state other than Playing starts a stall timer. Stopped fails at
                            // once, and any other state fails once it has lasted more than 15
                            // seconds, with the same backoff as a failed start.
                            if (zastojOd == DateTime.MinValue)
                                zastojOd = DateTime.Now;

                            if (stanje == PlaybackState.Stopped || (DateTime.Now - zastojOd).TotalSeconds > 15)
                            {
                                Log.LogError(Messages.Da() + izabrani.Name + Messages.Dd() + stanje + Messages.Q());
                                BassAudioPlayer.Instance.StopStream(1000);
                                OdlozitiPokusaj(izabrani, mod);
                                sljedeciPokusaj = DateTime.Now.AddSeconds(Pauza());
                                zastojOd = DateTime.MinValue;
                            }
                            else
                            {
                                Status = izabrani.Name + Messages.DE();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and the loop goes on, so one bad pass does not stop
                    // monitoring.
                    Log.LogException(Messages.De(), ex);
                }

                // Waits two seconds or until _probudi is set.
                _probudi.WaitOne(2000);
            }
        }

        /// <summary>
        /// Swaps the host of the channel's stream URL for a configured one. The ParentalLock
        /// setting comes first, then the platform's StreamHost, and exceptions from the platform
        /// lookup are ignored.
        /// </summary>
        internal static string ResolveStreamUrl(Channel kanal)
        {
            string puno = kanal.StreamUrl;
            string host = ParentalLock.ReadSetting(Messages.Cj());

            if (string.IsNullOrWhiteSpace(host))
            {
                try
                {
                    host = Application.Platforma?.GetSettings()?.StreamHost;
                }
                catch
                {
                }
            }

            // With no host, or a URL that is not absolute, the stored URL is used unchanged.
            if (string.IsNullOrWhiteSpace(host) || !Uri.TryCreate(puno, UriKind.Absolute, out Uri orig))
                return puno;

            // The result is built from the scheme, Messages.DF(), the trimmed host and
            // PathAndQuery, so the original host and port are dropped while the path and query are
            // kept.
            return orig.Scheme + Messages.DF() + host.Trim() + orig.PathAndQuery;
        }

        /// <summary>
        /// Logs the track heard on a stream, at most once per item. Probni channels and ids &lt;= 0
        /// are never logged.
        /// </summary>
        static void Obavijesti(Channel kanal, string naslovPjesme)
        {
            if (kanal.Probni || kanal.Id <= 0)
                return;

            try
            {
                DateTime sada = ClockSync.Sada;
                string oznaka = ArchiveCatalog.ChannelLabel(kanal.Id);
                DateTime? planOd = PlaylistStore.GetLastWriteTime(1, oznaka);

                string planKljuc = kanal.Id + Messages.l() + planOd?.Ticks;
                if (planKljuc != _streamListaKljuc)
                {
                    _streamLista = planOd.HasValue ? PlaylistStore.LoadPlaylist(1, oznaka) : null;
                    _streamListaKljuc = planKljuc;
                }
                // Picks the last playlist item whose Pocetak is not later than now, which assumes
                // Stavke are in time order.
                PlaylistStore.PlaylistItem planZadnji = _streamLista?.Stavke.LastOrDefault(st => st.Pocetak <= sada);

                string kljucStavke;
                DateTime pocetak;
                int fileId;
                if (planZadnji != null)
                {
                    kljucStavke = kanal.Id + Messages.l() + planZadnji.Pocetak.Ticks + Messages.l() + planZadnji.FileId;
                    pocetak = planZadnji.Pocetak;
                    fileId = planZadnji.FileId;
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(naslovPjesme))
                        return;
                    kljucStavke = kanal.Id + Messages.l() + naslovPjesme;
                    // Without a playlist item the stream title identifies the track, and the start
                    // is cut to whole seconds: 10,000,000 ticks is one second, so 12:00:05.73
                    // becomes 12:00:05.
                    pocetak = new DateTime(sada.Ticks - sada.Ticks % 10000000L);
                    fileId = 0;
                }

                // The stored key is the last item logged, so the same item seen on later passes is
                // skipped.
                if (KeyValueStore.Get(Messages.Df()) == kljucStavke)
                    return;

                if (string.IsNullOrWhiteSpace(naslovPjesme) && planZadnji != null)
                {
                    // An item found without a title is logged only after it has run 15 seconds.
                    // The key is not stored on this return, so a later pass tries again.
                    if ((sada - planZadnji.Pocetak).TotalSeconds < 15)
                        return;
                }

                KeyValueStore.Set(Messages.Df(), kljucStavke);

                string opis = Messages.DG() + naslovPjesme + Messages.n() + fileId;

                // ActionLog gets an entry only with a player; the plain log line is always
                // written.
                if (!DeviceLicense.BezPlejera)
                    ActionLog.WriteEntry(pocetak, fileId, opis, kanal.Id, Messages.cN());

                Log.LogInfo(Messages.Da() + kanal.Name + Messages.Dg() + fileId + Messages.DH() + PlayoutChannel.FormatTime(pocetak) + Messages.Dh() + naslovPjesme);
            }
            catch (Exception ex)
            {
                Log.LogError(Messages.DI() + ex.Message);
            }
        }

        static int Pauza()
        {
            return _pauzaPokusaja;
        }

        /// <summary>
        /// Audits a recovery only after at least one failure, then resets the count.
        /// </summary>
        static void ObavijestiOUspjehu(Channel kanal)
        {
            if (_neuspjeliPokusaji > 0)
                AuditLog.Append(Messages.cN(), Messages.Di(), Messages.DJ(), Messages.aS(), true, kanal.Name);

            _neuspjeliPokusaji = 0;
            StreamAktivan = true;
        }

        /// <summary>
        /// Counts the failure and sets the next pause: 1 gives 10 s, 2 gives 20, 3 gives 40, and
        /// any later failure 60 s. Only the first failure of a run is audited.
        /// </summary>
        static void OdlozitiPokusaj(Channel kanal, string mod)
        {
            _neuspjeliPokusaji++;

            _pauzaPokusaja = _neuspjeliPokusaji switch
            {
                1 => 10,
                2 => 20,
                3 => 40,
                _ => 60
            };

            if (_neuspjeliPokusaji == 1)
                AuditLog.Append(Messages.cN(), Messages.DJ(), Messages.Di(), Messages.aS(), true,
                    kanal.Name + Messages.Dj() + mod + (mod == Messages.cs() && kanal.ImaListu ? Messages.Dk() : Messages.DK()));

            StreamAktivan = false;

            // In mode Messages.cs() with a channel that has ImaListu, local playout is released
            // while the stream is down. Otherwise it stays paused with the Messages.DM() text.
            if (mod == Messages.cs() && kanal.ImaListu)
            {
                Obavijesti(false);
                Status = kanal.Name + Messages.DL() + _pauzaPokusaja + Messages.Dl();
            }
            else
            {
                Obavijesti(true, Messages.DM());
                Status = kanal.Name + Messages.Dm() + _pauzaPokusaja + Messages.Dl();
            }
        }

        /// <summary>
        /// Applies the same paused flag and text to both Music and Dzinglovi so that they stay in
        /// step.
        /// </summary>
        static void Obavijesti(bool pauziraj, string razlog = null)
        {
            PlayoutChannel.Music.SetPaused(pauziraj, razlog);
            PlayoutChannel.Dzinglovi.SetPaused(pauziraj, razlog);
        }

        /// <summary>
        /// Replaces '|' and '\n' so a value cannot split a record or shift fields when it is parsed
        /// back. Null becomes Messages.L().
        /// </summary>
        internal static string SanitizeText(string tekst)
        {
            return (tekst ?? Messages.L()).Replace('|', '/').Replace('\n', ' ');
        }

        internal static string SanitizeLabel(string tekst)
        {
            return (tekst ?? Messages.L()).Replace('|', '/').Replace('\n', ' ');
        }
    }
}
