// Members of MainWindow.MarketplaceOffersAndNetwork.cs written against another version of the
// program (other client APIs, types or UI helpers). Nothing in the build calls them; this file is
// kept for reference and is excluded from the build.
using Ixroto.Application.Erp;
using Ixroto.Infrastructure.Http;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.AppLifecycle;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Fills the destination store list with enabled pharmacies only; failures are shown in the
    /// orders status line rather than thrown.
    /// </summary>
    private async Task PopulateMarketplaceStoreComboAsync()
    {
        try
        {
            if (!await EnsureErpAuthAsync())
            {
                return;
            }

            var pharmacies = await syncClient.GetPharmaciesAsync(CancellationToken.None);
            var visible = pharmacies.Where(p => p.IsEnabled).ToList();

            storeCombo.ItemsSource = visible;

            // Preselect the user's first allowed store if present.
            var allowed = session.CurrentUser?.AllowedStoreIds;
            if (allowed is null || allowed.Count == 0)
            {
                return;
            }

            // The first enabled store in server order that the user may access is preselected.
            // When none matches, the current selection is left as it is.
            var match = visible.FirstOrDefault(p => allowed.Contains(p.Id));
            if (match is not null)
            {
                storeCombo.SelectedItem = match;
            }
        }
        catch (Exception ex)
        {
            mpOrdersStatus!.Foreground = IxrotoErpUi.Res("IxrotoDangerBrush");
            mpOrdersStatus.Text = "Не удалось загрузить аптеки: " + ex.Message;
        }
    }

    /// <summary>
    /// Sends the order. Checks run from cheapest to costliest: supplier, store, sign-in, non-empty
    /// lines, then the store contact round trip, so nothing reaches the server for an incomplete
    /// form.
    /// </summary>
    private async Task SubmitMarketplaceOrderAsync()
    {
        try
        {
            // With no supplier selected there is nothing to order, and the method returns without
            // a message.
            if (mpSelectedSupplier?.Id is not { } supplierId)
            {
                return;
            }

            if (storeCombo.SelectedItem is not PharmacyDto store)
            {
                mpOrdersStatus!.Foreground = IxrotoErpUi.Res("IxrotoWarnBrush");
                mpOrdersStatus.Text = "Выберите аптеку или склад, куда придут товары.";
                return;
            }

            if (!await EnsureErpAuthAsync())
            {
                return;
            }

            var lines = new List<Ixroto.Application.Suppliers.MarketplaceOrderLineInput>();
            foreach (var (offer, input) in mpOfferInputs)
            {
                // Same filter as UpdateMarketplaceTotal, so exactly the lines counted in the total
                // are sent.
                if (string.IsNullOrWhiteSpace(input.Text) || !TryParseMoney(input.Text, out var q) || q <= 0)
                {
                    continue;
                }

                lines.Add(new Ixroto.Application.Suppliers.MarketplaceOrderLineInput
                {
                    NomenclatureItemId = offer.NomenclatureItemId,
                    Quantity = q
                });
            }

            // This also covers a supplier with no minimum, where the submit button stays enabled
            // while every box is empty.
            if (lines.Count == 0)
            {
                mpOrdersStatus!.Foreground = IxrotoErpUi.Res("IxrotoWarnBrush");
                mpOrdersStatus.Text = "Укажите количество хотя бы по одной позиции.";
                return;
            }

            // The supplier must have a registered contact to fulfil the order.
            if (!await EnsureStoreContactAsync(store.Id))
            {
                return;
            }

            var response = await syncClient.CreateMarketplaceOrderAsync(
                new Ixroto.Application.Suppliers.CreateMarketplaceOrderRequest
                {
                    SupplierId = supplierId,
                    StoreId = store.Id,
                    Note = mpCommentInput.Text,
                    Lines = lines
                },
                CancellationToken.None);

            mpOrdersStatus!.Foreground = IxrotoErpUi.Res("IxrotoSuccessBrush");
            mpOrdersStatus.Text = $"Заказ {response.Order.Number} отправлен ({fmtDate(response.Order.CreatedAtUtc)}). Поставщик получит уведомление на телеграм.";
            // The layout is refreshed before the reload, so the success text stays visible while
            // the order list is fetched again.
            RunLayout();
            await ReloadMarketplaceOrdersAsync();
        }
        catch (Ixroto.Infrastructure.Http.ApiException ex)
        {
            mpOrdersStatus!.Foreground = IxrotoErpUi.Res("IxrotoDangerBrush");
            mpOrdersStatus.Text = "Не удалось отправить заказ: " + ex.Message;
        }
        catch (Exception ex)
        {
            mpOrdersStatus!.Foreground = IxrotoErpUi.Res("IxrotoDangerBrush");
            mpOrdersStatus.Text = "Не удалось отправить заказ: " + ex.Message;
        }
    }

    /// <summary>
    /// Ensures the selected store has a registered contact (needed by the
    /// supplier to fulfil the order), otherwise offers to register one.
    /// Returns false when no contact ends up available.
    /// </summary>
    private async Task<bool> EnsureStoreContactAsync(Guid storeId)
    {
        var resolved = await syncClient.ResolveStoreContactAsync(new Ixroto.Application.Suppliers.ResolveStoreContactRequest
        {
            StoreId = storeId
        }, CancellationToken.None);

        // A known store name without contacts only gets a warning; the dialog is offered only when
        // the name is unknown, because the dialog also asks for the name.
        if (resolved.IsResolved)
        {
            return true;
        }

        if (resolved.StoreNameKnown)
        {
            mpOrdersStatus!.Foreground = IxrotoErpUi.Res("IxrotoWarnBrush");
            mpOrdersStatus.Text = "У выбранной аптеки/склада нет зарегистрированных контактов. Добавьте телефон или @username, чтобы поставщик мог отправить подтверждение.";
            return false;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "У аптеки/склада нет контактов",
            PrimaryButtonText = "Сохранить контакт",
            SecondaryButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary
        };
        var card = new StackPanel
        {
            Width = 420,
            Spacing = 12
        };
        card.Children.Add(new TextBlock
        {
            Text = "Поставщик не сможет подтвердить заказ, пока контакт outline/telegram не зарегистрирован. Укажите контакт и мы сохраним его.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush")
        });
        var nameBox = IxrotoErpUi.InputField("Название аптеки/склада", "Аптека Алтын");
        // The name box starts with the store id as text. That text, or whatever the user types, is
        // what SetStoreContactAsync receives as StoreName.
        nameBox.Text = storeId.ToString();
        var phoneBox = IxrotoErpUi.InputField("Телефон (необязательно)", "+992901234567");
        var usernameBox = IxrotoErpUi.InputField("Telegram @username (необязательно)", "@username");
        card.Children.Add(nameBox);
        card.Children.Add(phoneBox);
        card.Children.Add(usernameBox);
        dialog.Content = card;

        var result = await dialog.ShowAsync();
        // Closing the dialog or pressing Cancel aborts the submission and leaves a warning about
        // the missing contact.
        if (result != ContentDialogResult.Primary)
        {
            mpOrdersStatus!.Foreground = IxrotoErpUi.Res("IxrotoWarnBrush");
            mpOrdersStatus.Text = "Отправка отменена: у аптеки/склада нет контактов.";
            return false;
        }

        try
        {
            await syncClient.SetStoreContactAsync(new Ixroto.Application.Suppliers.SetStoreContactRequest
            {
                StoreName = nameBox.Text ?? string.Empty,
                Phone = phoneBox.Text,
                TelegramUsername = usernameBox.Text
            }, CancellationToken.None);
            // Success is assumed once the save call returns; ResolveStoreContactAsync is not asked
            // again before the order is sent.
            return true;
        }
        catch (Exception ex)
        {
            mpOrdersStatus!.Foreground = IxrotoErpUi.Res("IxrotoDangerBrush");
            mpOrdersStatus.Text = "Не удалось сохранить контакт: " + ex.Message;
            return false;
        }
    }

    private async Task CancelMarketplaceOrderWithConfirmAsync(Ixroto.Application.Suppliers.MarketplaceOrderDto order, Button cancelButton)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Отменить заказ?",
            PrimaryButtonText = "Отменить заказ",
            SecondaryButtonText = "Не отменять",
            DefaultButton = ContentDialogButton.Secondary,
            Content = new TextBlock
            {
                Text = $"Заказ {order.Number} для поставщика «{order.SupplierName}» будет отменён. Он перестанет быть доступным для подтверждения.",
                TextWrapping = TextWrapping.Wrap
            }
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // The button stays disabled during the call to stop a double cancel. After a successful
        // reload the card is rebuilt, so re-enabling it only matters when the call fails.
        cancelButton.IsEnabled = false;
        try
        {
            await syncClient.CancelMarketplaceOrderAsync(order.Id, CancellationToken.None);
            await ReloadMarketplaceOrdersAsync();
        }
        catch (Ixroto.Infrastructure.Http.ApiException ex)
        {
            mpOrdersStatus!.Foreground = IxrotoErpUi.Res("IxrotoDangerBrush");
            mpOrdersStatus.Text = "Не удалось отменить заказ: " + ex.Message;
        }
        catch (Exception ex)
        {
            mpOrdersStatus!.Foreground = IxrotoErpUi.Res("IxrotoDangerBrush");
            mpOrdersStatus.Text = "Не удалось отменить заказ: " + ex.Message;
        }
        finally
        {
            cancelButton.IsEnabled = true;
        }
    }
}
