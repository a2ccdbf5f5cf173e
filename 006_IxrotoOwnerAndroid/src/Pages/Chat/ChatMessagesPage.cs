using System.Net.Http.Json;
using Ixroto.Application.Chat;

namespace Ixroto.Owner.Android.Pages.Chat;

/// <summary>
/// The messages of one thread, oldest first, with a line to write a new one. Opening the thread
/// marks what was shown as read.
/// </summary>
public sealed class ChatMessagesPage : ContentPage, IQueryAttributable
{
    private readonly ApiClient api;
    private readonly SessionState session;
    private readonly VerticalStackLayout messagesHost = new() { Spacing = 8, Padding = 16 };
    private readonly ScrollView scroll;
    private readonly Entry messageEntry;
    private readonly Label statusLabel = UI.Muted(string.Empty);
    private ChatThreadDto? thread;
    private long lastSeq;

    public ChatMessagesPage()
    {
        api = AppServices.Get<ApiClient>();
        session = AppServices.Get<SessionState>();
        Title = "Чат";
        BackgroundColor = Theme.Background;
        Shell.SetTabBarIsVisible(this, false);

        messageEntry = UI.Entry("Сообщение", string.Empty);
        var send = UI.IconButton("\uE163", Colors.White, Theme.Primary, 48, 22);
        send.Clicked += async (_, _) => await SendAsync();
        var composer = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
            Padding = new Thickness(12, 8)
        };
        composer.Add(UI.InputField("\uE0B7", messageEntry), 0, 0);
        composer.Add(send, 1, 0);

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
        if (query.TryGetValue("thread", out var value) && value is ChatThreadDto chosen)
        {
            thread = chosen;
            Title = chosen.Title;
        }
    }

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
            var messages = await api.GetAsync<List<ChatMessageDto>>($"/api/chat/threads/{thread.Id}/messages?afterSeq={lastSeq}&limit=100");
            if (messages is null)
            {
                statusLabel.Text = "Сообщения не загружены.";
                return;
            }
            foreach (var message in messages.OrderBy(x => x.Seq)) AddMessage(message);
            if (messages.Count > 0)
            {
                using var read = await api.PostAsJsonRawAsync($"/api/chat/threads/{thread.Id}/read", new MarkChatReadRequest(lastSeq));
                _ = AppServices.Get<ChatUnreadPoller>().PollOnceAsync();
            }
            statusLabel.Text = string.Empty;
        }
        catch (Exception ex) { statusLabel.Text = "Нет связи: " + Formats.Friendly(ex); }
    }

    private async Task SendAsync()
    {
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
            var sent = await response.Content.ReadFromJsonAsync<ChatMessageDto>(ApiClient.JsonOptions);
            if (sent is not null) AddMessage(sent);
            messageEntry.Text = string.Empty;
            statusLabel.Text = string.Empty;
        }
        catch (Exception ex) { statusLabel.Text = "Нет связи: " + Formats.Friendly(ex); }
    }

    private void AddMessage(ChatMessageDto message)
    {
        if (message.Seq <= lastSeq) return;
        lastSeq = message.Seq;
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
                    new Label { Text = message.AttachmentName is null ? message.Body : $"{message.Body} 📎 {message.AttachmentName}", FontSize = 15, TextColor = Theme.TextPrimary, LineBreakMode = LineBreakMode.WordWrap },
                    new Label { Text = message.CreatedAtUtc.ToLocalTime().ToString("dd.MM HH:mm"), FontSize = 11, TextColor = Theme.TextPlaceholder }
                }
            }
        };
        messagesHost.Children.Add(bubble);
        Dispatcher.Dispatch(async () =>
        {
            try { await scroll.ScrollToAsync(bubble, ScrollToPosition.End, false); } catch { }
        });
    }
}
