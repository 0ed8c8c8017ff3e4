/*
 * Builds and reads device keys made of 32 lowercase hex digits, a dot and the device name as
 * unpadded Base64Url of its UTF-16 bytes. It also holds the operator's view of a registered
 * device. Napravi writes a key, Ispravan checks its shape, Ime recovers the name from the part
 * after the dot, and Kod takes the first six characters upper-cased as a short code.
 */
using System;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace Aria.Player;

/// <summary>
/// Evidencijski ključ uređaja: GUID, tačka i ime uređaja kodirano u Base64Url.
/// </summary>
public static class DeviceKljuc
{
    /// <summary>Najviše toliko znakova imena ulazi u ključ.</summary>
    public const int NajvisePoznatoImena = 40;

    /// <summary>Novi ključ - GUID s imenom uređaja.</summary>
    public static string Napravi(string ime)
    {
        // GUID format "N" gives 32 lowercase hex digits without hyphens, which is what Oblik
        // requires. The dot is always written, so an empty name yields a key ending in '.'; Oblik
        // accepts that and Ime returns "".
        return Guid.NewGuid().ToString("N") + "." + KodirajIme(ime);
    }

    /// <summary>
    /// Je li ovo ključ ispravnog oblika - dužina, pa oblik.
    /// </summary>
    public static bool Ispravan(string kljuc)
    {
        // The length cap is checked before the regex runs. The longest name KodirajIme allows is
        // 40 characters, which is 80 UTF-16 bytes and 107 Base64Url characters, so a full key is
        // at most 140 characters.
        return !string.IsNullOrEmpty(kljuc)
            && kljuc.Length <= 160
            && Oblik.IsMatch(kljuc);
    }

    /// <summary>Ime iz ključa - prazno ukoliko ključ ime ne sadrži ili se ne može izvaditi.</summary>
    public static string Ime(string kljuc)
    {
        try
        {
            // A null key gives -1 here, so it takes the same empty-result path as a key without a
            // dot.
            var tacka = kljuc == null ? -1 : kljuc.IndexOf('.');
            if (tacka < 0 || tacka == kljuc.Length - 1) return "";

            // This undoes KodirajIme's alphabet swap and restores the '=' padding it dropped. For
            // example, 107 characters get (4 - 3) % 4 = 1 '=' to reach 108, and a length already
            // divisible by 4 gets none.
            var b64 = kljuc.Substring(tacka + 1).Replace('-', '+').Replace('_', '/');
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            // Bytes are decoded as UTF-16 to match KodirajIme. Malformed Base64 throws
            // FormatException, which the catch turns into "".
            return System.Text.Encoding.Unicode.GetString(Convert.FromBase64String(b64));
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>Kod za razgovor - prvih 6 znakova ključa, velikim slovima.</summary>
    public static string Kod(string kljuc)
    {
        // For a key from Napravi these are the first six GUID hex digits, so the code contains
        // only 0–9 and A–F. Keys shorter than six characters give "".
        return !string.IsNullOrEmpty(kljuc) && kljuc.Length >= 6 ? kljuc.Substring(0, 6).ToUpperInvariant() : "";
    }

    /// <summary>Ime za ključ - skraćeno i kodirano u Base64Url.</summary>
    private static string KodirajIme(string ime)
    {
        // Null becomes empty. The name is trimmed and then cut to 40 characters before encoding,
        // so Ime never returns more than 40 characters.
        ime = (ime ?? "").Trim();
        if (ime.Length > NajvisePoznatoImena) ime = ime.Substring(0, NajvisePoznatoImena);
        // Standard Base64 is made URL-safe by dropping '=' and swapping '+' and '/' for '-' and
        // '_'. Ime reverses exactly these steps.
        return Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(ime))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Only lowercase hex is accepted for the GUID part. The optional name part allows 0 to 120
    /// characters of the Base64Url alphabet.
    /// </summary>
    private static readonly Regex Oblik = new Regex(@"^[0-9a-f]{32}(\.[A-Za-z0-9_-]{0,120})?$");
}

/// <summary>
/// Uređaj u evidenciji, kakvog ga vidi operater.
/// </summary>
[DataContract]
public class DeviceInfoDC
{
    [DataMember] public int      m_id;
    [DataMember] public string   m_kod;          // kod za razgovor, vidi DeviceKljuc.Kod
    [DataMember] public string   m_naziv;
    [DataMember] public string   m_platforma;
    [DataMember] public string   m_verzija;
    [DataMember] public string   m_ip;           // IP sa kojeg se zadnji put javio
    [DataMember] public int      m_status;
    [DataMember] public int      m_playerId;     // id stanice na koju je dodijeljen
    [DataMember] public string   m_playerNaziv;
    [DataMember] public DateTime m_prvaPrijava;
    [DataMember] public DateTime m_zadnjaPrijava;
    [DataMember] public DateTime? m_dodijeljeno;
    [DataMember] public DateTime? m_zamijenjen;
    [DataMember] public string   m_napomena;
}
