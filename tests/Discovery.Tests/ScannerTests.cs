using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Discovery.Tests;

// The window's scanner and options code, loaded from Discovery.exe; only 127.0.0.1 is contacted.
public class ScannerTests
{
    /// <summary>
    /// With three presets the label ends in the station count ("stanica: 3"); with zero it ends in
    /// the location given by --location ("postav: Prizemlje").
    /// </summary>
    [Theory]
    [InlineData("--presets=3", "Sala 2   ·   Acme R2   ·   stanica: 3")]
    [InlineData("--presets=0", "Sala 2   ·   Acme R2   ·   postav: Prizemlje")]
    public async Task FetchDevice_BuildsLabel_FromReceiverStatus(string stanice, string oznaka)
    {
        int port = Okolina.SlobodanPort();
        using var prijemnik = Okolina.Prijemnik(port, "--name=Sala 2", "--manufacturer=Acme", "--model=R2", "--location=Prizemlje", stanice);
        try
        {
            using var http = new HttpClient();
            Device? d = await NetworkScanner.FetchDeviceAsync(http, IPAddress.Loopback, port, CancellationToken.None);

            Assert.NotNull(d);
            // DisplayName is the label, the "   —   " separator and ip:port; Adresa is the http
            // URL with a trailing slash.
            Assert.Equal(oznaka + "   —   127.0.0.1:" + port, d!.DisplayName);
            Assert.Equal($"http://127.0.0.1:{port}/", d.Adresa);
        }
        finally
        {
            prijemnik.Kill(true);
        }
    }

    /// <summary>
    /// An HTML page and JSON with a device but no system section must both give null.
    /// </summary>
    [Theory]
    [InlineData("<html><title>nije prijemnik</title></html>")]
    [InlineData("{\"device\":{}}")]
    public async Task FetchDevice_NoDevice_ForOtherAnswers(string tijelo)
    {
        int port = Okolina.SlobodanPort();
        using var server = Odgovara(port, tijelo);
        using var http = new HttpClient();

        Assert.Null(await NetworkScanner.FetchDeviceAsync(http, IPAddress.Loopback, port, CancellationToken.None));
    }

    [Fact]
    public async Task FetchDevice_PresetCountThatIsNoNumber_CountsAsZero()
    {
        int port = Okolina.SlobodanPort();
        // num_presets arrives as a JSON string rather than a number, so it counts as zero; with no
        // other fields the label is only the icecast_name "Sala".
        using var server = Odgovara(port, "{\"system\":{\"icecast_name\":\"Sala\",\"num_presets\":\"3\"},\"device\":{}}");
        using var http = new HttpClient();

        Device? d = await NetworkScanner.FetchDeviceAsync(http, IPAddress.Loopback, port, CancellationToken.None);
        Assert.Equal("Sala   —   127.0.0.1:" + port, d?.DisplayName);
    }

    // Answers one request on 127.0.0.1:port with the given body.
    private static HttpListener Odgovara(int port, string tijelo)
    {
        // Disposing the returned listener ends it; only the first request gets an answer, written
        // by a background task that is never awaited.
        var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        _ = Task.Run(async () =>
        {
            var ctx = await server.GetContextAsync();
            byte[] b = Encoding.UTF8.GetBytes(tijelo);
            await ctx.Response.OutputStream.WriteAsync(b);
            ctx.Response.Close();
        });
        return server;
    }

    [Fact]
    public void DiscoverAddresses_LeavesOutOwnAddresses()
    {
        var kandidati = NetworkScanner.DiscoverAddresses(out HashSet<string> vlastite).Select(a => a.ToString()).ToList();

        // Rebuilds the machine's own addresses: IPv4 on interfaces that are up and not loopback,
        // without link-local 169.254 addresses.
        var adrese = NetworkInterface.GetAllNetworkInterfaces()
            .Where(m => m.OperationalStatus == OperationalStatus.Up && m.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(m => m.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !a.ToString().StartsWith("169.254"))
            .Select(a => a.ToString());
        foreach (string a in adrese)
        {
            // Each such address must be reported as the machine's own and must not appear among
            // the scan candidates.
            Assert.Contains(a, vlastite);
            Assert.DoesNotContain(a, kandidati);
        }
        Assert.Empty(kandidati.Intersect(vlastite));
    }

    [Fact]
    public void LaunchOptions_PortFromSettings_8090OnBadOne()
    {
        string folder = Okolina.NoviFolder();
        string xml = Path.Combine(folder, "A6Dynamicradio.xml");
        try
        {
            File.WriteAllText(xml, "<A6Dynamicradio port=\"9123\" />");
            Assert.Equal(9123, LaunchOptions.ParseArgs(["--folder=" + folder]).Port);

            // 70000 is above the highest TCP port, 65535, so the default 8090 is used.
            File.WriteAllText(xml, "<A6Dynamicradio port=\"70000\" />");
            Assert.Equal(8090, LaunchOptions.ParseArgs(["--folder=" + folder]).Port);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
