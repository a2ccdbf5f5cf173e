/*
 * Lets the signed-in store browse marketplace suppliers, build an order from one supplier's price
 * list, send it, and later view or cancel its own orders, all on one page. The tab field and
 * currentSupplier decide what LoadTabAsync loads. Each loader claims a new loadGeneration value,
 * shows a skeleton, fetches through SupplyService and then renders into contentHost. The cart,
 * keyed by offer Id, is shared by the offer rows, the quantity sheet, the summary bar and the send
 * sheet. It is cleared whenever the open supplier changes. Bottom sheets wait on a
 * TaskCompletionSource that their button handlers complete.
 */
using Ixroto.Mobile.Shared;
using Ixroto.Application.Suppliers;

namespace Ixroto.Owner.Android.Pages.Supply;

/// <summary>
/// The whole layout is built in code in the constructor. Tab content is swapped in and out of one
/// host stack instead of navigating to other pages.
/// </summary>
public sealed class IxrotoSuppliersPage : ContentPage
{
    private readonly SupplyService supply;
    private readonly SessionState session;
    /// <summary>
    /// Footer line where SetStatus writes the outcome of every load and action.
    /// </summary>
    private readonly Label statusLabel;
    /// <summary>
    /// The only container whose children change. Every loader and renderer clears it first, so
    /// exactly one view of one tab is shown at a time.
    /// </summary>
    private readonly VerticalStackLayout contentHost = new() { Spacing = 12 };
    private readonly Button suppliersChip;
    private readonly Button myOrdersChip;
    /// <summary>
    /// Visible only on the suppliers tab with a supplier open and a non-empty cart;
    /// UpdateSummaryBar is the only code that toggles it.
    /// </summary>
    private readonly Border summaryBar;
    private readonly Label summaryLabel;
    private readonly Label summaryHint;
    /// <summary>
    /// 0 is the suppliers tab and 1 is "my orders". It selects the loader in LoadTabAsync and the
    /// highlighted chip in RestyleChips.
    /// </summary>
    private int tab;
    /// <summary>
    /// One counter covers every loader on both tabs. A load started while another is running takes
    /// over, and the older load discards its result without rendering anything.
    /// </summary>
    private int loadGeneration;
    /// <summary>
    /// Null means the supplier list is shown; non-null means that supplier's price list.
    /// LoadOffersAsync compares it by reference to drop results for a supplier that is no longer
    /// open.
    /// </summary>
    private MarketplaceSupplierDto? currentSupplier;
    /// <summary>
    /// Keyed by offer Id, so each offer appears at most once and adding it again overwrites its
    /// quantity. The offer itself is kept so totals can use its UnitPrice without searching
    /// currentOffers.
    /// </summary>
    private readonly Dictionary<Guid, (SupplyCatalogOfferDto Offer, decimal Quantity)> cart = new();
    /// <summary>
    /// Last price list loaded successfully. RenderOffers redraws from it after a cart change,
    /// without fetching again.
    /// </summary>
    private List<SupplyCatalogOfferDto> currentOffers = new();

    /// <summary>
    /// A non-null initialSupplier makes the first LoadTabAsync open that supplier's price list
    /// directly instead of the supplier list.
    /// </summary>
    public IxrotoSuppliersPage(MarketplaceSupplierDto? initialSupplier = null)
    {
        supply = AppServices.Get<SupplyService>();
        session = AppServices.Get<SessionState>();
        currentSupplier = initialSupplier;
        Title = "Поставщики IXROTO";
        BackgroundColor = Theme.Background;

        statusLabel = UI.Muted("Готово.");

        // Both chips must exist before RestyleChips runs below, since it reads both fields. The
        // index passed here is the tab value the chip's click selects.
        suppliersChip = TabChip("Поставщики", 0);
        myOrdersChip = TabChip("Мои заказы", 1);

        var tabs = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 8 };
        tabs.Add(suppliersChip, 0, 0);
        tabs.Add(myOrdersChip, 1, 0);
        // Applies the initial highlight for tab 0, the default value of the field.
        RestyleChips();

        summaryLabel = new Label
        {
            TextColor = Theme.TextPrimary,
            FontAttributes = FontAttributes.Bold,
            FontSize = 15,
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        var sendButton = UI.PrimaryButton("Отправить заказ");
        sendButton.HeightRequest = 48;
        sendButton.FontSize = 15;
        // The catch keeps a failure in the send flow inside the status line, since an async lambda
        // event handler has no caller that could observe the exception.
        sendButton.Clicked += async (_, _) =>
        {
            try { await OpenSendSheetAsync(); }
            catch (Exception ex) { SetStatus($"Не удалось отправить: {Formats.Friendly(ex)}"); }
        };
        var summaryRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 12
        };
        summaryRow.Add(summaryLabel, 0, 0);
        summaryRow.Add(sendButton, 1, 0);
        // Minimum-order warning. It stays hidden until UpdateSummaryBar finds the cart total below
        // the supplier's minimum.
        summaryHint = new Label { TextColor = Theme.Danger, FontSize = 11, IsVisible = false, LineBreakMode = LineBreakMode.WordWrap };

        summaryBar = new Border
        {
            BackgroundColor = Colors.White,
            StrokeThickness = 0,
            Padding = new Thickness(16, 10),
            Shadow = Theme.BarShadow(),
            IsVisible = false,
            Content = new VerticalStackLayout
            {
                Spacing = 6,
                Children = { summaryRow, summaryHint }
            }
        };

        // The first row takes the remaining height for the scrolling content. The summary bar and
        // the status footer size to their content, so they stay pinned below the scroll area.
        var root = new Grid { RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) } };
        root.Add(new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Children =
                {
                    UI.GradientHeader("Поставщики IXROTO", "Заказы напрямую у поставщиков платформы", null, tabs),
                    new VerticalStackLayout { Padding = new Thickness(16, 14, 16, 24), Spacing = 12, Children = { contentHost } }
                }
            }
        }, 0, 0);
        root.Add(summaryBar, 0, 1);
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
        }, 0, 2);

        Content = root;
    }

    /// <summary>
    /// Reloads the active tab every time the page appears, not only the first time. Because the
    /// method is async void, the catch is what keeps a load failure from escaping.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            await LoadTabAsync();
        }
        catch (Exception ex)
        {
            SetStatus($"Ошибка загрузки: {Formats.Friendly(ex)}");
        }
    }

    /// <summary>
    /// Back is handled in order: close an open sheet first. Then, on the suppliers tab with a
    /// supplier open, step back to the supplier list, which also empties the cart. Only otherwise
    /// does default navigation run.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        if (BottomSheet.TryDismissCurrent()) return true;
        if (tab == 0 && currentSupplier != null)
        {
            LeaveSupplier();
            return true;
        }
        return base.OnBackButtonPressed();
    }

    private void SetStatus(string message)
    {
        statusLabel.Text = message;
    }

    private Button TabChip(string text, int index)
    {
        var button = UI.SoftButton(text);
        button.HeightRequest = 42;
        button.FontSize = 14;
        button.CornerRadius = 21;
        button.Clicked += async (_, _) =>
        {
            try
            {
                // The tab is set before RestyleChips and LoadTabAsync because both read it.
                tab = index;
                RestyleChips();
                await LoadTabAsync();
            }
            catch (Exception ex)
            {
                SetStatus($"Ошибка загрузки: {Formats.Friendly(ex)}");
            }
        };
        return button;
    }

    private void RestyleChips()
    {
        // The array order must match the indexes given to TabChip: suppliers first, orders second.
        var buttons = new[] { suppliersChip, myOrdersChip };
        for (var i = 0; i < buttons.Length; i++)
        {
            var selected = i == tab;
            buttons[i].BackgroundColor = selected ? Colors.White : Colors.White.WithAlpha(0.18f);
            buttons[i].TextColor = selected ? Theme.Primary : Colors.White;
        }
    }

    /// <summary>
    /// Refreshes the summary bar first, so it hides at once when switching to the orders tab. Tab 1
    /// loads orders; tab 0 loads the supplier list or, with a supplier open, its offers.
    /// </summary>
    private Task LoadTabAsync()
    {
        UpdateSummaryBar();
        if (tab == 1) return LoadMyOrdersAsync();
        return currentSupplier == null ? LoadSuppliersAsync() : LoadOffersAsync();
    }

    /// <summary>
    /// Replaces whatever is shown with a skeleton placeholder of the given number of rows until the
    /// loader renders or fails.
    /// </summary>
    private void BeginLoading(int skeletonRows)
    {
        contentHost.Children.Clear();
        contentHost.Children.Add(SkeletonView.SkeletonList(skeletonRows));
        SetStatus("Загружаем...");
    }

    private void ShowLoadError()
    {
        contentHost.Children.Clear();
        // The retry action calls LoadTabAsync, so it loads whatever tab and supplier are current
        // when tapped, not necessarily the load that failed.
        contentHost.Children.Add(new EmptyStateView("\uE627", "Не удалось загрузить данные. Проверьте подключение.", "Повторить", () => LoadTabAsync(), Theme.AccentRose, Theme.AccentRoseSoft));
    }

    // ---------------------------------------------------------------
    // Вкладка «Поставщики»
    // ---------------------------------------------------------------

    private async Task LoadSuppliersAsync()
    {
        // The generation is taken before the await and compared after it.
        var generation = ++loadGeneration;
        BeginLoading(5);
        List<MarketplaceSupplierDto>? suppliers = null;
        // Any exception leaves suppliers null, so a network failure and a server error both end in
        // the same error view.
        try { suppliers = await supply.GetMarketplaceSuppliersAsync(); } catch { /* офлайн */ }
        // This stale check must come before contentHost is touched, or a slow response could
        // overwrite a newer load's content.
        if (generation != loadGeneration) return;
        if (suppliers == null)
        {
            ShowLoadError();
            SetStatus("Нет связи с сервером.");
            return;
        }
        RenderSuppliers(suppliers);
        SetStatus("Данные обновлены.");
    }

    private void RenderSuppliers(List<MarketplaceSupplierDto> suppliers)
    {
        contentHost.Children.Clear();
        contentHost.Children.Add(UI.Muted("Поставщики платформы IXROTO. Выберите поставщика, соберите заказ по его прайсу — после подтверждения он привезёт товар, и вы примете поставку при получении."));

        if (suppliers.Count == 0)
        {
            contentHost.Children.Add(new EmptyStateView("\uEA12", "Пока нет активных поставщиков на платформе. Загляните позже.", null, null, Theme.AccentTeal, Theme.AccentTealSoft));
            return;
        }

        // Sorted by name, ignoring case, whatever order the server returns.
        foreach (var supplier in suppliers.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            var supplierRef = supplier;
            var meta = new List<string>();
            if (!string.IsNullOrWhiteSpace(supplier.Region)) meta.Add(supplier.Region!);
            meta.Add($"{supplier.OfferCount} позиций");
            // The minimum is shown only when set and positive; null or 0 means no minimum, the
            // same rule BelowMinOrder applies.
            if (supplier.MinOrderTotal is { } min && min > 0) meta.Add("Мин. заказ от " + Formats.MoneyText(min));
            contentHost.Children.Add(new ListRow(
                supplier.Name,
                string.Join(" · ", meta),
                null, null, null, null, true,
                onTap: () => OpenSupplierAsync(supplierRef),
                leadingIcon: new IconChip("\uEA12", Theme.AccentTeal, Theme.AccentTealSoft, size: 44, iconSize: 22)));
        }
    }

    /// <summary>
    /// The cart is cleared before the offers load, so it never mixes offers from two suppliers.
    /// UpdateSummaryBar then hides the bar at once.
    /// </summary>
    private async Task OpenSupplierAsync(MarketplaceSupplierDto supplier)
    {
        currentSupplier = supplier;
        cart.Clear();
        UpdateSummaryBar();
        try { await LoadOffersAsync(); } catch (Exception ex) { SetStatus($"Ошибка загрузки: {Formats.Friendly(ex)}"); }
    }

    /// <summary>
    /// With currentSupplier null and the tab still 0, LoadTabAsync falls through to reloading the
    /// supplier list.
    /// </summary>
    private void LeaveSupplier()
    {
        currentSupplier = null;
        cart.Clear();
        UpdateSummaryBar();
        LoadTabAsync();
    }

    // ---------------------------------------------------------------
    // Прайс выбранного поставщика — заказ нового товара
    // ---------------------------------------------------------------

    private async Task LoadOffersAsync()
    {
        // A local snapshot keeps the supplier fixed across the await, so the check after it
        // compares against the supplier this load was for.
        var supplier = currentSupplier;
        if (supplier == null) return;
        var generation = ++loadGeneration;
        BeginLoading(6);
        List<SupplyCatalogOfferDto>? offers = null;
        try { offers = await supply.GetMarketplaceSupplierOffersAsync(supplier.Id); } catch { /* офлайн */ }
        // The generation test drops results when any newer load has started. ReferenceEquals also
        // drops them when currentSupplier was changed without starting a load, as the send flow
        // does.
        if (generation != loadGeneration || !ReferenceEquals(supplier, currentSupplier)) return;
        if (offers == null)
        {
            ShowLoadError();
            SetStatus("Нет связи с сервером.");
            return;
        }
        // currentOffers is replaced only on success; a failed load leaves the previous list in
        // place.
        currentOffers = offers;
        RenderOffers();
        SetStatus("Данные обновлены.");
    }

    /// <summary>
    /// Called after each successful offers load and after each quantity-sheet change, so badges and
    /// the header reflect the current cart.
    /// </summary>
    private void RenderOffers()
    {
        var supplier = currentSupplier;
        if (supplier == null) return;
        contentHost.Children.Clear();

        var back = UI.IconButton("\uE5C4", Theme.Primary, Theme.PrimarySoft, size: 44, iconSize: 22);
        // Same effect as the hardware back button while a supplier is open: the cart is dropped
        // and the supplier list reloads.
        back.Clicked += (_, _) => LeaveSupplier();
        var header = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 12 };
        header.Add(back, 0, 0);
        var headerText = new VerticalStackLayout { Spacing = 1, VerticalOptions = LayoutOptions.Center };
        headerText.Children.Add(new Label { Text = supplier.Name, TextColor = Theme.TextPrimary, FontAttributes = FontAttributes.Bold, FontSize = 20, LineBreakMode = LineBreakMode.TailTruncation });
        // Falls back to a fixed label when the supplier has no region, so the header line is never
        // empty.
        var headerMeta = new List<string> { string.IsNullOrWhiteSpace(supplier.Region) ? "Прайс поставщика" : supplier.Region! };
        if (supplier.MinOrderTotal is { } min && min > 0) headerMeta.Add("Мин. заказ от " + Formats.MoneyText(min));
        headerText.Children.Add(UI.Muted(string.Join(" · ", headerMeta)));
        header.Add(headerText, 1, 0);
        contentHost.Children.Add(header);

        if (currentOffers.Count == 0)
        {
            contentHost.Children.Add(new EmptyStateView("\uF033", "У этого поставщика пока пустой прайс.", null, null, Theme.AccentSky, Theme.AccentSkySoft));
            return;
        }

        foreach (var offer in currentOffers.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            contentHost.Children.Add(OfferRow(offer));
    }

    private View OfferRow(SupplyCatalogOfferDto offer)
    {
        var meta = new List<string>();
        if (!string.IsNullOrWhiteSpace(offer.Manufacturer)) meta.Add(offer.Manufacturer!);

        var trailing = new VerticalStackLayout { Spacing = 4, HorizontalOptions = LayoutOptions.End };
        trailing.Children.Add(new Label
        {
            Text = Formats.MoneyText(offer.UnitPrice),
            TextColor = Theme.Primary,
            FontAttributes = FontAttributes.Bold,
            FontSize = 15,
            HorizontalTextAlignment = TextAlignment.End
        });

        // A pack size of 1 or less is not shown.
        if (offer.PackSize is { } pack && pack > 1) meta.Add($"уп. {offer.PackSize}");
        // The "0.###" format prints up to three decimals and drops trailing zeros, so 2.500 shows
        // as "2.5" and 10 as "10".
        if (offer.Moq is { } moq && moq > 0) meta.Add($"Мин. заказ {offer.Moq:0.###}");
        // The badge reflects the cart at render time only. Rows are not updated live, which is why
        // the quantity sheet calls RenderOffers after a change.
        if (cart.TryGetValue(offer.Id, out var cartItem))
        {
            var badge = Badge.Teal($"в заказе · {cartItem.Quantity:0.###}");
            badge.HorizontalOptions = LayoutOptions.End;
            trailing.Children.Add(badge);
        }

        var name = offer.Name;
        var subtitle = meta.Count == 0 ? "Позиция прайса" : string.Join(" · ", meta);
        View leading = new IconChip("\uF033", Theme.AccentSky, Theme.AccentSkySoft);
        return new ListRow(name, subtitle, null, null, null, trailing, false, onTap: () => OpenQuantitySheetAsync(offer), leadingIcon: leading);
    }

    /// <summary>
    /// The add and remove handlers complete the sheet. The summary bar and offer list are redrawn
    /// only when ShowAsync returns true.
    /// </summary>
    private async Task OpenQuantitySheetAsync(SupplyCatalogOfferDto offer)
    {
        var completion = new TaskCompletionSource<bool>();
        var inCart = cart.TryGetValue(offer.Id, out var current);

        var meta = new List<string> { Formats.MoneyText(offer.UnitPrice) };
        if (offer.PackSize is { } pack && pack > 1) meta.Add($"уп. {offer.PackSize}");
        if (offer.Moq is { } moq && moq > 0) meta.Add($"мин. заказ {offer.Moq:0.###} шт");

        // Prefills the quantity already in the cart; otherwise the offer's minimum order quantity;
        // otherwise an empty field.
        var qtyEntry = UI.Entry("Количество (шт)", inCart ? current.Quantity.ToString("0.###") : (offer.Moq?.ToString("0.###") ?? string.Empty));
        qtyEntry.Keyboard = Keyboard.Numeric;
        var hintLabel = UI.Muted("");
        hintLabel.TextColor = Theme.Danger;
        var addButton = UI.PrimaryButton(inCart ? "Обновить количество" : "Добавить в заказ");
        addButton.Clicked += (_, _) =>
        {
            // Invalid or non-positive input only sets the hint and keeps the sheet open.
            if (!Formats.TryParseDecimal(qtyEntry.Text, out var quantity) || quantity <= 0)
            {
                hintLabel.Text = "Укажите количество больше нуля.";
                return;
            }
            // For example, with a Moq of 10, a quantity of 6 is rejected and 10 is accepted.
            // Without a Moq, or with 0, any positive amount passes.
            if (offer.Moq is { } min && min > 0 && quantity < min)
            {
                hintLabel.Text = $"Минимальный заказ у поставщика — {min:0.###} шт.";
                return;
            }
            // The indexer adds or replaces, so the "add" and "update" paths share this line.
            cart[offer.Id] = (offer, quantity);
            SetStatus($"«{offer.Name}» — {quantity:0.###} шт в заказе.");
            // TrySetResult, unlike SetResult, does not throw if the completion is already set, so
            // a repeated tap is harmless.
            completion.TrySetResult(true);
        };

        var children = new VerticalStackLayout { Spacing = 10 };
        children.Children.Add(UI.Muted(string.Join(" · ", meta)));
        children.Children.Add(qtyEntry);
        children.Children.Add(hintLabel);
        children.Children.Add(addButton);
        // Removal is offered only for an offer that is already in the cart.
        if (inCart)
        {
            var removeButton = UI.SoftButton("Убрать из заказа");
            removeButton.BackgroundColor = Theme.DangerSoft;
            removeButton.TextColor = Theme.Danger;
            removeButton.Clicked += (_, _) =>
            {
                cart.Remove(offer.Id);
                SetStatus($"«{offer.Name}» убран из заказа.");
                completion.TrySetResult(true);
            };
            children.Children.Add(removeButton);
        }

        if (await BottomSheet.ShowAsync(this, offer.Name, children, completion))
        {
            UpdateSummaryBar();
            RenderOffers();
        }
    }

    /// <summary>
    /// Hiding also clears the hint, so a stale warning cannot reappear the next time the bar is
    /// shown. Totals multiply each offer's UnitPrice by its quantity. For example, 3 × 120 plus 2 ×
    /// 45.50 gives 451.00. The count is distinct offers, not units.
    /// </summary>
    private void UpdateSummaryBar()
    {
        var show = tab == 0 && currentSupplier != null && cart.Count > 0;
        summaryBar.IsVisible = show;
        if (!show) { summaryHint.IsVisible = false; summaryHint.Text = string.Empty; return; }
        var total = cart.Values.Sum(x => x.Offer.UnitPrice * x.Quantity);
        summaryLabel.Text = $"{cart.Count} поз. · {Formats.MoneyText(total)}";
        var belowMin = BelowMinOrder(total, out var minTotal);
        summaryHint.IsVisible = belowMin;
        summaryHint.Text = belowMin ? "Минимальная сумма заказа у этого поставщика — " + Formats.MoneyText(minTotal) + ". Добавьте позиции." : string.Empty;
    }

    /// <summary>
    /// minTotal is set even when the result is false. A null or non-positive minimum never blocks.
    /// With a minimum of 500, a total of 451 is below it, and exactly 500 is not, because the test
    /// is strict.
    /// </summary>
    private bool BelowMinOrder(decimal total, out decimal minTotal)
    {
        minTotal = currentSupplier?.MinOrderTotal ?? 0m;
        return minTotal > 0 && total < minTotal;
    }

    /// <summary>
    /// Guards run in order: an open supplier with a non-empty cart, a store in the session, the
    /// minimum order total, then store contacts. Only after all of them does the send sheet open.
    /// </summary>
    private async Task OpenSendSheetAsync()
    {
        var supplier = currentSupplier;
        if (supplier == null || cart.Count == 0) return;
        // Guid.Empty means the session has no store, so the order could not say which store it is
        // for.
        if (session.StoreId == Guid.Empty)
        {
            SetStatus("Не выбрана аптека — войдите заново, чтобы обновить сессию.");
            return;
        }

        var totalNow = cart.Values.Sum(x => x.Offer.UnitPrice * x.Quantity);
        // The minimum is checked again here. UpdateSummaryBar is called so the hint shows next to
        // the status message.
        if (BelowMinOrder(totalNow, out var minTotal)) { UpdateSummaryBar(); SetStatus("Минимальная сумма заказа — " + Formats.MoneyText(minTotal) + ". Добавьте позиции."); return; }

        StoreContactDto? contact = null;
        // A failed lookup is treated like missing contacts: the sheet opens with whatever is
        // known, or empty fields when contact is null.
        try { contact = await supply.GetStoreContactAsync(session.StoreId); } catch { }
        if (contact == null || string.IsNullOrWhiteSpace(contact.Address) || string.IsNullOrWhiteSpace(contact.Phone))
        {
            if (!await OpenContactSheetAsync(contact))
            {
                SetStatus("Заказ не отправлен — поставщику нужны адрес и телефон аптеки.");
                return;
            }
        }

        var completion = new TaskCompletionSource<bool>();
        var noteEntry = UI.Entry("Комментарий поставщику (необязательно)");
        var errorLabel = UI.Muted("");
        errorLabel.TextColor = Theme.Danger;
        var total = cart.Values.Sum(x => x.Offer.UnitPrice * x.Quantity);

        var send = UI.PrimaryButton("Отправить заказ");
        send.Clicked += async (_, _) =>
        {
            try
            {
                errorLabel.Text = string.Empty;
                // Disabled while the request is pending, so a second tap cannot create a second
                // order. Each failure path below restores the button.
                send.IsEnabled = false;
                send.Text = "Отправляем...";
                // Only offer Ids and quantities are sent; the sheet text tells the user that the
                // server sets the prices.
                var lines = cart.Values.Select(x => new MarketplaceOrderLineRequest(x.Offer.Id, x.Quantity)).ToList();
                // An empty or whitespace note is sent as null; otherwise it is trimmed.
                var request = new CreateMarketplaceOrderRequest(supplier.Id, session.StoreId, string.IsNullOrWhiteSpace(noteEntry.Text) ? null : noteEntry.Text!.Trim(), lines);
                // The response is disposed when the handler leaves this scope, including on the
                // early return for an error status.
                using var response = await supply.CreateMarketplaceOrderAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    errorLabel.Text = await Formats.ReadErrorAsync(response, "Заказ не отправлен.");
                    send.IsEnabled = true;
                    send.Text = "Отправить заказ";
                    return;
                }
                // Closing the sheet shows this page again, which reloads its tab: "My orders" is
                // chosen first, so that reload lists the new order instead of the closed price list.
                currentSupplier = null;
                tab = 1;
                completion.TrySetResult(true);
            }
            catch (Exception ex)
            {
                errorLabel.Text = $"Не удалось отправить: {Formats.Friendly(ex)}";
                send.IsEnabled = true;
                send.Text = "Отправить заказ";
            }
        };

        var children = new VerticalStackLayout { Spacing = 10 };
        children.Children.Add(UI.Muted($"{cart.Count} поз. · {Formats.MoneyText(total)} · «{supplier.Name}». Цены зафиксирует сервер по прайсу поставщика."));
        children.Children.Add(noteEntry);
        children.Children.Add(errorLabel);
        children.Children.Add(send);

        // A false result returns with the cart intact, so the order can be sent again.
        if (!await BottomSheet.ShowAsync(this, "Отправка заказа", children, completion)) return;

        // The handler already set the supplier and tab. Here the cart is emptied, the chips are
        // restyled and the bar is hidden, then orders are loaded.
        cart.Clear();
        currentSupplier = null;
        tab = 1;
        RestyleChips();
        UpdateSummaryBar();
        SetStatus("Заказ отправлен поставщику.");
        await LoadMyOrdersAsync();
    }

    /// <summary>
    /// The save handler completes the sheet only after the server accepts the contacts. Its result
    /// tells OpenSendSheetAsync whether to continue.
    /// </summary>
    private async Task<bool> OpenContactSheetAsync(StoreContactDto? existing)
    {
        var completion = new TaskCompletionSource<bool>();
        var addressEntry = UI.Entry("Адрес аптеки", existing?.Address ?? string.Empty);
        var phoneEntry = UI.Entry("Телефон аптеки", existing?.Phone ?? string.Empty);
        phoneEntry.Keyboard = Keyboard.Telephone;
        var errorLabel = UI.Muted("");
        errorLabel.TextColor = Theme.Danger;
        var save = UI.PrimaryButton("Сохранить и продолжить");
        save.Clicked += async (_, _) =>
        {
            try
            {
                // Both fields are trimmed, and both are required before any request is made.
                var address = addressEntry.Text?.Trim();
                var phone = phoneEntry.Text?.Trim();
                if (string.IsNullOrWhiteSpace(address) || string.IsNullOrWhiteSpace(phone))
                {
                    errorLabel.Text = "Укажите адрес и телефон аптеки.";
                    return;
                }
                errorLabel.Text = string.Empty;
                save.IsEnabled = false;
                save.Text = "Сохраняем...";
                // Contacts are saved for the session's store, the same StoreId that the order is
                // sent for.
                using var response = await supply.UpdateStoreContactAsync(session.StoreId, new UpdateStoreContactRequest(address, phone));
                if (!response.IsSuccessStatusCode)
                {
                    errorLabel.Text = await Formats.ReadErrorAsync(response, "Контакты не сохранены.");
                    save.IsEnabled = true;
                    save.Text = "Сохранить и продолжить";
                    return;
                }
                completion.TrySetResult(true);
            }
            catch (Exception ex)
            {
                errorLabel.Text = $"Не удалось сохранить: {Formats.Friendly(ex)}";
                save.IsEnabled = true;
                save.Text = "Сохранить и продолжить";
            }
        };

        var children = new VerticalStackLayout { Spacing = 10 };
        children.Children.Add(UI.Muted("Укажите адрес и телефон аптеки — поставщику нужны контакты для доставки заказа."));
        children.Children.Add(addressEntry);
        children.Children.Add(phoneEntry);
        children.Children.Add(errorLabel);
        children.Children.Add(save);
        return await BottomSheet.ShowAsync(this, "Адрес и телефон аптеки", children, completion);
    }

    // ---------------------------------------------------------------
    // Вкладка «Мои заказы»
    // ---------------------------------------------------------------

    private async Task LoadMyOrdersAsync()
    {
        // Same generation pattern as the other loaders; at most 100 orders are requested.
        var generation = ++loadGeneration;
        BeginLoading(5);
        List<MarketplaceOrderDto>? orders = null;
        try { orders = await supply.GetMarketplaceOrdersAsync(limit: 100); } catch { /* офлайн */ }
        if (generation != loadGeneration) return;
        if (orders == null)
        {
            ShowLoadError();
            SetStatus("Нет связи с сервером.");
            return;
        }
        RenderMyOrders(orders);
        SetStatus("Данные обновлены.");
    }

    private void RenderMyOrders(List<MarketplaceOrderDto> orders)
    {
        contentHost.Children.Clear();
        contentHost.Children.Add(UI.Muted("Подтверждённый заказ становится поставкой — вы примете её при получении товара, как обычную."));

        if (orders.Count == 0)
        {
            contentHost.Children.Add(new EmptyStateView("\uEF6E", "Заказов пока нет. Выберите поставщика и соберите первый заказ по его прайсу.", null, null, Theme.AccentTeal, Theme.AccentTealSoft));
            return;
        }

        // Newest orders come first, sorted by creation time, whatever order the server returns.
        foreach (var order in orders.OrderByDescending(x => x.CreatedAtUtc))
        {
            var orderRef = order;
            var trailing = new VerticalStackLayout { Spacing = 4, HorizontalOptions = LayoutOptions.End };
            var badge = SupplyKit.RequestStatusBadge(order.Status);
            badge.HorizontalOptions = LayoutOptions.End;
            trailing.Children.Add(badge);
            trailing.Children.Add(new Label { Text = Formats.MoneyText(order.Total), TextColor = Theme.TextPrimary, FontAttributes = FontAttributes.Bold, FontSize = 15, HorizontalTextAlignment = TextAlignment.End });

            View leading = new IconChip("\uEA12", Theme.AccentTeal, Theme.AccentTealSoft);
            contentHost.Children.Add(new ListRow(
                order.SupplierName,
                $"{order.CreatedAtUtc.LocalDateTime:dd.MM.yyyy} · {order.Lines.Count} поз.",
                null, null, null, trailing, false,
                onTap: () => OpenMyOrderSheetAsync(orderRef),
                leadingIcon: leading));
        }
    }

    /// <summary>
    /// Shows an order's lines and totals read-only. Only an order with status "requested" gets a
    /// cancel button, and a successful cancel reloads the order list.
    /// </summary>
    private async Task OpenMyOrderSheetAsync(MarketplaceOrderDto order)
    {
        var completion = new TaskCompletionSource<bool>();
        var errorLabel = UI.Muted("");
        errorLabel.TextColor = Theme.Danger;

        var children = new VerticalStackLayout { Spacing = 10 };
        var statusRow = new HorizontalStackLayout { Spacing = 8 };
        statusRow.Children.Add(SupplyKit.RequestStatusBadge(order.Status));
        children.Children.Add(statusRow);
        children.Children.Add(UI.Muted($"Создан {order.CreatedAtUtc.LocalDateTime:dd.MM.yyyy HH:mm} · {order.StoreName}"));
        if (!string.IsNullOrWhiteSpace(order.Note)) children.Children.Add(UI.Muted("Комментарий: " + order.Note));
        if (!string.IsNullOrWhiteSpace(order.DeclineReason))
        {
            var reasonLabel = UI.Muted("Причина отказа: " + order.DeclineReason);
            reasonLabel.TextColor = Theme.Danger;
            children.Children.Add(reasonLabel);
        }
        // Status values are compared as exact lowercase strings.
        if (order.Status == "confirmed")
            children.Children.Add(UI.Muted("Поставка создана — примите её при получении товара, как обычную."));

        foreach (var line in order.Lines)
        {
            var lineRow = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 10 };
            var lineText = new VerticalStackLayout { Spacing = 1 };
            lineText.Children.Add(new Label { Text = line.ProductName, TextColor = Theme.TextPrimary, FontAttributes = FontAttributes.Bold, FontSize = 14, LineBreakMode = LineBreakMode.TailTruncation });
            lineText.Children.Add(new Label { Text = $"{line.QuantityBase:0.###} × {Formats.MoneyText(line.UnitPrice)}", TextColor = Theme.TextSecondary, FontSize = 11 });
            lineRow.Add(lineText, 0, 0);
            // Each line total is computed here as QuantityBase × UnitPrice, while the grand total
            // below is order.Total from the server, not a sum of these lines.
            lineRow.Add(new Label { Text = Formats.MoneyText(line.QuantityBase * line.UnitPrice), TextColor = Theme.Primary, FontAttributes = FontAttributes.Bold, FontSize = 14, VerticalOptions = LayoutOptions.Center }, 1, 0);
            children.Children.Add(lineRow);
        }
        children.Children.Add(new Label { Text = "Итого: " + Formats.MoneyText(order.Total), TextColor = Theme.TextPrimary, FontAttributes = FontAttributes.Bold, FontSize = 20, HorizontalTextAlignment = TextAlignment.End });

        if (order.Status == "requested")
        {
            children.Children.Add(errorLabel);
            // ArmedButton needs two taps, so one accidental tap cannot cancel the order.
            children.Children.Add(ArmedButton("Отменить заказ", "Точно отменить?", async () =>
            {
                try
                {
                    using var response = await supply.CancelMarketplaceOrderAsync(order.Id);
                    if (!response.IsSuccessStatusCode)
                    {
                        errorLabel.Text = await Formats.ReadErrorAsync(response, "Заказ не отменён.");
                        return;
                    }
                    SetStatus("Заказ у «" + order.SupplierName + "» отменён.");
                    completion.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    errorLabel.Text = $"Не удалось отменить: {Formats.Friendly(ex)}";
                }
            }));
        }

        // The order list is reloaded only after a successful cancel.
        if (await BottomSheet.ShowAsync(this, order.SupplierName, children, completion))
            await LoadMyOrdersAsync();
    }

    /// <summary>
    /// The first tap only arms the button and changes its text; a later tap disables it and runs
    /// the action. The armed flag lives in this closure, one per button, and is never reset.
    /// </summary>
    private static Button ArmedButton(string idleText, string armedText, Func<Task> action)
    {
        var armed = false;
        var button = UI.SoftButton(idleText);
        button.BackgroundColor = Theme.DangerSoft;
        button.TextColor = Theme.Danger;
        button.Clicked += async (_, _) =>
        {
            if (!armed)
            {
                armed = true;
                button.Text = armedText;
                return;
            }
            // Disabled before awaiting, so no further tap can start the action again while it
            // runs.
            button.IsEnabled = false;
            await action();
        };
        return button;
    }
}
