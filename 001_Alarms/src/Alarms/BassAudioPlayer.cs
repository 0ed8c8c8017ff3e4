/*
 * Plays sound through one BASS output device: clips decoded from memory or from encrypted files,
 * local files, and internet radio streams, all under a single lock. One channel at a time is the
 * current music. Jingles and announcement series lower it while they play and raise it again when
 * the last one ends, tracked by a shared counter and a duck factor. Prepared but unplayed
 * channels, together with the pinned buffer or file reader they read from, are tracked so that
 * Cleanup frees only channels that have finished. A background loop rescans the output devices
 * every three seconds, moves live channels to a newly selected device, and restarts BASS after
 * device errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ManagedBass;

namespace Alarms;

/// <summary>
/// Audio reprodukcija na Bass backendu: dekodirani zvuk iz memorije ili fajla, fajl i mrežni stream,
/// te serije ponavljanja uz utišavanje muzike. Sve BASS operacije idu pod jednim lock-om.
/// </summary>
internal sealed class BassAudioPlayer
{
    /// <summary>
    /// Single shared player, so every caller goes through the same lock and the same BASS state.
    /// </summary>
    public static BassAudioPlayer Instance { get; } = new();

    /// <summary>
    /// Set only after a successful device init and cleared by Recover, so Initialize can run again
    /// after a reset.
    /// </summary>
    private bool _init;
    /// <summary>
    /// Handle of the channel treated as current music; 0 means none. It is the channel that gets
    /// ducked and restored, and it is reported in the status text.
    /// </summary>
    private int _current;
    private string _opisTrenutnog;
    /// <summary>
    /// True while the current music has been slid down by a jingle or series; RestoreMusic acts
    /// only when this is set.
    /// </summary>
    private bool _utisano;
    /// <summary>
    /// Fraction of _muzikaVolPct that music keeps while ducked; for example 0.25 with music at 80%
    /// gives 0.2. PlayJingle sets it to 0 and RunSeries sets it to muzikaPct/100.
    /// </summary>
    private float _duckFaktor;
    /// <summary>
    /// Number of jingles and series now playing. Music is restored only when this drops back to 0.
    /// </summary>
    private int _dzinglovaUToku;
    /// <summary>
    /// Guards StartMonitor so that re-initialising after Recover does not start a second monitor
    /// loop.
    /// </summary>
    private bool _nadzor;

    /// <summary>Raste kad se promijeni lista izlaznih kartica.</summary>
    public volatile int PromjenaListe;

    /// <summary>
    /// Used both as the repeat cap and as the 0–100 clamp bound for every volume percentage in this
    /// class.
    /// </summary>
    public const int MaxPonavljanja = 100;
    /// <summary>
    /// Equals 30 × 1024 × 1024 bytes, matching the 30 MB that PlaySeries reports when it rejects a
    /// sound.
    /// </summary>
    public const int MaxBajtova = 31457280;
    private const int SerijaUtisajMs = 700;
    private const int SerijaPauzaMs = 300;

    /// <summary>
    /// Set by RunSeries when ParentalLock.Svira is false, and cleared in its finally block.
    /// Application.UpdateVolume is called after each change.
    /// </summary>
    public volatile bool ZvukPrivremenoUkljucen;

    // Serija: monotoni id, brojač i opis tekućeg ponavljanja.
    private long _serijaId;          // id POSLJEDNJE započete serije
    private long _serijaZadnjaId;    // id serije kojoj je pripadao zadnji reprodukovani kanal
    private volatile int _serijaHandle; // tekući kanal serije (0 = nema)
    private volatile int _serijaTekuci;
    private volatile int _serijaUkupno;
    private volatile string _serijaNaziv;

    /// <summary>
    /// Handle of the network stream, also stored in _current while it is the current music.
    /// Stream-only properties check _stream == _current.
    /// </summary>
    private int _stream;
    private readonly object _lock = new(); // Bass API nije pouzdan za više niti — jedan lock

    /// <summary>
    /// Holds the GCHandle that pins a memory clip so BASS can read its bytes for the stream's
    /// lifetime. The IsAllocated check makes repeated Dispose calls harmless.
    /// </summary>
    private sealed class PinnedBufferHandle(GCHandle handle) : IDisposable
    {
        private GCHandle _gc = handle;

        public void Dispose() { if (_gc.IsAllocated) _gc.Free(); }
    }

    /// <summary>Kanal po handle-u i resurs koji se oslobađa s njim (pinovan bafer, čitač datoteke)</summary>
    private readonly Dictionary<int, IDisposable> _memorija = new();
    /// <summary>Handle-ovi pripremljeni a još nepušteni — čišćenje ih ne smije sakupljati</summary>
    private readonly HashSet<int> _pripremljeni = new();
    /// <summary>
    /// Last music volume in percent, 0–100. RestoreMusic slides back to it and ducking multiplies
    /// it by _duckFaktor.
    /// </summary>
    private int _muzikaVolPct = 100;

    private sealed class FileStreamHandle : IDisposable
    {
        public required EncryptedFileStream Citac;
        /// <summary>
        /// Keeps the callback delegates referenced as long as the channel lives. Native code holds
        /// only function pointers, and without this reference the garbage collector could collect
        /// the delegates while BASS still calls them.
        /// </summary>
        public required FileProcedures Procedure;

        /// <summary>
        /// Disposes only the reader. The procedures need no cleanup because Close is a no-op.
        /// </summary>
        public void Dispose() { Citac.Dispose(); }
    }

    public string ZadnjiInfo { get; private set; } = "";
    /// <summary>
    /// Output device number in use, or -1 before init. EnsureDevice and MoveToDevice compare
    /// against it.
    /// </summary>
    private int _uredjaj = -1;
    /// <summary>
    /// Newline-joined device signature from the previous RefreshDevices call, used to detect
    /// changes.
    /// </summary>
    private string _zadnjaListaUredjaja = "";

    private BassAudioPlayer() { }

    private static string DescribeChannel(int handle)
    {
        // Builds text such as "<TYPE> 44100 Hz stereo 32-bit". One channel is shown as mono, two
        // as stereo, and six as "6ch". The bit depth is 32 only when the channel has the Float
        // flag, otherwise it is shown as 16. Any failure returns an empty string.
        try
        {
            ChannelInfo info = Bass.ChannelGetInfo(handle);
            string kanali = info.Channels == 1 ? "mono" : info.Channels == 2 ? "stereo" : info.Channels + "ch";
            int bita = info.Flags.HasFlag(BassFlags.Float) ? 32 : 16;
            return $"{info.ChannelType.ToString().ToUpperInvariant()} {info.Frequency} Hz {kanali} {bita}-bit";
        }
        catch
        {
            return "";
        }
    }

    public string Verzija
    {
        get
        {
            // A failure to read the native library version is reported as text instead of being
            // thrown.
            try { return Bass.Version.ToString(); }
            catch (Exception ex) { return "nedostupno: " + ex.Message; }
        }
    }

    // =========================================================================
    //  INICIJALIZACIJA I VEZIVANJE IZLAZA
    // =========================================================================

    public bool Initialize(out string greska)
    {
        // Everything runs under _lock, and a successful earlier call returns at once, so
        // concurrent callers initialise only once.
        lock (_lock)
        {
            greska = null;
            if (_init) return true;

            try
            {
                // On Windows, IncludeDefaultDevice adds a "Default" entry that follows the system
                // default output. SelectDevice prefers that entry.
                if (OperatingSystem.IsWindows())
                    Bass.Configure(Configuration.IncludeDefaultDevice, true);
                // Connection timeout of 8 s and read timeout of 10 s for URL streams opened later
                // by PlayNetworkStream.
                Bass.Configure(Configuration.NetTimeOut, 8000);
                Bass.Configure(Configuration.NetReadTimeOut, 10000);

                int uredjaj = SelectDevice(out bool _);
                // The selected device is tried first. If that fails and it was not already -1
                // (system default), -1 is tried once before the call gives up. Example: choosing
                // device 3 fails, default succeeds, and _uredjaj becomes the number BASS reports
                // as current.
                if (!TryInitDevice(uredjaj) && (uredjaj == -1 || !TryInitDevice(-1)))
                {
                    greska = "BASS.BASS_Init=" + Bass.LastError;
                    return false;
                }

                _uredjaj = Bass.CurrentDevice;
                _init = true;
                Log.LogInfo("Fajl(dani): audio: BASS " + Verzija + ", izlaz: " + DeviceName(_uredjaj));
                // The monitor starts only after a successful init, and _nadzor keeps it to one
                // loop.
                StartMonitor();
                return true;
            }
            catch (Exception ex)
            {
                greska = "BASS.BASS_Init: " + ex.Message;
                return false;
            }
        }
    }

    /// <summary>Ime kartice koje korisnik bira u bazi. Null = podrazumijevana.</summary>
    public Func<string> IzabranaKartica { get; set; }

    public string TrenutniIzlaz
    {
        get
        {
            lock (_lock)
            {
                if (!_init) return "zaustavljeno";
                // Returns, for example, "Speakers (tražena: USB)" when the chosen card is not the
                // connected one, or "Speakers (podrazumijevana)" when no card is chosen.
                string izabrana = IzabranaKartica?.Invoke();
                string spojena = DeviceName(_uredjaj);
                if (string.IsNullOrWhiteSpace(izabrana)) return spojena + " (podrazumijevana)";
                return spojena == izabrana ? spojena : $"{spojena} (tražena: {izabrana})";
            }
        }
    }

    public sealed class AudioDeviceInfo
    {
        public int Broj;
        public string Name;
        public bool Podrazumijevani;
        public bool IsEnabled;
    }

    /// <summary>Sve izlazne kartice koje Bass zna da vidi, u BASS-ovom poretku.</summary>
    public List<AudioDeviceInfo> ListDevices()
    {
        // Enumeration starts at 1, so device 0 is never listed, and it stops at the first number
        // BASS rejects. An exception is logged and the devices read so far are still returned.
        List<AudioDeviceInfo> uredjaji = new();
        try
        {
            for (int broj = 1; ; broj++)
            {
                if (!Bass.GetDeviceInfo(broj, out DeviceInfo info)) break;
                uredjaji.Add(new AudioDeviceInfo { Broj = broj, Name = info.Name, Podrazumijevani = info.IsDefault, IsEnabled = info.IsEnabled });
            }
        }
        catch (Exception ex)
        {
            Log.LogError("Fajl(dani): izlaz: čitanje uređaja: " + ex.Message);
        }

        return uredjaji;
    }

    private static bool TryInitDevice(int uredjaj)
    {
        // A device that is already initialised (Errors.Already) counts as success, so MoveToDevice
        // and Recover can re-select a live device.
        return Bass.Init(uredjaj, 44100, DeviceInitFlags.Default, IntPtr.Zero, IntPtr.Zero) || Bass.LastError == Errors.Already;
    }

    private static string DeviceName(int uredjaj)
    {
        try
        {
            // Numbers 0 or below, including the -1 default, print as "-", and an exception prints
            // as "?".
            return uredjaj > 0 && Bass.GetDeviceInfo(uredjaj, out DeviceInfo info) ? info.Name : "-";
        }
        catch
        {
            return "?";
        }
    }

    /// <summary>Bira broj kartice. Poziva se pri inicijalizaciji i iz nadzora liste uređaja.</summary>
    private int SelectDevice(out bool trazenaNedostaje)
    {
        // Looks for the chosen card by exact name among enabled devices. If it is absent, the out
        // flag is set and the method falls back to the enabled "Default" entry, then to the
        // enabled device marked as default, and finally to -1. Example: choose "USB", it is
        // unplugged, "Default" is device 1, so the method returns 1 with trazenaNedostaje = true.
        trazenaNedostaje = false;
        List<AudioDeviceInfo> uredjaji = ListDevices();
        string izabrana = IzabranaKartica?.Invoke();

        if (!string.IsNullOrWhiteSpace(izabrana))
        {
            AudioDeviceInfo nadjena = uredjaji.FirstOrDefault(d => d.IsEnabled && d.Name == izabrana);
            if (nadjena != null) return nadjena.Broj;

            trazenaNedostaje = true; // tražena ne postoji → podrazumijevana
        }

        AudioDeviceInfo zamjena = uredjaji.FirstOrDefault(d => d.IsEnabled && d.Name == "Default")
                                  ?? uredjaji.FirstOrDefault(d => d.IsEnabled && d.Podrazumijevani);
        return zamjena?.Broj ?? -1;
    }

    // =========================================================================
    //  NADZOR: LISTA IZLAZNIH UREĐAJA + PRESELJENJE
    // =========================================================================

    private void StartMonitor()
    {
        // Not locked itself; only Initialize calls it, and it does so under _lock.
        if (_nadzor) return;
        _nadzor = true;
        // Runs on the thread pool for the process lifetime; the task is discarded.
        _ = Task.Run(this.MonitorLoop);
    }

    /// <summary>Poklapa sadašnju listu naprava sa prethodnom i, ako je drukčija,
    /// zapisuje je u <c>audio-izlazi.txt</c>.</summary>
    public void RefreshDevices()
    {
        // Holds _lock for the whole check, so a device move cannot interleave with playback calls.
        // Returns immediately before init.
        lock (_lock)
        {
            if (!_init) return;

            List<AudioDeviceInfo> uredjaji = ListDevices();
            // The signature includes each device's enabled and default markers, so a change of
            // default output also counts as a change, not only a plugged or unplugged card.
            string sig = string.Join("\n", uredjaji.Select(d =>
                d.Name + (d.IsEnabled ? "" : " [iskljucena]") + (d.Podrazumijevani ? " *podrazumijevana*" : "")));

            if (sig != _zadnjaListaUredjaja)
            {
                _zadnjaListaUredjaja = sig;
                PromjenaListe++;
                Log.LogInfo("Fajl(dani): izlaz: promijenjena lista izlaznih uređaja: " + sig);
                try
                {
                    // Failure to write the device list file is ignored so that monitoring
                    // continues.
                    if (Application.Platforma != null)
                        File.WriteAllLines(Path.Combine(Application.Platforma.Folder, "audio-izlazi.txt"),
                            uredjaji.Select(d => d.Name));
                }
                catch
                {
                }
            }

            // A current channel in PausedDevice state means the output stopped under it.
            // Bass.Start tries to resume it and the outcome is logged.
            if (_current != 0 && Bass.ChannelIsActive(_current) == PlaybackState.PausedDevice)
            {
                bool pokrenut = Bass.Start();
                Log.LogError("Fajl(dani): izlaz: BASS.BASS_Start() -> " +
                             (pokrenut ? "prsto" : "rezultat " + Bass.LastError) + ".");
            }

            int novi = SelectDevice(out bool trazenaNedostaje);
            // A move happens only when the selection gives a real device number different from the
            // one in use.
            if (novi <= 0 || novi == _uredjaj) return;

            // The log reason records whether the chosen card is missing or the system default
            // changed.
            MoveToDevice(novi, trazenaNedostaje
                ? "brzo putanju su nosome, tražena kartica '" + IzabranaKartica?.Invoke() + "'"
                : "promjena u Windows-u");
        }
    }

    /// <summary>
    /// Stream creation uses BASS's current device, so before creating a stream this re-selects
    /// _uredjaj if something else became current.
    /// </summary>
    private void EnsureDevice()
    {
        if (_uredjaj > 0 && Bass.CurrentDevice != _uredjaj)
        {
            try { Bass.CurrentDevice = _uredjaj; }
            catch { }
        }
    }

    private void MoveToDevice(int uredjaj, string razlog)
    {
        // The target is initialised first. If that fails, nothing is moved and the old device
        // stays in use.
        if (!TryInitDevice(uredjaj))
        {
            Log.LogException($"Fajl(dani): izlaz: promoviranje na '{DeviceName(uredjaj)}' ponovo: {Bass.LastError}", null);
            return;
        }

        int stari = _uredjaj;
        // All tracked channels plus _current are collected, because file and network streams are
        // not in _memorija but still have to move.
        List<int> kanali = _memorija.Keys.ToList();
        if (_current != 0 && !kanali.Contains(_current)) kanali.Add(_current);

        // A failed move is only logged; the other channels still move.
        foreach (int kanal in kanali)
            if (!Bass.ChannelSetDevice(kanal, uredjaj))
                Log.LogError($"Fajl(dani): izlaz: ChannelSetDevice({kanal})={Bass.LastError}");

        _uredjaj = uredjaj;
        Bass.CurrentDevice = uredjaj;
        Log.LogInfo($"Fajl(dani): izlaz: promoviran sa '{DeviceName(stari)}' na '{DeviceName(uredjaj)}' - {razlog}.");
        AuditLog.Append("Izlaz u weblogu", DeviceName(stari), DeviceName(uredjaj), "promoviranje prsto", true, razlog);

        // The old device is freed only after its channels have moved, since freeing a device frees
        // the channels still on it. The new device is then selected again, because freeing
        // required making the old one current.
        if (stari > 0 && stari != uredjaj)
        {
            try
            {
                Bass.CurrentDevice = stari;
                Bass.Free();
            }
            catch { }

            Bass.CurrentDevice = uredjaj;
        }
    }

    // =========================================================================
    //  DEKODIRANJE BAJT NIZA ILI FAJLA
    // =========================================================================

    public bool MuzikaSvira
    {
        get
        {
            // True only when the current channel is actually Playing, not paused or stalled.
            lock (_lock) return _init && _current != 0 && Bass.ChannelIsActive(_current) == PlaybackState.Playing;
        }
    }

    /// <summary>
    /// Initialize runs before _lock is taken; the lock is re-entrant, so callers already holding it
    /// are also fine.
    /// </summary>
    public PlaybackSlot LoadFromMemory(byte[] audio, out string greska, int fileId = 0, string opis = null)
    {
        if (!Initialize(out greska)) return null;

        lock (_lock)
        {
            EnsureDevice();
            // The array stays pinned until FreeChannel disposes the PinnedBufferHandle, because
            // BASS reads straight from this address while the stream lives.
            GCHandle pin = GCHandle.Alloc(audio, GCHandleType.Pinned);
            // Prescan scans the whole clip so that length and seeking are exact. Float is tried
            // first and, if creation fails, the same data is retried without it.
            int handle = Bass.CreateStream(pin.AddrOfPinnedObject(), 0, audio.Length,
                BassFlags.Prescan | BassFlags.Float);
            if (handle == 0)
                handle = Bass.CreateStream(pin.AddrOfPinnedObject(), 0, audio.Length, BassFlags.Prescan);

            if (handle == 0)
            {
                greska = "BASS.BASS_StreamCreate(IntPtr, 0, long, BassFlags.Decode | BassFlags.Float)=" +
                         Bass.LastError;
                Log.LogException("Fajl(dani): izvlačit: " + greska, null);
                // The pin is released here on failure, because no handle exists that could own it.
                pin.Free();
                return null;
            }

            _memorija[handle] = new PinnedBufferHandle(pin);
            // Marked as prepared: a channel that has not started reports Stopped, and Cleanup
            // would otherwise free it before it plays.
            _pripremljeni.Add(handle);
            greska = null;
            return new PlaybackSlot
            {
                Handle = handle,
                TrajanjeSek = Bass.ChannelBytes2Seconds(handle, Bass.ChannelGetLength(handle)),
                FileId = fileId,
                Opis = opis
            };
        }
    }

    /// <summary>
    /// Unlike LoadFromMemory, reader creation, stream creation and the first-attempt retry run
    /// outside _lock. Only the bookkeeping is locked.
    /// </summary>
    public PlaybackSlot LoadFromFile(string putanja, out string greska, int fileId = 0, string opis = null)
    {
        if (!Initialize(out greska)) return null;

        EncryptedFileStream citac;
        try
        {
            citac = new EncryptedFileStream(putanja);
        }
        catch (Exception ex)
        {
            greska = "otvaranje nadzora nad fajl: " + ex.GetBaseException().Message;
            Log.LogException($"Fajl(dani): izvlačit #{fileId}: {greska}", null);
            return null;
        }

        // BASS pulls data through these callbacks: Length reports the reader's Duzina, Read fills
        // BASS's buffer, and Seek moves the reader. Close does nothing because the reader is
        // disposed with the channel.
        FileProcedures procedure = new()
        {
            Close = _ => { },
            Length = _ => citac.Duzina,
            Read = (bafer, duzina, _) => citac.ReadUnmanaged(bafer, duzina),
            Seek = (pozicija, _) => citac.Seek(pozicija)
        };

        EnsureDevice();

        int handle = Bass.CreateStream(StreamSystem.NoBuffer, BassFlags.Prescan | BassFlags.Float, procedure, IntPtr.Zero);
        if (handle == 0)
        {
            // The failed Float attempt may already have read from the reader, so it is rewound
            // before the retry.
            citac.Seek(0L);
            handle = Bass.CreateStream(StreamSystem.NoBuffer, BassFlags.Prescan, procedure, IntPtr.Zero);
        }

        if (handle == 0)
        {
            greska = "BASS.BASS_StreamCreate(-1,BassFlags.Decode | BassFlags.Float,pocedure,0)=" +
                     Bass.LastError;
            Log.LogException("Fajl(dani): izvlačit: " + greska, null);
            // On failure the reader is closed here, since no channel owns it.
            citac.Dispose();
            return null;
        }

        lock (_lock)
        {
            _memorija[handle] = new FileStreamHandle { Citac = citac, Procedure = procedure };
            _pripremljeni.Add(handle);
        }

        greska = null;
        return new PlaybackSlot
        {
            Handle = handle,
            TrajanjeSek = Bass.ChannelBytes2Seconds(handle, Bass.ChannelGetLength(handle)),
            FileId = fileId,
            Opis = opis
        };
    }

    /// <summary>Odbacuje unaprijed dekodirani zvuk koji još nije pušten.</summary>
    public void ReleaseStream(PlaybackSlot slot)
    {
        if (slot == null) return;
        lock (_lock)
        {
            // Once played, the channel belongs to the playback path, which frees it when it ends;
            // releasing it here would cut it off.
            if (slot.Pusten) return; // pušteni kanal oslobađa reprodukcija
            _pripremljeni.Remove(slot.Handle);
            FreeChannel(slot.Handle);
        }
    }

    // =========================================================================
    //  REPRODUKCIJA
    // =========================================================================

    public bool PlayFromPosition(PlaybackSlot slot, int jacina, int fadeMs, double odSekunde, out string greska)
    {
        // License check comes first, so nothing is cleaned up or played without a player license.
        if (DeviceLicense.BezPlejera)
        {
            greska = DeviceLicense.RazlogBezPlejera;
            return false;
        }

        lock (_lock)
        {
            // Finished channels are freed before the new one becomes current.
            Cleanup();

            // Offsets of 0.5 s or less start from the beginning without seeking.
            if (odSekunde > 0.5)
                Bass.ChannelSetPosition(slot.Handle, Bass.ChannelSeconds2Bytes(slot.Handle, odSekunde));

            slot.Pusten = true;
            // The slot leaves the prepared set so Cleanup may free it once it stops.
            _pripremljeni.Remove(slot.Handle);

            // Volume is clamped to 0–100 and saved as the music level that ducking and
            // RestoreMusic use.
            _muzikaVolPct = Math.Clamp(jacina, 0, 100);
            return StartChannel(slot.Handle, jacina, fadeMs, slot.Opis, out greska);
        }
    }

    /// <summary>
    /// Plays a jingle over the music. If music is playing, it slides to 0 over fadeMs. The jingle
    /// fades from 0 to its volume over 1000 ms. A polling task frees the jingle when it ends and
    /// restores the music once no jingle or series is left.
    /// </summary>
    public bool PlayJingle(PlaybackSlot slot, int jacina, int fadeMs, out string greska)
    {
        if (DeviceLicense.BezPlejera)
        {
            greska = DeviceLicense.RazlogBezPlejera;
            return false;
        }

        lock (_lock)
        {
            Cleanup();

            // Duck factor 0 means music started by StartChannel during the jingle is also slid to
            // silence.
            _duckFaktor = 0f;
            if (_current != 0 && Bass.ChannelIsActive(_current) == PlaybackState.Playing)
            {
                Bass.ChannelSlideAttribute(_current, ChannelAttribute.Volume, 0f, fadeMs);
                _utisano = true;
            }

            int handle = slot.Handle;
            slot.Pusten = true;
            _pripremljeni.Remove(handle);

            Bass.ChannelSetAttribute(handle, ChannelAttribute.Volume, 0f);
            Bass.ChannelSlideAttribute(handle, ChannelAttribute.Volume, Math.Clamp(jacina, 0, 100) / 100f, 1000);

            // If Play fails because output was stopped, TryStartAndPlay restarts the output and
            // retries once. Any other failure frees the channel. Device errors trigger Recover;
            // other errors undo the ducking at once.
            if (!Bass.ChannelPlay(handle) && !TryStartAndPlay(handle))
            {
                Errors err = Bass.LastError;
                greska = "BASS.BASS_ChannelPlay(dinamika)=" + err;
                Log.LogException("Fajl(dani): izvlačit: " + greska, null);
                FreeChannel(handle);
                if (IsDeviceError(err)) Recover("poslige izvrška spoljnog izbora uređaja (ChannelPlay " + err);
                else RestoreMusic();
                return false;
            }

            ZadnjiInfo = DescribeChannel(handle);
            Log.LogInfo($"Fajl(dani): izvlačit: dina '{slot.Opis ?? "?"}' ({slot.TrajanjeSek:F1} sek.) ponavljanja {jacina}%");
            greska = null;
            // The counter is raised only after the jingle actually starts, so a failed start
            // leaves no count to undo.
            _dzinglovaUToku++;

            // kad džingl utihne, oslobodi ga i vrati muziku
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    // Checks every 200 ms. The channel is freed when it has stopped, or when the
                    // player was reset (_init false). Example: two overlapping jingles take the
                    // counter to 2; the first to end lowers it to 1 and the music stays down; the
                    // second lowers it to 0 and restores the music.
                    await Task.Delay(200);
                    lock (_lock)
                    {
                        if (_init && Bass.ChannelIsActive(handle) != PlaybackState.Stopped) continue;
                        FreeChannel(handle);
                        if (_dzinglovaUToku > 0) _dzinglovaUToku--;
                        if (_dzinglovaUToku == 0) RestoreMusic();
                        return;
                    }
                }
            });

            return true;
        }
    }

    private void RestoreMusic()
    {
        // Acts only on music that was ducked, and clears the flag before sliding. Music that has
        // meanwhile stopped is left alone. Example: _muzikaVolPct 80 slides back to 0.8 over 2000
        // ms.
        if (!_utisano) return;
        _utisano = false;
        if (_current != 0 && Bass.ChannelIsActive(_current) != PlaybackState.Stopped)
            Bass.ChannelSlideAttribute(_current, ChannelAttribute.Volume, _muzikaVolPct / 100f, 2000);
    }

    // =========================================================================
    //  GLAVNA JAČINA
    // =========================================================================

    public int GlavnaJacina
    {
        get
        {
            // BASS keeps the global stream volume as 0–10000, and dividing by 100 gives a
            // percentage. For example 7500 reads as 75. An exception gives -1.
            try { return Bass.GetConfig(Configuration.GlobalStreamVolume) / 100; }
            catch { return -1; }
        }
    }

    public static int MaxDozvoljenoPonavljanja => MaxPonavljanja;

    // =========================================================================
    //  SERIJE PONAVLJANJA
    // =========================================================================

    public (bool aktivna, int pozicija, int ukupno, string naziv) StanjeSerije =>
        (_serijaUkupno > 0, _serijaTekuci, _serijaUkupno, _serijaNaziv);

    /// <summary>Otkazuje seriju: ponavljanja poslije tekućeg se ne puštaju.</summary>
    public void CancelSeries()
    {
        // Bumping the id makes IsSeriesCancelled true for the running series. Its current
        // repetition then fades out and no further repetitions start. The bump happens even when
        // no series is running.
        if (_serijaUkupno > 0)
        {
            Log.LogInfo($"Fajl(dani): izvlačit: serija '{_serijaNaziv}' otkazana posle/nakon {_serijaTekuci}/{_serijaUkupno}.");
        }

        Interlocked.Increment(ref _serijaId);
    }

    /// <summary>
    /// Validates and clamps the arguments and decodes the first repetition synchronously, so a
    /// decode error reaches the caller. It then starts RunSeries with a fresh id. The new id also
    /// counts as a cancel for any older series still running.
    /// </summary>
    public bool PlaySeries(byte[] audio, int ponavljanja, int jacina, int muzikaPct, string naziv, out int brojPonavljanja, out string greska)
    {
        brojPonavljanja = 0;
        greska = null;

        if (audio == null || audio.Length == 0)
        {
            greska = "Prazan zvuk.";
            return false;
        }
        if (audio.Length > MaxBajtova)
        {
            greska = $"Zvuk je veći od {30} MB.";
            return false;
        }

        // Repeats are clamped to 1–100, and both volumes to 0–100. Example: 0 repeats becomes 1,
        // and 250% becomes 100%.
        ponavljanja = Math.Clamp(ponavljanja, 1, MaxDozvoljenoPonavljanja);
        brojPonavljanja = ponavljanja;
        jacina = Math.Clamp(jacina, 0, 100);
        muzikaPct = Math.Clamp(muzikaPct, 0, 100);
        naziv = string.IsNullOrWhiteSpace(naziv) ? "bez naziva" : naziv.Trim();

        // Prvo ponavljanje dekoduje se odmah, da se greška vrati pozivaocu.
        PlaybackSlot prva = LoadFromMemory(audio, out string dek, 0, $"serija: {naziv}");
        if (prva == null)
        {
            greska = $"Neuspoređen zvuk: {dek}.";
            return false;
        }

        long id;
        lock (_lock)
        {
            // The id and the display fields are set together under _lock, so StanjeSerije and the
            // finally block of an older RunSeries see a consistent latest series.
            id = Interlocked.Increment(ref _serijaId);
            _serijaZadnjaId = id;
            _serijaNaziv = naziv;
            _serijaTekuci = 0;
            _serijaUkupno = ponavljanja;
        }

        Log.LogInfo($"Fajl(dani): izvlačit: serija '{naziv}' ponavljanja {ponavljanja}% musika {jacina}% ponavljanja {muzikaPct} MS trajanje {prva.TrajanjeSek:F1} sek.");

        _ = Task.Run(() => RunSeries(id, audio, prva, ponavljanja, jacina, muzikaPct, naziv));
        return true;
    }

    /// <summary>Serija je otkazana ili ju je zamijenila novija.</summary>
    private bool IsSeriesCancelled(long seriesId)
    {
        // A series counts as cancelled whenever _serijaId has moved past its own id, whether
        // through CancelSeries, a newer PlaySeries, or Recover.
        return Interlocked.Read(ref _serijaId) != seriesId;
    }

    /// <summary>Čeka zadano vrijeme, ali prekida čim se serija otkaže.</summary>
    private void WaitSeries(long seriesId, int ms)
    {
        // Sleeps in 50 ms steps and stops early on cancel. Example: 700 ms means at most 14
        // sleeps.
        for (int proteklo = 0; proteklo < ms && !IsSeriesCancelled(seriesId); proteklo += 50) Thread.Sleep(50);
    }

    /// <summary>
    /// Runs on a pool thread. It ducks or mutes the music, then plays the repetitions one after
    /// another, each from a fresh decode of the same bytes. It waits for each repetition to end,
    /// fades it out on cancel, frees it, and pauses 300 ms between repetitions. The finally block
    /// undoes the counter, the temporary sound switch and the series state.
    /// </summary>
    private void RunSeries(long seriesId, byte[] audio, PlaybackSlot prva, int ponavljanja, int jacina, int muzikaPct, string naziv)
    {
        // brojano records whether this series raised _dzinglovaUToku, so finally lowers the
        // counter only in that case. privremeno records whether this series switched the sound on
        // temporarily.
        bool brojano = false;
        bool privremeno = false;
        try
        {
            bool muzikaSvirala;
            lock (_lock)
            {
                // A series cancelled before it began releases its pre-decoded first slot and
                // leaves without touching the music.
                if (IsSeriesCancelled(seriesId))
                {
                    ReleaseStream(prva);
                    return;
                }

                Cleanup();
                _dzinglovaUToku++;
                brojano = true;

                _duckFaktor = muzikaPct / 100f;

                // When ParentalLock.Svira is false, the series switches sound on temporarily and
                // mutes the music instantly, with duck factor 0, instead of sliding it down.
                if (!ParentalLock.Svira)
                {
                    ZvukPrivremenoUkljucen = true;
                    _duckFaktor = 0f;
                    privremeno = true;
                }

                muzikaSvirala = _current != 0 && Bass.ChannelIsActive(_current) == PlaybackState.Playing;
                if (muzikaSvirala)
                {
                    // A normal duck slides to _muzikaVolPct × muzikaPct over 700 ms. Example: 80%
                    // × 0.25 = 20%.
                    if (privremeno) Bass.ChannelSetAttribute(_current, ChannelAttribute.Volume, 0f);
                    else Bass.ChannelSlideAttribute(_current, ChannelAttribute.Volume, _muzikaVolPct / 100f * _duckFaktor, SerijaUtisajMs);
                    _utisano = true;
                }
            }

            // Application.UpdateVolume is called outside _lock.
            if (privremeno) Application.UpdateVolume();
            // Waits for the duck slide to finish before the first announcement starts, but only if
            // music was playing.
            if (muzikaSvirala) WaitSeries(seriesId, SerijaUtisajMs);

            for (int broj = 1; broj <= ponavljanja; broj++)
            {
                if (IsSeriesCancelled(seriesId)) break;

                // Repetition 1 reuses the slot decoded in PlaySeries. Every later repetition
                // decodes again, because each played channel is freed before the next one starts.
                PlaybackSlot slot = broj == 1 ? prva : LoadFromMemory(audio, out _, 0, $"serija: {naziv}");
                if (slot == null)
                {
                    Log.LogException($"Fajl(dani): izvlačit: PONAVLjenosta '{naziv}' neuspjehjenosta povrh/od {broj}.", null);
                    break;
                }

                int handle;
                lock (_lock)
                {
                    // The cancel check is repeated under the lock, so a slot decoded after a
                    // cancel is released instead of played.
                    if (IsSeriesCancelled(seriesId))
                    {
                        ReleaseStream(slot);
                        break;
                    }

                    handle = slot.Handle;
                    slot.Pusten = true;
                    _pripremljeni.Remove(handle);
                    Bass.ChannelSetAttribute(handle, ChannelAttribute.Volume, 0f);
                    // The announcement fades in from 0 to its volume over 100 ms.
                    Bass.ChannelSlideAttribute(handle, ChannelAttribute.Volume, jacina / 100f, 100);
                    if (!Bass.ChannelPlay(handle) && !TryStartAndPlay(handle))
                    {
                        Errors err = Bass.LastError;
                        Log.LogException($"Fajl(dani): izvlačit: serija '{naziv}' ostupio laka {err}.", null);
                        FreeChannel(handle);
                        if (IsDeviceError(err)) Recover("poslige izvrška spoljnog izbora uređaja rednicuće (ChannelPlay " + err);
                        break;
                    }

                    // Publishing the handle keeps Cleanup from freeing the playing repetition.
                    // Example: if PlayFile runs meanwhile, its Cleanup skips this handle.
                    _serijaHandle = handle;
                    _serijaTekuci = broj;
                }

                // čekaj kraj ponavljanja ili otkazivanje
                while (!IsSeriesCancelled(seriesId))
                {
                    Thread.Sleep(50);
                    lock (_lock)
                    {
                        // The wait also ends if the player was reset, since the handle is then no
                        // longer valid.
                        if (!_init || Bass.ChannelIsActive(handle) == PlaybackState.Stopped) break;
                    }
                }

                bool otkazana = IsSeriesCancelled(seriesId);
                if (otkazana)
                {
                    lock (_lock)
                    {
                        if (_init) Bass.ChannelSlideAttribute(handle, ChannelAttribute.Volume, 0f, 250);
                    }

                    // Sleeps 280 ms so the 250 ms fade-out completes before the channel is freed.
                    Thread.Sleep(280);
                }

                lock (_lock)
                {
                    if (_serijaHandle == handle) _serijaHandle = 0;
                    // Frees the handle while the player is initialised, or if it is still tracked
                    // in _memorija.
                    if (_init || _memorija.ContainsKey(handle)) FreeChannel(handle);
                }

                if (otkazana) break;
                // The pause comes only between repetitions, never after the last, and it ends
                // early on cancel.
                if (broj < ponavljanja) WaitSeries(seriesId, SerijaPauzaMs);
            }
        }
        catch (Exception ex)
        {
            Log.LogException("Fajl(dani): izvlačit: " + ex.Message, null);
        }
        finally
        {
            bool vratiZvuk = false;
            lock (_lock)
            {
                // Only the newest series undoes the temporary sound switch or clears the shown
                // state. A superseded series leaves a newer series' state in place.
                if (privremeno && _serijaZadnjaId == seriesId) { ZvukPrivremenoUkljucen = false; vratiZvuk = true; }
            }
            if (vratiZvuk) Application.UpdateVolume();

            lock (_lock)
            {
                if (brojano && _dzinglovaUToku > 0) _dzinglovaUToku--;

                if (_serijaZadnjaId == seriesId)
                {
                    _serijaUkupno = 0; _serijaTekuci = 0; _serijaNaziv = null;
                }

                // The music comes back only when no jingle or other series still holds the
                // counter.
                if (_dzinglovaUToku == 0) RestoreMusic();
            }
        }
    }

    // =========================================================================
    //  FAJL I MEMORIJA
    // =========================================================================

    public bool PlayFile(string putanja, int jacina, int fadeMs, out string greska, string opis = null)
    {
        // Unlike PlayFromPosition and PlayBytes, file playback needs no prepared slot. BASS opens
        // the path directly, and the handle is not put in _memorija because there is no buffer or
        // reader to release with it.
        if (DeviceLicense.BezPlejera)
        {
            greska = DeviceLicense.RazlogBezPlejera;
            return false;
        }

        if (!Initialize(out greska)) return false;

        lock (_lock)
        {
            Cleanup();
            EnsureDevice();

            // Float output is tried first and, if creation fails, the same path is retried with
            // default flags.
            int handle = Bass.CreateStream(putanja, 0L, 0L, BassFlags.Float);
            if (handle == 0)
                handle = Bass.CreateStream(putanja, 0L, 0L, BassFlags.Default);

            if (handle == 0)
            {
                greska = "BASS.BASS_StreamCreateURL(httpstream, 0, BassFlags.Decode, null, 0)=" + Bass.LastError;
                Log.LogException("Fajl(dani): radiotijakcija: " + greska, null);
                return false;
            }

            _muzikaVolPct = Math.Clamp(jacina, 0, 100);
            return StartChannel(handle, jacina, fadeMs, opis, out greska);
        }
    }

    public bool PlayBytes(byte[] audio, int jacina, int fadeMs, out string greska, string opis = null)
    {
        // Decodes the bytes and plays them at once from the start. A decode failure returns false
        // with the loader's message.
        PlaybackSlot slot = LoadFromMemory(audio, out greska, 0, opis);
        if (slot == null) return false;
        return PlayFromPosition(slot, jacina, fadeMs, 0, out greska);
    }

    private static bool IsDeviceError(Errors err)
    {
        // These errors mean the output device itself failed. Callers run Recover for them rather
        // than only reporting the failure.
        return err is Errors.Start or Errors.Device or Errors.Driver or Errors.Init or Errors.Busy;
    }

    /// <summary>Ako je BASS izlaz zaustavljen, pokreće ga i ponovo pušta kanal.</summary>
    private bool TryStartAndPlay(int handle)
    {
        // Acts only when the last error is Errors.Start, which means the output is stopped. It
        // restarts the output and retries the play once.
        if (Bass.LastError != Errors.Start) return false;
        Log.LogError("Fajl(dani): izvlačit: BASS.BASS_Start() -> izvrški latencija.");
        return Bass.Start() && Bass.ChannelPlay(handle);
    }

    /// <summary>
    /// Called with _lock held, so the re-entrant Initialize at the end runs under the same lock.
    /// </summary>
    private void Recover(string razlog)
    {
        Log.LogError("Fajl(dani): audio: oporavak botom (" + razlog + ").");

        // Every tracked stream is freed and its pinned buffer or reader disposed before the device
        // is dropped, so no native reads point at released memory.
        foreach (KeyValuePair<int, IDisposable> kvp in _memorija.ToList())
        {
            try { Bass.StreamFree(kvp.Key); }
            catch {}
            kvp.Value.Dispose();
        }

        _memorija.Clear();
        _pripremljeni.Clear();
        _current = 0;
        _stream = 0;
        _utisano = false;
        _dzinglovaUToku = 0;
        _serijaHandle = 0;
        // Raising the series id makes any running RunSeries stop at its next check.
        Interlocked.Increment(ref _serijaId); // prekida tekuću seriju

        try
        {
            if (_uredjaj > 0) Bass.CurrentDevice = _uredjaj;
            // Bass.Free on the device in use also frees untracked channels such as a network or
            // file stream, which is why _current and _stream were zeroed above.
            Bass.Free();
        }
        catch
        {
        }

        // Must be cleared before Initialize, which otherwise returns at once.
        _init = false;

        if (Initialize(out string greska))
            Log.LogInfo("Fajl(dani): audio: DETALJNA inicijalizacija uspješna.");
        else
            Log.LogException("Fajl(dani): audio: DETALJNA inicijalizacija nije uspješna poslije oporavka: " + greska, null);
    }

    /// <summary>Pušta kanal kao tekuću muziku i utišava prethodnu.</summary>
    private bool StartChannel(int handle, int jacina, int fadeMs, string opis, out string greska)
    {
        // Starting at volume 0 and sliding over fadeMs gives a fade-in. Example: jacina 80 and
        // fadeMs 1500 reach 0.8 after 1.5 s.
        Bass.ChannelSetAttribute(handle, ChannelAttribute.Volume, 0f);
        Bass.ChannelSlideAttribute(handle, ChannelAttribute.Volume, Math.Clamp(jacina, 0, 100) / 100f, fadeMs);

        if (!Bass.ChannelPlay(handle) && !TryStartAndPlay(handle))
        {
            Errors err = Bass.LastError;
            greska = "BASS.BASS_ChannelPlay()=" + err;
            Log.LogException("Fajl(dani): IznavDa odpoćenistički: " + greska, null);
            FreeChannel(handle);

            if (IsDeviceError(err))
                Recover(greska);
            return false;
        }

        ZadnjiInfo = DescribeChannel(handle);
        int stari = _current;
        // If the outgoing channel was the network stream, _stream is cleared, so stream properties
        // stop reporting a channel that is fading out.
        if (stari == _stream) _stream = 0;
        _current = handle;
        _opisTrenutnog = opis;
        // dok traje džingl ili serija, nova muzika odmah ide utišana
        _utisano = false;
        // With a jingle or series running, this slide replaces the fade-in and takes the new music
        // straight to its ducked level over 500 ms. Example: duck factor 0 keeps it silent until
        // RestoreMusic.
        if (_dzinglovaUToku > 0)
        {
            Bass.ChannelSlideAttribute(handle, ChannelAttribute.Volume, _muzikaVolPct / 100f * _duckFaktor, 500);
            _utisano = true;
        }

        double trajanje = Bass.ChannelBytes2Seconds(handle, Bass.ChannelGetLength(handle));
        // Lengths of 0 or less, or a day or more, are shown as "uživo" (live).
        string opisTrajanja = trajanje > 0 && trajanje < 86400 ? $"{trajanje:F1} sek." : "uživo";
        Log.LogInfo($"Fajl(dani): preorepetajedituj: '{opis ?? "?"}' {opisTrajanja} ponavljanja {jacina}% lake pusna {fadeMs}ms." +
                    (stari != 0 ? " stara muzika utišava." : ""));

        // The previous music fades out over the same fadeMs while the new one fades in, which
        // gives a crossfade.
        if (stari != 0) FadeOutAndFree(stari, fadeMs);
        greska = null;
        return true;
    }

    /// <summary>Otkazuje seriju i utišava tekuću muziku.</summary>
    public void StopCurrent(int fadeMs)
    {
        // The series is cancelled before the lock is taken, so RunSeries can pick up the cancel
        // while it waits.
        CancelSeries();
        lock (_lock)
        {
            if (_current == 0) return;
            Log.LogInfo($"Fajl(dani): vratel: utiša/preorepettema: '{_opisTrenutnog ?? "?"}' lake {fadeMs} MS.");
            FadeOutAndFree(_current, fadeMs);
            _current = 0;
            _stream = 0;
        }
    }

    private void FadeOutAndFree(int handle, int fadeMs)
    {
        // The freeing runs fadeMs + 200 ms later under _lock, so the slide has finished before the
        // channel is released.
        Bass.ChannelSlideAttribute(handle, ChannelAttribute.Volume, 0f, fadeMs);
        _ = Task.Delay(fadeMs + 200).ContinueWith(_ =>
        {
            lock (_lock) FreeChannel(handle);
        });
    }

    private void FreeChannel(int handle)
    {
        // Callers must hold _lock. The resource is disposed only after the stream is freed, so
        // BASS no longer reads the pinned buffer or calls the reader.
        Bass.ChannelStop(handle);
        Bass.StreamFree(handle);
        if (_memorija.Remove(handle, out IDisposable resurs)) resurs.Dispose();
    }

    /// <summary>Oslobađa završene kanale.</summary>
    private void Cleanup()
    {
        // Frees tracked channels that have stopped, except the current music, the running series
        // repetition and prepared channels that have not started.
        foreach (int handle in _memorija.Keys.ToList())
        {
            if (handle == _current) continue;
            if (handle == _serijaHandle) continue; // tekuće ponavljanje serije
            if (_pripremljeni.Contains(handle)) continue; // pripremljen, još nije pušten
            if (Bass.ChannelIsActive(handle) == PlaybackState.Stopped) FreeChannel(handle);
        }

        // The current channel is freed too once it has stopped, which leaves no current music.
        if (_current != 0 && Bass.ChannelIsActive(_current) == PlaybackState.Stopped)
        {
            if (_current == _stream) _stream = 0;
            FreeChannel(_current);
            _current = 0;
        }
    }

    public void SetGlobalVolume(int jacina)
    {
        // Clamps to 0–100 and stores it multiplied by 100, because BASS's global stream volume
        // runs from 0 to 10000. Example: 75 becomes 7500.
        jacina = Math.Clamp(jacina, 0, 100);
        try
        {
            Bass.Configure(Configuration.GlobalStreamVolume, jacina * 100);
        }
        catch (Exception ex)
        {
            Log.LogError("Fajl(dani): preorepetajedituj: podstava efuz ponbrite: " + ex.Message);
        }
    }

    // =========================================================================
    //  MREŽNI STREAM
    // =========================================================================

    public bool StreamSvira
    {
        get
        {
            // Reports a stream only while it is also the current music. Once other music has
            // replaced it, this is false.
            lock (_lock) return _init && _stream != 0 && _stream == _current && Bass.ChannelIsActive(_stream) == PlaybackState.Playing;
        }
    }

    public PlaybackState? StanjeStreama
    {
        get
        {
            lock (_lock)
            {
                // Null means no network stream is the current music. Otherwise the stream's BASS
                // state is returned, so callers can tell playing from stalled.
                if (!_init || _stream == 0 || _stream != _current) return null;
                return Bass.ChannelIsActive(_stream);
            }
        }
    }

    /// <summary>
    /// The URL stream is created before _lock is taken, so the lock is not held while the
    /// connection opens, which is bounded by the timeouts set in Initialize.
    /// </summary>
    public bool PlayNetworkStream(string url, int jacina, int fadeMs, string opis, out string greska)
    {
        if (!Initialize(out greska)) return false;
        EnsureDevice();

        int handle = Bass.CreateStream(url, 0, BassFlags.Float, null, IntPtr.Zero);
        if (handle == 0)
            handle = Bass.CreateStream(url, 0, BassFlags.Default, null, IntPtr.Zero);

        if (handle == 0)
        {
            greska = "BASS.BASS_StreamCreateURL(httpstream, 0, BassFlags.Default, null, 0)=" + Bass.LastError;
            return false;
        }

        lock (_lock)
        {
            // Cleanup and StartChannel run under the lock. _stream is set only after a successful
            // start, so a failed start never leaves a stream handle behind.
            Cleanup();
            _muzikaVolPct = Math.Clamp(jacina, 0, 100);
            if (!StartChannel(handle, jacina, fadeMs, opis, out greska)) return false;
            _stream = handle;
            return true;
        }
    }

    /// <summary>Zaustavlja stream uz utišavanje i otkazuje tekuću seriju.</summary>
    public void StopStream(int fadeMs)
    {
        lock (_lock)
        {
            // Does nothing when no stream exists, so a running series is cancelled only if a
            // stream is being stopped.
            if (_stream == 0) return;
            CancelSeries();
            int stream = _stream;
            _stream = 0;
            // If the stream was the current music, the player is left with no current music.
            if (_current == stream) _current = 0;
            FadeOutAndFree(stream, fadeMs);
        }
    }

    private static string ReadTagString(nint pokazivac)
    {
        List<byte> bajtovi = new(256);
        const int maxDuzina = 8192;
        // Reads bytes up to the terminating zero, capped at 8192, so an unterminated tag cannot
        // run on indefinitely.
        for (int i = 0; i < maxDuzina; i++)
        {
            byte bajt = Marshal.ReadByte(pokazivac, i);
            if (bajt == 0) break;
            bajtovi.Add(bajt);
        }

        byte[] niz = bajtovi.ToArray();

        try
        {
            // The decoder is strict UTF-8 that throws on invalid bytes, so non-UTF-8 text falls
            // through to the Windows-1250 code page and, if that is unavailable, to Latin-1.
            return new UTF8Encoding(false, true).GetString(niz);
        }
        catch (DecoderFallbackException)
        {
        }

        try
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1250).GetString(niz);
        }
        catch
        {
            return Encoding.Latin1.GetString(niz);
        }
    }

    public string GetStreamTitle()
    {
        lock (_lock)
        {
            if (_stream == 0) return null;
            try
            {
                // Reads the stream's ICY metadata tag. No metadata, or any failure, gives null.
                nint tagovi = Bass.ChannelGetTags(_stream, TagType.META);
                if (tagovi == 0) return null;
                string meta = ReadTagString(tagovi);

                // ICY meta: "StreamTitle='Izvođač - Pjesma';"
                const string kljuc = "StreamTitle=";
                int pocetak = meta.IndexOf(kljuc, StringComparison.Ordinal);
                if (pocetak < 0) return null;
                // Skips the key and one character, the opening quote. The title runs up to the
                // next "';", or when there is none it is the rest with quotes and semicolons
                // trimmed from the end. The closing quote before the ';' is dropped too.
                pocetak += kljuc.Length + 1;
                int kraj = meta.IndexOf("';", pocetak, StringComparison.Ordinal);
                return kraj > pocetak ? meta.Substring(pocetak, kraj - pocetak).TrimEnd('\'') : meta[pocetak..].TrimEnd('\'', ';');
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>Pozicija i trajanje tekućeg zvuka u sekundama; za stream (0, 0).</summary>
    public (double pozicija, double duljina) GetProgress()
    {
        lock (_lock)
        {
            // Network streams and idle states give (0, 0). The position is never negative, and
            // lengths outside 0–86400 s count as 0.
            if (!_init || _current == 0 || _current == _stream) return (0, 0);
            double pozicija = Bass.ChannelBytes2Seconds(_current, Bass.ChannelGetPosition(_current));
            double trajanje = Bass.ChannelBytes2Seconds(_current, Bass.ChannelGetLength(_current));
            return (Math.Max(0, pozicija), trajanje is > 0 and < 86400 ? trajanje : 0);
        }
    }

    public string GetStatusText()
    {
        lock (_lock)
        {
            if (!_init) return "zaustavljeno";
            if (_current == 0) return "nema izvođenja";

            // A current channel that has stopped is reported as "zaustavljeno" even before Cleanup
            // frees it.
            PlaybackState stanje = Bass.ChannelIsActive(_current);
            if (stanje == PlaybackState.Stopped) return "zaustavljeno";

            if (_current == _stream)
            {
                // GetStreamTitle takes _lock again, which the re-entrant lock allows.
                string naslov = GetStreamTitle();
                return $"stream {stanje.ToString().ToLowerInvariant()}" +
                       (string.IsNullOrEmpty(naslov) ? "" : " - " + naslov) +
                       " - " + _opisTrenutnog;
            }

            double pozicija = Bass.ChannelBytes2Seconds(_current, Bass.ChannelGetPosition(_current));
            double trajanje = Bass.ChannelBytes2Seconds(_current, Bass.ChannelGetLength(_current));
            Bass.ChannelGetAttribute(_current, ChannelAttribute.Volume, out float jacina);

            string opis = string.IsNullOrEmpty(_opisTrenutnog) ? "" : " - " + _opisTrenutnog;
            // Example: "playing 12.3/45.0 sek. za 80%" followed by the description. The percentage
            // is the channel's live volume attribute, so it reflects any fade or duck in progress.
            return $"{stanje.ToString().ToLowerInvariant()} {pozicija:F1}/{trajanje:F1} sek. za {jacina * 100f:F0}%" + opis;
        }
    }

    /// <summary>Svake 3 sekunde provjerava listu izlaznih uređaja.</summary>
    private async Task MonitorLoop()
    {
        while (true)
        {
            // The delay comes first, so the first scan runs three seconds after init. Exceptions
            // are logged, and the loop never ends.
            await Task.Delay(3000);

            try { RefreshDevices(); }
            catch (Exception ex) { Log.LogError("Fajl(dani): izlaz: GRTE LCDC-a: " + ex.Message); }
        }
    }
}
