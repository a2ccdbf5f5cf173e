/*
 * Shows the chain's pharmacies and warehouses as cards, switches the active store, and creates
 * stores and staff. LoadAsync draws the hub, then fills the shared contentHost. It first tries the
 * seven-day chain summary and falls back to the plain pharmacy list, using the cached JSON for
 * each when the network gives nothing. Tapping a card leads to OpenLocationAsync, which changes
 * the session's store before it navigates. The two bottom sheets each finish through a
 * TaskCompletionSource that is set only after the server accepts the request.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Ixroto.Domain;
using Ixroto.Domain.Network;
using Microsoft.Maui.Controls;

namespace Ixroto.Owner.Android.Pages.More;

public sealed class StoresPage : OwnerSectionPage
{
    /// <summary>
    /// Cache key for the raw chain summary body fetched with days=7; it is written only from a
    /// successful response.
    /// </summary>
    private const string ChainCacheKey = "erp_chain_summary_7";
    /// <summary>
    /// Cache key for the plain pharmacy list, stored as JSON re-serialized from the parsed rows.
    /// </summary>
    private const string PharmaciesCacheKey = "erp_pharmacies";

    // Роли, которых можно создать здесь: те же, что и на вебе.
    private static readonly (string Name, UserRole Role)[] EmployeeRoles =
    [
        ("Кассир", UserRole.Cashier),
        ("Менеджер", UserRole.Manager),
        ("Склад", UserRole.Warehouse),
        ("Доставщик", UserRole.Courier)
    ];

    /// <summary>
    /// Snapshot store refreshed after the active store changes in OpenLocationAsync.
    /// </summary>
    private readonly SnapshotStore snapshots;
    /// <summary>
    /// Built once in the constructor and reused by every load; each render clears it before adding
    /// new views.
    /// </summary>
    private readonly VerticalStackLayout contentHost;

    public StoresPage() : base("Аптеки и склады")
    {
        contentHost = new VerticalStackLayout { Spacing = 12 };
        snapshots = AppServices.Get<SnapshotStore>();
    }

    // Создавать точку — только владелец сети и админ (как на вебе).
    // Менеджер переключается между своими точками внутри сети, но список точек не меняет.
    private bool CanManage => session.Role == UserRole.Owner || session.Role == UserRole.Admin;

    /// <summary>
    /// The back button first closes an open bottom sheet; default back navigation runs only when
    /// there is no sheet to dismiss.
    /// </summary>
    protected override bool OnBackButtonPressed()
        => BottomSheet.TryDismissCurrent() || base.OnBackButtonPressed();

    /// <summary>
    /// The hub goes into the page before the data loads, so contentHost is already attached when
    /// the skeleton or cards are added to it.
    /// </summary>
    protected override async Task LoadAsync(bool useCacheFirst)
    {
        BeginHub();
        await LoadLocationsAsync(useCacheFirst);
    }

    // Хаб «Все точки»: ссылка на дашборд, создание новой точки и карточки.
    private void BeginHub()
    {
        BeginRestyledSection("Все точки сети: карточки, создание, главный дашборд");
        if (CanManage)
        {
            var addButton = UI.PrimaryButton("+ Добавить аптеку или склад");
            // The async handler catches its own exceptions, because an exception escaping an async
            // void event handler has no caller to observe it.
            addButton.Clicked += async (_, _) =>
            {
                try { await ShowAddStoreSheetAsync(); }
                catch (Exception ex) { SetStatus("Точка не добавлена: " + Formats.Friendly(ex)); }
            };
            body.Children.Add(addButton);
        }
        body.Children.Add(contentHost);
    }

    // Богатые карточки из /api/erp/chain/summary (выручка сегодня, чеки, штат, дефициты).
    // Если эндпоинт недоступен — фолбэк на простой список /api/erp/pharmacies.
    private async Task LoadLocationsAsync(bool useCacheFirst)
    {
        contentHost.Children.Clear();
        // The skeleton appears only when neither cache key holds text; with any cache present, the
        // host stays empty until something renders.
        var hadAnyCache = !string.IsNullOrWhiteSpace(localStore.GetCache(ChainCacheKey))
            || !string.IsNullOrWhiteSpace(localStore.GetCache(PharmaciesCacheKey));
        if (!hadAnyCache)
            contentHost.Children.Add(SkeletonView.SkeletonList(rows: 4));
        var rendered = false;
        // Sets the rendered flag that decides at the end whether the plain-list fallback is still
        // needed.
        void RenderChain(ChainSummaryResponse value)
        {
            rendered = true;
            contentHost.Children.Clear();
            RenderRichCards(value);
        }

        // On a cache hit the cards are drawn from the cache and the request below still runs,
        // redrawing them with fresh data.
        if (useCacheFirst && TryRenderCache<ChainSummaryResponse>(ChainCacheKey, RenderChain))
        {
            SetStatus("Показаны сохранённые данные. Обновляем...");
        }

        try
        {
            using var request = api.AuthorizedRequest(HttpMethod.Get, "/api/erp/chain/summary?days=7");
            using var response = await ApiClient.Http.SendAsync(request);
            // A non-success status, an exception or a null deserialization all fall through to the
            // checks below.
            if (response.IsSuccessStatusCode)
            {
                var payload = await response.Content.ReadAsStringAsync();
                var data = JsonSerializer.Deserialize<ChainSummaryResponse>(payload, ApiClient.JsonOptions);
                // Cached only once it has deserialized, so a body that fails to parse leaves the
                // earlier copy for the cache reads.
                localStore.SetCache(ChainCacheKey, payload);
                if (data is not null)
                {
                    RenderChain(data);
                    SetStatus("Данные обновлены.");
                    return;
                }
            }
        }
        catch { /* фолбэк ниже */ }

        // If cached chain cards are already on screen, a failed refresh leaves them in place
        // rather than replacing them with the plain list.
        if (rendered) return;
        await LoadPlainListAsync();
    }

    private async Task LoadPlainListAsync()
    {
        var rendered = false;
        try
        {
            // A null result skips the render and goes on to the cached list below.
            var stores = await api.GetAsync<List<PharmacyRow>>("/api/erp/pharmacies");
            if (stores != null)
            {
                // Serialized with the same options that TryRenderCache later uses to read this key
                // back.
                localStore.SetCache(PharmaciesCacheKey, JsonSerializer.Serialize(stores, ApiClient.JsonOptions));
                rendered = true;
                contentHost.Children.Clear();
                RenderPlainList(stores);
                SetStatus("Данные обновлены.");
                return;
            }
        }
        catch { /* решаем по кэшу ниже */ }

        if (!rendered)
        {
            // Reached only when the request threw or returned null; the cached list, if one is
            // readable, takes the place of the skeleton.
            if (TryRenderCache<List<PharmacyRow>>(PharmaciesCacheKey, value =>
            {
                rendered = true;
                contentHost.Children.Clear();
                RenderPlainList(value);
            }))
            {
                return;
            }
        }

        if (!rendered)
        {
            contentHost.Children.Clear();
            // Last resort when neither the network nor the cache gave rows; the retry reloads with
            // useCacheFirst false, so the network is tried first.
            contentHost.Children.Add(new EmptyStateView(
                "",
                "Не удалось загрузить точки. Проверьте подключение.",
                "Повторить", () => _ = LoadAsync(useCacheFirst: false),
                Theme.AccentRose, Theme.AccentRoseSoft));
        }
    }

    private void RenderRichCards(ChainSummaryResponse data)
    {
        // An empty Stores list shows a hint and skips the dashboard row and the grid.
        if (data.Stores.Count == 0)
        {
            contentHost.Children.Add(new EmptyStateView("", "Точки не найдены. Добавьте первую аптеку или склад."));
            return;
        }

        // The network dashboard link appears only for owners or admins with more than one store.
        if (data.Stores.Count > 1 && CanManage) contentHost.Children.Add(DashboardRow());
        contentHost.Children.Add(UI.TitleWithIcon("", Theme.AccentTeal, Theme.AccentTealSoft, "Точки сети"));
        contentHost.Children.Add(BuildStoreGrid(data.Stores));
    }

    private static View DashboardRow()
    {
        return new ListRow(
            "Главный дашборд",
            "Аналитика всей сети: выручка, часы пик, сотрудники",
            trailingBold: true,
            onTap: () => Shell.Current.GoToAsync("erpdashboard"),
            leading: new IconChip("", Theme.AccentIndigo, Theme.AccentIndigoSoft, size: 44));
    }

    // Двухколоночный Grid — как на вебе .stores-metrics-grid.
    private View BuildStoreGrid(List<ChainStoreSummaryRow> stores)
    {
        // Two equal star columns split the width in half, and rows are added as the cards need
        // them.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 10,
            RowSpacing = 10
        };

        // A new auto row starts at each even index, and the card goes to column i % 2, row i / 2;
        // with 5 stores, index 3 lands at column 1, row 1, and index 4 opens a third row.
        for (var i = 0; i < stores.Count; i++)
        {
            if (i % 2 == 0)
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            grid.Add(BuildStoreCard(stores[i]), column: i % 2, row: i / 2);
        }

        return grid;
    }

    private View BuildStoreCard(ChainStoreSummaryRow store)
    {
        // The type is compared without regard to case; any value other than "warehouse" is treated
        // as a pharmacy.
        var isWarehouse = string.Equals(store.Type, "warehouse", StringComparison.OrdinalIgnoreCase);
        var accent = isWarehouse ? Theme.AccentIndigo : Theme.AccentTeal;
        var soft = isWarehouse ? Theme.AccentIndigoSoft : Theme.AccentTealSoft;
        var kind = isWarehouse ? "" : "";

        var stack = new VerticalStackLayout { Spacing = 6 };

        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 8
        };
        header.Add(new IconChip(kind, accent, soft, size: 36, iconSize: 18), column: 0);
        header.Add(new VerticalStackLayout
        {
            Spacing = 0,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label { Text = store.Name, FontSize = 15, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary, LineBreakMode = LineBreakMode.TailTruncation },
                new Label { Text = isWarehouse ? "Склад" : "Аптека", FontSize = 11, TextColor = Theme.TextSecondary }
            }
        }, column: 1);
        stack.Children.Add(header);

        stack.Children.Add(new Label
        {
            Text = Formats.MoneyText(store.RevenueToday),
            FontSize = 21,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.TextPrimary,
            LineBreakMode = LineBreakMode.TailTruncation
        });
        stack.Children.Add(new Label { Text = "Выручка сегодня", FontSize = 11, TextColor = Theme.TextSecondary });

        var stats = new HorizontalStackLayout { Spacing = 14 };
        stats.Children.Add(MiniStat("", store.ReceiptsCount.ToString()));
        stats.Children.Add(MiniStat("", store.StaffCount.ToString()));
        stack.Children.Add(stats);

        // The badge row is added only when at least one count is positive, and each badge only for
        // its own non-zero count.
        if (store.LowStockCount > 0 || store.ExpiringSoonCount > 0)
        {
            var badges = new HorizontalStackLayout { Spacing = 6 };
            if (store.LowStockCount > 0) badges.Children.Add(Badge.Warning($"Мало: {store.LowStockCount}"));
            if (store.ExpiringSoonCount > 0) badges.Children.Add(Badge.Danger($"Срок: {store.ExpiringSoonCount}"));
            stack.Children.Add(badges);
        }

        // «Сотрудники в роли» — добавить сотрудника прямо к этой точке, без захода
        // в кнопку «+» секции «Люди».
        if (CanManage)
        {
            var addStaffButton = UI.SoftButton("+ Сотрудник");
            addStaffButton.HeightRequest = 38;
            addStaffButton.FontSize = 12;
            // The task is discarded here because OpenAddEmployeeAsync catches and reports its own
            // exceptions.
            addStaffButton.Clicked += (_, _) => _ = OpenAddEmployeeAsync(store.StoreId, store.Name);
            stack.Children.Add(addStaffButton);
        }

        var card = UI.Card(stack);
        var tap = new TapGestureRecognizer();
        // Not awaited; OpenLocationAsync catches its own exceptions and reports them through
        // SetStatus.
        tap.Tapped += (_, _) => OpenLocationAsync(store.StoreId, store.Name, isWarehouse);
        card.GestureRecognizers.Add(tap);
        return card;
    }

    private static View MiniStat(string glyph, string value)
    {
        var h = new HorizontalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center };
        h.Children.Add(new Icon(glyph, 16, Theme.TextSecondary));
        h.Children.Add(new Label
        {
            Text = value,
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.TextSecondary,
            VerticalOptions = LayoutOptions.Center
        });
        return h;
    }

    private void RenderPlainList(List<PharmacyRow> stores)
    {
        if (stores.Count == 0)
        {
            contentHost.Children.Add(new EmptyStateView("", "Точки не найдены."));
            return;
        }

        if (stores.Count > 1 && CanManage) contentHost.Children.Add(DashboardRow());
        // Each row marks the store whose Id matches session.StoreId as current; that row shows
        // "текущая" in place of the enabled or disabled badge.
        contentHost.Children.Add(UI.Section("Точки", stores.Select(store =>
        {
            var isWarehouse = string.Equals(store.Type, "warehouse", StringComparison.OrdinalIgnoreCase);
            var current = store.Id == session.StoreId;
            return new ListRow(
                store.Name,
                KindTitle(store.Kind),
                trailingPrimary: current ? "текущая" : null,
                trailingColor: Theme.Primary,
                trailingBadge: current ? null : (store.IsEnabled ? Badge.Success("активна") : Badge.Neutral("выключена")),
                onTap: () => OpenPlainAsync(store, isWarehouse),
                leading: current
                    ? new IconChip("", Theme.AccentTeal, Theme.AccentTealSoft, size: 40)
                    : new IconChip(isWarehouse ? "" : "", isWarehouse ? Theme.AccentIndigo : Theme.TextSecondary, isWarehouse ? Theme.AccentIndigoSoft : Theme.Field, size: 40));
        }), ("\uE8D1", Theme.AccentTeal, Theme.AccentTealSoft)));
    }

    /// <summary>
    /// Maps the numeric node kind to a label; any value outside 0 to 3 shows a generic label.
    /// </summary>
    private static string KindTitle(int kind) => kind switch
    {
        1 => "Центральный склад",
        2 => "Локальный склад",
        3 => "Филиал",
        0 => "Аптека",
        _ => "Точка"
    };

    private async Task OpenPlainAsync(PharmacyRow store, bool isWarehouse)
    {
        // A disabled store can still be opened while it is the current one; only switching to a
        // disabled store is refused.
        if (!store.IsEnabled && store.Id != session.StoreId)
        {
            SetStatus("Эта точка выключена — переключение недоступно.");
            return;
        }

        await OpenLocationAsync(store.Id, store.Name, isWarehouse);
    }

    private async Task OpenLocationAsync(Guid storeId, string name, bool isWarehouse)
    {
        try
        {
            // Switching asks for confirmation, and Cancel returns with nothing changed. Once
            // accepted, the session's id and name are replaced before snapshots refresh and before
            // any navigation.
            if (storeId != session.StoreId)
            {
                var ok = await DisplayAlert("Смена точки", $"Переключиться на «{name}»? {(isWarehouse ? "Откроется склад." : "Откроется панель этой аптеки.")}", "Да", "Отмена");
                if (!ok) return;
                session.StoreId = storeId;
                session.StoreName = name;
                SetStatus($"Переключаемся на «{name}»...");
                await snapshots.RefreshAsync();
            }

            // Warehouses open the stock route. Pharmacies set the one-time network flag and then
            // reset the app root to the owner shell.
            if (isWarehouse)
                await Shell.Current.GoToAsync("stock");
            else
            {
                OwnerState.ForceNetworkOnce = true;
                AppRoot.SetRoot(RootKind.Owner);
            }
        }
        catch (Exception ex)
        {
            SetStatus("Не удалось открыть точку: " + Formats.Friendly(ex));
        }
    }

    // Создание новой точки сети прямо с телефона — /api/erp/pharmacies
    // (POST, CreatePharmacyErpRequest { storeId?, name, kind, type }) — новая точка
    // сразу появляется в /api/erp/pharmacies, /api/erp/chain/summary и в списке выше.
    private async Task ShowAddStoreSheetAsync()
    {
        // Passed to BottomSheet.ShowAsync and completed only after a successful create, which is
        // what triggers the reload at the end.
        var completion = new TaskCompletionSource<bool>();
        var nameEntry = UI.Entry("Название");
        var errorLabel = UI.Muted(string.Empty);
        errorLabel.TextColor = Theme.Danger;

        var isWarehouse = false;
        var pharmacyChip = UI.SoftButton("Аптека");
        var warehouseChip = UI.SoftButton("Склад");
        pharmacyChip.HeightRequest = 44;
        warehouseChip.HeightRequest = 44;
        // The selected type chip is filled with the primary color and white text, and the other
        // gets the soft style; the call after wiring paints the default pharmacy selection.
        void PaintTypeChips()
        {
            pharmacyChip.BackgroundColor = isWarehouse ? Theme.PrimarySoft : Theme.Primary;
            pharmacyChip.TextColor = isWarehouse ? Theme.Primary : Colors.White;
            warehouseChip.BackgroundColor = isWarehouse ? Theme.Primary : Theme.PrimarySoft;
            warehouseChip.TextColor = isWarehouse ? Colors.White : Theme.Primary;
        }
        pharmacyChip.Clicked += (_, _) => { isWarehouse = false; PaintTypeChips(); };
        warehouseChip.Clicked += (_, _) => { isWarehouse = true; PaintTypeChips(); };
        PaintTypeChips();

        var typeRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8
        };
        typeRow.Add(pharmacyChip, column: 0);
        typeRow.Add(warehouseChip, column: 1);

        var save = UI.PrimaryButton("Создать");

        var stack = new VerticalStackLayout { Spacing = 10 };
        stack.Children.Add(UI.Muted("Новая точка появится в сети сразу после создания."));
        stack.Children.Add(nameEntry);
        stack.Children.Add(typeRow);
        stack.Children.Add(errorLabel);
        stack.Children.Add(save);

        save.Clicked += async (_, _) =>
        {
            try
            {
                // The name is trimmed; a missing or whitespace-only name stops here with an inline
                // error and sends no request.
                var name = nameEntry.Text?.Trim();
                if (string.IsNullOrWhiteSpace(name))
                {
                    errorLabel.Text = "Укажите название.";
                    return;
                }

                errorLabel.Text = string.Empty;
                // Save stays disabled while the request runs, and every failure path below
                // re-enables it and restores its label.
                save.IsEnabled = false;
                save.Text = "Создаём...";

                var kind = isWarehouse ? PharmacyNodeKind.Warehouse : PharmacyNodeKind.Pharmacy;
                var type = isWarehouse ? "warehouse" : "pharmacy";

                // The first two request fields are sent as null; only the name, kind and type come
                // from the sheet.
                using var response = await api.PostAsJsonRawAsync("/api/erp/pharmacies",
                    new CreatePharmacyErpRequest(null, null, name, kind, type));

                if (!response.IsSuccessStatusCode)
                {
                    errorLabel.Text = await Formats.ReadErrorAsync(response, "Точка не создана.");
                    save.IsEnabled = true;
                    save.Text = "Создать";
                    return;
                }

                SetStatus($"«{name}» добавлена.");
                completion.TrySetResult(true);
            }
            catch (Exception ex)
            {
                errorLabel.Text = "Не удалось создать: " + Formats.Friendly(ex);
                save.IsEnabled = true;
                save.Text = "Создать";
            }
        };

        // After a successful create the list reloads with useCacheFirst false, so the new store
        // comes from the server instead of the old cache.
        if (await BottomSheet.ShowAsync(this, "Новая точка", stack, completion))
            await LoadAsync(useCacheFirst: false);
    }

    // Создать пользователя с ролью именно на эту точку — /api/mobile/users,
    // CreateUserRequest { storeId, login, displayName, password, role }, те же роли, что
    // на вебе. Кнопка есть у каждой карточки в «Аптеки и склады»
    // (в дополнение к стандартной кнопке «+» в шапке секции «Люди»).
    private async Task OpenAddEmployeeAsync(Guid storeId, string storeName)
    {
        // Errors thrown while building or showing the sheet surface as a status message instead of
        // escaping the fire-and-forget click handler.
        try { await ShowAddEmployeeSheetAsync(storeId, storeName); }
        catch (Exception ex) { SetStatus("Сотрудник не создан: " + Formats.Friendly(ex)); }
    }

    private async Task ShowAddEmployeeSheetAsync(Guid storeId, string storeName)
    {
        var completion = new TaskCompletionSource<bool>();
        var loginEntry = UI.Entry("Логин");
        var nameEntry = UI.Entry("Отображаемое имя (необязательно)");
        var passwordEntry = UI.Entry("Пароль (минимум 4 символа)", string.Empty, true);
        var errorLabel = UI.Muted(string.Empty);
        errorLabel.TextColor = Theme.Danger;

        var rolePicker = new Picker
        {
            Title = "Роль",
            BackgroundColor = Colors.White,
            TextColor = Theme.TextPrimary,
            TitleColor = Theme.TextPlaceholder,
            HeightRequest = 48
        };
        foreach (var (name, _) in EmployeeRoles) rolePicker.Items.Add(name);
        // Preselects the first role, so a role is always chosen unless the picker's selection is
        // cleared.
        rolePicker.SelectedIndex = 0;

        // Set only after a successful create and read after the sheet closes, so the credentials
        // alert can show them.
        string? createdLogin = null;
        string? createdPassword = null;
        var save = UI.PrimaryButton("Создать сотрудника");

        save.Clicked += async (_, _) =>
        {
            try
            {
                var login = loginEntry.Text?.Trim();
                var password = passwordEntry.Text;
                // The login is trimmed, but the password is used exactly as typed; for example
                // "abc" fails the four-character minimum.
                if (string.IsNullOrWhiteSpace(login)) { errorLabel.Text = "Укажите логин."; return; }
                if (string.IsNullOrWhiteSpace(password) || password.Length < 4) { errorLabel.Text = "Пароль должен быть не короче 4 символов."; return; }

                errorLabel.Text = string.Empty;
                save.IsEnabled = false;
                save.Text = "Создаём...";

                // Math.Max keeps an index of -1 (no selection) from indexing the array; it falls
                // back to the first role.
                var role = EmployeeRoles[Math.Max(0, rolePicker.SelectedIndex)].Role;
                // An empty display name falls back to the trimmed login.
                var displayName = string.IsNullOrWhiteSpace(nameEntry.Text) ? login : nameEntry.Text!.Trim();

                using var response = await api.PostAsJsonRawAsync("/api/mobile/users",
                    new CreateUserRequest(storeId, login, displayName, password, role));

                // A 409 is handled before the generic check; its message comes from the JSON body
                // when one can be read, otherwise from a default login-taken text.
                if (response.StatusCode == HttpStatusCode.Conflict)
                {
                    var detail = await response.Content.ReadAsStringAsync();
                    errorLabel.Text = Formats.TryGetJsonMessage(detail) ?? "Такой логин уже занят.";
                    save.IsEnabled = true;
                    save.Text = "Создать сотрудника";
                    return;
                }

                if (!response.IsSuccessStatusCode)
                {
                    errorLabel.Text = await Formats.ReadErrorAsync(response, "Сотрудник не создан.");
                    save.IsEnabled = true;
                    save.Text = "Создать сотрудника";
                    return;
                }

                createdLogin = login;
                createdPassword = password;
                SetStatus($"Сотрудник «{displayName}» создан для «{storeName}».");
                completion.TrySetResult(true);
            }
            catch (Exception ex)
            {
                errorLabel.Text = "Не удалось создать: " + Formats.Friendly(ex);
                save.IsEnabled = true;
                save.Text = "Создать сотрудника";
            }
        };

        var stack = new VerticalStackLayout { Spacing = 10 };
        stack.Children.Add(UI.Muted($"Сотрудник получит доступ к «{storeName}»."));
        stack.Children.Add(loginEntry);
        stack.Children.Add(nameEntry);
        stack.Children.Add(passwordEntry);
        stack.Children.Add(rolePicker);
        stack.Children.Add(errorLabel);
        stack.Children.Add(save);

        // The credentials alert appears only when the sheet returns true and the create handler
        // actually stored a login.
        if (await BottomSheet.ShowAsync(this, "Новый сотрудник", stack, completion) && createdLogin is not null)
        {
            await DisplayAlert("Сотрудник создан", $"Точка: {storeName}\nЛогин: {createdLogin}\nПароль: {createdPassword}\n\nСохраните эти данные — они не будут показаны снова.", "Готово");
        }
    }
}
