/*
 * Gets an image either from the camera capture dialog or from a file picker tied to the owner
 * window, decodes a QR code from it through DecodeQrAsync, and passes the Totp.Parse result or an
 * error text to ReportOtpImport, which shows it in the status block. Any exception ends in the
 * same report path with a generic message.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.Media.Capture;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using ZXing;

namespace Notch.UI;

// 2FA-Übernahme: QR-Code aus Bild oder Kamera lesen (ZXing).
public sealed partial class NotchView
{
    // Holt ein Bild (Kamera oder Datei), liest den QR-Code und übernimmt ihn als 2FA-Eintrag.
    async Task ImportOtpQrAsync(bool camera, nint owner, TextBlock status)
    {
        try
        {
            StorageFile? file;
            if (camera)
            {
                // The dialog needs a WindowId, so the owner window handle is converted first.
                var capture = new CameraCaptureUI(Win32Interop.GetWindowIdFromWindow(owner));
                capture.PhotoSettings.Format = CameraCaptureUIPhotoFormat.Jpeg;
                file = await capture.CaptureFileAsync(CameraCaptureUIMode.Photo);
            }
            else
            {
                var picker = new FileOpenPicker { ViewMode = PickerViewMode.Thumbnail };
                foreach (var ext in s_imageExt) picker.FileTypeFilter.Add(ext);
                // A desktop app must bind the picker to a window handle or it cannot open.
                WinRT.Interop.InitializeWithWindow.Initialize(picker, owner);
                file = await picker.PickSingleFileAsync();
            }
            // A cancelled capture or pick returns silently without touching the status text.
            if (file is null) return;

            string? qr;
            // The stream is closed before the photo is deleted below.
            using (var stream = await file.OpenReadAsync())
                qr = await DecodeQrAsync(stream);

            // Kamerafotos sind nur Zwischendateien.
            if (camera)
            {
                // A failed delete is ignored so a QR code that was read is still reported.
                try { await file.DeleteAsync(StorageDeleteOption.PermanentDelete); }
                catch { }
            }

            // When no code was found, a null entry is passed together with a hint about holding
            // the phone closer and straighter.
            ReportOtpImport(qr is null ? null : Notch.Core.Totp.Parse(qr, ""), status,
                qr is null ? "Kein QR-Code erkannt – Handy näher und gerade halten." : null);
        }
        catch (Exception ex)
        {
            Notch.Core.Log.Warn("2FA einlesen: " + ex.Message);
            ReportOtpImport(null, status, "Einlesen hat nicht geklappt.");
        }
    }
}
