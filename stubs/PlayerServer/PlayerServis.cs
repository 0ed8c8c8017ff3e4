// Stands in for the Player CMS server: the IPlayer service, one instance per player session.
// Every answer comes from the data folder (podaci.xml and the audio files); what the player sends
// is appended to files in <data folder>/primljeno/. Licences are always refused, and every
// operation the player never calls throws NotSupportedException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Aria.Player;

namespace PlayerServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Single, IncludeExceptionDetailInFaults = true)]
    public sealed class PlayerServis : IPlayer
    {
        /// <summary>Status odgovora uređaju: odbijen (kao StatusDenied u DeviceLicense).</summary>
        const int UredjajOdbijen = 3;

        /// <summary>Plejer ove sesije, iz GetLicense; 0 dok se nije javio.</summary>
        int _plejerId;

        /// <summary>
        /// Fajlovi koje svaki plejer ima (id, md5): iz njegovog zadnjeg NewSynchronize, uz
        /// preuzete i obrisane poslije njega; važi i za sljedeće sesije tog plejera.
        /// </summary>
        static readonly Dictionary<int, Dictionary<int, string>> _imaju = new Dictionary<int, Dictionary<int, string>>();

        Dictionary<int, string> Postoje
        {
            get
            {
                lock (_imaju)
                {
                    if (!_imaju.TryGetValue(_plejerId, out var d)) _imaju[_plejerId] = d = new Dictionary<int, string>();
                    return d;
                }
            }
        }

        /// <summary>Fajlovi preuzeti ili neuspjeli u ovoj sesiji: ne nude se ponovo.</summary>
        readonly HashSet<int> _zavrseni = new HashSet<int>();

        Fajl _tekuci;
        bool _tekuciKanalski;
        byte[] _sadrzaj;
        int _poz;

        Plejer Plejer => Podaci.Baza.Plejeri.FirstOrDefault(p => p.Id == _plejerId && _plejerId > 0);

        Plejer TraziPlejera()
        {
            var p = Plejer;
            if (p == null) throw new FaultException($"Plejer {_plejerId} nije upisan na serveru");
            return p;
        }

        // ---------- licenca i uređaji: uvijek odbijeno ----------

        public LicenseDC GetLicense(int playerId, string version)
        {
            _plejerId = playerId;
            Console.WriteLine($"GetLicense plejer {playerId} verzija {version}: licenca nije važeća");
            return new LicenseDC { m_valid = false, m_licenseDate = DateTime.Today.AddDays(-1), m_warningDays = 0 };
        }

        public bool DeviceRegistruj(string deviceKey, string token, string platforma, string verzija, out DeviceDC odgovor)
        {
            Podaci.Zapisi("uredjaji", DateTime.Now, "registruj", deviceKey, platforma, verzija, 0);
            odgovor = Odbijen(deviceKey, token);
            return false;
        }

        public bool DeviceRegistrujZa(string deviceKey, string token, string platforma, string verzija, int zeljeniPlayerId, out DeviceDC odgovor)
        {
            Podaci.Zapisi("uredjaji", DateTime.Now, "registrujZa", deviceKey, platforma, verzija, zeljeniPlayerId);
            odgovor = Odbijen(deviceKey, token);
            return false;
        }

        static DeviceDC Odbijen(string kljuc, string token) => new DeviceDC
        {
            m_status = UredjajOdbijen,
            m_playerId = 0,
            m_token = token,
            m_kod = DeviceKljuc.Kod(kljuc),
            m_poruka = "uređaj nema licencu plejera na ovom serveru",
        };

        public bool DeviceGetKanali(string deviceKey, string token, out List<KanalDC> kanali)
        {
            kanali = Podaci.Baza.Kanali.Where(k => !string.IsNullOrWhiteSpace(k.Stream)).Select(UKanal).ToList();
            return true;
        }

        // ---------- vrijeme i alive ----------

        public bool GetServerTime(out DateTime dt)
        {
            dt = DateTime.Now;
            return true;
        }

        public void AlivePlayerNew(DateTime dt, object proxyStatus)
        {
            Podaci.Zapisi("alive", DateTime.Now, _plejerId, dt, proxyStatus);
        }

        // ---------- kanali, šeme, naziv, postavke ----------

        public bool KanalGetKanali(out List<KanalDC> kanali)
        {
            TraziPlejera();
            kanali = Podaci.Baza.Kanali.Select(UKanal).ToList();
            return true;
        }

        KanalDC UKanal(Kanal k) => new KanalDC
        {
            m_kanalId = k.Id,
            m_kanalPlayerId = _plejerId,
            m_naziv = k.Naziv,
            m_opis = k.Opis,
            m_slika = k.Slika,
            m_redoslijed = k.Redoslijed,
            m_podrazumijevani = k.Podrazumijevani,
            m_status = k.Status,
            m_vrijemeOd = k.VrijemeOd,
            m_vrijemeDo = k.VrijemeDo,
            m_streamUrl = k.Stream,
            m_besplatan = k.Besplatan,
        };

        public bool KanalGetSeme(out List<KanalSemaDC> seme)
        {
            TraziPlejera();
            seme = Podaci.Baza.Seme.Select(s => new KanalSemaDC
            {
                m_semaId = s.Id,
                m_naziv = s.Naziv,
                m_opis = s.Opis,
                m_status = s.Status,
                m_redoslijed = s.Redoslijed,
                m_stavke = s.Stavke.Select(p => new KanalSemaStavkaDC { m_dan = p.Dan, m_odMin = p.Od, m_doMin = p.Do, m_kanalId = p.Kanal }).ToList(),
            }).ToList();
            return true;
        }

        public bool KanalGetNazivPlejera(out string naziv)
        {
            naziv = TraziPlejera().Naziv;
            return true;
        }

        /// <summary>Postavke iz podaci.xml, preko kojih su primijenjene novije koje je plejer poslao.</summary>
        public bool GetPostavke(out List<PostavkaDC> postavke)
        {
            var p = TraziPlejera();
            var sve = p.Postavke.ToDictionary(s => s.Kljuc, s => new PostavkaDC
            {
                m_kljuc = s.Kljuc, m_vrijednost = s.Vrijednost, m_izmijenjeno = s.Izmijenjeno, m_izvor = s.Izvor, m_korisnikMijenja = s.KorisnikMijenja,
            });
            // primljeno/postavke.txt: vrijeme prijema, plejer, ključ, vrijednost, izmijenjeno, izvor
            foreach (var r in Podaci.Procitaj("postavke"))
            {
                if (r.Length < 6 || r[1] != _plejerId.ToString()) continue;
                var izmijenjeno = Podaci.CitajVrijeme(r[4]);
                if (sve.TryGetValue(r[2], out var s) && s.m_izmijenjeno > izmijenjeno) continue;
                sve[r[2]] = new PostavkaDC { m_kljuc = r[2], m_vrijednost = r[3], m_izmijenjeno = izmijenjeno, m_izvor = r[5], m_korisnikMijenja = s?.m_korisnikMijenja ?? true };
            }
            postavke = sve.Values.ToList();
            return true;
        }

        public bool SetPostavke(List<PostavkaDC> postavke)
        {
            TraziPlejera();
            Podaci.ZapisiRedove("postavke", (postavke ?? new List<PostavkaDC>()).Select(s => new object[] { DateTime.Now, _plejerId, s.m_kljuc, s.m_vrijednost, s.m_izmijenjeno, s.m_izvor }));
            return true;
        }

        public bool SetStanje(List<PostavkaDC> stanje)
        {
            Podaci.ZapisiRedove("stanje", (stanje ?? new List<PostavkaDC>()).Select(s => new object[] { DateTime.Now, _plejerId, s.m_kljuc, s.m_vrijednost, s.m_izmijenjeno, s.m_izvor }));
            return true;
        }

        // ---------- liste ----------

        /// <summary>
        /// Lista plejera od sada; brisanje: fajlovi koje plejer ima a koji nisu njegovi ili im se
        /// MD5 razlikuje od serverovog.
        /// </summary>
        public bool NewSynchronize(out NewPlaylistDC playlistType1, out NewPlaylistDC playlistType2, out List<int> deleteFiles, List<NewTrackFileDC> existingFiles)
        {
            var p = TraziPlejera();
            var postoje = new Dictionary<int, string>();
            foreach (var f in existingFiles ?? new List<NewTrackFileDC>()) postoje[f.m_id] = f.m_md5;
            lock (_imaju) _imaju[_plejerId] = postoje;

            var baza = Podaci.Baza;
            var moji = new HashSet<int>(p.Lista?.SviFajlovi ?? Enumerable.Empty<int>());
            deleteFiles = postoje.Where(f => !moji.Contains(f.Key) || !baza.Fajlovi.TryGetValue(f.Key, out var fajl) || Opis(fajl).m_md5 != f.Value)
                .Select(f => f.Key).ToList();

            (playlistType1, playlistType2) = Raspored.Slozi(p.Lista, baza, DateTime.Now);
            return true;
        }

        public bool KanalGetPlaylist(int kanalId, DateTime odVremena, out NewPlaylistDC playlistType1, out NewPlaylistDC playlistType2)
        {
            TraziPlejera();
            var baza = Podaci.Baza;
            var k = baza.Kanali.FirstOrDefault(c => c.Id == kanalId);
            (playlistType1, playlistType2) = Raspored.Slozi(k?.Lista, baza, odVremena);
            return k != null;
        }

        public void UpdatePlayListDownloaded()
        {
            Podaci.Zapisi("liste", DateTime.Now, _plejerId, "preuzeta");
        }

        public void DeleteFilesSuccess(List<int> deleteFiles)
        {
            lock (_imaju) foreach (var id in deleteFiles ?? new List<int>()) Postoje.Remove(id);
            Podaci.Zapisi("brisanja", DateTime.Now, _plejerId, string.Join(",", deleteFiles ?? new List<int>()));
        }

        // ---------- fajlovi ----------

        /// <summary>Da li je sada (po satu servera) u prozoru preuzimanja fajlova plejera.</summary>
        public bool IsTimeForFiles()
        {
            var p = TraziPlejera();
            var sat = DateTime.Now.Hour;
            return sat >= p.FajloviOd && sat < p.FajloviDo;
        }

        public bool GetFileList(out List<NewTrackFileDC> list)
        {
            var p = TraziPlejera();
            var baza = Podaci.Baza;
            list = (p.Lista?.SviFajlovi ?? Enumerable.Empty<int>()).Where(baza.Fajlovi.ContainsKey).Select(id => Opis(baza.Fajlovi[id])).ToList();
            return true;
        }

        /// <summary>
        /// Sljedeći fajl plejerove liste koji plejer nema (po NewSynchronize) i koji u ovoj sesiji
        /// još nije preuzet; false i null kad takvog nema.
        /// </summary>
        public bool NewGetTrackFile(out NewTrackFileDC trackFile)
        {
            var p = TraziPlejera();
            var baza = Podaci.Baza;
            trackFile = null;
            foreach (var id in p.Lista?.SviFajlovi ?? Enumerable.Empty<int>())
            {
                if (!baza.Fajlovi.TryGetValue(id, out var f) || _zavrseni.Contains(id)) continue;
                var opis = Opis(f);
                string md5;
                lock (_imaju) Postoje.TryGetValue(id, out md5);
                if (md5 == opis.m_md5) continue;
                Postavi(f, false);
                trackFile = opis;
                return true;
            }
            _tekuci = null;
            return false;
        }

        public bool KanalGetTrackFile(int fileId, out NewTrackFileDC trackFile)
        {
            TraziPlejera();
            trackFile = null;
            if (!Podaci.Baza.Fajlovi.TryGetValue(fileId, out var f)) return false;
            Postavi(f, true);
            trackFile = Opis(f);
            return true;
        }

        void Postavi(Fajl f, bool kanalski)
        {
            _tekuci = f;
            _tekuciKanalski = kanalski;
            _sadrzaj = null;
            _poz = 0;
        }

        /// <summary>Opis fajla kako ga plejer prima: ime datoteke, veličina i MD5 šifrovanog sadržaja.</summary>
        static NewTrackFileDC Opis(Fajl f)
        {
            var (b, md5) = Sifra.Fajl(Path.Combine(Podaci.Folder, f.Datoteka));
            return new NewTrackFileDC { m_id = f.Id, m_name = Path.GetFileName(f.Datoteka), m_size = b.Length, m_fullPath = f.Datoteka, m_md5 = f.Md5 ?? md5 };
        }

        public void DownloadTrackFileDataStart()
        {
            if (_tekuci == null) throw new FaultException("Nije izabran fajl za preuzimanje");
            _sadrzaj = Sifra.Fajl(Path.Combine(Podaci.Folder, _tekuci.Datoteka)).Bajtovi;
            _poz = 0;
        }

        /// <summary>Sljedeći dio šifrovanog fajla, najviše chunkSize bajtova; prazan niz na kraju.</summary>
        public byte[] DownloadTrackFileData(int chunkSize)
        {
            if (_sadrzaj == null) throw new FaultException("Preuzimanje nije započeto");
            if (chunkSize <= 0) throw new FaultException("Neispravna veličina dijela: " + chunkSize);
            var n = Math.Min(chunkSize, _sadrzaj.Length - _poz);
            var dio = new byte[n];
            Array.Copy(_sadrzaj, _poz, dio, 0, n);
            _poz += n;
            return dio;
        }

        public void NewDownloadTrackFileDataFinish(bool ok, string error)
        {
            Zavrsi(ok, error);
        }

        public void KanalDownloadFinish()
        {
            Zavrsi(true, null);
        }

        void Zavrsi(bool ok, string greska)
        {
            if (_tekuci == null) return;
            Podaci.Zapisi("preuzimanja", DateTime.Now, _plejerId, _tekuci.Id, _tekuciKanalski ? "kanal" : "plejer", ok ? "ok" : "greska", greska);
            _zavrseni.Add(_tekuci.Id);
            if (ok) lock (_imaju) Postoje[_tekuci.Id] = Opis(_tekuci).m_md5;
            _tekuci = null;
            _sadrzaj = null;
        }

        public bool KanalGetNazivi(List<int> fileIds, out List<NewTrackFileDC> fajlovi)
        {
            TraziPlejera();
            var baza = Podaci.Baza;
            fajlovi = (fileIds ?? new List<int>()).Distinct().Where(baza.Fajlovi.ContainsKey).Select(id =>
            {
                var f = baza.Fajlovi[id];
                return new NewTrackFileDC { m_id = id, m_name = NazivPjesme.SaIzvodjacem(f.Naziv, f.Izvodjac, f.Izvodjac), m_fullPath = f.Datoteka };
            }).ToList();
            return true;
        }

        // ---------- ono što plejer šalje ----------

        public bool UpdateStatistics(List<StatisticsTrackDC> statisticsTracks)
        {
            TraziPlejera();
            Podaci.ZapisiRedove("statistika", (statisticsTracks ?? new List<StatisticsTrackDC>()).Select(s => new object[] { DateTime.Now, _plejerId, s.m_startTime, s.m_trackFileId, s.m_trackComment }));
            return true;
        }

        public bool KanalUpdateStatistics(List<KanalStatistikaDC> stavke)
        {
            TraziPlejera();
            Podaci.ZapisiRedove("kanal-statistika", (stavke ?? new List<KanalStatistikaDC>()).Select(s => new object[] { DateTime.Now, _plejerId, s.m_kanalId, s.m_startTime, s.m_trackFileId, s.m_uspjeh, s.m_mod, s.m_komentar }));
            return true;
        }

        public bool SetAkcije(List<AkcijaDC> akcije)
        {
            TraziPlejera();
            Podaci.ZapisiRedove("akcije", (akcije ?? new List<AkcijaDC>()).Select(a => new object[] { DateTime.Now, _plejerId, a.m_vrijeme, a.m_akcija, a.m_staro, a.m_novo, a.m_izvor, a.m_uspjeh, a.m_detalj }));
            return true;
        }

        // ---------- operacije koje plejer ne poziva ----------

        static NotSupportedException Ne() => new NotSupportedException("Player CMS zamjena: plejer ovu operaciju ne poziva");

        public bool GetPlayerId(out int playerId, string serialHdd) => throw Ne();
        public void AlivePlayer(DateTime dt) => throw Ne();
        public bool GetPlaylist(out List<int> deleteFiles, out PlaylistDC playlistType1, out PlaylistDC playlistType2) => throw Ne();
        public bool NewGetPlaylist(out List<int> deleteFiles, out NewPlaylistDC playlistType1, out NewPlaylistDC playlistType2) => throw Ne();
        public bool GetTrackFile(out TrackFileDC trackFile) => throw Ne();
        public void DownloadTrackFileDataFinish() => throw Ne();
        public bool GetExeFiles(out List<ExeFileDC> newExeFiles, string currentExeVersion) => throw Ne();
        public long PrepareExeFile(ExeFileDC exeFile) => throw Ne();
        public byte[] DownloadExeFileData() => throw Ne();
        public bool NewGetServerInfo(out int type, out string host, out string userName, out string password, out string remoteDir) => throw Ne();
        public string GetServerInfo(out string userName, out string password, out string remoteDir) => throw Ne();
        public bool ForceExitProcess() => throw Ne();
        public bool CanResetService() => throw Ne();
        public bool ExecuteCommand(out int id) => throw Ne();
        public bool StartExecuteCommand(out int id, out List<object> arg) => throw Ne();
        public void EndExecuteCommand(string result) => throw Ne();
        public bool GetBufferSize(out int size) => throw Ne();
        public bool SetBufferSize(int size) => throw Ne();
        public byte[] LinuxGetPlayList(int chunkSize, bool start) => throw Ne();
        public List<IPlayer> GetCallbackList() => throw Ne();
        public void TestCallback() => throw Ne();
    }
}
