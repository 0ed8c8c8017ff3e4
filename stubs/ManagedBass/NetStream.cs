/*
 * Stands in for BASS's internet stream reader (BASS_StreamCreateURL): it opens the URL over HTTP
 * asking for ICY metadata ("Icy-MetaData: 1"), then reads the body in the background. With an
 * "icy-metaint" answer the metadata blocks are cut out of the audio data and the last non-empty
 * one (e.g. "StreamTitle='...';") is kept as the server sent its bytes. The audio data is not
 * decoded: the stream counts as playing while data arrives, stalled when none has come for a
 * while, and stopped once the connection ends or fails.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;

namespace ManagedBass;

internal sealed class NetStream : IDisposable
{
    /// <summary>How long the data already received keeps playing (BASS's network buffer).</summary>
    private const int BaferMs = 5000;

    private readonly HttpClient _klijent;
    private readonly CancellationTokenSource _prekid = new();
    private readonly object _brava = new();
    private bool _zavrsen;
    private long _zadnjiPodaci = Stopwatch.GetTimestamp();
    private byte[]? _meta;
    private int _metaVerzija;

    private NetStream(HttpClient klijent) { _klijent = klijent; }

    /// <summary>
    /// Connects and waits for the answer's headers for at most <paramref name="cekanjeMs"/>; null
    /// with the error when the stream cannot be opened. <paramref name="citanjeMs"/> &gt; 0 ends
    /// the stream when no data comes for that long.
    /// </summary>
    public static NetStream? Open(string url, int offset, int cekanjeMs, int citanjeMs, DownloadProcedure? procedura, IntPtr korisnik, out Errors greska)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? adresa) || (adresa.Scheme != Uri.UriSchemeHttp && adresa.Scheme != Uri.UriSchemeHttps))
        {
            greska = Errors.FileOpen;
            return null;
        }

        HttpClient klijent = new(new SocketsHttpHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };
        HttpResponseMessage odgovor;
        try
        {
            using HttpRequestMessage zahtjev = new(HttpMethod.Get, adresa);
            zahtjev.Headers.TryAddWithoutValidation("Icy-MetaData", "1");
            if (offset > 0) zahtjev.Headers.Range = new RangeHeaderValue(offset, null);
            using CancellationTokenSource rok = new();
            if (cekanjeMs > 0) rok.CancelAfter(cekanjeMs);
            odgovor = klijent.Send(zahtjev, HttpCompletionOption.ResponseHeadersRead, rok.Token);
        }
        catch (OperationCanceledException)
        {
            klijent.Dispose();
            greska = Errors.Timeout;
            return null;
        }
        catch (HttpRequestException)
        {
            klijent.Dispose();
            greska = Errors.NoInternet;
            return null;
        }

        if (!odgovor.IsSuccessStatusCode)
        {
            odgovor.Dispose();
            klijent.Dispose();
            greska = Errors.FileOpen;
            return null;
        }

        int metaint = 0;
        if (odgovor.Headers.TryGetValues("icy-metaint", out IEnumerable<string>? vrijednosti))
            int.TryParse(vrijednosti.FirstOrDefault(), out metaint);

        NetStream stream = new(klijent);
        _ = Task.Run(() => stream.Citaj(odgovor, metaint, citanjeMs, procedura, korisnik));
        greska = Errors.OK;
        return stream;
    }

    private async Task Citaj(HttpResponseMessage odgovor, int metaint, int citanjeMs, DownloadProcedure? procedura, IntPtr korisnik)
    {
        byte[] bafer = GC.AllocateArray<byte>(16384, pinned: true);
        List<byte> meta = new();
        int doMete = metaint; // audio bytes until the next metadata block
        int mete = -1;        // metadata bytes still to come; -1 = reading audio
        try
        {
            using (odgovor)
            await using (Stream tok = await odgovor.Content.ReadAsStreamAsync(_prekid.Token))
            {
                while (true)
                {
                    using CancellationTokenSource rok = CancellationTokenSource.CreateLinkedTokenSource(_prekid.Token);
                    if (citanjeMs > 0) rok.CancelAfter(citanjeMs);
                    int n = await tok.ReadAsync(bafer, rok.Token);
                    if (n == 0) break;
                    lock (_brava) _zadnjiPodaci = Stopwatch.GetTimestamp();

                    for (int i = 0; i < n;)
                    {
                        if (metaint <= 0 || doMete > 0)
                        {
                            int broj = metaint <= 0 ? n - i : Math.Min(doMete, n - i);
                            procedura?.Invoke(Marshal.UnsafeAddrOfPinnedArrayElement(bafer, i), broj, korisnik);
                            i += broj;
                            doMete -= broj;
                        }
                        else if (mete < 0)
                        {
                            // Length byte: the block is that many times 16 bytes.
                            mete = bafer[i++] * 16;
                            meta.Clear();
                        }
                        else
                        {
                            int broj = Math.Min(mete, n - i);
                            meta.AddRange(bafer.AsSpan(i, broj));
                            i += broj;
                            mete -= broj;
                        }

                        if (mete == 0)
                        {
                            Zapamti(meta);
                            mete = -1;
                            doMete = metaint;
                        }
                    }
                }
            }

            procedura?.Invoke(IntPtr.Zero, 0, korisnik);
        }
        catch (Exception)
        {
            // Connection lost, read timeout or freed: the stream has ended.
        }
        finally
        {
            lock (_brava) _zavrsen = true;
        }
    }

    /// <summary>Keeps a non-empty block without the zero padding.</summary>
    private void Zapamti(List<byte> meta)
    {
        int duzina = meta.Count;
        while (duzina > 0 && meta[duzina - 1] == 0) duzina--;
        if (duzina == 0) return;
        lock (_brava)
        {
            _meta = meta.GetRange(0, duzina).ToArray();
            _metaVerzija++;
        }
    }

    public PlaybackState State
    {
        get
        {
            lock (_brava)
            {
                if (_zavrsen) return PlaybackState.Stopped;
                return Stopwatch.GetElapsedTime(_zadnjiPodaci).TotalMilliseconds > BaferMs ? PlaybackState.Stalled : PlaybackState.Playing;
            }
        }
    }

    /// <summary>Last metadata block and a number that changes with each new block.</summary>
    public (byte[]? blok, int verzija) Meta
    {
        get { lock (_brava) return (_meta, _metaVerzija); }
    }

    public void Dispose()
    {
        _prekid.Cancel();
        _klijent.Dispose();
    }
}
