using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime;
using System.Runtime.InteropServices;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using QRCoder;
using LibVLCSharp.Shared;
using Windows.ApplicationModel.DataTransfer;
using Windows.Media.Core;
using Windows.Storage.Pickers;
using Ixroto.Application;
using Ixroto.Application.Suppliers;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using Ixroto.Infrastructure.Http;
using Ixroto.Infrastructure.Sqlite;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Loads the open-catalogue suppliers and lets staff pick one to compose an order or switch to
    /// their orders. Load failures are reported through ShowAction and the dialog is not shown;
    /// rule errors show their own message without the prefix.
    /// </summary>
    private async Task ShowMarketplaceDialogAsync()
    {
        IReadOnlyList<MarketplaceSupplierDto> suppliers;
        try { suppliers = await syncClient.ListMarketplaceSuppliersAsync(CancellationToken.None); }
        catch (ApiRuleException ex) { ShowAction(ex.Message); return; }
        catch (Exception ex) { ShowAction($"Не удалось загрузить поставщиков IXROTO: {ex.Message}"); return; }

        var list = new StackPanel { Spacing = 10, Width = 480 };
        MarketplaceSupplierDto? picked = null;
        // Declared before the buttons so their handlers can hide the dialog once it is created
        // below; the null check covers a click before assignment.
        ContentDialog? dialog = null;
        if (suppliers.Count == 0)
        {
            list.Children.Add(new TextBlock
            {
                Text = "Пока нет активных поставщиков с открытым каталогом. Загляните позже.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = MarketplaceMutedBrush,
            });
        }
        else
        {
            list.Children.Add(new TextBlock
            {
                Text = "Выберите поставщика, чтобы посмотреть каталог и отправить заказ.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = MarketplaceMutedBrush,
            });
            foreach (var supplier in suppliers)
            {
                var row = new StackPanel { Spacing = 2 };
                row.Children.Add(new TextBlock { Text = supplier.Name, FontWeight = FontWeights.SemiBold });
                var meta = string.IsNullOrWhiteSpace(supplier.Region)
                    ? $"{supplier.OfferCount} позиций"
                    : $"{supplier.Region} · {supplier.OfferCount} позиций";
                row.Children.Add(new TextBlock { Text = meta, Foreground = MarketplaceMutedBrush });

                var button = new Button
                {
                    Content = row,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(12, 8, 12, 8),
                };
                // Copy the loop variable so each button's handler captures its own supplier.
                var choice = supplier;
                button.Click += (_, _) =>
                {
                    // Clicking a row records the supplier and hides the dialog; ShowAsync then
                    // returns None, so the pick is read from this variable rather than from the
                    // result.
                    picked = choice;
                    dialog?.Hide();
                };
                list.Children.Add(button);
            }
        }

        dialog = new ContentDialog
        {
            Title = "Поставщики IXROTO",
            Content = new ScrollViewer { Content = list, MaxHeight = 460, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            SecondaryButtonText = "Мои заказы",
            CloseButtonText = "Закрыть",
            XamlRoot = Content.XamlRoot,
        };
        var result = await dialog.ShowAsync();

        // The secondary button closes the dialog without a supplier pick, so the orders list opens
        // instead of the compose dialog; returning here keeps a pick made earlier from also
        // opening it.
        if (result == ContentDialogResult.Secondary)
        {
            // «Мои заказы» — заказы этого рабочего места у поставщиков.
            await ShowMarketplaceOrdersDialogAsync();
            return;
        }

        if (picked is { } pickedSupplier)
            await OpenMarketplaceSupplierAsync(pickedSupplier);
    }

    // Another version of asking the unit and quantity of a product put on the receipt; nothing in the
    // build calls it (the till adds products through AddProductToCart, MainWindow.Till.cs).
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// Asks for the unit for a sale or write-off line. Returns null and reports cancellation when
    /// the dialog closes without a chosen unit.
    /// </summary>
    private async Task<UnitKind?> ShowUnitChoiceDialogAsync(Product product, IReadOnlyList<UnitChoice> unitChoices, SaleLineKind kind)
    {
        var list = new ListView
        {
            ItemsSource = unitChoices,
            DisplayMemberPath = "DisplayName",
            SelectionMode = ListViewSelectionMode.Single,
            SelectedIndex = Math.Max(0, unitChoices.ToList().FindIndex(choice => choice.IsDefault)),
            Height = Math.Min(280, 52 * unitChoices.Count + 20),
        };

        var panel = new StackPanel { Spacing = 10, Width = 420 };
        panel.Children.Add(new TextBlock { Text = product.NameRu, FontSize = 18, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = "Выберите единицу стрелками и нажмите Enter." });
        panel.Children.Add(new TextBlock
        {
            Text = StockBreakdownText(product),
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 75, 85, 99)),
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(list);

        ContentDialog? dialog = null;
        var acceptedFromEnter = false;

        void UpdatePrimaryButton()
        {
            if (dialog is not null)
                dialog.IsPrimaryButtonEnabled = list.SelectedItem is UnitChoice;
        }

        list.SelectionChanged += (_, _) => UpdatePrimaryButton();
        // Both the list's KeyDown and the accelerator handle Enter; either one marks acceptance
        // and hides the dialog.
        list.KeyDown += (_, e) =>
        {
            if (e.Key != Windows.System.VirtualKey.Enter)
                return;

            e.Handled = true;
            acceptedFromEnter = true;
            dialog?.Hide();
        };

        var enter = new KeyboardAccelerator { Key = Windows.System.VirtualKey.Enter };
        enter.Invoked += (_, args) =>
        {
            args.Handled = true;
            acceptedFromEnter = true;
            dialog?.Hide();
        };
        list.KeyboardAccelerators.Add(enter);

        dialog = new ContentDialog
        {
            Title = kind == SaleLineKind.Writeoff ? "Единица списания" : "Единица продажи",
            Content = panel,
            PrimaryButtonText = "Далее",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
        };
        // Blocks the primary button from closing the dialog while nothing is selected.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (list.SelectedItem is not UnitChoice)
                args.Cancel = true;
        };
        list.Loaded += (_, _) => list.Focus(FocusState.Programmatic);
        UpdatePrimaryButton();

        var result = await dialog.ShowAsync();
        // Enter hides the dialog without a button result, so the flag is checked alongside
        // Primary. A selection is still required; otherwise it counts as a cancel.
        if (result == ContentDialogResult.Primary || acceptedFromEnter)
        {
            if (list.SelectedItem is UnitChoice selected)
                return selected.Unit;
        }

        ShowAction("Добавление отменено.");
        return null;
    }
#endif

    // Another copy stands in MainWindow.MarketplaceSuppliersDialog.cs, the one built.
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// Offers product names for the price list; the selected index maps back into products because
    /// the names list keeps the same order.
    /// </summary>
    private async void ShowAddPriceProductDialog(IReadOnlyList<(Guid Id, string Name)> products)
    {
        var list = new ListView
        {
            ItemsSource = products.Select(p => p.Name).ToList(),
            SelectionMode = ListViewSelectionMode.Single,
            Height = 260,
        };

        var dialog = new ContentDialog
        {
            Title = "Добавить товар в цены",
            Content = list,
            PrimaryButtonText = "Добавить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary && list.SelectedIndex >= 0)
        {
            var selected = products[list.SelectedIndex];
            AddPriceLine(selected.Id, selected.Name);
        }
    }
#endif

    // Another version of asking the unit and quantity of a product put on the receipt; nothing in the
    // build calls it (the till adds products through AddProductToCart, MainWindow.Till.cs).
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// Asks for a quantity in the chosen unit. Returns the parsed value, or null and a cancellation
    /// notice. The default text is 1.
    /// </summary>
    private async Task<decimal?> ShowQuantityDialogAsync(Product product, UnitKind unit)
    {
        var unitName = UnitDisplayName(product, unit);
        var quantityBox = new TextBox { Header = $"Количество в {unitName}", Text = "1" };

        var panel = new StackPanel { Spacing = 10, Width = 420 };
        panel.Children.Add(new TextBlock { Text = product.NameRu, FontSize = 18, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = $"Единица: {unitName}" });
        panel.Children.Add(quantityBox);
        panel.Children.Add(new TextBlock { Text = "Введите число и нажмите Enter.", Foreground = new SolidColorBrush(Colors.DimGray) });

        ContentDialog? dialog = null;
        var acceptedFromEnter = false;
        decimal acceptedQuantity = 0;

        quantityBox.KeyDown += (_, e) =>
        {
            if (e.Key != Windows.System.VirtualKey.Enter)
                return;

            e.Handled = true;
            // An unparsable entry leaves the dialog open so the staff member can correct it.
            if (!TryParseQuantity(quantityBox.Text, out var quantity))
                return;

            acceptedQuantity = quantity;
            acceptedFromEnter = true;
            dialog?.Hide();
        };

        dialog = new ContentDialog
        {
            Title = "Количество",
            Content = panel,
            PrimaryButtonText = "Добавить",
            CloseButtonText = "Отмена",
            XamlRoot = Content.XamlRoot,
        };
        // The primary button is rejected while the text does not parse, so a closed dialog with
        // Primary always has a parsed quantity.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (TryParseQuantity(quantityBox.Text, out var quantity))
                acceptedQuantity = quantity;
            else
                args.Cancel = true;
        };
        quantityBox.Loaded += (_, _) =>
        {
            quantityBox.Focus(FocusState.Programmatic);
            // Selecting the default text lets typing replace it directly.
            quantityBox.SelectAll();
        };

        var result = await dialog.ShowAsync();
        // acceptedQuantity is only set after a successful parse, so either path returns a parsed
        // value.
        if (result == ContentDialogResult.Primary || acceptedFromEnter)
            return acceptedQuantity;

        ShowAction("Добавление отменено.");
        return null;
    }
#endif
}
