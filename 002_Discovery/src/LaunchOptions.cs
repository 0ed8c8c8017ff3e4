/*
 * Builds launch options from "--key=value" arguments; keys are case-insensitive and values lose
 * surrounding spaces and quotes. The folder defaults to the program directory. When no port from 1
 * to 65535 is given, the port comes from the folder's config file.
 */
namespace Discovery;

internal sealed class LaunchOptions
{
    public string Folder;
    public int Port;
    public string? Snimak;

    public static LaunchOptions ParseArgs(string[] argv)
    {
        var opcije = new LaunchOptions { Folder = AppContext.BaseDirectory };
        foreach (string s in argv)
        {
            int r = s.IndexOf('=');
            if (!s.StartsWith("--") || r < 0) continue;
            string kljuc = s[2..r].ToLowerInvariant();
            string vr = s[(r + 1)..].Trim().Trim('"');
            if (kljuc == "folder") opcije.Folder = vr;
            else if (kljuc == "port" && int.TryParse(vr, out int p) && p > 0 && p < 65536) opcije.Port = p;
            else if (kljuc == "snapshot") opcije.Snimak = vr;
        }
        if (opcije.Port == 0) opcije.Port = ReadConfiguredPort(opcije.Folder);
        return opcije;
    }

    private static int ReadConfiguredPort(string folder)
    {
        try
        {
            var x = new System.Xml.XmlDocument();
            x.Load(Path.Combine(folder, "A6Dynamicradio.xml"));
            if (int.TryParse(x.DocumentElement?.GetAttribute("port"), out int p) && p > 0 && p < 65536) return p;
        }
        catch { }
        // A missing file, bad XML or an out-of-range port all end in 8090.
        return 8090;
    }
}
