/*
 * Keeps a thread-safe in-memory map of track ids to names, backed by an append-only text file, and
 * opens a duplex WCF connection to the playback server. TrackNameCache.Load must run first,
 * because it sets the file path that SaveNames needs. Callers use FilterMissing to find the ids
 * still to fetch, then SaveNames to record what came back. PlayerClient builds its own binding,
 * opens one channel per Connect and closes it in Dispose.
 */
using ha;
using Aria.Player;
using System.ServiceModel;
using System.Security.Cryptography;

namespace Alarms
{
    internal static class TrackNameCache
    {
        private static readonly object _brava = new ();
        private static readonly Dictionary<int, string> _nazivi = new ();
        private static string ? _putanja;

        public static void Load (string folder)
        {
            _putanja = Path.Combine (folder, Messages.dE ());
            lock (_brava)
            {
                _nazivi.Clear();
                try
                {
                    if (File.Exists (_putanja))
                        foreach (string s in File.ReadLines (_putanja))
                        {
                            // Each line splits at its first '|'. The check t > 0 rejects lines
                            // with no id, and a later line for the same id overwrites an earlier
                            // one, so '12|Song' gives key 12 and name 'Song'.
                            int t = s.IndexOf ('|');
                            if (t > 0 && int.TryParse (s.AsSpan (0, t), out int u))
                                _nazivi[u] = s[ (t + 1)..];
                        }
                }
                catch (Exception e)
                {
                    // A read error is logged and leaves in the cache whatever lines were parsed
                    // before it.
                    Log.LogError (Messages.de () + e.Message);
                }
            }
        }
        public static string ? GetName (int id) // null ako nema u kešu (treba dohvat)
        {
            string ? n;
            lock (_brava) { _nazivi.TryGetValue (id, out n); }
            // A missing entry and a blank name both return null; any other name is passed through
            // NazivPjesme.Ocisti.
            return string.IsNullOrWhiteSpace (n) ? null : CleanTitle (n);
        }
        public static string CleanTitle (string naziv) => NazivPjesme.Ocisti (naziv);
        public static List<int> FilterMissing (IEnumerable<int> ids)
        {
            lock (_brava)
                return ids.Where (id => id > 0 && !_nazivi.ContainsKey (id)).Distinct().ToList();
        }
        public static void SaveNames (IEnumerable<int> ids, IEnumerable<(int Id, string Naziv)> dobijeni)
        {
            // Until Load has set the path, nothing is stored, not even in memory.
            if (_putanja == null) return;
            List<string> novi = new();
            lock (_brava)
            {
                // If the server returned an id twice, only its first name is kept.
                var mapa = dobijeni.GroupBy (d => d.Id).ToDictionary (g => g.Key, g => g.First().Naziv ?? Messages.L());
                foreach (int id in ids.Distinct())
                {
                    // Ids already cached are skipped, so the file only gains lines for new ids.
                    if (_nazivi.ContainsKey (id)) continue;
                    // Ids the server did not answer still get an entry, so FilterMissing stops
                    // returning them. Line breaks are replaced so that each entry stays a single
                    // file line.
                    string naziv = (mapa.TryGetValue (id, out var n) ? n : Messages.L()).Replace ('\n', ' ').Replace ('\r', ' ');
                    _nazivi[id] = naziv;
                    novi.Add ($"{id}{Messages.l()}{naziv}");
                }
                // The in-memory map is updated even when appending fails, so those names last only
                // until the next Load.
                try { if (novi.Count > 0) File.AppendAllLines (_putanja, novi); }
                catch (Exception e) { Log.LogError (Messages.dF () + e.Message); }
            }
        }
    }
}

namespace Callbacks
{
    internal sealed class PlayerCallback : IPlayerCallback
    {
        public void Result (string b) { }
    }
}
namespace Alarms
{
    internal sealed class PlayerClient : IDisposable
    {
        private DuplexChannelFactory < IPlayer >? _factory;
        private IClientChannel? _channel;
        public IPlayer Proxy { get; private set; } = null!;
        public static NetTcpBinding CreateBinding ()
        {
            // A ReceiveTimeout of 1439 minutes is 23 h 59 min.
            var b = new NetTcpBinding (SecurityMode.None)
            {
                Name = Messages.df (),
                CloseTimeout = TimeSpan.FromMinutes (1), OpenTimeout = TimeSpan.FromSeconds (20),
                ReceiveTimeout = TimeSpan.FromMinutes (1439), SendTimeout = TimeSpan.FromMinutes (2),
                TransferMode = TransferMode.Buffered, MaxBufferPoolSize = 512 * 1024,
                MaxBufferSize = int.MaxValue, MaxReceivedMessageSize = int.MaxValue
            };
            // The reader quotas allow strings of 8,000,000 characters and arrays of 10,000,000
            // elements.
            b.ReaderQuotas.MaxStringContentLength = 8 * 1000 * 1000;
            b.ReaderQuotas.MaxArrayLength = 10 * 1000 * 1000;
            return b;
        }

        public string ? Adresa { get; private set; }

        public void Connect (string host, int port)
        {
            Adresa = $"{host}{Messages.bq()}{port}";
            var addr = new EndpointAddress ($"{Messages.dG()}{host}{Messages.bq()}{port}{Messages.dg()}");
            // Callback messages from the server go to PlayerCallback, whose Result ignores them.
            _factory = new DuplexChannelFactory < IPlayer >(new InstanceContext (new Callbacks.PlayerCallback()), CreateBinding(), addr);
            Proxy = _factory.CreateChannel();
            // The proxy is also the channel object, and casting it gives the Open/Close handle
            // that Stanje and Dispose use.
            _channel = (IClientChannel)Proxy;
            _channel.Open();
        }
        /// <summary>
        /// Reports Closed if Connect has never run.
        /// </summary>
        public CommunicationState Stanje => _channel?.State ?? CommunicationState.Closed;
        public void Dispose()
        {
            // A graceful close waits at most 5 seconds. If it throws, Abort tears the channel down
            // and any further error is swallowed, so Dispose never throws.
            try { _channel?.Close (TimeSpan.FromSeconds (5)); }
            catch { try { _channel?.Abort(); } catch { } }
            try { _factory?.Close (TimeSpan.FromSeconds (5)); }
            catch { try { _factory?.Abort(); } catch { } }
        }
        /// <summary>
        /// Returns the lowercase hex of the MD5 digest, which is 32 characters for any input.
        /// </summary>
        public static string ComputeHash (byte[] data) => Convert.ToHexString (MD5.HashData (data)).ToLowerInvariant();
    }
}
