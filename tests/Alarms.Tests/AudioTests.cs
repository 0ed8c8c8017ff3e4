// Announcements, volume and sound card through the player's web API, with WAV audio made here.
using System.Text;
using System.Text.Json;
using Xunit;

namespace Alarms.Tests;

public class AudioTests
{
    /// <summary>Mono 16-bit PCM tone of the given length.</summary>
    private static string Wav(double sekundi)
    {
        const int hz = 8000;
        int uzoraka = (int)(hz * sekundi);
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + uzoraka * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(hz); w.Write(hz * 2); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(uzoraka * 2);
        for (int i = 0; i < uzoraka; i++) w.Write((short)(8000 * Math.Sin(i * 2 * Math.PI * 440 / hz)));
        return Convert.ToBase64String(ms.ToArray());
    }

    private static PlayerProcess Started()
    {
        var p = new PlayerProcess().Start();
        // The API takes announcements only while the sync service runs.
        PlayerProcess.Until(() => p.State().GetProperty("radi").GetBoolean(), 60, "radi");
        return p;
    }

    private static JsonElement Jingl(PlayerProcess p) => p.State().GetProperty("jingl");

    [Fact]
    public void SeriesPlaysItsRepeatsAndCancelEndsIt()
    {
        using var p = Started();
        var (status, body) = p.Post("/api/najava", new { naziv = "serija", puta = 3, audio = Wav(4) });
        Assert.True(status == 200, body);

        PlayerProcess.Until(() => Jingl(p) is var j && j.GetProperty("aktivna").GetBoolean() && j.GetProperty("tekuci").GetInt32() == 2, 30, "second repeat");
        var jingl = Jingl(p);
        Assert.Equal(3, jingl.GetProperty("ukupno").GetInt32());
        Assert.Equal("serija", jingl.GetProperty("naziv").GetString());

        // Uncancelled, the rest of the second repeat and the third would run about 7 s more.
        Assert.Equal(200, p.Post("/api/najava/otkazi", new { }).status);
        PlayerProcess.Until(() => !Jingl(p).GetProperty("aktivna").GetBoolean(), 5, "end after cancel");
    }

    [Fact]
    public void BookingPlaysAtItsTimeAndClearRemovesIt()
    {
        using var p = Started();
        if (DateTime.Now.Second >= 55) Thread.Sleep((61 - DateTime.Now.Second) * 1000);
        // Two slots: the start of this minute (already past) and the start of the next one.
        var sada = DateTime.Now;
        string od = sada.ToString("HH:mm"), @do = sada.AddMinutes(1).ToString("HH:mm");
        var (status, body) = p.Post("/api/najava", new { naziv = "termin", puta = 2, od, @do, dnevno = true, audio = Wav(1) });
        Assert.True(status == 200, body);

        string Stanje() => Jingl(p).GetProperty("raspored").GetProperty("termini").EnumerateArray()
            .First(t => t.GetProperty("vrijeme").GetString() == @do).GetProperty("stanje").GetString()!;
        Assert.Equal(ha.Messages.GV(), Stanje());
        PlayerProcess.Until(() => Stanje() == ha.Messages.bY(), 90, "slot " + @do + " played");
        Assert.True(DateTime.Now >= sada.Date.AddMinutes(sada.Hour * 60 + sada.Minute + 1), "played before its time");

        Assert.Equal(200, p.Post("/api/najava/obrisi", new { }).status);
        Assert.Equal(JsonValueKind.Null, Jingl(p).GetProperty("raspored").ValueKind);
        Assert.False(File.Exists(Path.Combine(p.Base, "konfig", ha.Messages.bL())));
    }

    [Fact]
    public void OneTimeBookingEndsAfterItsSlots()
    {
        using var p = Started();
        if (DateTime.Now.Second >= 55) Thread.Sleep((61 - DateTime.Now.Second) * 1000);
        var sada = DateTime.Now;
        string od = sada.ToString("HH:mm"), @do = sada.AddMinutes(1).ToString("HH:mm");
        Assert.Equal(200, p.Post("/api/najava", new { naziv = "jednom", puta = 2, od, @do, dnevno = false, audio = Wav(1) }).status);

        // Its slots are this minute (past) and the next one; after that the booking is gone.
        PlayerProcess.Until(() => Jingl(p).GetProperty("raspored").ValueKind == JsonValueKind.Null, 90, "one-time booking done");
        Assert.True(DateTime.Now >= sada.Date.AddMinutes(sada.Hour * 60 + sada.Minute + 1), "ended before its slot");
        Assert.False(File.Exists(Path.Combine(p.Base, "konfig", ha.Messages.bl())));
    }

    [Fact]
    public void VolumeSetsTheGlobalVolume()
    {
        using var p = new PlayerProcess().Start();
        Assert.Equal(200, p.Post("/api/jacina", new { jacina = 40 }).status);
        PlayerProcess.Until(() => Jingl(p).GetProperty("glavnaJacina").GetInt32() == 40, 10, "global volume 40");
        Assert.Equal(40, p.State().GetProperty("jacina").GetInt32());
    }

    [Fact]
    public void SecondCardTakesTheOutput()
    {
        using var p = new PlayerProcess().Start();
        string izlazi = Path.Combine(p.Base, "konfig", "audio-izlazi.txt");
        // The device monitor writes the list of the two cards a few seconds after start.
        PlayerProcess.Until(() => File.Exists(izlazi) && File.ReadAllLines(izlazi).Length == 2, 30, "two cards in audio-izlazi.txt");
        var kartice = File.ReadAllLines(izlazi);

        Assert.Equal(200, p.Post("/api/kartica", new { naziv = kartice[1] }).status);
        PlayerProcess.Until(() => p.State().GetProperty("zvuk").GetProperty("izlaz").GetString() == kartice[1], 20, "output on " + kartice[1]);
    }

    [Fact]
    public void UndecodableAudioAndMissingFieldAre400()
    {
        using var p = Started();
        string smece = Convert.ToBase64String(Encoding.ASCII.GetBytes("ovo nije zvuk, samo tekst"));

        var (status, body) = p.Post("/api/najava", new { naziv = "x", audio = smece });
        Assert.Equal(400, status);
        Assert.Contains("=FileFormat", body);

        (status, body) = p.Post("/api/najava", new { naziv = "x", od = "10:00", @do = "11:00", audio = smece });
        Assert.Equal(400, status);
        Assert.StartsWith(ha.Messages.Bc(), body);

        (status, body) = p.Post("/api/najava", new { naziv = "x" });
        Assert.Equal(400, status);
        Assert.Equal(ha.Messages.fs(), body);
    }
}
