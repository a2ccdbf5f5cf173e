/*
 * Builds the supplier screen: a scrollable column with a create button, the locally cached
 * supplier list, a refresh button and, for roles other than Distributor, a marketplace section,
 * with a status footer pinned at the bottom. The local list comes from the shared SnapshotStore
 * and is rebuilt by Refill on each appearance and after a refresh. The marketplace section is
 * first drawn without data, then redrawn by RenderIxrotoSection when LoadIxrotoSuppliersAsync
 * succeeds. The refreshing and ixrotoLoading flags stop overlapping taps or appearances from
 * starting a second refresh or fetch.
 */
using Ixroto.Owner.Android.Pages.Supply;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using static Ixroto.Owner.Android.UI;
using Ixroto.Application.Suppliers;

namespace Ixroto.Owner.Android.Pages.Inventory;

/// <summary>Screen 10 «Поставщики»: «+ Новый поставщик» · список строк (Avatar) · вторичная кнопка
/// «Обновить справочник» · Топ-5 поставщиков IXROTO · внизу тонкий разделитель и строка статуса.</summary>
public sealed class SuppliersPage : ContentPage
{
    private readonly SnapshotStore snapshots;
    private readonly Label statusLabel;
    private readonly VerticalStackLayout listHost;
    private readonly VerticalStackLayout ixrotoHost;
    /// <summary>
    /// Set once from the session role; when false, ixrotoHost is never added to the layout and
    /// LoadIxrotoSuppliersAsync returns at once.
    /// </summary>
    private readonly bool showMarketplace;
    private bool ixrotoLoading;
    private bool refreshing;
    /// <summary>
    /// MinValue makes the first elapsed-time check exceed the freshness window. The timestamp only
    /// moves on a successful fetch, so a failed fetch is retried on the next appearance.
    /// </summary>
    private DateTime lastIxrotoFetchUtc = DateTime.MinValue;

    public SuppliersPage()
    {
        snapshots = AppServices.Get<SnapshotStore>();
        Title = "Поставщики";
        BackgroundColor = Theme.Background;

        statusLabel = Muted("Готово.");
        listHost = new VerticalStackLayout { Spacing = 8 };
        ixrotoHost = new VerticalStackLayout { Spacing = 8 };
        var createButton = PrimaryButton("+ Новый поставщик");
        createButton.Clicked += async (_, _) =>
            await Navigation.PushAsync(new SupplierEditorPage(null));

        var role = AppServices.Get<SessionState>().Role;
        showMarketplace = role != Ixroto.Domain.UserRole.Distributor;
        if (showMarketplace)
            RenderIxrotoSection(null);

        var refreshButton = SoftButton("Обновить справочник");
        refreshButton.Clicked += async (_, _) =>
        {
            // The flag is set before the first await, so a second tap during a refresh returns
            // here instead of starting another one.
            if (refreshing)
                return;
            refreshing = true;
            refreshButton.IsEnabled = false;
            try
            {
                SetStatus("Обновляем справочник...");
                // Only the message part of the result is used; the first element of the tuple is
                // discarded.
                var (_, message) = await snapshots.RefreshAsync();
                SetStatus(message);
                Refill();
                // This bypasses the freshness window, but it is still skipped if a load started by
                // OnAppearing is in progress.
                await LoadIxrotoSuppliersAsync();
            }
            finally
            {
                // Runs even if RefreshAsync throws, so the button is not left disabled; the
                // exception itself is not caught here.
                refreshing = false;
                refreshButton.IsEnabled = true;
            }
        };

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        // The star row gives the scroll view the remaining height, and the auto row keeps the
        // footer fixed under it.
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        var content = new VerticalStackLayout { Padding = new Thickness(16, 22, 16, 24), Spacing = 14 };
        content.Children.Add(createButton);
        content.Children.Add(listHost);
        content.Children.Add(refreshButton);
        if (showMarketplace)
            content.Children.Add(ixrotoHost);

        root.Add(new ScrollView { Content = content }, 0, 0);

        var footer = new VerticalStackLayout();
        footer.Children.Add(new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") });
        footer.Children.Add(new Border { BackgroundColor = Colors.White, StrokeThickness = 0,
            Padding = new Thickness(14, 10), Content = statusLabel });
        root.Add(footer, 0, 1);

        Content = root;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Cached data is loaded before Refill so the list shows what is already stored before any
        // refresh.
        snapshots.TryLoadCached();
        Refill();
        // The fetch timestamp belongs to this instance, so a newly opened screen always fetches;
        // reappearing within the window reuses whatever section was rendered and does not refetch.
        if (DateTime.UtcNow - lastIxrotoFetchUtc >= SnapshotStore.FreshnessWindow)
            _ = LoadIxrotoSuppliersAsync();
    }

    private async Task LoadIxrotoSuppliersAsync()
    {
        if (!showMarketplace || ixrotoLoading)
            return;
        ixrotoLoading = true;
        try
        {
            List<MarketplaceSupplierDto>? suppliers = null;
            // Any exception is swallowed; suppliers stays null, so the timestamp is unchanged and
            // the previous render stays on screen.
            try { suppliers = await AppServices.Get<SupplyService>().GetMarketplaceSuppliersAsync(); }
            catch { /* IXROTO раздел опционален — при сбое просто не показываем */ }
            // An empty list still counts as success: the timestamp updates and the section shows
            // only the header and the button.
            if (suppliers is not null)
            {
                lastIxrotoFetchUtc = DateTime.UtcNow;
                RenderIxrotoSection(suppliers);
            }
        }
        finally { ixrotoLoading = false; }
    }

    private void RenderIxrotoSection(List<MarketplaceSupplierDto>? suppliers)
    {
        // Clears everything first so repeated renders replace the section instead of appending to
        // it.
        ixrotoHost.Children.Clear();
        ixrotoHost.Children.Add(TitleWithIcon("\uEA12", Theme.AccentTeal, Theme.AccentTealSoft, "Поставщики IXROTO"));
        if (suppliers is not null && suppliers.Count > 0)
        {
            // Sorted case-insensitively by name, then cut to the first five.
            foreach (var supplier in suppliers.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).Take(5))
            {
                var details = new List<string>();
                if (!string.IsNullOrWhiteSpace(supplier.Region))
                    details.Add(supplier.Region!);
                details.Add($"{supplier.OfferCount} позиций");
                View? trailing = null;
                // Only a positive minimum order gets a trailing label; when one is shown, the row
                // hides its chevron.
                if (supplier.MinOrderTotal is { } min && min > 0m)
                {
                    trailing = new Label
                    {
                        Text = "от " + Formats.MoneyText(min),
                        TextColor = Theme.TextSecondary,
                        FontSize = 11,
                        VerticalOptions = LayoutOptions.Center,
                        HorizontalTextAlignment = TextAlignment.End,
                    };
                }
                ixrotoHost.Children.Add(new ListRow(
                    supplier.Name,
                    string.Join(" · ", details),
                    badgeText: null, badgeColor: null, badgeBackground: null,
                    trailing: trailing,
                    showChevron: trailing == null,
                    onTap: () => Navigation.PushAsync(new IxrotoSuppliersPage(supplier)),
                    leading: new IconChip("\uEA12", Theme.AccentTeal, Theme.AccentTealSoft, size: 44, iconSize: 22)));
            }
        }
        var all = SoftButton("Все поставщики IXROTO →");
        all.Clicked += async (_, _) => await Navigation.PushAsync(new IxrotoSuppliersPage(null));
        ixrotoHost.Children.Add(all);
    }

    private void Refill()
    {
        listHost.Children.Clear();
        // Uses the default string comparer, unlike the case-insensitive ordering in the
        // marketplace section.
        var suppliers = snapshots.Suppliers.OrderBy(x => x.Name).ToList();
        if (suppliers.Count == 0)
        {
            // Пустое состояние с иконкой.
            listHost.Children.Add(new EmptyStateView("\uE558",
                "Поставщиков пока нет. Добавьте первого поставщика."));
            return;
        }
        foreach (var supplier in suppliers)
        {
            // If the phone is set and the contact is blank, only the phone is shown; if both are
            // blank, the fixed placeholder text is used.
            var details = new[] { supplier.Phone, supplier.ContactPerson }
                .Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
            listHost.Children.Add(new ListRow(
                supplier.Name,
                details.Length == 0 ? "Контакты не указаны" : string.Join(" · ", details),
                null, null, null, null, true,
                () => Navigation.PushAsync(new SupplierEditorPage(supplier)),
                new Avatar(supplier.Name, 40)));
        }
    }

    private void SetStatus(string message) => statusLabel.Text = message;
}
