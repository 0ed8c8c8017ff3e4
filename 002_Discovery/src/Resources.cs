/*
 * Texts of the message shown when the window is already open for this user.
 */
namespace Discovery;

internal static class Resources
{
    public static string DupliOtvoren => "Prozor plejera je već otvoren.";
    public static string NasJeJos => "Plejer";
}
