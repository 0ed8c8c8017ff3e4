/*
 * Holds a found receiver's base URL, IP text and shown label.
 */
namespace Discovery;

internal sealed class Device
{
    public string Adresa;
    public string DisplayName;
    public string IpText;

    public override string ToString() => DisplayName;
}
