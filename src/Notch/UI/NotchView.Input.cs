/*
 * Handles direct input on the notch. This covers finishing or cancelling the password step of
 * saving a login, the audio mixer flyout with output devices and per-app volume, and pressing,
 * holding and hovering over the blob. Both endings of the login step reset the _loginSave fields,
 * hide the password box and release window input, whether or not anything is stored. The mixer
 * flyout is built once and refilled each time it opens or the output changes. Presses share
 * _holdTimer, _pressOnBlob, _hugging and _hugGeneration, so a long hold becomes a hug and a short
 * press a poke.
 */
using System.Collections.Generic;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Notch.Core;
using Notch.Media;
using Windows.System;
using Windows.UI;
namespace Notch.UI;

public sealed partial class NotchView
{
    // ─────────────────────────────────────────────────────────
    // Login speichern: Schritt Passwort
    // ─────────────────────────────────────────────────────────
    private void OnPassKey(object sender, KeyRoutedEventArgs e)
    {
        // Escape cancels the whole save; keys other than Escape and Enter pass through unhandled.
        if (e.Key == VirtualKey.Escape)
        {
            e.Handled = true;
            CancelLoginSave();
            return;
        }
        if (e.Key != VirtualKey.Enter) return;
        e.Handled = true;

        // The values are read before the state is cleared; a missing app name falls back to Login,
        // and a blank user is stored as null.
        string password = AskPass.Password;
        string app = _loginSaveApp ?? "Login";
        string? user = string.IsNullOrWhiteSpace(_loginSaveUser) ? null : _loginSaveUser;
        // The flow is reset and the password box emptied before saving, so the entered text does
        // not stay in the box on either path.
        _loginSaveStep = -1;
        _loginSaveApp = null;
        _loginSaveUser = null;
        AskPass.Visibility = Visibility.Collapsed;
        AskPass.Password = "";
        ActivityText.Visibility = Visibility.Visible;
        _win.EndInput();
        _inputOpen = false;
        // An empty password stores nothing and just ends the activity.
        if (password.Length == 0)
        {
            EndActivity();
            return;
        }
        _vault.AddOrUpdate(app, user, password, null);
        Sounds.Play(Sfx.Success);
        _blob.Celebrate(Color.FromArgb(255, 48, 209, 88));
        // The app name is cut to 60 characters for the toast.
        Toast("Login gespeichert", Truncate(app, 60) + " · verschlüsselt", Mood.Happy, 2600);
    }

    private void CancelLoginSave()
    {
        _loginSaveStep = -1;
        _loginSaveApp = null;
        _loginSaveUser = null;
        AskPass.Visibility = Visibility.Collapsed;
        // Both the text box and the password box are hidden and cleared, and the usual placeholder
        // is restored, so no step of the flow stays visible.
        AskBox.Visibility = Visibility.Collapsed;
        AskPass.Password = "";
        AskBox.Text = "";
        AskBox.PlaceholderText = "Merk dir …, Timer 10 min, um 18 Uhr Mama anrufen";
        ActivityText.Visibility = Visibility.Visible;
        _win.EndInput();
        _inputOpen = false;
        EndActivity();
    }

    internal void SaveLoginManually(string? app = null)
    {
        // The name falls back from the argument to the foreground app, then to the literal Login.
        BeginLoginSave(app ?? ActiveAppName() ?? "Login");
    }

    private string? ActiveAppName()
    {
        // Any exception from the context lookup counts as no app name, so the caller's fallback
        // applies.
        try { return _login.CurrentContext()?.App; }
        catch { return null; }
    }

    // ─────────────────────────────────────────────────────────
    // Lautstärkemixer: Ausgabegeräte und App-Lautstärken
    // ─────────────────────────────────────────────────────────
    private void OnOpenMixer(object s, RoutedEventArgs e) => OpenMixer(MixerButton);

    private void OpenMixer(FrameworkElement anchor)
    {
        Sounds.Play(Sfx.Tap);
        // The flyout and its dark, rounded presenter style are created only on first use and
        // reused afterwards.
        if (_mixer is null)
        {
            var presenter = new Style(typeof(FlyoutPresenter));
            presenter.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromArgb(255, 28, 28, 31))));
            presenter.Setters.Add(new Setter(Control.BorderBrushProperty, Application.Current.Resources["HairlineBrush"]));
            presenter.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(14)));
            presenter.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 10, 12, 12)));
            presenter.Setters.Add(new Setter(FrameworkElement.MaxWidthProperty, 360d));
            _mixer = new Flyout
            {
                Placement = FlyoutPlacementMode.Bottom,
                ShouldConstrainToRootBounds = false,
                FlyoutPresenterStyle = presenter,
            };
            // The notch stays pinned while the flyout is open; on close, if the notch is expanded
            // and the pointer is outside it (6f margin), the leave timer starts.
            _mixer.Opened += (_, _) => _pinned = true;
            _mixer.Closed += (_, _) =>
            {
                _pinned = false;
                if (!IsPointerInside(6f) && _state == NotchState.Expanded) _leaveTimer.Start();
            };
        }
        // The content is rebuilt on every open, so the device and app lists are current.
        _mixer.Content = MixerContent();
        _mixer.ShowAt(anchor);
    }

    private StackPanel MixerContent()
    {
        var panel = new StackPanel { Width = 320, Spacing = 2, RequestedTheme = ElementTheme.Dark };

        // Each section shows a hint row when its list is empty.
        List<AudioDevice> outputs = AudioMixer.Outputs();
        panel.Children.Add(MixerHeading("AUSGABE"));
        if (outputs.Count == 0) panel.Children.Add(MixerHint("Kein Wiedergabegerät gefunden."));
        foreach (AudioDevice device in outputs) panel.Children.Add(OutputRow(device));

        List<AudioApp> apps = AudioMixer.Apps();
        TextBlock appsHeading = MixerHeading("APPS");
        appsHeading.Margin = new Thickness(0, 12, 0, 4);
        panel.Children.Add(appsHeading);
        if (apps.Count == 0) panel.Children.Add(MixerHint("Gerade spielt keine App Ton."));
        foreach (AudioApp app in apps) panel.Children.Add(AppRow(app));

        Log.Info($"Mixer: {outputs.Count} Ausgaben, {apps.Count} Apps");
        return panel;
    }

    private static TextBlock MixerHeading(string text) => new()
    {
        Text = text,
        Style = (Style)Application.Current.Resources["Caption"],
        FontWeight = FontWeights.SemiBold,
        Foreground = (Brush)Application.Current.Resources["InkTertiaryBrush"],
        Margin = new Thickness(0, 0, 0, 4),
        CharacterSpacing = 40,
    };

    private static TextBlock MixerHint(string text) => new()
    {
        Text = text,
        Style = (Style)Application.Current.Resources["Body"],
        FontSize = 12.5,
        Margin = new Thickness(0, 2, 0, 2),
    };

    private Button OutputRow(AudioDevice d)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The check mark is always added but hidden through opacity on non-default devices, so
        // every name starts at the same spot after the 16-wide column.
        var check = new FontIcon
        {
            Glyph = "\uE73E",
            FontSize = 12,
            Opacity = d.IsDefault ? 1 : 0,
            Foreground = (Brush)Application.Current.Resources["SuccessBrush"],
        };
        var name = new TextBlock
        {
            Text = d.Name,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)Application.Current.Resources[d.IsDefault ? "InkPrimaryBrush" : "InkSecondaryBrush"],
        };
        Grid.SetColumn(name, 1);
        grid.Children.Add(check);
        grid.Children.Add(name);

        var button = new Button
        {
            Content = grid,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 6, 8, 6),
            CornerRadius = new CornerRadius(8),
        };
        ToolTipService.SetToolTip(button, d.Name);
        // The accessible name states the current output, or the switch that clicking performs.
        AutomationProperties.SetName(button, d.IsDefault ? d.Name + ", aktuelle Ausgabe" : "Ausgabe auf " + d.Name + " wechseln");
        button.Click += (_, _) =>
        {
            // Clicking the current default does nothing; on success the flyout content is rebuilt
            // so the check mark moves to the new device.
            if (d.IsDefault) return;
            if (!AudioMixer.SetDefaultOutput(d.Id))
            {
                Sounds.Play(Sfx.Error);
                Toast("Nicht gewechselt", "Windows hat das Gerät nicht übernommen.", Mood.Sad, 2400);
                return;
            }
            Log.Info("Ausgabe: " + d.Name);
            Sounds.Play(Sfx.Tick);
            if (_mixer is not null) _mixer.Content = MixerContent();
        };
        return button;
    }

    private Grid AppRow(AudioApp a)
    {
        // AppRowState keeps the app and its controls together for the row's event handlers.
        var row = new AppRowState { App = a };
        var grid = new Grid { ColumnSpacing = 8, Padding = new Thickness(8, 0, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var name = new TextBlock
        {
            Text = a.Name,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)Application.Current.Resources["InkPrimaryBrush"],
        };
        ToolTipService.SetToolTip(name, a.Name);

        // Volume is 0–1 and is shown as a rounded percent, so 0.734 becomes 73. Value is set in
        // the initializer before ValueChanged is attached, so building the row sends no volume
        // change.
        row.Slider = new Slider
        {
            Minimum = 0,
            Maximum = 100,
            StepFrequency = 1,
            SmallChange = 2,
            LargeChange = 10,
            Value = System.Math.Round(a.Volume * 100f),
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(row.Slider, "Lautstärke " + a.Name);
        row.Slider.ValueChanged += row.OnSliderChanged;

        // The mute flag comes from the app before the first glyph is drawn.
        row.Muted = a.Muted;
        row.Mute = new Button { Style = (Style)Application.Current.Resources["IconButton"], FontSize = 13 };
        row.UpdateMuteGlyph();
        row.Mute.Click += row.OnMuteClicked;

        Grid.SetColumn(row.Slider, 1);
        Grid.SetColumn(row.Mute, 2);
        grid.Children.Add(name);
        grid.Children.Add(row.Slider);
        grid.Children.Add(row.Mute);
        return grid;
    }

    private sealed partial class AppRowState
    {
        /// <summary>
        /// These are filled in by AppRow right after construction; the null! initialisers rely on
        /// that.
        /// </summary>
        public AudioApp App = null!;
        public Slider Slider = null!;
        public bool Muted;
        public Button Mute = null!;

        /// <summary>
        /// The slider percent is scaled back to 0–1, so 73 sends 0.73.
        /// </summary>
        public void OnSliderChanged(object sender, RangeBaseValueChangedEventArgs e) =>
            AudioMixer.SetAppVolume(App.Pid, (float)(e.NewValue / 100));

        public void OnMuteClicked(object sender, RoutedEventArgs e)
        {
            // The local flag is flipped and sent without reading the app's state back.
            Muted = !Muted;
            AudioMixer.SetAppMute(App.Pid, Muted);
            Sounds.Play(Sfx.Tick);
            UpdateMuteGlyph();
        }

        public void UpdateMuteGlyph()
        {
            // The label names what a click will do: Ton an while muted, Stumm otherwise.
            Mute.Content = Muted ? "\uE74F" : "\uE767";
            AutomationProperties.SetName(Mute, (Muted ? "Ton an: " : "Stumm: ") + App.Name);
        }
    }

    // ─────────────────────────────────────────────────────────
    // Mochi gedrückt halten (Umarmung) und antippen
    // ─────────────────────────────────────────────────────────
    private void BeginBlobPress()
    {
        // Stop before Start restarts the 450 ms countdown for this press.
        _pressOnBlob = true;
        _holdTimer.Stop();
        _holdTimer.Start();
    }

    private void OnHold()
    {
        // A tick that arrives after the press was released is ignored.
        if (!_pressOnBlob) return;
        _hugging = true;
        // The generation counter lets a delayed cleanup tell whether a newer hug has started.
        _hugGeneration++;
        _blob.SetMood(Mood.Happy);
        _blob.Blush(true);
        _blob.Hearts(5);
        Sounds.Play(Sfx.Poke);
    }

    private void OnRootReleased(PointerRoutedEventArgs e)
    {
        // The release is marked handled only when it ended a press on the blob.
        if (ReleaseBlobPress()) e.Handled = true;
    }

    private bool ReleaseBlobPress()
    {
        if (!_pressOnBlob) return false;
        _pressOnBlob = false;
        _holdTimer.Stop();
        // A release after the hold fired ends a hug; any earlier release is a short press and
        // pokes.
        if (_hugging)
        {
            _hugging = false;
            int hug = _hugGeneration;
            _ui.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, async () =>
            {
                await System.Threading.Tasks.Task.Delay(1400);
                // After 1.4 s the blush clears unless another hug started in between; mood falls
                // back to Idle only if it is still Happy, so a mood set meanwhile is kept.
                if (hug != _hugGeneration) return;
                _blob.Blush(false);
                if (_blob.Mood == Mood.Happy) _blob.SetMood(Mood.Idle);
            });
        }
        else
        {
            _blob.Poke();
            Sounds.Play(Sfx.Poke);
        }
        return true;
    }

    private void PetTick(bool over)
    {
        long now = System.Environment.TickCount64;
        if (!over)
        {
            // Leaving resets the hover timing; the blush stays while a hug is in progress.
            if (_petSince != 0)
            {
                _petSince = 0;
                if (!_hugging) _blob.Blush(false);
            }
            return;
        }
        if (_petSince == 0) _petSince = now;
        // Hovering longer than 1.3 s shows hearts, at most once every 2.6 s: entering at 0 ms
        // gives hearts on the first tick after 1300 ms, then again no sooner than 2600 ms later.
        if (now - _petSince > 1300 && now - _lastHearts > 2600)
        {
            _lastHearts = now;
            _blob.Blush(true);
            _blob.Hearts(3);
        }
    }
}
