/*
 * Turns start-with-Windows on or off for the current user under the per-user Run key. The stored
 * command is the quoted executable path, with --folder added only when the folder differs from the
 * program directory.
 */
using System.Windows.Forms;
using Microsoft.Win32;

namespace Discovery;

internal static class StartupRegistry
{
    private const string Kljuc = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Naziv = "eRadioPlayerForma";

    public static void SetAutoStart(bool ukljuci, string folder)
    {
        using RegistryKey k = Registry.CurrentUser.CreateSubKey(Kljuc);
        // Removing a value that isn't there raises no error.
        if (!ukljuci) { k.DeleteValue(Naziv, false); return; }

        string put = "\"" + Application.ExecutablePath + "\"";
        if (!string.IsNullOrWhiteSpace(folder) &&
            !string.Equals(Path.GetFullPath(folder).TrimEnd('\\', '/'),
                           AppContext.BaseDirectory.TrimEnd('\\', '/'),
                           StringComparison.OrdinalIgnoreCase))
        {
            // The full path, so the logon start opens this folder; a trailing backslash is doubled
            // so that it does not escape the closing quote ("C:\\" reads as C:\).
            string puna = Path.GetFullPath(folder);
            put += " --folder=\"" + puna + (puna.EndsWith("\\") ? "\\" : "") + "\"";
        }

        k.SetValue(Naziv, put);
    }
}
