using Ixroto.Application.Security;
using Ixroto.Application.Suppliers;
using Ixroto.Domain;
using Ixroto.Domain.Finance;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Network;
using Ixroto.Domain.Sales;
using Ixroto.Infrastructure.Sqlite;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Threading.Channels;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    private void RefreshFinanceRows(DateTimeOffset fromUtc, DateTimeOffset toUtc)
    {
        // Rebuilt from scratch, newest first.
        FinanceEntryRows.Clear();
        foreach (var entry in financeEntries.OrderByDescending(x => x.OccurredAtUtc)) FinanceEntryRows.Add(new FinanceRow(entry));
        RefreshSupplierPayableRows();
        var costs = FinanceService.UnitCostByProduct(lots);
        // Totals are summarized and shown in TJS only.
        var summary = FinanceService.Summarize(completedSales, financeEntries, costs, fromUtc, toUtc, "TJS");
        FinanceRevenueText.Text = $"{summary.SalesRevenue.Amount:0.00} TJS";
        FinanceCostText.Text = $"{summary.CostOfGoods.Amount:0.00} TJS";
        FinanceExpenseText.Text = $"{summary.ManualExpense.Amount:0.00} TJS";
        FinanceNetText.Text = $"{summary.Net.Amount:0.00} TJS";
    }

    // Another copy stands in MainWindow.DebtPaymentsTransfersSearch.cs, the one built.
#if IXROTO_OTHER_VERSION
    private void RefreshSupplierPayableRows()
    {
        SupplierPayableRows.Clear();
        var selectedSupplierId = (SupplierList?.SelectedItem as SupplierRow)?.Supplier.Id;
        // With no supplier selected, all payables are shown. The largest remaining amount comes
        // first, then the newest.
        foreach (var payable in supplierPayables.Where(x => selectedSupplierId is null || x.SupplierId == selectedSupplierId).OrderByDescending(x => x.RemainingAmount.Amount).ThenByDescending(x => x.CreatedAtUtc))
        {
            var supplier = suppliers.FirstOrDefault(x => x.Id == payable.SupplierId)?.Name ?? "Поставщик";
            // Without a matching invoice, the first 8 hex digits of its id are shown ("N" format
            // has no dashes).
            var invoice = purchaseInvoices.FirstOrDefault(x => x.Id == payable.PurchaseInvoiceId)?.Number ?? payable.PurchaseInvoiceId.ToString("N")[..8];
            SupplierPayableRows.Add(new SupplierPayableRow(payable, supplier, invoice));
        }
    }
#endif

    // Another copy stands in MainWindow.NewCustomerDebtAndFinance.cs (AddFinance_Click), the one built.
#if IXROTO_OTHER_VERSION
    private async void AddFinanceEntry_Click(object sender, RoutedEventArgs e)
    {
        // No selection counts as Income.
        var kind = (FinanceKindCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Income";
        // Any non-empty message from validation blocks saving and is shown as it is.
        if (FinanceService.ValidateEntryInput(new[] { "Income", "Expense", "Transfer" }, kind, FinanceAmountText.Text, FinanceCurrencyText.Text, FinanceDescriptionText.Text) is { Length: > 0 } error)
        {
            ShowAction(error);
            return;
        }
        // Unknown kinds map to Transfer. The shift is set only when the trimmed text is a valid
        // Guid, otherwise it is null. Payment method defaults to "Cash".
        var input = new FinanceEntryInput(kind switch { "Income" => FinanceEntryKind.Income, "Expense" => FinanceEntryKind.Expense, _ => FinanceEntryKind.Transfer }, ParseDecimal(FinanceAmountText.Text), FinanceCurrencyText.Text, FinanceDescriptionText.Text, (FinancePaymentMethodCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Cash", FinanceAccountText.Text, FinanceContractorText.Text, FinanceProjectText.Text, FinanceCategoryText.Text, FinanceUaCheckText.IsChecked == true, storeId, FinanceShiftText.Text.Trim() is { Length: > 0 } shift && Guid.TryParse(shift, out var id) ? id : null, new Guid("55555555-5555-5555-5555-555555555555"));
        try
        {
            // The entry joins the local list only after the store returns it, so a failed save
            // leaves the list and the form untouched.
            financeEntries.Add(await operationalStore.CreateFinanceEntryAsync(storeId, input.ToDomain(currentUser!.Id), CancellationToken.None));
            ClearFinanceEntryForm();
            RefreshFinanceFromSelectedRange();
            ReportOutput.Text = $"Финансовая запись сохранена: {DateTimeOffset.UtcNow.ToLocalTime():HH:mm:ss}";
        }
        catch (Exception ex) { ShowAction(ex.Message); }
    }
#endif

    // Another copy stands in MainWindow.FinanceDeleteDiagnosticsCameras.cs, the one built.
#if IXROTO_OTHER_VERSION
    private async void DeleteFinanceEntry_Click(object sender, RoutedEventArgs e)
    {
        // A per-row button supplies its row through DataContext. Otherwise the list selection is
        // used.
        if (((sender as FrameworkElement)?.DataContext as FinanceRow ?? FinanceEntriesList.SelectedItem as FinanceRow)?.Entry is not { } entry) { ShowAction("Выберите финансовую запись для удаления."); return; }
        // Close is the default button, so Enter cancels the deletion.
        var confirmation = new ContentDialog { XamlRoot = Content.XamlRoot, Title = "Удалить финансовую запись?", PrimaryButtonText = "Удалить", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Close, Content = $"{entry.OccurredAtUtc.ToLocalTime():dd.MM.yyyy HH:mm} · {entry.Category} · {entry.Amount.Amount:0.00} TJS" };
        if (await confirmation.ShowAsync() != ContentDialogResult.Primary) return;
        try { await operationalStore.DeleteFinanceEntryAsync(storeId, entry.Id, CancellationToken.None); RefreshFinanceFromSelectedRange(); }
        catch (Exception ex) { ShowAction(ex.Message); }
    }
#endif

    // Another copy stands in MainWindow.DebtPaymentsTransfersSearch.cs, the one built.
#if IXROTO_OTHER_VERSION
    private async void AcceptCustomerDebtPayment_Click(object sender, RoutedEventArgs e)
    {
        await AcceptCustomerDebtPaymentAsync((CustomerDebtList.SelectedItem as CustomerDebtRow)?.Debt);
    }
#endif

    // Another copy stands in MainWindow.DebtPaymentsTransfersSearch.cs, the one built.
#if IXROTO_OTHER_VERSION
    private async void OpenCustomerDebtPaymentFromPos_Click(object sender, RoutedEventArgs e)
    {
        await AcceptCustomerDebtPaymentAsync(null);
    }
#endif

    // Another copy stands in MainWindow.DebtPaymentsTransfersSearch.cs, the one built.
#if IXROTO_OTHER_VERSION
    private async void PaySupplierDebt_Click(object sender, RoutedEventArgs e)
    {
        if (SupplierPayableList.SelectedItem is not SupplierPayableRow row) { ShowAction("Выберите долг поставщику."); return; }
        // Zero or negative remaining is treated as already paid.
        if (row.Payable.RemainingAmount.Amount <= 0) { ShowAction("Эта накладная уже оплачена."); return; }
        await PaySupplierPayableAsync(row.Payable, row.SupplierText, row.InvoiceText);
    }
#endif

    // Another copy stands in MainWindow.ReviewAndDebtDialogStates.cs, the one built.
#if IXROTO_OTHER_VERSION
    private async Task AcceptCustomerDebtPaymentAsync(CustomerDebtAccount? selectedDebt)
    {
        if (currentUser is null) { ShowAction("Войдите в кассу перед оплатой долга."); return; }
        // When opened from the POS there is no preselected debt, so the user picks one. A
        // cancelled pick or a fully paid debt stops here.
        selectedDebt ??= await PickCustomerDebtAsync();
        if (selectedDebt is null || !selectedDebt.HasRemaining)
        {
            ShowAction("У выбранного клиента нет открытого долга.");
            return;
        }

        var amountBox = new TextBox { Header = "Сумма оплаты", Text = "0.00" };
        var currencyBox = new TextBox { Header = "Валюта", Text = selectedDebt.RemainingAmount.Currency, MaxLength = 3 };
        var noteBox = new TextBox { Header = "Комментарий", PlaceholderText = "Оплата долга" };

        var cashModeButton = new RadioButton
        {
            Content = "Наличные",
            GroupName = "CustomerDebtPaymentTarget",
            IsChecked = true
        };
        var nonCashModeButton = new RadioButton
        {
            Content = "Карта / перевод",
            GroupName = "CustomerDebtPaymentTarget"
        };
        var paymentTargetHolder = new Grid();

        ComboBox? accountCombo = null;

        void ShowTargetControls(PaymentMethodWallet wallet)
        {
            // The holder is rebuilt on every switch, so accountCombo is replaced each time
            // non-cash is chosen.
            paymentTargetHolder.Children.Clear();
            if (wallet != PaymentMethodWallet.NonCash)
            {
                nonCashModeButton.IsChecked = false;
                return;
            }

            accountCombo = new ComboBox
            {
                Header = "Свой счет",
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            var accounts = new List<(Guid id, string label)>();
            foreach (var account in availablePaymentAccounts.Where(item => item.Wallet == PaymentMethodWallet.NonCash))
            {
                accounts.Add((account.Id, $"Счёт · {PaymentMethodLabel(account.Method)} · {account.CurrencyCode}"));
            }

            // The terminal is offered as one entry, tagged with the shared terminal account id,
            // and only when at least one terminal is enabled.
            if (availableTerminals.Any(item => item.IsEnabled))
            {
                accounts.Add((SaleAcceptanceCoordinator.TerminalCardAccountId, "Терминал оплаты"));
            }

            if (accounts.Count == 0)
            {
                paymentTargetHolder.Children.Add(new TextBlock { Text = "Добавьте свой счет QR или терминал." });
                return;
            }

            foreach (var account in accounts)
            {
                accountCombo.Items.Add(new ComboBoxItem { Content = account.label, Tag = account.id });
            }

            accountCombo.SelectedIndex = 0;
            paymentTargetHolder.Children.Add(accountCombo);
        }

        cashModeButton.Checked += (_, _) => ShowTargetControls(PaymentMethodWallet.Cash);
        nonCashModeButton.Checked += (_, _) => ShowTargetControls(PaymentMethodWallet.NonCash);
        // IsChecked was set before the handlers were attached, so the initial cash state is built
        // by calling this directly.
        ShowTargetControls(PaymentMethodWallet.Cash);

        var content = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    Text = $"Долг клиента: {selectedDebt.RemainingAmount.Amount:0.00} {selectedDebt.RemainingAmount.Currency}",
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
                },
                new TextBlock { Text = $"Клиент: {selectedDebt.CustomerName}" },
                amountBox,
                currencyBox,
                noteBox,
                new TextBlock { Text = "Куда поступила оплата", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold },
                cashModeButton,
                nonCashModeButton,
                paymentTargetHolder
            }
        };

        var dialog = new ContentDialog
        {
            Title = "Принять оплату долга",
            PrimaryButtonText = "Принять",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
            Content = content
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        try
        {
            // Cash always records the Cash method. Non-cash starts as Card on the legacy account
            // and is narrowed below by the chosen account.
            var (walletForReceipt, paymentMethodForReceipt, nonCashAccountForReceipt) = cashModeButton.IsChecked == true
                ? (PaymentMethodWallet.Cash, PaymentMethodCode.Cash, SaleAcceptanceCoordinator.LegacyNonCashAccountId)
                : (PaymentMethodWallet.NonCash, PaymentMethodCode.Card, SaleAcceptanceCoordinator.LegacyNonCashAccountId);

            // With no non-cash account and no enabled terminal the combo is empty and SelectedItem
            // is null. In that case the legacy account with Card is kept.
            if (cashModeButton.IsChecked != true && accountCombo?.SelectedItem is ComboBoxItem selectedItem && selectedItem.Tag is Guid selectedId)
            {
                nonCashAccountForReceipt = selectedId;
                if (selectedId == SaleAcceptanceCoordinator.TerminalCardAccountId)
                {
                    paymentMethodForReceipt = PaymentMethodCode.Card;
                }
                else
                {
                    // The terminal entry always means Card. A real account uses its own method, or
                    // Card if it is no longer in the list.
                    paymentMethodForReceipt = availablePaymentAccounts.FirstOrDefault(account => account.Id == selectedId)?.Method ?? PaymentMethodCode.Card;
                }
            }
            // A blank currency falls back to the debt's currency. Anything typed is trimmed and
            // upper-cased, e.g. " tjs" becomes "TJS".
            var currency = string.IsNullOrWhiteSpace(currencyBox.Text) ? selectedDebt.RemainingAmount.Currency : currencyBox.Text.Trim().ToUpperInvariant();
            // Amount text that doesn't parse reaches Normalize as 0.
            var amount = CustomerDebtPaymentInput.Normalize(selectedDebt.RemainingAmount.Amount, ParseDecimal(amountBox.Text), currency, selectedDebt.RemainingAmount.Currency);
            var receipt = await operationalStore.AcceptCustomerDebtPaymentAsync(
                storeId,
                selectedDebt.CustomerId,
                amount,
                currency,
                walletForReceipt,
                currentUser!.Id,
                Guid.NewGuid(),
                noteBox.Text,
                SystemClock.Current.UtcNow,
                CancellationToken.None,
                paymentMethodForReceipt,
                nonCashAccountForReceipt);
            // An empty id means no sale was created for this payment, so nothing is added to
            // completedSales.
            if (receipt.SaleTransactionId != Guid.Empty)
            {
                completedSales.Add(await operationalStore.GetSaleAsync(storeId, receipt.SaleTransactionId, CancellationToken.None));
            }

            // Only cash receipts raise the counted cash balance. Non-cash payments leave it
            // unchanged.
            if (receipt.Wallet == PaymentMethodWallet.Cash)
            {
                latestCashCountedBalance += receipt.AmountCollected.Amount;
            }
        }
        catch (Exception ex) { ShowAction(ex.Message); }
    }
#endif

    // Another copy stands in MainWindow.DebtPaymentsTransfersSearch.cs, the one built.
#if IXROTO_OTHER_VERSION
    private async Task LoadTransfersAsync()
    {
        try
        {
            // On failure the previous list stays in place and only a message is shown.
            transfers = (await operationalStore.ListTransfersAsync(storeId, CancellationToken.None)).ToList();
            RefreshTransferRows();
        }
        catch (Exception ex) { ShowAction("Перемещения недоступны: " + ex.Message); }
    }
#endif

    // Another copy stands in MainWindow.DebtPaymentsTransfersSearch.cs, the one built.
#if IXROTO_OTHER_VERSION
    private void RefreshTransferRows()
    {
        TransferRows.Clear();
        foreach (var transfer in transfers.OrderByDescending(t => t.CreatedAtUtc)) TransferRows.Add(new TransferRow(transfer));
    }
#endif

    // Another copy stands in MainWindow.NewSupplierItemAndTransfer.cs (AddStockTransfer_Click), the one built.
#if IXROTO_OTHER_VERSION
    private async void AddTransfer_Click(object sender, RoutedEventArgs e)
    {
        string? ItemText(object? item) => item is ComboBoxItem combo ? combo.Content?.ToString() : null;
        var sourceStore = ((SourceStoreCombo.SelectedItem as ComboBoxItem)?.Tag as Guid?) ?? storeId;
        var targetStore = ((TargetStoreCombo.SelectedItem as ComboBoxItem)?.Tag as Guid?) ?? storeId;
        // Unset locations become Guid.Empty and are rejected below, while unset stores fall back
        // to the current store.
        var sourceLocation = ((SourceLocationCombo.SelectedItem as ComboBoxItem)?.Tag as Guid?) ?? Guid.Empty;
        var targetLocation = ((TargetLocationCombo.SelectedItem as ComboBoxItem)?.Tag as Guid?) ?? Guid.Empty;
        if (sourceStore == Guid.Empty || targetStore == Guid.Empty || sourceLocation == Guid.Empty || targetLocation == Guid.Empty) { ShowAction("Выберите источник, назначение, магазин и место хранения."); return; }
        // Quantities are rounded up to whole units, so 2.3 becomes 3 and text that doesn't parse
        // becomes 0. With no pack selected, the product's first pack is used, or Guid.Empty if it
        // has none. This Select is deferred, so the rows are read when CreateTransferAsync
        // enumerates it.
        var items = TransferStockRows.Select(row => new StockTransferItemInput(row.Row.Product.Id, (row.SelectedPack?.Tag as Guid?) ?? row.Row.Packs.FirstOrDefault()?.Id ?? Guid.Empty, ItemText(row.Source.SelectedItem) ?? string.Empty, ItemText(row.Target.SelectedItem) ?? string.Empty, (int)Math.Ceiling(ParseDecimal(row.Quantity.Text))));
        try { transfers.Add(await operationalStore.CreateTransferAsync(sourceStore, targetStore, sourceLocation, targetLocation, currentUser!.Id, Guid.NewGuid(), items, TransferCommentText.Text, CancellationToken.None)); RefreshTransferRows(); ReportOutput.Text = "Перемещение создано."; }
        catch (Exception ex) { ShowAction(ex.Message); }
    }
#endif

    // Another copy stands in MainWindow.DebtPaymentsTransfersSearch.cs, the one built.
#if IXROTO_OTHER_VERSION
    private void TogglePasswordReveal_Click(object sender, RoutedEventArgs e)
    {
        // The text is copied across before swapping, so the box that becomes visible holds the
        // same password.
        if (LoginPasswordReveal.Visibility == Visibility.Visible)
        {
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
#endif

    // Another copy stands in MainWindow.DebtPaymentsTransfersSearch.cs, the one built.
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// Reads whichever box is visible, since only that one has the latest input.
    /// </summary>
    private string CurrentLoginPassword =>
        LoginPasswordReveal.Visibility == Visibility.Visible ? LoginPasswordReveal.Text : LoginPasswordBox.Password;
#endif

    // Another copy stands in MainWindow.Core.cs, the one built.
#if IXROTO_OTHER_VERSION
    private async void ForgotPassword_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            Title = "Пароль",
            PrimaryButtonText = "Отмена",
            SecondaryButtonText = "Отправить код",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Secondary,
            XamlRoot = Content.XamlRoot,
            Content = new AgentAuthPanel(true, string.Empty, selectedCompanyId, storeId, AccessProfile.EmployeeTablet, false, "Режим восстановления", async input =>
            {
                var profile = await CloudApi.CreatePasswordResetSessionAsync(
                    storeId,
                    input.ConfigurationId is null && string.IsNullOrWhiteSpace(input.DeviceName) ? deviceName : input.DeviceName!,
                    input.Phone,
                    input.FullName,
                    null,
                    input.Description ?? "Сайт восстановления Ixroto Work",
                    selectedCompanyId,
                    input.RequestedStoreId,
                    AccessProfile.EmployeeTablet,
                    false,
                    input.InquiryConfigurationKey,
                    input.InquiryRequestId,
                    input.ConfigurationId);
                agentDeviceId = profile.Id;
                return await CloudApi.SendPasswordResetCodeAsync(input.Phone);
            })
        };
        // Only the secondary button ("Отправить код") continues. The primary and close buttons
        // both cancel.
        if (await dialog.ShowAsync() != ContentDialogResult.Secondary)
        {
            return;
        }

        var form = (AgentAuthPanel)dialog.Content;
        var login = form.Phone;
        if (string.IsNullOrWhiteSpace(login))
        {
            LoginStatus.Text = "Укажите номер телефона, куда отправить код.";
            return;
        }

        // Returns true only after the reset is confirmed and the login result is shown.
        // Cancelling, or any failure, returns null, which sends the outer loop to the SMS code
        // dialog.
        async Task<bool?> ChooseCenterAsync()
        {
            var questionBox = new TextBox { Header = "Контрольный вопрос", IsReadOnly = true };
            var answerBox = new PasswordBox { Header = "Ответ" };
            var passwordBox = new PasswordBox { Header = "Новый пароль" };
            var repeatBox = new PasswordBox { Header = "Повторите пароль" };
            var revealBox = new TextBox { Header = "Новый пароль", Visibility = Visibility.Collapsed };
            var repeatRevealBox = new TextBox { Header = "Повторите пароль", Visibility = Visibility.Collapsed };
            var revealButton = new Button { Content = "Показать пароль" };
            var codeFrame = new CodeInputFrame();
            var requestButton = new Button { Content = "Запросить новый код", Visibility = Visibility.Collapsed };
            var progress = new ProgressRing { IsActive = true, Width = 24, Height = 24 };
            var question = await CloudApi.GetSecurityQuestionAsync(login);
            questionBox.Text = question.Question;
            var content = new StackPanel { Spacing = 10, Children = { questionBox, answerBox, passwordBox, repeatBox, revealBox, repeatRevealBox, revealButton, codeFrame, requestButton, progress } };
            revealButton.Click += (_, _) => { var visible = revealBox.Visibility == Visibility.Visible; passwordBox.Password = revealBox.Text; repeatBox.Password = repeatRevealBox.Text; revealBox.Visibility = visible ? Visibility.Collapsed : Visibility.Visible; repeatRevealBox.Visibility = revealBox.Visibility; passwordBox.Visibility = visible ? Visibility.Visible : Visibility.Collapsed; repeatBox.Visibility = passwordBox.Visibility; revealButton.Content = visible ? "Показать пароль" : "Скрыть пароль"; };
            var dialog = new ContentDialog { Title = "Восстановление пароля", PrimaryButtonText = "Сменить", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Primary, XamlRoot = Content.XamlRoot, Content = content, IsPrimaryButtonEnabled = false };
            var acceptedCode = CloudConnectionCode.NormalizeOrDefault(form.ConnectionCode);
            async void verifyCode()
            {
                var code = codeFrame.Code;
                var answer = answerBox.Password;
                var password = revealBox.Visibility == Visibility.Visible ? revealBox.Text : passwordBox.Password;
                var repeat = repeatRevealBox.Visibility == Visibility.Visible ? repeatRevealBox.Text : repeatBox.Password;
                codeFrame.Status.Text = string.Empty;
                requestButton.Visibility = Visibility.Collapsed;
                progress.Visibility = Visibility.Collapsed;
                // This check runs only when the code changes. The answer and both passwords must
                // already be filled when the last digit is typed. The primary button stays
                // disabled until the server accepts the reset.
                if (code.Length != CodeInputFrame.CodeLength || string.IsNullOrWhiteSpace(answer) || password != repeat)
                {
                    codeFrame.Status.Text = code.Length != CodeInputFrame.CodeLength ? "Введите 6 цифр кода." : string.IsNullOrWhiteSpace(answer) ? "Укажите ответ." : "Пароли не совпадают.";
                    dialog.IsPrimaryButtonEnabled = false;
                    return;
                }
                progress.IsActive = true;
                progress.Visibility = Visibility.Visible;
                try
                {
                    // The reset is sent to the server as soon as a full code is entered, before
                    // "Сменить" is pressed. The primary button then only confirms it and signs in.
                    var accepted = await CloudApi.ResetPasswordAsync(login, code, answer, password);
                    // After a successful reset, the server's code replaces the connection code
                    // taken from the form. A null result leaves an empty string, and that string
                    // is what ConfirmPasswordResetAsync receives.
                    acceptedCode = accepted?.Code.Value ?? string.Empty;
                    dialog.IsPrimaryButtonEnabled = true;
                }
                catch (Exception exception)
                {
                    dialog.IsPrimaryButtonEnabled = false;
                    codeFrame.Status.Text = exception.Message;
                    requestButton.Visibility = Visibility.Visible;
                }
                finally
                {
                    progress.IsActive = false;
                    progress.Visibility = Visibility.Collapsed;
                }
            }
            dialog.Opened += (_, _) => _ = CloudApi.SendPasswordResetCodeAsync(login);
            // Verification is queued on the dialog's dispatcher instead of running inside the
            // CodeChanged handler.
            codeFrame.CodeChanged += (_, _) => dialog.DispatcherQueue.TryEnqueue(verifyCode);
            requestButton.Click += (_, _) => dialog.DispatcherQueue.TryEnqueue(async () =>
            {
                requestButton.Visibility = Visibility.Collapsed;
                try
                {
                    await CloudApi.CreatePasswordResetSessionAsync(storeId, form.ConfigurationId is null && string.IsNullOrWhiteSpace(form.DeviceName) ? deviceName : form.DeviceName, form.Phone, form.FullName, null, form.Description ?? "Сайт восстановления Ixroto Work", selectedCompanyId, form.RequestedStoreId, AccessProfile.EmployeeTablet, false, form.InquiryConfigurationKey, form.InquiryRequestId);
                    await CloudApi.SendPasswordResetCodeAsync(login);
                }
                catch (Exception exception)
                {
                    codeFrame.Status.Text = exception.Message;
                    requestButton.Visibility = Visibility.Visible;
                }
            });
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return null;
            try
            {
                LoginStatus.Text = "Пароль сменен, вход...";
                var script = await CloudApi.ConfirmPasswordResetAsync(login, acceptedCode);
                // Customer-admin accounts go through the cloud login result. Every other mode goes
                // through the agent login with the form.
                if (form.Mode == CloudAccountMode.CustomerAdmin)
                {
                    await ShowCloudLoginResultAsync(script);
                }
                else
                {
                    await ShowAgentLoginResultAsync(script, form);
                }

                return true;
            }
            catch (Exception exception)
            {
                LoginStatus.Text = exception.Message;
                return null;
            }
        }

        try
        {
            // A code is sent here and again each time a code dialog opens.
            await CloudApi.SendPasswordResetCodeAsync(login);
            // Repeats until ChooseCenterAsync succeeds. After every failed or cancelled attempt
            // the phone code must be verified again, and cancelling that dialog ends the whole
            // flow.
            while (await ChooseCenterAsync() != true)
            {
                var phoneCodeFrame = new CodeInputFrame();
                var phoneRequestButton = new Button { Content = "Запросить новый код", Visibility = Visibility.Collapsed };
                var phoneProgress = new ProgressRing { IsActive = true, Width = 24, Height = 24 };
                var phoneDialogContent = new StackPanel { Spacing = 10, Children = { phoneCodeFrame, phoneRequestButton, phoneProgress } };
                var phoneDialog = new ContentDialog
                {
                    Title = "Код из SMS",
                    PrimaryButtonText = "Проверить",
                    CloseButtonText = "Отмена",
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = Content.XamlRoot,
                    Content = phoneDialogContent,
                    IsPrimaryButtonEnabled = false
                };
                async void verifyPhoneCode()
                {
                    var code = phoneCodeFrame.Code;
                    phoneCodeFrame.Status.Text = string.Empty;
                    phoneRequestButton.Visibility = Visibility.Collapsed;
                    phoneProgress.Visibility = Visibility.Collapsed;
                    if (code.Length != CodeInputFrame.CodeLength)
                    {
                        phoneDialog.IsPrimaryButtonEnabled = false;
                        phoneCodeFrame.Status.Text = "Введите 6 цифр кода.";
                        return;
                    }

                    phoneProgress.IsActive = true;
                    phoneProgress.Visibility = Visibility.Visible;
                    try
                    {
                        await CloudApi.VerifyPasswordResetChannelCodeAsync(login, code);
                        phoneDialog.IsPrimaryButtonEnabled = true;
                    }
                    catch (Exception exception)
                    {
                        phoneDialog.IsPrimaryButtonEnabled = false;
                        phoneCodeFrame.Status.Text = exception.Message;
                        phoneRequestButton.Visibility = Visibility.Visible;
                    }
                    finally
                    {
                        phoneProgress.IsActive = false;
                        phoneProgress.Visibility = Visibility.Collapsed;
                    }
                }

                phoneDialog.Opened += (_, _) => _ = CloudApi.SendPasswordResetCodeAsync(login);
                phoneCodeFrame.CodeChanged += (_, _) => phoneDialog.DispatcherQueue.TryEnqueue(verifyPhoneCode);
                phoneRequestButton.Click += (_, _) => phoneDialog.DispatcherQueue.TryEnqueue(async () =>
                {
                    phoneRequestButton.Visibility = Visibility.Collapsed;
                    try
                    {
                        await CloudApi.CreatePasswordResetSessionAsync(storeId, form.ConfigurationId is null && string.IsNullOrWhiteSpace(form.DeviceName) ? deviceName : form.DeviceName, form.Phone, form.FullName, null, form.Description ?? "Сайт восстановления Ixroto Work", selectedCompanyId, form.RequestedStoreId, AccessProfile.EmployeeTablet, false, form.InquiryConfigurationKey, form.InquiryRequestId);
                        await CloudApi.SendPasswordResetCodeAsync(login);
                    }
                    catch (Exception exception)
                    {
                        phoneCodeFrame.Status.Text = exception.Message;
                        phoneRequestButton.Visibility = Visibility.Visible;
                    }
                });
                if (await phoneDialog.ShowAsync() != ContentDialogResult.Primary) return;
            }
        }
        catch (Exception exception)
        { LoginStatus.Text = exception.Message; }
    }
#endif

    // Another copy stands in MainWindow.DebtPaymentsTransfersSearch.cs, the one built.
#if IXROTO_OTHER_VERSION
    internal static string SearchNormalize(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // Lowercases, folds ё, й and the Tajik letters onto plain Russian ones, then drops
        // everything but letters and digits. Example: "Қанд-Ёк" becomes "кандек".
        var mapped = value.ToLowerInvariant().Replace('ё', 'е').Replace('й', 'и').Replace('ӣ', 'и').Replace('қ', 'к').Replace('ӯ', 'у').Replace('ў', 'у').Replace('ҳ', 'х').Replace('ҷ', 'ч').Replace('ғ', 'г');
        var builder = new System.Text.StringBuilder(mapped.Length);
        foreach (var c in mapped) if (char.IsLetterOrDigit(c)) builder.Append(c);
        return builder.ToString();
    }
#endif
    // Another copy stands in MainWindow.DebtPaymentsTransfersSearch.cs, the one built.
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// A query that normalizes to empty, such as "-" or "", matches every text.
    /// </summary>
    internal static bool SearchMatches(string text, string query) { var needle = SearchNormalize(query); return needle.Length == 0 || SearchNormalize(text).Contains(needle, StringComparison.Ordinal); }
#endif

    // Another copy stands in MainWindow.DebtPaymentsTransfersSearch.cs, the one built.
#if IXROTO_OTHER_VERSION
    private static decimal ParseDecimal(string value)
    {
        // Both comma and dot act as the decimal separator. Blank or unparsable text yields 0, and
        // so does "1,234.50", which turns into "1.234.50".
        return string.IsNullOrWhiteSpace(value)
            ? 0m
            : decimal.TryParse(value.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var amount) ? amount : 0m;
    }
#endif

    internal static (decimal Amount, string Currency) SafeSaleTotal(SaleTransaction sale)
    {
        // Only IxrotoDomainException falls back to the recount. Any other exception from Total
        // goes to the caller.
        try { return (sale.Total.Amount, sale.Total.Currency); }
        catch (IxrotoDomainException)
        {
            var total = 0m;
            // If Total cannot be computed, it is rebuilt from the lines. Service lines add
            // nothing, return lines subtract price × quantity, and all others add it. Example: 3 ×
            // 10.00 plus a return of 1 × 5.00 with a 2.00 discount gives 30 − 5 − 2 = 23.00.
            foreach (var line in sale.Lines) total += line.Kind switch { SaleLineKind.Service => 0m, SaleLineKind.Return => -line.UnitPrice.Amount * line.Quantity, _ => line.UnitPrice.Amount * line.Quantity };
            total -= sale.Discount?.Amount ?? 0m;
            // The recount is rounded to 2 decimals and takes its currency from Paid, not from the
            // lines.
            return (Math.Round(total, 2), sale.Paid.Currency);
        }
    }
}
