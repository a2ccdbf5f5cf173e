/*
 * Builds a screen that suggests stock transfers from a warehouse to pharmacies and sends the lines
 * the user ticks. Loading runs in a fixed order: LoadAsync, then LoadWarehousesAsync, then
 * LoadPlanAsync, then RenderPlan, and every reload clears planHost and draws it again. Each source
 * of data is read from the local cache when allowed, then refreshed from the API, and the cache is
 * rewritten when a fetch succeeds. RenderPlan fills the shared lineRows list, and SendAsync later
 * reads it to post the ticked lines in one apply request.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Maui.Controls.Shapes;

namespace Ixroto.Owner.Android.Pages.Erp;

/// <summary>
/// Пополнение со склада: склад выбирается явно; план считается по продажам за окно
/// (<see cref="WindowDays"/> дней). Выбранные позиции отправляются перемещениями «склад → аптека».
/// </summary>
public sealed class ReplenishmentPage : OwnerSectionPage
{
    /// <summary>Окно продаж в днях.</summary>
    private const int WindowDays = 90;

    /// <summary>
    /// Every warehouse picker, skeleton, plan and empty state is drawn inside this container, so
    /// clearing it resets the whole lower part of the page.
    /// </summary>
    private readonly VerticalStackLayout planHost = new() { Spacing = 10 };
    /// <summary>
    /// Holds one entry per rendered plan line, pairing its pharmacy, product and suggested quantity
    /// with the checkbox that decides whether SendAsync includes it. RenderPlan clears it before
    /// each redraw, so it only ever describes the plan currently on screen.
    /// </summary>
    private readonly List<(Guid pharmacyId, Guid productId, decimal qty, CheckBox check)> lineRows = new();
    /// <summary>
    /// Holds only enabled locations whose type is "warehouse", after the filter in
    /// LoadWarehousesAsync.
    /// </summary>
    private List<PharmacyRow> warehouses = new();
    /// <summary>
    /// Survives reloads, so a warehouse the user picked stays selected when the list is fetched
    /// again.
    /// </summary>
    private Guid? selectedWarehouseId;

    public ReplenishmentPage() : base("Пополнение со склада") { }

    // Системный «назад» закрывает открытый нижний лист, а не всю страницу.
    protected override bool OnBackButtonPressed() => BottomSheet.TryDismissCurrent() || base.OnBackButtonPressed();

    /// <summary>
    /// Each call starts a fresh section and attaches planHost to it, and the retry and post-send
    /// paths also call it with useCacheFirst set to false.
    /// </summary>
    protected override async Task LoadAsync(bool useCacheFirst)
    {
        BeginRestyledSection("Склад предложит, что и куда отправить");
        body.Children.Add(planHost);
        await LoadWarehousesAsync(useCacheFirst);
    }

    /// <summary>
    /// Fetches the location list, picks which warehouse to plan for, and then either loads that
    /// plan or asks the user to choose one.
    /// </summary>
    private async Task LoadWarehousesAsync(bool useCacheFirst)
    {
        planHost.Children.Clear();
        planHost.Children.Add(SkeletonView.SkeletonList(3));

        List<PharmacyRow>? stores = null;
        // The cached list is only held as a fallback here and is not drawn. The network request
        // below is always tried and replaces it when it succeeds.
        if (useCacheFirst) stores = TryReadCachedStores();
        try
        {
            var fresh = await api.GetAsync<List<PharmacyRow>>("/api/erp/pharmacies");
            if (fresh is not null)
            {
                stores = fresh;
                localStore.SetCache("erp_pharmacies", JsonSerializer.Serialize(fresh, ApiClient.JsonOptions));
            }
        }
        catch
        {
            // Нет сети — берём кеш; без него покажется пустое состояние.
        }

        // When the request fails, this falls back to the cache, including when useCacheFirst was
        // false and the cache was not read earlier.
        stores ??= TryReadCachedStores();
        // The type check ignores letter case, so "Warehouse" and "WAREHOUSE" both pass, and
        // disabled locations are dropped.
        warehouses = stores?.Where(x => string.Equals(x.Type, "warehouse", StringComparison.OrdinalIgnoreCase) && x.IsEnabled).ToList()
                     ?? new List<PharmacyRow>();
        planHost.Children.Clear();
        if (warehouses.Count == 0)
        {
            planHost.Children.Add(new EmptyStateView(
                "\uE558",
                "Склад не найден. Добавьте склад в разделе «Аптеки и склады».",
                accentStrong: Theme.AccentIndigo,
                accentSoft: Theme.AccentIndigoSoft));
            return;
        }

        // Keeps an earlier choice. With exactly one warehouse it is picked automatically. With two
        // or more and no earlier choice, it stays null and the prompt below is shown.
        selectedWarehouseId ??= warehouses.Count == 1 ? warehouses[0].Id : null;

        if (warehouses.Count > 1)
            planHost.Children.Add(WarehousePicker()); // складов несколько — даём выбор

        if (selectedWarehouseId is { } warehouseId)
        {
            await LoadPlanAsync(warehouseId, useCacheFirst);
        }
        else
        {
            planHost.Children.Add(UI.Muted("Выберите склад для расчёта пополнения."));
        }
    }

    /// <summary>
    /// Returns null when the cache entry is missing or blank, or when it cannot be parsed, and
    /// callers treat both cases as "no cached list".
    /// </summary>
    private List<PharmacyRow>? TryReadCachedStores()
    {
        string? cachedJson = localStore.GetCache("erp_pharmacies");
        if (string.IsNullOrWhiteSpace(cachedJson)) return null;
        try
        {
            return JsonSerializer.Deserialize<List<PharmacyRow>>(cachedJson, ApiClient.JsonOptions);
        }
        catch
        {
            return null; // битый кеш не роняем экран
        }
    }

    private View WarehousePicker()
    {
        var row = new HorizontalStackLayout { Spacing = 8 };
        foreach (var warehouse in warehouses)
        {
            // The selected warehouse is shown with the primary background and white text, so the
            // user can see which plan is on screen.
            bool isSelected = selectedWarehouseId is { } current && current == warehouse.Id;
            var button = UI.SoftButton(warehouse.Name);
            button.HeightRequest = 44;
            button.FontSize = 13;
            if (isSelected)
            {
                button.BackgroundColor = Theme.Primary;
                button.TextColor = Colors.White;
            }
            button.Clicked += async (_, _) =>
            {
                // Tapping the warehouse that is already selected does nothing, which avoids a
                // needless reload.
                if (selectedWarehouseId is { } chosen && chosen == warehouse.Id) return;
                selectedWarehouseId = warehouse.Id;
                // Reloads without the cache, so the location list and the new warehouse's plan
                // both come from the network.
                await LoadWarehousesAsync(false);
            };
            row.Children.Add(button);
        }
        // Складов может быть много — полоска скроллится вбок, а не наползает на заголовок.
        return new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = row };
    }

    /// <summary>
    /// Shows a cached plan first when allowed, then asks the server for a fresh plan over the last
    /// WindowDays days and shows it over the cached one. The rendered flag decides which status
    /// text and fallback appear when the request fails.
    /// </summary>
    private async Task LoadPlanAsync(Guid warehouseId, bool useCacheFirst)
    {
        var resultHost = new VerticalStackLayout { Spacing = 10 };
        planHost.Children.Add(resultHost);

        // The cache is kept per warehouse, so switching warehouses never shows another warehouse's
        // plan.
        string cacheKey = $"erp_replenishment_{warehouseId}";
        resultHost.Children.Add(SkeletonView.SkeletonList(4));

        // Мгновенный кеш сразу заменяет скелетон, затем запрос обновляет план.
        bool rendered = false;
        if (useCacheFirst)
        {
            string? cachedJson = localStore.GetCache(cacheKey);
            if (!string.IsNullOrWhiteSpace(cachedJson))
            {
                try
                {
                    var cachedPlan = JsonSerializer.Deserialize<ReplenishmentPlanRow>(cachedJson, ApiClient.JsonOptions);
                    if (cachedPlan is not null)
                    {
                        rendered = true;
                        RenderPlan(warehouseId, cachedPlan, resultHost);
                        SetStatus("Показаны сохранённые данные. Обновляем...");
                    }
                }
                catch
                {
                    // Битый кеш — идём в сеть.
                }
            }
        }

        try
        {
            // The query carries both the warehouse id and the sales window, for example days=90.
            using var request = api.AuthorizedRequest(HttpMethod.Get, $"/api/erp/replenishment?warehouseId={warehouseId}&days={WindowDays}");
            using var response = await ApiClient.Http.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                string json = await response.Content.ReadAsStringAsync();
                var plan = JsonSerializer.Deserialize<ReplenishmentPlanRow>(json, ApiClient.JsonOptions);
                // Cached only once it has deserialized, so a body that fails to parse leaves the
                // earlier copy for the cache reads.
                localStore.SetCache(cacheKey, json);
                // A response that arrives after the user has switched to another warehouse is not
                // rendered, so it cannot overwrite the newer selection.
                if (plan is not null && selectedWarehouseId == warehouseId)
                {
                    rendered = true;
                    RenderPlan(warehouseId, plan, resultHost);
                    SetStatus("Данные обновлены.");
                }
            }
            else if (!rendered)
            {
                string message = await Formats.ReadErrorAsync(response, "Не удалось загрузить пополнение.");
                SetStatus(message);
            }
            else
            {
                SetStatus("Не удалось обновить — показаны сохранённые данные.");
            }
        }
        catch (Exception)
        {
            // This catch also covers a response body that fails to parse, not only network errors.
            SetStatus(rendered ? "Нет связи — показаны сохранённые данные." : "Нет связи с сервером. Проверьте подключение.");
        }

        // When neither the cache nor the server produced a plan, the skeleton is replaced with an
        // error view whose retry runs the full load again without the cache.
        if (!rendered)
        {
            resultHost.Children.Clear();
            resultHost.Children.Add(new EmptyStateView(
                "\uE627",
                "Не удалось загрузить пополнение. Проверьте подключение.",
                "Повторить", () => LoadAsync(false),
                accentStrong: Theme.AccentRose,
                accentSoft: Theme.AccentRoseSoft));
        }
    }

    /// <summary>
    /// Redraws one plan inside host. This can run twice per load, once for the cached plan and once
    /// for the fresh one, and each run rebuilds lineRows from scratch.
    /// </summary>
    private void RenderPlan(Guid warehouseId, ReplenishmentPlanRow plan, VerticalStackLayout host)
    {
        lineRows.Clear();
        host.Children.Clear();

        var summary = new Grid { ColumnDefinitions = new() { new(GridLength.Star), new(GridLength.Star) }, ColumnSpacing = 10 };
        // The summary tiles show the counts the server sent, while the groups below list only
        // pharmacies that have at least one line.
        summary.Add(new MetricTile("Аптек в плане", plan.Summary.PharmacyCount.ToString(), icon: "\uE8D1", iconTint: Theme.AccentTeal, iconBackground: Theme.AccentTealSoft), 0, 0);
        summary.Add(new MetricTile("Позиций", plan.Summary.LineCount.ToString(), icon: "\uE85D", iconTint: Theme.AccentIndigo, iconBackground: Theme.AccentIndigoSoft), 1, 0);
        host.Children.Add(summary);

        var pharmacies = plan.Pharmacies.Where(p => p.Lines.Count > 0).ToList();
        if (pharmacies.Count == 0)
        {
            host.Children.Add(new EmptyStateView(
                "\uE86C",
                "Все аптеки обеспечены — пополнение пока не требуется.",
                accentStrong: Theme.AccentEmerald,
                accentSoft: Theme.AccentEmeraldSoft));
            return;
        }

        foreach (var pharmacy in pharmacies)
        {
            host.Children.Add(BuildPharmacyGroup(pharmacy));
        }

        var send = UI.PrimaryButton("Отправить выбранное");
        // The handler captures this warehouseId, so it always sends transfers from the warehouse
        // whose plan is shown.
        send.Clicked += async (_, _) =>
        {
            try { await SendAsync(warehouseId, send); }
            catch (Exception ex) { SetStatus("Пополнение не отправлено: " + Formats.Friendly(ex)); }
        };
        host.Children.Add(send);
    }

    private View BuildPharmacyGroup(ReplenishmentPharmacyRow pharmacy)
    {
        var lines = new VerticalStackLayout { Spacing = 8 };
        foreach (var line in pharmacy.Lines)
        {
            // Critical and High lines start ticked. A line with a quantity of zero or less is
            // disabled, and SendAsync skips it even if it is ticked, so a Critical line with a
            // quantity of 0 is never sent.
            var check = new CheckBox
            {
                IsChecked = line.Priority is "Critical" or "High",
                IsEnabled = line.SuggestQtyBase > 0,
                Color = Theme.Primary,
            };
            lineRows.Add((pharmacy.PharmacyId, line.ProductId, line.SuggestQtyBase, check));
            lines.Children.Add(BuildLineRow(line, check));
        }

        var header = new Grid { ColumnDefinitions = new() { new(GridLength.Star), new(GridLength.Auto) }, ColumnSpacing = 8 };
        header.Add(UI.TitleWithIcon("\uE8D1", Theme.AccentTeal, Theme.AccentTealSoft, pharmacy.Name), 0, 0);
        // The count includes every line of the pharmacy, including disabled lines that have
        // nothing to send.
        var count = Badge.Neutral($"{pharmacy.Lines.Count} поз.");
        count.VerticalOptions = LayoutOptions.Center;
        header.Add(count, 1, 0);

        var stack = new VerticalStackLayout { Spacing = 10 };
        stack.Children.Add(header);
        stack.Children.Add(lines);
        return UI.Card(stack);
    }

    /// <summary>Одна строка пополнения: чекбокс · название · приоритет · количество · остатки.</summary>
    private static View BuildLineRow(ReplenishmentLineRow line, CheckBox check)
    {
        var header = new Grid { ColumnDefinitions = new() { new(GridLength.Star), new(GridLength.Auto) }, ColumnSpacing = 6 };
        var name = new Label { Text = line.Name, FontAttributes = FontAttributes.Bold, FontSize = 16, TextColor = Theme.TextPrimary, LineBreakMode = LineBreakMode.TailTruncation, VerticalOptions = LayoutOptions.Center };
        header.Add(name, 0, 0);
        header.Add(PriorityBadge(line.Priority), 1, 0);

        var details = new VerticalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center };
        details.Children.Add(header);
        details.Children.Add(new Label
        {
            Text = $"отправить {line.SuggestQtyBase:0.###} · в аптеке {line.PharmacyStock:0.###} · на складе {line.WarehouseStock:0.###}",
            FontSize = 13,
            TextColor = Theme.TextSecondary,
            LineBreakMode = LineBreakMode.WordWrap
        });

        var grid = new Grid { ColumnDefinitions = new() { new(GridLength.Auto), new(GridLength.Star) }, ColumnSpacing = 12 };
        check.VerticalOptions = LayoutOptions.Center;
        grid.Add(check, 0, 0);
        grid.Add(details, 1, 0);

        return new Border
        {
            BackgroundColor = Colors.White,
            StrokeThickness = 0,
            Padding = new Thickness(12, 10),
            MinimumHeightRequest = 56,
            StrokeShape = new RoundRectangle { CornerRadius = 16 },
            Content = grid
        };
    }

    /// <summary>
    /// Any priority other than the three named ones, including null, shows the neutral "Низкий"
    /// badge.
    /// </summary>
    private static Badge PriorityBadge(string priority) => priority switch
    {
        "Critical" => Badge.Danger("Критично"),
        "High" => Badge.Warning("Важно"),
        "Medium" => Badge.Teal("Средне"),
        _ => Badge.Neutral("Низкий")
    };

    /// <summary>
    /// Posts every ticked line with a positive quantity as one apply request, then reports the
    /// outcome and reloads the plan.
    /// </summary>
    private async Task SendAsync(Guid warehouseId, Button send)
    {
        var selected = lineRows
            .Where(x => x.check.IsChecked && x.qty > 0)
            .Select(x => new ApplyReplenishmentTransferLineReq(x.pharmacyId, x.productId, x.qty))
            .ToList();
        if (selected.Count == 0)
        {
            SetStatus("Выберите хотя бы одну позицию для отправки.");
            return;
        }

        // Disabled while the request is in flight to prevent a double submit. The finally block
        // turns it back on, even after an early return.
        send.IsEnabled = false;
        try
        {
            // Перемещения должны создаться сейчас. Нет связи — явно «доступно только онлайн».
            using var response = await api.PostAsJsonRawAsync("/api/erp/replenishment/apply", new ApplyReplenishmentReq(warehouseId, selected));
            if (!response.IsSuccessStatusCode)
            {
                SetStatus(await Formats.ReadErrorAsync(response, "Пополнение не отправлено."));
                return;
            }
            var result = await response.Content.ReadFromJsonAsync<ApplyReplenishmentRes>(ApiClient.JsonOptions);
            // Prefers the server's message. Otherwise it reports the transfer count, for example
            // "Создано перемещений: 3.", or 0 when the body is empty.
            string message = !string.IsNullOrWhiteSpace(result?.Message)
                ? result!.Message!
                : $"Создано перемещений: {result?.TransfersCreated ?? 0}.";
            SetStatus(message);
            await DisplayAlert("Пополнение отправлено", message, "Готово");
            // Reloads without the cache, so the plan reflects the transfers just created.
            await LoadAsync(false);
        }
        catch (Exception ex)
        {
            SetStatus("Нет связи: пополнение доступно только онлайн. " + Formats.Friendly(ex));
        }
        finally
        {
            send.IsEnabled = true;
        }
    }
}
