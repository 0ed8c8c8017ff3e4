using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace Discovery.Tests;

// Paths of the built programs, free ports, temp folders and processes the tests start.
internal static class Okolina
{
    public static readonly string Korijen = NadjiKorijen();
    // Debug or Release, as this test assembly was built.
    private static readonly string Konfiguracija = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/')).Parent!.Name;
    /// <summary>
    /// Both program paths use the tests' configuration, so a Release test run looks for Release
    /// builds.
    /// </summary>
    public static readonly string DiscoveryExe = Path.Combine(Korijen, "002_Discovery", "bin", Konfiguracija, "net48", "Discovery.exe");
    public static readonly string ServersDll = Path.Combine(Korijen, "stubs", "Servers", "bin", Konfiguracija, "net10.0", "Servers.dll");

    // Discovery.exe asks for the net48 package's System.Text.Json (10.0.0.x); .NET 10 has its own.
    [ModuleInitializer]
    internal static void Json() => AssemblyLoadContext.Default.Resolving += (_, ime) =>
        ime.Name == "System.Text.Json" ? typeof(System.Text.Json.JsonDocument).Assembly : null;

    /// <summary>
    /// Walks up from the output folder until it reaches the folder that holds Alarms.sln.
    /// </summary>
    private static string NadjiKorijen()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "Alarms.sln"))) d = d.Parent!;
        return d.FullName;
    }

    public static int SlobodanPort()
    {
        // Port 0 lets the OS pick a free port; the listener is stopped at once so the caller can
        // bind that port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    public static string NoviFolder()
    {
        // The GUID in "N" form (32 hex digits, no hyphens) gives each call its own folder name.
        string f = Path.Combine(Path.GetTempPath(), "disc-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(f);
        return f;
    }

    public static Process Pokreni(string program, IEnumerable<string> argumenti, string? home = null)
    {
        var psi = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in argumenti) psi.ArgumentList.Add(a);
        // With HOME replaced and the XDG variables removed, per-user files fall back under the
        // given home, which is where WindowTests reads them.
        if (home != null)
        {
            psi.Environment["HOME"] = home;
            psi.Environment.Remove("XDG_CONFIG_HOME");
            psi.Environment.Remove("XDG_DATA_HOME");
        }
        var p = Process.Start(psi)!;
        // Empty handlers with asynchronous reading keep the redirected pipes drained, so the child
        // does not stall on a full output buffer.
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    // Runs the window as users do, under a virtual X server, and waits for it to end.
    public static void Prozor(string home, params string[] argumenti)
    {
        using var p = Pokreni("xvfb-run", new[] { "-a", "mono", DiscoveryExe }.Concat(argumenti), home);
        // The window gets 120 seconds; on timeout the whole tree (xvfb-run, X server, mono) is
        // killed and the arguments go into the exception.
        if (!p.WaitForExit(120_000))
        {
            p.Kill(true);
            throw new TimeoutException("Discovery.exe nije završio: " + string.Join(" ", argumenti));
        }
    }

    // The receiver stand-in on 127.0.0.1:port, returned once it answers.
    public static Process Prijemnik(int port, params string[] opcije)
    {
        // Extra options such as --name or --presets are appended after the listen URL.
        var p = Pokreni("dotnet", new[] { ServersDll, "receiver", "--urls", $"http://127.0.0.1:{port}" }.Concat(opcije));
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        var rok = DateTime.UtcNow.AddSeconds(60);
        // Polls /system/status for up to 60 seconds with a 2-second limit per request, pausing 200
        // ms after each failed connection.
        while (DateTime.UtcNow < rok)
        {
            try
            {
                if (http.GetAsync($"http://127.0.0.1:{port}/system/status").Result.IsSuccessStatusCode) return p;
            }
            catch (Exception) { Thread.Sleep(200); }
        }
        p.Kill(true);
        throw new TimeoutException("Prijemnik se nije javio");
    }
}
