/*
 * Holds at most one booked announcement, as schedule data plus audio bytes, both in memory and in
 * two files under the folder given to Start. Start must run first so the file paths are set;
 * without them, Save only logs a failure. Schedule validates and replaces the booking, Clear
 * removes it, and a background loop calls Tick every second. Tick finds the earliest slot after
 * ZadnjiTicks under the lock, marks it resolved, and plays it outside the lock. Outcomes go into
 * Obradjeno and are saved, and GetSummary reads the same state for display.
 */
namespace Alarms;

/// <summary>Naručeni oglas — raspored i audio se čuvaju u dva fajla uz podatke playera.
/// Termini se ravnomjerno rasporede od Od do Do; dnevni raspored se ponavlja svaki dan, jednokratni se nakon zadnjeg termina briše.
/// Termin koji je istekao prije više od <see cref="Odgoda"/> sekundi se ne reprodukuje.</summary>
internal static class PlaybackScheduler
{
    private const int Odgoda = 120;          // s — termin kasniji od ovoga se ne reprodukuje
    private const int NajviseZapisa = 60;    // najviše ovoliko obrađenih termina se pamti

    private sealed class ProcessedEntry
    {
        public long Ticks { get; set; }              // momenat termina (Unspecified)
        public string? Ishod { get; set; }
    }

    private sealed class ScheduleData
    {
        public string? Naziv { get; set; }
        public int Jacina { get; set; } = 100;
        public int Muzika { get; set; } = 15;
        public int Od { get; set; }                  // minuta u danu (HH:mm)
        public int Do { get; set; }                  // minuta u danu (HH:mm)
        public long PrviDanTicks { get; set; }       // Date prvog dana reprodukcije (Unspecified)
        public int Puta { get; set; } = 1;           // koliko puta dnevno svira — termini se ravnomjerno rasporede od Od do Do
        public bool Dnevno { get; set; } = true;     // false = jednokratno: odsvira Puta termina pa se raspored briše
        /// <summary>
        /// Every slot with Ticks at or below this counts as resolved, so raising it is what
        /// prevents a slot from ever being played twice.
        /// </summary>
        public long ZadnjiTicks { get; set; }        // zadnji rezolvirani termin (Unspecified)
        public List<ProcessedEntry> Obradjeno { get; set; } = new();  // nedavno istekli termini i šta se dogodilo s njima
    }

    /// <summary>
    /// _brava guards _raspored, _audio, the paths and _cts; Tick holds it only while choosing a slot,
    /// never during playback.
    /// </summary>
    private static readonly object _brava = new();
    private static ScheduleData? _raspored;
    private static byte[]? _audio;
    private static string? _json, _bin;
    private static CancellationTokenSource? _cts;

    /// <summary>Učitava keš i startuje pozadinski loop koji aktivira termine.</summary>
    public static void Start(string folder)
    {
        lock (_brava)
        {
            _json = Path.Combine(folder, Messages.bL());
            _bin = Path.Combine(folder, Messages.bl());
            Load();
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            Task.Run(() => RunLoopAsync(token));
        }
    }

    public static void Stop() { lock (_brava) { _cts?.Cancel(); _cts = null; } }

    private static void Load()
    {
        try
        {
            _raspored = null; _audio = null;
            // Both files must exist; if either is missing, no booking is loaded.
            if (!File.Exists(_json) || !File.Exists(_bin)) return;
            var podaci = System.Text.Json.JsonSerializer.Deserialize<ScheduleData>(File.ReadAllText(_json));
            var zvuk = File.ReadAllBytes(_bin);
            if (podaci == null || zvuk.Length == 0) { _raspored = null; _audio = null; return; }
            _raspored = podaci;
            _audio = zvuk;
            Log.LogInfo(Messages.bM() + _raspored.Naziv + Messages.bm() + FormatMinutes(_raspored.Od) + Messages.bN() + FormatMinutes(_raspored.Do) + Messages.aC() + _raspored.Puta + Messages.X() + (_raspored.Dnevno ? Messages.bO() : Messages.bn()));
        }
        catch (Exception x) { Log.LogException(Messages.bo(), x); _raspored = null; _audio = null; }
    }

    private static void Save(bool noviZvuk = false)
    {
        try
        {
            if (_raspored == null || _audio == null) { DeleteFiles(); return; }
            File.WriteAllText(_json!, System.Text.Json.JsonSerializer.Serialize(_raspored));
            // The audio is written for a new booking, or when its file is missing or its length
            // differs, so the frequent saves from Record rewrite just the JSON.
            if (noviZvuk || !File.Exists(_bin) || new FileInfo(_bin!).Length != _audio.Length) File.WriteAllBytes(_bin!, _audio);
        }
        catch (Exception x) { Log.LogException(Messages.bP(), x); }
    }

    private static void DeleteFiles() { try { if (File.Exists(_json)) File.Delete(_json!); if (File.Exists(_bin)) File.Delete(_bin!); } catch (Exception x) { Log.LogException(Messages.bp(), x); } }

    /// <summary>
    /// Example: 545 minutes gives hour 9 and minute 5, each formatted with Messages.bQ().
    /// </summary>
    private static string FormatMinutes(int minuta) => (minuta / 60).ToString(Messages.bQ()) + Messages.bq() + (minuta % 60).ToString(Messages.bQ());

    private static bool TryParseTime(string? tekst, out int minuta)
    {
        minuta = 0;
        var dijelovi = (tekst ?? Messages.L()).Trim().Split(':');
        // Requires exactly two colon-separated integers with hour 0–23 and minute 0–59; "7:05"
        // yields 425.
        if (dijelovi.Length != 2 || !int.TryParse(dijelovi[0], out var sat) || !int.TryParse(dijelovi[1], out var min) || sat is < 0 or > 23 || min is < 0 or > 59) return false;
        minuta = sat * 60 + min; return true;
    }

    private static List<DateTime> OccurrencesOn(ScheduleData raspored, DateTime dan)
    {
        // Example: Od 1320 (22:00) and Do 120 (02:00) give 120 + 1440 − 1320 = 240 minutes.
        var trajanje = raspored.Do > raspored.Od ? raspored.Do - raspored.Od : raspored.Do + 1440 - raspored.Od;  // trajanje prozora (ako je Do prije Od — prelazi ponoć)
        var termini = new List<DateTime>();
        // Example: Od 600, Do 720 and Puta 3 give offsets 0, 60 and 120, so the slots are 10:00,
        // 11:00 and 12:00; Puta 1 gives only Od. Offsets beyond 1440 roll into the next calendar
        // day, so 22:00–02:00 with Puta 2 gives 22:00 and 02:00 the following day.
        for (var v = 0; v < raspored.Puta; v++) termini.Add(dan.Date.AddMinutes(Math.Round(raspored.Od + (raspored.Puta == 1 ? 0 : (double)trajanje * v / (raspored.Puta - 1)))));  // ravnomjerno od Od do Do
        return termini;  // termini su u rastućem redoslijedu (v++ i trajanje >= 0)
    }

    /// <summary>Zakaži iz Managera.</summary>
    public static bool Schedule(byte[]? zvuk, string? naziv, int jacina, int muzika, string? odTekst, string? doTekst, int puta, bool dnevno, out string? greska)
    {
        greska = null;
        if (!TryParseTime(odTekst, out var odMinuta) || !TryParseTime(doTekst, out var doMinuta)) { greska = Messages.bR(); return false; }
        if (odMinuta == doMinuta) { greska = Messages.br(); return false; }
        if (zvuk == null || zvuk.Length == 0) { greska = Messages.BA(); return false; }
        if (zvuk.Length > BassAudioPlayer.MaxBajtova) { greska = Messages.Ba() + 30 + Messages.BB(); return false; }
        puta = Math.Clamp(puta, 1, BassAudioPlayer.MaxDozvoljenoPonavljanja);
        // This is a trial load only: a null stream rejects the audio with the player's error text.
        var probni = BassAudioPlayer.Instance.LoadFromMemory(zvuk, out var greskaUcitavanja, 0, Messages.bS());
        if (probni == null) { greska = Messages.Bc() + greskaUcitavanja + Messages.Q(); return false; }
        BassAudioPlayer.Instance.ReleaseStream(probni);  // samo provjera da se audio može učitati
        var sada = ClockSync.Sada;
        ScheduleData podaci;
        lock (_brava)
        {
            // Replaces any previous booking together with its Obradjeno history. ZadnjiTicks is
            // set to now, so slots already past today count as resolved and never play.
            _raspored = podaci = new ScheduleData
            {
                Naziv = string.IsNullOrWhiteSpace(naziv) ? Messages.Bb() : naziv.Trim(),
                Jacina = Math.Clamp(jacina, 0, 100),
                Muzika = Math.Clamp(muzika, 0, 100),
                Od = odMinuta,
                Do = doMinuta,
                Puta = puta,
                Dnevno = dnevno,
                PrviDanTicks = sada.Date.Ticks,
                ZadnjiTicks = sada.Ticks,
            };
            _audio = zvuk;
            // Jednokratni raspored čiji su današnji termini već prošli počinje sutra
            if (!dnevno && OccurrencesOn(_raspored, sada.Date).All(cx => cx <= sada)) _raspored.PrviDanTicks = sada.Date.AddDays(1).Ticks;
            Save(true);
        }
        var poruka = Messages.bs() + podaci.Naziv + Messages.bm() + FormatMinutes(odMinuta) + Messages.bN() + FormatMinutes(doMinuta) + Messages.aC() + puta + Messages.X();
        Log.LogInfo(poruka + (dnevno ? Messages.bO() : Messages.bn()) + Messages.Bd() + podaci.Jacina + Messages.BE() + podaci.Muzika + Messages.aY());
        return true;
    }

    public static void Clear()
    {
        lock (_brava)
        {
            if (_raspored != null) Log.LogInfo(Messages.bT() + _raspored.Naziv + Messages.Bv());
            _raspored = null; _audio = null; DeleteFiles();
        }
    }

    /// <summary>Najraniji još neobrađen termin (nakon <c>ZadnjiTicks</c>).
    /// Dnevni raspored gleda četiri dana počevši od dana prije zadnjeg termina (ili danas, ako je ranije);
    /// jednokratni samo startni dan (termini iza ponoći su već u njemu), ciklus se ne nastavlja.</summary>
    private static DateTime? NextOccurrence(ScheduleData raspored, DateTime sada)
    {
        var prviDan = new DateTime(raspored.PrviDanTicks);
        // A daily booking scans four days, starting one day before the earlier of ZadnjiTicks and
        // now. The extra earlier day catches slots from a window that crossed midnight. Example:
        // ZadnjiTicks today 12:00 scans yesterday through the day after tomorrow and returns the
        // first slot later than 12:00. A one-time booking scans only PrviDan, whose slots already
        // roll past midnight. It returns null once all those slots are resolved.
        var pocetak = raspored.Dnevno ? new DateTime(Math.Min(raspored.ZadnjiTicks, sada.Ticks)).Date.AddDays(-1) : prviDan;
        for (var u = 0; u < (raspored.Dnevno ? 4 : 1); u++)
            foreach (var termin in OccurrencesOn(raspored, pocetak.AddDays(u))) if (termin.Ticks > raspored.ZadnjiTicks) return termin;
        return null;
    }

    private static async Task RunLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // Tick's exceptions are only logged, so one failing second does not stop the loop.
            try { Tick(); } catch (Exception x) { Log.LogException(Messages.GW(), x); }
            try { await Task.Delay(1000, token); } catch (OperationCanceledException) { break; }
        }
    }

    private static void Tick()
    {
        byte[]? zvuk;
        ScheduleData podaci;
        DateTime termin;
        string? razlogPreskoka;
        lock (_brava)
        {
            if (_raspored == null || _audio == null) return;
            podaci = _raspored;
            zvuk = _audio;
            var sada = ClockSync.Sada;
            // After a long gap, such as a week powered off, daily catch-up starts from 24 hours
            // ago. Older slots are never walked. Slots from the last day are still resolved one
            // per second, and any more than Odgoda seconds late is recorded as skipped.
            if (podaci.Dnevno && podaci.ZadnjiTicks < sada.AddDays(-1).Ticks) podaci.ZadnjiTicks = sada.AddDays(-1).Ticks;
            var sljedeci = NextOccurrence(podaci, sada);
            if (sljedeci == null) { Log.LogInfo(Messages.bt() + podaci.Naziv + Messages.bU()); _raspored = null; _audio = null; DeleteFiles(); return; }  // jednokratni odradio — briše se raspored
            if (sada < sljedeci) return;  // još nije vrijeme
            termin = sljedeci.Value;
            podaci.ZadnjiTicks = termin.Ticks;  // ovaj termin je rezolviran (pušten ili preskočen)
            // Null means play. The slot is skipped if it is more than 120 s late or when
            // ParentalLock.Svira is false.
            razlogPreskoka = (sada - termin).TotalSeconds > Odgoda ? Messages.bu() : !ParentalLock.Svira ? Messages.bV() : null;
            if (razlogPreskoka != null) Record(podaci, termin, razlogPreskoka);  // preskočeni termin — nema reprodukcije
        }
        if (razlogPreskoka != null) { Log.LogInfo(Messages.bv() + termin.ToString(Messages.bW()) + Messages.bw() + podaci.Naziv + Messages.bX() + razlogPreskoka); return; }
        // podaci and zvuk were captured under the lock, so Schedule or Clear can swap state during
        // playback without affecting this call.
        var pusteno = BassAudioPlayer.Instance.PlaySeries(zvuk, 1, podaci.Jacina, podaci.Muzika, podaci.Naziv, out _, out var greska);
        var ishod = pusteno ? Messages.bY() : Messages.bx() + greska;
        // The outcome is recorded only if the same booking is still current. Otherwise Save would
        // write whatever replaced it, so the result is dropped.
        lock (_brava) if (ReferenceEquals(_raspored, podaci)) Record(podaci, termin, ishod);
        Log.LogInfo(Messages.bv() + termin.ToString(Messages.bW()) + Messages.bw() + podaci.Naziv + Messages.bX() + ishod);
        if (pusteno) AuditLog.Append(Messages.by(), null, podaci.Naziv + Messages.n() + termin.ToString(Messages.bW()), Messages.aS(), true, null);
    }

    private static void Record(ScheduleData raspored, DateTime termin, string ishod)
    {
        raspored.Obradjeno.Add(new ProcessedEntry { Ticks = termin.Ticks, Ishod = ishod });
        // This keeps the newest 60 entries: a 61st entry removes the oldest one. Save also
        // persists the ZadnjiTicks advance made in Tick, so a restart does not replay the slot.
        if (raspored.Obradjeno.Count > NajviseZapisa) raspored.Obradjeno.RemoveRange(0, raspored.Obradjeno.Count - NajviseZapisa);
        Save();
    }

    /// <summary>Za admin raspored: naručeni oglas sa sljedećim terminom i termini za danas i sutra (jednokratni: startni dan).</summary>
    public static object? GetSummary()
    {
        lock (_brava)
        {
            if (_raspored == null) return null;
            var sada = ClockSync.Sada;
            var sljedeci = NextOccurrence(_raspored, sada);
            var dani = _raspored.Dnevno
                ? new List<DateTime> { sada.Date, sada.Date.AddDays(1) }
                : new List<DateTime> { new DateTime(_raspored.PrviDanTicks) };
            var ishodi = new Dictionary<long, string?>();
            foreach (var zapis in _raspored.Obradjeno) ishodi[zapis.Ticks] = zapis.Ishod;
            var termini = dani.SelectMany(cx => OccurrencesOn(_raspored, cx).Select(cy => new
            {
                dan = cy.Date == sada.Date ? Messages.Gu() : cy.Date == sada.Date.AddDays(1) ? Messages.GU() : cy.ToString(Messages.Gt()),
                vrijeme = cy.ToString(Messages.bW()),
                stanje = ishodi.TryGetValue(cy.Ticks, out var cz) ? cz : cy.Ticks <= _raspored.ZadnjiTicks ? Messages.Gv() : Messages.GV(),
            })).ToList();
            return new { naziv = _raspored.Naziv, od = FormatMinutes(_raspored.Od), @do = FormatMinutes(_raspored.Do), puta = _raspored.Puta, dnevno = _raspored.Dnevno, jacina = _raspored.Jacina, muzika = _raspored.Muzika, sljedeci = sljedeci?.ToString(Messages.bZ()), termini = termini };
        }
    }
}
