/*
 * Tests private NotchView logic without starting WinUI: one view is created without running any
 * constructor, and its non-public methods and fields are reached by reflection through Call, Set
 * and Get. That single instance is shared by every test, so tests set the fields they read and
 * reset the open question and timer end that would otherwise leak into other tests. The download
 * test runs a small HTTP server on a loopback socket to make a transfer fail mid-body.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Notch.Core;
using Notch.UI;
using Xunit;

namespace Notch.Tests;

/// <summary>Die Logik der Ansicht, die ohne Windows läuft; die Ansicht wird ohne WinUI-Konstruktor angelegt.</summary>
public class ViewTests
{
    /// <summary>
    /// GetUninitializedObject skips constructors and field initialisers, so every field starts as
    /// null, zero or false until Set assigns it.
    /// </summary>
    private static readonly NotchView s_view = (NotchView)RuntimeHelpers.GetUninitializedObject(typeof(NotchView));

    /// <summary>
    /// Looks up a non-public static or instance method by name and invokes it on the shared view;
    /// the name must be unique, as GetMethod throws on overloads, and synchronous exceptions arrive
    /// wrapped in TargetInvocationException.
    /// </summary>
    private static object? Call(string name, params object?[] args) =>
        typeof(NotchView).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)!.Invoke(s_view, args);

    private static void Set(string field, object? value) =>
        typeof(NotchView).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(s_view, value);

    private static T Get<T>(string field) =>
        (T)typeof(NotchView).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(s_view)!;

    [Fact]
    public void SpokenReplyAnswersTheWindowsQuestion()
    {
        // With no open question the reply is not consumed and the method returns false.
        Set("_actionQuestion", null);
        Assert.False((bool)Call("ReplyToWindowsQuestion", "ja")!);

        // Each case gives the spoken text, the expected answer and the leftover wish; " nur die
        // Fotos " counts as yes and keeps its trimmed text as the wish.
        foreach (var (said, yes, wish) in new[] { ("Ja!", true, (string?)null), ("abbrechen", false, null), (" nur die Fotos ", true, "nur die Fotos"),
                     ("Nein, danke.", false, null), ("lieber nicht", false, null) })
        {
            // A fresh TaskCompletionSource per case, since a completed one cannot take another
            // result.
            var question = new TaskCompletionSource<bool>();
            Set("_actionQuestion", question);
            Set("_actionWish", null);
            // True means the reply was taken as an answer; the task is then already complete, so
            // .Result does not block.
            Assert.True((bool)Call("ReplyToWindowsQuestion", said)!);
            Assert.Equal(yes, question.Task.Result);
            Assert.Equal(wish, Get<string?>("_actionWish"));
        }

        var open = new TaskCompletionSource<bool>();
        Set("_actionQuestion", open);
        // A filler word is no answer, so the question stays open.
        Call("ReplyToWindowsQuestion", "äh");
        Assert.False(open.Task.IsCompleted);
        // Reset so the shared view carries no open question into other tests.
        Set("_actionQuestion", null);
    }

    [Fact]
    public async Task BrokenOffToolDownloadLeavesNoFileAtTheToolPath()
    {
        // Port 0 lets the OS pick a free port, read back from LocalEndpoint when building the URL.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            // Reads the request, sends headers and one 4-byte chunk, then the using closes the
            // connection without the terminating chunk.
            using var c = await listener.AcceptTcpClientAsync();
            var s = c.GetStream();
            await s.ReadAsync(new byte[4096]);
            await s.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n4\r\nMZ..\r\n"));
        });   // die Verbindung reißt mitten im Körper ab
        // A unique temp path, so the existence check cannot see a leftover from another run.
        string path = Path.Combine(Path.GetTempPath(), "notch-" + Guid.NewGuid().ToString("N") + ".exe");
        string url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/yt-dlp.exe";
        // FetchAsync returns a Task; the failure surfaces when it is awaited, and any exception
        // type is accepted.
        await Assert.ThrowsAnyAsync<Exception>(() => (Task)Call("FetchAsync", url, path)!);
        // The partly received body must not remain at the target path.
        Assert.False(File.Exists(path));
        listener.Stop();
    }

    [Fact]
    public void StartSummaryNamesRemindersFirstThenTheRunningTimer()
    {
        var now = new DateTime(2026, 3, 4, 10, 0, 0);
        var mem = new Memory();
        // Summary reads reminders from _mem and the timer from _timerEnd and _timerIsFocus.
        Set("_mem", mem);
        Set("_timerEnd", now + TimeSpan.FromSeconds(245));
        Set("_timerIsFocus", false);
        // 245 s is 4 min 5 s, shown as 4:05.
        Assert.Equal("Timer läuft noch 4:05", Call("Summary", now));

        mem.Items.Add(new MemoryItem { Text = "Zahnarzt anrufen", Due = now.AddHours(2) });
        // A reminder due today at 12:00 replaces the timer line.
        Assert.Equal("Heute: Zahnarzt anrufen um 12:00", Call("Summary", now));

        mem.Items.Add(new MemoryItem { Text = "Blumen gießen", Due = now.AddDays(-1) });
        mem.Items.Add(new MemoryItem { Text = "Erledigt", Due = now.AddDays(-1), Done = true });
        // One open overdue reminder outranks today's item; the one marked Done is not counted.
        Assert.Equal("1 Erinnerung ist überfällig.", Call("Summary", now));
        // Reset so the shared view has no running timer in other tests.
        Set("_timerEnd", null);
    }

    [Fact]
    public void GermanDateAndTimerTexts()
    {
        Assert.Equal("März", Call("MonthName", new DateTime(2026, 3, 1)));
        Assert.Equal("Mittwoch", Call("DayName", new DateTime(2026, 3, 4)));
        // Hours are unpadded, minutes and seconds take two digits.
        Assert.Equal("1:02:03", Call("Fmt", new TimeSpan(1, 2, 3)));
        Assert.Equal("Guten Abend", Call("Greeting", new DateTime(2026, 3, 4, 19, 0, 0)));
    }

    [Fact]
    public void SideBarBatteryShowsTheRemainingTime()
    {
        // 125 minutes is 2 h 5 min, written 2:05 Std.; below an hour only minutes are shown.
        Assert.Equal("80% · noch 2:05 Std.", Call("BatteryText", new PowerInfo(true, false, false, 80, RemainingMinutes: 125)));
        Assert.Equal("12% · noch 25 Min.", Call("BatteryText", new PowerInfo(true, false, false, 12, RemainingMinutes: 25)));
        Assert.Equal("80% · Akkubetrieb", Call("BatteryText", new PowerInfo(true, false, false, 80)));           // Windows schätzt noch
        // With the second and third flags set, the text says lädt instead of a time.
        Assert.Equal("80% · lädt", Call("BatteryText", new PowerInfo(true, true, true, 80)));
    }
}
