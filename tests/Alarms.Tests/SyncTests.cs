// Jobs 8 and 9: the player's sync with the Player CMS stand-in (stubs/PlayerServer, run by mono)
// on a data folder the test makes, and device mode.
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace Alarms.Tests;

public sealed class SyncTests
{
    [Fact]
    public void PlayerSyncsChannelsSettingsPlaylistsFilesAndReports()
    {
        using var server = new CmsServer();
        using var p = new PlayerProcess(1, "127.0.0.1:" + server.Port, ("STREAMHOST", "127.0.0.1:1")).Start();

        // Connected, with the server's channels, schedule, player name and the refused licence.
        PlayerProcess.Until(() => Veza(p).GetProperty("povezan").GetBoolean() && Kanali(p).Contains(-5) && Naziv(p) == "Prodavnica Test", 60, "connected with channels");
        Assert.Equal(new[] { 0, 11, 12, -5 }, Kanali(p));
        Assert.False(Veza(p).GetProperty("licencaVazi").GetBoolean());

        // A server setting is applied, a locked one refuses the web, a web change reaches the server.
        PlayerProcess.Until(() => p.State().GetProperty("jacina").GetInt32() == 40, 30, "server volume");
        Assert.Equal(403, p.Post("/api/mod", new { mod = "STREAM" }).status);
        Assert.Equal(200, p.Post("/api/jacina", new { jacina = 55 }).status);
        PlayerProcess.Until(() => server.Primljeno("postavke").Any(r => r[2] == "JACINA" && r[3] == "55"), 30, "web volume on the server");
        PlayerProcess.Until(() => server.Primljeno("akcije").Any(r => r[3] == "JACINA" && r[5] == "55"), 30, "audit action on the server");

        // The node's list plays its file from the cache, decryptable, with the server's MD5.
        PlayerProcess.Until(() => Kes(p).ContainsKey(101) && p.State().GetProperty("raspored").GetProperty("stavki").GetInt32() > 0, 60, "own list and file");
        Assert.Equal(server.Wav[101], Alarms.Cipher.Decrypt(File.ReadAllBytes(Path.Combine(p.Base, "podaci", "a.wav"))));
        Assert.Equal(Kes(p)[101], Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(Path.Combine(p.Base, "podaci", "a.wav")))));
        // A file whose MD5 does not match the server's is refused and not kept.
        PlayerProcess.Until(() => server.Primljeno("preuzimanja").Any(r => r[2] == "104" && r[4] == "greska"), 60, "refused file 104");
        Assert.False(Kes(p).ContainsKey(104));
        Assert.False(File.Exists(Path.Combine(p.Base, "podaci", "c.wav")));

        // The schedule plays the channel its period names, under that channel's list and files;
        // another channel then overrides it until the period ends.
        Assert.Equal(200, p.Post("/api/kanal", new { id = -5 }).status);
        PlayerProcess.Until(() => Kanal(p).GetProperty("svira").GetInt32() == 13 && Kes(p).ContainsKey(102)
            && p.State().GetProperty("raspored").GetProperty("lista").GetString() == "kanal 13", 60, "schedule channel with its list");
        using (var f = new Alarms.EncryptedFileStream(Path.Combine(p.Base, "podaci", "b.wav")))
        {
            var b = new byte[f.Duzina];
            Assert.Equal(b.Length, f.Read(b, 0, b.Length));
            Assert.Equal(server.Wav[102], b);
        }
        Assert.Equal(200, p.Post("/api/kanal", new { id = 11 }).status);
        Assert.Equal(11, Kanal(p).GetProperty("svira").GetInt32());
        Assert.Equal(server.KrajPerioda.ToString("HH:mm"), Kanal(p).GetProperty("sema").GetProperty("rucnoDo").GetString());
        PlayerProcess.Until(() => server.Primljeno("stanje").Any(r => r[2] == "KANAL" && r[3] == "11"), 30, "playing channel on the server");
        // The server locks the channel setting, its value unchanged: the override ends at once.
        server.Pisi(kanalZakljucan: true);
        Assert.Equal(200, p.Post("/api/sync", new { }).status);
        PlayerProcess.Until(() => Kanal(p).GetProperty("svira").GetInt32() == 13, 30, "override ended by the lock");

        // A due item (of the node's list or of a channel) is refused by the licence check; its
        // entry reaches the server as statistics and leaves the action log.
        string? pocetak = null;
        PlayerProcess.Until(() => (pocetak = server.Primljeno("statistika").Select(r => (r[2], r[4])).Concat(server.Primljeno("kanal-statistika").Select(r => (r[3], r[7])))
            .FirstOrDefault(s => s.Item2.Contains("bez vazece licence")).Item1) != null, 60, "refused item on the server");
        string ticks = DateTime.ParseExact(pocetak!, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture).Ticks + "|";
        string dnevnik = Path.Combine(p.Base, "konfig", "odsvirano.txt");
        PlayerProcess.Until(() => !File.Exists(dnevnik) || !File.ReadAllLines(dnevnik).Any(l => l.StartsWith(ticks)), 30, "entry gone from the action log");
        Assert.True(p.Stop());
    }

    [Fact]
    public void DeviceModeShowsCodeRefusalAndStreamChannels()
    {
        using var server = new CmsServer();
        using var p = new PlayerProcess(0, "127.0.0.1:" + server.Port, ("STREAMHOST", "127.0.0.1:1")).Start();
        PlayerProcess.Until(() => (p.State().GetProperty("plejer").GetProperty("stanjeUredjaja").GetString() ?? "").Contains("odbijen - uređaj nema licencu"), 60, "device refusal");
        string kod = p.State().GetProperty("plejer").GetProperty("kodUredjaja").GetString()!;
        Assert.Matches("^[0-9A-F]{6}$", kod);
        Assert.Contains(server.Primljeno("uredjaji"), r => r[1] == "registruj" && r[2].StartsWith(kod.ToLowerInvariant()));
        PlayerProcess.Until(() => Kanali(p).SequenceEqual(new[] { 12 }), 30, "stream channels of the device");

        // "Sync now" runs a pass at once; nothing else wakes one here, and by the clock the next is
        // a minute away.
        Thread.Sleep(3000);
        server.Pisi(drugiRadio: true);
        Assert.Equal(200, p.Post("/api/sync", new { }).status);
        PlayerProcess.Until(() => Kanali(p).SequenceEqual(new[] { 12, 14 }), 15, "new stream channel after sync now");
    }

    private static JsonElement Veza(PlayerProcess p) => p.State().GetProperty("veza");
    private static JsonElement Kanal(PlayerProcess p) => p.State().GetProperty("kanal");
    private static int[] Kanali(PlayerProcess p) => p.State().GetProperty("kanali").EnumerateArray().Select(k => k.GetProperty("id").GetInt32()).ToArray();
    private static string? Naziv(PlayerProcess p) => p.State().GetProperty("kanali")[0].GetProperty("naziv").GetString();

    /// <summary>The player's cache index (konfig/fajlovi.txt): id and MD5.</summary>
    private static Dictionary<int, string> Kes(PlayerProcess p)
    {
        string put = Path.Combine(p.Base, "konfig", "fajlovi.txt");
        return File.Exists(put) ? File.ReadAllLines(put).Select(l => l.Split('|')).ToDictionary(d => int.Parse(d[0]), d => d[2]) : new();
    }

    /// <summary>The Player CMS stand-in on a data folder of its own: podaci.xml and WAV files.</summary>
    private sealed class CmsServer : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("cms-test-").FullName;
        private readonly Process _proces;
        public int Port { get; } = PlayerProcess.FreePort();
        public Dictionary<int, byte[]> Wav { get; } = new() { [101] = Tonovi(2), [102] = Tonovi(34) };

        /// <summary>End of today's schedule period, which covers now and plays channel 13.</summary>
        public DateTime KrajPerioda { get; }

        private readonly int _dan, _od, _do;

        public CmsServer()
        {
            var sada = DateTime.Now;
            _dan = ((int)sada.DayOfWeek + 6) % 7 + 1;
            int min = sada.Hour * 60 + sada.Minute;
            _od = Math.Max(0, min - 60);
            _do = Math.Min(1440, min + 60);
            KrajPerioda = sada.Date.AddMinutes(_do);
            File.WriteAllBytes(Path.Combine(_folder, "a.wav"), Wav[101]);
            File.WriteAllBytes(Path.Combine(_folder, "b.wav"), Wav[102]);
            File.WriteAllBytes(Path.Combine(_folder, "c.wav"), Tonovi(1));
            Pisi();

            var izlaz = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
            string exe = Path.Combine(izlaz.FullName, "..", "..", "..", "..", "..", "stubs", "PlayerServer", "bin", izlaz.Parent!.Name, "net48", "PlayerServer.exe");
            var psi = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in new[] { exe, _folder, Port.ToString() }) psi.ArgumentList.Add(a);
            _proces = Process.Start(psi)!;
            _proces.OutputDataReceived += (_, _) => { };
            _proces.ErrorDataReceived += (_, _) => { };
            _proces.BeginOutputReadLine();
            _proces.BeginErrorReadLine();
            PlayerProcess.Until(() =>
            {
                try { using var t = new TcpClient("127.0.0.1", Port); return true; }
                catch (SocketException) { return !_proces.HasExited ? false : throw new InvalidOperationException("PlayerServer ended"); }
            }, 60, "PlayerServer");
        }

        /// <summary>Writes podaci.xml.</summary>
        public void Pisi(bool drugiRadio = false, bool kanalZakljucan = false) => File.WriteAllText(Path.Combine(_folder, "podaci.xml"), $"""
            <cms>
              <fajlovi>
                <fajl id="101" datoteka="a.wav" naziv="Ton A" />
                <fajl id="102" datoteka="b.wav" naziv="Ton B" />
                <fajl id="104" datoteka="c.wav" naziv="Ton C" md5="0123456789abcdef0123456789abcdef" />
              </fajlovi>
              <kanali>
                <kanal id="11" naziv="Muzika" redoslijed="1" status="1" podrazumijevani="true"><lista muzika="101" sati="1" /></kanal>
                <kanal id="12" naziv="Radio" redoslijed="2" status="1" stream="http://radio.local/stream" />
                <kanal id="13" naziv="Vikend" redoslijed="3" status="2"><lista muzika="102" sati="1" /></kanal>
                {(drugiRadio ? "<kanal id=\"14\" naziv=\"Radio 2\" redoslijed=\"4\" status=\"1\" stream=\"http://radio.local/drugi\" />" : "")}
              </kanali>
              <seme><sema id="5" naziv="Dan" status="1"><stavka dan="{_dan}" od="{_od}" do="{_do}" kanal="13" /></sema></seme>
              <plejeri>
                <plejer id="1" naziv="Prodavnica Test">
                  <lista muzika="101,104" sati="1" />
                  {(kanalZakljucan ? "<postavka kljuc=\"KANAL\" vrijednost=\"-5\" korisnikMijenja=\"false\" />" : "<postavka kljuc=\"KANAL\" vrijednost=\"0\" />")}
                  <postavka kljuc="JACINA" vrijednost="40" />
                  <postavka kljuc="MOD" vrijednost="FAJL" korisnikMijenja="false" />
                </plejer>
              </plejeri>
            </cms>
            """);

        /// <summary>Tab-separated lines the stand-in kept in primljeno/&lt;ime&gt;.txt.</summary>
        public List<string[]> Primljeno(string ime)
        {
            string put = Path.Combine(_folder, "primljeno", ime + ".txt");
            try { return File.Exists(put) ? File.ReadAllLines(put).Select(l => l.Split('\t')).ToList() : new(); }
            catch (IOException) { return new(); }
        }

        /// <summary>A mono 8 kHz 16-bit WAV of the given seconds.</summary>
        private static byte[] Tonovi(int sekundi)
        {
            int n = 16000 * sekundi;
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write("RIFF"u8); w.Write(36 + n); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
            w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(n);
            for (int i = 0; i < n / 2; i++) w.Write((short)(Math.Sin(i * 0.2 + sekundi) * 8000));
            return ms.ToArray();
        }

        public void Dispose()
        {
            if (!_proces.HasExited) { _proces.Kill(true); _proces.WaitForExit(10000); }
            try { Directory.Delete(_folder, true); } catch { }
        }
    }
}
