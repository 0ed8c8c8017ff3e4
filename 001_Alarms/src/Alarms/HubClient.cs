/*
 * Keeps one SignalR connection to the first listed server alive in a background loop and passes
 * every server message to Promjena subscribers. Each pass rebuilds the hub URL from the player id
 * and server list. When that URL changes, the pass replaces the connection, and it starts the
 * connection whenever it is disconnected. Status text goes to Stanje, which both the loop and the
 * connection callbacks write.
 */
using Microsoft.AspNetCore.SignalR.Client;

namespace Alarms;

public static class HubClient
{
    public const int Port = 8092;

    public static event Action<string>? Promjena;

    private sealed class RetryPolicy : IRetryPolicy
    {
        /// <summary>
        /// It never returns null, so automatic reconnect never gives up. The delay is 2 s plus 5 s
        /// per earlier attempt, capped at 60 s: counts 0, 1 and 2 give 2, 7 and 12 s, and from
        /// count 12 on it stays at 60 s.
        /// </summary>
        public TimeSpan? NextRetryDelay(RetryContext r)
            => TimeSpan.FromSeconds(Math.Min(60, 2 + r.PreviousRetryCount * 5));
    }

    /// <summary>Nakon 3 s spaja se na SignalR hub servera i javlja promjene preko <see cref="Promjena"/>; reconnect automatski.</summary>
    internal static async Task RunAsync(CancellationToken token)
    {
        // The continuation swallows the cancellation, so a stop during the first wait falls
        // through to the loop condition and exits.
        await Task.Delay(3000, token).ContinueWith(_ => { });

        // veza is the current connection, adresa is the URL it was built for, and neuspjeha counts
        // consecutive failed passes for the back-off below.
        HubConnection? veza = null;
        string? adresa = null;
        var neuspjeha = 0;
        while (!token.IsCancellationRequested)
        {
            try
            {
                var postavke = Application.Platforma.GetSettings();
                string? novaAdresa = postavke.PlayerId > 0 && postavke.Serveri.Count > 0
                    ? $"{Messages.Gc()}{postavke.Serveri[0].Item1}{Messages.bq()}{Port}{Messages.GP()}{postavke.PlayerId}{Messages.Gp()}{Uri.EscapeDataString(Application.Platforma.Naziv + Messages.az() + Application.Platforma.Verzija)}"
                    : null;
                // A changed or now-null URL disposes the old connection, so the branch below
                // builds a fresh one for the new address.
                if (novaAdresa != adresa && veza != null) try { await veza.DisposeAsync(); } catch { }
                if (novaAdresa != adresa) veza = null;
                adresa = novaAdresa;
                if (adresa == null) Stanje = Messages.GQ();
                else if (veza == null || veza.State == HubConnectionState.Disconnected)
                {
                    // Handlers are attached only when a connection object is created, so
                    // restarting a disconnected one never registers them twice.
                    if (veza == null)
                    {
                        veza = new HubConnectionBuilder()
                            .WithUrl(adresa)
                            .WithAutomaticReconnect(new RetryPolicy())
                            .Build();
                        veza.On(Messages.Gq(), (string m) =>
                        {
                            Log.LogInfo(Messages.GM() + m);
                            Raise(m);
                        });
                        veza.Reconnecting += _ =>
                        {
                            Stanje = Messages.Gm();
                            return Task.CompletedTask;
                        };
                        veza.Reconnected += _ =>
                        {
                            Stanje = Messages.GN();
                            Log.LogInfo(Messages.Gn());
                            Raise(Messages.GO());
                            return Task.CompletedTask;
                        };
                        veza.Closed += x =>
                        {
                            Stanje = Messages.Go() + (x != null ? Messages.p() + x.Message : Messages.L());
                            return Task.CompletedTask;
                        };
                    }
                    Stanje = Messages.GR();
                    await veza.StartAsync(token);
                    Stanje = Messages.GN();
                    neuspjeha = 0;
                    Log.FlushRepeats(Messages.Gr());
                    Log.LogInfo($"{Messages.GS()}{postavke.Serveri[0].Item1}{Messages.bq()}{Port}{Messages.Q()}");
                    Raise(Messages.GO());  // prvo stanje/sadržaj odmah po uspostavi (ne čekati sljedeću promjenu)
                }
            }
            catch (Exception x) when (!token.IsCancellationRequested)
            {
                neuspjeha++;
                Stanje = Messages.Gs() + x.Message;
                Log.LogThrottled(Messages.Gr(), Messages.GT(), x);
            }
            catch when (token.IsCancellationRequested) { }  // stop while connecting: dispose below

            // A live or reconnecting connection is rechecked every 60 s. Otherwise the wait grows
            // with failures: neuspjeha = 3 gives 30 s, and neuspjeha of 30 or more caps at 300 s.
            var cekanje = veza?.State == HubConnectionState.Connected || veza?.State == HubConnectionState.Reconnecting
                ? TimeSpan.FromSeconds(60)
                : TimeSpan.FromSeconds(Math.Min(300, 10 * Math.Max(1, neuspjeha)));
            try { await Task.Delay(cekanje, token); } catch (OperationCanceledException) { }
        }
        if (veza != null) try { await veza.DisposeAsync(); } catch { }
        Stanje = Messages.eT();
    }

    private static void Raise(string poruka)
    {
        try
        {
            // A throwing subscriber is logged below instead of escaping into the hub callback or
            // the connect loop.
            Promjena?.Invoke(poruka);
        }
        catch (Exception e)
        {
            Log.LogThrottled(Messages.bj(), Messages.bK(), e);
        }
    }

    public static volatile string Stanje = Messages.bk();
}
