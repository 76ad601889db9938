namespace Notch.Core;

using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using ZXing;

/// <summary>Liest einen QR-Code aus einem Bild (ZXing im Prozess, nichts verlässt den PC).</summary>
internal static class QrScanner
{
    /// <summary>Der Text des QR-Codes; null, wenn keiner zu finden ist.</summary>
    public static string? Decode(SoftwareBitmap bitmap)
    {
        // Eine umgewandelte Kopie gehört uns und wird am Ende freigegeben.
        using var converted = bitmap.BitmapPixelFormat != BitmapPixelFormat.Bgra8 ? SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8) : null;
        // From here on the pixels are always Bgra8, which is what BGRA32 below expects.
        bitmap = converted ?? bitmap;
        // Four bytes per pixel: 640 × 480 gives 1,228,800 bytes.
        var pixels = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];
        bitmap.CopyToBuffer(pixels.AsBuffer());
        var reader = new BarcodeReaderGeneric
        {
            AutoRotate = true,
            Options = { TryHarder = true, PossibleFormats = [BarcodeFormat.QR_CODE] }
        };
        var source = new RGBLuminanceSource(pixels, bitmap.PixelWidth, bitmap.PixelHeight, RGBLuminanceSource.BitmapFormat.BGRA32);
        // Null when no QR code was found.
        return reader.Decode(source)?.Text;
    }
}
