// Members of MainWindow.AddPriceLineDialog.cs written against another version of the program (other
// client APIs, types or UI helpers). Nothing in the build calls them; this file is kept for
// reference and is excluded from the build.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Ixroto.Application.Erp;
using Ixroto.Application.Suppliers;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow
{
    #region Supplier invitation

    /// <summary>
    /// Lets a user with supplier-management rights create an invite code for one pharmacy. It
    /// checks the permission and the ERP sign-in, builds the store list, and shows a picker dialog.
    /// The invite is created inside the primary-button handler. The code is shown and the suppliers
    /// panel reloaded only after the dialog closes with Primary.
    /// </summary>
    private async Task AddSupplierAsync()
    {
        if (!CanManageSuppliers)
        {
            ShowAction("Приглашение поставщиков доступно владельцу, администратору и менеджеру.");
            return;
        }
        if (!await EnsureErpAuthAsync())
        {
            ShowAction("Сначала войдите в ERP.");
            return;
        }

        // Stores come from the loaded chain first, and a null erpChain gives an empty list. Only
        // when that list is empty are enabled pharmacies fetched from the sync client; a fetch
        // failure shows its message and stops here.
        var stores = erpChain?.Stores
            .Select(s => (Id: s.StoreId, Name: s.Name))
            .ToList() ?? new List<(Guid Id, string Name)>();
        if (stores.Count == 0)
        {
            try
            {
                var pharmacies = await syncClient.GetPharmaciesAsync(CancellationToken.None);
                stores = pharmacies
                    .Where(p => p.IsEnabled)
                    .Select(p => (Id: p.Id, Name: p.Name))
                    .ToList();
            }
            catch (Exception ex)
            {
                ShowAction($"Не удалось загрузить список аптек: {ex.Message}");
                return;
            }
        }
        // This second check covers a fetch that succeeded but returned no enabled pharmacies, as
        // well as an empty chain.
        if (stores.Count == 0)
        {
            ShowAction("Сначала создайте аптеку во вкладке «Аптеки и склады».");
            return;
        }

        var storeCombo = new ComboBox { Header = "Аптека", HorizontalAlignment = HorizontalAlignment.Stretch };
        // Each item keeps the store Guid in Tag, which the click handler pattern-matches to get
        // the id back; Content holds the name that is later shown with the code.
        foreach (var (id, name) in stores)
            storeCombo.Items.Add(new ComboBoxItem { Content = name, Tag = id });
        // Because the first store is preselected, the "choose a pharmacy" branch in the handler
        // only runs if the selection is cleared.
        storeCombo.SelectedIndex = 0;
        var errorText = new TextBlock { Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };

        var panel = new StackPanel { Spacing = 10, Width = 380 };
        panel.Children.Add(new TextBlock { Text = "Код приглашения создаётся для одной аптеки и показывается один раз.", Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(storeCombo);
        panel.Children.Add(errorText);
        var dialog = CreateDialog("Пригласить поставщика", panel, "Создать код");
        SupplierInvite? invite = null;
        string? storeName = null;
        // This synchronous handler runs before the dialog closes, and setting args.Cancel keeps it
        // open with the error visible. invite and storeName are captured locals, so the code after
        // ShowAsync sees what the handler set.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (storeCombo.SelectedItem is not ComboBoxItem { Tag: Guid storeId } selected)
            {
                errorText.Text = "Выберите аптеку.";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }

            invite = SupplierInviteStore.Create(Guid.NewGuid(), storeId, 30);
            storeName = selected.Content as string;
        };
        // invite is checked as well as the result, so the code is shown only when the handler
        // actually created one. A missing store name falls back to a generic word.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && invite is not null)
        {
            await ShowInviteCodeAsync(invite, storeName ?? "аптека");
            await LoadSuppliersPanelAsync();
        }
    }

    /// <summary>
    /// Redeems an invite code typed by a supplier and returns at once when supplyGateway is null.
    /// On success it names the linked pharmacy and reloads the supplier's own links.
    /// </summary>
    private async Task ConnectToPharmacyAsync()
    {
        if (supplyGateway is null) return;
        // Upper character casing turns typed letters into capitals, matching the format shown in
        // the placeholder.
        var codeBox = new TextBox
        {
            Header = "Код приглашения от аптеки",
            PlaceholderText = "Например: 7Q2MK9AB",
            CharacterCasing = CharacterCasing.Upper
        };
        var errorText = new TextBlock { Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        var panel = new StackPanel { Spacing = 10, Width = 380 };
        panel.Children.Add(new TextBlock { Text = "Код выдаёт аптека в разделе «Поставщики» своего IXROTO ERP. Код одноразовый.", Foreground = IxrotoErpUi.Res("IxrotoMutedTextBrush"), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(codeBox);
        panel.Children.Add(errorText);
        var dialog = CreateDialog("Подключение к аптеке", panel, "Подключиться");
        SupplierPharmacyLink? redeemed = null;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The deferral keeps the dialog open while the code is redeemed; without it the
            // handler's first await lets the dialog close before the result is known. A code that
            // was not redeemed keeps the dialog open with the error written to it.
            var deferral = args.GetDeferral();
            try { redeemed = await RedeemAsync(codeBox.Text, errorText); args.Cancel = redeemed is null; }
            finally { deferral.Complete(); }
        };
        var result = await dialog.ShowAsync();
        // redeemed is non-null only when RedeemAsync returned a link, which is also the only case
        // in which the handler let the dialog close with Primary.
        if (result == ContentDialogResult.Primary && redeemed is not null)
        {
            ShowAction($"Аптека «{redeemed.PharmacyName}» подключена. Теперь ей можно предлагать поставки.");
            await LoadSupplierOwnLinksAsync();
        }
    }

    #endregion

    #region Supplier catalog

    /// <summary>
    /// Creates a catalog offer when existing is null, or edits the given one, in a single dialog
    /// prefilled from existing. Validation and saving are passed to SaveSupplierCatalogOfferAsync,
    /// which also receives errorText so that it can report problems inside the open dialog.
    /// </summary>
    private async Task EditSupplierCatalogOfferAsync(SupplierCatalogOfferDto? existing)
    {
        var nameBox = new TextBox { Header = "Название товара", Text = existing?.Name ?? string.Empty };
        var barcodeBox = new TextBox { Header = "Штрихкод (необязательно)", Text = existing?.Barcode ?? string.Empty };
        var manufacturerBox = new TextBox { Header = "Производитель (необязательно)", Text = existing?.Manufacturer ?? string.Empty };
        // Uses the "0.##" format with the invariant culture, so the decimal separator is always a
        // dot whatever the user's locale. For example, 12.50 becomes "12.5" and 12.00 becomes
        // "12".
        var priceBox = new TextBox
        {
            Header = "Цена за единицу, TJS",
            Text = existing is null ? string.Empty : existing.UnitPrice.ToString("0.##", CultureInfo.InvariantCulture)
        };
        var packBox = new TextBox
        {
            Header = "Единиц в упаковке (необязательно)",
            Text = existing?.PackSize is { } packSize ? packSize.ToString(CultureInfo.InvariantCulture) : string.Empty
        };
        var moqBox = IxrotoErpUi.InputField("Мин. заказ (MOQ), шт", "Пусто — без минимума");
        // A missing MOQ, or one of zero or less, shows as an empty field. Otherwise up to three
        // decimals are kept, so 10.000 shows "10" and 2.5 shows "2.5".
        moqBox.Text = existing?.Moq is { } moq && moq > 0m
            ? moq.ToString("0.###", CultureInfo.InvariantCulture)
            : string.Empty;
        // Defaults to on for a new offer. The toggle is added to the panel only when editing, but
        // it is always passed to the save call, so for a new offer that call gets it switched on.
        var activeToggle = new ToggleSwitch { Header = "Видна аптекам", IsOn = existing?.IsActive ?? true, OnContent = "Активна", OffContent = "Скрыта" };
        var errorText = new TextBlock { Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };

        var panel = new StackPanel { Spacing = 10, Width = 380 };
        panel.Children.Add(nameBox);
        panel.Children.Add(barcodeBox);
        panel.Children.Add(manufacturerBox);
        panel.Children.Add(priceBox);
        panel.Children.Add(packBox);
        panel.Children.Add(moqBox);
        if (existing is not null)
            panel.Children.Add(activeToggle);
        panel.Children.Add(errorText);

        // The ScrollViewer lets the form scroll once it grows taller than 520.
        var dialog = CreateDialog(
            existing is null ? "Новая позиция каталога" : "Изменить позицию",
            new ScrollViewer { Content = panel, MaxHeight = 520 },
            existing is null ? "Добавить" : "Сохранить");
        var saved = false;
        // Uses the same deferral pattern as the connect dialog: the dialog stays open while
        // saving, and a failed save cancels the close so errorText stays in view.
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            var deferral = args.GetDeferral();
            try
            {
                saved = await SaveSupplierCatalogOfferAsync(existing, nameBox, barcodeBox, manufacturerBox, priceBox, packBox, moqBox, activeToggle, errorText);
                args.Cancel = !saved;
            }
            finally { deferral.Complete(); }
        };
        // The catalog is reloaded and a message shown only when the handler reported a successful
        // save.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && saved)
        {
            ShowAction(existing is null ? "Позиция добавлена в каталог." : "Позиция каталога обновлена.");
            await LoadSupplierCatalogAsync();
        }
    }

    #endregion
}
