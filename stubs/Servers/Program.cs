/*
 * Stands in for servers the product talks to that can't be had here, one role per run:
 *   hub   — the Player CMS server's SignalR hub (see Hub.cs);
 *   radio — an internet radio with ICY titles for the built-in test channels (see Radio.cs);
 *   receiver — a LAN receiver the window's scan finds: GET /system/status answers JSON with an
 *              object "system" (icecast_name, icecast_manufacturer, icecast_model,
 *              icecast_location, num_presets, from the options) and a "device" member; GET /
 *              answers a small HTML page titled with the receiver's name.
 * Start: dotnet Servers.dll <role> --urls http://127.0.0.1:<port> [role options]
 *   receiver options: --name= --manufacturer= --model= --location= --presets=<count>
 */
using System.Net;

if (args.Length == 0)
{
    Console.Error.WriteLine("Upotreba: Servers <hub|radio|receiver> --urls http://127.0.0.1:<port> [opcije]");
    return 2;
}
string uloga = args[0];
var builder = WebApplication.CreateBuilder(args[1..]);
if (uloga == "hub") HubServer.AddServices(builder.Services);
var app = builder.Build();
IConfiguration opcije = app.Configuration;

switch (uloga)
{
    case "receiver":
        Prijemnik(app, opcije);
        break;
    case "hub":
        HubServer.Map(app, opcije);
        break;
    case "radio":
        Radio.Map(app, opcije);
        break;
    default:
        Console.Error.WriteLine("Nepoznata uloga: " + uloga);
        return 2;
}
app.Run();
return 0;

static void Prijemnik(WebApplication app, IConfiguration o)
{
    string ime = o["name"] ?? "Prijemnik";
    app.MapGet("/system/status", (HttpContext ctx) => Results.Json(new
    {
        system = new
        {
            icecast_name = ime,
            icecast_manufacturer = o["manufacturer"] ?? "",
            icecast_model = o["model"] ?? "",
            icecast_location = o["location"] ?? "",
            num_presets = int.TryParse(o["presets"], out int n) ? n : 0,
        },
        device = new
        {
            address = ctx.Connection.LocalIpAddress?.ToString(),
            port = ctx.Connection.LocalPort,
        },
    }));
    app.MapGet("/", () => Results.Content(
        $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(ime)}</title></head>"
        + $"<body><h1>{WebUtility.HtmlEncode(ime)}</h1><p>{WebUtility.HtmlEncode((o["manufacturer"] + " " + o["model"]).Trim())}</p>"
        + $"<p>{WebUtility.HtmlEncode(o["location"] ?? "")}</p></body></html>", "text/html; charset=utf-8"));
}
