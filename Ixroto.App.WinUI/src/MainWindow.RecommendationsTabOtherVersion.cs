/*
 * Builds the "Recommendations" tab once, then reloads its content each time the tab is initialized
 * or "Обновить" is pressed. The panel has a status line, a top "main" card and two sections
 * ("Заказ" and "Советы") switched by a pair of toggle buttons. Loading copies the in-memory sales,
 * stock and catalog lists on the UI thread, gates on the observation period and fetches hourly
 * visitor data. It then runs the calculation on a background thread and renders the result. A
 * shared loading flag keeps reloads from overlapping, and every exit path clears it.
 */
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Ixroto.Application.Recommendations;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;

namespace Ixroto.App.WinUI;

/// <summary>
/// Вкладка «Рекомендации»: рекомендации заказа (→ черновик заказа) и товарные инсайты.
/// Расчёт идёт по локальным данным продаж/остатков/карточек. Семантика — в слое
/// Ixroto.Application.Recommendations; этот класс только вычисляет и рисует.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// The flag stops a second build, which would re-create the controls and attach their click
    /// handlers again. A reload runs on every call, built or not.
    /// </summary>
    void InitRecommendationsPanel()
    {
        if (!recommendationsPanelBuilt)
        {
            BuildRecommendationsPanel();
            recommendationsPanelBuilt = true;
        }

        // Fire-and-forget: LoadRecommendationsAsync catches its own exceptions, so nothing is lost
        // by discarding the task.
        _ = LoadRecommendationsAsync();
    }

    /// <summary>
    /// Creates every control of the tab and stores the ones the loader and renderers need in
    /// fields. Until this has run, LoadRecommendationsAsync returns at once because recoStatusText
    /// is null.
    /// </summary>
    void BuildRecommendationsPanel()
    {
        // Вкладки Заказ/Советы шапкой. «Обновить» — правая колонка.
        var root = new Grid { RowSpacing = 12 };
        // Row 0 holds the tabs and refresh button at their natural height; row 1 takes the
        // remaining space for the scrolling body.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        recoOrderTabButton = new ToggleButton { Content = "Заказ", IsChecked = true, MinWidth = 120 };
        recoInsightsTabButton = new ToggleButton { Content = "Советы", MinWidth = 120 };
        // A ToggleButton flips its own IsChecked on click, so ShowRecoSection re-sets both buttons
        // to keep exactly one checked, even when the already active tab is clicked.
        recoOrderTabButton.Click += (_, _) => ShowRecoSection(order: true);
        recoInsightsTabButton.Click += (_, _) => ShowRecoSection(order: false);
        tabs.Children.Add(recoOrderTabButton);
        tabs.Children.Add(recoInsightsTabButton);
        header.Children.Add(tabs);

        var refresh = new Button { Content = "Обновить", HorizontalAlignment = HorizontalAlignment.Right };
        refresh.Click += (_, _) => _ = LoadRecommendationsAsync();
        Grid.SetColumn(refresh, 1);
        header.Children.Add(refresh);

        Grid.SetRow(header, 0);
        root.Children.Add(header);

        recoStatusText = new TextBlock
        {
            Text = "Анализируем локальные данные…",
            Foreground = Res("IxrotoMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };

        recoOrderSummaryCard = new Border { Margin = new Thickness(0, 0, 0, 12) };
        recoOrderGroupsPanel = new StackPanel { Spacing = 12 };

        recoCreateDraftButton = new Button
        {
            Content = "Создать черновик заказа",
            Margin = new Thickness(0, 12, 0, 0),
            IsEnabled = false,
            Style = Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] as Style,
        };
        recoCreateDraftButton.Click += CreateReorderDraft_Click;

        recoOrderSection = new StackPanel();
        recoOrderSection.Children.Add(recoOrderSummaryCard);
        recoOrderSection.Children.Add(recoOrderGroupsPanel);
        recoOrderSection.Children.Add(recoCreateDraftButton);

        recoInsightsListPanel = new StackPanel { Spacing = 10 };
        // The order section is visible by default, matching recoOrderTabButton starting checked.
        recoInsightsSection = new StackPanel { Visibility = Visibility.Collapsed };
        recoInsightsSection.Children.Add(recoInsightsListPanel);

        // Главное без вкладок — над ними.
        recoMainCard = new Border { Margin = new Thickness(0, 0, 0, 12), Visibility = Visibility.Collapsed };

        var body = new StackPanel();
        body.Children.Add(recoStatusText);
        body.Children.Add(recoMainCard);
        body.Children.Add(recoOrderSection);
        body.Children.Add(recoInsightsSection);
        var scroll = new ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);

        // The host is cleared so the built tree is its only child.
        RecommendationsPanelHost.Children.Clear();
        RecommendationsPanelHost.Children.Add(root);
    }

    /// <summary>
    /// Returns early when the sections have not been built yet. For example, order = false
    /// collapses the order section, shows insights, unchecks "Заказ" and checks "Советы".
    /// </summary>
    void ShowRecoSection(bool order)
    {
        if (recoOrderSection is null || recoInsightsSection is null)
            return;
        recoOrderSection.Visibility = order ? Visibility.Visible : Visibility.Collapsed;
        recoInsightsSection.Visibility = order ? Visibility.Collapsed : Visibility.Visible;
        if (recoOrderTabButton is not null)
            recoOrderTabButton.IsChecked = order;
        if (recoInsightsTabButton is not null)
            recoInsightsTabButton.IsChecked = !order;
    }

    async Task LoadRecommendationsAsync()
    {
        // recommendationsLoading makes a refresh click during a running load a no-op instead of a
        // second concurrent run.
        if (recommendationsLoading || recoStatusText is null)
            return;
        recommendationsLoading = true;

        // Each run resets the status to the muted "analysing" message, because a previous run may
        // have left it hidden, warning-coloured or red.
        recoStatusText.Visibility = Visibility.Visible;
        recoStatusText.Foreground = Res("IxrotoMutedTextBrush");
        recoStatusText.Text = "Анализируем локальные данные…";
        recoOrderGroupsPanel?.Children.Clear();
        recoInsightsListPanel?.Children.Clear();
        // The order checks are reset together with the visuals so entries from the previous run
        // are not left behind.
        recoOrderChecks.Clear();
        if (recoMainCard is not null) recoMainCard.Visibility = Visibility.Collapsed;
        // The draft button stays disabled here; nothing in this method enables it again.
        if (recoCreateDraftButton is not null) recoCreateDraftButton.IsEnabled = false;

        try
        {
            // Копии списков на UI-потоке ДО Task.Run — панель может перезагрузиться (await операционного стора ниже) и подменить поля, пока тяжёлый расчёт идёт в фоне; расчёт работает только со снапшотами.
            var productsSnap = products.ToList();
            var suppliersSnap = suppliers.ToList();
            var supplierItemsSnap = supplierItems.ToList();
            var lotsSnap = lots.ToList();
            var salesSnap = completedSales.ToList();
            var usersSnap = users.ToList();
            var debtsSnap = customerDebts.ToList();
            var asOf = DateOnly.FromDateTime(DateTime.Now);

            // Полноценная рекомендательная модель работает от 7 полных суток наблюдений.
            // Старт считаем по самой первой продаже базы.
            var collectionStart = salesSnap.Count == 0
                ? (DateTimeOffset?)null
                : salesSnap.Min(s => s.CompletedAtUtc);
            var observedDays = DataCollectionPolicy.ObservedDays(collectionStart, DateTimeOffset.UtcNow);
            // While data is still being collected the method stops before any calculation. The
            // status shows the day counter in the warning brush, and the summary card is emptied
            // and hidden.
            if (DataCollectionPolicy.IsCollecting(observedDays))
            {
                recoStatusText.Foreground = Res("IxrotoWarnBrush");
                recoStatusText.Text = $"Собираем данные: день {DataCollectionPolicy.DayN(observedDays)} из {DataCollectionPolicy.RequiredDays} — рекомендации появятся после недели наблюдений";
                if (recoOrderSummaryCard is not null)
                {
                    recoOrderSummaryCard.Child = null;
                    recoOrderSummaryCard.Visibility = Visibility.Collapsed;
                }
                // This return still passes through finally, so the loading flag is cleared.
                return;
            }

            // Посетители по часам из локальной БД за последние 30 дней. Пусто → визитов не посчитаем.
            IReadOnlyList<VisitorHourPoint> visitorHoursSnap = Array.Empty<VisitorHourPoint>();
            try
            {
                // asOf minus 29 days at midnight gives a 30-day window that includes today. If
                // asOf is the 30th of a month, the window starts at 00:00 on the 1st. SpecifyKind
                // only labels that local calendar midnight as UTC; it does not shift it.
                var windowFrom = DateTime.SpecifyKind(asOf.AddDays(-29).ToDateTime(TimeOnly.MinValue), DateTimeKind.Utc);
                visitorHoursSnap = await operationalStore.ListVisitorHoursAsync(storeId, windowFrom, CancellationToken.None);
            }
            catch { /* нет профиля посещаемости — визитов не посчитаем, прочие рекомендации работают */ }

            // The calculation runs on the thread pool over the snapshots only. The await resumes
            // on the UI thread's context, so the Render calls below can touch controls.
            var result = await Task.Run(() => ComputeRecommendations(
                asOf, productsSnap, suppliersSnap, supplierItemsSnap, lotsSnap, salesSnap, usersSnap, debtsSnap, visitorHoursSnap));

            // The main summary is rendered first into recoMainCard, which sits above both tabs and
            // is visible whichever tab is selected.
            RenderMainSummary(result.TopSummary);     // «Главное» — вне вкладок, выше них
            RenderReorder(result);                    // вкладка Заказ
            RenderInsights(result.Insights);          // вкладка Советы

            var hasOrders = result.Groups.Count > 0;
            var hasInsights = result.Insights.Count > 0;
            // The status line stays visible with the "no recommendations" text only when both
            // groups and insights are empty; otherwise it is hidden so the results stand alone.
            if (!hasOrders && !hasInsights)
                recoStatusText.Text = "Пока нет рекомендаций. Данных о продажах и остатках недостаточно для анализа.";
            else
                recoStatusText.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // Failures from the snapshot copies, the calculation or rendering all land here.
            // Partial output is cleared so the red message is not shown next to half-rendered
            // results.
            recoStatusText.Visibility = Visibility.Visible;
            recoStatusText.Foreground = Res("IxrotoDangerBrush");
            recoStatusText.Text = "Не удалось построить рекомендации: " + ex.Message;
            if (recoMainCard is not null) recoMainCard.Visibility = Visibility.Collapsed;
            recoOrderGroupsPanel?.Children.Clear();
            recoInsightsListPanel?.Children.Clear();
            recoOrderChecks.Clear();
        }
        finally
        {
            // Cleared in finally so the early return and exceptions never leave the panel locked
            // against reloading.
            recommendationsLoading = false;
        }
    }
}
