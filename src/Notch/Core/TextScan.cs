/*
 * Turns an image, given as a file path or as raw bytes, into recognized text with the Windows OCR
 * engine. Both public overloads wrap their input in a random-access stream and pass it to the
 * private stream overload. That overload picks an engine, decodes and downscales the image, runs
 * recognition and joins the lines. Errors are logged and returned as null, and so is an image
 * without recognized text, so callers only check for null.
 */
namespace Notch.Core;

using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

// Lesbarer Text aus einem Bild per OCR — der Windows-eigene Textdienst, ohne
// zusätzliche Abhängigkeiten.
internal static class TextScan
{
    public static async Task<string?> RecognizeAsync(string path)
    {
        // Opening the file is inside the try, so a missing or locked path is logged and yields
        // null like any OCR error.
        try
        {
            using IRandomAccessStream stream = File.OpenRead(path).AsRandomAccessStream();
            // Awaiting inside the using keeps the stream open until recognition has finished.
            return await RecognizeAsync(stream);
        }
        catch (Exception ex) { Log.Warn("OCR: " + ex.Message); return null; }
    }

    public static async Task<string?> RecognizeAsync(byte[] image)
    {
        IRandomAccessStream stream = new MemoryStream(image).AsRandomAccessStream();
        // The finally disposes the stream only after the awaited recognition completes.
        try { return await RecognizeAsync(stream); }
        finally { stream.Dispose(); }
    }

    private static async Task<string?> RecognizeAsync(IRandomAccessStream stream)
    {
        try
        {
            // Prefers the user's profile languages, then falls back to the first installed
            // recognizer language, and is null if there is none.
            OcrEngine? engine = OcrEngine.TryCreateFromUserProfileLanguages()
                                ?? (OcrEngine.AvailableRecognizerLanguages.FirstOrDefault() is { } language
                                    ? OcrEngine.TryCreateFromLanguage(language) : null);
            if (engine == null)
            {
                Log.Warn("OCR: keine Erkennungssprache installiert");
                return null;
            }
            // der OCR-Motor verlangt ein skaliertes SoftwareBitmap; zu große Bilder verwirft er
            BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream);
            // The longest side is scaled down to the engine limit, and smaller images keep factor
            // 1, so nothing is enlarged; a long side twice the limit gives 0.5, halving both
            // sides.
            double factor = Math.Min(1.0, OcrEngine.MaxImageDimension / (double)Math.Max(decoder.PixelWidth, decoder.PixelHeight));
            var scale = new BitmapTransform
            {
                ScaledWidth = (uint)(decoder.PixelWidth * factor),
                ScaledHeight = (uint)(decoder.PixelHeight * factor),
                InterpolationMode = BitmapInterpolationMode.Fant
            };
            // EXIF orientation is applied, so rotated photos reach the engine upright.
            SoftwareBitmap bitmap = await decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, scale,
                ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
            try
            {
                OcrResult result = await engine.RecognizeAsync(bitmap);
                // Lines are joined with newlines and trimmed, and a result of only whitespace
                // becomes null.
                string text = string.Join("\n", result.Lines.Select(l => l.Text)).Trim();
                return text.Length == 0 ? null : text;
            }
            finally { bitmap.Dispose(); }
        }
        catch (Exception ex) { Log.Warn("OCR: " + ex.Message); return null; }
    }
}
