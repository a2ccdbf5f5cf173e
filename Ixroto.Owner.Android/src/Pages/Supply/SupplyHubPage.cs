/*
 * Shows a supplier's workspace as one page with four switchable tabs: outgoing supply orders,
 * catalog offers, partner pharmacy links and marketplace requests, all read from and changed
 * through SupplyService. A chip click writes its index into tab and calls LoadTabAsync, which
 * dispatches to one of four loaders. Each loader shows a skeleton in the shared contentHost,
 * fetches from the server, and checks the loadGeneration counter so that only the latest load
 * renders before handing the data to a Render method. Tapping a row opens a bottom sheet built for
 * that item. Its action buttons call the server and write failures into the sheet or messages into
 * the status bar. On success they complete a TaskCompletionSource with true, and a true sheet
 * result reloads the matching list.
 */
using Ixroto.Mobile.Shared;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Ixroto.Application.Suppliers;

namespace Ixroto.Owner.Android.Pages.Supply;

/// <summary>
/// Supplier-mode hub with four tabs: orders, catalog, partner pharmacies and marketplace
/// requests. All data comes from the server.
/// </summary>
public sealed class SupplyHubPage : ContentPage
{
    /// <summary>
    /// Server gateway for every read and change on this page. Its CachedStatus also provides the
    /// supplier's profile name for the header subtitle.
    /// </summary>
    private readonly SupplyService supply;
    /// <summary>
    /// Read only as a fallback for the header subtitle when the cached supplier profile has no
    /// name.
    /// </summary>
    private readonly SessionState session;
    /// <summary>
    /// Status line pinned below the scroll area. Every load and every sheet action reports its
    /// outcome here through SetStatus.
    /// </summary>
    private readonly Label statusLabel;
    /// <summary>
    /// Shared container for the active tab's content. Every loader and renderer clears it before
    /// refilling it, so rows from two tabs never sit together.
    /// </summary>
    private readonly VerticalStackLayout contentHost;
    /// <summary>
    /// Kept as fields so RestyleChips can recolour them. Their indices 0–3 must match the cases in
    /// LoadTabAsync.
    /// </summary>
    private readonly Button ordersChip, catalogChip, partnersChip, requestsChip;

    /// <summary>
    /// Selected tab: 0 orders, 1 catalog, 2 partners, 3 requests. It starts at 0, so the first
    /// appearance loads orders, and any other value also falls through to orders.
    /// </summary>
    private int tab;
    /// <summary>
    /// Load token incremented by every loader. Example: an orders load captures 1, the user taps
    /// Catalog and that load makes it 2. When the orders fetch returns, it sees 1 != 2 and renders
    /// nothing.
    /// </summary>
    private int loadGeneration;

    public SupplyHubPage()
    {
        // Both services are resolved once at construction and kept for the page's lifetime.
        supply = AppServices.Get<SupplyService>();
        session = AppServices.Get<SessionState>();
        Title = "Поставки";
        BackgroundColor = Theme.Background;
        statusLabel = UI.Muted("Готово.");
        contentHost = new VerticalStackLayout { Spacing = 12 };

        // Each chip is given its tab index, which its click handler writes into tab before
        // loading.
        ordersChip = TabChip("Поставки", 0);
        catalogChip = TabChip("Каталог", 1);
        partnersChip = TabChip("Партнёры", 2);
        requestsChip = TabChip("Заявки", 3);
        // Four equal star columns give each chip a quarter of the header width, with 6 units
        // between them.
        var chipRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star),
                                  new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 6,
        };
        chipRow.Add(ordersChip, 0, 0);
        chipRow.Add(catalogChip, 1, 0);
        chipRow.Add(partnersChip, 2, 0);
        chipRow.Add(requestsChip, 3, 0);
        // Colours the chips for the initial tab 0 before the page is first shown.
        RestyleChips();

        // Prefers the profile name from the service's cached status and falls back to the
        // session's business name. Either may be null.
        var entityName = supply.CachedStatus?.Profile?.Name ?? session.BusinessName;
        // A null, empty or whitespace name yields the generic supplier-mode subtitle instead of
        // "Поставщик · " followed by nothing.
        var subtitle = string.IsNullOrWhiteSpace(entityName) ? "Режим поставщика" : "Поставщик · " + entityName;

        // Row 0 takes all spare height for the scrolling content. Row 1 sizes to the status
        // footer, so the footer stays visible while the content scrolls.
        var root = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) }
        };
        // The gradient header carrying the chip row is inside the ScrollView, so it scrolls away
        // together with the tab content.
        root.Add(new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Children =
                {
                    UI.GradientHeader("Поставки", subtitle, null, chipRow),
                    new VerticalStackLayout
                    {
                        Padding = new Thickness(16, 14, 16, 24),
                        Spacing = 12,
                        Children = { contentHost }
                    }
                }
            }
        }, 0, 0);
        // Status footer: a one-unit divider line above a white strip that holds statusLabel.
        root.Add(new VerticalStackLayout
        {
            Children =
            {
                new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") },
                new Border
                {
                    BackgroundColor = Colors.White,
                    StrokeThickness = 0,
                    Padding = new Thickness(14, 10),
                    Content = statusLabel
                }
            }
        }, 0, 1);
        Content = root;
    }

    /// <summary>
    /// Reloads the selected tab every time the page appears, so returning from a pushed page such
    /// as the new-order page refreshes the list. The override has to be async void, so exceptions
    /// are caught here and shown in the status bar instead of escaping.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try { await LoadTabAsync(); }
        catch (Exception ex) { SetStatus("Ошибка загрузки: " + Formats.Friendly(ex)); }
    }

    /// <summary>
    /// Back first closes an open bottom sheet if there is one. Normal back navigation runs only
    /// when TryDismissCurrent reports that nothing was dismissed.
    /// </summary>
    protected override bool OnBackButtonPressed() => BottomSheet.TryDismissCurrent() || base.OnBackButtonPressed();

    private void SetStatus(string message)
    {
        statusLabel.Text = message;
    }

    /// <summary>
    /// Builds one tab chip. Its corner radius is half its height (21 for 42), which gives
    /// pill-shaped ends, and the small horizontal padding leaves room for the text in a
    /// quarter-width column.
    /// </summary>
    private Button TabChip(string text, int index)
    {
        var chip = UI.SoftButton(text);
        chip.HeightRequest = 42;
        chip.FontSize = 13;
        chip.Padding = new Thickness(2, 0);
        chip.CornerRadius = 21;
        // The handler sets the tab before loading, so LoadTabAsync picks the loader for the new tab.
        chip.Clicked += async (_, _) =>
        {
            try
            {
                tab = index;
                // Restyling before the await highlights the newly selected chip at once, while the
                // data is still loading.
                RestyleChips();
                await LoadTabAsync();
            }
            catch (Exception ex) { SetStatus("Ошибка загрузки: " + Formats.Friendly(ex)); }
        };
        return chip;
    }

    private void RestyleChips()
    {
        // Pairs each chip with its index. The chip whose index equals tab gets a white fill with
        // primary text; the others get white at 0.18 alpha with white text.
        foreach (var (b, i) in new[] { (ordersChip, 0), (catalogChip, 1), (partnersChip, 2), (requestsChip, 3) })
        {
            bool selected = i == tab;
            b.BackgroundColor = selected ? Colors.White : Colors.White.WithAlpha(0.18f);
            b.TextColor = selected ? Theme.Primary : Colors.White;
        }
    }

    /// <summary>
    /// Returns the loader's task instead of starting it blindly, so callers can await it and catch
    /// its exceptions. Tab 0 and any unexpected value both map to orders.
    /// </summary>
    private Task LoadTabAsync() => tab switch
    {
        1 => LoadCatalogAsync(),
        2 => LoadPartnersAsync(),
        3 => LoadRequestsAsync(),
        _ => LoadOrdersAsync()
    };

    /// <summary>
    /// Swaps the tab area for a skeleton with the given number of rows, so the previous tab's rows
    /// never stay visible during the fetch.
    /// </summary>
    private void BeginLoading(int skeletonRows)
    {
        contentHost.Children.Clear();
        contentHost.Children.Add(SkeletonView.SkeletonList(skeletonRows));
        SetStatus("Загружаем...");
    }

    /// <summary>
    /// Replaces the content with an error state. Its retry action calls LoadTabAsync, so it reloads
    /// whichever tab is selected at the moment it is tapped.
    /// </summary>
    private void ShowLoadError()
    {
        contentHost.Children.Clear();
        contentHost.Children.Add(new EmptyStateView("\uE627", "Не удалось загрузить данные. Проверьте подключение.",
            "Повторить", () => _ = LoadTabAsync(), Theme.AccentRose, Theme.AccentRoseSoft));
    }

    /// <summary>Loads paired and external orders separately; one failing source still shows the other.</summary>
    private async Task LoadOrdersAsync()
    {
        // One counter covers all four loaders: a load started while another is running takes over,
        // and the older load discards its result without rendering anything.
        var generation = ++loadGeneration;
        // Five skeleton rows stand in for the list while both sources are fetched.
        BeginLoading(5);
        List<SupplyOrderDto>? paired = null;
        List<ExternalOrderDto>? external = null;
        // Each source has its own try with errors swallowed, so a failure leaves only that list
        // null. The two requests run one after the other, not in parallel.
        try { paired = await supply.GetOrdersAsync(100, 0); }
        catch { }
        try { external = await supply.GetExternalOrdersAsync(100, 0); }
        catch { }
        // Checked only after both awaits, so a superseded load leaves the newer loader's skeleton
        // or content untouched.
        if (generation != loadGeneration) return;
        // The error state appears only when both sources failed. A single null list is replaced
        // with an empty one below and flagged in the status text.
        if (paired == null && external == null)
        {
            ShowLoadError();
            SetStatus("Нет связи с сервером.");
            return;
        }
        RenderOrders(paired ?? new List<SupplyOrderDto>(), external ?? new List<ExternalOrderDto>());
        // Example: the paired fetch succeeds and the external one throws. Only the paired rows
        // appear, and the status says that part of the data did not load.
        SetStatus(paired == null || external == null ? "Часть данных не загрузилась — потяните позже." : "Данные обновлены.");
    }

    /// <summary>
    /// Builds the orders tab: a create button, then either an empty state or both kinds of order
    /// merged into one list.
    /// </summary>
    private void RenderOrders(List<SupplyOrderDto> paired, List<ExternalOrderDto> external)
    {
        contentHost.Children.Clear();

        var create = UI.PrimaryButton("Новая поставка");
        // The new-order page receives SetStatus as its callback, so it can report into this page's
        // status bar.
        create.Clicked += async (_, _) => await Navigation.PushAsync(new NewSupplyOrderPage(msg => SetStatus(msg)));
        contentHost.Children.Add(create);

        // The create button is added before this check, so a supplier with no orders still sees it
        // above the empty state.
        if (paired.Count == 0 && external.Count == 0)
        {
            contentHost.Children.Add(new EmptyStateView("\uE558", "Пока нет ни одной поставки. Создайте первую — аптеки увидят её сразу.",
                null, null, Theme.AccentTeal, Theme.AccentTealSoft));
            return;
        }

        // Pairs each row with its creation time so the two order types, which share no type, can
        // be sorted together. The capacity equals the exact total count.
        var rows = new List<(DateTimeOffset CreatedAtUtc, View Row)>(paired.Count + external.Count);
        foreach (var order in paired)
            rows.Add((order.CreatedAtUtc, PairedOrderRow(order)));
        foreach (var order in external)
            rows.Add((order.CreatedAtUtc, ExternalOrderRow(order)));
        // Sorts newest first by DateTimeOffset, which compares instants regardless of offset.
        // Example: a paired order at 10:00 UTC and an external one at 12:00 UTC render external
        // first.
        foreach (var (_, row) in rows.OrderByDescending(x => x.CreatedAtUtc))
            contentHost.Children.Add(row);
    }

    /// <summary>
    /// Row for an order placed with a linked pharmacy: status badge and total cost stacked on the
    /// right, creation date and line count as the subtitle. Tapping it opens the detail sheet.
    /// </summary>
    private View PairedOrderRow(SupplyOrderDto order)
    {
        var badge = SupplyKit.OrderStatusBadge(order.Status);
        badge.HorizontalOptions = LayoutOptions.End;
        var meta = new VerticalStackLayout
        {
            Spacing = 4,
            HorizontalOptions = LayoutOptions.End,
            Children =
            {
                badge,
                new Label { Text = Formats.MoneyText(order.TotalCost), TextColor = Theme.TextPrimary, FontAttributes = FontAttributes.Bold, FontSize = 15, HorizontalTextAlignment = TextAlignment.End }
            }
        };
        // The timestamp is converted to the device's local time before formatting, so an order
        // created at 23:30 UTC shows the next day's date in a zone ahead of UTC.
        var stamp = $"{order.CreatedAtUtc.LocalDateTime:dd.MM.yyyy} · {order.Lines.Count} поз.";
        var icon = new IconChip("\uE558", Theme.AccentTeal, Theme.AccentTealSoft, 44, 22);
        return new ListRow(order.PharmacyName, stamp, null, null, null, meta, false,
            () => _ = OpenPairedOrderSheetAsync(order), icon);
    }

    /// <summary>
    /// Same layout as the paired row, but with an external mark above the status badge, the
    /// recipient name as the title, and its own icon and accent colours.
    /// </summary>
    private View ExternalOrderRow(ExternalOrderDto order)
    {
        var mark = SupplyKit.ExternalMark();
        mark.HorizontalOptions = LayoutOptions.End;
        var badge = SupplyKit.ExternalStatusBadge(order.Status);
        badge.HorizontalOptions = LayoutOptions.End;
        var meta = new VerticalStackLayout
        {
            Spacing = 4,
            HorizontalOptions = LayoutOptions.End,
            Children =
            {
                mark,
                badge,
                new Label { Text = Formats.MoneyText(order.Total), TextColor = Theme.TextPrimary, FontAttributes = FontAttributes.Bold, FontSize = 15, HorizontalTextAlignment = TextAlignment.End }
            }
        };
        var stamp = $"{order.CreatedAtUtc.LocalDateTime:dd.MM.yyyy} · {order.Lines.Count} поз.";
        var icon = new IconChip("\uEA12", Theme.AccentAmber, Theme.AccentAmberSoft, 44, 22);
        return new ListRow(order.RecipientName, stamp, null, null, null, meta, false,
            () => _ = OpenExternalOrderSheetAsync(order), icon);
    }

    /// <summary>
    /// Renders one order line: the name and "quantity × unit price" on the left, and the line total
    /// quantity * price on the right. Quantity keeps up to three decimals, so 2.5 units at 4 shows
    /// "2.5 ×" with a total of 10.
    /// </summary>
    private static View LineRow(string name, decimal quantity, decimal price)
    {
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 10
        };
        grid.Add(new VerticalStackLayout
        {
            Spacing = 1,
            Children =
            {
                new Label { Text = name, TextColor = Theme.TextPrimary, FontAttributes = FontAttributes.Bold, FontSize = 14, LineBreakMode = LineBreakMode.TailTruncation },
                new Label { Text = $"{quantity:0.###} × {Formats.MoneyText(price)}", TextColor = Theme.TextSecondary, FontSize = 11 }
            }
        }, 0, 0);
        grid.Add(new Label { Text = Formats.MoneyText(quantity * price), TextColor = Theme.Primary, FontAttributes = FontAttributes.Bold, FontSize = 14, VerticalOptions = LayoutOptions.Center }, 1, 0);
        return grid;
    }

    /// <summary>Two-tap destructive confirmation — first tap arms the button ("Точно …?"), the
    /// second executes. Keeps the "accidentally cancelled an order" risk low without a modal.</summary>
    private static Button ArmedButton(string idleText, string armedText, Func<Task> action)
    {
        // The armed flag lives in this closure, one per button, and is never reset, so after the
        // first tap the button keeps its armed text.
        bool armed = false;
        // Declared before it is assigned so the click lambda can refer to the button itself.
        Button button = null!;
        button = UI.SoftButton(idleText);
        button.BackgroundColor = Theme.DangerSoft;
        button.TextColor = Theme.Danger;
        button.Clicked += async (_, _) =>
        {
            // The first tap only swaps the label and returns without running the action.
            if (!armed)
            {
                armed = true;
                button.Text = armedText;
                return;
            }
            // Disabled before the action is awaited, so further taps cannot run it a second time.
            // This method does not re-enable the button afterwards.
            button.IsEnabled = false;
            await action();
        };
        return button;
    }

    /// <summary>
    /// Detail sheet for an order to a linked pharmacy. Only an order whose status is "offered" gets
    /// a cancel button; every other order is shown read-only.
    /// </summary>
    private async Task OpenPairedOrderSheetAsync(SupplyOrderDto order)
    {
        // Completed with true only by a successful action in this sheet. The sheet's result
        // decides whether the list is reloaded.
        var completion = new TaskCompletionSource<bool>();
        // Starts empty and is added to the body only when actions exist. A failed call writes its
        // message here, so the sheet stays open and shows the reason.
        var errorLabel = UI.Muted(string.Empty);
        errorLabel.TextColor = Theme.Danger;

        var body = new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                new HorizontalStackLayout
                {
                    Spacing = 8,
                    Children = { SupplyKit.OrderStatusBadge(order.Status) }
                },
                UI.Muted($"Создана {order.CreatedAtUtc.LocalDateTime:dd.MM.yyyy HH:mm} · {order.PharmacyName}")
            }
        };
        // Notes that are empty or whitespace only are omitted.
        if (!string.IsNullOrWhiteSpace(order.Note))
            body.Children.Add(UI.Muted("Комментарий: " + order.Note));
        // Paired lines pass UnitCost, while the external and marketplace sheets pass UnitPrice.
        // The total below is the server's TotalCost, not a sum of these rows.
        foreach (var line in order.Lines)
            body.Children.Add(LineRow(line.ProductName, line.QuantityBase, line.UnitCost));
        body.Children.Add(new Label
        {
            Text = "Итого: " + Formats.MoneyText(order.TotalCost),
            TextColor = Theme.TextPrimary,
            FontAttributes = FontAttributes.Bold,
            FontSize = 20,
            HorizontalTextAlignment = TextAlignment.End
        });

        // Exact, case-sensitive match on the server's status string.
        if (order.Status == "offered")
        {
            body.Children.Add(errorLabel);
            body.Children.Add(ArmedButton("Отменить поставку", "Точно отменить?", async () =>
            {
                try
                {
                    // The response is disposed when the lambda exits, after any error body has
                    // been read.
                    using var response = await supply.CancelOrderAsync(order.Id);
                    // A non-success reply keeps the sheet open and shows the server's error text,
                    // or the given fallback, as read by ReadErrorAsync.
                    if (!response.IsSuccessStatusCode)
                    {
                        errorLabel.Text = await Formats.ReadErrorAsync(response, "Поставка не отменена.");
                        return;
                    }
                    SetStatus("Поставка для «" + order.PharmacyName + "» отменена.");
                    // TrySetResult does not throw if the source has already been completed.
                    completion.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    errorLabel.Text = "Не удалось отменить: " + Formats.Friendly(ex);
                }
            }));
        }

        // Awaited here, so this method continues only after the sheet closes. A true result
        // reloads orders, so the changed status appears in the list.
        if (await BottomSheet.ShowAsync(this, order.PharmacyName, body, completion))
            await LoadOrdersAsync();
    }

    /// <summary>
    /// Detail sheet for an external order. The delivery time is appended to the created line only
    /// when DeliveredAtUtc has a value. Actions appear only for status "created".
    /// </summary>
    private async Task OpenExternalOrderSheetAsync(ExternalOrderDto order)
    {
        var completion = new TaskCompletionSource<bool>();
        var errorLabel = UI.Muted(string.Empty);
        errorLabel.TextColor = Theme.Danger;

        var body = new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                new HorizontalStackLayout
                {
                    Spacing = 8,
                    Children = { SupplyKit.ExternalMark(), SupplyKit.ExternalStatusBadge(order.Status) }
                },
                UI.Muted($"Создана {order.CreatedAtUtc.LocalDateTime:dd.MM.yyyy HH:mm}"
                         + (order.DeliveredAtUtc is { } d ? $" · доставлена {d.LocalDateTime:dd.MM.yyyy HH:mm}" : string.Empty))
            }
        };
        if (!string.IsNullOrWhiteSpace(order.Note))
            body.Children.Add(UI.Muted("Комментарий: " + order.Note));
        foreach (var line in order.Lines)
            body.Children.Add(LineRow(line.ProductName, line.QuantityBase, line.UnitPrice));
        body.Children.Add(new Label
        {
            Text = "Итого: " + Formats.MoneyText(order.Total),
            TextColor = Theme.TextPrimary,
            FontAttributes = FontAttributes.Bold,
            FontSize = 20,
            HorizontalTextAlignment = TextAlignment.End
        });

        // Only "created" orders can be marked delivered or cancelled. Both buttons write into the
        // same error label.
        if (order.Status == "created")
        {
            body.Children.Add(errorLabel);
            var deliver = UI.PrimaryButton("Доставлено");
            deliver.Clicked += async (_, _) =>
            {
                try
                {
                    // Disabled before the call to block a double submit. Every failure path
                    // re-enables it so the user can retry.
                    deliver.IsEnabled = false;
                    using var response = await supply.DeliverExternalOrderAsync(order.Id);
                    if (!response.IsSuccessStatusCode)
                    {
                        errorLabel.Text = await Formats.ReadErrorAsync(response, "Поставка не отмечена доставленной.");
                        deliver.IsEnabled = true;
                        return;
                    }
                    // Success is reported in the page status bar rather than in the sheet, and the
                    // sheet is completed with true.
                    SetStatus("Поставка для «" + order.RecipientName + "» доставлена.");
                    completion.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    errorLabel.Text = "Не удалось отметить доставку: " + Formats.Friendly(ex);
                    deliver.IsEnabled = true;
                }
            };
            body.Children.Add(deliver);

            // Cancelling goes through the two-tap confirmation and sits below the deliver button.
            body.Children.Add(ArmedButton("Отменить поставку", "Точно отменить?", async () =>
            {
                try
                {
                    using var response = await supply.CancelExternalOrderAsync(order.Id);
                    if (!response.IsSuccessStatusCode)
                    {
                        errorLabel.Text = await Formats.ReadErrorAsync(response, "Поставка не отменена.");
                        return;
                    }
                    SetStatus("Поставка для «" + order.RecipientName + "» отменена.");
                    completion.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    errorLabel.Text = "Не удалось отменить: " + Formats.Friendly(ex);
                }
            }));
        }

        // A true result, after a successful deliver or cancel, reloads the orders list.
        if (await BottomSheet.ShowAsync(this, order.RecipientName, body, completion))
            await LoadOrdersAsync();
    }

    /// <summary>
    /// Same generation-guarded pattern as orders, but with a single source: any fetch exception
    /// leads to the error state, otherwise the catalog renders.
    /// </summary>
    private async Task LoadCatalogAsync()
    {
        var generation = ++loadGeneration;
        BeginLoading(5);
        List<SupplyCatalogOfferDto>? offers = null;
        try { offers = await supply.GetCatalogAsync(); }
        catch { }
        if (generation != loadGeneration) return;
        if (offers == null)
        {
            ShowLoadError();
            SetStatus("Нет связи с сервером.");
            return;
        }
        RenderCatalog(offers);
        SetStatus("Данные обновлены.");
    }

    /// <summary>
    /// Catalog tab: an add button, then either an empty state or every offer, active or not, sorted
    /// by name.
    /// </summary>
    private void RenderCatalog(List<SupplyCatalogOfferDto> offers)
    {
        contentHost.Children.Clear();

        var add = UI.PrimaryButton("Добавить товар");
        add.Clicked += async (_, _) => await OpenOfferSheetAsync(null);
        contentHost.Children.Add(add);

        if (offers.Count == 0)
        {
            contentHost.Children.Add(new EmptyStateView("\uF033", "Каталог пуст. Добавьте товары — партнёрские аптеки увидят ваш прайс.",
                null, null, Theme.AccentSky, Theme.AccentSkySoft));
            return;
        }

        // OrdinalIgnoreCase compares character codes after case folding rather than using culture
        // collation.
        foreach (var offer in offers.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            // The subtitle is built only from fields that carry information. Example: a
            // manufacturer, PackSize 10, Moq 0 and an active offer give the manufacturer followed
            // by "уп. 10".
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(offer.Manufacturer))
                parts.Add(offer.Manufacturer);
            // PackSize is nullable, and a lifted comparison with null is false, so both null and 1
            // are left out.
            if (offer.PackSize > 1)
                parts.Add($"уп. {offer.PackSize}");
            // Moq is nullable as well: null and zero are skipped, and a positive minimum is shown
            // with up to three decimals.
            if (offer.Moq > 0)
                parts.Add($"Мин. заказ: {offer.Moq:0.###}");
            // Inactive offers stay in the supplier's own list but are labelled as hidden from the
            // price list.
            if (!offer.IsActive)
                parts.Add("скрыт из прайса");
            // With no parts, a generic label replaces what would otherwise be an empty subtitle.
            var subtitle = parts.Count == 0 ? "Позиция каталога" : string.Join(" · ", parts);
            var icon = new IconChip("\uF033", Theme.AccentSky, Theme.AccentSkySoft, 44, 22);
            // The unit price goes into the row's coloured value slot, and the tap opens the edit
            // sheet for this offer.
            contentHost.Children.Add(new ListRow(offer.Name, subtitle, null, Formats.MoneyText(offer.UnitPrice), Theme.Primary, null, false,
                () => _ = OpenOfferSheetAsync(offer), icon));
        }
    }

    /// <summary>Creates a catalog offer or edits an existing one; an existing offer can also be
    /// deleted from the same sheet.</summary>
    private async Task OpenOfferSheetAsync(SupplyCatalogOfferDto? offer)
    {
        var completion = new TaskCompletionSource<bool>();
        // Every field is prefilled from the offer when editing and left empty when creating, since
        // offer is null in that case.
        var nameEntry = UI.Entry("Название товара", offer?.Name ?? string.Empty);
        var barcodeEntry = UI.Entry("Штрих-код (необязательно)", offer?.Barcode ?? string.Empty);
        barcodeEntry.Keyboard = Keyboard.Numeric;
        var manufacturerEntry = UI.Entry("Производитель (необязательно)", offer?.Manufacturer ?? string.Empty);
        // The price prefill shows at most two decimals, so 12.50 appears as "12.5". The saved
        // price is whatever this text parses to on save.
        var priceEntry = UI.Entry("Цена, TJS", offer?.UnitPrice.ToString("0.##") ?? string.Empty);
        priceEntry.Keyboard = Keyboard.Numeric;
        // An unset pack size or minimum order prefills as empty text, through the null-conditional
        // operator.
        var packEntry = UI.Entry("Штук в упаковке (необязательно)", offer?.PackSize?.ToString() ?? string.Empty);
        packEntry.Keyboard = Keyboard.Numeric;
        var moqEntry = UI.Entry("Мин. заказ (шт)", offer?.Moq?.ToString("0.###") ?? string.Empty);
        moqEntry.Keyboard = Keyboard.Numeric;
        var errorLabel = UI.Muted(string.Empty);
        errorLabel.TextColor = Theme.Danger;

        // Kept so the button label can be restored after a failed save.
        var saveIdleText = offer == null ? "Добавить в каталог" : "Сохранить";
        var save = UI.PrimaryButton(saveIdleText);
        save.Clicked += async (_, _) =>
        {
            try
            {
                // Validation runs in this order: name, price, pack size, minimum order. The first
                // failure writes its message and returns before any request is sent.
                var name = nameEntry.Text?.Trim();
                if (string.IsNullOrWhiteSpace(name)) { errorLabel.Text = "Укажите название товара."; return; }
                // Zero and negative prices are rejected, as is text that TryParseDecimal cannot
                // read.
                if (!Formats.TryParseDecimal(priceEntry.Text, out var price) || price <= 0)
                { errorLabel.Text = "Укажите цену больше нуля."; return; }
                // An empty pack field means no pack size. Non-empty text must be a whole number
                // above zero, so "2.5" and "0" are both refused.
                int? pack = null;
                if (!string.IsNullOrWhiteSpace(packEntry.Text))
                {
                    if (!int.TryParse(packEntry.Text.Trim(), out var packSize) || packSize <= 0)
                    { errorLabel.Text = "Штук в упаковке — целое число больше нуля."; return; }
                    pack = packSize;
                }
                // The minimum order accepts decimals such as "1.5" but not zero or negatives. An
                // empty field sends null.
                decimal? moq = null;
                if (!string.IsNullOrWhiteSpace(moqEntry.Text))
                {
                    if (!Formats.TryParseDecimal(moqEntry.Text, out var moqValue) || moqValue <= 0)
                    { errorLabel.Text = "Мин. заказ — число больше нуля."; return; }
                    moq = moqValue;
                }
                // Clears any stale message before the request, so an error shown afterwards
                // belongs to this attempt.
                errorLabel.Text = string.Empty;
                save.IsEnabled = false;
                save.Text = "Сохраняем...";
                // Blank barcode and manufacturer fields become null. The sixth argument is always
                // null from this sheet.
                var request = new SupplyCatalogOfferUpsertRequest(
                    name,
                    string.IsNullOrWhiteSpace(barcodeEntry.Text) ? null : barcodeEntry.Text.Trim(),
                    string.IsNullOrWhiteSpace(manufacturerEntry.Text) ? null : manufacturerEntry.Text.Trim(),
                    price, pack, null, moq);
                // A null offer creates a new catalog entry; otherwise the same request updates the
                // existing offer by its Id.
                using var response = offer == null
                    ? await supply.CreateCatalogOfferAsync(request)
                    : await supply.UpdateCatalogOfferAsync(offer.Id, request);
                // On success the button stays disabled, and completing with true makes the sheet's
                // result reload the catalog.
                if (response.IsSuccessStatusCode)
                {
                    SetStatus("«" + name + "» сохранён в каталоге.");
                    completion.TrySetResult(true);
                    return;
                }
                // On failure the button and its idle label are restored, so the form can be
                // corrected and submitted again.
                errorLabel.Text = await Formats.ReadErrorAsync(response, "Товар не сохранён.");
                save.IsEnabled = true;
                save.Text = saveIdleText;
            }
            catch (Exception ex)
            {
                errorLabel.Text = "Не удалось сохранить: " + Formats.Friendly(ex);
                save.IsEnabled = true;
                save.Text = saveIdleText;
            }
        };

        var body = new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                UI.Muted("Товар из каталога виден партнёрским аптекам в вашем прайсе."),
                nameEntry, barcodeEntry, manufacturerEntry,
                priceEntry, packEntry, moqEntry,
                errorLabel, save
            }
        };
        // Deletion is offered only when an existing offer is being edited.
        if (offer != null)
            body.Children.Add(ArmedButton("Удалить из каталога", "Точно удалить?", async () =>
            {
                try
                {
                    using var response = await supply.DeleteCatalogOfferAsync(offer.Id);
                    if (response.IsSuccessStatusCode)
                    {
                        SetStatus("«" + offer.Name + "» удалён из каталога.");
                        completion.TrySetResult(true);
                        return;
                    }
                    errorLabel.Text = await Formats.ReadErrorAsync(response, "Товар не удалён.");
                }
                catch (Exception ex)
                {
                    errorLabel.Text = "Не удалось удалить: " + Formats.Friendly(ex);
                }
            }));

        // The sheet title is "Новый товар" when creating and the offer's name when editing. A true
        // result reloads the catalog.
        if (await BottomSheet.ShowAsync(this, offer == null ? "Новый товар" : offer.Name, body, completion))
            await LoadCatalogAsync();
    }

    /// <summary>
    /// Loads partner links with the same guard and error handling as the other loaders, but with
    /// four skeleton rows.
    /// </summary>
    private async Task LoadPartnersAsync()
    {
        var generation = ++loadGeneration;
        BeginLoading(4);
        List<SupplyLinkDto>? links = null;
        try { links = await supply.GetLinksAsync(); }
        catch { }
        if (generation != loadGeneration) return;
        if (links == null)
        {
            ShowLoadError();
            SetStatus("Нет связи с сервером.");
            return;
        }
        RenderPartners(links);
        SetStatus("Данные обновлены.");
    }

    /// <summary>
    /// Partners tab: the invite-code button and hint are always shown, then links sorted newest
    /// first.
    /// </summary>
    private void RenderPartners(List<SupplyLinkDto> links)
    {
        contentHost.Children.Clear();

        var redeem = UI.PrimaryButton("Ввести код приглашения");
        redeem.Clicked += async (_, _) => await OpenRedeemSheetAsync();
        contentHost.Children.Add(redeem);
        contentHost.Children.Add(UI.Muted("Код приглашения создаёт аптека в своём IXROTO ERP — попросите его у партнёра."));

        if (links.Count == 0)
        {
            contentHost.Children.Add(new EmptyStateView("\uE7EF", "Пока нет партнёрских аптек. Введите код приглашения, чтобы связаться с первой.",
                null, null, Theme.AccentIndigo, Theme.AccentIndigoSoft));
            return;
        }

        foreach (var link in links.OrderByDescending(x => x.CreatedAtUtc))
        {
            // The subtitle is the business name, followed by the city when one is present.
            var parts = new List<string> { link.BusinessName };
            if (!string.IsNullOrWhiteSpace(link.City))
                parts.Add(link.City);
            var badge = SupplyKit.LinkStatusBadge(link.Status);
            badge.HorizontalOptions = LayoutOptions.End;
            var icon = new IconChip("\uE8D1", Theme.AccentIndigo, Theme.AccentIndigoSoft, 44, 22);
            contentHost.Children.Add(new ListRow(link.PharmacyName, string.Join(" · ", parts), null, null, null, badge, false,
                () => _ = OpenLinkSheetAsync(link), icon));
        }
    }

    /// <summary>
    /// Sheet for redeeming an invite code issued by a pharmacy. A successful redeem completes the
    /// sheet with true, and the partners list reloads.
    /// </summary>
    private async Task OpenRedeemSheetAsync()
    {
        var completion = new TaskCompletionSource<bool>();
        var codeEntry = UI.Entry("Код из 8 символов", string.Empty);
        // MaxLength stops typing after 8 characters. The keyboard flag only suggests capitals, so
        // the case is normalised again on submit.
        codeEntry.MaxLength = 8;
        codeEntry.Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeCharacter);
        var errorLabel = UI.Muted(string.Empty);
        errorLabel.TextColor = Theme.Danger;

        var submit = UI.PrimaryButton("Подключить аптеку");
        submit.Clicked += async (_, _) =>
        {
            try
            {
                // Trims and upper-cases with the invariant culture, so " ab12cd34 " becomes
                // "AB12CD34". Anything that is not exactly 8 characters after this is rejected
                // without a request.
                var code = codeEntry.Text?.Trim().ToUpperInvariant();
                if (string.IsNullOrWhiteSpace(code) || code.Length != 8)
                {
                    errorLabel.Text = "Код приглашения состоит из 8 символов.";
                    return;
                }
                errorLabel.Text = string.Empty;
                // The button is locked and relabelled during the request. Both failure paths
                // restore its original label.
                submit.IsEnabled = false;
                submit.Text = "Подключаем...";
                using var response = await supply.RedeemInviteAsync(code);
                if (!response.IsSuccessStatusCode)
                {
                    errorLabel.Text = await Formats.ReadErrorAsync(response, "Аптека не подключена.");
                    submit.IsEnabled = true;
                    submit.Text = "Подключить аптеку";
                    return;
                }
                SetStatus("Аптека подключена.");
                completion.TrySetResult(true);
            }
            catch (Exception ex)
            {
                errorLabel.Text = "Не удалось подключить: " + Formats.Friendly(ex);
                submit.IsEnabled = true;
                submit.Text = "Подключить аптеку";
            }
        };

        var body = new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                UI.Muted("Введите код приглашения, который аптека сгенерировала для вас."),
                codeEntry,
                errorLabel,
                submit
            }
        };

        if (await BottomSheet.ShowAsync(this, "Код приглашения", body, completion))
            await LoadPartnersAsync();
    }

    /// <summary>
    /// Link detail sheet: business, optional city, link date, and the revocation date when there is
    /// one. Only an "active" link can be revoked.
    /// </summary>
    private async Task OpenLinkSheetAsync(SupplyLinkDto link)
    {
        var completion = new TaskCompletionSource<bool>();
        var errorLabel = UI.Muted(string.Empty);
        errorLabel.TextColor = Theme.Danger;

        var body = new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                new HorizontalStackLayout
                {
                    Spacing = 8,
                    Children = { SupplyKit.LinkStatusBadge(link.Status) }
                },
                UI.Muted("Сеть: " + link.BusinessName)
            }
        };
        if (!string.IsNullOrWhiteSpace(link.City))
            body.Children.Add(UI.Muted("Город: " + link.City));
        body.Children.Add(UI.Muted($"Связаны с {link.CreatedAtUtc.LocalDateTime:dd.MM.yyyy}"));
        // The property pattern binds revoked only when the nullable revocation time has a value.
        if (link.RevokedAtUtc is { } revoked)
            body.Children.Add(UI.Muted($"Отозвана {revoked.LocalDateTime:dd.MM.yyyy}"));

        if (link.Status == "active")
        {
            body.Children.Add(errorLabel);
            body.Children.Add(ArmedButton("Отозвать связь", "Точно отозвать?", async () =>
            {
                try
                {
                    using var response = await supply.RevokeLinkAsync(link.Id);
                    if (!response.IsSuccessStatusCode)
                    {
                        errorLabel.Text = await Formats.ReadErrorAsync(response, "Связь не отозвана.");
                        return;
                    }
                    SetStatus("Связь с «" + link.PharmacyName + "» отозвана.");
                    completion.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    errorLabel.Text = "Не удалось отозвать: " + Formats.Friendly(ex);
                }
            }));
        }

        if (await BottomSheet.ShowAsync(this, link.PharmacyName, body, completion))
            await LoadPartnersAsync();
    }

    /// <summary>
    /// Loads marketplace requests with the same generation guard and error handling as the other
    /// loaders.
    /// </summary>
    private async Task LoadRequestsAsync()
    {
        var generation = ++loadGeneration;
        BeginLoading(5);
        List<MarketplaceOrderDto>? requests = null;
        try { requests = await supply.GetMarketplaceRequestsAsync(100, 0); }
        catch { }
        if (generation != loadGeneration) return;
        if (requests == null)
        {
            ShowLoadError();
            SetStatus("Нет связи с сервером.");
            return;
        }
        RenderRequests(requests);
        SetStatus("Данные обновлены.");
    }

    /// <summary>
    /// Requests tab: an explanatory note stays on top of either the empty state or the requests
    /// sorted newest first.
    /// </summary>
    private void RenderRequests(List<MarketplaceOrderDto> requests)
    {
        contentHost.Children.Clear();
        contentHost.Children.Add(UI.Muted("Заявки приходят от аптек IXROTO, которые заказали по вашему прайсу. Подтверждение создаёт поставку — аптека примет её при получении."));
        if (requests.Count == 0)
        {
            contentHost.Children.Add(new EmptyStateView("\uE85D",
                "Пока нет заявок от аптек. Они появятся здесь, как только аптека закажет по вашему прайсу.",
                null, null, Theme.AccentAmber, Theme.AccentAmberSoft));
            return;
        }
        foreach (var item in requests.OrderByDescending(x => x.CreatedAtUtc))
            contentHost.Children.Add(RequestRow(item));
    }

    /// <summary>
    /// Row subtitle: store name, a short local date (day and month only) and the line count. Status
    /// and total sit on the right.
    /// </summary>
    private View RequestRow(MarketplaceOrderDto order)
    {
        var badge = SupplyKit.RequestStatusBadge(order.Status);
        badge.HorizontalOptions = LayoutOptions.End;
        var meta = new VerticalStackLayout
        {
            Spacing = 4,
            HorizontalOptions = LayoutOptions.End,
            Children =
            {
                badge,
                new Label { Text = Formats.MoneyText(order.Total), TextColor = Theme.TextPrimary, FontAttributes = FontAttributes.Bold, FontSize = 15, HorizontalTextAlignment = TextAlignment.End }
            }
        };
        var icon = new IconChip("\uE85D", Theme.AccentAmber, Theme.AccentAmberSoft, 44, 22);
        return new ListRow(order.PharmacyName, $"{order.StoreName} · {order.CreatedAtUtc.LocalDateTime:dd.MM} · {order.Lines.Count} поз.",
            null, null, null, meta, false,
            () => _ = OpenRequestSheetAsync(order), icon);
    }

    /// <summary>
    /// Request detail sheet. Only status "requested" offers confirm and decline, and either success
    /// refreshes the requests badge before the sheet completes.
    /// </summary>
    private async Task OpenRequestSheetAsync(MarketplaceOrderDto order)
    {
        var completion = new TaskCompletionSource<bool>();
        var errorLabel = UI.Muted(string.Empty);
        errorLabel.TextColor = Theme.Danger;

        var body = new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                new HorizontalStackLayout
                {
                    Spacing = 8,
                    Children = { SupplyKit.RequestStatusBadge(order.Status) }
                },
                UI.Muted($"Создана {order.CreatedAtUtc.LocalDateTime:dd.MM.yyyy HH:mm} · {order.PharmacyName} · {order.StoreName}")
            }
        };
        // Address and phone are kept only if non-blank, and are trimmed. Example: a blank address
        // and the phone " 123 " give "Доставка: 123".
        string[] deliveryParts = new[] { order.PharmacyAddress, order.PharmacyPhone }
            .Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim()).ToArray();
        if (deliveryParts.Length > 0)
        {
            var deliveryLabel = UI.Muted("Доставка: " + string.Join(" · ", deliveryParts));
            deliveryLabel.TextColor = Theme.TextPrimary;
            body.Children.Add(deliveryLabel);
        }
        // The note and an existing decline reason are each shown only when they have visible text.
        if (!string.IsNullOrWhiteSpace(order.Note))
            body.Children.Add(UI.Muted("Комментарий: " + order.Note));
        if (!string.IsNullOrWhiteSpace(order.DeclineReason))
            body.Children.Add(UI.Muted("Причина отказа: " + order.DeclineReason));
        foreach (var line in order.Lines)
            body.Children.Add(LineRow(line.ProductName, line.QuantityBase, line.UnitPrice));
        body.Children.Add(new Label
        {
            Text = "Итого: " + Formats.MoneyText(order.Total),
            TextColor = Theme.TextPrimary,
            FontAttributes = FontAttributes.Bold,
            FontSize = 20,
            HorizontalTextAlignment = TextAlignment.End
        });

        if (order.Status == "requested")
        {
            body.Children.Add(errorLabel);
            var confirm = UI.PrimaryButton("Подтвердить");
            confirm.Clicked += async (_, _) =>
            {
                try
                {
                    // Disabled before the await so a double tap cannot confirm twice. Every
                    // failure path re-enables it.
                    confirm.IsEnabled = false;
                    using var response = await supply.ConfirmMarketplaceRequestAsync(order.Id);
                    if (!response.IsSuccessStatusCode)
                    {
                        errorLabel.Text = await Formats.ReadErrorAsync(response, "Заявка не подтверждена.");
                        confirm.IsEnabled = true;
                        return;
                    }
                    SetStatus("Создана поставка — аптека примет её при получении.");
                    // Refreshes the badge count before completing the sheet.
                    PokeRequestsBadge();
                    completion.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    errorLabel.Text = "Не удалось подтвердить: " + Formats.Friendly(ex);
                    confirm.IsEnabled = true;
                }
            };
            body.Children.Add(confirm);

            // The reason is read only when the decline actually runs, which is on the second tap
            // of the armed button.
            var reasonEntry = UI.Entry("Причина отказа (необязательно)", string.Empty);
            body.Children.Add(reasonEntry);
            body.Children.Add(ArmedButton("Отклонить заявку", "Точно отклонить?", async () =>
            {
                try
                {
                    // A blank reason is sent as null rather than as an empty string.
                    var reason = string.IsNullOrWhiteSpace(reasonEntry.Text) ? null : reasonEntry.Text.Trim();
                    using var response = await supply.DeclineMarketplaceRequestAsync(order.Id,
                        new DeclineMarketplaceOrderRequest(reason));
                    if (!response.IsSuccessStatusCode)
                    {
                        errorLabel.Text = await Formats.ReadErrorAsync(response, "Заявка не отклонена.");
                        return;
                    }
                    SetStatus("Заявка от «" + order.PharmacyName + "» отклонена.");
                    PokeRequestsBadge();
                    completion.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    errorLabel.Text = "Не удалось отклонить: " + Formats.Friendly(ex);
                }
            }));
        }

        // A true result, after a confirm or decline, reloads the requests list.
        if (await BottomSheet.ShowAsync(this, order.PharmacyName, body, completion))
            await LoadRequestsAsync();
    }

    /// <summary>Refreshes the requests count badge right after a confirm/decline instead of
    /// waiting for the poller's next tick.</summary>
    private static void PokeRequestsBadge()
    {
        // The returned task is not awaited, so the poll runs in the background. The catch covers
        // only exceptions thrown synchronously, for example while resolving the service or
        // starting the call.
        try { AppServices.Get<SupplyRequestsPoller>().PollOnceAsync(); }
        catch { }
    }
}
