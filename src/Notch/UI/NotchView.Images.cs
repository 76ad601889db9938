/*
 * Loads images into Image controls and brings images into the chat from a file picker or the
 * clipboard. Thumbnail and preview loading catch and log every failure and leave the target's
 * current source in place. Picked files and pasted storage items go to AttachPathsAsync as paths.
 * Pasted bitmaps go through ChatLog.PrepareImageAsync to AddChatImage. The two async void handlers
 * catch exceptions themselves, because callers cannot observe them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Notch.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Notch.UI;

public sealed partial class NotchView : UserControl
{
    /// <summary>Lädt das Shell-Vorschaubild einer Datei oder eines Ordners in <paramref name="target"/>;
    /// ohne Vorschau bleibt das Symbol stehen.</summary>
    private async Task LoadThumbnailAsync(bool folder, string path, Image target)
    {
        try
        {
            // The 56 logical-pixel size is scaled to physical pixels, e.g. a scale of 1.5 gives
            // 84. It falls back to 1 while XamlRoot is null.
            uint size = (uint)Math.Ceiling(56d * (XamlRoot?.RasterizationScale ?? 1d));
            IStorageItemProperties item;
            // Folders and files both expose GetThumbnailAsync through IStorageItemProperties, so
            // one call path serves both.
            if (folder)
                item = await StorageFolder.GetFolderFromPathAsync(path);
            else
                item = await StorageFile.GetFileFromPathAsync(path);

            using (var thumb = await item.GetThumbnailAsync(ThumbnailMode.SingleItem, size, ThumbnailOptions.ResizeThumbnail))
            {
                // A null thumbnail means the shell has no preview, so the existing source stays.
                if (thumb is null)
                    return;
                var bmp = new BitmapImage();
                await bmp.SetSourceAsync(thumb);
                target.Source = bmp;
            }
        }
        catch (Exception ex)
        {
            Log.Info($"Ablage-Vorschau für {Path.GetFileName(path)} nicht verfügbar ({ex.GetType().Name}) – Symbol bleibt");
        }
    }

    /// <summary>Lädt eine Bilddatei verkleinert als Vorschau in <paramref name="target"/>.</summary>
    private static async Task LoadPreviewAsync(string path, Image target)
    {
        try
        {
            // Only the width is set, so the decoder keeps the aspect ratio, measured in logical
            // units.
            var bmp = new BitmapImage
            {
                DecodePixelWidth = 292,
                DecodePixelType = DecodePixelType.Logical,
            };
            // The file stream is disposed only after SetSourceAsync has finished reading it.
            using (var fs = File.OpenRead(path))
            {
                await bmp.SetSourceAsync(fs.AsRandomAccessStream());
                target.Source = bmp;
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Vorschau: " + ex.Message);
        }
    }

    /// <summary>Bilder über den Dateidialog auswählen, anhängen und den Chat öffnen.</summary>
    private async void PickImages()
    {
        Sounds.Play(Sfx.Tap);
        try
        {
            var picker = new FileOpenPicker { ViewMode = PickerViewMode.Thumbnail };
            foreach (string ext in s_imageExt)
                picker.FileTypeFilter.Add(ext);
            // In a desktop app the picker must be bound to the window handle before it can be
            // shown.
            InitializeWithWindow.Initialize(picker, _win.Hwnd);

            var files = await picker.PickMultipleFilesAsync();
            if (files.Count > 0)
                await AttachPathsAsync(files.Select(f => f.Path));
            // The chat opens even when the picker was cancelled and nothing was attached.
            OpenChat();
        }
        catch (Exception ex)
        {
            Log.Warn("Bild auswählen: " + ex.Message);
        }
    }

    /// <summary>Einfügen ins Chatfeld: Text bleibt beim Standardverhalten, Bilder und Dateien werden angehängt.</summary>
    private async void ChatBox_Paste(object sender, TextControlPasteEventArgs e)
    {
        try
        {
            var content = Clipboard.GetContent();
            // When text is present, Handled stays false and the box pastes normally, even if an
            // image is also on the clipboard.
            if (content.Contains(StandardDataFormats.Text))
                return;

            if (content.Contains(StandardDataFormats.Bitmap))
            {
                // Handled is set before the first await, while the paste event is still being
                // raised. Set later, it would no longer suppress the default paste.
                e.Handled = true;
                var reference = await content.GetBitmapAsync();
                using (var stream = await reference.OpenReadAsync())
                {
                    byte[] bytes = await ChatLog.PrepareImageAsync(stream);
                    AddChatImage(bytes);
                }
            }
            else if (content.Contains(StandardDataFormats.StorageItems))
            {
                e.Handled = true;
                var items = await content.GetStorageItemsAsync();
                // Storage items without a file-system path are dropped.
                await AttachPathsAsync(items.Select(i => i.Path).Where(p => !string.IsNullOrEmpty(p)));
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Bild einfügen: " + ex.Message);
        }
    }
}
