/*
 * Builds parts of the main window: rows for the face attendance list, the face recognition status
 * line, access to the supplier marketplace with a strip of supplier cards, and a recommendations
 * panel with two tabs. PluralRu picks the Russian noun forms for the attendance detail line and
 * the status text. The recommendations panel is built once into fields, guarded by
 * recommendationsPanelBuilt, and reloaded on every init or refresh; ShowRecoSection depends on
 * those fields. The marketplace refresh uses marketplaceSuggestionsLoading so that fetches never
 * overlap, and it collapses the host when access is missing, the list is empty or the fetch
 * throws.
 */
using System.Runtime.InteropServices;
using Ixroto.Domain;
using Ixroto.Domain.Security;
using Ixroto.Licensing;
using Ixroto.Infrastructure.Http;
using Ixroto.Infrastructure.Sqlite;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using Windows.Media.Ocr;
using Windows.Graphics.Imaging;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns a three-column row: a round badge with the first letter of the name, a stack with
    /// the name and detail line, and an optional presence dot. A blank record name falls back to
    /// the matching entry in users, then to a fixed placeholder.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.Grid BuildFaceAttendanceRow(FaceAttendanceRecord record, bool isToday)
    {
        var displayName = string.IsNullOrWhiteSpace(record.DisplayName)
            ? users.FirstOrDefault(u => u.Id == record.UserId)?.DisplayName ?? "Сотрудник"
            : record.DisplayName;

        // The badge is a 36×36 border with corner radius 18, so it renders as a circle. Its letter
        // is the first character of the display name, uppercased with invariant culture.
        var badge = new Microsoft.UI.Xaml.Controls.Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(18),
            Background = Res("IxrotoPillBrush"),
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            Child = new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = displayName.Substring(0, 1).ToUpperInvariant(),
                FontSize = 16,
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                Foreground = Res("IxrotoTextBrush"),
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            },
        };

        var nameLabel = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = displayName,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = Res("IxrotoTextBrush"),
            TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
        };
        // Both times are converted from UTC to local time and shown as HH:mm. The sightings count
        // takes its noun form from PluralRu: 3 gives the few form and 5 gives the many form.
        var detail = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text =
                $"пришёл {record.FirstSeenUtc.ToLocalTime():HH:mm} · был замечен {record.LastSeenUtc.ToLocalTime():HH:mm} · {record.Sightings} " +
                PluralRu(record.Sightings, "обнаружение", "обнаружения", "обнаружений"),
            FontSize = 12,
            Foreground = Res("IxrotoMutedTextBrush"),
            TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
        };
        var infoStack = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Spacing = 1,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        };
        infoStack.Children.Add(nameLabel);
        infoStack.Children.Add(detail);

        var grid = new Microsoft.UI.Xaml.Controls.Grid
        {
            ColumnSpacing = 10,
            Padding = new Microsoft.UI.Xaml.Thickness(2, 4, 2, 4),
        };
        // Column 0 is sized to the badge. The star column gives the text all the remaining width,
        // which lets CharacterEllipsis trim long names. Column 2 is sized to the dot and has no
        // width when the dot is absent.
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(badge, 0);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(infoStack, 1);
        grid.Children.Add(badge);
        grid.Children.Add(infoStack);

        // The dot appears only on today's list and only when the last sighting is no older than
        // FacePresenceWindow. A LastSeenUtc in the future gives a negative difference, which also
        // passes the check.
        if (isToday && DateTimeOffset.UtcNow - record.LastSeenUtc <= FacePresenceWindow)
        {
            var presence = new Microsoft.UI.Xaml.Shapes.Ellipse
            {
                Width = 10,
                Height = 10,
                Fill = Res("IxrotoSuccessBrush"),
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            };
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(presence, 2);
            grid.Children.Add(presence);
        }

        return grid;
    }

    /// <summary>
    /// A negative faceEnrolledCount means the count has not loaded, so the loading text is shown.
    /// Otherwise PluralRu picks the phrase: 21 takes the one form, 3 the few form, and 12 or 0 the
    /// many form.
    /// </summary>
    private string FaceRecognitionStatusText()
    {
        var count = faceEnrolledCount;
        return count < 0
            ? "Распознавание: загрузка…"
            : $"Распознавание: {count} {PluralRu(count, "сотрудник записан", "сотрудника записано", "сотрудников записано")}";
    }

    /// <summary>
    /// The update is queued on the window's DispatcherQueue, so callers on any thread can use it.
    /// The null check runs inside the queued callback, so if the status line does not exist when
    /// the callback runs, nothing is changed.
    /// </summary>
    private void UpdateFaceRecognitionStatusLine()
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            if (faceCameraStatusLine is not null)
            {
                faceCameraStatusLine.Text = FaceRecognitionStatusText();
            }
        });
    }

    /// <summary>
    /// Uses Russian plural rules. Remainders 11 to 14 mod 100 always take the many form. Otherwise
    /// the last digit decides: 1 gives one, 2 to 4 give few, and all other digits give many. For
    /// example, 101 gives one, 111 gives many, 22 gives few and 0 gives many. Math.Abs makes
    /// negative counts behave like positive ones.
    /// </summary>
    private static string PluralRu(int count, string one, string few, string many)
    {
        var mod100 = Math.Abs(count) % 100;
        if (mod100 is >= 11 and <= 14) return many;
        return (Math.Abs(count) % 10) switch
        {
            1 => one,
            2 or 3 or 4 => few,
            _ => many,
        };
    }

    /// <summary>
    /// The role set here matches RefreshMarketplaceSuggestionsAsync, so change both together. Roles
    /// outside the set get a collapsed button and nothing else.
    /// </summary>
    private void UpdateMarketplaceAccess()
    {
        var canUse = currentUser.Role is UserRole.IntegrationManager or UserRole.CompanyAdministrator or UserRole.Operations;
        MarketplaceButton.Visibility = canUse ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        if (!canUse)
        {
            return;
        }

        // For allowed roles, signing in decides the state. Without sign-in the button is disabled,
        // dimmed to 0.45 opacity and given an explanatory tooltip. With sign-in, the null tooltip
        // removes any earlier hint.
        var available = syncClient.IsAuthenticated;
        MarketplaceButton.IsEnabled = available;
        MarketplaceButton.Opacity = available ? 1 : 0.45;
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(MarketplaceButton,
            available ? null : "Поставщики IXROTO работают через сервер — выполните вход для синхронизации.");
    }

    /// <summary>
    /// Fills MarketplaceSuggestionsHost with a heading and a horizontally scrolling strip of
    /// supplier cards. The host is cleared and collapsed whenever the role or sign-in check fails.
    /// </summary>
    private async Task RefreshMarketplaceSuggestionsAsync()
    {
        var canUse = currentUser.Role is UserRole.IntegrationManager or UserRole.CompanyAdministrator or UserRole.Operations;
        if (!canUse || !syncClient.IsAuthenticated)
        {
            MarketplaceSuggestionsHost.Content = null;
            MarketplaceSuggestionsHost.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            return;
        }
        // A call that arrives while a fetch is still awaited returns at once and leaves the
        // current content as it is. The flag is reset in finally, so a failed fetch does not block
        // later refreshes.
        if (marketplaceSuggestionsLoading)
        {
            return;
        }

        marketplaceSuggestionsLoading = true;
        try
        {
            var suppliers = await syncClient.ListMarketplaceSuppliersAsync(CancellationToken.None);
            // An empty supplier list hides the strip instead of showing only a heading and the
            // button.
            if (suppliers.Count == 0)
            {
                MarketplaceSuggestionsHost.Content = null;
                MarketplaceSuggestionsHost.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                return;
            }

            var row = new Microsoft.UI.Xaml.Controls.StackPanel
            {
                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                Spacing = 8,
            };
            // At most eight cards are built, in list order. The "all suppliers" button appended
            // after them opens the full dialog.
            foreach (var supplier in suppliers.Take(8))
            {
                row.Children.Add(BuildMarketplaceSuggestionCard(supplier));
            }

            var allButton = new Microsoft.UI.Xaml.Controls.Button
            {
                Content = new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    Text = "Все поставщики →",
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                },
                Padding = new Microsoft.UI.Xaml.Thickness(14, 10, 14, 10),
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Stretch,
            };
            allButton.Click += async (_, _) => await ShowMarketplaceSuppliersDialogAsync();
            row.Children.Add(allButton);

            var panel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 6 };
            panel.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = "Поставщики IXROTO",
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            });
            // Only horizontal scrolling is enabled, so a long strip scrolls sideways and the host
            // keeps its height.
            panel.Children.Add(new Microsoft.UI.Xaml.Controls.ScrollViewer
            {
                Content = row,
                HorizontalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Disabled,
                HorizontalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Enabled,
                VerticalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Disabled,
            });
            MarketplaceSuggestionsHost.Content = panel;
            MarketplaceSuggestionsHost.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        }
        catch
        {
            // Сайди фон; агер сервер дастнорас, намоиш пинҳкӯр аст — интерфейс вайрон намешавад.
            MarketplaceSuggestionsHost.Content = null;
            MarketplaceSuggestionsHost.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        }
        finally
        {
            marketplaceSuggestionsLoading = false;
        }
    }

    /// <summary>
    /// Each card is a button with content fixed at 180 wide. It shows the name, then the offer
    /// count with the region in front when the region is not blank. Clicking the card opens that
    /// supplier.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.Button BuildMarketplaceSuggestionCard(
        Ixroto.Application.Suppliers.MarketplaceSupplierDto supplier)
    {
        var content = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 2 };
        content.Width = 180;
        content.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = supplier.Name,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
        });
        var detailLine = string.IsNullOrWhiteSpace(supplier.Region)
            ? $"{supplier.OfferCount} позиций"
            : $"{supplier.Region} · {supplier.OfferCount} позиций";
        content.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = detailLine,
            FontSize = 12,
            Foreground = MarketplaceMutedBrush,
            TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
        });
        // The minimum order line is added only when MinOrderTotal has a value above zero. The
        // format 0.## drops trailing zeros, so 150.50 shows as 150.5 and 200 shows as 200.
        if (supplier.MinOrderTotal is { } minOrder && minOrder > 0)
        {
            content.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = $"Мин. заказ от {minOrder:0.##} TJS",
                FontSize = 12,
                Foreground = MarketplaceMutedBrush,
                TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
            });
        }

        var card = new Microsoft.UI.Xaml.Controls.Button
        {
            Content = content,
            Padding = new Microsoft.UI.Xaml.Thickness(12, 8, 12, 8),
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Stretch,
            VerticalContentAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top,
        };
        card.Click += async (_, _) => await OpenMarketplaceSupplierAsync(supplier);
        return card;
    }

    /// <summary>
    /// This is the toolbar handler. Without sign-in it shows the same message as the disabled
    /// button's tooltip instead of opening the dialog.
    /// </summary>
    private async void OpenMarketplace_Click(object sender, RoutedEventArgs e)
    {
        if (!syncClient.IsAuthenticated)
        {
            ShowAction("Поставщики IXROTO работают через сервер — выполните вход для синхронизации.");
            return;
        }
        await ShowMarketplaceSuppliersDialogAsync();
    }

    /// <summary>
    /// The panel is built only on the first call. Every call then starts LoadRecommendationsAsync
    /// without awaiting it, so this method returns before loading finishes.
    /// </summary>
    private void InitRecommendationsPanel()
    {
        if (!recommendationsPanelBuilt)
        {
            BuildRecommendationsPanel();
            recommendationsPanelBuilt = true;
        }
        LoadRecommendationsAsync();
    }

    /// <summary>
    /// Creates the panel tree and stores its parts in the reco fields that the section switching
    /// and loading code use. The root grid has an auto-height header row (tabs and refresh button)
    /// and a star-height row holding a vertically scrolling body. The body contains the status
    /// text, the initially collapsed main card, the order section and the initially collapsed
    /// insights section.
    /// </summary>
    private void BuildRecommendationsPanel()
    {
        var root = new Microsoft.UI.Xaml.Controls.Grid { RowSpacing = 12 };
        root.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = Microsoft.UI.Xaml.GridLength.Auto });
        root.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });

        var header = new Microsoft.UI.Xaml.Controls.Grid();
        header.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        header.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });

        var tabs = new Microsoft.UI.Xaml.Controls.StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
        // The order tab starts checked to match the initial layout, in which the order section is
        // visible and the insights section is collapsed.
        recoOrderTabButton = new ToggleButton { Content = "Заказ", IsChecked = true, MinWidth = 120 };
        recoInsightsTabButton = new ToggleButton { Content = "Советы", MinWidth = 120 };
        // A ToggleButton flips IsChecked on click before Click is raised. ShowRecoSection then
        // sets both states explicitly, so clicking the active tab again leaves it checked.
        recoOrderTabButton.Click += (_, _) => ShowRecoSection(order: true);
        recoInsightsTabButton.Click += (_, _) => ShowRecoSection(order: false);
        tabs.Children.Add(recoOrderTabButton);
        tabs.Children.Add(recoInsightsTabButton);
        header.Children.Add(tabs);

        var refreshButton = new Microsoft.UI.Xaml.Controls.Button { Content = "Обновить", HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right };
        refreshButton.Click += (_, _) => LoadRecommendationsAsync();
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(refreshButton, 1);
        header.Children.Add(refreshButton);
        Microsoft.UI.Xaml.Controls.Grid.SetRow(header, 0);
        root.Children.Add(header);

        recoStatusText = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = "Анализируем локальные данные…",
            Foreground = Res("IxrotoMutedTextBrush"),
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 8),
        };
        recoOrderSummaryCard = new Microsoft.UI.Xaml.Controls.Border { Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 12) };
        recoOrderGroupsPanel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 12 };
        // The draft button starts disabled. The style lookup uses as, so a missing or non-Style
        // resource leaves the button with its default style.
        recoCreateDraftButton = new Microsoft.UI.Xaml.Controls.Button
        {
            Content = "Создать черновик заказа",
            Margin = new Microsoft.UI.Xaml.Thickness(0, 12, 0, 0),
            IsEnabled = false,
            Style = Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] as Microsoft.UI.Xaml.Style,
        };
        recoCreateDraftButton.Click += CreateReorderDraft_Click;

        recoOrderSection = new Microsoft.UI.Xaml.Controls.StackPanel();
        recoOrderSection.Children.Add(recoOrderSummaryCard);
        recoOrderSection.Children.Add(recoOrderGroupsPanel);
        recoOrderSection.Children.Add(recoCreateDraftButton);

        recoInsightsListPanel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 10 };
        recoInsightsSection = new Microsoft.UI.Xaml.Controls.StackPanel { Visibility = Microsoft.UI.Xaml.Visibility.Collapsed };
        recoInsightsSection.Children.Add(recoInsightsListPanel);

        recoMainCard = new Microsoft.UI.Xaml.Controls.Border
        {
            Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 12),
            Visibility = Microsoft.UI.Xaml.Visibility.Collapsed,
        };

        var body = new Microsoft.UI.Xaml.Controls.StackPanel();
        body.Children.Add(recoStatusText);
        body.Children.Add(recoMainCard);
        body.Children.Add(recoOrderSection);
        body.Children.Add(recoInsightsSection);

        var scroll = new Microsoft.UI.Xaml.Controls.ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Disabled,
        };
        Microsoft.UI.Xaml.Controls.Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);

        // The host is cleared first, so if this method runs again its new tree replaces the old
        // one instead of being stacked below it.
        RecommendationsPanelHost.Children.Clear();
        RecommendationsPanelHost.Children.Add(root);
    }

    /// <summary>
    /// Does nothing until the panel has been built. Otherwise exactly one of the two sections is
    /// visible, and each tab's checked state mirrors its section.
    /// </summary>
    private void ShowRecoSection(bool order)
    {
        if (recoOrderSection is null || recoInsightsSection is null)
        {
            return;
        }

        recoOrderSection.Visibility = order
            ? Microsoft.UI.Xaml.Visibility.Visible
            : Microsoft.UI.Xaml.Visibility.Collapsed;
        recoInsightsSection.Visibility = order
            ? Microsoft.UI.Xaml.Visibility.Collapsed
            : Microsoft.UI.Xaml.Visibility.Visible;
        if (recoOrderTabButton is not null)
        {
            recoOrderTabButton.IsChecked = order;
        }

        if (recoInsightsTabButton is not null)
        {
            recoInsightsTabButton.IsChecked = !order;
        }
    }
}
