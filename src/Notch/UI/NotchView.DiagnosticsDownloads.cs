/*
 * Runs scripted diagnostic scenarios that drive the notch through clips, stash, Bluetooth cards,
 * link downloads, folder sorting and animations with fixed delays, logging what the UI shows at
 * each step. The file also holds two live features: narrowing the notch when controls of the top
 * window lie under it, and summarizing active downloads. The probe path goes from OnTopWindow or
 * MaybeProbeOnApproach through ScheduleProbe to Probe, which samples screen points on a worker
 * thread and posts the answer back to the UI dispatcher, where a generation counter drops stale
 * answers before SetSlim. The download path takes lists from a DownloadMonitor into _dl, and
 * RenderDownloads derives the header text, the compact bar and the open flyout list from them. The
 * diagnostic routines are async void, and every one except RunProbeDiagnostics catches and logs
 * its own exceptions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Notch.Core;
using Windows.Foundation;
using Windows.UI;

namespace Notch.UI;

public sealed partial class NotchView
{
    /// <summary>
    /// Loads the PNGs from the folder in NOTCH_CLIPTEST into the clip list and shows the pinned,
    /// expanded Clips page. It then removes the last clip and afterwards clears them all, logging
    /// the item count against the rendered tile count and the empty placeholder after each step.
    /// The delays give the UI time to re-render before each reading.
    /// </summary>
    private async void RunClipDiagnostics()
    {
        try
        {
            await Task.Delay(1500);
            var folder = Environment.GetEnvironmentVariable("NOTCH_CLIPTEST");
            if (folder is null || !Directory.Exists(folder)) { Log.Warn("Clip-Test: kein Ordner"); return; }
            // Files are sorted so the clip order is the same on every run.
            foreach (var file in Directory.GetFiles(folder, "*.png").Order()) await _clips.AddFileAsync(file);
            _page = Page.Clips;
            _pinned = true;
            Go(NotchState.Expanded);
            await Task.Delay(3000);
            Log.Info($"Clip-Test: {_clips.Count} Bilder, Kacheln={ClipsList.Children.Count}, leer sichtbar={ClipsEmpty.Visibility == Visibility.Visible}");
            // With an empty folder the from-end index throws, and the catch below logs it.
            _clips.Remove(_clips.Items[^1]);
            await Task.Delay(1200);
            Log.Info($"Clip-Test nach Entfernen: {_clips.Count} Bilder, Kacheln={ClipsList.Children.Count}");
            _clips.Clear();
            await Task.Delay(1500);
            Log.Info($"Clip-Test nach Leeren: {_clips.Count}, leer sichtbar={ClipsEmpty.Visibility == Visibility.Visible}");
            _pinned = false;
        }
        catch (Exception ex) { Log.Error("Clip-Test", ex); }
    }

    /// <summary>
    /// Returns quietly when NOTCH_PROBE_HWND is missing or not a number. Otherwise it asks
    /// HasControls on a pool thread about 26 rows of two points each, whose first element steps
    /// from 40 to 1540 in 60s and whose second is 18 or 30.
    /// </summary>
    private async void RunProbeDiagnostics()
    {
        await Task.Delay(1000);
        if (!long.TryParse(Environment.GetEnvironmentVariable("NOTCH_PROBE_HWND"), out var hwnd)) return;
        await Task.Run(() =>
        {
            for (var y = 40; y < 1600; y += 60)
                Log.Info($"Probe {y}: bedienbar={Shell.UnderNotch.HasControls((nint)hwnd, new List<(int, int)> { (y, 18), (y, 30) })}");
        });
        Log.Info("Probe fertig");
    }

    /// <summary>
    /// Works on the real agent settings file and leaves it as it found it. Before and after
    /// snapshots are passed through JsonNode so that only content counts, not formatting. The
    /// repeat install is compared as raw text, so idempotent means the file stayed byte-identical.
    /// </summary>
    private async void RunAgentSetupDiagnostics()
    {
        try
        {
            await Task.Delay(800);
            var path = AgentBridge.SettingsPath;
            var before = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path))!.ToJsonString();
            var on = AgentBridge.SetInstalled(true);
            var detected = AgentBridge.IsInstalled();
            var onceAgain = File.ReadAllText(path); // noch einmal an: die Datei bleibt byte-gleich
            // The && short-circuits: if the second install reports false, the file is not re-read
            // and idempotent is false.
            var idempotent = AgentBridge.SetInstalled(true) && File.ReadAllText(path) == onceAgain;
            var off = AgentBridge.SetInstalled(false);
            var after = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path))!.ToJsonString();
            Log.Info($"Agent-Setup: an={on} erkannt={detected} idempotent={idempotent} aus={off} unverändert={before == after} weg={!AgentBridge.IsInstalled()}");
        }
        catch (Exception ex) { Log.Error("Agent-Setup-Test", ex); }
    }

    /// <summary>
    /// Shows one device card for each sample name, about 5.2 s apart, and logs how DeviceArt
    /// classifies each. It then shows a device in the header, opens the pinned, expanded Files page
    /// and changes that device's battery to check that the header text follows. NOTCH_DIAG must be
    /// set, because Contains on a null value throws into the catch.
    /// </summary>
    private async void RunBudsDiagnostics()
    {
        try
        {
            await Task.Delay(1500);
            // NOTCH_DIAG=budshead ließe die Probe-Karten weg – für ein stehendes Bild der Kopfzeile.
            var wanted = Environment.GetEnvironmentVariable("NOTCH_DIAG")!.Contains("budshead")
                ? new (string Name, int Battery)[] { }
                : new (string Name, int Battery)[]
                {
                    ("Buds3 Pro von Lena", 72),
                    ("Buds4 Pro von Lena", 80),
                    ("AirPods Pro", 64), ("Galaxy Buds2 Pro", 15), // Ohrhörer
                    ("WH-1000XM5", 92),                          // Kopfhörer
                    ("DualSense Wireless Controller", 47),       // Controller – kein Ohrhörer
                };
            // With budshead in NOTCH_DIAG the array is empty and no card is shown.
            foreach (var probe in wanted)
            {
                ShowDeviceCard(new BluetoothDevice("diag", probe.Name, true, probe.Battery, false, 0, 0));
                Log.Info($"Karte: {probe.Name} → {DeviceArt.Classify(probe.Name, 0, 0)}");
                await Task.Delay(TimeSpan.FromMilliseconds(5200));
            }
            // Die Kopfzeile zeigt das Gerät unabhängig von einer Karte.
            OnBluetooth(new BluetoothDevice("diag-head", "Buds4 Pro von Lena", true, 80, true, 0, 0));
            // The header is read only after expanding, so the Files page is opened and pinned for
            // the readings.
            _page = Page.Files;
            _pinned = true;
            Go(NotchState.Expanded);
            await Task.Delay(1500);
            Log.Info($"Kopfzeile: sichtbar={HeaderBuds.Visibility == Visibility.Visible}, Text={HeaderBudsText.Text}");
            // Same id as the header device, so only its battery changes and the next log shows
            // whether the header text took it.
            OnBluetoothBattery("diag-head", 12);
            await Task.Delay(1500);
            Log.Info("Kopfzeile nach Update: " + HeaderBudsText.Text);
            _pinned = false;
            Log.Info("Karten-Test fertig");
        }
        catch (Exception ex) { Log.Error("Karten-Test", ex); }
    }

    /// <summary>
    /// Logs catalog matches and the owner-stripped names for a fixed list, then the class-of-device
    /// mapping for fixed pairs, then icon lookups for one present and one absent id. After a wait
    /// it logs each paired device's class and its shape with and without the name.
    /// </summary>
    private async void RunIconDiagnostics()
    {
        try
        {
            foreach (var name in new[] { "Buds4 Pro von Lena", "Galaxy Buds2", "WH-1000XM5",
                                          "JBL Flip 6", "DualSense Wireless Controller", "Xbox Wireless Controller",
                                          "Pixel Buds Pro", "MX Master 3S", "Lena's AirPods Pro",
                                          "Trail Runner X", "Mystery Headset 3000" })
            {
                // Classify returns a shape and a match that may be null, which the log shows as a
                // dash.
                var (shape, match) = DeviceArt.Classify(name, 0, 0);
                Log.Info($"Katalog: „{name}“ → {match?.Id ?? "—"} ({shape}), Warteliste-Name „{DeviceCatalog.WithoutOwner(name)}“");
            }
            Log.Info($"Geräteklasse: 4/6 → {DeviceArt.FromClassOfDevice(4, 6)}, 4/1 → {DeviceArt.FromClassOfDevice(4, 1)}, 5/2 → {DeviceArt.FromClassOfDevice(5, 2)}, 5/32 → {DeviceArt.FromClassOfDevice(5, 32)}, 5/16 → {DeviceArt.FromClassOfDevice(5, 16)}");
            // FindAsync yields a file path or null, and the size is only read when a path came
            // back.
            var realFile = await Task.Run(() => _icons.FindAsync("zz-selftest", "white"));
            var realIcon = realFile ?? "—";
            var size = realFile == null ? "" : $"{new FileInfo(realFile).Length} Bytes";
            var missing = await Task.Run(() => _icons.FindAsync("zz-missing", "default"));
            Log.Info("Icon aus Katalog: " + realIcon + " " + size + ", fehlendes Icon: " + (missing ?? "—"));
            await Task.Delay(7000); // Wartezeit für den Klassenabruf des entdeckten Geräts
            foreach (var (id, name) in _devices.Paired)
            {
                var (cls, minor) = _devices.ClassOf(id);
                Log.Info($"Gekoppelt: {name} – Klasse {cls}/{minor} → {DeviceArt.Classify(name, cls, minor).Item1}, ohne Namen → {DeviceArt.FromClassOfDevice(cls, minor)}");
                // Buds details are read only for connected devices whose name contains buds in any
                // letter case.
                if (name.Contains("buds", StringComparison.OrdinalIgnoreCase) && _btConnected.ContainsKey(id))
                {
                    var buds = await Task.Run(() => BudsInfo.ReadAsync(id));
                    Log.Info("Buds " + name + ": " + (buds == null ? "—" : $"{buds.Model} / {buds.ColorName} ({buds.ModelKey}/{buds.ColorKey}), L={buds.Left} R={buds.Right} Case={buds.Case}"));
                }
            }
            Log.Info("Icon-Test fertig");
        }
        catch (Exception ex) { Log.Error("Icon-Test", ex); }
    }

    /// <summary>
    /// Needs NOTCH_SORT_DIR set, since the folder is passed on with the null-forgiving operator.
    /// NOTCH_SORT_WISH may be absent and is then passed as null.
    /// </summary>
    private async void RunSmartSortDiagnostics()
    {
        // Eine Runde gegen einen Ordner (NOTCH_SORT_DIR): Gruppen und Zeit, ohne Schale.
        try
        {
            var folder = Environment.GetEnvironmentVariable("NOTCH_SORT_DIR");
            Log.Info("Sortier-Test: " + FolderSmartSort.Overview(folder!));
            // The stopwatch starts after Overview, so the logged time covers planning alone.
            var stopwatch = Stopwatch.StartNew();
            var result = await FolderSmartSort.PlanAsync(folder!, Environment.GetEnvironmentVariable("NOTCH_SORT_WISH"),
                CancellationToken.None);
            // Left counts the files that stay where they are. The plan is only logged, and nothing
            // is moved here.
            Log.Info($"Sortier-Test: {result.Plan.Moves.Count} Verschiebungen, {result.Groups.Count} Gruppen, {result.Left} bleiben, {stopwatch.ElapsedMilliseconds} ms – {result.Summary}");
            foreach (var group in result.Groups)
                Log.Info($"  {(group.Existing ? "vorhanden" : "neu")} „{group.Folder}“: {string.Join(", ", group.Files)}");
        }
        catch (Exception ex) { Log.Error("Sortier-Test", ex); }
    }

    /// <summary>
    /// Drops the entries of the NOTCH_STASHTEST folder as if they came from Explorer and checks
    /// that the Activity prompt appears. It resolves the drop into the stash, tests selection and
    /// drag picking, then takes the first item out. At least two entries must land in the stash, or
    /// indexing _stash[1] throws into the catch.
    /// </summary>
    private async void RunStashDiagnostics()
    {
        try
        {
            await Task.Delay(1500);
            var entries = Directory.GetFileSystemEntries(Environment.GetEnvironmentVariable("NOTCH_STASHTEST")!).Order().ToList();
            RouteDrop(entries); // wie ein Ziehen aus dem Explorer
            // Right after RouteDrop the notch is expected to be in Activity, asking where the drop
            // should go.
            Log.Info($"Ablage-Test: Nachfrage sichtbar={_state == NotchState.Activity}, Text={ActivityTitle.Text} / {ActivitySub.Text}");
            await Task.Delay(2500);
            // _pendingDrop is the drop that RouteDrop held back, and it now goes to the stash
            // page.
            ResolveDrop(Page.Stash, _pendingDrop); // Ablegen ohne Ziel
            await Task.Delay(2500);
            _pinned = true;
            Log.Info($"Ablage-Test: {_stash.Count} in der Ablage, Kacheln={StashList.Children.Count}, Seite={_page}, Zustand={_state}");

            // Auswahl und Knopf-Zustand.
            _stashSelected.Add(_stash[0]);
            // With two tiles selected, the pick for a selected tile should take the whole
            // selection, while the pick for the last unselected tile should take just that one.
            _stashSelected.Add(_stash[1]);
            RenderStash();
            Log.Info($"Ablage-Test Auswahl: {StashTitle.Text} / Knopf „{StashAllText.Text}“ / Ziehen einer ausgewählten Kachel nimmt {StashPick(_stash[0]).Count}, einer anderen {StashPick(_stash[^1]).Count}");
            _stashSelected.Clear();
            RenderStash();
            await Task.Delay(3000);
            // Rausholen: an die Stelle kopieren, und die Kopie in der Ablage bleibt (Sicherheitsnetz).
            var file = _stash[0];
            // A one-element collection expression, so the take-out path runs for a single item.
            TakeOutOfStash([file]);
            var folder = System.IO.Path.GetDirectoryName(file)!;
            // An entry may be a file or a folder, so both existence checks count.
            Log.Info($"Ablage-Test nach Rausholen: {_stash.Count} übrig, Kopie noch da (Sicherheitsnetz)={File.Exists(file) || Directory.Exists(file)}, Markierung={File.Exists(System.IO.Path.Combine(folder, TakenMarker))}");
            _pinned = false;
        }
        catch (Exception ex) { Log.Error("Ablage-Test", ex); }
    }

    /// <summary>
    /// Feeds a link in as if it came from the clipboard and checks that an offer with a primary
    /// button appears. It then drops the same link and, after nine seconds, logs the resulting
    /// title and button.
    /// </summary>
    private async void RunCopyLinkDiagnostics()
    {
        try
        {
            await Task.Delay(2500);
            OnClipboard(ClipKind.Link, new[] { "https://www.youtube.com/watch?v=jNQXAC9IVRw" });
            Log.Info($"Kopier-Test: Angebot sichtbar={_state == NotchState.Activity}, Knopf „{ActionPrimary.Content}“");
            await Task.Delay(2500);
            OnLinkDropped(new DroppedLink(new Uri("https://www.youtube.com/watch?v=jNQXAC9IVRw"), null));
            await Task.Delay(9000);
            Log.Info($"Kopier-Test: danach „{ActivityTitle.Text}“ / „{ActionPrimary.Content}“");
        }
        catch (Exception ex) { Log.Error("Kopier-Test", ex); }
    }

    /// <summary>
    /// Starts an audio download of a sample video without awaiting it and ends the activity shortly
    /// after. While the task runs, it polls every 500 ms and logs the notch state, _linkProgress
    /// and the compact text. It stops early if FindTools finds no tools.
    /// </summary>
    private async void RunLinkProgressDiagnostics()
    {
        try
        {
            await Task.Delay(2000);
            if (FindTools() is not { } tools) { Log.Info("Fortschritt-Test: Werkzeuge fehlen"); return; }
            var run = YtAsync(tools, new Uri("https://www.youtube.com/watch?v=aqz-KE-bpKQ"),
                "Big Buck Bunny", new[] { "-x", "--audio-format", "mp3", "--audio-quality", "128K" });
            await Task.Delay(400);
            EndActivity(); // wie im Alltag: der Lader löst sich, die Leiste bleibt
            // A failed download also completes the task, so the loop ends either way.
            while (!run.IsCompleted)
            {
                // While _linkProgress is null, the format item prints as empty text.
                Log.Info($"Fortschritt-Test: Notch={_state}, Stand={_linkProgress:0.00} „{CompactProgressText.Text}“");
                await Task.Delay(500);
            }
            Log.Info($"Fortschritt-Test fertig: Stand={_linkProgress?.ToString() ?? "keiner"}, Dateien=" +
                string.Join(", ", Directory.GetFiles(TargetFolder).Select(Path.GetFileName)));
        }
        catch (Exception ex) { Log.Error("Fortschritt-Test", ex); }
    }

    /// <summary>
    /// Reads the title, heading and image of a streaming page. It then drops two streaming links,
    /// the first without a title and the second with one, and logs the activity texts six seconds
    /// after each.
    /// </summary>
    private async void RunStreamDiagnostics()
    {
        try
        {
            await Task.Delay(2000);
            // Titel, Überschrift und Bild der Seite.
            var page = await ReadPageAsync(new Uri("https://www.netflix.com/title/80057281"));
            Log.Info($"Streaming-Test Seite: Titel „{page.Title}“, Überschrift „{page.Heading}“, Bild={(page.Image == null ? "—" : "ja")}");
            OnLinkDropped(new DroppedLink(new Uri("https://www.netflix.com/watch/80057281?trackId=1"), null));
            await Task.Delay(6000);
            Log.Info($"Streaming-Test Netflix: „{ActivityTitle.Text}“ · „{ActivitySub.Text}“ · {ActionPrimary.Content}/{ActionSecondary.Content}");
            OnLinkDropped(new DroppedLink(new Uri("https://www.crunchyroll.com/de/watch/GE00345558DEDE/from-now-on"),
                "From Now On - Crunchyroll"));
            await Task.Delay(6000);
            Log.Info($"Streaming-Test Crunchyroll: „{ActivityTitle.Text}“ · „{ActivitySub.Text}“");
        }
        catch (Exception ex) { Log.Error("Streaming-Test", ex); }
    }

    /// <summary>
    /// Opens the pinned, expanded Files page and plays the butterfly animation twice, about seven
    /// seconds apart.
    /// </summary>
    private async void RunLottieDiagnostics()
    {
        try
        {
            await Task.Delay(1500);
            _page = Page.Files;
            _pinned = true;
            Go(NotchState.Expanded);
            for (var i = 0; i < 2; i++)
            {
                await Task.Delay(1500);
                Log.Info("Lottie: Schmetterling");
                _blob.Butterfly();
                await Task.Delay(5500);
            }
            Log.Info("Lottie-Test fertig");
        }
        catch (Exception ex) { Log.Error("Lottie-Test", ex); }
    }

    /// <summary>
    /// Plays a connect card and then a disconnect card for an earbud name and for a controller name
    /// in turn.
    /// </summary>
    private async void RunDeviceAnimDiagnostics()
    {
        // Verbundene und getrennte Bluetooth-Geräte kurz nacheinander.
        try
        {
            await Task.Delay(2500);
            foreach (var name in new[] { "Buds3 Pro von Lena", "DualSense Wireless Controller" })
            {
                _lastBluetoothToast = 0; // der zweite Durchlauf wäre sonst vom Cooldown verdeckt
                // Battery is 72 when the name contains Buds (case-sensitive) and 47 otherwise.
                ShowDeviceCard(new BluetoothDevice("demo", name, true, name.Contains("Buds") ? 72 : 47, false, 0, 0));
                Log.Info($"Szene: {name} verbunden");
                await Task.Delay(3200);
                ShowDisconnectCard(new BluetoothDevice("demo", name, false, null));
                Log.Info($"Szene: {name} getrennt");
                await Task.Delay(3000);
            }
            Log.Info("Szenen fertig");
        }
        catch (Exception ex) { Log.Error("Szenen-Test", ex); }
    }

    /// <summary>
    /// A zero handle means there is no top window, so the notch returns to normal at once. Any
    /// other handle schedules a probe 250 ms out, and rapid window changes therefore collapse into
    /// one probe.
    /// </summary>
    internal void OnTopWindow(nint hwnd)
    {
        _topWindow = hwnd;
        if (hwnd == 0) { SetSlim(false); return; }
        ScheduleProbe(250);
    }

    /// <summary>
    /// Creates a single non-repeating dispatcher timer on first use and reuses it. Stop followed by
    /// Start restarts the countdown, so only the last call within an interval triggers a probe.
    /// Intervals below 1 ms, including zero and negative values, become 1 ms.
    /// </summary>
    private void ScheduleProbe(int ms)
    {
        if (_probeTimer is null)
        {
            _probeTimer = _ui.CreateTimer();
            _probeTimer.IsRepeating = false;
            _probeTimer.Tick += (_, _) => Safe(Probe);
        }
        _probeTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, ms));
        _probeTimer.Stop();
        _probeTimer.Start();
    }

    /// <summary>
    /// Returns to normal width when dodging is off, when there is no top window, in fullscreen or
    /// during shape diagnostics. Otherwise it converts 14 points around the notch to screen
    /// coordinates on the UI thread and runs HasControls on the thread pool.
    /// </summary>
    private void Probe()
    {
        var hwnd = _topWindow;
        if (!_settings.Dodge || hwnd == 0 || _fullscreen || _shapeDiagnostics) { SetSlim(false); return; }
        _lastProbe = Environment.TickCount64;
        // Each probe takes a new number. If probe 5 is still running when probe 6 starts, probe
        // 5's answer arrives with 5 ≠ 6 and is dropped.
        var generation = ++_probeGeneration;
        var points = new List<(int, int)>();
        // Seven horizontal offsets from the centre Cx times two heights give 14 sample points.
        foreach (var dx in new[] { -95f, -64f, -32f, 0f, 32f, 64f, 95f })
            foreach (var y in new[] { 9f, 21f })
                points.Add(_win.LocalToScreen(Cx + dx, y));
        Task.Run(() =>
        {
            var controls = Shell.UnderNotch.HasControls(hwnd, points);
            // The answer is applied on the UI thread only if no newer probe has started and the
            // top window is still the same one.
            _ui.TryEnqueue(() => Safe(() => { if (generation == _probeGeneration && hwnd == _topWindow) SetSlim(controls); }));
        });
    }

    /// <summary>
    /// While popped out, the notch is never treated as slim, whatever _slim holds.
    /// </summary>
    private bool Slim => _slim && !_popOut;

    /// <summary>
    /// Does nothing when the value is unchanged, so repeated probes with the same answer neither
    /// log nor relayout. In the Compact state it refreshes the hover flag and re-enters Compact so
    /// the new width takes effect. Other states only record the flag.
    /// </summary>
    private void SetSlim(bool slim)
    {
        if (slim == _slim) return;
        _slim = slim;
        Log.Info(slim ? "Unter der Notch liegt Bedienbares – schmaler Streifen" : "Notch wieder normal");
        if (_state == NotchState.Compact)
        {
            _hover = IsPointerInside(0);
            Go(NotchState.Compact);
        }
    }

    /// <summary>
    /// Probes early when the pointer comes within 90 px of the top and 240 px of the centre while
    /// compact with a top window. It runs at most once every 1500 ms. For example, y=50 and
    /// x=Cx+100, two seconds after the last probe, schedules a probe in 1 ms.
    /// </summary>
    private void MaybeProbeOnApproach(double x, double y)
    {
        if (_topWindow == 0 || _state != NotchState.Compact || y > 90 || Math.Abs(x - Cx) > 240) return;
        if (Environment.TickCount64 - _lastProbe < 1500) return;
        // Stamping here as well as in Probe stops a burst of pointer moves from queuing probes
        // before the first one runs.
        _lastProbe = Environment.TickCount64;
        ScheduleProbe(1);
    }

    /// <summary>
    /// Watches the user's Downloads folder and TargetFolder. If reading TargetFolder throws, the
    /// exception is swallowed and only Downloads is watched.
    /// </summary>
    private void InitDownloads()
    {
        var folders = new List<string> { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads") };
        try { folders.Add(TargetFolder); } catch { }
        _downloadMonitor = new Shell.DownloadMonitor(_ui, folders);
        _downloadMonitor.Changed += list => Safe(() =>
        {
            // Only the change from no downloads to some is logged. Later updates just replace _dl
            // and re-render.
            var started = _dl.Count == 0 && list.Count > 0;
            _dl = list;
            if (started) Log.Info($"Download läuft: {string.Join(", ", list.Select(d => d.Name))}");
            RenderDownloads();
        });
    }

    private bool DownloadsActive => _dl.Count > 0;

    /// <summary>
    /// Below 1 GiB it shows whole MB, and above that GB with one decimal. For example, 524288000
    /// bytes gives 500 MB and 1610612736 gives 1.5 GB, with the current culture's separator.
    /// </summary>
    private static string Size(long bytes) =>
        bytes < 1073741824L ? $"{bytes / 1048576.0:0} MB" : $"{bytes / 1073741824.0:0.0} GB";

    /// <summary>
    /// Under a minute it shows seconds rounded down but at least 1 (0.4 s gives 1 s). Under an hour
    /// it shows minutes rounded up (90 s gives 2 min). Otherwise it shows hours and the minute part
    /// (3 h 5 min 30 s gives 3 h 5 min).
    /// </summary>
    private static string Left(TimeSpan t) =>
        t.TotalSeconds < 60 ? $"noch {Math.Max(1, (int)t.TotalSeconds)} s"
        : t.TotalMinutes < 60 ? $"noch {(int)Math.Ceiling(t.TotalMinutes)} min"
        : $"noch {(int)t.TotalHours} h {t.Minutes} min";

    /// <summary>
    /// Shows the percentage when progress is known, otherwise the received size. It adds the rate,
    /// or Pausiert at 1024 B/s or below, and the remaining time when known. For example, progress
    /// 0.42 at 2 MB/s with 90 s left gives 42 %, the rate and noch 2 min.
    /// </summary>
    private static string Line(Shell.DownloadInfo d)
    {
        var parts = new List<string> { d.Progress is { } p ? $"{p * 100:0} %" : Size(d.Received) };
        parts.Add(d.BytesPerSecond > 1024 ? Shell.SystemTweaks.FormatRate(d.BytesPerSecond) : "Pausiert");
        if (d.Remaining is { } remaining) parts.Add(Left(remaining));
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// The rate is always summed. Progress is null when any download has an unknown total, or when
    /// the total is zero, as with an empty list. For example, 30 of 100 MB plus 50 of 100 MB gives
    /// 80/200 = 0.4, clamped to 0…1.
    /// </summary>
    private (double? Progress, double Rate) DownloadTotals()
    {
        var rate = _dl.Sum(d => d.BytesPerSecond);
        if (_dl.Any(d => d.Total is null)) return (null, rate);
        var total = _dl.Sum(d => d.Total ?? 0);
        var received = _dl.Sum(d => d.Received);
        return (total <= 0 ? (double?)null : Math.Clamp((double)received / total, 0, 1), rate);
    }

    /// <summary>
    /// The header shows only while downloads run: percentage and rate for one download, or count
    /// and rate for several. The compact bar and text are written only when no job, incoming item
    /// or link progress holds them. The open flyout list is refreshed, and the flyout is hidden
    /// once the last download ends.
    /// </summary>
    private void RenderDownloads()
    {
        var (progress, rate) = DownloadTotals();
        var active = DownloadsActive;
        var rateText = rate > 1024 ? Shell.SystemTweaks.FormatRate(rate) : "Pausiert";
        HeaderDownloads.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        HeaderDownloadsText.Text = _dl.Count <= 1
            ? progress is { } p ? $"{p * 100:0} % · {rateText}" : rateText
            : $"{_dl.Count} · {rateText}";
        AutomationProperties.SetName(HeaderDownloads, $"{_dl.Count} Downloads, {rateText} – Liste öffnen");
        if (active && _job == null && _incoming == null && _linkProgress is null)
        {
            // The bar is 44 wide at 100 % and empty while progress is unknown.
            CompactProgressFill.Width = 44 * (progress ?? 0);
            CompactProgressText.Text = progress is { } q ? $"{q * 100:0} %" : rateText;
        }
        RenderCompact();
        if (_dlList != null && _dlFlyout?.IsOpen == true) FillDownloadList();
        if (!active && _dlFlyout?.IsOpen == true) _dlFlyout.Hide();
    }

    private void OnOpenDownloads(object s, RoutedEventArgs e) => OpenDownloads();
}
