/*
 * Loads and caches the player's startup settings from an XML file in the base folder, and answers
 * the platform questions the rest of the player asks through IPlatform: version, machine name,
 * boot time, network state and disk space. GetSettings re-parses the file only when its write time
 * changes. Refresh resets the player number in that file and clears the cache so the next
 * GetSettings re-reads it, and ParseConfig turns the root element's attributes into a
 * PlayerSettings. InitializeFolders runs the startup steps in a fixed order: folders and log, file
 * cache, index import, player, then the web control server. One lock guards the cached settings
 * and their write time.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using ha;
using System.Xml;
using Alarms;

namespace Callbacks;

/// <summary>
/// Derived platform classes supply the device name and serial number; paths, settings and system
/// checks are shared here.
/// </summary>
public abstract class DeviceHostBase : IPlatform
{
    private readonly string _baza;
    private readonly object _brava = new();
    /// <summary>
    /// Last parsed settings; null until the first GetSettings call, and null again after Refresh,
    /// which makes the next call parse the file again.
    /// </summary>
    private PlayerSettings? _konfig;
    /// <summary>
    /// UTC write time of the settings file when _konfig was parsed, or DateTime.MinValue if the
    /// file did not exist; each GetSettings call compares against it to detect edits.
    /// </summary>
    private DateTime _konfigVrijeme;

    protected DeviceHostBase(string baza)
    {
        // Stored as a full path, so Folder, DataFolder and StartupXml stay absolute even if the
        // working directory changes later.
        _baza = Path.GetFullPath(baza);
    }

    public abstract string Naziv { get; }
    public abstract string SerijskiBroj { get; }
    public string Baza => _baza;
    public string Folder => Path.Combine(_baza, Messages.GY());
    public string DataFolder => Path.Combine(_baza, Messages.Gy());

    public string StartupXml
    {
        get
        {
            // Tries three candidate names in order and returns the first file that exists. If none
            // exists it still returns the first candidate's path, so readers see a missing file
            // rather than a null.
            foreach (string naziv in new[]
                     {
                         Messages.GZ(),
                         Messages.Gz(),
                         Messages.gA()
                     })
            {
                string putanja =
                    Path.Combine(_baza, naziv);
                if (File.Exists(putanja))
                {
                    return putanja;
                }
            }

            return Path.Combine(_baza,
                Messages.GZ());
        }
    }

    public virtual string Verzija =>
        System.Reflection.Assembly
            .GetEntryAssembly()?
            .GetName()
            .Version?.ToString(3)
        ?? Messages.L();
    public virtual string NazivUredjaja =>
        Environment.MachineName;
    /// <summary>
    /// Boot time is estimated as the current local time minus the milliseconds since system start,
    /// so it can drift slightly between calls and after clock changes.
    /// </summary>
    public DateTime PaljenjeUredjaja =>
        DateTime.Now -
        TimeSpan.FromMilliseconds(
            Environment.TickCount64);

    public PlayerSettings GetSettings()
    {
        lock (_brava)
        {
            try
            {
                string putanja =
                    StartupXml;
                DateTime vrijeme =
                    File.Exists(putanja)
                        ? File
                            .GetLastWriteTimeUtc(
                                putanja)
                        : DateTime.MinValue;
                // Parses on the first call or when the write time differs from the cached one. A
                // missing file gives MinValue, so defaults are parsed once and then stay cached
                // until the file appears.
                if (_konfig is null ||
                    vrijeme !=
                        _konfigVrijeme)
                {
                    _konfig = ParseConfig(
                        putanja);
                    _konfigVrijeme =
                        vrijeme;
                    string serveri =
                        Messages.ga()
                        + _konfig.PlayerId
                        + Messages.gB()
                        + _konfig.ServeriTekst;
                    // Optional parts of the summary log line are left out when the storage limit
                    // is 0 or the card or stream host is blank.
                    string maks =
                        _konfig.MaxDataGb >
                            0 ?
                            Messages.gb()
                            + _konfig.MaxDataGb
                            + Messages.gC() :
                            Messages.L();
                    string kartica =
                        string.IsNullOrWhiteSpace(
                            _konfig
                                .ZvucnaKartica)
                            ?
                            Messages.L() :
                            Messages.gc()
                            + _konfig
                                .ZvucnaKartica
                                +
                            Messages.gD();
                    string stream =
                        string.IsNullOrWhiteSpace(
                            _konfig
                                .StreamHost)
                            ?
                            Messages.L() :
                            Messages.gd()
                            + _konfig
                                .StreamHost;
                    Log.LogInfo(
                        serveri +
                        maks +
                        kartica +
                        stream);
                }
            }
            catch (Exception greska)
            {
                Log.LogException(Messages.GZ(),
                    greska);
                // On failure the previous settings are kept, or defaults if none were ever loaded.
                // _konfigVrijeme is not updated, so the next call tries to parse again.
                _konfig ??= new();
            }

            return _konfig;
        }
    }

    /// <summary>
    /// Overwrites the player number attribute in the settings file with a fixed value and clears
    /// the cache. It does nothing if the file or attribute is missing, and it logs XML or IO errors
    /// instead of throwing.
    /// </summary>
    public void Refresh()
    {
        lock (_brava)
        {
            try
            {
                string putanja =
                    StartupXml;
                if (!File.Exists(putanja))
                {
                    return;
                }

                XmlDocument doc = new();
                doc.Load(putanja);
                XmlElement? root =
                    doc.DocumentElement;
                if (root is null ||
                    !root.HasAttribute(
                        Messages.gE()))
                {
                    return;
                }

                root.SetAttribute(
                    Messages.gE(),
                    Messages.q());
                doc.Save(putanja);
                _konfig = null;
                Log.LogInfo(Messages.ge());
            }
            catch (Exception greska)
            {
                Log.LogException(Messages.gF(),
                    greska);
            }
        }
    }

    /// <summary>
    /// Static and lock-free. It returns defaults for a missing file or a document without a root,
    /// but lets XML load errors reach the caller; GetSettings catches them.
    /// </summary>
    public static PlayerSettings ParseConfig(string putanja)
    {
        PlayerSettings konfig = new();
        if (!File.Exists(putanja))
        {
            return konfig;
        }

        XmlDocument doc = new();
        doc.Load(putanja);
        XmlElement? root =
            doc.DocumentElement;
        if (root is null) return konfig;

        // An absent or non-numeric id gives 0.
        _ = int.TryParse(
            root.GetAttribute(
                Messages.gE()),
            out int id);
        konfig.PlayerId = id;
        foreach (string server in
                 root.GetAttribute(Messages.gf())
                     .Split(';',
                         StringSplitOptions
                             .RemoveEmptyEntries |
                         StringSplitOptions
                             .TrimEntries))
        {
            int dvotacka =
                server.LastIndexOf(':');
            if (dvotacka > 0 &&
                int.TryParse(
                    server[(dvotacka +
                        1)..],
                    out int port))
            {
                konfig.Serveri.Add((
                    server[..dvotacka],
                    port));
            }
            else
            {
                konfig.Serveri.Add((
                    server,
                    1653));
            }
        }
        _ = int.TryParse(
            root.GetAttribute(
                Messages.gG()),
            out int maksGb);
        // Negative or unparseable limits become 0, which GetSettings then leaves out of its log
        // line.
        konfig.MaxDataGb =
            Math.Max(0, maksGb);
        konfig.ZvucnaKartica =
            root.GetAttribute(
                Messages.Ci());
        konfig.StreamHost =
            root.GetAttribute(
                Messages.Cj());
        return konfig;
    }

    /// <summary>
    /// Only checks that the OS reports some network interface as up; no server is contacted. On
    /// failure razlog holds a message for the caller.
    /// </summary>
    public bool TryValidate(out string? razlog)
    {
        razlog = null;
        if (NetworkInterface
            .GetIsNetworkAvailable())
        {
            return true;
        }

        razlog = Messages.gg();
        return false;
    }

    /// <summary>
    /// Always returns null, so callers get no session scope to dispose.
    /// </summary>
    public IDisposable? BeginSession()
    {
        return null;
    }

    /// <summary>
    /// Chooses between the card stored through ParentalLock and the card in the settings file, and
    /// the later source wins. The file's UTC write time is converted to local time before the
    /// comparison. If no file was ever read, the file time stays MinValue, so any stored timestamp
    /// after that wins.
    /// </summary>
    public string GetSelectedCard()
    {
        // Under the settings lock, so the file time belongs to the settings read here.
        lock (_brava)
        {
            PlayerSettings konfig =
                GetSettings();
            DateTime postavkaVrijeme =
                ParentalLock.ReadTimestamp(Messages.Ci());
            DateTime konfigVrijeme =
                _konfigVrijeme ==
                    DateTime.MinValue
                    ?
                    DateTime.MinValue :
                    _konfigVrijeme
                        .ToLocalTime();
            return postavkaVrijeme >
                konfigVrijeme ?
                ParentalLock.ReadSetting(
                    Messages
                        .Ci()) :
                konfig
                    .ZvucnaKartica;
        }
    }

    public (long Total,
        long Available)
        GetStorageUsage(string putanja)
    {
        string puna =
            Path.GetFullPath(
                putanja);
        // Picks the ready drive whose root is the longest prefix of the full path, which is the
        // most specific mount. For /srv/media/a.mp4 with roots / and /srv/media, /srv/media wins.
        // Case is ignored only on Windows.
        DriveInfo? disk =
            DriveInfo
                .GetDrives()
                .Where(d =>
                    d.IsReady &&
                    puna.StartsWith(
                        d
                            .RootDirectory
                            .FullName,
                        OperatingSystem
                            .IsWindows()
                            ?
                        StringComparison
                            .OrdinalIgnoreCase :
                        StringComparison
                            .Ordinal))
                .MaxBy(d =>
                    d.RootDirectory
                        .FullName
                        .Length);
        if (disk is not null)
            return (disk.TotalSize,
                disk.AvailableFreeSpace);
        // A path with no matching ready drive gives (0, 0) rather than an exception.
        return (0L, 0L);
    }

    /// <summary>
    /// Order matters here. The folder must exist before the log writes into it, and the file cache
    /// is set up before ImportIndex, which does nothing when FileCache.Instance is null.
    /// </summary>
    public void InitializeFolders()
    {
        Directory
            .CreateDirectory(Folder);
        Log.Initialize(Folder);
        FileCache.Initialize(DataFolder,
            Path.Combine(Folder,
                Messages.dh()));
        FileIndexer.ImportIndex(Folder);
        Alarms.Application.Start(this);
        WebControlServer.StartServer(ReadWebPort());
    }

    /// <summary>
    /// Reads the settings file directly on every call, bypassing the cached settings.
    /// </summary>
    private int ReadWebPort()
    {
        try
        {
            XmlDocument doc = new();
            doc.Load(StartupXml);
            if (int.TryParse(
                    doc.DocumentElement
                        ?.GetAttribute(
                            Messages.gH()),
                    out int port) &&
                port > 0 &&
                port < 65536)
            {
                return port;
            }
        }
        catch
        {
        }

        // A missing file, bad XML, a missing attribute or a value outside 1 to 65535 all fall back
        // to 8090.
        return 8090;
    }
}
