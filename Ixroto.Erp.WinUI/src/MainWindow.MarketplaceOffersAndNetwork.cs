/*
 * Builds two pages of the main window in code: the supplier-network marketplace, where a tenant
 * picks quantities from a supplier's catalog and tracks sent orders, and the «Сеть» page, which
 * summarises the tenant's pharmacies and warehouses. Each offer row's quantity box is recorded in
 * mpOfferInputs, and every edit recomputes the running total and the minimum-order gate from that
 * list. Orders are drawn newest first as cards with a status badge, notes, a lines expander and,
 * when the status allows it, a cancel button. BuildNetworkSection creates the host controls and
 * stores them in fields, and LoadNetworkAsync later fills them. The load does nothing until those
 * hosts exist and while another load is still running.
 */
using Ixroto.Application.Erp;
using Ixroto.Infrastructure.Http;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.AppLifecycle;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow
{
    // ==================== Marketplace (supplier network) ====================
    //
    // The «В сети поставщиков» page lets the tenant open a supplier's seller
    // catalog, pick quantities and submit an order, plus follow the status of
    // the orders they sent.

    private void RenderMarketplaceOffers(IReadOnlyList<Ixroto.Application.Suppliers.SupplierCatalogOfferDto> offers)
    {
        // Calling this before the page controls exist is a silent no-op, so offers arriving early
        // are dropped rather than causing a crash.
        if (mpOffersPanel is null || mpOffersStatus is null)
        {
            return;
        }

        mpOffersPanel.Children.Clear();
        // The input list is cleared together with the panel; otherwise UpdateMarketplaceTotal
        // would keep counting quantity boxes from a previously shown catalog.
        mpOfferInputs.Clear();
        // Inactive offers are dropped, and the rest are sorted by name using the current culture
        // and ignoring case.
        var active = offers.Where(o => o.IsActive).OrderBy(o => o.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        // With no active offers the panel stays empty and mpOfferInputs stays empty, so only the
        // status text explains the blank page.
        if (active.Count == 0)
        {
            mpOffersStatus.Visibility = Visibility.Visible;
            mpOffersStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
            mpOffersStatus.Text = "В каталоге поставщика пока нет активных позиций.";
            return;
        }

        mpOffersStatus.Visibility = Visibility.Collapsed;
        foreach (var offer in active)
        {
            mpOffersPanel.Children.Add(BuildMarketplaceOfferRow(offer));
        }
    }

    private Border BuildMarketplaceOfferRow(Ixroto.Application.Suppliers.SupplierCatalogOfferDto offer)
    {
        // Three columns: name and details stretch to fill the row, while price and quantity take
        // only the width they need.
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var infoPanel = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        infoPanel.Children.Add(new TextBlock
        {
            Text = offer.Name,
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
            Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
            TextWrapping = TextWrapping.Wrap
        });
        var meta = new List<string>();
        if (!string.IsNullOrWhiteSpace(offer.Manufacturer))
        {
            meta.Add(offer.Manufacturer!);
        }
        // The pattern is false for a null MOQ and for zero or negative values, so only a positive
        // minimum is shown; 0.### drops trailing zeros, e.g. 5.000 shows as "5" and 2.5 as "2.5".
        if (offer.Moq is > 0m)
        {
            meta.Add($"Мин. заказ {offer.Moq.Value:0.###}");
        }
        if (meta.Count > 0)
        {
            infoPanel.Children.Add(new TextBlock
            {
                Text = string.Join(" · ", meta),
                Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            });
        }
        grid.Children.Add(infoPanel);

        // The price uses the current culture with at most two decimals, e.g. 12.50 becomes "12.5
        // TJS".
        var price = new TextBlock
        {
            Text = $"{offer.UnitPrice:0.##} TJS",
            FontWeight = FontWeights.Bold,
            FontSize = 15,
            Foreground = IxrotoErpUi.Res("IxrotoAccentDarkBrush"),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(price, 1);
        grid.Children.Add(price);

        var quantityInput = IxrotoErpUi.InputField(null, "Кол-во");
        quantityInput.Width = 96;
        quantityInput.VerticalAlignment = VerticalAlignment.Center;
        // The box is prefilled with a positive MOQ in invariant culture, so the separator is
        // always '.', e.g. 2.5 becomes "2.5"; a prefilled row is counted in the total like a typed
        // one.
        quantityInput.Text = offer.Moq is > 0m
            ? offer.Moq.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
            : string.Empty;
        // Every keystroke in any row recomputes the total across all rows, not just this one.
        quantityInput.TextChanged += (_, _) => UpdateMarketplaceTotal();
        Grid.SetColumn(quantityInput, 2);
        grid.Children.Add(quantityInput);

        // This pair ties the offer to its text box, and it is the only link UpdateMarketplaceTotal
        // has between a typed quantity and a unit price.
        mpOfferInputs.Add((offer, quantityInput));

        return new Border
        {
            Child = grid,
            Background = IxrotoErpUi.Res("IxrotoSurfaceBrush"),
            BorderBrush = IxrotoErpUi.Res("IxrotoBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 10, 14, 10)
        };
    }

    private void UpdateMarketplaceTotal()
    {
        if (mpTotalText is null)
        {
            return;
        }

        decimal total = 0m;
        int lines = 0;
        foreach (var (offer, input) in mpOfferInputs)
        {
            // Blank, unparseable, zero or negative quantities are skipped, not treated as errors,
            // so half-typed input never blocks the total. This filter must match the one in
            // SubmitMpOrderAsync, or the shown total would differ from what is sent.
            if (string.IsNullOrWhiteSpace(input.Text) || !TryParseMoney(input.Text, out var q) || q <= 0)
            {
                continue;
            }

            total += q * offer.UnitPrice;
            lines++;
        }

        // The line count, not the total, decides the empty message, so a selection adding up to 0
        // is still reported as chosen positions.
        mpTotalText.Text = lines == 0
            ? "Позиции не выбраны — укажите количество."
            : $"Позиций: {lines} · Итого: {total:0.##} TJS";

        // Minimum order sum: highlight under-minimum selections and disable
        // submitting until the order reaches the supplier's minimum.
        var min = mpSelectedSupplier?.MinOrderTotal;
        // A null or non-positive minimum means no minimum applies. With a minimum of 100, a total
        // of 80 is below it, while exactly 100 meets it because the comparison is strict.
        var belowMin = min is > 0m && total < min.Value;
        if (mpMinOrderHint is not null)
        {
            mpMinOrderHint.Text = belowMin
                ? $"Минимальная сумма заказа у этого поставщика — {min:0.##} TJS. Добавьте позиции."
                : string.Empty;
            // The hint is collapsed as well as emptied, so it takes no space when the minimum is
            // met.
            mpMinOrderHint.Visibility = belowMin ? Visibility.Visible : Visibility.Collapsed;
        }

        if (mpSubmitButton is not null)
        {
            // With no quantities the total is 0, so submit is disabled only when a positive
            // minimum exists; otherwise SubmitMpOrderAsync reports the empty selection
            // itself.
            mpSubmitButton.IsEnabled = !belowMin;
        }
    }

    private void RenderMarketplaceOrders()
    {
        if (mpOrdersPanel is null || mpOrdersStatus is null)
        {
            return;
        }

        mpOrdersPanel.Children.Clear();
        // With no orders the panel has already been cleared, and only the status line is shown.
        if (mpOrders.Count == 0)
        {
            mpOrdersStatus.Visibility = Visibility.Visible;
            mpOrdersStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
            mpOrdersStatus.Text = "Заказов пока нет. Откройте каталог поставщика и отправьте первый заказ.";
            return;
        }

        mpOrdersStatus.Visibility = Visibility.Collapsed;
        // Sorting happens only for display; the mpOrders collection itself keeps its own order.
        foreach (var order in mpOrders.OrderByDescending(o => o.CreatedAtUtc))
        {
            mpOrdersPanel.Children.Add(BuildMarketplaceOrderCard(order));
        }
    }

    private Border BuildMarketplaceOrderCard(Ixroto.Application.Suppliers.MarketplaceOrderDto order)
    {
        var content = new StackPanel { Spacing = 8 };

        var headerGrid = new Grid { ColumnSpacing = 8 };
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The header places the supplier → store title in the stretching column and the status
        // badge at the right.
        headerGrid.Children.Add(new TextBlock
        {
            Text = order.SupplierName + " → " + order.StoreName,
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
            Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        });
        // The label comes from MarketplaceOrderStatusLabel, so an unknown status code is shown as
        // the raw code; the colour key comes from MarketplaceStatusBrushKey.
        var statusBadge = IxrotoErpUi.PillBadge(MarketplaceOrderStatusLabel(order.Status), MarketplaceStatusBrushKey(order.Status));
        statusBadge.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(statusBadge, 1);
        headerGrid.Children.Add(statusBadge);
        content.Children.Add(headerGrid);

        // Timestamps are stored in UTC and converted to local time here, formatted as dd.MM.yyyy
        // HH:mm.
        var meta = new List<string>
        {
            "создан " + order.CreatedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            $"позиций: {order.Lines.Count}",
            $"итого: {order.Total:0.##} {order.Currency}"
        };
        // The decision time is added only when the order has been resolved.
        if (order.ResolvedAtUtc is { } resolved)
        {
            meta.Add("решение " + resolved.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
        }
        content.Children.Add(new TextBlock
        {
            Text = string.Join(" · ", meta),
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        });

        if (!string.IsNullOrWhiteSpace(order.Note))
        {
            content.Children.Add(new TextBlock
            {
                Text = "Комментарий: " + order.Note,
                Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            });
        }

        // A decline reason is shown only for the "declined" status and only when it is not blank;
        // for other statuses it stays hidden even if a reason is present.
        if (order.Status == "declined" && !string.IsNullOrWhiteSpace(order.DeclineReason))
        {
            content.Children.Add(new TextBlock
            {
                Text = "Причина отказа: " + order.DeclineReason,
                Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            });
        }

        // Confirmed orders point the user to the deliveries section, where the resulting delivery
        // has to be accepted.
        if (order.Status == "confirmed")
        {
            content.Children.Add(new TextBlock
            {
                Text = "Поставка создана — примите её в разделе «Поставки от поставщиков», когда получите товар.",
                Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            });
        }

        content.Children.Add(BuildMarketplaceLinesExpander(order));

        // The cancel button appears only for statuses that MarketplaceOrderStatuses.CanCancel
        // allows.
        if (Ixroto.Application.Suppliers.MarketplaceOrderStatuses.CanCancel(order.Status))
        {
            var cancelButton = IxrotoErpUi.SoftButton("Отменить заказ");
            cancelButton.HorizontalAlignment = HorizontalAlignment.Left;
            cancelButton.Margin = new Thickness(0, 4, 0, 0);
            // The handler captures this card's order and its own button and passes both to the
            // cancel routine; the returned task is not awaited here.
            cancelButton.Click += (_, _) => CancelMarketplaceOrderAsync(order, cancelButton);
            content.Children.Add(cancelButton);
        }

        return IxrotoErpUi.Card(content, 18);
    }

    /// <summary>
    /// Four known status codes map to Russian labels, and any other string passes through
    /// unchanged.
    /// </summary>
    private static string MarketplaceOrderStatusLabel(string status) => status switch
    {
        "requested" => "Ожидает подтверждения",
        "confirmed" => "Подтверждён",
        "declined" => "Отклонён",
        "cancelled" => "Отменён",
        _ => status
    };
    // ==================== Networks (pharmacy chain) ====================
    //
    // «Сеть» shows the tenant's pharmacies and warehouses: their revenue,
    // receipts and staff.

    private Microsoft.UI.Xaml.FrameworkElement BuildNetworkSection()
    {
        // These fields are the hosts that LoadNetworkAsync and RenderChainHeader fill later. Both
        // methods return early while the fields are null, so this section must be built before
        // loading.
        erpHeaderTilesHost = new Grid { ColumnSpacing = 12, RowSpacing = 12 };

        // The best/worst strip starts collapsed and becomes visible only when RenderChainHeader
        // has a store name to show.
        erpHeaderBestHost = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Visibility = Visibility.Collapsed };

        var addButton = IxrotoErpUi.PrimaryButton("\uE710 Добавить аптеку / склад");
        addButton.HorizontalAlignment = HorizontalAlignment.Left;
        addButton.Click += (_, _) => ShowAddPharmacyDialogAsync();

        erpNetworkStatus = new TextBlock
        {
            Text = "Загружаем аптеки…",
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 8)
        };

        // Store cards sit in fixed 296×304 cells that wrap horizontally.
        erpCardGrid = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 296, ItemHeight = 304 };

        var panel = new StackPanel { Spacing = 14 };
        panel.Children.Add(IxrotoErpUi.GradientHeader("Аптеки и склады", "Ваша сеть аптек и складов — выручка, остатки и команда"));
        panel.Children.Add(erpHeaderTilesHost);
        panel.Children.Add(erpHeaderBestHost);
        // The add button is created in every case, but it is added to the page only for users with
        // CanManage.
        if (CanManage)
        {
            panel.Children.Add(addButton);
        }
        panel.Children.Add(erpNetworkStatus);
        panel.Children.Add(erpCardGrid);

        return IxrotoErpUi.WrapScroll(panel);
    }

    private async Task LoadNetworkAsync()
    {
        // The erpChainLoading flag stops overlapping loads, so a second call made during a load
        // returns immediately instead of queuing.
        if (erpChainLoading || erpNetworkStatus is null || erpCardGrid is null || erpHeaderTilesHost is null)
        {
            return;
        }
        erpChainLoading = true;
        erpNetworkStatus.Visibility = Visibility.Visible;
        erpNetworkStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
        erpNetworkStatus.Text = "Загружаем аптеки…";
        try
        {
            // If authentication fails, the method shows a warning and returns; the finally block
            // still clears the loading flag.
            if (!await EnsureErpAuthAsync())
            {
                erpNetworkStatus.Foreground = IxrotoErpUi.Res("IxrotoWarnBrush");
                erpNetworkStatus.Text = "Нужен вход на сервер, чтобы показать сеть аптек.";
                return;
            }
            // The header labels the period from summary.PeriodDays as returned by the server, not
            // from the 30 passed here.
            var summary = await syncClient.GetChainSummaryAsync(30, CancellationToken.None);
            erpChain = summary;
            // This inner try means a failed pharmacy list does not fail the page: the
            // disabled-store list is reset to empty and the summary still renders.
            try
            {
                // Separately fetch the disabled stores.
                var allPharmacies = await syncClient.GetPharmaciesAsync(CancellationToken.None);
                // Only stores with IsEnabled false are kept.
                erpDisabledStores = allPharmacies.Where(p => !p.IsEnabled).ToList();
            }
            catch { erpDisabledStores = Array.Empty<PharmacyDto>(); }
            RenderChainHeader(summary);
            RenderChainCards(summary);
            // The transfers load is not awaited, so this method and its finally block finish while
            // transfers may still be loading, and their errors are not caught by the catch below.
            LoadTransfersAsync(); // Load transfers together
        }
        catch (Exception ex)
        {
            // The status is forced visible so the error is shown whatever state rendering left it
            // in.
            erpNetworkStatus.Visibility = Visibility.Visible;
            erpNetworkStatus.Foreground = IxrotoErpUi.Res("IxrotoDangerBrush");
            erpNetworkStatus.Text = "Не удалось загрузить сеть аптек: " + ex.Message;
        }
        finally
        {
            erpChainLoading = false;
        }
    }

    private void RenderChainHeader(ChainSummaryDto summary)
    {
        if (erpHeaderTilesHost is null || erpHeaderBestHost is null)
        {
            return;
        }

        // Both the children and the column definitions are cleared, so repeated loads do not pile
        // up extra columns.
        erpHeaderTilesHost.Children.Clear();
        erpHeaderTilesHost.ColumnDefinitions.Clear();

        // Five tiles are created, and the loop gives each its own star column so they share the
        // width equally.
        var tiles = new List<Border>
        {
            BuildChainStatTile("\uE719", "IxrotoAccentTeal", "Аптек и складов", summary.StoreCount.ToString()),
            BuildChainStatTile("\uE825", "IxrotoAccentEmerald", "Выручка сегодня", IxrotoErpUi.FmtMoney((double)summary.TotalRevenueToday)),
            BuildChainStatTile("\uE9D9", "IxrotoAccentIndigo", $"Выручка за {summary.PeriodDays} дн.", IxrotoErpUi.FmtMoney((double)summary.TotalRevenuePeriod)),
            BuildChainStatTile("\uE8A1", "IxrotoAccentAmber", "Чеков", summary.TotalReceipts.ToString()),
            BuildChainStatTile("\uE716", "IxrotoAccentSky", "Сотрудников", summary.TotalStaff.ToString()),
        };
        for (int i = 0; i < tiles.Count; i++)
        {
            erpHeaderTilesHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(tiles[i], i);
            erpHeaderTilesHost.Children.Add(tiles[i]);
        }

        erpHeaderBestHost.Children.Clear();
        // Each badge is added only if its name is present; the strip is hidden only when both
        // names are blank.
        if (!string.IsNullOrWhiteSpace(summary.BestStoreName) || !string.IsNullOrWhiteSpace(summary.WorstStoreName))
        {
            if (!string.IsNullOrWhiteSpace(summary.BestStoreName))
            {
                erpHeaderBestHost.Children.Add(IxrotoErpUi.PillBadge("Лучшая: " + summary.BestStoreName + " · " + IxrotoErpUi.FmtMoney((double)summary.BestStoreRevenue), "IxrotoSuccessBrush"));
            }
            if (!string.IsNullOrWhiteSpace(summary.WorstStoreName))
            {
                erpHeaderBestHost.Children.Add(IxrotoErpUi.PillBadge("Худшая: " + summary.WorstStoreName + " · " + IxrotoErpUi.FmtMoney((double)summary.WorstStoreRevenue), "IxrotoWarnBrush"));
            }
            erpHeaderBestHost.Visibility = Visibility.Visible;
        }
        else
        {
            erpHeaderBestHost.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// A tile stacks an icon chip, a muted caption and a large value inside a card.
    /// </summary>
    private static Border BuildChainStatTile(string glyph, string accentKey, string caption, string value)
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(IxrotoErpUi.IconChip(glyph, accentKey, 34));
        stack.Children.Add(new TextBlock
        {
            Text = caption,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap
        });
        stack.Children.Add(new TextBlock
        {
            Text = value,
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Foreground = IxrotoErpUi.Res("IxrotoTextBrush")
        });
        return IxrotoErpUi.Card(stack, 14);
    }
}
