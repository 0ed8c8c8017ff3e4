/*
 * Builds display titles for songs. SaIzvodjacem puts the artists before the title unless the main
 * artist already appears in it. Ocisti reduces a file name to a title by running a fixed chain of
 * regular expressions in order. Ocisti falls back to the trimmed name without its extension when a
 * step throws or nothing is left.
 */
using System;
using System.Text.RegularExpressions;

namespace Aria.Player;

/// <summary>
/// Priprema naziva pjesme za prikaz: izvođač ispred naslova i čišćenje naziva.
/// </summary>
public static class NazivPjesme
{
    /// <summary>Ignoriraj velika/mala slova.</summary>
    private const RegexOptions Ri = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>
    /// Izvođači + " - " + naslov, osim ako se glavni izvođač (ili, bez njega,
    /// izvođači) već nalazi u naslovu. Bez izvođača vraća se naslov kakav jeste.
    /// </summary>
    public static string SaIzvodjacem(string naziv, string izvodjaci, string glavni)
    {
        // Blank artists return the title unchanged, including a null title.
        if (string.IsNullOrWhiteSpace(izvodjaci)) return naziv;
        izvodjaci = izvodjaci.Trim();
        if (string.IsNullOrWhiteSpace(naziv)) return izvodjaci;
        var osnova = string.IsNullOrWhiteSpace(glavni) ? izvodjaci : glavni.Trim();
        // This is a case-insensitive substring test against the main artist, but the prefix uses
        // all artists. For example, "Hello" with artists "Adele" gives "Adele - Hello", while
        // "ADELE - Hello" with main artist "adele" stays as it is.
        if (naziv.IndexOf(osnova, StringComparison.OrdinalIgnoreCase) >= 0) return naziv;
        return izvodjaci + " - " + naziv;
    }

    /// <summary>
    /// Cleans the name of descriptive rubbish: file extension (.mp3), www/domain,
    /// YouTube suffixes, technical notes in brackets ("(official video)", "[HQ]"),
    /// technical suffixes at the end, leading track numbers and "copy" suffixes.
    /// If nothing remains, the name without extension is returned.
    /// </summary>
    public static string Ocisti(string naziv)
    {
        if (string.IsNullOrWhiteSpace(naziv)) return naziv;
        // The extension is removed first and only at the end of the name, so both fallbacks also
        // come without it.
        var ocisceno = Ekstenzija.Replace(naziv.Trim(), "");
        var r = ocisceno;
        try
        {
            r = r.Replace('_', ' ').Replace("%20", " ").Replace('\t', ' ');
            r = Www.Replace(r, " ");
            r = Domen.Replace(r, " ");
            r = YouTube.Replace(r, "");
            // Three passes handle nested brackets. In "(Official Video [HQ])" the first pass
            // removes " [HQ]" and the second removes "(Official Video)".
            for (var i = 0; i < 3; i++) r = TehnickoUZagradi.Replace(r, " ");
            r = TehnickoNaKraju.Replace(r, "");
            // This removes leading track numbers such as "01. " or "A1) ". Example: "01. Artist -
            // Song (Official Video) [HQ].mp3" loses ".mp3", then both brackets, then "01. ", and
            // after collapsing and trimming becomes "Artist - Song".
            r = RedniBroj.Replace(r, "");
            r = Kopija.Replace(r, "");
            // This collapses the whitespace runs left where earlier replacements inserted " ".
            r = VisakRazmaka.Replace(r, " ");
            r = PrazneZagrade.Replace(r, "");
            // This strips separators stranded at either end, such as a trailing " -" left after a
            // removed suffix.
            r = r.Trim(new[] { ' ', '-', '–', '—', '.', '_', '|', ',', ';' });
        }
        catch
        {
            return ocisceno.Trim();
        }
        return r.Length > 0 ? r : ocisceno.Trim();
    }

    private static readonly Regex Ekstenzija = new Regex(@"\.(mp3|mp2|mp4|m4a|aac|wav|wave|ogg|oga|opus|flac|wma|webm|aiff?|arf)$", Ri);
    private static readonly Regex Www = new Regex(@"\b(https?://)?www\.\S+", Ri);
    /// <summary>
    /// This matches a bare domain such as "example.com" when it ends with one of the listed
    /// endings.
    /// </summary>
    private static readonly Regex Domen = new Regex(@"\b[\w-]+\.(com|net|org|info|biz|ba|hr|rs|me|ru|eu|io|fm|tv|cc)\b", Ri);
    private static readonly Regex YouTube = new Regex(@"\s*[-–|]\s*(youtube|yt|youtube\s*music)\s*$", Ri);
    private static readonly Regex TehnickoUZagradi = new Regex(@"\s*[\(\[\{]\s*(official\s*)?(music\s*)?(hd\s*|hq\s*)?(video|audio|lyrics?|lyric\s*video|visuali[sz]er|clip|videoclip|spot)?\s*(hd|hq|4k|8k|1080p?|720p?|480p?|full\s*hd|high\s*quality|\d{2,3}\s*kbps|\d{2,3}\s*k|explicit|clean|free\s*download|download|copy|kopija|\d)?\s*[\)\]\}]", Ri);
    private static readonly Regex TehnickoNaKraju = new Regex(@"(\s*[-–|]?\s*(official\s*(music\s*)?(video|audio)|lyrics?\s*video|hq|hd|full\s*hd|4k|1080p|720p|\d{2,3}\s*kbps|high\s*quality|free\s*download))+\s*$", Ri);
    private static readonly Regex RedniBroj = new Regex(@"^\s*([A-D]?\d{1,4})\s*[-–._)]\s*", Ri);
    private static readonly Regex Kopija = new Regex(@"\s*[-–]?\s*(copy|kopija)(\s*\d+)?\s*$", Ri);
    private static readonly Regex VisakRazmaka = new Regex(@"\s{2,}");
    private static readonly Regex PrazneZagrade = new Regex(@"\(\s*\)|\[\s*\]");
}
