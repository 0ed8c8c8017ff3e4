namespace ha;

public static partial class Messages
{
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
    public static string FH() => "Pusteno ";
    public static string Fh() => ", jacina ";
    public static string FI() => ", od ";

    // AuditLog: dnevnik akcija
    public static string k() => "akcije.txt";
    public static string m() => "Greska pri upisu u dnevnik akcija: ";
    public static string N() => "Akcija: ";
    public static string O() => " -> ";
    public static string P() => ", neuspjesno";
    public static string R() => "Greska pri citanju dnevnika akcija: ";
    public static string r() => "Greska pri brisanju iz dnevnika akcija: ";
}
