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
        private static HttpListener _listener;
        private static int _pokusaj;

        /// <summary>Akcije pokretanja/zaustavljanja plejera.</summary>
        public static Action PokreniPlejer, ZaustaviPlejer;

        /// <summary>Adresa na kojoj server slusa.</summary>
        public static string Adresa { get; private set; }

        /// <summary>Pokrece server; ako ne moze slusati, pokusava ponovo svakih 5 s, najvise 12 puta.</summary>
        public static void StartServer(int r)
        {
            int s = r;
            if (_listener != null)
            {
                return;
            }
            int t = Interlocked.Increment(ref _pokusaj);
            if (TryStart(s))
            {
                return;
            }
            _ = Task.Run(async delegate
            {
                for (int attempt = 0; attempt < 12 && t == _pokusaj && _listener == null; attempt++)
                {
                    await Task.Delay(5000);
                    if (t == _pokusaj && _listener == null && TryStart(s))
                        break;
                }
            });
        }

        private static bool TryStart(int r)
        {
            string[] array = new string[2]
            {
                (!OperatingSystem.IsWindows()) ? $"{Messages.FS()}{r}{Messages.az()}" : $"{Messages.Fs()}{r}{Messages.az()}",
                $"{Messages.FT()}{r}{Messages.az()}"
            };
            string[] array2 = array;
            foreach (string text in array2)
            {
                try
                {
                    HttpListener httpListener = new HttpListener
                    {
                        Prefixes = { text }
                    };
                    httpListener.Start();
                    _listener = httpListener;
                    Adresa = text.Replace(Messages.Ft(), Messages.FU()).Replace(Messages.bd(), Messages.FU());
                }
                catch (Exception ex)
                {
                    Log.LogThrottled(Messages.Fu() + text, Messages.FV() + text + Messages.p() + ex.Message, null);
                    continue;
                }
                break;
            }
            if (_listener == null)
            {
                Log.LogThrottled(Messages.Fv(), Messages.FW() + r + Messages.Fw(), null);
                return false;
            }
            Log.FlushRepeats(Messages.Fv());
            Log.LogInfo(Messages.FX() + Adresa);
            HttpListener s = _listener;
            _ = Task.Run(() => ListenAsync(s));
            return true;
        }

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

        private static async Task ListenAsync(HttpListener r)
        {
            while (r == _listener && r.IsListening)
            {
                try
                {
                    HttpListenerContext ctx = await r.GetContextAsync();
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

        private static void HandleRequest(HttpListenerContext r)
        {
            try
            {
                string s = r.Request.Url?.AbsolutePath ?? Messages.az();
                string t = r.Request.HttpMethod;
                if (t == Messages.FZ() && (s == Messages.az() || s == Messages.Fz()))
                {
                    Respond(r, 200, Messages.fA(), Messages.fa());
                }
                else if (t == Messages.FZ() && s == Messages.fB())
                {
                    Respond(r, 200, Messages.fb(), Log.ReadTail(300));
                }
                else if (t == Messages.FZ() && s == Messages.fC())
                {
                    Respond(r, 200, Messages.fb(), ReadHelp());
                }
                else if (t == Messages.FZ() && s == Messages.fc())
                {
                    Respond(r, 200, Messages.fD(), JsonSerializer.Serialize(BuildState()));
                }
                else if (t == Messages.fd() && s.StartsWith(Messages.fE()))
                {
                    using StreamReader streamReader = new StreamReader(r.Request.InputStream, Encoding.UTF8);
                    JsonElement root = JsonDocument.Parse(streamReader.ReadToEnd()).RootElement;
                    if (s == Messages.fe())
                    {
                        if (!ParentalLock.ApplyLockState(Messages.Ci(), (root.GetProperty(Messages.fK()).GetString() ?? Messages.L()), Messages.fk()))
                        {
                            Forbidden(r);
                            return;
                        }
                    }
                    else if (s == Messages.fF())
                    {
                        int id = root.GetProperty(Messages.fL()).GetInt32();
                        if (!ChannelManager.GetVisibleChannels().Any((Channel k) => k.Id == id))
                        {
                            Respond(r, 400, Messages.fl(), Messages.fM());
                            return;
                        }
                        if (!ChannelManager.TrySelectChannelWithError(id, Messages.fk(), out string error))
                        {
                            if (error != null)
                            {
                                Respond(r, 409, Messages.fb(), error);
                                return;
                            }
                            Forbidden(r);
                            return;
                        }
                    }
                    else if (s == Messages.fG())
                    {
                        string text = (root.GetProperty(Messages.fm()).GetString() ?? Messages.L()).ToUpperInvariant();
                        if (text != Messages.cI() && text != Messages.cN() && text != Messages.cs())
                        {
                            Respond(r, 400, Messages.fl(), Messages.fN());
                            return;
                        }
                        if (!ParentalLock.ApplyLockState(Messages.CN(), text, Messages.fk()))
                        {
                            Forbidden(r);
                            return;
                        }
                    }
                    else if (s == Messages.fg())
                    {
                        bool flag = root.GetProperty(Messages.ep()).GetBoolean();
                        if (!ParentalLock.ApplyLockState(Messages.CB(), flag ? Messages.CF() : Messages.q(), Messages.fk()))
                        {
                            Forbidden(r);
                            return;
                        }
                    }
                    else if (s == Messages.fH())
                    {
                        string text2 = root.GetProperty(Messages.fn()).GetString();
                        Action action = ((text2 == Messages.fO()) ? PokreniPlejer : ((text2 != Messages.fo()) ? null : ZaustaviPlejer));
                        if (action == null)
                        {
                            Respond(r, 400, Messages.fb(), Messages.fP());
                            return;
                        }
                        Log.LogInfo(Messages.fp() + text2 + Messages.fQ());
                        Application.IzvorKomande = Messages.fk();
                        action();
                    }
                    else if (s == Messages.ff())
                    {
                        if (!SyncState.Radi)
                        {
                            Respond(r, 409, Messages.fb(), Messages.fq());
                            return;
                        }
                        string text3 = ((!root.TryGetProperty(Messages.fK(), out var value)) ? Messages.L() : (value.GetString() ?? Messages.L()));
                        int num = (root.TryGetProperty(Messages.fR(), out JsonElement value2) ? value2.GetInt32() : 1);
                        int num2 = (root.TryGetProperty(Messages.fr(), out JsonElement value3) ? value3.GetInt32() : 100);
                        int num3 = (root.TryGetProperty(Messages.en(), out JsonElement value4) ? value4.GetInt32() : 15);
                        byte[] array;
                        try
                        {
                            array = Convert.FromBase64String(root.GetProperty(Messages.fS()).GetString() ?? Messages.L());
                        }
                        catch (Exception)
                        {
                            Respond(r, 400, Messages.fb(), Messages.fs());
                            return;
                        }
                        bool flag2 = root.TryGetProperty(Messages.fT(), out var value5) && value5.ValueKind == JsonValueKind.True;
                        if (!flag2 && !NameCache.Validate(array, out string error2))
                        {
                            Respond(r, 400, Messages.fb(), error2);
                            return;
                        }
                        string text4 = ((!root.TryGetProperty(Messages.ft(), out var value6)) ? Messages.L() : (value6.GetString() ?? Messages.L()));
                        if (text4 != Messages.L())
                        {
                            string text5 = ((!root.TryGetProperty(Messages.fU(), out var value7)) ? Messages.L() : (value7.GetString() ?? Messages.L()));
                            bool flag3 = !root.TryGetProperty(Messages.fu(), out var value8) || value8.GetBoolean();
                            if (!PlaybackScheduler.Schedule(array, text3, num2, num3, text4, text5, num, flag3, out string error3))
                            {
                                Respond(r, 400, Messages.fb(), error3 ?? Messages.fV());
                                return;
                            }
                            NameCache.Save(array, text3);
                            int num4 = Math.Clamp(num, 1, BassAudioPlayer.MaxDozvoljenoPonavljanja);
                            bool flag4 = num4 < Math.Max(1, num);
                            AuditLog.Append(Messages.fv(), null, $"{text3}{Messages.n()}{text4}{Messages.bN()}{text5}{Messages.fW()}{num4}{(flag3 ? Messages.fw() : Messages.L())}", Messages.fk(), true, null);
                            Respond(r, 200, Messages.fD(), JsonSerializer.Serialize(new
                            {
                                ok = true,
                                zakazano = true,
                                puta = num4,
                                ograniceno = flag4,
                                poruka = (flag4 ? (Messages.fX() + 100 + Messages.fx()) : null)
                            }));
                            return;
                        }
                        if (!BassAudioPlayer.Instance.PlaySeries(array, num, num2, num3, text3, out int num5, out string text6))
                        {
                            Respond(r, 400, Messages.fb(), text6 ?? Messages.fY());
                            return;
                        }
                        if (!flag2)
                        {
                            NameCache.Save(array, text3);
                        }
                        bool flag5 = num5 < Math.Max(1, num);
                        AuditLog.Append(Messages.fy(), null, $"{text3}{Messages.fW()}{num5}", Messages.fk(), true, null);
                        Respond(r, 200, Messages.fD(), JsonSerializer.Serialize(new
                        {
                            ok = true,
                            ponavljanja = num5,
                            ograniceno = flag5,
                            poruka = (flag5 ? (Messages.fX() + 100 + Messages.fZ()) : null)
                        }));
                        return;
                    }
                    else if (s == Messages.fI())
                    {
                        BassAudioPlayer.Instance.CancelSeries();
                    }
                    else if (s == Messages.fJ())
                    {
                        PlaybackScheduler.Clear();
                        AuditLog.Append(Messages.fz(), null, Messages.GA(), Messages.fk(), true, null);
                    }
                    else if (s == Messages.fj())
                    {
                        AuditLog.Append(Messages.Ga(), null, Messages.GB(), Messages.fk(), true, null);
                        Log.LogInfo(Messages.Gb());
                        SyncService.Instance.WakeUp();
                    }
                    else if (s == Messages.fi())
                    {
                        string text7 = (root.GetProperty(Messages.GC()).GetString() ?? Messages.L()).Trim();
                        if (text7.StartsWith(Messages.Gc()))
                        {
                            text7 = text7.Substring(7);
                        }
                        text7 = text7.TrimEnd('/');
                        if (text7 != Messages.L() && !Regex.IsMatch(text7, Messages.GD()))
                        {
                            Respond(r, 400, Messages.fb(), Messages.Gd());
                            return;
                        }
                        ParentalLock.ApplyLockState(Messages.Cj(), text7, Messages.fk());
                    }
                    else if (s == Messages.fh())
                    {
                        int num6 = Math.Clamp(root.GetProperty(Messages.GE()).GetInt32(), 0, 100);
                        if (!ParentalLock.ApplyLockState(Messages.CR(), num6.ToString(), Messages.fk()))
                        {
                            Forbidden(r);
                            return;
                        }
                    }
                    else
                    {
                        Respond(r, 404, Messages.fl(), Messages.CW());
                        return;
                    }
                    Respond(r, 200, Messages.fD(), Messages.Ge());
                }
                else
                {
                    Respond(r, 404, Messages.fl(), Messages.CW());
                }
            }
            catch (Exception ex)
            {
                Log.LogError(Messages.GF() + ex.Message);
                try
                {
                    Respond(r, 500, Messages.fl(), ex.Message);
                }
                catch
                {
                }
            }
        }

        private static void Forbidden(HttpListenerContext r)
        {
            Respond(r, 403, Messages.fb(), Messages.Gf());
        }

        private static void Respond(HttpListenerContext r, int s, string t, string u)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(u);
            r.Response.StatusCode = s;
            r.Response.ContentType = t;
            r.Response.Headers[Messages.GG()] = Messages.Gg();
            r.Response.ContentLength64 = bytes.Length;
            r.Response.OutputStream.Write(bytes, 0, bytes.Length);
            r.Response.OutputStream.Close();
        }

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
            bool povezan = aliveZadnji.HasValue && (DateTime.Now - aliveZadnji.Value).TotalMinutes < 7.0 && SyncState.AliveGreska == null;
            string listaNaziv = (music.Kanal <= 0) ? Messages.cO() : (ChannelManager.GetVisibleChannels().FirstOrDefault((Channel k) => k.Id == music.Kanal)?.Name ?? music.Kanal.ToString());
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

        private static object BuildScheduleState()
        {
            Scheduler.ScheduleEntry aktivnaSema = ChannelManager.AktivnaSema;
            if (aktivnaSema == null)
            {
                return null;
            }
            DateTime sada = ClockSync.Sada;
            (int, DateTime)? rucnoUSemi = ChannelManager.RucnoUSemi;
            List<(int, DateTime, DateTime)> list = Scheduler.GetSegments(aktivnaSema, sada, sada.AddDays(7.0), ChannelManager.Podrazumijevani);
            string sljedeca = null;
            int sadaKanal = ChannelManager.Izabrani.Id;
            (int kanal, DateTime vrijeme, DateTime kraj) promjena = list.FirstOrDefault(((int, DateTime, DateTime) d) => d.Item1 != sadaKanal && d.Item2 > sada);
            if (promjena.kraj > DateTime.MinValue)
            {
                string text = ChannelManager.GetAllChannels().FirstOrDefault((Channel k) => k.Id == promjena.kanal)?.Name ?? ((promjena.kanal == 0) ? Messages.GI() : promjena.kanal.ToString());
                sljedeca = ((promjena.vrijeme.Date == sada.Date) ? promjena.vrijeme.ToString(Messages.bW()) : promjena.vrijeme.ToString(Messages.Gi())) + Messages.dN() + text;
            }
            return new
            {
                naziv = aktivnaSema.Naziv,
                rucnoDo = rucnoUSemi?.Item2.ToString(Messages.bW()),
                sljedeca = sljedeca
            };
        }

        internal static string GetNowPlayingSource()
        {
            if (BassAudioPlayer.Instance.StreamSvira)
            {
                string text = BassAudioPlayer.Instance.GetStreamTitle();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return TrackNameCache.CleanTitle(text);
                }
                return null;
            }
            if (BassAudioPlayer.Instance.MuzikaSvira)
            {
                int fileIndex = PlayoutChannel.Music.ZadnjiPustenId;
                if (fileIndex <= 0)
                {
                    return null;
                }
                return TrackNameCache.GetName(fileIndex) ?? $"{Messages.GJ()}{fileIndex}";
            }
            return null;
        }
    }
}
