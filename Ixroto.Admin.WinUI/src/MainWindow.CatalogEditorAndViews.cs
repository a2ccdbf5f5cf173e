/*
 * Lets an admin edit, approve or reject catalog items, and turns catalog DTOs into display rows.
 * The edit and approval handlers read the CatalogItemView bound to the clicked element and call
 * the admin catalog API inside RunAsync. Each then starts a catalog refresh without awaiting it.
 * ShowCatalogEditorAsync builds a modal form, checks price and pack size when Save is pressed, and
 * returns null otherwise. CatalogItemView.From maps status and source strings to Russian labels
 * and colours, and joins the item details into one metadata line.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Ixroto.Application.Catalog;
using Ixroto.Application.Suppliers;

namespace Ixroto.Admin.WinUI;

public sealed partial class MainWindow : Window
{
    private async void OnEditCatalogItem(object sender, RoutedEventArgs e)
    {
        // The item comes from the clicked element's DataContext; a click from anything not bound
        // to a CatalogItemView does nothing.
        if ((sender as FrameworkElement)?.DataContext is not CatalogItemView view)
        {
            return;
        }

        var request = await ShowCatalogEditorAsync("Изменить товар", view.Item);
        // Null means the dialog was cancelled or closed without a valid save, so no request is
        // sent.
        if (request is null)
        {
            return;
        }

        await RunAsync(async () =>
        {
            await PutAsync<AdminCatalogUpsertRequest, AdminCatalogItemDto>($"/api/admin/catalog/{view.Item.Id}", request);
            // The refresh runs as a separate, discarded RunAsync call, so this wrapper finishes
            // without waiting for the reload.
            _ = RunAsync(RefreshCatalogAsync);
        });
    }

    /// <summary>
    /// The approve flag picks the route suffix: true posts to .../approve and false to .../reject,
    /// with an empty anonymous object as the body.
    /// </summary>
    private async Task SetCatalogItemApprovalAsync(object sender, bool approve)
    {
        if ((sender as FrameworkElement)?.DataContext is not CatalogItemView view)
        {
            return;
        }

        await RunAsync(async () =>
        {
            await PostAsync<object, AdminCatalogItemDto>($"/api/admin/catalog/{view.Item.Id}/{(approve ? "approve" : "reject")}", new { });
            _ = RunAsync(RefreshCatalogAsync);
        });
    }

    private async Task<AdminCatalogUpsertRequest?> ShowCatalogEditorAsync(string title, AdminCatalogItemDto? existing)
    {
        var nameBox = new TextBox { Header = "Название", Text = existing?.Name ?? string.Empty };
        // Prefilled values use the current culture, so the shown text parses back with the same
        // culture on save. A new item starts at price 0 and pack 1.
        var priceBox = new TextBox { Header = "Референсная цена, TJS", Text = existing?.ReferencePrice.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) ?? "0" };
        var packBox = new TextBox { Header = "Упаковка (штук)", Text = existing?.PackSize.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? "1" };
        var manufacturerBox = new TextBox { Header = "Производитель", Text = existing?.Manufacturer ?? string.Empty };
        var formBox = new TextBox { Header = "Форма", Text = existing?.Form ?? string.Empty };
        var dosageBox = new TextBox { Header = "Дозировка", Text = existing?.Dosage ?? string.Empty };
        var errorText = new TextBlock
        {
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 180, 35, 24)),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };

        var panel = new StackPanel { Spacing = 10, MinWidth = 360 };
        panel.Children.Add(nameBox);
        panel.Children.Add(priceBox);
        panel.Children.Add(packBox);
        panel.Children.Add(manufacturerBox);
        panel.Children.Add(formBox);
        panel.Children.Add(dosageBox);
        panel.Children.Add(errorText);

        // The Save handler captures and sets this value only when validation passes. Cancel or
        // close therefore comes back as null.
        AdminCatalogUpsertRequest? result = null;
        var dialog = new ContentDialog
        {
            Title = title,
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 520 }
        };

        dialog.PrimaryButtonClick += (_, args) =>
        {
            // Pack size is parsed as a decimal and range-checked, so decimal.ToInt32 below cannot
            // overflow. An accepted fraction is truncated: "2.9" saves 2, while "0" or "abc" is
            // rejected.
            if (!TryParsePrice(priceBox.Text, out var amount)
                || !decimal.TryParse(packBox.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out var packSize)
                || packSize < 1
                || packSize > int.MaxValue)
            {
                errorText.Text = "Проверьте цену и количество в упаковке.";
                errorText.Visibility = Visibility.Visible;
                // Cancelling the click keeps the dialog open so the fields can be corrected.
                args.Cancel = true;
                return;
            }

            // The name and the other text fields are passed exactly as typed, including empty
            // strings.
            result = new AdminCatalogUpsertRequest(
                nameBox.Text,
                amount,
                decimal.ToInt32(packSize),
                manufacturerBox.Text,
                formBox.Text,
                dosageBox.Text);
        };

        await dialog.ShowAsync();
        return result;
    }
}

public sealed record EnumOption<T>(T Value, string Label) where T : struct, Enum
{
    /// <summary>
    /// Controls that display the object directly show its label.
    /// </summary>
    public override string ToString() => Label;
}

public sealed record CatalogStatusOption(string Value, string Label)
{
    public override string ToString() => Label;
}

public sealed record CatalogItemView(AdminCatalogItemDto Item, string Name, string PriceLabel, string StatusLabel, SolidColorBrush StatusBrush, string MetaLabel)
{
    private static readonly SolidColorBrush ApprovedBrush = new(ColorHelper.FromArgb(255, 19, 123, 71));
    private static readonly SolidColorBrush PendingBrush = new(ColorHelper.FromArgb(255, 180, 84, 14));
    private static readonly SolidColorBrush RejectedBrush = new(ColorHelper.FromArgb(255, 180, 35, 24));
    private static readonly SolidColorBrush NeutralBrush = new(ColorHelper.FromArgb(255, 100, 116, 139));

    public static CatalogItemView From(AdminCatalogItemDto item)
    {
        // Status is matched case-insensitively. An unknown status is shown verbatim in neutral
        // grey, and a null or blank one is shown as a dash.
        var (status, brush) = item.Status?.ToLowerInvariant() switch
        {
            "approved" => ("Одобрен", ApprovedBrush),
            "pending" => ("На проверке", PendingBrush),
            "rejected" => ("Отклонён", RejectedBrush),
            _ => (string.IsNullOrWhiteSpace(item.Status) ? "—" : item.Status, NeutralBrush)
        };

        // An unknown source passes through unchanged. A null source becomes empty, and the check
        // below then skips it.
        var source = item.Source?.ToLowerInvariant() switch
        {
            "admin" => "каталог",
            "store" => "магазин",
            _ => item.Source ?? string.Empty
        };

        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(item.Manufacturer))
        {
            parts.Add(item.Manufacturer);
        }

        parts.Add($"уп. {item.PackSize}");
        // Blank parts are dropped before joining, so "таблетки" and "500 мг" give "таблетки 500
        // мг", and a missing dosage leaves just "таблетки".
        var form = string.Join(" ", new[] { item.Form, item.Dosage }.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (!string.IsNullOrWhiteSpace(form))
        {
            parts.Add(form);
        }

        if (!string.IsNullOrWhiteSpace(source))
        {
            parts.Add("источник: " + source);
        }

        if (!string.IsNullOrWhiteSpace(item.SubmittedByName))
        {
            parts.Add("предложил: " + item.SubmittedByName);
        }

        // Pack size and creation date always appear. The date is shown in local time.
        parts.Add($"добавлен {item.CreatedAt.LocalDateTime:dd.MM.yyyy}");

        // For example, manufacturer X, pack 10 and source store give "X · уп. 10 · источник:
        // магазин · добавлен …".
        return new CatalogItemView(item, item.Name, ViewFormat.Money(item.ReferencePrice, "TJS"), status, brush, string.Join(" · ", parts));
    }
}
