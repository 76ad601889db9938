/*
 * Adds to the NotchView partial class a private nested value type that bundles flags, a title, a
 * duration and an optional scored list into one immutable record.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Notch.Core;
using Notch.Media;
using Notch.Shell;
using Notch.Transfer;
using System.Collections.Generic;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.System;
using Windows.UI.Popups;
using RtBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;

namespace Notch.UI;

public sealed partial class NotchView : UserControl, Microsoft.UI.Xaml.Markup.IComponentConnector
{
    /// <summary>
    /// As a readonly record struct, instances cannot change after construction and compare field by
    /// field; Entries defaults to null when omitted, so readers must handle a null list as well as
    /// an empty one.
    /// </summary>
    readonly record struct MediaInfo(bool Found, string Title, bool Video, double Duration, bool Drm, bool Login,
        IReadOnlyList<(int Id, string Label, double Score)>? Entries = null);
}
