/*
 * End-to-end tests of the LocalSend-compatible transfer service. One LocalSendService from
 * TransferFixture serves every test in the Transfer collection; tests either send to that same
 * service through Self or call its HTTP API directly with HttpClient. Because the service is
 * shared, each test first assigns Server.Ask, the answer to incoming offers, and handlers added
 * with += stay subscribed for later tests. Until polls for an outcome, and Finished lists the
 * SendStage values the tests treat as final.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Notch.Core;
using Notch.Transfer;
using Xunit;

namespace Notch.Tests;

/// <summary>
/// Die Transfer-Tests teilen einen Empfangsdienst (Port 53317, sonst 53318/53319) und speichern Settings:
/// sie laufen darum für sich, nicht parallel zu anderen Tests.
/// </summary>
[CollectionDefinition("Transfer", DisableParallelization = true)]
public sealed class TransferCollection : ICollectionFixture<TransferFixture>;

/// <summary>Ein LocalSendService, gestartet wie in App.Launch, mit eigenem Empfangsordner.</summary>
public sealed class TransferFixture : IDisposable
{
    /// <summary>
    /// Each fixture gets a fresh temp inbox, so any files found there come only from these tests.
    /// </summary>
    internal readonly string Inbox = Directory.CreateTempSubdirectory("notch-inbox-").FullName;
    internal readonly LocalSendService Ls;

    public TransferFixture()
    {
        // Empfänger is the alias other parties see, as the text test checks.
        Ls = new LocalSendService(new Settings { DeviceName = "Empfänger", ReceiveFolder = Inbox });
        Ls.Start();
    }

    /// <summary>Der Dienst selbst als Ziel (gleiche Identität, über 127.0.0.1).</summary>
    internal Device Self => new() { Fingerprint = Ls.Identity.Fingerprint, Alias = "Ich", Ip = "127.0.0.1", Port = Ls.Port };

    public void Dispose() => Ls.Dispose();
}

[Collection("Transfer")]
public sealed class TransferTests(TransferFixture fx)
{
    /// <summary>
    /// Polls every 100 ms up to 300 times, about 30 s, then asserts once more so a timeout fails
    /// with a message.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 300 && !done(); i++) await Task.Delay(100);
        Assert.True(done(), "Zeitüberschreitung");
    }

    private static bool Finished(SendJob j) => j.Stage is SendStage.Done or SendStage.Declined or SendStage.Busy or SendStage.Error or SendStage.Cancelled;

    [Fact]
    public async Task SenderDeliversTwoFilesIntoTheReceiveFolder()
    {
        var dir = Directory.CreateTempSubdirectory("notch-out-").FullName;
        // A 3 MB random file makes any truncation or reordering show up in the byte comparison,
        // while the small PDF checks text content.
        var big = new byte[3_000_000];
        Random.Shared.NextBytes(big);
        File.WriteAllBytes(Path.Combine(dir, "gross.bin"), big);
        File.WriteAllText(Path.Combine(dir, "klein.pdf"), "%PDF klein");
        var files = new[] { "gross.bin", "klein.pdf" }
            .Select(n => new ShelfFile(Path.Combine(dir, n), n, new FileInfo(Path.Combine(dir, n)).Length)).ToList();
        IncomingRequest? asked = null;
        IncomingSession? completed = null;
        // Ask approves at once and keeps the request, so the test can count the offered files.
        fx.Ls.Server.Ask = r => { asked = r; return Task.FromResult(true); };
        fx.Ls.Server.SessionCompleted += s => completed = s;

        var job = fx.Ls.Sender.Start(fx.Self, files);
        await Until(() => Finished(job));

        Assert.Equal(SendStage.Done, job.Stage);
        Assert.Equal(2, asked!.Files.Count);
        Assert.Equal(big, File.ReadAllBytes(Path.Combine(fx.Inbox, "gross.bin")));
        Assert.Equal("%PDF klein", File.ReadAllText(Path.Combine(fx.Inbox, "klein.pdf")));
        await Until(() => completed != null);
        Assert.Equal(2, completed!.Saved.Count);
        // No *.notchpart file may remain in the inbox after completion.
        Assert.Empty(Directory.GetFiles(fx.Inbox, "*.notchpart"));
    }

    [Fact]
    public async Task ReceiverTakesOneOfferAtATimeAndChecksTheToken()
    {
        fx.Ls.Server.Ask = _ => Task.FromResult(true);
        string? failed = null;
        fx.Ls.Server.SessionFailed += (_, why) => failed = why;
        using var http = new HttpClient();   // unverschlüsselt auf demselben Port
        var api = $"http://127.0.0.1:{fx.Ls.Port}/api/localsend/v2";
        var offer = new LsPrepareRequest
        {
            Info = new LsInfo { Alias = "Handy", Fingerprint = "FREMD" },
            Files = { ["f1"] = new LsFile { Id = "f1", FileName = "a.zip", Size = 5, FileType = "application/zip" } },
        };
        HttpContent Body() => LocalSendService.Json(offer, LsJson.Default.LsPrepareRequest);

        // An empty JSON object is refused with 400 before any session exists.
        using var bad = await http.PostAsync(api + "/prepare-upload", new StringContent("{}"));
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);

        using var first = await http.PostAsync(api + "/prepare-upload", Body());
        Assert.Equal(HttpStatusCode.OK, first.StatusCode);
        var session = JsonSerializer.Deserialize(await first.Content.ReadAsStringAsync(), LsJson.Default.LsPrepareResponse)!;

        // A second offer while the first session is still open is refused with 409, because only
        // one offer is taken at a time.
        using var second = await http.PostAsync(api + "/prepare-upload", Body());
        Assert.Equal(HttpStatusCode.Conflict, second.StatusCode);

        // An upload with a wrong token gets 403 and writes nothing into the inbox.
        using var wrongToken = await http.PostAsync($"{api}/upload?sessionId={session.SessionId}&fileId=f1&token=falsch",
            new ByteArrayContent(Encoding.UTF8.GetBytes("12345")));
        Assert.Equal(HttpStatusCode.Forbidden, wrongToken.StatusCode);
        Assert.False(File.Exists(Path.Combine(fx.Inbox, "a.zip")));

        // Cancelling by session id raises SessionFailed with the sender-cancel reason and clears
        // Active, leaving the shared service free for the next test.
        using var cancel = await http.PostAsync($"{api}/cancel?sessionId={session.SessionId}", null);
        Assert.Equal("Vom Absender abgebrochen", failed);
        Assert.Null(fx.Ls.Server.Active);
    }

    [Fact]
    public async Task RegisterOfAnAnnouncedDeviceMakesItKnown()
    {
        // Certificate checks are switched off, so the client accepts whatever certificate the
        // service presents over HTTPS.
        using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        var info = new LsInfo { Alias = "Laptop", Fingerprint = "LAPTOP-FP", DeviceType = "desktop", Port = 53317 };
        using var r = await http.PostAsync($"https://127.0.0.1:{fx.Ls.Port}/api/localsend/v1/register",
            LocalSendService.Json(info, LsJson.Default.LsInfo));

        var me = JsonSerializer.Deserialize(await r.Content.ReadAsStringAsync(), LsJson.Default.LsInfo)!;
        Assert.Equal(fx.Ls.Identity.Fingerprint, me.Fingerprint);
        var d = Assert.Single(fx.Ls.Devices, d => d.Fingerprint == "LAPTOP-FP");
        // The body carries no address: Ip comes from the connection and the protocol from the
        // https request. The device is also written to the settings' known devices.
        Assert.Equal(("Laptop", "127.0.0.1", "https"), (d.Alias, d.Ip, d.Protocol));
        Assert.Contains(fx.Ls.Settings.KnownDevices, k => k.Fingerprint == "LAPTOP-FP");
    }

    [Fact]
    public async Task DeclinedOfferAnswers403()
    {
        // Ask returns false, so the sender's job must end as Declined with nothing saved.
        fx.Ls.Server.Ask = _ => Task.FromResult(false);
        var path = Path.Combine(Directory.CreateTempSubdirectory("notch-out-").FullName, "abgelehnt.bin");
        File.WriteAllBytes(path, [1, 2, 3]);

        var job = fx.Ls.Sender.Start(fx.Self, [new ShelfFile(path, "abgelehnt.bin", 3)]);
        await Until(() => Finished(job));

        Assert.Equal(SendStage.Declined, job.Stage);
        Assert.False(File.Exists(Path.Combine(fx.Inbox, "abgelehnt.bin")));
    }

    [Fact]
    public async Task SenderDeliversNothingWhereAnotherDeviceAnswers()
    {
        // Der alte Laptop ist nicht mehr unter seiner Adresse; dort antwortet dieser Empfänger mit eigenem Zertifikat.
        fx.Ls.Server.Ask = _ => Task.FromResult(true);
        var path = Path.Combine(Directory.CreateTempSubdirectory("notch-out-").FullName, "fuer-laptop.bin");
        File.WriteAllBytes(path, [1, 2, 3]);
        // This device claims the fingerprint ALTER-LAPTOP, but the service at that port has
        // another identity; the expected result is Error with no file written.
        var laptop = new Device { Fingerprint = "ALTER-LAPTOP", Alias = "Laptop", Ip = "127.0.0.1", Port = fx.Ls.Port };

        var job = fx.Ls.Sender.Start(laptop, [new ShelfFile(path, "fuer-laptop.bin", 3)]);
        await Until(() => Finished(job));

        Assert.Equal(SendStage.Error, job.Stage);
        Assert.False(File.Exists(Path.Combine(fx.Inbox, "fuer-laptop.bin")));
    }

    [Fact]
    public async Task TrustedDeviceSkipsTheQuestionOnlyWithItsCertificate()
    {
        var fp = fx.Ls.Identity.Fingerprint;
        // Changes to TrustedDevices are made under a lock on the Settings object the running
        // service shares. The finally block removes the trust so later tests are asked again.
        lock (fx.Ls.Settings) fx.Ls.Settings.TrustedDevices.Add(fp);
        try
        {
            var asked = 0;
            fx.Ls.Server.Ask = _ => { asked++; return Task.FromResult(false); };
            // Eine LocalSend-App schickt kein Client-Zertifikat: sie wird gefragt, auch mit vertrautem Fingerabdruck.
            using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
            var offer = new LsPrepareRequest
            {
                Info = new LsInfo { Alias = "Handy", Fingerprint = fp },
                Files = { ["f1"] = new LsFile { Id = "f1", FileName = "b.zip", Size = 5, FileType = "application/zip" } },
            };
            using var r = await http.PostAsync($"https://127.0.0.1:{fx.Ls.Port}/api/localsend/v2/prepare-upload",
                LocalSendService.Json(offer, LsJson.Default.LsPrepareRequest));
            // Claiming a trusted fingerprint in the body is not enough: Ask runs once, and its
            // false answer gives 403.
            Assert.Equal((HttpStatusCode.Forbidden, 1), (r.StatusCode, asked));

            // Notch zeigt sein Zertifikat vor: ohne Nachfrage
            var path = Path.Combine(Directory.CreateTempSubdirectory("notch-out-").FullName, "vertraut.bin");
            File.WriteAllBytes(path, [1, 2, 3]);
            var job = fx.Ls.Sender.Start(fx.Self, [new ShelfFile(path, "vertraut.bin", 3)]);
            // Waiting for Active to clear keeps the session from spilling into the next test;
            // asked staying at 1 shows that Notch's own send skipped the question.
            await Until(() => Finished(job) && fx.Ls.Server.Active == null);
            Assert.Equal((SendStage.Done, 1), (job.Stage, asked));
        }
        finally { lock (fx.Ls.Settings) fx.Ls.Settings.TrustedDevices.Remove(fp); }
    }

    [Fact]
    public async Task TextOfferReachesTextReceivedWithoutAsking()
    {
        // Ask throws, so any call to it during a text offer would fail the job instead of letting
        // it reach Done.
        fx.Ls.Server.Ask = _ => throw new InvalidOperationException("Text darf nicht fragen");
        (string From, string Text)? got = null;
        fx.Ls.Server.TextReceived += (from, text) => got = (from, text);

        var job = fx.Ls.Sender.StartText(fx.Self, "Hallo vom Handy");
        await Until(() => Finished(job));

        Assert.Equal(SendStage.Done, job.Stage);
        // The sender alias is Empfänger because the service sent the text to itself.
        Assert.Equal(("Empfänger", "Hallo vom Handy"), got);
    }

    [Fact]
    public async Task ClipSyncPeersPairAndOnlySignedTextArrives()
    {
        // A second service, with its own identity and port, acts as the clipboard peer.
        using var other = new LocalSendService(new Settings { DeviceName = "Zweit-PC" });
        other.Start();
        var fp = other.Identity.Fingerprint;
        var peer = new Device { Fingerprint = fp, Alias = "Zweit-PC", Ip = "127.0.0.1", Port = other.Port };
        // The peer accepts pairing only with code 4821, so the first attempt with 1111 returns
        // false.
        other.Clip.PairRequested = (_, code) => Task.FromResult(code == "4821");
        string? text = null;
        other.Clip.TextArrived = (_, t) => text = t;

        Assert.False(await fx.Ls.Clip.PairAsync(peer, "1111"));
        Assert.True(await fx.Ls.Clip.PairAsync(peer, "4821"));
        Assert.Contains(fp, fx.Ls.Clip.Peers);
        Assert.Contains(fp, other.Settings.TrustedDevices);

        Assert.True(await fx.Ls.Clip.PostSignedAsync(fp, "text", Encoding.UTF8.GetBytes("Kopiert!"), peer.BaseUrl));
        Assert.Equal("Kopiert!", text);

        using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        // A request with a current time but a bogus signature is refused with 401, and the last
        // accepted text stays in place.
        using var forged = await http.PostAsync(
            $"{peer.BaseUrl}/api/notch/v1/text?from={fp}&time={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}&sig=00",
            new StringContent("Fremder Text"));
        Assert.Equal(HttpStatusCode.Unauthorized, forged.StatusCode);
        Assert.Equal("Kopiert!", text);

        // After Unpair, the peer and its trust are gone locally, and posting signed data to it
        // returns false.
        fx.Ls.Clip.Unpair(fp);
        Assert.DoesNotContain(fp, fx.Ls.Clip.Peers);
        Assert.DoesNotContain(fp, fx.Ls.Settings.TrustedDevices);
        Assert.False(await fx.Ls.Clip.PostSignedAsync(fp, "text", [1], peer.BaseUrl));
    }
}
