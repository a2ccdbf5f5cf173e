using Ixroto.Domain;
using Ixroto.Domain.Finance;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Network;
using Ixroto.Domain.Sales;
using Ixroto.Infrastructure.Http;
using Ixroto.Infrastructure.Sqlite;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using QRCoder;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    private void RefreshSupplierPayableRows()
    {
        // The rows are rebuilt from scratch, so calling this again after a reload never duplicates
        // entries.
        SupplierPayableRows.Clear();
        var selectedSupplierId = (SupplierList?.SelectedItem as SupplierRow)?.Supplier.Id;
        // With no supplier selected, all payables are shown. The largest remaining amounts come
        // first, and ties go to the newest.
        foreach (var payable in supplierPayables.Where(x => !selectedSupplierId.HasValue || x.SupplierId == selectedSupplierId).OrderByDescending(x => x.RemainingAmount.Amount).ThenByDescending(x => x.CreatedAtUtc))
        {
            // A payable whose supplier is not in the loaded list still gets a row, under the
            // generic name.
            var supplierName = suppliers.FirstOrDefault(x => x.Id == payable.SupplierId)?.Name ?? "Поставщик";
            // A purchase invoice that is not loaded falls back to the first 8 hex digits of its
            // id. The "N" format has no dashes, so the slice is always 8 characters.
            var invoiceNumber = purchaseInvoices.FirstOrDefault(x => x.Id == payable.PurchaseInvoiceId)?.Number ?? payable.PurchaseInvoiceId.ToString("N")[..8];
            SupplierPayableRows.Add(new SupplierPayableRow(payable, supplierName, invoiceNumber));
        }
    }

    // Another copy stands in MainWindow.NewCustomerDebtAndFinance.cs (AddFinance_Click), the one built.
#if IXROTO_OTHER_VERSION
    private async void AddFinanceEntry_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog { XamlRoot = Content.XamlRoot, Title = "Финансы", PrimaryButtonText = "Сохранить", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Primary };
        var name = new TextBox { PlaceholderText = "Наименование" };
        var kind = new ComboBox { ItemsSource = new[] { "Наличка", "Перевод", "Прибыль", "Убыток", "Расход", "Выплата", "Поставщик" }, SelectedIndex = 0 };
        var amount = new TextBox { PlaceholderText = "Сумма" };
        // The key is created once per dialog, before it opens, so every save from this dialog
        // carries the same key.
        var idempotencyKey = Guid.NewGuid();
        dialog.Content = new StackPanel { Spacing = 8, Width = 360, Children = { name, kind, amount } };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        try
        {
            await operationalStore.SaveFinanceEntryAsync(storeId, "cash-owner", name.Text, (string)kind.SelectedItem, ParseDecimal(amount.Text), idempotencyKey);
            await LoadFinanceAsync();
            ShowAction("Финансовая запись сохранена.");
        }
        catch (Exception ex) { ShowAction("Финансы недоступны: " + ex.Message); }
    }
#endif

    // Another copy stands in MainWindow.FinanceDeleteDiagnosticsCameras.cs, the one built.
#if IXROTO_OTHER_VERSION
    private async void DeleteFinanceEntry_Click(object sender, RoutedEventArgs e)
    {
        // The entry id travels in the button's Tag. Without a string Tag nothing happens,
        // including no confirmation prompt.
        if ((sender as Button)?.Tag is not string id) return;
        if (await ConfirmAsync("Удалить финансовую запись?") != ContentDialogResult.Primary) return;
        try { await operationalStore.DeleteFinanceEntryAsync(storeId, "cash-owner", id); await LoadFinanceAsync(); ShowAction("Финансовая запись удалена."); }
        catch (Exception ex) { ShowAction("Финансы недоступны: " + ex.Message); }
    }
#endif

    private async void AcceptCustomerDebtPayment_Click(object sender, RoutedEventArgs e)
    {
        var selectedDebt = (CustomerDebtList.SelectedItem as CustomerDebtRow)?.Debt;
        await AcceptCustomerDebtPaymentAsync(selectedDebt);
    }

    private async void OpenCustomerDebtPaymentFromPos_Click(object sender, RoutedEventArgs e)
    {
        await AcceptCustomerDebtPaymentAsync(null);
    }

    private async void PaySupplierDebt_Click(object sender, RoutedEventArgs e)
    {
        if ((SupplierPayableList.SelectedItem as SupplierPayableRow) is not { } row)
        {
            ShowAction("Выберите долг поставщику.");
            return;
        }
        if (row.Payable.RemainingAmount.Amount <= 0)
        {
            ShowAction("Эта накладная уже оплачена.");
            return;
        }
        await SettleSupplierPayableAsync(row.Payable, row.SupplierText, row.InvoiceText);
    }

    // Another copy stands in MainWindow.ReviewAndDebtDialogStates.cs, the one built.
#if IXROTO_OTHER_VERSION
    private async Task AcceptCustomerDebtPaymentAsync(CustomerDebtAccount? selectedDebt)
    {
        // A null selection, which is the POS entry point, opens the picker. A null from the picker
        // means cancel or no debts, so nothing further is shown.
        var debt = selectedDebt ?? await PickCustomerDebtAsync();
        if (debt is null) return;
        // A debt that is already settled is rejected before the dialog opens, so no zero-remaining
        // payment form is ever shown.
        if (debt.RemainingAmount.Amount <= 0) { ShowAction("Этот долг уже полностью оплачен."); return; }
        var payment = new CustomerDebtPaymentControl(debt) { XamlRoot = Content.XamlRoot };
        var dialog = new ContentDialog { XamlRoot = Content.XamlRoot, Title = "Оплата долга клиента", PrimaryButtonText = "Принять оплату", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Primary, Content = payment };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }
        var amount = ParseDecimal(payment.AmountBox.Text);
        var cash = ParseDecimal(payment.CashBox.Text);
        var transfer = ParseDecimal(payment.TransferBox.Text);
        var card = ParseDecimal(payment.CardBox.Text);
        // The accepted amount must be in (0, remaining]. For example, with 150 remaining, 150
        // passes and 150.01 fails.
        if (amount <= 0 || amount > debt.RemainingAmount.Amount)
        {
            ShowAction("Сумма не может превышать остаток долга.");
            return;
        }
        var totalPaid = cash + transfer + card;
        // The split across cash, transfer and card may be less than the amount, but never more,
        // and must be positive. For example, amount 100 with cash 60 and card 40 passes, while
        // cash 60 and card 50 fails.
        if (totalPaid <= 0 || totalPaid > amount)
        {
            ShowAction("Распределение оплаты превышает принятую сумму.");
            return;
        }
        // The cashier is checked only after validation, so a bad amount is reported even with no
        // cashier present.
        var author = RequireCashier();
        if (author is null) return;
        try
        {
            await operationalStore.AcceptCustomerDebtPaymentAsync(storeId, debt.Id, author.CashierId, amount, cash, transfer, card, null, Guid.NewGuid());
            // Amounts due are reloaded before finance so the control center refresh below sees the
            // updated debt.
            paymentDue = await operationalStore.LoadPaymentDueAsync(storeId);
            await LoadFinanceAsync();
            // The sales history reload is not awaited. Its failures do not reach this catch, and
            // the message below can appear before it finishes.
            _ = LoadSalesHistoryAsync();
            await RefreshCashierShiftAsync(author.CashierId);
            RefreshControlCenter();
            // The message reads the shift total after RefreshCashierShiftAsync, so it includes
            // this payment's cash.
            ShowAction($"Оплата {amount:0.##} сомони принята. Наличка в смене: {cashierShift?.TotalCash ?? 0:0.##}.");
        }
        catch (Exception ex) { ShowAction("Оплата долга недоступна: " + ex.Message); }
    }
#endif

    private async Task<CustomerDebtAccount?> PickCustomerDebtAsync()
    {
        try
        {
            // Only debts with a positive remainder are offered, largest first, and the first one
            // is preselected.
            var debts = (await operationalStore.ListCustomerDebtsAsync(storeId)).Where(x => x.RemainingAmount.Amount > 0).OrderByDescending(x => x.RemainingAmount.Amount).ToArray();
            if (debts.Length is 0)
            {
                ShowAction("Активных долгов клиентов нет.");
                return null;
            }
            var picker = new ComboBox { ItemsSource = debts, SelectedIndex = 0, DisplayMemberPath = "Display", MinWidth = 420 };
            var dialog = new ContentDialog
            {
                XamlRoot = Content.XamlRoot,
                Title = "Выберите долг клиента",
                PrimaryButtonText = "Открыть оплату",
                CloseButtonText = "Отмена",
                DefaultButton = ContentDialogButton.Primary,
                Content = picker
            };
            // Cancel returns null. The caller treats that the same as having no debt to pay.
            return await dialog.ShowAsync() == ContentDialogResult.Primary ? picker.SelectedItem as CustomerDebtAccount : null;
        }
        catch (Exception ex)
        {
            ShowAction("Долги клиентов недоступны: " + ex.Message);
            return null;
        }
    }

    // Another copy stands in MainWindow.DebtSettlement.cs (SettleSupplierPayableAsync), the one built.
#if IXROTO_OTHER_VERSION
    private async Task PaySupplierPayableAsync(SupplierPayable payable, string supplierText, string invoiceText)
    {
        if (RequireCashier() is not { } author) return;
        // Both the default and the maximum are the full remainder, so a supplier payment can never
        // exceed what is owed.
        var picked = await sessionHost.PickPaymentAsync(Content.XamlRoot, payable.RemainingAmount.Amount, payable.RemainingAmount.Amount, true, true, true, true);
        if (picked is null) return;
        try
        {
            await operationalStore.PaySupplierPayableAsync(storeId, payable.PurchaseInvoiceId, author.CashierId, picked.Amount, picked.CashAmount, picked.TransferAmount, picked.CardAmount, picked.MixedAmount, picked.BonusAmount, picked.Reference, Guid.NewGuid());
            await LoadFinanceAsync();
            await RefreshCashierShiftAsync(author.CashierId);
            ShowAction($"Оплата {picked.Amount:0.##} сомони для {supplierText} ({invoiceText}) принята.");
        }
        catch (Exception ex) { ShowAction("Оплата долга поставщику недоступна: " + ex.Message); }
    }
#endif

    private async Task LoadTransfersAsync()
    {
        try
        {
            transfers = (await operationalStore.ListTransfersAsync(storeId)).ToList();
            RefreshTransferRows();
        }
        catch (Exception ex) { ShowAction("Перемещения недоступны: " + ex.Message); }
    }

    private void RefreshTransferRows()
    {
        TransferRows.Clear();
        foreach (var transfer in transfers.OrderByDescending(t => t.CreatedAtUtc))
        {
            TransferRows.Add(new TransferRow(transfer));
        }
    }

    // Another copy stands in MainWindow.NewSupplierItemAndTransfer.cs (AddStockTransfer_Click), the one built.
#if IXROTO_OTHER_VERSION
    private async void AddTransfer_Click(object sender, RoutedEventArgs e)
    {
        if (RequireCatalogManager() is not { } author) return;
        List<Branch> branches;
        try { branches = (await operationalStore.ListBranchesAsync()).ToList(); }
        catch (Exception ex) { ShowAction("Перемещения недоступны: " + ex.Message); return; }
        // A transfer needs distinct source and target branches, so fewer than two branches ends
        // the flow before the dialog.
        if (branches.Count < 2) { ShowAction("Нужно минимум два филиала для перемещения."); return; }
        var source = new ComboBox { ItemsSource = branches, DisplayMemberPath = "Name", MinWidth = 320 };
        var target = new ComboBox { ItemsSource = branches, DisplayMemberPath = "Name", MinWidth = 320 };
        // The source defaults to the current store when it is in the list, and otherwise to the
        // first branch.
        source.SelectedItem = branches.FirstOrDefault(x => x.Id == storeId) ?? branches.First();
        // The target defaults to the first branch that differs from the source. With at least two
        // branches this always exists.
        target.SelectedItem = branches.FirstOrDefault(x => x.Id != ((Branch)source.SelectedItem).Id) ?? branches.First(x => x.Id != storeId);
        // Changing the source reloads products for that branch, so the picked product is in the
        // source branch's list.
        source.SelectionChanged += (_, _) => RefreshProductList(BuildProductList(((Branch)source.SelectedItem).Id));
        var search = new TextBox { PlaceholderText = "Поиск товара" };
        var picker = new ListView { ItemTemplate = (DataTemplate)Resources["ProductTemplate"], ItemsSource = productItems, MaxHeight = 300 };
        productItems.Clear();
        foreach (var item in BuildProductList(storeId)) productItems.Add(item);
        // The search filters against the currently selected source branch, not storeId.
        search.TextChanged += (_, _) => { productItems.Clear(); foreach (var item in BuildProductList(((Branch)source.SelectedItem).Id, search.Text)) productItems.Add(item); };
        var dialog = new ContentDialog { XamlRoot = Content.XamlRoot, Title = "Перемещение между филиалами", PrimaryButtonText = "Провести", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Primary, Content = new ScrollViewer { MaxHeight = 480, Content = new StackPanel { Spacing = 8, Width = 360, Children = { source, target, search, picker } } } };
        // Confirming without choosing a product silently cancels the transfer.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || picker.SelectedItem is not ProductListItem item) return;
        var sourceBranch = (Branch)source.SelectedItem;
        var targetBranch = (Branch)target.SelectedItem;
        // The user can choose the same branch in both boxes, so this is checked again after the
        // dialog closes.
        if (sourceBranch.Id == targetBranch.Id) { ShowAction("Филиалы должны быть разными."); return; }
        try
        {
            // Each transfer moves exactly one unit of the selected product.
            var transfer = await operationalStore.RecordTransferAsync(sourceBranch.Id, targetBranch.Id, item.Product.Id, 1, Guid.NewGuid(), author.CashierId);
            await LoadTransfersAsync();
            await RefreshCashierShiftAsync(author.CashierId);
            // The shown invoice number is the first 8 hex digits of the transfer id.
            ShowAction($"Перемещение проведено (накладная {transfer.Id.ToString("N")[..8]}).");
        }
        catch (Exception ex) { ShowAction("Перемещение недоступно: " + ex.Message); }
    }
#endif

    private void TogglePasswordReveal_Click(object sender, RoutedEventArgs e)
    {
        if (LoginPasswordReveal.Visibility == Visibility.Visible)
        {
            // The text is copied back before switching, so whichever box is visible always holds
            // the current password.
            LoginPasswordBox.Password = LoginPasswordReveal.Text;
            LoginPasswordReveal.Visibility = Visibility.Collapsed;
            LoginPasswordBox.Visibility = Visibility.Visible;
            PasswordRevealIcon.Glyph = "\uE7B3";
        }
        else
        {
            LoginPasswordReveal.Text = LoginPasswordBox.Password;
            LoginPasswordBox.Visibility = Visibility.Collapsed;
            LoginPasswordReveal.Visibility = Visibility.Visible;
            PasswordRevealIcon.Glyph = "\uED1A";
        }
    }

    /// <summary>
    /// The password is read from whichever box is visible, because only that one is kept up to date
    /// while typing.
    /// </summary>
    private string CurrentLoginPassword => LoginPasswordReveal.Visibility == Visibility.Visible
        ? LoginPasswordReveal.Text
        : LoginPasswordBox.Password;

    // Another copy stands in MainWindow.Core.cs, the one built.
#if IXROTO_OTHER_VERSION
    private async void ForgotPassword_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The login is trimmed and lowercased before both lookup and the store calls. The
            // existence check itself ignores case.
            var login = LoginBox.Text.Trim().ToLowerInvariant();
            if (!accountStore.Accounts.Any(a => string.Equals(a.Login, login, StringComparison.OrdinalIgnoreCase)))
            {
                ShowAction("Аккаунт с таким логином не найден.");
                return;
            }
            // Spaces are removed and the text is uppercased, so a code typed with spaces or in
            // lowercase still matches.
            var token = CurrentLoginPassword
                .Trim().ToUpperInvariant().Replace(" ", "");
            // An empty password field means the user is asking for a code. Any other text is
            // treated as the code itself.
            if (token.Length == 0)
            {
                // The upper bound is exclusive, so the code is always six digits, from 100000 to
                // 999999.
                var code = System.Security.Cryptography.RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
                await authStore.RequestResetCodeAsync(login, code);
                LoginDialog loginDialog = new()
                {
                    XamlRoot = Content.XamlRoot,
                    Title = "Код сброса отправлен",
                    TitleText = "Введите код сброса в поле пароля и нажмите «Забыли пароль?» ещё раз"
                };
                await loginDialog.ShowAsync();
                ShowAction("Код сброса пароля отправлен на почту владельца. Введите его в поле пароля и нажмите «Забыли пароль?» ещё раз.");
            }
            else
            {
                var account = await authStore.ResetPasswordWithTokenAsync(login, token, GenerateRecoveryFactoryPassword());
                NotifyAccountsChanged();
                LoginDialog credentialsDialog = new()
                {
                    XamlRoot = Content.XamlRoot,
                    Title = "Данные удалённого входа",
                    TitleText = $"Логин: {account.Login} пароль: {CreateInitialFactoryPassword(account.Login)}"
                };
                await credentialsDialog.ShowAsync();
                CurrentAccount = account;
                CustomerRemoteSession session = new(session: CreateLoginSessionClaims(account));
                session.Perform(CustomerRemoteAction.Synchronize);
                ApplyRoleMenu();
                LoginPanel.Visibility = Visibility.Collapsed;
                AppShell.Visibility = Visibility.Visible;
                ShowSection("Параметры");
                ShowAction("Пароль сброшен. Войдите тем же логином с паролем 123456.");
            }
        }
        catch (Exception ex)
        {
            ShowAction("Ошибка сброса пароля: " + ex.Message);
        }
    }
#endif

    /// <summary>
    /// Search folds the listed Cyrillic letters to a base letter after lowercasing. For example,
    /// "Ёлка-1" becomes "елка1".
    /// </summary>
    internal static string SearchNormalize(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }
        var n = value.ToLowerInvariant()
            .Replace('ё', 'е')
            .Replace('й', 'и')
            .Replace('ӣ', 'и')
            .Replace('қ', 'к')
            .Replace('ӯ', 'у')
            .Replace('ў', 'у')
            .Replace('ҳ', 'х')
            .Replace('ҷ', 'ч')
            .Replace('ғ', 'г');
        var sb = new System.Text.StringBuilder(n.Length);
        foreach (var c in n)
        {
            // Spaces, punctuation and symbols are dropped, so "coca cola" and "coca-cola" match.
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    internal static bool SearchMatches(string? text, string? query)
    {
        var q = SearchNormalize(query);
        // An empty or all-punctuation query matches everything. Matching is an ordinal substring
        // test on the normalized forms.
        return q.Length == 0 || SearchNormalize(text).Contains(q, StringComparison.Ordinal);
    }

    /// <summary>
    /// Blank or unparsable input becomes 0. Commas are read as decimal points, so "12,5" gives
    /// 12.5. Callers rely on 0 to fail their positive-amount checks.
    /// </summary>
    private static decimal ParseDecimal(string? value) => string.IsNullOrWhiteSpace(value)
        ? 0m
        : decimal.TryParse(value.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var amount) ? amount : 0m;

    // Another copy stands in MainWindow.FinanceRowsAndSaleTotal.cs, the one built.
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// If the domain total throws, the total is rebuilt from the lines so that history can still be
    /// displayed.
    /// </summary>
    internal static (decimal Amount, string Currency) SafeSaleTotal(SaleTransaction sale)
    {
        try
        {
            var total = sale.Total;
            return (total.Amount, total.Currency);
        }
        catch (IxrotoDomainException)
        {
            var amount = 0m;
            foreach (var line in sale.Lines)
            {
                amount += line.Kind == SaleLineKind.ServiceFee ? 0
                    : line.Kind == SaleLineKind.Surcharge ? -line.UnitPrice.Amount * line.Quantity
                    : line.UnitPrice.Amount * line.Quantity;
            }
            amount -= sale.Discount?.Amount ?? 0m;
            // The fallback is rounded to 2 decimals and uses the currency of the Paid amount.
            return (Math.Round(amount, 2), sale.Paid.Currency);
        }
    }
#endif
}
