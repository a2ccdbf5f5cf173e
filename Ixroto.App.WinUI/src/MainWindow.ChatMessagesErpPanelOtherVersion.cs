/*
 * Builds and drives two areas of the main window: the staff chat (thread rows, message bubbles,
 * incremental loading and sending) and the pharmacy-network panel with its tab bar. Chat state
 * lives in shared fields: chatSelectedThreadId, the chatMaxSeenSeq cursor, the chatSeenSeqs set
 * and the chatThreads list. Opening a thread resets that state, redraws the thread list and loads
 * messages with read marking. Sending appends the returned message unless a fetch already drew it,
 * then updates the thread's preview. The network panel checks the user's role, builds its UI once,
 * shows the Network tab and starts loading the chain.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.System;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Ixroto.Domain;
using Ixroto.Application;
using Ixroto.Application.Chat;
#nullable enable

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    // === Чат между сотрудниками POS ===============================================

    private Border BuildChatThreadRow(ChatThreadDto thread)
    {
        // A selected row gets an accent background and border further down, so only the thread
        // matching chatSelectedThreadId is highlighted.
        bool isSelected = chatSelectedThreadId == thread.Id;
        var grid = new Grid { ColumnSpacing = 8d };
        // The star column takes the title and preview, so long text is cut with an ellipsis. The
        // auto column holds the time and the unread badge.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { Spacing = 2d };
        text.Children.Add(new TextBlock
        {
            Text = thread.Title,
            FontWeight = FontWeights.SemiBold,
            FontSize = 14d,
            Foreground = Res("IxrotoTextBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1
        });
        // A non-empty preview is prefixed with the sender's name when there is one, for example
        // "Cashier: hello". A null or empty preview shows the "no messages" placeholder. A
        // whitespace-only preview has Length > 0, so it still counts as a preview.
        string preview = thread.LastMessagePreview is { Length: > 0 }
            ? string.IsNullOrWhiteSpace(thread.LastSenderName)
                ? thread.LastMessagePreview
                : thread.LastSenderName + ": " + thread.LastMessagePreview
            : "Нет сообщений";
        text.Children.Add(new TextBlock
        {
            Text = preview,
            Foreground = Res("IxrotoMutedTextBrush"),
            FontSize = 12d,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1
        });
        grid.Children.Add(text);

        var side = new StackPanel { Spacing = 4d, HorizontalAlignment = HorizontalAlignment.Right };
        // The time label is added only when the thread has a last-message timestamp, so empty
        // threads show just the badge column.
        if (thread.LastMessageAtUtc is { } at)
        {
            side.Children.Add(new TextBlock
            {
                Text = ChatTimeLabel(at),
                Foreground = Res("IxrotoMutedTextBrush"),
                FontSize = 11d,
                HorizontalAlignment = HorizontalAlignment.Right
            });
        }
        // Zero or negative unread counts get no badge.
        if (thread.UnreadCount > 0)
        {
            var badge = MakeBadge(thread.UnreadCount.ToString(), "IxrotoDangerBrush");
            badge.HorizontalAlignment = HorizontalAlignment.Right;
            side.Children.Add(badge);
        }
        Grid.SetColumn(side, 1);
        grid.Children.Add(side);

        // The selected background uses alpha 0x1A, which is 26 of 255 (about 10% opacity), so the
        // accent colour is only tinted in.
        var row = new Border
        {
            Child = grid,
            Background = isSelected ? WithAlpha(Res("IxrotoAccentBrush"), 0x1A) : Res("IxrotoSurfaceSoftBrush"),
            BorderBrush = isSelected ? Res("IxrotoAccentBrush") : Res("IxrotoBorderBrush"),
            BorderThickness = new Thickness(1d),
            CornerRadius = new CornerRadius(10d),
            Padding = new Thickness(10d, 8d, 10d, 8d)
        };
        // The task from OpenChatThreadAsync is not awaited, so the handler returns at its first
        // await.
        row.PointerPressed += (_, _) => OpenChatThreadAsync(thread);
        return row;
    }

    private async Task OpenChatThreadAsync(ChatThreadDto thread)
    {
        // Resetting the cursor to 0 and clearing the seen set makes the next fetch load the new
        // thread from its start. Without this, seqs from the previous thread would be skipped as
        // duplicates.
        chatSelectedThreadId = thread.Id;
        chatMaxSeenSeq = 0;
        chatSeenSeqs.Clear();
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

        // Thread DTOs are records, so the opened thread is replaced by a copy with UnreadCount 0.
        // The list is then rebuilt and re-rendered, which clears its badge at once.
        chatThreads = chatThreads
            .Select(t => t.Id == thread.Id ? t with { UnreadCount = 0 } : t)
            .ToList();
        RenderChatThreads();

        await FetchChatMessagesAsync(markRead: true);
    }

    private async Task FetchChatMessagesAsync(bool markRead)
    {
        // The chatMessagesFetching flag stops overlapping fetches. The call also returns silently
        // when no thread is selected, the panel is not built or the client is not authenticated.
        if (chatMessagesFetching || chatSelectedThreadId is not { } threadId || chatMessagesPanel is null || !syncClient.IsAuthenticated)
        {
            return;
        }
        chatMessagesFetching = true;
        try
        {
            // chatMaxSeenSeq is passed as the paging cursor with a page limit of PosChatPageLimit.
            var messages = await syncClient.ListChatMessagesAsync(threadId, chatMaxSeenSeq, PosChatPageLimit, CancellationToken.None);
            // The thread id is captured before the await and compared afterwards, so replies for
            // an abandoned thread never reach the panel that now shows another thread.
            if (chatSelectedThreadId != threadId)
            {
                return; // пока грузили, открыли другой поток
            }
            bool added = false;
            // Sorting by Seq keeps bubbles in order. Example: seen {5, 6}, cursor 6, reply [7, 6].
            // Seq 6 is skipped but the cursor stays 6, then 7 is drawn and the cursor becomes 7.
            foreach (var message in messages.OrderBy(m => m.Seq))
            {
                if (!chatSeenSeqs.Add(message.Seq))
                {
                    // A duplicate still advances the cursor, so the next request never starts
                    // below a seq already shown.
                    chatMaxSeenSeq = Math.Max(chatMaxSeenSeq, message.Seq);
                    continue;
                }
                chatMessagesPanel.Children.Add(BuildChatBubble(message));
                chatMaxSeenSeq = Math.Max(chatMaxSeenSeq, message.Seq);
                added = true;
            }
            // Scrolling and read marking happen only when at least one new bubble was appended.
            if (added)
            {
                ScrollChatToBottom();
                if (markRead && chatMaxSeenSeq > 0)
                {
                    try
                    {
                        // The highest seq drawn is sent as the read position.
                        await syncClient.MarkChatReadAsync(threadId, new Ixroto.Application.Chat.MarkChatReadRequest(chatMaxSeenSeq), CancellationToken.None);
                    }
                    catch
                    {
                        // сбой отметки «прочитано» не должен ронять загрузку
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any load failure, including one from the list call, appears in the compose error
            // line and not as a dialog.
            ShowChatComposeError("Не удалось загрузить сообщения: " + ex.Message);
        }
        finally
        {
            // The flag is cleared in finally, so a failed or abandoned fetch does not block later
            // fetches.
            chatMessagesFetching = false;
        }
    }

    private FrameworkElement BuildChatBubble(ChatMessageDto message)
    {
        // currentUser is dereferenced with the null-forgiving operator. isMine picks the side,
        // colours and whether the sender's name is shown.
        bool isMine = message.SenderUserId == currentUser!.Id;

        var panel = new StackPanel { Spacing = 2d };
        // Own messages show only the time. Others show the name and the time, joined by a middle
        // dot.
        string meta = isMine
            ? ChatTimeLabel(message.CreatedAtUtc)
            : message.SenderName + " · " + ChatTimeLabel(message.CreatedAtUtc);
        panel.Children.Add(new TextBlock
        {
            Text = meta,
            FontSize = 11d,
            Foreground = isMine
                ? new SolidColorBrush(Windows.UI.Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF))
                : Res("IxrotoMutedTextBrush")
        });
        panel.Children.Add(new TextBlock
        {
            Text = message.Body,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            FontSize = 14d,
            Foreground = isMine
                ? (Brush)new SolidColorBrush(Colors.White)
                : Res("IxrotoTextBrush")
        });

        // Bubbles are capped at 560 px wide and aligned right for own messages, left for others.
        return new Border
        {
            Child = panel,
            MaxWidth = 560d,
            HorizontalAlignment = isMine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Background = isMine ? Res("IxrotoAccentBrush") : Res("IxrotoSurfaceSoftBrush"),
            BorderBrush = isMine ? Res("IxrotoAccentDarkBrush") : Res("IxrotoBorderBrush"),
            BorderThickness = new Thickness(1d),
            CornerRadius = new CornerRadius(12d),
            Padding = new Thickness(12d, 8d, 12d, 8d)
        };
    }

    private void ScrollChatToBottom()
    {
        if (chatMessagesScroll is null)
        {
            return;
        }
        // The scroll is queued on the dispatcher, and ScrollableHeight is read when the lambda
        // runs. Adding 10000 aims past the end, so the view lands at the bottom without animation.
        DispatcherQueue.TryEnqueue(() =>
            chatMessagesScroll.ChangeView(null, chatMessagesScroll.ScrollableHeight + 10000d, null, true));
    }

    private void ChatMessageBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Every Enter sends, with or without modifiers. The send task is discarded.
        if (e.Key == VirtualKey.Enter)
        {
            e.Handled = true; // не даём Enter вставить перенос строки — Enter всегда «отправить»
            _ = SendChatMessageFromBoxAsync();
        }
    }

    private async Task SendChatMessageFromBoxAsync()
    {
        if (chatMessageBox is null || chatSendButton is null || chatSelectedThreadId is not { } threadId)
        {
            return;
        }
        if (!chatSendButton.IsEnabled)
        {
            return;
        }
        // Null text becomes empty and is trimmed, so whitespace-only input is ignored. The length
        // limit is checked on the trimmed text.
        string body = (chatMessageBox.Text ?? string.Empty).Trim();
        if (body.Length == 0)
        {
            return;
        }
        if (body.Length > PosChatMaxBodyLength)
        {
            ShowChatComposeError($"Сообщение слишком длинное (максимум {PosChatMaxBodyLength} символов).");
            return;
        }
        // The button stays disabled during the request to block double sends by click. Enter in
        // the box is checked against the same state above.
        chatSendButton.IsEnabled = false;
        try
        {
            // The box is cleared only after a successful send, so on failure the text stays for a
            // retry.
            var sent = await syncClient.SendChatMessageAsync(threadId, new Ixroto.Application.Chat.SendChatMessageRequest(body), CancellationToken.None);
            chatMessageBox.Text = string.Empty;
            HideChatComposeError();
            // если поток за время отправки не переключили — добавляем пузырь сразу
            if (chatSelectedThreadId == threadId && chatSeenSeqs.Add(sent.Seq) && chatMessagesPanel is not null)
            {
                // The bubble is appended only if the same thread is still selected and the seq is
                // new to chatSeenSeqs. If a fetch already drew this message, Add returns false and
                // it is not drawn twice.
                chatMessagesPanel.Children.Add(BuildChatBubble(sent));
                ScrollChatToBottom();
            }
            // Math.Max keeps LastSeq from moving backwards if the list already knows a later
            // message. The preview is built from the body by ChatPolicy, and the unread count is
            // zeroed because the sender has seen the thread.
            chatThreads = chatThreads
                .Select(t => t.Id == threadId
                    ? t with
                    {
                        LastSeq = Math.Max(t.LastSeq, sent.Seq),
                        LastMessagePreview = Ixroto.Application.Chat.ChatPolicy.BuildPreview(sent.Body),
                        LastSenderName = sent.SenderName,
                        LastMessageAtUtc = sent.CreatedAtUtc,
                        UnreadCount = 0
                    }
                    : t)
                .ToList();
            RenderChatThreads();
        }
        catch (ApiRuleException ex)
        {
            // Rule errors from the API are shown as their message alone. Any other failure gets
            // the "failed to send" prefix.
            ShowChatComposeError(ex.Message);
        }
        catch (Exception ex)
        {
            ShowChatComposeError("Не удалось отправить: " + ex.Message);
        }
        finally
        {
            // Re-enabling the button in finally also reopens the Enter path, and the box gets
            // focus back on success or failure.
            chatSendButton.IsEnabled = true;
            chatMessageBox.Focus(FocusState.Programmatic);
        }
    }

    private void ShowChatComposeError(string message)
    {
        // Both helpers do nothing when the error TextBlock has not been created.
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

    private static string ChatTimeLabel(DateTimeOffset value)
    {
        var local = value.ToLocalTime();
        // Today's messages show "HH:mm". Any other local day adds day and month in front, as
        // "dd.MM HH:mm". The comparison uses local dates, so a message just before midnight shows
        // its date the next morning.
        return local.Date == DateTimeOffset.Now.Date ? local.ToString("HH:mm") : local.ToString("dd.MM HH:mm");
    }

    /// <summary>
    /// Only the Owner and Administrator roles pass.
    /// </summary>
    private bool CanUseErp => currentUser.Role is UserRole.Owner or UserRole.Administrator;

    private void InitErpPanel()
    {
        // Other roles get a notice and are returned to the dashboard panel.
        if (!CanUseErp)
        {
            ShowAction("Раздел «Мои аптеки» доступен только владельцу или администратору.");
            ShowPanel("dashboard");
            return;
        }
        // The panel tree is built once, and the flag is set only after building has finished.
        if (!erpPanelBuilt)
        {
            BuildErpPanel();
            erpPanelBuilt = true;
        }
        // The Network tab is shown before the chain loads, and the load is started without await.
        ShowErpTab(ErpTab.Network);
        LoadChainAsync();
    }

    private void OpenErpNetwork_Click(object sender, RoutedEventArgs e)
    {
        // This button and the one in settings both call LaunchErpApp.
        LaunchErpApp();
    }

    private void AddPharmacyFromSettings_Click(object sender, RoutedEventArgs e)
    {
        LaunchErpApp();
    }

    private async Task<bool> EnsureErpAuthAsync()
    {
        // An authenticated client returns at once. Otherwise the shared sign-in runs with
        // verifyWithServer false.
        if (syncClient.IsAuthenticated)
        {
            return true;
        }
        bool ok = await EnsureAuthenticatedForSyncAsync(verifyWithServer: false);
        return ok;
    }

    private void BuildErpPanel()
    {
        // The root has three rows: the summary card, the tab and action bar, and the tab content,
        // which fills the remaining height.
        var root = new Grid { RowSpacing = 12d };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1d, GridUnitType.Star) });

        var headerStack = new StackPanel { Spacing = 4d };
        headerStack.Children.Add(new TextBlock
        {
            Text = "Сеть аптек",
            FontWeight = FontWeights.Bold,
            FontSize = 18d,
            Foreground = Res("IxrotoTextBrush")
        });
        // erpHeaderStats and erpHeaderBest are kept as fields so later code can update them. The
        // best line starts collapsed.
        erpHeaderStats = new TextBlock
        {
            Text = "Загружаем сводку по сети…",
            Foreground = Res("IxrotoMutedTextBrush"),
            FontSize = 13d,
            TextWrapping = TextWrapping.Wrap
        };
        erpHeaderBest = new TextBlock
        {
            Foreground = Res("IxrotoMutedTextBrush"),
            FontSize = 12d,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };
        headerStack.Children.Add(erpHeaderStats);
        headerStack.Children.Add(erpHeaderBest);
        var headerCard = WrapCard(headerStack);
        Grid.SetRow(headerCard, 0);
        root.Children.Add(headerCard);

        // Навигация по вкладкам + локальные действия
        var navBar = new Grid();
        navBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
        navBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var tabsStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8d };
        // The dashboard tab starts collapsed. Network starts checked, which matches the tab
        // InitErpPanel opens.
        erpTabDashboardButton = new ToggleButton { Content = "Главный дашборд", MinWidth = 150d, Visibility = Visibility.Collapsed };
        erpTabNetworkButton = new ToggleButton { Content = "Сеть", IsChecked = true, MinWidth = 110d };
        erpTabReplenishButton = new ToggleButton { Content = "Пополнение", MinWidth = 130d };
        erpTabSearchButton = new ToggleButton { Content = "Поиск товара", MinWidth = 130d };
        erpTabPricesButton = new ToggleButton { Content = "Цены", MinWidth = 110d };
        erpTabTransfersButton = new ToggleButton { Content = "Перемещения сети", MinWidth = 160d };
        // Each toggle's click handler calls ShowErpTab with its own tab.
        erpTabDashboardButton.Click += (_, _) => ShowErpTab(ErpTab.Dashboard);
        erpTabNetworkButton.Click += (_, _) => ShowErpTab(ErpTab.Network);
        erpTabReplenishButton.Click += (_, _) => ShowErpTab(ErpTab.Replenishment);
        erpTabSearchButton.Click += (_, _) => ShowErpTab(ErpTab.Search);
        erpTabPricesButton.Click += (_, _) => ShowErpTab(ErpTab.Prices);
        erpTabTransfersButton.Click += (_, _) => ShowErpTab(ErpTab.Transfers);
        tabsStack.Children.Add(erpTabDashboardButton);
        tabsStack.Children.Add(erpTabNetworkButton);
        tabsStack.Children.Add(erpTabReplenishButton);
        tabsStack.Children.Add(erpTabSearchButton);
        tabsStack.Children.Add(erpTabPricesButton);
        tabsStack.Children.Add(erpTabTransfersButton);
        navBar.Children.Add(tabsStack);

        var actionsStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8d,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var addPharmacyButton = new Button { Content = "＋ Добавить аптеку / склад" };
        // Both action handlers start async work and do not await it.
        addPharmacyButton.Click += (_, _) => ShowAddPharmacyDialogAsync();
        actionsStack.Children.Add(addPharmacyButton);
        var erpRefresh = new Button { Content = "Обновить" };
        erpRefresh.Click += (_, _) => LoadChainAsync();
        actionsStack.Children.Add(erpRefresh);

        Grid.SetColumn(actionsStack, 1);
        navBar.Children.Add(actionsStack);

        Grid.SetRow(navBar, 1);
        root.Children.Add(navBar);

        // Контенты вкладок — каждый в своей отдельной обёртке.
        var sections = new Grid();
        // All six sections go into the same cell of a grid with no row or column definitions, so
        // they overlap in one area.
        sections.Children.Add(BuildDashboardSection());
        sections.Children.Add(BuildNetworkSection());
        sections.Children.Add(BuildReplenishSection());
        sections.Children.Add(BuildSearchSection());
        sections.Children.Add(BuildPricesSection());
        sections.Children.Add(BuildTransfersSection());
        Grid.SetRow(sections, 2);
        root.Children.Add(sections);

        // The host is cleared first, so it holds only this one root.
        ErpPanelHost.Children.Clear();
        ErpPanelHost.Children.Add(root);
    }
}
