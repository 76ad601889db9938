using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Microsoft.Win32;
using System.IO.Compression;
using System.Text.Json;
using Windows.UI.ViewManagement;
using WinRT;
using WinRT.Interop;
using Windows.Media.SpeechSynthesis;
using Windows.Storage.Streams;
using System.Runtime.InteropServices.WindowsRuntime;

namespace Notch.Core;

/// <summary>Ein gemerktes Bild der Zwischenablage: die PNG-Datei, ihre Größe und wann es kam.</summary>
internal sealed record ClipImage(string Path, int Width, int Height, DateTime Created);

/// <summary>Der Zwischenablage-Verlauf für Bilder.
///
/// Jedes gemerkte Bild liegt als Datei unter %TEMP%/NotchClips (oder im
/// Datenordner, wenn NOTCH_DATA gesetzt ist). Gehalten werden höchstens
/// <see cref="MaxItems"/> Bilder und höchstens 2 GB; das älteste fällt zuerst.
/// Der Start leert den Ordner.</summary>
internal sealed class ClipHistory
{
    /// <summary>Im Speicher gehalten werden die letzten so vielen Bilder.</summary>
    public const int MaxItems = 300;

    /// <summary>Auf der Platte — nicht im RAM — entscheidet der Deckel.</summary>
    const long MaxBytes = 2L << 30;

    /// <summary>
    /// The list is ordered newest first. _items and _bytes are only touched under lock(_items).
    /// _bytes is the sum of the file sizes.
    /// </summary>
    readonly List<ClipImage> _items = [];
    readonly string _dir;
    long _bytes;
    /// <summary>
    /// The counter is incremented with Interlocked, so two names in the same second still differ.
    /// </summary>
    int _counter;

    /// <summary>Eine neue oder als frisch markierte Kopie.</summary>
    public event Action? Changed;

    public ClipHistory()
    {
        // Unter %TEMP%: Windows und der Nutzer räumen es auf, wenn Notch nicht dabei ist.
        _dir = Environment.GetEnvironmentVariable("NOTCH_DATA")?.Length > 0
            ? Path.Combine(Log.Dir, "clips")
            : Path.Combine(Path.GetTempPath(), "NotchClips");
        try
        {
            // Wie das Klemmbrett überlebt auch die Zwischenablage keinen Neustart.
            if (Directory.Exists(_dir))
                Directory.Delete(_dir, recursive: true);
            Directory.CreateDirectory(_dir);
        }
        catch (Exception ex) { Log.Warn("Zwischenablage-Ordner: " + ex.Message); }
    }

    /// <summary>Eine Momentaufnahme der Liste, neueste zuerst.</summary>
    public IReadOnlyList<ClipImage> Items { get { lock (_items) return [.. _items]; } }

    public int Count { get { lock (_items) return _items.Count; } }

    /// <summary>Merkt ein Bild als PNG und meldet es.</summary>
    public async Task<ClipImage?> AddAsync(IRandomAccessStreamReference source)
    {
        try
        {
            using IRandomAccessStreamWithContentType input = await source.OpenReadAsync();
            BitmapDecoder decoder = await BitmapDecoder.CreateAsync(input);
            using SoftwareBitmap bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            string path = NextPath();
            using (FileStream file = File.Create(path))
            using (IRandomAccessStream output = file.AsRandomAccessStream())
            {
                BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, output);
                encoder.SetSoftwareBitmap(bitmap);
                await encoder.FlushAsync();
            }
            return Store(path, bitmap.PixelWidth, bitmap.PixelHeight);
        }
        catch (Exception ex) { Log.Warn("Bild merken: " + ex.Message); }
        return null;
    }

    /// <summary>Merkt eine Bilddatei, die schon auf der Platte liegt, als Kopie.</summary>
    public async Task<ClipImage?> AddFileAsync(string file)
    {
        // The path is computed outside the try, so the catch can delete a partial copy. The source
        // extension is kept.
        string path = NextPath(Path.GetExtension(file));
        try
        {
            File.Copy(file, path);
            using Stream stream = File.OpenRead(path);

            // Nur die Größe wird gebraucht.
            BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream.AsRandomAccessStream());
            return Store(path, (int)decoder.PixelWidth, (int)decoder.PixelHeight);
        }
        catch (Exception ex)
        {
            Log.Warn("Screenshot merken: " + ex.Message);
            TryDelete(path);   // eine unlesbare Kopie bliebe sonst ungezählt im Ordner liegen
            return null;
        }
    }

    /// <summary>Was die Suche braucht, kommt nach vorn — wie der Kopf der Zwischenablage.</summary>
    public void Promote(ClipImage item)
    {
        lock (_items)
        {
            // An item that has already been evicted or removed is ignored, and no event fires.
            if (!_items.Remove(item)) return;
            _items.Insert(0, item);
        }
        Changed?.Invoke();
    }

    /// <summary>Löscht eine Kopie auch von der Platte.</summary>
    public void Remove(ClipImage item)
    {
        bool removed;
        // The size is read before the file is deleted. A missing file counts as 0.
        lock (_items) { removed = _items.Remove(item); if (removed) _bytes -= SizeOf(item.Path); }
        if (!removed) return;
        TryDelete(item.Path);
        Changed?.Invoke();
    }

    public void Clear()
    {
        List<ClipImage> all;
        // The list is copied and cleared under the lock. The files are deleted outside it, keeping
        // disk I/O out of the lock.
        lock (_items) { all = [.. _items]; _items.Clear(); _bytes = 0; }
        foreach (var item in all) TryDelete(item.Path);
        Changed?.Invoke();
    }

    ClipImage Store(string path, int width, int height)
    {
        var item = new ClipImage(path, width, height, DateTime.Now);
        var evicted = new List<ClipImage>();
        lock (_items)
        {
            _items.Insert(0, item);
            _bytes += SizeOf(path);
            // The oldest item is at the end. Count > 1 keeps the newest even if it alone exceeds
            // the cap; 2L << 30 is 2,147,483,648 bytes.
            while (_items.Count > MaxItems || (_bytes > MaxBytes && _items.Count > 1))
            {
                var last = _items[^1];
                _items.RemoveAt(_items.Count - 1);
                _bytes -= SizeOf(last.Path);
                evicted.Add(last);
            }
        }
        // Files are deleted and Changed is raised outside the lock, on the calling thread.
        foreach (var rm in evicted) TryDelete(rm.Path);
        Changed?.Invoke();
        return item;
    }

    /// <summary>
    /// This gives names like "142305-0007.png". After 9999 the number simply gets longer.
    /// </summary>
    string NextPath(string ext = ".png") =>
        Path.Combine(_dir, $"{DateTime.Now:HHmmss}-{Interlocked.Increment(ref _counter):D4}{ext}");

    /// <summary>
    /// A size that cannot be read counts as 0, so _bytes can be lower than the real total.
    /// </summary>
    static long SizeOf(string path) { try { return new FileInfo(path).Length; } catch { return 0; } }
    static void TryDelete(string path) { try { File.Delete(path); } catch { } }
}
