/*
 * Hands one byte that was already read from a stream back as the first byte of the next read, then
 * passes every later read and all writes straight to the wrapped stream. The synchronous and both
 * asynchronous read paths share one flag, so whichever read comes first returns the byte and no
 * path returns it again.
 */
namespace Notch.Transfer;

/// <summary>
/// Gibt ein schon gelesenes Byte (die TLS-Erkennung) vor dem Rest des Datenstroms wieder aus;
/// Schreiben geht unverändert durch.
/// </summary>
internal sealed class PrefixedStream(Stream inner, byte first) : Stream
{
    /// <summary>
    /// Set by the first non-empty read. Until then the stored byte is still owed to the reader.
    /// </summary>
    private bool _replayed;

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => inner.CanWrite;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (count == 0) return 0;
        // The replayed byte comes back alone as a one-byte read, even when count is larger.
        // Callers that keep reading then get the inner stream's data. A zero-count read returns
        // above without touching the flag, so the byte is not lost.
        if (!_replayed) { _replayed = true; buffer[offset] = first; return 1; }
        return inner.Read(buffer, offset, count);
    }

    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        if (buffer.Length == 0) return ValueTask.FromResult(0);
        if (!_replayed) { _replayed = true; buffer.Span[0] = first; return ValueTask.FromResult(1); }
        return inner.ReadAsync(buffer, ct);
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
        => ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

    public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default) => inner.WriteAsync(buffer, ct);
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) => inner.WriteAsync(buffer, offset, count, ct);
    public override void Flush() => inner.Flush();
    public override Task FlushAsync(CancellationToken ct) => inner.FlushAsync(ct);
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        // Disposing the wrapper also disposes the inner stream, so the wrapper owns it.
        if (disposing) inner.Dispose();
        base.Dispose(disposing);
    }
}
