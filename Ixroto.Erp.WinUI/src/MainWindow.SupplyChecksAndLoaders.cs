/*
 * Handles supplier-side and ordering actions of the main window: turning off supplier mode, making
 * sure a store has contacts before an order, computing a warehouse replenishment plan, and filling
 * the store and external-recipient combo boxes. Each method talks to the server through syncClient
 * or supplyGateway. Server errors are caught and either shown as status text or, for the pharmacy
 * fallback, swallowed. Both combo loaders rebuild their items and then reselect the previously
 * chosen entry by its Guid tag, falling back to the first item.
 */
using Ixroto.Application;
using Ixroto.Application.Erp;
using Ixroto.Application.Suppliers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>Спрашивает подтверждение и отключает режим поставщика на сервере.</summary>
    private async Task ConfirmDisableSupplierModeAsync()
    {
        var dialog = new ContentDialog
        {
            Title = "Отключить режим поставщика?",
            Content = new TextBlock
            {
                Text = "Раздел «ПОСТАВКИ» скроется, а аптеки-партнёры больше не будут получать от вас новые поставки. Историю и каталог можно вернуть, снова включив режим.",
                TextWrapping = TextWrapping.Wrap,
            },
            PrimaryButtonText = "Отключить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot,
        };

        // The busy flag is checked only after the dialog closes, so a second call started while
        // this dialog was open is refused here rather than sending a duplicate request. A
        // cancelled dialog changes nothing.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || supplierModeBusy)
        {
            return;
        }

        supplierModeBusy = true;
        try
        {
            supplierModeStatus = await syncClient.DisableSupplierModeAsync(CancellationToken.None);
            // Clearing the gateway makes LoadExternalDraftRecipientsAsync return early from now
            // on. The navigation is rebuilt from the new status and the view moves to Settings.
            supplyGateway = null;
            supplierProfile = null;
            BuildNav();
            ApplyNavActive(ErpNav.Settings);
            RenderSettings();
            ShowAction("Режим поставщика отключён.");
        }
        catch (ApiRuleException ex)
        {
            // Rule violations reported by the server are shown verbatim. This catch must stay
            // before the general one, which adds a prefix to any other failure.
            ShowAction(ex.Message);
        }
        catch (Exception ex)
        {
            ShowAction("Не удалось отключить режим: " + ex.Message);
        }
        finally
        {
            // Reset in finally so a failed attempt does not block the next one.
            supplierModeBusy = false;
        }
    }

    /// <summary>
    /// Проверяет, что у аптеки заполнены адрес и телефон; если нет — просит их указать.
    /// Возвращает <c>true</c>, когда контакты есть или были сохранены.
    /// </summary>
    private async Task<bool> EnsureStoreContactAsync(Guid storeId)
    {
        StoreContactDto contact;
        try
        {
            contact = await syncClient.GetStoreContactAsync(storeId, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // If contacts cannot be read, the order is treated as not ready. The error appears
            // only if the order error block exists.
            if (mpOrderError is not null)
            {
                mpOrderError.Text = "Не удалось проверить контакты аптеки: " + ex.Message;
                mpOrderError.Visibility = Visibility.Visible;
            }

            return false;
        }

        // Both fields must contain non-whitespace text. For example, an address of "   " with a
        // valid phone still opens the dialog.
        if (!string.IsNullOrWhiteSpace(contact.Address) && !string.IsNullOrWhiteSpace(contact.Phone))
        {
            return true;
        }

        // Existing values are prefilled, so the user only has to complete the missing one.
        var addressBox = new TextBox { Header = "Адрес аптеки", Text = contact.Address ?? string.Empty };
        var phoneBox = new TextBox { Header = "Телефон аптеки", Text = contact.Phone ?? string.Empty };
        var errorText = new TextBlock
        {
            Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };

        var panel = new StackPanel { Spacing = 10, Width = 380 };
        panel.Children.Add(new TextBlock
        {
            Text = "Укажите адрес и телефон аптеки — поставщику нужны контакты для доставки заказа.",
            Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(addressBox);
        panel.Children.Add(phoneBox);
        panel.Children.Add(errorText);

        var dialog = CreateDialog("Адрес и телефон аптеки", panel, "Сохранить");
        var saved = false;
        // Runs on Save: input is trimmed and validated. Setting args.Cancel keeps the dialog open
        // so the error can be corrected.
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            var address = addressBox.Text.Trim();
            var phone = phoneBox.Text.Trim();
            if (address.Length == 0 || phone.Length == 0)
            {
                errorText.Text = "Заполните адрес и телефон аптеки.";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }

            // The deferral makes the dialog wait for the async save before it decides whether to
            // close.
            var deferral = args.GetDeferral();
            try
            {
                await syncClient.UpdateStoreContactAsync(storeId, new UpdateStoreContactRequest(address, phone), CancellationToken.None);
                saved = true;
            }
            catch (Exception ex)
            {
                errorText.Text = "Не удалось сохранить контакты: " + ex.Message;
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        };

        // Success needs both the Save result and a completed save. Pressing Cancel returns false.
        return await dialog.ShowAsync() == ContentDialogResult.Primary && saved;
    }

    /// <summary>Считает рекомендации по пополнению выбранного склада.</summary>
    private async Task CalculateReplenishmentAsync()
    {
        // Does nothing if the replenishment controls have not been built yet.
        if (erpReplenishStatus is null || erpReplenishResults is null || erpReplenishApplyButton is null || erpWarehouseCombo is null)
        {
            return;
        }

        // The selected item's Tag must hold a Guid; no selection shows a warning instead.
        if ((erpWarehouseCombo.SelectedItem as ComboBoxItem)?.Tag is not Guid warehouseId)
        {
            erpReplenishStatus.Foreground = IxrotoErpUi.Res("IxrotoWarnBrush");
            erpReplenishStatus.Text = "Сначала выберите склад.";
            return;
        }

        // Old rows and their checkbox list are cleared, and Apply is disabled, so stale
        // recommendations cannot be applied while a new plan is loading.
        erpReplenishResults.Children.Clear();
        erpReplenishChecks.Clear();
        erpReplenishApplyButton.IsEnabled = false;
        erpReplenishStatus.Visibility = Visibility.Visible;
        erpReplenishStatus.Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush");
        erpReplenishStatus.Text = "Считаем рекомендации по пополнению…";

        try
        {
            // When authentication fails, a warning is shown and no request is sent.
            if (!await EnsureErpAuthAsync())
            {
                erpReplenishStatus.Foreground = IxrotoErpUi.Res("IxrotoWarnBrush");
                erpReplenishStatus.Text = "Нужен вход на сервер, чтобы рассчитать пополнение.";
                return;
            }

            var plan = await syncClient.GetReplenishmentPlanAsync(warehouseId, 90, CancellationToken.None);
            RenderReplenishment(plan);
        }
        catch (Exception ex)
        {
            erpReplenishStatus.Foreground = IxrotoErpUi.Res("IxrotoDangerBrush");
            erpReplenishStatus.Text = "Не удалось рассчитать пополнение: " + ex.Message;
        }
    }

    /// <summary>
    /// Заполняет список аптек для заказа: аптеки сети без складов, а если их нет — включённые аптеки с сервера.
    /// Сохраняет ранее выбранную аптеку, если она осталась в списке.
    /// </summary>
    private async Task LoadMpStoresAsync()
    {
        if (mpStoreCombo is null)
        {
            return;
        }

        // Uses the chain's non-warehouse stores. A null chain yields an empty list.
        List<(Guid Id, string Name)> stores = erpChain?.Stores
            .Where(s => !IxrotoErpUi.IsWarehouse(s.Type))
            .Select(s => (s.StoreId, s.Name))
            .ToList() ?? new List<(Guid Id, string Name)>();

        // The server's pharmacy list is fetched only when the chain gives no stores, and only
        // enabled pharmacies are kept. If the fetch fails, the combo ends up empty.
        if (stores.Count == 0)
        {
            try
            {
                var pharmacies = await syncClient.GetPharmaciesAsync(CancellationToken.None);
                stores = pharmacies
                    .Where(p => p.IsEnabled)
                    .Select(p => (p.Id, p.Name))
                    .ToList();
            }
            catch
            {
                // Список остаётся пустым.
            }
        }

        // The previous selection is captured before Clear, which would otherwise lose it.
        var previous = (mpStoreCombo.SelectedItem as ComboBoxItem)?.Tag as Guid?;
        mpStoreCombo.Items.Clear();
        foreach (var (id, name) in stores)
        {
            mpStoreCombo.Items.Add(new ComboBoxItem { Content = name, Tag = id });
        }

        if (mpStoreCombo.Items.Count > 0)
        {
            // If there was no previous selection, or it is no longer listed, the comparison finds
            // nothing and the first store is selected.
            var match = mpStoreCombo.Items.Cast<ComboBoxItem>().FirstOrDefault(i => i.Tag is Guid id && id == previous);
            mpStoreCombo.SelectedItem = match ?? mpStoreCombo.Items[0];
        }
    }

    /// <summary>
    /// Загружает внешних получателей для черновика поставки (без архивных, по имени).
    /// Сохраняет ранее выбранного получателя, если он остался в списке.
    /// </summary>
    private async Task LoadExternalDraftRecipientsAsync()
    {
        if (supplyGateway is null || externalDraftRecipientCombo is null)
        {
            return;
        }

        try
        {
            // The field keeps the full list, archived recipients included. Filtering and sorting
            // apply only to the combo items below.
            externalRecipients = await supplyGateway.ListExternalRecipientsAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            ShowAction("Не удалось загрузить получателей: " + ex.Message);
            return;
        }

        var previous = (externalDraftRecipientCombo.SelectedItem as ComboBoxItem)?.Tag as Guid?;
        externalDraftRecipientCombo.Items.Clear();
        // Archived recipients are left out, and names are ordered case-insensitively using the
        // current culture.
        foreach (var recipient in externalRecipients
                     .Where(r => !r.IsArchived)
                     .OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            externalDraftRecipientCombo.Items.Add(new ComboBoxItem { Content = recipient.Name, Tag = recipient.Id });
        }

        if (externalDraftRecipientCombo.Items.Count > 0)
        {
            // Same reselection rule as the store combo: keep the earlier recipient if still
            // present, otherwise select the first one.
            var match = externalDraftRecipientCombo.Items.Cast<ComboBoxItem>().FirstOrDefault(i => i.Tag is Guid id && id == previous);
            externalDraftRecipientCombo.SelectedItem = match ?? externalDraftRecipientCombo.Items[0];
        }
    }
}
