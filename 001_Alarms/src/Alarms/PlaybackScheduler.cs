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
    /// _brava guards _p, _audio, the paths and _cts; Tick holds it only while choosing a slot,
    /// never during playback.
    /// </summary>
    private static readonly object _brava = new();
    private static ScheduleData? _p;
    private static byte[]? _audio;
    private static string? _json, _bin;
    private static CancellationTokenSource? _cts;

    /// <summary>Učitava keš i startuje pozadinski loop koji aktivira termine.</summary>
    public static void Start(string r)
    {
        lock (_brava)
        {
            _json = Path.Combine(r, Messages.bL());
            _bin = Path.Combine(r, Messages.bl());
            Load();
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var s = _cts.Token;
            Task.Run(() => RunLoopAsync(s));
        }
    }

    public static void Stop() { lock (_brava) { _cts?.Cancel(); _cts = null; } }

    private static void Load()
    {
        try
        {
            _p = null; _audio = null;
            // Both files must exist; if either is missing, no booking is loaded.
            if (!File.Exists(_json) || !File.Exists(_bin)) return;
            var t = System.Text.Json.JsonSerializer.Deserialize<ScheduleData>(File.ReadAllText(_json));
            var s = File.ReadAllBytes(_bin);
            if (t == null || s.Length == 0) { _p = null; _audio = null; return; }
            _p = t;
            _audio = s;
            Log.LogInfo(Messages.bM() + _p.Naziv + Messages.bm() + FormatMinutes(_p.Od) + Messages.bN() + FormatMinutes(_p.Do) + Messages.aC() + _p.Puta + Messages.X() + (_p.Dnevno ? Messages.bO() : Messages.bn()));
        }
        catch (Exception x) { Log.LogException(Messages.bo(), x); _p = null; _audio = null; }
    }

    private static void Save(bool noviZvuk = false)
    {
        try
        {
            if (_p == null || _audio == null) { DeleteFiles(); return; }
            File.WriteAllText(_json!, System.Text.Json.JsonSerializer.Serialize(_p));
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
    private static string FormatMinutes(int r) => (r / 60).ToString(Messages.bQ()) + Messages.bq() + (r % 60).ToString(Messages.bQ());

    private static bool TryParseTime(string? r, out int s)
    {
        s = 0;
        var t = (r ?? Messages.L()).Trim().Split(':');
        // Requires exactly two colon-separated integers with hour 0–23 and minute 0–59; "7:05"
        // yields 425.
        if (t.Length != 2 || !int.TryParse(t[0], out var u) || !int.TryParse(t[1], out var v) || u is < 0 or > 23 || v is < 0 or > 59) return false;
        s = u * 60 + v; return true;
    }

    private static List<DateTime> OccurrencesOn(ScheduleData r, DateTime s)
    {
        // Example: Od 1320 (22:00) and Do 120 (02:00) give 120 + 1440 − 1320 = 240 minutes.
        var t = r.Do > r.Od ? r.Do - r.Od : r.Do + 1440 - r.Od;  // trajanje prozora (ako je Do prije Od — prelazi ponoć)
        var u = new List<DateTime>();
        // Example: Od 600, Do 720 and Puta 3 give offsets 0, 60 and 120, so the slots are 10:00,
        // 11:00 and 12:00; Puta 1 gives only Od. Offsets beyond 1440 roll into the next calendar
        // day, so 22:00–02:00 with Puta 2 gives 22:00 and 02:00 the following day.
        for (var v = 0; v < r.Puta; v++) u.Add(s.Date.AddMinutes(Math.Round(r.Od + (r.Puta == 1 ? 0 : (double)t * v / (r.Puta - 1)))));  // ravnomjerno od Od do Do
        return u;  // termini su u rastućem redoslijedu (v++ i t >= 0)
    }

    /// <summary>Zakaži iz Managera.</summary>
    public static bool Schedule(byte[]? r, string? s, int t, int u, string? v, string? w, int x, bool y, out string? z)
    {
        z = null;
        if (!TryParseTime(v, out var aa) || !TryParseTime(w, out var ab)) { z = Messages.bR(); return false; }
        if (aa == ab) { z = Messages.br(); return false; }
        if (r == null || r.Length == 0) { z = Messages.BA(); return false; }
        if (r.Length > 30 * 1024 * 1024) { z = Messages.Ba() + 30 + Messages.BB(); return false; }
        x = Math.Clamp(x, 1, BassAudioPlayer.MaxDozvoljenoPonavljanja);
        // This is a trial load only: a null stream rejects the audio with the player's error text.
        var ac = BassAudioPlayer.Instance.LoadFromMemory(r, out var ad, 0, Messages.bS());
        if (ac == null) { z = Messages.Bc() + ad + Messages.Q(); return false; }
        BassAudioPlayer.Instance.ReleaseStream(ac);  // samo provjera da se audio može učitati
        var ae = ClockSync.Sada;
        ScheduleData af;
        lock (_brava)
        {
            // Replaces any previous booking together with its Obradjeno history. ZadnjiTicks is
            // set to now, so slots already past today count as resolved and never play.
            _p = af = new ScheduleData
            {
                Naziv = string.IsNullOrWhiteSpace(s) ? Messages.Bb() : s.Trim(),
                Jacina = Math.Clamp(t, 0, 100),
                Muzika = Math.Clamp(u, 0, 100),
                Od = aa,
                Do = ab,
                Puta = x,
                Dnevno = y,
                PrviDanTicks = ae.Date.Ticks,
                ZadnjiTicks = ae.Ticks,
            };
            _audio = r;
            // Jednokratni raspored čiji su današnji termini već prošli počinje sutra
            if (!y && OccurrencesOn(_p, ae.Date).All(cx => cx <= ae)) _p.PrviDanTicks = ae.Date.AddDays(1).Ticks;
            Save(true);
        }
        var az = Messages.bs() + af.Naziv + Messages.bm() + FormatMinutes(aa) + Messages.bN() + FormatMinutes(ab) + Messages.aC() + x + Messages.X();
        Log.LogInfo(az + (y ? Messages.bO() : Messages.bn()) + Messages.Bd() + af.Jacina + Messages.BE() + af.Muzika + Messages.aY());
        return true;
    }

    public static void Clear()
    {
        lock (_brava)
        {
            if (_p != null) Log.LogInfo(Messages.bT() + _p.Naziv + Messages.Bv());
            _p = null; _audio = null; DeleteFiles();
        }
    }

    /// <summary>Najraniji još neobrađen termin (nakon <c>ZadnjiTicks</c>).
    /// Dnevni raspored gleda četiri dana počevši od dana prije zadnjeg termina (ili danas, ako je ranije);
    /// jednokratni samo startni dan (termini iza ponoći su već u njemu), ciklus se ne nastavlja.</summary>
    private static DateTime? NextOccurrence(ScheduleData r, DateTime s)
    {
        var t = new DateTime(r.PrviDanTicks);
        // A daily booking scans four days, starting one day before the earlier of ZadnjiTicks and
        // now. The extra earlier day catches slots from a window that crossed midnight. Example:
        // ZadnjiTicks today 12:00 scans yesterday through the day after tomorrow and returns the
        // first slot later than 12:00. A one-time booking scans only PrviDan, whose slots already
        // roll past midnight. It returns null once all those slots are resolved.
        var v = r.Dnevno ? new DateTime(Math.Min(r.ZadnjiTicks, s.Ticks)).Date.AddDays(-1) : t;
        for (var u = 0; u < (r.Dnevno ? 4 : 1); u++)
            foreach (var w in OccurrencesOn(r, v.AddDays(u))) if (w.Ticks > r.ZadnjiTicks) return w;
        return null;
    }

    private static async Task RunLoopAsync(CancellationToken r)
    {
        while (!r.IsCancellationRequested)
        {
            // Tick's exceptions are only logged, so one failing second does not stop the loop.
            try { Tick(); } catch (Exception x) { Log.LogException(Messages.GW(), x); }
            try { await Task.Delay(1000, r); } catch (OperationCanceledException) { break; }
        }
    }

    private static void Tick()
    {
        byte[]? r;
        ScheduleData s;
        DateTime t;
        string? u;
        lock (_brava)
        {
            if (_p == null || _audio == null) return;
            s = _p;
            r = _audio;
            var v = ClockSync.Sada;
            // After a long gap, such as a week powered off, daily catch-up starts from 24 hours
            // ago. Older slots are never walked. Slots from the last day are still resolved one
            // per second, and any more than Odgoda seconds late is recorded as skipped.
            if (s.Dnevno && s.ZadnjiTicks < v.AddDays(-1).Ticks) s.ZadnjiTicks = v.AddDays(-1).Ticks;
            var w = NextOccurrence(s, v);
            if (w == null) { Log.LogInfo(Messages.bt() + s.Naziv + Messages.bU()); _p = null; _audio = null; DeleteFiles(); return; }  // jednokratni odradio — briše se raspored
            if (v < w) return;  // još nije vrijeme
            t = w.Value;
            s.ZadnjiTicks = t.Ticks;  // ovaj termin je rezolviran (pušten ili preskočen)
            // Null means play. The slot is skipped if it is more than 120 s late or when
            // ParentalLock.Svira is false.
            u = (v - t).TotalSeconds > Odgoda ? Messages.bu() : !ParentalLock.Svira ? Messages.bV() : null;
            if (u != null) Record(s, t, u);  // preskočeni termin — nema reprodukcije
        }
        if (u != null) { Log.LogInfo(Messages.bv() + t.ToString(Messages.bW()) + Messages.bw() + s.Naziv + Messages.bX() + u); return; }
        // s and r were captured under the lock, so Schedule or Clear can swap state during
        // playback without affecting this call.
        var x = BassAudioPlayer.Instance.PlaySeries(r, 1, s.Jacina, s.Muzika, s.Naziv, out _, out var greska);
        var y = x ? Messages.bY() : Messages.bx() + greska;
        // The outcome is recorded only if the same booking is still current. Otherwise Save would
        // write whatever replaced it, so the result is dropped.
        lock (_brava) if (ReferenceEquals(_p, s)) Record(s, t, y);
        Log.LogInfo(Messages.bv() + t.ToString(Messages.bW()) + Messages.bw() + s.Naziv + Messages.bX() + y);
        if (x) AuditLog.Append(Messages.by(), null, s.Naziv + Messages.n() + t.ToString(Messages.bW()), Messages.aS(), true, null);
    }

    private static void Record(ScheduleData r, DateTime s, string t)
    {
        r.Obradjeno.Add(new ProcessedEntry { Ticks = s.Ticks, Ishod = t });
        // This keeps the newest 60 entries: a 61st entry removes the oldest one. Save also
        // persists the ZadnjiTicks advance made in Tick, so a restart does not replay the slot.
        if (r.Obradjeno.Count > NajviseZapisa) r.Obradjeno.RemoveRange(0, r.Obradjeno.Count - NajviseZapisa);
        Save();
    }

    /// <summary>Za admin raspored: naručeni oglas sa sljedećim terminom i termini za danas i sutra (jednokratni: startni dan).</summary>
    public static object? GetSummary()
    {
        lock (_brava)
        {
            if (_p == null) return null;
            var r = ClockSync.Sada;
            var s = NextOccurrence(_p, r);
            var t = _p.Dnevno
                ? new List<DateTime> { r.Date, r.Date.AddDays(1) }
                : new List<DateTime> { new DateTime(_p.PrviDanTicks) };
            var u = new Dictionary<long, string?>();
            foreach (var v in _p.Obradjeno) u[v.Ticks] = v.Ishod;
            var w = t.SelectMany(cx => OccurrencesOn(_p, cx).Select(cy => new
            {
                dan = cy.Date == r.Date ? Messages.Gu() : cy.Date == r.Date.AddDays(1) ? Messages.GU() : cy.ToString(Messages.Gt()),
                vrijeme = cy.ToString(Messages.bW()),
                stanje = u.TryGetValue(cy.Ticks, out var cz) ? cz : cy.Ticks <= _p.ZadnjiTicks ? Messages.Gv() : Messages.GV(),
            })).ToList();
            return new { naziv = _p.Naziv, od = FormatMinutes(_p.Od), @do = FormatMinutes(_p.Do), puta = _p.Puta, dnevno = _p.Dnevno, jacina = _p.Jacina, muzika = _p.Muzika, sljedeci = s?.ToString(Messages.bZ()), termini = w };
        }
    }
}
