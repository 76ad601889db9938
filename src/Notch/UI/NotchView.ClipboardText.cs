/*
 * Reads clipboard data of a given format as text, returning strings and URIs as they are and
 * otherwise decoding the raw byte stream as UTF-16.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Streams;
using WinRT;
namespace Notch.UI;

public sealed partial class NotchView : global::Microsoft.UI.Xaml.Controls.UserControl, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    private static async Task<string> ReadClipboardTextAsync(DataPackageView view, string format)
    {
        object data = await view.GetDataAsync(format);
        if (data is string text)
        {
            return text;
        }
        // OriginalString keeps the URI text as it was given, not a normalized form.
        if (data is Uri uri)
        {
            return uri.OriginalString;
        }
        using Stream source = data.As<IRandomAccessStream>().AsStreamForRead();
        using MemoryStream buffer = new MemoryStream();
        await source.CopyToAsync(buffer);
        // Stripping NULs and carriage returns turns a payload like "a\r\n\0" into "a\n".
        return Encoding.Unicode.GetString(buffer.ToArray()).Replace("\0", "")
            .Replace("\r", "");
    }
}
