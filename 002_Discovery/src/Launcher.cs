/*
 * Starts the program. With "--aspekt=" it only updates the autostart setting and exits. Otherwise
 * a per-user named mutex allows one window, unless a snapshot argument is given, and then it runs
 * MainForm.
 */
using System.Windows.Forms;

namespace Discovery;

internal static class Launcher
{
    [STAThread]
    private static void Main(string[] argv)
    {
        AppInit.ConfigureApplication();

        string? aspekt = argv.FirstOrDefault(arg => arg.StartsWith("--aspekt=",
            StringComparison.OrdinalIgnoreCase));
        if (aspekt != null)
        {
            // Drops the 9-character "--aspekt=" prefix. "da", "1", "true" or "ukljuci" turn
            // autostart on, and anything else turns it off.
            string vrijednost = aspekt[9..].Trim().ToLowerInvariant();
            bool ukljuci = vrijednost == "da" || vrijednost == "1" || vrijednost == "true" || vrijednost == "ukljuci";
            StartupRegistry.SetAutoStart(ukljuci, LaunchOptions.ParseArgs(argv).Folder);
            return;
        }

        using var duplikat = new System.Threading.Mutex(true,
            "A6Dynamicradio_C" + Environment.UserName, out bool nas);

        LaunchOptions opcije = LaunchOptions.ParseArgs(argv);
        if (!nas && opcije.Snimak == null)
        {
            MessageBox.Show(Resources.DupliOtvoren, Resources.NasJeJos, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        Application.Run(new MainForm(opcije));
    }
}
