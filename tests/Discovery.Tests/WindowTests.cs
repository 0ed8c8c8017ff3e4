/*
 * Runs Discovery.exe as a real window under xvfb-run, with HOME set to a fresh temp folder so
 * everything the window saves lands there and can be read back. One test checks that a snapshot
 * run writes a PNG, ends by itself and stores the window bounds. The other checks that --aspekt
 * adds and removes a startup entry in mono's registry files under that home.
 */
using System.Xml.Linq;
using Xunit;

namespace Discovery.Tests;

// The window as users run it (xvfb-run mono Discovery.exe); one class, so one X server at a time.
public class WindowTests
{
    [Fact]
    public void Snapshot_WritesPng_Ends_SavesBounds()
    {
        string home = Okolina.NoviFolder();
        int port = Okolina.SlobodanPort();
        File.WriteAllText(Path.Combine(home, "A6Dynamicradio.xml"), $"<A6Dynamicradio plejer=\"1\" port=\"{port}\" />");
        using var prijemnik = Okolina.Prijemnik(port, "--name=Test");
        try
        {
            string slika = Path.Combine(home, "x.png");
            Okolina.Prozor(home, "--folder=" + home, "--snapshot=" + slika);

            byte[] png = File.ReadAllBytes(slika);
            // A PNG file starts with the byte 0x89 followed by "PNG".
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
            // The bounds file holds five semicolon-separated fields, and the third and fourth must
            // be positive.
            string[] granice = File.ReadAllText(Path.Combine(home, ".config", "A6Dynamicradio", "prozor.txt")).Split(';');
            Assert.Equal(5, granice.Length);
            Assert.True(int.Parse(granice[2]) > 0 && int.Parse(granice[3]) > 0);
        }
        finally
        {
            prijemnik.Kill(true);
            Directory.Delete(home, true);
        }
    }

    [Fact]
    public void Aspekt_StoresRunValue_AndRemovesIt()
    {
        string home = Okolina.NoviFolder();
        // Mono keeps the registry as files under ~/.mono/registry with lower-cased key folders;
        // this is the Run key's values file.
        string vrijednosti = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run", "values.xml");
        // Returns the text of the value named eRadioPlayerForma, or null when it is absent.
        string? RunVrijednost() => XDocument.Load(vrijednosti).Root!.Elements("value")
            .FirstOrDefault(v => (string?)v.Attribute("name") == "eRadioPlayerForma")?.Value;
        string exe = "\"" + Okolina.DiscoveryExe + "\"";
        try
        {
            Okolina.Prozor(home, "--aspekt=da", "--folder=" + home);
            // The stored command is the quoted exe path followed by --folder with the quoted
            // folder path.
            Assert.Equal(exe + " --folder=\"" + home + "\"", RunVrijednost());

            // When the folder is the exe's own directory, the value is only the quoted exe, with
            // no --folder argument.
            Okolina.Prozor(home, "--aspekt=da", "--folder=" + Path.GetDirectoryName(Okolina.DiscoveryExe));
            Assert.Equal(exe, RunVrijednost());

            // --aspekt=ne removes the value.
            Okolina.Prozor(home, "--aspekt=ne");
            Assert.Null(RunVrijednost());
        }
        finally
        {
            Directory.Delete(home, true);
        }
    }
}
