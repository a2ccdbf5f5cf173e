/*
 * Runs the chat screen of the main window: it draws the thread list and message bubbles, opens a
 * thread and loads its messages in pages, sends text and attachments, and plays or saves
 * attachments. All methods share window fields. chatSelectedThreadId picks the open thread,
 * chatMaxSeenSeq and chatSeenSeqs track which messages are already shown, chatThreads holds the
 * list rows, and a few flags block overlapping work. OpenChatThreadAsync must reset that
 * per-thread state before FetchChatMessagesAsync runs. Both fetch and send add messages through
 * the same seen-set, so a message is drawn only once.
 */
using Ixroto.Infrastructure.Sqlite;
using Ixroto.Application;
using Ixroto.Application.Chat;
using Ixroto.Application.Sync;
using Ixroto.Domain.Security;
using Ixroto.Infrastructure.Http;
using LibVLCSharp.Shared;
using WinApp = Microsoft.UI.Xaml.Application;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Data.Sqlite;
using Windows.System;
using Windows.UI;
using System.IO;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Windows.Storage.Pickers;
using Com = DocumentFormat.OpenXml.Wordprocessing;
using Na = DocumentFormat.OpenXml.Drawing;
using N3d = DocumentFormat.OpenXml.Drawing.Charts;
using Na14 = DocumentFormat.OpenXml.Office2010.Drawing;
using Nc = DocumentFormat.OpenXml.Drawing.Charts;
using Ne = DocumentFormat.OpenXml.Drawing;
using Nex = DocumentFormat.OpenXml.Office2010.Excel;
using Nm = DocumentFormat.OpenXml.Math;
using No = DocumentFormat.OpenXml.Office.Drawing;
using Nv = DocumentFormat.OpenXml.Vml;
using Nw = DocumentFormat.OpenXml.Wordprocessing;
using Nw14 = DocumentFormat.OpenXml.Office2010.Word;
using Nx = DocumentFormat.OpenXml.Spreadsheet;
using Windows.Media.Playback;
using Windows.Media.Core;
using Windows.Storage;
using Windows.Storage.Streams;
using WinRT.Interop;
using System.Linq;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    // ---------------------------------------------------------------
    // Чат: рендер
    // ---------------------------------------------------------------

    private void RenderChatThreads()
    {
        // The panel and its status text may not exist yet; without both, nothing is drawn.
        if (chatThreadsPanel is null || chatThreadsStatus is null)
        {
            return;
        }

        // The list is rebuilt from scratch on every call, so the selection highlight and badges
        // always follow the current chatThreads contents.
        chatThreadsPanel.Children.Clear();
        if (chatThreads.Count == 0)
        {
            chatThreadsStatus.Visibility = Visibility.Visible;
            chatThreadsStatus.Foreground = Res("IxrotoMutedTextBrush");
            chatThreadsStatus.Text = "Чатов пока нет. Создайте первый кнопкой «＋ Новый чат».";
            return;
        }

        chatThreadsStatus.Visibility = Visibility.Collapsed;
        foreach (var thread in chatThreads)
        {
            chatThreadsPanel.Children.Add(BuildChatThreadRow(thread));
        }
    }

    private Border BuildChatThreadRow(ChatThreadDto thread)
    {
        // A row counts as selected only when a thread is selected and its id matches; with no
        // selection, no row is highlighted.
        var selected = chatSelectedThreadId is { } sel && sel == thread.Id;

        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(new TextBlock
        {
            Text = thread.Title,
            FontWeight = FontWeights.SemiBold,
            FontSize = 14,
            Foreground = Res("IxrotoTextBrush"),
            TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
            MaxLines = 1
        });
        // An empty or null preview shows "Нет сообщений". A blank sender name shows the bare
        // preview. Otherwise the two are joined: sender "S" and preview "hi" give "S: hi".
        var preview = thread.LastMessagePreview is { Length: > 0 } prev
            ? (string.IsNullOrWhiteSpace(thread.LastSenderName) ? prev : thread.LastSenderName + ": " + prev)
            : "Нет сообщений";
        text.Children.Add(new TextBlock
        {
            Text = preview,
            Foreground = Res("IxrotoMutedTextBrush"),
            FontSize = 12,
            TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
            MaxLines = 1
        });
        grid.Children.Add(text);

        var meta = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right };
        // The time label is added only when the thread has a last-message time.
        if (thread.LastMessageAtUtc is { } at)
        {
            meta.Children.Add(new TextBlock
            {
                Text = ChatTimeLabel(at),
                Foreground = Res("IxrotoMutedTextBrush"),
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Right
            });
        }

        // The badge appears only for a positive unread count; zero or negative shows nothing.
        if (thread.UnreadCount > 0)
        {
            var badge = MakeBadge(thread.UnreadCount.ToString(), "IxrotoDangerBrush");
            badge.HorizontalAlignment = HorizontalAlignment.Right;
            meta.Children.Add(badge);
        }

        Grid.SetColumn(meta, 1);
        grid.Children.Add(meta);

        // A selected row takes its background from the accent brush with alpha value 26 and its
        // border from the accent brush; other rows use the soft surface and plain border.
        var border = new Border
        {
            Child = grid,
            Background = selected ? WithAlpha(Res("IxrotoAccentBrush"), 26) : Res("IxrotoSurfaceSoftBrush"),
            BorderBrush = selected ? Res("IxrotoAccentBrush") : Res("IxrotoBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 8, 10, 8)
        };
        // The handler captures this row's thread and discards the returned task, so the pointer
        // event does not wait for the messages to load.
        border.PointerPressed += (_, _) => _ = OpenChatThreadAsync(thread);
        return border;
    }

    // ---------------------------------------------------------------
    // Чат: выбор треда и загрузка сообщений
    // ---------------------------------------------------------------

    private async Task OpenChatThreadAsync(ChatThreadDto thread)
    {
        // Per-thread state is reset before anything else. A zero sequence makes the first fetch
        // start from the beginning, the cleared seen-set restarts duplicate checks, and the rate
        // chips are dropped because their bubbles are cleared next.
        chatSelectedThreadId = thread.Id;
        chatMaxSeenSeq = 0;
        chatSeenSeqs.Clear();
        chatVoiceRatePills.Clear();
        chatMessagesPanel?.Children.Clear();

        if (chatHeaderTitle is not null)
        {
            chatHeaderTitle.Text = thread.Title;
        }
        if (chatMessageBox is not null)
        {
            chatMessageBox.IsEnabled = true;
        }
        if (chatSendButton is not null)
        {
            chatSendButton.IsEnabled = true;
        }
        // The mic button stays disabled while a recording runs, and the attach button stays
        // disabled while an upload is in progress.
        if (chatMicButton is not null && !chatRecording)
        {
            chatMicButton.IsEnabled = true;
        }
        if (chatAttachButton is not null && !chatAttachmentSending)
        {
            chatAttachButton.IsEnabled = true;
        }

        // Drop the local unread badge optimistically; authoritative state
        // arrives with the next list refresh.
        chatThreads = chatThreads
            .Select(t => t.Id == thread.Id ? t with { UnreadCount = 0 } : t)
            .ToList();
        // The list is redrawn so that the newly selected row shows its highlight.
        RenderChatThreads();

        await FetchChatMessagesAsync(markRead: true);
    }

    private async Task FetchChatMessagesAsync(bool markRead)
    {
        // Only one fetch runs at a time: a call made while chatMessagesFetching is set returns at
        // once. A thread switch during a fetch is handled in the finally block below. A fetch also
        // needs a selected thread, the panel and an authenticated client.
        if (chatMessagesFetching || chatSelectedThreadId is not { } threadId || chatMessagesPanel is null || !syncClient.IsAuthenticated)
        {
            return;
        }
        chatMessagesFetching = true;
        try
        {
            // The highest sequence already shown is passed along with the page limit, and the
            // thread id is kept in a local so the check below can detect a switch.
            var messages = await syncClient.ListChatMessagesAsync(threadId, chatMaxSeenSeq, PosChatPageLimit, CancellationToken.None);
            if (chatSelectedThreadId != threadId)
            {
                return; // владелец открыл другой чат, пока шёл запрос
            }

            var appended = false;
            // Messages are sorted by sequence so bubbles appear in order. Example: with 1–3
            // already seen, a page of 3, 4, 5 skips 3, appends 4 and 5, and leaves the max at 5.
            foreach (var message in messages.OrderBy(m => m.Seq))
            {
                if (!chatSeenSeqs.Add(message.Seq))
                {
                    continue; // дубликат с перекрывающейся страницы
                }
                chatMessagesPanel.Children.Add(BuildChatBubble(message));
                chatMaxSeenSeq = Math.Max(chatMaxSeenSeq, message.Seq);
                appended = true;
            }

            // Scrolling and the read marker happen only when something new was added, so an empty
            // poll sends no read request.
            if (appended)
            {
                ScrollChatToBottom();
                if (markRead && chatMaxSeenSeq > 0)
                {
                    try
                    {
                        // Messages are marked read up to the highest sequence now shown.
                        await syncClient.MarkChatReadAsync(threadId, new MarkChatReadRequest(chatMaxSeenSeq), CancellationToken.None);
                    }
                    catch
                    {
                        // Маркер прочтения не пошёл — не ломаем чтение.
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure of the list request is shown in the compose error area; the fetching
            // flag is still cleared in finally.
            ShowChatComposeError("Не удалось загрузить сообщения: " + ex.Message);
        }
        finally
        {
            // The flag must be cleared before the recursive call; otherwise that call would hit
            // the guard and return without loading.
            chatMessagesFetching = false;
            // A thread opened while this request was running skipped its own fetch; load it now.
            if (chatSelectedThreadId is { } current && current != threadId)
            {
                // The recursion stops once the thread that was just loaded is still the selected
                // one.
                await FetchChatMessagesAsync(markRead: true);
            }
        }
    }

    private FrameworkElement BuildChatBubble(ChatMessageDto message)
    {
        // A message is own only when it has a sender id equal to the current user's id; a null
        // sender id is drawn as someone else's message.
        var own = message.SenderUserId is { } sender && sender == currentUser.Id;

        var stack = new StackPanel { Spacing = 2 };
        // Own bubbles show only the time, while others show "name · time".
        var meta = own
            ? ChatTimeLabel(message.CreatedAtUtc)
            : message.SenderName + " · " + ChatTimeLabel(message.CreatedAtUtc);
        stack.Children.Add(new TextBlock
        {
            Text = meta,
            FontSize = 11,
            Foreground = own
                ? new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF))
                : Res("IxrotoMutedTextBrush")
        });
        stack.Children.Add(new TextBlock
        {
            Text = message.Body,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            FontSize = 14,
            Foreground = own ? new SolidColorBrush(Microsoft.UI.Colors.White) : Res("IxrotoTextBrush")
        });

        // The attachment action is added only when the message carries an attachment id.
        if (message.AttachmentId is not null)
        {
            stack.Children.Add(BuildChatAttachmentAction(message, own));
        }

        // Width is capped at 560, and own bubbles sit on the right with accent colours.
        return new Border
        {
            Child = stack,
            MaxWidth = 560,
            HorizontalAlignment = own ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Background = own ? Res("IxrotoAccentBrush") : Res("IxrotoSurfaceSoftBrush"),
            BorderBrush = own ? Res("IxrotoAccentDarkBrush") : Res("IxrotoBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 8, 12, 8)
        };
    }

    private void ScrollChatToBottom()
    {
        if (chatMessagesScroll is null)
        {
            return;
        }
        // The scroll is queued on the dispatcher so it runs after the current handler returns,
        // when newly added bubbles have had a chance to be laid out. The extra 10000 overshoots
        // the scrollable height so the view lands at the bottom.
        DispatcherQueue.TryEnqueue(() =>
        {
            chatMessagesScroll.ChangeView(null, chatMessagesScroll.ScrollableHeight + 10000, null, disableAnimation: true);
        });
    }

    // ---------------------------------------------------------------
    // Чат: отправка
    // ---------------------------------------------------------------

    private void ChatMessageBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Enter отправляет.
        if (e.Key == VirtualKey.Enter)
        {
            // Marking the event handled keeps the text box from processing Enter itself. Modifier
            // keys are not checked, so any Enter sends.
            e.Handled = true;
            _ = SendChatMessageFromBoxAsync();
        }
    }

    private async Task SendChatMessageFromBoxAsync()
    {
        // The disabled send button also acts as the in-flight lock: Enter presses during a send
        // return here.
        if (chatMessageBox is null || chatSendButton is null || !chatSendButton.IsEnabled || chatSelectedThreadId is not { } threadId)
        {
            return;
        }
        // Null text counts as empty. Trimming means whitespace-only input is never sent, and the
        // body goes out without outer spaces.
        var text = (chatMessageBox.Text ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return;
        }
        // The limit is checked on the trimmed text, counted in UTF-16 chars.
        if (text.Length > PosChatMaxBodyLength)
        {
            ShowChatComposeError($"Сообщение слишком длинное (максимум {PosChatMaxBodyLength} символов).");
            return;
        }

        chatSendButton.IsEnabled = false;
        try
        {
            var sent = await syncClient.SendChatMessageAsync(threadId, new SendChatMessageRequest(text), CancellationToken.None);
            // The box is cleared only after a successful send, so failed text stays for a retry.
            chatMessageBox.Text = string.Empty;
            HideChatComposeError();
            AppendOwnChatMessage(threadId, sent);
        }
        catch (ApiRuleException ex)
        {
            // Rule errors from the API are shown as-is; any other failure is prefixed with a
            // generic message.
            ShowChatComposeError(ex.Message);
        }
        catch (Exception ex)
        {
            ShowChatComposeError("Не удалось отправить: " + ex.Message);
        }
        finally
        {
            // Success or failure, the button is re-enabled and focus returns to the box for the
            // next message.
            chatSendButton.IsEnabled = true;
            chatMessageBox.Focus(FocusState.Programmatic);
        }
    }

    private void ShowChatComposeError(string message)
    {
        if (chatComposeError is not null)
        {
            chatComposeError.Text = message;
            chatComposeError.Visibility = Visibility.Visible;
        }
    }

    private void HideChatComposeError()
    {
        if (chatComposeError is not null)
        {
            chatComposeError.Visibility = Visibility.Collapsed;
        }
    }

    private void AppendOwnChatMessage(Guid threadId, ChatMessageDto sent)
    {
        // The bubble is added only if this thread is still open and its sequence was not already
        // drawn by a fetch. Because of short-circuiting, the sequence is recorded in the seen-set
        // only when the thread is open.
        if (chatSelectedThreadId == threadId && chatSeenSeqs.Add(sent.Seq) && chatMessagesPanel is not null)
        {
            chatMessagesPanel.Children.Add(BuildChatBubble(sent));
            // The max advances only on a contiguous sequence. Example: max 7 and sent 8 give 8. If
            // sent is 10 while 8 and 9 are unfetched, the max stays 7, so the next fetch still
            // asks from 7, picks up 8 and 9, and skips 10 as already seen.
            if (sent.Seq == chatMaxSeenSeq + 1)
            {
                chatMaxSeenSeq = sent.Seq;
            }
            ScrollChatToBottom();
        }
        // The thread's list entry is updated locally with the sent message's preview, sender and
        // time. LastSeq never moves backwards, and the unread count drops to zero.
        chatThreads = chatThreads
            .Select(t => t.Id == threadId
                ? t with
                {
                    LastSeq = Math.Max(t.LastSeq, sent.Seq),
                    LastMessagePreview = ChatPolicy.BuildPreview(sent.Body),
                    LastSenderName = sent.SenderName,
                    LastMessageAtUtc = sent.CreatedAtUtc,
                    UnreadCount = 0
                }
                : t)
            .ToList();
        RenderChatThreads();
    }

    // ---------------------------------------------------------------
    // Чат: голосовое сообщение
    // ---------------------------------------------------------------

    private void StartChatRecordingTimer()
    {
        // Any previous timer is stopped first, so only one timer updates the mic label.
        StopChatRecordingTimer();
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(250);
        timer.Tick += (_, _) =>
        {
            if (!chatRecording || chatMicButton is null)
            {
                return;
            }
            var elapsed = chatRecordingStopwatch;
            if (elapsed is null)
            {
                return;
            }
            // The elapsed time is truncated to whole seconds. Example: 75.9 s becomes 75, and the
            // label reads "⏹ 1:15".
            var total = (int)elapsed.Elapsed.TotalSeconds;
            chatMicButton.Content = $"⏹ {total / 60}:{total % 60:D2}";
        };
        timer.Start();
        chatRecordingTimer = timer;
    }

    private void StopChatRecordingTimer()
    {
        chatRecordingTimer?.Stop();
        chatRecordingTimer = null;
    }

    // ---------------------------------------------------------------
    // Чат: вложения (голосовое / фото / файл)
    // ---------------------------------------------------------------

    private async Task SendChatAttachmentCoreAsync(Guid threadId, int kind, string? fileName, string? contentType, byte[]? bytes, int? durationSeconds)
    {
        // While this flag is set, OpenChatThreadAsync leaves the attach button disabled.
        chatAttachmentSending = true;
        try
        {
            // Kind, name, content type, bytes and duration are forwarded unchanged; the returned
            // message goes through the same append path as text.
            var sent = await syncClient.SendChatAttachmentAsync(threadId, kind, fileName, contentType, bytes, durationSeconds, CancellationToken.None);
            HideChatComposeError();
            AppendOwnChatMessage(threadId, sent);
        }
        catch (ApiRuleException ex)
        {
            ShowChatComposeError(ex.Message);
        }
        catch (Exception ex)
        {
            ShowChatComposeError("Не удалось отправить вложение: " + ex.Message);
        }
        finally
        {
            // The flag is cleared whether the upload succeeded or failed.
            chatAttachmentSending = false;
        }
    }

    // Сообщения без вложения действия не делают; кнопка появляется только
    // когда AttachmentId пришёл с сервера.
    private FrameworkElement BuildChatAttachmentAction(ChatMessageDto message, bool own)
    {
        // A missing kind is treated as 2 and falls into the file branch. Example label: a voice
        // duration of 95 gives "▶ Прослушать (1:35)", and a zero or missing duration gives the
        // bare label.
        var kind = message.AttachmentKind ?? 2;
        var label = kind switch
        {
            0 => message.AttachmentDuration is { } d && d > 0 ? $"▶ Прослушать ({d / 60}:{d % 60:D2})" : "▶ Прослушать",
            1 => "Открыть фото",
            _ => message.AttachmentSize is { } s && s > 0 ? "Сохранить файл (" + FormatChatSize(s) + ")" : "Сохранить файл"
        };
        var button = new Button
        {
            Content = label,
            FontSize = 13,
            Margin = new Thickness(0, 4, 0, 0),
            Padding = new Thickness(10, 4, 10, 4),
            CornerRadius = new CornerRadius(8),
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = new SolidColorBrush(own
                ? Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)
                : Color.FromArgb(0x18, 0x7F, 0x7F, 0x7F)),
            Foreground = own ? new SolidColorBrush(Microsoft.UI.Colors.White) : Res("IxrotoTextBrush")
        };
        // The label is passed along so the button can get its text back after the download's
        // temporary "Загрузка…".
        button.Click += (_, _) => _ = OpenChatAttachmentAsync(message, button, label);
        // Only voice attachments (kind 0) get the playback-rate chip; every other kind returns the
        // bare button.
        if (kind != 0)
        {
            return button;
        }
        // Для голосовых — рядом чип скорости.
        var rateButton = new Button
        {
            Content = ChatRateLabel(chatVoicePreferredRate),
            FontSize = 12,
            Margin = new Thickness(0, 4, 0, 0),
            Padding = new Thickness(8, 4, 8, 4),
            CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(own
                ? Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)
                : Color.FromArgb(0x18, 0x7F, 0x7F, 0x7F)),
            Foreground = own ? new SolidColorBrush(Microsoft.UI.Colors.White) : Res("IxrotoTextBrush")
        };
        ToolTipService.SetToolTip(rateButton, "Скорость воспроизведения");
        rateButton.Click += (_, _) => CycleChatVoiceRate();
        // Each chip is registered so that cycling the rate relabels all visible chips; the list is
        // cleared when a thread opens.
        chatVoiceRatePills.Add(rateButton);

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        row.Children.Add(button);
        row.Children.Add(rateButton);
        return row;
    }

    private void CycleChatVoiceRate()
    {
        // The rate cycles 1.0 → 1.5 → 2.0 → 1.0. The thresholds 1.4 and 1.9 tolerate inexact
        // values, and any rate below 1.4 moves to 1.5.
        var rate = chatVoicePreferredRate >= 1.9 ? 1.0 : chatVoicePreferredRate >= 1.4 ? 2.0 : 1.5;
        chatVoicePreferredRate = rate;
        try
        {
            // The player field is read once into a local, and the new rate is applied to it if a
            // voice message is currently loaded.
            var player = chatVoicePlayer;
            if (player is not null)
            {
                player.PlaybackSession.PlaybackRate = chatVoicePreferredRate;
            }
        }
        catch
        {
            // если рейт задать не вышло — проигрывание без потерь.
        }
        foreach (var pill in chatVoiceRatePills)
        {
            pill.Content = ChatRateLabel(chatVoicePreferredRate);
        }
    }

    /// <summary>
    /// The chip label uses the same 1.4 and 1.9 thresholds as the cycle.
    /// </summary>
    private static string ChatRateLabel(double rate) => rate >= 1.9 ? "2×" : rate >= 1.4 ? "1.5×" : "1×";

    private async Task OpenChatAttachmentAsync(ChatMessageDto message, Button trigger, string idleLabel)
    {
        // A disabled trigger means a download for this button is already running, so a second
        // click does nothing.
        if (message.AttachmentId is not { } attachmentId || !trigger.IsEnabled)
        {
            return;
        }
        trigger.IsEnabled = false;
        trigger.Content = "Загрузка…";
        try
        {
            byte[] bytes;
            try
            {
                bytes = await syncClient.GetChatAttachmentAsync(attachmentId, CancellationToken.None);
            }
            catch (ChatAttachmentExpiredException)
            {
                // An expired attachment gets its own message. The early return still passes
                // through finally, which restores the button.
                ShowAction("Срок хранения вложения истёк (3 дня).");
                return;
            }
            catch (Exception ex)
            {
                ShowAction("Не удалось загрузить вложение: " + ex.Message);
                return;
            }
            // A null or empty payload is treated as not found, not as a file of zero bytes.
            if (bytes is null || bytes.Length == 0)
            {
                ShowAction("Вложение не найдено на сервере.");
                return;
            }

            // The same default of 2 as the label keeps a missing kind in the file-save path.
            switch (message.AttachmentKind ?? 2)
            {
                case 0: // AudioVoice
                    PlayChatVoice(attachmentId, bytes);
                    break;
                case 1: // Image
                    await OpenChatImageAsync(attachmentId, message.AttachmentName, bytes);
                    break;
                default: // File
                    await SaveChatFileAsync(message.AttachmentName, bytes);
                    break;
            }
        }
        finally
        {
            trigger.Content = idleLabel;
            trigger.IsEnabled = true;
        }
    }
}
