/*
 * Stands in for the internet radio the player's built-in test channels point at
 * (http://localhost:8000/probni1 ... /probni4; STREAMHOST=127.0.0.1:<port> sends them here). Each
 * path is an endless WAV stream of a tone made here (22050 Hz, mono, 16 bit), sent in real time.
 * When the client asks with "Icy-MetaData: 1", the answer carries "icy-metaint" and an ICY
 * metadata block after every that many bytes; its StreamTitle ("Probni <n> - Pjesma <k>") changes
 * every few seconds.
 * Start: dotnet Servers.dll radio --urls http://127.0.0.1:<port> [--naslov-sekundi=5]
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;

public static class Radio
{
    private const int Uzorci = 22050;
    private const int BajtovaUSekundi = Uzorci * 2;
    private const int MetaInt = 8192;

    public static void Map(WebApplication app, IConfiguration o)
    {
        double naslovSekundi = double.TryParse(o["naslov-sekundi"], out double s) && s > 0 ? s : 5;
        var pocetak = Stopwatch.StartNew();
        app.MapGet("/probni{broj:range(1,4)}", async (HttpContext ctx, int broj) =>
        {
            // The title follows the radio's own clock, so every listener hears the same "song".
            string Naslov() => $"Probni {broj} - Pjesma {(int)(pocetak.Elapsed.TotalSeconds / naslovSekundi) + 1}";
            bool saMetom = ctx.Request.Headers["Icy-MetaData"] == "1";
            var odgovor = ctx.Response;
            odgovor.ContentType = "audio/wav";
            odgovor.Headers["icy-name"] = "Probni " + broj;
            if (saMetom) odgovor.Headers["icy-metaint"] = MetaInt.ToString();
            using var kraj = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, app.Lifetime.ApplicationStopping);
            var pisac = new IcyPisac(odgovor.Body, saMetom, Naslov);
            try
            {
                await pisac.Pisi(WavZaglavlje(), kraj.Token);
                var sat = Stopwatch.StartNew();
                double frekvencija = 220.0 * broj;
                long uzorak = 0;
                while (!kraj.IsCancellationRequested)
                {
                    // Half a second ahead of the clock, so the listener's buffer never runs dry.
                    long cilj = (long)((sat.Elapsed.TotalSeconds + 0.5) * Uzorci);
                    if (cilj > uzorak)
                    {
                        var zvuk = new byte[(cilj - uzorak) * 2];
                        for (int i = 0; uzorak < cilj; i += 2, uzorak++)
                            BinaryPrimitives.WriteInt16LittleEndian(zvuk.AsSpan(i), (short)(8000 * Math.Sin(2 * Math.PI * frekvencija * uzorak / Uzorci)));
                        await pisac.Pisi(zvuk, kraj.Token);
                    }
                    await Task.Delay(100, kraj.Token);
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    /// <summary>A WAV header whose lengths are as large as they go, since the stream never ends.</summary>
    private static byte[] WavZaglavlje()
    {
        var z = new byte[44];
        Encoding.ASCII.GetBytes("RIFF").CopyTo(z, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(z.AsSpan(4), uint.MaxValue);
        Encoding.ASCII.GetBytes("WAVEfmt ").CopyTo(z, 8);
        BinaryPrimitives.WriteInt32LittleEndian(z.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(z.AsSpan(20), 1);
        BinaryPrimitives.WriteInt16LittleEndian(z.AsSpan(22), 1);
        BinaryPrimitives.WriteInt32LittleEndian(z.AsSpan(24), Uzorci);
        BinaryPrimitives.WriteInt32LittleEndian(z.AsSpan(28), BajtovaUSekundi);
        BinaryPrimitives.WriteInt16LittleEndian(z.AsSpan(32), 2);
        BinaryPrimitives.WriteInt16LittleEndian(z.AsSpan(34), 16);
        Encoding.ASCII.GetBytes("data").CopyTo(z, 36);
        BinaryPrimitives.WriteUInt32LittleEndian(z.AsSpan(40), uint.MaxValue - 36);
        return z;
    }

    /// <summary>
    /// Writes the body and, with metadata on, puts a block after every MetaInt bytes: the title
    /// when it changed since the last block, otherwise an empty block (a single zero byte).
    /// </summary>
    private sealed class IcyPisac(Stream tok, bool saMetom, Func<string> naslov)
    {
        private int _doMete = MetaInt;
        private string? _poslano;

        public async Task Pisi(byte[] podaci, CancellationToken ct)
        {
            int i = 0;
            while (i < podaci.Length)
            {
                int broj = saMetom ? Math.Min(_doMete, podaci.Length - i) : podaci.Length - i;
                await tok.WriteAsync(podaci.AsMemory(i, broj), ct);
                i += broj;
                if (!saMetom) continue;
                _doMete -= broj;
                if (_doMete > 0) continue;
                await tok.WriteAsync(Meta(), ct);
                _doMete = MetaInt;
            }
            await tok.FlushAsync(ct);
        }

        private byte[] Meta()
        {
            string sada = naslov();
            if (sada == _poslano) return new byte[1];
            _poslano = sada;
            byte[] tekst = Encoding.UTF8.GetBytes($"StreamTitle='{sada}';");
            int blokova = (tekst.Length + 15) / 16;
            var blok = new byte[1 + blokova * 16];
            blok[0] = (byte)blokova;
            tekst.CopyTo(blok, 1);
            return blok;
        }
    }
}
