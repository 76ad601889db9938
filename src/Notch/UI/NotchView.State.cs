/*
 * Holds the shared state of the partial class NotchView: layout constants, references to services
 * and secondary windows, flags, timestamps and counters, and the timers that its other parts read
 * and write. Apart from the constants, the static tables and _target, no field gets a value here,
 * so the non-nullable services and timers hold null until some other part of the class assigns
 * them. UiTimer wraps a DispatcherQueueTimer of the creating thread and sends each tick through
 * Safe. The static members fix the receive folder lookup, clipboard size limits, colours,
 * enrolment sentences, month names, sidebar sections, yt-dlp argument sets and demo tones, and two
 * switches read NOTCH_DIAG once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Notch.Core;
using Notch.Media;
using Notch.Shell;
using Notch.Transfer;
using Notch.Voice;

namespace Notch.UI;

// Der Zustand der Notch: Dienste, Zeitgeber, Merker und Konstanten, die die übrigen Teile von NotchView teilen.
public sealed partial class NotchView
{
    // ── Maße ─────────────────────────────────────────────────────────

    /// <summary>Mitte der 840 DIP breiten Fläche: hier hängt die Notch.</summary>
    private const float Cx = 420f;
    /// <summary>Breite der kleinen Notch (ohne Hover und ohne Ladeanzeige).</summary>
    private const float CompactWidth = 186f;
    /// <summary>Größe der nach innen gewölbten Schultern links und rechts oben (so groß wie in NotchView.xaml).</summary>
    private const float Shoulder = 10f;

    // ── Dienste und Fenster ──────────────────────────────────────────

    private NotchWindow _win;
    private MediaService _media;
    private LocalSendService _ls;
    private MouseWatcher _mouse;
    private Settings _settings;
    private PowerService _power;
    private DispatcherQueue _ui;
    private Compositor _c;
    private Blob _blob;
    private Memory _mem;
    private ChatLog _chat;
    private Vault _vault;
    private VolumeService _volume;
    private PrivacyWatcher _privacy;
    private DeviceEvents _devices;
    private LoginWatcher _login;
    /// <summary>
    /// From here on several references are declared nullable, so they carry no promise of being set
    /// and every use needs a null check.
    /// </summary>
    private DownloadWatcher? _downloads;
    private DownloadMonitor _downloadMonitor;
    private MouseDevices? _mice;
    private VoiceService? _voice;
    /// <summary>
    /// OpenSettingsWindow creates this window on demand, and its Closed handler sets the field back
    /// to null, so a non-null value means a window that has not closed yet.
    /// </summary>
    private SettingsWindow? _settingsWindow;
    private NotesWindow? _notesWindow;
    private SideBarWindow? _side;
    private DeviceArt? _deviceArt;
    private Flyout? _mixer;
    private Flyout? _dlFlyout;
    private StackPanel? _dlList;

    // ── Form und Zustand ─────────────────────────────────────────────

    private NotchState _state;
    private Page _page;
    /// <summary>Zielform (Breite, Höhe, Radius) des letzten Resize.</summary>
    private (float W, float H, float R) _target = (CompactWidth, 30, 11);
    /// <summary>Während einer Formanimation: die Ausgangsgröße, damit die größere Form klickbar bleibt.</summary>
    private (float W, float H) _animFrom;
    private int _animGen;
    private bool _animating;
    private CompositionPropertySet _props;
    private CompositionPropertySet _levels;
    private bool _fullscreen;
    private bool _gameFullscreen;
    private bool _slim;
    private bool _popOut;
    private nint _topWindow;
    private int _probeGeneration;
    private long _lastProbe;
    private bool _hover;
    private bool _pinned;
    private bool _dragAttract;
    private bool _shapeDiagnostics;
    private Windows.UI.Color _glowColor;
    private Page? _dropDirect;
    private List<string>? _pendingDrop;
    private bool _stashDraggingOut;
    private ConvertKind _ringKind;
    private bool _startWired;
    private Action? _nowAction;
    private int _demoRun;

    // ── Mochi ────────────────────────────────────────────────────────

    private Vector2 _blobCenter;
    private float _blobScale;
    private int _blobDelayOnce;
    private bool _blobWasHidden;
    private bool _blobHoldsSwatch;
    private bool _sleeping;
    private long _sleptAt;
    private long _lockedAt;
    private long _activeSince;
    private bool _breakReminded;
    private long _lastIdleMoment;
    private long _lastNightYawn;
    private long _lastNetReaction;
    private long _lastBonk;
    private bool _pressOnBlob;
    private bool _hugging;
    private int _hugGeneration;
    private long _petSince;
    private long _lastHearts;
    private int _cheekSide;
    private bool _cheekActive;
    private Vector2 _cheekStart;
    private (int, int) _stareAt;
    private long _lastShy;
    private double _tickleX;
    private int _tickleDir;
    private long _lastTickle;
    private float _beatAvg;
    private long _lastBeat;
    private int _meterFrame;

    // ── Aktivität, Fragen, Meldungen ─────────────────────────────────

    private TaskCompletionSource<bool>? _askTcs;
    /// <summary>
    /// A TaskCompletionSource completes only once: a second SetResult throws
    /// InvalidOperationException and TrySetResult returns false, so each new wait needs a new
    /// instance in this field or in _askTcs.
    /// </summary>
    private TaskCompletionSource<bool>? _actionQuestion;
    private string? _actionWish;
    private bool _showingActionQuestion;
    private bool _windowsAction;
    private bool _activityQuestion;
    private long _activityShownAt;
    private bool _alert;
    private Action? _primaryAction;
    private Action? _secondaryAction;
    private bool _speechBubble;
    private bool _hideMochiInActivity;
    /// <summary>Wie lange eine Link-Karte stehen bleibt: 0 Standard, -1 bis zum Ende des Vorgangs.</summary>
    private int _linkHoldMs;
    private long _quietUntil;
    private long _holdOpenUntil;
    private bool _inputOpen;
    private string? _loginSaveApp;
    private string? _loginSaveUser;
    private string? _suggestionKind;
    private bool _suggestionTaken;
    private string? _pendingTip;
    private long _lastAnySuggest;
    private long _otpUnlockedUntil;

    // ── Senden, Empfangen, Links ─────────────────────────────────────

    private SendJob? _job;
    private IncomingSession? _incoming;
    private SendStage _lastStage;
    private List<string>? _lastReceived;
    private bool _trust;
    /// <summary>
    /// A CancellationTokenSource stays cancelled after Cancel, so a new operation needs a new
    /// source here, in _linkJob or in _speechCts rather than reusing a cancelled one.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    private CancellationTokenSource? _linkJob;
    private double? _linkProgress;
    private bool _ytUpdated;
    private string? _lastSyncedHash;
    private string? _ejecting;
    private long _lastBluetoothToast;
    /// <summary>
    /// As a nullable bool this has three states, so the checks == false and != true differ: null
    /// passes the second but not the first.
    /// </summary>
    private bool? _bluetoothOn;

    // ── Medien, Ton, Strom ───────────────────────────────────────────

    private NowPlaying? _np;
    private string? _artKey;
    private (string? Process, string? Title) _foregroundMedia;
    private int _hAcc;
    private long _lastSkip;
    private bool _volumeHudOn;
    private bool _lastVolumeLoud;
    private long _lastVolumeReaction;
    private bool _chargePulse;
    private int _chargePulseGen;
    private PowerInfo _pulseInfo;
    private bool _lowBatteryShown;
    private long _lastFullNotice;
    private bool _awake;
    private bool _brightnessBusy;
    private bool _brightnessSync;
    private long _brightnessRead;
    private string? _lastScreenshot;
    private long _lastScreenshotFile;
    private long _lastClipboardImage;
    private long _lastShotFlash;

    // ── Chat, Stimme, Notizen, Timer ─────────────────────────────────

    private bool _chatBusy;
    private bool _chatEditing;
    private bool _chatTurn;
    private bool _agentDotsRunning;
    private bool _listening;
    private bool _pendingWake;
    private bool _enrolling;
    private bool _enrollProcessing;
    private int _enrollGeneration;
    private CancellationTokenSource? _speechCts;
    private int _speechGeneration;
    private MemoryItem? _quick;
    private bool _quickEditing;
    private bool _quickRendering;
    private bool _deleteArmed;
    private FontFamily? _deleteFont;
    private object? _deleteGlyph;
    private DateTime? _timerEnd;
    private bool _timerIsFocus;
    /// <summary>
    /// Colour channels as bytes from 0 to 255; because _pickFirst is nullable, null is a separate
    /// state from black (0, 0, 0).
    /// </summary>
    private (byte R, byte G, byte B) _pickCurrent;
    private (byte R, byte G, byte B)? _pickFirst;
    private bool _pickHooked;
    private long _pickSince;
    private Action? _sideTick;

    // ── Zeitgeber ────────────────────────────────────────────────────

    private UiTimer _hoverTimer;
    private UiTimer _leaveTimer;
    private UiTimer _meterTimer;
    private UiTimer _tickTimer;
    private UiTimer _dismissTimer;
    private UiTimer _dragLeaveTimer;
    private UiTimer _sleepTimer;
    /// <summary>
    /// From here on the timers are plain DispatcherQueueTimer rather than UiTimer, so their ticks
    /// do not go through Safe, and several of them are nullable.
    /// </summary>
    private DispatcherQueueTimer? _shapeSettleTimer;
    private DispatcherQueueTimer _idleTimer;
    private DispatcherQueueTimer _breathTimer;
    private DispatcherQueueTimer _volumeHud;
    private DispatcherQueueTimer _holdTimer;
    private DispatcherQueueTimer _countdown;
    private DispatcherQueueTimer _reminderTimer;
    private DispatcherQueueTimer _quickSave;
    private DispatcherQueueTimer _deleteDisarm;
    private DispatcherQueueTimer? _dashboardTimer;
    private DispatcherQueueTimer? _probeTimer;
    private DispatcherQueueTimer? _pickTimer;
    private DispatcherQueueTimer? _popcornTimer;
    private DispatcherQueueTimer? _stareTimer;
    private DispatcherQueueTimer? _sideTimer;

    /// <summary>Kleiner Zeitgeber auf dem UI-Thread: einmalig oder wiederholt; Fehler im Takt landen im Log.</summary>
    private sealed class UiTimer
    {
        /// <summary>
        /// The wrapped timer is private to this instance, so callers can only start, stop, query
        /// and retime it through the members below.
        /// </summary>
        private readonly DispatcherQueueTimer _timer;

        /// <summary>
        /// Must run on a thread that has a DispatcherQueue, normally the UI thread: elsewhere
        /// GetForCurrentThread returns null and the CreateTimer call throws NullReferenceException.
        /// Without repeat the timer fires once.
        /// </summary>
        public UiTimer(int ms, Action tick, bool repeat = false)
        {
            _timer = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().CreateTimer();
            // The delay is given in milliseconds, e.g. ms = 1500 becomes a TimeSpan of 1.5
            // seconds.
            _timer.Interval = TimeSpan.FromMilliseconds(ms);
            _timer.IsRepeating = repeat;
            // The handler ignores the sender and event arguments and passes the action to Safe
            // instead of calling it directly.
            _timer.Tick += (_, _) => Safe(tick);
        }

        /// <summary>
        /// Interval passes straight through to the wrapped timer, so a caller can change the delay
        /// after construction.
        /// </summary>
        public TimeSpan Interval { get => _timer.Interval; set => _timer.Interval = value; }
        public bool IsRunning => _timer.IsRunning;
        /// <summary>
        /// A one-shot timer stops itself after its tick; calling Start again makes it fire once
        /// more.
        /// </summary>
        public void Start() => _timer.Start();
        public void Stop() => _timer.Stop();
    }

    // ── Ordner, Grenzen, feste Werte ─────────────────────────────────

    /// <summary>Wohin Geladenes (Videos, Texte, Exporte) kommt: der Empfangsordner.</summary>
    private string TargetFolder => _settings.ResolveReceiveFolder();
    /// <summary>Die Browser-Erweiterung liegt als Ordner neben den Einstellungen.</summary>
    private static string BrowserExtensionDir => Path.Combine(Log.Dir, "Notch-Stream-Detektor");
    /// <summary>Markiert einen Ablage-Eintrag als rausgeholt; die Kopie wird nach <see cref="SafetyNet"/> gelöscht.</summary>
    private const string TakenMarker = ".rausgeholt";
    /// <summary>So lange bleibt eine rausgeholte Kopie noch liegen, damit Explorer oder Outlook sie fertig holen.</summary>
    private static readonly TimeSpan SafetyNet = TimeSpan.FromMinutes(10);

    // Zwischenablage-Abgleich: was zu groß ist, bleibt auf dem eigenen PC.
    private const int TextSizeLimit = 100_000;
    /// <summary>
    /// 16 * 1024 * 1024 = 16,777,216, which is 16 MiB when counted in bytes; together with
    /// TextSizeLimit and MaxFilesPerCopy it sets the cutoff beyond which clipboard content is not
    /// shared.
    /// </summary>
    private const int ImageSizeLimit = 16 * 1024 * 1024;
    private const int MaxFilesPerCopy = 20;

    /// <summary>
    /// 0x1B is the Win32 virtual-key code of the Esc key.
    /// </summary>
    private const int VK_ESCAPE = 0x1B;

    /// <summary>
    /// FromArgb takes alpha first, so 255 makes the colour fully opaque and the last three bytes
    /// are red, green and blue.
    /// </summary>
    private static readonly Windows.UI.Color Green = Windows.UI.Color.FromArgb(255, 48, 209, 88);
    private static readonly Windows.UI.Color Red = Windows.UI.Color.FromArgb(255, 255, 105, 97);

    // Zugang der lokalen Testseite (NOTCH_DIAG=e2e, NOTCH_TESTURL).
    private const string TestUser = "test@notch.local";
    private const string TestPass = "Notch-Test-2468";
    /// <summary>
    /// One static HttpClient shared by all test requests; its 10-second timeout replaces the
    /// HttpClient default of 100 seconds, so a request to an unreachable test address gives up
    /// after 10 s with a TaskCanceledException.
    /// </summary>
    private static readonly HttpClient s_testHttp = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>Die Sätze, mit denen Mochi die Stimme kennenlernt.</summary>
    private static readonly string[] s_prompts =
    {
        "Mochi, wie wird das Wetter morgen?",
        "Mochi, merk dir, dass ich Milch kaufen muss",
        "Mochi, stell einen Timer auf fünf Minuten",
        "Mochi, spiel das nächste Lied",
        "Mochi, mach einen Screenshot",
        "Mochi, was steht auf meiner Einkaufsliste?",
    };

    /// <summary>
    /// Lowercase extensions with their leading dot, the form Path.GetExtension returns; a name such
    /// as PHOTO.JPG yields .JPG, which only matches if the lookup ignores case.
    /// </summary>
    private static readonly string[] s_imageExt = { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp" };

    /// <summary>
    /// Index 0 is Januar, so the 1-based DateTime.Month needs one subtracted: Month 3 gives
    /// s_months[2], März.
    /// </summary>
    private static readonly string[] s_months =
    {
        "Januar", "Februar", "März", "April", "Mai", "Juni",
        "Juli", "August", "September", "Oktober", "November", "Dezember",
    };

    /// <summary>Die Bereiche der Seitenleiste, in ihrer Reihenfolge.</summary>
    private static readonly (string Key, string Label, string Glyph)[] s_sideWidgets =
    {
        ("system", "System", "\uE950"),
        ("weather", "Wetter", "\uE753"),
        ("tools", "Favoriten", "\uE734"),
        ("notes", "Notizen", "\uE70B"),
        ("clips", "Zwischenablage", "\uE77F"),
    };

    /// <summary>Die merkbaren Arten, einen Medienlink zu laden: Anzeige und yt-dlp-Argumente.</summary>
    private static readonly Dictionary<string, (string Label, string[] Format)> s_mediaChoices = new()
    {
        ["mp3"] = ("MP3", new[] { "-x", "--audio-format", "mp3", "--audio-quality", "192K" }),
        ["mp4-720"] = ("MP4 720p", new[] { "-f", "bv*[height<=720][ext=mp4]+ba[ext=m4a]/bv*[height<=720]+ba/b[height<=720]/b",
                                            "--merge-output-format", "mp4" }),
        ["mp4-1080"] = ("MP4 1080p", new[] { "-f", "bv*[height<=1080][ext=mp4]+ba[ext=m4a]/bv*[height<=1080]+ba/b[height<=1080]/b",
                                              "--merge-output-format", "mp4" }),
    };

    /// <summary>Die Töne hinter den Animations-Beispielen (Einstellungen → Animationen).</summary>
    private static readonly Dictionary<string, Sfx[]> s_demoTones = new()
    {
        ["Einstecken"] = new[] { Sfx.Charge },
        ["Abziehen"] = new[] { Sfx.Unplug },
        ["Müde"] = new[] { Sfx.Sigh },
        ["Foto-Pose"] = new[] { Sfx.Shot },
        ["Brief senden"] = new[] { Sfx.Send },
        ["Brief fangen"] = new[] { Sfx.Receive },
        ["Schluckauf"] = new[] { Sfx.Hic },
        ["Gähnen"] = new[] { Sfx.Yawn },
        ["Winken"] = new[] { Sfx.Hello },
        ["Anstupsen"] = new[] { Sfx.Poke },
    };

    // Diagnoseschalter (NOTCH_DIAG): ohne Pegelmesser, Laden vortäuschen.
    private static readonly bool s_noMeter = Environment.GetEnvironmentVariable("NOTCH_DIAG")?.Contains("nometer") == true;
    /// <summary>
    /// Both switches are static readonly, so NOTCH_DIAG is read once at type initialisation and
    /// later changes to the variable have no effect. string.Contains is an ordinal, case-sensitive
    /// substring test: NOTCH_DIAG=e2e,fakecharging turns on only this switch, NoMeter turns on
    /// neither, and an unset variable gives null, which is not equal to true.
    /// </summary>
    private static readonly bool s_fakeCharging = Environment.GetEnvironmentVariable("NOTCH_DIAG")?.Contains("fakecharging") == true;
}
