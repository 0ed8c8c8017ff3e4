/*
 * Keeps one persistent device key per installation and trades it with the server for a player
 * number. Load reads the key, token and last player number from a three-line file in the settings
 * folder, and EnsureKey creates and saves a key only when none can be loaded. Register and
 * TryMigrate send the key and token, store any new token, and pass the reply status to
 * SetPlayerId. SetPlayerId saves the number and reloads channels in the background. The file
 * fields are guarded by _brava, while the player number and last-check time use interlocked access
 * so readers need no lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Aria.Player;

namespace Alarms;

/// <summary>
/// Identitet uređaja u mreži + NAČIN UREĐAJA (bez PlayerId-a na serveru).
/// Ključ se generiše jednom i čuva u datoteci u folderu postavki.
/// </summary>
internal static class DeviceLicense
{
    /// <summary>
    /// Reply status codes read from device.m_status; Pending together with a false call result is
    /// treated as no answer, and any value outside these four falls to the default branch of
    /// Register.
    /// </summary>
    private const int StatusPending = 0;
    private const int StatusOk = 1;
    private const int StatusWaiting = 2;
    private const int StatusDenied = 3;

    /// <summary>
    /// Guards _kljuc, _token, _putanja and every Save; EnsureKey re-enters Load while holding it,
    /// which Monitor allows.
    /// </summary>
    private static readonly object _brava = new();
    private static string? _kljuc;
    private static string? _token;
    private static string? _putanja;
    private static int _playerId;
    /// <summary>
    /// Ticks of the last accepted Register reply; starting at zero makes IsCheckOverdue true on its
    /// first call once the mode is on.
    /// </summary>
    private static long _zadnjaProvjeraTicks;
    /// <summary>
    /// Earliest time TryMigrate may try again; MinValue lets the first call through.
    /// </summary>
    private static DateTime _migracijaSljedeca = DateTime.MinValue;

    /// <summary>PlayerId koji je server izdao ovom uređaju (0 ako još nije izdato).</summary>
    public static int PlayerId => Volatile.Read(ref _playerId);

    /// <summary>Uključen kada postavke nemaju PlayerId, a imaju servere.</summary>
    public static volatile bool NacinUredjaja;

    /// <summary>
    /// Način je uključen a PlayerId nije dobijen.
    /// </summary>
    public static bool BezPlejera => NacinUredjaja && PlayerId <= 0;

    /// <summary>Tekst razloga za status liniju kada uređaj nema PlayerId.</summary>
    public static string RazlogBezPlejera =>
        $"Način uređaja je uključen, a uređaj nije upisan na ovaj Player\n(ključ {DeviceKey}, u bazi još nema PlayerId).\n" +
        "Instant, logo, emisija uživo, dnevna rotacija, pauza, kultura i donacije se ne primaju dok admin\n" +
        "ne upari ovaj uređaj u Player CMS - PREDMET na prikazanoj šifri (predmet mora prihvatiti u roku od par minuta).";

    /// <summary>Čitljiv kod uređaja za admina.</summary>
    public static string DeviceKey => DeviceKljuc.Kod(_kljuc);

    /// <summary>Poruka za status liniju na ekranu.</summary>
    public static string? Poruka { get; private set; }

    /// <summary>Učitava ključ iz datoteke - odmah, na pokretanju, da kod bude vidljiv i kada je server nedostupan.</summary>
    public static void Load(IPlatform paterica)
    {
        lock (_brava)
        {
            // Once a key is in memory the file is not read again, so later edits to it have no
            // effect in this process.
            if (_kljuc != null)
                return;

            _putanja = Path.Combine(paterica.Folder, Messages.Fj());
            try
            {
                if (!File.Exists(_putanja))
                    return;

                var redovi = File.ReadAllLines(_putanja);
                // An empty file or an invalid first line leaves _kljuc null, so EnsureKey will
                // generate a new key and overwrite the file.
                if (redovi.Length == 0 || !DeviceKljuc.Ispravan(redovi[0].Trim()))
                    return;
                _kljuc = redovi[0].Trim();
                // A missing second line gets the same default token as a newly created key.
                _token = redovi.Length > 1 ? redovi[1].Trim() : Messages.L();
                // The third line restores the last player number; a missing, non-numeric or
                // non-positive value leaves it at zero, so a two-line file gives PlayerId 0 until
                // the server issues one.
                if (redovi.Length > 2 && int.TryParse(redovi[2].Trim(), out var pid) && pid > 0)
                    Interlocked.Exchange(ref _playerId, pid);
            }
            catch (Exception ex)
            {
                // A read failure is only logged, and the key stays null as if no file existed.
                Log.LogException(Messages.Fj(), ex);
            }
        }
    }

    private static void EnsureKey(IPlatform r)
    {
        lock (_brava)
        {
            if (_kljuc == null)
                Load(r); // još nije učitan - ne smije se stvoriti drugi vlastiti kod uz postojeći

            if (_kljuc != null)
                return;

            _putanja = Path.Combine(r.Folder, Messages.Fj());
            _kljuc = DeviceKljuc.Napravi(r.NazivUredjaja);
            _token = Messages.L();
            // The new key is written at once with player number 0, so a restart reuses the same
            // code shown to the admin.
            Save();
            Log.LogInfo("Player CMS: novi ključ " + DeviceKey);
        }
    }

    private static void Save()
    {
        try
        {
            // Always writes all three lines in the order Load expects: key, token, current player
            // number.
            File.WriteAllLines(_putanja!, new[] { _kljuc!, _token ?? Messages.L(), PlayerId.ToString() });
        }
        catch (Exception ex)
        {
            Log.LogException(Messages.Fj(), ex);
        }
    }

    private static void SetPlayerId(int r)
    {
        var id = r;
        // Exchange returns the previous value; when it equals the new one nothing is saved or
        // reloaded, so repeated OK replies with the same number cost nothing.
        if (Interlocked.Exchange(ref _playerId, id) == id)
            return;

        // Save reads the shared fields, so it takes the lock even though the number itself was set
        // without it.
        lock (_brava)
            Save();

        // Stopping audio and reloading channels run in the background so the caller is not
        // blocked; exceptions are only logged there.
        _ = Task.Run(() =>
        {
            try
            {
                // Losing the player number (zero or negative) stops current playback and the
                // stream before the channel list is reloaded.
                if (id <= 0)
                {
                    BassAudioPlayer.Instance.StopCurrent(500);
                    BassAudioPlayer.Instance.StopStream(500);
                }
                ChannelManager.ReloadChannels();
            }
            catch (Exception ex) { Log.LogException(Messages.Hw(), ex); }
        });
    }

    /// <summary>
    /// Registruje uređaj na TCP serveru i uzima od njega PlayerId (ili poruku zašto ne može odmah).
    /// </summary>
    public static DeviceDC Register(IPlayer sudm, IPlatform r)
    {
        // The key must exist before the call, since the server identifies the device by it.
        EnsureKey(r);
        var status = sudm.DeviceRegistruj(_kljuc!, _token ?? Messages.L(), r.Naziv, r.Verzija, out var device);
        // A missing reply, or a failed call still reporting Pending, becomes an exception; a
        // successful call with Pending falls to the default branch instead.
        if (device == null || (!status && device.m_status == StatusPending))
            throw new InvalidOperationException("Server ne vraća odgovor za registraciju uređaja");

        // Only a reply that gets past the check above resets the five-minute interval used by
        // IsCheckOverdue.
        Interlocked.Exchange(ref _zadnjaProvjeraTicks, DateTime.Now.Ticks);
        // A non-empty token from the server replaces the stored one and is saved before the status
        // is handled.
        if (!string.IsNullOrEmpty(device.m_token))
            lock (_brava)
            {
                _token = device.m_token;
                Save();
            }

        switch (device.m_status)
        {
            case StatusOk:
            {
                // The previous number is read first so the log entry is written only when the
                // number changes, while the status text is refreshed on every OK.
                var staroId = PlayerId;
                SetPlayerId(device.m_playerId);
                Poruka = $"Player CMS: uređaj {DeviceKey} upisan kao PlayerId {device.m_playerId}";
                if (staroId != device.m_playerId)
                    Log.LogInfo($"Player CMS: uređaj {DeviceKey} upisan kao PlayerId {device.m_playerId}");
                break;
            }
            case StatusWaiting:
                EnterWaiting();
                Poruka = $"Player CMS: uređaj {DeviceKey} - u pripremi, u roku od par minuta Player CMS startuje još jedan PREDMET pa na ovaj uređaj";
                break;
            case StatusDenied:
                // Denied and unknown statuses both clear the number, which stops playback through
                // SetPlayerId if a number was held.
                SetPlayerId(0);
                Poruka = $"Player CMS: uređaj {DeviceKey} odbijen - {device.m_poruka}{Messages.Q()}";
                break;
            default:
                SetPlayerId(0);
                Poruka = $"Player CMS: uređaj {DeviceKey} nije dobio odgovor od servera (nova instanca servera, šifra za admina ostaje ista)";
                break;
        }
        return device;
    }

    /// <summary>
    /// Prenosi postojeći PlayerId iz lokalnih postavki na TCP server za ovaj uređaj;
    /// najviše svakih 30 min, a kad prenos nije moguć, tek nakon 6 h.
    /// </summary>
    public static bool TryMigrate(PlayerSettings r, IPlatform s)
    {
        // Migration runs only outside device mode, for a positive local number, and not before the
        // scheduled time.
        if (NacinUredjaja || r.PlayerId <= 0 || DateTime.Now < _migracijaSljedeca)
            return false;
        // The next attempt is pushed 30 minutes ahead before connecting, so connection failures
        // and exceptions also wait 30 minutes; only a reply that does not confirm the number
        // extends the wait to 6 hours.
        _migracijaSljedeca = DateTime.Now.AddMinutes(30);

        PlayerClient sveza = null;
        try
        {
            // prvi dostupan server
            foreach (var (host, port) in r.Serveri)
            {
                var proba = new PlayerClient();
                try
                {
                    // Servers are tried in list order; a failed connect disposes that client and
                    // moves on, and the first success is kept in sveza for the finally block.
                    proba.Connect(host, port);
                    sveza = proba;
                    break;
                }
                catch
                {
                    proba.Dispose();
                }
            }
            if (sveza == null)
                return false;

            EnsureKey(s);
            var ok = sveza.Proxy.DeviceRegistrujZa(_kljuc!, _token ?? Messages.L(), s.Naziv, s.Verzija, r.PlayerId, out var device);
            // Same no-answer rule as Register, but here it only returns false.
            if (device == null || (!ok && device.m_status == StatusPending))
                return false;

            if (!string.IsNullOrEmpty(device.m_token))
                lock (_brava)
                {
                    _token = device.m_token;
                    Save();
                }

            // Migration counts only if the server answers OK with exactly the local number; an OK
            // with another number is logged as a key of a different device.
            if (device.m_status == StatusOk && device.m_playerId == r.PlayerId)
            {
                SetPlayerId(r.PlayerId);
                s.Refresh();
                Poruka = $"Player CMS: uređaj {DeviceKey} upisan kao PlayerId {r.PlayerId}";
                Log.LogInfo($"Player CMS: uređaj {DeviceKey}, migracija PlayerId {r.PlayerId} preuzeta iz lokalne evidencije (TCP)");
                return true;
            }

            _migracijaSljedeca = DateTime.Now.AddHours(6); // ne provjeravaj stalno
            Log.LogInfo($"Player CMS: uređaj {DeviceKey}, migracija PlayerId {r.PlayerId} preskočena - {(device.m_status == StatusOk ? "ključ drugog uređaja " + device.m_playerId : device.m_poruka)}{Messages.Fp()}");
            return false;
        }
        catch (Exception ex)
        {
            Log.LogInfo("Player CMS: migracija PlayerId iz SQLite: " + ex.Message + Messages.Fp());
            return false;
        }
        finally
        {
            // Disposes only the connected client, because failed probes were already disposed in
            // the loop.
            sveza?.Dispose();
        }
    }

    /// <summary>
    /// Kanali dostupni ovom uređaju; false kad ključ još nije učitan ili server ne vrati spisak.
    /// </summary>
    public static bool GetChannels(IPlayer sudm, out List<KanalDC> r)
    {
        r = null;
        // Without a loaded key no server call is made and r stays null.
        if (_kljuc == null)
            return false;
        // A true result with a null list is still reported as failure.
        return sudm.DeviceGetKanali(_kljuc, _token ?? Messages.L(), out r) && r != null;
    }

    /// <summary>
    /// Registruje uređaj i vraća PlayerId; ako server još ne može da da, baca izuzetak s porukom za status liniju.
    /// </summary>
    public static int ResolvePlayerId(IPlayer sudm, IPlatform r)
    {
        // Register has already updated the stored number and status text; this only turns non-OK
        // statuses into exceptions that carry a message.
        var device = Register(sudm, r);
        switch (device.m_status)
        {
            case StatusOk: return device.m_playerId;
            case StatusWaiting: throw new InvalidOperationException("Player CMS: uređaj " + DeviceKey + " - u pripremi, admin mu mora upisati šifru u Player CMS - PREDMET, u roku od par minuta Player CMS sam startuje još jedan PREDMET");
            case StatusDenied: throw new InvalidOperationException("Player CMS: uređaj " + DeviceKey + " odbijen - " + device.m_poruka);
            default: throw new InvalidOperationException("Player CMS: uređaj " + DeviceKey + " još nije upisan (nema odgovora od servera)");
        }
    }

    /// <summary>
    /// Uređaj čeka admina: PlayerId se briše, a važenje se pomjera na jučer.
    /// </summary>
    private static void EnterWaiting()
    {
        SetPlayerId(0);
        // Validity ends at the previous day, so on the 10th it is set to midnight of the 9th and
        // has already passed.
        ValidityWindow.SetValidUntil(System.DateTime.Today.AddDays(-1));
    }

    /// <summary>Je li vrijeme da se uređaj osvježi sa servera (način je uključen + prošlo barem 5 min od zadnje provjere).</summary>
    public static bool IsCheckOverdue() =>
        NacinUredjaja && DateTime.Now.Ticks - Interlocked.Read(ref _zadnjaProvjeraTicks) > TimeSpan.FromMinutes(5).Ticks;
}
