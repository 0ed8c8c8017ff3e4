// Jobs 7 and 10: stream channels and the hub push, the player against the Servers stand-in's
// radio and hub roles, each run as its own process.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace Alarms.Tests;

public sealed class HubStreamTests
{
    [Fact]
    public void HubMessageIsLoggedAndStartsASyncPass()
    {
        // The server's port takes connections and counts them: each sync pass tries to reach it.
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        int pokusaji = 0;
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    using var veza = await server.AcceptTcpClientAsync();
                    Interlocked.Increment(ref pokusaji);
                }
            }
            catch (Exception) { }
        });
        try
        {
            // The hub is on port 8092 of the first server.
            using var hub = StandIn.Start("hub", 8092);
            using var p = new PlayerProcess(7, "127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port).Start();
            PlayerProcess.Until(() => p.State().GetProperty("veza").GetProperty("hub").GetString() == "spojen", 60, "hub connected");

            // Connecting woke a pass too, so the count is taken once it has stopped growing.
            int prije = -1;
            PlayerProcess.Until(() =>
            {
                int n = Volatile.Read(ref pokusaji);
                bool isto = n > 0 && n == prije;
                prije = n;
                if (!isto) Thread.Sleep(3000);
                return isto;
            }, 90, "sync passes settled");

            hub.Post("/posalji", "nova lista");
            PlayerProcess.Until(() => p.Get("/api/log").body.Contains("Hub poruka: nova lista"), 30, "hub message in the log");
            PlayerProcess.Until(() => Volatile.Read(ref pokusaji) > prije, 15, "a sync pass after the hub message");
        }
        finally
        {
            server.Stop();
        }
    }

    [Fact]
    public void StreamChannelPlaysWithTitleLogsTracksAndBacksOffWhenRadioStops()
    {
        using var radio = StandIn.Start("radio", PlayerProcess.FreePort(), "--naslov-sekundi=3");
        using var p = StreamPlayer(radio, "STREAM");
        PlayerProcess.Until(() => Status(p).StartsWith("Radio test - stream svira: Probni 1 - Pjesma"), 60, "stream title in the state");
        PlayerProcess.Until(() => Regex.Matches(p.Get("/api/log").body, @"Stream Radio test cuje se, fajl 0, od [\d:]+: Probni 1 - Pjesma").Count >= 2, 30, "tracks heard in the log");

        radio.Dispose();
        PlayerProcess.Until(() => Status(p).StartsWith("Radio test - stream ne radi; novi pokusaj za "), 30, "back-off status");
        Assert.False(p.State().GetProperty("kanal").GetProperty("stream").GetBoolean());
        // In STREAM mode local playout stays paused while the stream is down.
        Assert.True(p.State().GetProperty("raspored").GetProperty("pauza").GetBoolean());
    }

    [Fact]
    public void HibridReleasesLocalPlayoutWhileStreamIsDown()
    {
        using var radio = StandIn.Start("radio", PlayerProcess.FreePort());
        using var p = StreamPlayer(radio, "HIBRID");
        PlayerProcess.Until(() => Status(p).StartsWith("Radio test - stream svira") && Pauza(p), 60, "stream playing, local playout paused");

        radio.Dispose();
        PlayerProcess.Until(() => Status(p).StartsWith("Radio test - stream ne radi, svira lokalna lista") && !Pauza(p), 30, "local playout released");
    }

    /// <summary>
    /// A player whose store holds what an earlier sync left: a server channel streaming a test
    /// channel's URL, and the server's mode. STREAMHOST sends the stream to the radio stand-in.
    /// </summary>
    private static PlayerProcess StreamPlayer(StandIn radio, string mod)
    {
        var p = new PlayerProcess(0, "", ("STREAMHOST", "127.0.0.1:" + radio.Port));
        try
        {
            Directory.CreateDirectory(Path.Combine(p.Base, "konfig"));
            File.WriteAllText(Path.Combine(p.Base, "konfig", "postavke.json"), JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["kanali"] = "700|Radio test|server|http://localhost:8000/probni1",
                ["stanje.MOD"] = mod,
            }));
            p.Start();
            Assert.Equal(200, p.Post("/api/kanal", new { id = 700 }).status);
            return p;
        }
        catch
        {
            p.Dispose();
            radio.Dispose();
            throw;
        }
    }

    private static string Status(PlayerProcess p) => p.State().GetProperty("kanal").GetProperty("status").GetString() ?? "";

    private static bool Pauza(PlayerProcess p) => p.State().GetProperty("raspored").GetProperty("pauza").GetBoolean();

    /// <summary>The Servers stand-in in one role, on 127.0.0.1.</summary>
    private sealed class StandIn : IDisposable
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
        private readonly Process _proces;
        public int Port { get; }

        private StandIn(Process proces, int port)
        {
            _proces = proces;
            Port = port;
        }

        public static StandIn Start(string uloga, int port, params string[] opcije)
        {
            // Built beside this project's output: bin/<configuration>/net10.0 in stubs/Servers.
            var izlaz = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
            string dll = Path.Combine(izlaz.FullName, "..", "..", "..", "..", "..", "stubs", "Servers", "bin", izlaz.Parent!.Name, izlaz.Name, "Servers.dll");
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in new[] { dll, uloga, "--urls", "http://127.0.0.1:" + port }.Concat(opcije))
                psi.ArgumentList.Add(a);
            var s = new StandIn(Process.Start(psi)!, port);
            // Kestrel says so once it listens; a port already taken ends the process instead.
            var slusa = new ManualResetEventSlim();
            s._proces.OutputDataReceived += (_, e) => { if (e.Data?.Contains("Now listening on") == true) slusa.Set(); };
            s._proces.ErrorDataReceived += (_, _) => { };
            s._proces.BeginOutputReadLine();
            s._proces.BeginErrorReadLine();
            try
            {
                PlayerProcess.Until(() => slusa.IsSet || (s._proces.HasExited ? throw new InvalidOperationException($"{uloga} stand-in ended (port {port} taken?)") : false), 60, uloga + " stand-in");
            }
            catch
            {
                s.Dispose();
                throw;
            }
            return s;
        }

        public void Post(string putanja, string tekst)
            => Http.PostAsync($"http://127.0.0.1:{Port}{putanja}", new StringContent(tekst, Encoding.UTF8, "text/plain")).Result.EnsureSuccessStatusCode();

        /// <summary>Ends the process at once, as a radio that goes off the air.</summary>
        public void Dispose()
        {
            if (_proces.HasExited) return;
            _proces.Kill(true);
            _proces.WaitForExit(10000);
        }
    }
}
