using Ixroto.Application.Suppliers;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    // Another copy stands in MainWindow.Stock.cs, the one built.
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// Lets staff edit or drop parsed import rows before they go into stock. Returns the edited
    /// rows on "Добавить в склад", or null if the dialog is cancelled.
    /// </summary>
    private async Task<List<FlexibleImportReviewRow>?> ShowImportReviewDialogAsync(List<FlexibleImportReviewRow> parsedRows, IReadOnlyList<string> warnings)
    {
        // The collection copies parsedRows, so edits and deletions here never change the caller's
        // list.
        var reviewRows = new ObservableCollection<FlexibleImportReviewRow>(parsedRows);
        var summaryText = new TextBlock { Text = BuildImportReviewSummary(reviewRows, warnings), TextWrapping = TextWrapping.Wrap };

        var list = new ListView { ItemsSource = reviewRows, DisplayMemberPath = nameof(FlexibleImportReviewRow.DisplayText), SelectedIndex = 0, Height = 260, Width = 760 };
        var nameBox = new TextBox { Header = "Название" };
        var salePriceBox = new TextBox { Header = "Цена продажи POS TJS" };
        var purchasePriceBox = new TextBox { Header = "Оригинальная / закупочная цена TJS" };
        var amountBox = new TextBox { Header = "Количество" };
        var expirationBox = new TextBox { Header = "Срок годности" };
        var supplierBox = new TextBox { Header = "Поставщик" };
        var measurementBox = new TextBox { Header = "Единица" };
        var barcodeBox = new TextBox { Header = "Штрихкод" };
        var batchBox = new TextBox { Header = "Партия" };
        var saveButton = new Button { Content = "Сохранить строку" };
        var deleteButton = new Button { Content = "Удалить строку" };

        // Fills the editor from the selected row. With nothing selected, for example after the
        // last row is deleted, the boxes keep their old text.
        void ShowSelected()
        {
            if (list.SelectedItem is not FlexibleImportReviewRow row)
            {
                return;
            }
            nameBox.Text = row.Name;
            salePriceBox.Text = row.SalePrice.ToString(System.Globalization.CultureInfo.InvariantCulture);
            purchasePriceBox.Text = row.PurchasePrice.ToString(System.Globalization.CultureInfo.InvariantCulture);
            amountBox.Text = row.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture);
            expirationBox.Text = row.ExpirationDate?.ToString("dd.MM.yyyy") ?? "";
            supplierBox.Text = row.Supplier;
            measurementBox.Text = row.Measurement;
            barcodeBox.Text = row.Barcode;
            batchBox.Text = row.BatchNumber;
        }

        void Save()
        {
            // Commas become dots so "12,5" and "12.5" both parse. A row needs a name, and its
            // prices and amount must be above zero. Any failure leaves the row unchanged without a
            // message.
            if (list.SelectedIndex < 0 || list.SelectedIndex >= reviewRows.Count ||
                !decimal.TryParse(salePriceBox.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var salePrice) ||
                !decimal.TryParse(purchasePriceBox.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var purchasePrice) ||
                !decimal.TryParse(amountBox.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var amount) ||
                string.IsNullOrWhiteSpace(nameBox.Text) || salePrice <= 0 || purchasePrice <= 0 || amount <= 0)
            {
                return;
            }
            // Empty or unreadable dates clear the expiration rather than blocking the save. Under
            // the invariant culture, "d" reads as MM/dd/yyyy.
            var expiration = DateOnly.TryParseExact(expirationBox.Text.Trim(), ["yyyy-MM-dd", "dd.MM.yyyy", "d"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsedExpiration) ? parsedExpiration : (DateOnly?)null;
            // Rows are records, so the edited copy replaces the item in the collection. This lets
            // the list pick up the new DisplayText.
            reviewRows[list.SelectedIndex] = reviewRows[list.SelectedIndex] with
            {
                Name = nameBox.Text.Trim(),
                SalePrice = salePrice,
                PurchasePrice = purchasePrice,
                Amount = amount,
                ExpirationDate = expiration,
                Supplier = supplierBox.Text.Trim(),
                Measurement = string.IsNullOrWhiteSpace(measurementBox.Text) ? "шт" : measurementBox.Text.Trim(),
                Barcode = barcodeBox.Text.Trim(),
                BatchNumber = batchBox.Text.Trim()
            };
            // The summary is rebuilt after every save and delete, so its counts match the current
            // rows.
            summaryText.Text = BuildImportReviewSummary(reviewRows, warnings);
        }

        list.SelectionChanged += (_, _) => ShowSelected();
        saveButton.Click += (_, _) => Save();
        deleteButton.Click += (_, _) =>
        {
            if (list.SelectedIndex >= 0 && list.SelectedIndex < reviewRows.Count)
            {
                reviewRows.RemoveAt(list.SelectedIndex);
                // Keeps the selection in range: deleting index 4 of 5 rows leaves at most index 3.
                // An emptied list gets no selection.
                if (reviewRows.Count > 0) list.SelectedIndex = Math.Min(list.SelectedIndex, reviewRows.Count - 1);
                summaryText.Text = BuildImportReviewSummary(reviewRows, warnings);
            }
        };

        var editor = new StackPanel { Spacing = 8 };
        foreach (var field in new FrameworkElement[] { nameBox, salePriceBox, purchasePriceBox, amountBox, expirationBox, supplierBox, measurementBox, barcodeBox, batchBox })
            editor.Children.Add(field);
        editor.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { saveButton, deleteButton } });

        var panel = new StackPanel { Spacing = 10, Width = 780, Children = { summaryText, list, editor } };
        var dialog = new ContentDialog
        {
            Title = "Проверка импорта",
            Content = new ScrollViewer { Content = panel, MaxHeight = 680 },
            PrimaryButtonText = "Добавить в склад",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        // Saves the editor's current values to the selected row before the list is returned, so an
        // edit not yet saved is kept if it passes validation.
        dialog.PrimaryButtonClick += (_, _) => Save();
        // Needed because SelectedIndex = 0 was set before SelectionChanged was wired, so the
        // handler never ran for the first row.
        ShowSelected();

        // ToList hands back a snapshot of the rows as they stood when the dialog closed.
        return (await dialog.ShowAsync()) == ContentDialogResult.Primary
            ? reviewRows.ToList()
            : null;
    }
#endif

    // Another copy stands in MainWindow.MarketplaceSupplierOrder.cs (OpenMarketplaceSupplierAsync, with the consent to
    // share the order text), the one built; this one sends through an order API this program lacks.
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// Builds an order from one supplier's catalogue. Minimum quantities and the minimum order
    /// total are checked here before sending.
    /// </summary>
    private async Task ShowMarketplaceOrderDialogAsync(MarketplaceSupplierDto supplier)
    {
        // A pharmacy contact must exist before the catalogue is even loaded. It is sent with the
        // order as phone and email.
        if (!await EnsureStoreContactAsync())
        {
            return;
        }

        IReadOnlyList<SupplierCatalogOfferDto> offers;
        try
        {
            offers = await syncClient.ListMarketplaceSupplierOffersAsync(supplier.Id);
        }
        catch (Ixroto.Application.ApiRuleException ex)
        {
            // Rule errors from the API are shown as their own message. Other failures get a
            // generic prefix.
            ShowAction(ex.Message);
            return;
        }
        catch (Exception ex)
        {
            ShowAction("Не удалось загрузить каталог поставщика: " + ex.Message);
            return;
        }

        // An empty catalogue shows a notice instead of an empty dialog.
        if (offers.Count == 0)
        {
            ShowAction("У этого поставщика пока нет активных позиций в каталоге.");
            return;
        }

        var entries = new List<MarketplaceOfferEntry>(offers.Count);
        var totalText = new TextBlock { FontWeight = FontWeights.SemiBold, Text = "Итого: 0 TJS" };
        var errorText = new TextBlock
        {
            Foreground = MarketplaceErrorBrush,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };
        // A null, zero or negative minimum total means no minimum applies. The hint and the check
        // are then skipped.
        decimal? minOrderTotal = supplier.MinOrderTotal is > 0 ? supplier.MinOrderTotal : null;
        var minTotalHint = new TextBlock
        {
            Foreground = MarketplaceErrorBrush,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };

        void Recalc()
        {
            decimal total = 0m;
            foreach (var item in entries)
            {
                // Unparseable, zero or negative quantities add nothing to the total. Example: 3 ×
                // 12.50 gives 37.50.
                if (decimal.TryParse(item.QuantityBox.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var q) && q > 0)
                {
                    total += item.Offer.UnitPrice * q;
                }
            }
            totalText.Text = $"Итого: {total:0.##} TJS";
            RefreshMarketplaceOrderHints(entries, minOrderTotal, minTotalHint);
        }

        var offersPanel = new StackPanel { Spacing = 8 };
        foreach (var offer in offers)
        {
            // Offers with a minimum quantity start at that minimum, so they count toward the total
            // and are ordered unless set back to 0.
            var qty = new NumberBox
            {
                Minimum = 0,
                SmallChange = 1,
                Width = 130,
                VerticalAlignment = VerticalAlignment.Center,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
                Value = offer.Moq is > 0 ? (double)offer.Moq.Value : 0
            };
            var moqHint = new TextBlock
            {
                Foreground = MarketplaceErrorBrush,
                Visibility = Visibility.Collapsed,
                TextWrapping = TextWrapping.Wrap
            };

            var entry = new MarketplaceOfferEntry
            {
                Offer = offer,
                QuantityBox = qty,
                MoqHint = moqHint
            };
            entries.Add(entry);

            qty.ValueChanged += (_, _) => Recalc();

            var offerNote = string.IsNullOrWhiteSpace(offer.Manufacturer)
                ? offer.Name
                : $"{offer.Name} · {offer.Manufacturer}";
            var left = new StackPanel { Spacing = 2 };
            left.Children.Add(new TextBlock
            {
                Text = offerNote,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            var unitLine = offer.Moq is > 0
                ? $"Мин. заказ: {offer.Moq.Value:0.###} · {offer.UnitPrice:0.##} TJS цена за ед."
                : $"{offer.UnitPrice:0.##} TJS цена за ед.";
            left.Children.Add(new TextBlock
            {
                Text = unitLine,
                Foreground = MarketplaceMutedBrush,
                TextWrapping = TextWrapping.Wrap
            });
            left.Children.Add(moqHint);

            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(qty, 1);
            row.Children.Add(left);
            row.Children.Add(qty);

            offersPanel.Children.Add(new Border
            {
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 229, 231, 235)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10),
                Child = row
            });
        }

        Recalc();

        var noteBox = new TextBox
        {
            PlaceholderText = "Комментарий поставщику (необязательно)",
            MaxLength = 1000,
            AcceptsReturn = true,
            Height = 64,
            TextWrapping = TextWrapping.Wrap
        };

        var panel = new StackPanel { Spacing = 10, Width = 540 };
        panel.Children.Add(new TextBlock
        {
            Text = "Укажите количество по нужным позициям. Цены фиксирует сервер на момент заказа.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = MarketplaceMutedBrush
        });
        panel.Children.Add(new ScrollViewer
        {
            Content = offersPanel,
            MaxHeight = 380,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        panel.Children.Add(totalText);
        if (minOrderTotal is { } minTotal)
        {
            panel.Children.Add(new TextBlock
            {
                Text = $"Мин. сумма заказа: {minTotal:0.##} TJS",
                Foreground = MarketplaceMutedBrush
            });
            panel.Children.Add(minTotalHint);
        }
        panel.Children.Add(noteBox);
        panel.Children.Add(errorText);

        var dialog = new ContentDialog
        {
            Title = "Заказ — " + supplier.Name,
            Content = panel,
            PrimaryButtonText = "Отправить заказ",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        dialog.PrimaryButtonClick += async (sender, args) =>
        {
            // The deferral keeps the dialog open while the order is validated and sent. The
            // finally block completes it on every return path.
            var deferral = args.GetDeferral();
            try
            {
                var items = new List<OrderItemDTO>(entries.Count);
                int offerLines = 0;
                foreach (var entry in entries)
                {
                    // Lines with no valid positive quantity are skipped, not rejected.
                    if (!decimal.TryParse(entry.QuantityBox.Text.Replace(',', '.'),
                            System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out var qty)
                        || qty <= 0)
                    {
                        continue;
                    }
                    offerLines++;
                    // Stops at the first line below its minimum. Only that line's hint is set, and
                    // args.Cancel keeps the dialog open for correction.
                    if (entry.Offer.Moq is > 0 && qty < entry.Offer.Moq.Value)
                    {
                        errorText.Text = $"Позиция «{entry.Offer.Name}»: укажите не меньше {entry.Offer.Moq.Value:0.###} (мин. заказ).";
                        errorText.Visibility = Visibility.Visible;
                        entry.MoqHint.Text = $"Мин. заказ {entry.Offer.Moq.Value:0.###}, сейчас {qty:0.###}.";
                        entry.MoqHint.Visibility = Visibility.Visible;
                        args.Cancel = true;
                        return;
                    }

                    items.Add(new OrderItemDTO(
                        MedicineId: null,
                        MedicineName: entry.Offer.Name,
                        Quantity: qty,
                        PurchasePrice: entry.Offer.UnitPrice,
                        Supplier: supplier.Name,
                        MarketplaceListingId: entry.Offer.Id));
                }

                // At least one line must have a positive quantity.
                if (offerLines == 0)
                {
                    errorText.Text = "Укажите количество хотя бы по одной позиции.";
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                    return;
                }

                // Uses the catalogue unit prices. The server fixes prices at order time, so it can
                // still reject the order, and its message then appears below.
                if (minOrderTotal is { } minOrder
                    && items.Sum(i => i.Quantity * i.PurchasePrice) < minOrder)
                {
                    var sum = items.Sum(i => i.Quantity * i.PurchasePrice);
                    errorText.Text = $"Минимальная сумма заказа — {minOrder:0.##} TJS. Сейчас — {sum:0.##} TJS.";
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                    return;
                }

                try
                {
                    // Each item carries its MarketplaceListingId and the supplier name.
                    await syncClient.CreateOrderAsync(new CreateOrderRequest(
                        SupplierId: null,
                        TargetBranchId: null,
                        Note: string.IsNullOrWhiteSpace(noteBox.Text) ? null : noteBox.Text.Trim(),
                        Items: items,
                        PharmacyPhone: ResolveDefaultOrderPhone(),
                        PharmacyEmail: ResolveStoredEmail()));
                }
                catch (Ixroto.Application.ApiRuleException ex)
                {
                    errorText.Text = ex.Message;
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                    return;
                }
                catch (Exception ex)
                {
                    errorText.Text = "Не удалось отправить заказ: " + ex.Message;
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                    return;
                }

                // The dialog closes only on this path, because args.Cancel was not set.
                ShowAction($"Заказ «{supplier.Name}» отправлен поставщику. Ожидайте подтверждения на телефон или email после обработки.");
            }
            finally
            {
                deferral.Complete();
            }
        };

        await dialog.ShowAsync();
    }
#endif

    private async Task ShowMyOrdersAsync()
    {
        var root = new StackPanel { Spacing = 8, Width = 540 };
        var dialog = new ContentDialog
        {
            Title = "Мои заказы поставщикам IXROTO",
            Content = new ScrollViewer
            {
                Content = root,
                MaxHeight = 480,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            },
            CloseButtonText = "Закрыть",
            XamlRoot = Content.XamlRoot
        };

        // The dialog is not shown at all when rendering the orders returns false.
        if (!await PopulateStockRequestItemsAsync(root))
        {
            return;
        }

        await dialog.ShowAsync();
    }
}
