/*
 * Stands in for the Player CMS server's SignalR hub, which players reach on port 8092 of the first
 * server in their settings. A player connects to /hub?plejer=<id>&verzija=<naziv/verzija> and
 * listens for the method "Promjena". POST /posalji with a text body sends that text with that
 * method to every connected player and answers how many players are connected.
 * Start: dotnet Servers.dll hub --urls http://127.0.0.1:8092
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;

public static class HubServer
{
    public const string Putanja = "/hub";
    public const string Metoda = "Promjena";

    public static void AddServices(IServiceCollection servisi) => servisi.AddSignalR();

    public static void Map(WebApplication app, IConfiguration o)
    {
        app.MapHub<PlejerHub>(Putanja);
        app.MapPost("/posalji", async (HttpRequest zahtjev, IHubContext<PlejerHub> hub) =>
        {
            using var citac = new StreamReader(zahtjev.Body);
            string tekst = await citac.ReadToEndAsync();
            await hub.Clients.All.SendAsync(Metoda, tekst);
            Console.WriteLine($"Poslano {PlejerHub.Spojeni.Count} plejeru(a): {tekst}");
            return Results.Text(PlejerHub.Spojeni.Count.ToString());
        });
    }
}

public sealed class PlejerHub : Hub
{
    /// <summary>Connection id to the player id and version from the query.</summary>
    public static readonly ConcurrentDictionary<string, string> Spojeni = new();

    public override Task OnConnectedAsync()
    {
        var upit = Context.GetHttpContext()?.Request.Query;
        string plejer = $"plejer {upit?["plejer"]} ({upit?["verzija"]})";
        Spojeni[Context.ConnectionId] = plejer;
        Console.WriteLine("Spojen " + plejer);
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? greska)
    {
        if (Spojeni.TryRemove(Context.ConnectionId, out string? plejer))
            Console.WriteLine("Odspojen " + plejer);
        return base.OnDisconnectedAsync(greska);
    }
}
