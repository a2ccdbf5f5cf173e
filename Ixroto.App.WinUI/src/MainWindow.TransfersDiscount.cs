/*
 * Handles four window actions: adding a supplier, creating a pending stock transfer between
 * warehouse and vitrine, setting or clearing a manual cart discount, and sending checked ERP
 * replenishment suggestions from a chosen warehouse. Each handler reads values from dialog
 * controls it builds itself or from controls already on the window, checks them, and then changes
 * window state (suppliers, currentDiscount, audit lists) or calls the operational store or sync
 * client. Afterwards it calls RefreshAll or sets the replenishment status line so the screen shows
 * the result. User feedback goes through ShowAction.
 */
using System.Globalization;
using Ixroto.Application;
using Ixroto.Application.Erp;
using Ixroto.Application.Sync;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Network;
using Ixroto.Domain.Sales;
using Ixroto.Infrastructure.Http;
using Ixroto.Infrastructure.Sqlite;
using LibVLCSharp.Shared;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    private async void AddSupplierAsync()
    {
        // If RequireDirectInventoryEdit returns false, the handler stops before any dialog is
        // shown.
        if (!RequireDirectInventoryEdit()) return;
        var nameBox = new TextBox { Header = "Название поставщика" };
        var phoneBox = new TextBox { Header = "Телефон / контакт" };
        var contactBox = new TextBox { Header = "Контактное лицо" };
        var panel = new StackPanel { Spacing = 10, Width = 420 };
        panel.Children.Add(nameBox);
        panel.Children.Add(phoneBox);
        panel.Children.Add(contactBox);
        var dialog = new ContentDialog { Title = "Новый поставщик", Content = panel, PrimaryButtonText = "Сохранить", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Primary, XamlRoot = Content.XamlRoot };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Only the name is required. Phone and contact pass through NullIfWhiteSpace, so they may
        // be left blank.
        if (string.IsNullOrWhiteSpace(nameBox.Text)) { ShowAction("Поставщик не сохранен: введите название."); return; }
        var supplier = new Supplier(Guid.NewGuid(), storeId, nameBox.Text.Trim(), NullIfWhiteSpace(phoneBox.Text), NullIfWhiteSpace(contactBox.Text));
        // Nothing here catches exceptions. If PersistReferenceDataChangeAsync throws, the supplier
        // is already in the in-memory list and the audit entry has been added.
        suppliers.Add(supplier);
        AddAudit(AuditAction.Created, nameof(Supplier), supplier.Id, new { supplier.Name });
        await PersistReferenceDataChangeAsync();
        PlaySuccessAnimation("Поставщик сохранен");
        RefreshAll();
        ShowAction($"Поставщик добавлен: {supplier.Name}.");
    }

    public async void AddTransferAsync()
    {
        if (products.Count == 0) { ShowAction("Нет товаров для перемещения."); return; }
        var productBox = new ComboBox { Header = "Товар", ItemsSource = products.OrderBy(p => p.NameRu).ToList(), DisplayMemberPath = nameof(Product.NameRu), SelectedIndex = 0 };
        // Index 0 is the warehouse and index 1 is the vitrine. The mapping below depends on this
        // item order. The defaults describe a move from warehouse to vitrine.
        var fromBox = new ComboBox { Header = "Откуда" }; fromBox.Items.Add("Склад"); fromBox.Items.Add("Витрина"); fromBox.SelectedIndex = 0;
        var toBox = new ComboBox { Header = "Куда" }; toBox.Items.Add("Склад"); toBox.Items.Add("Витрина"); toBox.SelectedIndex = 1;
        var qtyBox = new TextBox { Header = "Количество (баз. ед.)", Text = "1" };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(productBox); panel.Children.Add(fromBox); panel.Children.Add(toBox); panel.Children.Add(qtyBox);
        var dialog = new ContentDialog { Title = "Новое перемещение", Content = panel, PrimaryButtonText = "Создать", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Primary, XamlRoot = Content.XamlRoot };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // If no product is selected, the handler returns without a message.
        if (productBox.SelectedItem is not Product selectedProduct) return;
        try
        {
            // Any index other than 1, including -1 for no selection, maps to Warehouse. This code
            // does not reject a source equal to the target.
            var source = fromBox.SelectedIndex == 1 ? StockLocation.Vitrine : StockLocation.Warehouse;
            var target = toBox.SelectedIndex == 1 ? StockLocation.Vitrine : StockLocation.Warehouse;
            var now = DateTimeOffset.UtcNow;
            // Parsing happens inside the try, so a ParseDecimal failure or an exception from the
            // StockTransfer constructor reaches the catch and is shown to the user. The creation
            // and update timestamps share one UtcNow value.
            var transfer = new StockTransfer(Guid.NewGuid(), storeId, selectedProduct.Id, selectedProduct.NameRu, source, target, ParseDecimal(qtyBox.Text), TransferStatus.Pending, now, currentUser.Id, now);
            await operationalStore.UpsertTransferAsync(transfer);
            // Transfers are reloaded only after the upsert finishes, so the refreshed view
            // includes the new record.
            await LoadTransfersAsync();
            await PersistReferenceDataChangeAsync();
            RefreshAll(ScanBox?.Text);
            ShowAction($"Перемещение «{selectedProduct.NameRu}» создано: {LocationName(source)} → {LocationName(target)}.");
        }
        catch (Exception exception)
        {
            ShowAction($"Перемещение не сохранено: {exception.Message}");
        }
    }

    private async void ShowManualDiscountDialogAsync()
    {
        if (!discountFeatureEnabled) { ShowAction("Скидка скрыта в настройках администратора."); return; }
        // The subtotal is the sum of every line's LineTotal in TJS. For example, lines of 30.00
        // and 12.50 give 42.50, which is also the largest discount allowed.
        var subtotal = currentLines.Aggregate(Money.Zero("TJS"), (sum, line) => sum.Add(line.LineTotal));
        if (subtotal.Amount <= 0m) { ShowAction("Скидка не применена: чек пустой."); return; }
        // The existing amount is formatted with the invariant culture and "0.##", matching the
        // invariant parse below. For example, 5.5 shows as "5.5" and 0 shows as "0".
        var amountBox = new TextBox { Header = $"Сумма скидки, TJS (макс. {subtotal.Amount:0.00})", Text = (currentDiscount?.Amount ?? 0m).ToString("0.##", CultureInfo.InvariantCulture) };
        var reasonBox = new TextBox { Header = "Причина скидки", Text = currentDiscount?.Reason ?? string.Empty };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(amountBox); panel.Children.Add(reasonBox);
        var dialog = new ContentDialog { Title = "Ручная скидка", Content = panel, PrimaryButtonText = "Применить", SecondaryButtonText = "Убрать скидку", CloseButtonText = "Отмена", XamlRoot = Content.XamlRoot };
        var result = await dialog.ShowAsync();
        // The secondary button clears the discount without asking for a reason, and no audit entry
        // is added for the removal.
        if (result == ContentDialogResult.Secondary) { currentDiscount = null; RefreshAll(ScanBox.Text); ShowAction("Скидка убрана."); return; }
        if (result != ContentDialogResult.Primary) { ShowAction("Скидка не изменена."); return; }
        // The range is inclusive at both ends and checked against the unrounded subtotal. Input is
        // parsed with the invariant culture, so the decimal separator is a dot.
        if (!decimal.TryParse(amountBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) || amount < 0m || amount > subtotal.Amount)
        {
            ShowAction($"Скидка не применена: введите сумму от 0 до {subtotal.Amount:0.00} TJS.");
            return;
        }
        // Entering zero has the same effect as pressing the remove button.
        if (amount == 0m) { currentDiscount = null; RefreshAll(ScanBox.Text); ShowAction("Скидка убрана."); return; }
        var reason = reasonBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(reason)) { ShowAction("Скидка не применена: укажите причину."); return; }
        // decimal.Round uses banker's rounding by default, so 10.005 becomes 10.00 and 10.015
        // becomes 10.02.
        currentDiscount = new Discount(decimal.Round(amount, 2), reason);
        // The audit entry is kept with the current cart's events and keyed by sessionId rather
        // than by a sale id.
        currentCartAuditEvents.Add(AddAudit(AuditAction.DiscountApplied, "SaleTransaction", sessionId, new { currentDiscount.Amount, currentDiscount.Reason }));
        RefreshAll(ScanBox.Text);
        ShowAction($"Скидка применена вручную: {currentDiscount.Amount:0.00} TJS.");
    }

    private async Task ApplyReplenishmentAsync()
    {
        // If the replenishment controls have not been created yet, the method returns silently.
        if (erpReplenishApplyButton is null || erpReplenishStatus is null || erpWarehouseCombo is null) return;
        // The warehouse id is read from the Tag of the selected ComboBoxItem. A missing or
        // non-Guid tag stops the method.
        if ((erpWarehouseCombo.SelectedItem as ComboBoxItem)?.Tag is not Guid warehouseId) return;
        // Each tuple holds a checkbox (Item1), the first argument for the transfer line (Item2)
        // and the suggestion (Item3). A row is sent only if it is checked and its suggested
        // quantity is above zero.
        var lines = erpReplenishChecks
            .Where(x => x.Item1.IsChecked.GetValueOrDefault() && x.Item3.SuggestQtyBase > 0m)
            .Select(x => new ApplyReplenishmentTransferLine(x.Item2, x.Item3.ProductId, x.Item3.SuggestQtyBase))
            .ToList();
        if (lines.Count == 0) { ShowAction("Отметьте хотя бы одну позицию для отправки."); return; }
        // The button stays disabled during the call. The zero-result and error paths call
        // UpdateReplenishApplyState afterwards; the success path does not call it here.
        erpReplenishApplyButton.IsEnabled = false;
        try
        {
            var result = await syncClient.ApplyReplenishmentAsync(new ApplyReplenishmentRequest(warehouseId, lines), CancellationToken.None);
            // A reply that reports zero transfers is shown as a warning rather than an error, with
            // any server message added after the fixed text.
            if (result.TransfersCreated == 0)
            {
                erpReplenishStatus.Foreground = Res("IxrotoWarnBrush");
                erpReplenishStatus.Text = string.IsNullOrWhiteSpace(result.Message)
                    ? "Ничего не отправлено — проверьте выбранные позиции."
                    : "Ничего не отправлено — проверьте выбранные позиции. " + result.Message;
                UpdateReplenishApplyState();
                return;
            }
            var message = $"Отправлено (перемещений: {result.TransfersCreated}, позиций: {result.LinesCreated}). " + "Каждая аптека должна принять перемещение во вкладке \"Перемещения сети\" (или в мобильном приложении).";
            PlaySuccessAnimation("Отправлено со склада");
            ShowAction(message);
            // LoadErpTransfersAsync is not awaited, so it runs alongside the awaited refresh of
            // the suggestions.
            LoadErpTransfersAsync();
            await RefreshErpReplenishmentAsync();
            erpReplenishStatus.Visibility = Visibility.Visible;
            erpReplenishStatus.Foreground = Res("IxrotoSuccessBrush");
            erpReplenishStatus.Text = message;
        }
        catch (ApiRuleException exception)
        {
            // Rule violations from the API show their message unchanged. Other exceptions, below,
            // get a "could not send" prefix.
            erpReplenishStatus.Foreground = Res("IxrotoDangerBrush");
            erpReplenishStatus.Text = exception.Message;
            UpdateReplenishApplyState();
        }
        catch (Exception exception)
        {
            erpReplenishStatus.Foreground = Res("IxrotoDangerBrush");
            erpReplenishStatus.Text = $"Не удалось отправить: {exception.Message}";
            UpdateReplenishApplyState();
        }
    }
}
