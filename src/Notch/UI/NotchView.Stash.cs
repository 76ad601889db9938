/*
 * Copies files dropped on the notch into a stash folder on disk, shows them as tiles, and lets
 * them be dragged out again. ResolveDrop either hands paths to the send shelf or copies each one
 * into its own new entry folder under StashStore. Tiles read the shared _stash list and the
 * _stashSelected set. A finished drag-out or a removal calls TakeOutOfStash, which writes
 * TakenMarker and deletes the entry after SafetyNet, and LoadStash resumes those deletions on the
 * next start. The last part normalizes browser-detected streams into a list of at most 40 entries.
 */
using System.Collections.Concurrent;
using System.CodeDom.Compiler;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Notch.Core;
using Notch.Transfer;
using Windows.Media.Capture;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Path = System.IO.Path;
using FileAttributes = System.IO.FileAttributes;

namespace Notch.UI;

public sealed partial class NotchView
{
    /// <summary>
    /// async void, so every failure must end in the catch below. _pendingDrop is cleared first so
    /// the drop is resolved only once, even if copying later throws.
    /// </summary>
    private async void ResolveDrop(Page target, List<string> paths)
    {
        _pendingDrop = null;
        try
        {
            int added = 0;
            if (target == Page.Files)
            {
                foreach (string p in paths)
                {
                    // A folder goes through AddFolder and a file through AddToShelf. Both return a
                    // count, so added is the number of shelf items, not the number of dropped
                    // paths.
                    added += Directory.Exists(p)
                        ? AddFolder(p)
                        : AddToShelf(p, Path.GetFileName(p));
                }

                Notch.Core.Log.Info($"Drop → Senden: {added} Datei(en)");
            }
            else
            {
                ShowActivity("Wird zwischengespeichert …",
                    paths.Count == 1 ? Path.GetFileName(paths[0]) : $"{paths.Count} Elemente", 72, Mood.Busy);
                // The dismiss timer is stopped before the awaited copies start, so it does not run
                // on while they are in progress.
                _dismissTimer.Stop();
                foreach (string s in paths)
                {
                    // The copies run one after another, and a null result (copy failed) is not
                    // added or counted.
                    string? kopiert = await CopyIntoStashAsync(s);
                    if (kopiert is not null) { _stash.Add(kopiert); added++; }
                }

                Notch.Core.Log.Info($"Drop → Ablage: {added} Element(e) kopiert");
                // Only the stash branch stops early. The Files branch expands even when added is
                // 0.
                if (added == 0)
                {
                    Toast("Nicht zwischengespeichert", "Die Datei ließ sich nicht kopieren", Mood.Sad, 2600);
                    return;
                }
            }

            Notch.Core.Sounds.Play(Notch.Core.Sfx.Drop);
            _blob.Gulp();
            // _page is set before Go and ShowPage so the expanded notch opens on the page the drop
            // went to.
            _page = target;
            Go(NotchState.Expanded);
            ShowPage(target);
            PlaceBlobForState(false);
        }
        catch (Exception ex) { Notch.Core.Log.Error("Drop verteilen", ex); }
    }

    /// <summary>Was beim letzten Mal in der Ablage lag, ist noch da.</summary>
    private void LoadStash()
    {
        try
        {
            if (!Directory.Exists(StashStore))
            {
                return;
            }

            // Entries are loaded oldest first, so _stash keeps drop order. RenderStash reverses it
            // to show the newest first.
            foreach (string dir in Directory.GetDirectories(StashStore).OrderBy(Directory.GetCreationTime))
            {
                // A marker means the entry was taken out in an earlier run. Its deletion is
                // restarted and not awaited.
                if (File.Exists(Path.Combine(dir, TakenMarker)))
                {
                    ReleaseLaterAsync(dir);
                }
                else
                {
                    string[] entries = Directory.GetFileSystemEntries(dir);
                    if (entries.Length == 0)
                    {
                        TryDeleteDirectory(dir);
                    }
                    else
                    {
                        // Every item inside the entry folder becomes a stash root, normally the
                        // single file or folder copied there.
                        _stash.AddRange(entries);
                    }
                }
            }

            if (_stash.Count > 0)
            {
                Notch.Core.Log.Info($"Ablage: {_stash.Count} Element(e) vom letzten Mal");
            }
        }
        catch (Exception ex)
        {
            // Any error stops loading, and entries read up to that point stay in _stash.
            Notch.Core.Log.Warn("Ablage laden: " + ex.Message);
        }
    }

    /// <returns>der Pfad der Kopie in der Ablage (null wenn es nicht klappt)</returns>
    private static async Task<string?> CopyIntoStashAsync(string source)
    {
        try
        {
            // Each copy gets a fresh entry folder, so two sources with the same name never
            // collide.
            string dir = NewStashEntry();
            // The trailing backslash is trimmed so a folder path like "C:\Bilder\" yields "Bilder"
            // rather than an empty name.
            string target = Path.Combine(dir, Path.GetFileName(source.TrimEnd('\\')));
            await Task.Run(() =>
            {
                // Anything that is not an existing file is treated as a folder. A missing source
                // makes CopyTree throw, which ends in the catch.
                if (File.Exists(source))
                {
                    File.Copy(source, target);
                }
                else
                {
                    CopyTree(source, target);
                }
            });
            return target;
        }
        catch (Exception ex)
        {
            Notch.Core.Log.Warn("Ablage kopieren " + source + ": " + ex.Message);
            // null tells ResolveDrop not to add or count this source.
            return null;
        }
    }

    private static string NewStashEntry()
    {
        string store = StashStore;
        // A seconds timestamp plus six GUID hex characters keeps two entries created in the same
        // second apart.
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        string id = Guid.NewGuid().ToString("N")[..6];
        return Directory.CreateDirectory(Path.Combine(store, $"{stamp}-{id}")).FullName;
    }

    /// <summary>
    /// Recursive copy. File.Copy does not overwrite, which is fine here because target sits in a
    /// fresh entry folder.
    /// </summary>
    private static void CopyTree(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (string f in Directory.EnumerateFiles(source))
        {
            File.Copy(f, Path.Combine(target, Path.GetFileName(f)));
        }

        foreach (string d in Directory.EnumerateDirectories(source))
        {
            CopyTree(d, Path.Combine(target, Path.GetFileName(d)));
        }
    }

    /// <summary>Rausgeholt: weg aus der Ablage und bei der App weg. Die Kopien bleiben noch einen Moment,
    /// sonst ist das Ziel schon wieder verschwunden, während Explorer/Outlook erst holen.</summary>
    private void TakeOutOfStash(IEnumerable<string> roots, bool sound = true)
    {
        // roots is copied first because it may be built from _stash, which the loop changes.
        foreach (string root in roots.ToList())
        {
            _stash.RemoveAll(r => string.Equals(r, root, StringComparison.OrdinalIgnoreCase));
            _stashSelected.Remove(root);
            string? dir = Path.GetDirectoryName(root);
            // Only paths inside StashStore get a marker and a delayed delete. Any other root is
            // only dropped from the list.
            if (dir is not null && dir.StartsWith(StashStore, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // The marker's time starts the SafetyNet countdown. If writing fails,
                    // ReleaseLaterAsync counts from now instead.
                    File.WriteAllText(Path.Combine(dir, TakenMarker), DateTime.Now.ToString("O"));
                }
                catch { }
                ReleaseLaterAsync(dir);
            }
        }

        if (sound)
        {
            Notch.Core.Sounds.Play(Notch.Core.Sfx.Tick);
        }

        RenderStash();
    }

    private static async Task ReleaseLaterAsync(string entry)
    {
        try
        {
            string marker = Path.Combine(entry, TakenMarker);
            // wait is the marker time plus SafetyNet minus now. For example, if the marker is 10 s
            // old and SafetyNet were 60 s, it waits 50 s; an older marker gives no wait. Reading
            // the marker time lets a restart continue the countdown rather than begin again.
            TimeSpan wait = (File.Exists(marker) ? File.GetLastWriteTime(marker) : DateTime.Now) + SafetyNet - DateTime.Now;
            if (wait > TimeSpan.Zero)
            {
                await Task.Delay(wait);
            }

            // Up to 240 tries with 30 s after each failure, about two hours in all. After that the
            // folder and marker stay, and the next LoadStash tries again.
            for (int versuch = 0; versuch < 240 && !TryDeleteDirectory(entry); versuch++)
            {
                await Task.Delay(TimeSpan.FromSeconds(30));
            }
        }
        catch (Exception ex)
        {
            Notch.Core.Log.Warn("Ablage aufräumen: " + ex.Message);
        }
    }

    private static bool TryDeleteDirectory(string dir)
    {
        try
        {
            // A folder that is already gone counts as deleted, which ends the retry loop.
            if (!Directory.Exists(dir))
            {
                return true;
            }

            foreach (string f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                // The marker is neither opened nor changed here. It is removed only by the
                // recursive delete.
                if (Path.GetFileName(f) == TakenMarker)
                {
                    continue;
                }

                File.SetAttributes(f, File.GetAttributes(f) & ~FileAttributes.ReadOnly);   // schreibgeschützte Kopien lassen sich sonst nie löschen
                using FileStream fs = new(f, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }

            Directory.Delete(dir, recursive: true);
            return true;
        }
        catch (IOException)
        {
            // Only IO and access errors mean "try again later". Other exceptions reach the
            // caller's catch, and in ReleaseLaterAsync that ends the retries.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private void OnStashClear(object sender, RoutedEventArgs e)
    {
        // The tick sound is suppressed so only the close sound plays.
        TakeOutOfStash(_stash.ToList(), sound: false);
        Notch.Core.Sounds.Play(Notch.Core.Sfx.Close);
    }

    private void RenderStash()
    {
        IReadOnlyList<ClipImage> clips = _clips.Items;
        // The empty hint shows only when there are no stash items and no clips. The clear button
        // depends on stash items alone.
        bool any = _stash.Count > 0 || clips.Count > 0;
        StashEmpty.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        StashScroll.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        StashClear.Visibility = _stash.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        StashList.Children.Clear();
        // Reversed so the newest drop comes first.
        foreach (string root in _stash.AsEnumerable().Reverse())
        {
            StashList.Children.Add(StashTile(root));
        }

        // The hairline separator appears only when both groups are present.
        if (_stash.Count > 0 && clips.Count > 0)
        {
            StashList.Children.Add(new Rectangle { Width = 1, Margin = new Thickness(2, 10, 2, 10), Fill = (Brush)Application.Current.Resources["HairlineBrush"] });
        }

        // At most 30 clip tiles follow the stash tiles.
        foreach (ClipImage clip in clips.Take(30))
        {
            StashList.Children.Add(ClipTile(clip));
        }

        RenderStashHeader();
    }

    /// <summary>Die Dateien zu allen markierten Einträgen (ohne Markierung: zu allen) – ganze Ordner aufgeschlüsselt.</summary>
    private List<ShelfFile> AblageFiles()
    {
        // Selected roots keep _stash order, and an empty selection means all roots.
        List<string> ausgewaehlt = _stashSelected.Count > 0
            ? _stash.Where(_stashSelected.Contains).ToList()
            : _stash.ToList();
        List<ShelfFile> files = [];
        foreach (string root in ausgewaehlt)
        {
            try
            {
                if (File.Exists(root))
                {
                    files.Add(new ShelfFile(root, Path.GetFileName(root), new FileInfo(root).Length));
                }
                else if (Directory.Exists(root))
                {
                    // A folder is flattened to its files, capped at 500 per root.
                    foreach (string f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Take(500))
                    {
                        files.Add(new ShelfFile(f, Path.GetFileName(f), new FileInfo(f).Length));
                    }
                }
            }
            catch (Exception ex)
            {
                // A failing root is logged and skipped. Files already added from it stay in the
                // list.
                Notch.Core.Log.Warn("Ablage senden (" + Path.GetFileName(root) + "): " + ex.Message);
            }
        }
        return files;
    }

    /// <summary>Was jetzt rausgezogen wird: die ganze Markierung, wenn das angetippte Element dazugehört.
    /// Außerhalb der Markierung gilt das Angetippte allein – ein Reststapel Häkchen soll keine Auswahl
    /// verschieben, die man gar nicht sieht.</summary>
    private List<string> StashPick(string root)
        => _stashSelected.Contains(root) ? _stash.Where(_stashSelected.Contains).ToList() : new() { root };

    /// <summary>
    /// One tile per stash root. It holds a glyph placeholder under the image, a name and a check
    /// badge, and these handlers share root through closures.
    /// </summary>
    private UIElement StashTile(string root)
    {
        bool folder = Directory.Exists(root);
        string name = Path.GetFileName(root);

        Image image = new() { Width = 56, Height = 56, Stretch = Stretch.Uniform };
        TextBlock label = new()
        {
            Text = name,
            FontSize = 11.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 92,
            Foreground = Res.InkPrimary
        };

        FontIcon glyph = new() { Glyph = StashGlyph(root, folder), FontSize = 26, Foreground = Res.InkPrimary, Opacity = 0.75 };
        Grid medium = new() { Width = 56, Height = 56, HorizontalAlignment = HorizontalAlignment.Center };
        medium.Children.Add(glyph);
        medium.Children.Add(image);
        // The glyph is hidden once a thumbnail actually loads. Otherwise the tile keeps the glyph.
        image.ImageOpened += (_, _) => glyph.Opacity = 0;

        StackPanel stack = new()
        {
            Width = 96,
            Spacing = 6,
            Padding = new Thickness(0, 8, 0, 6)
        };
        stack.Children.Add(medium);
        stack.Children.Add(label);

        SolidColorBrush green = new(Windows.UI.Color.FromArgb(255, 48, 209, 88));
        Border check = new()
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(9),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 5, 5, 0),
            Background = green,
            Child = new FontIcon { Glyph = "\uE73E", FontSize = 10, Foreground = new SolidColorBrush(Colors.White) }
        };

        Grid inner = new();
        inner.Children.Add(stack);
        inner.Children.Add(check);

        Brush hairline = (Brush)Application.Current.Resources["HairlineBrush"];
        Border tile = new()
        {
            Child = inner,
            CornerRadius = new CornerRadius(10),
            VerticalAlignment = VerticalAlignment.Top,
            Background = Res.FillSubtle
        };
        // Draw reads _stashSelected each time it runs, so later clicks and flyout closing show the
        // current selection.
        void Draw()
        {
            bool chosen = _stashSelected.Contains(root);
            tile.BorderBrush = chosen ? green : hairline;
            tile.BorderThickness = new Thickness(chosen ? 2 : 1);
            check.Visibility = chosen ? Visibility.Visible : Visibility.Collapsed;
        }
        Draw();
        ToolTipService.SetToolTip(tile, name + (folder ? " (Ordner)" : "") + " – Klick wählt aus, Doppelklick öffnet, Ziehen holt raus");
        AutomationProperties.SetName(tile, name + " aus der Ablage");

        // The thumbnail loads in the background and is not awaited. Its errors are swallowed
        // inside.
        _ = LoadStashThumbAsync(image, root, folder);

        tile.Tapped += (_, _) =>
        {
            // Toggle: Remove succeeds when the root was selected, otherwise Add selects it. Either
            // way the tile and header redraw.
            if (_stashSelected.Remove(root) || _stashSelected.Add(root))
            {
                Draw();
                RenderStashHeader();
            }
        };
        tile.DoubleTapped += (_, _) =>
        {
            try { ShellOpen(root); } catch (Exception ex) { Notch.Core.Log.Warn("Ablage öffnen " + root + ": " + ex.Message); }
        };
        // das Ziehen schiebt von mehreren markierten einen Stapel raus; ein unmarkiertes Element still mitnehmen
        // hieße, dass der Stapel woandershin geht als das Häkchen zeigt
        MakeStashDraggable(tile, () => StashPick(root));

        MenuFlyout flyout = new();
        MenuFlyoutItem open = new() { Text = "Öffnen", Icon = new FontIcon { Glyph = "\uE8E5" } };
        open.Click += (_, _) => ShellOpen(root);
        MenuFlyoutItem remove = new() { Text = "Aus der Ablage entfernen", Icon = new FontIcon { Glyph = "\uE74D" } };
        // Removing from the menu goes through the same marker and delayed-delete path as dragging
        // out, with the tick sound.
        remove.Click += (_, _) => TakeOutOfStash([root]);
        flyout.Items.Add(open);
        flyout.Items.Add(remove);
        // The green border only marks the tile while the menu is open. Closed restores it through
        // Draw.
        flyout.Opened += (_, _) => tile.BorderBrush = green;
        flyout.Closed += (_, _) => Draw();
        tile.ContextFlyout = flyout;
        return tile;
    }

    private void RenderStashHeader()
    {
        // was markiert war und inzwischen rausgezogen oder gelöscht ist, zählt nicht mehr
        _stashSelected.RemoveWhere(r => !_stash.Contains(r, StringComparer.OrdinalIgnoreCase));
        int chosen = _stashSelected.Count;
        StashTitle.Text = _stash.Count == 0 ? "ABLAGE"
            : chosen > 0
                ? $"ABLAGE · {chosen} VON {_stash.Count} AUSGEWÄHLT"
                : $"ABLAGE · {_stash.Count}";
        StashAllText.Text = chosen > 0 ? $"{chosen} rausziehen" : "Alle rausziehen";
        // The drag-all button hides for a single unselected item, since its own tile already drags
        // it.
        StashAll.Visibility = _stash.Count > 1 || chosen > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static string StashGlyph(string path, bool folder)
    {
        if (folder)
        {
            return "\uE8B7";
        }

        // Extensions match case-insensitively, and any other extension falls back to the last
        // glyph.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".jpg" or ".png" or ".gif" or ".bmp" or ".jpeg" or ".heic" or ".webp" => "\uEB9F",
            ".mp4" or ".mov" or ".mkv" or ".webm" => "\uE714",
            ".mp3" or ".wav" or ".m4a" or ".flac" => "\uE8D6",
            ".zip" or ".rar" or ".7z" => "\uF012",
            ".pdf" => "\uEA90",
            _ => "\uE8A5"
        };
    }

    private async Task LoadStashThumbAsync(Image target, string path, bool folder)
    {
        try
        {
            if (!folder)
            {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                string[] imagen = [".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".heic"];
                // Image files are decoded directly, 112 logical pixels wide, which is twice the
                // 56-pixel image box.
                if (imagen.Contains(ext))
                {
                    await using FileStream datei = File.OpenRead(path);
                    BitmapImage bild = new()
                    {
                        DecodePixelType = Microsoft.UI.Xaml.Media.Imaging.DecodePixelType.Logical,
                        DecodePixelWidth = 112
                    };
                    await bild.SetSourceAsync(datei.AsRandomAccessStream());
                    target.Source = bild;
                    return;
                }

                // Other files take their thumbnail from LoadThumbnailAsync.
                await LoadThumbnailAsync(false, path, target);
                return;
            }

            // große Ordner durchzuzählen dauert: die Angaben kommen nach, das Symbol steht dann schon
            string? ersetzt = await Task.Run(() =>
            {
                try
                {
                    DirectoryInfo di = new(path);
                    int dateien = 0, ordner = 0; long bytes = 0;
                    // Reparse points are skipped so linked folders are not followed, and counting
                    // stops after 20000 entries.
                    foreach (FileSystemInfo eintrag in di.EnumerateFileSystemInfos("*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint }))
                    {
                        if (eintrag is FileInfo f) { dateien++; bytes += f.Length; }
                        else { ordner++; }
                        if (dateien + ordner > 20000) { break; }
                    }
                    // For example, 3 files and 1 subfolder give "4 Elemente", the size, then "3
                    // Dateien · 1 Ordner". The "+" marks a count that hit the cap.
                    return $"{dateien + ordner}{(dateien + ordner >= 20000 ? "+" : "")} Elemente\n"
                        + ShelfFile.Format(bytes) + (dateien > 0 && ordner > 0 ? $"\n{dateien} Dateien · {ordner} Ordner" : "");
                }
                catch { return null; }
            });
            if (ersetzt is not null)
            {
                // The count finishes on a worker thread, so the change is queued back to the
                // image's UI thread.
                target.DispatcherQueue.TryEnqueue(() =>
                {
                    if (target.Parent is Grid g)
                    {
                        foreach (UIElement e in g.Children.OfType<UIElement>().ToList())
                        {
                            // Glyphs and earlier summaries in the image's grid are removed before
                            // the new text goes in. The image stays.
                            if (!ReferenceEquals(e, target) && e is not Border && (e is FontIcon || e is TextBlock))
                            {
                                g.Children.Remove(e);
                            }
                        }
                        g.Children.Add(new TextBlock { Text = ersetzt, FontSize = 9.5, LineHeight = 11, Opacity = 0.78, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
                    }
                });
            }

            // The folder still tries for a shell thumbnail after the summary.
            await LoadThumbnailAsync(true, path, target);
        }
        catch { }
    }

    /// <summary>
    /// Makes an element drag out stash roots. The roots callback is read once at drag start and
    /// again when the drop completes.
    /// </summary>
    private void MakeStashDraggable(UIElement element, Func<IReadOnlyList<string>> roots)
    {
        element.CanDrag = true;
        element.DragStarting += (_, e) =>
        {
            IReadOnlyList<string> start = roots();
            try
            {
                List<StorageFile> files = new();
                List<StorageFolder> folders = new();
                foreach (string p in start)
                {
                    if (Directory.Exists(p))
                    {
                        // The storage lookups are awaited synchronously so the data package is
                        // full before the handler returns.
                        folders.Add(StorageFolder.GetFolderFromPathAsync(p).AsTask().GetAwaiter().GetResult());
                    }
                    else
                    {
                        files.Add(StorageFile.GetFileFromPathAsync(p).AsTask().GetAwaiter().GetResult());
                    }
                }

                e.Data.SetStorageItems(files.Concat<IStorageItem>(folders));
                // A Move is requested, and a completed drop removes the items from the stash.
                e.Data.RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
                e.DragUI.SetContentFromDataPackage();
                _stashDraggingOut = true;   // die Notch nimmt ihre eigenen Dateien nicht als Ablegen an
            }
            catch (Exception ex)
            {
                Notch.Core.Log.Warn("Ablage ziehen: " + ex.Message);
                // Any failed lookup, such as a missing path, cancels the whole drag.
                e.Cancel = true;
            }
        };
        element.DropCompleted += (_, e) =>
        {
            // The flag is reset whatever the result, so drops onto the notch are accepted again.
            _stashDraggingOut = false;
            if (e.DropResult == Windows.ApplicationModel.DataTransfer.DataPackageOperation.None)
            {
                // Nothing was dropped, so the stash stays as it is.
                return;
            }

            IReadOnlyList<string> start = roots();
            // Removal is queued on the UI thread and plays no sound.
            DispatcherQueue.TryEnqueue(() => TakeOutOfStash(start, sound: false));
        };
    }

    private void InitStash()
    {
        // Restored entries are loaded before the first render so they show at once.
        LoadStash();
        MakeStashDraggable(StashAll, () => _stashSelected.Count > 0
            ? _stash.Where(_stashSelected.Contains).ToList()
            : _stash.ToList());
        RenderStash();
    }

    /// <summary>Ordnet eine URL einem Stream-Format zu.</summary>
    internal static string? ClassifyStreamUrl(Uri uri, string? contentType = null)
        => StreamDetector.Classify(uri, contentType);

    /// <summary>Format-Tag, wie er in die Liste und aufs Pillchen kommt</summary>
    internal static string FormatBadge(string format) => StreamDetector.Badge(format);

    /// <summary>Rang eines Formats in der Liste.</summary>
    private static int FormatPriority(string format) => StreamDetector.Priority(format);

    /// <summary>Holt aus Seitenquelltext Videolinks raus.</summary>
    internal static List<DetectedStream> ScanHtmlForStreams(Uri pageUri, string html, string title)
        => StreamDetector.ScanHtml(pageUri, html, title);

    private void OnStreamFromBridge(DetectedStream stream, bool immediateDownload)
    {
        // Streams are ignored entirely while the sniffer setting is off.
        if (!_settings.StreamSniffer)
        {
            return;
        }

        // Only absolute http or https URLs are accepted.
        if (!Uri.TryCreate(stream.Url, UriKind.Absolute, out Uri? uri) || !(uri.Scheme == "http" || uri.Scheme == "https"))
        {
            return;
        }

        // Format normalisieren und einheitlich ablegen
        string format = !string.IsNullOrWhiteSpace(stream.Format)
            ? stream.Format.ToLowerInvariant().TrimStart('.')
            : ClassifyStreamUrl(uri) ?? "mp4";
        // The format is lower-cased with any leading dot removed, so ".MP4" becomes "mp4". Without
        // a format it comes from the URL, or defaults to "mp4", and "webm0" is folded into "webm".
        if (format == "webm0") { format = "webm"; }
        DetectedStream normalized = stream with { Format = format, SeenAt = DateTime.Now };

        // neu is computed before the old copy is removed. A repeated URL moves to the top with a
        // new SeenAt but counts as not new.
        bool neu = !_detectedStreams.Any(s => string.Equals(s.Url, normalized.Url, StringComparison.OrdinalIgnoreCase));
        _detectedStreams.RemoveAll(s => string.Equals(s.Url, normalized.Url, StringComparison.OrdinalIgnoreCase));
        _detectedStreams.Insert(0, normalized);
        // Only the 40 newest streams are kept.
        if (_detectedStreams.Count > 40)
        {
            _detectedStreams.RemoveRange(40, _detectedStreams.Count - 40);
        }

        // Kachel neu zeichnen (Zaehler + Liste)
        (TileOf("streams")?.DataContext as Action)?.Invoke();

        if (immediateDownload)
        {
            // Auf Knopfdruck im Browser: direkt anbieten, kein Zaehlen noetig.
            Notch.Core.Log.Info("Stream-Detektor (Browser-Klick): " + FormatBadge(format) + " – " + uri.Host);
            // A browser click offers the stream at once, with no check of notch state.
            OfferDetectedStream(normalized);
            return;
        }

        // Otherwise a suggestion appears only for a new URL in one of four formats, and only while
        // the notch is folded, can announce, and has no pending question or job.
        if (neu && (format is "m3u8" or "mpd" or "mp4" or "webm") && CanAnnounce && _state == NotchState.Folded && _askTcs is null && _job is null)
        {
            string where = !string.IsNullOrWhiteSpace(normalized.Title) ? CleanTitle(normalized.Title) : uri.Host;
            Suggest("stream", FormatBadge(format) + " erkannt", where, "Anzeigen", () => OfferDetectedStream(normalized));
        }
    }
}
