using System.Collections.ObjectModel;
using System.Collections;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Network;
using Ixroto.Domain.Sales;
using Ixroto.Domain.Security;
using Ixroto.Domain.Finance;
using DomainAuditAction = Ixroto.Domain.AuditAction;
using DomainModels = Ixroto.Domain;
using Ixroto.Licensing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI;
using WinRT.Interop;
using Windows.UI;
using Microsoft.Win32;
using Microsoft.UI.Xaml.Media.Imaging;
using QRCoder;
using LibVLCSharp.Shared;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    // Another copy stands in MainWindow.CheckoutClipboard.cs (CheckoutAsync), the one built.
#if IXROTO_OTHER_VERSION
    private async void Checkout_Click(object sender, RoutedEventArgs e)
    {
        // Защита от двойного клика / одновременного запуска двух оплат.
        // Кнопки оплаты блокируются на всё время обработки.
        if (checkoutInFlight)
        {
            return;
        }

        if (currentLines.Count == 0)
        {
            ShowAction("Оплата не выполнена: чек пустой.");
            return;
        }

        checkoutInFlight = true;
        SetCheckoutButtonsEnabled(false);
        try
        {
            try
            {
                if (!await ValidateReturnCartBeforeCheckoutAsync())
                {
                    return;
                }

                // The sum starts from zero TJS and adds every cart line. Line totals can be
                // negative, so gross can go below zero. The empty-cart check above guarantees at
                // least one line.
                var gross = currentLines.Aggregate(DomainModels.Money.Zero("TJS"), (sum, line) => sum.AddOrSubtract(line.LineTotal));

                // Защита от ошибки кассира: скидка не может превысить сумму чека.
                // Если текущая скидка больше суммы чека — ограничиваем её суммой чека.
                var clampedDiscount = currentDiscount is not null && gross.Amount > 0m
                    ? currentDiscount with { Amount = Math.Min(currentDiscount.Amount, gross.Amount) }
                    : null;
                var discountAmount = clampedDiscount?.Amount ?? 0m;
                // This never goes below zero. For example, gross 120 with a discount of 150 is
                // capped to 120, so the amount due is 0. A negative gross from return lines also
                // gives a due amount of 0.
                var netDue = Math.Max(0m, gross.Amount - discountAmount);

                SalePaymentPlan? paymentPlan;
                if (loanSalesEnabled)
                {
                    // A null plan means the cashier cancelled the dialog. Nothing has been saved
                    // at that point, and the finally block re-enables the payment buttons.
                    paymentPlan = await ShowSalePaymentDialogAsync(netDue);

                    if (paymentPlan is null)
                    {
                        ShowAction("Оплата отменена.");
                        return;
                    }
                }
                else
                {
                    // When loan sales are off, the whole net amount counts as paid now, so the
                    // remaining debt is zero and no debtor account is created.
                    paymentPlan = SalePaymentPlan.Paid(DomainModels.Money.Somoni(netDue));
                }

                var transaction = saleService.Checkout(
                    storeId,
                    currentUser.Id,
                    sessionId,
                    currentLines.ToList(),
                    clampedDiscount,
                    paymentPlan.PaidNow,
                    DateTimeOffset.UtcNow,
                    allowDebt: paymentPlan.RemainingDebt.Amount > 0m);
                // These lines are taken from the saved transaction before the cart is cleared.
                // After the sale is journaled, they decide whether the journal is reloaded and the
                // returned stock is moved back to the sales floor.
                var linesUsingExistingReturnStock = transaction!.Lines
                    .Where(reference => reference.ReferenceType == InventoryReferenceTypes.Sale &&
                                       reference.ReferenceId is not null)
                    .ToList();
                // Stock movements are built only for lines that don't point at an earlier sale. A
                // product that tracks serial numbers gets one movement per serial, each with
                // quantity 1 and that serial's purchase price. Any other product gets one movement
                // carrying the line quantity.
                var movements = currentLines
                    .Where(line => line.ReferenceType != InventoryReferenceTypes.Sale)
                    .SelectMany(line => line.Product.TracksSerialNumbers
                        ? line.SerialNumbers.Select(serial => InventoryMovement.Create(
                            Guid.NewGuid(),
                            storeId,
                            line.Product.Id,
                            InventoryMovementType.Sale,
                            1,
                            DateTimeOffset.UtcNow,
                            line.ReferenceType,
                            transaction.Id,
                            currentUser.Id).WithSerial(serial.Id, serial.PurchasePrice))
                        : (IEnumerable<InventoryMovement>)
                        [
                            InventoryMovement.Create(
                                Guid.NewGuid(),
                                storeId,
                                line.Product.Id,
                                InventoryMovementType.Sale,
                                line.Quantity,
                                DateTimeOffset.UtcNow,
                                line.ReferenceType,
                                transaction.Id,
                                currentUser.Id)
                        ])
                    .Select(movement => movement with { UnitCost = movement.UnitCost ?? currentLineMovements.FirstOrDefault(item => item.Reference.ReferenceId == movement.ReferenceId)?.UnitCost ?? currentLineMovements.FirstOrDefault(item => item.Movement.ProductId == movement.ProductId)?.Movement.UnitCost })
                    .ToList();
                var saleAudit = AddAudit(
                    DomainAuditAction.SaleCompleted,
                    nameof(SaleTransaction),
                    transaction.Id,
                    new { transaction.Total.Amount, LineCount = transaction.Lines.Count });
                var auditEvents = currentCartAuditEvents.Append(saleAudit).ToList();
                // The cart's audit events and the sale audit go into the journal in the same call
                // as the transaction and its movements.
                await salesJournal.RecordSaleAsync(transaction, movements, auditEvents);
                // The cart is cleared as soon as the sale is journaled. If the journal write fails,
                // the lines, movements and discount stay in place so the sale can be tried again.
                currentLines.Clear();
                currentLineMovements.Clear();
                currentCartAuditEvents.Clear();
                currentDiscount = null;

                // Создаём аккаунт должника, если запрошен хоть какой-то долг.
                if (paymentPlan.RemainingDebt.Amount > 0m)
                {
                    // The debtor account is written only after the sale is journaled. If this
                    // write or the payment below throws, the sale stays recorded and the cashier
                    // only sees the error text.
                    var debt = new CustomerDebtAccount(
                        Guid.NewGuid(),
                        storeId,
                        transaction.Id,
                        paymentPlan.CustomerId,
                        paymentPlan.DebtorName,
                        paymentPlan.DebtorPhone,
                        transaction.Total,
                        paymentPlan.PaidNow,
                        paymentPlan.RemainingDebt,
                        DateTimeOffset.UtcNow,
                        null,
                        currentUser.Id);
                    await operationalStore.UpsertCustomerDebtAsync(debt);
                    // The new account is added to the in-memory list right away. It is replaced by
                    // a fresh read only when a part payment changes the amounts.
                    customerDebts.Add(debt);

                    // Если кассир дал немного денег (partial) — фиксируем их
                    // рядом с долгом как CustomerDebtPayment.
                    if (paymentPlan.PaidNow.Amount > 0m)
                    {
                        await operationalStore.AddCustomerDebtPaymentAsync(new CustomerDebtPayment(
                            Guid.NewGuid(),
                            storeId,
                            debt.Id,
                            paymentPlan.PaidNow,
                            DateTimeOffset.UtcNow,
                            currentUser.Id,
                            "Оплачено при частичной продаже"));
                        // Перезагружаем customerDebts из БД: после AddCustomerDebtPaymentAsync
                        // запись в списке содержит устаревшие суммы.
                        var refreshed = await operationalStore.ListCustomerDebtsAsync(storeId);
                        customerDebts = refreshed.ToList();
                    }
                }

                PlaySuccessAnimation(paymentPlan.RemainingDebt.Amount > 0m ? "Продано в долг" : "Оплачено");
                // Чек уже в журнале SQL —
                // completedSales.Add обеспечивает мгновенный refresh
                // ListRecentSales и CompletedSales (без перечитывания SQLite).
                completedSales.Add(transaction);
                // Если в чеке были позиции из возвратного остатка — перечитываем
                // журнал продаж и возвращаем остаток в торговый зал.
                if (linesUsingExistingReturnStock.Count > 0)
                {
                    // The journal is reloaded so the in-memory sales match SQLite before the
                    // returned stock is moved.
                    var refreshedSales = await salesJournal.LoadSalesAsync(storeId);
                    completedSales.Clear();
                    completedSales.AddRange(refreshedSales);
                    await EnsureReturnedStockOnSalesFloorAsync(linesUsingExistingReturnStock);
                }

                RefreshAll();
                ShowAction(paymentPlan.RemainingDebt.Amount > 0m
                    ? $"Чек сохранен: оплачено {paymentPlan.PaidNow.Amount:0.00} TJS, долг {paymentPlan.RemainingDebt.Amount:0.00} TJS · {paymentPlan.DebtorName}."
                    : $"Чек оплачен: {transaction.Total.Amount:0.00} {transaction.Total.Currency}, позиций {transaction.Lines.Count}.");
            }
            catch (Exception ex)
            {
                ShowAction($"Оплата не выполнена: {ex.Message}");
            }
        }
        finally
        {
            // Сброс защиты в любом случае: успешная оплата, ошибка, или отмена.
            // Без этого кнопка осталась бы заблокированной навсегда после одной операции.
            checkoutInFlight = false;
            SetCheckoutButtonsEnabled(true);
        }
    }
#endif

    private async void OpenComparison_Click(object sender, RoutedEventArgs e)
    {
        // Comparing needs two different products, so fewer than two means no dialog is opened.
        if (products.Count < 2)
        {
            ShowAction("Сравнение недоступно: нужно минимум два товара.");
            return;
        }

        var firstChoices = new ObservableCollection<Product>();
        var secondChoices = new ObservableCollection<Product>();
        var firstSearch = new TextBox
        {
            Header = "Первый товар",
            PlaceholderText = "Поиск: название, штрихкод, SKU, производитель"
        };
        var secondSearch = new TextBox
        {
            Header = "Второй товар",
            PlaceholderText = "Поиск: название, штрихкод, SKU, производитель"
        };
        var firstBox = new ListView
        {
            ItemsSource = firstChoices,
            DisplayMemberPath = nameof(Product.NameRu),
            SelectedIndex = 0,
            Height = 190,
            Width = 460
        };
        var secondBox = new ListView
        {
            ItemsSource = secondChoices,
            DisplayMemberPath = nameof(Product.NameRu),
            SelectedIndex = 0,
            Height = 190,
            Width = 460
        };
        var panel = new StackPanel { Spacing = 10, Width = 480 };
        panel.Children.Add(firstSearch);
        panel.Children.Add(firstBox);
        panel.Children.Add(secondSearch);
        panel.Children.Add(secondBox);
        void RefreshChoices(ObservableCollection<Product> target, string query, Guid? excludeId)
        {
            target.Clear();
            var filtered = products.Where(product =>
                (!excludeId.HasValue || product.Id != excludeId.Value) &&
                MainWindow.ProductMatches(product, query));
            // At most 100 matches are shown in each list.
            foreach (var product in filtered.Take(100))
            {
                target.Add(product);
            }

            // The first match is selected so a comparison can start without an extra click. An
            // empty result leaves the list with no selection.
            if (target.Count > 0)
            {
                (target == firstChoices ? firstBox : secondBox).SelectedIndex = 0;
            }
        }

        firstSearch.TextChanged += (_, _) => RefreshChoices(firstChoices, firstSearch.Text, null);
        secondSearch.TextChanged += (_, _) =>
            RefreshChoices(secondChoices, secondSearch.Text, (firstBox.SelectedItem as Product)?.Id);
        // Each time the first selection changes, the second list is filtered again, so the same
        // product can't be picked in both lists.
        firstBox.SelectionChanged += (_, _) => RefreshChoices(
            secondChoices,
            secondSearch.Text,
            (firstBox.SelectedItem as Product)?.Id);
        // The first list must be filled before the second. The second list then leaves out the
        // product selected in the first.
        RefreshChoices(firstChoices, string.Empty, null);
        RefreshChoices(secondChoices, string.Empty, (firstBox.SelectedItem as Product)?.Id);
        var dialog = new ContentDialog
        {
            Title = "Сравнение товаров",
            Content = panel,
            PrimaryButtonText = "Сравнить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        var result = await dialog.ShowAsync();
        // The two IDs are compared here as well, because the second list is not filtered again
        // when the first search text changes.
        if (result == ContentDialogResult.Primary &&
            firstBox.SelectedItem is Product first &&
            secondBox.SelectedItem is Product second &&
            first.Id != second.Id)
        {
            FillProductComparison(first, second);
            ShowPanel("analytics");
        }
        else if (firstBox.SelectedItem is Product && secondBox.SelectedItem is Product)
        {
            ShowAction("Сравнение не выполнено: выберите два разных товара.");
        }
    }
}
