using Microsoft.UI.Dispatching;
using Notch.Core;
using Notch.Native;
using Notch.UI;

namespace Notch.Shell;

/// <summary>Ein Anmeldefenster im Vordergrund: wofür (App/Seite), Fenstertitel, Prozess, ob der Fokus schon
/// im Passwortfeld steht (nur das Passwort tippen) und ob nach einem Zwei-Faktor-Code gefragt wird.</summary>
internal sealed record LoginContext(string App, string Title, string Process, bool PasswordField, bool CodeStep);

/// <summary>
/// Erkennt Anmeldemasken im Vordergrund – am Fenstertitel („Anmelden“, „Sign in“, „Bestätigungscode“ …)
/// oder an einem Passwortfeld mit Fokus (UI Automation) – und meldet sie einmal je Fenster und Schritt.
/// Läuft nur, solange <see cref="Enabled"/> an ist (Einstellung „Beim Anmelden helfen“).
/// </summary>
internal sealed class LoginWatcher
{
    static readonly string[] s_loginWords = ["anmelden", "anmeldung", "einloggen", "login", "log in", "sign in", "sign-in", "signin", "passwort", "password"];
    static readonly string[] s_codeWords = ["bestätigungscode", "verifizierungscode", "sicherheitscode", "einmalcode", "zwei-faktor",
        "2-faktor", "2fa", "two-factor", "2-step", "verification code", "security code", "authenticator", "one-time code"];
    static readonly string[] s_separators = [" — ", " – ", " - ", " | ", " · ", " : "];
    static readonly string[] s_browsers = ["firefox", "chrome", "edge", "brave", "opera", "vivaldi"];

    /// <summary>Eine Anmeldemaske ist nach vorn gekommen (auf dem UI-Thread).</summary>
    public event Action<LoginContext>? Detected;

    readonly NotchWindow _win;
    readonly DispatcherQueue _ui;
    readonly DispatcherQueueTimer _timer;
    string? _lastKey;
    volatile bool _busy;

    public LoginWatcher(NotchWindow win, DispatcherQueue ui)
    {
        _win = win; _ui = ui;
        _timer = ui.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(1500);
        _timer.Tick += (_, _) => Tick();
    }

    /// <summary>Erkennung an oder aus.</summary>
    public bool Enabled
    {
        get => _timer.IsRunning;
        set { if (value) _timer.Start(); else { _timer.Stop(); _lastKey = null; } }
    }

    /// <summary>Das Fenster im Vordergrund als Anmeldekontext – auch ohne Anmeldewort im Titel
    /// (für „Login speichern“ von Hand); null ohne fremdes Fenster.</summary>
    public LoginContext? CurrentContext()
    {
        var hwnd = Win32.GetForegroundWindow();
        if (hwnd == 0 || hwnd == _win.Hwnd) return null;
        var exe = GameDetector.ProcessPath(hwnd, out _);
        return Read(GameDetector.WindowTitle(hwnd), exe is null ? "" : Path.GetFileNameWithoutExtension(exe), Uia.FocusInPassword());
    }

    void Tick()
    {
        if (_busy) return;
        _busy = true;
        // UI Automation fragt fremde Prozesse: nicht auf dem UI-Thread warten.
        Task.Run(() =>
        {
            try
            {
                var ctx = CurrentContext();
                if (ctx is null || !(ctx.CodeStep || ctx.PasswordField || HasAny(ctx.Title, s_loginWords))) return;
                var key = $"{ctx.Title}|{ctx.Process}|{ctx.PasswordField}|{ctx.CodeStep}";
                _ui.TryEnqueue(() =>
                {
                    if (key == _lastKey || !Enabled) return;
                    _lastKey = key;
                    Detected?.Invoke(ctx);
                });
            }
            catch (Exception ex) { Log.Warn("Login-Erkennung: " + ex.Message); }
            finally { _busy = false; }
        });
    }

    /// <summary>Kontext aus Titel und Prozess: die App ist der erste Titelteil, der weder Anmeldewort noch Browsername ist.</summary>
    internal static LoginContext Read(string title, string process, bool passwordFocus)
    {
        var parts = title.Split(s_separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string? app = parts.FirstOrDefault(p => !HasAny(p, s_loginWords) && !HasAny(p, s_codeWords) && !HasAny(p, s_browsers));
        return new LoginContext(app ?? process, title, process, passwordFocus, HasAny(title, s_codeWords));
    }

    /// <summary>Der Titel ohne die Teile, die Browsernamen sind: was die Seite selbst zeigt.</summary>
    internal static string Page(string title) =>
        string.Join(" – ", title.Split(s_separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(p => !HasAny(p, s_browsers)));

    /// <summary>Ob der Prozess ein Browser ist (dann sagt sein Name nichts über die Seite).</summary>
    internal static bool IsBrowser(string process) => HasAny(process, s_browsers);

    static bool HasAny(string text, string[] words) => words.Any(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));
}
