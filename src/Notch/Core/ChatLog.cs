/*
 * Keeps a chat history of at most 200 messages, with attached images held in a memory cache keyed
 * by random ids. When persistence is on, the history goes to one Vault-protected file and each
 * image to its own protected file. The constructor loads saved history. Add stores images first,
 * appends the message, trims the oldest messages with their images, then saves. Image reads from
 * the cache and falls back to disk. SetPersist switches modes, and PrepareImageAsync separately
 * turns a stream into a downscaled JPEG.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Notch.Core;

// Gesprächsverlauf. Optional auf der Platte, per Vault geschützt; Bilder liegen einzeln
// im Unterordner chat-images.
internal sealed class ChatLog
{
    /// <summary>
    /// Max caps the message count, and MaxSide caps the longest image edge in pixels.
    /// </summary>
    private const int Max = 200, MaxSide = 1568;
    private static readonly string s_file = Path.Combine(Log.Dir, "chat.dat");
    private static readonly string s_imageDir = Path.Combine(Log.Dir, "chat-images");

    public IReadOnlyList<ChatMessage> Items => _items;
    private readonly List<ChatMessage> _items = [];
    /// <summary>
    /// Filled by Add and lazily by Image. The constructor loads only messages, so stored images
    /// reach memory on first request.
    /// </summary>
    private readonly Dictionary<string, byte[]> _images = [];
    private bool _persist;

    public ChatLog(bool persist)
    {
        _persist = persist;
        // With persistence off or no saved file, the log starts empty.
        if (!persist || !File.Exists(s_file)) return;
        try
        {
            var text = Vault.Unprotect(File.ReadAllText(s_file));
            var items = text == null ? null : JsonSerializer.Deserialize(text, ChatJson.Default.ListChatMessage);
            // Keeps only the newest entries. For example, 250 stored messages load as the last
            // 200.
            if (items != null) _items.AddRange(items.TakeLast(Max));
        }
        catch (Exception ex) { Log.Warn("Chatverlauf laden: " + ex.Message); }
    }

    public ChatMessage Add(bool fromUser, string text, IReadOnlyList<byte[]>? images = null)
    {
        List<string>? ids = null;
        foreach (var img in images ?? [])
        {
            // The "N" format gives 32 hex digits without hyphens, which serves directly as the
            // file name.
            var id = Guid.NewGuid().ToString("N");
            _images[id] = img;
            SaveImage(id, img);
            (ids ??= []).Add(id);
        }
        var msg = new ChatMessage(fromUser, text.Trim(), DateTime.Now, ids);
        _items.Add(msg);
        if (_items.Count > Max)
        {
            // With 201 messages, the oldest one's images leave the cache and disk before
            // RemoveRange drops the message itself.
            foreach (var old in _items.Take(_items.Count - Max)) DropImages(old);
            _items.RemoveRange(0, _items.Count - Max);
        }
        Save();
        return msg;
    }

    public byte[]? Image(string id)
    {
        if (_images.TryGetValue(id, out var img)) return img;
        var file = Path.Combine(s_imageDir, id + ".dat");
        try
        {
            if (!File.Exists(file)) return null;
            var text = Vault.Unprotect(File.ReadAllText(file));
            // Successful reads are cached so later calls skip the disk. A null from Unprotect
            // returns null and caches nothing.
            return text == null ? null : _images[id] = Convert.FromBase64String(text);
        }
        catch (Exception ex) { Log.Warn("Chatbild laden: " + ex.Message); return null; }
    }

    public void Clear()
    {
        _items.Clear();
        _images.Clear();
        DeleteImageDir();
        Save();
    }

    // Speichern an: Verlauf und Bilder auf die Platte schreiben. Aus: Bilder erst in den
    // Speicher holen, dann Verlaufsdatei und Bildordner löschen.
    public void SetPersist(bool on)
    {
        if (on)
        {
            _persist = true;
            // Writes every image currently cached.
            foreach (var (id, img) in _images) SaveImage(id, img);
            Save();
            return;
        }
        // Loads each referenced image into memory while files still exist and _persist is still
        // true. Without this step, deleting the folder would lose images not yet cached.
        foreach (var id in _items.SelectMany(m => m.Images ?? [])) Image(id);
        _persist = false;
        try { File.Delete(s_file); }
        catch (Exception ex) { Log.Warn("Chatverlauf löschen: " + ex.Message); }
        DeleteImageDir();
    }

    private void Save()
    {
        if (!_persist) return;
        try
        {
            Directory.CreateDirectory(Log.Dir);
            // Writing to a temp file and then moving it over the target leaves the previous
            // history intact if the write fails.
            var tmp = s_file + ".tmp";
            File.WriteAllText(tmp, Vault.Protect(JsonSerializer.Serialize(_items, ChatJson.Default.ListChatMessage)));
            File.Move(tmp, s_file, true);
        }
        catch (Exception ex) { Log.Warn("Chatverlauf speichern: " + ex.Message); }
    }

    private void SaveImage(string id, byte[] img)
    {
        if (!_persist) return;
        try
        {
            Directory.CreateDirectory(s_imageDir);
            File.WriteAllText(Path.Combine(s_imageDir, id + ".dat"),
                              Vault.Protect(Convert.ToBase64String(img)));
        }
        catch (Exception ex) { Log.Warn("Chatbild speichern: " + ex.Message); }
    }

    private void DropImages(ChatMessage m)
    {
        foreach (var id in m.Images ?? [])
        {
            _images.Remove(id);
            try { File.Delete(Path.Combine(s_imageDir, id + ".dat")); } catch { /* egal */ }
        }
    }

    private static void DeleteImageDir()
    {
        try { if (Directory.Exists(s_imageDir)) Directory.Delete(s_imageDir, true); }
        catch (Exception ex) { Log.Warn("Chatbilder löschen: " + ex.Message); }
    }

    // Anhang — hochgeholtes Bild: auf höchstens MaxSide verkleinert, als JPEG kodiert.
    public static async Task<byte[]?> PrepareImageAsync(IRandomAccessStream source)
    {
        // Any decode or encode failure is logged and returns null instead of throwing.
        try
        {
            var decoder = await BitmapDecoder.CreateAsync(source);
            // Never above 1.0, so images are only shrunk. For example, 3136×2000 gives 1568/3136 =
            // 0.5, which yields 1568×1000.
            var scale = Math.Min(1.0, MaxSide / (double)Math.Max(decoder.PixelWidth, decoder.PixelHeight));
            using var bm = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
                new BitmapTransform { ScaledWidth = (uint)Math.Max(1, decoder.PixelWidth * scale),
                                      ScaledHeight = (uint)Math.Max(1, decoder.PixelHeight * scale),
                                      InterpolationMode = BitmapInterpolationMode.Fant },
                ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);
            // JPEG quality of 0.85 on a 0 to 1 scale.
            var props = new BitmapPropertySet { ["ImageQuality"] = new BitmapTypedValue(0.85f, Windows.Foundation.PropertyType.Single) };
            using var ms = new InMemoryRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, ms, props);
            encoder.SetSoftwareBitmap(bm);
            await encoder.FlushAsync();
            // After the flush, the stream size is the encoded length. The stream is rewound before
            // reading so all bytes are copied.
            var result = new byte[ms.Size];
            ms.Seek(0);
            await ms.AsStreamForRead().ReadExactlyAsync(result);
            return result;
        }
        catch (Exception ex) { Log.Warn("Bild vorbereiten: " + ex.Message); return null; }
    }
}
