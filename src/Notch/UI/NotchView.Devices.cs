/*
 * Subscribes to USB and Bluetooth device events and shows cards for them. A USB arrival offers
 * open and eject, and _ejecting remembers a drive until its removal arrives. Bluetooth changes
 * update _btConnected (name, battery, shape) and the header. A connect or disconnect card with
 * device art appears only when CanAnnounce allows it and no card was shown in the last four
 * seconds. Buds details in _budsDetails choose the image variant and let OnBudsChanged play the
 * joining animation.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Markup;
using Notch.Core;
using Notch.Native;
using Notch.Shell;

namespace Notch.UI;

/// <summary>Geräte-Ereignisse (USB, Bluetooth).</summary>
public sealed partial class NotchView
{
    void InitDevices()
    {
        _devices = new DeviceEvents(_ui);
        // Each handler swallows its own troubles.
        _devices.UsbArrived += d => Safe(() => OnUsbArrived(d));
        _devices.UsbRemoved += root => Safe(() => OnUsbRemoved(root));
        _devices.BluetoothChanged += b => Safe(() => OnBluetooth(b));
        _devices.BluetoothBattery += (id, level) => Safe(() => OnBluetoothBattery(id, level));
    }

    /// <summary>No surprise popups at the wrong moment: never in quiet mode or fullscreen, never
    /// while an ask, a transfer, a drop or an edit is up.</summary>
    bool CanAnnounce => !IsQuiet && !_fullscreen && _askTcs == null && _job == null && _incoming == null
        && !_enrolling && !_quickEditing && _state != NotchState.Drop;

    void OnUsbArrived(UsbDrive d, bool demo = false)
    {
        // Demo drives are not logged. Their buttons skip opening the drive and fake the eject with
        // a toast.
        if (!demo) Log.Info($"USB-Laufwerk {d.Root} ({d.Label})");
        if (!CanAnnounce) return;
        Sounds.Play(Sfx.Drop);
        _blob.Look(0, 1);
        _blob.Hop();
        ShowActivity(d.Label, $"{d.Root.TrimEnd('\\')}  ·  {FormatSize(d.Free)} frei von {FormatSize(d.Size)}", primary: new("Öffnen", () => { EndActivity(); if (!demo) OpenUrl(d.Root); }), secondary: new("Auswerfen", () => { if (demo) Toast(d.Label, "Kann jetzt abgezogen werden", Mood.Happy, 2600); else Eject(d); }));
        _dismissTimer.Interval = TimeSpan.FromSeconds(6);
        _dismissTimer.Start();
        // The blob looks down at the card and is turned back after 700 ms, queued at low priority.
        _ = _ui.TryEnqueue(DispatcherQueuePriority.Low, async () => { await Task.Delay(700); _blob.Look(0, 0); });
    }

    // Sicher entfernen: klappt's, kommt ein Toast – ist das Laufwerk noch in Benutzung, bleibt es da
    // und wir sagen es.
    async void Eject(UsbDrive d)
    {
        try
        {
            // The root is recorded before awaiting, and the dismiss timer is stopped so the "Wird
            // sicher entfernt" card stays up.
            _ejecting = d.Root; _dismissTimer.Stop();
            ShowActivity(d.Label, "Wird sicher entfernt …", mood: Mood.Busy);
            // On success _ejecting stays set until OnUsbRemoved clears it for the same root. A
            // refused eject clears it at once.
            if (await DeviceEvents.EjectAsync(d.Root)) { Sounds.Play(Sfx.Tick); Toast(d.Label, "Kann jetzt abgezogen werden", Mood.Happy, 2600); }
            else { _ejecting = null; Sounds.Play(Sfx.Error); _blob.Shake(); Toast(d.Label, "Noch in Benutzung – erst Dateien und Fenster darauf schließen", Mood.Sad, 4200); }
        }
        catch (ObjectDisposedException) { }
        catch (Exception ex) { Log.Error("Auswerfen", ex); }
    }

    void OnUsbRemoved(string root)
    {
        Log.Info($"USB-Laufwerk {root} entfernt");
        // Roots are compared case-insensitively.
        if (string.Equals(_ejecting, root, StringComparison.OrdinalIgnoreCase)) _ejecting = null;
    }

    /// <summary>Bluetooth verbunden/getrennt: Kopfzeile aktualisieren und – wenn es gerade passt –
    /// eine Geräte-Karte zeigen.</summary>
    void OnBluetooth(BluetoothDevice b)
    {
        if (b.Connected) _btConnected[b.Id] = (b.Name, b.Battery, DeviceArt.Classify(b.Name, b.CodMajor, b.CodMinor).Shape);
        else _btConnected.Remove(b.Id);
        RenderHeaderBuds();
        // Devices reported as already connected update the header only, with no log line and no
        // card.
        if (b.Initial) return;                                                  // bereits verbunden, kein Überraschungs-Toast
        Log.Info($"Bluetooth {b.Name}: {(b.Connected ? "verbunden" : "getrennt")}{(b.Battery is { } lvl ? $", Akku {lvl} %" : "")} (Klasse {b.CodMajor}/{b.CodMinor})");
        var now = Environment.TickCount64;
        // Cards are throttled to one per 4000 ms. A connect at tick 10000 followed by a disconnect
        // at 12500 shows only the first card, because 2500 < 4000. The timestamp moves only when a
        // card is actually shown.
        if (!CanAnnounce || now - _lastBluetoothToast < 4000) return;
        _lastBluetoothToast = now;
        if (b.Connected) ShowDeviceCard(b);
        else ShowDisconnectCard(b);
    }

    // Akkustand nachgereicht – die Kopfzeile zeigt ihn gleich mit.
    void OnBluetoothBattery(string id, int level)
    {
        // A battery report for an id that is not in _btConnected is ignored.
        if (!_btConnected.TryGetValue(id, out var entry)) return;
        _btConnected[id] = (entry.Name, level, entry.Shape);
        RenderHeaderBuds();
    }

    /// <summary>Karte für ein frisch verbundenes Gerät: Bild aus dem Katalog (Modell, Farbe,
    /// sonst die Standardform) und Akkustand.</summary>
    void ShowDeviceCard(BluetoothDevice b)
    {
        var (shape, device) = DeviceArt.Classify(b.Name, b.CodMajor, b.CodMinor);
        _budsDetails.TryGetValue(b.Id, out var buds);
        var model = buds?.Model ?? device?.Name ?? DeviceCatalog.WithoutOwner(b.Name);
        var key = buds?.ModelKey ?? device?.Id ?? DeviceIcons.Slug(model);
        var color = buds?.ColorKey ?? "default";
        var fallback = "standard-" + DeviceArt.ShapeKey(shape);
        // The image is looked up in order: exact model and color, then the model's default color,
        // then the standard image for the shape.
        var image = _icons.Local(key, color) ?? _icons.Local(key, "default") ?? _icons.Local(fallback, "default");
        Sounds.Play(Sfx.Toggle);
        ShowActivity(b.Name, DeviceSub(b.Name, device?.Name ?? "", b.Battery, buds), 96f, Mood.Idle, null, null, false, false, false, 18, true, null);
        var art = _deviceArt = new DeviceArt(DeviceArtHost, shape, b.Battery, image, _icons.Layers(key, color), _icons.Anim(key, color));
        // Demo and diag devices are never treated as Galaxy Buds. !test is passed to
        // CompleteDeviceCardAsync.
        var test = b.Id == "demo" || b.Id.StartsWith("diag", StringComparison.Ordinal);
        var galaxyBuds = !test && (device?.Id.StartsWith("galaxy-buds", StringComparison.Ordinal) ?? false);
        // Galaxy Buds get no immediate animation and a longer card time (5600 vs 4200 ms).
        if (!galaxyBuds) art.Play("");
        _dismissTimer.Interval = TimeSpan.FromMilliseconds(galaxyBuds ? 5600 : 4200);
        _dismissTimer.Start();
        // This call is not awaited, so the card shows and the timer runs before it finishes.
        CompleteDeviceCardAsync(b, art, shape, device, model, key, color, image, galaxyBuds, !test);
    }

    /// <summary>Karte für ein getrenntes Gerät.</summary>
    void ShowDisconnectCard(BluetoothDevice b)
    {
        var (shape, device) = DeviceArt.Classify(b.Name, b.CodMajor, b.CodMinor);
        _budsDetails.TryGetValue(b.Id, out var buds);
        var key = buds?.ModelKey ?? device?.Id ?? DeviceIcons.Slug(DeviceCatalog.WithoutOwner(b.Name));
        var color = buds?.ColorKey ?? "default";
        var image = _icons.Local(key, color) ?? _icons.Local(key, "default") ?? _icons.Local("standard-" + DeviceArt.ShapeKey(shape), "default");
        Sounds.Play(Sfx.Disconnect);
        ShowActivity(b.Name, "Getrennt", 96f, Mood.Idle, null, null, false, false, false, 18, true, null);
        var art = _deviceArt = new DeviceArt(DeviceArtHost, shape, b.Battery, image, _icons.Layers(key, color), _icons.Anim(key, color));
        art.PlayDisconnect(buds?.OutSides ?? "");
        _dismissTimer.Interval = TimeSpan.FromMilliseconds(2200);
        _dismissTimer.Start();
    }

    /// <summary>Buds aus dem Case genommen: kommt der zweite zum ersten dazu, spielt die Karte das
    /// Zusammenfinden ab.</summary>
    void OnBudsChanged(string id, DeviceArt art, BudsDetails now)
    {
        // The first report for an id compares against an empty string.
        var old = _budsDetails.TryGetValue(id, out var prev) ? prev.OutSides : "";
        _budsDetails[id] = now;
        Log.Info($"Buds draußen: {(old.Length > 0 ? old : "–")} → {(now.OutSides.Length > 0 ? now.OutSides : "–")}");
        // The join animation plays only if this art is still the card on screen, the hide flag is
        // set, and one bud ("L" or "R") becomes both ("LR").
        if (_deviceArt != art || !_hideMochiInActivity || now.OutSides != "LR" || old is not ("L" or "R")) return;
        // With "L" already out, the right bud is the one that joins, and the reverse for "R".
        art.PlayJoin(old == "L" ? "R" : "L");
        _dismissTimer.Stop();
        _dismissTimer.Interval = TimeSpan.FromMilliseconds(2600);
        _dismissTimer.Start();
    }

    static string DeviceSub(string name, string model, int? battery, BudsDetails? buds)
    {
        // For example, buds with 80, 75 and case 40 give "L 80 %  ·  R 75 %  ·  Case 40 %". With
        // only a battery value it shows "72 %", and otherwise "Verbunden".
        var status = buds is { Left: { } l, Right: { } r } ? $"L {l} %  ·  R {r} %{(buds.Case is { } c ? $"  ·  Case {c} %" : "")}"
                     : battery is { } b ? $"{b} %" : "Verbunden";
        var detail = buds is not null ? $"{buds.Model} {buds.ColorName}" : model;
        // Model detail is put in front only when it is non-empty and not already part of the
        // device name.
        return detail is { Length: > 0 } && !name.Contains(detail, StringComparison.OrdinalIgnoreCase) ? $"{detail}  ·  {status}" : status;
    }
}
