/*
 * Builds and runs two ERP screens in the main window. The first is a price list: products are
 * added as rows, given prices and pushed to the checked pharmacies. The second is a network
 * transfers list, where requested transfers can be accepted or rejected. Price rows live both as
 * cards in erpPriceLinesPanel and as tuples in erpPriceItems; AddPriceLine and each row's remove
 * button keep the two in step, and ApplyPricePushAsync reads the tuples. BuildTransfersSection
 * creates the status text and list panel that LoadTransfersAsync, RenderTransfers and
 * ResolveTransferAsync update, and those methods return at once while the fields are null. Every
 * server call first passes EnsureErpAuthAsync and reports its outcome through a coloured status
 * TextBlock.
 */
using System.Globalization;
using Ixroto.Application;
using Ixroto.Application.Erp;
using Ixroto.Domain.Network;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ixroto.Erp.WinUI
{
    public sealed partial class MainWindow
    {
        /// <summary>
        /// Adds one editable price row for a product. A product already in erpPriceItems is refused
        /// with a notice, so each ProductId appears at most once and the remove handler's RemoveAll
        /// deletes only this row's entry.
        /// </summary>
        private void AddPriceLine(Guid productId, string name)
        {
            // Without the host panel no card can be shown, so nothing is recorded either, which
            // keeps the list and the visible cards in step.
            if (erpPriceLinesPanel is null) return;
            if (erpPriceItems.Any(x => x.ProductId == productId))
            {
                ShowAction($"«{name}» уже в списке цен.");
                return;
            }

            // Four columns: the icon, the product name taking the remaining width, a fixed
            // 120-pixel price box and the remove button.
            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var chip = IxrotoErpUi.IconChip("\uE8EC", "IxrotoAccentAmber", 40);
            chip.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(chip, 0);
            row.Children.Add(chip);

            var nameTb = new TextBlock
            {
                Text = name,
                FontWeight = FontWeights.SemiBold,
                Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            };
            Grid.SetColumn(nameTb, 1);
            row.Children.Add(nameTb);

            var priceBox = IxrotoErpUi.InputField(placeholder: "Цена, TJS");
            priceBox.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(priceBox, 2);
            row.Children.Add(priceBox);

            var removeButton = new Button
            {
                Content = new FontIcon { Glyph = "\uE74D", FontFamily = IxrotoErpUi.IconFont, FontSize = 14 },
                Background = IxrotoErpUi.Res("IxrotoFieldBrush"),
                Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(11, 8, 11, 8),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(removeButton, 3);
            row.Children.Add(removeButton);

            // The tuple holds a reference to the price TextBox itself, so ApplyPricePushAsync
            // reads whatever the user has typed at push time.
            var card = IxrotoErpUi.Card(row, 14);
            erpPriceItems.Add((productId, name, priceBox));
            erpPriceLinesPanel.Children.Add(card);

            // The closure captures this row's card and productId, so each button removes only its
            // own card and its own list entry.
            removeButton.Click += (_, _) =>
            {
                erpPriceLinesPanel.Children.Remove(card);
                erpPriceItems.RemoveAll(x => x.ProductId == productId);
            };
        }

        /// <summary>
        /// Checks every price row and the store selection before touching the server, then sends
        /// one PricePushRequest covering all checked stores and all items together. The first
        /// invalid row stops the whole push.
        /// </summary>
        private async Task ApplyPricePushAsync()
        {
            if (erpPriceStatus is null) return;

            // Guard: items parse to valid decimal > 0
            var items = new List<PricePushItem>();
            foreach (var (productId, name, priceBox) in erpPriceItems)
            {
                // Commas become dots, so a value typed as 12,50 parses under the invariant culture
                // as 12.50. An empty box becomes an empty string and fails the parse.
                var text = (priceBox.Text ?? string.Empty).Trim().Replace(',', '.');
                // Zero and negative prices are rejected along with unparsable text, and the
                // message names the offending product.
                if (!decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var price) || price <= 0m)
                {
                    erpPriceStatus.Foreground = IxrotoErpUi.Res("IxrotoWarnBrush");
                    erpPriceStatus.Text = $"Укажите корректную цену для «{name}».";
                    return;
                }
                items.Add(new PricePushItem(productId, price));
            }

            // Reached with zero items only when erpPriceItems is empty, since every row either
            // adds an item or returns earlier.
            if (items.Count == 0)
            {
                erpPriceStatus.Foreground = IxrotoErpUi.Res("IxrotoWarnBrush");
                erpPriceStatus.Text = "Добавьте хотя бы один товар с новой ценой.";
                return;
            }

            // IsChecked is a nullable bool, so comparing with true leaves out both unchecked and
            // indeterminate boxes.
            var storeIds = erpPriceStoreChecks
                .Where(x => x.Check.IsChecked == true)
                .Select(x => x.PharmacyId)
                .ToList();

            if (storeIds.Count == 0)
            {
                erpPriceStatus.Foreground = IxrotoErpUi.Res("IxrotoWarnBrush");
                erpPriceStatus.Text = "Отметьте хотя бы одну аптеку.";
                return;
            }

            // The status turns muted while the request is in flight. The try block covers the
            // login check as well as the push, so failures in either reach the catch handlers.
            erpPriceStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
            erpPriceStatus.Text = "Применяем цены…";
            try
            {
                if (!await EnsureErpAuthAsync())
                {
                    erpPriceStatus.Foreground = IxrotoErpUi.Res("IxrotoWarnBrush");
                    erpPriceStatus.Text = "Нужен вход на сервер, чтобы применить цены.";
                    return;
                }

                var result = await syncClient.PushPricesAsync(new PricePushRequest(storeIds, items), CancellationToken.None);
                erpPriceStatus.Foreground = IxrotoErpUi.Res("IxrotoSuccessBrush");
                // The applied count and the store count come from the server response, not from
                // the local item and store lists.
                erpPriceStatus.Text = $"Готово: применено цен {result.TotalApplied} в {result.Stores.Count} аптеках.";
            }
            catch (ApiRuleException ex)
            {
                // Rule violations reported by the server are shown as they are, while any other
                // exception gets a generic prefix below.
                erpPriceStatus.Foreground = IxrotoErpUi.Res("IxrotoDangerBrush");
                erpPriceStatus.Text = ex.Message;
            }
            catch (Exception ex)
            {
                erpPriceStatus.Foreground = IxrotoErpUi.Res("IxrotoDangerBrush");
                erpPriceStatus.Text = $"Не удалось применить цены: {ex.Message}";
            }
        }

        // ----------------------------------------------------------------
        // Вкладка «Перемещения сети»: ERP видит запросы перемещений из мобильного
        // приложения и решает по ним — принять полностью или отклонить.
        // ----------------------------------------------------------------
        private FrameworkElement BuildTransfersSection()
        {
            var header = IxrotoErpUi.GradientHeader(
                "Перемещения сети",
                "Входящие в аптеку нужно принять, чтобы товар зачислился на остатки.");

            var refreshButton = IxrotoErpUi.SoftButton("Обновить список");
            // The load task is discarded. LoadTransfersAsync catches its own exceptions, and its
            // loading flag makes a click during a running load do nothing.
            refreshButton.Click += (_, _) => _ = LoadTransfersAsync();

            var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, VerticalAlignment = VerticalAlignment.Center };
            controls.Children.Add(refreshButton);

            var actionsRow = IxrotoErpUi.Card(controls, 18);

            // Kept in fields so the load, render and resolve methods can reach this status line
            // and list after the section is built.
            erpTransfersStatus = new TextBlock
            {
                Text = "Здесь появляются перемещения между складами и аптеками сети. Входящие в аптеку нужно принять, чтобы товар зачислился на остатки.",
                Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
                TextWrapping = TextWrapping.Wrap,
            };

            erpTransfersList = new StackPanel { Spacing = 12 };

            var panel = new StackPanel { Spacing = 14 };
            panel.Children.Add(header);
            panel.Children.Add(actionsRow);
            panel.Children.Add(erpTransfersStatus);
            panel.Children.Add(erpTransfersList);
            return IxrotoErpUi.WrapScroll(panel);
        }

        private async Task LoadTransfersAsync()
        {
            // erpTransfersLoading keeps loads from overlapping. A call made while another is
            // running returns without doing anything, and that includes the reload asked for after
            // a resolve.
            if (erpTransfersLoading || erpTransfersStatus is null || erpTransfersList is null) return;
            erpTransfersLoading = true;
            erpTransfersStatus.Visibility = Visibility.Visible;
            erpTransfersStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
            erpTransfersStatus.Text = "Загружаем перемещения…";
            try
            {
                if (!await EnsureErpAuthAsync())
                {
                    erpTransfersStatus.Foreground = IxrotoErpUi.Res("IxrotoWarnBrush");
                    erpTransfersStatus.Text = "Нужен вход на сервер, чтобы показать перемещения сети.";
                    return;
                }
                var transfers = await syncClient.GetTransfersAsync(CancellationToken.None);
                RenderTransfers(transfers);
            }
            catch (Exception ex)
            {
                erpTransfersStatus.Visibility = Visibility.Visible;
                erpTransfersStatus.Foreground = IxrotoErpUi.Res("IxrotoDangerBrush");
                erpTransfersStatus.Text = $"Не удалось загрузить перемещения: {ex.Message}";
            }
            finally
            {
                // Cleared in finally, so the early return after a failed login and any exception
                // both allow the next load.
                erpTransfersLoading = false;
            }
        }

        /// <summary>
        /// Replaces all transfer cards with fresh ones built from the given list. It refreshes the
        /// navigation badge from the same list, so the count and the cards agree.
        /// </summary>
        private void RenderTransfers(IReadOnlyList<TransferDto> items)
        {
            if (erpTransfersList is null || erpTransfersStatus is null) return;

            // The badge counts only Requested transfers. For example, two Requested and one
            // Accepted show as three cards and a count of 2.
            UpdateTransfersBadge(items.Count(IsActionable));
            erpTransfersList.Children.Clear();

            if (items.Count == 0)
            {
                erpTransfersStatus.Visibility = Visibility.Visible;
                erpTransfersStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
                erpTransfersStatus.Text = "Перемещений пока нет. Они создаются на вкладке «Пополнение» или в мобильном приложении.";
                return;
            }

            erpTransfersStatus.Visibility = Visibility.Collapsed;
            // Actionable transfers come first, because true sorts after false and the order is
            // descending. Within each group, the newest request comes first.
            foreach (var transfer in items
                .OrderByDescending(IsActionable)
                .ThenByDescending(x => x.RequestedAtUtc))
            {
                erpTransfersList.Children.Add(BuildTransferCard(transfer));
            }
        }

        private static bool IsActionable(TransferDto transfer) => transfer.Status == TransferStatus.Requested;

        /// <summary>
        /// Nothing changes if the Transfers label is not in navLabels. A count of 3 reads
        /// Перемещения (3), and 0 gives the plain label.
        /// </summary>
        private void UpdateTransfersBadge(int actionableCount)
        {
            if (navLabels.TryGetValue(ErpNav.Transfers, out var label))
            {
                label.Text = actionableCount > 0 ? $"Перемещения ({actionableCount})" : "Перемещения";
            }
        }

        /// <summary>
        /// Builds one transfer card: route and status badge on top, then request time and line
        /// count, then one row per line, and accept and reject buttons for Requested transfers
        /// only.
        /// </summary>
        private Border BuildTransferCard(TransferDto transfer)
        {
            var panel = new StackPanel { Spacing = 8 };

            var top = new Grid { ColumnSpacing = 12 };
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The chip gets no column set, so it sits in the default column 0.
            top.Children.Add(IxrotoErpUi.IconChip("\uE8AB", "IxrotoAccentIndigo", 40));

            var routeBlock = new TextBlock
            {
                Text = $"{transfer.SourceStoreName} → {transfer.DestinationStoreName}",
                FontWeight = FontWeights.Bold,
                FontSize = 20,
                Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(routeBlock, 1);
            top.Children.Add(routeBlock);

            var badge = IxrotoErpUi.MakeBadge(TransferStatusLabel(transfer.Status), TransferStatusBrushKey(transfer.Status));
            badge.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(badge, 2);
            top.Children.Add(badge);

            panel.Children.Add(top);

            // The request time is stored in UTC and converted to local time only for display.
            panel.Children.Add(new TextBlock
            {
                Text = $"Запрошено {transfer.RequestedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm} · позиций: {transfer.Lines.Count}",
                Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
            });

            foreach (var line in transfer.Lines)
            {
                var lineGrid = new Grid { ColumnSpacing = 10 };
                lineGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                lineGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // Line names are built from the product id alone, with no catalog lookup.
                lineGrid.Children.Add(new TextBlock
                {
                    Text = TransferProductName(line.ProductId),
                    Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center,
                });

                // QuantityBase is cast to double for FmtQty, so the displayed quantity goes
                // through double formatting.
                var qtyBlock = new TextBlock
                {
                    Text = $"{IxrotoErpUi.FmtQty((double)line.QuantityBase)} ед",
                    FontWeight = FontWeights.SemiBold,
                    Foreground = IxrotoErpUi.Res("IxrotoAccentDarkBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right,
                };
                Grid.SetColumn(qtyBlock, 1);
                lineGrid.Children.Add(qtyBlock);

                panel.Children.Add(lineGrid);
            }

            if (IsActionable(transfer))
            {
                var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };
                var acceptButton = IxrotoErpUi.PrimaryButton("Принять");
                var rejectButton = IxrotoErpUi.SoftButton("Отклонить");
                // Both buttons are passed to each handler, so either click disables the pair for
                // this card.
                acceptButton.Click += (_, _) => _ = ResolveTransferAsync(transfer, accept: true, acceptButton, rejectButton);
                rejectButton.Click += (_, _) => _ = ResolveTransferAsync(transfer, accept: false, acceptButton, rejectButton);
                actions.Children.Add(acceptButton);
                actions.Children.Add(rejectButton);
                panel.Children.Add(actions);
            }

            return IxrotoErpUi.WrapCard(panel);
        }

        /// <summary>
        /// Shows the first 8 of the 32 hex digits that the N format gives without hyphens. An id
        /// starting 3f2a9c1e becomes Товар 3f2a9c1e.
        /// </summary>
        private static string TransferProductName(Guid productId) => $"Товар {productId.ToString("N")[..8]}";

        /// <summary>
        /// Values outside the five listed statuses fall back to the enum member's name.
        /// </summary>
        private static string TransferStatusLabel(TransferStatus status) => status switch
        {
            TransferStatus.Requested => "Запрошено",
            TransferStatus.Accepted => "Принято",
            TransferStatus.Rejected => "Отклонено",
            TransferStatus.Cancelled => "Отменено",
            TransferStatus.Draft => "Черновик",
            _ => status.ToString(),
        };

        /// <summary>
        /// Only three statuses get a colour of their own; Cancelled, Draft and any other status
        /// share the muted text brush.
        /// </summary>
        private static string TransferStatusBrushKey(TransferStatus status) => status switch
        {
            TransferStatus.Requested => "IxrotoWarnBrush",
            TransferStatus.Accepted => "IxrotoSuccessBrush",
            TransferStatus.Rejected => "IxrotoDangerBrush",
            _ => "IxrotoMutedTextBrush",
        };

        /// <summary>
        /// Sends the accept or reject decision for one transfer. On success it reloads the whole
        /// list, so the card is replaced by one showing the new status.
        /// </summary>
        private async Task ResolveTransferAsync(
            TransferDto transfer,
            bool accept,
            Button acceptButton,
            Button rejectButton)
        {
            if (erpTransfersStatus is null) return;

            // The buttons are disabled before any await, so a quick second click cannot start a
            // second request.
            acceptButton.IsEnabled = false;
            rejectButton.IsEnabled = false;
            erpTransfersStatus.Visibility = Visibility.Visible;
            erpTransfersStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
            erpTransfersStatus.Text = accept ? "Принимаем перемещение…" : "Отклоняем перемещение…";

            try
            {
                // After a failed login the method returns with both buttons still disabled. They
                // come back only when the list is rendered again.
                if (!await EnsureErpAuthAsync())
                {
                    erpTransfersStatus.Foreground = IxrotoErpUi.Res("IxrotoWarnBrush");
                    erpTransfersStatus.Text = "Нужен вход на сервер, чтобы обработать перемещение сети.";
                    return;
                }
                // One endpoint handles both decisions, and the flag in AcceptTransferRequest
                // chooses which.
                var updated = await syncClient.ResolveTransferAsync(transfer.Id, new AcceptTransferRequest(accept), CancellationToken.None);
                erpTransfersStatus.Foreground = IxrotoErpUi.Res("IxrotoSuccessBrush");
                // The accepted amount is the sum of QuantityBase over the lines the server
                // returns, so lines of 10 and 5 give 15. The destination name also comes from that
                // response.
                erpTransfersStatus.Text = accept
                    ? $"Перемещение принято: {FormatGoodsShort(updated.Lines.Sum(x => x.QuantityBase))} зачислено в «{updated.DestinationStoreName}»."
                    : "Перемещение отклонено.";
                // The reload rebuilds the cards, so the disabled buttons are discarded rather than
                // re-enabled here.
                await LoadTransfersAsync();
            }
            catch (ApiRuleException ex)
            {
                // After a rule rejection the buttons stay disabled, while the general failure path
                // below turns them back on so the user can retry.
                erpTransfersStatus.Foreground = IxrotoErpUi.Res("IxrotoDangerBrush");
                erpTransfersStatus.Text = ex.Message;
            }
            catch (Exception ex)
            {
                erpTransfersStatus.Foreground = IxrotoErpUi.Res("IxrotoDangerBrush");
                erpTransfersStatus.Text = $"Не удалось обработать перемещение: {ex.Message}";
                acceptButton.IsEnabled = true;
                rejectButton.IsEnabled = true;
            }
        }
    }
}
