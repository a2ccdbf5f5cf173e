/*
 * Builds the supplier editor: the name, phone and contact entries prefilled from the given
 * supplier or left empty, a save button, and a purchase-price card with add-item and import
 * buttons wired to the page's click handlers. supplierId records whether an existing supplier is
 * being edited, and it controls the price card. RefillCatalog fills that card from the locally
 * held snapshot rather than from a server call, and it decides the card's visibility.
 */
namespace Ixroto.Owner.Android.Pages.Inventory;

public sealed partial class SupplierEditorPage
{
    /// <summary>
    /// Null opens an empty form for a new supplier; its price list appears once it is saved.
    /// </summary>
    public SupplierEditorPage(SupplierDto? supplier)
    {
        session = AppServices.Get<SessionState>();
        api = AppServices.Get<ApiClient>();
        snapshots = AppServices.Get<SnapshotStore>();
        // Null for a new supplier; RefillCatalog hides the price card while it stays null.
        supplierId = supplier?.Id;
        Title = supplier is null ? "Новый поставщик" : "Поставщик";
        BackgroundColor = Theme.Background;

        // Null fields of an existing supplier show as empty entries, the same as for a new one.
        nameEntry = UI.Entry("Название поставщика", supplier?.Name ?? string.Empty);
        phoneEntry = UI.Entry("Телефон", supplier?.Phone ?? string.Empty);
        phoneEntry.Keyboard = Keyboard.Telephone;
        contactEntry = UI.Entry("Контактное лицо", supplier?.ContactPerson ?? string.Empty);
        saveButton = UI.PrimaryButton("Сохранить поставщика");
        saveButton.Clicked += saveButton_Click;
        statusLabel = UI.Muted(string.Empty);

        var addItemButton = UI.SoftButton("+ Товар и цена");
        addItemButton.Clicked += addItemButton_Click;
        var importPriceButton = UI.SoftButton("Импорт прайса");
        importPriceButton.Clicked += importPriceButton_Click;
        var catalogButtons = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8
        };
        catalogButtons.Add(addItemButton, 0, 0);
        catalogButtons.Add(importPriceButton, 1, 0);
        // The constructor leaves the host empty. Its rows and the card's visibility are set only
        // when RefillCatalog runs.
        catalogHost = new VerticalStackLayout { Spacing = 4 };
        catalogCard = UI.Card(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                UI.TitleWithIcon("\uE558", Theme.AccentIndigo, Theme.AccentIndigoSoft, "Закупочные цены"),
                catalogButtons,
                catalogHost
            }
        });

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16, 18, 16, 32),
                Spacing = 14,
                Children =
                {
                    UI.Card(new VerticalStackLayout
                    {
                        Spacing = 10,
                        Children =
                        {
                            UI.TitleWithIcon("\uEA12", Theme.AccentTeal, Theme.AccentTealSoft, "Поставщик"),
                            UI.InputField("\uEA12", nameEntry),
                            UI.InputField("\uE0B0", phoneEntry),
                            UI.InputField("\uE7FD", contactEntry),
                            saveButton
                        }
                    }),
                    catalogCard,
                    statusLabel
                }
            }
        };
    }

    /// <summary>
    /// Rebuilds the price list from the snapshot's supplier items; hidden until the supplier has
    /// been saved.
    /// </summary>
    private void RefillCatalog()
    {
        // Visibility follows supplierId alone. The list below is rebuilt even while the card is
        // hidden.
        catalogCard.IsVisible = supplierId is not null;
        catalogHost.Children.Clear();
        // Keeps the snapshot items the matchesCurrentSupplier predicate accepts, sorted by product
        // name. The list is materialised so the empty case can be counted.
        var items = snapshots.SupplierItems.Where(matchesCurrentSupplier).OrderBy(x => x.ProductNameRu).ToList();
        if (items.Count == 0)
        {
            // With no matching items the card shows a hint instead of rows, and the loop below is
            // skipped.
            catalogHost.Children.Add(UI.Muted("Цен пока нет. Добавьте товар или импортируйте прайс."));
            return;
        }
        foreach (var item in items)
        {
            // Inactive items stay listed but with grey prices. Tapping starts EditItemAsync
            // without awaiting it, so the tap handler returns at once.
            catalogHost.Children.Add(new ListRow(
                item.ProductNameRu,
                item.IsActive ? "Активна" : "Неактивна",
                trailing: Formats.MoneyText(item.PurchasePrice.Amount),
                trailingColor: item.IsActive ? Theme.Primary : Theme.TextSecondary,
                onTap: () => _ = EditItemAsync(item),
                leading: new Avatar(item.ProductNameRu, 40)));
        }
    }
}
