/*
 * Applies visual styles, default text rendering and per-monitor DPI awareness; must run before the
 * first window.
 */
using System.Windows.Forms;

namespace Discovery;

internal static class AppInit
{
    public static void ConfigureApplication()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
