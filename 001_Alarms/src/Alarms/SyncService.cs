/*
 * Keeps the player in step with the Player CMS server. Start runs a background loop and the hub
 * client. The loop runs a full pass at start, on WakeUp (the web's "sync now", a hub message), on a
 * changed channel and every 60 seconds; new statistics or audit entries wake a short pass that only
 * sends them. A pass connects to the first server of the settings that answers and goes through
 * its steps in order: device registration in device mode, licence, server time and alive, channels
 * and schedules, settings and state, playlists, track names, statistics and actions, files. A
 * failed step is logged (throttled) and the next pass tries it again. What a pass finds is
 * reported through SyncState.
 */
using Aria.Player;

namespace Alarms;

internal sealed class SyncService
{
    /// <summary>Redovni razmak između dva prolaza.</summary>
    private static readonly TimeSpan Razmak = TimeSpan.FromSeconds(60);

    /// <summary>Veličina komada pri preuzimanju fajla.</summary>
    private const int Komad = 512 * 1024;

    /// <summary>Najviše redova dnevnika u jednom slanju.</summary>
    private const int Paket = 500;

    public static SyncService Instance { get; } = new();

    private readonly object _brava = new();
    private readonly AutoResetEvent _probudi = new(false);
    private CancellationTokenSource? _cts;
    private Task? _petlja;
    private Task? _hub;

    /// <summary>
    /// Kanal ili mod su se promijenili pa ih treba javiti serveru; prvi prolaz ih uvijek javlja.
    /// </summary>
    private volatile bool _stanje = true;

    /// <summary>1 kad je sljedeći prolaz pun (kanali, liste, fajlovi), a ne samo slanje.</summary>
    private int _pun = 1;

    public void Start()
    {
        lock (_brava)
        {
            if (_cts != null) return;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            _stanje = true;
            _pun = 1;
            SyncState.Radi = true;
            HubClient.Promjena += NaPromjenu;
            _hub = Task.Run(() => HubClient.RunAsync(token));
            _petlja = Task.Factory.StartNew(() => Petlja(token), token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
    }

    public void Stop()
    {
        lock (_brava)
        {
            if (_cts == null) return;
            _cts.Cancel();
            HubClient.Promjena -= NaPromjenu;
            _probudi.Set();
            // Prolaz staje na sljedećoj provjeri; poziv serveru koji je u toku se ne čeka duže.
            try { Task.WaitAll(new[] { _petlja!, _hub! }, TimeSpan.FromSeconds(15)); } catch { }
            _cts = null;
            SyncState.Radi = false;
        }
    }

    public void WakeUp()
    {
        Interlocked.Exchange(ref _pun, 1);
        _probudi.Set();
    }

    /// <summary>Novi kanal traži javljanje stanja i pun prolaz, da stignu liste i fajlovi kanala.</summary>
    public void NotifyChannelChanged()
    {
        _stanje = true;
        WakeUp();
    }

    public void SignalStatisticsChanged() => _probudi.Set();

    public void SignalSettingsChanged() => _probudi.Set();

    private void NaPromjenu(string poruka) => WakeUp();

    private void Petlja(CancellationToken token)
    {
        // Razmak se mjeri od početka zadnjeg punog prolaza, pa ga kratki prolazi ne odgađaju.
        var sljedeciPun = DateTime.MinValue;
        while (!token.IsCancellationRequested)
        {
            bool pun = Interlocked.Exchange(ref _pun, 0) == 1 || DateTime.Now >= sljedeciPun;
            if (pun) sljedeciPun = DateTime.Now + Razmak;
            try { Prolaz(token, pun); }
            catch (Exception e) { Log.LogThrottled("Player CMS", "Player CMS: prolaz nije uspio", e); }
            var cekaj = sljedeciPun - DateTime.Now;
            if (cekaj > TimeSpan.Zero) WaitHandle.WaitAny(new[] { _probudi, token.WaitHandle }, cekaj);
        }
    }

    /// <summary>Jedan prolaz sinhronizacije; kratki (pun false) samo šalje postavke, stanje, statistiku i akcije.</summary>
    private void Prolaz(CancellationToken token, bool pun)
    {
        var platforma = Application.Platforma;
        var postavke = platforma.GetSettings();
        if (postavke.Serveri.Count == 0)
        {
            SyncState.AliveGreska = "Nema servera u postavkama";
            return;
        }
        // Bez broja plejera nema se šta slati.
        if (!pun && DeviceLicense.BezPlejera) return;
        DeviceLicense.TryMigrate(postavke, platforma);

        using var veza = Povezi(postavke.Serveri);
        if (veza == null) return;
        var s = veza.Proxy;

        // Korak radi dok veza stoji; greška se bilježi, a sljedeći prolaz ga ponavlja.
        bool Korak(string naziv, Action posao)
        {
            if (token.IsCancellationRequested || veza.Stanje != System.ServiceModel.CommunicationState.Opened) return false;
            try
            {
                posao();
                Log.FlushRepeats("Player CMS: " + naziv);
                return true;
            }
            catch (Exception e)
            {
                Log.LogThrottled("Player CMS: " + naziv, "Player CMS: " + naziv + " nije uspjelo", e);
                return false;
            }
        }

        if (DeviceLicense.NacinUredjaja)
        {
            if (DeviceLicense.IsCheckOverdue())
                Korak("registracija uređaja", () =>
                {
                    try { DeviceLicense.ResolvePlayerId(s, platforma); }
                    catch (InvalidOperationException e)
                    {
                        // Poruka odbijanja ide u status liniju; uređaj i dalje dobija stream kanale.
                        SyncState.AliveGreska = e.Message;
                        Log.LogThrottled("Player CMS: uređaj", e.Message);
                    }
                });
            if (DeviceLicense.BezPlejera)
            {
                Korak("kanali uređaja", () =>
                {
                    if (DeviceLicense.GetChannels(s, out var kanaliUredjaja))
                        ChannelManager.UpdateNoPlayerChannels(kanaliUredjaja);
                });
                return;
            }
        }

        int plejer = platforma.GetSettings().PlayerId;
        try
        {
            var licenca = s.GetLicense(plejer, platforma.Verzija) ?? throw new InvalidOperationException("Server nije vratio licencu");
            // Nevažeća licenca ne daje pravo rada ni kad server uz nju pošalje kasniji datum.
            var vaziDo = licenca.m_licenseDate;
            if (!licenca.m_valid && vaziDo > DateTime.Today.AddDays(-1)) vaziDo = DateTime.Today.AddDays(-1);
            ValidityWindow.SetValidUntil(vaziDo);
            if (s.GetServerTime(out var vrijeme))
                ClockSync.Calibrate(vrijeme.Kind == DateTimeKind.Utc ? vrijeme.ToLocalTime() : vrijeme, true);
            s.AlivePlayerNew(DateTime.Now, null);
            SyncState.AliveZadnji = DateTime.Now;
            SyncState.AliveGreska = null;
            Log.FlushRepeats("Player CMS: veza");
        }
        catch (Exception e)
        {
            SyncState.AliveGreska = "Player CMS " + veza.Adresa + ": " + e.Message;
            Log.LogThrottled("Player CMS: veza", "Player CMS: veza sa " + veza.Adresa + " nije uspjela", e);
            return;
        }

        if (pun) Korak("kanali", () => Kanali(s));
        Korak("postavke", () => Postavke(s));
        Korak("stanje", () => Stanje(s));
        if (pun)
        {
            var kanali = KanaliZaListe();
            var fajlovi = new HashSet<int>();
            Korak("liste", () => Liste(s, kanali, fajlovi));
            Korak("nazivi", () => Nazivi(s, fajlovi));
        }
        Korak("statistika", () => Statistika(s));
        Korak("akcije", () => Akcije(s));
        if (pun) Korak("fajlovi", () => Fajlovi(s, postavke, token));
    }

    /// <summary>Prvi server iz postavki koji odgovori; null kad ne odgovori nijedan.</summary>
    private static PlayerClient? Povezi(List<(string host, int port)> serveri)
    {
        Exception? zadnja = null;
        foreach (var (host, port) in serveri)
        {
            var proba = new PlayerClient();
            try
            {
                proba.Connect(host, port);
                Log.FlushRepeats("Player CMS: povezivanje");
                return proba;
            }
            catch (Exception e)
            {
                zadnja = e;
                proba.Dispose();
            }
        }
        SyncState.AliveGreska = "Nijedan server ne odgovara: " + zadnja?.Message;
        Log.LogThrottled("Player CMS: povezivanje", "Player CMS: nijedan server ne odgovara", zadnja);
        return null;
    }

    private static void Kanali(IPlayer s)
    {
        // Šeme prije kanala, da izabrana šema postoji kad se provjerava izbor.
        if (s.KanalGetSeme(out var seme) && seme != null) ChannelManager.UpdateSchedules(seme);
        if (s.KanalGetKanali(out var kanali) && kanali != null) ChannelManager.UpdateChannels(kanali);
        if (s.KanalGetNazivPlejera(out var naziv)) ChannelManager.SetCustomName(naziv);
    }

    private static void Postavke(IPlayer s)
    {
        if (s.GetPostavke(out var postavke) && postavke != null)
            foreach (var p in postavke)
                ParentalLock.UpdateState(p.m_kljuc, p.m_vrijednost, p.m_izmijenjeno, p.m_izvor, p.m_korisnikMijenja);

        var snimak = ParentalLock.GetSnapshot();
        if (snimak.Count == 0) return;
        var lista = snimak.Select(p => new PostavkaDC { m_kljuc = p.Komanda, m_vrijednost = p.Vrijednost, m_izmijenjeno = p.Posiljalac, m_izvor = p.Izvor, m_korisnikMijenja = true }).ToList();
        if (!s.SetPostavke(lista)) throw new InvalidOperationException("Server nije primio postavke");
        ParentalLock.ClearFlags(snimak.Select(p => p.Komanda));
    }

    /// <summary>Javlja kanal koji svira i mod kada su se promijenili.</summary>
    private void Stanje(IPlayer s)
    {
        if (!_stanje) return;
        _stanje = false;
        var sada = ClockSync.Sada;
        var stanje = new List<PostavkaDC>
        {
            new() { m_kljuc = ParentalLock.Kanal, m_vrijednost = ChannelManager.Izabrani.Id.ToString(), m_izmijenjeno = sada, m_izvor = AuditLog.Uredjaj, m_korisnikMijenja = !ParentalLock.IsLocked(ParentalLock.Kanal) },
            new() { m_kljuc = ParentalLock.Mod, m_vrijednost = ChannelManager.EfektivniMod, m_izmijenjeno = sada, m_izvor = AuditLog.Uredjaj, m_korisnikMijenja = !ParentalLock.IsLocked(ParentalLock.Mod) }
        };
        if (!s.SetStanje(stanje))
        {
            _stanje = true;
            throw new InvalidOperationException("Server nije primio stanje");
        }
    }

    /// <summary>
    /// Kanali čije liste treba imati, s vremenom od kojeg se traže: izabrani od sada, ostali od
    /// početka svog prvog segmenta.
    /// </summary>
    private static Dictionary<int, DateTime> KanaliZaListe()
    {
        var kanali = new Dictionary<int, DateTime>();
        int izabrani = ArchiveCatalog.ServerskiKanal;
        if (izabrani > 0) kanali[izabrani] = ClockSync.Sada;
        foreach (var d in ArchiveCatalog.GetUpcomingSlots(ArchiveCatalog.UnaprijedSati))
            if (!kanali.TryGetValue(d.Kanal, out var od) || d.Od < od)
                kanali[d.Kanal] = d.Od;
        return kanali;
    }

    private static void Liste(IPlayer s, Dictionary<int, DateTime> kanali, HashSet<int> fajlovi)
    {
        try
        {
            var kes = FileCache.Instance;
            if (s.NewSynchronize(out var p1, out var p2, out var brisi, kes.GetTrackFiles()))
            {
                var oznaka = ArchiveCatalog.ChannelLabel(0);
                Sacuvaj(1, p1, oznaka, fajlovi);
                Sacuvaj(2, p2, oznaka, fajlovi);
                var pocetci = (p1?.m_tracks ?? new()).Concat(p2?.m_tracks ?? new()).Select(t => t.m_startTime).ToList();
                var izmijenjeno = new[] { PlaylistStore.GetLastWriteTime(1, oznaka), PlaylistStore.GetLastWriteTime(2, oznaka) }.Max()?.ToLocalTime() ?? DateTime.Now;
                StatusReport.SaveStats(izmijenjeno, pocetci.Count > 0 ? pocetci.Min() : null, pocetci.Count > 0 ? pocetci.Max() : null, p1?.m_tracks?.Count ?? 0, p2?.m_tracks?.Count ?? 0);
                s.UpdatePlayListDownloaded();
                if (brisi != null && brisi.Count > 0)
                {
                    int obrisano = kes.RemoveFiles(brisi);
                    s.DeleteFilesSuccess(brisi);
                    Log.LogInfo($"Player CMS: obrisano {obrisano} fajlova po listi servera");
                }
            }

            foreach (var (kanal, od) in kanali)
            {
                if (!s.KanalGetPlaylist(kanal, od, out var k1, out var k2)) continue;
                Sacuvaj(1, k1, ArchiveCatalog.ChannelLabel(kanal), fajlovi);
                Sacuvaj(2, k2, ArchiveCatalog.ChannelLabel(kanal), fajlovi);
            }
            SyncState.ListaZadnja = DateTime.Now;
            SyncState.ListaGreska = null;
        }
        catch (Exception e)
        {
            SyncState.ListaGreska = "Lista: " + e.Message;
            throw;
        }
        finally
        {
            SyncState.ListaOpis = StatusReport.BuildStatusText();
        }
    }

    private static void Sacuvaj(int blok, NewPlaylistDC? lista, string oznaka, HashSet<int> fajlovi)
    {
        if (lista == null) return;
        if (!PlaylistStore.SavePlaylist(blok, lista, oznaka)) throw new IOException("Lista " + blok + " nije snimljena");
        foreach (var t in lista.m_tracks ?? new()) fajlovi.Add(t.m_trackFileId);
    }

    private static void Nazivi(IPlayer s, HashSet<int> fajlovi)
    {
        var nedostaju = TrackNameCache.FilterMissing(fajlovi);
        if (nedostaju.Count == 0) return;
        if (s.KanalGetNazivi(nedostaju, out var nazivi))
            TrackNameCache.SaveNames(nedostaju, (nazivi ?? new()).Select(f => (f.m_id, f.m_name)));
    }

    /// <summary>
    /// Dnevnik odsviranog: vlastite stavke kao statistika, kanalske kao statistika kanala; poslani
    /// redovi se brišu.
    /// </summary>
    private static void Statistika(IPlayer s)
    {
        while (true)
        {
            var (stavke, broj) = ActionLog.ReadEntries(Paket);
            if (broj == 0) return;
            var vlastite = stavke.Where(e => e.KanalId <= 0)
                .Select(e => new StatisticsTrackDC { m_startTime = e.Pocetak, m_trackFileId = e.FileId, m_trackComment = e.Komentar }).ToList();
            var kanalske = stavke.Where(e => e.KanalId > 0)
                .Select(e => new KanalStatistikaDC { m_kanalId = e.KanalId, m_startTime = e.Pocetak, m_trackFileId = e.FileId, m_uspjeh = Odsvirano(e.Komentar), m_komentar = e.Komentar, m_mod = e.Mod }).ToList();
            if (vlastite.Count > 0 && !s.UpdateStatistics(vlastite)) throw new InvalidOperationException("Server nije primio statistiku");
            if (kanalske.Count > 0 && !s.KanalUpdateStatistics(kanalske)) throw new InvalidOperationException("Server nije primio statistiku kanala");
            ActionLog.TrimEntries(broj);
            if (broj < Paket) return;
        }
    }

    /// <summary>Stavka je odsvirana kad njen opis počinje kao opis puštene stavke ili pjesme sa streama.</summary>
    private static bool Odsvirano(string komentar) =>
        komentar != null && (komentar.StartsWith(Messages.FH(), StringComparison.Ordinal) || komentar.StartsWith(Messages.DG(), StringComparison.Ordinal));

    private static void Akcije(IPlayer s)
    {
        while (true)
        {
            var (akcije, broj) = AuditLog.ReadRecent(Paket);
            if (broj == 0) return;
            if (akcije.Count > 0 && !s.SetAkcije(akcije)) throw new InvalidOperationException("Server nije primio akcije");
            AuditLog.RemoveOldest(broj);
            if (broj < Paket) return;
        }
    }

    private static void Fajlovi(IPlayer s, PlayerSettings postavke, CancellationToken token)
    {
        var kes = FileCache.Instance;
        string? greska = null;
        SyncState.FajloviSkida = true;
        try
        {
            if (s.GetFileList(out var lista) && lista != null)
            {
                SyncState.ServerFajlova = lista.Count;
                SyncState.ServerBajtova = lista.Sum(f => (long)f.m_size);
            }

            // Vlastiti fajlovi, kako ih server nudi; fajl koji je već u kešu kao kanalski postaje vlastiti.
            if (s.IsTimeForFiles())
            {
                var probani = new HashSet<int>();
                while (!token.IsCancellationRequested && s.NewGetTrackFile(out var f) && f != null && probani.Add(f.m_id))
                {
                    if (kes.Contains(f.m_id) && IstiMd5(kes.GetMd5(f.m_id), f.m_md5))
                    {
                        kes.UnmarkAsChannel(f.m_id);
                        s.NewDownloadTrackFileDataFinish(true, "");
                        continue;
                    }
                    var g = Preuzmi(s, f, false);
                    s.NewDownloadTrackFileDataFinish(g == null, g ?? "");
                    greska = g ?? greska;
                }
            }

            // Kanalski fajlovi: izabrani kanal pa nadolazeći segmenti, dok ima mjesta.
            long granica = postavke.MaxDataGb > 0 ? postavke.MaxDataGb * 1024L * 1024 * 1024 : kes.GetReservedBytes();
            var idovi = new List<int>();
            int izabrani = ArchiveCatalog.ServerskiKanal;
            if (izabrani > 0) idovi.AddRange(ArchiveCatalog.GetFileIdsForHours(izabrani, ArchiveCatalog.UnaprijedSati));
            foreach (var d in ArchiveCatalog.GetUpcomingSlots(ArchiveCatalog.UnaprijedSati))
                idovi.AddRange(ArchiveCatalog.GetOverlappingFileIds(d.Kanal, d.Od, d.Do));
            foreach (var id in idovi.Distinct())
            {
                if (token.IsCancellationRequested) break;
                if (kes.Contains(id)) continue;
                if (kes.GetTotalSize() >= granica)
                {
                    greska = "Nema mjesta za fajlove kanala (" + FileCache.FormatSize(granica) + ")";
                    break;
                }
                if (!s.KanalGetTrackFile(id, out var f) || f == null) continue;
                var g = Preuzmi(s, f, true);
                s.KanalDownloadFinish();
                greska = g ?? greska;
            }

            ArchiveCatalog.PurgeUnneededFiles();
            SyncState.LastFilesUpdate = DateTime.Now;
            SyncState.FajloviStatus = $"U kešu {kes.Broj} fajlova ({FileCache.FormatSize(kes.GetTotalSize())}), preuzeto {SyncState.PreuzetoUSesiji}";
            SyncState.FajloviGreska = greska;
        }
        catch (Exception e)
        {
            SyncState.FajloviGreska = "Fajlovi: " + e.Message;
            throw;
        }
        finally
        {
            SyncState.FajloviSkida = false;
        }
    }

    /// <summary>
    /// Preuzima fajl u komadima i upisuje ga u keš ako mu je MD5 kao na serveru; vraća null ili
    /// tekst greške. Fajl koji stigne u jednom komadu upisuje se cijeli, veći ide preko privremenog.
    /// </summary>
    private static string? Preuzmi(IPlayer s, NewTrackFileDC f, bool kanalski)
    {
        var kes = FileCache.Instance;
        SyncState.FajloviStatus = $"Preuzimam {f.m_id} {f.m_name} ({FileCache.FormatSize(f.m_size)})";
        s.DownloadTrackFileDataStart();
        var prvi = s.DownloadTrackFileData(Komad) ?? Array.Empty<byte>();
        var drugi = prvi.Length == 0 ? null : s.DownloadTrackFileData(Komad);
        bool upisan;
        if (drugi == null || drugi.Length == 0)
        {
            if (!IstiMd5(PlayerClient.ComputeHash(prvi), f.m_md5)) return NijeIsti(f);
            upisan = kes.WriteFile(f.m_id, f.m_name, prvi, f.m_md5);
            if (upisan && kanalski) kes.MarkAsChannel(f.m_id);
        }
        else
        {
            var tmp = kes.BuildFilePath(f.m_id);
            try
            {
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                {
                    fs.Write(prvi);
                    for (var dio = drugi; dio != null && dio.Length > 0; dio = s.DownloadTrackFileData(Komad))
                        fs.Write(dio);
                }
                if (!IstiMd5(PlayerClient.ComputeHash(File.ReadAllBytes(tmp)), f.m_md5))
                {
                    File.Delete(tmp);
                    return NijeIsti(f);
                }
            }
            catch
            {
                try { File.Delete(tmp); } catch { }
                throw;
            }
            upisan = kes.ImportFile(f.m_id, f.m_name, tmp, f.m_md5, kanalski);
        }
        if (!upisan) return $"Fajl {f.m_id} nije upisan u keš";
        SyncState.PreuzetoUSesiji++;
        Log.LogInfo($"Player CMS: preuzet fajl {f.m_id} {f.m_name} ({FileCache.FormatSize(f.m_size)})");
        return null;
    }

    private static bool IstiMd5(string? a, string? b) => !string.IsNullOrWhiteSpace(a) && string.Equals(a.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    private static string NijeIsti(NewTrackFileDC f)
    {
        var poruka = $"Fajl {f.m_id} {f.m_name}: MD5 ne odgovara serveru, nije sačuvan";
        Log.LogError("Player CMS: " + poruka);
        return poruka;
    }
}
