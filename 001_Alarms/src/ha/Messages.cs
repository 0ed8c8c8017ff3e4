using Alarms;

namespace ha;

public static partial class Messages
{
    // zajednicki dijelovi teksta i separatori (parseri dijele na '|', ';', ',', '\n', ':')
    public static string L() => string.Empty;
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
    public static string bq() => ":";
    public static string bQ() => "00";
    public static string bN() => "-";
    public static string dN() => " -> ";
    public static string dY() => " od ";
    public static string bb() => ".tmp";
    public static string bd() => "*";
    public static string CW() => "nema";
    public static string bk() => "ceka";

    // izvor komande
    public static string aS() => AuditLog.Uredjaj;
    public static string Gw() => AuditLog.Uredjaj;
    public static string CQ() => AuditLog.Cc;

    // NameCache
    public static string Bt() => "plejer.json";
    public static string BU() => "Uredjaj je vec evidentiran za plejer '";
    public static string Bu() => "'.";
    public static string Bb() => "bez naziva";
    public static string BV() => "Evidentiran plejer '";
    public static string Bv() => "'.";
    public static string BW() => "Greska pri evidentiranju plejera";

    // Cipher, EncryptedFileStream (lozinka = Cipher.CryptPassword)
    public static string Bw() => "CRYPT_PASSWORD_PLACEHOLDER";
    public static string BX() => "Neispravna duzina sifrovanog fajla: ";
    public static string Bx() => " B";
    public static string BY() => "Neispravan padding sifrovanog fajla";

    // FileCache: indeks "id|naziv|md5|velicina[|K]", privremeni fajlovi *.tmp
    public static string By() => "*.tmp";
    public static string BZ() => "Greska pri snimanju indeksa fajlova";
    public static string Bz() => "K";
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
    public static string aX() => "0.0";

    // PlaylistStore: zaglavlje "LISTA;ticks;fade", stavke "ticks|fileId|jacina"
    public static string bg() => ".txt";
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
    public static string de() => "Greska pri citanju naziva pjesama: ";
    public static string dF() => "Greska pri upisu naziva pjesama: ";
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
    public static string dP() => "pon";
    public static string dp() => "uto";
    public static string dQ() => "sri";
    public static string dq() => "cet";
    public static string dR() => "pet";
    public static string dr() => "sub";
    public static string dS() => "ned";
    public static string ds() => " ... (ukupno ";
    public static string dT() => " perioda)";

    // FileIndexer: konfig/indeks.dat (ili indeks.dat.bak), XML sifrovan Cipher-om,
    // elementi <fajl id="1" url="%MEDIJFOLDER%/a.mp3" md5="..."/>
    public static string dt() => "indeks.dat";
    public static string dU() => ".bak";
    public static string du() => "Nema indeksa medija za uvoz.";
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
    public static string gC() => " GB";
    public static string gc() => ", kartica \"";
    public static string gD() => "\"";
    public static string gd() => ", stream host: ";
    public static string ge() => "Broj plejera u postavkama vracen na 0.";
    public static string gF() => "Greska pri izmjeni broja plejera u postavkama";
    public static string gg() => "Mreza nije dostupna.";
}
