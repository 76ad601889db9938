/*
 * Builds the notch's chat page and the authenticator cards of the settings window. A chat send
 * goes through SendChatAsync. It records the user turn with up to three pending images from
 * _chatPending. Image turns then go to AskWithImagesAsync, which tries vision first and falls back
 * to text recognition. Text turns go to ProcessTextAsync, which routes to intents, skills, the
 * assistant or parsed commands. Replies come back through ChatSay, which appends to the shared
 * _chat log and re-renders through RenderChat. BeginChatEdit and EndChatEdit bracket keyboard
 * input by pinning the notch and switching the window's input mode, with _chatEditing keeping them
 * from running twice.
 */
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Notch.Core;
using Notch.Voice;

namespace Notch.UI;

public sealed partial class NotchView : UserControl
{
    /// <summary>Eingabe eines Einrichtungs-Schlüssels (Base32) mit dem Namen des Dienstes.</summary>
    private Flyout KeyFlyout(TextBlock status)
    {
        var issuer = new TextBox { PlaceholderText = "Dienst, z. B. GitHub", Width = 260 };
        var secret = new TextBox { PlaceholderText = "Schlüssel", Width = 260 };
        var flyout = new Flyout();
        var add = SettingsWindow.Action("Übernehmen", () =>
        {
            List<OtpSeed>? seeds;
            // Totp.Parse throws FormatException on malformed text; that case is turned into null
            // seeds so ReportOtpImport shows the given error message in the status line.
            try { seeds = Totp.Parse(secret.Text, issuer.Text); }
            catch (FormatException) { seeds = null; }   // beschädigter Export-Text
            ReportOtpImport(seeds, status, "Das ist kein gültiger Schlüssel.");
            // Only the secret is cleared after each attempt, successful or not; the issuer text
            // stays for the next entry.
            secret.Text = "";
            flyout.Hide();
        }, true, true);
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(issuer);
        panel.Children.Add(secret);
        panel.Children.Add(add);
        flyout.Content = panel;
        return flyout;
    }

    /// <summary>
    /// Returns a group header, the import card, then one removable card per stored OTP entry, so
    /// the list reflects the vault at the moment it is built.
    /// </summary>
    private UIElement[] AuthenticatorCards()
    {
        var settingsWindow = _settingsWindow;
        // The owner handle is taken once, when the cards are built: the settings window's handle
        // if it is open, otherwise the notch window's handle. Both image imports receive this
        // handle.
        nint owner = settingsWindow != null ? WinRT.Interop.WindowNative.GetWindowHandle(settingsWindow) : _win.Hwnd;
        var status = new TextBlock { Style = Res.Style("SettingsDescription"), MaxWidth = 260, TextWrapping = TextWrapping.Wrap };
        var camera = SettingsWindow.Action("Mit Kamera", () => ImportOtpImageAsync(true, owner, status), true, true);
        var fromImage = SettingsWindow.Action("Aus Bild", () => ImportOtpImageAsync(false, owner, status), true, false);
        var key = new Button { Content = "Schlüssel", MinWidth = 120 };
        key.Flyout = KeyFlyout(status);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        buttons.Children.Add(camera);
        buttons.Children.Add(fromImage);
        buttons.Children.Add(key);
        var actions = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(buttons);
        actions.Children.Add(status);

        var cards = new List<UIElement>
        {
            SettingsWindow.Group("Authenticator"),
            SettingsWindow.Card("\uE8D7", "Konten einlesen",
                "Google Authenticator → Menü → „Konten übertragen“ → „Konten exportieren“, dann den QR-Code mit der Kamera aufnehmen. Oder den Einrichtungs-Schlüssel eines Dienstes eingeben. Auf Code-Seiten setzt Mochi den Code nach Windows Hello ein.",
                actions),
        };
        // Entries are sorted by label, case-insensitively under the current culture, so "github"
        // and "GitHub" sort together.
        foreach (var entry in _vault.Otp.OrderBy(o => o.Label, StringComparer.CurrentCultureIgnoreCase))
        {
            // The id is copied into a local so each remove callback deletes exactly its own entry.
            var id = entry.Id;
            cards.Add(SettingsWindow.Card("\uE72E", entry.Label,
                entry.Account.Length > 0 && entry.Account != entry.Label ? entry.Account : "2FA-Konto",
                SettingsWindow.Confirm("Entfernen", entry.Label + " aus der Notch entfernen? In deiner Authenticator-App bleibt es.", "Entfernen", () =>
                {
                    // After removing the entry, the settings window is refreshed so the list is
                    // rebuilt without the removed card.
                    _vault.RemoveOtp(id);
                    _settingsWindow?.Refresh();
                }, true)));
        }
        return cards.ToArray();
    }

    /// <summary>
    /// The extension, including its dot, is lowercased before the lookup, so a file ending in
    /// ".JPG" matches an entry ".jpg" in s_imageExt.
    /// </summary>
    private static bool IsImagePath(string path) =>
        ((ReadOnlySpan<string>)s_imageExt).Contains(Path.GetExtension(path).ToLowerInvariant());

    private void InitChat()
    {
        _chat = new ChatLog(_settings.ChatHistory);
        // Registered with handledEventsToo set to true, because the TextBox handles its own
        // pointer presses and an ordinary handler would not fire.
        ChatBox.AddHandler(PointerPressedEvent, new PointerEventHandler((_, _) => Safe(BeginChatEdit)), true);
        ChatBox.GotFocus += (_, _) => Safe(BeginChatEdit);
        ChatBox.KeyDown += (_, e) => Safe(() =>
        {
            // Escape ends editing and asks for a collapse; Enter sends. Both mark the key handled
            // so the TextBox does not process it.
            if (e.Key == Windows.System.VirtualKey.Escape) { e.Handled = true; EndChatEdit(collapse: true); }
            else if (e.Key == Windows.System.VirtualKey.Enter) { e.Handled = true; _ = SendChatAsync(); }
        });
        // When the window loses activation, editing ends without a forced collapse; the leave
        // timer then starts only if the pointer is not inside.
        _win.Activated += (_, e) => Safe(() => { if (e.WindowActivationState == WindowActivationState.Deactivated) EndChatEdit(collapse: false); });
        ChatBox.Paste += ChatBox_Paste;
        ChatAttach.Click += (_, _) => PickImages();
    }

    /// <summary>
    /// Attaches dropped or pasted files. Non-image paths are skipped. A file that fails to open or
    /// prepare is logged and skipped, and the remaining files are still tried.
    /// </summary>
    private async Task AttachPathsAsync(IEnumerable<string> paths)
    {
        foreach (var path in paths.Where(IsImagePath))
        {
            // The cap is checked before each file. With two images pending and three paths given,
            // only the first path is attached.
            if (_chatPending.Count >= 3) break;
            try
            {
                using var stream = File.OpenRead(path).AsRandomAccessStream();
                AddChatImage(await ChatLog.PrepareImageAsync(stream));
            }
            catch (Exception error)
            {
                Log.Warn("Bild anhängen: " + error.Message);
            }
        }
    }

    /// <summary>
    /// A null image, meaning preparation failed, or a full list of three only plays the error sound
    /// and adds nothing.
    /// </summary>
    private void AddChatImage(byte[]? image)
    {
        if (image == null || _chatPending.Count >= 3)
        {
            Sounds.Play(Sfx.Error);
            return;
        }
        _chatPending.Add(image);
        Sounds.Play(Sfx.Drop);
        // Integer division rounds the size down, e.g. 150000 bytes logs as 146 KB.
        Log.Info($"Chat: Bild angehängt ({image.Length / 1024} KB)");
        RenderChatAttachments();
    }

    /// <summary>
    /// Rebuilds every thumbnail tile from scratch, so it must run after any change to _chatPending.
    /// </summary>
    private void RenderChatAttachments()
    {
        ChatAttachments.Children.Clear();
        foreach (var img in _chatPending.ToList())
        {
            var thumb = new Image { Width = 52, Height = 52, Stretch = Stretch.UniformToFill };
            // The decode size of 104 is twice the 52-pixel tile.
            _ = ShowChatImageAsync(img, thumb, 104);
            var remove = new Button
            {
                Style = Res.Style("IconButton"),
                Width = 20,
                Height = 20,
                FontSize = 8,
                Content = "\uE711",
                Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 2, 0),
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(200, 0, 0, 0)),
            };
            AutomationProperties.SetName(remove, "Bild entfernen");
            remove.Click += (_, _) =>
            {
                // Removal finds this exact array by reference, then re-renders so the tiles and
                // the attach button match the new count.
                _chatPending.Remove(img);
                Sounds.Play(Sfx.Tap);
                RenderChatAttachments();
            };
            var tile = new Grid { CornerRadius = new CornerRadius(8) };
            tile.Children.Add(thumb);
            tile.Children.Add(remove);
            ChatAttachments.Children.Add(tile);
        }
        ChatAttachments.Visibility = _chatPending.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ChatAttach.IsEnabled = _chatPending.Count < 3;
        // Pending images hide the empty hint. It is shown again only by RenderChat.
        if (_chatPending.Count > 0) ChatEmpty.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Writes the image once to Notch\Chat\{id}.jpg under the temp folder and reuses the file on
    /// later opens. It then opens the file with the shell's default handler; any failure is only
    /// logged.
    /// </summary>
    private static void OpenChatImage(string id, byte[] img)
    {
        try
        {
            var path = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Notch", "Chat")).FullName, id + ".jpg");
            if (!File.Exists(path)) File.WriteAllBytes(path, img);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception error)
        {
            Log.Warn("Chatbild öffnen: " + error.Message);
        }
    }

    private async Task AskWithImagesAsync(string question, IReadOnlyList<byte[]> images)
    {
        // A vision-capable provider counts as sending images to the cloud, and this decides both
        // the one-time notice and the wording of the failure messages.
        bool cloud = Assistant.Providers().Any(p => p.VisionModel != null);
        if (cloud)
        {
            bool firstTime;
            // The tip check and the save happen under one lock on the settings, so the notice is
            // recorded only once even if two image turns overlap.
            lock (_settings)
            {
                firstTime = !_settings.TipsShown.Contains("chat-image-cloud");
                if (firstTime)
                {
                    _settings.TipsShown.Add("chat-image-cloud");
                    _settings.Save();
                }
            }
            if (firstTime)
                ChatSay("Kurzer Hinweis: Zum Ansehen schicke ich Bilder an deinen KI-Anbieter (z. B. Groq oder Gemini).");
        }

        // A non-null answer from the vision request ends the turn; null leads to the
        // text-recognition fallback below.
        var answer = await Assistant.AskAsync(question, _mem.FirstName, RunToolAsync, true, images);
        if (answer != null)
        {
            ChatSay(answer);
            return;
        }

        var texts = new List<string>();
        foreach (var image in images)
        {
            // Images where recognition finds nothing are left out, so texts can be shorter than
            // images.
            var text = await TextScan.RecognizeAsync(image);
            if (text != null) texts.Add(text);
        }
        var why = cloud ? "Dein KI-Anbieter hat gerade nicht geantwortet" : "Ohne KI-Schlüssel (Einstellungen → Mochi) kann ich Bilder nicht ansehen";
        if (texts.Count == 0)
        {
            ChatSay(why + " – und Text habe ich darauf keinen gefunden.");
            return;
        }
        // The recognised texts are joined with "---" separators and capped at 4000 characters
        // before being sent as plain text without images.
        var ocr = Truncate(string.Join("\n---\n", texts), 4000);
        var fallback = await Assistant.AskAsync(question + "\n\nAuf dem Bild steht dieser Text (per Texterkennung gelesen; das Bild selbst siehst du nicht):\n" + ocr,
            _mem.FirstName, RunToolAsync, true, null);
        // If the text-only request also fails, the reason is shown together with the recognised
        // text itself, capped further at 1500 characters.
        ChatSay(fallback == null ? why + ". Darauf steht aber:\n" + Truncate(ocr, 1500) : why + ", ich habe nur den Text darin gelesen. " + fallback);
    }

    private void OnTabChat(object s, RoutedEventArgs e) => SwitchPage(Page.Chat);

    private void OnChatSend(object s, RoutedEventArgs e) => _ = SendChatAsync();

    private void OnChatClear(object s, RoutedEventArgs e)
    {
        Sounds.Play(Sfx.Tap);
        // Clears the visible log and the assistant's conversation memory, so the next question
        // starts without earlier context.
        _chat.Clear();
        Assistant.Forget();
        RenderChat();
    }

    private void OpenChat()
    {
        // Refuses to open while a pending ask (_askTcs) or an enrollment is in progress.
        if (_askTcs != null || _enrolling) return;
        if (_sleeping) Wake(-1);
        _page = Page.Chat;
        // A collapsed notch is expanded to the chat page; an already expanded one only switches
        // pages.
        if (_state != NotchState.Expanded) Go(NotchState.Expanded, false);
        else ShowPage(Page.Chat, true);
        PlaceBlobForState(false);
        BeginChatEdit();
        Sounds.Play(Sfx.Open);
        MarkTip("input");
    }

    private void BeginChatEdit()
    {
        // The guard makes repeated calls, from pointer press and focus together, do the setup only
        // once.
        if (_chatEditing) return;
        _chatEditing = true;
        // Pinning and stopping the leave timer keep the notch open while the user types.
        _pinned = true;
        _leaveTimer.Stop();
        _win.BeginInput();
        ChatBox.Focus(FocusState.Programmatic);
    }

    private void EndChatEdit(bool collapse)
    {
        if (!_chatEditing) return;
        _chatEditing = false;
        _pinned = false;
        _win.EndInput();
        // The leave timer restarts only in the expanded state, and only when a collapse was asked
        // for or IsPointerInside(6f) is false.
        if (_state == NotchState.Expanded && (collapse || !IsPointerInside(6f)))
            _leaveTimer.Start();
    }

    private async Task SendChatAsync()
    {
        var text = ChatBox.Text.Trim();
        // Nothing happens with neither text nor images, or while a reply is still being produced.
        if ((text.Length == 0 && _chatPending.Count == 0) || _chatBusy) return;

        // The pending images are taken as a snapshot and cleared before any await, so the
        // attachment tray empties at once and new attachments belong to the next turn.
        var images = _chatPending.ToList();
        _chatPending.Clear();
        RenderChatAttachments();
        ChatBox.Text = "";
        // The user message is logged before the reply is awaited, so its bubble and the thinking
        // line show immediately.
        _chat.Add(true, text, images);
        _chatBusy = true;
        Sounds.Play(Sfx.Tap);
        RenderChat();
        _chatTurn = true;
        try
        {
            if (images.Count > 0)
                await AskWithImagesAsync(text.Length > 0 ? text : images.Count > 1 ? "Was siehst du auf diesen Bildern?" : "Was siehst du auf diesem Bild?", images);
            else
                await ProcessTextAsync(text, true);
        }
        catch (Exception error)
        {
            Log.Error("Chat", error);
            ChatSay("Da ist bei mir etwas schiefgelaufen. Versuch es bitte noch einmal.");
        }
        finally
        {
            _chatTurn = false;
            _chatBusy = false;
            RenderChat();
        }
    }

    private void ChatSay(string text)
    {
        _chat.Add(false, text, null);
        // Keeps the notch open for a reading time based on the reply text.
        HoldOpenFor(ReadingMs(text));
        Sounds.Play(Sfx.Receive);
        // If the chat page is not showing, the message is only stored and appears on the next
        // RenderChat.
        if (_page == Page.Chat && _state == NotchState.Expanded) RenderChat();
    }

    /// <summary>
    /// Matches a leading note phrase with an optional colon, e.g. "Merk dir: Milch kaufen" matches
    /// and is stripped to "Milch kaufen".
    /// </summary>
    [GeneratedRegex(@"^\s*(?:merk\s+dir|notier\w*|notiz|schreib\s+(?:dir\s+)?auf)\s*:?\s*", RegexOptions.IgnoreCase)]
    private static partial Regex ExplicitNoteRx();

    private Task ProcessTextAsync(string text, bool chat = false)
    {
        // A weather follow-up forces a weather intent before general intent resolution.
        var intent = IsWeatherFollowUp(text)
            ? new Intent(IntentKind.Weather, text, null, null, 0, null)
            : VoiceIntents.Resolve(text, DateTime.Now);
        if (intent.Kind == IntentKind.ColorPicker)
        {
            StartColorPicker();
            return Task.CompletedTask;
        }
        if (intent.Kind is IntentKind.OpenTwitch or IntentKind.SortFolder or IntentKind.UndoSort)
        {
            if (chat) ChatSay("Mach ich – schau kurz oben in die Notch.");
            // Window actions are started without awaiting, so the returned task completes before
            // they finish.
            RunWindowsActionAsync(intent);
            return Task.CompletedTask;
        }
        // Relies on enum order: every kind at or after FirstSkill is treated as a skill.
        if (intent.Kind >= IntentKind.FirstSkill)
            return TrySkillAsync(intent, "„" + Truncate(text, 120) + "“");
        // Outside the chat, a question goes to the assistant only if it ends with '?'.
        if (intent.Kind == IntentKind.Question && (chat || text.EndsWith('?')))
            return AskBrain(text);

        var command = CommandParser.Parse(text, DateTime.Now);
        if (chat && command.Kind == CommandKind.Note)
        {
            // In the chat, a note without an explicit note phrase is treated as conversation. With
            // the phrase, it is stripped, and an empty remainder prompts the user instead.
            if (!ExplicitNoteRx().IsMatch(text)) return AskBrain(text);
            command = command with { Text = ExplicitNoteRx().Replace(text, "").Trim() };
            if (command.Text.Length == 0)
            {
                ChatSay("Was soll ich mir merken?");
                return Task.CompletedTask;
            }
        }
        Handle(command);
        return Task.CompletedTask;
    }

    private void RenderChat()
    {
        ChatList.Children.Clear();
        foreach (var message in _chat.Items)
            ChatList.Children.Add(ChatBubble(message));
        // The thinking line appears only while busy and before any reply, i.e. when the log is
        // empty or its last message is the user's.
        if (_chatBusy && (_chat.Items.Count == 0 || _chat.Items[^1].FromUser))
        {
            ChatList.Children.Add(new TextBlock
            {
                Text = "Mochi denkt …",
                FontSize = 12.5,
                Margin = new Thickness(4, 0, 0, 0),
                Foreground = (Brush)Application.Current.Resources["InkSecondaryBrush"],
            });
        }
        ChatEmpty.Visibility = _chat.Items.Count == 0 && !_chatBusy ? Visibility.Visible : Visibility.Collapsed;
        ChatClear.IsEnabled = _chat.Items.Count > 0 && !_chatBusy;
        ChatSend.IsEnabled = !_chatBusy;
        // Scrolling to the bottom is queued at low priority and forces a layout first, so
        // ScrollableHeight includes the new bubbles.
        _ui.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            ChatScroll.UpdateLayout();
            ChatScroll.ChangeView(null, ChatScroll.ScrollableHeight, null, Motion.Reduced);
        });
    }

    private Border ChatBubble(ChatMessage m)
    {
        var bubble = TextBubble(m);
        var ids = m.Images;
        // Messages without images return the plain text bubble.
        if (ids == null || ids.Count <= 0) return bubble;

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = m.FromUser ? HorizontalAlignment.Right : HorizontalAlignment.Left,
        };
        foreach (var id in ids)
        {
            var image = new Image { Height = 96, MaxWidth = 180, Stretch = Stretch.Uniform };
            var button = new Button
            {
                Content = image,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(10),
                Background = Res.FillSubtle,
            };
            ToolTipService.SetToolTip(button, "Groß ansehen");
            AutomationProperties.SetName(button, "Angehängtes Bild groß ansehen");
            var img = _chat.Image(id);
            // Image data the log no longer has becomes a disabled placeholder button.
            if (img != null)
            {
                _ = ShowChatImageAsync(img, image, 192);
                button.Click += (_, _) => OpenChatImage(id, img);
            }
            else
            {
                button.Content = new TextBlock { Text = "Bild", Margin = new Thickness(10, 6, 10, 6), Foreground = Res.InkPrimary };
                button.IsEnabled = false;
            }
            row.Children.Add(button);
        }
        var stack = new StackPanel { Spacing = 4, HorizontalAlignment = row.HorizontalAlignment };
        stack.Children.Add(row);
        // The text bubble is added below the images only if the message has text, so image-only
        // turns show no empty bubble.
        if (m.Text.Length > 0) stack.Children.Add(bubble);
        return new Border { Child = stack, HorizontalAlignment = row.HorizontalAlignment };
    }
}
