/*
 * Provides the shared base for owner section pages. The constructor takes shared services from
 * AppServices and builds a header host, a scrolling body inside a pull-to-refresh view, and a
 * bottom status strip. Subclasses implement LoadAsync, which the base calls when the page appears,
 * on pull-to-refresh, from the refresh button, from the period buttons and from failure-state
 * retries. BeginSection and BeginRestyledSection reset the body. LoadEndpointAsync and
 * LoadEndpointWithSkeletonAsync fetch JSON, cache it in the local store and fall back to that
 * cache on failure. A static timestamp kept per page type decides whether an appearing pass may
 * stop at the cache.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Networking;

namespace Ixroto.Owner.Android.Pages;

/// <summary>
/// Base for every signed-in owner section: header with a trailing refresh button, a sticky
/// status area at the bottom and async loading with cached fallback.
/// </summary>
public abstract class OwnerSectionPage : ContentPage
{
    /// <summary>
    /// LoadEndpointAsync returns one of these outcomes. Fresh follows a successful response.
    /// CacheOnly means cached data stands in. AuthRequired follows HTTP 401. ServerError is any
    /// other non-success code with nothing cached. Offline means the request threw and nothing was
    /// cached.
    /// </summary>
    protected enum LoadOutcome { Fresh, CacheOnly, AuthRequired, ServerError, Offline }

    protected readonly SessionState session;
    protected readonly IMobileLocalStore localStore;
    protected readonly ApiClient api;
    protected readonly OfflineQueue queue;
    protected readonly VerticalStackLayout body;
    protected readonly VerticalStackLayout headerHost;
    private readonly Microsoft.Maui.Controls.VerticalStackLayout scrollRoot;
    protected readonly Label statusLabel;
    private readonly Label hintLabel;
    protected readonly string sectionTitle;
    /// <summary>
    /// Set only while the LoadAsync call made from OnAppearing runs. LoadEndpointAsync reads it to
    /// stop after showing cached data.
    /// </summary>
    private bool cacheOnlyPass;
    /// <summary>
    /// Keeps RefreshNowAsync runs from overlapping and keeps the spin loop in
    /// SpinRefreshButtonAsync going.
    /// </summary>
    private bool manualRefreshRunning;
    protected readonly Button refreshButton;
    /// <summary>Shared freshness map: page type -> last successful network load (UTC).</summary>
    private static readonly Dictionary<Type, DateTime> LastNetworkOkUtc = new();

    /// <summary>
    /// Only OnAppearing can pass useCacheFirst as true, and only when no forced network load is
    /// pending; every other caller in this class passes false.
    /// </summary>
    protected abstract Task LoadAsync(bool useCacheFirst);

    protected OwnerSectionPage(string sectionTitle)
    {
        this.sectionTitle = sectionTitle;
        session = AppServices.Get<SessionState>();
        localStore = AppServices.Get<IMobileLocalStore>();
        api = AppServices.Get<ApiClient>();
        queue = AppServices.Get<OfflineQueue>();

        Title = sectionTitle;
        BackgroundColor = Theme.Background;

        body = new VerticalStackLayout { Spacing = 12 };
        statusLabel = UI.Muted(string.Empty);
        hintLabel = new Label { FontSize = 13, TextColor = Theme.AccentAmber, IsVisible = false };
        headerHost = new VerticalStackLayout { Spacing = 0 };
        // One refresh button is created per page and moved into each newly built section header by
        // DetachedRefreshButton.
        refreshButton = UI.IconButton("\uE5D5", Theme.Primary, Theme.PrimarySoft, 40, 20);
        refreshButton.Clicked += async (_, _) => await RefreshNowAsync();

        var stack = new VerticalStackLayout();
        stack.Children.Add(headerHost);
        var content = new VerticalStackLayout
        {
            Padding = new Thickness(16, 18, 16, 92),
            Spacing = 14,
        };
        content.Children.Add(body);
        stack.Children.Add(content);
        scrollRoot = stack;

        var scroll = new ScrollView { Content = scrollRoot };
        var refresher = new RefreshView
        {
            RefreshColor = Theme.Primary,
            Content = scroll,
        };
        // Pull-to-refresh always skips the cache. Errors become a status message instead of
        // escaping the async event handler, and the finally stops the spinner even when LoadAsync
        // throws.
        refresher.Refreshing += async (_, _) =>
        {
            try { await LoadAsync(useCacheFirst: false); }
            catch (Exception ex) { SetStatus($"Ошибка обновления: {Formats.Friendly(ex)}"); }
            finally { refresher.IsRefreshing = false; }
        };

        var grid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Star },
                new RowDefinition { Height = GridLength.Auto },
            },
        };
        // Row 0 takes the remaining height for the scrolling content and row 1 sizes to the status
        // strip, so the status stays visible while the content scrolls.
        grid.Add(refresher, 0, 0);
        grid.Add(BottomStatus(), 0, 1);
        Content = grid;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Removing each handler before adding it keeps one subscription per handler when the page
        // appears again. OnDisappearing removes them so a hidden page stops updating.
        queue.StatusChanged -= SetStatus;
        queue.StatusChanged += SetStatus;
        queue.StatusChanged -= RefreshSyncHint;
        queue.StatusChanged += RefreshSyncHint;
        UpdateSyncHint();
        try
        {
            AnimateAppear();
            // ForceNetworkOnce is read and cleared in one step, so only the next page to appear
            // after it is set skips the cache.
            var forceNetwork = OwnerState.ForceNetworkOnce; OwnerState.ForceNetworkOnce = false;
            // Suppose the last network success for this page type was 2 minutes ago and
            // FreshnessWindow is longer than that: the pass renders cache and sends no request. If
            // no entry exists for this type, or the window has passed, cache is still shown first
            // but a fetch follows.
            cacheOnlyPass = !forceNetwork
                && LastNetworkOkUtc.TryGetValue(GetType(), out var lastOk)
                && DateTime.UtcNow - lastOk < SnapshotStore.FreshnessWindow;
            // The finally clears cacheOnlyPass so loads started after this one are not limited to
            // cache.
            try { await LoadAsync(useCacheFirst: !forceNetwork); }
            finally { cacheOnlyPass = false; }
        }
        catch (Exception ex)
        {
            // A page must never die ungracefully on load — friendly message, the
            // app stays usable.
            SetStatus("Ошибка загрузки: " + Formats.Friendly(ex));
        }
    }

    /// <summary>True on a cached pass inside the freshness window — sections must then
    /// render cache only and make NO network request.</summary>
    protected bool CacheOnlyPass => cacheOnlyPass;

    /// <summary>Records a successful network load for this page type.</summary>
    protected void MarkNetworkSuccess() => LastNetworkOkUtc[GetType()] = DateTime.UtcNow;
    /// <summary>
    /// Called by the header refresh button. A tap during an active run returns immediately.
    /// </summary>
    protected async Task RefreshNowAsync()
    {
        if (manualRefreshRunning)
            return;
        manualRefreshRunning = true;
        refreshButton.IsEnabled = false;
        // The spin is started without awaiting so it runs alongside the load. It loops until the
        // finally clears manualRefreshRunning, and the rotation is then reset to 0.
        _ = SpinRefreshButtonAsync();
        try
        {
            await LoadAsync(useCacheFirst: false);
        }
        catch (Exception ex)
        {
            SetStatus("Ошибка обновления: " + Formats.Friendly(ex));
        }
        finally
        {
            manualRefreshRunning = false;
            refreshButton.IsEnabled = true;
            refreshButton.Rotation = 0;
        }
    }

    private async Task SpinRefreshButtonAsync()
    {
        while (manualRefreshRunning)
        {
            // Each turn animates from the current rotation to 360 over 600 ms, then snaps back to
            // 0 so the next turn is a full circle again.
            await refreshButton.RotateTo(360, 600, Easing.Linear);
            refreshButton.Rotation = 0;
        }
    }

    /// <summary>
    /// Takes the single <see cref="refreshButton"/> out of its current parent layout so it
    /// can be placed under a different header (a view has exactly one parent).
    /// </summary>
    protected Button DetachedRefreshButton()
    {
        (refreshButton.Parent as Layout)?.Children.Remove(refreshButton);
        return refreshButton;
    }

    /// <summary>
    /// Title content fills the star column and the refresh button sits at the top of the auto-width
    /// column.
    /// </summary>
    private View WithRefreshButton(View titleContent)
    {
        var grid = new Microsoft.Maui.Controls.Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto },
            },
            ColumnSpacing = 8,
        };
        grid.Add(titleContent, 0, 0);
        var refresh = DetachedRefreshButton();
        refresh.VerticalOptions = LayoutOptions.Start;
        grid.Add(refresh, 1, 0);
        return grid;
    }

    /// <summary>
    /// Muted section/period caption + trailing refresh.
    /// </summary>
    protected void BeginSection()
    {
        // Clearing drops all earlier section content; WithRefreshButton then pulls the refresh
        // button out of its old header.
        body.Children.Clear();
        // The caption joins the section title with the formatted current OwnerState.Period.
        var caption = UI.Muted("Раздел: " + sectionTitle + " · период " + Formats.PeriodTitle(OwnerState.Period));
        caption.VerticalOptions = LayoutOptions.Center;
        body.Children.Add(WithRefreshButton(caption));
    }

    /// <summary>
    /// Bold section title with an optional caption + trailing refresh.
    /// </summary>
    protected void BeginRestyledSection(string? caption = null)
    {
        body.Children.Clear();
        var host = new VerticalStackLayout { Spacing = 2 };
        host.Children.Add(new Label
        {
            Text = sectionTitle,
            FontSize = 26,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.TextPrimary,
        });
        // The caption label is added only for non-blank text, so null, empty or whitespace gives a
        // header with the title alone.
        if (!string.IsNullOrWhiteSpace(caption))
        {
            host.Children.Add(new Label
            {
                Text = caption,
                FontSize = 13,
                TextColor = Theme.TextSecondary,
            });
        }
        body.Children.Add(WithRefreshButton(host));
    }


    private void AnimateAppear()
    {
        // The content starts transparent and 12 units lower, then fades in and slides up over 180
        // ms. The two animations run together and are not awaited.
        scrollRoot.Opacity = 0;
        scrollRoot.TranslationY = 12;
        scrollRoot.FadeTo(1, 180);
        scrollRoot.TranslateTo(0, 0, 180, Easing.CubicOut);
    }
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Pairs with the subscriptions in OnAppearing so the shared queue keeps no handler of a
        // page that is not shown.
        queue.StatusChanged -= SetStatus;
        queue.StatusChanged -= RefreshSyncHint;
    }

    /// <summary>
    /// Matches the string-taking StatusChanged signature; the message is ignored and the hint is
    /// recomputed from the queue counts.
    /// </summary>
    private void RefreshSyncHint(string _) => UpdateSyncHint();
    private void UpdateSyncHint()
    {
        // For example, 2 pending sales and 1 pending receipt give 3. Any network access other than
        // Internet counts as offline, and a null hint from Formats.SyncHint hides the label.
        int pending = queue.PendingSales.Count + queue.PendingReceipts.Count;
        var offline = Connectivity.Current.NetworkAccess != NetworkAccess.Internet;
        var hint = Formats.SyncHint(pending, offline);
        hintLabel.Text = hint ?? string.Empty;
        hintLabel.IsVisible = hint != null;
    }

    /// <summary>Suffix with the cache timestamp, or empty when there is none.</summary>
    private string CacheSuffix(string cacheKey)
    {
        // A null stamp gives an empty suffix, so the status message ends without a timestamp.
        var stamp = Formats.CacheStamp(localStore.GetCacheUpdatedAt(cacheKey));
        return stamp == null ? string.Empty : " · " + stamp;
    }

    /// <summary>Loads an endpoint, rendering cached data first when allowed and falling back to it on failure.</summary>
    protected async Task<LoadOutcome> LoadEndpointAsync<T>(string path, string cacheKey, Action<T> render, bool useCacheFirst)
    {
        // TryRenderCache runs here only when useCacheFirst is true. cacheShown records whether
        // cached data is already on screen, which decides whether the failure paths must render
        // cache themselves.
        var cacheShown = useCacheFirst && TryRenderCache(cacheKey, render);
        // Returns before any request only if cache was actually rendered; with an empty cache,
        // even a cache-only pass goes to the network.
        if (cacheShown && cacheOnlyPass)
        {
            SetStatus($"Показаны сохранённые данные{CacheSuffix(cacheKey)}.");
            return LoadOutcome.CacheOnly;
        }
        if (cacheShown)
            SetStatus($"Показаны сохранённые данные{CacheSuffix(cacheKey)}. Обновляем...");
        try
        {
            using var request = api.AuthorizedRequest(HttpMethod.Get, path);
            using var response = await ApiClient.Http.SendAsync(request);
            // A 401 returns without touching the cache, so any cached data already shown stays
            // under the sign-in message.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Session expired — say it honestly, don't pretend it's offline.
                SetStatus("Требуется вход.");
                return LoadOutcome.AuthRequired;
            }
            if (!response.IsSuccessStatusCode)
            {
                // Codes of 500 and above choose the server-unavailable wording. Other codes, such
                // as 404, choose the could-not-update wording and, with no cache, show the numeric
                // code.
                var transient = (int)response.StatusCode >= 500;
                if (cacheShown || TryRenderCache(cacheKey, render))
                {
                    SetStatus(transient
                        ? $"Сервер недоступен — показаны сохранённые данные{CacheSuffix(cacheKey)}."
                        : $"Не удалось обновить — показаны сохранённые данные{CacheSuffix(cacheKey)}.");
                    return LoadOutcome.CacheOnly;
                }
                SetStatus(transient
                    ? "Сервер недоступен, попробуйте позже."
                    : $"Не удалось загрузить данные (HTTP {(int)response.StatusCode}).");
                return LoadOutcome.ServerError;
            }
            var json = await response.Content.ReadAsStringAsync();
            // Deserializing on a worker thread keeps large bodies off the calling thread; render
            // runs after the await.
            var model = await Task.Run(() => JsonSerializer.Deserialize<T>(json, ApiClient.JsonOptions));
            // The JSON is cached only once it has deserialized, so a body that throws falls to the
            // catch below with the earlier cached copy intact, and that copy is rendered.
            localStore.SetCache(cacheKey, json);
            // MarkNetworkSuccess runs only after a non-null model is rendered, so only that case
            // starts a freshness window for this page type.
            if (model is not null)
            {
                render(model);
                SetStatus("Данные обновлены.");
                MarkNetworkSuccess();
            }
            return LoadOutcome.Fresh;
        }
        catch (Exception)
        {
            // Any exception from the request, reading or deserializing lands here and is reported
            // as no connection. CacheOnly is returned if cache was shown or can be rendered now.
            if (cacheShown || TryRenderCache(cacheKey, render))
            {
                SetStatus($"Нет связи — показаны сохранённые данные{CacheSuffix(cacheKey)}.");
                return LoadOutcome.CacheOnly;
            }
            SetStatus("Нет связи с сервером. Проверьте подключение.");
            return LoadOutcome.Offline;
        }
    }

    /// <summary>
    /// Loads a section asynchronously: paints a skeleton on a cold start (nothing cached), then
    /// renders the data when it arrives. Failure states replace the skeleton in place.
    /// </summary>
    protected async Task LoadEndpointWithSkeletonAsync<T>(string path, string cacheKey, Action<T> render, bool useCacheFirst, int skeletonRows)
    {
        View? skeleton = null;
        // A skeleton is added only for a blank cache entry; when cache is present the body gets no
        // placeholder.
        if (string.IsNullOrWhiteSpace(localStore.GetCache(cacheKey)))
        {
            skeleton = SkeletonView.SkeletonList(skeletonRows);
            body.Children.Add(skeleton);
        }
        var rendered = false;
        // The wrapped render sets rendered whenever cached or fresh data reaches the caller's
        // render.
        var outcome = await LoadEndpointAsync<T>(path, cacheKey,
            model => { rendered = true; render(model); },
            useCacheFirst);
        // Only when nothing was rendered is the skeleton replaced by the failure view for the
        // outcome.
        if (!rendered && skeleton is not null)
        {
            body.Children.Remove(skeleton);
            body.Children.Add(FailureState(outcome));
        }
    }

    /// <summary>Human failure state for a LoadOutcome with a retry action.</summary>
    protected EmptyStateView FailureState(LoadOutcome outcome) => outcome switch
    {
        LoadOutcome.AuthRequired => new EmptyStateView("\uE7FD",
            "Требуется вход. Сессия истекла — войдите заново.", "Войти",
            () => AppRoot.SetRoot(RootKind.Login), Theme.AccentAmber, Theme.AccentAmberSoft),
        LoadOutcome.ServerError => new EmptyStateView("\uE627",
            "Сервер недоступен, попробуйте позже.", "Повторить",
            () => _ = LoadAsync(useCacheFirst: false), Theme.AccentRose, Theme.AccentRoseSoft),
        _ => new EmptyStateView("\uE627",
            "Не удалось загрузить данные. Проверьте подключение.", "Повторить",
            () => _ = LoadAsync(useCacheFirst: false), Theme.AccentRose, Theme.AccentRoseSoft),
    };
    /// <summary>
    /// Returns true only after cached JSON deserializes to a non-null model and render is called. A
    /// blank entry, a JSON null, or an exception from deserializing or from render returns false.
    /// </summary>
    protected bool TryRenderCache<T>(string cacheKey, Action<T> render)
    {
        var cached = localStore.GetCache(cacheKey);
        if (string.IsNullOrWhiteSpace(cached))
            return false;
        try
        {
            var model = JsonSerializer.Deserialize<T>(cached, ApiClient.JsonOptions);
            if (model is not null)
                render(model);
            return model is not null;
        }
        catch
        {
            return false;
        }
    }
    protected View PeriodButtons()
    {
        var grid = new Microsoft.Maui.Controls.Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
            },
            ColumnSpacing = 8,
        };
        // The keys today, 7d and 30d are stored in OwnerState.Period, which BeginSection's caption
        // formats.
        grid.Add(PeriodButton("Сегодня", "today"), 0, 0);
        grid.Add(PeriodButton("7 дней", "7d"), 1, 0);
        grid.Add(PeriodButton("30 дней", "30d"), 2, 0);
        return grid;
    }

    private Button PeriodButton(string text, string period)
    {
        // The button for the current period gets the primary style. Styles are chosen when the
        // button is built, so the buttons must be rebuilt to show a new selection.
        var button = OwnerState.Period == period ? UI.PrimaryButton(text) : UI.SoftButton(text);
        button.HeightRequest = 44;
        button.FontSize = 14;
        button.CornerRadius = 22;
        button.Clicked += async (_, _) =>
        {
            // The period is stored before reloading from the network, so the load sees the new
            // value.
            OwnerState.Period = period;
            await LoadAsync(useCacheFirst: false);
        };
        return button;
    }

    /// <summary>Sticky status strip at the bottom: divider, sync hint and status line.</summary>
    private View BottomStatus()
    {
        var stack = new VerticalStackLayout();
        stack.Children.Add(new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") });
        stack.Children.Add(new Border
        {
            BackgroundColor = Colors.White,
            StrokeThickness = 0,
            Padding = new Thickness(14, 10),
            Content = new VerticalStackLayout
            {
                Spacing = 2,
                Children = { hintLabel, statusLabel },
            },
        });
        return stack;
    }

    protected void SetStatus(string message)
    {
        // Load paths and the queue's StatusChanged both write here, so their messages overwrite
        // each other in one label.
        statusLabel.Text = message;
    }
}
