/*
 * Holds the shared status of server sync for other parts of the player: the last alive check, the
 * playlist and file downloads, their errors and counters. Only Radi and FajloviSkida are volatile,
 * and nothing here locks the other fields.
 */
using ha;

namespace Alarms;

internal static class SyncState
{
    public static volatile bool Radi;
    public static DateTime? AliveZadnji;
    public static string? AliveGreska;
    public static DateTime? ListaZadnja;
    public static string? ListaOpis;
    public static string? ListaGreska;
    public static string FajloviStatus =
        Messages.bk();
    public static DateTime? LastFilesUpdate;
    public static string? FajloviGreska;
    public static volatile bool FajloviSkida;
    public static int PreuzetoUSesiji;
    public static int ServerFajlova;
    public static long ServerBajtova;
}
