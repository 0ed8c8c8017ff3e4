/*
 * Stands in for the BASS audio library (the ManagedBass wrapper) and the sound card behind it.
 * No sound is produced. It keeps what the library and the card would keep: a short fixed list of
 * output devices that are initialised, selected and freed; channels that belong to a device, are
 * described from their RIFF/WAVE header (memory, file-reader callbacks or a file path) or read as
 * an internet radio stream over HTTP (NetStream.cs); a playing channel's position runs with the
 * clock up to its length; volume, slides, positions and the global stream volume are kept. As in
 * BASS, the last error is per thread. Only the members the player calls are here.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ManagedBass;

/// <summary>Error codes, with BASS's numbers.</summary>
public enum Errors
{
    OK = 0,
    FileOpen = 2,
    Driver = 3,
    Handle = 5,
    Position = 7,
    Init = 8,
    Start = 9,
    Already = 14,
    Device = 23,
    NoInternet = 32,
    NotAvailable = 37,
    Timeout = 40,
    FileFormat = 41,
    Codec = 44,
    Busy = 46,
    Unknown = -1
}

public enum PlaybackState { Stopped = 0, Playing = 1, Stalled = 2, PausedDevice = 4 }

[Flags] public enum BassFlags { Default = 0, Float = 0x100, Prescan = 0x20000 }

public enum ChannelAttribute { Volume = 2 }

public enum Configuration { GlobalStreamVolume = 5, NetTimeOut = 11, IncludeDefaultDevice = 36, NetReadTimeOut = 37 }

public enum TagType { META = 5 }

public enum StreamSystem { NoBuffer = 0 }

[Flags] public enum DeviceInitFlags { Default = 0 }

/// <summary>Stream = a stream whose content is not decoded here (internet radio).</summary>
public enum ChannelType { Stream = 0x10000, WAV = 0x40000 }

public delegate void FileCloseProcedure(IntPtr user);
public delegate long FileLengthProcedure(IntPtr user);
public delegate int FileReadProcedure(IntPtr buffer, int length, IntPtr user);
public delegate bool FileSeekProcedure(long offset, IntPtr user);
/// <summary>Receives the downloaded audio data of a URL stream; buffer 0 when the download ends.</summary>
public delegate void DownloadProcedure(IntPtr buffer, int length, IntPtr user);

public sealed class FileProcedures
{
    public FileCloseProcedure Close = null!;
    public FileLengthProcedure Length = null!;
    public FileReadProcedure Read = null!;
    public FileSeekProcedure Seek = null!;
}

public struct DeviceInfo
{
    public string Name;
    public bool IsDefault;
    public bool IsEnabled;
}

public struct ChannelInfo
{
    public int Frequency;
    public int Channels;
    public BassFlags Flags;
    public ChannelType ChannelType;
}

public static class Bass
{
    private sealed class Uredjaj(string naziv, bool podrazumijevani)
    {
        public readonly string Naziv = naziv;
        public readonly bool Podrazumijevani = podrazumijevani;
        public bool Inicijalizovan;
        public int Frekvencija;
    }

    private sealed class Kanal
    {
        public int Uredjaj;
        public int Frekvencija;
        public int Kanali;
        /// <summary>Bytes per sample of the output: 4 with Float, otherwise 2 (16-bit).</summary>
        public int Sirina;
        public BassFlags Zastavice;
        public ChannelType Tip;
        /// <summary>Length in output bytes; -1 for a live stream.</summary>
        public long Duzina;

        public bool Svira;
        /// <summary>Position in bytes when it last started or stopped.</summary>
        public long Pozicija;
        public long PustenOd;

        public float Jacina = 1f;
        public bool Klizi;
        public float KlizOd, KlizDo;
        public long KlizPocetak;
        public int KlizMs;

        public FileProcedures? Procedure;
        public IntPtr Korisnik;
        public NetStream? Mreza;
        public IntPtr Tag;
        public int TagVerzija;

        public int Blok => Kanali * Sirina;
    }

    // Device 0 is BASS's "No sound" device; the player lists from 1.
    private static readonly Uredjaj[] _uredjaji =
    [
        new("No sound", false),
        new("Default", true),
        new("Linijski izlaz", false)
    ];

    private static readonly object _brava = new();
    private static readonly Dictionary<int, Kanal> _kanali = new();
    private static readonly Dictionary<Configuration, int> _postavke = new()
    {
        [Configuration.GlobalStreamVolume] = 10000,
        [Configuration.NetTimeOut] = 5000,
        [Configuration.IncludeDefaultDevice] = 0,
        [Configuration.NetReadTimeOut] = 0
    };
    private static int _zadnjiHandle;
    private static int _tekuci = -1;

    [ThreadStatic] private static Errors _greska;

    public static Version Version => new(2, 4);

    /// <summary>Error of the last call made on this thread.</summary>
    public static Errors LastError => _greska;

    private static bool Greska(Errors greska)
    {
        _greska = greska;
        return greska == Errors.OK;
    }

    // =========================================================================
    //  UREĐAJI
    // =========================================================================

    public static int CurrentDevice
    {
        get
        {
            lock (_brava)
            {
                Greska(_tekuci < 0 ? Errors.Init : Errors.OK);
                return _tekuci;
            }
        }
        set
        {
            lock (_brava)
            {
                if (value < 0 || value >= _uredjaji.Length) Greska(Errors.Device);
                else if (!_uredjaji[value].Inicijalizovan) Greska(Errors.Init);
                else { _tekuci = value; Greska(Errors.OK); }
            }
        }
    }

    public static bool GetDeviceInfo(int device, out DeviceInfo info)
    {
        info = default;
        if (device < 0 || device >= _uredjaji.Length) return Greska(Errors.Device);
        info = new DeviceInfo { Name = _uredjaji[device].Naziv, IsDefault = _uredjaji[device].Podrazumijevani, IsEnabled = true };
        return Greska(Errors.OK);
    }

    /// <summary>Device -1 is the default one. An initialised device answers Errors.Already.</summary>
    public static bool Init(int device, int frequency, DeviceInitFlags flags, IntPtr win, IntPtr clsid)
    {
        lock (_brava)
        {
            if (device == -1) device = Array.FindIndex(_uredjaji, u => u.Podrazumijevani);
            if (device < 0 || device >= _uredjaji.Length) return Greska(Errors.Device);
            if (_uredjaji[device].Inicijalizovan) return Greska(Errors.Already);

            _uredjaji[device].Inicijalizovan = true;
            _uredjaji[device].Frekvencija = frequency > 0 ? frequency : 44100;
            _tekuci = device;
            return Greska(Errors.OK);
        }
    }

    /// <summary>Frees the current device and every channel on it.</summary>
    public static bool Free()
    {
        List<Kanal> oslobodjeni = new();
        lock (_brava)
        {
            if (_tekuci < 0) return Greska(Errors.Init);
            int uredjaj = _tekuci;
            foreach ((int handle, Kanal kanal) in _kanali.Where(k => k.Value.Uredjaj == uredjaj).ToList())
            {
                _kanali.Remove(handle);
                oslobodjeni.Add(kanal);
            }

            _uredjaji[uredjaj].Inicijalizovan = false;
            _tekuci = -1;
        }

        foreach (Kanal kanal in oslobodjeni) Zatvori(kanal);
        return Greska(Errors.OK);
    }

    /// <summary>The output of an initialised device is always running here.</summary>
    public static bool Start()
    {
        lock (_brava) return Greska(_tekuci < 0 ? Errors.Init : Errors.OK);
    }

    public static bool Configure(Configuration option, bool value) => Configure(option, value ? 1 : 0);

    public static bool Configure(Configuration option, int value)
    {
        lock (_brava) _postavke[option] = value;
        return Greska(Errors.OK);
    }

    public static int GetConfig(Configuration option)
    {
        lock (_brava)
        {
            Greska(Errors.OK);
            return _postavke[option];
        }
    }

    // =========================================================================
    //  STVARANJE KANALA
    // =========================================================================

    /// <summary>A WAV file in memory; the memory is read only while the stream is created.</summary>
    public static int CreateStream(IntPtr memory, long offset, long length, BassFlags flags)
    {
        if (!UredjajSpreman()) return 0;
        Errors greska = Wave.Describe((pozicija, broj) =>
        {
            int n = (int)Math.Max(0, Math.Min(broj, length - pozicija));
            byte[] bajtovi = new byte[n];
            if (n > 0) Marshal.Copy(memory + (nint)(offset + pozicija), bajtovi, 0, n);
            return bajtovi;
        }, length, out WaveFormat format);
        return NoviWav(greska, format, flags, null, IntPtr.Zero);
    }

    /// <summary>A WAV file read through the caller's callbacks (Length, Seek, Read); Close is
    /// called when the stream is freed.</summary>
    public static int CreateStream(StreamSystem system, BassFlags flags, FileProcedures procedures, IntPtr user)
    {
        if (!UredjajSpreman()) return 0;
        Errors greska = Wave.Describe((pozicija, broj) =>
        {
            if (!procedures.Seek(pozicija, user)) return [];
            IntPtr bafer = Marshal.AllocHGlobal(Math.Max(broj, 1));
            try
            {
                int procitano = 0;
                while (procitano < broj)
                {
                    int n = procedures.Read(bafer + procitano, broj - procitano, user);
                    if (n <= 0) break;
                    procitano += n;
                }

                byte[] bajtovi = new byte[procitano];
                Marshal.Copy(bafer, bajtovi, 0, procitano);
                return bajtovi;
            }
            finally
            {
                Marshal.FreeHGlobal(bafer);
            }
        }, procedures.Length(user), out WaveFormat format);
        return NoviWav(greska, format, flags, procedures, user);
    }

    /// <summary>A WAV file on disk; length 0 means up to the end of the file.</summary>
    public static int CreateStream(string file, long offset, long length, BassFlags flags)
    {
        if (!UredjajSpreman()) return 0;
        FileStream fajl;
        try
        {
            fajl = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }
        catch (Exception)
        {
            Greska(Errors.FileOpen);
            return 0;
        }

        using (fajl)
        {
            long ukupno = length > 0 ? Math.Min(length, fajl.Length - offset) : fajl.Length - offset;
            Errors greska = Wave.Describe((pozicija, broj) =>
            {
                int n = (int)Math.Max(0, Math.Min(broj, ukupno - pozicija));
                byte[] bajtovi = new byte[n];
                fajl.Position = offset + pozicija;
                fajl.ReadExactly(bajtovi);
                return bajtovi;
            }, ukupno, out WaveFormat format);
            return NoviWav(greska, format, flags, null, IntPtr.Zero);
        }
    }

    /// <summary>An internet radio stream. Fails when the connection cannot be opened within
    /// NetTimeOut; afterwards it is read in the background (NetStream).</summary>
    public static int CreateStream(string url, int offset, BassFlags flags, DownloadProcedure? procedure, IntPtr user)
    {
        if (!UredjajSpreman()) return 0;
        int cekanje, citanje;
        lock (_brava)
        {
            cekanje = _postavke[Configuration.NetTimeOut];
            citanje = _postavke[Configuration.NetReadTimeOut];
        }

        NetStream? mreza = NetStream.Open(url, offset, cekanje, citanje, procedure, user, out Errors greska);
        if (mreza == null)
        {
            Greska(greska);
            return 0;
        }

        int handle = Dodaj(new Kanal { Kanali = 2, Sirina = flags.HasFlag(BassFlags.Float) ? 4 : 2, Zastavice = flags, Tip = ChannelType.Stream, Duzina = -1, Mreza = mreza });
        if (handle == 0) mreza.Dispose();
        return handle;
    }

    private static bool UredjajSpreman()
    {
        lock (_brava) return Greska(_tekuci < 0 ? Errors.Init : Errors.OK);
    }

    private static int NoviWav(Errors greska, WaveFormat format, BassFlags flags, FileProcedures? procedure, IntPtr korisnik)
    {
        if (greska != Errors.OK)
        {
            Greska(greska);
            return 0;
        }

        int sirina = flags.HasFlag(BassFlags.Float) ? 4 : 2;
        return Dodaj(new Kanal
        {
            Frekvencija = format.Frequency,
            Kanali = format.Channels,
            Sirina = sirina,
            Zastavice = flags,
            Tip = ChannelType.WAV,
            Duzina = format.Frames * format.Channels * sirina,
            Procedure = procedure,
            Korisnik = korisnik
        });
    }

    /// <summary>Registers a channel on the current device (checked again, it may have been freed
    /// while the data was read).</summary>
    private static int Dodaj(Kanal kanal)
    {
        lock (_brava)
        {
            if (_tekuci < 0)
            {
                Greska(Errors.Init);
                return 0;
            }

            kanal.Uredjaj = _tekuci;
            // A stream whose content is not decoded takes the device's output rate.
            if (kanal.Frekvencija == 0) kanal.Frekvencija = _uredjaji[_tekuci].Frekvencija;
            int handle = ++_zadnjiHandle;
            _kanali[handle] = kanal;
            Greska(Errors.OK);
            return handle;
        }
    }

    public static bool StreamFree(int handle)
    {
        Kanal? kanal;
        lock (_brava)
        {
            if (!_kanali.Remove(handle, out kanal)) return Greska(Errors.Handle);
        }

        Zatvori(kanal);
        return Greska(Errors.OK);
    }

    /// <summary>Outside the lock: the caller's Close and the HTTP reader may take their time.</summary>
    private static void Zatvori(Kanal kanal)
    {
        kanal.Mreza?.Dispose();
        if (kanal.Tag != IntPtr.Zero) Marshal.FreeHGlobal(kanal.Tag);
        kanal.Tag = IntPtr.Zero;
        kanal.Procedure?.Close(kanal.Korisnik);
    }

    private static bool Nadji(int handle, out Kanal kanal)
    {
        if (_kanali.TryGetValue(handle, out kanal!)) return Greska(Errors.OK);
        return Greska(Errors.Handle);
    }

    // =========================================================================
    //  REPRODUKCIJA I POZICIJA
    // =========================================================================

    /// <summary>Position in bytes; a channel that reaches its length stops there.</summary>
    private static long Pozicija(Kanal kanal)
    {
        if (!kanal.Svira) return kanal.Pozicija;
        long okvira = (long)(Stopwatch.GetElapsedTime(kanal.PustenOd).TotalSeconds * kanal.Frekvencija);
        long pozicija = kanal.Pozicija + okvira * kanal.Blok;
        if (kanal.Duzina >= 0 && pozicija >= kanal.Duzina)
        {
            kanal.Pozicija = kanal.Duzina;
            kanal.Svira = false;
            return kanal.Duzina;
        }

        return pozicija;
    }

    public static bool ChannelPlay(int handle, bool restart = false)
    {
        lock (_brava)
        {
            if (!Nadji(handle, out Kanal kanal)) return false;
            kanal.Pozicija = restart ? 0 : Pozicija(kanal);
            kanal.PustenOd = Stopwatch.GetTimestamp();
            kanal.Svira = true;
            return true;
        }
    }

    public static bool ChannelStop(int handle)
    {
        lock (_brava)
        {
            if (!Nadji(handle, out Kanal kanal)) return false;
            kanal.Pozicija = Pozicija(kanal);
            kanal.Svira = false;
            return true;
        }
    }

    public static PlaybackState ChannelIsActive(int handle)
    {
        lock (_brava)
        {
            if (!Nadji(handle, out Kanal kanal)) return PlaybackState.Stopped;
            Pozicija(kanal);
            if (!kanal.Svira) return PlaybackState.Stopped;
            return kanal.Mreza?.State ?? PlaybackState.Playing;
        }
    }

    public static ChannelInfo ChannelGetInfo(int handle)
    {
        lock (_brava)
        {
            if (!Nadji(handle, out Kanal kanal)) return default;
            return new ChannelInfo { Frequency = kanal.Frekvencija, Channels = kanal.Kanali, Flags = kanal.Zastavice, ChannelType = kanal.Tip };
        }
    }

    /// <summary>Length in bytes; -1 (Errors.NotAvailable) for a live stream.</summary>
    public static long ChannelGetLength(int handle)
    {
        lock (_brava)
        {
            if (!Nadji(handle, out Kanal kanal)) return -1;
            if (kanal.Duzina < 0) Greska(Errors.NotAvailable);
            return kanal.Duzina;
        }
    }

    public static long ChannelGetPosition(int handle)
    {
        lock (_brava)
        {
            if (!Nadji(handle, out Kanal kanal)) return -1;
            return Pozicija(kanal);
        }
    }

    /// <summary>A live stream cannot seek; a position past the end is refused.</summary>
    public static bool ChannelSetPosition(int handle, long position)
    {
        lock (_brava)
        {
            if (!Nadji(handle, out Kanal kanal)) return false;
            if (kanal.Duzina < 0) return Greska(Errors.NotAvailable);
            if (position < 0 || position >= kanal.Duzina) return Greska(Errors.Position);
            kanal.Pozicija = position - position % kanal.Blok;
            kanal.PustenOd = Stopwatch.GetTimestamp();
            return true;
        }
    }

    public static double ChannelBytes2Seconds(int handle, long position)
    {
        lock (_brava)
        {
            if (!Nadji(handle, out Kanal kanal)) return -1;
            return position / (double)(kanal.Frekvencija * kanal.Blok);
        }
    }

    public static long ChannelSeconds2Bytes(int handle, double position)
    {
        lock (_brava)
        {
            if (!Nadji(handle, out Kanal kanal)) return -1;
            return (long)(position * kanal.Frekvencija) * kanal.Blok;
        }
    }

    // =========================================================================
    //  JAČINA
    // =========================================================================

    /// <summary>Volume now; a slide runs linearly from its start value to its target.</summary>
    private static float Jacina(Kanal kanal)
    {
        if (!kanal.Klizi) return kanal.Jacina;
        double dio = Stopwatch.GetElapsedTime(kanal.KlizPocetak).TotalMilliseconds / kanal.KlizMs;
        if (dio >= 1)
        {
            kanal.Klizi = false;
            kanal.Jacina = kanal.KlizDo;
            return kanal.Jacina;
        }

        return (float)(kanal.KlizOd + (kanal.KlizDo - kanal.KlizOd) * dio);
    }

    public static bool ChannelSetAttribute(int handle, ChannelAttribute attribute, float value)
    {
        lock (_brava)
        {
            if (!Nadji(handle, out Kanal kanal)) return false;
            kanal.Klizi = false;
            kanal.Jacina = value;
            return true;
        }
    }

    public static bool ChannelGetAttribute(int handle, ChannelAttribute attribute, out float value)
    {
        lock (_brava)
        {
            value = 0;
            if (!Nadji(handle, out Kanal kanal)) return false;
            value = Jacina(kanal);
            return true;
        }
    }

    public static bool ChannelSlideAttribute(int handle, ChannelAttribute attribute, float value, int time)
    {
        lock (_brava)
        {
            if (!Nadji(handle, out Kanal kanal)) return false;
            kanal.KlizOd = Jacina(kanal);
            kanal.KlizDo = value;
            kanal.KlizPocetak = Stopwatch.GetTimestamp();
            kanal.KlizMs = time;
            kanal.Klizi = time > 0;
            if (time <= 0) kanal.Jacina = value;
            return true;
        }
    }

    // =========================================================================
    //  PRESELJENJE I TAGOVI
    // =========================================================================

    /// <summary>Moves a channel to another initialised device; it keeps playing there.</summary>
    public static bool ChannelSetDevice(int handle, int device)
    {
        lock (_brava)
        {
            if (device < 0 || device >= _uredjaji.Length) return Greska(Errors.Device);
            if (!_uredjaji[device].Inicijalizovan) return Greska(Errors.Init);
            if (!Nadji(handle, out Kanal kanal)) return false;
            kanal.Uredjaj = device;
            return true;
        }
    }

    /// <summary>
    /// META: the last ICY metadata block of a URL stream (e.g. "StreamTitle='...';") as the
    /// server sent its bytes, zero-terminated. The memory belongs to the channel and stays valid
    /// until the block changes and this is called again, or the stream is freed.
    /// </summary>
    public static IntPtr ChannelGetTags(int handle, TagType tags)
    {
        lock (_brava)
        {
            if (!Nadji(handle, out Kanal kanal)) return IntPtr.Zero;
            (byte[]? blok, int verzija) = kanal.Mreza?.Meta ?? (null, 0);
            if (blok == null)
            {
                Greska(Errors.NotAvailable);
                return IntPtr.Zero;
            }

            if (verzija != kanal.TagVerzija)
            {
                if (kanal.Tag != IntPtr.Zero) Marshal.FreeHGlobal(kanal.Tag);
                kanal.Tag = Marshal.AllocHGlobal(blok.Length + 1);
                Marshal.Copy(blok, 0, kanal.Tag, blok.Length);
                Marshal.WriteByte(kanal.Tag, blok.Length, 0);
                kanal.TagVerzija = verzija;
            }

            return kanal.Tag;
        }
    }
}
