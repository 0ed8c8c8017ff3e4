/*
 * Two independent playout loops, one for music and one for jingles, each follow a per-channel
 * playlist file on a background task. They reload the list when its write time or the resolved
 * channel changes, and log items whose start has passed. Music can be resumed mid-item. Each loop
 * opens the next item's file about twenty seconds early and starts it on the clock. A persisted
 * "last started" time per type and channel is what separates played, skipped and upcoming items
 * across rounds and restarts. The UI reads the public fields, and Start, Stop and SetPaused are
 * the only controls.
 */
namespace Alarms;

/// <summary>Jedan tok u playeru: muzika ili džinglovi. Dvije statičke instance (<see cref="Music"/>,
/// <see cref="Dzinglovi"/>) rade neovisno. Svaki krug čita listu za svoj tip i tekući kanal,
/// pušta stavke kad dođe vrijeme i računa koliko čekati.</summary>
internal sealed class PlayoutChannel
{
    /// <summary>
    /// Tolerance for lateness: an item whose start is at least this many seconds past counts as
    /// passed, so one just under it is still played from the beginning.
    /// </summary>
    private const double GapSek = 2d;

    /// <summary>
    /// When the next item is further away than this, the loop only waits and reports status; within
    /// it, the file is opened ahead of time.
    /// </summary>
    private const double PripremaSek = 20d;

    /// <summary>
    /// 1 selects music (fade, offset resume, validity wait); any other value is treated as jingles
    /// (ducked playback).
    /// </summary>
    private readonly int _tip;

    private CancellationTokenSource? _cts;

    /// <summary>Brojač uzastopnih krugova nastavka dok <c>ValidityWindow.ValidUntil</c> nije postavljen.</summary>
    private int _cekanjeNastavka;

    /// <summary>
    /// True when no last start was stored for the current key, or right after a channel switch; the
    /// first catch-up pass then silently skips older missed items instead of logging them.
    /// </summary>
    private bool _zadnjiNepoznat;

    /// <summary>Kanal koji trenutno izvodi petlja.</summary>
    private volatile int _kanal;

    /// <summary>
    /// Missed items older than this are advanced past without an action-log or error entry.
    /// </summary>
    private const int PropusteneMaxSati = 3;

    /// <summary>
    /// Last playback or loop error for the UI; cleared after a successful play.
    /// </summary>
    public volatile string? Greska;

    public DateTime? ZadnjiPustenKad;
    public int ZadnjiPustenId;

    // UI-dijagnostika: sljedeći očekivani početak i broj stavki. Piše ga svaki krug petlje, čita UI.
    public DateTime? SljedeciPocetak;
    public int SljedeciId;
    public int BrojStavki;

    /// <summary>
    /// Written by the loop thread and read by the UI, hence volatile.
    /// </summary>
    public volatile string Status = Messages.bk();
    public volatile string Spremno = Messages.L();

    /// <summary>Ukupno puštenih stavki u životu procesa — samo za dijagnostiku na sučelju.</summary>
    public int Pusteno;

    // Zadnji učitani raspon liste (dijagnostika na sučelju).
    public DateTime? ListaOd;
    public DateTime? ListaDo;

    public int Kanal => _kanal;

    /// <summary>
    /// Every assignment persists the value under KljucZadnjeg, so the skip and catch-up logic
    /// survives a restart, and clears the unknown flag.
    /// </summary>
    private DateTime _zadnjiPocetak
    {
        get => _zadnjiPocetakPolje;
        set
        {
            _zadnjiPocetakPolje = value;
            _zadnjiNepoznat = false;
            KeyValueStore.SetLong(KljucZadnjeg, value.Ticks);
        }
    }

    /// <summary>
    /// Key depends on type and channel; a channel of zero or less leaves out the channel suffix, so
    /// each channel keeps its own last start.
    /// </summary>
    private string KljucZadnjeg => Messages.ei() + _tip + (_kanal <= 0 ? Messages.L() : Messages.eJ() + _kanal);

    /// <summary>
    /// A stored value of -1 (the default when the key is missing) means unknown, and the in-memory
    /// start becomes DateTime.MinValue so every past item counts as not yet started.
    /// </summary>
    private void LoadLastStart()
    {
        long dSpremljeno = KeyValueStore.GetLong(KljucZadnjeg, -1L);
        _zadnjiNepoznat = dSpremljeno < 0L;
        _zadnjiPocetakPolje = dSpremljeno < 0L ? DateTime.MinValue : new DateTime(dSpremljeno);
    }

    private void WriteAction(DateTime pKad, int pId, string pOpis)
    {
        ActionLog.WriteEntry(pKad, pId, pOpis, _kanal, Messages.cI());
    }

    /// <summary>
    /// Logs each passed item as missed and moves the last start past it; the wording depends on
    /// whether the file was in the cache.
    /// </summary>
    private void SkipMissed(IEnumerable<PlaylistStore.PlaylistItem> pStavke, DateTime pSada)
    {
        // The caller's filter reads _zadnjiPocetak, which this loop changes, so the items are
        // snapshotted before the first assignment.
        foreach (var dStavka in pStavke.ToList())
        {
            // Example: an item started at 06:00 with the clock at 10:00 is 4 hours late, so it
            // gets no log entry but is still marked passed below.
            if ((pSada - dStavka.Pocetak).TotalHours <= PropusteneMaxSati)
            {
                var dOpis = FileCache.Instance?.Contains(dStavka.FileId) == true
                    ? Messages.ek() + Application.Platforma?.Naziv + Messages.eL()
                    : Messages.ej() + _tip + Messages.eK() + dStavka.FileId;
                WriteAction(dStavka.Pocetak, dStavka.FileId, dOpis);
                Log.LogError(Messages.el() + DisplayName + KanalOpis + Messages.eM() + FormatTime(dStavka.Pocetak) + Messages.em() + dStavka.FileId + Messages.p() + dOpis);
            }
            _zadnjiPocetak = dStavka.Pocetak;
        }
    }

    /// <summary>
    /// Backing value of _zadnjiPocetak; assigned directly only in LoadLastStart so loading does not
    /// write back to the store.
    /// </summary>
    private DateTime _zadnjiPocetakPolje = DateTime.MinValue;
    /// <summary>Početak zadnje puštene muzičke stavke.</summary>
    private DateTime _pustenPocetak = DateTime.MinValue;
    /// <summary>Nastavak pokušan za ovaj početak — ne proziva se ponovno isti termin.</summary>
    private DateTime _nastavakPokusan = DateTime.MinValue;

    /// <summary>
    /// Requests one catch-up pass; set on Start, on unpause and whenever a non-null list is loaded,
    /// cleared once the pass runs.
    /// </summary>
    private bool _pokusajNastavak = true;

    public string DisplayName => _tip == 1 ? Messages.en() : Messages.eN();

    private string KanalOpis => _kanal <= 0 ? Messages.L() : Messages.eO() + _kanal;

    private volatile PlaylistStore.PlaylistFile? _trenutnaLista;

    private volatile bool _pauziran;

    private volatile string? _pauzaRazlog;

    /// <summary>
    /// Returns up to dBroj rows on each side of the current item, marking each as current, past or
    /// upcoming and whether its file is cached.
    /// </summary>
    public List<QueueRow> GetQueueRows(int dBroj)
    {
        var dSada = ClockSync.Sada;
        var dLista = _trenutnaLista;
        var dRez = new List<QueueRow>();
        if (dLista == null || dLista.Stavke.Count == 0) return dRez;
        // Current item is the last one whose start has been reached; -1 when the whole list is
        // still in the future.
        var dIndeksSada = dLista.Stavke.FindLastIndex(dX => dX.Pocetak <= dSada);
        var dPocetak   = Math.Max(0, dIndeksSada - dBroj);
        // Example: 10 items, current index 4, dBroj 2 gives rows 2 to 6; with index -1 the rows
        // run from 0 to dBroj.
        var dKraj      = Math.Min(dLista.Stavke.Count - 1, (dIndeksSada < 0 ? 0 : dIndeksSada) + dBroj);
        var dDatoteke = FileCache.Instance;
        for (var dI = dPocetak; dI <= dKraj; dI++)
        {
            var dStavka = dLista.Stavke[dI];
            dRez.Add(new QueueRow
            {
                Pocetak = dStavka.Pocetak,
                FileId  = dStavka.FileId,
                Preuzet = dDatoteke?.Contains(dStavka.FileId) == true,
                Stanje  = dI == dIndeksSada ? Messages.ep() : dI < dIndeksSada ? Messages.eP() : Messages.eo(),
            });
        }
        return dRez;
    }

    public sealed class QueueRow
    {
        public DateTime Pocetak;
        public int FileId;
        public bool Preuzet;
        public string Stanje;
    }

    /// <summary>
    /// Reports, over the window from the current item to now plus pSatiBuffer hours, how many items
    /// are cached, the item total, and how long until the first uncached item.
    /// </summary>
    public (TimeSpan DoSljedeceg, int UBufferu, int BrojId) GetWaitInfo(double pSatiBuffer)
    {
        var dLista = _trenutnaLista;
        var dDatoteke = FileCache.Instance;
        if (dLista == null || dLista.Stavke.Count == 0 || dDatoteke == null) return (TimeSpan.Zero, 0, 0);

        var dSada = ClockSync.Sada;
        var dKraj = dSada.AddHours(pSatiBuffer);
        // If nothing has started yet, the window begins at the first item.
        var dIndeksPrvi = dLista.Stavke.FindLastIndex(x => x.Pocetak <= dSada);
        var dPrvi = Math.Max(0, dIndeksPrvi);
        var dUBufferu = dLista.Stavke.Skip(dPrvi)
            .Where(x => x.Pocetak <= dKraj).ToList();
        var dBroj = dUBufferu.Count(x => dDatoteke.Contains(x.FileId));
        var dIduci = dUBufferu.FirstOrDefault(x => !dDatoteke.Contains(x.FileId));
        // An uncached item that has already started gives zero. With all cached, the wait runs to
        // the earlier of last item start plus 5 minutes and the window end; e.g. now 10:00, 2 h
        // buffer, last item 11:00 gives 65 minutes.
        var dDoIduceg = dIduci == null
            ? dUBufferu.Count == 0 ? TimeSpan.Zero
                : (dLista.Stavke[^1].Pocetak.AddMinutes(5) < dKraj ? dLista.Stavke[^1].Pocetak.AddMinutes(5) : dKraj) - dSada
            : dIduci.Pocetak <= dSada ? TimeSpan.Zero : dIduci.Pocetak - dSada;
        return (dDoIduceg, dBroj, dUBufferu.Count);
    }

    public bool Pauziran => _pauziran;

    /// <summary>
    /// Counts cached items among those starting from 2 seconds ago up to 30 minutes ahead; without
    /// a cache it returns the Messages.L() text.
    /// </summary>
    private static string DescribeBuffer(PlaylistStore.PlaylistFile pLista, DateTime pSada)
    {
        var dDatoteke = FileCache.Instance;
        if (dDatoteke == null) return Messages.L();
        var dUBufferu = pLista.Stavke.Where(x => x.Pocetak > pSada.AddSeconds(-GapSek)
                                                 && x.Pocetak <= pSada.AddMinutes(30)).ToList();
        var dBroj = dUBufferu.Count(x => dDatoteke.Contains(x.FileId));
        return Messages.eQ() + dBroj + Messages.dY() + dUBufferu.Count + Messages.eq();
    }

    /// <summary>
    /// Times from today use one format and other days use the other.
    /// </summary>
    public static string FormatTime(DateTime pKad) => pKad.Date == DateTime.Today
        ? pKad.ToString(Messages.eR()) : pKad.ToString(Messages.W());

    /// <summary>
    /// The only two instances; the private constructor prevents more, and each keeps its own loop,
    /// state and persisted key.
    /// </summary>
    public static PlayoutChannel Music { get; } = new(pTip: 1);
    public static PlayoutChannel Dzinglovi { get; } = new(pTip: 2);

    private PlayoutChannel(int pTip)
    {
        _tip = pTip;
    }

    /// <summary>
    /// Repeated calls do nothing while a token source exists; Stop clears it so the loop can be
    /// started again.
    /// </summary>
    public void Start()
    {
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        _pokusajNastavak = true;
        _kanal = ArchiveCatalog.ResolveMusicChannel(_tip);
        LoadLastStart();
        var dCt = _cts.Token;
        // LongRunning gives the blocking loop its own thread instead of holding a pool thread.
        Task.Factory.StartNew(() => RunLoop(dCt), dCt, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        Log.LogInfo(Messages.el() + DisplayName + Messages.er());
    }

    /// <summary>
    /// Calls with an unchanged state do nothing. The reason is stored before the flag so the loop
    /// never shows a new pause with an old reason.
    /// </summary>
    public void SetPaused(bool pPauziran, string? pRazlog = null)
    {
        if (_pauziran == pPauziran) return;
        _pauzaRazlog = pRazlog;
        _pauziran = pPauziran;
        // After a pause a catch-up pass runs again, so music can resume the current item.
        if (!pPauziran) _pokusajNastavak = true;
        Log.LogInfo(Messages.el() + DisplayName + Messages.Dh() + (pPauziran ? Messages.es() + (pRazlog ?? Messages.DC()) + Messages.Q() : Messages.eS()));
    }

    /// <summary>
    /// Only cancels; the loop notices on its next check and releases any preloaded slot itself.
    /// </summary>
    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
        Status = Messages.eT();
        Log.LogInfo(Messages.el() + DisplayName + Messages.et());
    }

    /// <summary>
    /// Cancellation just ends the wait early; both exception forms are swallowed and the caller's
    /// token check ends the loop.
    /// </summary>
    private static void Sleep(CancellationToken pToken, int pMs)
    {
        try { Task.Delay(pMs, pToken).Wait(pToken); }
        catch (OperationCanceledException) { }   // normalan prekid
        catch (AggregateException) { }           // token ugašen tijekom čekanja — normalan prekid
    }

    /// <summary>
    /// Each round re-checks channel and list, handles pause and catch-up, picks the next item,
    /// preloads it and starts it on time. Any exception pauses 2 seconds and retries.
    /// </summary>
    private void RunLoop(CancellationToken pToken)
    {
        PlaylistStore.PlaylistFile? dTrenutnaLista = null;
        // Write time of the loaded list; a difference triggers a reload.
        DateTime? dUcitanoVrijemeZapisa = default;
        // Slot opened ahead for dHotStavka; owned by the loop until handed to PlayItem or
        // released.
        PlaybackSlot? dHotVec = null;
        PlaylistStore.PlaylistItem? dHotStavka = null;

        while (!pToken.IsCancellationRequested)
        {
            try
            {
                var dKanal = ArchiveCatalog.ResolveMusicChannel(_tip);
                if (dKanal != _kanal)
                {
                    if (dHotVec != null) { MediaPlayer.Release(dHotVec); dHotVec = null; dHotStavka = null; }
                    Log.LogInfo(Messages.el() + DisplayName + Messages.eU() + (dKanal <= 0 ? Messages.eu() : Messages.eV() + dKanal));
                    _kanal = dKanal;
                    LoadLastStart();
                    // Forced after loading so the first catch-up pass on a new channel does not
                    // log that channel's backlog as missed.
                    _zadnjiNepoznat = true;
                    _pustenPocetak = DateTime.MinValue;
                    _nastavakPokusan = DateTime.MinValue;
                    _cekanjeNastavka = 0;
                    dUcitanoVrijemeZapisa = default;
                    dTrenutnaLista = null;
                    _trenutnaLista = null;
                    BrojStavki = 0;
                }
                var dKanalS = ArchiveCatalog.ChannelLabel(_kanal);
                var dVrijemeZapisa = PlaylistStore.GetLastWriteTime(_tip, dKanalS);
                // Also reloads when a list file exists but nothing is loaded yet, e.g. after a
                // channel switch reset the list.
                if (dVrijemeZapisa != dUcitanoVrijemeZapisa || (dTrenutnaLista == null && dVrijemeZapisa != null))
                {
                    // The preloaded item belongs to the old list, whose objects the
                    // ReferenceEquals check would no longer match.
                    if (dHotVec != null) { MediaPlayer.Release(dHotVec); dHotVec = null; dHotStavka = null; }
                    dTrenutnaLista = PlaylistStore.LoadPlaylist(_tip, dKanalS);
                    _trenutnaLista = dTrenutnaLista;
                    dUcitanoVrijemeZapisa = dVrijemeZapisa;
                    BrojStavki = dTrenutnaLista?.Stavke.Count ?? 0;
                    ListaOd = dTrenutnaLista is { Stavke.Count: > 0 } ? dTrenutnaLista.Stavke[0].Pocetak : (DateTime?)null;
                    ListaDo = dTrenutnaLista is { Stavke.Count: > 0 } ? dTrenutnaLista.Stavke[^1].Pocetak : (DateTime?)null;
                    if (dTrenutnaLista != null)
                    {
                        Log.LogInfo(Messages.el() + DisplayName + KanalOpis + Messages.ev() + dTrenutnaLista.Stavke.Count + Messages.eW() + dTrenutnaLista.FadeSek + Messages.BF());
                        _pokusajNastavak = true;
                    }
                }

                if (dTrenutnaLista == null || dTrenutnaLista.Stavke.Count == 0)
                {
                    Status = Messages.ew();
                    SljedeciPocetak = null;
                    Sleep(pToken, 2000);
                    continue;
                }

                // Example: FadeSek 45 is clamped to 30, giving 30000 ms.
                if (_tip == 1) MediaPlayer.FadeMs = Math.Clamp(dTrenutnaLista.FadeSek, 0, 30) * 1000;

                var dSada = ClockSync.Sada;
                var dDoGap = dSada.AddSeconds(-GapSek);

                // While paused nothing plays, but the last start keeps moving forward so items
                // passed during the pause are neither logged nor replayed later.
                if (_pauziran)
                {
                    if (dHotVec != null) { MediaPlayer.Release(dHotVec); dHotVec = null; dHotStavka = null; }
                    var dZadnjiPreCiscenja = dTrenutnaLista.Stavke.LastOrDefault(x => x.Pocetak.AddSeconds(GapSek) <= dSada);
                    if (dZadnjiPreCiscenja != null && dZadnjiPreCiscenja.Pocetak > _zadnjiPocetak) _zadnjiPocetak = dZadnjiPreCiscenja.Pocetak;
                    Status = $"{Messages.eX()}{_pauzaRazlog ?? Messages.ex()}";
                    SljedeciPocetak = null;
                    Sleep(pToken, 1000);
                    continue;
                }

                // One pass per trigger. Music waits up to 15 rounds of about a second for
                // ValidityWindow.ValidUntil to be set before going on.
                if (_pokusajNastavak)
                {
                    if (_tip == 1 && ValidityWindow.ValidUntil == null)
                    {
                        if (_cekanjeNastavka++ < CekanjeNastavkaLimit)
                        {
                            Status = Messages.eY();
                            Sleep(pToken, 1000);
                            continue;
                        }
                    }
                    _pokusajNastavak = false;
                    _cekanjeNastavka = 0;
                    // Missed items: started at least GapSek ago and after the last recorded start.
                    var dPropusteni = dTrenutnaLista.Stavke.Where(x => x.Pocetak <= dDoGap && x.Pocetak > _zadnjiPocetak).ToList();
                    if (dPropusteni.Count > 0)
                    {
                        var dZadnjiPreskok = dPropusteni[^1];
                        // With an unknown last start, everything before the newest missed item is
                        // passed over without logging; only the newest stays a candidate.
                        if (_zadnjiNepoznat)
                        {
                            if (dPropusteni.Count > 1) _zadnjiPocetak = dPropusteni[^2].Pocetak;
                        }
                        else SkipMissed(dPropusteni.Take(dPropusteni.Count - 1), dSada);

                        // Only when this channel's music is not already playing; if not resumed,
                        // the newest missed item is logged by the next SkipMissed.
                        if (_tip == 1 && TisinaIliTudja && ValidityWindow.IsValid) ResumeItem(dZadnjiPreskok, dSada);
                    }
                    else if (_tip == 1 && TisinaIliTudja && ValidityWindow.IsValid && dTrenutnaLista.Stavke.LastOrDefault(x => x.Pocetak.AddSeconds(GapSek) <= dSada) is { } dZadnjiNemaNoviji && dZadnjiNemaNoviji.Pocetak == _zadnjiPocetak)
                    {
                        // Nothing new was missed and the last recorded start is the current item,
                        // e.g. after a restart or unpause during it, so it is resumed at its
                        // offset.
                        ResumeItem(dZadnjiNemaNoviji, dSada);
                    }
                }

                // Runs every round to log and pass items that went by without being started,
                // including ones not resumed above.
                SkipMissed(dTrenutnaLista.Stavke.Where(x => x.Pocetak.AddSeconds(GapSek) <= dSada && x.Pocetak > _zadnjiPocetak), dSada);

                if (_tip == 1 && TisinaIliTudja && ValidityWindow.IsValid)
                {
                    var dZadnjiNepusten = dTrenutnaLista.Stavke.LastOrDefault(x => x.Pocetak.AddSeconds(GapSek) <= dSada);
                    // Skips the item this channel already played or already tried to resume, so a
                    // failing resume is not retried every round; only cached files qualify.
                    if (dZadnjiNepusten != null && dZadnjiNepusten.Pocetak != _pustenPocetak && dZadnjiNepusten.Pocetak != _nastavakPokusan && FileCache.Instance?.Contains(dZadnjiNepusten.FileId) == true)
                        ResumeItem(dZadnjiNepusten, dSada);
                }

                // Next item is the first after the last start that is not yet GapSek past, so a
                // slightly late item still plays from the start.
                PlaylistStore.PlaylistItem? dSlj = dTrenutnaLista.Stavke.FirstOrDefault(x => x.Pocetak > _zadnjiPocetak && x.Pocetak.AddSeconds(GapSek) > dSada);
                if (dSlj == null)
                {
                    Status = Messages.ey();
                    SljedeciPocetak = null;
                    Sleep(pToken, 1000);
                    continue;
                }

                SljedeciPocetak = dSlj.Pocetak;
                SljedeciId      = dSlj.FileId;
                var dSek = (dSlj.Pocetak - dSada).TotalSeconds;
                if (dSek > PripremaSek)
                {
                    Status   = Messages.eZ() + dSlj.FileId + Messages.ez() + FormatTime(dSlj.Pocetak) + (FileCache.Instance?.Contains(dSlj.FileId) == true ? Messages.L() : Messages.FA());
                    Spremno  = DescribeBuffer(dTrenutnaLista, dSada);
                    // Sleeps until the preparation window opens, at most 1 s; e.g. 20.4 s away
                    // gives 400 ms.
                    Sleep(pToken, (int)Math.Min(1000, (dSek - PripremaSek) * 1000));
                    continue;
                }

                // The file is opened once per item and reused across rounds until it plays.
                if (!ReferenceEquals(dHotStavka, dSlj))
                {
                    if (dHotVec != null) { MediaPlayer.Release(dHotVec); dHotVec = null; }
                    dHotStavka = dSlj;
                    dHotVec = MediaPlayer.OpenChannelFile(dSlj.FileId, out var dGreskaHot);
                    if (dHotVec == null)
                    {
                        Greska = Messages.Fa() + dSlj.FileId + Messages.p() + dGreskaHot;
                        Log.LogException(Messages.el() + DisplayName + Messages.Dh() + Greska, null);
                        WriteAction(dSlj.Pocetak, dSlj.FileId, DescribeError(dSlj.FileId, dGreskaHot));
                        // An item whose file cannot be opened is marked as started so the loop
                        // moves to the next one instead of retrying.
                        _zadnjiPocetak = dSlj.Pocetak;
                        dHotStavka = null;
                        continue;
                    }
                }

                Status = Messages.FB() + dSlj.FileId + Messages.ez() + FormatTime(dSlj.Pocetak);

                var dKanalIzmijenjen = false;
                // Fine wait: half the remaining time, clamped to 5 to 100 ms; e.g. 60 ms left
                // sleeps 30 ms, 1 s left sleeps 100 ms.
                while (!pToken.IsCancellationRequested && ClockSync.Sada < dSlj.Pocetak)
                {
                    var dNovoVrijemeZapisa = PlaylistStore.GetLastWriteTime(_tip, dKanalS);
                    // A list rewrite or channel change abandons the wait; the next round reloads
                    // and releases the preloaded slot.
                    if (dNovoVrijemeZapisa != dVrijemeZapisa || ArchiveCatalog.ResolveMusicChannel(_tip) != _kanal) { dKanalIzmijenjen = true; break; }
                    var dMs = (dSlj.Pocetak - ClockSync.Sada).TotalMilliseconds;
                    Sleep(pToken, (int)Math.Clamp(dMs / 2, 5, 100));
                }
                if (dKanalIzmijenjen || pToken.IsCancellationRequested) continue;

                // Recorded before playing, so a failed play is not attempted again.
                _zadnjiPocetak = dSlj.Pocetak;
                // Ownership passes to PlayItem; clearing the locals keeps the loop from releasing
                // a slot that is now playing.
                var dVec = dHotVec;
                dHotVec = null;
                dHotStavka = null;
                PlayItem(dSlj, dVec, 0);
            }
            catch (Exception dEx)
            {
                Greska = ExceptionFormatter.Flatten(dEx);
                Log.LogException(Messages.el() + DisplayName + Messages.Q(), dEx);
                Sleep(pToken, 2000);
            }
        }
        // Releases a slot still preloaded when the loop ends.
        if (dHotVec != null) MediaPlayer.Release(dHotVec);
    }

    /// <summary>Broj krugova nastavka koji se čekaju dok <c>ValidityWindow.ValidUntil</c> nije postavljen.</summary>
    private const int CekanjeNastavkaLimit = 15;

    /// <summary>
    /// Starts an already-running item part-way through. It is marked as attempted first, when
    /// cached, so the loop does not retry it every round.
    /// </summary>
    private void ResumeItem(PlaylistStore.PlaylistItem pStavka, DateTime pSada)
    {
        if (FileCache.Instance?.Contains(pStavka.FileId) == true) _nastavakPokusan = pStavka.Pocetak;

        var dVec = MediaPlayer.OpenChannelFile(pStavka.FileId, out var dGreska);
        if (dVec == null)
        {
            Log.LogError(Messages.el() + DisplayName + Messages.Fd() + pStavka.FileId + Messages.p() + dGreska);
            return;
        }

        // Offset into the file equals how long ago the item was due.
        var dOd = (pSada - pStavka.Pocetak).TotalSeconds;
        // Example: a 180 s file due 175 s ago gives 175 ≥ 172, so it is released and not played.
        if (dOd >= dVec.TrajanjeSek - 8)
        {
            MediaPlayer.Release(dVec);
            return;
        }

        // Recorded only when the resume actually proceeds to playback.
        _zadnjiPocetak = pStavka.Pocetak;
        Log.LogInfo(Messages.el() + DisplayName + KanalOpis + Messages.FE() + pStavka.FileId + Messages.dY() + dOd.ToString(Messages.q()) + Messages.Fe());
        this.PlayItem(pStavka, dVec, dOd);
    }

    /// <summary>
    /// Plays the slot and records the outcome in status, diagnostics and the action log. Music
    /// fades in from pOd seconds; jingles are ducked and pOd is ignored.
    /// </summary>
    private void PlayItem(PlaylistStore.PlaylistItem pStavka, PlaybackSlot pVec, double pOd)
    {
        // Outside the validity window nothing plays and the slot is released here.
        if (!ValidityWindow.IsValid)
        {
            MediaPlayer.Release(pVec);
            Greska = Messages.FF();
            WriteAction(pStavka.Pocetak, pStavka.FileId, Messages.ek() + Application.Platforma?.Naziv + Messages.Ff());
            Log.LogException(Messages.el() + DisplayName + Messages.FG() + pStavka.FileId, null);
            return;
        }

        if (_tip == 1 ? MediaPlayer.PlayWithFade(pVec, pStavka.Jacina, pOd, out var dGreskaP) : MediaPlayer.PlayDucked(pVec, pStavka.Jacina, out dGreskaP))
        {
            Greska = null;
            ZadnjiPustenKad = DateTime.Now;
            ZadnjiPustenId = pStavka.FileId;
            Pusteno++;
            if (_tip == 1)
            {
                // IzvorMuzike lets TisinaIliTudja tell this channel's music from another source.
                _pustenPocetak = pStavka.Pocetak;
                MediaPlayer.IzvorMuzike = _kanal;
            }
            Status = Messages.Fg() + pStavka.FileId;
            var dOpis = $"{Messages.FH()}{BassAudioPlayer.Instance.ZadnjiInfo ?? ""}{Messages.n()}{pStavka.FileId}{Messages.Fh()}{pStavka.Jacina}";
            // The offset is mentioned in the action text only for resumed items.
            var dOdT  = pOd <= 0 ? Messages.L() : Messages.FI() + pOd.ToString(Messages.q()) + Messages.BF();
            WriteAction(pStavka.Pocetak, pStavka.FileId, dOpis + dOdT);
            return;
        }

        Greska = Messages.Fa() + pStavka.FileId + Messages.p() + dGreskaP;
        WriteAction(pStavka.Pocetak, pStavka.FileId, DescribeError(pStavka.FileId, dGreskaP));
    }

    /// <summary>
    /// Maps a playback error to action-log text by its prefix; a null error uses the Messages.Fb()
    /// text.
    /// </summary>
    private string DescribeError(int pId, string? pGreska)
    {
        pGreska ??= Messages.Fb();
        // This prefix yields the same wording SkipMissed uses for an uncached file.
        if (pGreska.StartsWith(Messages.DZ())) return Messages.ej() + _tip + Messages.eK() + pId;
        if (pGreska.StartsWith(Messages.FC())) return Messages.Fc() + pGreska + Messages.n() + pId;
        return Messages.FD() + pGreska + Messages.n() + pId;
    }

    /// <summary>
    /// True when no music is playing or the playing music came from another channel; only then may
    /// music be resumed over it.
    /// </summary>
    private bool TisinaIliTudja => !MediaPlayer.MuzikaSvira || MediaPlayer.IzvorMuzike != _kanal;
}
