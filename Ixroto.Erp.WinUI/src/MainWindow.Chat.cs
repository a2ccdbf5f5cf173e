/*
 * Loads, shows and sends chat messages for the selected thread in the main window.
 * FetchChatMessagesAsync asks only for messages newer than chatMaxSeenSeq and appends one bubble
 * per sequence number not yet in chatSeenSeqs. SendChatMessageFromBoxAsync posts the trimmed text
 * and adds the returned message through the same seen set, so a later fetch will not draw it
 * twice; it then patches that thread's entry in the thread list. The chatMessagesFetching flag
 * keeps fetches from overlapping, and errors from either path appear in the compose error line.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Ixroto.Application;
using Ixroto.Application.Chat;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// When markRead is true and new messages were appended, the server is told the thread is read
    /// up to chatMaxSeenSeq.
    /// </summary>
    private async Task FetchChatMessagesAsync(bool markRead)
    {
        if (chatMessagesFetching || chatSelectedThreadId is not { } threadId || chatMessagesPanel is null || !syncClient.IsAuthenticated)
            return;
        chatMessagesFetching = true;
        try
        {
            // The request asks for at most ChatPageLimit messages after chatMaxSeenSeq.
            var messages = await syncClient.ListChatMessagesAsync(threadId, chatMaxSeenSeq, ChatPageLimit, CancellationToken.None);
            // If the user switched threads during the await, the messages belong to the old thread
            // and are dropped; the finally block still clears the fetching flag.
            if (chatSelectedThreadId != threadId)
                return;
            var appended = false;
            // Sorting keeps bubbles in Seq order. chatMaxSeenSeq advances even for duplicates:
            // with seen {5, 6} and a reply of 6 and 7, the maximum becomes 7 and only message 7 is
            // appended.
            foreach (var message in messages.OrderBy(m => m.Seq))
            {
                chatMaxSeenSeq = Math.Max(chatMaxSeenSeq, message.Seq);
                if (!chatSeenSeqs.Add(message.Seq))
                    continue;
                chatMessagesPanel.Children.Add(BuildChatBubble(message));
                appended = true;
            }
            if (appended)
            {
                ScrollChatToBottom();
                if (markRead && chatMaxSeenSeq > 0)
                {
                    // A failed read mark is swallowed, so it never shows up as a load error.
                    try { await syncClient.MarkChatReadAsync(threadId, new MarkChatReadRequest(chatMaxSeenSeq), CancellationToken.None); } catch { }
                }
            }
        }
        catch (Exception ex)
        {
            ShowChatComposeError("Не удалось загрузить сообщения: " + ex.Message);
        }
        finally
        {
            chatMessagesFetching = false;
        }
    }

    private FrameworkElement BuildChatBubble(ChatMessageDto message)
    {
        // Own messages are right-aligned in accent colours and their header shows only the time;
        // other messages also show the sender's name.
        var isOwn = message.SenderUserId == currentUserId;
        var stack = new StackPanel { Spacing = 2 };
        var header = isOwn ? FormatChatTime(message.CreatedAtUtc) : message.SenderName + " · " + FormatChatTime(message.CreatedAtUtc);
        stack.Children.Add(new TextBlock
        {
            Text = header,
            FontSize = 11,
            Foreground = isOwn
                ? new SolidColorBrush(Color.FromArgb(204, 255, 255, 255))
                : IxrotoErpUi.Res("IxrotoMutedTextBrush")
        });
        stack.Children.Add(new TextBlock
        {
            Text = message.Body,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            FontSize = 14,
            Foreground = isOwn ? new SolidColorBrush(Colors.White) : IxrotoErpUi.Res("IxrotoTextBrush")
        });
        return new Border
        {
            Child = stack,
            MaxWidth = 540,
            HorizontalAlignment = isOwn ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Background = isOwn ? IxrotoErpUi.Res("IxrotoAccentBrush") : IxrotoErpUi.Res("IxrotoSurfaceSoftBrush"),
            BorderBrush = isOwn ? IxrotoErpUi.Res("IxrotoAccentDarkBrush") : IxrotoErpUi.Res("IxrotoBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = isOwn ? new CornerRadius(16, 16, 4, 16) : new CornerRadius(16, 16, 16, 4),
            Padding = new Thickness(14, 10, 14, 10)
        };
    }

    private void ScrollChatToBottom()
    {
        if (chatMessagesScroll is null)
            return;
        // The scroll is queued on the dispatcher, and its offset lies well beyond the current
        // ScrollableHeight, which may not yet include the bubble just added.
        DispatcherQueue.TryEnqueue(() => chatMessagesScroll.ChangeView(null, chatMessagesScroll.ScrollableHeight + 10000, null, disableAnimation: true));
    }

    private void ChatMessageBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            // Marking the key handled keeps Enter from reaching the text box's own handling. The
            // send is not awaited; its failures are shown by the send method itself.
            e.Handled = true;
            _ = SendChatMessageFromBoxAsync();
        }
    }

    private async Task SendChatMessageFromBoxAsync()
    {
        if (chatMessageBox is null || chatSendButton is null || chatSelectedThreadId is not { } threadId)
            return;
        // A disabled button means a send is already in flight, so a repeated Enter is ignored.
        if (!chatSendButton.IsEnabled)
            return;
        var text = (chatMessageBox.Text ?? string.Empty).Trim();
        if (text.Length == 0)
            return;
        // Length is checked after trimming, so surrounding spaces do not count toward
        // ChatMaxBodyLength.
        if (text.Length > ChatMaxBodyLength)
        {
            ShowChatComposeError($"Сообщение слишком длинное (максимум {ChatMaxBodyLength} символов).");
            return;
        }
        chatSendButton.IsEnabled = false;
        try
        {
            var sent = await syncClient.SendChatMessageAsync(threadId, new SendChatMessageRequest(text), CancellationToken.None);
            chatMessageBox.Text = string.Empty;
            HideChatComposeError();
            // Adding sent.Seq to chatSeenSeqs stops the next fetch from drawing the same message
            // again. No bubble is drawn if another thread is selected by now.
            if (chatSelectedThreadId == threadId && chatSeenSeqs.Add(sent.Seq) && chatMessagesPanel is not null)
            {
                chatMessagesPanel.Children.Add(BuildChatBubble(sent));
                ScrollChatToBottom();
            }
            // Сразу обновляем превью в списке чатов.
            chatThreads = chatThreads
                .Select(t => t.Id != threadId ? t : t with
                {
                    LastSeq = Math.Max(t.LastSeq, sent.Seq),
                    LastMessagePreview = ChatPolicy.BuildPreview(sent.Body),
                    LastSenderName = sent.SenderName,
                    LastMessageAtUtc = sent.CreatedAtUtc,
                    UnreadCount = 0
                })
                .ToList();
            // The preview is rebuilt from the updated list, in which this thread's unread count is
            // zero and LastSeq never moves backwards.
            RenderChatThreads();
        }
        catch (ApiRuleException ex)
        {
            ShowChatComposeError(ex.Message);
        }
        catch (Exception ex)
        {
            ShowChatComposeError("Не удалось отправить: " + ex.Message);
        }
        finally
        {
            // This runs on failure too. The typed text is cleared only after a successful send, so
            // a failed message stays in the box for a retry.
            chatSendButton.IsEnabled = true;
            chatMessageBox.Focus(FocusState.Programmatic);
        }
    }

    private void ShowChatComposeError(string message)
    {
        if (chatComposeError is null)
            return;
        chatComposeError.Text = message;
        chatComposeError.Visibility = Visibility.Visible;
    }

    private void HideChatComposeError()
    {
        if (chatComposeError is not null)
            chatComposeError.Visibility = Visibility.Collapsed;
    }

    private static string FormatChatTime(DateTimeOffset value)
    {
        var local = value.ToLocalTime();
        // The comparison uses the local date. Messages from today show only hours and minutes,
        // such as 14:05; older ones put the day and month in front.
        return local.Date == DateTimeOffset.Now.Date
            ? local.ToString("HH:mm")
            : local.ToString("dd.MM HH:mm");
    }
}
