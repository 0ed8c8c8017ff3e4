// Stands in for the Player CMS server: its database, read from one plain XML file (podaci.xml) in
// the data folder, and the files where it keeps what the players send (folder primljeno/).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace PlayerServer
{
    /// <summary>Jedan audio fajl servera.</summary>
    sealed class Fajl
    {
        public int Id;
        public string Datoteka;
        public string Naziv;
        public string Izvodjac;
        /// <summary>Trajanje u sekundama: atribut trajanje ili zaglavlje WAV fajla.</summary>
        public double Trajanje;
        /// <summary>MD5 koji baza bilježi za fajl (atribut md5); bez njega se računa iz sadržaja.</summary>
        public string Md5;
    }

    /// <summary>Pravilo po kojem se slaže lista: muzika u krug, džinglovi svakih N minuta.</summary>
    sealed class Lista
    {
        public int Fade;
        public double Sati = 3;
        public List<int> Muzika = new List<int>();
        public int Jacina = 100;
        public List<int> Dzinglovi = new List<int>();
        public int DzinglSvakih;
        public int DzinglJacina = 100;

        public IEnumerable<int> SviFajlovi => Muzika.Concat(Dzinglovi).Distinct();
    }

    sealed class Kanal
    {
        public int Id, Redoslijed, Status;
        public string Naziv, Opis, Slika, Stream, VrijemeOd, VrijemeDo;
        public bool Podrazumijevani, Besplatan;
        public Lista Lista;
    }

    sealed class Sema
    {
        public int Id, Status, Redoslijed;
        public string Naziv, Opis;
        public List<(int Dan, int Od, int Do, int Kanal)> Stavke = new List<(int, int, int, int)>();
    }

    sealed class Postavka
    {
        public string Kljuc, Vrijednost, Izvor;
        public DateTime Izmijenjeno;
        public bool KorisnikMijenja;
    }

    sealed class Plejer
    {
        public int Id;
        public string Naziv;
        public int FajloviOd, FajloviDo = 24;
        public Lista Lista;
        public List<Postavka> Postavke = new List<Postavka>();
    }

    sealed class Baza
    {
        public Dictionary<int, Fajl> Fajlovi = new Dictionary<int, Fajl>();
        public List<Kanal> Kanali = new List<Kanal>();
        public List<Sema> Seme = new List<Sema>();
        public List<Plejer> Plejeri = new List<Plejer>();
        public DateTime Izmijenjeno;
    }

    static class Podaci
    {
        public const string ImeFajla = "podaci.xml";
        public const string Primljeno = "primljeno";

        public static string Folder;

        static readonly object _brava = new object();
        static Baza _baza;
        static DateTime _ucitanoIzmjena;

        /// <summary>Baza iz podaci.xml; ponovo se čita kad se fajl izmijeni.</summary>
        public static Baza Baza
        {
            get
            {
                lock (_brava)
                {
                    var izmjena = File.GetLastWriteTimeUtc(Path.Combine(Folder, ImeFajla));
                    if (_baza == null || izmjena != _ucitanoIzmjena) Ucitaj();
                    return _baza;
                }
            }
        }

        public static void Ucitaj()
        {
            lock (_brava)
            {
                var put = Path.Combine(Folder, ImeFajla);
                _ucitanoIzmjena = File.GetLastWriteTimeUtc(put);
                var x = XDocument.Load(put).Root;
                var b = new Baza { Izmijenjeno = File.GetLastWriteTime(put) };

                foreach (var f in x.Elements("fajlovi").Elements("fajl"))
                {
                    var fajl = new Fajl
                    {
                        Id = Broj(f, "id", 0),
                        Datoteka = Tekst(f, "datoteka"),
                        Naziv = Tekst(f, "naziv"),
                        Izvodjac = Tekst(f, "izvodjac"),
                        Md5 = f.Attribute("md5")?.Value,
                    };
                    fajl.Trajanje = f.Attribute("trajanje") != null
                        ? double.Parse(f.Attribute("trajanje").Value, CultureInfo.InvariantCulture)
                        : TrajanjeWav(Path.Combine(Folder, fajl.Datoteka));
                    b.Fajlovi[fajl.Id] = fajl;
                }

                foreach (var k in x.Elements("kanali").Elements("kanal"))
                    b.Kanali.Add(new Kanal
                    {
                        Id = Broj(k, "id", 0),
                        Naziv = Tekst(k, "naziv"),
                        Opis = Tekst(k, "opis"),
                        Slika = Tekst(k, "slika"),
                        Redoslijed = Broj(k, "redoslijed", 0),
                        Status = Broj(k, "status", 1),
                        Podrazumijevani = Tekst(k, "podrazumijevani") == "true",
                        Besplatan = Tekst(k, "besplatan") == "true",
                        VrijemeOd = Tekst(k, "vrijemeOd"),
                        VrijemeDo = Tekst(k, "vrijemeDo"),
                        Stream = Tekst(k, "stream"),
                        Lista = CitajListu(k.Element("lista")),
                    });

                foreach (var s in x.Elements("seme").Elements("sema"))
                    b.Seme.Add(new Sema
                    {
                        Id = Broj(s, "id", 0),
                        Naziv = Tekst(s, "naziv"),
                        Opis = Tekst(s, "opis"),
                        Status = Broj(s, "status", 1),
                        Redoslijed = Broj(s, "redoslijed", 0),
                        Stavke = s.Elements("stavka").Select(p => (Broj(p, "dan", 0), Broj(p, "od", 0), Broj(p, "do", 0), Broj(p, "kanal", 0))).ToList(),
                    });

                foreach (var p in x.Elements("plejeri").Elements("plejer"))
                    b.Plejeri.Add(new Plejer
                    {
                        Id = Broj(p, "id", 0),
                        Naziv = Tekst(p, "naziv"),
                        FajloviOd = Broj(p, "fajloviOd", 0),
                        FajloviDo = Broj(p, "fajloviDo", 24),
                        Lista = CitajListu(p.Element("lista")),
                        Postavke = p.Elements("postavka").Select(s => new Postavka
                        {
                            Kljuc = Tekst(s, "kljuc"),
                            Vrijednost = Tekst(s, "vrijednost"),
                            Izvor = "server",
                            Izmijenjeno = b.Izmijenjeno,
                            KorisnikMijenja = Tekst(s, "korisnikMijenja") != "false",
                        }).ToList(),
                    });

                _baza = b;
                Console.WriteLine($"Učitano {put}: {b.Fajlovi.Count} fajlova, {b.Kanali.Count} kanala, {b.Seme.Count} šema, {b.Plejeri.Count} plejera");
            }
        }

        static Lista CitajListu(XElement l)
        {
            if (l == null) return null;
            return new Lista
            {
                Fade = Broj(l, "fade", 0),
                Sati = l.Attribute("sati") != null ? double.Parse(l.Attribute("sati").Value, CultureInfo.InvariantCulture) : 3,
                Muzika = Brojevi(Tekst(l, "muzika")),
                Jacina = Broj(l, "jacina", 100),
                Dzinglovi = Brojevi(Tekst(l, "dzinglovi")),
                DzinglSvakih = Broj(l, "dzinglSvakih", 0),
                DzinglJacina = Broj(l, "dzinglJacina", 100),
            };
        }

        static string Tekst(XElement e, string ime) => e.Attribute(ime)?.Value ?? "";

        static int Broj(XElement e, string ime, int podrazumijevano) =>
            int.TryParse(e.Attribute(ime)?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : podrazumijevano;

        static List<int> Brojevi(string s) =>
            s.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(t => int.Parse(t, CultureInfo.InvariantCulture)).ToList();

        /// <summary>Trajanje WAV fajla iz zaglavlja: veličina podataka kroz bajtove u sekundi.</summary>
        static double TrajanjeWav(string put)
        {
            using (var r = new BinaryReader(File.OpenRead(put)))
            {
                if (new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException(put + ": nije WAV fajl");
                r.ReadInt32();
                if (new string(r.ReadChars(4)) != "WAVE") throw new InvalidDataException(put + ": nije WAV fajl");
                int bajtaUSekundi = 0;
                while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
                {
                    var id = new string(r.ReadChars(4));
                    var duzina = r.ReadInt32();
                    var sljedeci = r.BaseStream.Position + duzina + (duzina & 1);
                    if (id == "fmt ")
                    {
                        r.ReadInt16(); r.ReadInt16(); r.ReadInt32();
                        bajtaUSekundi = r.ReadInt32();
                    }
                    else if (id == "data" && bajtaUSekundi > 0)
                        return (double)duzina / bajtaUSekundi;
                    r.BaseStream.Position = sljedeci;
                }
                throw new InvalidDataException(put + ": WAV bez fmt/data dijela");
            }
        }

        static readonly object _pisanje = new object();

        /// <summary>
        /// Dodaje redove u primljeno/&lt;ime&gt;.txt; polja odvojena tabom, tabovi i novi redovi u
        /// tekstu zamijenjeni razmakom.
        /// </summary>
        public static void ZapisiRedove(string ime, IEnumerable<object[]> redovi)
        {
            var tekst = redovi.Select(r => string.Join("\t", r.Select(Polje))).ToList();
            if (tekst.Count == 0) return;
            lock (_pisanje)
            {
                var folder = Path.Combine(Folder, Primljeno);
                Directory.CreateDirectory(folder);
                File.AppendAllLines(Path.Combine(folder, ime + ".txt"), tekst);
            }
        }

        public static void Zapisi(string ime, params object[] polja) => ZapisiRedove(ime, new[] { polja });

        static string Polje(object o)
        {
            switch (o)
            {
                case null: return "";
                case DateTime d: return d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return o.ToString().Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
            }
        }

        /// <summary>Redovi primljeno/&lt;ime&gt;.txt razbijeni po tabovima (prazno ako ga nema).</summary>
        public static List<string[]> Procitaj(string ime)
        {
            lock (_pisanje)
            {
                var put = Path.Combine(Folder, Primljeno, ime + ".txt");
                return File.Exists(put) ? File.ReadAllLines(put).Select(l => l.Split('\t')).ToList() : new List<string[]>();
            }
        }

        public static DateTime CitajVrijeme(string s) =>
            DateTime.ParseExact(s, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
    }
}
