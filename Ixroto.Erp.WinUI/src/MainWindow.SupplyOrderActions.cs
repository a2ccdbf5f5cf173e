using System;
using System.Threading;
using System.Threading.Tasks;
using Ixroto.Application;
using Ixroto.Application.Suppliers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow : Window
{
    private async Task CancelMarketplaceOrderAsync(MarketplaceOrderDto order, Button cancelButton)
    {
        ContentDialog contentDialog = new ContentDialog();
        contentDialog.Title = "Отменить заказ?";
        contentDialog.Content = new TextBlock
        {
            Text = $"Отменить заказ поставщику «{order.SupplierName}» на {order.Total:0.##} {order.Currency}? Поставщик больше не сможет его подтвердить.",
            TextWrapping = TextWrapping.Wrap
        };
        contentDialog.PrimaryButtonText = "Отменить заказ";
        contentDialog.CloseButtonText = "Не отменять";
        // Cancelling is destructive, so the default button is the harmless one and Enter does not
        // cancel the order.
        contentDialog.DefaultButton = ContentDialogButton.Close;
        contentDialog.XamlRoot = Content.XamlRoot;
        // ShowAsync returns None for the close button, Escape or a dismiss, so anything short of
        // an explicit primary click leaves the order untouched.
        if (await contentDialog.ShowAsync() != ContentDialogResult.Primary)
            return;

        // The button is disabled only after the dialog is accepted and before the server call, so
        // a second click cannot send a duplicate cancel while the first is in flight.
        cancelButton.IsEnabled = false;
        try
        {
            // CancellationToken.None means the call cannot be aborted from the UI; the button
            // stays disabled until the server answers or fails.
            await syncClient.CancelMarketplaceOrderAsync(order.Id, CancellationToken.None);
            ShowAction("Заказ поставщику «" + order.SupplierName + "» отменён.");
            // On success the button stays disabled; the reload rebuilds the list, and the row
            // should no longer offer cancelling.
            await LoadMarketplaceDirectoryAsync();
        }
        catch (ApiRuleException ex)
        {
            ShowAction(ex.Message);
            cancelButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            ShowAction("Не удалось отменить заказ: " + ex.Message);
            cancelButton.IsEnabled = true;
        }
    }

    private async Task CancelDistributionOrderAsync(DistributionOrderDto order, Button cancelButton)
    {
        ContentDialog contentDialog = new ContentDialog();
        contentDialog.Title = "Отменить заказ?";
        contentDialog.Content = new TextBlock
        {
            Text = $"Отменить заказ в «{order.PharmacyName}» на {order.TotalCost:0.##} {order.Currency}? Аптека больше не сможет его принять.",
            TextWrapping = TextWrapping.Wrap
        };
        contentDialog.PrimaryButtonText = "Отменить заказ";
        contentDialog.CloseButtonText = "Не отменять";
        contentDialog.DefaultButton = ContentDialogButton.Close;
        contentDialog.XamlRoot = Content.XamlRoot;
        if (await contentDialog.ShowAsync() != ContentDialogResult.Primary)
            return;

        cancelButton.IsEnabled = false;
        try
        {
            await supplyGateway.CancelOrderAsync(order.Id, CancellationToken.None);
            ShowAction("Заказ в «" + order.PharmacyName + "» отменён.");
            await LoadSupplyOrdersSectionAsync();
        }
        catch (ApiRuleException ex)
        {
            ShowAction(ex.Message);
            cancelButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            ShowAction("Не удалось отменить заказ: " + ex.Message);
            cancelButton.IsEnabled = true;
        }
    }

    private async Task ConfirmSupplyRequestAsync(MarketplaceOrderDto request, Button confirmButton, Button declineButton)
    {
        ContentDialog contentDialog = new ContentDialog();
        contentDialog.Title = "Подтвердить заявку?";
        contentDialog.Content = new TextBlock
        {
            Text = $"Подтвердить заявку от «{request.PharmacyName}» на {request.Total:0.##} {request.Currency} ({request.Lines.Count} позиций)? "
                + "Будет создана поставка — аптека примет её при получении товара, тогда и пополнятся её остатки.",
            TextWrapping = TextWrapping.Wrap
        };
        contentDialog.PrimaryButtonText = "Подтвердить";
        contentDialog.CloseButtonText = "Отмена";
        // Confirming is the expected path here, so Enter accepts; decline and the cancel actions
        // default to Close instead.
        contentDialog.DefaultButton = ContentDialogButton.Primary;
        contentDialog.XamlRoot = Content.XamlRoot;
        if (await contentDialog.ShowAsync() != ContentDialogResult.Primary)
            return;

        // Both buttons are disabled because confirming and declining the same request are mutually
        // exclusive; either one in flight must block the other.
        confirmButton.IsEnabled = false;
        declineButton.IsEnabled = false;
        try
        {
            await supplyGateway.ConfirmMarketplaceRequestAsync(request.Id, CancellationToken.None);
            ShowAction("Создана поставка — аптека примет её при получении товара.");
            await LoadSupplyRequestsAsync();
        }
        catch (ApiRuleException ex)
        {
            // After a failure both buttons come back together, restoring the state from before the
            // dialog.
            ShowAction(ex.Message);
            confirmButton.IsEnabled = true;
            declineButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            ShowAction("Не удалось подтвердить заявку: " + ex.Message);
            confirmButton.IsEnabled = true;
            declineButton.IsEnabled = true;
        }
    }

    private async Task DeclineSupplyRequestAsync(MarketplaceOrderDto request, Button confirmButton, Button declineButton)
    {
        TextBox textBox = IxrotoErpUi.InputField("Причина (необязательно)", "Например: позиции нет в наличии");
        // Input is capped at 300 characters in the box itself, so the reason sent never exceeds
        // that length before normalization.
        textBox.MaxLength = 300;
        StackPanel content = new StackPanel { Spacing = 10.0 };
        content.Width = 380.0;
        content.Children.Add(new TextBlock
        {
            Text = $"Отклонить заявку от «{request.PharmacyName}» на {request.Total:0.##} {request.Currency}? Аптека увидит отказ и причину, если вы её укажете.",
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(textBox);
        ContentDialog dialog = new ContentDialog
        {
            Title = "Отклонить заявку?",
            Content = content,
            PrimaryButtonText = "Отклонить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close
        };
        dialog.XamlRoot = Content.XamlRoot;
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;

        confirmButton.IsEnabled = false;
        declineButton.IsEnabled = false;
        try
        {
            // The typed text goes through NormalizeDeclineReason so that the empty or whitespace
            // input allowed by the optional field is handled by shared rules rather than here.
            await supplyGateway.DeclineMarketplaceRequestAsync(request.Id, new DeclineMarketplaceOrderRequest(MarketplaceOrderRules.NormalizeDeclineReason(textBox.Text)), CancellationToken.None);
            ShowAction("Заявка от «" + request.PharmacyName + "» отклонена.");
            await LoadSupplyRequestsAsync();
        }
        catch (ApiRuleException ex)
        {
            ShowAction(ex.Message);
            confirmButton.IsEnabled = true;
            declineButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            ShowAction("Не удалось отклонить заявку: " + ex.Message);
            confirmButton.IsEnabled = true;
            declineButton.IsEnabled = true;
        }
    }

    private async Task HideSupplierOfferAsync(SupplierCatalogOfferDto offer, Button deleteButton)
    {
        ContentDialog contentDialog = new ContentDialog();
        contentDialog.Title = "Скрыть позицию?";
        contentDialog.Content = new TextBlock
        {
            Text = "Скрыть «" + offer.Name + "» из каталога? Позиция перестанет предлагаться аптекам; уже отправленные заказы не изменятся. Её можно снова включить через «Изменить».",
            TextWrapping = TextWrapping.Wrap
        };
        contentDialog.PrimaryButtonText = "Скрыть";
        contentDialog.CloseButtonText = "Отмена";
        contentDialog.DefaultButton = ContentDialogButton.Close;
        contentDialog.XamlRoot = Content.XamlRoot;
        if (await contentDialog.ShowAsync() != ContentDialogResult.Primary)
            return;

        deleteButton.IsEnabled = false;
        try
        {
            // The dialog calls this hiding, but the gateway call is DeleteOfferAsync; the text
            // promises the item can be re-enabled through edit, so the server must keep the offer.
            await supplyGateway.DeleteOfferAsync(offer.Id, CancellationToken.None);
            ShowAction("Позиция «" + offer.Name + "» скрыта.");
            // The catalog is reloaded only after success, so a failed hide leaves the list and the
            // re-enabled button as they were.
            await LoadSupplierCatalogAsync();
        }
        catch (ApiRuleException ex)
        {
            ShowAction(ex.Message);
            deleteButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            ShowAction("Не удалось скрыть позицию: " + ex.Message);
            deleteButton.IsEnabled = true;
        }
    }
}
