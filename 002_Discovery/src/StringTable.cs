/*
 * Texts, names and formats that MainForm takes by number: the local player's address, the window
 * caption and button texts, the folder, file and separator of the saved window bounds, the logo
 * resource, the sort-key format of found addresses and the scan status texts.
 */
namespace App.Strings;

internal static class StringTable
{
    // Lokalna adresa: "http://localhost:" + port + "/".
    public static string GetString0() => "http://localhost:";
    public static string GetString1() => "/";
    public static string GetString2() => "Plejer";
    public static string GetString3() => "Segoe UI";
    public static string GetString4() => "Pokušaj ponovo";
    // Naziv ugrađenog logotipa (LogicalName u Discovery.csproj).
    public static string GetString5() => "Discovery.logo.png";
    public static string GetString6() => "Plejer:";
    public static string GetString7() => "Pretraži mrežu";
    public static string GetString8() => "Ovaj plejer (localhost:";
    public static string GetString9() => ")";
    public static string GetString10() => "Povezivanje na ";
    public static string GetString11() => " …";
    public static string GetString12() => "Stranica ";
    public static string GetString13() => " ne odgovara.\n\nPlejer na ovom računaru nije pokrenut ili se još pokreće. Provjera se ponavlja svake 3 sekunde.";
    public static string GetString14() => " ne odgovara.\n\nIzabrani plejer nije dostupan u mreži. Provjera se ponavlja svake 3 sekunde.";
    // Peto polje fajla prozora: "1" kad je prozor bio maksimiziran.
    public static string GetString15() => "1";
    // Razdvajač polja fajla prozora; UcitajPolozaj dijeli po ';'.
    public static string GetString16() => ";";
    public static string GetString17() => "A6Dynamicradio";
    public static string GetString18() => "prozor.txt";
    // Svaki dio adrese s tri cifre, pa redoslijed teksta prati redoslijed adresa.
    public static string GetString36() => "D3";
    public static string GetString37() => ".";
    // Skeniranje broji samo plejere koji su tek dodani u listu.
    public static string GetString38() => "Novih plejera: ";
    public static string GetString39() => "Nema novih plejera";
    public static string GetString40() => "Novih plejera: ";
    public static string GetString41() => "Pretraga: ";
    public static string GetString42() => " %   ·   novih: ";
    public static string GetString43() => "Greška pri pretrazi: ";
    public static string GetString44() => "Pokretanje preglednika …";
    public static string GetString45() => "WebView2";
    public static string GetString46() => "https://developer.microsoft.com/microsoft-edge/webview2/";
    public static string GetString47() => "Za prikaz stranice potreban je WebView2 Runtime. Instalirajte ga pa ponovo pokrenite program.";
    public static string GetString48() => "Preuzmi WebView2 Runtime";
    public static string GetString49() => "Preglednik se ne može pokrenuti: ";
    public static string GetString50() => "Pretraga mreže …";
}
