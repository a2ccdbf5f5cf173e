/*
 * Collects draft stock items in memory through a separate editor page, shows them as tappable rows
 * that can be removed, and sends them all in one intake request that carries an idempotency key.
 * After the server accepts them, each item's photo is uploaded against the product id it returned,
 * the shared snapshot is refreshed, failed uploads are reported, and the page closes. The items
 * list feeds both the rendering and the request, and each change to it is followed by RenderItems
 * so the cards and the button count match. A busy flag and a disabled button stop a second submit
 * from overlapping one already running.
 */
using Ixroto.Mobile.Shared;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Networking;
using Ixroto.Owner.Android;

namespace Ixroto.Owner.Android.Pages.Inventory;

/// <summary>
/// "Внести остатки" — stock intake without a supplier. It covers many products in one request.
/// Each product's photo is uploaded right after the save, and a product can be placed on the sales floor.
/// </summary>
public sealed class StockIntakePage : ContentPage
{
    private readonly SessionState session;
    private readonly SnapshotStore snapshots;
    private readonly StockIntakeService intake;
    /// <summary>
    /// Order matters: on submit, the product ids in the server's reply are matched to these items
    /// by index.
    /// </summary>
    private readonly List<StockDraftItem> items = new();
    private readonly VerticalStackLayout itemsHost = new() { Spacing = 8 };
    private readonly Label statusLabel;
    private readonly Button submitButton;
    /// <summary>
    /// Set only while SubmitAsync is running, so a second tap returns at once.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Null until the first submit attempt, then reused as the idempotency key until a save
    /// succeeds.
    /// </summary>
    private Guid? intakeId;

    public StockIntakePage()
    {
        session = AppServices.Get<SessionState>();
        snapshots = AppServices.Get<SnapshotStore>();
        intake = new StockIntakeService(AppServices.Get<ApiClient>());

        Title = "Внести остатки";
        BackgroundColor = Theme.Background;

        statusLabel = UI.Muted("Добавьте товары, которые есть у вас в наличии.");

        var addButton = UI.PrimaryButton("＋ Добавить товар");
        addButton.Clicked += async (_, _) => await AddItemAsync();

        submitButton = UI.PrimaryButton("Сохранить остатки");
        submitButton.HeightRequest = 52;
        submitButton.BackgroundColor = Theme.AccentEmerald;
        submitButton.Clicked += async (_, _) => await SubmitAsync();

        var endHeader = new VerticalStackLayout { Spacing = 6 };
        endHeader.Children.Add(UI.TitleWithIcon("\uE1A1", Theme.AccentEmerald, Theme.AccentEmeraldSoft,
            "Ваши товары в наличии"));
        endHeader.Children.Add(UI.Muted(
            "Внесите остатки без поставщика — как при первом запуске. Для каждого товара: фото, штрихкод, срок годности, количество, цены и единицы. Строки можно менять до сохранения."));

        var content = new VerticalStackLayout
        {
            Padding = new Thickness(16, 20, 16, 24),
            Spacing = 14,
            Children = { UI.Card(endHeader), itemsHost, addButton },
        };

        // Row 0 takes the remaining height and scrolls, and row 1 sizes to the footer, so the
        // status and save button stay below the list.
        var scroll = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
            },
        };
        scroll.Add(new ScrollView { Content = content }, 0, 0);

        var footer = new VerticalStackLayout
        {
            Children =
            {
                new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") },
                new Border
                {
                    BackgroundColor = Colors.White,
                    StrokeThickness = 0,
                    Padding = new Thickness(14, 10),
                    Content = new VerticalStackLayout
                    {
                        Spacing = 8,
                        Children = { statusLabel, submitButton },
                    },
                },
            },
        };
        scroll.Add(footer, 0, 1);

        Content = scroll;
        // Runs last because it writes submitButton.Text, and the button is assigned earlier in the
        // constructor.
        RenderItems();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        snapshots.TryLoadCached();
    }

    private async Task AddItemAsync()
    {
        // A null item puts the editor in add mode, and the callback appends the item it returns
        // and redraws.
        await Navigation.PushAsync(new StockItemEditorPage(null, item =>
        {
            items.Add(item);
            RenderItems();
        }));
    }

    private async Task EditItemAsync(StockDraftItem item)
    {
        // The callback ignores its argument and only redraws, so the card shows whatever the
        // passed item now holds.
        await Navigation.PushAsync(new StockItemEditorPage(item, _ => { RenderItems(); }));
    }

    private void RenderItems()
    {
        itemsHost.Children.Clear();
        // With no items only the empty-state view is added, because the loop below adds nothing.
        if (items.Count == 0)
        {
            itemsHost.Children.Add(new EmptyStateView(
                "\uE1A1", "Пока нет товаров. Нажмите «Добавить товар»."));
        }
        foreach (var item in items)
        {
            itemsHost.Children.Add(BuildCard(item));
        }
        // With three items the button reads "Сохранить остатки (3)".
        submitButton.Text = items.Count == 0
            ? "Сохранить остатки"
            : $"Сохранить остатки ({items.Count})";
    }

    private View BuildCard(StockDraftItem item)
    {
        View visual;
        var bytes = item.PhotoBytes;
        // Non-empty photo bytes get a rounded thumbnail, and null or empty bytes get an avatar
        // built from the name. The stream factory opens a new MemoryStream each time the image
        // loads.
        if (bytes is { Length: > 0 })
        {
            visual = new Border
            {
                WidthRequest = 46,
                HeightRequest = 46,
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 12 },
                Content = new Microsoft.Maui.Controls.Image
                {
                    Aspect = Aspect.AspectFill,
                    Source = ImageSource.FromStream(() => new MemoryStream(bytes)),
                },
            };
        }
        else
        {
            visual = new Avatar(item.Name, 46);
        }
        // The 0.### and 0.## formats drop trailing zeros. A quantity of 2.50 in "кг" at price 12
        // gives "2.5 кг · 12 TJS" in an invariant-style culture. The purchase-price part appears
        // only when CostPrice has a value above zero.
        var details = $"{item.Quantity:0.###} {item.BaseUnitName} · {$"{item.SalePrice:0.##} TJS"}" +
                      (item.CostPrice is > 0 ? $" · закуп {item.CostPrice.Value:0.##}" : string.Empty) +
                      $" · до {item.Expiration:dd.MM.yyyy}";
        var removeButton = UI.GhostCloseButton();
        removeButton.Clicked += (_, _) =>
        {
            // Removes by reference the item this card's closure captured, then rebuilds every
            // card.
            items.Remove(item);
            RenderItems();
        };
        return new ListRow(
            item.Name,
            details,
            trailing: removeButton,
            action: () => EditItemAsync(item),
            visual: visual);
    }

    private async Task SubmitAsync()
    {
        // Checks run from cheapest to costliest, and each one sets a status and leaves without
        // touching busy or the button.
        if (busy)
        {
            return;
        }
        if (items.Count == 0)
        {
            SetStatus("Добавьте хотя бы один товар.");
            return;
        }
        if (session.StoreId == Guid.Empty || string.IsNullOrWhiteSpace(session.AccessToken))
        {
            SetStatus("Сначала войдите в IXROTO.");
            return;
        }
        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
        {
            SetStatus("Для внесения остатков нужен интернет.");
            await DisplayAlert("Нет сети",
                "Внесение остатков требует подключения к интернету (загружаются фото товаров). Попробуйте, когда появится сеть.", "OK");
            return;
        }
        // The key is created once and kept across failed or thrown attempts, so a retry after a
        // lost response, or after a later step threw once the rows were saved, resends the same key
        // and the server can treat it as the same intake. It is cleared only once the page closes
        // after a successful save.
        var idempotencyKey = intakeId ??= Guid.NewGuid();
        // A blank base unit is sent as "Штука", and an empty units list is sent as null.
        var rows = items.Select(x =>
            new StockIntakeRow(x.Name, x.SalePrice, x.Quantity, x.Expiration, x.Barcode,
                x.Category, string.IsNullOrWhiteSpace(x.BaseUnitName) ? "Штука" : x.BaseUnitName,
                x.CostPrice, x.Batch, x.Units.Count > 0 ? x.Units : null, x.ProductId, x.ToSalesFloor)).ToList();
        busy = true;
        submitButton.IsEnabled = false;
        try
        {
            // An error string is shown as the status. The finally block re-enables the button, and
            // intakeId is kept for a retry.
            var (result, error) = await intake.SubmitAsync(new StockIntakeRequest(
                session.StoreId, rows, IdempotencyKey: idempotencyKey));
            if (error is not null)
            {
                SetStatus(error);
                return;
            }
            var resolvedIds = result?.ProductIds;
            var failedPhotos = 0;
            for (var i = 0; i < items.Count; i++)
            {
                var bytes = items[i].PhotoBytes;
                if (bytes is not { Length: > 0 })
                {
                    continue;
                }
                // The server ids are used only when their count equals the item count, so index i
                // lines up. With 3 items and 3 ids, item 1 uses ids[1]. Otherwise the item's own
                // ProductId is used.
                var productId = resolvedIds is { Count: var c } && c == items.Count
                    ? resolvedIds[i]
                    : items[i].ProductId;
                // A non-null result counts as a failed upload. Failures neither stop the loop nor
                // undo the saved rows.
                if (await intake.UploadImageAsync(productId, session.StoreId, bytes) is not null)
                {
                    failedPhotos++;
                }
            }
            // Refreshes before the dialog and navigation, so later pages read updated data.
            await snapshots.RefreshAsync();

            var message = result?.Message ?? "Остатки внесены.";
            if (failedPhotos > 0)
            {
                message += $" Не удалось загрузить фото: {failedPhotos}. Их можно добавить позже в карточке товара.";
            }
            await DisplayAlert("Готово", message, "OK");
            await Navigation.PopAsync();
            // Cleared only after the page has been popped, so a fresh key is made only after a
            // fully successful save.
            intakeId = null;
        }
        catch (Exception exception)
        {
            // On an exception the page stays open with its rows and the same idempotency key, so
            // pressing save again retries the same intake, or replays it if it was saved.
            SetStatus("Не сохранено: " + Formats.Friendly(exception));
        }
        finally
        {
            // Runs on every exit from the try, including the error return, so the button is always
            // enabled again.
            busy = false;
            submitButton.IsEnabled = true;
        }
    }

    private void SetStatus(string message)
    {
        statusLabel.Text = message;
    }
}
