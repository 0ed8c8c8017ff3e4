using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Alarms
{
  static class NameCache
  {
    static string _putanja; // null = info o plejeru nije dostupna, inače putanja do fajla gdje se čuva ova informacija

    /// <summary>
    /// Podešava folder u kojem se skladišti informacija o plejeru (tj. o njegovom "vlasniku").
    /// </summary>
    /// <param name="folder">Folder u kojem se upisuje informacija o plejeru.</param>
    public static void SetPath(string folder) {
      lock (_brava)
        _putanja = Path.Combine(folder, Messages.Bt());
    }

    class CacheEntry
    {
      public string Hash { get; set; }
      public string Naziv { get; set; }
    }

    static readonly object _brava = new();

    /// <summary>
    /// Dohvata naziv plejera evidentiranog na ovom računaru ili <c>null</c> ako on nije evidentiran
    /// (<see cref="NameCache.SetPath(string)"/> nije pozvan ili evidentiranje nije moguće zbog nedostupnosti potrebnih resursa).
    /// </summary>
    public static string GetCachedName() {
      if (!DeviceLicense.BezPlejera) return null;

      lock (_brava) return ReadEntry()?.Naziv;
    }

    /// <summary>
    /// Verifikuje da dati podaci odgovaraju plejeru koji je trenutno evidentiran na ovom računaru.
    /// </summary>
    /// <param name="data">Podaci dobijeni od plejera.</param>
    /// <param name="naziv">Poruka o neslaganju ukoliko verifikacija nije uspjela.</param>
    /// <returns><c>true</c> ukoliko podaci odgovaraju evidentiranom plejeru ili plejer nije evidentiran, <c>false</c> inače, tada <paramref name="naziv"/> sadrži razlog neslaganja.</returns>
    public static bool Validate(byte[] data, out string naziv) {
      naziv = null;

      if (!DeviceLicense.BezPlejera) return true;

      lock (_brava) {
        var inf = ReadEntry();
        if (inf == null || inf.Hash == ComputeHash(data)) return true;

        naziv = Messages.BU() + inf.Naziv + Messages.Bu();
        return false;
      }
    }

    /// <summary>
    /// Zapisuje informacije (naziv i otisak) o plejeru, samo ukoliko plejer još nije evidentiran.
    /// </summary>
    /// <param name="data">Podaci prenešeni od strane plejera.</param>
    /// <param name="naziv">Naziv plejera.</param>
    public static void Save(byte[] data, string naziv) {
      if (!DeviceLicense.BezPlejera) return;

      lock (_brava) {
        if (ReadEntry() != null || _putanja == null) return;

        try {
          File.WriteAllText(_putanja, JsonSerializer.Serialize(
            new CacheEntry {
              Hash = ComputeHash(data),
              Naziv = string.IsNullOrWhiteSpace(naziv) ? Messages.Bb() : naziv.Trim()
            }));

          Log.LogInfo(Messages.BV() + naziv + Messages.Bv());
        }
        catch (Exception ex) {
          Log.LogException(Messages.BW(), ex);
        }
      }
    }

    static CacheEntry ReadEntry() {
      try {
        return _putanja != null && File.Exists(_putanja)
          ? JsonSerializer.Deserialize<CacheEntry>(File.ReadAllText(_putanja))
          : null;
      }
      catch { return null; }
    }

    static string ComputeHash(byte[] r) => Convert.ToHexString(SHA256.HashData(r));
  }

  public static class Cipher
  {
    const string CryptPassword = "CRYPT_PASSWORD_PLACEHOLDER";
    static readonly byte[] KeySalt = Encoding.ASCII.GetBytes("KEY_SALT_HERE");

    /// <summary>
    ///   encrypts or decrypts byte[]
    /// </summary>
    /// <param name="data">data to be encrypted or decrypted</param>
    /// <param name="encrypt">encrypt or decrypt operation</param>
    /// <returns>array of bytes with data</returns>
    private static byte[] Transform(byte[] data, bool encrypt) {
      using (var pdb = new PasswordDeriveBytes(Messages.Bw(), KeySalt)) {
        using (var rijndael = Rijndael.Create()) {
          rijndael.Key = pdb.GetBytes(32);
          rijndael.IV = pdb.GetBytes(16);

          using (var transform = encrypt ? rijndael.CreateEncryptor() : rijndael.CreateDecryptor()) {
            using (var ms = new MemoryStream()) {
              using (var cs = new CryptoStream(ms, transform, CryptoStreamMode.Write)) {
                cs.Write(data, 0, data.Length);
                cs.FlushFinalBlock();
              }

              return ms.ToArray();
            }
          }
        }
      }
    }

    /// <summary>
    ///   decrypts byte[] using Rijndael
    /// </summary>
    /// <param name="data">data to be decrypted</param>
    /// <returns>array of bytes with decrypted data</returns>
    public static byte[] Decrypt(byte[] data) {
      return Transform(data, false);
    }

    /// <summary>
    ///   encrypts byte[] using Rijndael
    /// </summary>
    /// <param name="data">data to be encrypted</param>
    /// <returns>array of bytes with encrypted data</returns>
    public static byte[] Encrypt(byte[] data) {
      return Transform(data, true);
    }

    private static byte[] _kljuc;
    private static byte[] _iv;

    internal static (byte[] kljuc, byte[] iv) DeriveKeyAndIv() {
      if (_kljuc == null) {
        using (var pdb = new PasswordDeriveBytes(Messages.Bw(), KeySalt)) {
          var k = pdb.GetBytes(32);
          _iv = pdb.GetBytes(16);
          _kljuc = k;
        }
      }

      return (_kljuc, _iv);
    }
  }

  /// <summary>
  /// Stream koji omogućava čitanje šifrovane pjesme, dekriptujući na zahtjev šifrovane blokove.
  /// </summary>
  public sealed class EncryptedFileStream : IDisposable
  {
    /// <summary>
    /// Veličina šifrovanog bloka u bajtovima (fiksirana za AES).
    /// </summary>
    const int Blok = 16;

    /// <summary>
    /// Fajl sa šifrovanim sadržajem.
    /// </summary>
    readonly FileStream _fs;

    /// <summary>
    /// Kriptografski objekat za dekripciju.
    /// </summary>
    readonly Aes _aes;

    /// <summary>
    /// Inicijalizacijski vektor.
    /// </summary>
    readonly byte[] _iv;

    /// <summary>
    /// Naredna pozicija za čitanje u nešifrovanom sadržaju.
    /// </summary>
    long _poz;

    /// <summary>
    /// Dužina nešifrovanog sadržaja u bajtovima.
    /// </summary>
    public long Duzina { get; }

    /// <summary>
    /// Otvara stream: otvara fajl, dohvata ključ i provjerava ispravnost formata.
    /// </summary>
    /// <param name="putanja">Putanja do šifrovanog fajla.</param>
    /// <exception cref="InvalidDataException">
    /// Generiše se ukoliko je fajl prazan, dužina fajla nije višekratnik veličine bloka ili je padding na kraju nekorektan.
    /// </exception>
    public EncryptedFileStream(string putanja) {
      _fs = new FileStream(putanja, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 65536);
      try {
        long sifrovano = _fs.Length;
        if (sifrovano == 0 || sifrovano % Blok != 0)
          throw new InvalidDataException($"{Messages.BX()}{sifrovano}{Messages.Bx()}");

        var (kljuc, iv) = Cipher.DeriveKeyAndIv();
        _iv = iv;
        _aes = Aes.Create();
        _aes.Key = kljuc;

        // posljednji blok nosi padding: vrijednost u [1..Blok] koju imaju svi posljednji bajtovi
        byte[] poslijednji = Citaj(sifrovano / Blok - 1, 1);
        int padding = poslijednji[Blok - 1];
        if (padding < 1 || padding > Blok)
          throw new InvalidDataException(Messages.BY());

        for (int i = Blok - padding; i < Blok; i++) {
          if (poslijednji[i] != padding)
            throw new InvalidDataException(Messages.BY());
        }

        Duzina = sifrovano - padding;
      }
      catch {
        _fs.Dispose();
        _aes?.Dispose();
        throw;
      }
    }

    /// <summary>
    /// Dekriptuje <paramref name="n"/> blokova počev od bloka sa indeksom <paramref name="indeksBloka"/>.
    /// </summary>
    /// <param name="indeksBloka">Indeks šifrovanog bloka koji započinje dekriptovanje.</param>
    /// <param name="n">Broj blokova koji se dekriptuju.</param>
    /// <returns>Niz dekriptovanih bajtova dužine <paramref name="n"/> puta veličina bloka.</returns>
    byte[] Citaj(long indeksBloka, int n) {
      byte[] iv, cs;
      if (indeksBloka == 0) {
        iv = _iv;
        cs = new byte[n * Blok];
        _fs.Position = 0;
        _fs.ReadExactly(cs);
      }
      else {
        var kom = new byte[(n + 1) * Blok];
        _fs.Position = (indeksBloka - 1) * Blok;
        _fs.ReadExactly(kom);
        iv = kom.AsSpan(0, Blok).ToArray();
        cs = kom.AsSpan(Blok).ToArray();
      }

      return _aes.DecryptCbc(cs, iv, PaddingMode.None);
    }

    readonly object _brava = new();

    /// <summary>
    /// Dekriptuje podatke u lokaciju na koju ukazuje <paramref name="bufer"/>.
    /// </summary>
    /// <param name="bufer">Lokacija u memoriji u koju će se smjestiti dekriptovani podaci.</param>
    /// <param name="dužina">Dužina traženih podataka u bajtovima.</param>
    /// <returns>Broj pročitanih bajtova.</returns>
    /// <remarks>
    /// Uzastopna čitanja nastavljaju od pozicije na kojoj je prethodno čitanje stalo.
    /// Čitanje s više niti je bezbjedno.
    /// </remarks>
    public int ReadUnmanaged(IntPtr bufer, int dužina) {
      lock (_brava) {
        if (_zatvoren || dužina <= 0 || _poz >= Duzina) return 0;

        int n = (int)Math.Min(dužina, Duzina - _poz);
        long blokOd = _poz / Blok, blokDo = (_poz + n - 1) / Blok;
        Marshal.Copy(Citaj(blokOd, (int)(blokDo - blokOd + 1)), (int)(_poz - blokOd * Blok), bufer, n);
        _poz += n;
        return n;
      }
    }

    /// <summary>
    /// Dekriptuje podatke u niz <paramref name="niz"/>.
    /// </summary>
    /// <param name="niz">Ciljni niz u koji će se smjestiti dekriptovani podaci.</param>
    /// <param name="poz">Indeks u <paramref name="niz"/> od kojeg počinje smještanje dekriptovanih podataka.</param>
    /// <param name="dužina">Dužina traženih podataka u bajtovima.</param>
    /// <returns>Broj pročitanih bajtova.</returns>
    /// <remarks>
    /// Uzastopna čitanja nastavljaju od pozicije na kojoj je prethodno čitanje stalo.
    /// Čitanje s više niti je bezbjedno.
    /// </remarks>
    public int Read(byte[] niz, int poz, int dužina) {
      lock (_brava) {
        if (_zatvoren || dužina <= 0 || _poz >= Duzina) return 0;

        int n = (int)Math.Min(dužina, Duzina - _poz);
        long blokOd = _poz / Blok, blokDo = (_poz + n - 1) / Blok;
        Array.Copy(Citaj(blokOd, (int)(blokDo - blokOd + 1)), (int)(_poz - blokOd * Blok), niz, poz, n);
        _poz += n;
        return n;
      }
    }

    /// <summary>
    /// Postavlja poziciju čitanja na <paramref name="pozicija"/> ako je ona u granicama nešifrovanog sadržaja.
    /// </summary>
    /// <param name="pozicija">Nova pozicija za čitanje (od početka sadržaja).</param>
    /// <returns><c>true</c> ako je pozicija postavljena, <c>false</c> ukoliko pozicija nije validna ili je stream zatvoren.</returns>
    public bool Seek(long pozicija) {
      lock (_brava) {
        if (_zatvoren || pozicija < 0 || pozicija > Duzina) return false;

        _poz = pozicija;
        return true;
      }
    }

    bool _zatvoren;

    /// <summary>
    /// Zatvara fajl i oslobađa resurse. Ponovljeni pozivi nemaju efekta.
    /// </summary>
    public void Dispose() {
      lock (_brava) {
        if (_zatvoren) return;

        _zatvoren = true;
        _fs.Dispose();
        _aes.Dispose();
      }
    }
  }

  /// <summary>
  /// Upravlja folderom gdje se nalaze fajlovi pjesama na ovom računaru.
  /// </summary>
  internal sealed class FileCache
  {
    /// <summary>
    /// Metapodaci jedne pjesme na ovom računaru.
    /// </summary>
    internal sealed class CachedFile
    {
      /// <summary>
      /// Jedinstveni broj ovog fajla u plejeru.
      /// </summary>
      public int Id;

      /// <summary>
      /// Ime ovog fajla.
      /// </summary>
      public string Naziv;

      /// <summary>
      /// MD5 otisak ovog fajla kako je evidentiran u plejeru.
      /// </summary>
      public string Md5;

      /// <summary>
      /// Veličina ovog fajla u bajtovima.
      /// </summary>
      public long Velicina;

      /// <summary>
      /// Indicira da je fajl evidentiran kao kanalski.
      /// </summary>
      public bool Kanalski;
    }

    public static FileCache Instance { get; private set; }

    public static void Initialize(string root, string indeks) {
      if (Instance == null) Instance = new FileCache(root, indeks);
    }

    readonly string _root;
    readonly string _indeks;
    readonly object _brava = new();
    readonly Dictionary<int, CachedFile> _fajlovi = new();

    long _izmjerenoBajtova;
    DateTime _izmjerenoKad = DateTime.MinValue;

    private FileCache(string root, string indeks) {
      _root = root;
      Directory.CreateDirectory(_root);
      _indeks = indeks;

      // ostaci od prekinute sinhronizacije
      try {
        foreach (var fajl in Directory.EnumerateFiles(_root, Messages.By()))
          File.Delete(fajl);
      }
      catch { }

      LoadIndex();
    }

    public string Folder => _root;

    /// <summary>
    /// Indicira da indeks fajlova postoji na disku.
    /// </summary>
    public bool ImaIndeks => File.Exists(_indeks);

    /// <summary>
    /// Evidentira fajlove koji se već nalaze u folderu.
    /// </summary>
    /// <param name="stavke">Lista stavki (id, datoteka, md5).</param>
    /// <returns>Broj evidentiranih fajlova koji su pronađeni u folderu.</returns>
    public int AddEntries(IEnumerable<(int id, string datoteka, string md5)> stavke) {
      int broj = 0;
      lock (_brava) {
        foreach (var (id, datoteka, md5) in stavke) {
          if (string.IsNullOrWhiteSpace(datoteka)) continue;

          var fi = new FileInfo(Path.Combine(_root, datoteka));
          if (!fi.Exists) continue;

          _fajlovi[id] = new CachedFile {
            Id = id,
            Naziv = datoteka,
            Md5 = md5 ?? Messages.L(),
            Velicina = fi.Length
          };
          broj++;
        }

        try { SaveIndex(); }
        catch (Exception ex) { Log.LogException(Messages.BZ(), ex); }
        _izmjerenoKad = DateTime.MinValue;
      }
      return broj;
    }

    /// <summary>
    /// Učitava indeks pjesama iz fajla indeksa, zadržavajući samo one čiji fajl postoji.
    /// </summary>
    private void LoadIndex() {
      lock (_brava) {
        _fajlovi.Clear();
        try {
          if (File.Exists(_indeks)) {
            foreach (var linija in File.ReadAllLines(_indeks)) {
              var d = linija.Split('|');
              if (d.Length >= 4 && int.TryParse(d[0], out int id) && long.TryParse(d[3], out long velicina) && File.Exists(Path.Combine(_root, d[1])))
                _fajlovi[id] = new CachedFile {
                  Id = id,
                  Naziv = d[1],
                  Md5 = d[2],
                  Velicina = velicina,
                  Kanalski = d.Length > 4 && d[4] == Messages.Bz()
                };
            }
          }
        }
        catch (Exception ex) { Log.LogException(Messages.bA(), ex); }
        Log.LogInfo($"{Messages.ba()}{_fajlovi.Count}{Messages.bB()}");
      }
    }

    /// <summary>
    /// Snima indeks fajlova pjesama preko privremenog fajla.
    /// </summary>
    private void SaveIndex() {
      var indeks = _fajlovi.Values.Select(f => $"{f.Id}{Messages.l()}{f.Naziv}{Messages.l()}{f.Md5}{Messages.l()}{f.Velicina}" + (f.Kanalski ? Messages.Gl() : Messages.L()));
      var tmp = _indeks + Messages.bb();
      File.WriteAllLines(tmp, indeks);
      File.Move(tmp, _indeks, true);
    }

    public int Broj { get { lock (_brava) return _fajlovi.Count; } }

    /// <summary>
    /// Indicira da je fajl sa datim id evidentiran.
    /// </summary>
    /// <param name="id">Id fajla.</param>
    public bool Contains(int id) {
      lock (_brava) return _fajlovi.ContainsKey(id);
    }

    /// <summary>
    /// Dohvata kompletnu putanju do datoteke za dati <paramref name="id"/>.
    /// </summary>
    /// <param name="id">Id tražene pjesme.</param>
    /// <returns>Puna putanja ako postoji pjesma za dati id, <c>null</c> inače.</returns>
    public string GetPath(int id) {
      lock (_brava) return _fajlovi.TryGetValue(id, out var ik) ? Path.Combine(_root, ik.Naziv) : null;
    }

    /// <summary>
    /// Bira evidentirane datoteke koje nisu kanalske.
    /// </summary>
    /// <returns>Lista objekata za prijavu pjesama plejeru.</returns>
    public List<Aria.Player.NewTrackFileDC> GetTrackFiles() {
      lock (_brava) return _fajlovi.Values
        .Where(f => !f.Kanalski)
        .Select(f => new Aria.Player.NewTrackFileDC {
          m_id = f.Id,
          m_name = f.Naziv,
          m_md5 = f.Md5,
          m_size = (int)f.Velicina,
          m_fullPath = Messages.L()
        })
        .ToList();
    }

    /// <summary>
    /// Dohvata MD5 evidentiran za datu pjesmu.
    /// </summary>
    /// <param name="id">Id tražene pjesme.</param>
    /// <returns>MD5 ako postoji pjesma za dati id, <c>null</c> inače.</returns>
    public string GetMd5(int id) {
      lock (_brava) return _fajlovi.TryGetValue(id, out var ik) ? ik.Md5 : null;
    }

    /// <summary>
    /// Evidentira da je datoteka za dati id kanalska.
    /// </summary>
    /// <param name="id">Id tražene pjesme.</param>
    public void MarkAsChannel(int id) {
      lock (_brava) {
        if (_fajlovi.TryGetValue(id, out var ik) && !ik.Kanalski) {
          ik.Kanalski = true;
          try { SaveIndex(); } catch { }
        }
      }
    }

    /// <summary>
    /// Premješta preuzeti privremeni fajl na konačno mjesto i evidentira fajl.
    /// </summary>
    /// <param name="id">Id pjesme u plejeru.</param>
    /// <param name="datoteka">Naziv datoteke.</param>
    /// <param name="tmp">Privremeni fajl koji treba biti preimenovan u konačni.</param>
    /// <param name="md5">MD5 otisak fajla.</param>
    /// <param name="kanalski">Označava da je fajl kanalski.</param>
    /// <returns><c>true</c> ukoliko je fajl uspješno evidentiran, <c>false</c> inače.</returns>
    public bool ImportFile(int id, string datoteka, string tmp, string md5, bool kanalski) {
      lock (_brava) {
        try {
          var naziv = Path.GetFileName(datoteka);
          if (string.IsNullOrWhiteSpace(naziv)) naziv = id + Messages.bC();
          var putanja = Path.Combine(_root, naziv);

          _fajlovi.TryGetValue(id, out var stari);
          File.Move(tmp, putanja, true);

          if (stari != null && stari.Naziv != naziv) {
            try { File.Delete(Path.Combine(_root, stari.Naziv)); } catch { }
          }

          bool kanalskiNovi = kanalski && (stari == null || stari.Kanalski);
          _fajlovi[id] = new CachedFile {
            Id = id,
            Naziv = naziv,
            Md5 = md5,
            Velicina = new FileInfo(putanja).Length,
            Kanalski = kanalskiNovi
          };
          SaveIndex();
          _izmjerenoKad = DateTime.MinValue;
          return true;
        }
        catch (Exception ex) {
          Log.LogException($"{Messages.bc()}{id}", ex);
          try { File.Delete(tmp); } catch { }
          return false;
        }
      }
    }

    /// <summary>
    /// Sastavlja putanju fajla za pjesmu <paramref name="id"/>.
    /// </summary>
    /// <param name="id">Id pjesme za koju se traži putanja.</param>
    /// <returns>Putanja koja se može (ali i ne mora) odnositi na postojeću datoteku.</returns>
    public string BuildFilePath(int id) => Path.Combine(_root, $"{id}{Messages.bD()}");

    /// <summary>
    /// Briše kanalske datoteke koje više nisu potrebne.
    /// </summary>
    /// <param name="potreban">Vraća da li je potrebna datoteka sa datim id.</param>
    /// <returns>Broj obrisanih datoteka.</returns>
    public int RemoveUnneeded(Func<int, bool> potreban) {
      List<int> nepotrebni;
      lock (_brava) nepotrebni = _fajlovi.Values
        .Where(f => f.Kanalski && !potreban(f.Id))
        .Select(f => f.Id)
        .ToList();
      return nepotrebni.Count == 0 ? 0 : RemoveFiles(nepotrebni);
    }

    /// <summary>
    /// Evidentira da datoteka za dati id više nije kanalska.
    /// </summary>
    /// <param name="id">Id pjesme.</param>
    public void UnmarkAsChannel(int id) {
      lock (_brava) {
        if (_fajlovi.TryGetValue(id, out var f) && f.Kanalski) {
          f.Kanalski = false;
          try { SaveIndex(); } catch { }
        }
      }
    }

    /// <summary>
    /// Upisuje cijeli fajl pjesme na disk i evidentira fajl.
    /// </summary>
    public bool WriteFile(int id, string datoteka, byte[] sadrzaj, string md5) {
      if (sadrzaj == null) return false;
      lock (_brava) {
        try {
          var naziv = Path.GetFileName(datoteka);
          if (string.IsNullOrWhiteSpace(naziv)) naziv = id + Messages.bC();
          var putanja = Path.Combine(_root, naziv);
          var tmp = putanja + Messages.bb();
          File.WriteAllBytes(tmp, sadrzaj);

          if (_fajlovi.TryGetValue(id, out var stari) && stari.Naziv != naziv) {
            try { File.Delete(Path.Combine(_root, stari.Naziv)); } catch { }
          }
          File.Move(tmp, putanja, true);

          _fajlovi[id] = new CachedFile {
            Id = id,
            Naziv = naziv,
            Md5 = md5,
            Velicina = sadrzaj.Length
          };
          SaveIndex();
          _izmjerenoKad = DateTime.MinValue;
          return true;
        }
        catch (Exception ex) {
          Log.LogException($"{Messages.bc()}{id}", ex);
          return false;
        }
      }
    }

    /// <summary>
    /// Briše datoteke u ovoj instanci.
    /// </summary>
    /// <param name="ids">Id-jevi pjesama koje se brišu trajno.</param>
    /// <returns>Broj obrisanih datoteka.</returns>
    public int RemoveFiles(IEnumerable<int> ids) {
      int broj = 0;
      lock (_brava) {
        foreach (var i in ids ?? Enumerable.Empty<int>()) {
          if (_fajlovi.TryGetValue(i, out var ik)) {
            try { File.Delete(Path.Combine(_root, ik.Naziv)); } catch { }
            _fajlovi.Remove(i);
            broj++;
          }
        }
        if (broj > 0) {
          try { SaveIndex(); }
          catch (Exception ex) { Log.LogException(Messages.BZ(), ex); }
          _izmjerenoKad = DateTime.MinValue;
        }
      }
      return broj;
    }

    /// <summary>
    /// Dohvata količinu zauzetog prostora u bajtovima u folderu; izmjerena vrijednost važi 20 sekundi.
    /// </summary>
    public long GetTotalSize() {
      lock (_brava) {
        if ((DateTime.Now - _izmjerenoKad).TotalSeconds < 20) return _izmjerenoBajtova;
        try {
          _izmjerenoBajtova = new DirectoryInfo(_root).EnumerateFiles(Messages.bd(), SearchOption.AllDirectories).Sum(f => f.Length);
          _izmjerenoKad = DateTime.Now;
        }
        catch { }
        return _izmjerenoBajtova;
      }
    }

    /// <summary>
    /// Dohvata veličinu diska i slobodni prostor na disku.
    /// </summary>
    /// <returns>(ukupno, slobodno) na disku koji sadrži ovaj folder, (0,0) u slučaju greške.</returns>
    public (long ukupno, long slobodno) GetDiskSpace() {
      try { return Application.Platforma?.GetStorageUsage(_root) ?? (0L, 0L); }
      catch { return (0L, 0L); }
    }

    /// <summary>
    /// Maksimalni dozvoljeni prostor za datoteke u ovom folderu: desetina diska, između 1 GB i 2 GB.
    /// </summary>
    public long GetReservedBytes() => Math.Clamp(GetDiskSpace().ukupno / 10, 1L * 1024 * 1024 * 1024, 2L * 1024 * 1024 * 1024);

    /// <summary>
    /// Vraća veličinu u odgovarajućoj jedinici.
    /// </summary>
    public static string FormatSize(long x) {
      double d = x;
      string[] sufiks = { Messages.bE(), Messages.be(), Messages.bF(), Messages.bf(), Messages.bG() };
      int i = 0;
      while (d >= 1024 && i < sufiks.Length - 1) { d /= 1024; i++; }
      return (i < 2 ? d.ToString(Messages.q()) : d.ToString(Messages.aX())) + Messages.n() + sufiks[i];
    }
  }

  internal static class PlaylistStore
  {
    /// <summary>
    /// Dohvata putanju fajla plejliste za dati blok (1 muzika, 2 džinglovi).
    /// </summary>
    /// <param name="blok">Blok za koji se traži fajl plejliste.</param>
    /// <param name="prefiks">Početak imena fajla.</param>
    /// <returns>Putanja fajla plejliste za dati <paramref name="blok"/>.</returns>
    public static string GetPlaylistPath(int blok, string prefiks = "lista") => Path.Combine(Application.Platforma.Folder, $"{prefiks}{blok}{Messages.bg()}");

    /// <summary>
    /// Upisuje fajl plejliste za dati blok.
    /// </summary>
    /// <param name="blok">Blok za koji se snima plejlista.</param>
    /// <param name="pl">Plejlista za snimanje.</param>
    /// <param name="prefiks">Početak imena fajla.</param>
    /// <returns><c>true</c> ukoliko je plejlista snimljena ili je postojeći fajl već istog sadržaja, <c>false</c> u slučaju greške.</returns>
    public static bool SavePlaylist(int blok, Aria.Player.NewPlaylistDC pl, string prefiks = "lista") {
      try {
        var red = new List<string> { $"{Messages.bH()}{DateTime.Now.Ticks}{Messages.bh()}{pl.m_fadeTime}" };
        foreach (var s in pl.m_tracks ?? new List<Aria.Player.NewPlaylistTrackDC>())
          red.Add($"{s.m_startTime.Ticks}{Messages.l()}{s.m_trackFileId}{Messages.l()}{s.m_trackVolume}");

        string put = GetPlaylistPath(blok, prefiks), tmp = put + Messages.bb();
        if (File.Exists(put)) {
          var stara = File.ReadAllLines(put);
          // isti sadržaj već postoji zapisan (zanemarujući vrijeme u zaglavlju) - preskoči upis
          if (stara.Length == red.Count && stara.Length > 0 && stara[0].Split(';')[^1] == red[0].Split(';')[^1] && stara.Skip(1).SequenceEqual(red.Skip(1))) return true;
        }

        File.WriteAllLines(tmp, red);
        File.Move(tmp, put, true);
        return true;
      }
      catch (Exception ex) {
        Log.LogException(Messages.bI() + blok + Messages.bi(), ex);
        return false;
      }
    }

    /// <summary>
    /// Vraća vrijeme posljednje izmjene fajla plejliste.
    /// </summary>
    /// <param name="blok">Blok čija se plejlista traži.</param>
    /// <param name="prefiks">Početak imena fajla.</param>
    /// <returns>Vrijeme posljednje izmjene fajla (UTC), <c>null</c> ukoliko fajl ne postoji ili u slučaju greške.</returns>
    public static DateTime? GetLastWriteTime(int blok, string prefiks = "lista") {
      try {
        string put = GetPlaylistPath(blok, prefiks);
        return File.Exists(put) ? File.GetLastWriteTimeUtc(put) : null;
      }
      catch { return null; }
    }

    internal sealed class PlaylistItem
    {
      public DateTime Pocetak;
      public int FileId;
      public int Jacina;
    }

    internal sealed class PlaylistFile
    {
      public List<PlaylistItem> Stavke = new();
      public int FadeSek;
      public DateTime IzmijenjenoUtc;
    }

    /// <summary>
    /// Učitava fajl plejliste za <paramref name="blok"/>.
    /// </summary>
    /// <param name="blok">Blok čija se plejlista traži.</param>
    /// <param name="prefiks">Početak imena fajla.</param>
    /// <returns>Učitana plejlista sa stavkama sortiranim po početku, <c>null</c> ukoliko fajl ne postoji, prazan je ili u slučaju greške.</returns>
    public static PlaylistFile LoadPlaylist(int blok, string prefiks = "lista") {
      try {
        string put = GetPlaylistPath(blok, prefiks);
        if (!File.Exists(put)) return null;

        var red = File.ReadAllLines(put);
        if (red.Length == 0) return null;

        var zaglavlje = red[0].Split(';');
        var p = new PlaylistFile { IzmijenjenoUtc = File.GetLastWriteTimeUtc(put) };
        if (zaglavlje.Length >= 3) int.TryParse(zaglavlje[2], out p.FadeSek);

        foreach (var st in red.Skip(1)) {
          var z = st.Split('|');
          if (z.Length >= 3 && long.TryParse(z[0], out long c) && int.TryParse(z[1], out int f) && int.TryParse(z[2], out int j))
            p.Stavke.Add(new PlaylistItem { Pocetak = new DateTime(c), FileId = f, Jacina = j });
        }
        p.Stavke.Sort((a, b) => a.Pocetak.CompareTo(b.Pocetak));
        return p;
      }
      catch (Exception ex) {
        Log.LogException(Messages.bI() + blok + Messages.bJ(), ex);
        return null;
      }
    }
  }
}
