using Ixroto.Application.Importing;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Ixroto.Application;
using System.Linq;
using Ixroto.Application.Catalog;
using Ixroto.Domain;
using Ixroto.Domain.Finance;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Security;
using Ixroto.Domain.Sales;
using Ixroto.Infrastructure.Sqlite;
using Ixroto.Infrastructure.Http;
using Ixroto.Application.Sync;
using Ixroto.Licensing;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Windowing;
using Windows.Storage;
using Windows.Graphics;
using WinRT.Interop;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    private readonly Guid storeId;
    private readonly SqliteLocalIxrotoStore localStore;
    private readonly HttpCentralSyncClient syncClient;
    private Product? selectedProduct;
    private bool userLoggedIn;
    private int lastKnownPendingSyncCount;
    private bool autoFlushBusy;

    /// <summary>
    /// Pushes the offline outbox. Only one push runs at a time, only while both the user and the
    /// sync client are signed in, and not before nextAutoFlushUtc. Success clears the delay, while
    /// a reported error or an exception grows it.
    /// </summary>
    private async Task TryAutoFlushPendingAsync()
    {
        if (autoFlushBusy || !userLoggedIn || !syncClient.IsAuthenticated) return;
        if (DateTimeOffset.UtcNow < nextAutoFlushUtc) return;
        autoFlushBusy = true;
        try
        {
            var (signedIn, flushed, signInError, backedOff) = await PushPendingOutboxAsync();
            // If the push did not get signed in, the delay is cleared unless the push reports it
            // backed off itself, so the next call is not held back.
            if (!signedIn)
            {
                if (!backedOff)
                {
                    autoFlushBackoff = TimeSpan.Zero;
                    nextAutoFlushUtc = DateTimeOffset.MinValue;
                }
                return;
            }
            if (signInError is null)
            {
                autoFlushBackoff = TimeSpan.Zero;
                nextAutoFlushUtc = DateTimeOffset.MinValue;
                var summary = await localStore.GetPendingSyncSummaryAsync(storeId, CancellationToken.None);
                lastKnownPendingSyncCount = summary.PendingCount;
                SetLastSyncIndicator(summary.LastSyncedAtUtc);
                SessionText.Text = summary.PendingCount == 0 ? "Онлайн" : "Онлайн · есть неотправленные";
            }
            else
            {
                // A failed push stretches the wait: zero becomes MinAutoFlushBackoff, and each
                // further failure doubles it.
                autoFlushBackoff = NextAutoFlushBackoff(autoFlushBackoff);
                nextAutoFlushUtc = DateTimeOffset.UtcNow + autoFlushBackoff;
                var summary = await localStore.GetPendingSyncSummaryAsync(storeId, CancellationToken.None);
                lastKnownPendingSyncCount = summary.PendingCount;
                SessionText.Text = $"Офлайн · {summary.PendingCount} неотправленных";
            }
        }
        catch
        {
            autoFlushBackoff = NextAutoFlushBackoff(autoFlushBackoff);
            nextAutoFlushUtc = DateTimeOffset.UtcNow + autoFlushBackoff;
            SessionText.Text = $"Офлайн · {lastKnownPendingSyncCount} неотправленных";
        }
        finally { autoFlushBusy = false; }
    }

    /// <summary>
    /// Doubles up to the cap. With a minimum of 5 s and a maximum of 60 s the sequence is 0 → 5 →
    /// 10 → 20 → 40 → 60 → 60.
    /// </summary>
    private static TimeSpan NextAutoFlushBackoff(TimeSpan current)
    {
        if (current <= TimeSpan.Zero) return MinAutoFlushBackoff;
        return TimeSpan.FromTicks(Math.Min(current.Ticks * 2, MaxAutoFlushBackoff.Ticks));
    }

    private async void EditInventoryMeasurements_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDirectInventoryEdit()) return;
        // The product comes from the selected inventory row first, then the remembered product,
        // then the first product. It is null only when no products exist.
        var product = (InventoryList.SelectedItem as InventoryRow)?.Product ?? selectedProduct ?? products.FirstOrDefault();
        if (product is null)
        {
            ShowAction("Единицы не открыты: выберите товар на складе.");
            return;
        }

        await EditMeasurementsForProductAsync(product);
    }

    // Another copy stands in MainWindow.UnitsQuantitySupplierItemEdits.cs, the one built.
#if IXROTO_OTHER_VERSION
    private async Task EditMeasurementsForProductAsync(Product product)
    {
        var nameBox = new TextBox { Text = "новая единица", Header = "Единица", Width = 260 };
        var factorBox = new TextBox { Text = "1", Header = "Количество базовых ед.", Width = 180 };
        var priceBox = new TextBox { Text = product.BasePrice.Amount.ToString("0.00"), Header = "Цена продажи", Width = 180 };
        var content = new StackPanel { Spacing = 12, Width = 480, Children = { new TextBlock { Text = product.NameRu, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold }, nameBox, factorBox, priceBox } };
        var dialog = new ContentDialog { XamlRoot = Content.XamlRoot, Title = "Единицы товара", PrimaryButtonText = "Сохранить", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Primary, Content = content };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // The factor is how many base units one of this unit holds, for example 10 for a pack of
        // ten. It must be above 0 and is parsed with the current culture.
        if (!decimal.TryParse(factorBox.Text, out var factor) || factor <= 0) { ShowAction("Единицы не сохранены: размер упаковки должен быть больше 0."); return; }
        if (!TryParseMoney(priceBox.Text, out var price)) { ShowAction("Единицы не сохранены: цена должна быть числом."); return; }
        var updated = AddOrUpdateProductMeasurement(product, nameBox.Text, new Money(price), factor);
        AddAudit(AuditAction.Updated, "Product", updated.Id, new { updated.Barcode, UnitName = updated.DisplayBaseUnit, BasePrice = updated.BasePrice.Amount });
        selectedProduct = updated;
        await PersistChangesAsync();
        RefreshAll();
        ShowAction($"Единица сохранена: {updated.NameRu} · {nameBox.Text}.");
    }
#endif

    private void InventoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (InventoryList.SelectedItem is not InventoryRow row) return;
        selectedProduct = row.Product;
        // Selecting a row makes the first sellable unit the current sale unit, or the base unit
        // when none is sellable.
        selectedUnit = row.Product.Units.FirstOrDefault(x => x.IsSellable)?.Unit ?? row.Product.BaseUnit;
        UpdateMeasurementBar();
    }

    private Supplier? SelectedSupplier()
    {
        // Without a list selection the alphabetically first supplier is used, so null means there
        // are no suppliers at all.
        return (SupplierList?.SelectedItem as SupplierRow)?.Supplier ?? suppliers.OrderBy(x => x.Name).FirstOrDefault();
    }

    private void SupplierList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshSupplierItemRows();
    }

    // Another copy stands in MainWindow.NewSupplierItemAndTransfer.cs (AddSup_Click), the one built.
#if IXROTO_OTHER_VERSION
    private async void AddSupplier_Click(object sender, RoutedEventArgs e)
    {
        var nameBox = new TextBox { Text = string.Empty, Header = "Поставщик" };
        nameBox.GotFocus += (_, _) => SelectAll(nameBox);
        var phoneBox = new TextBox { Text = string.Empty, Header = "Телефон" };
        phoneBox.GotFocus += (_, _) => SelectAll(phoneBox);
        var emailBox = new TextBox { Text = string.Empty, Header = "Email" };
        emailBox.GotFocus += (_, _) => SelectAll(emailBox);
        var addressBox = new TextBox { Text = string.Empty, Header = "Адрес / город" };
        addressBox.GotFocus += (_, _) => SelectAll(addressBox);
        var content = new StackPanel { Spacing = 12, Width = 420, Children = { nameBox, phoneBox, emailBox, addressBox } };
        var dialog = new ContentDialog { XamlRoot = Content.XamlRoot, Title = "Добавить поставщика", PrimaryButtonText = "Сохранить", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Primary, Content = content };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            e.Handled = true;
            return;
        }
        if (string.IsNullOrWhiteSpace(nameBox.Text))
        {
            ShowAction("Поставщик не добавлен: введите название.");
            e.Handled = true;
            return;
        }
        // Every field is trimmed. Only the name is required; phone, email and address may stay
        // empty.
        var supplier = new Supplier(Guid.NewGuid(), storeId, nameBox.Text.Trim(), phoneBox.Text.Trim(), emailBox.Text.Trim(), addressBox.Text.Trim());
        suppliers.Add(supplier);
        AddAudit(AuditAction.Updated, "Supplier", supplier.Id, new { supplier.Name, supplier.Phone });
        await PersistReferenceDataChangeAsync();
        PlaySuccessAnimation("Поставщик добавлен");
        RefreshAll();
        ShowAction($"Поставщик добавлен: {supplier.Name}.");
        e.Handled = true;
    }
#endif

    // Another copy stands in MainWindow.NewSupplierItemAndTransfer.cs (AddOrEditSupplierCatalogItem_Click), the one built.
#if IXROTO_OTHER_VERSION
    private async void AddSupplierItem_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDirectInventoryEdit()) return;
        var supplier = SelectedSupplier();
        if (supplier is null)
        {
            ShowAction("Выберите поставщика перед добавлением товара.");
            return;
        }
        var productName = new TextBox { Text = string.Empty, Header = "Название товара" };
        productName.GotFocus += (_, _) => SelectAll(productName);
        var measure = new TextBox { Text = string.Empty, Header = "Единица" };
        measure.GotFocus += (_, _) => SelectAll(measure);
        var packSize = new TextBox { Text = string.Empty, Header = "Упаковка", MinWidth = 170, Width = 220 };
        packSize.GotFocus += (_, _) => SelectAll(packSize);
        var packRow = FareDialog.RowOf(FareDialog.FormatQuantity(1), packSize);
        // The pack-size row is visible only while the unit text reads as a box. It is re-evaluated
        // on each keystroke, and once more below for the initial text.
        measure.TextChanged += (_, _) => packRow.Visibility = IsSupplierBoxMeasureInput(measure.Text)
            ? Microsoft.UI.Xaml.Visibility.Visible
            : Microsoft.UI.Xaml.Visibility.Collapsed;
        var cost = new TextBox { Text = string.Empty, Header = "Закупка / тенге" };
        cost.GotFocus += (_, _) => SelectAll(cost);
        var reference = new TextBox { Text = string.Empty, Header = "Розничная цена / тенге" };
        reference.GotFocus += (_, _) => SelectAll(reference);
        var manufacturer = new TextBox { Text = string.Empty, Header = "Производитель" };
        manufacturer.GotFocus += (_, _) => SelectAll(manufacturer);
        packRow.Visibility = IsSupplierBoxMeasureInput(measure.Text)
            ? Microsoft.UI.Xaml.Visibility.Visible
            : Microsoft.UI.Xaml.Visibility.Collapsed;
        var content = new StackPanel { Spacing = 12, Width = 460, Children = { productName, measure, packRow, cost, reference, manufacturer } };
        var dialog = new ContentDialog { XamlRoot = Content.XamlRoot, Title = "Добавить товар у поставщика", PrimaryButtonText = "Сохранить", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Primary, Content = content };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary) { e.Handled = true; return; }
        if (string.IsNullOrWhiteSpace(productName.Text))
        {
            ShowAction("Товар не добавлен: введите название.");
            e.Handled = true;
            return;
        }
        if (!TryParseMoney(cost.Text, out var costMoney) || !TryParseMoney(reference.Text, out var referenceMoney))
        {
            ShowAction("Товар не добавлен: цены должны быть числами.");
            e.Handled = true;
            return;
        }

        // An empty unit name falls back to DefaultSupplierMeasurement. The factor stays 1 unless
        // the name reads as a box, in which case a pack size above 0 is required.
        var measurementName = string.IsNullOrWhiteSpace(measure.Text) ? DefaultSupplierMeasurement : measure.Text.Trim();
        decimal measurementFactor = 1m;
        if (IsSupplierBoxMeasureInput(measure.Text)
            && (!FareDialog.TryParseQuantity(packSize.Text, out measurementFactor) || measurementFactor <= 0m))
        {
            ShowAction("Упаковка не сохранена: в единице уже есть несколько штук. Введите правильное число, например 100 или 0,5 у\u200Eпч.");
            e.Handled = true;
            return;
        }
        if (IsSupplierBoxMeasureInput(measure.Text))
            measurementName = WithPackQualifier(measurementName, FormatPackSizeLabel(measurementFactor));
        // The barcode is empty here, so an existing product can only be found by a
        // case-insensitive name match.
        var product = FindOrCreateProductFromSupplierItem(productName.Text, string.Empty, measurementName, referenceMoney, manufacturer.Text);
        Money? supplierSalePrice = null;
        // The sale unit is written when a retail price was typed or the cost field is blank. The
        // retail price is used if positive, otherwise the purchase cost.
        if (!string.IsNullOrWhiteSpace(reference.Text) || string.IsNullOrWhiteSpace(cost.Text))
        {
            var salePriceValue = referenceMoney.Amount > 0m ? referenceMoney : costMoney;
            supplierSalePrice = salePriceValue;
            product = AddOrUpdateProductMeasurement(product, measurementName, salePriceValue, measurementFactor);
        }
        var item = new SupplierCatalogItem(Guid.NewGuid(), supplier.Id, product.Id, product.NameRu, product.Barcode ?? string.Empty, measurementName, costMoney, referenceMoney, true, manufacturer.Text.Trim());
        supplierItems.Add(item); AddAudit(AuditAction.Updated, "SupplierCatalogItem", item.Id, new { supplier.Name, item.ProductNameRu, item.CostPrice.Amount, item.ReferencePrice.Amount });
        // The cast truncates: 2.5 becomes 2, and 0.5 becomes 0, which SubmitNewProductToCatalog
        // sends as 1.
        SubmitNewProductToCatalog(productName.Text, referenceMoney.Amount > 0m ? referenceMoney.Amount : costMoney.Amount, (int)measurementFactor, manufacturer.Text.Trim());
        _ = PersistReferenceDataChangeAsync();
        RefreshSupplierItemRows();
        RefreshSupplierList();
        PlaySuccessAnimation("Товар добавлен");
        ShowAction($"Товар добавлен в каталог {supplier.Name}: {product.NameRu}. Назначьте каждой его единице тип: упаковка, штука, кг или другое.");
    }
#endif

    private async void RemoveSupplierItem_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDirectInventoryEdit()) return;
        if (SupplierItemList.SelectedItem is not SupplierItemRow row)
        {
            ShowAction("Товар не удален: выберите строку в списке поставщика.");
            return;
        }

        var index = supplierItems.FindIndex(x => x.Id == row.Item.Id);
        if (index < 0)
        {
            ShowAction("Товар не удален: запись уже отсутствует.");
            return;
        }

        // Removal is soft: the record stays with IsActive = false, so import rows no longer see
        // the product as linked to this supplier.
        supplierItems[index] = row.Item with { IsActive = false };
        AddAudit(AuditAction.Updated, "SupplierCatalogItem", row.Item.Id, new
        {
            Supplier = row.Supplier.Name,
            row.Item.ProductNameRu,
            Removed = true
        });

        await PersistReferenceDataChangeAsync();
        PlaySuccessAnimation("Товар удален");
        RefreshAll();
        ShowAction($"Товар удален из поставщика: {row.Supplier.Name} · {row.Item.ProductNameRu}.");
    }

    // Another copy stands in MainWindow.UnitsQuantitySupplierItemEdits.cs, the one built.
#if IXROTO_OTHER_VERSION
    private async void EditSupplierItem_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDirectInventoryEdit()) return;
        var selectedItems = GetSelectedSupplierItemRows(SupplierItemList);
        if (selectedItems.Count == 0)
        {
            ShowAction("Выберите один или несколько товаров для изменения в списке поставщика.");
            return;
        }

        // One selected row opens the single-item editor, and several open the bulk editor.
        if (selectedItems.Count == 1)
        {
            await EditSupplierItemAsync(selectedItems[0]);
            return;
        }

        await EditSupplierItemsAsync(selectedItems);
    }
#endif

    private async void SupplierInfo_Click(object sender, RoutedEventArgs e)
    {
        var supplier = SelectedSupplier();
        if (supplier is null)
        {
            ShowAction("Выберите поставщика для просмотра информации.");
            return;
        }
        await ShowSupplierDetailsAsync(supplier);
    }

    // Another copy stands in MainWindow.SupplierCard.cs (ShowSupplierDetailsAsync), the one built.
#if IXROTO_OTHER_VERSION
    private async Task ShowSupplierInfoAsync(Supplier supplier)
    {
        var payments = await localStore.ListSupplierPaymentsAsync(storeId, CancellationToken.None);
        var supplierRows = supplierItems.Where(x => x.SupplierId == supplier.Id).OrderBy(x => x.ProductNameRu).ToList();
        var balance = supplierRows.Sum(x => x.ReferencePrice.Amount);
        var history = SupplierHistoryFor(supplier, payments);
        var list = new ListView { ItemsSource = history, Height = 210 };
        var content = new StackPanel { Spacing = 10, Width = 680, Children = { new TextBlock { Text = supplier.Name, FontWeight = Microsoft.UI.Text.FontWeights.Bold, FontSize = 18 }, new TextBlock { Text = $"{balance:0.00} тенге · товаров: {supplierRows.Count}", Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["IxrotoTextSecondaryBrush"] }, list } };
        var dialog = new ContentDialog { XamlRoot = Content.XamlRoot, Title = "Информация о поставщике", CloseButtonText = "Закрыть", Content = content };
        await dialog.ShowAsync();
    }
#endif

    private IReadOnlyList<string> SupplierHistoryFor(Supplier supplier, IReadOnlyList<Ixroto.Domain.Finance.SupplierPayment> payments)
    {
        // Audit events match when their payload text contains the supplier id or the supplier
        // name, compared case-insensitively.
        var events = auditEvents
            .Where(x => x.PayloadJson.Contains(supplier.Id.ToString(), StringComparison.OrdinalIgnoreCase)
                     || x.PayloadJson.Contains(supplier.Name, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.OccurredAtUtc)
            .Take(30)
            .Select(audit => $"{audit.OccurredAtUtc.LocalDateTime:dd.MM.yyyy HH:mm} · {audit.Action} · {ShortJson(audit.PayloadJson)}");
        var paymentLines = payments.OrderByDescending(x => x.OccurredAtUtc).Take(20).Select(payment => $"{payment.OccurredAtUtc.LocalDateTime:dd.MM.yyyy HH:mm} · оплата/зачет · {payment.Amount.Amount:0.00} {payment.Amount.Currency} · {payment.Note ?? "без заметки"}");
        var result = events.Concat(paymentLines).OrderByDescending(x => x).ToList();
        // An empty history yields one placeholder line so the list never shows blank.
        return result.Count == 0 ? ["Истории пока нет."] : result;
    }

    private static string ShortJson(string value)
    {
        // Whitespace runs collapse to one space, and text longer than 220 characters is cut to 220
        // plus "..." so it fits one list line.
        value = Regex.Replace(value ?? string.Empty, @"\s+", " ");
        return value.Length <= 220 ? value : value[..220] + "...";
    }

    // Another copy stands in MainWindow.xaml.SupplierReturn.cs (CreateSupplierReturnAsync), the one built.
#if IXROTO_OTHER_VERSION
    private async Task ReturnToSupplierAsync(Supplier supplier)
    {
        var supplierRows = supplierItems.Where(x => x.SupplierId == supplier.Id).OrderBy(x => x.ProductNameRu).ToList();
        if (supplierRows.Count == 0) { ShowAction("У этого поставщика нет товаров для возврата."); return; }
        var list = new ListView { ItemsSource = supplierRows, Height = 260, SelectionMode = ListViewSelectionMode.None };
        var amount = new TextBox { Text = supplierRows.Sum(x => x.ReferencePrice.Amount).ToString("0.00"), Header = "Сумма возврата" };
        amount.GotFocus += (_, _) => SelectAll(amount);
        var content = new StackPanel { Spacing = 10, Width = 720, Children = { amount, list } };
        var dialog = new ContentDialog { XamlRoot = Content.XamlRoot, Title = "Возврат поставщику", PrimaryButtonText = "Сделать возврат", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Primary, Content = content };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        if (!TryParseMoney(amount.Text, out var money))
        {
            ShowAction("Возврат не сделан: сумма должна быть числом.");
            return;
        }
        foreach (var row in supplierRows)
        {
            var product = products.First(x => x.Id == row.ProductId);
            products = products.Select(x => x.Id == product.Id ? x with { StockOnHand = x.StockOnHand + 1 } : x).ToList();
        }
        AddAudit(AuditAction.Updated, "SupplierReturn", supplier.Id, new { Supplier = supplier.Name, money.Amount, money.Currency, Rows = supplierRows.Count });
        await PersistChangesAsync();
        RefreshAll();
        PlaySuccessAnimation("Возврат принят");
        ShowAction($"Возврат поставщику зарегистрирован: {supplier.Name}, {money.Amount:0.00} {money.Currency}.");
    }
#endif

    private async void ImportSupplierInvoice_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDirectInventoryEdit()) return;
        var supplier = SelectedSupplier() ?? await PickSupplierForInvoiceAsync();
        if (supplier is null)
        {
            ShowAction("Импорт накладной отменен: сначала выберите или добавьте поставщика.");
            return;
        }
        await RunSupplierImportAsync(SupplierImportMode.CatalogOnly, supplier);
    }

    private async void ImportIncomingPurchaseInvoice_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDirectInventoryEdit()) return;
        var supplier = await PickSupplierForInvoiceAsync();
        if (supplier is null)
        {
            ShowAction("Импорт поставки отменен: сначала выберите поставщика.");
            return;
        }
        await RunSupplierImportAsync(SupplierImportMode.IncomingSupply, supplier);
    }

    // Another copy stands in MainWindow.SupplierImportAttachments.cs (RunSupplierImportAsync), the one built.
#if IXROTO_OTHER_VERSION
    private async Task RunSupplierInvoiceImportAsync(Supplier supplier, SupplierImportMode mode)
    {
        SupplierImportResult statement;
        try
        {
            statement = await ImportSupplierInvoiceFilesAsync(mode);
        }
        catch (Exception ex)
        {
            ShowAction("Импорт накладной не выполнен: " + ex.Message);
            return;
        }
        if (statement.RequestedSelection)
        {
            if (statement.CanceledByUser)
                ShowAction("Выбор файлов отменен.");
            else if (statement.Rows.Count == 0)
                ShowAction("Файлы не выбраны.");
            return;
        }

        // Only the first row whose document split did not use the fallback is reported.
        var splitGroup = statement.Rows.FirstOrDefault(x => x.DocumentSplit is { UsedFallback: false });
        if (splitGroup?.DocumentSplit is not null)
            ShowAction($"{statement.SourceSummary}: распределение сработало по шаблону «{splitGroup.DocumentSplit.Fingerprint}» — использована {splitGroup.DocumentSplit.Level} стратегия.");

        var rows = statement.Rows;
        // Zero rows does not end the import; the review still opens so rows can be filled in by
        // hand.
        if (rows.Count == 0)
        {
            ShowAction($"{statement.SourceSummary}: строки товаров не найдены. Можно выбрать другую накладную или заполнить строки вручную.");
        }
        AnnotateSupplierImportRows(rows, supplier, mode);
        var plan = await ConfirmInvoiceAssignmentsAsync(rows);
        if (plan.Cancelled) return;
        // The confirmation step may replace the rows, so everything after this uses plan.Rows.
        rows = plan.Rows;
        if (plan.AiGoodsId is not null || plan.AiCategoryId is not null)
            TryRememberInvoiceDestinationDefaults(plan.AiGoodsId, plan.AiCategoryId);

        var knownCategories = knownCategoryNames();
        var model = new SupplierImportModel(this, supplier, mode, knownCategories, startCategory: ChooseStartCategoryForRows(rows));
        await model.ShowAsync(rows);
    }
#endif

    private void AnnotateSupplierImportRows(IEnumerable<ImportReviewRow> rows, Supplier supplier, SupplierImportMode mode)
    {
        // Materialising once lets both loops below walk the same row objects even if a lazy
        // sequence is passed in.
        var rowsList = rows as IReadOnlyList<ImportReviewRow> ?? rows.ToList();

        foreach (var row in rowsList)
        {
            row.SupplierName = supplier.Name;
            // Rows without a manufacturer take the supplier name.
            if (string.IsNullOrWhiteSpace(row.Manufacturer))
                row.Manufacturer = supplier.Name;
        }

        // Status matching runs before the per-row pass, which reads IsReady, MatchedProductId and
        // Status.
        inventoryImportService.RefreshRowStatuses(rowsList, products);
        foreach (var row in rowsList)
            RefreshSupplierImportRowState(row, supplier, mode, initializeDefault: true);
    }

    private void RefreshSupplierImportRowState(ImportReviewRow row, Supplier supplier, SupplierImportMode mode, bool initializeDefault)
    {
        // A row forced to create a new product never counts as linked, even when it matched an
        // existing product.
        var productId = row.ForceCreateNewProduct ? null : row.MatchedProductId;
        row.IsLinkedToSelectedSupplier = productId.HasValue
            && supplierItems.Any(item => item.SupplierId == supplier.Id && item.ProductId == productId.Value && item.IsActive);

        row.CanCommitAsIncomingSupply = row.IsReady && HasPositiveImportQuantity(row);

        // Defaults are set only when initializeDefault is true. Otherwise the current
        // ShouldAddToSupplierCatalog value is kept.
        if (initializeDefault)
        {
            row.ShouldAddToSupplierCatalog = row.IsLinkedToSelectedSupplier
                || (row.IsReady && (mode == SupplierImportMode.IncomingSupply || mode == SupplierImportMode.CatalogOnly));
        }

        // Нормализуем статус: уберём старый хвост про поставщика (если он был),
        // чтобы можно было показать актуальное состояние связи товара с поставщиком.
        var baseStatus = row.Status;
        // Cutting at the first " · поставщик:" keeps the status from gaining a new suffix on every
        // refresh. The base text must not itself contain this marker.
        const string supplierHint = " · поставщик:";
        var hintIndex = baseStatus.IndexOf(supplierHint, StringComparison.Ordinal);
        if (hintIndex >= 0)
            baseStatus = baseStatus[..hintIndex];

        var supplierState = row.IsLinkedToSelectedSupplier
            ? (row.ShouldAddToSupplierCatalog
                ? "прайс поставщика обновится"
                : "прайс поставщика не менять")
            : (row.ShouldAddToSupplierCatalog
                ? "добавить товар этому поставщику"
                : "не добавлять к поставщику");

        // In incoming-supply mode a row without a positive quantity shows this text instead of the
        // catalog choice.
        if (mode == SupplierImportMode.IncomingSupply && !HasPositiveImportQuantity(row))
            supplierState = "нет количества для поставки";

        row.Status = $"{baseStatus} · поставщик: {supplierState}";
    }

    private void SubmitNewProductToCatalog(string name, decimal referencePrice, int packSize, string manufacturer)
    {
        var normalizedName = name?.Trim();
        if (string.IsNullOrWhiteSpace(normalizedName) || !syncClient.IsAuthenticated) return;
        // Каждое имя уходит на сервер только один раз за сессию.
        if (!submittedCatalogNames.Add(CatalogNormalization.Normalize(normalizedName))) return;
        // A negative price is sent as 0, and the rest is rounded to 2 places with banker's
        // rounding (12.345 → 12.34). A pack size of 0 or less is sent as 1.
        _ = syncClient.SubmitCatalogAsync(
            normalizedName,
            referencePrice < 0m ? 0m : Math.Round(referencePrice, 2),
            packSize <= 0 ? 1 : packSize,
            manufacturer ?? string.Empty,
            CancellationToken.None);
    }

    private Product FindOrCreateProductFromSupplierItem(string name, string barcode, string measurementName, Money salePrice, string manufacturer)
    {
        // A non-blank barcode match or a case-insensitive name match reuses the product, and the
        // first match in the list wins.
        var existing = products.FirstOrDefault(product =>
            (!string.IsNullOrWhiteSpace(barcode) && string.Equals(product.Barcode, barcode, StringComparison.OrdinalIgnoreCase))
            || string.Equals(product.NameRu, name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) return AddOrUpdateProductMeasurement(existing, measurementName, salePrice);
        var productId = Guid.NewGuid();
        // A new product starts with a single sellable Piece unit with factor 1, priced at the sale
        // price.
        var product = new Product(productId, storeId, NextSupplierSku(), name, barcode, UnitKind.Piece, salePrice, false, string.Empty, manufacturer, ProductForm.Other, StorageCondition.Room, new[] { new ProductUnit(Guid.NewGuid(), productId, UnitKind.Piece, measurementName, 1m, true, salePrice) });
        products.Add(product);
        return product;
    }

    private Product AddOrUpdateProductMeasurement(Product product, string measurementName, Money salePrice, decimal factorToBase = 1m, bool isSellable = true)
    {
        // A blank unit name throws. ChooseMeasurementSlot also throws when no unit kind is free.
        if (string.IsNullOrWhiteSpace(measurementName)) throw new InvalidOperationException("Введите название единицы.");
        // A factor of zero or less is stored as 1.
        factorToBase = factorToBase <= 0m ? 1m : factorToBase;
        // Normalising first means slot choice starts from units that already sit in their
        // preferred kinds where a free or swappable kind allowed it.
        var normalizedProduct = NormalizeProductMeasurementSlots(product);
        var units = normalizedProduct.Units.ToList();
        var index = units.FindIndex(x => string.Equals(x.DisplayNameRu, measurementName, StringComparison.OrdinalIgnoreCase));
        // ChooseMeasurementSlot can change the Unit of another entry in this list to free a kind,
        // so it must run on the same list that is written back below.
        var unitKind = ChooseMeasurementSlot(units, index, measurementName, factorToBase);
        if (index >= 0) units[index] = units[index] with { Unit = unitKind, DisplayNameRu = measurementName.Trim(), FactorToBase = factorToBase, IsSellable = isSellable, Price = salePrice };
        else units.Add(new ProductUnit(Guid.NewGuid(), product.Id, unitKind, measurementName.Trim(), factorToBase, isSellable, salePrice));
        // BasePrice follows the first sellable unit, which need not be the unit just edited.
        var updated = product with { BasePrice = units.FirstOrDefault(x => x.IsSellable)?.Price ?? salePrice, Units = units };
        products = products.Select(x => x.Id == updated.Id ? updated : x).ToList();
        // Products are records replaced in the list, so the selection is re-pointed at the new
        // instance and its default sale unit is recomputed.
        if (selectedProduct?.Id == updated.Id)
        {
            selectedProduct = updated;
            selectedUnit = updated.Units.FirstOrDefault(x => x.IsSellable)?.Unit ?? updated.BaseUnit;
        }
        return updated;
    }

    /// <summary>
    /// Moves each unit to the kind its name suggests. If that kind is free, the unit takes it. If
    /// the holder of that kind itself prefers this unit's current kind, the two swap. Otherwise the
    /// unit stays put. Example: "коробка" on Piece and "штука" on Box swap, giving Box and Piece.
    /// </summary>
    private static Product NormalizeProductMeasurementSlots(Product product)
    {
        var units = product.Units.ToList();
        for (var i = 0; i < units.Count; i++)
        {
            var preferred = PreferredUnitSlot(units[i].DisplayNameRu, units[i].FactorToBase);
            if (units[i].Unit == preferred) continue;
            var otherIndex = FindUnitIndex(units, preferred, i);
            if (otherIndex < 0)
            {
                units[i] = units[i] with { Unit = preferred };
                continue;
            }

            if (PreferredUnitSlot(units[otherIndex].DisplayNameRu, units[otherIndex].FactorToBase) == units[i].Unit)
            {
                var oldUnit = units[i].Unit;
                units[otherIndex] = units[otherIndex] with { Unit = oldUnit };
                units[i] = units[i] with { Unit = preferred };
            }
        }

        return product with { Units = units };
    }

    /// <summary>
    /// Выбор типа единицы по названию: `коробка` -> Box, `блистер` -> Blister и т.п.
    /// Если этот тип уже занят другой единицей товара, пробуется свободный тип.
    /// Если свободных типов нет, возвращается понятная ошибка, чтобы не перетирать предыдущие единицы.
    /// </summary>
    private static UnitKind ChooseMeasurementSlot(List<ProductUnit> units, int existingIndex, string measurementName, decimal factorToBase)
    {
        var preferred = PreferredUnitSlot(measurementName, factorToBase);
        // An existing unit already on its preferred kind keeps it unchanged.
        if (existingIndex >= 0 && units[existingIndex].Unit == preferred) return preferred;
        var preferredOwner = FindUnitIndex(units, preferred, existingIndex);
        if (preferredOwner < 0) return preferred;

        // When an existing unit is edited, it takes the preferred kind only if the current holder
        // can move into this unit's old kind. Otherwise the unit keeps its old kind rather than
        // displacing anything.
        if (existingIndex >= 0)
        {
            var oldUnit = units[existingIndex].Unit;
            if (PreferredUnitSlot(units[preferredOwner].DisplayNameRu, units[preferredOwner].FactorToBase) == oldUnit)
            {
                units[preferredOwner] = units[preferredOwner] with { Unit = oldUnit };
                return preferred;
            }

            return oldUnit;
        }

        // When a new unit is added, the holder of the wanted kind is moved to its own preferred
        // kind, but only if that kind is free.
        var ownerPreferred = PreferredUnitSlot(units[preferredOwner].DisplayNameRu, units[preferredOwner].FactorToBase);
        if (ownerPreferred != preferred && FindUnitIndex(units, ownerPreferred, -1) < 0)
        {
            units[preferredOwner] = units[preferredOwner] with { Unit = ownerPreferred };
            return preferred;
        }

        // As a last resort the first free kind is used, trying the guessed kind before enum order.
        var used = units.Select(x => x.Unit).ToHashSet();
        if (TryChooseUnitSlot(measurementName, used, out var free)) return free;
        // Все типы единиц уже заняты — новую единицу добавить некуда.
        throw new InvalidOperationException("у товара уже заняты все типы единиц. Удалите ненужную единицу на складе и повторите.");
    }

    /// <summary>
    /// Returns the first index holding the kind, skipping exceptIndex, or -1 if none does. Passing
    /// -1 skips nothing.
    /// </summary>
    private static int FindUnitIndex(IReadOnlyList<ProductUnit> units, UnitKind unit, int exceptIndex = -1)
    {
        for (var i = 0; i < units.Count; i++)
        {
            if (i == exceptIndex) continue;
            if (units[i].Unit == unit) return i;
        }

        return -1;
    }

    /// <summary>
    /// The name takes precedence over the factor. An unrecognised name with factor 6 becomes Box,
    /// and with factor 1 it becomes Piece.
    /// </summary>
    private static UnitKind PreferredUnitSlot(string measurementName, decimal factorToBase)
    {
        var guessed = GuessUnitKind(measurementName);
        if (guessed != null) return guessed.Value;

        return factorToBase > 1m ? UnitKind.Box : UnitKind.Piece;
    }

    private static bool TryChooseUnitSlot(string measurementName, IReadOnlySet<UnitKind> used, out UnitKind unit)
    {
        var guessedKind = GuessUnitKind(measurementName);
        if (guessedKind != null && !used.Contains(guessedKind.Value))
        {
            unit = guessedKind.Value;
            return true;
        }

        foreach (var candidate in Enum.GetValues<UnitKind>())
        {
            if (used.Contains(candidate)) continue;
            unit = candidate;
            return true;
        }

        // Все типы заняты — вызывающий код сам решает, что сообщить пользователю.
        unit = UnitKind.Piece;
        return false;
    }

    /// <summary>
    /// Checks run in this order and the first match wins, so "упаковка таблеток" is Box, not
    /// Tablet. Matches are substrings, so "таб" or "мл" anywhere in the name count.
    /// </summary>
    private static UnitKind? GuessUnitKind(string measurementName)
    {
        var normalized = measurementName.Trim().ToLowerInvariant();

        var hasBox = normalized.Contains("box", StringComparison.Ordinal)
            || normalized.Contains("короб", StringComparison.Ordinal)
            || normalized.Contains("упак", StringComparison.Ordinal)
            || normalized.Contains("пач", StringComparison.Ordinal)
            || normalized.Contains("№", StringComparison.Ordinal)
            || normalized.Contains("қут", StringComparison.Ordinal)
            || normalized.Contains("кут", StringComparison.Ordinal);
        if (hasBox) return UnitKind.Box;

        if (normalized.Contains("blister", StringComparison.Ordinal) || normalized.Contains("блистер", StringComparison.Ordinal))
            return UnitKind.Blister;
        if (normalized.Contains("tablet", StringComparison.Ordinal) || normalized.Contains("таб", StringComparison.Ordinal)
            || normalized.Contains("ҳаб", StringComparison.Ordinal) || normalized.Contains("хаб", StringComparison.Ordinal))
            return UnitKind.Tablet;
        if (normalized.Contains("bottle", StringComparison.Ordinal) || normalized.Contains("флакон", StringComparison.Ordinal)
            || normalized.Contains("бут", StringComparison.Ordinal) || normalized.Contains("шиша", StringComparison.Ordinal))
            return UnitKind.Bottle;
        if (normalized.Contains("ml", StringComparison.Ordinal) || normalized.Contains("мл", StringComparison.Ordinal))
            return UnitKind.Ml;
        if (normalized.Contains("piece", StringComparison.Ordinal) || normalized.Contains("штук", StringComparison.Ordinal) || normalized.Contains("дона", StringComparison.Ordinal))
            return UnitKind.Piece;

        return null;
    }

}
