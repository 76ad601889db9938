// Stellvertreter für Win2D (NuGet-Paket Microsoft.Graphics.Win2D, Namespace Microsoft.Graphics.Canvas), das hier
// keine Registry anbietet; auf Windows wird das echte Paket referenziert (siehe src/Notch.csproj).
// Nur was Notch aufruft: ein Gerät, ein Bild im Speicher, das Clear füllt und SaveAsync als PNG schreibt.
// Text rastert der Stellvertreter nicht (dafür braucht es DirectWrite): DrawText lässt das Bild, wie es ist.
using System.IO.Compression;
using System.Numerics;
using Microsoft.Graphics.Canvas.Text;
using Windows.UI;

namespace Microsoft.Graphics.Canvas;

/// <summary>Was Ressourcen erzeugen kann (Gerät, Zeichenfläche).</summary>
public interface ICanvasResourceCreator { }

/// <summary>Die Bildformate, in die SaveAsync schreibt.</summary>
public enum CanvasBitmapFileFormat { Auto, Bmp, Png, Jpeg, Tiff, Gif, JpegXR }

/// <summary>Das geteilte Zeichengerät.</summary>
public sealed class CanvasDevice : ICanvasResourceCreator, IDisposable
{
    private static readonly CanvasDevice s_shared = new();

    public static CanvasDevice GetSharedDevice() => s_shared;

    public void Dispose() { }
}

/// <summary>Ein Bild im Speicher (BGRA, 8 Bit je Kanal), in das eine Zeichensitzung malt.</summary>
public sealed class CanvasRenderTarget : ICanvasResourceCreator, IDisposable
{
    internal readonly int Width, Height;
    internal readonly byte[] Pixels;

    public CanvasRenderTarget(ICanvasResourceCreator resourceCreator, float width, float height, float dpi)
    {
        // Größen in DIP, Pixel nach dpi (96 = 1:1), wie beim echten Win2D.
        Width = Math.Max(1, (int)MathF.Ceiling(width * dpi / 96));
        Height = Math.Max(1, (int)MathF.Ceiling(height * dpi / 96));
        Pixels = new byte[Width * Height * 4];
    }

    public CanvasDrawingSession CreateDrawingSession() => new(this);

    public Task SaveAsync(string fileName, CanvasBitmapFileFormat fileFormat)
    {
        if (fileFormat is not (CanvasBitmapFileFormat.Png or CanvasBitmapFileFormat.Auto))
            throw new NotSupportedException("Win2D-Stellvertreter speichert nur PNG");
        File.WriteAllBytes(fileName, Png());
        return Task.CompletedTask;
    }

    // PNG: Signatur, IHDR (RGBA 8 Bit), IDAT (zlib, Filter 0 je Zeile), IEND.
    private byte[] Png()
    {
        var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Optimal, leaveOpen: true))
            for (int y = 0; y < Height; y++)
            {
                z.WriteByte(0);
                for (int x = 0; x < Width; x++)
                {
                    int i = (y * Width + x) * 4;
                    z.Write([Pixels[i + 2], Pixels[i + 1], Pixels[i], Pixels[i + 3]]);
                }
            }
        var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
        var head = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(head, Width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(head.AsSpan(4), Height);
        head[8] = 8; head[9] = 6;
        Chunk(png, "IHDR", head);
        Chunk(png, "IDAT", raw.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var buf = new byte[data.Length + 12];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(buf, data.Length);
        System.Text.Encoding.ASCII.GetBytes(type, buf.AsSpan(4));
        data.CopyTo(buf, 8);
        uint crc = 0xFFFFFFFF;
        foreach (var b in buf.AsSpan(4, data.Length + 4))
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
        }
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(data.Length + 8), ~crc);
        s.Write(buf);
    }

    public void Dispose() { }
}

/// <summary>Zeichensitzung auf einem <see cref="CanvasRenderTarget"/>.</summary>
public sealed class CanvasDrawingSession : IDisposable
{
    private readonly CanvasRenderTarget _target;

    internal CanvasDrawingSession(CanvasRenderTarget target) => _target = target;

    public void Clear(Color color)
    {
        var p = _target.Pixels;
        for (int i = 0; i < p.Length; i += 4) { p[i] = color.B; p[i + 1] = color.G; p[i + 2] = color.R; p[i + 3] = color.A; }
    }

    /// <summary>Text rastert nur das echte Win2D (DirectWrite); hier bleibt das Bild unverändert.</summary>
    public void DrawText(string text, float x, float y, Color color, CanvasTextFormat format) { }

    public void Dispose() { }
}
