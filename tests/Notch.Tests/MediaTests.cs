using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Notch.Core;
using Notch.Media;
using Xunit;

namespace Notch.Tests;

public class MediaTests
{
    [Fact]
    public void MediaPolicyFollowsThePlayingSourceUnlessOneIsPreferred()
    {
        // Candidates are an id, a playing flag and a number. With 0 as the second argument, the
        // playing candidate with the larger number wins, 3 (4) over 2 (2). With 1 as the second
        // argument, the paused candidate 1 is picked.
        List<MediaPolicy.Candidate> sources = [new(1, false, 5), new(2, true, 2), new(3, true, 4)];
        Assert.Equal(3, MediaPolicy.Select(sources, 0, 1));          // zuletzt gestartete spielende, nicht die des Systems
        Assert.Equal(1, MediaPolicy.Select(sources, 1, 0));          // gerade pausiert oder von Hand gewählt
        // With nothing playing, the id given as the third argument, 1, is chosen over candidate
        // 2's larger number.
        Assert.Equal(1, MediaPolicy.Select([new(1, false, 5), new(2, false, 7)], 0, 1));
    }

    [Fact]
    public void MediaPolicyClassifiesBrowserMediaAndCorrectsAStaleTabTitle()
    {
        Assert.Equal(MediaKind.Video, MediaPolicy.Classify(false, "Chrome", "Katzen", "chrome", "Katzen - YouTube - Google Chrome"));
        Assert.Equal(MediaKind.Music, MediaPolicy.Classify(false, "Chrome", "Lied", "chrome", "Lied - YouTube Music - Google Chrome"));
        Assert.Equal(MediaKind.Other, MediaPolicy.Classify(false, "Chrome", "Katzen", "explorer", "Dokumente"));
        Assert.True(MediaPolicy.MatchesForeground("Chrome", "Katzen", "chrome", "Katzen - YouTube - Google Chrome"));
        Assert.False(MediaPolicy.MatchesForeground("Chrome", "Katzen", "chrome", "Posteingang - Google Chrome"));

        List<string> windows = ["Hunde - YouTube - Google Chrome", "Posteingang - Outlook"];
        // Katzen matches no open window, so the single YouTube window supplies the title and site;
        // a title already shown in a window gives null.
        Assert.Equal(("Hunde", "YouTube"), MediaPolicy.CorrectBrowserTitle("Chrome", "Katzen", windows, null));
        Assert.Null(MediaPolicy.CorrectBrowserTitle("Chrome", "Hunde", windows, null));
    }

    [Fact]
    public void FileConvertOffersARingOnlyForOneKindOfFiles()
    {
        // Extensions are compared ignoring case, so B.JPG counts as an image; mixed kinds or
        // unknown extensions give None.
        Assert.Equal(ConvertKind.Image, FileConvert.KindOf(["a.png", "B.JPG"]));
        Assert.Contains("webp", FileConvert.Formats(ConvertKind.Image));
        Assert.Equal(ConvertKind.None, FileConvert.KindOf(["a.png", "b.mp3"]));
        Assert.Equal(ConvertKind.None, FileConvert.KindOf(["notizen.txt"]));
    }

    [Fact]
    public async Task OpenRgbListsDevicesAndSetsAColour()
    {
        using var server = new OpenRgbTestServer(3,
            OpenRgbTestServer.Device("Tastatur", 4, ("Direct", RgbMode.PerLedColor, 0, 0), ("Static", RgbMode.ModeSpecificColor | RgbMode.ManualSave, 1, 1)),
            OpenRgbTestServer.Device("Streifen", 3, ("Direct", RgbMode.PerLedColor, 0, 0)));
        var rgb = await OpenRgb.ConnectAsync(server.Port);
        Assert.NotNull(rgb);
        var devices = await rgb.DevicesAsync();
        Assert.Equal(["Tastatur", "Streifen"], devices.Select(d => d.Name));
        Assert.Equal(["Direct", "Static"], devices[0].Modes.Select(m => m.Name));
        Assert.Equal(3, devices[1].LedCount);

        // The keyboard's Static mode has ManualSave and one colour slot, so the colour is set
        // there and stored on the device. The strip only has per-LED Direct, so its colour lasts
        // only while running.
        Assert.Equal(RgbSaved.OnDevice, await rgb.SetColorAsync(devices[0], 0x11, 0x22, 0x33));
        Assert.Equal(RgbSaved.OnlyWhileRunning, await rgb.SetColorAsync(devices[1], 0x11, 0x22, 0x33));
        rgb.Dispose();
        // Disposing closes the connection and ends the server loop, so Received is complete once
        // Finished is awaited.
        await server.Finished.WaitAsync(TimeSpan.FromSeconds(5));

        // Gerät 0: Modus „Static“ mit der Farbe, dann gespeichert; Gerät 1: jede LED einzeln.
        var mode = Assert.Single(server.Received, p => p is { Device: 0, Id: 1101 }).Payload;
        // Byte 4 holds the mode index, 1 for Static. The last four bytes, read little-endian as
        // 0x332211, are 11 22 33 00: red, green, blue and a pad byte.
        Assert.Equal(1, BinaryPrimitives.ReadInt32LittleEndian(mode.AsSpan(4)));
        Assert.Equal(0x332211u, BinaryPrimitives.ReadUInt32LittleEndian(mode.AsSpan(mode.Length - 4)));
        Assert.Contains(server.Received, p => p is { Device: 0, Id: 1102 });
        var leds = Assert.Single(server.Received, p => p is { Device: 1, Id: 1050 }).Payload;
        // Six bytes before the colours plus 4 bytes for each of the 3 LEDs gives 18.
        Assert.Equal(6 + 4 * 3, leds.Length);
        Assert.Equal(0x332211u, BinaryPrimitives.ReadUInt32LittleEndian(leds.AsSpan(leds.Length - 4)));
    }

    [Fact]
    public void DeviceCatalogMatchesNamesFromTheShippedFile()
    {
        // A bracketed suffix does not stop the match, and WithoutOwner drops the owner phrase
        // before matching.
        Assert.Equal("galaxy-buds2-pro", DeviceCatalog.Match("Galaxy Buds2 Pro (A1B2)")?.Id);
        Assert.Equal("galaxy-buds4-pro", DeviceCatalog.Match(DeviceCatalog.WithoutOwner("Buds4 Pro von Lena"))?.Id);
        Assert.Equal("over-ear", DeviceCatalog.Match("WH-1000XM5")?.Shape);
        Assert.Null(DeviceCatalog.Match("Mystery Headset 3000"));
    }

    [Fact]
    public async Task CustomHttpPluginIsRunAgainstALocalServerAndRemoved()
    {
        // A listener on port 0 finds a free port, which is released again so HttpListener can take
        // it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var answer = Task.Run(async () =>
        {
            var ctx = await http.GetContextAsync();
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            var seen = (ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath, body);
            ctx.Response.StatusCode = 204;
            ctx.Response.Close();
            ctx = await http.GetContextAsync();
            ctx.Response.StatusCode = 500;
            ctx.Response.Close();
            return seen;
        });

        CustomPlugins.Install(new PluginManifest("Webhook Test", new PluginAction("http", $"http://127.0.0.1:{port}/hook", "post", """{"an":true}""")));
        var mine = CustomPlugins.Installed().FirstOrDefault(x => x.Manifest.Name == "Webhook Test");
        Assert.NotNull(mine.File);
        // The 204 answer gives the sent message and the 500 answer gives its status code; the
        // lowercase post in the manifest arrives as POST.
        Assert.Equal("Gesendet ✓", await CustomPlugins.RunAsync(mine.Manifest));
        Assert.Equal("Antwort 500", await CustomPlugins.RunAsync(mine.Manifest));
        Assert.Equal(("POST", "/hook", """{"an":true}"""), await answer.WaitAsync(TimeSpan.FromSeconds(5)));

        CustomPlugins.Remove(mine.File);
        Assert.DoesNotContain(CustomPlugins.Installed(), x => x.Manifest.Name == "Webhook Test");
    }

    [Fact]
    public void BudsStatusFrameIsCutFromTheStreamAndParsed()
    {
        // Byte 6 packs the left bud's place in the high nibble and the right bud's in the low
        // nibble: 0x13 is L=1, R=3.
        var data = new byte[18];
        (data[2], data[3], data[6], data[7]) = (80, 75, 0x13, 50);      // Akku L, R; Platz L=1 (draußen), R=3 (im Case); Case
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(16), 327);   // Farbcode rechts: Buds2 Pro weiß
        byte[] frame = [0xFD, 21, 0, 0x61, .. data, 0xAB, 0xCD, 0xDD];     // Länge = Kennung + Daten + CRC
        List<byte> stream = [0x00, 0x42, .. frame, 0xFD, 0x05];           // Rauschen davor, angebrochene Nachricht danach

        // The two noise bytes before 0xFD are dropped along with the complete frame.
        Assert.True(BudsInfo.TryTakeFrame(stream, out var id, out var payload));
        Assert.Equal(0x61, id);
        var buds = BudsInfo.Parse(payload);
        Assert.Equal(new BudsDetails("galaxy-buds2-pro", "Galaxy Buds2 Pro", "white", "Weiß", 80, 75, 50, true, false), buds);
        Assert.Equal("L", buds!.OutSides);
        Assert.False(BudsInfo.TryTakeFrame(stream, out _, out _));
        Assert.Equal(new byte[] { 0xFD, 0x05 }, stream);                                  // der Rest wartet auf mehr Daten

        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(16), 999);   // unbekannter Farbcode: keine Anzeige
        // An unknown colour code makes Parse return null, not a partial result.
        Assert.Null(BudsInfo.Parse(payload));
    }
}
