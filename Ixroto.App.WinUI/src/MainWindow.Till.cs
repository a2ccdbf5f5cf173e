using System.Globalization;
using System.Security.Cryptography;
using Ixroto.Domain;
using Ixroto.Domain.Finance;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;
using Ixroto.Domain.Security;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ixroto.App.WinUI;

/// <summary>
/// The till's members no file of the tree holds, written from their callers: the catalogue search
/// and scanner input, the cart (its stock is taken expiry first when a line goes in and put back
/// when it comes out), the owner withdrawal, returns against sold lines, the phone scanner bridge,
/// and the handlers the layout wires, pointed at the methods that do their jobs.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>The TCP port of the phone scanner bridge (the owner app's DefaultBridgePort).</summary>
    private const int ScannerBridgePort = 51337;

    private const int CatalogPageSize = 12;

    private readonly InventoryService inventoryService = new(new UnitConversionService());
    private readonly SaleService saleService = new();
    private int catalogPage;
    private string? selectedCategory;
    private bool checkoutInFlight;
    private List<CustomerDebtAccount> customerDebts = [];
    private List<SupplierPayable> supplierPayables = [];
    private DesktopScannerBridge? scannerBridge;

    private bool discountFeatureEnabled => posFeatures.DiscountEnabled;

    private bool returnFeatureEnabled => posFeatures.ReturnEnabled;

    private bool loanSalesEnabled => posFeatures.LoanSalesEnabled;

    // ---- Catalogue search and scanner ----

    private void ScanBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
        {
            catalogPage = 0;
            RefreshAll(sender.Text);
        }
    }

    private void ScanBox_QuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args) =>
        AddScannedOrSearched(args.QueryText);

    private void Search_Click(object sender, RoutedEventArgs e) => AddScannedOrSearched(ScanBox.Text);

    /// <summary>
    /// A keyboard-wedge scanner types the code and Enter into ScanBox, and the phone bridge hands on
    /// what the phone scanned: a product whose barcode or SKU is the text goes into the cart and the
    /// box is cleared; other text filters the catalogue.
    /// </summary>
    private void AddScannedOrSearched(string? text)
    {
        var query = (text ?? string.Empty).Trim();
        catalogPage = 0;
        if (query.Length == 0)
        {
            RefreshAll();
            return;
        }

        var product = FindProductByCode(query);
        if (product is not null)
        {
            ScanBox.Text = string.Empty;
            AddProductToCart(product, 1m);
            return;
        }

        RefreshAll(query);
        ShowAction(CatalogRows.Count == 0 ? $"Товар «{query}» не найден." : $"Найдено по запросу «{query}». Выберите товар в списке.");
    }

    private Product? FindProductByCode(string code) =>
        products.FirstOrDefault(p => string.Equals(p.Barcode?.Replace(" ", string.Empty), code.Replace(" ", string.Empty), StringComparison.OrdinalIgnoreCase))
        ?? products.FirstOrDefault(p => string.Equals(p.Sku, code, StringComparison.OrdinalIgnoreCase));

    private void CatalogList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CatalogList.SelectedItem is not ProductRow row)
        {
            return;
        }

        selectedProduct = row.Product;
        PosFavoriteButton.Tag = row.Product;
        CatalogList.SelectedItem = null;
        AddProductToCart(row.Product, 1m);
    }

    private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        selectedCategory = CategoryList.SelectedItem as string;
        catalogPage = 0;
        RefreshAll(ScanBox.Text);
    }

    private void CatalogPrevPage_Click(object sender, RoutedEventArgs e)
    {
        catalogPage = Math.Max(0, catalogPage - 1);
        RefreshAll(ScanBox.Text);
    }

    private void CatalogNextPage_Click(object sender, RoutedEventArgs e)
    {
        catalogPage++;
        RefreshAll(ScanBox.Text);
    }

    // ---- The cart ----

    /// <summary>
    /// Puts a quantity (in the product's base unit) on the receipt, a sale or an owner withdrawal.
    /// The stock is taken at once, earliest expiry first and never from an expired lot
    /// (InventoryService.DeductFifo); the movements wait under the line, and the checkout records
    /// them with the sale. A second scan of a product already sold on the receipt raises its line.
    /// </summary>
    private bool AddProductToCart(Product product, decimal quantity, SaleLineKind kind = SaleLineKind.Sale)
    {
        var existing = currentLines.FirstOrDefault(x => x.ProductId == product.Id && x.Kind == kind && x.Unit == product.BaseUnit);
        try
        {
            var reason = kind == SaleLineKind.OwnerWithdrawal ? InventoryMovementReason.OwnerWithdrawal : InventoryMovementReason.Sale;
            var deduction = inventoryService.DeductFifo(product, lots, product.BaseUnit, quantity, reason, null, currentUser.Id, DateTimeOffset.UtcNow, blockExpiredLots: true);
            lots = deduction.UpdatedLots.ToList();
            if (existing is null)
            {
                var line = new SaleLine(Guid.NewGuid(), product.Id, product.NameRu, product.BaseUnit, quantity, quantity, product.BasePrice, kind);
                currentLines.Add(line);
                currentLineMovements[line.Id] = deduction.Movements.ToList();
            }
            else
            {
                var index = currentLines.IndexOf(existing);
                currentLines[index] = existing with { Quantity = existing.Quantity + quantity, QuantityBase = existing.QuantityBase + quantity };
                currentLineMovements[existing.Id].AddRange(deduction.Movements);
            }
        }
        catch (IxrotoDomainException ex)
        {
            ShowAction($"«{product.NameRu}» не добавлен: {ex.Message}");
            return false;
        }

        RefreshAll(ScanBox.Text);
        ShowAction(kind == SaleLineKind.OwnerWithdrawal
            ? $"Изъятие владельцем: «{product.NameRu}» × {quantity:0.###}."
            : $"В чеке: «{product.NameRu}» × {quantity:0.###}.");
        return true;
    }

    /// <summary>
    /// Puts back the stock a cart line took (the latest movements first), for quantityBase of the
    /// line or all of it.
    /// </summary>
    private void PutBackCartStock(SaleLine line, decimal? quantityBase = null)
    {
        if (!currentLineMovements.TryGetValue(line.Id, out var movements))
        {
            return;
        }

        var rest = quantityBase ?? movements.Sum(x => -x.QuantityBase);
        for (var i = movements.Count - 1; i >= 0 && rest > 0m; i--)
        {
            var movement = movements[i];
            var back = Math.Min(rest, -movement.QuantityBase);
            var lotIndex = lots.FindIndex(x => x.Id == movement.LotId);
            if (lotIndex >= 0)
            {
                lots[lotIndex] = lots[lotIndex] with { QuantityBase = lots[lotIndex].QuantityBase + back };
            }

            rest -= back;
            if (back == -movement.QuantityBase)
            {
                movements.RemoveAt(i);
            }
            else
            {
                movements[i] = movement with { QuantityBase = movement.QuantityBase + back };
            }
        }
    }

    /// <summary>
    /// A return line put stock back when it came in (ApplyReturn); taking it off the receipt takes
    /// that stock out of its lots again.
    /// </summary>
    private void RemoveCartLine(SaleLine line)
    {
        if (line.Kind == SaleLineKind.Return)
        {
            foreach (var movement in currentLineMovements.GetValueOrDefault(line.Id) ?? [])
            {
                var lotIndex = lots.FindIndex(x => x.Id == movement.LotId);
                if (lotIndex >= 0)
                {
                    lots[lotIndex] = lots[lotIndex] with { QuantityBase = lots[lotIndex].QuantityBase - movement.QuantityBase };
                }
            }
        }
        else
        {
            PutBackCartStock(line);
        }

        currentLines.Remove(line);
        currentLineMovements.Remove(line.Id);
    }

    private SaleLine? SelectedCartLine => (cartList.SelectedItem as CartRow)?.Line ?? currentLines.LastOrDefault();

    private void CartRemove_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedCartLine is not { } line)
        {
            ShowAction("Чек пустой.");
            return;
        }

        RemoveCartLine(line);
        RefreshAll(ScanBox.Text);
        ShowAction($"«{line.ProductNameRu}» убран из чека.");
    }

    private void CartQtyPlus_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedCartLine is not { } line || line.Kind == SaleLineKind.Return)
        {
            ShowAction("Выберите строку продажи в чеке.");
            return;
        }

        if (products.FirstOrDefault(x => x.Id == line.ProductId) is { } product)
        {
            AddProductToCart(product, 1m, line.Kind);
        }
    }

    private void CartQtyMinus_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedCartLine is not { } line || line.Kind == SaleLineKind.Return)
        {
            ShowAction("Выберите строку продажи в чеке.");
            return;
        }

        if (line.Quantity <= 1m)
        {
            CartRemove_Click(sender, e);
            return;
        }

        PutBackCartStock(line, 1m);
        currentLines[currentLines.IndexOf(line)] = line with { Quantity = line.Quantity - 1m, QuantityBase = line.QuantityBase - 1m };
        RefreshAll(ScanBox.Text);
    }

    private void ClearCart_Click(object sender, RoutedEventArgs e)
    {
        ClearCart();
        ShowAction("Чек очищен.");
    }

    private void ClearCart()
    {
        foreach (var line in currentLines.ToList())
        {
            RemoveCartLine(line);
        }

        currentDiscount = null;
        currentCartAuditEvents.Clear();
        RefreshAll(ScanBox.Text);
    }

    private void NewReceipt_Click(object sender, RoutedEventArgs e)
    {
        ClearCart();
        ShowAction("Новый чек.");
        ScanBox.Focus(FocusState.Programmatic);
    }

    private void NewSale_Click(object sender, RoutedEventArgs e)
    {
        ShowSection("pos");
        NewReceipt_Click(sender, e);
    }

    /// <summary>The section navigation under its older name.</summary>
    private void ShowPanel(string key) => ShowSection(key);

    /// <summary>The unit of a receipt line as its product names it.</summary>
    private string SaleLineUnitDisplay(SaleLine line) =>
        products.FirstOrDefault(x => x.Id == line.ProductId) is { } product ? UnitDisplayName(product, line.Unit) : UnitLabel(line.Unit);

    private void SetCheckoutButtonsEnabled(bool enabled)
    {
        PosCheckoutButton.IsEnabled = enabled;
        HeaderCheckoutButton.IsEnabled = enabled;
    }

    // ---- Checkout ----

    private void Checkout_Click(object sender, RoutedEventArgs e) => CheckoutAsync();

    private void ApplyDiscount_Click(object sender, RoutedEventArgs e) => ManualDiscount_Click(sender, e);

    // ---- Finance, customers and debts ----

    public System.Collections.ObjectModel.ObservableCollection<CustomerRow> CustomerRows { get; } = [];

    private void AddFinanceEntry_Click(object sender, RoutedEventArgs e) => AddFinance_Click(sender, e);

    private void AddTransfer_Click(object sender, RoutedEventArgs e) => AddStockTransfer_Click(sender, e);

    private Task<SalePaymentPlan?> ShowSalePaymentDialogAsync(decimal totalDue) => AskSalePaymentPlanAsync(totalDue);

    /// <summary>
    /// The payment dialog's choice as a plan: mode 0 pays the whole total, 1 pays nothing now (all on
    /// credit), 2 pays the typed amount and leaves the rest as debt. A debt needs the debtor's name or
    /// phone; a known customer fills them in.
    /// </summary>
    private bool TryParseSalePaymentPlan(int mode, string paidText, Guid? customerId, string debtorName, string debtorPhone, decimal totalDue, out SalePaymentPlan? plan, out string error)
    {
        plan = null;
        error = string.Empty;
        var paid = mode switch
        {
            0 => totalDue,
            1 => 0m,
            _ => TryParseDecimalInput(paidText, out var typed) ? typed : -1m
        };
        if (paid < 0m || paid > totalDue)
        {
            error = $"Введите сумму оплаты от 0 до {totalDue:0.00} TJS.";
            return false;
        }

        var customer = customers.FirstOrDefault(x => x.Id == customerId);
        var name = string.IsNullOrWhiteSpace(debtorName) ? customer?.Name ?? string.Empty : debtorName.Trim();
        var phone = string.IsNullOrWhiteSpace(debtorPhone) ? customer?.Phone : debtorPhone.Trim();
        var remaining = decimal.Round(totalDue - paid, 2);
        if (remaining > 0m && string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(phone))
        {
            error = "Для продажи в долг нужно указать имя или телефон должника.";
            return false;
        }

        plan = new SalePaymentPlan(Money.Somoni(decimal.Round(paid, 2)), Money.Somoni(remaining), customerId,
            string.IsNullOrWhiteSpace(name) ? phone : name, string.IsNullOrWhiteSpace(phone) ? null : phone);
        return true;
    }

    /// <summary>
    /// Before the receipt is paid, each return line is checked against what its sold line still
    /// has to return in the saved sales (another till may have returned it meanwhile).
    /// </summary>
    private async Task<bool> ValidateReturnCartBeforeCheckoutAsync()
    {
        var returns = currentLines.Where(x => x.Kind == SaleLineKind.Return).ToList();
        if (returns.Count == 0)
        {
            return true;
        }

        var saved = await localStore.ListSalesAsync(storeId);
        foreach (var group in returns.GroupBy(x => x.SourceSaleLineId))
        {
            var source = saved.SelectMany(x => x.Lines).FirstOrDefault(x => x.Id == group.Key);
            var wanted = group.Sum(x => x.Quantity);
            if (source is null || RefundableRemaining(source) < wanted)
            {
                ShowAction($"Возврат «{group.First().ProductNameRu}» не проведён: по исходной продаже доступно к возврату {(source is null ? 0m : RefundableRemaining(source)):0.###}.");
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Goods sold at the till leave from the sales floor. The floor stock is what was moved there
    /// less what was sold (SalesFloorQuantity); where a sale took more than the floor held (stock
    /// still counted in the warehouse), the difference is recorded as moved to the floor, so the
    /// warehouse and floor figures stay true after the sale.
    /// </summary>
    private async Task EnsureReturnedStockOnSalesFloorAsync(IReadOnlyList<SaleLine> soldLines)
    {
        foreach (var productId in soldLines.Select(x => x.ProductId).Distinct())
        {
            var shortfall = NetSold(productId) - MovedToSalesFloor(productId);
            if (shortfall <= 0m)
            {
                continue;
            }

            var now = DateTimeOffset.UtcNow;
            var name = products.FirstOrDefault(x => x.Id == productId)?.NameRu ?? soldLines.First(x => x.ProductId == productId).ProductNameRu;
            await MoveToSalesFloorAsync(productId, name, shortfall, Ixroto.Domain.Network.TransferStatus.Accepted, now);
        }
    }

    // ---- Owner withdrawal ----

    /// <summary>
    /// The owner takes goods without paying: the line goes on the receipt at no charge, its stock is
    /// taken like a sale's, and the checkout records it with an OwnerWithdrawal movement.
    /// </summary>
    private async void OwnerWithdrawal_Click(object sender, RoutedEventArgs e)
    {
        if (!posFeatures.OwnerWithdrawalEnabled)
        {
            ShowAction("Изъятие владельцем скрыто в настройках администратора.");
            return;
        }

        if (!currentUser.Role.Can(Permission.OwnerWithdrawal))
        {
            ShowAction("Изъятие владельцем недоступно для этой роли.");
            return;
        }

        var choices = products.Where(x => TotalStock(x.Id) > 0m).OrderBy(x => x.NameRu).ToList();
        if (choices.Count == 0)
        {
            ShowAction("Нет товаров с остатком.");
            return;
        }

        var list = new ListView { ItemsSource = choices, DisplayMemberPath = nameof(Product.NameRu), Height = 300, SelectedItem = selectedProduct is { } current && choices.Contains(current) ? current : choices[0] };
        var quantityBox = new TextBox { Header = "Количество (баз. ед.)", Text = "1" };
        var dialog = new ContentDialog
        {
            Title = "Изъятие владельцем",
            Content = new StackPanel { Spacing = 10, Width = 420, Children = { list, quantityBox } },
            PrimaryButtonText = "В чек",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || list.SelectedItem is not Product product)
        {
            return;
        }

        if (!TryParseDecimalInput(quantityBox.Text, out var quantity) || quantity <= 0m)
        {
            ShowAction("Изъятие не выполнено: количество должно быть больше нуля.");
            return;
        }

        if (AddProductToCart(product, quantity, SaleLineKind.OwnerWithdrawal))
        {
            currentCartAuditEvents.Add(AddAudit(AuditAction.OwnerWithdrawal, nameof(Product), product.Id, new { product.NameRu, Quantity = quantity }));
        }
    }

    // ---- Returns ----

    /// <summary>The sales panel's receipts, newest first (the receipt a return is made from).</summary>
    private void RefreshSalesHistoryRows()
    {
        var selectedId = (SalesHistoryList.SelectedItem as SaleSummaryRow)?.Sale.Id;
        SalesHistoryRows.Clear();
        foreach (var sale in completedSales.OrderByDescending(x => x.CompletedAtUtc).Take(200))
        {
            SalesHistoryRows.Add(new SaleSummaryRow(sale));
        }

        SalesHistoryList.SelectedItem = SalesHistoryRows.FirstOrDefault(x => x.Sale.Id == selectedId);
    }

    private void ReturnSelected_Click(object sender, RoutedEventArgs e) => ReturnCurrentReceiptRows(e);

    private async void ReturnFromHistory_Click(object sender, RoutedEventArgs e) => await ReturnFromHistoryAsync();

    private Task<decimal?> ShowReturnQuantityDialogAsync(SaleHistoryRow row) => AskRefundQuantityAsync(row);

    /// <summary>What of a sold line can still be returned.</summary>
    private static decimal RefundableRemaining(SaleLine line) =>
        line.Kind == SaleLineKind.Return ? 0m : Math.Max(0m, line.Quantity - line.RefundedQuantity);

    /// <summary>
    /// The latest sold line of the product that can still take back the quantity.
    /// </summary>
    private static SaleLine? FindRefundableSourceLine(IEnumerable<SaleTransaction> sales, Guid productId, decimal quantity) =>
        sales.OrderByDescending(x => x.CompletedAtUtc)
            .SelectMany(x => x.Lines)
            .FirstOrDefault(x => x.ProductId == productId && x.Kind == SaleLineKind.Sale && RefundableRemaining(x) >= quantity);

    /// <summary>
    /// The goods of a return line go back into stock, into the product's most recently received lot:
    /// a positive Return movement naming the lot, and the in-memory lot rises at once.
    /// </summary>
    private List<InventoryMovement> ApplyReturn(Product product, SaleLine line)
    {
        var lot = lots.Where(x => x.ProductId == product.Id).OrderByDescending(x => x.ReceivedAtUtc).FirstOrDefault()
            ?? throw new IxrotoDomainException($"У товара «{product.NameRu}» нет партии, в которую можно вернуть товар.");
        lots[lots.IndexOf(lot)] = lot with { QuantityBase = lot.QuantityBase + line.QuantityBase };
        return [new InventoryMovement(Guid.NewGuid(), storeId, product.Id, lot.Id, line.QuantityBase, InventoryMovementReason.Return, null, currentUser.Id, DateTimeOffset.UtcNow, "Customer return")];
    }

    /// <summary>
    /// Puts a return of a sold line on the receipt (at the price it was sold for) and its goods back
    /// into stock. Refused when the line has less left to return than asked; the checkout records
    /// the return against the sold line.
    /// </summary>
    private bool AddReturnFromHistory(SaleTransaction sale, SaleLine sold, decimal quantity)
    {
        var inCart = currentLines.Where(x => x.Kind == SaleLineKind.Return && x.SourceSaleLineId == sold.Id).Sum(x => x.Quantity);
        var available = RefundableRemaining(sold) - inCart;
        quantity = Math.Min(quantity, available);
        if (quantity <= 0m)
        {
            ShowAction($"«{sold.ProductNameRu}»: возвращать больше нечего.");
            return false;
        }

        var factor = sold.Quantity == 0m ? 1m : sold.QuantityBase / sold.Quantity;
        var line = new SaleLine(Guid.NewGuid(), sold.ProductId, sold.ProductNameRu, sold.Unit, quantity, quantity * factor, sold.UnitPrice, SaleLineKind.Return)
        {
            SourceSaleLineId = sold.Id
        };
        var movements = new List<InventoryMovement>();
        if (products.FirstOrDefault(x => x.Id == sold.ProductId) is { } product)
        {
            try
            {
                movements = ApplyReturn(product, line);
            }
            catch (IxrotoDomainException ex)
            {
                ShowAction($"Возврат «{sold.ProductNameRu}»: {ex.Message}");
                return false;
            }
        }

        currentLines.Add(line);
        currentLineMovements[line.Id] = movements;
        currentCartAuditEvents.Add(AddAudit(AuditAction.ReturnCreated, nameof(SaleLine), line.Id, new { SaleId = sale.Id, SourceSaleLineId = sold.Id, Quantity = quantity }));
        RefreshAll(ScanBox.Text);
        ShowAction($"Возврат «{sold.ProductNameRu}» × {quantity:0.###} добавлен в чек.");
        return true;
    }

    // ---- Phone as scanner and phone sale ----

    /// <summary>
    /// Starts the phone bridge on this PC: TCP 51337 for scans and sales, UDP 51338 for the phone's
    /// search. Its pairing code stays the same across starts (kept beside the local database).
    /// </summary>
    private void StartScannerBridge()
    {
        if (scannerBridge is not null)
        {
            return;
        }

        var tokenPath = Path.Combine(Path.GetDirectoryName(localDbPath)!, "scanner-token.txt");
        var token = File.Exists(tokenPath) ? File.ReadAllText(tokenPath).Trim() : string.Empty;
        if (token.Length == 0)
        {
            token = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);
            File.WriteAllText(tokenPath, token);
        }

        scannerBridge = DesktopScannerBridge.Start(
            ScannerBridgePort,
            token,
            barcode => DispatcherQueue.TryEnqueue(() => AddScannedOrSearched(barcode)),
            sale =>
            {
                var done = new TaskCompletionSource<PhoneSaleAck>();
                if (!DispatcherQueue.TryEnqueue(async () =>
                    {
                        try
                        {
                            done.SetResult(await ApplyPhoneSaleAsync(sale));
                        }
                        catch (Exception ex)
                        {
                            done.SetException(ex);
                        }
                    }))
                {
                    done.SetResult(PhoneSaleAck.Failed);
                }

                return done.Task;
            });
        Closed += async (_, _) => await scannerBridge.DisposeAsync();
    }

    private async void PairPhoneScanner_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            StartScannerBridge();
            await ScannerPairingDialog.ShowAsync(Content.XamlRoot, scannerBridge!);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowAction("Сканер телефона не запущен: " + ex.Message);
        }
    }

    /// <summary>The factor of a phone sale line's unit to the product's base unit.</summary>
    private static decimal UnitFactorToBase(Product product, UnitKind unit) =>
        unit == product.BaseUnit ? 1m : product.Units.FirstOrDefault(x => x.Unit == unit)?.FactorToBase ?? 1m;

    /// <summary>
    /// The unit a phone line names (its display name or kind), else the product's base unit.
    /// </summary>
    private static UnitKind ResolvePhoneSaleUnit(Product product, PhoneSaleLineDto line)
    {
        var name = line.UnitName?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            return product.BaseUnit;
        }

        return product.Units.FirstOrDefault(x => string.Equals(x.DisplayNameRu, name, StringComparison.OrdinalIgnoreCase))?.Unit
            ?? (Enum.TryParse<UnitKind>(name, true, out var kind) ? kind : product.BaseUnit);
    }

    /// <summary>
    /// A phone sale paid "Debt:name|phone" is a sale on credit: the unpaid rest of its total becomes
    /// the named customer's debt, as at the till.
    /// </summary>
    private async Task RecordPhoneDebtAsync(PhoneSaleDto sale, SaleTransaction transaction)
    {
        var debtor = sale.PaymentMethod["Debt:".Length..].Split('|', 2);
        var name = debtor[0].Trim();
        var phone = debtor.Length > 1 && !string.IsNullOrWhiteSpace(debtor[1]) ? debtor[1].Trim() : null;
        var total = Math.Max(0m, transaction.Total.Amount);
        var paid = Math.Min(total, Math.Max(0m, transaction.Paid.Amount));
        if (total - paid <= 0m)
        {
            return;
        }

        var customer = customers.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase) || (phone is not null && x.Phone == phone));
        var debt = new CustomerDebtAccount(Guid.NewGuid(), storeId, transaction.Id, customer?.Id, name.Length > 0 ? name : phone ?? "Покупатель", phone,
            Money.Somoni(total), Money.Somoni(paid), Money.Somoni(total - paid), DateTimeOffset.UtcNow, null, currentUser.Id);
        await operationalStore.UpsertCustomerDebtAsync(debt);
        customerDebts.Add(debt);
    }
}
