// The page a running player serves, and its help text.
using System.Text.RegularExpressions;
using Xunit;

namespace Alarms.Tests;

/// <summary>
/// One player process is shared by both tests through the class fixture: it is started when the
/// fixture is built and stopped, with its base folder deleted, when the fixture is disposed.
/// </summary>
public sealed class WebPageTests : IClassFixture<WebPageTests.Plejer>
{
    public sealed class Plejer : IDisposable
    {
        public PlayerProcess P { get; } = new PlayerProcess().Start();
        public void Dispose() => P.Dispose();
    }

    /// <summary>
    /// Every path the served page must post to; the first test compares this list as a set with the
    /// paths found in the page.
    /// </summary>
    private static readonly string[] PostPutanje =
    {
        "/api/kartica", "/api/kanal", "/api/mod", "/api/zvuk", "/api/plejer", "/api/najava",
        "/api/najava/otkazi", "/api/najava/obrisi", "/api/sync", "/api/streamhost", "/api/jacina",
    };

    private readonly PlayerProcess _p;
    public WebPageTests(Plejer f) => _p = f.P;

    [Fact]
    public void PagePostsToEveryPathAndPollsState()
    {
        var (status, html) = _p.Get("/");
        Assert.Equal(200, status);
        // Each posalji('/api/...') call in the page yields its first argument, e.g.
        // posalji('/api/kanal', ...) gives "/api/kanal"; ToHashSet keeps a path once however often
        // the page posts to it.
        var salje = Regex.Matches(html, @"posalji\('(/api/[a-z/]+)'").Select(m => m.Groups[1].Value).ToHashSet();
        // Both sides are sorted, so the page's order does not matter, and equality fails on a
        // missing path as well as an extra one.
        Assert.Equal(PostPutanje.OrderBy(x => x), salje.OrderBy(x => x));
        // The player handles each path the page posts to (a bad body is refused, never 404).
        foreach (var putanja in salje)
            Assert.NotEqual(404, _p.Post(putanja, new { }).status);
        // The page reads its state from /api/stanje and refreshes it on a timer through osvjezi.
        Assert.Contains("fetch('/api/stanje'", html);
        Assert.Matches(@"setInterval\(osvjezi, \d+\)", html);
    }

    [Fact]
    public void HelpPathAnswersHelpText()
    {
        // The expected help text is read straight from the player assembly's embedded resources,
        // so /pomoc must answer that text exactly.
        using var s = typeof(global::Alarms.WebControlServer).Assembly.GetManifestResourceStream(ha.Messages.Fx());
        Assert.NotNull(s);
        var (status, tekst) = _p.Get("/pomoc");
        Assert.Equal(200, status);
        Assert.Equal(new StreamReader(s!).ReadToEnd(), tekst);
        // The help text also names every POST path the page uses.
        Assert.All(PostPutanje, x => Assert.Contains(x, tekst));
    }
}
