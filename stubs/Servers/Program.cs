/*
 * Stands in for servers the player talks to that can't be had here, one role per run:
 *   hub   — the Player CMS server's SignalR hub (see Hub.cs);
 *   radio — an internet radio with ICY titles for the built-in test channels (see Radio.cs).
 * Start: dotnet Servers.dll <role> --urls http://127.0.0.1:<port> [role options]
 */
if (args.Length == 0)
{
    Console.Error.WriteLine("Upotreba: Servers <hub|radio> --urls http://127.0.0.1:<port> [opcije]");
    return 2;
}
string uloga = args[0];
var builder = WebApplication.CreateBuilder(args[1..]);
if (uloga == "hub") HubServer.AddServices(builder.Services);
var app = builder.Build();
IConfiguration opcije = app.Configuration;

switch (uloga)
{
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
