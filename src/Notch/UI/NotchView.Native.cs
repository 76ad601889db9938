/*
 * Partial NotchView holding the view's platform helpers: converting an image stream to
 * size-limited PNG bytes, toggling the Bluetooth radio, gating actions behind Windows Hello, and
 * the Win32 declarations with their structs. ToggleBluetoothAsync records the result in
 * _bluetoothOn, then refreshes the Bluetooth tile through the Action stored in its DataContext.
 * ConfirmWithHelloAsync keeps _otpUnlockedUntil between calls, so one successful check lets later
 * calls pass without a prompt until the deadline.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Notch.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Devices.Radios;
using Windows.Graphics.Imaging;
using Windows.Security.Credentials.UI;
using Windows.Storage.Streams;

namespace Notch.UI;

public sealed partial class NotchView : UserControl
{
    // Größer als das wird ein PNG nicht weitergereicht.
    private const ulong MaxPngBytes = 30UL * 1024 * 1024;

    // So lange gilt eine Windows-Hello-Bestätigung, bevor erneut gefragt wird (15 Minuten).
    private const long HelloUnlockMs = 15L * 60 * 1000;

    /// <summary>
    /// Liest ein Bild aus dem Stream und gibt es als PNG-Bytes zurück; null, wenn das
    /// PNG größer als <see cref="MaxPngBytes"/> ausfällt.
    /// </summary>
    private static async Task<byte[]?> ToPngBytesAsync(IRandomAccessStream source)
    {
        // Decoding to Bgra8 premultiplied and re-encoding turns any format the decoder reads into
        // PNG.
        var decoder = await BitmapDecoder.CreateAsync(source);
        using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        using var png = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, png);
        encoder.SetSoftwareBitmap(bitmap);
        await encoder.FlushAsync();
        // The limit applies only after the full encode: 30 MiB is 31,457,280 bytes, and anything
        // larger yields null instead of an exception.
        if (png.Size > MaxPngBytes) return null;

        var bytes = new byte[png.Size];
        // The encoder leaves the position at the end; without rewinding, ReadExactlyAsync would
        // hit end of stream and throw.
        png.Seek(0);
        await png.AsStreamForRead().ReadExactlyAsync(bytes);
        return bytes;
    }

    /// <summary>Schaltet das Bluetooth-Funkmodul um und frischt die Bluetooth-Kachel auf.</summary>
    private async Task ToggleBluetoothAsync()
    {
        try
        {
            // A denied request ends with only the error sound and no toast.
            if (await Radio.RequestAccessAsync() != RadioAccessStatus.Allowed)
            {
                Sounds.Play(Sfx.Error);
                return;
            }

            var radios = await Radio.GetRadiosAsync();
            // If several radios report Bluetooth, the first one is used.
            var radio = radios.FirstOrDefault(r => r.Kind == RadioKind.Bluetooth);
            if (radio == null)
            {
                Toast("Kein Bluetooth", "Dieser PC hat kein Bluetooth-Funkmodul.", Mood.Idle, 2400);
                return;
            }

            // Any state other than On, such as Off or Disabled, results in a request for On.
            bool turnOn = radio.State != RadioState.On;
            var status = await radio.SetStateAsync(turnOn ? RadioState.On : RadioState.Off);
            // When the change is not Allowed, the radio's actual state is read back instead of
            // assuming the toggle worked.
            _bluetoothOn = status == RadioAccessStatus.Allowed ? turnOn : radio.State == RadioState.On;
            Sounds.Play(Sfx.Toggle);
            (TileOf("bluetooth")?.DataContext as Action)?.Invoke();
        }
        catch (Exception ex)
        {
            // A failure at any step is logged and signalled by sound only.
            Log.Warn("Bluetooth umschalten: " + ex.Message);
            Sounds.Play(Sfx.Error);
        }
    }

    /// <summary>
    /// Lässt eine Aktion per Windows Hello bestätigen. Eine erfolgreiche Bestätigung
    /// hält <see cref="HelloUnlockMs"/> lang vor.
    /// </summary>
    private async Task<bool> ConfirmWithHelloAsync(string reason)
    {
        // TickCount64 counts milliseconds since boot, so the unlock window does not depend on the
        // wall clock.
        if (Environment.TickCount64 < _otpUnlockedUntil) return true;

        try
        {
            if (await UserConsentVerifier.CheckAvailabilityAsync() != UserConsentVerifierAvailability.Available)
            {
                Sounds.Play(Sfx.Error);
                Toast("Windows Hello fehlt", "Richte in den Windows-Einstellungen eine PIN oder Windows Hello ein.", Mood.Sad, 4000);
                return false;
            }

            var result = await UserConsentVerifierInterop.RequestVerificationForWindowAsync(_win.Hwnd, reason);
            if (result != UserConsentVerificationResult.Verified)
            {
                // Cancelled or failed checks are only logged, with no sound or toast.
                Log.Info($"2FA: Windows Hello {result}");
                return false;
            }

            // Example: success at tick 1,000,000 sets the deadline to 1,900,000, so calls before
            // then skip the prompt.
            _otpUnlockedUntil = Environment.TickCount64 + HelloUnlockMs;
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("Windows Hello: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Low and high 32-bit halves of a Win32 FILETIME; the full value is (Hi &lt;&lt; 32) | Lo in
    /// 100-ns units.
    /// </summary>
    private struct FILETIME64
    {
        public uint Lo, Hi;
    }

    private struct LASTINPUTINFO
    {
        public uint cbSize;
        /// <summary>
        /// Tick count of the last input; the caller must set cbSize before calling
        /// GetLastInputInfo.
        /// </summary>
        public uint dwTime;
    }

    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint MemoryLoad;   // belegter Arbeitsspeicher in Prozent
        public ulong total;
        public ulong avail;
        public ulong totalPage;
        public ulong availPage;
        public ulong totalVirtual;
        public ulong availVirtual;
        public ulong availExtended;
    }

    // Win32-Aufrufe, die die Ansicht direkt benutzt (Seitenleiste, Wachbleiben, Farbpipette, Tests).
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out FILETIME64 idle, out FILETIME64 kernel, out FILETIME64 user);

    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "GlobalMemoryStatusEx")]
    private static extern bool GlobalMemoryStatusExNative(ref MEMORYSTATUSEX status);

    /// <summary>
    /// Sets dwLength to the marshalled size, 64 bytes (two uints plus seven ulongs), which the
    /// native call requires.
    /// </summary>
    private static bool GlobalMemoryStatusEx(out MEMORYSTATUSEX status)
    {
        status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        return GlobalMemoryStatusExNative(ref status);
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

    /// <summary>
    /// Returns the previous execution state, or 0 on failure.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint hwnd);

    /// <summary>
    /// Returns a COLORREF laid out as 0x00BBGGRR; a DC from GetDC must be handed back with
    /// ReleaseDC.
    /// </summary>
    [DllImport("gdi32.dll")]
    private static extern uint GetPixel(nint hdc, int x, int y);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hwnd, nint hdc);

    /// <summary>
    /// A null className matches windows of any class.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindow(string? className, string windowName);
}
