/*
 * A one-second timer refreshes the live tiles while the start or dashboard page is expanded. On
 * any other page or state, the first tick stops it and removes all tiles.
 */
using System.Net.Http;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Notch.Core;
using Notch.Media;
using Notch.Native;
using Notch.Shell;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Notch.UI;

public sealed partial class NotchView : UserControl
{
    void StartDashboardTimer()
    {
        // The timer is created once and reused. Removing the handler before adding it keeps
        // exactly one subscription, however often the timer is started.
        _dashboardTimer ??= _ui.CreateTimer();
        _dashboardTimer.Interval = TimeSpan.FromSeconds(1);
        _dashboardTimer.Tick -= DashboardTick;
        _dashboardTimer.Tick += DashboardTick;
        _dashboardTimer.Start();
    }

    /// <summary>Nur die Kacheln aktualisieren, deren Werte laufend ändern (Netz, Timer,
    /// Helligkeit) – alle anderen nur beim Öffnen.</summary>
    void DashboardTick(DispatcherQueueTimer t, object? o)
    {
        if (_page is not (Page.Start or Page.Dashboard) || _state != NotchState.Expanded)
        {
            StopDashboard();
            return;
        }
        // The start page is redrawn completely on each tick. On both pages, only the net, timer
        // and brightness tiles refresh.
        if (_page == Page.Start) RenderNow();
        foreach (var (p, button) in _tiles)
            if (p.Id is "net" or "timer" or "brightness"
                && button.DataContext is Action refresh) refresh();
    }

    void StopDashboard()
    {
        _dashboardTimer?.Stop();
        // When the tiles are already gone, the method only stops the timer. This makes repeated
        // calls cheap.
        if (_tiles.Count == 0) return;
        _tiles.Clear();
        DashboardContent.Children.Clear();
        StartFavs.Children.Clear();
    }

}
