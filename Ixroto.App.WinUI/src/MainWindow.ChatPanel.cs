/*
 * Builds the team chat section's two-column layout once, then loads the store's threads from the
 * server and polls the open thread every five seconds while the chat section stays active.
 * OpenSectionContent calls InitChatPanel each time the section is opened. The poll timer stops
 * itself on its first tick after another section is shown, and InitChatPanel starts it again on
 * the next opening. The compose controls start disabled. Picked files are checked against a
 * per-kind size limit before SendChatAttachmentCoreAsync is called.
 */
using Ixroto.Application;
using Ixroto.Application.Chat;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Ixroto.App.WinUI;

/// <summary>
/// The team chat section: the panel the chat files (MainWindow.ChatMessages.cs renders threads and
/// messages, MainWindow.ShiftStartChatVoice.cs records voice, MainWindow.ChatAttachmentsErpPanel.cs opens attachments) draw
/// into, and the loads they call. Chats live on the server, so the section needs a server sign-in.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Poll period of the open thread while the chat section is shown.
    /// </summary>
    private static readonly TimeSpan ChatRefreshInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Set once the controls and timer exist, so later openings reuse them instead of rebuilding
    /// the host and attaching another Tick handler.
    /// </summary>
    private bool chatPanelBuilt;
    private DispatcherQueueTimer? chatRefreshTimer;

    /// <summary>The till's chat button opens the chat section.</summary>
    private void PosChat_Click(object sender, RoutedEventArgs e) => ShowSection("chat");

    /// <summary>
    /// Builds the section once, then loads the threads and, while the section is shown, looks for
    /// new messages of the open thread every few seconds.
    /// </summary>
    private async void InitChatPanel()
    {
        if (!chatPanelBuilt)
        {
            BuildChatPanel();
            chatPanelBuilt = true;
            chatRefreshTimer = DispatcherQueue.CreateTimer();
            chatRefreshTimer.Interval = ChatRefreshInterval;
            chatRefreshTimer.Tick += async (_, _) =>
            {
                // Any section change ends polling at the next tick; nothing else stops this timer
                // here.
                if (activeSection != "chat")
                {
                    chatRefreshTimer.Stop();
                    return;
                }

                await FetchChatMessagesAsync(markRead: true);
            };
        }

        // Runs after the build, so chatThreadsStatus is already assigned when the sign-in fails
        // and the null-forgiving access holds.
        if (!await EnsureErpAuthAsync())
        {
            chatThreadsStatus!.Visibility = Visibility.Visible;
            chatThreadsStatus.Text = "Чат работает через сервер: выполните вход для синхронизации.";
            return;
        }

        await LoadChatThreadsAsync();
        // Polling starts only after a successful sign-in check and thread load; a failed check
        // leaves the timer stopped.
        chatRefreshTimer!.Start();
    }

    private void BuildChatPanel()
    {
        var root = new Grid { ColumnSpacing = 12 };
        // The thread list gets a fixed 320 px and the messages card takes all remaining width.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var newChat = new Button { Content = "＋ Новый чат" };
        newChat.Click += async (_, _) => await AddStoreAsync();
        var refresh = new Button { Content = "Обновить" };
        refresh.Click += async (_, _) => await LoadChatThreadsAsync();
        chatThreadsStatus = new TextBlock { Foreground = Res("IxrotoMutedTextBrush"), TextWrapping = TextWrapping.Wrap };
        chatThreadsPanel = new StackPanel { Spacing = 6 };
        var threadsColumn = new StackPanel { Spacing = 10 };
        threadsColumn.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { newChat, refresh } });
        threadsColumn.Children.Add(chatThreadsStatus);
        threadsColumn.Children.Add(new ScrollViewer { Content = chatThreadsPanel, MaxHeight = 640 });
        root.Children.Add(WrapCard(threadsColumn));

        chatHeaderTitle = new TextBlock { Text = "Выберите чат", FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Res("IxrotoTextBrush") };
        chatMessagesPanel = new StackPanel { Spacing = 8 };
        chatMessagesScroll = new ScrollViewer { Content = chatMessagesPanel, Height = 480 };
        // The message box and the attach, mic and send buttons start disabled.
        chatMessageBox = new TextBox { PlaceholderText = "Сообщение…", IsEnabled = false, AcceptsReturn = false };
        chatMessageBox.KeyDown += ChatMessageBox_KeyDown;
        chatSendButton = new Button { Content = "Отправить", IsEnabled = false };
        chatSendButton.Click += async (_, _) => await SendChatMessageFromBoxAsync();
        chatAttachButton = new Button { Content = "📎", IsEnabled = false };
        ToolTipService.SetToolTip(chatAttachButton, "Прикрепить фото или файл");
        chatAttachButton.Click += async (_, _) => await SendChatFileFromPickerAsync();
        chatMicButton = new Button { IsEnabled = false };
        chatMicButton.Click += async (_, _) => await SendChatVoiceAsync();
        // Called only after chatMicButton is assigned, since ResetChatMicButton returns early
        // while it is null.
        ResetChatMicButton();
        chatComposeError = new TextBlock { Foreground = Res("IxrotoDangerBrush"), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };

        // The text box stretches in the star column and the three buttons size to their content in
        // columns 1 to 3.
        var compose = new Grid { ColumnSpacing = 8 };
        compose.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        compose.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        compose.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        compose.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // No Grid.SetColumn here, so the message box stays in column 0 by default.
        compose.Children.Add(chatMessageBox);
        Grid.SetColumn(chatAttachButton, 1);
        Grid.SetColumn(chatMicButton, 2);
        Grid.SetColumn(chatSendButton, 3);
        compose.Children.Add(chatAttachButton);
        compose.Children.Add(chatMicButton);
        compose.Children.Add(chatSendButton);

        var messagesColumn = new StackPanel { Spacing = 10 };
        messagesColumn.Children.Add(chatHeaderTitle);
        messagesColumn.Children.Add(chatMessagesScroll);
        messagesColumn.Children.Add(compose);
        messagesColumn.Children.Add(chatComposeError);
        var messagesCard = WrapCard(messagesColumn);
        Grid.SetColumn(messagesCard, 1);
        root.Children.Add(messagesCard);

        // Clearing first leaves this grid as the host's only child.
        ChatPanelHost.Children.Clear();
        ChatPanelHost.Children.Add(root);
    }

    /// <summary>The store's chats from the server, newest message first.</summary>
    private async Task LoadChatThreadsAsync()
    {
        // Without a server sign-in the current list and status are left unchanged.
        if (!syncClient.IsAuthenticated)
        {
            return;
        }

        try
        {
            var threads = await syncClient.ListChatThreadsAsync(CancellationToken.None);
            // A thread with no LastMessageAtUtc sorts as DateTimeOffset.MinValue, so it lands
            // after every thread that has messages.
            chatThreads = [.. threads.OrderByDescending(x => x.LastMessageAtUtc ?? DateTimeOffset.MinValue)];
            RenderChatThreads();
        }
        catch (Exception ex)
        {
            // A load failure is shown in the status line with the exception's message instead of
            // being thrown to the caller.
            if (chatThreadsStatus is not null)
            {
                chatThreadsStatus.Visibility = Visibility.Visible;
                chatThreadsStatus.Foreground = Res("IxrotoDangerBrush");
                chatThreadsStatus.Text = "Не удалось загрузить чаты: " + ex.Message;
            }
        }
    }

    /// <summary>Creates a chat on the server: the thread, or the server's reason for refusing it.</summary>
    private async Task<(bool ok, ChatThreadDto? thread, string? error)> CreateChatAsync(string? title)
    {
        // A null or whitespace-only title trims to empty and is refused without calling the
        // server.
        var text = (title ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return (false, null, "Укажите название чата.");
        }

        try
        {
            return (true, await syncClient.CreateChatThreadAsync(new CreateChatThreadRequest(text), CancellationToken.None), null);
        }
        catch (ApiRuleException ex)
        {
            // A rule refusal from the server is shown with its own message; any other failure gets
            // a generic prefix.
            return (false, null, ex.Message);
        }
        catch (Exception ex)
        {
            return (false, null, "Не удалось создать чат: " + ex.Message);
        }
    }

    /// <summary>
    /// Sends a picked photo (kind 1) or other file (kind 2) to the open chat.
    /// </summary>
    private async Task SendChatFileFromPickerAsync()
    {
        // Requires an open thread and no attachment send in progress; otherwise the click does
        // nothing.
        if (chatSelectedThreadId is not { } threadId || chatAttachmentSending)
        {
            return;
        }

        var picker = new FileOpenPicker();
        picker.FileTypeFilter.Add("*");
        // A desktop WinUI picker must be tied to the window handle before it can be shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        var file = await picker.PickSingleFileAsync();
        if (file is null)
        {
            return;
        }

        // The kind comes from the MIME type: "image/png" gives 1 (photo), "application/pdf" gives
        // 2 (file).
        var kind = file.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ? 1 : 2;
        var bytes = (await FileIO.ReadBufferAsync(file)).ToArray();
        // The whole file is read before the check against the limit for its kind. The message
        // shows the limit in whole megabytes by integer division, so 10,485,760 bytes shows as 10.
        if (bytes.Length > ChatAttachmentPolicy.MaxBytes(kind))
        {
            ShowChatComposeError($"Файл слишком большой: не больше {ChatAttachmentPolicy.MaxBytes(kind) / (1024 * 1024)} МБ.");
            return;
        }

        // Disabling the button blocks a second pick during the upload. The finally block
        // re-enables it even when the send throws.
        chatAttachButton!.IsEnabled = false;
        try
        {
            await SendChatAttachmentCoreAsync(threadId, kind, file.Name, file.ContentType, bytes, null);
        }
        finally
        {
            chatAttachButton.IsEnabled = true;
        }
    }

    /// <summary>The microphone button at rest: ready to record while a chat is open.</summary>
    private void ResetChatMicButton()
    {
        if (chatMicButton is null)
        {
            return;
        }

        chatMicButton.Content = "🎤";
        // The mic is usable only while a thread is selected.
        chatMicButton.IsEnabled = chatSelectedThreadId is not null;
        ToolTipService.SetToolTip(chatMicButton, "Записать голосовое сообщение");
    }
}
