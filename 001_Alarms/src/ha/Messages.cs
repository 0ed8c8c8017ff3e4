/*
 * The player's string table: every text, name, key, separator, format and path the player uses,
 * one method a value. Writers and readers of one file, key or format share the same method.
 */
using Alarms;

namespace ha;

/// <summary>
/// Each member except the field _stranica is a parameterless static method that returns a string.
/// Most return a literal, a few forward to constants of AuditLog, ParentalLock or ChannelManager,
/// and fa reads an embedded resource once and keeps it. A writer and a reader of one file go
/// through the same method, so changing a value such as l() changes both at once. Text already
/// stored on disk under the old value no longer matches, though.
/// </summary>
public static class Messages
{
    // zajednicki dijelovi teksta i separatori (parseri dijele na '|', ';', ',', '\n', ':')
    public static string L() => string.Empty;
    /// <summary>
    /// TrackNameCache writes each name line as the id, this separator and the name. Load splits
    /// only at the first '|', so a name that itself contains '|' survives: '12|A|B' reads back as
    /// key 12 with name 'A|B'. SaveNames replaces line breaks in names but leaves this character
    /// alone.
    /// </summary>
    public static string l() => "|";
    public static string M() => "\n";
    public static string n() => " ";
    public static string o() => " (";
    public static string p() => ": ";
    public static string Q() => ")";
    public static string q() => "0";
    public static string CF() => "1";
    public static string aC() => ", ";
    public static string aR() => " (izvor: ";
    public static string bh() => ";";
    public static string DP() => ",";
    /// <summary>
    /// PlayerClient.Connect puts this between host and port twice, once in the Adresa text and once
    /// in the endpoint URI; dG and dg give the full form.
    /// </summary>
    public static string bq() => ":";
    public static string bQ() => "00";
    public static string bN() => "-";
    public static string dN() => " -> ";
    public static string dY() => " od ";
    /// <summary>
    /// bb and bD return the same text, and By is the wildcard pattern that matches any name ending
    /// in it. The three stay in agreement only while they are changed together.
    /// </summary>
    public static string bb() => ".tmp";
    public static string bd() => "*";
    public static string CW() => "nema";
    public static string bk() => "ceka";

    // izvor komande
    public static string aS() => AuditLog.Uredjaj;
    /// <summary>
    /// Returns the same value as aS, because both forward to AuditLog.Uredjaj.
    /// </summary>
    public static string Gw() => AuditLog.Uredjaj;
    public static string CQ() => AuditLog.Cc;

    // NameCache
    public static string Bt() => "plejer.json";
    /// <summary>
    /// BU and Bu, like BV and Bv, are the opening and closing halves of one message around a player
    /// name, so the name ends up between single quotes.
    /// </summary>
    public static string BU() => "Uredjaj je vec evidentiran za plejer '";
    public static string Bu() => "'.";
    public static string Bb() => "bez naziva";
    public static string BV() => "Evidentiran plejer '";
    public static string Bv() => "'.";
    public static string BW() => "Greska pri evidentiranju plejera";

    // Cipher, EncryptedFileStream (lozinka = Cipher.CryptPassword)
    public static string Bw() => "CRYPT_PASSWORD_PLACEHOLDER";
    /// <summary>
    /// BX is followed by a byte count and then Bx, so a length of 37 reads 'Neispravna duzina
    /// sifrovanog fajla: 37 B'.
    /// </summary>
    public static string BX() => "Neispravna duzina sifrovanog fajla: ";
    public static string Bx() => " B";
    public static string BY() => "Neispravan padding sifrovanog fajla";

    // FileCache: indeks "id|naziv|md5|velicina[|K]", privremeni fajlovi *.tmp
    public static string By() => "*.tmp";
    public static string BZ() => "Greska pri snimanju indeksa fajlova";
    public static string Bz() => "K";
    /// <summary>
    /// Gl is the index separator followed by Bz, which is the optional last field of the index line
    /// format above. A line that has it ends in '|K', as in '7|a.mp3|&lt;md5&gt;|1024|K'; a line
    /// without it ends after the size.
    /// </summary>
    public static string Gl() => "|K";
    public static string bA() => "Greska pri citanju indeksa fajlova";
    public static string ba() => "Indeks fajlova ucitan: ";
    public static string bB() => " fajlova";
    public static string bC() => ".mp3";
    public static string bc() => "Greska pri upisu fajla ";
    public static string bD() => ".tmp";
    public static string bE() => "B";
    public static string be() => "KB";
    public static string bF() => "MB";
    public static string bf() => "GB";
    public static string bG() => "TB";
    /// <summary>
    /// A custom numeric format with exactly one decimal place: 2 gives '2.0' and 1.26 gives '1.3'.
    /// The decimal mark comes from the current culture, so it can be a comma.
    /// </summary>
    public static string aX() => "0.0";

    // PlaylistStore: zaglavlje "LISTA;ticks;fade", stavke "ticks|fileId|jacina"
    public static string bg() => ".txt";
    /// <summary>
    /// Header prefix of a playlist file. Header fields are split by ';', while track lines start
    /// with their ticks digits and use '|'. That is why a line beginning with this text can be told
    /// apart from a track line.
    /// </summary>
    public static string bH() => "LISTA;";
    public static string bI() => "Greska u plejlisti ";
    public static string bi() => " pri snimanju";
    public static string bJ() => " pri citanju";

    // ParentalLock: kljucevi u KeyValueStore su "stanje.<KOMANDA>[.sufiks]"
    public static string bz() => "stanje.";
    public static string CA() => ".vrijeme";
    public static string Ca() => ".izvor";
    public static string Ce() => ".zakljucan";
    public static string Ch() => ".promijenjeno";
    public static string Cb() => "PIN:";
    public static string CB() => ParentalLock.Sviranje;
    public static string CC() => ParentalLock.PinZaustavljanja;
    /// <summary>
    /// CB through CR forward to ParentalLock constants. CI and CN therefore stay equal to
    /// ParentalLock.Kanal and ParentalLock.Mod, which SyncService.Stanje sends as the m_kljuc of
    /// the channel and mode entries.
    /// </summary>
    public static string CI() => ParentalLock.Kanal;
    public static string Ci() => ParentalLock.SoundKey;
    public static string Cj() => ParentalLock.StreamHost;
    public static string CN() => ParentalLock.Mod;
    public static string CR() => ParentalLock.Jacina;
    public static string Cc() => "PIN je privremeno blokiran, pokusajte za 2 minute.";
    public static string CD() => "PIN za zaustavljanje nije postavljen.";
    public static string Cd() => "PIN";
    public static string CE() => "Pogresan PIN";
    public static string Cf() => "Komanda ";
    public static string CG() => " sa izvora ";
    public static string Cg() => " je zakljucana";
    public static string CH() => "zakljucano";
    public static string CJ() => "podrazumijevana";
    public static string CK() => "podrazumijevani";
    public static string Ck() => "postavljen";
    public static string CL() => "uklonjen";
    public static string Cl() => " = ";
    public static string CM() => "****";
    public static string Cm() => "Greska u obradi promjene postavke";
    public static string CO() => "otkljucana";
    public static string Cn() => "zakljucana";
    public static string Co() => "_ZAKLJUCAVANJE";
    public static string CP() => "otkljucano";
    public static string Cp() => "zakljucano";
    public static string Cq() => "sinhronizacija";

    // ClockSync, ValidityWindow (kljucevi u KeyValueStore)
    public static string da() => "sat.odstupanje";
    public static string dB() => "sat.izmjereno";
    public static string db() => "licenca.vaziDo";

    // TrackNameCache, PlayerClient: adresa net.tcp://<host>:<port>/Player
    public static string dE() => "nazivi.txt";
    /// <summary>
    /// The trailing ': ' lets TrackNameCache append the exception message directly: Load does this
    /// with de and SaveNames with dF.
    /// </summary>
    public static string de() => "Greska pri citanju naziva pjesama: ";
    public static string dF() => "Greska pri upisu naziva pjesama: ";
    /// <summary>
    /// Becomes the Name of the NetTcpBinding that PlayerClient.CreateBinding builds anew on every
    /// Connect.
    /// </summary>
    public static string df() => "PlayerTcp";
    public static string dG() => "net.tcp://";
    public static string dg() => "/Aria/Player";

    // Application
    public static string aT() => "Greska pri pokretanju zvuka: ";
    public static string dH() => "Greska pri ucitavanju licence i postavki";
    public static string dh() => "fajlovi.txt";
    public static string dI() => "Pokrenut ";
    public static string di() => ", folder: ";
    public static string dJ() => ", podaci: ";
    public static string dj() => "START";
    public static string dk() => "STOP";
    public static string dK() => "zaustavljen";
    public static string DJ() => "radi";
    public static string dL() => "Plejer zaustavljen.";

    // KeyValueStore
    public static string dl() => "postavke.json";
    public static string dM() => "Greska pri citanju postavki";
    public static string dm() => "Greska pri snimanju postavki";

    // Scheduler
    public static string dn() => "seme";
    public static string dO() => "Seme: ";
    public static string @do() => "bez perioda";
    /// <summary>
    /// Seven short day labels, from pon for Monday through ned for Sunday, one method each.
    /// </summary>
    public static string dP() => "pon";
    public static string dp() => "uto";
    public static string dQ() => "sri";
    public static string dq() => "cet";
    public static string dR() => "pet";
    public static string dr() => "sub";
    public static string dS() => "ned";
    /// <summary>
    /// ds and dT wrap a count, so 12 gives ' ... (ukupno 12 perioda)'.
    /// </summary>
    public static string ds() => " ... (ukupno ";
    public static string dT() => " perioda)";

    // FileIndexer: konfig/indeks.dat (ili indeks.dat.bak), XML sifrovan Cipher-om,
    // elementi <fajl id="1" url="%MEDIJFOLDER%/a.mp3" md5="..."/>
    public static string dt() => "indeks.dat";
    public static string dU() => ".bak";
    public static string du() => "Nema indeksa medija za uvoz.";
    /// <summary>
    /// The element and attribute names must match the stored XML exactly, because XML names are
    /// case-sensitive: an element written as 'Fajl' would not match dV.
    /// </summary>
    public static string dV() => "fajl";
    public static string dv() => "id";
    public static string dW() => "url";
    public static string dw() => "%MEDIJFOLDER%";
    public static string dX() => "md5";
    public static string dx() => "Uvezen indeks ";
    public static string dy() => " fajlova.";
    public static string dZ() => "Greska pri uvozu indeksa ";

    // DeviceLicense
    public static string Fj() => "uredjaj.txt";
    public static string Fp() => ".";
    public static string Hw() => "Greska pri ponovnom ucitavanju kanala";

    // DeviceHostBase: <base>/A6Dynamicradio.xml, <base>/konfig, <base>/podaci
    public static string GY() => "konfig";
    public static string Gy() => "podaci";
    /// <summary>
    /// GZ, Gz and gA differ only in letter case. On a case-sensitive file system, as Linux ones
    /// usually are, they name three different files.
    /// </summary>
    public static string GZ() => "A6Dynamicradio.xml";
    public static string Gz() => "A6DynamicRadio.xml";
    public static string gA() => "a6dynamicradio.xml";
    public static string gE() => "plejer";
    public static string gf() => "serveri";
    public static string gG() => "maxgb";
    public static string gH() => "port";
    public static string ga() => "Postavke: plejer ";
    public static string gB() => ", serveri: ";
    public static string gb() => ", maks. ";
    /// <summary>
    /// Follows a number, so a limit of 20 reads '20 GB'. Separately, SyncService turns MaxDataGb
    /// into bytes by multiplying by 1024 three times, so 20 means 21,474,836,480 bytes; a value of
    /// 0 or less makes it use the cache's reserved bytes instead.
    /// </summary>
    public static string gC() => " GB";
    public static string gc() => ", kartica \"";
    public static string gD() => "\"";
    public static string gd() => ", stream host: ";
    public static string ge() => "Broj plejera u postavkama vracen na 0.";
    public static string gF() => "Greska pri izmjeni broja plejera u postavkama";
    public static string gg() => "Mreza nije dostupna.";

    // Web server: prefiksi (Linux "+", Windows "*", rezerva localhost) i adresa za prikaz.
    public static string az() => "/";
    /// <summary>
    /// To HttpListener, '+' is a strong wildcard that takes every host name. '*' is a weak wildcard
    /// that only gets requests no other prefix claims. A localhost prefix answers only local
    /// requests.
    /// </summary>
    public static string FS() => "http://+:";
    public static string Fs() => "http://*:";
    public static string FT() => "http://localhost:";
    public static string Ft() => "+";
    public static string FU() => "localhost";
    public static string BS() => ", ";
    public static string HX() => "169.254.";
    public static string Fu() => "Web server na ";
    public static string FV() => "Web server ne moze slusati na ";
    public static string Fv() => "Web server";
    public static string FW() => "Web server nije pokrenut na portu ";
    public static string Fw() => ", novi pokusaj za 5 s.";
    public static string FX() => "Web server slusa na ";

    // Pomoc: ugradjeni resurs (src/web/pomoc.txt).
    public static string Fx() => "pomoc.txt";
    public static string FY() => "Pomoc nije dostupna.";
    public static string Fy() => "Citanje pomoci";

    // Stranica: ugradjeni resurs (src/web/index.html), procitan jednom.
    private static string _stranica;
    /// <summary>
    /// The first call reads the embedded resource named index.html as UTF-8 and keeps the text in
    /// _stranica. Later calls return the kept text without opening the resource again, so a changed
    /// page shows only after the process restarts.
    /// </summary>
    public static string fa()
    {
        if (_stranica != null) return _stranica;
        // GetManifestResourceStream returns null when no resource has exactly that name, and
        // StreamReader then throws ArgumentNullException. In that case _stranica stays null, so
        // the next call tries again.
        using var s = typeof(Messages).Assembly.GetManifestResourceStream("index.html");
        using var r = new StreamReader(s, System.Text.Encoding.UTF8);
        // The assignment yields the stored text, so the first call returns the same string that
        // later calls get.
        return _stranica = r.ReadToEnd();
    }

    // HTTP: metode, putanje, tipovi sadrzaja, zaglavlja.
    public static string FZ() => "GET";
    public static string fd() => "POST";
    public static string Fz() => "/index.html";
    public static string fB() => "/api/log";
    public static string fC() => "/pomoc";
    public static string fc() => "/api/stanje";
    /// <summary>
    /// Every path in this block starts with fE except Fz and fC. A check on this prefix therefore
    /// separates API calls from the page and the help text.
    /// </summary>
    public static string fE() => "/api/";
    public static string fe() => "/api/kartica";
    public static string fF() => "/api/kanal";
    public static string fG() => "/api/mod";
    public static string fg() => "/api/zvuk";
    public static string fH() => "/api/plejer";
    /// <summary>
    /// ff is a prefix of fI and fJ, so a route matched with StartsWith on ff would also catch those
    /// two. They stay distinct only under exact comparison, or when the longer paths are checked
    /// first.
    /// </summary>
    public static string ff() => "/api/najava";
    public static string fI() => "/api/najava/otkazi";
    public static string fJ() => "/api/najava/obrisi";
    public static string fj() => "/api/sync";
    public static string fi() => "/api/streamhost";
    public static string fh() => "/api/jacina";
    /// <summary>
    /// fb and fl return identical values, and fD marks JSON bodies such as Ge.
    /// </summary>
    public static string fA() => "text/html; charset=utf-8";
    public static string fb() => "text/plain; charset=utf-8";
    public static string fl() => "text/plain; charset=utf-8";
    public static string fD() => "application/json; charset=utf-8";
    /// <summary>
    /// Cache-Control: no-store tells browsers and proxies to keep no copy of the response. A
    /// repeated request is then answered by the server, not from a stored copy.
    /// </summary>
    public static string GG() => "Cache-Control";
    public static string Gg() => "no-store";
    public static string Ge() => "{\"ok\":true}";

    // JSON polja koja stranica salje.
    public static string fK() => "naziv";
    public static string fL() => "id";
    public static string fm() => "mod";
    public static string ep() => "svira";
    public static string fn() => "akcija";
    public static string fO() => "start";
    public static string fo() => "stop";
    public static string fR() => "puta";
    public static string fr() => "jacina";
    public static string en() => "muzika";
    public static string fS() => "audio";
    public static string fT() => "proba";
    public static string ft() => "od";
    public static string fU() => "do";
    public static string fu() => "dnevno";
    public static string GC() => "host";
    /// <summary>
    /// GE returns the same field name as fr, just as fL and dv both return 'id'.
    /// </summary>
    public static string GE() => "jacina";
    public static string Gc() => "http://";
    /// <summary>
    /// Accepts a host of letters, digits, dots and hyphens that starts and ends with a letter or
    /// digit, optionally followed by ':' and one to five digits. 'radio.local:8000' and 'a' match;
    /// '-host', 'host:' and 'host:123456' do not.
    /// </summary>
    public static string GD() => @"^[A-Za-z0-9]([A-Za-z0-9.-]*[A-Za-z0-9])?(:\d{1,5})?$";

    // Izvor komandi i zapisi u dnevnik akcija.
    public static string fk() => AuditLog.Web;
    public static string fp() => "Web komanda: ";
    public static string fQ() => " plejera.";
    /// <summary>
    /// fv and fz are identical, and fy is a prefix of both and of by, so telling these action names
    /// apart needs an exact comparison.
    /// </summary>
    public static string fv() => "NAJAVA_RASPORED";
    public static string fy() => "NAJAVA";
    public static string fz() => "NAJAVA_RASPORED";
    public static string GA() => "obrisan";
    public static string fW() => ", puta: ";
    public static string fw() => ", dnevno";
    public static string Ga() => "SYNC";
    public static string GB() => "sinhronizacija odmah";
    public static string Gb() => "Web: zatrazena sinhronizacija.";
    public static string GF() => "Web zahtjev nije uspio: ";

    // Odgovori na odbijene komande.
    public static string fM() => "Kanal nije dostupan.";
    public static string fN() => "Nepoznat mod (FAJL, STREAM ili HIBRID).";
    public static string fP() => "Nepoznata akcija (start ili stop).";
    public static string fq() => "Plejer ne radi, najava nije moguca.";
    public static string fs() => "Neispravan audio zapis (base64).";
    public static string fV() => "Zakazivanje najave nije uspjelo.";
    public static string fY() => "Najava se ne moze pustiti.";
    public static string fX() => "Broj ponavljanja ogranicen na ";
    public static string fx() => " po terminu.";
    public static string fZ() => ".";
    public static string Gd() => "Neispravan stream host.";
    public static string Gf() => "Komanda je zakljucana.";

    // Modovi (ChannelManager) i prikaz stanja.
    public static string cI() => ChannelManager.ModFajl;
    public static string cN() => ChannelManager.ModStream;
    public static string cs() => ChannelManager.ModHibrid;
    public static string cO() => "vlastita lista";
    public static string co() => "kanal ";
    /// <summary>
    /// In .NET custom formats, ':' becomes the culture's time separator while '.' is copied as is.
    /// HH is the 24-hour clock, so 2:05:09 pm prints '14:05:09' in a culture that uses ':'.
    /// </summary>
    public static string eR() => "HH:mm:ss";
    public static string bW() => "HH:mm";
    public static string bZ() => "dd.MM.yyyy HH:mm";
    public static string Dx() => "dd.MM.yyyy HH:mm:ss";
    public static string Gh() => "dd.MM.yyyy";
    public static string Gi() => "dd.MM. HH:mm";
    public static string GH() => "Offline";
    /// <summary>
    /// GI returns the same text as cO.
    /// </summary>
    public static string GI() => "vlastita lista";
    public static string GJ() => "fajl ";

    // Log: konfig/alarms.log (rezerva alarms.log.1), red "yyyy-MM-dd HH:mm:ss [RAZINA] poruka".
    public static string S() => "alarms.log";
    public static string x() => ".1";
    public static string s() => "Dnevnik pokrenut";
    public static string aA() => "Dnevnik obrisan";
    public static string T() => "INFO";
    public static string t() => "GRESKA";
    public static string U() => "IZUZETAK";
    /// <summary>
    /// Y formats the timestamp at the start of a line, and y and Z wrap the level. An INFO entry at
    /// 14:05:09 therefore begins 'yyyy-MM-dd 14:05:09 [INFO] ' with the date filled in.
    /// </summary>
    public static string Y() => "yyyy-MM-dd HH:mm:ss";
    public static string y() => " [";
    public static string Z() => "] ";
    public static string z() => "Greska citanja dnevnika: ";
    /// <summary>
    /// u and V wrap a repeat count, so 4 gives ' (prethodno ponovljeno 4 puta)'. w and X do the
    /// same for ', ponovljeno jos 4 puta'.
    /// </summary>
    public static string u() => " (prethodno ponovljeno ";
    public static string V() => " puta)";
    public static string v() => ": prestalo (zadnja poruka ";
    public static string W() => "dd.MM.yyyy HH:mm:ss";
    public static string w() => ", ponovljeno jos ";
    public static string X() => " puta";

    // MediaPlayer: otvaranje fajlova iz kesa.
    public static string DZ() => "nema fajla u kesu";
    public static string Dz() => "fajl ";
    public static string at() => "citanje fajla nije uspjelo: ";
    public static string dA() => "Fajl ";

    // HubClient: http://<server>:8092/hub?plejer=<id>&verzija=<naziv/verzija>, metoda "Promjena".
    public static string GP() => "/hub?plejer=";
    public static string Gp() => "&verzija=";
    public static string Gq() => "Promjena";
    /// <summary>
    /// GO and GN are identical, and eT returns the same text as dK.
    /// </summary>
    public static string GO() => "spojen";
    public static string GM() => "Hub poruka: ";
    public static string GQ() => "nema broja plejera ili servera";
    public static string GR() => "spajanje";
    public static string GN() => "spojen";
    public static string Gm() => "ponovno spajanje";
    public static string Gn() => "Hub ponovo spojen";
    public static string Go() => "prekinut";
    public static string Gs() => "greska: ";
    public static string Gr() => "hub";
    public static string GS() => "Hub spojen (";
    public static string GT() => "Spajanje na hub nije uspjelo";
    public static string bj() => "hub.promjena";
    public static string bK() => "Greska u obradi hub poruke";
    public static string eT() => "zaustavljen";

    // ChannelManager: kljucevi u KeyValueStore i vrijednosti zapisa.
    public static string Cr() => "kanali";
    public static string CV() => "kanali.bezplejera";
    public static string Cw() => "kanal.naziv";
    public static string cE() => "kanal.podrazumijevani";
    public static string cH() => "sema.rucno.do";
    public static string ch() => "sema.rucno.kanal";
    public static string Df() => "stream.zadnja.stavka";
    public static string CS() => "1";
    /// <summary>
    /// DF occurs in every absolute URL, including the four probe addresses below. A value
    /// containing it can thus be told from a bare host of the kind GD accepts, since GD allows no
    /// '/'.
    /// </summary>
    public static string DF() => "://";
    public static string De() => "kanal";

    // ChannelManager: ugradjeni kanali i probni stream kanali (host se mijenja STREAMHOST-om).
    public static string CU() => "Bez plejera";
    public static string Cu() => "Uredjaj bez broja plejera: samo stream kanali";
    public static string Cx() => "Vlastita lista";
    public static string CY() => "Muzika i dzinglovi po listi plejera";
    public static string CX() => "Lista plejera";
    public static string Cz() => "Probni stream kanal";
    public static string CZ() => "Probni 1";
    public static string ca() => "Probni 2";
    public static string cb() => "Probni 3";
    public static string cc() => "Probni 4";
    /// <summary>
    /// All four probe URLs share the host localhost:8000 and differ only in the path.
    /// </summary>
    public static string cA() => "http://localhost:8000/probni1";
    public static string cB() => "http://localhost:8000/probni2";
    public static string cC() => "http://localhost:8000/probni3";
    public static string cD() => "http://localhost:8000/probni4";
    public static string cd() => "Sema: ";
    public static string GX() => " (samo za semu)";

    // ChannelManager: log linije o listi kanala.
    public static string Cs() => "Kanali bez plejera: ";
    public static string CT() => "nema kanala sa streamom";
    public static string Ct() => "Kanali iz kesa: ";
    public static string Cv() => "Kanali bez plejera azurirani: ";
    public static string Cy() => "Naziv plejera: ";
    public static string ce() => "Kanali azurirani: ";
    public static string cF() => "Kanal ";
    public static string cf() => "Sema ";
    public static string cG() => " vise nije dostupan, prelazak na ";
    public static string cg() => "vlastitu listu";
    public static string cT() => "Nepoznat mod '";
    /// <summary>
    /// ct is built from ChannelManager.ModHibrid on every call, so it follows that constant.
    /// Together with cT it puts the unknown mode name between single quotes.
    /// </summary>
    public static string ct() => "', koristi se " + ChannelManager.ModHibrid;

    // ChannelManager: izbor kanala i rucni izbor u semi.
    public static string ci() => ChannelManager.RazlogSamoStream;
    public static string cJ() => "kanal bez streama, mod zakljucan na stream";
    public static string cj() => "rucno do ";
    public static string cK() => ", sema ";
    public static string ck() => "Rucni izbor kanala ";
    public static string cL() => " do ";
    public static string cl() => " (sema ";
    public static string cM() => "rucni izbor";
    public static string cm() => "povratak na semu";
    public static string cW() => "SEMA";
    public static string cw() => ", do ";
    public static string cX() => " (rucni izbor)";

    // ChannelManager: sta svira (kod i tekst za stanje).
    public static string cn() => "kanal ";
    public static string cP() => "LISTA";
    public static string cp() => "lokalna muzika dok stream ne radi (";
    public static string cQ() => "lokalna muzika (";
    public static string cq() => ", stream iskljucen";
    public static string cR() => "TISINA";
    public static string cr() => "Offline: ceka se stream";
    public static string cS() => "Offline: nista ne svira";

    // ChannelManager: petlja izvora (status, log, audit).
    public static string cU() => "Izabran kanal: ";
    public static string cu() => " (id ";
    public static string cV() => "), mod ";
    public static string cv() => ", kanal bez streama";
    public static string cY() => " - lokalna lista";
    public static string cx() => " - nema izvora";
    public static string cy() => " - spajanje na ";
    public static string cZ() => " ...";
    public static string cz() => "Pokretanje streama ";
    public static string DA() => " (stream)";
    public static string Da() => "Stream ";
    public static string DB() => " pokrenut (";
    public static string Db() => " - stream svira";
    public static string DC() => "stream";
    public static string Dc() => " nije pokrenut: ";
    public static string DD() => ": ";
    public static string Dd() => " prekinut (stanje ";
    public static string DE() => " - stream zastoj";
    /// <summary>
    /// SyncService.Odsvirano marks an ActionLog entry as played when its comment starts with this
    /// text or with FH. The comparison is ordinal and so case-sensitive: 'stream: x' counts, but
    /// 'Stream: x', which Da would start, does not.
    /// </summary>
    public static string DG() => "stream: ";
    public static string Dg() => " cuje se, fajl ";
    public static string DH() => ", od ";
    public static string Dh() => ": ";
    public static string DI() => "Greska pri biljezenju pjesme sa streama: ";
    public static string Di() => "ne radi";
    public static string Dj() => ", mod ";
    public static string Dk() => ", svira lokalna lista";
    public static string DK() => ", tisina do novog pokusaja";
    public static string DL() => " - stream ne radi, svira lokalna lista; novi pokusaj za ";
    public static string Dm() => " - stream ne radi; novi pokusaj za ";
    public static string Dl() => " s";
    public static string DM() => "stream ne radi";

    // PlaybackScheduler: zakazana najava (fajlovi, log, greske zakazivanja, termini)
    public static string aY() => "%";
    public static string BA() => "Nema audio zapisa.";
    public static string Ba() => "Audio zapis je veci od ";
    public static string BB() => " MB.";
    public static string Bc() => "Audio se ne moze dekodirati (";
    public static string Bd() => ", jacina ";
    public static string BE() => "%, muzika ";
    public static string bL() => "najava.json";
    public static string bl() => "najava.bin";
    public static string bM() => "Ucitana zakazana najava '";
    public static string bm() => "', ";
    public static string bn() => ", jednokratno";
    public static string bO() => ", dnevno";
    public static string bo() => "Greska pri ucitavanju zakazane najave";
    public static string bP() => "Greska pri snimanju zakazane najave";
    public static string bp() => "Greska pri brisanju zakazane najave";
    public static string bR() => "Neispravno vrijeme (ocekuje se HH:mm).";
    public static string br() => "Pocetak i kraj ne smiju biti isti.";
    public static string bS() => "provjera najave";
    public static string bs() => "Zakazana najava '";
    public static string bT() => "Obrisana zakazana najava '";
    public static string bt() => "Jednokratna najava '";
    public static string bU() => "' odradjena, raspored obrisan";
    public static string bu() => "preskoceno (kasni vise od 120 s)";
    public static string bV() => "preskoceno (zvuk iskljucen)";
    public static string bv() => "Termin ";
    public static string bw() => ", najava '";
    public static string bX() => "': ";
    public static string bx() => "greska: ";
    public static string bY() => "pusteno";
    public static string by() => "NAJAVA_TERMIN";
    /// <summary>
    /// Gt returns the same format as Gh.
    /// </summary>
    public static string Gt() => "dd.MM.yyyy";
    public static string GU() => "sutra";
    public static string Gu() => "danas";
    public static string GV() => "ceka";
    public static string Gv() => "proslo";
    public static string GW() => "Greska u petlji zakazane najave";

    // ActionLog: dnevnik odsviranih stavki
    public static string dC() => "odsvirano.txt";
    public static string dc() => "Greska pri upisu u dnevnik odsviranog";
    public static string dD() => "Greska pri citanju dnevnika odsviranog";
    public static string dd() => "Greska pri skracivanju dnevnika odsviranog";

    // ArchiveCatalog: oznake lista, kljuc kesa, ciscenje
    public static string DN() => Alarms.ParentalLock.KanalSati;
    public static string Dn() => "lista";
    public static string DO() => "_";
    /// <summary>
    /// Do and Gx are the same fixed-width pattern. Its fields run from year down to minute, so text
    /// order equals time order, and 14:05 ends in '1405'.
    /// </summary>
    public static string Do() => "yyyyMMddHHmm";
    public static string Dp() => "Ciscenje kesa: obrisano ";
    public static string DQ() => " nepotrebnih fajlova";
    public static string Gx() => "yyyyMMddHHmm";

    // StatusReport: kljucevi statistike i tekst stanja liste
    public static string Dq() => "statistika.izmjena";
    public static string DR() => "statistika.prva";
    public static string Dr() => "statistika.zadnja";
    public static string DS() => "statistika.muzika";
    public static string Ds() => "statistika.dzinglovi";
    public static string DT() => "Lista jos nije preuzeta";
    public static string Dt() => "prije ";
    public static string DU() => " d";
    /// <summary>
    /// Du has a space on both sides so that the minutes can follow it directly, giving for example
    /// '2 h 5 min' together with DV.
    /// </summary>
    public static string Du() => " h ";
    public static string DV() => " min";
    public static string Dv() => "upravo sada";
    public static string DW() => ", stavke od ";
    public static string Dw() => " do ";
    public static string DX() => "Lista izmijenjena ";
    public static string DY() => "Muzika: ";
    public static string Dy() => ", dzinglovi: ";

    // PlayoutChannel: kljuc zadnjeg pocetka, log, status, akcije
    public static string BF() => " s";
    public static string ei() => "tok.zadnji.";
    public static string eJ() => ".kanal.";
    public static string ej() => "Nije pusteno: nema fajla, tip ";
    public static string eK() => ", fajl ";
    public static string ek() => "Nije pusteno: ";
    public static string eL() => " nije stigao na vrijeme";
    public static string el() => "Tok ";
    public static string eM() => ": propustena stavka u ";
    public static string em() => ", fajl ";
    public static string eN() => "dzinglovi";
    public static string eO() => ", kanal ";
    public static string eo() => "slijedi";
    public static string eP() => "proslo";
    public static string eQ() => "U kesu ";
    public static string eq() => " stavki za 30 min";
    public static string er() => " pokrenut";
    public static string eS() => "kraj pauze";
    public static string es() => "pauza (";
    public static string et() => " zaustavljen";
    public static string eU() => " prelazi na ";
    public static string eu() => "vlastitu listu";
    public static string eV() => "kanal ";
    public static string ev() => ": ucitana lista, ";
    public static string eW() => " stavki, fade ";
    public static string ew() => "Nema liste";
    public static string eX() => "Pauza: ";
    public static string ex() => "svira stream";
    public static string eY() => "Ceka se provjera licence";
    public static string ey() => "Nema vise stavki u listi";
    public static string eZ() => "Sljedeci fajl ";
    public static string ez() => " u ";
    public static string FA() => " (nije preuzet)";
    public static string Fa() => "fajl ";
    public static string FB() => "Spreman fajl ";
    public static string Fb() => "nepoznata greska";
    public static string FC() => "BASS";
    public static string Fc() => "Greska zvuka: ";
    public static string FD() => "Greska: ";
    public static string Fd() => ": nastavak nije moguc, fajl ";
    public static string FE() => ": nastavak, fajl ";
    public static string Fe() => " s";
    public static string FF() => "Licenca ne vazi";
    public static string Ff() => " bez vazece licence";
    public static string FG() => ": licenca ne vazi, nije pusten fajl ";
    public static string Fg() => "Svira fajl ";
    /// <summary>
    /// Besides being log text, this prefix decides in SyncService.Odsvirano whether a channel
    /// statistic is sent with m_uspjeh true. Changing it changes that flag for new entries.
    /// </summary>
    public static string FH() => "Pusteno ";
    public static string Fh() => ", jacina ";
    public static string FI() => ", od ";

    // AuditLog: dnevnik akcija
    public static string k() => "akcije.txt";
    /// <summary>
    /// m, R and r end in ': ' so that an exception text can follow directly.
    /// </summary>
    public static string m() => "Greska pri upisu u dnevnik akcija: ";
    public static string N() => "Akcija: ";
    public static string O() => " -> ";
    public static string P() => ", neuspjesno";
    public static string R() => "Greska pri citanju dnevnika akcija: ";
    public static string r() => "Greska pri brisanju iz dnevnika akcija: ";
}
