/*
 * Builds the Extensions settings page and writes the Chrome-style stream-detector extension to
 * disk as four files, whose service worker reports found streams to Notch over local HTTP. It also
 * drives the compact quick toggles (stay awake, microphone, window pin), keeps the brightness
 * slider in sync with the monitor, and wires the voice service's events into the listening and
 * answer UI. Shared state ties these together: _settings and _detectedStreams feed the page,
 * _awake and the microphone state feed RenderToggles, the _brightness* fields coordinate reads and
 * writes, and _listening, _pendingWake and _chatTurn decide where voice results go.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Notch.Core;
using Notch.Media;
using Notch.Native;
using Notch.Shell;   // WindowPins
using System.Diagnostics;
using Notch.Voice;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using WinRT.Interop;

namespace Notch.UI;

// Erweiterungs-Seite: Medien- & Stream-Detektor, Browser-Integration und eigene Plugins.
public sealed partial class NotchView
{
    // Die Browser-Erweiterung (Chrome/Edge) wird als Ordner bereitgestellt,
    // damit sie per "In den Browser laden" eingebunden werden kann – ohne Zusatzprogramme.
    internal static string ExportBrowserExtension(string? targetParent = null)
    {
        // With a targetParent the extension lands in a fixed-named subfolder below it; otherwise
        // BrowserExtensionDir is used as is. The chosen path is returned so the caller can open
        // it.
        string dir = targetParent != null
            ? Path.Combine(targetParent, "Notch-Stream-Detektor")
            : BrowserExtensionDir;
        // CreateDirectory succeeds when the folder already exists, so a repeated export rewrites
        // the four files in place.
        Directory.CreateDirectory(dir);

        // The popup and service_worker names here must match the file names written at the end of
        // this method, or the browser will not load the extension.
        const string manifest = """
        {
          "manifest_version": 3,
          "name": "Notch Medien- & Stream-Detektor",
          "version": "1.0.0",
          "description": "Erkennt .m3u8, .mpd, .ts, .m4s, .mp4 und .webm Streams im Browser und zeigt sie passend zum Herunterladen in der Notch an.",
          "permissions": ["webRequest", "tabs", "storage", "downloads"],
          "host_permissions": ["<all_urls>"],
          "background": {
            "service_worker": "background.js"
          },
          "action": {
            "default_title": "Notch Stream-Detektor",
            "default_popup": "popup.html"
          }
        }
        """;

        // The worker classifies each response first by URL extension, then by Content-Type via
        // MIME_MAP, and skips loopback hosts so its own posts to Notch are never recorded. Per tab
        // it keeps at most 50 entries, newest first and unique by URL. Only m3u8, mpd, mp4 and
        // webm are pushed to Notch automatically with download=false; ts and m4s segments stay in
        // the popup. A tab's list is dropped when the tab closes or starts loading a new URL.
        // Message handlers return true so sendResponse stays valid for async replies.
        const string background = """
const NOTCH_ENDPOINT = "http://127.0.0.1:47812/notch/streams";
const STREAM_RX = /\.(m3u8|mpd|m4s|ts|mp4|webm0?)(?:$|\?|&)/i;
const MIME_MAP = {
  "application/vnd.apple.mpegurl": "m3u8",
  "application/x-mpegurl": "m3u8",
  "audio/mpegurl": "m3u8",
  "application/dash+xml": "mpd",
  "video/iso.segment": "m4s",
  "video/mp2t": "ts",
  "video/mp4": "mp4",
  "video/webm": "webm",
  "audio/webm": "webm"
};

const tabStreams = new Map();

function classify(url, headers) {
  try {
    const u = new URL(url);
    if (u.hostname === "127.0.0.1" || u.hostname === "localhost") return null;
    const m = (u.pathname + u.search).match(STREAM_RX);
    if (m) {
      let ext = m[1].toLowerCase();
      if (ext === "webm0") ext = "webm";
      return ext;
    }
  } catch { return null; }
  if (headers) {
    for (const h of headers) {
      if (h.name.toLowerCase() === "content-type") {
        const mime = h.value.split(";")[0].trim().toLowerCase();
        if (MIME_MAP[mime]) return MIME_MAP[mime];
      }
    }
  }
  return null;
}

function getHeader(headers, name) {
  if (!headers) return null;
  const h = headers.find(x => x.name.toLowerCase() === name.toLowerCase());
  return h ? h.value : null;
}

async function notifyNotch(entry, download = false) {
  try {
    await fetch(NOTCH_ENDPOINT, {
      method: "POST",
      headers: { "Content-Type": "application/json", "X-Notch-Stream": "1" },
      body: JSON.stringify({ ...entry, download })
    });
    return true;
  } catch {
    return false;
  }
}

async function recordStream(tabId, url, format, size) {
  if (tabId < 0) return;
  let title = "";
  let pageUrl = "";
  try {
    const tab = await chrome.tabs.get(tabId);
    title = tab?.title || "";
    pageUrl = tab?.url || "";
  } catch {}

  let list = tabStreams.get(tabId) || [];
  if (list.some(s => s.url === url)) return;
  const entry = { url, format, title, pageUrl, referer: pageUrl, size: size || 0, time: Date.now() };
  list.unshift(entry);
  if (list.length > 50) list.pop();
  tabStreams.set(tabId, list);

  chrome.action.setBadgeText({ tabId, text: String(list.length) });
  chrome.action.setBadgeBackgroundColor({ tabId, color: "#30D158" });

  // Hauptstreams automatisch an die Notch melden
  if (["m3u8", "mpd", "mp4", "webm"].includes(format)) {
    notifyNotch(entry, false);
  }
}

chrome.webRequest.onHeadersReceived.addListener(
  (details) => {
    const fmt = classify(details.url, details.responseHeaders);
    if (!fmt) return;
    const len = parseInt(getHeader(details.responseHeaders, "content-length") || "0", 10);
    recordStream(details.tabId, details.url, fmt, isNaN(len) ? 0 : len);
  },
  { urls: ["<all_urls>"] },
  ["responseHeaders"]
);

chrome.tabs.onRemoved.addListener((tabId) => tabStreams.delete(tabId));
chrome.tabs.onUpdated.addListener((tabId, changeInfo) => {
  if (changeInfo.status === "loading" && changeInfo.url) {
    tabStreams.delete(tabId);
    chrome.action.setBadgeText({ tabId, text: "" });
  }
});

chrome.runtime.onMessage.addListener((msg, sender, sendResponse) => {
  if (msg.type === "GET_STREAMS") {
    sendResponse({ streams: tabStreams.get(msg.tabId) || [] });
    return true;
  }
  if (msg.type === "SEND_TO_NOTCH") {
    notifyNotch(msg.stream, true).then(ok => sendResponse({ ok }));
    return true;
  }
  if (msg.type === "CLEAR_STREAMS") {
    tabStreams.delete(msg.tabId);
    chrome.action.setBadgeText({ tabId: msg.tabId, text: "" });
    sendResponse({ ok: true });
    return true;
  }
});
""";

        // The chips' data-fmt values must equal the format strings the worker produces, because
        // popup.js filters by strict equality; "all" is the only special value.
        const string popupHtml = """
<!DOCTYPE html>
<html lang="de">
<head>
  <meta charset="utf-8">
  <style>
    :root { color-scheme: dark; }
    body {
      width: 380px; margin: 0; padding: 14px;
      background: #141416; color: #F5F5F7;
      font-family: "Segoe UI Variable Text", "Segoe UI", system-ui, sans-serif;
      font-size: 13px;
    }
    .head { display: flex; justify-content: space-between; align-items: center; margin-bottom: 10px; }
    .title { font-size: 11px; font-weight: 600; letter-spacing: 0.06em; color: #8E8E93; text-transform: uppercase; }
    .filter-row { display: flex; gap: 5px; flex-wrap: wrap; margin-bottom: 10px; }
    .chip {
      padding: 3px 8px; border-radius: 99px; font-size: 11px; font-weight: 600;
      background: #242428; color: #AEAEB2; border: 1px solid #333338; cursor: pointer;
    }
    .chip.active { background: #30D15826; color: #30D158; border-color: #30D15866; }
    .list { display: flex; flex-direction: column; gap: 8px; max-height: 360px; overflow-y: auto; }
    .card {
      background: #1C1C1F; border: 1px solid #2C2C30; border-radius: 10px; padding: 10px;
      display: flex; flex-direction: column; gap: 6px;
    }
    .row { display: flex; align-items: center; gap: 8px; justify-content: space-between; }
    .badge {
      font-size: 10px; font-weight: 700; padding: 2px 6px; border-radius: 5px;
      background: #0A84FF26; color: #5AC8FA; text-transform: uppercase; flex-shrink: 0;
    }
    .badge.m3u8, .badge.mpd { background: #30D15826; color: #30D158; }
    .badge.ts, .badge.m4s { background: #FF9F0A26; color: #FF9F0A; }
    .name { font-weight: 600; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; flex: 1; }
    .url { font-size: 11px; color: #8E8E93; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; }
    .actions { display: flex; gap: 6px; margin-top: 2px; }
    button {
      border: none; border-radius: 7px; padding: 5px 10px; font-size: 12px; font-weight: 600;
      cursor: pointer; background: #2C2C30; color: #F5F5F7; transition: opacity 0.15s;
    }
    button.primary { background: #30D158; color: #000; flex: 1; }
    button:hover { opacity: 0.88; }
    .empty { color: #8E8E93; text-align: center; padding: 26px 10px; }
  </style>
</head>
<body>
  <div class="head">
    <span class="title">Erkannte Streams im Tab</span>
    <button id="clearBtn" style="padding:3px 8px;font-size:11px;">Leeren</button>
  </div>
  <div class="filter-row" id="filters">
    <span class="chip active" data-fmt="all">Alle</span>
    <span class="chip" data-fmt="m3u8">.m3u8</span>
    <span class="chip" data-fmt="mpd">.mpd</span>
    <span class="chip" data-fmt="mp4">.mp4</span>
    <span class="chip" data-fmt="webm">.webm</span>
    <span class="chip" data-fmt="ts">.ts</span>
    <span class="chip" data-fmt="m4s">.m4s</span>
  </div>
  <div class="list" id="list"></div>
  <script src="popup.js"></script>
</body>
</html>
""";

        // The popup asks the worker for the active tab's list and renders one card per stream,
        // escaping every value before it goes into innerHTML. "In Notch laden" goes through
        // SEND_TO_NOTCH, which posts with download=true, and switches the label when the reply is
        // missing or not ok. formatBytes example: 1572864 gives "1.5 MB", 500 gives "1 KB" because
        // of Math.max, and 0 gives an empty string.
        const string popupJs = """
let allStreams = [];
let currentFilter = "all";
let activeTabId = -1;

function formatBytes(b) {
  if (!b || b <= 0) return "";
  if (b >= 1073741824) return (b / 1073741824).toFixed(1) + " GB";
  if (b >= 1048576) return (b / 1048576).toFixed(1) + " MB";
  return Math.max(1, Math.round(b / 1024)) + " KB";
}

function shortFile(url) {
  try {
    const u = new URL(url);
    const parts = u.pathname.split("/").filter(Boolean);
    return decodeURIComponent(parts[parts.length - 1] || u.hostname);
  } catch { return url; }
}

function escapeHtml(value) {
  return String(value ?? "").replace(/[&<>"']/g, c => ({ "&": "&amp;", "<": "&lt;", ">": "&gt;", '"': "&quot;", "'": "&#39;" }[c]));
}

function render() {
  const list = document.getElementById("list");
  list.innerHTML = "";
  const filtered = currentFilter === "all" ? allStreams : allStreams.filter(s => s.format === currentFilter);
  if (filtered.length === 0) {
    list.innerHTML = '<div class="empty">Noch keine passenden Streams erkannt.<br>Starte die Wiedergabe auf der Seite.</div>';
    return;
  }
  for (const s of filtered) {
    const card = document.createElement("div");
    card.className = "card";
    const sizeText = formatBytes(s.size);
    card.innerHTML = `
      <div class="row">
        <span class="badge ${escapeHtml(s.format)}">.${escapeHtml(s.format)}</span>
        <span class="name">${escapeHtml(shortFile(s.url))}</span>
        <span style="font-size:11px;color:#8E8E93;">${escapeHtml(sizeText)}</span>
      </div>
      <div class="url" title="${escapeHtml(s.url)}">${escapeHtml(s.url)}</div>
      <div class="actions">
        <button class="primary notch-btn">In Notch laden</button>
        <button class="browser-btn">Direkt</button>
        <button class="copy-btn">URL</button>
      </div>
    `;
    card.querySelector(".notch-btn").onclick = (e) => {
      const btn = e.currentTarget;
      btn.textContent = "Gesendet ✓";
      chrome.runtime.sendMessage({ type: "SEND_TO_NOTCH", stream: s }, (res) => {
        if (!res || !res.ok) btn.textContent = "Notch nicht offen";
      });
    };
    card.querySelector(".browser-btn").onclick = () => {
      chrome.downloads.download({ url: s.url });
    };
    card.querySelector(".copy-btn").onclick = (e) => {
      navigator.clipboard.writeText(s.url);
      e.currentTarget.textContent = "✓";
    };
    list.appendChild(card);
  }
}

document.getElementById("filters").addEventListener("click", (e) => {
  const chip = e.target.closest(".chip");
  if (!chip) return;
  document.querySelectorAll(".chip").forEach(c => c.classList.remove("active"));
  chip.classList.add("active");
  currentFilter = chip.dataset.fmt;
  render();
});

document.getElementById("clearBtn").onclick = () => {
  if (activeTabId < 0) return;
  chrome.runtime.sendMessage({ type: "CLEAR_STREAMS", tabId: activeTabId }, () => {
    allStreams = [];
    render();
  });
};

chrome.tabs.query({ active: true, currentWindow: true }, (tabs) => {
  if (!tabs || !tabs[0]) return;
  activeTabId = tabs[0].id;
  chrome.runtime.sendMessage({ type: "GET_STREAMS", tabId: activeTabId }, (res) => {
    allStreams = (res && res.streams) || [];
    render();
  });
});
""";

        // Each call replaces any existing file; an IO exception propagates to the caller, which on
        // the settings page is caught and logged.
        File.WriteAllText(Path.Combine(dir, "manifest.json"), manifest, System.Text.Encoding.UTF8);
        File.WriteAllText(Path.Combine(dir, "background.js"), background, System.Text.Encoding.UTF8);
        File.WriteAllText(Path.Combine(dir, "popup.html"), popupHtml, System.Text.Encoding.UTF8);
        File.WriteAllText(Path.Combine(dir, "popup.js"), popupJs, System.Text.Encoding.UTF8);
        return dir;
    }

    /// <summary>
    /// The page is built from values read at build time (settings, detected-stream count, installed
    /// plugins), so every change below calls Refresh to rebuild it instead of patching controls.
    /// </summary>
    UIElement ExtensionsPage()
    {
        // The third argument to the detector's actions is _settings.StreamSniffer, so both buttons
        // are disabled while the detector is off.
        var content = new List<UIElement>
        {
            SettingsWindow.Group("Medien & Browser"),
            SettingsWindow.Card("\uE896", "Medien- & Stream-Detektor",
                "Erkennt .m3u8 (HLS), .mpd (DASH), .ts, .m4s, .mp4 und .webm im Browser und zeigt sie passend zum Herunterladen in der Notch an (als fertiges MP4, MP3 oder Originaldatei).",
                SettingsWindow.Toggle(_settings.StreamSniffer, on =>
                {
                    // Clearing the list when switching off makes the count card read zero after
                    // the Refresh that follows.
                    SaveSetting(() => _settings.StreamSniffer = on);
                    if (!on) _detectedStreams.Clear();
                    _settingsWindow?.Refresh();
                }, true)),
            SettingsWindow.Card("\uE774", "Browser-Erweiterung (Chrome, Edge, Brave, Firefox)",
                "Überwacht live alle Netzwerkanfragen im Browser nach .m3u8, .mpd, .ts, .m4s, .mp4 und .webm, zeigt sie im Browser-Popup nach Format gefiltert an und schickt sie per Klick direkt an die Notch.",
                SettingsWindow.Action("Ordner bereitstellen", () =>
                {
                    try
                    {
                        // Any exception from the export or from starting Explorer ends up in the
                        // catch below as a warning; the success sound plays only once the files
                        // are written.
                        string dir = ExportBrowserExtension();
                        Sounds.Play(Sfx.Success);
                        // The path is quoted so folders with spaces open correctly.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true });
                    }
                    catch (Exception ex) { Log.Warn("Browser-Erweiterung: " + ex.Message); }
                }, _settings.StreamSniffer, true)),
            SettingsWindow.Card("\uE968", $"Erkannte Streams ({_detectedStreams.Count})",
                _detectedStreams.Count == 0
                    ? "Noch keine Streams in dieser Sitzung gemeldet. Spiele im Browser ein Video ab oder klicke im Dashboard auf „Streams im Tab“."
                    : $"Zuletzt erkannt: {FormatBadge(_detectedStreams[0].Format)} – {Truncate(_detectedStreams[0].Title ?? _detectedStreams[0].Url, 60)}",
                SettingsWindow.Action("In Notch zeigen", () => ShowDetectedStreams(), _settings.StreamSniffer, false)),
        };

        // Eigene Plugins (Community)
        var plugins = CustomPlugins.Installed();
        // This group is always added; below it exactly one install card appears, either alone or
        // after the installed plugins.
        content.Add(SettingsWindow.Group("Eigene Notch-Plugins"));
        // With no plugins the only card is the install prompt.
        if (plugins.Count == 0)
        {
            content.Add(SettingsWindow.Card("\uE74C", "Keine eigenen Plugins installiert",
                "Eigene .notchplugin- oder manifest.json-Erweiterungen kannst du direkt auf die Notch ziehen oder hier auswählen.",
                SettingsWindow.Action("Plugin installieren …", () => BrowsePlugin())));
        }
        else
        {
            // Each iteration gets its own id variable, so every Remove lambda deletes exactly the
            // plugin its card shows.
            foreach (var (id, manifest) in plugins)
            {
                // A plugin without a glyph falls back to the same default glyph as the install
                // cards.
                content.Add(SettingsWindow.Card(
                    string.IsNullOrEmpty(manifest.Glyph) ? "\uE74C" : manifest.Glyph,
                    manifest.Name,
                    CustomPlugins.Describe(manifest.Action),
                    SettingsWindow.Action("Entfernen", () =>
                    {
                        // After removal the page is rebuilt so the card disappears, and the
                        // empty-state card shows once the last plugin is gone.
                        CustomPlugins.Remove(id);
                        Sounds.Play(Sfx.Tap);
                        _settingsWindow?.Refresh();
                    })));
            }
            // Shown only when at least one plugin exists, as the counterpart of the empty-state
            // card.
            content.Add(SettingsWindow.Card("\uE74C", "Weiteres Plugin hinzufügen",
                "Installiert eine .notchplugin- oder manifest.json-Datei.",
                SettingsWindow.Action("Auswählen …", () => BrowsePlugin())));
        }

        return SettingsWindow.Page("Erweiterungen", content.ToArray());
    }

    /// <summary>
    /// There is no initial state to load here; RenderToggles reads the microphone state live and
    /// uses the current _awake value.
    /// </summary>
    void InitToggles()
    {
        RenderToggles();
    }

    /// <summary>
    /// Flips _awake, passes the matching execution-state request to Windows, then re-renders; the
    /// hop animation runs only when turning it on.
    /// </summary>
    void OnAwakeToggle(object s, RoutedEventArgs e)
    {
        _awake = !_awake;
        SetThreadExecutionState(_awake ? 0x80000003u : 0x80000000u);
        Log.Info("Wach bleiben: " + (_awake ? "an" : "aus"));
        Sounds.Play(Sfx.Toggle);
        RenderToggles();
        if (_awake) _blob.Hop();
    }

    void OnMicToggle(object s, RoutedEventArgs e) => ToggleMic();

    void ToggleMic()
    {
        // MicsMuted returns null when no microphone is found; in that case nothing is changed and
        // an error toast is shown instead.
        bool? wasMuted = VolumeService.MicsMuted();
        if (wasMuted is not bool muted) { Sounds.Play(Sfx.Error); Toast("Kein Mikrofon", "Ich finde gerade kein aktives Mikrofon.", Mood.Sad, 2400); return; }
        // The new state is the inverse of what was just read, so the toast and log below describe
        // the state after the switch.
        VolumeService.MuteMics(!muted);
        Log.Info("Mikro: " + (!muted ? "stumm" : "an"));
        Sounds.Play(Sfx.Toggle);
        RenderToggles();
        // Outside the compact state no toast is shown; the button change from RenderToggles is the
        // only feedback.
        if (_state == NotchState.Compact) Toast(!muted ? "Mikro stumm" : "Mikro an", !muted ? "Niemand hört dich – Strg+Alt+K schaltet zurück." : "Du bist wieder zu hören.", !muted ? Mood.Idle : Mood.Curious, 1800);
    }

    void TogglePin()
    {
        // The toggle targets whatever window is in the foreground when the command runs.
        var r = WindowPins.Toggle(Win32.GetForegroundWindow());
        // Anything other than a (bool, string) tuple, such as null, counts as not pinnable and
        // ends with an error toast.
        if (r is not (bool pinned, string title)) { Sounds.Play(Sfx.Error); Toast("Geht hier nicht", "Dieses Fenster lässt sich nicht anpinnen – z. B. ein Admin-Fenster oder der Desktop.", Mood.Sad, 2600); return; }
        Log.Info("Fenster " + (pinned ? "angepinnt" : "gelöst"));
        Sounds.Play(Sfx.Toggle);
        // The window title is cut to 50 characters so the toast stays one readable line.
        Toast(pinned ? "Angepinnt" : "Gelöst", pinned ? $"{Truncate(title, 50)} bleibt vorn · Strg+Alt+Mausrad macht es durchsichtig" : $"{Truncate(title, 50)} verhält sich wieder normal", pinned ? Mood.Curious : Mood.Idle, 2600);
        if (pinned) _blob.Hop();
    }

    /// <summary>
    /// The microphone has three display states: null shows "Kein Mikro" with the button disabled,
    /// true shows the muted style and hides the privacy dot, and false shows the normal style.
    /// </summary>
    void RenderToggles()
    {
        bool? muted = VolumeService.MicsMuted();
        // Only an explicit true counts as muted; null (no microphone) is drawn like unmuted but
        // disabled below.
        bool micOff = muted == true;
        CompactMicOff.Visibility = micOff ? Visibility.Visible : Visibility.Collapsed;
        PrivacyDot.Opacity = micOff ? 0 : 1;                                              // Datenschutz-Signal in der Kompakt-Pille
        MicToggleGlyph.Text = micOff ? "\uEC54" : "\uE720";
        MicToggleText.Text = muted is null ? "Kein Mikro" : micOff ? "Mikro stumm" : "Mikro an";
        MicToggle.IsEnabled = muted != null;
        MicToggle.Background = micOff ? new SolidColorBrush(Color.FromArgb(0x2E, 0xFF, 0x69, 0x61)) : Res.FillSubtle;
        MicToggle.Foreground = (Brush)Application.Current.Resources[micOff ? "DangerBrush" : "InkPrimaryBrush"];
        // Screen-reader names describe the action the button will take, not only the current
        // state.
        AutomationProperties.SetName(MicToggle, micOff ? "Mikrofone sind stumm, einschalten" : "Mikrofone stumm schalten");

        AwakeToggle.Background = _awake ? (Brush)Application.Current.Resources["InkPrimaryBrush"] : Res.FillSubtle;
        AwakeToggle.Foreground = _awake ? new SolidColorBrush(Color.FromArgb(255, 11, 11, 13)) : (Brush)Application.Current.Resources["InkPrimaryBrush"];
        AutomationProperties.SetName(AwakeToggle, _awake ? "Wach bleiben ist an, ausschalten" : "Wach bleiben einschalten");
    }

    /// <summary>
    /// Re-renders the toggles every time, but reads the monitor brightness at most once every 20
    /// seconds and never while a write is in progress.
    /// </summary>
    async void RefreshToggles()
    {
        RenderToggles();
        if (_brightnessBusy || Environment.TickCount64 - _brightnessRead < 20000) return;          // nicht bei jedem Aufklappen flackern
        // The timestamp is set before the await so a second call during the read returns early
        // instead of starting another read.
        _brightnessRead = Environment.TickCount64;
        int? b = await Brightness.GetAsync();
        // A null reading hides the whole brightness row.
        if (b is not int level) { BrightnessRow.Visibility = Visibility.Collapsed; return; }       // Desktop ohne DDC/CI
        // _brightnessSync brackets the programmatic Value assignment so OnBrightnessChanged
        // ignores it and does not write the measured value back.
        _brightnessSync = true;
        BrightnessSlider.Value = level;
        _brightnessSync = false;
        BrightnessRow.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Coalesces slider moves into at most one running write: while a write awaits, further events
    /// only overwrite _brightnessPending, and -1 means nothing is pending, so level 0 is still
    /// written.
    /// </summary>
    async void OnBrightnessChanged(object s, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (_brightnessSync) return;                                                               // nur echte Nutzerbewegung, kein Echo der Messung
        _brightnessPending = (int)e.NewValue;
        if (_brightnessBusy) return;                            // Drag läuft: letzten Wert nach dem Schreiben setzen
        _brightnessBusy = true;
        // Example: the drag fires 40, then 55 and 70 while 40 is being written; after 40 completes
        // the loop writes only 70, then sees -1 and stops.
        while (_brightnessPending >= 0) { int v = _brightnessPending; _brightnessPending = -1; await Brightness.SetAsync(v); }
        _brightnessBusy = false;
        // Marking the time here keeps RefreshToggles from reading back a possibly stale level
        // within the next 20 seconds.
        _brightnessRead = Environment.TickCount64;
    }

    static bool IsZoomedReal(nint hwnd) => Win32.IsZoomed(hwnd);

    // ── Sprache ─────────────────────────────────────────────

    void InitVoice()
    {
        // Any value besides the two accepted ones, including null, is reset to "chatter" and saved
        // at once.
        if (_settings.MochiVoice is not ("chatter" or "silent"))
        {
            _settings.MochiVoice = "chatter";
            _settings.Save();
        }
        // Most handlers are wrapped in Safe; Level and Rejected run directly.
        _voice = new VoiceService(_ui);
        _voice.Woke += () => Safe(OnWoke);
        // The bar follows the input level only while listening or enrolling, with a 4 px minimum;
        // example: level 0.5 on a 200 px bar gives 100 px.
        _voice.Level += l => { if (_listening || _enrolling) ActivityBarFill.Width = Math.Max(4, ActivityBar.ActualWidth * l); };
        _voice.Command += c => Safe(() => HandleVoice(c));
        // A timeout only resets mood and activity if listening has not already ended some other
        // way.
        _voice.ListenTimeout += () => Safe(() => { if (_listening) { _listening = false; _blob.SetMood(Mood.Idle); EndActivity(); } });
        // A fault cancels any enrollment in progress, ends listening and shows the reported reason
        // for four seconds.
        _voice.Faulted += reason => Safe(() =>
        {
            if (_enrolling) CancelEnroll();
                _listening = false;
                Toast("Mochi kann gerade nicht zuhören", reason, Mood.Sad, 4000);
        });
        _voice.Rejected += r => Log.Info("Stimme ignoriert: " + r);
        // Without an enabled profile and an owner the service exists and is wired but does not
        // start listening.
        if (_voice.Profile.Enabled && _voice.Profile.Owner != null) _voice.Start();
    }

    void OnWoke()
    {
        // Several wakes before the queued work runs each enqueue a callback, but only the first to
        // run clears the flag and acts; the rest return.
        _pendingWake = true;
        _ui.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            if (!_pendingWake) return;
            _pendingWake = false;
            // Waking from sleep comes first so the listening prompt is shown on an awake notch.
            if (_sleeping) Wake(-1);
            _listening = true;
            Sounds.Play(Sfx.Tick);
            ShowActivity("Ich höre …", "Sag einfach, was ich tun soll.", 72, Mood.Curious, null, null, true);
            // Stopping the dismiss timer keeps the listening prompt open until a command, timeout
            // or fault ends it.
            _dismissTimer.Stop();
        });
    }

    void SetVolume(float v)
    {
        // Out-of-range input is clamped to 0–1 before use; values at or below 0.001 are shown as
        // muted in the HUD.
        v = Math.Clamp(v, 0, 1);
        _volume.Set(v);
        ShowVolumeHud(v, v <= 0.001f, true);
        Sounds.Play(Sfx.Tap);
    }

    /// <summary>
    /// With speak set the text goes through Answer (chat or spoken reply); otherwise only a short
    /// toast without speech is shown.
    /// </summary>
    void Confirm(string title, string said, bool speak = true)
    {
        Sounds.Play(Sfx.Toggle);
        if (speak) Answer(title, said);
        else Toast(title, said, Mood.Happy, 1800);
    }

    /// <summary>
    /// In a chat turn the answer only goes to ChatSay, with no activity view, timer or speech.
    /// </summary>
    void Answer(string text, string said)
    {
        // Im Chat gehört die Antwort in die Unterhaltung, nicht in den Home-Tipp
        if (_chatTurn) { ChatSay(text); return; }
        ShowActivity(text, said, 96, Mood.Happy, null, null, false, false, true);
        // The display time scales with the answer length through ReadingMs, so longer answers stay
        // visible longer.
        _dismissTimer.Interval = TimeSpan.FromMilliseconds(ReadingMs(text));
        _dismissTimer.Start();
        Speak(text);
    }

    async Task AskBrain(string question)
    {
        // _chatTurn is captured before the await; the captured value decides the busy indicator
        // and the error path, while Answer checks _chatTurn again on success.
        bool chat = _chatTurn;
        if (!chat)
        {
            ShowActivity("Moment …", $"„{Truncate(question, 120)}“", 72, Mood.Busy);
            _dismissTimer.Stop();
        }
        // A null result means no answer could be produced; the question is cut to 120 characters
        // wherever it is displayed.
        var said = await Assistant.AskAsync(question,
            _mem.FirstName, RunToolAsync, chat, null);

        if (said == null)
        {
            Sounds.Play(Sfx.Error);
            if (chat) { ChatSay("Das kann ich gerade nicht beantworten. Trag einen KI-Schlüssel ein (Einstellungen → Mochi) oder installiere Ollama."); return; }
            ShowActivity("Das kann ich gerade nicht beantworten", "Trag einen KI-Schlüssel ein (Einstellungen → Mochi) oder installiere Ollama.", 72, Mood.Sad);
            // The fixed three seconds apply only to this error view; successful answers get their
            // time from Answer.
            _dismissTimer.Interval = TimeSpan.FromSeconds(3);       // Fehler brauchen länger zum Lesen als Erfolge
            _dismissTimer.Start();
            return;
        }

        Sounds.Play(Sfx.Receive);
        Answer(said, $"„{Truncate(question, 120)}“");
    }

    /// <summary>
    /// DayOfWeek counts from Sunday as 0, so the array starts with "Sonntag".
    /// </summary>
    static string DayName(DateTime d) => new[] { "Sonntag", "Montag", "Dienstag", "Mittwoch", "Donnerstag", "Freitag", "Samstag" }[(int)d.DayOfWeek];
}
