/*
 * Dialog handlers that add lines to a supplier draft and to an external pharmacy order draft, and
 * that add a new order recipient. Each handler builds its fields in a StackPanel inside a
 * ScrollViewer, passes them to CreateDialog, and checks the input in the primary-button handler.
 * On bad input it shows an error and sets args.Cancel, which keeps the dialog open. A valid line
 * is appended to supplierDraftLines or externalDraftLines before ShowAsync returns. A Primary
 * result then re-renders that list.
 */
using Ixroto.Application.Inventory;
using Ixroto.Application.PointOfSale;
using Ixroto.Application.Reports;
using Ixroto.Application.Suppliers;
using Ixroto.Erp.WinUI.Serialization;
using Ixroto.Infrastructure.Http.Session;
using Ixroto.Domain.Inventory;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using System.Net.Http.Json;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Collects a supplier draft line typed by hand. Checking and converting the fields is left to
    /// TryBuildDraftLine. Only the barcode passes through NullIfBlank first, so an empty box
    /// becomes null; batch, expiry, quantity, cost and sale go through as raw text.
    /// </summary>
    private async void AddSupplierDraftLineButton_Click(object sender, RoutedEventArgs e)
    {
        var nameBox = new TextBox { Header = "Название товара" };
        var barcodeBox = new TextBox { Header = "Штрихкод (необязательно)" };
        var qtyBox = new TextBox { Header = "Количество (базовых единиц)", Text = "1" };
        var costBox = new TextBox { Header = "Закупочная цена за единицу, TJS" };
        var saleBox = new TextBox { Header = "Рекомендуемая цена продажи (необязательно)" };
        var batchBox = new TextBox { Header = "Номер партии (необязательно)" };
        // The placeholder only hints at the day.month.year format; Text stays empty until the user
        // types something.
        var expiryBox = new TextBox { Header = "Срок годности, дд.мм.гггг (необязательно)", PlaceholderText = "31.12.2027" };

        // Hidden until a primary click fails validation; after that it keeps showing the latest
        // error message.
        var errorText = new TextBlock
        {
            Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };

        var panel = new StackPanel { Spacing = 10, Width = 380 };
        panel.Children.Add(nameBox);
        panel.Children.Add(barcodeBox);
        panel.Children.Add(qtyBox);
        panel.Children.Add(costBox);
        panel.Children.Add(saleBox);
        panel.Children.Add(batchBox);
        panel.Children.Add(expiryBox);
        panel.Children.Add(errorText);

        // The ScrollViewer caps the form at 520 pixels high, so all seven fields plus the error
        // stay reachable by scrolling.
        var dialog = CreateDialog("Позиция вручную", new ScrollViewer { Content = panel, MaxHeight = 520 }, "Добавить");
        // Validation runs inside PrimaryButtonClick so that args.Cancel can keep the dialog open
        // with the typed values intact. On success the line is added here, before ShowAsync
        // completes.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (TryBuildDraftLine(
                nameBox.Text,
                NullIfBlank(barcodeBox.Text),
                batchBox.Text,
                expiryBox.Text,
                qtyBox.Text,
                costBox.Text,
                saleBox.Text,
                out var line,
                out var error))
            {
                // The null-forgiving operator relies on TryBuildDraftLine producing a line
                // whenever it returns true.
                supplierDraftLines.Add(line!);
                return;
            }

            errorText.Text = error;
            errorText.Visibility = Visibility.Visible;
            args.Cancel = true;
        };

        // Rendering only follows a Primary result, which the handler above allows only after
        // adding a line. Closing the dialog any other way leaves the list and view unchanged.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            RenderSupplierDraftLines();
        }
    }

    /// <summary>
    /// Adds a supplier draft line chosen from the catalog. The catalog is fetched through
    /// supplyGateway and kept in supplierOffers, and later clicks reuse it. The fetch is repeated
    /// whenever the cached list is empty.
    /// </summary>
    private async void LoadProductsFromExternalSupplierButton_Click(object sender, RoutedEventArgs e)
    {
        if (supplierOffers.Count == 0)
        {
            try
            {
                // The load uses CancellationToken.None, so it cannot be cancelled. Any exception
                // shows its message and ends the handler before a dialog is built.
                supplierOffers = await supplyGateway.ListCatalogAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                ShowAction("Не удалось загрузить каталог: " + ex.Message);
                return;
            }
        }

        // Inactive offers are filtered out here rather than at load time, so supplierOffers keeps
        // the whole catalog.
        var active = supplierOffers.Where(o => o.IsActive).ToList();
        if (active.Count == 0)
        {
            ShowAction("В каталоге нет активных позиций. Добавьте их в разделе «Каталог» или введите строку вручную.");
            return;
        }

        var offerCombo = new ComboBox
        {
            Header = "Позиция каталога",
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // Items are sorted by name, ignoring case, under the current culture. Each item stores its
        // offer in Tag, and the price shows up to two decimals, e.g. 12.5 shows as "12.5 TJS" and
        // 12 as "12 TJS".
        foreach (var offer in active.OrderBy(o => o.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            offerCombo.Items.Add(new ComboBoxItem
            {
                Content = $"{offer.Name} · {offer.UnitPrice:0.##} TJS",
                Tag = offer,
            });
        }

        var qtyBox = new TextBox { Header = "Количество (базовых единиц)", Text = "1" };
        var costBox = new TextBox { Header = "Закупочная цена за единицу, TJS" };
        var saleBox = new TextBox { Header = "Рекомендуемая цена продажи (необязательно)" };
        var batchBox = new TextBox { Header = "Номер партии (необязательно)" };
        var expiryBox = new TextBox { Header = "Срок годности, дд.мм.гггг (необязательно)", PlaceholderText = "31.12.2027" };

        // Refresh is subscribed before SelectedIndex is set, so selecting the first item triggers
        // it, and it is also called directly afterwards. Index 0 always exists here because active
        // has at least one offer.
        offerCombo.SelectionChanged += (_, _) => Refresh();
        offerCombo.SelectedIndex = 0;
        Refresh();

        var errorText = new TextBlock
        {
            Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };

        var panel = new StackPanel { Spacing = 10, Width = 380 };
        panel.Children.Add(offerCombo);
        panel.Children.Add(qtyBox);
        panel.Children.Add(costBox);
        panel.Children.Add(saleBox);
        panel.Children.Add(batchBox);
        panel.Children.Add(expiryBox);
        panel.Children.Add(errorText);

        var dialog = CreateDialog(
            "Позиция из каталога",
            new ScrollViewer { Content = panel, MaxHeight = 520 },
            "Добавить");
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // With no offer selected the handler returns without cancelling, so the dialog closes
            // as Primary and the list is re-rendered with no new line.
            if (offerCombo.SelectedItem is not ComboBoxItem { Tag: SupplierCatalogOfferDto offer })
            {
                return;
            }

            // Name and barcode come from the selected offer and cannot be edited. The other fields
            // go through the same TryBuildDraftLine call as manual entry, so both dialogs share
            // the same rules.
            if (TryBuildDraftLine(
                offer.Name,
                NullIfBlank(offer.Barcode),
                batchBox.Text,
                expiryBox.Text,
                qtyBox.Text,
                costBox.Text,
                saleBox.Text,
                out var line,
                out var error))
            {
                supplierDraftLines.Add(line!);
                return;
            }

            errorText.Text = error;
            errorText.Visibility = Visibility.Visible;
            args.Cancel = true;
        };

        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            RenderSupplierDraftLines();
        }
    }

    // ── External pharmacy order draft ──────────────────────────────

    private async void AddExternalDraftLineButton_Click(object sender, RoutedEventArgs e)
    {
        // An external order line has only name, barcode, quantity and price, and it is validated
        // inline. The checks run in order (name, quantity, price), and the first failure shows its
        // message and stops.
        var nameBox = new TextBox { Header = "Название товара" };
        var barcodeBox = new TextBox { Header = "Штрихкод (необязательно)" };
        var qtyBox = new TextBox { Header = "Количество", Text = "1" };
        var priceBox = new TextBox { Header = "Цена за единицу, TJS" };

        var errorText = new TextBlock
        {
            Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };

        var panel = new StackPanel { Spacing = 10, Width = 380 };
        panel.Children.Add(nameBox);
        panel.Children.Add(barcodeBox);
        panel.Children.Add(qtyBox);
        panel.Children.Add(priceBox);
        panel.Children.Add(errorText);

        var dialog = CreateDialog(
            "Позиция доставки",
            new ScrollViewer { Content = panel, MaxHeight = 520 },
            "Добавить");

        dialog.PrimaryButtonClick += (_, args) =>
        {
            // Trimming makes a whitespace-only name count as empty, and ?? covers a null Text.
            var name = nameBox.Text?.Trim() ?? string.Empty;

            if (name.Length == 0)
            {
                errorText.Text = "Укажите название товара.";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }

            // Quantity is parsed with TryParseMoney, just like price, so it accepts the same
            // decimal format. Zero and negatives are rejected, e.g. "0" or "-2" keeps the dialog
            // open.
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

            // Reached only after all three checks pass; a blank barcode is stored as null.
            externalDraftLines.Add(new ExternalOrderLineRequest(
                name,
                NullIfBlank(barcodeBox.Text),
                qty,
                price));
        };

        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            RenderExternalDraftLines();
        }
    }

    /// <summary>
    /// Adds a pharmacy recipient. The gateway check comes first, so no dialog opens when
    /// supplyGateway was never set.
    /// </summary>
    private async void AddExternalRecipientButton_Click(object sender, RoutedEventArgs e)
    {
        if (supplyGateway == null)
        {
            ShowAction("Поставщик недоступен: настройки HTTP-СРВ не загрузились.  Используйте кнопку «Настроить HTTP-СРВ…», если конфигурацию нужно изменить.");
            return;
        }

        var nameBox = new TextBox { Header = "Название аптеки" };
        var addressBox = new TextBox { Header = "Адрес (необязательно)" };
        var phoneBox = new TextBox { Header = "Телефон (необязательно)" };
        var noteBox = new TextBox { Header = "Заметка (необязательно)" };

        var errorText = new TextBlock
        {
            Foreground = IxrotoErpUi.Res("IxrotoDangerBrush"),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };

        var panel = new StackPanel { Spacing = 10, Width = 380 };
        panel.Children.Add(nameBox);
        panel.Children.Add(addressBox);
        panel.Children.Add(phoneBox);
        panel.Children.Add(noteBox);
        panel.Children.Add(errorText);

        var dialog = CreateDialog(
            "Новый получатель",
            new ScrollViewer { Content = panel, MaxHeight = 520 },
            "Добавить");

        // Holds the recipient that the rest of the method selects and announces; it stays null
        // unless assigned.
        SupplierCounterpartyDto? created = null;

        dialog.PrimaryButtonClick += (_, args) =>
        {
            var name = nameBox.Text?.Trim() ?? string.Empty;

            if (name.Length == 0)
            {
                errorText.Text = "Укажите название аптеки.";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
        };

        // A non-Primary result and a null created both end the method without refreshing the
        // combo.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || created == null)
        {
            return;
        }

        // The combo is reloaded first so that the new recipient's item exists before matching.
        await RefreshExternalRecipientsComboAsync();

        if (externalDraftRecipientCombo != null)
        {
            // Items are matched by comparing the string form of Tag with the string form of Id,
            // whatever type the Tag holds. If no item matches, the current selection stays as it
            // is.
            var match = externalDraftRecipientCombo.Items
                .Cast<ComboBoxItem>()
                .FirstOrDefault(ci => ci.Tag?.ToString() == created.Id.ToString());

            if (match != null)
            {
                externalDraftRecipientCombo.SelectedItem = match;
            }
        }

        ShowAction($"Получатель «{created.Name}» добавлен.");
    }
}
