/*
 * Builds two parts of the main window: a staff productivity card from store analytics, and a
 * marketplace view for browsing supplier catalogs and placing orders. BuildMarketplaceView creates
 * the controls and stores them in the mp* fields, and every later method reads those fields. Most
 * of those methods do nothing while the fields are still null, so the view must be built first.
 * ShowMarketplaceViewAsync switches to the view and loads suppliers and then orders; a supplier
 * card's button opens that supplier's catalog. The shared field mpSelectedSupplier records which
 * catalog is open, and catalog responses that arrive after the user has moved on are dropped by
 * checking it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixroto.Erp.WinUI;
public sealed partial class MainWindow
{
    /// <summary>
    /// Returns a card listing the store's staff ranked by revenue, with the top earner highlighted;
    /// an empty Staff list gives a card with only the title and a "no data" line.
    /// </summary>
    Microsoft.UI.Xaml.Controls.Border BuildStaffCard(Ixroto.Application.Erp.ErpAnalyticsStoreDto store)
    {
        var panel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 8 };
        panel.Children.Add(TitleWithChip("\uE716", "IxrotoAccentSky", "Сотрудники (продуктивность)"));
        if (store.Staff.Count == 0)
        {
            panel.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = "Нет данных по сотрудникам за период.", Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"), FontSize = 12 });
            return IxrotoErpUi.WrapCard(panel);
        }

        // Revenue decides the order, and receipts only break ties. For example, two people with
        // 500 revenue and 10 and 12 receipts are listed as the 12-receipt person first. LINQ
        // ordering is stable, so full ties keep the store's order.
        var staff = store.Staff
            .OrderByDescending(s => s.Revenue)
            .ThenByDescending(s => s.Receipts)
            .ToList();

        for (var i = 0; i < staff.Count; i++)
        {
            var s = staff[i];
            // Only the first row can be marked best, and only when its revenue is above zero, so a
            // period where everyone has 0 revenue shows no badge or highlight.
            var isBest = i == 0 && s.Revenue > 0m;

            // Three columns: the avatar sized to content, the name and metrics taking the
            // remaining width, and revenue sized to content on the right.
            var row = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
            row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
            row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });

            // This is a resource-key prefix: "SoftBrush" is appended for the avatar fill and
            // "Brush" for the letter, so both keys must exist for each accent.
            var avatarAccent = isBest ? "IxrotoAccentEmerald" : "IxrotoAccentIndigo";
            // Shows the first character of the trimmed name in upper case, e.g. " anna" gives "A";
            // a null or blank name gives "?" so Substring is never called on an empty string.
            var initial = string.IsNullOrWhiteSpace(s.Name) ? "?" : s.Name.Trim().Substring(0, 1).ToUpperInvariant();
            var avatar = new Microsoft.UI.Xaml.Controls.Border
            {
                Width = 38,
                Height = 38,
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(19),
                Background = IxrotoErpUi.Res(avatarAccent + "SoftBrush"),
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
                Child = new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    Text = initial,
                    FontSize = 16,
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                    Foreground = IxrotoErpUi.Res(avatarAccent + "Brush"),
                    HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
                    VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
                },
            };
            row.Children.Add(avatar);

            var infoStack = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 2, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
            var nameRow = new Microsoft.UI.Xaml.Controls.StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
            nameRow.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = s.Name, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 14, Foreground = IxrotoErpUi.Res("IxrotoTextBrush"), VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center });
            if (isBest)
            {
                nameRow.Children.Add(IxrotoErpUi.MakeBadge("Лучший", "IxrotoSuccessBrush"));
            }
            infoStack.Children.Add(nameRow);
            // AvgReceipt is converted to double because FmtMoney takes a double.
            var metricParts = $"чеков: {s.Receipts} · средний чек: {IxrotoErpUi.FmtMoney((double)s.AvgReceipt)}";
            // Visitors-per-receipt is optional; the segment is added only when the value exists,
            // and invariant formatting keeps a dot separator, e.g. 1.5 is shown as "1.50".
            if (s.ReceiptsPerVisitor is { } per)
            {
                metricParts += $" · чеков/посетителя: {per.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}";
            }
            infoStack.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = metricParts, Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"), FontSize = 12, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap });
            row.Children.Add(infoStack);
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(infoStack, 1);

            var revenue = new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = IxrotoErpUi.FmtMoney((double)s.Revenue),
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                FontSize = 16,
                Foreground = IxrotoErpUi.Res("IxrotoAccentDarkBrush"),
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            };
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(revenue, 2);
            row.Children.Add(revenue);

            var rowWrap = new Microsoft.UI.Xaml.Controls.Border
            {
                Child = row,
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(14),
                Padding = new Microsoft.UI.Xaml.Thickness(12, 10, 12, 10),
            };
            // The best row gets a faint success-coloured fill with a more opaque border of the
            // same brush (alpha 24 for the fill, 110 for the border); other rows use the plain
            // soft surface and no border.
            if (isBest)
            {
                rowWrap.Background = IxrotoErpUi.WithAlpha(IxrotoErpUi.Res("IxrotoSuccessBrush"), 24);
                rowWrap.BorderBrush = IxrotoErpUi.WithAlpha(IxrotoErpUi.Res("IxrotoSuccessBrush"), 110);
                rowWrap.BorderThickness = new Microsoft.UI.Xaml.Thickness(1);
            }
            else
            {
                rowWrap.Background = IxrotoErpUi.Res("IxrotoSurfaceSoftBrush");
            }
            panel.Children.Add(rowWrap);
        }

        return IxrotoErpUi.WrapCard(panel);
    }
    // ============================================================
    // ПОСТАВЩИКИ IXROTO — MARKETPLACE
    // UI: открыть каталог активного партнера, выбрать позиции,
    // отправить заявку и смотреть статус во входящих.
    // ============================================================
    void ResetMarketplaceState()
    {
        // Empty arrays rather than null keep Count and enumeration in the render methods valid;
        // this resets data only and leaves the built controls untouched.
        mpSuppliers = Array.Empty<Ixroto.Application.Suppliers.MarketplaceSupplierDto>();
        mpOrders = Array.Empty<Ixroto.Application.Suppliers.MarketplaceOrderDto>();
        mpSelectedSupplier = null;
        mpOfferInputs.Clear();
    }

    /// <summary>
    /// Builds the whole marketplace page and assigns the mp* control fields. It contains two stacks
    /// that replace each other: a directory of suppliers and orders, and a single supplier's
    /// catalog with the order form. Calling it again replaces the fields with new controls.
    /// </summary>
    Microsoft.UI.Xaml.FrameworkElement BuildMarketplaceView()
    {
        var panel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 14 };

        var backButton = IxrotoErpUi.SoftButton("← Мои поставщики");
        backButton.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left;
        // Going back to the partners view only toggles visibility; loaded suppliers, orders and
        // the open catalog are kept.
        backButton.Click += (_, _) => ShowPartnersView();
        panel.Children.Add(backButton);
        panel.Children.Add(IxrotoErpUi.GradientHeader(
            "Поставщики IXROTO",
            "Каталоги активных поставщиков сети IXROTO. Заказ уходит поставщику как заявка: он подтверждает её, и поставка появляется во входящих — остатки пополнятся, когда вы примете её при получении товара."));

        // The directory stack holds two status/panel pairs, one for suppliers and one for orders.
        // Each status line starts with loading text, and the Load and Render methods later rewrite
        // or hide it.
        mpDirectoryStack = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 14 };

        mpSuppliersStatus = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = "Загружаем поставщиков…",
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
        };
        mpSuppliersPanel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 10 };
        mpDirectoryStack.Children.Add(mpSuppliersStatus);
        mpDirectoryStack.Children.Add(mpSuppliersPanel);

        var myOrdersTitleRow = new Microsoft.UI.Xaml.Controls.StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 12, Margin = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 0) };
        myOrdersTitleRow.Children.Add(IxrotoErpUi.IconChip("\uE7BF", "IxrotoAccentAmber", 40));
        myOrdersTitleRow.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = "Мои заказы IXROTO", FontWeight = Microsoft.UI.Text.FontWeights.Bold, FontSize = 20, Foreground = IxrotoErpUi.Res("IxrotoTextBrush"), VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center });
        mpDirectoryStack.Children.Add(myOrdersTitleRow);

        mpOrdersStatus = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = "Загружаем заказы…",
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
        };
        mpOrdersPanel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 10 };
        mpDirectoryStack.Children.Add(mpOrdersStatus);
        mpDirectoryStack.Children.Add(mpOrdersPanel);

        panel.Children.Add(mpDirectoryStack);

        // The catalog stack starts collapsed; OpenMarketplaceSupplierAsync shows it and hides the
        // directory, and ShowMarketplaceDirectory reverses that.
        mpOffersStack = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 12, Visibility = Microsoft.UI.Xaml.Visibility.Collapsed };
        var backToDirectoryButton = IxrotoErpUi.SoftButton("← Все поставщики");
        backToDirectoryButton.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left;
        backToDirectoryButton.Click += (_, _) => ShowMarketplaceDirectory();
        mpOffersStack.Children.Add(backToDirectoryButton);

        mpOffersTitle = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = string.Empty,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            FontSize = 20,
            Foreground = IxrotoErpUi.Res("IxrotoTextBrush"),
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
        };
        mpOffersStack.Children.Add(mpOffersTitle);

        mpOffersStatus = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = "Загружаем каталог…",
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
        };
        mpOffersPanel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 8 };
        mpOffersStack.Children.Add(mpOffersStatus);
        mpOffersStack.Children.Add(mpOffersPanel);
        // The order form is placed inside the catalog stack, so it is visible only while a
        // supplier's catalog is open.
        mpOffersStack.Children.Add(BuildMarketplaceOrderBar());

        panel.Children.Add(mpOffersStack);
        return IxrotoErpUi.WrapScroll(panel);
    }

    /// <summary>
    /// Builds the order form and keeps each of its controls in a field so other methods can read
    /// the chosen store and note, update the total and show hints or errors.
    /// </summary>
    Microsoft.UI.Xaml.Controls.Border BuildMarketplaceOrderBar()
    {
        var bar = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 10 };
        bar.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = "Оформление заказа", FontWeight = Microsoft.UI.Text.FontWeights.Bold, FontSize = 15, Foreground = IxrotoErpUi.Res("IxrotoTextBrush") });

        mpStoreCombo = new Microsoft.UI.Xaml.Controls.ComboBox { Header = "Аптека-получатель", HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch };
        bar.Children.Add(mpStoreCombo);

        mpNoteBox = IxrotoErpUi.InputField("Комментарий поставщику (необязательно)", null);
        // Notes longer than 500 characters cannot be typed into the box.
        mpNoteBox.MaxLength = 500;
        bar.Children.Add(mpNoteBox);

        mpTotalText = new Microsoft.UI.Xaml.Controls.TextBlock { Text = "Итого: 0 TJS", FontWeight = Microsoft.UI.Text.FontWeights.Bold, FontSize = 15, Foreground = IxrotoErpUi.Res("IxrotoAccentDarkBrush") };
        bar.Children.Add(mpTotalText);

        // The minimum-order hint and the error line start collapsed and take no space until
        // something makes them visible.
        mpMinOrderHint = new Microsoft.UI.Xaml.Controls.TextBlock { Foreground = IxrotoErpUi.Res("IxrotoWarnBrush"), FontSize = 13, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap, Visibility = Microsoft.UI.Xaml.Visibility.Collapsed };
        bar.Children.Add(mpMinOrderHint);

        mpOrderError = new Microsoft.UI.Xaml.Controls.TextBlock { Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"), TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap, Visibility = Microsoft.UI.Xaml.Visibility.Collapsed };
        bar.Children.Add(mpOrderError);

        mpSubmitButton = IxrotoErpUi.PrimaryButton("Отправить заказ");
        mpSubmitButton.Click += (_, _) => SubmitMpOrderAsync();
        bar.Children.Add(mpSubmitButton);

        // The card is kept in mpOrderBar and given an accent border to set it apart from the
        // catalog rows above it.
        mpOrderBar = IxrotoErpUi.Card(bar, 18);
        mpOrderBar.BorderBrush = IxrotoErpUi.Res("IxrotoAccentBrush");
        return mpOrderBar;
    }

    /// <summary>
    /// Does nothing until both supplier views exist. Otherwise it shows the marketplace, returns it
    /// to the directory and reloads suppliers and orders.
    /// </summary>
    async Task ShowMarketplaceViewAsync()
    {
        if (suppliersPartnersView is null || suppliersMarketplaceView is null)
        {
            return;
        }

        suppliersPartnersView.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        suppliersMarketplaceView.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        // Resetting to the directory first means a catalog left open earlier is closed, and
        // clearing mpSelectedSupplier makes any catalog response still in flight be discarded.
        ShowMarketplaceDirectory();
        await LoadMarketplaceDirectoryAsync();
    }

    /// <summary>
    /// Shows the partners view again; like its counterpart, it is a no-op until both views have
    /// been built.
    /// </summary>
    void ShowPartnersView()
    {
        if (suppliersPartnersView is null || suppliersMarketplaceView is null)
        {
            return;
        }

        suppliersMarketplaceView.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        suppliersPartnersView.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
    }

    void ShowMarketplaceDirectory()
    {
        // Clearing the selection is what OpenMarketplaceSupplierAsync checks after its awaits, so
        // a catalog that finishes loading after the user returned here is not rendered.
        mpSelectedSupplier = null;
        if (mpOffersStack is not null)
        {
            mpOffersStack.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        }
        if (mpDirectoryStack is not null)
        {
            mpDirectoryStack.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        }
    }

    async Task LoadMarketplaceDirectoryAsync()
    {
        // The loading flag stops overlapping loads: a second call while one is running returns at
        // once without waiting. The method also returns if the view has not been built.
        if (mpDirectoryLoading || mpSuppliersStatus is null || mpOrdersStatus is null)
        {
            return;
        }

        mpDirectoryLoading = true;
        mpSuppliersStatus.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        mpSuppliersStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
        mpSuppliersStatus.Text = "Загружаем поставщиков…";
        mpOrdersStatus.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        mpOrdersStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
        mpOrdersStatus.Text = "Загружаем заказы…";
        try
        {
            // Suppliers are fetched and rendered before orders are requested, so a failed supplier
            // request means orders are never fetched. Orders are requested with arguments 100 and
            // 0.
            mpSuppliers = await syncClient.ListMarketplaceSuppliersAsync(CancellationToken.None);
            RenderMarketplaceSuppliers();
            mpOrders = await syncClient.ListMarketplaceOrdersAsync(100, 0, CancellationToken.None);
            RenderMarketplaceOrders();
        }
        catch (Exception ex)
        {
            // Any failure, from either request, is reported on the suppliers status line in the
            // danger colour together with the exception message.
            mpSuppliersStatus.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            mpSuppliersStatus.Foreground = IxrotoErpUi.Res("IxrotoDangerBrush");
            mpSuppliersStatus.Text = "Не удалось загрузить «Поставщики IXROTO»: " + ex.Message;
        }
        finally
        {
            // The flag is cleared in finally so a failed load does not block later attempts.
            mpDirectoryLoading = false;
        }
    }

    /// <summary>
    /// Rebuilds the supplier list from mpSuppliers on every call; an empty list clears the panel
    /// and shows a message instead of cards.
    /// </summary>
    void RenderMarketplaceSuppliers()
    {
        if (mpSuppliersPanel is null || mpSuppliersStatus is null)
        {
            return;
        }

        mpSuppliersPanel.Children.Clear();
        if (mpSuppliers.Count == 0)
        {
            mpSuppliersStatus.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            mpSuppliersStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
            mpSuppliersStatus.Text = "Активных поставщиков с открытым каталогом пока нет.";
            return;
        }

        mpSuppliersStatus.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        // Sorted by name using the current culture, ignoring case, so "alpha" comes before "Beta".
        foreach (var supplier in mpSuppliers.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            mpSuppliersPanel.Children.Add(BuildMarketplaceSupplierCard(supplier));
        }
    }

    /// <summary>
    /// Builds one supplier row: an icon, the name with its offer count, an optional line for region
    /// and minimum order, and a button that opens the catalog.
    /// </summary>
    Microsoft.UI.Xaml.Controls.Border BuildMarketplaceSupplierCard(Ixroto.Application.Suppliers.MarketplaceSupplierDto supplier)
    {
        var grid = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });

        var iconChip = IxrotoErpUi.IconChip("\uE719", "IxrotoAccentEmerald", 40);
        iconChip.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        grid.Children.Add(iconChip);

        var infoStack = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 3, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
        var titleRow = new Microsoft.UI.Xaml.Controls.StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
        titleRow.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = supplier.Name, FontWeight = Microsoft.UI.Text.FontWeights.Bold, FontSize = 15, Foreground = IxrotoErpUi.Res("IxrotoTextBrush"), TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center });
        titleRow.Children.Add(IxrotoErpUi.PillBadge($"{supplier.OfferCount} позиций", "IxrotoAccentDarkBrush"));
        infoStack.Children.Add(titleRow);

        var extraParts = new List<string>();
        // The extra line is built only from the parts that exist. A blank region is skipped, and a
        // minimum order that is null or not above zero is left out.
        if (!string.IsNullOrWhiteSpace(supplier.Region))
        {
            extraParts.Add(supplier.Region!);
        }
        if (supplier.MinOrderTotal is { } minOrder && minOrder > 0)
        {
            // The "0.##" format drops trailing zeros, so 200 prints as "200" and 1500.50 as
            // "1500.5".
            extraParts.Add($"Мин. заказ от {minOrder:0.##} TJS");
        }
        if (extraParts.Count > 0)
        {
            infoStack.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = string.Join(" · ", extraParts), Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"), FontSize = 13, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap });
        }
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(infoStack, 1);
        grid.Children.Add(infoStack);

        var catalogButton = IxrotoErpUi.SoftButton("Каталог →");
        catalogButton.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        // Each button's lambda captures its own supplier object, and that object later serves as
        // the staleness marker in OpenMarketplaceSupplierAsync.
        catalogButton.Click += (_, _) => OpenMarketplaceSupplierAsync(supplier);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(catalogButton, 2);
        grid.Children.Add(catalogButton);

        return IxrotoErpUi.Card(grid, 14);
    }

    /// <summary>
    /// Opens a supplier's catalog. It first resets the order form, then loads the recipient stores
    /// and then the offers, rendering them only if this supplier is still the selected one.
    /// </summary>
    async Task OpenMarketplaceSupplierAsync(Ixroto.Application.Suppliers.MarketplaceSupplierDto supplier)
    {
        if (mpOffersStack is null || mpDirectoryStack is null || mpOffersTitle is null || mpOffersStatus is null || mpOffersPanel is null)
        {
            return;
        }

        // The selection is set before any await; its object reference is what the checks after the
        // offers request compare against.
        mpSelectedSupplier = supplier;
        mpOffersTitle.Text = supplier.Name;
        mpDirectoryStack.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        mpOffersStack.Visibility = Microsoft.UI.Xaml.Visibility.Visible;

        // Offer inputs and rows from the previous supplier are cleared, and the error line and
        // note are reset, before anything is awaited, so nothing from the old catalog carries into
        // the new order.
        mpOfferInputs.Clear();
        mpOffersPanel.Children.Clear();

        if (mpOrderError is not null)
        {
            mpOrderError.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        if (mpNoteBox is not null)
        {
            mpNoteBox.Text = string.Empty;
        }

        UpdateMarketplaceTotal();

        mpOffersStatus.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        mpOffersStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
        mpOffersStatus.Text = "Загружаем каталог…";

        // Stores are loaded before the offers request starts, so the catalog request waits for it
        // to finish.
        await LoadMpStoresAsync();

        try
        {
            var offers = await syncClient.ListMarketplaceSupplierOffersAsync(supplier.Id, CancellationToken.None);
            // If the user opened another supplier or went back while waiting, the selection no
            // longer matches. For example, opening A and then B before A's offers arrive makes A's
            // response return here, so it cannot overwrite B's catalog.
            if (!ReferenceEquals(mpSelectedSupplier, supplier))
            {
                return;
            }
            RenderMarketplaceOffers(offers);
        }
        catch (Exception ex)
        {
            // Errors get the same check, so a stale failure does not replace the status of the
            // catalog now on screen.
            if (!ReferenceEquals(mpSelectedSupplier, supplier))
            {
                return;
            }
            mpOffersStatus.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            mpOffersStatus.Foreground = IxrotoErpUi.Res("IxrotoDangerBrush");
            mpOffersStatus.Text = "Не удалось загрузить каталог: " + ex.Message;
        }
    }
}
