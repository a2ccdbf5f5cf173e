// Members of MainWindow.SupplyOrdersAndDrafts.cs written against another version of the program
// (other client APIs, types or UI helpers). Nothing in the build calls them; this file is kept for
// reference and is excluded from the build.
using System.Globalization;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Loads products, turns them into picker options and shows a line form. Valid input becomes a
    /// draft line tagged with the picked product's id, added to supplierDraftLines, and the list is
    /// re-rendered. Errors are shown in supplierDraftError rather than as dialogs.
    /// </summary>
    private async Task ShowAddLineFromCatalogDialogAsync()
    {
        if (supplyGateway is null) return;
        var dto = await supplyGateway.ListProductsForAssortmentAsync(null, 200, CancellationToken.None);
        // A blank barcode shows the name alone; otherwise the label is the name and barcode joined
        // by " · ".
        var options = dto
            .Select(p => new SelectOption(p.ProductId, string.IsNullOrWhiteSpace(p.Barcode) ? p.Name : $"{p.Name} · {p.Barcode}"))
            .ToArray();
        // When there are no products, no dialog opens; the message goes to the draft error text
        // instead.
        if (options.Length == 0)
        {
            supplierDraftError!.Text = "Каталог пуст — заведите сначала товары в «Ассортименте».";
            supplierDraftError.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            return;
        }
        var picker = new ProductPicker(options);
        // Quantity has a positive minimum, while cost may be zero. Sale price starts as NaN, which
        // leaves its box empty to mean no sale price was entered.
        var qty = new Microsoft.UI.Xaml.Controls.NumberBox { Header = "Количество (шт)", Minimum = 0.000001, Value = 1, SpinButtonPlacementMode = Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Inline };
        var cost = new Microsoft.UI.Xaml.Controls.NumberBox { Header = "Закупочная цена за единицу", Minimum = 0, Value = 0, SpinButtonPlacementMode = Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Inline };
        var sale = new Microsoft.UI.Xaml.Controls.NumberBox { Header = "Цена продажи (необязательно)", Minimum = 0, Value = double.NaN, SpinButtonPlacementMode = Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Inline };
        var expiry = new Microsoft.UI.Xaml.Controls.TextBox { Header = "Срок годности (дд.мм.гггг, необязательно)", PlaceholderText = "31.12.2027" };
        var batch = new Microsoft.UI.Xaml.Controls.TextBox { Header = "Партия (необязательно)" };
        var panel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 12, Width = 540, Children = { picker, qty, cost, sale, expiry, batch } };
        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Добавить позицию из каталога",
            Content = panel,
            PrimaryButtonText = "Добавить",
            CloseButtonText = "Отмена",
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
        };
        if (await dialog.ShowAsync() != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) return;
        // Quantity and cost are formatted with the invariant culture, so 1.5 is passed as "1.5"
        // whatever the user's locale. The product name comes from the picker, and the second
        // argument is an empty string. A failed build shows its error and adds nothing.
        if (!TryBuildDraftLine(IxrotoErpUi.NameOf(picker), string.Empty, batch.Text, expiry.Text, qty.Value.ToString(CultureInfo.InvariantCulture), cost.Value.ToString(CultureInfo.InvariantCulture), FormatNumberBoxValue(sale.Value), out var line, out var error))
        {
            supplierDraftError!.Text = error;
            supplierDraftError.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            return;
        }
        // The line is copied with the picker's product id set, because TryBuildDraftLine received
        // only the name.
        supplierDraftLines.Add(line with { ProductId = picker.SelectedProductId });
        RenderSupplierDraftLines();
    }

    private async Task SubmitSupplierDraftAsync()
    {
        if (supplyGateway is null) return;
        // The old error is hidden before any check, so only messages from this attempt are shown.
        supplierDraftError!.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        // Submission needs the gateway to know its supplier; the pattern extracts the id from the
        // nullable property.
        if (supplyGateway.SupplierId is not { } supplierId)
        {
            supplierDraftError.Text = "Гейтвей не знает идентификатор поставщика.";
            supplierDraftError.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            return;
        }
        // Submission stops here when the pharmacy combo is missing or the draft has no lines.
        if (supplierDraftPharmacyCombo is null || supplierDraftLines.Count == 0)
        {
            supplierDraftError.Text = "Укажите аптеку и хотя бы одну позицию.";
            supplierDraftError.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            return;
        }
        // SelectedIndex is -1 when nothing in the list is chosen.
        if (supplierDraftPharmacyCombo.SelectedIndex < 0)
        {
            supplierDraftError.Text = "Выберите аптеку-получателя из списка (или добавьте через «Новая»).";
            supplierDraftError.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            return;
        }
        // The selected item is cast to SelectOption, which assumes the combo is filled with those
        // options.
        var pharmacyId = ((SelectOption)supplierDraftPharmacyCombo.SelectedItem).Id;
        var request = new Ixroto.Application.Suppliers.CreateDistributionOrderRequest(
            SupplierId: supplierId,
            PharmacyId: pharmacyId,
            Note: NullIfBlank(supplierDraftNoteBox?.Text),
            Lines: supplierDraftLines.ToArray());
        // The button stays disabled while the request runs, and the finally block re-enables it on
        // every path.
        supplierDraftSubmitButton!.IsEnabled = false;
        try
        {
            var order = await supplyGateway.CreateOfferedOrderAsync(request, CancellationToken.None);
            // The draft is cleared only after the gateway returns an order, so on any exception
            // the lines stay for another try.
            supplierDraftLines.Clear();
            RenderSupplierDraftLines();
            if (supplierDraftNoteBox is not null) supplierDraftNoteBox.Text = string.Empty;
            supplierDraftError.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            if (supplierDraftCard is not null) supplierDraftCard.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            await new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                XamlRoot = Content.XamlRoot,
                Title = "Поставка создана",
                Content = $"Заказ №{order.Id:D} назначен аптеке «{order.PharmacyName}». Остался в статусе «Предложено», пока аптечные пользователи его не примут.",
                CloseButtonText = "OK",
                DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close,
            }.ShowAsync();
            await LoadSupplyOrdersSectionAsync();
        }
        catch (Ixroto.Application.Suppliers.DistributionOutOfStockException outOfStock)
        {
            // "0.##" drops a zero fraction and keeps at most two decimals, so 3 shows as "3" and
            // 2.5 as "2.5". The assortment is then refreshed so the current stock can be seen.
            supplierDraftError.Text = $"«{outOfStock.ProductName}»: доступно {outOfStock.Available:0.##}, запрошено {outOfStock.Requested:0.##}.";
            supplierDraftError.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            await RefreshSupplierAssortmentIfAvailableAsync();
        }
        catch (Ixroto.Application.Suppliers.DistributionExpiredBatchException expired)
        {
            // An expired batch only shows the message; the draft and assortment are left as they
            // are.
            supplierDraftError.Text = $"Заказ отклонён: в отгрузке просроченная партия «{expired.BatchNumber}». Сначала спишите её на складе.";
            supplierDraftError.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        }
        catch (Exception ex)
        {
            // Any other failure shows the raw exception message after a fixed prefix.
            supplierDraftError.Text = "Не удалось создать заказ: " + ex.Message;
            supplierDraftError.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        }
        finally
        {
            supplierDraftSubmitButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Asks for confirmation, disables the button, cancels the order and reloads the orders
    /// section. If the gateway refuses because the order has moved on, it explains why and still
    /// reloads, so the list shows the order's current status.
    /// </summary>
    private async Task CancelSupplierOrderWithConfirmAsync(Ixroto.Application.Suppliers.DistributionOrderDto order, Microsoft.UI.Xaml.Controls.Button cancelButton)
    {
        if (supplyGateway is null) return;
        var confirmed = await IxrotoErpUi.ShowConfirmAsync(
            Content.XamlRoot,
            "Отменить заказ поставщика",
            $"Отменить заказ №{order.Id:D} в адрес аптеки «{order.PharmacyName}»? Заказ выйдет из очереди аптеки.");
        if (!confirmed) return;
        cancelButton.IsEnabled = false;
        try
        {
            // An order already accepted by the pharmacy raises
            // DistributionActionNotAllowedException, handled below.
            await supplyGateway.CancelOrderAsync(order.Id, CancellationToken.None);
            await LoadSupplyOrdersSectionAsync();
        }
        catch (Ixroto.Application.Suppliers.DistributionActionNotAllowedException)
        {
            await IxrotoErpUi.ShowMessageAsync(Content.XamlRoot, "Заказ уже обработан", "После предложения аптека приняла заказ — отменить его больше нельзя.");
            await LoadSupplyOrdersSectionAsync();
        }
        catch (Exception ex)
        {
            await IxrotoErpUi.ShowMessageAsync(Content.XamlRoot, "Не удалось отменить заказ", ex.Message);
        }
        finally
        {
            // The clicked button is re-enabled whatever the outcome.
            cancelButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Replaces the recipient combo's items with id/name options and selects the first when there
    /// are any. A load error goes to externalDraftError and leaves the existing items in place.
    /// </summary>
    private async Task RefreshExternalRecipientsComboAsync()
    {
        if (externalDraftRecipientCombo is null) return;
        try
        {
            var recipients = await supplyGateway!.ListExternalRecipientsAsync(CancellationToken.None);
            externalDraftRecipientCombo.ItemsSource = recipients.Select(r => new SelectOption(r.Id, r.Name)).ToArray();
            // With an empty list, the selection is not set here.
            if (externalDraftRecipientCombo.ItemsSource is SelectOption[] o && o.Length > 0)
                externalDraftRecipientCombo.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            externalDraftError!.Text = "Не удалось загрузить список аптек-получателей: " + ex.Message;
            externalDraftError.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        }
    }

    /// <summary>
    /// Asks for a recipient name of up to 256 characters and passes it to the gateway untrimmed. On
    /// success, the combo is reloaded and the new recipient selected. Validation messages from the
    /// gateway are shown as they are.
    /// </summary>
    private async Task ShowAddExternalRecipientDialogAsync()
    {
        if (supplyGateway is null || externalDraftRecipientCombo is null) return;
        var name = new Microsoft.UI.Xaml.Controls.TextBox { Header = "Название аптеки", MaxLength = 256 };
        var panel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 12, Width = 480, Children = { name } };
        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Новая аптека-получатель",
            Content = panel,
            PrimaryButtonText = "Добавить",
            CloseButtonText = "Отмена",
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
        };
        if (await dialog.ShowAsync() != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) return;
        try
        {
            var added = await supplyGateway.AddExternalRecipientAsync(name.Text, CancellationToken.None);
            await RefreshExternalRecipientsComboAsync();
            // The new recipient is found by id in the reloaded options. FindIndex returns -1 when
            // it is absent, which leaves the combo with no selection.
            externalDraftRecipientCombo!.SelectedIndex = Array.FindIndex(
                ((SelectOption[])externalDraftRecipientCombo.ItemsSource!).ToArray(),
                o => o.Id == added.Id);
        }
        catch (Ixroto.Application.Suppliers.DistributionValidationException ex)
        {
            // The validation exception's message is shown without a prefix, unlike other failures.
            externalDraftError!.Text = ex.Message;
            externalDraftError.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        }
        catch (Exception ex)
        {
            externalDraftError!.Text = "Не удалось добавить аптеку: " + ex.Message;
            externalDraftError.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        }
    }
}
