/*
 * Builds the modal dialogs for the supplier side: editing catalog offers, adding lines to the
 * supplier and external order drafts, creating external recipients and issuing supplier link
 * invites. Each dialog builds its fields with IxrotoErpUi helpers and appends a collapsed error
 * TextBlock to the StackPanel content. Its PrimaryButtonClick handler validates the input and sets
 * args.Cancel to keep the dialog open when something fails. Handlers that call the server take a
 * deferral and disable the primary button during the call, and they pass results out through
 * captured locals that are read after ShowAsync returns. The draft dialogs only append to the
 * in-memory supplierDraftLines and externalDraftLines lists.
 */
using System.Globalization;
using Ixroto.Application;
using Ixroto.Application.Suppliers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow
{
    // =================================================================
    // Каталог предложений поставщика.
    // =================================================================

    private async Task<bool> OpenSupplierOfferDialogAsync(SupplierCatalogOfferDto? existing)
    {
        // A null argument opens the dialog in create mode. An existing offer pre-fills the fields
        // and turns the save into an update by its Id. The method returns true only when the
        // server call completed without throwing.
        var saved = false;
        var dialog = new ContentDialog
        {
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = this.Content.XamlRoot,
            Title = existing is null ? "Новая позиция каталога" : "Редактирование позиции",
        };
        // The casts of dialog.Content to Panel and StackPanel below need DialogField to return a
        // StackPanel; any other type makes the cast throw.
        dialog.Content = IxrotoErpUi.DialogField("Название", out TextBox nameBox, placeholder: "Парацетамол 500 мг");
        IxrotoErpUi.AddRow((Panel)dialog.Content, "Цена (₽)", out _, out TextBox priceBox, placeholder: "150.00");
        IxrotoErpUi.AddRow((Panel)dialog.Content, "Штрихкод", out _, out TextBox barcodeBox, placeholder: "4600000000012");
        IxrotoErpUi.AddRow((Panel)dialog.Content, "Производитель", out _, out TextBox manufacturerBox);
        IxrotoErpUi.AddRow((Panel)dialog.Content, "Единиц в упаковке", out _, out TextBox packBox, placeholder: "10");
        IxrotoErpUi.AddRow((Panel)dialog.Content, "Минимальный заказ (шт)", out _, out TextBox moqBox, placeholder: "1");
        // The row is kept, not just the toggle, so the whole line can be hidden for new offers.
        var activeRow = IxrotoErpUi.AddRow((Panel)dialog.Content, "Активно", out _, out ToggleSwitch activeToggle);
        activeToggle.IsOn = true;

        var errorText = new TextBlock { Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"), TextWrapping = TextWrapping.Wrap, FontSize = 12, Visibility = Visibility.Collapsed };
        ((StackPanel)dialog.Content).Children.Add(errorText);

        // A new offer hides the active switch, and the request then sends IsActive as null instead
        // of the toggle value.
        if (existing is null)
        {
            activeToggle.Visibility = Visibility.Collapsed;
            activeRow.Visibility = Visibility.Collapsed;
        }

        if (existing is not null)
        {
            nameBox.Text = existing.Name;
            barcodeBox.Text = existing.Barcode ?? "";
            manufacturerBox.Text = existing.Manufacturer ?? "";
            // The format "0.##" with the invariant culture gives a dot separator and at most two
            // decimals: 150 gives "150", 150.5 gives "150.5", and 150.456 rounds to "150.46".
            priceBox.Text = existing.UnitPrice.ToString("0.##", CultureInfo.InvariantCulture);
            packBox.Text = existing.PackSize?.ToString() ?? "";
            moqBox.Text = existing.Moq?.ToString(CultureInfo.InvariantCulture) ?? "";
            activeToggle.IsOn = existing.IsActive;
        }

        dialog.PrimaryButtonClick += async (s, args) =>
        {
            // The deferral holds the close decision until the awaited save finishes. The outer
            // finally completes it on every path, including the early validation returns.
            var deferral = args.GetDeferral();
            try
            {
                // The name is trimmed, so a name of only spaces becomes empty and is rejected.
                var name = nameBox.Text?.Trim() ?? "";
                if (name.Length == 0)
                {
                    errorText.Text = "Укажите название товара.";
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                    return;
                }
                // Unparseable text, zero and negative prices are all rejected before any request
                // is built.
                if (!TryParseMoney(priceBox.Text, out var price) || price <= 0)
                {
                    errorText.Text = "Укажите цену больше нуля.";
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                    return;
                }
                int? packSize = null;
                // Pack size is optional. A blank box gives null, "10" gives 10, and "0" or "1.5"
                // fails because int.TryParse accepts only whole numbers.
                if (!string.IsNullOrWhiteSpace(packBox.Text))
                {
                    if (!int.TryParse(packBox.Text.Trim(), CultureInfo.InvariantCulture, out var ps) || ps <= 0)
                    {
                        errorText.Text = "Единиц в упаковке — целое число больше нуля (или пусто).";
                        errorText.Visibility = Visibility.Visible;
                        args.Cancel = true;
                        return;
                    }
                    packSize = ps;
                }
                decimal? moq = null;
                if (!string.IsNullOrWhiteSpace(moqBox.Text))
                {
                    // The minimum order uses the money parser, so unlike pack size it accepts
                    // fractions such as 2.5. Blank gives null, and zero is rejected.
                    if (!TryParseMoney(moqBox.Text, out var m) || m <= 0)
                    {
                        errorText.Text = "Минимальный заказ — число больше нуля (или пусто).";
                        errorText.Visibility = Visibility.Visible;
                        args.Cancel = true;
                        return;
                    }
                    moq = m;
                }

                // All validation is done before the button is disabled, so a failed check returns
                // without changing the button state.
                var request = new SupplierCatalogOfferUpsertRequest(
                    Name: name,
                    Barcode: NullIfBlank(barcodeBox.Text),
                    Manufacturer: NullIfBlank(manufacturerBox.Text),
                    UnitPrice: price,
                    PackSize: packSize,
                    IsActive: existing is null ? null : activeToggle.IsOn,
                    Moq: moq);
                s.IsPrimaryButtonEnabled = false;
                errorText.Visibility = Visibility.Collapsed;
                try
                {
                    // The existing offer's Id selects the update; without one a new offer is
                    // created from the same request.
                    if (existing is null)
                        await supplyGateway.CreateOfferAsync(request, CancellationToken.None);
                    else
                        await supplyGateway.UpdateOfferAsync(existing.Id, request, CancellationToken.None);
                    // Set only after the call returns without an exception. The exception paths
                    // set Cancel, so the dialog closes by this button only on success.
                    saved = true;
                }
                catch (ApiRuleException ex)
                {
                    errorText.Text = ex.Message;
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
                catch (Exception ex)
                {
                    errorText.Text = $"Не удалось сохранить позицию: {ex.Message}";
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
                finally { s.IsPrimaryButtonEnabled = true; }
            }
            finally { deferral.Complete(); }
        };
        await dialog.ShowAsync();
        return saved;
    }

    // =================================================================
    // Черновик заказа с закупочного рынка.
    // =================================================================

    private async void OpenAddSupplierDraftLineDialog()
    {
        // Draft lines are picked from supplierOffers, so an empty catalog stops here with a hint
        // instead of an empty picker.
        if (supplierOffers.Count == 0)
        {
            ShowAction("Сначала добавьте позиции в свой каталог поставщика.");
            return;
        }
        var dialog = new ContentDialog
        {
            Title = "Добавить в черновик",
            PrimaryButtonText = "Добавить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = this.Content.XamlRoot,
        };
        dialog.Content = IxrotoErpUi.DialogField("Позиция каталога", out ComboBox offerCombo);
        // Each item's Tag holds the offer DTO itself. UpdateCost and the click handler read it
        // back to get the price, name and barcode.
        foreach (var offer in supplierOffers)
            offerCombo.Items.Add(new ComboBoxItem { Content = $"{offer.Name} — {offer.UnitPrice.ToString("0.##", CultureInfo.InvariantCulture)} ₽", Tag = offer });
        offerCombo.SelectedIndex = 0;

        IxrotoErpUi.AddRow((Panel)dialog.Content, "Серия / партия", out _, out TextBox batchBox, placeholder: "АВТО");
        // The placeholder shows today plus one year in the dd.MM.yyyy form TryBuildDraftLine
        // reads, e.g. 10.03.2025 gives "10.03.2026".
        IxrotoErpUi.AddRow((Panel)dialog.Content, "Срок годности (ДД.ММ.ГГГГ)", out _, out TextBox expiryBox, placeholder: DateTime.Today.AddYears(1).ToString("dd.MM.yyyy"));
        IxrotoErpUi.AddRow((Panel)dialog.Content, "Количество", out _, out TextBox qtyBox, placeholder: "10");
        IxrotoErpUi.AddRow((Panel)dialog.Content, "Цена закупки, ₽", out _, out TextBox costBox);
        IxrotoErpUi.AddRow((Panel)dialog.Content, "Цена продажи, ₽", out _, out TextBox saleBox);

        var errorText = new TextBlock { Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"), TextWrapping = TextWrapping.Wrap, FontSize = 12, Visibility = Visibility.Collapsed };
        ((StackPanel)dialog.Content).Children.Add(errorText);

        // Picking another offer overwrites the purchase price box with that offer's unit price and
        // replaces any typed value.
        offerCombo.SelectionChanged += (_, _) => UpdateCost();
        void UpdateCost()
        {
            if (offerCombo.SelectedItem is ComboBoxItem item && item.Tag is SupplierCatalogOfferDto offer)
                costBox.Text = offer.UnitPrice.ToString("0.##", CultureInfo.InvariantCulture);
        }

        // The handler is synchronous, with no deferral, because it only validates locally and
        // appends to the draft list.
        dialog.PrimaryButtonClick += (s, args) =>
        {
            if (offerCombo.SelectedItem is not ComboBoxItem picked
                || picked.Tag is not SupplierCatalogOfferDto offer)
            {
                errorText.Text = "Выберите позицию каталога.";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }
            // The name and barcode come from the chosen offer and the rest from the text boxes. On
            // failure the error text from TryBuildDraftLine is shown and Cancel keeps the dialog
            // open.
            if (TryBuildDraftLine(offer.Name, offer.Barcode, batchBox.Text, expiryBox.Text, qtyBox.Text, costBox.Text, saleBox.Text, out var line, out var error))
            {
                supplierDraftLines.Add(line);
                return;
            }
            errorText.Text = error;
            errorText.Visibility = Visibility.Visible;
            args.Cancel = true;
        };
        await dialog.ShowAsync();
        // Runs after the dialog closes by either button, so the rendered list includes any line
        // just added.
        RenderSupplierDraftLines();
    }

    private async void OpenAddSupplierDraftLineManualDialog()
    {
        var dialog = new ContentDialog
        {
            Title = "Произвольная позиция",
            PrimaryButtonText = "Добавить",
            CloseButtonText = "Отмена",
            XamlRoot = this.Content.XamlRoot,
        };
        // The fields match the catalog dialog, but the name and barcode are typed in. The barcode
        // goes through NullIfBlank before TryBuildDraftLine.
        dialog.Content = IxrotoErpUi.DialogField("Название", out TextBox nameBox);
        IxrotoErpUi.AddRow((Panel)dialog.Content, "Штрихкод", out _, out TextBox barcodeBox, placeholder: "(необязательно)");
        IxrotoErpUi.AddRow((Panel)dialog.Content, "Серия / партия", out _, out TextBox batchBox, placeholder: "АВТО");
        IxrotoErpUi.AddRow((Panel)dialog.Content, "Срок годности (ГГГГ-ММ-ДД)", out _, out TextBox expiryBox, placeholder: DateTime.Today.AddYears(1).ToString("yyyy-MM-dd"));
        IxrotoErpUi.AddRow((Panel)dialog.Content, "Количество", out _, out TextBox qtyBox);
        IxrotoErpUi.AddRow((Panel)dialog.Content, "Цена закупки, ₽", out _, out TextBox costBox);
        IxrotoErpUi.AddRow((Panel)dialog.Content, "Цена продажи, ₽", out _, out TextBox saleBox);
        var errorText = new TextBlock { Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"), TextWrapping = TextWrapping.Wrap, FontSize = 12, Visibility = Visibility.Collapsed };
        ((StackPanel)dialog.Content).Children.Add(errorText);

        dialog.PrimaryButtonClick += (s, args) =>
        {
            // On success the line is appended to supplierDraftLines and the dialog closes;
            // otherwise the returned error is shown and the dialog stays open.
            if (TryBuildDraftLine(nameBox.Text, NullIfBlank(barcodeBox.Text), batchBox.Text, expiryBox.Text, qtyBox.Text, costBox.Text, saleBox.Text, out var line, out var error) is true)
            {
                supplierDraftLines.Add(line);
                return;
            }
            errorText.Text = error;
            errorText.Visibility = Visibility.Visible;
            args.Cancel = true;
        };
        await dialog.ShowAsync();
    }

    // =================================================================
    // Заказ внешней аптеке-получателю.
    // =================================================================

    private async Task OpenAddExternalDraftLineDialogAsync()
    {
        // Builds one external order line in memory only; nothing is sent to the server here.
        var dialog = new ContentDialog
        {
            Title = "Добавить позицию",
            PrimaryButtonText = "Добавить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = this.Content.XamlRoot,
        };
        dialog.Content = IxrotoErpUi.DialogField("Название", out TextBox nameBox);
        IxrotoErpUi.AddRow((Panel)dialog.Content, "Штрихкод", out _, out TextBox barcodeBox, placeholder: "(необязательно)");
        IxrotoErpUi.AddRow((Panel)dialog.Content, "Количество", out _, out TextBox qtyBox);
        IxrotoErpUi.AddRow((Panel)dialog.Content, "Цена продажи, ₽", out _, out TextBox priceBox);
        var errorText = new TextBlock { Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"), TextWrapping = TextWrapping.Wrap, FontSize = 12, Visibility = Visibility.Collapsed };
        ((StackPanel)dialog.Content).Children.Add(errorText);

        dialog.PrimaryButtonClick += (s, args) =>
        {
            // The checks run in order (name, quantity, price), and only the first failure is
            // shown.
            var name = nameBox.Text?.Trim() ?? "";
            if (name.Length == 0)
            {
                errorText.Text = "Укажите название товара.";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }
            // Quantity uses the money parser, so a fractional value such as 2.5 is accepted, while
            // zero and negatives are rejected.
            if (!TryParseMoney(qtyBox.Text, out var qty) || qty <= 0)
            {
                errorText.Text = "Количество должно быть числом больше нуля.";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }
            if (!TryParseMoney(priceBox.Text, out var price) || price <= 0)
            {
                errorText.Text = "Цена должна быть числом больше нуля.";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }
            externalDraftLines.Add(new ExternalOrderLineRequest(name, NullIfBlank(barcodeBox.Text), qty, price));
        };
        await dialog.ShowAsync();
    }

    private async Task OpenAddExternalRecipientDialogAsync()
    {
        // Set only when the server returns a recipient; later code reads it after the dialog
        // closes to decide whether to reload.
        ExternalRecipientDto? created = null;
        var dialog = new ContentDialog
        {
            Title = "Новая аптека-получатель",
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = this.Content.XamlRoot,
        };
        dialog.Content = IxrotoErpUi.DialogField("Название", out TextBox nameBox);
        IxrotoErpUi.AddRow((Panel)dialog.Content, "Адрес", out _, out TextBox addressBox);
        IxrotoErpUi.AddRow((Panel)dialog.Content, "Телефон", out _, out TextBox phoneBox);
        IxrotoErpUi.AddRow((Panel)dialog.Content, "Примечание", out _, out TextBox noteBox);
        var errorText = new TextBlock { Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"), TextWrapping = TextWrapping.Wrap, FontSize = 12, Visibility = Visibility.Collapsed };
        ((StackPanel)dialog.Content).Children.Add(errorText);

        dialog.PrimaryButtonClick += async (s, args) =>
        {
            var deferral = args.GetDeferral();
            try
            {
                // A name of only spaces is rejected before the button is disabled or any request
                // is sent.
                if (string.IsNullOrWhiteSpace(nameBox.Text))
                {
                    errorText.Text = "Укажите название аптеки-получателя.";
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                    return;
                }
                s.IsPrimaryButtonEnabled = false;
                errorText.Visibility = Visibility.Collapsed;
                try
                {
                    created = await supplyGateway.CreateExternalRecipientAsync(new ExternalRecipientUpsertRequest(
                        nameBox.Text.Trim(),
                        NullIfBlank(addressBox.Text),
                        NullIfBlank(phoneBox.Text),
                        NullIfBlank(noteBox.Text),
                        null), CancellationToken.None);
                }
                catch (ApiRuleException ex)
                {
                    errorText.Text = ex.Message;
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
                catch (Exception ex)
                {
                    errorText.Text = $"Не удалось сохранить получателя: {ex.Message}";
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
                finally { s.IsPrimaryButtonEnabled = true; }
            }
            finally { deferral.Complete(); }
        };
        await dialog.ShowAsync();

        // Nothing is reloaded when no recipient was created or the draft page has no recipient
        // combo.
        if (created is null || externalDraftRecipientCombo is null) return;
        // The recipients are reloaded first so that the new one is among the combo items before it
        // is selected.
        await LoadExternalDraftRecipientsAsync();
        // The item is matched by the Guid in its Tag. If no item matches, FirstOrDefault gives
        // null and the selection is cleared.
        externalDraftRecipientCombo.SelectedItem = externalDraftRecipientCombo.Items
            .OfType<ComboBoxItem>()
            .FirstOrDefault(i => (Guid?)i.Tag == created.Id);
    }

    /// <summary>
    /// Selects the item whose Tag equals previous. When previous is null, an item with a null Tag
    /// matches, because (Guid?)null == null is true. If nothing matches, the selection is cleared.
    /// </summary>
    private static void RestoreComboSelection(ComboBox combo, Guid? previous) =>
        combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (Guid?)i.Tag == previous);

    // =================================================================
    // Приглашение поставщика.
    // =================================================================

    private async Task OpenSupplierInviteDialogAsync(IEnumerable<(Guid Id, string Name)> stores)
    {
        // invite and storeName carry the handler's result out of the dialog and stay null unless
        // the server call succeeds.
        SupplierLinkInviteResult? invite = null;
        string? storeName = null;
        var dialog = new ContentDialog
        {
            Title = "Пригласить поставщика",
            PrimaryButtonText = "Создать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = this.Content.XamlRoot,
        };
        dialog.Content = IxrotoErpUi.DialogField("Аптека", out ComboBox storeCombo);
        foreach (var store in stores)
            storeCombo.Items.Add(new ComboBoxItem { Content = store.Name, Tag = store.Id });
        // With no stores nothing is selected, and clicking Create shows the choose-a-store error
        // instead of calling the server.
        if (storeCombo.Items.Count > 0) storeCombo.SelectedIndex = 0;
        var errorText = new TextBlock { Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"), TextWrapping = TextWrapping.Wrap, FontSize = 12, Visibility = Visibility.Collapsed };
        ((StackPanel)dialog.Content).Children.Add(errorText);

        dialog.PrimaryButtonClick += async (s, args) =>
        {
            var deferral = args.GetDeferral();
            try
            {
                if ((storeCombo.SelectedItem as ComboBoxItem)?.Tag is not Guid storeId)
                {
                    errorText.Text = "Выберите аптеку.";
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                    return;
                }
                s.IsPrimaryButtonEnabled = false;
                errorText.Visibility = Visibility.Collapsed;
                try
                {
                    invite = await syncClient.CreateSupplierInviteAsync(new CreateSupplierLinkInviteRequest(storeId), CancellationToken.None);
                    // The store name is captured only after a successful call, from the selected
                    // item's Content. It becomes null if that Content is not a string.
                    storeName = (storeCombo.SelectedItem as ComboBoxItem)?.Content as string;
                }
                catch (ApiRuleException ex)
                {
                    errorText.Text = ex.Message;
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
                catch (Exception ex)
                {
                    errorText.Text = $"Не удалось создать приглашение: {ex.Message}";
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
                finally { s.IsPrimaryButtonEnabled = true; }
            }
            finally { deferral.Complete(); }
        };
        await dialog.ShowAsync();

        // The code dialog opens only after this dialog has closed, because WinUI allows only one
        // ContentDialog open at a time.
        if (invite is not null)
            await ShowSupplierInviteCodeAsync(invite, storeName);
    }

    private async Task ShowSupplierInviteCodeAsync(SupplierLinkInviteResult invite, string? storeName)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = storeName is null
                ? "Передайте этот код поставщику."
                : $"Передайте этот код поставщику для аптеки «{storeName}».",
            TextWrapping = TextWrapping.Wrap,
        });
        // The code is shown in a read-only TextBox, so it can still be selected and copied by hand
        // if the clipboard call fails.
        panel.Children.Add(new TextBox { Text = invite.InviteCode, IsReadOnly = true });
        var copyButton = new Button { Content = "Скопировать код" };
        copyButton.Click += (_, _) =>
        {
            try
            {
                // The button label changes only after the clipboard call succeeds. An exception
                // leaves the label as it was and shows a hint to copy the code by hand.
                var package = new DataPackage();
                package.SetText(invite.InviteCode);
                Clipboard.SetContent(package);
                copyButton.Content = "Скопировано ✓";
            }
            catch (Exception ex)
            {
                ShowAction($"Не удалось скопировать код: {ex.Message}. Выделите его и скопируйте вручную.");
            }
        };
        panel.Children.Add(copyButton);

        // The dialog has only a close button, so the method returns nothing, and closing it is the
        // only outcome.
        var dialog = new ContentDialog
        {
            Title = "Приглашение создано",
            Content = panel,
            CloseButtonText = "Закрыть",
            XamlRoot = this.Content.XamlRoot,
        };
        await dialog.ShowAsync();
    }
}
