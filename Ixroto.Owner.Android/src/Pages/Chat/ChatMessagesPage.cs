/*
 * Shows one chat thread and keeps it in step with the server by sequence number. lastSeq holds the
 * highest Seq already shown: every load asks only for messages after it, and AddMessage drops
 * anything at or below it, so repeated loads and sends never duplicate a bubble. The thread
 * arrives through ApplyQueryAttributes, which must run before OnAppearing; without it, loading,
 * sending and attaching all return without doing anything. After a send or upload, the returned
 * message is appended directly only when it is exactly the next Seq; otherwise the page reloads to
 * fill the gap. Errors are written to the status label above the composer instead of being thrown.
 */
using System.Net.Http.Json;
using Ixroto.Application.Chat;
using Microsoft.Maui.Media;

namespace Ixroto.Owner.Android.Pages.Chat;

/// <summary>
/// The messages of one thread, oldest first, with a line to write a new one and a button to send a
/// photo or a file (ChatAttachmentService). Tapping a message with an attachment downloads it and
/// hands it to the phone's viewer or player. Opening the thread marks what was shown as read.
/// </summary>
public sealed class ChatMessagesPage : ContentPage, IQueryAttributable
{
    private readonly ApiClient api;
    private readonly SessionState session;
    private readonly ChatAttachmentService attachments;
    private readonly VerticalStackLayout messagesHost = new() { Spacing = 8, Padding = 16 };
    private readonly ScrollView scroll;
    private readonly Entry messageEntry;
    private readonly Label statusLabel = UI.Muted(string.Empty);
    private ChatThreadDto? thread;
    /// <summary>
    /// Zero until the first message is added, so the first load asks for afterSeq=0.
    /// </summary>
    private long lastSeq;

    public ChatMessagesPage()
    {
        api = AppServices.Get<ApiClient>();
        session = AppServices.Get<SessionState>();
        attachments = AppServices.Get<ChatAttachmentService>();
        Title = "Чат";
        BackgroundColor = Theme.Background;
        Shell.SetTabBarIsVisible(this, false);

        messageEntry = UI.Entry("Сообщение", string.Empty);
        var send = UI.IconButton("\uE163", Colors.White, Theme.Primary, 48, 22);
        send.Clicked += async (_, _) => await SendAsync();
        var attach = UI.IconButton("\uE226", Theme.Primary, Theme.PrimarySoft, 48, 22);
        attach.Clicked += async (_, _) => await AttachAsync();
        var composer = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
            Padding = new Thickness(12, 8)
        };
        composer.Add(attach, 0, 0);
        composer.Add(UI.InputField("\uE0B7", messageEntry), 1, 0);
        composer.Add(send, 2, 0);

        scroll = new ScrollView { Content = messagesHost };
        var root = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) }
        };
        root.Add(scroll, 0, 0);
        root.Add(statusLabel, 0, 1);
        root.Add(composer, 0, 2);
        Content = root;
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // Only a ChatThreadDto under the "thread" key is taken. A missing key or another type
        // leaves the current thread and title as they were.
        if (query.TryGetValue("thread", out var value) && value is ChatThreadDto chosen)
        {
            thread = chosen;
            Title = chosen.Title;
        }
    }

    /// <summary>
    /// Runs on every appearance, but thanks to lastSeq a return to the page fetches only messages
    /// newer than those already shown.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (thread is null) return;
        try
        {
            // The query caps one request at 100 messages after lastSeq. Later ones are requested
            // by the next load, because lastSeq has moved on by then.
            var messages = await api.GetAsync<List<ChatMessageDto>>($"/api/chat/threads/{thread.Id}/messages?afterSeq={lastSeq}&limit=100");
            if (messages is null)
            {
                statusLabel.Text = "Сообщения не загружены.";
                return;
            }
            // Sorting first is required because AddMessage skips any Seq not above lastSeq. With
            // lastSeq 3 and input [5, 4], message 5 would be added and 4 dropped.
            foreach (var message in messages.OrderBy(x => x.Seq)) AddMessage(message);
            if (messages.Count > 0)
            {
                // lastSeq now holds the highest Seq shown, so this marks everything on screen as
                // read. The unread poller runs without being awaited so that unread counts
                // refresh. The read response is disposed and its status is not checked.
                using var read = await api.PostAsJsonRawAsync($"/api/chat/threads/{thread.Id}/read", new MarkChatReadRequest(lastSeq));
                _ = AppServices.Get<ChatUnreadPoller>().PollOnceAsync();
            }
            statusLabel.Text = string.Empty;
        }
        catch (Exception ex) { statusLabel.Text = "Нет связи: " + Formats.Friendly(ex); }
    }

    private async Task SendAsync()
    {
        // The text is trimmed, so a message of only spaces is never posted.
        var text = messageEntry.Text?.Trim();
        if (thread is null || string.IsNullOrEmpty(text)) return;
        try
        {
            using var response = await api.PostAsJsonRawAsync($"/api/chat/threads/{thread.Id}/messages", new SendChatMessageRequest(text));
            if (!response.IsSuccessStatusCode)
            {
                statusLabel.Text = await Formats.ReadErrorAsync(response, "Сообщение не отправлено.");
                return;
            }
            // A missing body gives a null sent, which also takes the reload path. Example: with
            // lastSeq 10, a returned Seq 11 is appended directly, while Seq 12 triggers LoadAsync,
            // which fetches 11 and 12.
            var sent = await response.Content.ReadFromJsonAsync<ChatMessageDto>(ApiClient.JsonOptions);
            // A message posted since the last load comes before this one: both are loaded in order.
            if (sent?.Seq == lastSeq + 1) AddMessage(sent); else await LoadAsync();
            // Reached only after a successful post; on failure the entry keeps its text so the
            // user can send it again.
            messageEntry.Text = string.Empty;
            statusLabel.Text = string.Empty;
        }
        catch (Exception ex) { statusLabel.Text = "Нет связи: " + Formats.Friendly(ex); }
    }

    /// <summary>A photo from the gallery (compressed to a readable JPEG) or any file up to the server's limit.</summary>
    private async Task AttachAsync()
    {
        if (thread is null) return;
        // Cancel or dismissing the sheet yields neither option, so the check below returns.
        var choice = await DisplayActionSheet("Вложение", "Отмена", null, "Фото", "Файл");
        var photo = choice == "Фото";
        if (!photo && choice != "Файл") return;
        try
        {
            var picked = photo ? await MediaPicker.Default.PickPhotoAsync() : await FilePicker.Default.PickAsync();
            if (picked is null) return;
            // The pickers hand over a copy in the app's cache folder.
            var bytes = await File.ReadAllBytesAsync(picked.FullPath);

            // A photo is always re-encoded, and sending stops if compression returns null. Only
            // files are checked against MaxFileBytes here; photos are not.
            if (photo && ChatAttachmentService.CompressImage(bytes) is { } jpeg) bytes = jpeg;
            else if (photo)
            {
                statusLabel.Text = "Фото не удалось подготовить к отправке.";
                return;
            }
            else if (bytes.Length > ChatAttachmentService.MaxFileBytes)
            {
                // The limit is shown in whole megabytes through integer division.
                statusLabel.Text = $"Файл больше {ChatAttachmentService.MaxFileBytes / (1024 * 1024)} МБ.";
                return;
            }

            statusLabel.Text = "Отправляем...";
            // Photo bytes are JPEG after compression, so the name gets a .jpg extension and the
            // type image/jpeg. A file keeps the picker's content type, or application/octet-stream
            // when that is blank.
            var (sent, error) = photo
                ? await attachments.UploadAttachmentAsync(thread.Id, ChatAttachmentService.KindImage, Path.ChangeExtension(picked.FileName, ".jpg"), "image/jpeg", bytes)
                : await attachments.UploadAttachmentAsync(thread.Id, ChatAttachmentService.KindFile, picked.FileName,
                    string.IsNullOrWhiteSpace(picked.ContentType) ? "application/octet-stream" : picked.ContentType, bytes);
            // The same next-Seq rule as in SendAsync. A null result skips the reload, and the
            // upload's error text is shown instead.
            if (sent?.Seq == lastSeq + 1) AddMessage(sent); else if (sent is not null) await LoadAsync();
            statusLabel.Text = error ?? string.Empty;
        }
        catch (Exception ex) { statusLabel.Text = "Вложение не отправлено: " + Formats.Friendly(ex); }
    }

    /// <summary>Downloads the attachment into the cache folder and opens it with the phone's viewer or player.</summary>
    private async Task OpenAttachmentAsync(ChatMessageDto message)
    {
        statusLabel.Text = "Загружаем вложение...";
        // The null-forgiving operator relies on this method being wired only to bubbles whose
        // AttachmentId is set. The deleted flag separates an expired attachment from a failed
        // download.
        var (bytes, deleted) = await attachments.GetAttachmentBytesAsync(message.AttachmentId!.Value);
        if (bytes is null)
        {
            statusLabel.Text = deleted ? "Вложение удалено: срок хранения истёк." : "Вложение не загружено. Проверьте подключение.";
            return;
        }
        try
        {
            // Prefixing the attachment id keeps two attachments with the same name from
            // overwriting each other in the cache. Path.GetFileName keeps only the last segment of
            // the stored name.
            var path = Path.Combine(FileSystem.CacheDirectory, $"{message.AttachmentId:N}-{Path.GetFileName(message.AttachmentName)}");
            await File.WriteAllBytesAsync(path, bytes);
            statusLabel.Text = string.Empty;
            await Launcher.Default.OpenAsync(new OpenFileRequest(message.AttachmentName, new ReadOnlyFile(path)));
        }
        catch (Exception ex) { statusLabel.Text = "Вложение не открыто: " + Formats.Friendly(ex); }
    }

    private void AddMessage(ChatMessageDto message)
    {
        // Guard against duplicates and older messages. This is also why every caller must add
        // messages in ascending Seq order.
        if (message.Seq <= lastSeq) return;
        lastSeq = message.Seq;
        // Own messages are matched by sender id against the session user: they are tinted, aligned
        // right and labelled as the user's own.
        var mine = message.SenderUserId == session.UserId;
        var bubble = new Border
        {
            BackgroundColor = mine ? Theme.PrimarySoft : Colors.White,
            StrokeThickness = 0,
            Padding = new Thickness(12, 8),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
            HorizontalOptions = mine ? LayoutOptions.End : LayoutOptions.Start,
            MaximumWidthRequest = 320,
            Content = new VerticalStackLayout
            {
                Spacing = 2,
                Children =
                {
                    new Label { Text = mine ? "Вы" : message.SenderName, FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextSecondary },
                    new Label { Text = AttachmentCaption(message), FontSize = 15, TextColor = Theme.TextPrimary, LineBreakMode = LineBreakMode.WordWrap },
                    new Label { Text = message.CreatedAtUtc.ToLocalTime().ToString("dd.MM HH:mm"), FontSize = 11, TextColor = Theme.TextPlaceholder }
                }
            }
        };
        // Only bubbles that carry an attachment become tappable.
        if (message.AttachmentId is not null)
        {
            var open = new TapGestureRecognizer();
            open.Tapped += async (_, _) => await OpenAttachmentAsync(message);
            bubble.GestureRecognizers.Add(open);
        }
        messagesHost.Children.Add(bubble);
        // The scroll is queued on the dispatcher rather than run inline, and any failure is
        // swallowed, so a scroll error never interrupts adding messages.
        Dispatcher.Dispatch(async () =>
        {
            try { await scroll.ScrollToAsync(bubble, ScrollToPosition.End, false); } catch { }
        });
    }

    /// <summary>The message text, with a voice message's length or the attachment's name after it.</summary>
    private static string AttachmentCaption(ChatMessageDto message) => message.AttachmentName is null
        ? message.Body
        : message.AttachmentKind == ChatAttachmentService.KindVoice
            ? $"{message.Body} 🎤 Голосовое {TimeSpan.FromSeconds(message.AttachmentDuration ?? 0):m\\:ss}".TrimStart()
            : $"{message.Body} 📎 {message.AttachmentName}".TrimStart();
}
