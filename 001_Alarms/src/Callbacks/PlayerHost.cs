/*
 * The player's start: the concrete host for a plain machine. Main takes the base folder from
 * --folder= (default: the program's folder), brings the player and its web page up through
 * InitializeFolders, lets the web page start and stop the player, and on SIGTERM or Ctrl+C stops
 * the player and the web server.
 */
using System.Runtime.InteropServices;
using Alarms;

namespace Callbacks;

public sealed class PlayerHost : DeviceHostBase
{
    public PlayerHost(string baza) : base(baza) { }

    public override string Naziv => "Alarms";
    public override string SerijskiBroj => Environment.MachineName;

    public static void Main(string[] args)
    {
        string baza = args.FirstOrDefault(a => a.StartsWith("--folder=", StringComparison.Ordinal))?["--folder=".Length..]
            ?? AppContext.BaseDirectory;
        var host = new PlayerHost(baza);
        WebControlServer.PokreniPlejer = () => Alarms.Application.Start(host);
        WebControlServer.ZaustaviPlejer = Alarms.Application.Stop;
        using var kraj = new ManualResetEventSlim();
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; kraj.Set(); });
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; kraj.Set(); });
        host.InitializeFolders();
        kraj.Wait();
        Alarms.Application.Stop();
        WebControlServer.StopServer();
    }
}
