using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Notch.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace Notch.UI;

// Ablegen auf der Notch und der Konvertier-Ring: Dateien, Links und Plugins landen dort, wo sie hingehören;
// auf ein Format im Ring gezogen, werden Bilder, Ton und Videos umgewandelt.
public sealed partial class NotchView
{
    /// <summary>Ein Ziel im Konvertier-Ring: wohin der Drop geht, in welches Format umgewandelt wird.</summary>
    private sealed partial class DropScope
    {
        public NotchView view;
        public ConvertKind kind;
        public string format;
        public string label;
    }

    /// <summary>Losgelassen über der Notch: ein Plugin wird zur Installation angeboten, ein Link angeschaut,
    /// Dateien gehen in den offenen Reiter oder werden verteilt.</summary>
    private async void OnDrop(object sender, DragEventArgs e)
    {
        // Stopped first so a pending drag-leave cannot fire while the dropped data is still being
        // read.
        _dragLeaveTimer.Stop();
        // The deferral keeps the DataView usable across the awaits below. The finally block
        // completes it even when reading fails.
        var deferral = e.GetDeferral();
        var paths = new List<string>();
        DroppedLink? link = null;
        try
        {
            IReadOnlyList<IStorageItem> items = e.DataView.Contains(StandardDataFormats.StorageItems)
                ? await e.DataView.GetStorageItemsAsync()
                : Array.Empty<IStorageItem>();
            // Shortcut files and items without a file path are dropped here. If nothing is left
            // but there were items, the drop is read as a link below.
            paths = items.Where(i => !IsShortcut(i.Name)).Select(i => i.Path).Where(p => !string.IsNullOrEmpty(p)).ToList();
            // Ohne Dateien (oder mit einer '.url'-Verknüpfung) ist es ein Link.
            if (paths.Count == 0 && (HasLink(e.DataView) || items.Count > 0))
                link = await ExtractLinkAsync(e.DataView, items);
        }
        catch (Exception ex)
        {
            // A failed read keeps whatever was collected so far, so the drop falls through to the
            // link or compact branch.
            Log.Warn("Ablegen: " + ex.Message);
        }
        finally
        {
            deferral.Complete();
        }
        // Only the hungry drag mood is reset, so any other mood set meanwhile survives the drop.
        _dragAttract = false;
        if (_blob.Mood == Mood.Hungry) _blob.SetMood(Mood.Idle);

        // Only a single plugin file is offered for install. A plugin dropped together with other
        // files is routed like any file.
        if (paths.Count == 1 && IsPluginPath(paths[0])) OfferPluginInstall(paths[0]);
        else if (paths.Count > 0)
        {
            // A drop aimed at a specific page goes there. Otherwise the files are distributed by
            // RouteDrop.
            if (_dropDirect is Page page) ResolveDrop(page, paths);
            else RouteDrop(paths);
        }
        else if (link is DroppedLink dropped) OnLinkDropped(dropped);
        else Go(NotchState.Compact);
    }

    /// <summary>Der Ring der Zielformate um Mochi; gemischte oder unbekannte Dateien bekommen keinen.</summary>
    private void ShowConvertRing(ConvertKind kind)
    {
        // The same kind while the ring is up is a no-op, so repeated drag events don't rebuild and
        // re-animate the targets.
        if (kind == _ringKind && ConvertRing.Children.Count > 0) return;
        // Cleared before the None check, so asking for None simply hides the ring.
        HideConvertRing();
        if (kind == ConvertKind.None) return;
        _ringKind = kind;
        string[] formats = FileConvert.Formats(kind);
        var green = new SolidColorBrush(Green);
        for (int i = 0; i < formats.Length; i++)
        {
            string format = formats[i], label = format.ToUpperInvariant();
            var target = new Border
            {
                Width = 46, Height = 46, CornerRadius = new CornerRadius(23), AllowDrop = true,
                Background = Res.FillSubtle, BorderThickness = new Thickness(1),
                BorderBrush = (Brush)Application.Current.Resources["HairlineBrush"],
                Child = new TextBlock
                {
                    Text = label, FontSize = 11, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Res.InkPrimary,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
            AutomationProperties.SetName(target, "In " + label + " umwandeln");
            ToolTipService.SetToolTip(target, "Hierauf ziehen: als " + label + " neben dem Original speichern");
            target.DragEnter += (_, args) =>
            {
                args.AcceptedOperation = DataPackageOperation.Copy;
                args.DragUIOverride.IsCaptionVisible = false;
                args.DragUIOverride.IsGlyphVisible = false;
                target.Background = green;
            };
            target.DragLeave += (_, _) => target.Background = Res.FillSubtle;
            // Each target gets its own scope, binding its kind, format and label to its drop
            // handler.
            target.Drop += new DropScope { view = this, kind = kind, format = format, label = label }.OnDrop;

            // Abwechselnd links und rechts von Mochi (Mitte 280/64 im Ablagefeld), nach außen leicht ansteigend.
            int side = i % 2 == 0 ? -1 : 1, step = i / 2;
            // Targets alternate left/right of centre 280 and climb 14 px per pair; -23 centres the
            // 46 px circle. i=0: left 157, top 35; i=1: left 357, top 35; i=2: left 101, top 21.
            Canvas.SetLeft(target, 280 + side * (100 + 56 * step) - 23);
            Canvas.SetTop(target, 58 - 14 * step - 23);
            ConvertRing.Children.Add(target);
            // Appearance is staggered 40 ms per target, outward from Mochi.
            Motion.Appear(target, 40 + i * 40, 0.8f, 0f);
        }
    }

    private void HideConvertRing()
    {
        // Clearing the children also defeats the early return in ShowConvertRing, so the next call
        // rebuilds.
        ConvertRing.Children.Clear();
        _ringKind = ConvertKind.None;
    }

    /// <summary>Die auf ein Ringziel gezogenen Dateien umwandeln; die Ergebnisse liegen neben den Quellen.</summary>
    private async Task ConvertFilesAsync(List<string> paths, ConvertKind kind, string format, string label)
    {
        Sounds.Play(Sfx.Drop);
        _blob.Gulp();
        // Every kind other than Image and Audio is labelled as video.
        string what = kind switch { ConvertKind.Image => "Bild", ConvertKind.Audio => "Audio", _ => "Video" };
        ShowActivity($"{what} → {label} …", paths.Count == 1 ? Path.GetFileName(paths[0]) : $"{paths.Count} Dateien",
            72, Mood.Busy, null, null, progress: true);
        // Stopped so the progress card stays up for the whole batch.
        _dismissTimer.Stop();
        // ffmpeg is looked up once for the batch and passed on even when not found.
        string? ffmpeg = Find("ffmpeg.exe");
        var done = new List<string>();
        string? error = null;
        // Files are converted one after another. A failure is logged and the loop goes on, keeping
        // only the last error message.
        for (int i = 0; i < paths.Count; i++)
        {
            try
            {
                done.Add(await FileConvert.ConvertAsync(paths[i], format, ffmpeg));
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Log.Warn($"Umwandeln {Path.GetFileName(paths[i])} → {label}: {ex.Message}");
            }
            // The bar only moves while the activity card is still shown. Example: 3 files on a 300
            // px bar give 100, 200, 300.
            if (_state == NotchState.Activity && ActivityBar.Visibility == Visibility.Visible)
                ActivityBarFill.Width = ActivityBar.ActualWidth * (i + 1) / paths.Count;
        }
        // Nothing converted: the toast shows the last error, or the label if there was none.
        if (done.Count == 0)
        {
            Sounds.Play(Sfx.Error);
            Toast("Umwandeln fehlgeschlagen", error ?? label, Mood.Sad, 3200);
        }
        else if (done.Count == 1 && paths.Count == 1) await Saved(done[0]);
        else
        {
            // Partial success reports how many failed, with only the last error text.
            Sounds.Play(Sfx.Success);
            Toast($"{done.Count} Dateien als {label}",
                error == null ? "Sie liegen neben den Originalen." : $"{paths.Count - done.Count} gingen nicht: {error}", Mood.Happy, 3200);
        }
    }
}
