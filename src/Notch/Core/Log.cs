namespace Notch.Core;

/// <summary>
/// Glass-box logging. Every decision and failure lands here so that when something
/// misbehaves we can look at what actually happened instead of guessing.
/// %LOCALAPPDATA%\Notch\notch.log  — trimmed automatically.
/// </summary>
internal static class Log
{
    public static string Dir { get; } =
        Environment.GetEnvironmentVariable("NOTCH_DATA")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Notch");
    private static readonly string s_file = Path.Combine(Dir, "notch.log");
    private static readonly object s_lock = new();

    public static void Info(string msg) => Write("INFO", msg);
    public static void Warn(string msg) => Write("WARN", msg);
    public static void Error(string msg, Exception? ex = null) =>
        Write("ERR ", ex is null ? msg : $"{msg}: {ex}");

    private static void Write(string level, string msg)
    {
        try
        {
            // The lock only orders threads in this process, keeping the size check, move and
            // append together.
            lock (s_lock)
            {
                Directory.CreateDirectory(Dir);
                var fi = new FileInfo(s_file);
                // Rotates before appending once the file passes 1,000,000 bytes; the single .old
                // copy is overwritten, so disk use stays near 2 MB.
                if (fi.Exists && fi.Length > 1_000_000)
                    File.Move(s_file, s_file + ".old", overwrite: true);
                File.AppendAllText(s_file, $"{DateTime.Now:HH:mm:ss.fff} {level} {msg}{Environment.NewLine}");
            }
        }
        catch { /* logging must never take the notch down */ }
    }
}
