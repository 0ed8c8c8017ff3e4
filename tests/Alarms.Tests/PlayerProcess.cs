// Test helper: a player process on a base folder made by the test, with its own web port.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Alarms.Tests;

public sealed class PlayerProcess : IDisposable
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private Process? _proces;
    public string Base { get; } = Directory.CreateTempSubdirectory("alarms-test-").FullName;
    public int Port { get; } = FreePort();
    public string Url => $"http://127.0.0.1:{Port}";

    /// <summary>Writes the settings file; extra holds further root attributes (STREAMHOST, ...).</summary>
    public PlayerProcess(int plejer = 0, string serveri = "", params (string ime, string vrijednost)[] extra)
    {
        var root = new System.Xml.Linq.XElement("postavke",
            new System.Xml.Linq.XAttribute("plejer", plejer), new System.Xml.Linq.XAttribute("serveri", serveri),
            new System.Xml.Linq.XAttribute("port", Port));
        foreach (var (ime, vrijednost) in extra) root.SetAttributeValue(ime, vrijednost);
        root.Save(Path.Combine(Base, "A6Dynamicradio.xml"));
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    /// <summary>Starts the player as its users do and waits until the state answers.</summary>
    public PlayerProcess Start()
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Alarms.dll"));
        psi.ArgumentList.Add("--folder=" + Base);
        _proces = Process.Start(psi)!;
        _proces.OutputDataReceived += (_, _) => { };
        _proces.ErrorDataReceived += (_, _) => { };
        _proces.BeginOutputReadLine();
        _proces.BeginErrorReadLine();
        Until(() => { try { return Http.GetAsync(Url + "/api/stanje").Result.IsSuccessStatusCode; } catch { return false; } }, 60, "state URL");
        return this;
    }

    public JsonElement State() => JsonDocument.Parse(Get("/api/stanje").body).RootElement;

    public (int status, string body) Get(string path)
    {
        var r = Http.GetAsync(Url + path).Result;
        return ((int)r.StatusCode, r.Content.ReadAsStringAsync().Result);
    }

    public (int status, string body) Post(string path, object body)
    {
        var r = Http.PostAsync(Url + path, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")).Result;
        return ((int)r.StatusCode, r.Content.ReadAsStringAsync().Result);
    }

    /// <summary>Polls until the condition holds; fails the test with what it waited for.</summary>
    public static void Until(Func<bool> uslov, int sekundi, string sta)
    {
        var kraj = DateTime.UtcNow.AddSeconds(sekundi);
        while (!uslov())
        {
            if (DateTime.UtcNow > kraj) throw new TimeoutException("waited for " + sta);
            Thread.Sleep(250);
        }
    }

    /// <summary>Stops the player with SIGTERM, as a service manager does; true when it ended by itself.</summary>
    public bool Stop()
    {
        if (_proces == null || _proces.HasExited) return true;
        Process.Start("kill", "-TERM " + _proces.Id)!.WaitForExit();
        bool sam = _proces.WaitForExit(20000);
        if (!sam) _proces.Kill(true);
        return sam;
    }

    public void Dispose()
    {
        Stop();
        try { Directory.Delete(Base, true); } catch { }
    }
}
