using System.Net.Sockets;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using Ixroto.Application;
using Ixroto.Application.Security;
using Ixroto.Application.Suppliers;
using Ixroto.Application.Sync;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Security;
using Ixroto.Infrastructure.Sqlite;
using Ixroto.Infrastructure.Http;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Windows.UI;
using WinRT.Interop;
using System.Windows.Input;


namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async Task ShowMarketplaceSuppliersDialogAsync()
    {
        IReadOnlyList<MarketplaceSupplierDto> suppliers;
        try
        {
            suppliers = await syncClient.ListMarketplaceSuppliersAsync(CancellationToken.None);
        }
        catch (ApiRuleException ex)
        {
            ShowAction(ex.Message);
            return;
        }
        catch (Exception ex)
        {
            ShowAction("Не удалось загрузить поставщиков IXROTO: " + ex.Message);
            return;
        }

        var panel = new StackPanel { Spacing = 10, Width = 480 };
        MarketplaceSupplierDto? picked = null;
        ContentDialog? dialog = null;

        // An empty result still opens the dialog, so the orders button stays reachable.
        if (suppliers.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Пока нет активных поставщиков с открытым каталогом. Загляните позже.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = MarketplaceMutedBrush
            });
        }
        else
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Выберите поставщика, чтобы посмотреть каталог и отправить заказ.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = MarketplaceMutedBrush
            });

            foreach (var current in suppliers)
            {
                var info = new StackPanel { Spacing = 2 };
                info.Children.Add(new TextBlock { Text = current.Name, FontWeight = FontWeights.SemiBold });
                var details = string.IsNullOrWhiteSpace(current.Region)
                    ? $"{current.OfferCount} позиций"
                    : $"{current.Region} · {current.OfferCount} позиций";
                info.Children.Add(new TextBlock { Text = details, Foreground = MarketplaceMutedBrush });

                var button = new Button
                {
                    Content = info,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(12, 8, 12, 8)
                };
                // The lambda captures this iteration's supplier. dialog is assigned only after the
                // loop, so the null-conditional covers that gap.
                button.Click += (_, _) =>
                {
                    picked = current;
                    dialog?.Hide();
                };
                panel.Children.Add(button);
            }
        }

        dialog = new ContentDialog
        {
            Title = "Поставщики IXROTO",
            Content = new ScrollViewer
            {
                Content = panel,
                MaxHeight = 460,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            },
            SecondaryButtonText = "Мои заказы",
            CloseButtonText = "Закрыть",
            XamlRoot = Content.XamlRoot
        };

        // Each supplier button sets picked and hides the dialog, so ShowAsync returns None. This
        // means picked is read only after the Secondary check. Choosing "Мои заказы" leaves picked
        // null.
        if (await dialog.ShowAsync() == ContentDialogResult.Secondary)
        {
            await ShowMarketplaceOrdersDialogAsync();
            return;
        }

        if (picked is not null)
        {
            await OpenMarketplaceSupplierAsync(picked);
        }
    }

    // Another version of asking the unit and quantity of a product put on the receipt; nothing in the
    // build calls it (the till adds products through AddProductToCart, MainWindow.Till.cs).
#if IXROTO_OTHER_VERSION
    private async Task<UnitKind?> PromptUnitAsync(IReadOnlyList<UnitChoice> unitChoices, Product product, SaleLineKind kind)
    {
        var list = new ListView
        {
            ItemsSource = unitChoices,
            DisplayMemberPath = "DisplayName",
            SelectionMode = ListViewSelectionMode.Single,
            SelectedIndex = Math.Max(0, unitChoices.ToList().FindIndex(choice => choice.IsDefault)),
            Height = Math.Min(280, 52 * unitChoices.Count + 20)
        };

        var panel = new StackPanel { Spacing = 10, Width = 420 };
        panel.Children.Add(new TextBlock { Text = product.NameRu, FontSize = 18, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = "Выберите единицу стрелками и нажмите Enter." });
        panel.Children.Add(new TextBlock
        {
            Text = StockBreakdownText(product),
            Foreground = new SolidColorBrush(Color.FromArgb(255, 75, 85, 99)),
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(list);

        ContentDialog? dialog = null;
        var acceptedFromEnter = false;

        void UpdatePrimaryButton()
        {
            if (dialog is not null)
            {
                dialog.IsPrimaryButtonEnabled = list.SelectedItem is UnitChoice;
            }
        }

        void AcceptFromEnter()
        {
            if (list.SelectedItem is not UnitChoice)
            {
                return;
            }

            // Set before Hide so the caller treats the closed dialog as accepted rather than
            // cancelled.
            acceptedFromEnter = true;
            dialog?.Hide();
        }

        list.SelectionChanged += (_, _) => UpdatePrimaryButton();
        // Enter is caught both here and by the accelerator. Either path only closes when an item
        // is selected.
        list.KeyDown += (_, args) =>
        {
            if (args.Key == VirtualKey.Enter)
            {
                args.Handled = true;
                AcceptFromEnter();
            }
        };
        var enterAccelerator = new KeyboardAccelerator { Key = VirtualKey.Enter };
        enterAccelerator.Invoked += (_, args) =>
        {
            args.Handled = true;
            AcceptFromEnter();
        };
        list.KeyboardAccelerators.Add(enterAccelerator);

        dialog = new ContentDialog
        {
            Title = kind == SaleLineKind.WriteOff ? "Единица списания" : "Единица продажи",
            Content = panel,
            PrimaryButtonText = "Далее",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        // Blocks the primary button from closing the dialog while nothing is selected.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (list.SelectedItem is not UnitChoice)
            {
                args.Cancel = true;
            }
        };
        list.Loaded += (_, _) => list.Focus(FocusState.Programmatic);
        // Calls made before the dialog existed did nothing, so the button state is set once here
        // before showing.
        UpdatePrimaryButton();

        var result = await dialog.ShowAsync();
        // Hiding the dialog from Enter makes ShowAsync return None, so the flag set before Hide is
        // what counts as acceptance here.
        if ((result == ContentDialogResult.Primary || acceptedFromEnter) && list.SelectedItem is UnitChoice selected)
        {
            return selected.Unit;
        }

        // Any close without an accepted unit counts as a cancelled addition.
        ShowAction("Добавление отменено.");
        return null;
    }
#endif

    private async void ShowAddPriceProductDialog(IReadOnlyList<(Guid Id, string Name)> products)
    {
        var list = new ListView
        {
            ItemsSource = products.Select(p => p.Name).ToList(),
            SelectionMode = ListViewSelectionMode.Single,
            Height = 260
        };
        var dialog = new ContentDialog
        {
            Title = "Добавить товар в цены",
            Content = list,
            PrimaryButtonText = "Добавить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        // The names list is built in the same order as products, so the selected index maps back
        // to the right Id even when names repeat.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && list.SelectedIndex >= 0)
        {
            var product = products[list.SelectedIndex];
            AddPriceLine(product.Id, product.Name);
        }
    }

    // Another version of asking the unit and quantity of a product put on the receipt; nothing in the
    // build calls it (the till adds products through AddProductToCart, MainWindow.Till.cs).
#if IXROTO_OTHER_VERSION
    private async Task<decimal?> PromptQuantityAsync(Product product, UnitKind unit)
    {
        var unitName = UnitDisplayName(product, unit);
        var quantityBox = new TextBox { Header = "Количество в " + unitName, Text = "1" };

        var panel = new StackPanel { Spacing = 10, Width = 420 };
        panel.Children.Add(new TextBlock { Text = product.NameRu, FontSize = 18, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = "Единица: " + unitName });
        panel.Children.Add(quantityBox);
        panel.Children.Add(new TextBlock
        {
            Text = "Введите число и нажмите Enter.",
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.DimGray)
        });

        ContentDialog? dialog = null;
        var acceptedFromEnter = false;
        var acceptedQuantity = 0m;

        bool TryAcceptQuantity()
        {
            // Commas become dots so both "1,5" and "1.5" parse as 1.5 under the invariant culture.
            // Zero and negative values are rejected.
            var text = (quantityBox.Text ?? string.Empty).Trim().Replace(',', '.');
            if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var quantity) && quantity > 0)
            {
                acceptedQuantity = quantity;
                return true;
            }

            return false;
        }

        quantityBox.KeyDown += (_, args) =>
        {
            if (args.Key != VirtualKey.Enter)
            {
                return;
            }

            // Marked handled so Enter does not also reach the dialog. The dialog stays open when
            // the text is not a positive number.
            args.Handled = true;
            if (TryAcceptQuantity())
            {
                acceptedFromEnter = true;
                dialog?.Hide();
            }
        };

        dialog = new ContentDialog
        {
            Title = "Количество",
            Content = panel,
            PrimaryButtonText = "Добавить",
            CloseButtonText = "Отмена",
            XamlRoot = Content.XamlRoot
        };
        // Keeps the dialog open on invalid input instead of returning a quantity.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (!TryAcceptQuantity())
            {
                args.Cancel = true;
            }
        };
        quantityBox.Loaded += (_, _) =>
        {
            quantityBox.Focus(FocusState.Programmatic);
            // Selecting the preset "1" lets typing replace it directly.
            quantityBox.SelectAll();
        };

        var result = await dialog.ShowAsync();
        // Enter closes through Hide, which returns None, so acceptedFromEnter is checked too.
        // acceptedQuantity is only written by a successful parse, so it is always positive on this
        // path.
        if (result == ContentDialogResult.Primary || acceptedFromEnter)
        {
            return acceptedQuantity;
        }

        ShowAction("Добавление отменено.");
        return null;
    }
#endif
}
