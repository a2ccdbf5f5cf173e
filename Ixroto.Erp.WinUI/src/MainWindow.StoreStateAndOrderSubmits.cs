/*
 * Handles store administration and order submission from the main window: showing a new staff
 * member's one-time credentials, enabling or disabling a pharmacy, and sending external-delivery,
 * marketplace and supplier distribution orders. The three submit methods share one flow. They
 * quietly return if a required control is missing and clear the old error. They then require a
 * Guid tag on the selected recipient item and validate the lines with domain rules, turning
 * IxrotoDomainException into inline error text. Next they disable the submit button, call the
 * server, and reset or reload on success. API rule messages are shown as they are, other failures
 * get a prefix, and the button is re-enabled in finally. The nested enums list navigation sections
 * and session kinds.
 */
using Ixroto.Application;
using Ixroto.Application.Erp;
using Ixroto.Application.Suppliers;
using Ixroto.Domain;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Stacks an intro line and the login and password in bold into a dialog whose only button is
    /// the close button, then posts a status line once the dialog is dismissed.
    /// </summary>
    private async Task ShowStaffCredentialsAsync(string displayName, string storeName, string userName, string password)
    {
        var credentials = new StackPanel { Spacing = 8 };
        credentials.Children.Add(new TextBlock
        {
            Text = $"Сотрудник «{displayName}» создан для «{storeName}». Передайте эти данные для входа — временный пароль показывается один раз.",
            TextWrapping = TextWrapping.Wrap,
        });
        credentials.Children.Add(new TextBlock { Text = $"Логин: {userName}", FontWeight = FontWeights.SemiBold });
        credentials.Children.Add(new TextBlock { Text = $"Пароль: {password}", FontWeight = FontWeights.SemiBold });
        var dialog = new ContentDialog
        {
            Title = "Данные для входа",
            Content = credentials,
            CloseButtonText = "Готово",
            XamlRoot = Content.XamlRoot,
        };
        // The result is discarded because closing is the only possible outcome; the status message
        // waits until the dialog is gone.
        _ = await dialog.ShowAsync();
        ShowAction($"Сотрудник создан: {userName}. Временный пароль показан один раз.");
    }

    private async Task SetPharmacyStateAsync(Guid targetStoreId, string storeName, bool enable)
    {
        // The permission check happens before any dialog or server call, so users without rights
        // only see a status message.
        if (!CanManage)
        {
            ShowAction("Управление аптеками доступно только владельцу или администратору.");
            return;
        }

        // Only disabling asks for confirmation; enabling goes straight to the server call.
        if (!enable)
        {
            var confirm = new ContentDialog
            {
                Title = "Отключить аптеку?",
                Content = new TextBlock
                {
                    Text = $"Отключить аптеку «{storeName}»? Она скроется из сети, данные сохранятся.",
                    TextWrapping = TextWrapping.Wrap,
                },
                PrimaryButtonText = "Отключить",
                CloseButtonText = "Отмена",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = Content.XamlRoot,
            };
            // The default button is Close, so pressing Enter or dismissing the dialog returns
            // something other than Primary and cancels.
            if (await confirm.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }
        }

        try
        {
            await syncClient.SetPharmacyStateAsync(targetStoreId, new SetPharmacyStateRequest(enable), CancellationToken.None);
            ShowAction(enable
                ? $"«{storeName}» включена и снова видна в сети."
                : $"«{storeName}» отключена — данные сохранены.");
            // The network list is reloaded so the new state shows; exceptions from this reload
            // fall into the same catch blocks as the state change.
            await LoadNetworkAsync();
        }
        catch (ApiRuleException exception)
        {
            // API rule messages are shown verbatim, while any other exception is prefixed with a
            // generic failure text below.
            ShowAction(exception.Message);
        }
        catch (Exception exception)
        {
            ShowAction($"Не удалось изменить состояние аптеки: {exception.Message}");
        }
    }

    private async Task SubmitExternalDraftAsync()
    {
        // Returns with no message when the draft UI or gateway has not been created.
        if (supplyGateway is null || externalDraftRecipientCombo is null || externalDraftError is null || externalDraftSubmitButton is null)
        {
            return;
        }
        // Hides any earlier error so a successful retry leaves no stale text.
        externalDraftError.Visibility = Visibility.Collapsed;
        // Fails when nothing is selected, when the item is not a ComboBoxItem, or when its Tag is
        // not a boxed Guid.
        if ((externalDraftRecipientCombo.SelectedItem as ComboBoxItem)?.Tag is not Guid recipientId)
        {
            externalDraftError.Text = "Выберите или создайте аптеку-получателя.";
            externalDraftError.Visibility = Visibility.Visible;
            return;
        }
        // Copies the current draft lines, and that same list is both validated and sent.
        var lines = externalDraftLines.ToList();
        try
        {
            SupplierCapabilityRules.ValidateExternalLines(lines);
        }
        catch (IxrotoDomainException exception)
        {
            externalDraftError.Text = exception.Message;
            externalDraftError.Visibility = Visibility.Visible;
            return;
        }
        // Disabled only after local validation passes, so early returns above leave the button
        // enabled; finally restores it after every server attempt.
        externalDraftSubmitButton.IsEnabled = false;
        try
        {
            var created = await supplyGateway.CreateExternalOrderAsync(new CreateExternalOrderRequest(recipientId, NullIfBlank(externalDraftNoteBox?.Text), lines), CancellationToken.None);
            // The draft is reset before re-rendering so the list shows as empty, and then the card
            // is hidden.
            ResetExternalDraft();
            RenderExternalDraftLines();
            if (externalDraftCard is not null)
            {
                externalDraftCard.Visibility = Visibility.Collapsed;
            }

            // The "0.##" format drops trailing zeros, for example 12.50 becomes "12.5" and 12
            // becomes "12".
            ShowAction($"Доставка «{created.RecipientName}» на {created.Total:0.##} {created.Currency} записана.");
            await LoadSupplyOrdersSectionAsync();
        }
        catch (ApiRuleException exception)
        {
            externalDraftError.Text = exception.Message;
            externalDraftError.Visibility = Visibility.Visible;
        }
        catch (Exception exception)
        {
            externalDraftError.Text = $"Не удалось записать доставку: {exception.Message}";
            externalDraftError.Visibility = Visibility.Visible;
        }
        finally
        {
            externalDraftSubmitButton.IsEnabled = true;
        }
    }

    private async Task SubmitMpOrderAsync()
    {
        if (mpSelectedSupplier is null || mpStoreCombo is null || mpOrderError is null || mpSubmitButton is null)
        {
            return;
        }
        mpOrderError.Visibility = Visibility.Collapsed;
        if ((mpStoreCombo.SelectedItem as ComboBoxItem)?.Tag is not Guid storeId)
        {
            mpOrderError.Text = "Выберите аптеку-получателя.";
            mpOrderError.Visibility = Visibility.Visible;
            return;
        }
        // Declared outside the try so the validated lines are still available for the request
        // below.
        List<MarketplaceOrderLineRequest> lines = [];
        try
        {
            // A running order value for the supplier's minimum total; for example, 3 units at 2.50
            // plus 10 at 1.20 gives 19.50.
            var total = 0m;
            foreach (var (offer, box) in mpOfferInputs)
            {
                // Blank quantity boxes are skipped. Unparsable or negative values throw a domain
                // exception that the catch below shows as the form error.
                if (string.IsNullOrWhiteSpace(box.Text))
                {
                    continue;
                }
                if (!TryParseMoney(box.Text, out var qty) || qty < 0)
                {
                    throw new IxrotoDomainException($"Количество по «{offer.Name}» должно быть числом (или пустым).");
                }
                // A zero quantity is treated like a blank box: no line is added and the
                // minimum-order-quantity check is skipped.
                if (qty == 0)
                {
                    continue;
                }
                // Each offer's minimum order quantity is checked before its line is added, so the
                // first offer that fails stops the loop.
                MarketplaceOrderRules.EnforceMoq(offer.Name, offer.Moq, qty);
                lines.Add(new MarketplaceOrderLineRequest(offer.Id, qty));
                total += qty * offer.UnitPrice;
            }
            // Whole-order checks run only after every entered quantity has passed its own check.
            MarketplaceOrderRules.ValidateLines(lines);
            MarketplaceOrderRules.EnforceMinOrderTotal(mpSelectedSupplier.MinOrderTotal, total);
        }
        catch (IxrotoDomainException exception)
        {
            mpOrderError.Text = exception.Message;
            mpOrderError.Visibility = Visibility.Visible;
            return;
        }
        mpSubmitButton.IsEnabled = false;
        try
        {
            // When the store-contact step returns false, the method leaves without error text, and
            // finally re-enables the button.
            if (!await EnsureStoreContactAsync(storeId))
            {
                return;
            }
            await syncClient.CreateMarketplaceOrderAsync(new CreateMarketplaceOrderRequest(
                mpSelectedSupplier.Id,
                storeId,
                MarketplaceOrderRules.NormalizeNote(mpNoteBox?.Text),
                lines), CancellationToken.None);
            ShowAction("Заказ отправлен поставщику. Он появится во входящих поставках после подтверждения.");
            // On success the view returns to the supplier directory and reloads it.
            ShowMarketplaceDirectory();
            await LoadMarketplaceDirectoryAsync();
        }
        catch (ApiRuleException exception)
        {
            mpOrderError.Text = exception.Message;
            mpOrderError.Visibility = Visibility.Visible;
        }
        catch (Exception exception)
        {
            mpOrderError.Text = $"Не удалось отправить заказ: {exception.Message}";
            mpOrderError.Visibility = Visibility.Visible;
        }
        finally
        {
            mpSubmitButton.IsEnabled = true;
        }
    }

    private async Task SubmitSupplierDraftAsync()
    {
        if (supplierDraftLinkCombo is null || supplierDraftError is null || supplierDraftSubmitButton is null)
        {
            return;
        }

        supplierDraftError.Visibility = Visibility.Collapsed;
        // Same selection rule as the other drafts: the selected item must carry a Guid tag.
        if ((supplierDraftLinkCombo.SelectedItem as ComboBoxItem)?.Tag is not Guid storeId)
        {
            supplierDraftError.Text = "Выберите аптеку-получателя.";
            supplierDraftError.Visibility = Visibility.Visible;
            return;
        }
        var lines = supplierDraftLines.ToList();
        try
        {
            DistributionOrderRules.ValidateLines(lines);
        }
        catch (IxrotoDomainException exception)
        {
            supplierDraftError.Text = exception.Message;
            supplierDraftError.Visibility = Visibility.Visible;
            return;
        }

        // Read before the await so the generic error message can name the chosen store; "аптеку"
        // is used when the item's Content is not a string.
        var storeLabel = (supplierDraftLinkCombo.SelectedItem as ComboBoxItem)?.Content as string ?? "аптеку";
        supplierDraftSubmitButton.IsEnabled = false;
        try
        {
            // The store id, normalized note and validated lines form the request. The response
            // supplies the total, currency and pharmacy name for the status text.
            var created = await supplyGateway.CreateOrderAsync(new CreateDistributionOrderRequest(
                    storeId,
                    DistributionOrderRules.NormalizeNote(supplierDraftNoteBox?.Text),
                    lines), CancellationToken.None);
            ResetSupplierOrderDraft();
            RenderSupplierDraftLines();
            if (supplierDraftCard is not null)
            {
                supplierDraftCard.Visibility = Visibility.Collapsed;
            }

            ShowAction(
                  $"Заказ на {created.TotalCost:0.##} {created.Currency} отправлен в «{created.PharmacyName}». Ожидает решения аптеки.");
            // Reloads the supply orders section so the new order appears after the draft card is
            // hidden.
            await LoadSupplyOrdersSectionAsync();
        }
        catch (ApiRuleException exception)
        {
            supplierDraftError.Text = exception.Message;
            supplierDraftError.Visibility = Visibility.Visible;
        }
        catch (Exception exception)
        {
            supplierDraftError.Text = $"Не удалось отправить заказ ({storeLabel}): {exception.Message}";
            supplierDraftError.Visibility = Visibility.Visible;
        }
        finally
        {
            supplierDraftSubmitButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Members have no explicit values, so their order gives their numbers from 0 to 13, and
    /// Dashboard is the default value.
    /// </summary>
    private enum ErpNav
    {
        Dashboard,
        Network,
        Staff,
        Replenishment,
        Search,
        Prices,
        Transfers,
        Suppliers,
        SupplyCatalog,
        SupplyPartners,
        SupplyOrders,
        SupplyRequests,
        Chat,
        Settings,
    }

    /// <summary>
    /// None is 0 and therefore the default value for a field of this type.
    /// </summary>
    private enum SessionKind
    {
        None,
        Business,
        LegacySupplier,
    }
}
