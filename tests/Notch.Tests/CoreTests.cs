/*
 * Tests for pure helpers in Notch.Core: TOTP parsing, WCAG contrast verdicts, finding stream links
 * in HTML, and storing settings and custom plugin manifests. The storage tests write into
 * TestData.Dir, which a module initializer sets as NOTCH_DATA before any test runs.
 */
using Notch.Core;
using Xunit;

namespace Notch.Tests;

public class CoreTests
{
    [Fact]
    public void TotpRejectsTextThatIsNoBase32()
    {
        // The digit 9 lies outside the Base32 alphabet (A–Z and 2–7), so Parse must return an
        // empty result rather than throw.
        Assert.Empty(Totp.Parse("JBFHX9CSUMMI2IFV"));
    }

    [Fact]
    public void ColorContrastGivesTheWcagVerdict()
    {
        // Black on white gives the largest WCAG ratio, 21:1, while two greys only 20 levels apart
        // fail every level.
        Assert.Equal("AAA bestanden", ColorContrast.Verdict(ColorContrast.Ratio((0, 0, 0), (255, 255, 255))));
        Assert.Equal("zu wenig Kontrast", ColorContrast.Verdict(ColorContrast.Ratio((120, 120, 120), (140, 140, 140))));
    }

    [Fact]
    public void StreamDetectorFindsStreamsInAPageBestFirst()
    {
        var html = """<video src="https://cdn.example/v/clip.mp4"></video><script>var s="https:\/\/cdn.example\/live\/index.m3u8?x=1&amp;y=2";</script><a href="https://example/page.html">x</a>""";
        var found = StreamDetector.ScanHtml(new Uri("https://example/watch"), html, "Clip");
        // Results are ordered by format, not by position: the m3u8 comes after the mp4 in the page
        // yet is listed first, with its escaped slashes and &amp; decoded.
        Assert.Equal(["m3u8", "mp4"], found.Select(s => s.Format));
        Assert.Equal("https://cdn.example/live/index.m3u8?x=1&y=2", found[0].Url);
    }

    [Fact]
    public void StreamDetectorGoesByTheEndOfTheUrl()
    {
        // Extensions must match whole, so tabelle.tsv and site.webmanifest give null, while a
        // query value ending in .mp4 still counts.
        Assert.Null(StreamDetector.Classify(new Uri("https://example.org/export?datei=tabelle.tsv")));
        Assert.Null(StreamDetector.Classify(new Uri("https://example.org/app?manifest=site.webmanifest")));
        Assert.Equal("mp4", StreamDetector.Classify(new Uri("https://example.org/play?datei=film.mp4&start=0")));

        var html = """<a href="https://example.org/export?datei=tabelle.tsv">Tabelle</a><video src="https://cdn.tsinghua-media.org/film.mp4"></video>""" +
                   """{"hls":"https://www.mp4host.example/index.m3u8"} (https://media.example/vod/mp4:film.mp4/playlist.m3u8)""";
        var found = StreamDetector.ScanHtml(new Uri("https://example.org/"), html, "Film");
        // Host names and path parts that merely contain mp4 or ts must not decide the format, and
        // both m3u8 links come first in page order.
        Assert.Equal(["https://www.mp4host.example/index.m3u8", "https://media.example/vod/mp4:film.mp4/playlist.m3u8", "https://cdn.tsinghua-media.org/film.mp4"],
            found.Select(s => s.Url));
    }

    [Fact]
    public void SettingsAreSavedAndLoadedUnderTheDataFolder()
    {
        var s = Settings.Load();
        s.DeviceName = "Testgerät";
        s.TrustedDevices.Add("abc");
        s.Save();
        Assert.True(File.Exists(Path.Combine(TestData.Dir, "settings.json")));
        var back = Settings.Load();
        Assert.Equal("Testgerät", back.DeviceName);
        Assert.Contains("abc", back.TrustedDevices);
    }

    [Fact]
    public void CustomPluginIsInstalledAndReadBack()
    {
        var file = Path.Combine(TestData.Dir, "hallo.json");
        File.WriteAllText(file, """{"name":"Hallo Welt","action":{"type":"open","target":"https://example.org"}}""");
        var m = CustomPlugins.Read(file, out var error);
        Assert.Null(error);
        CustomPlugins.Install(m!);
        var (id, plugin) = Assert.Single(CustomPlugins.Installed(), p => p.Manifest.Name == "Hallo Welt");
        // The id is custom: plus the name in lower case, with the space turned into a hyphen.
        Assert.Equal("custom:hallo-welt", id);
        Assert.Equal("https://example.org", plugin.Action.Target);

        File.WriteAllText(file, """{"name":"Kaputt","action":{"type":"http","target":"ftp://x"}}""");
        Assert.Null(CustomPlugins.Read(file, out error));
        Assert.NotNull(error);
    }
}
