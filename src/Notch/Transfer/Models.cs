namespace Notch.Transfer;

/// <summary>Ein im Netzwerk sichtbares Gerät – von Broadcast oder Kurzwahl entdeckt.</summary>
public sealed class Device
{
    public required string Fingerprint { get; init; }
    public string Alias { get; set; } = "";
    public string Ip { get; set; } = "";
    public int Port { get; set; } = LocalSendService.DefaultPort;
    public string Protocol { get; set; } = "https";
    public string? DeviceType { get; set; }
    public string? DeviceModel { get; set; }
    public DateTime LastSeen { get; set; } = DateTime.UtcNow;
    public bool IsMobile => DeviceType == "mobile";
    public string BaseUrl => $"{Protocol}://{(Ip.Contains(':') ? "[" + Ip + "]" : Ip)}:{Port}";
    public string Glyph => DeviceType switch
    {
        "mobile" => "\uE8EA",
        "web" => "\uE774",
        "headless" or "server" => "\uE968",
        _ when DeviceModel?.Contains("book", StringComparison.OrdinalIgnoreCase) == true
            || DeviceModel?.Contains("laptop", StringComparison.OrdinalIgnoreCase) == true => "\uE7F8",
        _ => "\uE977",
    };
}

/// <summary>Eine zum Senden gemerkte Datei.</summary>
public sealed record ShelfFile(string Path, string Name, long Size)
{
    public string SizeText => Format(Size);

    public static string Format(long b) =>
        b < 1024 ? $"{b} B" :
        b < 1024 * 1024 ? $"{b / 1024.0:0} KB" :
        b < 1024L * 1024 * 1024 ? $"{b / (1024.0 * 1024):0.#} MB" :
        $"{b / (1024.0 * 1024 * 1024):0.##} GB";
}

/// <summary>Einfache MIME-Zuordnung über die Dateiendung.</summary>
public static class Mime
{
    public static string Of(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".heic" => "image/heic",
        ".bmp" => "image/bmp",
        ".svg" => "image/svg+xml",
        ".mp4" => "video/mp4",
        ".mov" => "video/quicktime",
        ".mkv" => "video/x-matroska",
        ".webm" => "video/webm",
        ".mp3" => "audio/mpeg",
        ".wav" => "audio/wav",
        ".flac" => "audio/flac",
        ".m4a" => "audio/mp4",
        ".ogg" => "audio/ogg",
        ".pdf" => "application/pdf",
        ".zip" => "application/zip",
        ".apk" => "application/vnd.android.package-archive",
        ".txt" => "text/plain",
        ".html" => "text/html",
        ".json" => "application/json",
        ".doc" => "application/msword",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        _ => "application/octet-stream",
    };
}

/// <summary>Ein ausgehender Übertragungsauftrag.</summary>
public sealed class SendJob
{
    public required Device Target { get; init; }
    public required IReadOnlyList<ShelfFile> Files { get; init; }
    public long TotalBytes => Files.Sum(f => f.Size);
    public long Sent;
    public volatile SendStage Stage;
    public string? Error;
    public double Fraction => TotalBytes > 0
        ? Math.Clamp(Interlocked.Read(ref Sent) / (double)TotalBytes, 0, 1)
        : Stage == SendStage.Done ? 1 : 0;
    /// <summary>Bricht den Auftrag ab.</summary>
    public readonly CancellationTokenSource Cts = new();
}
