/*
 * Decodes an image file at the screen's physical pixel size, shows it in the activity thumbnail,
 * and logs errors instead of throwing.
 */
using System;
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using Notch.Core;

namespace Notch.UI;

public sealed partial class NotchView
{
    /// <summary>Lädt das Vorschaubild der Aktivität scharf für den Bildschirm und zeigt es an.</summary>
    async void LoadActivityThumb(string path)
    {
        try
        {
            // Without a XamlRoot the scale falls back to 1. For example, a height of 40 at scale
            // 1.5 decodes 60 pixels tall.
            double scale = XamlRoot?.RasterizationScale ?? 1d;
            var bmp = new BitmapImage
            {
                DecodePixelHeight = (int)Math.Ceiling(ActivityThumb.Height * scale),
                DecodePixelType = DecodePixelType.Physical,
            };
            using (var file = File.OpenRead(path))
            using (var stream = file.AsRandomAccessStream())
                await bmp.SetSourceAsync(stream);

            ActivityThumbImage.Source = bmp;
            ActivityThumb.Visibility = Visibility.Visible;
            Pop(ActivityThumb);
        }
        catch (Exception e)
        {
            // A failed open or decode leaves the thumbnail unchanged.
            Log.Warn("Vorschau: " + e.Message);
        }
    }
}
