using Alarms;

namespace ha;

public static partial class Messages
{
    // Log: konfig/alarms.log (rezerva alarms.log.1), red "yyyy-MM-dd HH:mm:ss [RAZINA] poruka".
    public static string S() => "alarms.log";
    public static string x() => ".1";
    public static string s() => "Dnevnik pokrenut";
    public static string aA() => "Dnevnik obrisan";
    public static string T() => "INFO";
    public static string t() => "GRESKA";
    public static string U() => "IZUZETAK";
    public static string Y() => "yyyy-MM-dd HH:mm:ss";
    public static string y() => " [";
    public static string Z() => "] ";
    public static string z() => "Greska citanja dnevnika: ";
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
}
