// Start and stop: the player run as a process on a base folder the test made.
using System.Text;
using Xunit;

namespace Alarms.Tests;

public class StartTests
{
    [Fact]
    public void StartsFromItsSettingsFileAndStopsOnSigterm()
    {
        int server = PlayerProcess.FreePort(); // nothing listens there: the sync only fails to connect
        using var p = new PlayerProcess(plejer: 17, serveri: $"127.0.0.1:{server}").Start();

        var plejer = p.State().GetProperty("plejer");
        Assert.Equal(17, plejer.GetProperty("id").GetInt32());
        Assert.Contains($":{p.Port}", plejer.GetProperty("web").GetString());
        var log = p.Get("/api/log").body;
        Assert.Contains("Pokrenut Alarms", log);
        Assert.Contains($"Postavke: plejer 17, serveri: 127.0.0.1:{server}", log);
        Assert.True(p.Stop());
    }

    [Fact]
    public void ImportsTheEncryptedMediaIndexOnFirstStart()
    {
        using var p = new PlayerProcess();
        // the index as FileIndexer reads it: konfig/indeks.dat, XML encrypted whole with Cipher;
        // the media files themselves lie encrypted in the cache folder (podaci)
        Directory.CreateDirectory(Path.Combine(p.Base, "konfig"));
        Directory.CreateDirectory(Path.Combine(p.Base, "podaci", "muzika"));
        var pjesma = Cipher.Encrypt(new byte[5000]);
        File.WriteAllBytes(Path.Combine(p.Base, "podaci", "muzika", "a.mp3"), pjesma);
        File.WriteAllBytes(Path.Combine(p.Base, "podaci", "b.mp3"), pjesma);
        var indeks = "<indeks><fajl id=\"7\" url=\"%MEDIJFOLDER%\\muzika\\a.mp3\" md5=\"a1\"/>" +
                     "<fajl id=\"8\" url=\"/b.mp3\" md5=\"b2\"/><fajl id=\"9\" url=\"nema.mp3\" md5=\"c3\"/></indeks>";
        File.WriteAllBytes(Path.Combine(p.Base, "konfig", "indeks.dat"), Cipher.Encrypt(Encoding.UTF8.GetBytes(indeks)));

        p.Start();

        Assert.Equal(2, p.State().GetProperty("disk").GetProperty("fajlova").GetInt32());
    }
}
