/*
 * Builds the supplier-facing parts of the main window: rows for linked suppliers with a revoke
 * action, a dialog that shows an invite code, cards for distribution orders with accept and
 * reject, and the supplier's own catalog section. Revoking a link or resolving an order asks for
 * confirmation, calls syncClient, then reloads through LoadSuppliersPanelAsync, which rebuilds the
 * cards. Order cards are drawn from the shared distributionOrders list into supplierOrdersPanel.
 * The catalog is read through supplyGateway into supplierOffers. BuildSupplierCatalogSection must
 * run before LoadSupplierCatalogAsync, because loading does nothing while the status and panel
 * fields are still null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Ixroto.Application.Suppliers;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow
{
    // ── Карточка связанного поставщика (и отзыв связи) ──────────────

    private Border BuildSupplierLinkRow(ErpSupplierLinkDto link)
    {
        // The star column takes the width left over, so the name and contact block stretches and
        // the revoke button in the last Auto column stays at the right edge.
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var chip = IxrotoErpUi.IconChip("\uE77B", "IxrotoAccentIndigo", 40);
        chip.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(chip, 0);
        grid.Children.Add(chip);

        var info = new StackPanel { Spacing = 3 };
        Grid.SetColumn(info, 1);
        var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // A null SupplierName means no supplier has joined the link yet, so a placeholder is shown
        // in the muted brush instead of the normal text brush.
        nameRow.Children.Add(new TextBlock
        {
            Text = link.SupplierName ?? "Ожидает поставщика",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            FontSize = 14,
            Foreground = link.SupplierName is null ? IxrotoErpUi.Res("IxrotoMutedTextBrush") : IxrotoErpUi.Res("IxrotoTextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The badge text and colour both come from the raw status string through the two switch
        // helpers further down.
        nameRow.Children.Add(IxrotoErpUi.MakeBadge(SupplierLinkStatusLabel(link.Status), SupplierLinkStatusBrushKey(link.Status)));
        info.Children.Add(nameRow);

        // Blank email and phone are skipped, but the creation date is always added. The activation
        // and revocation dates appear only when set. With an email, no phone and an activation
        // date, the line reads "email · создана … · активна с …".
        var contactParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(link.SupplierEmail)) contactParts.Add(link.SupplierEmail!);
        if (!string.IsNullOrWhiteSpace(link.SupplierPhone)) contactParts.Add(link.SupplierPhone!);
        // The timestamps are stored in UTC and are turned into local time only for display, in
        // day.month.year form.
        contactParts.Add($"создана {link.CreatedAtUtc.ToLocalTime():dd.MM.yyyy}");
        if (link.ActivatedAtUtc is { } activated) contactParts.Add($"активна с {activated.ToLocalTime():dd.MM.yyyy}");
        if (link.RevokedAtUtc is { } revoked) contactParts.Add($"отозвана {revoked.ToLocalTime():dd.MM.yyyy}");
        info.Children.Add(new TextBlock
        {
            Text = string.Join(" · ", contactParts),
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        });
        grid.Children.Add(info);

        // The status is compared as a literal string, so only a link whose status is exactly
        // "revoked" loses its revoke button.
        if (link.Status != "revoked")
        {
            var revokeButton = IxrotoErpUi.SoftButton("Отозвать");
            revokeButton.VerticalAlignment = VerticalAlignment.Center;
            // The task is discarded on purpose. RevokeSupplierLinkWithConfirmAsync catches its own
            // exceptions, so nothing escapes into the click handler. The button is passed in so
            // the method can disable it while the request runs.
            revokeButton.Click += (_, _) => _ = RevokeSupplierLinkWithConfirmAsync(link, revokeButton);
            Grid.SetColumn(revokeButton, 3);
            grid.Children.Add(revokeButton);
        }

        return IxrotoErpUi.Card(grid, 14);
    }

    private async Task RevokeSupplierLinkWithConfirmAsync(ErpSupplierLinkDto link, Button revokeButton)
    {
        var confirm = new ContentDialog
        {
            Title = "Отозвать связь?",
            Content = $"Поставщик «{link.SupplierName ?? "ещё не присоединился"}» потеряет доступ к переписке и поставкам.",
            PrimaryButtonText = "Отозвать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot,
        };
        // Any result other than Primary, such as Отмена or closing the dialog, returns with no
        // server call and no change to the button.
        if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
        // The button is disabled only after confirmation, which blocks a second revoke while the
        // first request is in flight.
        revokeButton.IsEnabled = false;
        try
        {
            // CancellationToken.None means the request cannot be cancelled from the UI once it has
            // started.
            await syncClient.RevokeSupplierLinkAsync(link.Id, CancellationToken.None);
            // The reload rebuilds the panel, so the link shows its new status from the server
            // rather than from a local edit.
            await LoadSuppliersPanelAsync();
        }
        catch (Exception ex)
        {
            // Re-enabled only on failure; on success the row is replaced by
            // LoadSuppliersPanelAsync, so this button is gone.
            revokeButton.IsEnabled = true;
            await IxrotoErpUi.ErrorDialog(Content.XamlRoot, "Не удалось отозвать связь", ex.Message);
        }
    }

    // Показ кода приглашения: код отделён пробелами для чтения, «Копировать» кладёт
    // сырой код в буфер обмена.
    private async Task ShowInviteCodeAsync(SupplierLinkInviteResult invite, string storeName)
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            Text = $"Передайте этот код для «{storeName}». Поставщик активирует связь в разделе «Поставки» (кнопка «Ввести код приглашения»).",
            TextWrapping = TextWrapping.Wrap,
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
        });
        // The code is split after its fourth character only for readability, so "ABCD1234" shows
        // as "ABCD 1234". The slice needs a code of at least four characters.
        var display = $"{invite.InviteCode[..4]} {invite.InviteCode[4..]}";
        panel.Children.Add(new TextBlock
        {
            Text = display,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 40,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            CharacterSpacing = 120,
            Foreground = IxrotoErpUi.Res("IxrotoAccentDarkBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
        });

        var copyButton = IxrotoErpUi.SoftButton("Копировать код");
        copyButton.HorizontalAlignment = HorizontalAlignment.Center;
        // The clipboard gets the raw code without the display space. The button label then changes
        // to confirm the copy and stays changed while the dialog is open.
        copyButton.Click += (_, _) =>
        {
            var data = new Windows.ApplicationModel.DataTransfer.DataPackage();
            data.SetText(invite.InviteCode);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data);
            copyButton.Content = "Скопировано";
        };
        panel.Children.Add(copyButton);

        var dialog = new ContentDialog
        {
            Title = "Код приглашения",
            Content = panel,
            CloseButtonText = "Готово",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot,
        };
        // Awaiting the dialog means the returned task completes only when the user closes it.
        await dialog.ShowAsync();
    }

    // ── Предложенные заказы (приём / отклонение) и линии события ────

    private void RenderDistributionOrders()
    {
        // Rendering is skipped until the orders panel and its status text exist.
        if (supplierOrdersPanel is null || supplierOrdersStatus is null) return;
        // The badge is updated before the empty check, so an empty list still resets it to zero
        // offered orders.
        UpdateSupplierOrdersBadge(distributionOrders.Count(o => DistributionOrderStatuses.IsOffered(o.Status)));
        // Old cards are cleared on every render, because each call rebuilds the whole list from
        // distributionOrders.
        supplierOrdersPanel.Children.Clear();

        if (distributionOrders.Count == 0)
        {
            supplierOrdersStatus.Visibility = Visibility.Visible;
            supplierOrdersStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
            supplierOrdersStatus.Text = "Поставок пока нет. Они появятся, когда связанный поставщик предложит заказ.";
            return;
        }
        supplierOrdersStatus.Visibility = Visibility.Collapsed;
        // Offered orders sort first, and orders in each group then run newest first. An older
        // offered order therefore appears above a newer accepted one.
        foreach (var order in distributionOrders.OrderByDescending(o => DistributionOrderStatuses.IsOffered(o.Status)).ThenByDescending(o => o.CreatedAtUtc))
            supplierOrdersPanel.Children.Add(BuildDistributionOrderCard(order));
    }

    private Border BuildDistributionOrderCard(DistributionOrderDto order)
    {
        var panel = new StackPanel { Spacing = 8 };

        // Шапка: иконка, «поставщик → аптека», бейдж статуса.
        var header = new Grid { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The icon is given no column, so it falls into column 0 by default.
        header.Children.Add(IxrotoErpUi.IconChip("\uE7B8", "IxrotoAccentEmerald", 40));
        var title = new TextBlock
        {
            Text = $"{order.SupplierName} → {order.PharmacyName}",
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            FontSize = 20,
            Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(title, 1);
        header.Children.Add(title);
        var badge = IxrotoErpUi.MakeBadge(DistributionStatusLabel(order.Status), DistributionStatusBrushKey(order.Status));
        badge.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(badge, 2);
        header.Children.Add(badge);
        panel.Children.Add(header);

        // "0.##" prints at most two decimals and drops trailing zeros, so 12.50 shows as "12.5"
        // and 12 as "12".
        var meta = new List<string> { $"предложена {order.CreatedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm}", $"позиций: {order.Lines.Count}", $"итого: {order.TotalCost:0.##} {order.Currency}" };
        if (order.ResolvedAtUtc is { } resolvedAt) meta.Add($"обработана {resolvedAt.ToLocalTime():dd.MM.yyyy HH:mm}");
        // Only the presence of an invoice id is shown here, not the id itself.
        if (order.ReceivedPurchaseInvoiceId is not null) meta.Add("приходная накладная создана");
        panel.Children.Add(new TextBlock
        {
            Text = string.Join(" · ", meta),
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        });
        if (!string.IsNullOrWhiteSpace(order.Note))
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Комментарий: " + order.Note,
                Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
            });
        }

        panel.Children.Add(BuildOrderLinesExpander(order));

        // Accept and reject buttons appear only while the order is still offered. Resolved orders
        // get a card that cannot be changed.
        if (DistributionOrderStatuses.IsOffered(order.Status))
        {
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            actions.Margin = new Thickness(0, 4, 0, 0);
            var acceptButton = IxrotoErpUi.PrimaryButton("Принять");
            var rejectButton = IxrotoErpUi.SoftButton("Отклонить");
            // Both buttons go to the handler for each action, so either click disables the pair
            // together.
            acceptButton.Click += (_, _) => _ = ResolveDistributionOrderWithConfirmAsync(order, accept: true, acceptButton, rejectButton);
            rejectButton.Click += (_, _) => _ = ResolveDistributionOrderWithConfirmAsync(order, accept: false, acceptButton, rejectButton);
            actions.Children.Add(acceptButton);
            actions.Children.Add(rejectButton);
            panel.Children.Add(actions);
        }

        return IxrotoErpUi.WrapCard(panel);
    }

    // Линии события только для чтения: «Товар … — Количество × цена закупа = итог».
    private Expander BuildOrderLinesExpander(DistributionOrderDto order)
    {
        var lines = new StackPanel { Spacing = 6 };
        lines.Margin = new Thickness(0, 6, 0, 0);
        // Each line becomes a two-column row: name and optional details on the left, quantity
        // times cost on the right.
        foreach (var line in order.Lines)
        {
            var lineRow = new Grid { ColumnSpacing = 10 };
            lineRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            lineRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var nameStack = new StackPanel { Spacing = 1 };
            nameStack.Children.Add(new TextBlock { Text = line.ProductName, Foreground = IxrotoErpUi.Res("IxrotoTextBrush"), FontSize = 13, TextWrapping = TextWrapping.Wrap });
            var meta = new List<string>();
            // Details that are blank or missing are left out. The details line is added only when
            // at least one exists.
            if (!string.IsNullOrWhiteSpace(line.Barcode)) meta.Add("ШК " + line.Barcode);
            if (!string.IsNullOrWhiteSpace(line.BatchNumber)) meta.Add("партия " + line.BatchNumber);
            if (line.ExpirationDate is { } exp) meta.Add($"годен до {exp:dd.MM.yyyy}");
            if (line.SalePrice is { } price) meta.Add($"цена продажи {price:0.##}");
            if (meta.Count > 0)
            {
                nameStack.Children.Add(new TextBlock
                {
                    Text = string.Join(" · ", meta),
                    Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                });
            }
            lineRow.Children.Add(nameStack);

            // The line total is worked out here as QuantityBase × UnitCost, not taken from the
            // order. For example, 3 × 12.5 shows "3 × 12.5 = 37.5". Only the quantity shown is
            // converted to double for FmtQty, while the product uses the original values.
            var totals = new TextBlock
            {
                Text = $"{IxrotoErpUi.FmtQty((double)line.QuantityBase)} × {line.UnitCost:0.##} = {line.QuantityBase * line.UnitCost:0.##}",
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = IxrotoErpUi.Res("IxrotoAccentDarkBrush"),
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(totals, 1);
            lineRow.Children.Add(totals);
            lines.Children.Add(lineRow);
        }
        // The header shows the line count, so the card tells how many items there are even while
        // the expander is closed.
        return new Expander
        {
            Header = $"Позиции ({order.Lines.Count})",
            Content = lines,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
    }

    private async Task ResolveDistributionOrderWithConfirmAsync(DistributionOrderDto order, bool accept, Button acceptButton, Button rejectButton)
    {
        // Accept makes the primary button the default, while reject makes Отмена the default, so
        // pressing Enter cannot reject a delivery by accident.
        var confirm = new ContentDialog
        {
            Title = accept ? "Принять поставку?" : "Отклонить поставку?",
            Content = accept
                ? $"От поставщика «{order.SupplierName}» поступит приходная накладная на {order.Lines.Count} позиц. — товар встанет на остаток вашей аптеки."
                : $"Поставка от «{order.SupplierName}» ({order.Lines.Count} позиц.) будет отклонена, остаток не изменится.",
            PrimaryButtonText = accept ? "Принять" : "Отклонить",
            CloseButtonText = "Отмена",
            DefaultButton = accept ? ContentDialogButton.Primary : ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot,
        };
        // Unless Primary is chosen, the method returns with both buttons still enabled.
        if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
        acceptButton.IsEnabled = false;
        rejectButton.IsEnabled = false;
        try
        {
            // The request carries only the accept flag. The server decides what follows from it.
            await syncClient.ResolveDistributionOrderAsync(order.Id, new ResolveDistributionOrderRequest(accept), CancellationToken.None);
            // Принятие создаёт приходную накладную и товар — обновляем связанные данные.
            // Links and deliveries are reloaded and every card is rebuilt, so this card and its
            // buttons are replaced; the disabled buttons only guard the window between the click
            // and this point.
            await LoadSuppliersPanelAsync();
        }
        catch (Exception ex)
        {
            // Both buttons are enabled again only on failure, so the user can retry after the
            // error dialog.
            acceptButton.IsEnabled = true;
            rejectButton.IsEnabled = true;
            await IxrotoErpUi.ErrorDialog(Content.XamlRoot, accept ? "Не удалось принять поставку" : "Не удалось отклонить поставку", ex.Message);
        }
    }

    /// <summary>
    /// Unknown statuses are shown as their raw string, so a new server status still gets a visible
    /// label.
    /// </summary>
    private static string SupplierLinkStatusLabel(string status) => status switch
    {
        "active" => "Активна",
        "pending_supplier" => "Ожидает поставщика",
        "pending_pharmacy" => "Ожидает аптеку",
        "revoked" => "Отозвана",
        _ => status,
    };

    /// <summary>
    /// "revoked" and any unknown status fall to the muted brush.
    /// </summary>
    private static string SupplierLinkStatusBrushKey(string status) => status switch
    {
        "active" => "IxrotoSuccessBrush",
        "pending_supplier" or "pending_pharmacy" => "IxrotoWarnBrush",
        _ => "IxrotoMutedTextBrush",
    };

    /// <summary>
    /// Unknown statuses are shown as their raw string.
    /// </summary>
    private static string DistributionStatusLabel(string status) => status switch
    {
        "offered" => "Предложена",
        "accepted" => "Принята",
        "rejected" => "Отклонена",
        "cancelled" => "Отменена",
        _ => status,
    };

    /// <summary>
    /// "cancelled" has a label above but no colour of its own, so it shares the muted brush with
    /// unknown statuses.
    /// </summary>
    private static string DistributionStatusBrushKey(string status) => status switch
    {
        "offered" => "IxrotoWarnBrush",
        "accepted" => "IxrotoSuccessBrush",
        "rejected" => "IxrotoDangerBrush",
        _ => "IxrotoMutedTextBrush",
    };

    // ── Основной сценарий: собственный каталог + собственные заказы ──

    private void ResetSupplyWorkspaceState()
    {
        // Arrays are reset to empty rather than null, so later renders see zero items. The draft
        // line collections are cleared in place, and marketplace state is reset last.
        supplierOffers = Array.Empty<SupplierCatalogOfferDto>();
        supplierOwnLinks = Array.Empty<SupplierLinkDto>();
        supplierOwnOrders = Array.Empty<DistributionOrderDto>();
        supplierExternalOrders = Array.Empty<ExternalOrderDto>();
        externalRecipients = Array.Empty<ExternalRecipientDto>();
        supplierDraftLines.Clear();
        externalDraftLines.Clear();
        supplyRequests = Array.Empty<MarketplaceOrderDto>();
        ResetMarketplaceState();
    }

    private FrameworkElement BuildSupplierCatalogSection()
    {
        var panel = new StackPanel { Spacing = 12 };

        var header = new Grid { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var headerText = new StackPanel { Spacing = 4 };
        headerText.Children.Add(new TextBlock { Text = "Каталог поставщика", FontWeight = Microsoft.UI.Text.FontWeights.Bold, FontSize = 18, Foreground = IxrotoErpUi.Res("IxrotoTextBrush") });
        headerText.Children.Add(new TextBlock { Text = "Ваш собственный прайс-лист: из него удобно собирать заказы аптекам. Удаление — мягкое (позиция скрывается, история заказов сохраняется).", Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"), FontSize = 12, TextWrapping = TextWrapping.Wrap });
        header.Children.Add(headerText);
        // The add button gets the accent background with white text set directly in code.
        var addButton = new Button { Content = "＋ Позиция", VerticalAlignment = VerticalAlignment.Center, Background = IxrotoErpUi.Res("IxrotoAccentBrush"), Foreground = new SolidColorBrush(Microsoft.UI.Colors.White) };
        // The dialog is opened with null, and the catalog reloads only when the dialog returns
        // true. Otherwise the current list stays.
        addButton.Click += async (_, _) => { if (await OpenSupplierOfferDialogAsync(null)) await LoadSupplierCatalogAsync(); };
        Grid.SetColumn(addButton, 1);
        header.Children.Add(addButton);
        panel.Children.Add(IxrotoErpUi.WrapCard(header));

        // These fields are assigned only here. LoadSupplierCatalogAsync and RenderSupplierCatalog
        // rely on them being set.
        supplierCatalogStatus = new TextBlock { Text = "Загружаем каталог…", Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"), TextWrapping = TextWrapping.Wrap };
        supplierCatalogPanel = new StackPanel { Spacing = 8 };
        panel.Children.Add(supplierCatalogStatus);
        panel.Children.Add(supplierCatalogPanel);

        return IxrotoErpUi.WrapScroll(panel);
    }

    private async Task LoadSupplierCatalogAsync()
    {
        // The loading flag makes a call that arrives during a load return at once instead of
        // waiting in a queue.
        if (supplyGateway is null || supplierCatalogLoading || supplierCatalogStatus is null || supplierCatalogPanel is null) return;
        supplierCatalogLoading = true;
        supplierCatalogStatus.Visibility = Visibility.Visible;
        supplierCatalogStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
        supplierCatalogStatus.Text = "Загружаем каталог…";
        try
        {
            // supplierOffers is replaced only on success. On failure the old offers stay in
            // memory, and the status shows the error instead.
            supplierOffers = await supplyGateway.ListCatalogAsync(CancellationToken.None);
            RenderSupplierCatalog();
        }
        catch (Exception ex)
        {
            supplierCatalogStatus.Visibility = Visibility.Visible;
            supplierCatalogStatus.Foreground = IxrotoErpUi.Res("IxrotoDangerBrush");
            supplierCatalogStatus.Text = "Не удалось загрузить каталог: " + ex.Message;
        }
        finally
        {
            // The flag is cleared in finally, so a failed load does not block the next attempt.
            supplierCatalogLoading = false;
        }
    }
}
