/*
 * Converts a dropped file to another format and writes the result beside the source under a name
 * that is still free. KindOf sorts files by extension into image, audio or video, Formats lists
 * the targets offered for that kind, and ConvertAsync chooses the engine: Windows imaging for PNG,
 * JPEG and GIF output, ffmpeg for everything else when a path is given, otherwise the Windows
 * media transcoder. Each engine deletes its output on failure and throws with a readable reason.
 */
using System.Diagnostics;
using Windows.Graphics.Imaging;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;

namespace Notch.Core;

/// <summary>
/// Der Konvertier-Ring beim Ablegen: welche Art die Dateien haben, in welche Formate sie gehen
/// und das Umwandeln selbst. Bilder wandelt Windows (WIC), Ton und Video der Windows-Transcoder;
/// was Windows nicht schreiben kann (WebP, GIF aus Video …), übernimmt ffmpeg, wenn es da ist.
/// Das Ergebnis liegt neben der Quelle.
/// </summary>
internal static class FileConvert
{
    /// <summary>
    /// The extension decides the kind. An extension found in no list makes FirstOrDefault return a
    /// default pair, so its Key is the enum's default value.
    /// </summary>
    private static readonly Dictionary<ConvertKind, string[]> s_sources = new()
    {
        [ConvertKind.Image] = ["png", "jpg", "jpeg", "webp", "gif", "bmp", "tif", "tiff", "heic", "heif"],
        [ConvertKind.Audio] = ["mp3", "wav", "m4a", "aac", "flac", "ogg", "opus", "wma"],
        [ConvertKind.Video] = ["mp4", "mov", "mkv", "avi", "webm", "wmv", "m4v"],
    };

    /// <summary>
    /// For video, "mp3" extracts the audio track and "gif" makes an animation.
    /// </summary>
    private static readonly Dictionary<ConvertKind, string[]> s_targets = new()
    {
        [ConvertKind.Image] = ["png", "jpg", "webp", "gif"],
        [ConvertKind.Audio] = ["mp3", "m4a", "wav"],
        [ConvertKind.Video] = ["mp4", "mp3", "gif"],
    };

    // Bildformate, die Windows selbst schreibt.
    private static Guid? ImageEncoder(string to) => to switch
    {
        "png" => BitmapEncoder.PngEncoderId,
        "jpg" => BitmapEncoder.JpegEncoderId,
        "gif" => BitmapEncoder.GifEncoderId,
        "bmp" => BitmapEncoder.BmpEncoderId,
        _ => null,
    };

    /// <summary>Gemeinsame Art aller Dateien; gemischte oder unbekannte ergeben keinen Ring.</summary>
    public static ConvertKind KindOf(List<string> paths)
    {
        // For example, a.png and b.jpg give [Image], which is returned, while a.png and c.mp3 give
        // two kinds and therefore None.
        var kinds = paths.Select(p => Path.GetExtension(p).TrimStart('.').ToLowerInvariant())
            .Select(ext => s_sources.FirstOrDefault(k => k.Value.Contains(ext)).Key)
            .Distinct().ToList();
        return kinds.Count == 1 ? kinds[0] : ConvertKind.None;
    }

    /// <summary>Die Zielformate im Ring (Dateiendungen ohne Punkt).</summary>
    public static string[] Formats(ConvertKind kind) => s_targets.GetValueOrDefault(kind, []);

    /// <summary>Wandelt die Datei ins Zielformat; liefert den Pfad der neuen Datei oder wirft mit dem Grund.</summary>
    public static async Task<string> ConvertAsync(string path, string toExt, string? ffmpeg)
    {
        var to = toExt.TrimStart('.').ToLowerInvariant();
        // The name is chosen before converting, so a PNG converted to PNG gets "Name (2).png" and
        // never overwrites its source.
        var target = FreeName(path, to);
        var kind = KindOf([path]);
        Log.Info($"Umwandeln: {Path.GetFileName(path)} → {to}");
        // Image to WebP has no Windows encoder here, so it falls to ffmpeg; whenever ffmpeg is
        // given, audio and video always go through it instead of the transcoder.
        if (kind == ConvertKind.Image && ImageEncoder(to) is { } encoder)
            await ImageAsync(path, target, encoder);
        else if (ffmpeg is not null)
            await FfmpegAsync(ffmpeg, path, target, to, kind);
        else if (kind is ConvertKind.Audio or ConvertKind.Video && Profile(to) is { } profile)
            await TranscodeAsync(path, target, profile);
        else
            throw new InvalidOperationException($"Für {to.ToUpperInvariant()} fehlt ffmpeg");
        return target;
    }

    /// <summary>
    /// The streams are opened inside the try, so they are already disposed when the catch deletes
    /// the half-written target.
    /// </summary>
    private static async Task ImageAsync(string path, string target, Guid encoderId)
    {
        try
        {
            using var input = File.OpenRead(path).AsRandomAccessStream();
            using var output = File.Create(target).AsRandomAccessStream();
            var decoder = await BitmapDecoder.CreateAsync(input);
            // Decoding into premultiplied BGRA gives each encoder the same input pixel format.
            using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            var encoder = await BitmapEncoder.CreateAsync(encoderId, output);
            encoder.SetSoftwareBitmap(bitmap);
            await encoder.FlushAsync();
        }
        catch
        {
            File.Delete(target);   // keine halbe Datei liegen lassen
            throw;
        }
    }

    private static MediaEncodingProfile? Profile(string to) => to switch
    {
        "mp3" => MediaEncodingProfile.CreateMp3(AudioEncodingQuality.High),
        "m4a" => MediaEncodingProfile.CreateM4a(AudioEncodingQuality.High),
        "wav" => MediaEncodingProfile.CreateWav(AudioEncodingQuality.High),
        "mp4" => MediaEncodingProfile.CreateMp4(VideoEncodingQuality.Auto),
        _ => null,
    };

    /// <summary>
    /// ReplaceExisting only matters if the free name was taken in the meantime. A profile that
    /// Windows rejects leaves behind an empty file, which is deleted before the throw.
    /// </summary>
    private static async Task TranscodeAsync(string path, string target, MediaEncodingProfile profile)
    {
        var source = await StorageFile.GetFileFromPathAsync(path);
        var folder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(target)!);
        var file = await folder.CreateFileAsync(Path.GetFileName(target), CreationCollisionOption.ReplaceExisting);
        var prepared = await new MediaTranscoder().PrepareFileTranscodeAsync(source, file, profile);
        if (!prepared.CanTranscode)
        {
            await file.DeleteAsync();
            throw new InvalidOperationException("Windows kann das nicht umwandeln: " + prepared.FailureReason);
        }
        try
        {
            await prepared.TranscodeAsync();
        }
        catch
        {
            File.Delete(target);   // keine halbe Datei liegen lassen
            throw;
        }
    }

    /// <summary>
    /// -y lets ffmpeg write to the chosen name without asking, and "-loglevel error" keeps stderr
    /// to error lines only, which become the exception text.
    /// </summary>
    private static async Task FfmpegAsync(string ffmpeg, string path, string target, string to, ConvertKind kind)
    {
        var psi = new ProcessStartInfo(ffmpeg) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
        foreach (var a in new[] { "-y", "-hide_banner", "-loglevel", "error", "-i", path }) psi.ArgumentList.Add(a);
        // Ton aus einem Video ohne Bild; GIF aus einem Video klein und flüssig genug.
        if (kind == ConvertKind.Video && to is "mp3" or "m4a" or "wav") psi.ArgumentList.Add("-vn");
        // Caps the GIF at 12 fps and at most 480 pixels wide; -2 keeps the aspect ratio with an
        // even height, so 1920x1080 becomes 480x270.
        if (kind == ConvertKind.Video && to == "gif")
            foreach (var a in new[] { "-vf", "fps=12,scale='min(480,iw)':-2:flags=lanczos" }) psi.ArgumentList.Add(a);
        psi.ArgumentList.Add(target);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("ffmpeg startet nicht");
        // Stderr is read to the end before waiting, so a full pipe cannot stall the process.
        var error = await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        // Exit code 0 without an output file also counts as failure.
        if (p.ExitCode != 0 || !File.Exists(target))
        {
            File.Delete(target);
            // Uses the last line of the error output; if stderr was empty, the message carries the
            // exit code instead.
            throw new InvalidOperationException(error.Trim().Split('\n').LastOrDefault() is { Length: > 0 } last ? last : $"ffmpeg: Fehler {p.ExitCode}");
        }
    }

    /// <summary>„Name.ziel“ neben der Quelle, bei Bedarf „Name (2).ziel“ usw.</summary>
    private static string FreeName(string path, string to)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        var name = Path.GetFileNameWithoutExtension(path);
        var target = Path.Combine(dir, $"{name}.{to}");
        // For clip.mov to mp4, the candidates are clip.mp4, then clip (2).mp4, clip (3).mp4 and so
        // on, until one does not exist.
        for (var n = 2; File.Exists(target); n++) target = Path.Combine(dir, $"{name} ({n}).{to}");
        return target;
    }
}
