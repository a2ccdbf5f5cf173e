/*
 * Event handlers and helpers nested in the main window drive three editing screens. The sale
 * payment dialog turns the chosen payment mode, the paid amount and debtor fields into a checked
 * SalePaymentPlan, and refuses to close while the input is invalid. The measurement units editor
 * copies the product's unit list, changes it and saves a new product record through the window's
 * shared product list, audit log and persistence. The product editor dialog picks an image file,
 * runs a delayed catalog search while the name is typed, and keeps the catalog item the user
 * picked from the suggestions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixroto.Application.Catalog;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using Windows.UI;
using WinRT.Interop;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    private sealed partial class SalePaymentDialog
    {
        internal void OnCustomerSelected(object sender, SelectionChangedEventArgs e)
        {
            // Only a choice that carries a customer id and matches a loaded customer fills the
            // debtor fields; choices without an id leave what the user typed in place.
            if (customerBox.SelectedItem is CustomerPaymentChoice { CustomerId: Guid id }
                && window.customers.FirstOrDefault(x => x.Id == id) is { } customer)
            {
                debtorNameBox.Text = customer.Name;
                debtorPhoneBox.Text = customer.Phone ?? string.Empty;
            }
        }

        internal void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            if (!TryBuildPlan(out _, out var message))
            {
                // Setting Cancel keeps the dialog open, so the user can correct the input shown in
                // the hint; the plan itself is rebuilt later by whoever reads the dialog's result.
                args.Cancel = true;
                hint.Text = message;
                hint.Foreground = new SolidColorBrush(Color.FromArgb(255, 212, 73, 73));
            }
        }

        internal void FocusMode() => modeBox.Focus(FocusState.Programmatic);

        internal void SyncPaidAmount()
        {
            // Only mode index 2 (partial payment) lets the user type an amount; modes 0 and 1 fill
            // the box themselves.
            paidBox.IsEnabled = modeBox.SelectedIndex == 2;
            if (modeBox.SelectedIndex == 0)
            {
                paidBox.Text = totalDue.ToString("0.00", CultureInfo.InvariantCulture);
                return;
            }
            if (modeBox.SelectedIndex == 1)
                paidBox.Text = "0";
        }

        internal bool TryBuildPlan(out SalePaymentPlan? plan, out string message)
        {
            plan = null;
            message = string.Empty;
            // The text is parsed before the mode override below, so an unreadable box fails even
            // in the full or zero modes.
            if (!TryParseDecimalInput(paidBox.Text, out var paid) || paid < 0m)
            {
                message = "Введите корректную сумму оплаты.";
                return false;
            }
            // The mode decides the final amount: with a total of 100.00, mode 0 gives paid 100,
            // mode 1 gives paid 0, and mode 2 keeps the typed value, for example 30.
            paid = modeBox.SelectedIndex switch
            {
                0 => totalDue,
                1 => 0m,
                _ => paid
            };
            if (paid > totalDue)
            {
                message = "Оплаченная сумма не может быть больше итога.";
                return false;
            }
            // Continuing the example, 100.00 - 30 leaves 70.00 owed, which makes this a sale on
            // credit.
            var remaining = decimal.Round(totalDue - paid, 2);
            var customerId = (customerBox.SelectedItem as CustomerPaymentChoice)?.CustomerId;
            var debtorName = debtorNameBox.Text.Trim();
            var debtorPhone = debtorPhoneBox.Text.Trim();
            // Any amount left unpaid needs a debtor name or phone; a fully paid sale needs
            // neither.
            if (remaining > 0m && string.IsNullOrWhiteSpace(debtorName) && string.IsNullOrWhiteSpace(debtorPhone))
            {
                message = "Для продажи в долг нужно указать имя или телефон должника.";
                return false;
            }
            // When the name is blank the phone also serves as the debtor's name, and an empty
            // phone becomes null.
            plan = new SalePaymentPlan(
                Money.Somoni(decimal.Round(paid, 2)),
                Money.Somoni(remaining),
                customerId,
                string.IsNullOrWhiteSpace(debtorName) ? debtorPhone : debtorName,
                string.IsNullOrWhiteSpace(debtorPhone) ? null : debtorPhone);
            return true;
        }
    }

    private sealed class MeasurementUnitsEditor
    {
        public ObservableCollection<MeasurementRow> rows = null!;
        public Product currentProduct = null!;
        public ListView unitList = null!;
        public TextBox displayNameBox = null!;
        public TextBox priceBox = null!;
        public CheckBox sellableBox = null!;
        public MainWindow window = null!;

        internal void ReloadRows()
        {
            rows.Clear();
            // Sellable units come first, then units are ordered by display name, so the first row
            // is a sellable unit whenever the product has one.
            foreach (var unit in currentProduct.Units.OrderBy(x => x.IsSellable ? 0 : 1).ThenBy(x => x.DisplayNameRu))
                rows.Add(new MeasurementRow(currentProduct, unit));
            // Selecting the first row raises OnUnitSelected, which fills the edit boxes; an empty
            // list clears the selection.
            unitList.SelectedIndex = rows.Count > 0 ? 0 : -1;
        }

        internal void ShowUnit(ProductUnit unit)
        {
            displayNameBox.Text = unit.DisplayNameRu;
            priceBox.Text = unit.Price.Amount.ToString("0.00", CultureInfo.InvariantCulture);
            sellableBox.IsChecked = unit.IsSellable;
        }

        internal Product WithUnits(IReadOnlyList<ProductUnit> units)
        {
            // The base price follows the first sellable unit in the list as passed in, not in
            // display order; with no sellable unit the old base price stays.
            var basePrice = units.FirstOrDefault(x => x.IsSellable)?.Price ?? currentProduct.BasePrice;
            return currentProduct with { BasePrice = basePrice, Units = units };
        }

        internal async Task SaveProductAsync(Product updatedProduct, string action)
        {
            var index = window.products.FindIndex(x => x.Id == updatedProduct.Id);
            // The new record replaces the product with the same Id in the window's list, so other
            // views see the change after the refresh below.
            window.products[index] = updatedProduct;
            currentProduct = updatedProduct;
            window.selectedProduct = updatedProduct;
            // If the window's selected unit is missing or no longer sellable, it falls back to the
            // first sellable unit, or to the product's base unit if none is sellable.
            if (updatedProduct.Units.All(x => x.Unit != window.selectedUnit || !x.IsSellable))
                window.selectedUnit = updatedProduct.Units.FirstOrDefault(x => x.IsSellable)?.Unit ?? updatedProduct.BaseUnit;
            window.AddAudit(AuditAction.Updated, "Product", updatedProduct.Id, new { updatedProduct.Sku, action });
            await window.PersistReferenceDataChangeAsync();
            window.PlaySuccessAnimation("Сохранено");
            window.RefreshAll(window.ScanBox.Text);
            // Rows are rebuilt last, from the saved product, which resets the list selection to
            // the first row.
            ReloadRows();
        }

        internal async void OnSaveUnitClicked(object sender, RoutedEventArgs e)
        {
            if (unitList.SelectedItem is not MeasurementRow row)
            {
                window.ShowAction("Единица не сохранена: выберите строку или создайте новую.");
                return;
            }
            if (!TryParseDecimalInput(priceBox.Text, out var price) || price < 0m)
            {
                window.ShowAction("Единица не сохранена: цена должна быть 0 или больше.");
                return;
            }
            var units = currentProduct.Units.ToList();
            var index = units.FindIndex(x => x.Id == row.Unit.Id);
            // A unit that is no longer in the current product is left unsaved without a message.
            if (index < 0) return;
            // A blank display name keeps the old name; the price is rounded to two decimals.
            var unit = row.Unit with
            {
                DisplayNameRu = string.IsNullOrWhiteSpace(displayNameBox.Text) ? row.Unit.DisplayNameRu : displayNameBox.Text.Trim(),
                IsSellable = sellableBox.IsChecked.GetValueOrDefault(),
                Price = Money.Somoni(decimal.Round(price, 2))
            };
            unit.Validate();
            units[index] = unit;
            // This check runs on the list that already holds the edited unit, so unticking the
            // last sellable unit is refused.
            if (units.All(x => !x.IsSellable))
            {
                window.ShowAction("Единица не сохранена: у товара должна быть хотя бы одна единица для кассы.");
                return;
            }
            await SaveProductAsync(WithUnits(units), "save");
            // currentProduct has been replaced by SaveProductAsync, so the message shows the saved
            // product's name.
            window.ShowAction($"Единица сохранена: {currentProduct.NameRu}, {unit.DisplayNameRu}, {unit.Price.Amount:0.00} TJS.");
        }

        internal async void OnAddUnitClicked(object sender, RoutedEventArgs e)
        {
            var used = currentProduct.Units.Select(x => x.Unit).ToHashSet();
            // FirstOrDefault yields the enum's default value when every kind is taken, so the
            // Contains check on the next line tells a free kind from that fallback.
            var kind = Enum.GetValues<UnitKind>().FirstOrDefault(x => !used.Contains(x));
            if (used.Contains(kind))
            {
                window.ShowAction("Новая единица не добавлена: свободных типов больше нет.");
                return;
            }
            var units = currentProduct.Units.ToList();
            // The new unit is created as sellable with a price of zero, so the user is asked to
            // rename it and set a price.
            var unit = new ProductUnit(Guid.NewGuid(), currentProduct.Id, kind, "Новая единица", 1m, true, Money.Somoni(0m));
            units.Add(unit);
            await SaveProductAsync(WithUnits(units), "add");
            // The save rebuilt every row object, so the new row is found again by the unit's Id
            // rather than reused.
            unitList.SelectedItem = rows.FirstOrDefault(x => x.Unit.Id == unit.Id);
            ShowUnit(unit);
            window.ShowAction("Новая единица добавлена: " + currentProduct.NameRu + ". Назовите ее и поставьте цену.");
        }

        internal async void OnDeleteUnitClicked(object sender, RoutedEventArgs e)
        {
            if (unitList.SelectedItem is not MeasurementRow row)
            {
                window.ShowAction("Удаление не выполнено: выберите единицу.");
                return;
            }
            var units = currentProduct.Units.Where(x => x.Id != row.Unit.Id).ToList();
            // Deleting is refused if it would leave no units or no sellable unit.
            if (units.Count == 0 || units.All(x => !x.IsSellable))
            {
                window.ShowAction("Удаление не выполнено: у товара должна остаться хотя бы одна единица для кассы.");
                return;
            }
            await SaveProductAsync(WithUnits(units), "delete");
            window.ShowAction($"Единица удалена: {row.Unit.DisplayNameRu} для {currentProduct.NameRu}.");
        }

        internal void OnUnitSelected(object sender, SelectionChangedEventArgs e)
        {
            if (unitList.SelectedItem is MeasurementRow row)
                ShowUnit(row.Unit);
        }
    }

    private sealed partial class ProductEditorDialog
    {
        public MainWindow window = null!;
        public string? pickedImageSource;
        public TextBlock imagePreview = null!;
        public DispatcherTimer catalogSearchTimer = null!;
        public string pendingCatalogQuery = string.Empty;
        public AutoSuggestBox nameBox = null!;
        public CatalogSearchItemDto? adoptedCatalogItem;
        public TextBox salePriceBox = null!;
        public Product product = null!;
        public Supplier supplier = null!;

        internal async void OnPickImageClicked(object sender, RoutedEventArgs e)
        {
            var picker = new FileOpenPicker { FileTypeFilter = { ".png", ".jpg", ".jpeg" } };
            // A desktop WinUI window must hand its handle to the picker before it can show.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
            var file = await picker.PickSingleFileAsync();
            if (file is null) return;
            // Only the file's path is stored here; the preview shows just the file name.
            pickedImageSource = file.Path;
            imagePreview.Text = Path.GetFileName(file.Path);
        }

        internal async void OnCatalogSearchTick(object sender, object e)
        {
            // Stopping the timer makes each burst of typing trigger one search.
            catalogSearchTimer.Stop();
            var query = pendingCatalogQuery;
            // Queries shorter than two characters, or a client that is not signed in, clear the
            // suggestions without a search.
            if (string.IsNullOrWhiteSpace(query) || query.Length < 2 || !window.syncClient.IsAuthenticated)
            {
                nameBox.ItemsSource = null;
                return;
            }
            var results = await window.syncClient.SearchCatalogAsync(query, 20, CancellationToken.None);
            // If the user kept typing while the search ran, these results belong to an older query
            // and are dropped.
            if (nameBox.Text != query) return;
            var rows = results.Select(r => new CatalogSuggestionRow(r)).ToList();
            nameBox.ItemsSource = rows.Count > 0 ? rows : null;
            nameBox.IsSuggestionListOpen = rows.Count > 0;
        }

        internal void OnNameTextChanged(AutoSuggestBox box, AutoSuggestBoxTextChangedEventArgs args)
        {
            // Only typed input starts a search; text set by code or by choosing a suggestion does
            // not.
            if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
            // Any typed change drops the catalog item adopted earlier, since the name no longer
            // matches it.
            adoptedCatalogItem = null;
            pendingCatalogQuery = nameBox.Text;
            // Stopping and starting again restarts the delay, so the search waits until typing
            // pauses.
            catalogSearchTimer.Stop();
            catalogSearchTimer.Start();
        }

        internal void OnSuggestionChosen(AutoSuggestBox box, AutoSuggestBoxSuggestionChosenEventArgs args)
        {
            if (args.SelectedItem is not CatalogSuggestionRow row) return;
            // A reference price of zero or less leaves the sale price the user entered.
            adoptedCatalogItem = row.Item;
            // подставляем цену-подсказку из глобального реестра
            if (row.Item.ReferencePrice > 0m)
                salePriceBox.Text = row.Item.ReferencePrice.ToString("0.00", CultureInfo.InvariantCulture);
        }

        internal bool IsEditedProduct(Product p) => p.Id == product.Id;

        /// <summary>
        /// A supplier link belongs to this edit only when both the supplier and the product Ids
        /// match.
        /// </summary>
        internal bool IsEditedSupplierLink(SupplierCatalogItem x) => x.SupplierId == supplier.Id && x.ProductId == product.Id;
    }
}
