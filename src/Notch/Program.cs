/*
 * Makes the app run as a single instance and starts it. Main reads a folder from the command line
 * and claims a named mutex. If another instance already holds the mutex, Main posts the folder to
 * it over local HTTP and exits. Otherwise it logs unhandled exceptions and starts the WinUI app.
 * At launch the app loads settings, builds the window and view, and hands the services to the view
 * before starting them. A fullscreen watcher then forwards window events to the view.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using Notch.Core;
using Notch.Media;
using Notch.Native;
using Notch.Shell;
using Notch.Transfer;
using Notch.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using WinRT;

namespace Notch;

public partial class App : Application
{
    private NotchWindow? _window;
    private MouseWatcher? _mouse;
    private LocalSendService? _ls;
    private FullscreenWatcher? _fullscreen;
    private Core.ScreenshotWatcher? _shots;

    public App()
    {
        InitializeComponent();
        // Marking the exception handled lets the app keep running after it is logged.
        UnhandledException += (_, e) =>
        {
            Log.Error("XAML", e.Exception);
            e.Handled = true;
        };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // The exception is rethrown after logging, so a launch failure still surfaces.
        try { Launch(); }
        catch (Exception ex) { Log.Error("Launch", ex); throw; }
    }

    private void Launch()
    {
        var cfg = Settings.Load();
        var firstRun = !cfg.FirstRunDone;
        Sounds.Enabled = cfg.Sounds;
        Sounds.SetMuted(cfg.MutedSounds);
        Sounds.Load();

        _window = new NotchWindow();
        var view = new NotchView();
        _window.Content = view;
        var dispatcher = view.DispatcherQueue;

        var media = new MediaService(dispatcher);
        _mouse = new MouseWatcher();
        _ls = new LocalSendService(cfg);
        var power = new PowerService(dispatcher);
        _shots = new Core.ScreenshotWatcher(dispatcher);

        // Init runs before the window is shown and before the mouse, media and LocalSend services
        // start.
        view.Init(_window, media, _ls, _mouse, cfg, power, _shots);

        _window.AppWindow.Show(activateWindow: false);
        _mouse.Start();
        _ = media.StartAsync();
        // A LocalSend start failure is only logged, so the rest of the launch continues.
        try { _ls.Start(); } catch (Exception ex) { Log.Error("LocalSend", ex); }

        _fullscreen = new FullscreenWatcher(_window, dispatcher);
        _fullscreen.Changed += (fs, exclusive) => view.SetFullscreen(fs, exclusive);
        _fullscreen.ForegroundChanged += view.OnForegroundContextChanged;
        _fullscreen.TopWindowActivity += view.OnTopWindow;
        _fullscreen.WindowMoved += view.OnWindowMoved;
        // Both are called once directly so the view gets an initial state without waiting for a
        // watcher event.
        view.OnForegroundContextChanged();
        _fullscreen.Check(false);

        // Only the first run persists the flag with Save; later runs reapply autostart when it is
        // enabled.
        if (firstRun)
        {
            cfg.FirstRunDone = true;
            if (cfg.Autostart) Autostart.Apply(true);
            cfg.Save();
        }
        else if (cfg.Autostart)
        {
            Autostart.Apply(true);
        }
        // TickCount64 counts milliseconds since system start, so 900_000 means within 15 minutes
        // of boot.
        var greetNow = Environment.TickCount64 < 900_000 || Environment.GetCommandLineArgs().Contains("--autostart");
        view.Greet(firstRun, greetNow);
        Log.Info("Notch läuft");
    }
}

public static class Program
{
    internal static string? PendingFolder { get; set; }

    [STAThread]
    private static int Main(string[] args)
    {
        PendingFolder = ExplorerMenu.FolderFrom(args);

        // The handle is not stored, so the mutex stays owned until the process exits.
        Win32.CreateMutex(IntPtr.Zero, true, "Local\\Notch.SingleInstance.7f3c");
        if (Marshal.GetLastPInvokeError() == 183 /* ERROR_ALREADY_EXISTS */)
        {
            if (PendingFolder != null) ForwardFolder(PendingFolder);
            return 0;
        }

        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Error("Unhandled", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) => { Log.Error("Unobserved task", e.Exception); e.SetObserved(); };
        try
        {
            ComWrappersSupport.InitializeComWrappers();
            Application.Start(p =>
            {
                // This context lets awaits started on the UI thread resume on the dispatcher
                // queue.
                SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
                _ = new App();
            });
        }
        catch (Exception ex)
        {
            Log.Error("Fatal", ex);
            return 1;
        }
        return 0;
    }

    private static void ForwardFolder(string path)
    {
        try
        {
            // The short timeout bounds how long a second launch can block, and any failure is
            // logged as a warning.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            using var req = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:47812/notch/folder");
            req.Content = new StringContent(new JsonObject { ["path"] = path }.ToJsonString(), Encoding.UTF8, "application/json");
            req.Headers.Add("X-Notch-Folder", "1");
            using var resp = http.Send(req);
        }
        catch (Exception ex) { Log.Warn("Ordner weiterreichen: " + ex.Message); }
    }
}
