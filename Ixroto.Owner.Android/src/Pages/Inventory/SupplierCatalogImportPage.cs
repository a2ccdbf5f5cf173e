/*
 * Lets the owner upload a supplier price list (.xlsx, .xls or .csv), have the server parse it,
 * review the parsed rows with checkboxes, and add the checked rows to that supplier's catalog.
 * PickAndParseAsync reads and validates the file, posts it base64-encoded, and hands the result to
 * RenderPreview, which builds one RowVm per row along with the apply and toggle buttons.
 * ApplyAsync only does anything after a successful parse, because it needs parsed and applyButton
 * to be set. It then walks the checked rows one by one, resolving or creating a product and
 * upserting its catalog item. The busy flag is shared by parsing and applying so they never
 * overlap.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Net.Http.Json;

namespace Ixroto.Owner.Android.Pages.Inventory;

public sealed class SupplierCatalogImportPage : ContentPage
{
    /// <summary>
    /// 15 MiB, or 15,728,640 bytes. The whole file is read into memory before this limit is
    /// checked.
    /// </summary>
    private const long MaxFileBytes = 15L * 1024 * 1024;
    /// <summary>
    /// Only this many rows get a visible checkbox. Rows past the limit stay in rows and are still
    /// affected by ToggleAll and imported by ApplyAsync.
    /// </summary>
    private const int MaxRenderedRows = 300;

    private readonly Guid supplierId;
    private readonly string supplierName;
    private readonly SessionState session;
    private readonly ApiClient api;
    private readonly SnapshotStore snapshots;
    private readonly Label statusLabel;
    private readonly VerticalStackLayout body;
    /// <summary>
    /// One view model per parsed row, in the server's order. RenderPreview rebuilds it and
    /// RenderIntro clears it.
    /// </summary>
    private readonly List<RowVm> rows = [];

    /// <summary>
    /// Non-null only after a successful parse. ApplyAsync returns early while it is null.
    /// </summary>
    private ImportParseResult? parsed;
    private Button? applyButton;
    private Button? toggleAllButton;
    /// <summary>
    /// Guard shared by the parse and apply flows, so a second tap during network work is ignored
    /// rather than queued.
    /// </summary>
    private bool busy;

    public SupplierCatalogImportPage(Guid supplierId, string supplierName)
    {
        this.supplierId = supplierId;
        // The fallback is a genitive noun ("of the supplier") because the name is inserted into
        // quoted Russian sentences on the intro and apply cards.
        this.supplierName = string.IsNullOrWhiteSpace(supplierName) ? "поставщика" : supplierName.Trim();
        session = AppServices.Get<SessionState>();
        api = AppServices.Get<ApiClient>();
        snapshots = AppServices.Get<SnapshotStore>();
        BackgroundColor = Theme.Background;
        Title = "Импорт прайса";

        statusLabel = UI.Muted("Готово.");
        body = new VerticalStackLayout { Spacing = 14 };

        // Row 0 (star) holds the scrollable content. Row 1 (auto) keeps the status bar pinned
        // below it.
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        var scroll = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16, 22, 16, 24),
                Spacing = 14,
                Children = { body },
            },
        };
        grid.Add(scroll, 0, 0);
        grid.Add(new VerticalStackLayout
        {
            Children =
            {
                new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") },
                new Border { BackgroundColor = Colors.White, StrokeThickness = 0,
                    Padding = new Thickness(14, 10), Content = statusLabel },
            },
        }, 0, 1);
        Content = grid;
        RenderIntro();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Loads the cached snapshot so the product and catalog lookups in ApplyAsync and
        // ResolveProductIdAsync have data before the post-import refresh. The return value is
        // ignored.
        snapshots.TryLoadCached();
    }

    // ------------------------------------------------------------------ Экран

    private void RenderIntro()
    {
        // Dropping parsed and rows means selections from an earlier preview can no longer be
        // applied.
        parsed = null;
        rows.Clear();
        body.Children.Clear();

        var pick = UI.PrimaryButton("Выбрать файл");
        // Errors are caught inside the handler because an exception escaping an async
        // event-handler lambda is not observed by any caller.
        pick.Clicked += async (_, _) =>
        {
            try { await PickAndParseAsync(pick); }
            catch (Exception ex) { SetStatus("Файл не разобран: " + Formats.Friendly(ex)); }
        };

        body.Children.Add(UI.Card(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                UI.TitleWithIcon("\uE873", Theme.AccentEmerald, Theme.AccentEmeraldSoft,
                    "Импорт прайса поставщика"),
                UI.Muted("Загрузите прайс-лист «" + supplierName + "» файлом .xlsx, .xls или .csv: названия товаров, упаковка и закупочные цены."),
                UI.Muted("Сервер разберёт файл и покажет строки — ничего не сохранится в каталоге поставщика, пока вы не подтвердите. Файл до 15 МБ, нужен интернет."),
                pick,
            },
        }));
    }

    private async Task PickAndParseAsync(Button pick)
    {
        // A repeated tap during an ongoing parse or apply just returns without a status message.
        if (busy)
        {
            return;
        }
        if (session.StoreId == Guid.Empty || string.IsNullOrWhiteSpace(session.AccessToken))
        {
            SetStatus("Сначала войдите в IXROTO.");
            return;
        }
        if (Microsoft.Maui.Networking.Connectivity.Current.NetworkAccess != Microsoft.Maui.Networking.NetworkAccess.Internet)
        {
            SetStatus("Импорт работает только онлайн. Проверьте подключение и попробуйте снова.");
            return;
        }

        // PickAsync returns null when the user cancels the picker, which ends the flow silently.
        var file = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "Файл прайса (.xlsx, .xls, .csv)" });
        if (file is null)
        {
            return;
        }
        // The extension is lowercased, so "PRICE.XLSX" passes. A name without an extension yields
        // an empty string and is rejected.
        var extension = Path.GetExtension(file.FileName)?.ToLowerInvariant();
        if (extension is not (".xlsx" or ".xls" or ".csv"))
        {
            SetStatus("Поддерживаются только файлы .xlsx, .xls и .csv.");
            return;
        }
        // The file is buffered fully because it must be base64-encoded into the request body
        // anyway.
        byte[] content;
        using (var stream = await file.OpenReadAsync())
        using (var memory = new MemoryStream())
        {
            await stream.CopyToAsync(memory);
            content = memory.ToArray();
        }
        // A file of 15,728,641 bytes is rejected. The size check runs before the empty check, but
        // both are only reached after the full read.
        if (content.Length > MaxFileBytes)
        {
            SetStatus("Файл больше 15 МБ. Разбейте его на части и загрузите по очереди.");
            return;
        }
        if (content.Length == 0)
        {
            SetStatus("Файл пустой.");
            return;
        }

        // busy and the disabled button are set only after every validation, so the early returns
        // above have nothing to restore.
        busy = true;
        pick.IsEnabled = false;
        SetStatus("Разбираем файл...");
        try
        {
            // Base64 inflates the payload by about a third, so a 15 MiB file travels as roughly 20
            // MiB of text. That is why the longer ApiClient.UploadTimeout is passed.
            var request = new ImportParseRequest(session.StoreId, file.FileName, Convert.ToBase64String(content));
            using var response = await api.PostAsJsonRawAsync(
                "/api/mobile/import/parse",
                request,
                ApiClient.UploadTimeout);
            if (!response.IsSuccessStatusCode)
            {
                SetStatus(await Formats.ReadErrorAsync(response, "Файл не разобран."));
                return;
            }

            var result = await response.Content.ReadFromJsonAsync<ImportParseResult>(ApiClient.JsonOptions);
            // A response whose Rows is null is treated the same as an empty body.
            if (result is null || result.Rows is null)
            {
                SetStatus("Сервер вернул пустой ответ.");
                return;
            }
            parsed = result;
            RenderPreview(result, file.FileName);
            // Uses the same test as RowVm.Eligible, so this count matches the rows preselected by
            // RenderPreview.
            var willImport = result.Rows.Count(r => r.IsReady && r.PurchasePrice is > 0m);
            SetStatus($"Файл разобран: строк {result.Rows.Count}, готово к каталогу {willImport}.");
        }
        catch (Exception ex)
        {
            SetStatus("Нет связи: импорт доступен только онлайн. " + Formats.Friendly(ex));
        }
        finally
        {
            // Runs after success, HTTP errors, early returns and exceptions alike, so the picker
            // is always re-enabled.
            busy = false;
            pick.IsEnabled = true;
        }
    }

    private void RenderPreview(ImportParseResult result, string fileName)
    {
        body.Children.Clear();
        rows.Clear();
        rows.AddRange(result.Rows.Select(row => new RowVm { Row = row }));
        foreach (var vm in rows)
        {
            // Every eligible row starts checked, and every ineligible row starts unchecked.
            vm.Included = vm.Eligible;
        }

        var importableCount = rows.Count(x => x.Eligible);
        // Skipped and no-price counts come from the server's ReadyCount. For example, 120 rows
        // with ReadyCount 100 and 95 eligible gives 20 skipped and 5 without a price.
        var skippedCount = result.Rows.Count - result.ReadyCount;
        var noPriceCount = result.ReadyCount - importableCount;

        var stats = new HorizontalStackLayout { Spacing = 8 };
        stats.Children.Add(Badge.Neutral($"Строк: {result.Rows.Count}"));
        stats.Children.Add(Badge.Success($"Готово к каталогу: {importableCount}"));
        if (noPriceCount > 0)
        {
            stats.Children.Add(Badge.Warning($"Без цены закупки: {noPriceCount}"));
        }
        if (skippedCount > 0)
        {
            stats.Children.Add(Badge.Warning($"Пропущено: {skippedCount}"));
        }

        var summary = new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                UI.TitleWithIcon("\uE873", Theme.AccentEmerald, Theme.AccentEmeraldSoft, "Файл разобран"),
                UI.Muted("Файл: " + (string.IsNullOrWhiteSpace(result.SourceName) ? fileName : result.SourceName)),
                stats,
            },
        };
        // Warnings may be null and then adds nothing.
        foreach (var warning in result.Warnings ?? [])
        {
            var warningLabel = UI.Muted(warning);
            warningLabel.TextColor = Theme.AccentAmber;
            summary.Children.Add(warningLabel);
        }
        var otherFile = UI.SoftButton("Выбрать другой файл");
        otherFile.Clicked += (_, _) =>
        {
            // Returns to the intro screen and discards the parsed result and all selections.
            RenderIntro();
            SetStatus("Готово.");
        };
        summary.Children.Add(otherFile);
        body.Children.Add(UI.Card(summary));

        toggleAllButton = UI.SoftButton("Снять все отметки");
        toggleAllButton.Clicked += (_, _) => ToggleAll();

        var rowsHost = new VerticalStackLayout { Spacing = 8 };
        if (rows.Count == 0)
        {
            rowsHost.Children.Add(new EmptyStateView("\uE873", "В файле не нашлось строк с товарами."));
        }
        // Rows past MaxRenderedRows are never rendered, so their Check stays null.
        foreach (var vm in rows.Take(MaxRenderedRows))
        {
            var item = vm;
            var check = new CheckBox
            {
                IsChecked = vm.Included,
                IsEnabled = vm.Eligible,
                Color = Theme.Primary,
            };
            check.CheckedChanged += (_, e) =>
            {
                // Ineligible rows cannot become included even if the checkbox event fires for
                // them.
                item.Included = e.Value && item.Eligible;
                UpdateApplyButton();
            };
            vm.Check = check;
            // Eligible rows show "ready". Rows the server marked not ready show its status text,
            // or a default when blank. Ready rows without a positive purchase price show "no
            // purchase price".
            var badge = vm.Eligible
                ? Badge.Success("Готово")
                : !vm.Row.IsReady
                    ? Badge.Warning(string.IsNullOrWhiteSpace(vm.Row.Status) ? "Не готово" : vm.Row.Status)
                    : Badge.Warning("Нет цены закупки");
            vm.Badge = badge;
            rowsHost.Children.Add(new ListRow(
                vm.Row.Name,
                CatalogRowSubtitle(vm.Row),
                trailing: badge,
                trailingContent: check));
        }

        var rowsCard = new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                UI.TitleWithIcon("\uE179", Theme.AccentIndigo, Theme.AccentIndigoSoft, "Строки файла"),
                toggleAllButton,
                rowsHost,
            },
        };
        if (rows.Count > MaxRenderedRows)
        {
            // The note is added to the end of rowsHost, after the rendered rows.
            rowsHost.Children.Add(UI.Muted($"Показаны первые {MaxRenderedRows} строк из {rows.Count}. «Снять/отметить все» действует на весь файл; отмеченные строки за пределами списка тоже импортируются."));
        }
        body.Children.Add(UI.Card(rowsCard));

        applyButton = UI.PrimaryButton($"Добавить в каталог ({rows.Count(x => x.Included)})");
        applyButton.Clicked += async (_, _) =>
        {
            try { await ApplyAsync(); }
            catch (Exception ex) { SetStatus("Импорт не выполнен: " + Formats.Friendly(ex)); }
        };
        body.Children.Add(UI.Card(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                UI.Muted("Отмеченные позиции будут добавлены в каталог поставщика «" + supplierName + "» с закупочной ценой из файла. Товар, которого ещё нет в справочнике, будет создан."),
                applyButton,
            },
        }));
        // Sets the toggle label from the initial selection. When no row is eligible it reads "mark
        // all ready" from the start.
        UpdateApplyButton();
    }

    private static string CatalogRowSubtitle(ImportRowDto row)
    {
        var parts = new List<string>();
        // "шт" is only a display default here. Product creation in ResolveProductIdAsync uses
        // "Штука" instead.
        var measurement = string.IsNullOrWhiteSpace(row.Measurement) ? "шт" : row.Measurement.Trim();
        if (row.Quantity.HasValue)
        {
            // Prints up to three decimals with trailing zeros dropped: a quantity of 12.000 with a
            // blank measurement renders as "12 × шт".
            parts.Add($"{row.Quantity.Value:0.###} × {measurement}");
        }
        parts.Add(row.PurchasePrice.HasValue
            ? "закуп " + Formats.MoneyText(row.PurchasePrice.Value)
            : "закуп не указана");
        if (!string.IsNullOrWhiteSpace(row.MatchText))
        {
            parts.Add(row.MatchText.Trim());
        }
        // Joins the quantity, price and optional match text with a middle dot.
        return string.Join(" · ", parts);
    }

    private void ToggleAll()
    {
        // If anything is included, every row is cleared. Otherwise every eligible row is selected.
        // This covers all rows, not just the rendered ones.
        var anyChecked = rows.Any(x => x.Included);
        foreach (var vm in rows)
        {
            vm.Included = !anyChecked && vm.Eligible;
            if (vm.Check is not null)
            {
                // Setting IsChecked can raise CheckedChanged, which recomputes Included the same
                // way and refreshes the buttons again.
                vm.Check.IsChecked = vm.Included;
            }
        }
        UpdateApplyButton();
    }

    private void UpdateApplyButton()
    {
        // Counts every included row, including ones beyond the rendered list.
        var count = rows.Count(x => x.Included);
        if (applyButton is not null)
        {
            applyButton.Text = $"Добавить в каталог ({count})";
        }
        if (toggleAllButton is not null)
        {
            toggleAllButton.Text = count > 0 ? "Снять все отметки" : "Отметить все готовые";
        }
    }

    // -------------------------------------------------- Подтверждение импорта

    private async Task ApplyAsync()
    {
        // A null applyButton means no preview was ever rendered.
        if (busy || parsed is null || applyButton is null)
        {
            return;
        }
        // Only eligible rows can be included, so each row here has a PurchasePrice above zero. The
        // null-forgiving access below relies on that.
        var checkedRows = rows.Where(x => x.Included).Select(x => x.Row).ToList();
        if (checkedRows.Count == 0)
        {
            SetStatus("Отметьте хотя бы одну позицию для добавления.");
            return;
        }
        if (Microsoft.Maui.Networking.Connectivity.Current.NetworkAccess != Microsoft.Maui.Networking.NetworkAccess.Internet)
        {
            SetStatus("Импорт работает только онлайн. Проверьте подключение и попробуйте снова.");
            return;
        }

        busy = true;
        applyButton.IsEnabled = false;

        // Наименования, созданные в ходе этого импорта: тот же товар не создаём повторно.
        var createdProductIds = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        // Позиции каталога поставщика, уже известные (в т.ч. созданные самим импортом).
        var catalogItemIds = snapshots.SupplierItems
            .Where(x => x.SupplierId == supplierId)
            .GroupBy(x => x.ProductId)
            .ToDictionary(g => g.Key, g => g.First().Id);

        // The catalogItemIds dictionary keeps the first item id per product from the snapshot for
        // this supplier.
        var successCount = 0;
        var failures = new List<string>();
        // Rows are sent one at a time in order. A failure on one row is recorded, and the loop
        // moves on to the next row.
        for (var i = 0; i < checkedRows.Count; i++)
        {
            var row = checkedRows[i];
            SetStatus($"Добавляем {i + 1} из {checkedRows.Count}: {row.Name}...");
            try
            {
                // May create a product and record it in createdProductIds, so a later row with the
                // same name reuses that product instead of creating another.
                var productId = await ResolveProductIdAsync(row, createdProductIds);
                if (productId is null)
                {
                    failures.Add($"{row.Name}: не удалось создать товар");
                    continue;
                }

                // When the product has no known catalog item, itemId stays Guid.Empty and the
                // request carries no item id.
                catalogItemIds.TryGetValue(productId.Value, out var itemId);
                var upsertRequest = new SupplierCatalogUpsertRequest(
                    session.StoreId,
                    supplierId,
                    itemId == Guid.Empty ? null : itemId,
                    productId.Value,
                    row.PurchasePrice!.Value,
                    IsAvailable: true);
                // A null timeout is passed explicitly instead of the upload timeout used for
                // parsing.
                using var response = await api.PostAsJsonRawAsync(
                    "/api/mobile/suppliers/catalog/upsert",
                    upsertRequest,
                    timeout: null);
                if (!response.IsSuccessStatusCode)
                {
                    failures.Add($"{row.Name}: {await Formats.ReadErrorAsync(response, "ошибка сервера")}");
                    continue;
                }
                var result = await response.Content.ReadFromJsonAsync<SupplierCatalogUpsertResult>(ApiClient.JsonOptions);
                if (result is not null)
                {
                    // Recording the returned id means that if two rows resolve to the same
                    // product, the second is sent with the first row's item id.
                    catalogItemIds[productId.Value] = result.ItemId;
                }
                successCount++;
            }
            catch (Exception ex)
            {
                failures.Add($"{row.Name}: {Formats.Friendly(ex)}");
            }
        }

        // The refresh runs even when every row failed.
        SetStatus("Обновляем справочник...");
        await snapshots.RefreshAsync();

        // At most five failure texts are shown. With seven failures, the first five are joined
        // with "; " and followed by an ellipsis.
        var message = failures.Count == 0
            ? $"Добавлено {successCount} позиций."
            : $"Добавлено {successCount} позиций. Ошибок: {failures.Count} ({string.Join("; ", failures.Take(5))}{(failures.Count > 5 ? "…" : string.Empty)}).";
        SetStatus(message);
        await DisplayAlert("Импорт прайса", message, "OK");

        // Reset only after the alert is dismissed, so taps during the alert are still ignored.
        busy = false;
        applyButton.IsEnabled = true;
        // The page closes only if at least one row succeeded. When every row failed, the user
        // stays here to retry.
        if (successCount > 0)
        {
            await Navigation.PopAsync();
        }
    }

    /// <summary>Товар для строки импорта: сопоставленный сервером, найденный по штрихкоду/имени или
    /// созданный только что. Возвращает null, если создать товар не удалось.</summary>
    private async Task<Guid?> ResolveProductIdAsync(ImportRowDto row, Dictionary<string, Guid> createdProductIds)
    {
        // A server match is accepted only if that product exists in the local snapshot. Otherwise
        // the row falls through to the lookups below.
        if (row.MatchedProductId is { } matched && snapshots.Products.Any(p => p.Id == matched))
        {
            return matched;
        }
        var name = row.Name.Trim();
        // createdProductIds compares ordinally and ignores case, so "Milk" and "milk" in one
        // import share a single new product.
        if (createdProductIds.TryGetValue(name, out var alreadyCreated))
        {
            return alreadyCreated;
        }
        // A blank barcode counts as no barcode and skips the barcode lookup.
        var barcode = string.IsNullOrWhiteSpace(row.Barcode) ? null : row.Barcode.Trim();
        var byBarcode = barcode is null
            ? null
            : snapshots.Products.FirstOrDefault(p =>
                string.Equals(p.Barcode, barcode, StringComparison.OrdinalIgnoreCase));
        if (byBarcode is not null)
        {
            return byBarcode.Id;
        }
        // Both names are trimmed and compared ignoring case. The first product in snapshot order
        // wins.
        var byName = snapshots.Products.FirstOrDefault(p =>
            string.Equals(p.NameRu.Trim(), name, StringComparison.OrdinalIgnoreCase));
        if (byName is not null)
        {
            return byName.Id;
        }

        var measurement = string.IsNullOrWhiteSpace(row.Measurement) ? "Штука" : row.Measurement.Trim();
        // A null id asks for a new product. A missing sale price is sent as 0, and a blank
        // category as null.
        var createRequest = new ProductUpsertRequest(
            session.StoreId,
            null,
            name,
            barcode,
            string.IsNullOrWhiteSpace(row.Category) ? null : row.Category.Trim(),
            row.SalePrice ?? 0m,
            measurement,
            Units: null);
        // No timeout argument is given here, unlike the parse and catalog upsert calls.
        using var response = await api.PostAsJsonRawAsync("/api/mobile/products/upsert", createRequest);
        if (!response.IsSuccessStatusCode)
        {
            // The server's error text is dropped. The caller records only a generic "could not
            // create product" failure.
            return null;
        }
        var created = await response.Content.ReadFromJsonAsync<ProductUpsertResult>(ApiClient.JsonOptions);
        if (created is null)
        {
            return null;
        }
        // Cached under the trimmed name, the same key used by the lookup above.
        createdProductIds[name] = created.ProductId;
        return created.ProductId;
    }

    private void SetStatus(string message) => statusLabel.Text = message;

    /// <summary>
    /// View model pairing a parsed row with its selection state and, for rendered rows, its
    /// checkbox and badge.
    /// </summary>
    private sealed class RowVm
    {
        public required ImportRowDto Row { get; init; }
        /// <summary>
        /// Recomputed on every access. A null, zero or negative purchase price makes a ready row
        /// ineligible.
        /// </summary>
        public bool Eligible => Row.IsReady && Row.PurchasePrice is > 0m;
        /// <summary>
        /// Kept in step with the checkbox by the CheckedChanged handler and ToggleAll.
        /// </summary>
        public bool Included { get; set; }
        public CheckBox? Check { get; set; }
        public View? Badge { get; set; }
    }
}
