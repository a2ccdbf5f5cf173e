/*
 * Runs the scanner bridge's pairing self-test for one PairingInfo and redraws the step rows each
 * time the test reports progress. A run starts automatically on the page's first appearance and
 * again from the retry button, and a running flag keeps two runs from overlapping. Progress
 * reports are marshalled to the main thread, where Render discards the current rows and rebuilds
 * them from the list it is given. When a run completes, the optional onFinished callback receives
 * the overall result, the host and a one-line detail.
 */
namespace Ixroto.Owner.Android.Pages.Pos;

/// <summary>
/// Interactive showcase of the full PC-connection test. Runs every bridge check against the
/// pairing's host:port and renders each step live as a check mark / cross plus a specific
/// next step, so a cashier can see at a glance WHICH step is failing. Re-runnable.
/// </summary>
public sealed class BridgeSelfTestPage : ContentPage
{
    private readonly ScannerBridge scanner;
    private readonly PairingInfo info;
    /// <summary>
    /// Receives (ok, host, detail) only after a run that completes without throwing; a run that
    /// throws never calls it.
    /// </summary>
    private readonly Action<bool, string, string>? onFinished;
    private readonly VerticalStackLayout stepsHost;
    private readonly Button retryButton;
    private readonly Button closeButton;
    private readonly ActivityIndicator spinner;
    /// <summary>
    /// True while RunAsync is in progress; only RunAsync sets and clears it.
    /// </summary>
    private bool running;
    /// <summary>
    /// Makes OnAppearing start the test only once, so the page reappearing does not trigger another
    /// run.
    /// </summary>
    private bool startedOnce;

    public BridgeSelfTestPage(ScannerBridge scanner, PairingInfo info, Action<bool, string, string>? onFinished = null)
    {
        this.scanner = scanner;
        this.info = info;
        this.onFinished = onFinished;
        Title = "Проверка связи с ПК";
        BackgroundColor = Theme.Background;
        NavigationPage.SetHasNavigationBar(this, false);

        stepsHost = new VerticalStackLayout { Spacing = 10 };
        spinner = new ActivityIndicator { Color = Theme.Primary, HeightRequest = 28, WidthRequest = 28, HorizontalOptions = LayoutOptions.Center };

        retryButton = UI.SoftButton("Повторить проверку");
        // The returned task is discarded because RunAsync catches its own exceptions; a second
        // click during a run returns at once through the running flag.
        retryButton.Clicked += (_, _) => _ = RunAsync();
        closeButton = UI.PrimaryButton("Закрыть");
        closeButton.Clicked += async (_, _) =>
        {
            try { await Navigation.PopModalAsync(); } catch { /* best effort */ }
        };

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16, 24, 16, 28),
                Spacing = 14,
                Children =
                {
                    UI.Title("Проверка связи с ПК"),
                    UI.Muted("Проверяем каждый шаг подключения к компьютеру. Если шаг не проходит — под ним написано, что исправить."),
                    UI.Card(new VerticalStackLayout
                    {
                        Spacing = 12,
                        Children = { stepsHost, spinner }
                    }),
                    retryButton,
                    closeButton
                }
            }
        };
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (!startedOnce)
        {
            startedOnce = true;
            _ = RunAsync();
        }
    }

    private async Task RunAsync()
    {
        if (running) return;
        running = true;
        retryButton.IsEnabled = false;
        spinner.IsVisible = spinner.IsRunning = true;
        // Removes the previous run's rows so a retry starts from an empty list.
        stepsHost.Children.Clear();

        try
        {
            var result = await scanner.RunPairingSelfTestAsync(info, steps =>
            {
                // Each report is handed to Render on the main thread, and Render treats it as the
                // complete list, clearing and rebuilding every row instead of appending.
                MainThread.BeginInvokeOnMainThread(() => Render(steps));
            });
            // Prefers the last step's own text, such as the final failing step; only a run with no
            // steps falls back to a generic success or failure sentence chosen by result.Ok.
            var detail = result.Steps.LastOrDefault()?.Detail ?? (result.Ok ? "Связь с ПК работает." : "Проверка не пройдена.");
            onFinished?.Invoke(result.Ok, result.Host, detail);
        }
        catch (Exception ex)
        {
            // Replaces any partial rows with a single failed summary step that shows the exception
            // message.
            Render(new[] { new SelfTestStep("Итог", false, $"Проверка прервана: {ex.Message}") });
        }
        finally
        {
            spinner.IsVisible = spinner.IsRunning = false;
            retryButton.IsEnabled = true;
            running = false;
        }
    }

    private void Render(IReadOnlyList<SelfTestStep> steps)
    {
        stepsHost.Children.Clear();
        foreach (SelfTestStep step in steps)
        {
            stepsHost.Children.Add(StepRow(step));
        }
    }

    private static View StepRow(SelfTestStep step)
    {
        // Ok has three states: true gives a green check, false a red cross, and null a warning
        // mark.
        var (mark, color) = step.Ok switch
        {
            true => ("✓", Theme.Success),
            false => ("✗", Theme.Danger),
            null => ("!", Theme.Warning)
        };
        var row = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(24), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 10
        };
        row.Add(new Label
        {
            Text = mark,
            TextColor = color,
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.Start
        }, 0, 0);
        var text = new VerticalStackLayout { Spacing = 2 };
        text.Children.Add(new Label { Text = step.Title, TextColor = Theme.TextPrimary, FontSize = 16, FontAttributes = FontAttributes.Bold });
        // Only an explicit failure turns the detail red; a warning step keeps the secondary text
        // colour.
        text.Children.Add(new Label { Text = step.Detail, TextColor = step.Ok == false ? Theme.Danger : Theme.TextSecondary, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap });
        row.Add(text, 1, 0);
        return row;
    }
}
