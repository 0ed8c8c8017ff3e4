using Alarms;

namespace ha;

public static partial class Messages
{
    // Web server: prefiksi (Linux "+", Windows "*", rezerva localhost) i adresa za prikaz.
    public static string az() => "/";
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
    public static string fa()
    {
        if (_stranica != null) return _stranica;
        using var s = typeof(Messages).Assembly.GetManifestResourceStream("index.html");
        using var r = new StreamReader(s, System.Text.Encoding.UTF8);
        return _stranica = r.ReadToEnd();
    }

    // HTTP: metode, putanje, tipovi sadrzaja, zaglavlja.
    public static string FZ() => "GET";
    public static string fd() => "POST";
    public static string Fz() => "/index.html";
    public static string fB() => "/api/log";
    public static string fC() => "/pomoc";
    public static string fc() => "/api/stanje";
    public static string fE() => "/api/";
    public static string fe() => "/api/kartica";
    public static string fF() => "/api/kanal";
    public static string fG() => "/api/mod";
    public static string fg() => "/api/zvuk";
    public static string fH() => "/api/plejer";
    public static string ff() => "/api/najava";
    public static string fI() => "/api/najava/otkazi";
    public static string fJ() => "/api/najava/obrisi";
    public static string fj() => "/api/sync";
    public static string fi() => "/api/streamhost";
    public static string fh() => "/api/jacina";
    public static string fA() => "text/html; charset=utf-8";
    public static string fb() => "text/plain; charset=utf-8";
    public static string fl() => "text/plain; charset=utf-8";
    public static string fD() => "application/json; charset=utf-8";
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
    public static string GE() => "jacina";
    public static string Gc() => "http://";
    public static string GD() => @"^[A-Za-z0-9]([A-Za-z0-9.-]*[A-Za-z0-9])?(:\d{1,5})?$";

    // Izvor komandi i zapisi u dnevnik akcija.
    public static string fk() => AuditLog.Web;
    public static string fp() => "Web komanda: ";
    public static string fQ() => " plejera.";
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
    public static string eR() => "HH:mm:ss";
    public static string bW() => "HH:mm";
    public static string bZ() => "dd.MM.yyyy HH:mm";
    public static string Dx() => "dd.MM.yyyy HH:mm:ss";
    public static string Gh() => "dd.MM.yyyy";
    public static string Gi() => "dd.MM. HH:mm";
    public static string GH() => "Offline";
    public static string GI() => "vlastita lista";
    public static string GJ() => "fajl ";
}
