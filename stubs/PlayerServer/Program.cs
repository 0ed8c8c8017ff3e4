// Stands in for the Player CMS server: start, host and stop.
// Start: mono bin/Debug/net48/PlayerServer.exe <data folder> <port>   (e.g. sample 18653)
// Listens on net.tcp://127.0.0.1:<port>/Aria/Player: NetTcpBinding(SecurityMode.None), duplex,
// one service instance per session. Data: <data folder>/podaci.xml (format in the comment at its
// top) and the audio files it names; what the players send is appended to tab-separated lines in
// <data folder>/primljeno/*.txt. Stops on Ctrl+C or SIGTERM.
using System;
using System.ServiceModel;
using System.Threading;
using Aria.Player;

namespace PlayerServer
{
    static class Program
    {
        /// <summary>Putanja servisa na koju se plejer spaja: net.tcp://host:port/Aria/Player.</summary>
        public const string Putanja = "/Aria/Player";

        static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[1], out int port))
            {
                Console.Error.WriteLine("Upotreba: mono PlayerServer.exe <folder s podacima> <port>");
                return 2;
            }

            Podaci.Folder = System.IO.Path.GetFullPath(args[0]);
            Podaci.Ucitaj();

            var b = new NetTcpBinding(SecurityMode.None)
            {
                TransferMode = TransferMode.Buffered,
                MaxBufferSize = int.MaxValue,
                MaxReceivedMessageSize = int.MaxValue,
                ReceiveTimeout = TimeSpan.FromMinutes(1439),
                SendTimeout = TimeSpan.FromMinutes(2)
            };
            b.ReaderQuotas.MaxStringContentLength = 8 * 1000 * 1000;
            b.ReaderQuotas.MaxArrayLength = 10 * 1000 * 1000;

            var adresa = $"net.tcp://127.0.0.1:{port}{Putanja}";
            var host = new ServiceHost(typeof(PlayerServis));
            host.AddServiceEndpoint(typeof(IPlayer), b, adresa);
            host.Description.Behaviors.Add(new Greske());
            host.Open();
            Console.WriteLine($"Player CMS zamjena sluša na {adresa}, podaci: {Podaci.Folder}");

            var kraj = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; kraj.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => kraj.Set();
            kraj.WaitOne();
            try { host.Close(TimeSpan.FromSeconds(2)); } catch { host.Abort(); }
            return 0;
        }
    }
}
