using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Notch.Core;
using Notch.Native;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.ViewManagement;

namespace Notch.UI;

// Kleinere Glieder der Ansicht: Mochis Reaktionen auf Windows (Mikrofon, Netz, Fenster, Desktop, Hell/Dunkel),
// Öffnen und Ziehen von Dateien, die Systemzeilen der Seitenleiste, Vorführungen und Selbsttests.
public sealed partial class NotchView
{
    private bool _micInUse;
    private long _lastMicReaction;
    private bool _desktopShown;
    private long _lastToy;
    private bool _lightTheme = LightTheme();

    /// <summary>Öffnet eine Datei oder einen Ordner mit dem Standardprogramm.</summary>
    private static void ShellOpen(string path)
    {
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Warn("Öffnen " + path + ": " + ex.Message); }
    }

    // ---------- Zwischenablage-Bilder ----------

    /// <summary>Ein Bild aus dem Verlauf wird hinausgezogen: als Datei und als Bild, je nachdem, was das Ziel nimmt.</summary>
    private static async Task ClipDragAsync(DragStartingEventArgs e, DragOperationDeferral deferral, ClipImage item)
    {
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(item.Path);
            e.Data.SetStorageItems(new IStorageItem[] { file });
            e.Data.SetBitmap(RandomAccessStreamReference.CreateFromFile(file));
            e.Data.RequestedOperation = DataPackageOperation.Copy;
            e.DragUI.SetContentFromDataPackage();
        }
        catch (Exception ex)
        {
            Log.Warn("Bild ziehen: " + ex.Message);
            e.Cancel = true;
        }
        finally
        {
            deferral.Complete();
        }
    }

    /// <summary>„An Mochi schicken“: das Bild hängt am Chat, der sich gleich öffnet.</summary>
    private async void AskAttachment(string path)
    {
        try
        {
            await AttachPathsAsync(new[] { path });
            OpenChat();
        }
        catch (Exception ex)
        {
            Log.Warn("An Mochi schicken: " + ex.Message);
        }
    }

    // ---------- Seitenleiste: System ----------

    /// <summary>Eine Zeile der Systemanzeige in <paramref name="panel"/>: Name und Wert, darunter ein Balken.</summary>
    private static (TextBlock? text, ProgressBar? bar) Row(Panel panel, string label)
    {
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(new TextBlock { Text = label, FontSize = 12.5, Foreground = Res.InkPrimary });
        var text = new TextBlock { FontSize = 12.5, Foreground = (Brush)Application.Current.Resources["InkSecondaryBrush"] };
        Grid.SetColumn(text, 1);
        head.Children.Add(text);
        var bar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 4 };
        var row = new StackPanel { Spacing = 4 };
        row.Children.Add(head);
        row.Children.Add(bar);
        panel.Children.Add(row);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(row, label);
        return (text, bar);
    }

    private static void SetRow((TextBlock? text, ProgressBar? bar) row, int percent)
    {
        row.text!.Text = $"{percent}%";
        row.bar!.Value = percent;
    }

    // ---------- Mochi und Windows ----------

    /// <summary>Eine App greift zum Mikrofon: Mochi hält sich erschrocken die Hand vor den Mund – höchstens alle fünf Minuten.</summary>
    private void OnMicrophone(bool inUse)
    {
        bool started = inUse && !_micInUse;
        _micInUse = inUse;
        if (!started || _listening || _enrolling || _sleeping || _fullscreen || _gameFullscreen) return;
        if (_privacy?.MicApp?.Contains("Notch", StringComparison.OrdinalIgnoreCase) == true) return;   // das eigene Zuhören
        long now = Environment.TickCount64;
        if (now - _lastMicReaction < 300_000 || _state != NotchState.Compact || _blob.Mood != Mood.Idle) return;
        if (_blobScale < 0.15f && (!_slim || !ShowMochiBriefly(2200))) return;
        _lastMicReaction = now;
        _blob.Microphone();
    }

    /// <summary>Netz weg: das WLAN-Zeichen verblasst; Netz wieder da: Mochi atmet auf. Flackern löst höchstens
    /// jede Minute eine Reaktion aus.</summary>
    private void OnNetwork(bool online)
    {
        if (online == _online) return;
        _online = online;
        Log.Info(online ? "Netz wieder da" : "Netz weg");
        long now = Environment.TickCount64;
        if (now - _lastNetReaction < 60_000 || _sleeping || _fullscreen || _gameFullscreen || _enrolling) return;
        if (_blobScale < 0.15f && (!_slim || !ShowMochiBriefly(2800))) return;
        _lastNetReaction = now;
        if (online) _blob.Relieved(); else _blob.Offline();
    }

    /// <summary>Ein Fenster rastet oben ein (maximiert) und stößt von unten an die Notch: Mochi wird angestupst.</summary>
    private void BonkWindow(nint hwnd)
    {
        if (hwnd == 0 || hwnd == _win.Hwnd || !_isZoomed(hwnd)) return;
        if (_state != NotchState.Compact || _fullscreen || _gameFullscreen || _sleeping || _blob.Mood != Mood.Idle) return;
        if (Win32.MonitorFromWindow(hwnd, Win32.MONITOR_DEFAULTTONEAREST) != Win32.MonitorFromWindow(_win.Hwnd, Win32.MONITOR_DEFAULTTONEAREST))
            return;   // auf einem anderen Bildschirm stößt es nirgends an
        if (_blobScale < 0.15f && (!_slim || !ShowMochiBriefly(1600))) return;
        _lastBonk = Environment.TickCount64;
        _blob.Bonk();
    }

    /// <summary>Liegt der Desktop vorn (alle Fenster minimiert, Win+D)?</summary>
    private static bool DesktopInFront()
    {
        var name = new char[64];
        int n = Win32.GetClassName(Win32.GetForegroundWindow(), name, name.Length);
        return new string(name, 0, Math.Max(0, n)) is "WorkerW" or "Progman";
    }

    /// <summary>Alle Fenster weg: Mochi holt heimlich sein Spielzeug raus. Kommt ein Fenster zurück, ist er ertappt.</summary>
    private void OnDesktopFront()
    {
        bool desktop = _desktopInFront();
        if (desktop == _desktopShown) return;
        _desktopShown = desktop;
        if (!desktop)
        {
            if (_blob.Playing) _blob.CaughtPlaying();
            return;
        }
        long now = Environment.TickCount64;
        if (now - _lastToy < 300_000 || _state != NotchState.Compact || _sleeping || _fullscreen || _blob.Mood != Mood.Idle) return;
        if (_blobScale < 0.15f && (!_slim || !ShowMochiBriefly(5000))) return;
        _lastToy = now;
        _blob.SneakToy();
    }

    /// <summary>Windows wechselt zwischen hell und dunkel: Mochi zieht an der Lampenschnur.</summary>
    private void OnColorValues()
    {
        bool light = LightTheme();
        if (light == _lightTheme) return;
        _lightTheme = light;
        Log.Info("Windows ist jetzt " + (light ? "hell" : "dunkel"));
        if (_sleeping || _fullscreen || _gameFullscreen || _blob.Mood != Mood.Idle) return;
        if (_blobScale < 0.15f && (!_slim || !ShowMochiBriefly(2800))) return;
        _blob.PullCord(light);
    }

    /// <summary>Hell, wenn der App-Hintergrund von Windows hell ist.</summary>
    private static bool LightTheme()
    {
        try
        {
            var background = new UISettings().GetColorValue(UIColorType.Background);
            return background.R + background.G + background.B > 3 * 128;
        }
        catch { return false; }
    }

    // ---------- Vorführungen ----------

    /// <summary>Vorführung: als würde gerade das Netzteil eingesteckt – mit dem Akkustand von jetzt.</summary>
    private void DemoPlugIn()
    {
        var now = _power.Current;
        int percent = now.HasBattery ? now.Percent : 50;
        OnPower(new PowerInfo(true, false, false, percent), new PowerInfo(true, true, true, percent));
    }

    /// <summary>Vorführung: als würde gerade das Netzteil abgezogen.</summary>
    private void DemoUnplug()
    {
        var now = _power.Current;
        int percent = now.HasBattery ? now.Percent : 50;
        OnPower(new PowerInfo(true, true, true, percent), new PowerInfo(true, false, false, percent));
    }

    // ---------- Selbsttests ----------

    /// <summary>Wartet bis zu fünf Sekunden, bis die Wiedergabe den erwarteten Zustand („Play“ oder „Pause“) meldet.</summary>
    private async Task ExpectMediaStateAsync(string expected)
    {
        bool playing = expected == "Play";
        for (int i = 0; i < 20 && _np?.IsPlaying != playing; i++) await Task.Delay(250);
        bool ok = _np?.IsPlaying == playing;
        Log.Info($"Medien-Test {(ok ? "OK  " : "FAIL")} {expected}: spielt={_np?.IsPlaying}, Knopf={PlayButton.Content}");
    }

    /// <summary>NOTCH_DIAG=triggers: die Auslöser der Reaktionen ohne echtes Fenster, Netz oder Mikrofon durchspielen.</summary>
    private async void RunTriggerDiagnostics()
    {
        int pass = 0, fail = 0;
        void Check(bool ok, string name)
        {
            if (ok) pass++; else fail++;
            Log.Info($"Auslöser-Test {(ok ? "OK  " : "FAIL")}  {name}");
        }
        var isZoomed = _isZoomed;
        var desktopInFront = _desktopInFront;
        try
        {
            await Task.Delay(2000);
            nint window = Win32.GetShellWindow();
            _isZoomed = _ => true;
            _lastBonk = 0;
            OnWindowMoved(window);
            long bonked = _lastBonk;
            Check(bonked > 0, "Maximiertes Fenster stupst Mochi an");
            await Task.Delay(2500);
            OnWindowMoved(window);
            Check(_lastBonk == bonked, "Binnen zehn Minuten kein zweites Anstupsen");
            _isZoomed = _ => false;
            _lastBonk = 0;
            OnWindowMoved(window);
            Check(_lastBonk == 0, "Nicht maximiertes Fenster stupst nicht an");

            _desktopInFront = () => true;
            _desktopShown = false;
            _lastToy = 0;
            OnDesktopFront();
            await Task.Delay(1200);
            Check(_blob.Playing, "Desktop vorn: Mochi spielt heimlich");
            _desktopInFront = () => false;
            OnDesktopFront();
            await Task.Delay(300);
            Check(!_blob.Playing, "Fenster zurück: Mochi ist ertappt");
            await Task.Delay(4000);

            _online = true;
            _lastNetReaction = 0;
            OnNetwork(false);
            Check(!_online && _lastNetReaction > 0, "Netz weg: Mochi reagiert");
            await Task.Delay(3500);
            _lastNetReaction = 0;
            OnNetwork(true);
            Check(_online && _lastNetReaction > 0, "Netz wieder da: Mochi reagiert");
            await Task.Delay(3000);

            _micInUse = false;
            _lastMicReaction = 0;
            OnMicrophone(true);
            Check(_lastMicReaction > 0, "Mikrofon belegt: Mochi bemerkt es");
            OnMicrophone(false);
        }
        catch (Exception ex)
        {
            Log.Error("Auslöser-Test", ex);
            fail++;
        }
        finally
        {
            _isZoomed = isZoomed;
            _desktopInFront = desktopInFront;
            Log.Info($"Auslöser-Test fertig: {pass} OK, {fail} FAIL");
        }
    }
}
