/*
 * Stores player settings in KeyValueStore under keys that join a Messages part with the command
 * name, plus sibling keys for the timestamp, source, lock flag and a per-command flag. Local
 * commands go through ApplyLockState, which refuses locked commands and otherwise stores the
 * value, sets that flag and audits real changes. Remote state arrives through UpdateState, which
 * updates the lock flag and applies the value when it is newer after clock correction, or when
 * korisnikMijenja is false. GetSnapshot lists flagged, unlocked commands and ClearFlags resets them.
 * TryUnlock checks a hashed stop PIN against a shared failure counter and lockout time, and
 * Promijenjeno tells listeners which command changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ha;

namespace Alarms;

public static class ParentalLock
{
    public const string SoundKey = "ZVUK";
    public const string Kanal = "KANAL";
    public const string Mod = "MOD";
    public const string Jacina = "JACINA";
    public const string Sviranje = "SVIRANJE";
    public const string PinZaustavljanja = "PIN_ZAUSTAVLJANJA";
    public const string StreamHost = "STREAMHOST";
    public const string KanalSati = "KANAL_SATI";

    /// <summary>
    /// Failed PIN attempts since the last success or lockout; read and written only inside the lock
    /// in TryUnlock.
    /// </summary>
    private static int _pogresniPinovi;

    public static event Action<string> Promijenjeno;

    public static string ReadSetting(string kljuc) => KeyValueStore.Get(Messages.bz() + kljuc);
    /// <summary>
    /// An absent timestamp reads as 0 ticks, which is DateTime.MinValue, and UpdateState uses that
    /// to detect a command never stored.
    /// </summary>
    public static DateTime ReadTimestamp(string kljuc) => new DateTime(KeyValueStore.GetLong(Messages.bz() + kljuc + Messages.CA(), 0));
    public static string ReadSource(string kljuc) => KeyValueStore.Get(Messages.bz() + kljuc + Messages.Ca());

    /// <summary>
    /// True for any stored value other than Messages.q(), including a missing one.
    /// </summary>
    public static bool Svira => ReadSetting(Messages.CB()) != Messages.q();

    public static string HashPin(int id, string vrijednost)
    {
        // The player id is part of the hashed text, so the same PIN hashes differently on another
        // player id.
        var tajna = Messages.Cb() + id.ToString() + Messages.l() + vrijednost;
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(tajna));
        // SHA-256 gives 32 bytes, so the result is always 64 lowercase hex characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>Da li je PIN za zaustavljanje postavljen?</summary>
    public static bool ImaPin => !string.IsNullOrWhiteSpace(ReadSetting(Messages.CC()));

    /// <summary>
    /// Provjerava unesen PIN za zaustavljanje. Rate-limit: posle 5 pogrešnih pokušaja zaključano 2 min.
    /// </summary>
    public static bool TryUnlock(string unos, string izvor, out string poruka, string razlog = "zaustavljanje plejera")
    {
        poruka = null;
        lock (typeof(ParentalLock))
        {
            // The lockout is checked first, so attempts made during it are neither compared nor
            // counted.
            if (DateTime.Now < _pinZakljucanDo) { poruka = Messages.Cc(); return false; }
            if (!ImaPin) { poruka = Messages.CD(); return false; }

            var plejerId = 0;
            // A missing platform, a null player or a throwing call all fall back to id 0, which
            // must match the id used when the stored hash was made.
            try { plejerId = Application.Platforma?.GetSettings()?.PlayerId ?? 0; } catch { }
            var hash = HashPin(plejerId, (unos ?? Messages.L()).Trim());
            // The stored hash is trimmed and compared ignoring case, so an uppercase or padded
            // stored value still matches.
            if (string.Equals(hash, ReadSetting(Messages.CC())?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                _pogresniPinovi = 0;
                return true;
            }

            // On the fifth failure the counter resets and the lockout starts; for example, five
            // wrong PINs at 10:00 block attempts until 10:02, and the next failure after that
            // counts as the first again.
            if (++_pogresniPinovi >= 5)
            {
                _pogresniPinovi = 0;
                _pinZakljucanDo = DateTime.Now.AddMinutes(2);
            }
            AuditLog.Append(Messages.Cd(), null, Messages.CE(), izvor, false, razlog);
            poruka = Messages.CE();
            return false;
        }
    }

    public static bool IsLocked(string komanda)
    {
        // When DeviceLicense.BezPlejera is set, the Messages.CB() command is never treated as
        // locked.
        if (komanda == Messages.CB() && DeviceLicense.BezPlejera) return false;
        var zakljucan = KeyValueStore.Get(Messages.bz() + komanda + Messages.Ce());
        // A stored Messages.CF() flag locks the command, while a missing flag falls back to the
        // default set, so Messages.CN() and Messages.CB() start locked until a flag is written.
        return zakljucan == Messages.CF()
            || (zakljucan == null && ZakljucanoBezDozvole.Contains(komanda));
    }

    /// <summary>
    /// Primi komandu. Vraća false ako je komanda zaključana (neće se primijeniti).
    /// </summary>
    public static bool ApplyLockState(string komanda, string vrijednost, string izvor)
    {
        // The old value is read before anything is written, so the audit entries can show both old
        // and new values.
        var stara = ReadSetting(komanda);

        if (IsLocked(komanda))
        {
            Log.LogError($"{Messages.Cf()}{komanda}{Messages.CG()}{izvor}{Messages.Cg()}");
            AuditLog.Append(komanda, ResolveName(komanda, stara), ResolveName(komanda, vrijednost), izvor, false, Messages.CH());
            return false;
        }
        else
        {
            Primijeni(komanda, vrijednost, DateTime.Now, izvor);
            // Sets the flag that makes GetSnapshot include this command; UpdateState and
            // ClearFlags set it back to Messages.q().
            KeyValueStore.Set(Messages.bz() + komanda + Messages.Ch(), Messages.CF());
            // Null and empty count as equal here, so setting an empty value over a missing one
            // writes no audit entry.
            if ((stara ?? Messages.L()) != (vrijednost ?? Messages.L()))
            {
                AuditLog.Append(komanda, ResolveName(komanda, stara), ResolveName(komanda, vrijednost), izvor, true, null);
            }
            ObavijestiPromjenu(komanda);
            return true;
        }
    }

    internal static string ResolveName(string komanda, string vrijednost)
    {
        if (komanda == Messages.CI() && int.TryParse(vrijednost, out var id))
        {
            // All channels are searched before visible ones; an unknown id still yields the id
            // with an empty name after Trim.
            var kanal = ChannelManager.GetAllChannels().FirstOrDefault(c => c.Id == id)
                ?? ChannelManager.GetVisibleChannels().FirstOrDefault(c => c.Id == id);
            return $"{id}{Messages.n()}{kanal?.Name ?? Messages.L()}".Trim();
        }
        if (komanda == Messages.Ci())
            if (string.IsNullOrEmpty(vrijednost)) return Messages.CJ();
        if (komanda == Messages.Cj())
            if (string.IsNullOrEmpty(vrijednost)) return Messages.CK();
        // For the PIN command only one of two fixed texts is returned, so the stored hash never
        // reaches the audit log.
        if (komanda == Messages.CC())
            return !string.IsNullOrEmpty(vrijednost) ? Messages.Ck() : Messages.CL();
        return vrijednost ?? Messages.L();
    }

    private static void Primijeni(string komanda, string vrijednost, DateTime vrijeme, string izvor)
    {
        KeyValueStore.Set(Messages.bz() + komanda, vrijednost ?? Messages.L());
        KeyValueStore.SetLong(Messages.bz() + komanda + Messages.CA(), vrijeme.Ticks);
        KeyValueStore.Set(Messages.bz() + komanda + Messages.Ca(), izvor ?? Messages.L());
        // For the PIN command Messages.CM() is logged in place of the value.
        Log.LogInfo($"{Messages.Cf()}{komanda}{Messages.Cl()}{(komanda == Messages.CC() ? Messages.CM() : vrijednost)}{Messages.aR()}{izvor}{Messages.Q()}");
    }

    private static void ObavijestiPromjenu(string komanda)
    {
        // A handler exception is logged and not rethrown, so the value already stored stays
        // applied and the caller still gets its result.
        try { Promijenjeno?.Invoke(komanda); }
        catch (Exception ex) { Log.LogException(Messages.Cm(), ex); }
    }

    public static void UpdateState(string komanda, string vrijednost, DateTime posiljaocVrijeme, string izvor, bool korisnikMijenja)
    {
        // Commands are matched in uppercase, so " kanal " and "KANAL" use the same keys.
        komanda = (komanda ?? Messages.L()).Trim().ToUpperInvariant();
        vrijednost = vrijednost?.Trim();
        if (komanda == Messages.CN())
            vrijednost = vrijednost?.ToUpperInvariant();
        if (komanda.Length == 0) return;

        var staraZakljucaj = KeyValueStore.Get(Messages.bz() + komanda + Messages.Ce());
        // korisnikMijenja true stores Messages.q() and false stores Messages.CF(); IsLocked treats only
        // Messages.CF() as locked.
        var noviZakljucaj = korisnikMijenja ? Messages.q() : Messages.CF();
        if (staraZakljucaj != noviZakljucaj)
        {
            KeyValueStore.Set(Messages.bz() + komanda + Messages.Ce(), noviZakljucaj);
            Log.LogInfo(Messages.Cf() + komanda + Messages.p() + (korisnikMijenja ? Messages.CO() : Messages.Cn()));
            // No audit entry is written the first time a command's flag is stored.
            if (staraZakljucaj != null)
                AuditLog.Append(komanda + Messages.Co(), staraZakljucaj == Messages.CF() ? Messages.Cp() : Messages.CP(),
                    korisnikMijenja ? Messages.CP() : Messages.Cp(), Messages.CQ(), true, null);
        }

        // The sender's time is shifted into local time; for example, with an Odstupanje of 3
        // seconds, 12:00:03 is stored as 12:00:00, and GetSnapshot adds the 3 seconds back.
        DateTime lokalnoVrijeme = posiljaocVrijeme - ClockSync.Odstupanje;
        bool primljeno = KeyValueStore.Get(Messages.bz() + komanda + Messages.Ch()) == Messages.CF();
        // With korisnikMijenja false the value is taken regardless of age; with it true the value must
        // be newer than the stored one and the command must not carry the Messages.CF() flag.
        if ((lokalnoVrijeme > ReadTimestamp(komanda) && !(primljeno && korisnikMijenja)) || !korisnikMijenja)
        {
            // A value equal to the stored one is still written when no timestamp exists yet, so
            // the first sync always records time and source.
            if (ReadSetting(komanda) != (vrijednost ?? Messages.L()) || (ReadTimestamp(komanda) == DateTime.MinValue))
            {
                var stara = ReadSetting(komanda);
                Primijeni(komanda, vrijednost, lokalnoVrijeme, izvor ?? Messages.CQ());
                if ((stara ?? Messages.L()) != (vrijednost ?? Messages.L()))
                    AuditLog.Append(komanda, ResolveName(komanda, stara), ResolveName(komanda, vrijednost),
                        string.IsNullOrEmpty(izvor) ? Messages.CQ() : izvor, true, Messages.Cq());
                KeyValueStore.Set(Messages.bz() + komanda + Messages.Ch(), Messages.q());
                ObavijestiPromjenu(komanda);
                return;
            }
        }
        // A changed lock flag is told to listeners even when the value itself is not applied.
        if (staraZakljucaj != noviZakljucaj)
        {
            ObavijestiPromjenu(komanda);
        }
    }

    public static List<(string Komanda, string Vrijednost, DateTime Posiljalac, string Izvor)> GetSnapshot() =>
        AllKeys.Where(k => KeyValueStore.Get(Messages.bz() + k + Messages.Ch()) == Messages.CF() && !IsLocked(k))
            .Select(k => (k, ReadSetting(k) ?? Messages.L(), ReadTimestamp(k) + ClockSync.Odstupanje, ReadSource(k) ?? Messages.Gw())).ToList();

    public static void ClearFlags(IEnumerable<string> komande)
    {
        foreach (var k in komande)
            KeyValueStore.Set(Messages.bz() + k + Messages.Ch(), Messages.q());
    }

    /// <summary>Parsira cjelobrojnu vrijednost stanja</summary>
    public static int ReadInt(string komanda, int def)
    {
        // Returns def when the setting is missing or is not a whole number.
        return int.TryParse(ReadSetting(komanda), out var b) ? b : def;
    }

    private static DateTime _pinZakljucanDo = DateTime.MinValue;

    private static readonly HashSet<string> ZakljucanoBezDozvole = new HashSet<string> { Messages.CN(), Messages.CB() };

    public static readonly string[] AllKeys = new[] { Messages.Ci(), Messages.CI(), Messages.CN(), Messages.CR(), Messages.CB() };
}

public sealed class Channel
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Opis { get; set; }
    public string StreamUrl { get; set; }
    public bool ImaListu { get; set; }

    public bool Probni { get; set; }

    public bool SamoZaSemu { get; set; }

    /// <summary>
    /// A negative Id marks JeSema.
    /// </summary>
    public bool JeSema => Id < 0;
    public bool ImaStream => !string.IsNullOrWhiteSpace(StreamUrl);
}
