/*
 * Runs a small HTTP server that serves a page, a log tail, a help text and a JSON snapshot of the
 * player, and takes JSON commands on an API path prefix that change settings or drive playback.
 * StartServer makes one synchronous bind attempt through TryStart and, if that fails, starts a
 * background retry loop. A successful bind starts ListenAsync, which passes each request to
 * HandleRequest on its own task; HandleRequest picks a branch by method and path and answers
 * through Respond. The static _listener and the _pokusaj counter are shared by the start, retry,
 * accept and stop paths, and StopServer uses both to end them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Alarms
{
    /// <summary>
    /// Web prikaz plejera: HTTP server posluzuje stranicu, log, pomoc i stanje plejera (JSON),
    /// a POST zahtjevi na /api mijenjaju postavke i upravljaju plejerom.
    /// </summary>
    public static class WebControlServer
    {
        /// <summary>
        /// The single active listener, or null when not listening; the retry loop and ListenAsync
        /// both compare against it to decide whether to keep going.
        /// </summary>
        private static HttpListener _listener;
        /// <summary>
        /// Counter bumped by every StartServer that gets past the early return and by every
        /// StopServer; a retry task keeps the value it captured and gives up once the two differ.
        /// </summary>
        private static int _pokusaj;

        /// <summary>Akcije pokretanja/zaustavljanja plejera.</summary>
        public static Action PokreniPlejer, ZaustaviPlejer;

        /// <summary>Adresa na kojoj server slusa.</summary>
        public static string Adresa { get; private set; }

        /// <summary>Pokrece server; ako ne moze slusati, pokusava ponovo svakih 5 s, najvise 12 puta.</summary>
        public static void StartServer(int port)
        {
            // While a listener exists a second call does nothing, not even bump the counter, so
            // retry tasks already running are not affected.
            if (_listener != null)
            {
                return;
            }
            // This value identifies this start request to its own retry loop below.
            int pokusaj = Interlocked.Increment(ref _pokusaj);
            // First attempt runs on the caller's thread; when it binds, no retry task is created.
            if (TryStart(port))
            {
                return;
            }
            // The retry task is not awaited, so StartServer returns right after the first failed
            // attempt.
            _ = Task.Run(async delegate
            {
                // At most 12 waits of 5 s, about one minute in all. The loop also ends early when
                // a later StartServer or StopServer changed the counter, or when a listener
                // appeared. For example, a start that fails at 0 s followed by StopServer at 7 s
                // makes the check after the 10 s wait see a different counter, and the loop ends.
                for (int attempt = 0; attempt < 12 && pokusaj == _pokusaj && _listener == null; attempt++)
                {
                    await Task.Delay(5000);
                    // Conditions are checked again after the delay because StopServer or another
                    // start may have run during the wait.
                    if (pokusaj == _pokusaj && _listener == null && TryStart(port))
                        break;
                }
            });
        }

        private static bool TryStart(int port)
        {
            // Two candidate prefixes, tried in order, both built from the port and the same
            // suffix; only the first one differs between Windows and other systems.
            string[] prefiksi = new string[2]
            {
                (!OperatingSystem.IsWindows()) ? $"{Messages.FS()}{port}{Messages.az()}" : $"{Messages.Fs()}{port}{Messages.az()}",
                $"{Messages.FT()}{port}{Messages.az()}"
            };
            // The first prefix whose listener starts wins and the break ends the loop; a failed
            // prefix moves on to the next one.
            foreach (string prefiks in prefiksi)
            {
                try
                {
                    // A fresh listener is built for each prefix, so a failed start does not carry
                    // into the next attempt.
                    HttpListener httpListener = new HttpListener
                    {
                        Prefixes = { prefiks }
                    };
                    httpListener.Start();
                    _listener = httpListener;
                    // Both replaced substrings become the same Messages.FU() value;
                    // GetLanAddresses later searches Adresa for that exact value to swap in real
                    // interface addresses.
                    Adresa = prefiks.Replace(Messages.Ft(), Messages.FU()).Replace(Messages.bd(), Messages.FU());
                }
                catch (Exception ex)
                {
                    // Failure is logged with a key that includes the prefix, so each prefix has
                    // its own throttled series across the 5 s retries.
                    Log.LogThrottled(Messages.Fu() + prefiks, Messages.FV() + prefiks + Messages.p() + ex.Message, null);
                    continue;
                }
                break;
            }
            if (_listener == null)
            {
                // Uses the same key that FlushRepeats clears after a success below, so a later
                // successful start closes this throttled series.
                Log.LogThrottled(Messages.Fv(), Messages.FW() + port + Messages.Fw(), null);
                return false;
            }
            Log.FlushRepeats(Messages.Fv());
            Log.LogInfo(Messages.FX() + Adresa);
            // The accept loop gets this exact instance, so once StopServer or a restart replaces
            // _listener, the old loop sees the mismatch and ends.
            HttpListener listener = _listener;
            _ = Task.Run(() => ListenAsync(listener));
            return true;
        }

        /// <summary>
        /// Returns null before any start. If Adresa has no Messages.FU() placeholder it is returned
        /// unchanged. Otherwise it yields one copy of Adresa per IPv4 address on an up,
        /// non-loopback interface, skipping addresses whose text starts with Messages.HX(), with
        /// the placeholder replaced by that address. Copies are joined with Messages.BS(). Two
        /// interfaces with addresses A and B give two entries, and Distinct drops repeats of the
        /// same address. With no match, or if the interface query throws, it falls back to Adresa.
        /// </summary>
        private static string GetLanAddresses()
        {
            if (Adresa == null)
            {
                return null;
            }
            if (!Adresa.Contains(Messages.FU()))
            {
                return Adresa;
            }
            try
            {
                List<string> list = (from i in NetworkInterface.GetAllNetworkInterfaces()
                                     where i.OperationalStatus == OperationalStatus.Up && !(i.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                                     from u in i.GetIPProperties().UnicastAddresses.Select((UnicastIPAddressInformation x) => x.Address)
                                     where u.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(u)
                                     where !u.ToString().StartsWith(Messages.HX())
                                     select Adresa.Replace(Messages.FU(), u.ToString())).Distinct().ToList();
                return (list.Count > 0) ? string.Join(Messages.BS(), list) : Adresa;
            }
            catch
            {
                return Adresa;
            }
        }

        /// <summary>
        /// Bumping the counter first stops any pending retry loop. _listener is cleared before Stop
        /// so that ListenAsync fails its identity check. Stop and Close sit in separate try blocks
        /// so that an exception from Stop still lets Close run. With no listener, both calls are
        /// skipped through the null-conditional.
        /// </summary>
        public static void StopServer()
        {
            Interlocked.Increment(ref _pokusaj);
            HttpListener l = _listener;
            _listener = null;
            try
            {
                l?.Stop();
            }
            catch
            {
            }
            try
            {
                l?.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Accept loop for one listener instance. Each context is handled on its own task, so a
        /// slow request does not hold up accepting the next one. Any exception from
        /// GetContextAsync, including the one raised when the listener is stopped, ends the loop,
        /// and nothing restarts it here.
        /// </summary>
        private static async Task ListenAsync(HttpListener listener)
        {
            while (listener == _listener && listener.IsListening)
            {
                try
                {
                    HttpListenerContext ctx = await listener.GetContextAsync();
                    _ = Task.Run(delegate
                    {
                        HandleRequest(ctx);
                    });
                }
                catch
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Reads an embedded resource as UTF-8 text. A missing resource and a read failure both
        /// return the same fallback text Messages.FY(); only the failure is logged.
        /// </summary>
        private static string ReadHelp()
        {
            try
            {
                using Stream stream = typeof(WebControlServer).Assembly.GetManifestResourceStream(Messages.Fx());
                if (stream == null)
                {
                    return Messages.FY();
                }
                using StreamReader streamReader = new StreamReader(stream, Encoding.UTF8);
                return streamReader.ReadToEnd();
            }
            catch (Exception ex)
            {
                Log.LogException(Messages.Fy(), ex);
                return Messages.FY();
            }
        }

        /// <summary>
        /// A null Url falls back to Messages.az(), the same value the first route accepts, so such
        /// a request is served the page. Every route below either replies and returns, or falls
        /// through to one shared success reply. Any exception reaches the catch at the end.
        /// </summary>
        private static void HandleRequest(HttpListenerContext ctx)
        {
            try
            {
                string putanja = ctx.Request.Url?.AbsolutePath ?? Messages.az();
                string metoda = ctx.Request.HttpMethod;
                if (metoda == Messages.FZ() && (putanja == Messages.az() || putanja == Messages.Fz()))
                {
                    // Page route, reachable through two paths with the same method.
                    Respond(ctx, 200, Messages.fA(), Messages.fa());
                }
                else if (metoda == Messages.FZ() && putanja == Messages.fB())
                {
                    // Log tail uses Log.ReadTail(300) here; the state snapshot uses 14.
                    Respond(ctx, 200, Messages.fb(), Log.ReadTail(300));
                }
                else if (metoda == Messages.FZ() && putanja == Messages.fC())
                {
                    Respond(ctx, 200, Messages.fb(), ReadHelp());
                }
                else if (metoda == Messages.FZ() && putanja == Messages.fc())
                {
                    // State route serializes the anonymous object from BuildState, whose property
                    // names become the JSON field names.
                    Respond(ctx, 200, Messages.fD(), JsonSerializer.Serialize(BuildState()));
                }
                else if (metoda == Messages.fd() && putanja.StartsWith(Messages.fE()))
                {
                    using StreamReader streamReader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                    // The body is read and parsed before the path is checked, so even an unknown
                    // API path must carry valid JSON. Malformed JSON, a missing required property
                    // or a wrong value kind makes JsonDocument or GetProperty throw, which the
                    // outer catch answers with 500.
                    JsonElement root = JsonDocument.Parse(streamReader.ReadToEnd()).RootElement;
                    // Branches that succeed without replying fall through to the shared 200 reply
                    // after the chain. Branches that need another status reply themselves and
                    // return.
                    if (putanja == Messages.fe())
                    {
                        // Every web command passes the same source value Messages.fk() to
                        // ParentalLock. When ApplyLockState returns false the request gets 403 and
                        // nothing changes here. A null string is replaced by Messages.L() before
                        // the call.
                        if (!ParentalLock.ApplyLockState(Messages.Ci(), (root.GetProperty(Messages.fK()).GetString() ?? Messages.L()), Messages.fk()))
                        {
                            Forbidden(ctx);
                            return;
                        }
                    }
                    else if (putanja == Messages.fF())
                    {
                        // The id must belong to a visible channel, or the reply is 400. After
                        // that, selection may still fail: a returned error text gives 409 with
                        // that text, and false with no text gives 403.
                        int id = root.GetProperty(Messages.fL()).GetInt32();
                        if (!ChannelManager.GetVisibleChannels().Any((Channel k) => k.Id == id))
                        {
                            Respond(ctx, 400, Messages.fl(), Messages.fM());
                            return;
                        }
                        if (!ChannelManager.TrySelectChannelWithError(id, Messages.fk(), out string error))
                        {
                            if (error != null)
                            {
                                Respond(ctx, 409, Messages.fb(), error);
                                return;
                            }
                            Forbidden(ctx);
                            return;
                        }
                    }
                    else if (putanja == Messages.fG())
                    {
                        // The mode is upper-cased with the invariant culture and must equal one of
                        // three constants; anything else is rejected with 400 before the lock is
                        // consulted.
                        string mod = (root.GetProperty(Messages.fm()).GetString() ?? Messages.L()).ToUpperInvariant();
                        if (mod != Messages.cI() && mod != Messages.cN() && mod != Messages.cs())
                        {
                            Respond(ctx, 400, Messages.fl(), Messages.fN());
                            return;
                        }
                        if (!ParentalLock.ApplyLockState(Messages.CN(), mod, Messages.fk()))
                        {
                            Forbidden(ctx);
                            return;
                        }
                    }
                    else if (putanja == Messages.fg())
                    {
                        // The boolean maps to one of two stored values. A non-boolean JSON value
                        // makes GetBoolean throw, which gives 500.
                        bool svira = root.GetProperty(Messages.ep()).GetBoolean();
                        if (!ParentalLock.ApplyLockState(Messages.CB(), svira ? Messages.CF() : Messages.q(), Messages.fk()))
                        {
                            Forbidden(ctx);
                            return;
                        }
                    }
                    else if (putanja == Messages.fH())
                    {
                        string akcija = root.GetProperty(Messages.fn()).GetString();
                        // Only two action strings map to delegates. An unknown string, or a
                        // matching string whose delegate was never assigned, both end in 400.
                        Action action = ((akcija == Messages.fO()) ? PokreniPlejer : ((akcija != Messages.fo()) ? null : ZaustaviPlejer));
                        if (action == null)
                        {
                            Respond(ctx, 400, Messages.fb(), Messages.fP());
                            return;
                        }
                        Log.LogInfo(Messages.fp() + akcija + Messages.fQ());
                        // The command source is set before the delegate runs, so the start or stop
                        // code runs with it already in place.
                        Application.IzvorKomande = Messages.fk();
                        action();
                    }
                    else if (putanja == Messages.ff())
                    {
                        // Series playback and scheduling are refused with 409 while SyncState.Radi
                        // is false.
                        if (!SyncState.Radi)
                        {
                            Respond(ctx, 409, Messages.fb(), Messages.fq());
                            return;
                        }
                        // Optional fields and their defaults: the name falls back to Messages.L(),
                        // repetitions to 1, volume to 100 and music level to 15. A present but
                        // non-integer value makes GetInt32 throw, which gives 500.
                        string text3 = ((!root.TryGetProperty(Messages.fK(), out var value)) ? Messages.L() : (value.GetString() ?? Messages.L()));
                        int ponavljanja = (root.TryGetProperty(Messages.fR(), out JsonElement ponavljanjaEl) ? ponavljanjaEl.GetInt32() : 1);
                        int jacina = (root.TryGetProperty(Messages.fr(), out JsonElement jacinaEl) ? jacinaEl.GetInt32() : 100);
                        int muzika = (root.TryGetProperty(Messages.en(), out JsonElement muzikaEl) ? muzikaEl.GetInt32() : 15);
                        byte[] array;
                        // This try covers both a missing property and bad base64, because
                        // GetProperty throws inside it. Both end in 400 with Messages.fs(), not
                        // 500.
                        try
                        {
                            array = Convert.FromBase64String(root.GetProperty(Messages.fS()).GetString() ?? Messages.L());
                        }
                        catch (Exception)
                        {
                            Respond(ctx, 400, Messages.fb(), Messages.fs());
                            return;
                        }
                        // The flag counts only when the property is the JSON literal true. It
                        // skips NameCache.Validate here and the NameCache.Save after immediate
                        // playback, but the scheduling branch saves regardless.
                        bool flag2 = root.TryGetProperty(Messages.fT(), out var value5) && value5.ValueKind == JsonValueKind.True;
                        if (!flag2 && !NameCache.Validate(array, out string error2))
                        {
                            Respond(ctx, 400, Messages.fb(), error2);
                            return;
                        }
                        // A start time other than Messages.L() switches to scheduling. The end
                        // time is optional, and a missing daily flag counts as true.
                        string odVrijeme = ((!root.TryGetProperty(Messages.ft(), out var odEl)) ? Messages.L() : (odEl.GetString() ?? Messages.L()));
                        if (odVrijeme != Messages.L())
                        {
                            string doVrijeme = ((!root.TryGetProperty(Messages.fU(), out var doEl)) ? Messages.L() : (doEl.GetString() ?? Messages.L()));
                            bool dnevno = !root.TryGetProperty(Messages.fu(), out var dnevnoEl) || dnevnoEl.GetBoolean();
                            if (!PlaybackScheduler.Schedule(array, text3, jacina, muzika, odVrijeme, doVrijeme, ponavljanja, dnevno, out string greskaZakazivanja))
                            {
                                Respond(ctx, 400, Messages.fb(), greskaZakazivanja ?? Messages.fV());
                                return;
                            }
                            NameCache.Save(array, text3);
                            // Clamps the reported count to 1 through the player's maximum and
                            // flags when the request was cut. With a limit of 5, a request for 8
                            // gives puta 5 and limited true. A request for 0 gives puta 1 against
                            // Math.Max(1, 0) = 1, so it is not limited.
                            int puta = Math.Clamp(ponavljanja, 1, BassAudioPlayer.MaxDozvoljenoPonavljanja);
                            bool putaOgraniceno = puta < Math.Max(1, ponavljanja);
                            AuditLog.Append(Messages.fv(), null, $"{text3}{Messages.n()}{odVrijeme}{Messages.bN()}{doVrijeme}{Messages.fW()}{puta}{(dnevno ? Messages.fw() : Messages.L())}", Messages.fk(), true, null);
                            Respond(ctx, 200, Messages.fD(), JsonSerializer.Serialize(new
                            {
                                ok = true,
                                zakazano = true,
                                puta = puta,
                                ograniceno = putaOgraniceno,
                                poruka = (putaOgraniceno ? (Messages.fX() + BassAudioPlayer.MaxDozvoljenoPonavljanja + Messages.fx()) : null)
                            }));
                            return;
                        }
                        // Immediate playback; PlaySeries reports how many repetitions it accepted,
                        // and that number is compared with the request (at least 1) to set the
                        // limited flag.
                        if (!BassAudioPlayer.Instance.PlaySeries(array, ponavljanja, jacina, muzika, text3, out int brojPonavljanja, out string greskaSerije))
                        {
                            Respond(ctx, 400, Messages.fb(), greskaSerije ?? Messages.fY());
                            return;
                        }
                        if (!flag2)
                        {
                            NameCache.Save(array, text3);
                        }
                        bool ponavljanjaOgranicena = brojPonavljanja < Math.Max(1, ponavljanja);
                        AuditLog.Append(Messages.fy(), null, $"{text3}{Messages.fW()}{brojPonavljanja}", Messages.fk(), true, null);
                        Respond(ctx, 200, Messages.fD(), JsonSerializer.Serialize(new
                        {
                            ok = true,
                            ponavljanja = brojPonavljanja,
                            ograniceno = ponavljanjaOgranicena,
                            poruka = (ponavljanjaOgranicena ? (Messages.fX() + BassAudioPlayer.MaxDozvoljenoPonavljanja + Messages.fZ()) : null)
                        }));
                        return;
                    }
                    else if (putanja == Messages.fI())
                    {
                        // Cancelling runs without any state check and gets the shared success
                        // reply unless it throws.
                        BassAudioPlayer.Instance.CancelSeries();
                    }
                    else if (putanja == Messages.fJ())
                    {
                        // Clears all scheduled playback and records the action in the audit log.
                        PlaybackScheduler.Clear();
                        AuditLog.Append(Messages.fz(), null, Messages.GA(), Messages.fk(), true, null);
                    }
                    else if (putanja == Messages.fj())
                    {
                        AuditLog.Append(Messages.Ga(), null, Messages.GB(), Messages.fk(), true, null);
                        Log.LogInfo(Messages.Gb());
                        // Asks the sync service to run now after logging and auditing the request.
                        SyncService.Instance.WakeUp();
                    }
                    else if (putanja == Messages.fi())
                    {
                        // The host is trimmed, a leading Messages.Gc() prefix is dropped by
                        // removing seven characters, and trailing slashes are removed. A value
                        // equal to Messages.L() bypasses the pattern check. Any other value must
                        // match Messages.GD() or the reply is 400.
                        string host = (root.GetProperty(Messages.GC()).GetString() ?? Messages.L()).Trim();
                        if (host.StartsWith(Messages.Gc()))
                        {
                            host = host.Substring(7);
                        }
                        host = host.TrimEnd('/');
                        if (host != Messages.L() && !Regex.IsMatch(host, Messages.GD()))
                        {
                            Respond(ctx, 400, Messages.fb(), Messages.Gd());
                            return;
                        }
                        // The result of ApplyLockState is not checked here, so this route answers
                        // with the shared success reply either way.
                        ParentalLock.ApplyLockState(Messages.Cj(), host, Messages.fk());
                    }
                    else if (putanja == Messages.fh())
                    {
                        // Volume is clamped before it is stored as text: 150 becomes 100 and -5
                        // becomes 0.
                        int jacinaPosto = Math.Clamp(root.GetProperty(Messages.GE()).GetInt32(), 0, 100);
                        if (!ParentalLock.ApplyLockState(Messages.CR(), jacinaPosto.ToString(), Messages.fk()))
                        {
                            Forbidden(ctx);
                            return;
                        }
                    }
                    else
                    {
                        // An unknown path under the API prefix gets 404, but only after its body
                        // parsed as JSON.
                        Respond(ctx, 404, Messages.fl(), Messages.CW());
                        return;
                    }
                    Respond(ctx, 200, Messages.fD(), Messages.Ge());
                }
                else
                {
                    Respond(ctx, 404, Messages.fl(), Messages.CW());
                }
            }
            catch (Exception ex)
            {
                // The error reply has its own try because the response may already have been
                // written and closed, in which case a second Respond would throw.
                Log.LogError(Messages.GF() + ex.Message);
                try
                {
                    Respond(ctx, 500, Messages.fl(), ex.Message);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Shared 403 reply for requests refused by the lock or by channel selection.
        /// </summary>
        private static void Forbidden(HttpListenerContext ctx)
        {
            Respond(ctx, 403, Messages.fb(), Messages.Gf());
        }

        /// <summary>
        /// Content length comes from the UTF-8 byte count, not the character count. Closing the
        /// output stream ends the response, so a context can be answered only once. Each reply also
        /// carries one fixed header, Messages.GG().
        /// </summary>
        private static void Respond(HttpListenerContext ctx, int status, string contentType, string tekst)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(tekst);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.Headers[Messages.GG()] = Messages.Gg();
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.OutputStream.Close();
        }

        /// <summary>
        /// Assembles a snapshot from many static subsystems, each read at the moment it is reached,
        /// not under one lock. A missing platform yields null fields and id 0, and a missing cache
        /// yields zero file count and sizes.
        /// </summary>
        private static object BuildState()
        {
            IPlatform platform = Application.Platforma;
            PlayerSettings plejer = platform?.GetSettings();
            PlayoutChannel music = PlayoutChannel.Music;
            FileCache cache = FileCache.Instance;
            (long ukupnoBajtova, long slobodnoBajtova) = cache?.GetDiskSpace() ?? (0L, 0L);
            string kartica = platform?.GetSelectedCard() ?? Messages.L();
            (string kod, string tekst) = ChannelManager.GetNowPlayingInfo();
            Channel izabrani = ChannelManager.Izabrani;
            (double pozicija, double trajanje) = BassAudioPlayer.Instance.GetProgress();
            double unaprijedSati = ArchiveCatalog.UnaprijedSati;
            (TimeSpan bezRupe, int preuzetoFajlova, int ukupnoFajlova) = music.GetWaitInfo(unaprijedSati);
            DateTime? aliveZadnji = SyncState.AliveZadnji;
            // Connected means the last alive signal is under 7 minutes old and no alive error is
            // set: 6 minutes gives true, 8 minutes gives false.
            bool povezan = aliveZadnji.HasValue && (DateTime.Now - aliveZadnji.Value).TotalMinutes < 7.0 && SyncState.AliveGreska == null;
            // A channel value of zero or less shows Messages.cO(). Otherwise the visible channel's
            // name is used, or the number as text when no visible channel has that id.
            string listaNaziv = (music.Kanal <= 0) ? Messages.cO() : (ChannelManager.GetVisibleChannels().FirstOrDefault((Channel k) => k.Id == music.Kanal)?.Name ?? music.Kanal.ToString());
            // Here upravljanje is true only when both delegates are set, and device code and state
            // appear only in device mode. The channel mode shows Messages.cI() when the playing
            // channel has no stream. The disk percentage is 100 minus free*100/total: 200 GB total
            // with 50 GB free gives 75, and zero total gives 0. sinhronizovano takes the list time
            // when it is later than the alive time; otherwise, or when either is null, the alive
            // time is used.
            return new
            {
                radi = SyncState.Radi,
                upravljanje = PokreniPlejer != null && ZaustaviPlejer != null,
                plejer = new
                {
                    id = plejer?.PlayerId ?? 0,
                    platforma = platform?.Naziv,
                    verzija = platform?.Verzija,
                    serijski = platform?.SerijskiBroj,
                    uredjaj = platform?.NazivUredjaja,
                    web = GetLanAddresses(),
                    kodUredjaja = (DeviceLicense.NacinUredjaja ? DeviceLicense.DeviceKey : null),
                    stanjeUredjaja = (DeviceLicense.NacinUredjaja ? DeviceLicense.Poruka : null)
                },
                vrijemeServera = ClockSync.Sada.ToString(Messages.Dx()),
                svira = BassAudioPlayer.Instance.MuzikaSvira || BassAudioPlayer.Instance.StreamSvira,
                sada = BassAudioPlayer.Instance.GetStatusText(),
                pjesma = new
                {
                    naslov = GetNowPlayingSource(),
                    pozicija = pozicija,
                    trajanje = trajanje
                },
                jingl = BuildJingleState(),
                izvor = new
                {
                    kod = kod,
                    tekst = tekst,
                    offline = tekst.StartsWith(Messages.GH())
                },
                kanal = new
                {
                    izabrani = ChannelManager.IzabraniUnos.Id,
                    svira = izabrani.Id,
                    naziv = izabrani.Name,
                    imaStream = izabrani.ImaStream,
                    status = ChannelManager.Status,
                    mod = (izabrani.ImaStream ? ChannelManager.Mod : Messages.cI()),
                    modPostavka = ChannelManager.Mod,
                    stream = ChannelManager.StreamAktivan,
                    sema = BuildScheduleState()
                },
                stream = new
                {
                    host = ParentalLock.ReadSetting(Messages.Cj()) ?? Messages.L(),
                    url = (izabrani.ImaStream ? ChannelManager.ResolveStreamUrl(izabrani) : Messages.L())
                },
                kanali = ChannelManager.GetVisibleChannels().Select((Channel u) => new
                {
                    id = u.Id,
                    naziv = u.Name,
                    opis = u.Opis,
                    stream = u.ImaStream,
                    lista = u.ImaListu,
                    probni = u.Probni,
                    sema = u.JeSema,
                    dozvoljen = ChannelManager.IsSelectable(u)
                }),
                samoStream = ChannelManager.SamoStream,
                raspored = new
                {
                    status = music.Status,
                    spremno = music.Spremno,
                    od = music.ListaOd?.ToString(Messages.bZ()),
                    @do = music.ListaDo?.ToString(Messages.bZ()),
                    stavki = music.BrojStavki,
                    pauza = music.Pauziran,
                    lista = ((music.Kanal > 0) ? (Messages.co() + listaNaziv) : listaNaziv)
                },
                spremnost = new
                {
                    sati = unaprijedSati,
                    bezRupeMin = (int)bezRupe.TotalMinutes,
                    preuzeto = preuzetoFajlova,
                    ukupno = ukupnoFajlova
                },
                okolina = music.GetQueueRows(5).Select((PlayoutChannel.QueueRow u) => new
                {
                    vrijeme = PlayoutChannel.FormatTime(u.Pocetak),
                    fajl = u.FileId,
                    naziv = TrackNameCache.GetName(u.FileId),
                    preuzet = u.Preuzet,
                    stanje = u.Stanje
                }),
                zvuk = new
                {
                    izlaz = BassAudioPlayer.Instance.TrenutniIzlaz,
                    izabrana = kartica,
                    kartice = BassAudioPlayer.Instance.ListDevices().Select((BassAudioPlayer.AudioDeviceInfo u) => new
                    {
                        naziv = u.Name,
                        podrazumijevana = u.Podrazumijevani,
                        ukljucena = u.IsEnabled
                    })
                },
                jacina = ParentalLock.ReadInt(Messages.CR(), 100),
                zvukUkljucen = ParentalLock.Svira,
                imaPin = ParentalLock.ImaPin,
                zakljucano = new
                {
                    zvuk = ParentalLock.IsLocked(Messages.Ci()),
                    kanal = ParentalLock.IsLocked(Messages.CI()),
                    mod = ParentalLock.IsLocked(Messages.CN()),
                    jacina = ParentalLock.IsLocked(Messages.CR()),
                    sviranje = ParentalLock.IsLocked(Messages.CB())
                },
                veza = new
                {
                    povezan = povezan,
                    alive = aliveZadnji?.ToString(Messages.eR()),
                    sinhronizovano = ((SyncState.ListaZadnja > aliveZadnji) ? SyncState.ListaZadnja : aliveZadnji)?.ToString(Messages.bW()),
                    greska = SyncState.AliveGreska,
                    lista = (SyncState.ListaGreska ?? SyncState.ListaOpis),
                    fajlovi = (SyncState.FajloviGreska ?? SyncState.FajloviStatus),
                    skida = SyncState.FajloviSkida,
                    preuzetoUSesiji = SyncState.PreuzetoUSesiji,
                    serverFajlova = SyncState.ServerFajlova,
                    serverVelicina = FileCache.FormatSize(SyncState.ServerBajtova),
                    licenca = ValidityWindow.ValidUntil?.ToString(Messages.Gh()),
                    licencaVazi = ValidityWindow.IsValid,
                    statistikaNaCekanju = ActionLog.PendingCount,
                    akcijeNaCekanju = AuditLog.PendingCount,
                    hub = HubClient.Stanje
                },
                disk = new
                {
                    fajlova = (cache?.Broj ?? 0),
                    zauzeto = FileCache.FormatSize(cache?.GetTotalSize() ?? 0),
                    slobodno = FileCache.FormatSize(slobodnoBajtova),
                    ukupno = FileCache.FormatSize(ukupnoBajtova),
                    procenat = ((ukupnoBajtova > 0) ? ((int)(100 - slobodnoBajtova * 100 / ukupnoBajtova)) : 0)
                },
                log = Log.ReadTail(14)
            };
        }

        /// <summary>
        /// Snapshot of the current jingle series, the repetition limit, the free-jingle name, the
        /// schedule summary and the clock time, nested as the jingl field of the state.
        /// </summary>
        private static object BuildJingleState()
        {
            (bool aktivna, int tekuci, int ukupno, string naziv) = BassAudioPlayer.Instance.StanjeSerije;
            return new
            {
                aktivna = aktivna,
                tekuci = tekuci,
                ukupno = ukupno,
                naziv = naziv,
                maxPonavljanja = BassAudioPlayer.MaxDozvoljenoPonavljanja,
                besplatna = DeviceLicense.BezPlejera,
                besplatniJingl = NameCache.GetCachedName(),
                zvukZaustavljen = !ParentalLock.Svira,
                glavnaJacina = BassAudioPlayer.Instance.GlavnaJacina,
                raspored = PlaybackScheduler.GetSummary(),
                vrijemeSada = ClockSync.Sada.ToString(Messages.bW())
            };
        }

        /// <summary>
        /// Returns null when no schedule is active. It looks at segments over the next 7 days and
        /// takes the first one that starts after now on a channel other than the one now playing.
        /// With no such segment, FirstOrDefault returns the default tuple, whose end is
        /// DateTime.MinValue, and that is why the end is checked before the text is built.
        /// </summary>
        private static object BuildScheduleState()
        {
            Scheduler.ScheduleEntry aktivnaSema = ChannelManager.AktivnaSema;
            if (aktivnaSema == null)
            {
                return null;
            }
            DateTime sada = ClockSync.Sada;
            (int, DateTime)? rucnoUSemi = ChannelManager.RucnoUSemi;
            List<(int, DateTime, DateTime)> segmenti = Scheduler.GetSegments(aktivnaSema, sada, sada.AddDays(7.0), ChannelManager.Podrazumijevani);
            string sljedeca = null;
            int sadaKanal = ChannelManager.Izabrani.Id;
            (int kanal, DateTime vrijeme, DateTime kraj) promjena = segmenti.FirstOrDefault(((int, DateTime, DateTime) d) => d.Item1 != sadaKanal && d.Item2 > sada);
            if (promjena.kraj > DateTime.MinValue)
            {
                // A channel id with no known channel shows Messages.GI() for 0, or the id as text
                // otherwise.
                string naziv = ChannelManager.GetAllChannels().FirstOrDefault((Channel k) => k.Id == promjena.kanal)?.Name ?? ((promjena.kanal == 0) ? Messages.GI() : promjena.kanal.ToString());
                // A change later today uses the Messages.bW() format, while a change on another
                // day uses Messages.Gi().
                sljedeca = ((promjena.vrijeme.Date == sada.Date) ? promjena.vrijeme.ToString(Messages.bW()) : promjena.vrijeme.ToString(Messages.Gi())) + Messages.dN() + naziv;
            }
            return new
            {
                naziv = aktivnaSema.Naziv,
                rucnoDo = rucnoUSemi?.Item2.ToString(Messages.bW()),
                sljedeca = sljedeca
            };
        }

        /// <summary>
        /// Stream playback is checked before music. A blank stream title gives null; otherwise the
        /// title is cleaned. For music, the last played file id must be positive, and its cached
        /// name is used, or Messages.GJ() followed by the id when no name is cached.
        /// </summary>
        internal static string GetNowPlayingSource()
        {
            if (BassAudioPlayer.Instance.StreamSvira)
            {
                string naslov = BassAudioPlayer.Instance.GetStreamTitle();
                if (!string.IsNullOrWhiteSpace(naslov))
                {
                    return TrackNameCache.CleanTitle(naslov);
                }
                return null;
            }
            if (BassAudioPlayer.Instance.MuzikaSvira)
            {
                int fileId = PlayoutChannel.Music.ZadnjiPustenId;
                if (fileId <= 0)
                {
                    return null;
                }
                return TrackNameCache.GetName(fileId) ?? $"{Messages.GJ()}{fileId}";
            }
            return null;
        }
    }
}
