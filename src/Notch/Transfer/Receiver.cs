/*
 * Models the receiving side of a transfer in two steps: IncomingRequest describes the offered
 * files while the user has not yet agreed, and IncomingSession tracks an accepted transfer by its
 * id, mapping each file id to its metadata and token and counting progress.
 */
namespace Notch.Transfer;

/// <summary>Eine eingehende Übertragung, zustimmungspflichtig.</summary>
public sealed class IncomingRequest
{
    public required string SenderAlias { get; init; }
    public required string SenderFingerprint { get; init; }
    public string? SenderType { get; init; }
    public required IReadOnlyList<LsFile> Files { get; init; }
    public long TotalBytes => Files.Sum(f => f.Size);
    /// <summary>
    /// One file shows its own name, and several show a count, so three files give "3 Dateien".
    /// </summary>
    public string Summary => Files.Count == 1 ? Files[0].FileName : Files.Count + " Dateien";
}

/// <summary>Laufende Übertragung auf der Empfängerseite.</summary>
public sealed class IncomingSession
{
    public required string Id { get; init; }
    public required string SenderAlias { get; init; }
    public required string SenderIp { get; init; }
    /// <summary>fileId → Metadaten + akzeptierter Token.</summary>
    public required Dictionary<string, (LsFile File, string Token)> Files { get; init; }
    public long TotalBytes { get; init; }
    /// <summary>
    /// Received, Done and LastActivity are plain fields rather than properties, so they can be
    /// passed by ref, for example to Interlocked.
    /// </summary>
    public long Received;
    public int Done;
    public readonly List<string> Saved = [];
    public readonly CancellationTokenSource Cts = new();
    /// <summary>
    /// Starts at creation time, measured in milliseconds of Environment.TickCount64.
    /// </summary>
    public long LastActivity = Environment.TickCount64;
}
