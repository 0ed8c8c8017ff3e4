/*
 * Applies visual styles and default text rendering; must run before the first window. Per-monitor
 * DPI awareness comes from App.config.
 */
using System.Windows.Forms;

namespace Discovery;

internal static class AppInit
{
    public static void ConfigureApplication()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
