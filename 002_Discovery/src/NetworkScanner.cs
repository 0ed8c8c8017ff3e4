/*
 * Finds probe targets and reads each one's status page. DiscoverAddresses walks the active IPv4
 * interfaces and builds a list of neighbouring host addresses, leaving out this machine's own.
 * ScanPortsAsync pairs every such address with every distinct port and runs at most 96 probes at
 * once through FetchDeviceAsync. It hands each recognised device to a callback and reports
 * progress as probes finish. FetchDeviceAsync accepts a reply only if it is JSON with an object
 * "system" and a "device" property, and turns it into a Device with a readable label.
 */
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace Discovery;

internal static class NetworkScanner
{
    /// <summary>
    /// Rok, doubled, bounds a whole request.
    /// </summary>
    private static readonly TimeSpan Rok = TimeSpan.FromMilliseconds(900);

    private const int NajviseAdresaPoMrezi = 512;

    public static List<IPAddress> DiscoverAddresses(out HashSet<string> vlastite)
    {
        vlastite = [];
        // Host addresses are held as big-endian integers, so the set removes overlaps between
        // interfaces; it is capped at 2048 entries.
        HashSet<uint> prostor = [];
        foreach (NetworkInterface mreza in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (mreza.OperationalStatus != OperationalStatus.Up) continue;
            if (mreza.NetworkInterfaceType is NetworkInterfaceType.Loopback
                or NetworkInterfaceType.Tunnel) continue;

            foreach (UnicastIPAddressInformation addr in mreza.GetIPProperties().UnicastAddresses)
            {
                if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                String ip = addr.Address.ToString();
                // Link-local addresses are skipped, both as own addresses and as scan ranges.
                if (ip.StartsWith("169.254")) continue;
                vlastite.Add(ip);

                uint meni = UintIzAdrese(addr.Address);
                int prefiks = Math.Min(Math.Max(addr.IPv4Mask.GetAddressBytes().Sum(b => Convert.ToString(b, 2).Count(c => c == '1')), 24), 30);
                uint maska = prefiks == 0 ? 0u : (uint)(-1 << (32 - prefiks));
                uint mreža = meni & maska;
                uint broadcast = mreža | ~maska;

                // The bounds leave out the network and broadcast addresses.
                for (uint h = mreža + 1; h < broadcast && prostor.Count < 2048; h++)
                    prostor.Add(h);
            }
        }

        // An out parameter can't be captured by a lambda, hence the local copy.
        var poznate = vlastite;
        return prostor.Select(UintUAdresu).Where(i => !poznate.Contains(i.ToString())).OrderBy(UintIzAdrese).ToList();
    }

    public static async Task ScanPortsAsync(
        IEnumerable<int> portovi, Action<Device> nalaz,
        Action<int, int> napredak, CancellationToken CancelToken)
    {
        var kandidati = DiscoverAddresses(out _);
        var vrata = portovi.Distinct().ToList();

        int Total = kandidati.Count * vrata.Count;
        int gotovo = 0;

        using var Client = new HttpClient(new HttpClientHandler())
        { Timeout = Rok + Rok };

        // The loop waits here for a free slot before starting each probe, and every probe gives
        // its slot back in finally, so at most 96 run at once.
        using var brana = new SemaphoreSlim(96);
        var zadaci = new List<Task>();
        foreach (IPAddress ip in kandidati)
        foreach (int p in vrata)
        {
            // A cancelled scan still waits for the probes it started, since they use the client
            // and the slots.
            try { await brana.WaitAsync(CancelToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { await Task.WhenAll(zadaci).ConfigureAwait(false); throw; }
            zadaci.Add(Task.Run(async () =>
            {
                // Any failure, including timeouts and refused connections, just means no device at
                // that address and port.
                try
                {
                    var uredjaj = await FetchDeviceAsync(Client, ip, p, CancelToken).ConfigureAwait(false);
                    if (uredjaj != null) nalaz(uredjaj);
                }
                catch { }
                finally
                {
                    brana.Release();
                    // Interlocked is needed because probes finish concurrently on pool threads.
                    int odgovoreno = Interlocked.Increment(ref gotovo);
                    // Progress fires every 16 completions and on the last one. With 254 hosts and
                    // 2 ports (Total 508) that is 16, 32, …, 496, then 508. Both nalaz and
                    // napredak run on pool threads, not on the caller's thread.
                    if (odgovoreno % 16 == 0 || odgovoreno == Total)
                        napredak(odgovoreno, Total);
                }
            }, CancelToken));
        }
        // Returns only after every started probe has finished.
        await Task.WhenAll(zadaci).ConfigureAwait(false);
    }

    public static async Task<Device?> FetchDeviceAsync(
        HttpClient Http, IPAddress IpAddress, int port, CancellationToken CancelToken)
    {
        // osnova ends with a slash and becomes the device's Adresa.
        String osnova = $"http://{IpAddress}:{port}/";
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(CancelToken);
        cts.CancelAfter(Rok + Rok);   // ukupno, iza svih redirecta

        try
        {
            using var odgovor = await Http.GetAsync(osnova + "system/status",
                HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false);
            // Any non-success status means this is not a receiver.
            if (!odgovor.IsSuccessStatusCode) return null;

            String tekst = await odgovor.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Replies longer than 200,000 characters are dropped before parsing.
            if (tekst.Length > 200_000) return null;

            using var dokument = JsonDocument.Parse(tekst);
            var glava = dokument.RootElement;
            // The reply must be an object holding an object "system" and a "device" member of any
            // kind; anything else is ignored.
            if (glava.ValueKind != JsonValueKind.Object
                || !glava.TryGetProperty("system", out var sys)
                || sys.ValueKind != JsonValueKind.Object
                || !glava.TryGetProperty("device", out _)) return null;

            string ime = ProcitajString(sys, "icecast_name");
            string proizvodac = ProcitajString(sys, "icecast_manufacturer");
            string model = ProcitajString(sys, "icecast_model");
            string lokacija = ProcitajString(sys, "icecast_location");
            // A missing or non-integer num_presets counts as 0.
            int kolicina = sys.TryGetProperty("num_presets", out var np) && np.ValueKind == JsonValueKind.Number && np.TryGetInt32(out int n) ? n : 0;

            var dijelovi = new List<string>();
            // An empty or blank name falls back to the IP text.
            dijelovi.Add(String.IsNullOrWhiteSpace(ime) ? IpAddress.ToString() : ime);
            // When both values are empty this is "" and is filtered out by the join below.
            dijelovi.Add((proizvodac + " " + model).Trim());
            // The preset count takes precedence, so the location shows only when there are no
            // presets.
            if (kolicina > 0) dijelovi.Add("stanica: " + kolicina);
            else if (lokacija.Length > 0) dijelovi.Add("postav: " + lokacija);

            string naziv = string.Join("   ·   ", dijelovi.Where(s => s.Length > 0))
                + "   —   " + IpAddress + (port == 8090 ? "" : $":{port}");

            return new Device { Adresa = osnova, DisplayName = naziv, IpText = IpAddress.ToString() };
        }
        catch (JsonException) { return null; }
    }

    private static string ProcitajString(JsonElement o, string ključ)
    {
        // Missing or non-string values read as "".
        if (!o.TryGetProperty(ključ, out var el) || el.ValueKind != JsonValueKind.String) return "";
        return el.GetString() ?? "";
    }

    private static uint UintIzAdrese(IPAddress a)
    {
        byte[] o = a.GetAddressBytes();
        return ((uint)o[0] << 24) | ((uint)o[1] << 16) | ((uint)o[2] << 8) | o[3];
    }

    /// <summary>
    /// Reverses UintIzAdrese, so 0xC0A80125 gives back 192.168.1.37.
    /// </summary>
    private static IPAddress UintUAdresu(uint u) =>
        new([(byte)(u >> 24), (byte)(u >> 16), (byte)(u >> 8), (byte)u]);
}
