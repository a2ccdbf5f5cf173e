using Ixroto.Application.Importing;
using Ixroto.Domain;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Price of the first sellable unit. If no unit is sellable, the base price is used, and a null
    /// product gives 0, so callers never get null.
    /// </summary>
    private static decimal PrimarySellPrice(Ixroto.Domain.Inventory.Product? product) =>
        product?.Units.FirstOrDefault(x => x.IsSellable)?.Price.Amount ?? product?.BasePrice.Amount ?? 0m;

    /// <summary>
    /// Returns a new product and leaves the given one unchanged. It works on a copy of Units and
    /// keeps BasePrice equal to the new sale price.
    /// </summary>
    private static Ixroto.Domain.Inventory.Product UpdatePrimarySellPrice(Ixroto.Domain.Inventory.Product product, Ixroto.Domain.Money salePrice)
    {
        var units = product.Units.ToList();
        var sellableIndex = units.FindIndex(x => x.IsSellable);
        if (sellableIndex >= 0)
        {
            units[sellableIndex] = units[sellableIndex] with { Price = salePrice };
        }
        else
        {
            // If no unit is sellable, one is added on the base unit with factor 1, so
            // PrimarySellPrice then returns the new price.
            units.Add(new Ixroto.Domain.Inventory.ProductUnit(
                Guid.NewGuid(),
                product.Id,
                product.BaseUnit,
                UnitLabel(product.BaseUnit),
                1m,
                true,
                salePrice));
        }

        return product with { BasePrice = salePrice, Units = units };
    }

    /// <summary>
    /// Tries SUP-NNNN from the product count plus one upward, checking uniqueness
    /// case-insensitively. With 42 products the first try is SUP-0043.
    /// </summary>
    private string NextSupplierSku()
    {
        for (var number = products.Count + 1; number < products.Count + 10_000; number++)
        {
            var sku = $"SUP-{number:0000}";
            if (products.All(x => !string.Equals(x.Sku, sku, StringComparison.OrdinalIgnoreCase)))
            {
                return sku;
            }
        }

        // Reached only after 9,999 candidates are all taken.
        return $"SUP-{Guid.NewGuid():N}".Substring(0, 12).ToUpperInvariant();
    }

    // Another copy stands in MainWindow.IncomingInvoice.cs (RunInvoice), the one built.
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// Picks a supplier and builds the order rows. It saves a payable only when the computed total
    /// is above zero.
    /// </summary>
    private async void CreatePurchaseInvoice_Click(object sender, RoutedEventArgs e)
    {
        var supplier = await ShowSupplierPickerDialogAsync();
        if (supplier is null)
        {
            return;
        }

        var outcome = default(ImportReviewOutcome);
        // The incoming-supply check is required only if a completed sale carries the key "IDEMPO-"
        // plus this supplier's id.
        var requiresSupplierSupply = completedSales.Any(x => string.Equals(x.IdempotencyKey, "IDEMPO-" + supplier.Id, StringComparison.OrdinalIgnoreCase));
        // There are at most two passes. The second pass never enforces the requirement and always
        // leaves the loop.
        for (var pass = 0; pass < 2; pass++)
        {
            outcome = await ShowImportReviewDialogAsync(
                [],
                [],
                supplier,
                requireIncomingSupply: requiresSupplierSupply && pass == 0);
            // Empty rows mean the dialog was abandoned, and nothing is saved.
            if (outcome.Rows.Count == 0)
            {
                return;
            }

            var missingNeededQuantity = pass == 0 && requiresSupplierSupply
                ? outcome.Rows.Any(row =>
                {
                    var product = products.FirstOrDefault(x => x.Id == row.TargetProductId);
                    if (product is null)
                    {
                        return false;
                    }

                    // Sales from the last 30 days. The end bound is tomorrow so that sales made
                    // today are counted.
                    var productSalesBase = ProductSales(product.Id, DateTimeOffset.Now.AddDays(-30), DateTimeOffset.Now.AddDays(1));
                    var requiredStockBase = Ixroto.Domain.Analytics.ReorderPlanner.SuggestedOrderBase(product, productSalesBase);
                    // A row fails only if it is not marked as not needed and orders less than the
                    // suggested reorder quantity.
                    return !row.NoNeedForProduct && row.OrderQuantityBase < requiredStockBase;
                })
                : false;

            if (!missingNeededQuantity)
            {
                break;
            }

            StatusLine.Text = "Каждый товар, который клиент ожидает от этого поставщика, должен быть в приходе или отмечен как не нужно";
        }

        var payable = new Ixroto.Domain.Finance.SupplierPayable(
            Guid.NewGuid(),
            Guid.NewGuid(),
            outcome.Rows.Sum(x =>
            {
                var catalog = supplierItems.FirstOrDefault(item => item.SupplierId == supplier.Id && item.ProductId == x.TargetProductId);
                // Cost per row is the price times the quantity divided by the purchase quantity.
                // The price comes from the supplier catalog, or falls back to the POS price.
                // Example: 120 × 24 / 12 = 240. Max(1, …) keeps a zero purchase quantity from
                // dividing by zero.
                return (catalog?.PurchasePrice.Amount ?? PrimarySellPrice(products.FirstOrDefault(product => product.Id == x.TargetProductId))) * x.OrderQuantityBase / Math.Max(1m, (products.FirstOrDefault(product => product.Id == x.TargetProductId) ?? outcome.Rows[0].TargetProduct).PurchaseQuantity);
            }),
            0m,
            DateTimeOffset.UtcNow);
        if (payable.OriginalAmount.Amount > 0m)
        {
            // The payable is built with 0 paid, so this call stores only the payable and records
            // no payment.
            await PersistSupplierPayableWithInitialPaymentAsync(
                payable,
                supplier,
                $"Оплата при заказе от поставщика: {supplier.Name}");
        }

        StatusLine.Text = $"Заказ закупки от {supplier.Name} создан: {outcome.Rows.Count} поз. {(payable.OriginalAmount.Amount > 0 ? "Оплата записана" : "Сумма не указана")}";
    }
#endif

    // Another version of the supplier choice and payment dialog of an invoice (MainWindow.PurchaseComparisonExport.cs and
    // MainWindow.SupplierCard.cs each hold one); the built purchase invoice asks in MainWindow.IncomingInvoice.cs (RunInvoice).
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// Returns null on cancel or when nothing is selected; callers treat null as stop. With no
    /// suppliers at all, it goes straight to creating one.
    /// </summary>
    private async Task<Ixroto.Domain.Inventory.Supplier?> ShowSupplierPickerDialogAsync()
    {
        const string CreateSupplierOption = "+ Новый поставщик";
        if (suppliers.Count == 0)
        {
            return await CreateOrEditSupplierAsync();
        }

        var dialog = ContentDialogHost.Create();
        dialog.Width = 560;
        dialog.Title = "Поставщик закупки";
        dialog.PrimaryButtonText = "Дальше";
        dialog.SecondaryButtonText = "Новый";
        dialog.CloseButtonText = "Отмена";
        dialog.DefaultButton = ContentDialogButton.Primary;

        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            Text = "Сначала выберите поставщика, затем отсканируйте товары из накладной. IXROTO откроет звуковой сканер EAN.",
            Foreground = Brush("MutedBrush"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        });

        var supplierList = new ListView
        {
            Height = 240,
            SelectionMode = ListViewSelectionMode.Single,
        };
        foreach (var supplier in suppliers.OrderBy(x => x.Name))
        {
            supplierList.Items.Add(new ListViewItem
            {
                Tag = supplier,
                Content = $"{supplier.Name} · {supplierItems.Count(item => item.SupplierId == supplier.Id && item.IsActive)} карт. · {supplierItems.Where(item => item.SupplierId == supplier.Id && item.IsActive).Sum(item => item.PurchasePrice.Amount):0.00} TJS",
            });
        }

        panel.Children.Add(supplierList);
        dialog.Content = panel;

        var choice = await DialogRoot.ShowDialogAsync(dialog);
        if (choice == ContentDialogResult.Secondary)
        {
            return await CreateOrEditSupplierAsync();
        }

        if (choice == ContentDialogResult.Primary)
        {
            return supplierList.SelectedItem is ListViewItem { Tag: Ixroto.Domain.Inventory.Supplier supplier }
                ? supplier
                : null;
        }

        return null;
    }
#endif

    // Another version of the supplier choice and payment dialog of an invoice (MainWindow.PurchaseComparisonExport.cs and
    // MainWindow.SupplierCard.cs each hold one); the built purchase invoice asks in MainWindow.IncomingInvoice.cs (RunInvoice).
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// Returns null when cancelled or when the upfront payment exceeds the total; in that case the
    /// caller saves no payable.
    /// </summary>
    private async Task<Ixroto.Domain.Finance.SupplierPayable?> ShowSupplierInvoicePaymentStateDialogAsync(Ixroto.Domain.Inventory.Supplier supplier, Ixroto.Domain.Money invoiceTotal)
    {
        // Pay-on-call suppliers skip the dialog. They get nothing paid and a far-future due date,
        // so the invoice never becomes overdue.
        if (supplier.PaymentType == Ixroto.Domain.Inventory.SupplierPaymentType.PaymentOnCall)
        {
            return new Ixroto.Domain.Finance.SupplierPayable(
                Guid.NewGuid(),
                Guid.NewGuid(),
                invoiceTotal,
                0m,
                DateTimeOffset.UtcNow,
                new DateOnly(2999, 12, 31));
        }

        var paidAmount = 0m;
        // MaximumCreditDays has three cases: 0 gives no due date, null gives 30 days, and n gives
        // today plus n days.
        var dueDate = supplier.MaximumCreditDays == 0
            ? default(DateOnly?)
            : DateOnly.FromDateTime(DateTime.Today.AddDays(supplier.MaximumCreditDays.GetValueOrDefault(30)));

        var createPayAndCreditDialog = ContentDialogHost.Create();
        createPayAndCreditDialog.Title = "Оформление накладной";
        createPayAndCreditDialog.CloseButtonText = "Отмена";
        createPayAndCreditDialog.PrimaryButtonText = "Создать накладную";
        createPayAndCreditDialog.SecondaryButtonText = "Создать и начать оплату";
        createPayAndCreditDialog.DefaultButton = ContentDialogButton.Primary;

        var panel = new StackPanel { Spacing = 8 };
        // The box starts at the full total, so "create and start payment" without edits pays the
        // whole invoice.
        var paymentInput = new NumberBox
        {
            Header = $"Сумма накладной ({supplier.DefaultCurrency.Code})",
            PlaceholderText = "0.00",
            Value = (double)invoiceTotal.Amount,
            Minimum = 0,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            MinWidth = 120,
        };
        AutomationProperties.SetName(paymentInput, "Сумма накладной");
        panel.Children.Add(paymentInput);
        panel.Children.Add(new TextBlock
        {
            Text = "Можно указать сумму для частичной оплаты сразу.",
            Foreground = Brush("MutedBrush"),
            FontSize = 12,
        });
        createPayAndCreditDialog.Content = panel;

        var result = await DialogRoot.ShowDialogAsync(createPayAndCreditDialog);
        if (result == ContentDialogResult.None)
        {
            return null;
        }

        // An empty box gives NaN. NaN or a negative value counts as 0.
        paidAmount = double.IsNaN(paymentInput.Value) || paymentInput.Value < 0 ? 0m : (decimal)paymentInput.Value;
        if (result == ContentDialogResult.Primary)
        {
            // "Create invoice" ignores the entered amount and records nothing as paid.
            paidAmount = 0m;
        }
        else if (paidAmount > invoiceTotal.Amount)
        {
            StatusLine.Text = $"Нельзя оплатить сразу больше суммы накладной ({invoiceTotal.Amount:0.00} TJS)";
            return null;
        }

        return new Ixroto.Domain.Finance.SupplierPayable(
            Guid.NewGuid(),
            Guid.NewGuid(),
            invoiceTotal,
            paidAmount,
            DateTimeOffset.UtcNow,
            dueDate);
    }
#endif

    /// <summary>
    /// The payable is always stored as fully unpaid. Any initial payment is then added as a
    /// separate payment plus a finance outflow, so it is counted once, in the payments.
    /// </summary>
    private async Task PersistSupplierPayableWithInitialPaymentAsync(Ixroto.Domain.Finance.SupplierPayable payable, Ixroto.Domain.Inventory.Supplier supplier, string? note)
    {
        var initialPaid = payable.PaidAmount;
        var normalizedPayable = payable with
        {
            PaidAmount = Ixroto.Domain.Money.Zero(payable.OriginalAmount.Currency),
            RemainingAmount = payable.OriginalAmount,
            Status = Ixroto.Domain.Finance.InvoicePaymentStatus.Unpaid,
        };

        // The payable is written before the payment that refers to its invoice id.
        await operationalStore.UpsertSupplierPayableAsync(normalizedPayable, CancellationToken.None);
        // No payment or finance entry is written for zero.
        if (initialPaid.Amount <= 0)
        {
            return;
        }

        var payment = new Ixroto.Domain.Finance.SupplierPayment(
            Guid.NewGuid(),
            storeId,
            supplier.Id,
            payable.PurchaseInvoiceId,
            initialPaid,
            DateTimeOffset.UtcNow,
            currentUser.Id,
            note);

        await operationalStore.AddSupplierPaymentAsync(payment, CancellationToken.None);
        // The finance entry uses the payment's own timestamp so the two records line up.
        await operationalStore.AddFinanceEntryAsync(new Ixroto.Domain.Finance.FinanceEntry(
            Guid.NewGuid(),
            storeId,
            Ixroto.Domain.Finance.FinanceEntryKind.Outcome,
            $"Оплата поставщику: {supplier.Name}",
            initialPaid,
            note,
            payment.OccurredAtUtc,
            currentUser.Id), CancellationToken.None);
    }

    // Another copy stands in MainWindow.CheckoutAndComparison.cs (OpenComparison_Click), the one built.
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// Offers only the top six sellers of the last 30 days, and needs at least two of them.
    /// </summary>
    private async void CompareProducts_Click(object sender, RoutedEventArgs e)
    {
        var bestSellersPreview = await ProductInsightsHost.TopSellingProductsAsync(days: 30, limit: 6);
        if (bestSellersPreview.Count < 2)
        {
            StatusLine.Text = "Для сравнения нужно хотя бы два товара с продажами";
            return;
        }

        var defaultFirstId = bestSellersPreview[0].ProductId;
        var defaultSecondId = bestSellersPreview[1].ProductId;

        var choiceDialog = ContentDialogHost.Create();
        choiceDialog.Width = 620;
        choiceDialog.Title = "Выберите товары для сравнения";
        choiceDialog.PrimaryButtonText = "Сравнить";
        choiceDialog.CloseButtonText = "Отмена";
        choiceDialog.DefaultButton = ContentDialogButton.Primary;

        var selectionRoot = new StackPanel { Spacing = 10 };
        selectionRoot.Children.Add(new TextBlock
        {
            Text = "Выберите два товара. Отчет покажет продажи, остаток, срок, цены и маржу.",
            Foreground = Brush("MutedBrush"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        });

        var firstSelector = new ComboBox
        {
            Header = "Товар 1",
            SelectedValuePath = nameof(ListViewItem.Tag),
        };
        var secondSelector = new ComboBox
        {
            Header = "Товар 2",
            SelectedValuePath = nameof(ListViewItem.Tag),
        };

        for (var index = 0; index < bestSellersPreview.Count; index++)
        {
            var productStat = bestSellersPreview[index];
            var label = $"{productStat.ProductName} · продано {productStat.SoldQuantityBase:0.###} · {productStat.Revenue.Amount:0.00} TJS";
            firstSelector.Items.Add(new ListViewItem { Content = label, Tag = productStat.ProductId });
            secondSelector.Items.Add(new ListViewItem { Content = label, Tag = productStat.ProductId });
        }

        var firstIndex = bestSellersPreview.FindIndex(x => x.ProductId == defaultFirstId);
        var secondIndex = bestSellersPreview.FindIndex(x => x.ProductId == defaultSecondId);
        firstSelector.SelectedIndex = firstIndex >= 0 ? firstIndex : 0;
        secondSelector.SelectedIndex = secondIndex >= 0 ? secondIndex : Math.Min(1, bestSellersPreview.Count - 1);
        selectionRoot.Children.Add(firstSelector);
        selectionRoot.Children.Add(secondSelector);
        choiceDialog.Content = selectionRoot;

        var pickResult = await DialogRoot.ShowDialogAsync(choiceDialog);
        if (pickResult != ContentDialogResult.Primary)
        {
            return;
        }

        // Both picks must be set, non-empty and different.
        if (firstSelector.SelectedItem is not ListViewItem { Tag: Guid firstProductId }
            || secondSelector.SelectedItem is not ListViewItem { Tag: Guid secondProductId }
            || firstProductId == Guid.Empty
            || secondProductId == Guid.Empty
            || firstProductId == secondProductId)
        {
            StatusLine.Text = "Выберите два разных товара для сравнения";
            return;
        }

        var first = products.FirstOrDefault(x => x.Id == firstProductId);
        var second = products.FirstOrDefault(x => x.Id == secondProductId);
        // A product can appear in sales statistics but be missing from the loaded products list.
        if (first is null || second is null)
        {
            StatusLine.Text = "Для сравнения нужно два товара в аналитике";
            return;
        }

        FillProductComparison(first, second);
        ReportHeader.Text = "Сравнение товаров";
        StatusLine.Text = $"Сравнение готово: {first.NameRu} ↔ {second.NameRu}";
    }
#endif

    /// <summary>
    /// Clears earlier rows first, because the export reads CompareMetricRows as they are.
    /// </summary>
    private void FillProductComparison(Ixroto.Domain.Inventory.Product first, Ixroto.Domain.Inventory.Product second)
    {
        CompareRows.Clear();
        CompareMetricRows.Clear();
        // Counts all completed sales, not only the 30 days used for the picker.
        var firstSold = ProductSoldQuantity(first.Id);
        var secondSold = ProductSoldQuantity(second.Id);
        // Stock is the sum over every lot of the product.
        var firstStock = lots.Where(x => x.ProductId == first.Id).Sum(x => x.QuantityBase);
        var secondStock = lots.Where(x => x.ProductId == second.Id).Sum(x => x.QuantityBase);
        var firstExpiry = NextExpiration(first.Id);
        var secondExpiry = NextExpiration(second.Id);
        var firstPurchase = ReferencePurchasePrice(first.Id);
        var secondPurchase = ReferencePurchasePrice(second.Id);
        var firstSell = PrimarySellPrice(first);
        var secondSell = PrimarySellPrice(second);
        // Margin is the POS price minus the reference purchase price, and it can be negative.
        var firstMargin = firstSell - firstPurchase;
        var secondMargin = secondSell - secondPurchase;
        var firstExpiryDays = ExpiryDays(firstExpiry);
        var secondExpiryDays = ExpiryDays(secondExpiry);
        var firstSupplier = BestSupplierName(first.Id);
        var secondSupplier = BestSupplierName(second.Id);

        ComparisonTitleText.Text = $"{first.NameRu} / {second.NameRu}";
        ComparisonSummaryText.Text = $"Лучше по продажам: {BetterHigher(first.NameRu, second.NameRu, firstSold, secondSold)}. "
            + $"Лучше по марже: {BetterHigher(first.NameRu, second.NameRu, firstMargin, secondMargin)}. "
            + $"Дешевле закупка: {BetterLower(first.NameRu, second.NameRu, firstPurchase, secondPurchase)}.";
        CompareRows.Add($"{first.NameRu} ↔ {second.NameRu}");
        CompareRows.Add($"Срок годности: {DisplayExpiry(firstExpiry)} / {DisplayExpiry(secondExpiry)} · лучше: {BetterLater(first.NameRu, second.NameRu, firstExpiry, secondExpiry)}");
        CompareRows.Add($"Скорость продаж: {firstSold:0.###} / {secondSold:0.###} · лучше: {BetterHigher(first.NameRu, second.NameRu, firstSold, secondSold)}");
        CompareRows.Add($"Остаток: {firstStock:0.###} / {secondStock:0.###} · меньше заморожено: {BetterLower(first.NameRu, second.NameRu, firstStock, secondStock)}");
        CompareRows.Add($"Закупочная цена: {firstPurchase:0.00} / {secondPurchase:0.00} · дешевле: {BetterLower(first.NameRu, second.NameRu, firstPurchase, secondPurchase)}");
        CompareRows.Add($"Мин. цена в POS: {firstSell:0.00} / {secondSell:0.00}");
        CompareRows.Add($"Маржа по справочной цене: {firstMargin:0.00} / {secondMargin:0.00} · лучше: {BetterHigher(first.NameRu, second.NameRu, firstMargin, secondMargin)}");
        AddComparisonMetric(first, second, "Срок годности", DisplayExpiry(firstExpiry), DisplayExpiry(secondExpiry), firstExpiryDays, secondExpiryDays,
            BetterLater(first.NameRu, second.NameRu, firstExpiry, secondExpiry), "Позже срок обычно безопаснее для новой закупки.");
        AddComparisonMetric(first, second, "Скорость продаж", $"{firstSold:0.###}", $"{secondSold:0.###}", firstSold, secondSold,
            BetterHigher(first.NameRu, second.NameRu, firstSold, secondSold), "Больше продаж означает быстрее оборот денег.");
        AddComparisonMetric(first, second, "Остаток", $"{firstStock:0.###}", $"{secondStock:0.###}", firstStock, secondStock,
            BetterLower(first.NameRu, second.NameRu, firstStock, secondStock), "Меньший остаток означает меньше замороженного товара.");
        AddComparisonMetric(first, second, "Закупочная цена", $"{firstPurchase:0.00} TJS", $"{secondPurchase:0.00} TJS", firstPurchase, secondPurchase,
            BetterLower(first.NameRu, second.NameRu, firstPurchase, secondPurchase), $"Поставщики: {firstSupplier} / {secondSupplier}.");
        AddComparisonMetric(first, second, "Цена POS", $"{firstSell:0.00} TJS", $"{secondSell:0.00} TJS", firstSell, secondSell,
            BetterHigher(first.NameRu, second.NameRu, firstSell, secondSell), "Показывает текущую цену продажи в кассе.");
        AddComparisonMetric(first, second, "Маржа", $"{firstMargin:0.00} TJS", $"{secondMargin:0.00} TJS", firstMargin, secondMargin,
            BetterHigher(first.NameRu, second.NameRu, firstMargin, secondMargin), "Разница между POS ценой и справочной закупочной ценой.");
    }

    /// <summary>
    /// Only product lines count; other line kinds on a sale are skipped.
    /// </summary>
    private decimal ProductSoldQuantity(Guid productId) =>
        completedSales.SelectMany(x => x.Lines).Where(x => x.ProductId == productId && x.Kind == Ixroto.Domain.SaleLineKind.Product).Sum(x => x.Quantity);

    /// <summary>
    /// Days until the nearest expiry, clamped at 0. With no lot it is also 0. Example: expiry in 10
    /// days gives 10, and an expired lot gives 0.
    /// </summary>
    private static decimal ExpiryDays(DateOnly? expiry) =>
        expiry is null ? decimal.Zero : Math.Max(0, expiry.Value.DayNumber - DateOnly.FromDateTime(DateTime.Today).DayNumber);

    private string BestSupplierName(Guid productId)
    {
        // Picks the cheapest active catalog item. "поставщик" is shown when that supplier is not
        // loaded.
        var supplierItem = supplierItems
            .Where(x => x.ProductId == productId && x.IsActive)
            .OrderBy(x => x.PurchasePrice.Amount)
            .FirstOrDefault();
        return supplierItem is null
            ? "нет поставщика"
            : suppliers.FirstOrDefault(x => x.Id == supplierItem.SupplierId)?.Name ?? "поставщик";
    }

    /// <summary>
    /// Names longer than 18 characters keep 17 characters plus an ellipsis, so the result is 18
    /// characters wide.
    /// </summary>
    private static string ShortProductName(string name) =>
        name.Length <= 18 ? name : name[..17] + "…";

    private static string DisplayExpiry(DateOnly? value) =>
        value?.ToString("dd.MM.yyyy") ?? "нет партии";

    /// <summary>
    /// Equal values give "равно" rather than picking either name.
    /// </summary>
    private static string BetterHigher(string firstName, string secondName, decimal first, decimal second) =>
        first == second ? "равно" : first > second ? firstName : secondName;

    private static string BetterLower(string firstName, string secondName, decimal first, decimal second) =>
        first == second ? "равно" : first < second ? firstName : secondName;

    /// <summary>
    /// A missing date means no lot and loses to any real date. Two missing dates count as equal.
    /// </summary>
    private static string BetterLater(string firstName, string secondName, DateOnly? first, DateOnly? second)
    {
        if (first == second)
        {
            return "равно";
        }

        if (first is null)
        {
            return secondName;
        }

        if (second is null)
        {
            return firstName;
        }

        return first > second ? firstName : secondName;
    }

    private static string? NullIfWhiteSpace(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Whitespace-only imported values keep the existing field. Other values are trimmed.
    /// </summary>
    private static string DefaultIfEmpty(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    private async void ExportPdfReport_Click(object sender, RoutedEventArgs e)
    {
        var file = await PickReportSaveFileAsync("PDF отчет", ".pdf", "PDF document");
        if (file is null)
        {
            return;
        }

        var rows = BuildReportExportRows();
        await File.WriteAllBytesAsync(file.Path, BuildPdfReport(rows));
        PlaySuccessAnimation("PDF отчет готов");
        ShowAction("PDF отчет сохранен: " + file.Name + ".");
    }

    private async void ExportExcelReport_Click(object sender, RoutedEventArgs e)
    {
        var file = await PickReportSaveFileAsync("Excel отчет", ".xlsx", "Excel workbook");
        if (file is null)
        {
            return;
        }

        await WriteExcelReportAsync(file, BuildReportExportRows());
        PlaySuccessAnimation("Excel отчет готов");
        ShowAction("Excel отчет сохранен: " + file.Name + ".");
    }

    /// <summary>
    /// Returns null if the user cancels. WinUI 3 desktop pickers need the window handle before they
    /// are shown.
    /// </summary>
    private async Task<StorageFile?> PickReportSaveFileAsync(string title, string @extension, string typeName)
    {
        var picker = new FileSavePicker();
        picker.FileTypeChoices.Add(typeName, [extension]);
        picker.SuggestedFileName = "ixroto-report" + extension;
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        return await picker.PickSaveFileAsync();
    }

    private List<ReportExportRow> BuildReportExportRows()
    {
        // The first row is always a date stamp, so the export is never empty.
        var rows = new List<ReportExportRow>
        {
            new("Информация", "Дата", DateTimeOffset.Now.ToString("dd.MM.yyyy HH:mm"), "IXROTO"),
        };

        rows.AddRange(ReportRows.Select(row => new ReportExportRow("Отчеты", row, string.Empty, string.Empty)));
        rows.AddRange(MonthlySalesRows.Select(row => new ReportExportRow("Продажи по месяцам", row.Label, row.ValueText, row.DetailText)));
        rows.AddRange(ProductSalesRows.Select(row => new ReportExportRow("Лучшие товары", row.Label, row.ValueText, row.DetailText)));
        rows.AddRange(SupplierSalesRows.Select(row => new ReportExportRow("Поставщики", row.Label, row.ValueText, row.DetailText)));
        rows.AddRange(ExpiryRiskRows.Select(row => new ReportExportRow("Сроки годности", row.Label, row.ValueText, row.DetailText)));
        // Present only after a comparison has been run.
        rows.AddRange(CompareMetricRows.Select(row => new ReportExportRow(
            "Сравнение",
            row.Metric,
            $"{row.FirstLabel}: {row.FirstValue}; {row.SecondLabel}: {row.SecondValue}",
            row.WinnerText + ". " + row.Recommendation)));
        return rows;
    }

    private static async Task WriteExcelReportAsync(StorageFile file, IReadOnlyList<ReportExportRow> rows)
    {
        using var stream = await file.OpenStreamForWriteAsync();
        // Truncates the file so a shorter report leaves none of an earlier, longer file's bytes
        // behind.
        stream.SetLength(0);

        WriteExcelReport(stream, rows);
    }

    // Another copy stands in MainWindow.FileImportGrayFrames.cs (ImportInventoryFromFile), the one built.
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// The supplier is chosen before the file because the payable and catalog items are tied to it.
    /// </summary>
    private async void CsvImport_Click(object sender, RoutedEventArgs e)
    {
        var supplier = await ShowSupplierPickerDialogAsync();
        if (supplier is null)
        {
            return;
        }

        var picker = new FileOpenPicker();
        picker.FileTypeFilter.Add(".xlsx");
        picker.FileTypeFilter.Add(".csv");
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));

        var file = await picker.PickSingleFileAsync();
        if (file is null)
        {
            return;
        }

        using var stream = await file.OpenReadAsync();
        using var reader = new StreamReader(stream.AsStreamForRead());
        var text = await reader.ReadToEndAsync();
        var parseResult = InventoryImportParser.ParseFile(
            file.Name,
            text,
            products.Select(x => new ImportProductInput(x.Id, x.Sku, x.NameRu, x.NameEn, x.Barcode)),
            e => DetectColumnMappingAsync(e).GetAwaiter().GetResult());

        var mappingChoice = await ShowImportColumnMappingDialogAsync(parseResult);
        if (mappingChoice is null)
        {
            StatusLine.Text = "Выбор колонок отменен";
            return;
        }

        // Records compare by value, so an unchanged mapping skips both the reparse and the save.
        // The save is not awaited.
        if (mappingChoice != parseResult.Mapping)
        {
            parseResult = InventoryImportParser.ReparseWithMapping(parseResult, mappingChoice);
            _ = SaveImportColumnMappingAsync(mappingChoice);
        }

        var review = await ShowImportReviewDialogAsync(parseResult.Rows, parseResult.Warnings, supplier);
        // "Back" restarts the whole flow, including the supplier choice.
        if (review.BackRequested)
        {
            await stream.FlushAsync();
            CsvImport_Click(sender, e);
            return;
        }

        var rows = review.Rows;
        if (rows.Count == 0)
        {
            return;
        }

        var previousLots = await operationalStore.ListLotsAsync(CancellationToken.None);
        var changedProductIds = new HashSet<Guid>();
        var createdLots = 0;
        var updatedProducts = 0;
        var renamedProducts = 0;
        foreach (var row in rows)
        {
            // The import's name always replaces the product name. Empty brand, pack or country
            // keep the old values.
            var product = row.TargetProduct with
            {
                NameRu = row.SuggestedProduct.NameRu,
                Brand = DefaultIfEmpty(row.SuggestedProduct.Brand, row.TargetProduct.Brand),
                PurchasePrice = new Money(row.PurchasePriceTjs, Currency.Tjs),
                BasePrice = new Money(row.SalePriceTjs, Currency.Tjs),
                PackText = DefaultIfEmpty(row.SuggestedProduct.PackText, row.TargetProduct.PackText),
                CountryOfOrigin = DefaultIfEmpty(row.SuggestedProduct.CountryOfOrigin, row.TargetProduct.CountryOfOrigin),
            };

            if (!string.Equals(product.NameRu, row.TargetProduct.NameRu, StringComparison.OrdinalIgnoreCase))
            {
                renamedProducts++;
            }

            // Minimum price is the per-unit purchase cost raised by the store margin rule.
            // Example: 120 for a pack of 12 at 25% gives 10 × 1.25 = 12.50.
            var purchasePerUnit = row.PurchasePriceTjs / product.PurchaseQuantity;
            var minimumSellingPricePerUnit = purchasePerUnit * (1 + (product.PricingRule?.MinimumMarginPercent ?? 0) / 100m);
            // Checked only for rows that actually receive stock.
            if (row.OrderQuantityBase > 0 && row.SalePriceTjs < minimumSellingPricePerUnit)
            {
                var allowToRaisePrice = await ShowQuickConfirmDialogAsync(
                    "Цена ниже допустимой маржи",
                    $"{product.NameRu}: цена {row.SalePriceTjs:0.00} TJS. Для этого закупочного варианта минимум без маржи: {minimumSellingPricePerUnit:0.00} TJS.\n\n"
                    + $"Это значит, что после закупки {row.PurchasePriceTjs:0.00} TJS вы не закроете заоригинальную наценку по правилу магазина.\n"
                    + "Проверьте закупочную цену часто. Возможно, поставщик изменил цену, и нужно поднять продажу или обновить закупочную цену.\n\n"
                    + $"Поднять цену продажи до {minimumSellingPricePerUnit:0.00} TJS прямо сейчас?");
                if (allowToRaisePrice)
                {
                    var updatedSalePrice = new Money(minimumSellingPricePerUnit, Currency.Tjs);
                    product = UpdatePrimarySellPrice(product, updatedSalePrice);
                    var index = products.FindIndex(x => x.Id == product.Id);
                    if (index >= 0)
                    {
                        products[index] = product;
                    }

                    // The POS price choices are rebuilt only if this product is the one currently
                    // selected there.
                    if (PosSalePrice.SelectedItem is ListViewItem posItem && posItem.Tag is Guid posTag && posTag == product.Id)
                    {
                        RefreshPosPriceChoices();
                    }

                    ShowAction($"Цена {product.NameRu} повышена до {updatedSalePrice.Amount:0.00} TJS.");
                }
            }

            await operationalStore.UpsertProductAsync(product, CancellationToken.None);
            // Remove then add also moves the product to the end of the list.
            products.RemoveAll(x => x.Id == product.Id);
            products.Add(product);
            updatedProducts++;
            // The catalog key is the barcode, or the SKU when there is none. The unit code is used
            // as both code and name.
            await operationalStore.UpsertSupplierCatalogItemAsync(
                new Ixroto.Domain.Inventory.SupplierCatalogItem(Guid.NewGuid(), storeId, supplier.Id, product.Id, product.Barcode ?? product.Sku, new UnitOfMeasure(row.PurchaseUnitCode, row.PurchaseUnitCode), 1, new Money(row.PurchasePriceTjs, Currency.Tjs)),
                CancellationToken.None);
            if (row.OrderQuantityBase > 0)
            {
                // A new lot starts with the remaining quantity equal to the received quantity.
                var lot = new Ixroto.Domain.Inventory.InventoryLot(Guid.NewGuid(), product.Id, storeId, row.BatchNumber, row.ExpirationDate, row.ProducedDate, row.OrderQuantityBase, row.OrderQuantityBase, new Money(row.PurchasePriceTjs, Currency.Tjs), Received: DateTimeOffset.Now);
                await operationalStore.AddLotAsync(lot, CancellationToken.None);
                lots.Add(lot);
                createdLots++;
            }

            changedProductIds.Add(product.Id);
        }

        var createdPayable = false;
        // Max(1, …) keeps a zero purchase quantity from dividing by zero.
        var totalOrderCost = rows.Sum(x => x.PurchasePriceTjs * x.OrderQuantityBase / Math.Max(1, x.TargetProduct.PurchaseQuantity));
        if (totalOrderCost > 0)
        {
            var paymentState = await ShowSupplierInvoicePaymentStateDialogAsync(supplier, new Money(totalOrderCost, Currency.Tjs));
            // Products, catalog items and lots are already stored here. Cancelling skips only the
            // payable and the status update.
            if (paymentState is null)
            {
                return;
            }

            await PersistSupplierPayableWithInitialPaymentAsync(
                paymentState,
                supplier,
                $"Оплата по накладной поставщика: {supplier.Name}");
            createdPayable = true;
        }

        // List<T> raises no change events, so the source is detached and reattached to force a
        // reload.
        ProductList.ItemsSource = null;
        ProductList.ItemsSource = products;
        PrintLabelProductPicker.ItemsSource = products;
        var outcomeText = createdLots > 0
            ? (createdPayable ? " · оформлена накладная + создана оплата на случай заказа" : $"· оформлена накладная на {supplier.Name}")
            : (createdPayable ? " · оформлена накладная + создана оплата на случай заказа" : "");
        // The limits grow with the data size. Example: 5 rows and 100 earlier lots give limits of
        // 117 and 121. The refresh is not awaited.
        _ = RefreshInventoryThresholdAlertsAsync(
            productLimit: Math.Max(10, rows.Count + previousLots.Count + 12),
            lotLimit: Math.Max(80, rows.Count + previousLots.Count + 16));

        var animation = createdLots > 0 && createdPayable ? "Повторный импорт готов" : "Помеченный импорт готов";
        PlaySuccessAnimation(animation);
        ShowAction(animation);

        StatusLine.Text = $"Создана накладная: обновлено {updatedProducts} товаров, новых партий {createdLots}, реименовано {renamedProducts}{outcomeText}.";
    }
#endif

    // Another copy stands in MainWindow.ImportMappingReview.cs (ConfirmColumnMappingIfNeededAsync), the one built.
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// Returns null when cancelled. With no raw data it returns the detected mapping without
    /// asking.
    /// </summary>
    private async Task<Ixroto.Application.Importing.DetectedColumnMap?> ShowImportColumnMappingDialogAsync(Ixroto.Application.Importing.InventoryImportParseResult parseResult)
    {
        if (parseResult.RawRows.Count == 0 || parseResult.RawRows[0].Count == 0)
        {
            return parseResult.Mapping;
        }

        var dialog = ContentDialogHost.Create();
        dialog.Title = "Выбор колонок накладной";
        dialog.CloseButtonText = "Отмена";
        dialog.PrimaryButtonText = "Далее";
        dialog.DefaultButton = ContentDialogButton.Primary;

        var grid = new Grid
        {
            Height = 500,
            MinWidth = 680,
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                new RowDefinition { Height = GridLength.Auto },
            },
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(0) },
            },
        };

        var hint = new TextBlock
        {
            Text = parseResult.HasTemplateHeader
                ? "Выберите колонки перед импортом. Заголовок уже технический, поэтому проверьте строки и выберите правильные поля."
                : "Создайте из первых строк, что они представляют и приложение автоматически создаст накладную.",
            Foreground = Brush("MutedBrush"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
        };
        Grid.SetColumnSpan(hint, 4);
        grid.Children.Add(hint);

        var preview = new ListView
        {
            Height = 230,
            Margin = new Thickness(0, 0, 0, 10),
            SelectionMode = ListViewSelectionMode.None,
        };

        // The preview shows up to 5 rows and 8 columns. Values over 22 characters are cut to 20
        // plus an ellipsis.
        var previewItems = parseResult.RawRows.Take(Math.Min(5, parseResult.RawRows.Count)).Select(row => string.Join("  |  ", row.Take(8).Select(value => value.Length > 22 ? value[..20] + "…" : value))).ToList();
        foreach (var row in previewItems)
        {
            preview.Items.Add(row);
        }

        if (previewItems.Count == 0)
        {
            Grid.SetColumnSpan(preview, 4);
            Grid.SetRow(preview, 1);
            grid.Children.Add(preview);
            grid.RowDefinitions[1].Height = GridLength.Auto;
        }

        // Choices come from the first row's width, so columns past it cannot be picked.
        var columnPickers = Enumerable.Range(0, parseResult.RawRows[0].Count)
            .Select(index => $"Колонка {index + 1}")
            .ToList();

        var mapping = parseResult.Mapping;
        var fields = new[]
        {
            (Label: "Штрихкод / EAN", Value: mapping.BarcodeIndex),
            (Label: "Наименование товара", Value: mapping.ProductNameRuIndex),
            (Label: "Название (EN)", Value: mapping.ProductNameEnIndex),
            (Label: "Кол-во закупки", Value: mapping.QuantityUnitsIndex),
            (Label: "Ед. закупки", Value: mapping.PurchaseUnitIndex),
            (Label: "Цена закупки (TJS)", Value: mapping.PurchasePriceTjsIndex),
            (Label: "Цена закупки (RUB)", Value: mapping.PurchasePriceRubIndex),
            (Label: "Цена закупки (USD)", Value: mapping.PurchasePriceUsdIndex),
            (Label: "Цена продажи (TJS)", Value: mapping.SalePriceTjsIndex),
            (Label: "Цена продажи (RUB)", Value: mapping.SalePriceRubIndex),
            (Label: "Цена продажи (USD)", Value: mapping.SalePriceUsdIndex),
            (Label: "Срок годности до", Value: mapping.ExpirationIndex),
            (Label: "Номер партии", Value: mapping.BatchNumberIndex),
            (Label: "Дата изготовления", Value: mapping.ProducedDateIndex),
            (Label: "Бренд", Value: mapping.BrandIndex),
            (Label: "Фасовка / LHT", Value: mapping.PackTextIndex),
            (Label: "Страна производства", Value: mapping.CountryOfOriginIndex),
        };

        // Two fields per grid row, below the hint in row 0. Example: field 5 puts its label at row
        // 3, column 2 and its picker at column 3.
        for (var i = 0; i < fields.Length; i++)
        {
            var rowNumber = i / 2;
            var columnStart = (i % 2) * 2;
            AddImportField(grid, new TextBlock { Text = fields[i].Label, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold }, rowNumber + 1, columnStart);

            var picker = new ComboBox
            {
                ItemsSource = columnPickers,
                SelectedIndex = fields[i].Value is { } value && value >= 0 && value < columnPickers.Count
                    ? value
                    : -1,
                MinWidth = 220,
            };
            AddImportField(grid, picker, rowNumber + 1, columnStart + 1);
        }

        var note = new TextBlock
        {
            Text = "Можно не выбирать неизвестные поля. Если колонки выбраны неверно, файл откроется снова и можно выбрать еще раз.",
            Foreground = Brush("MutedBrush"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetColumnSpan(note, 2);
        Grid.SetRow(note, 9);
        grid.Children.Add(note);

        dialog.Content = grid;
        var result = await DialogRoot.ShowDialogAsync(dialog);
        if (result == ContentDialogResult.None)
        {
            StatusLine.Text = "Выбор колонок отменен до проверки накладной";
            return null;
        }

        if (result == ContentDialogResult.Secondary)
        {
            return parseResult.Mapping;
        }

        int? NextIndex(int index)
        {
            var row = index / 2;
            var column = index % 2;
            var fieldIndex = row * 2 + column;
            if (fieldIndex >= fields.Length)
            {
                return null;
            }

            // Finds the picker at the same cell the loop placed it in. No selection gives null,
            // meaning the field is not mapped.
            var control = (grid.Children.OfType<FrameworkElement>().FirstOrDefault(item => Grid.GetRow(item) == row + 1 && Grid.GetColumn(item) == (column * 2) + 1) as ComboBox)?.SelectedIndex;
            return control.HasValue && control.Value >= 0 ? control.Value : null;
        }

        var updated = parseResult.Mapping with
        {
            BarcodeIndex = NextIndex(0),
            ProductNameRuIndex = NextIndex(1),
            ProductNameEnIndex = NextIndex(2),
            QuantityUnitsIndex = NextIndex(3),
            PurchaseUnitIndex = NextIndex(4),
            PurchasePriceTjsIndex = NextIndex(5),
            PurchasePriceRubIndex = NextIndex(6),
            PurchasePriceUsdIndex = NextIndex(7),
            SalePriceTjsIndex = NextIndex(8),
            SalePriceRubIndex = NextIndex(9),
            SalePriceUsdIndex = NextIndex(10),
            ExpirationIndex = NextIndex(11),
            BatchNumberIndex = NextIndex(12),
            ProducedDateIndex = NextIndex(13),
            BrandIndex = NextIndex(14),
            PackTextIndex = NextIndex(15),
            CountryOfOriginIndex = NextIndex(16),
        };

        return updated;
    }
#endif

    private static void AddImportField(Microsoft.UI.Xaml.Controls.Grid grid, Microsoft.UI.Xaml.FrameworkElement element, int row, int column)
    {
        // Row and column are set before the element is added to the grid.
        Microsoft.UI.Xaml.Controls.Grid.SetRow(element, row);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }
}
