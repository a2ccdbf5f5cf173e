/*
 * Mirrors an AppUpdater's state on a single screen. While an update is available or downloading,
 * it shows the version, notes and percent progress; once the package is ready, an install button
 * replaces the progress bar. Updater events arrive through StateChanged, which is subscribed only
 * while the page is visible and marshalled to the main thread before Refresh reads CurrentState.
 * Leaving by "Later", by the back button, or through any other updater state goes through
 * ContinueOnce, which runs the continuation at most once. GateThenAsync decides whether the page
 * is shown at all.
 */
using Microsoft.Maui.Graphics;

namespace Ixroto.Owner.Android.Pages;

/// <summary>
/// Gate shown before the app enters its main UI: checks online for a newer release and
/// downloads it (with progress), then prompts to install — after which the flow continues.
/// If there's no network or no update, the app continues straight away.
/// </summary>
public sealed class UpdateGatePage : ContentPage
{
    private readonly AppUpdater updater;
    private readonly Action onContinue;
    /// <summary>
    /// Holds 0 until the continuation has run and 1 afterwards, and is swapped atomically in
    /// ContinueOnce.
    /// </summary>
    private int continued;
    private readonly Label versionLabel, notesLabel, statusLabel, percentLabel;
    private readonly ProgressBar progressBar;
    private readonly VerticalStackLayout progressGroup;
    private readonly Button installButton;

    public UpdateGatePage(AppUpdater updater, Action onContinue)
    {
        this.updater = updater;
        this.onContinue = onContinue;
        Title = "Обновление IXROTO";
        BackgroundColor = Theme.Background;
        NavigationPage.SetHasNavigationBar(this, false);

        versionLabel = new Label { FontSize = 26, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary,
            HorizontalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.WordWrap };
        notesLabel = new Label { FontSize = 16, TextColor = Theme.TextSecondary,
            HorizontalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.WordWrap, IsVisible = false };
        statusLabel = UI.Muted(string.Empty);
        statusLabel.HorizontalTextAlignment = TextAlignment.Center;
        progressBar = new ProgressBar { ProgressColor = Theme.Primary, HeightRequest = 10 };
        percentLabel = new Label { FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = Theme.Primary,
            HorizontalTextAlignment = TextAlignment.Center };
        progressGroup = new VerticalStackLayout { Spacing = 8 };
        progressGroup.Children.Add(progressBar);
        progressGroup.Children.Add(percentLabel);
        installButton = UI.PrimaryButton("Установить обновление");
        installButton.IsVisible = false;
        // Installing does not leave the gate; later state changes from the updater decide what the
        // page shows next.
        installButton.Clicked += (_, _) => updater.Install();
        var laterButton = new Button
        {
            Text = "Позже",
            BackgroundColor = Colors.Transparent,
            TextColor = Theme.TextSecondary,
            FontAttributes = FontAttributes.Bold,
            FontSize = 15,
            HeightRequest = 44,
        };
        laterButton.Clicked += (_, _) => ContinueOnce();

        var header = new VerticalStackLayout
        {
            Spacing = 10,
            HorizontalOptions = LayoutOptions.Center,
            Padding = new Thickness(24, 72, 24, 56),
            Children =
            {
                new IconChip("\uE5D5", Colors.White, Colors.White.WithAlpha(0.18f), 64, 34){ HorizontalOptions = LayoutOptions.Center },
                new Label { Text = "IXROTO", FontSize = 32, FontAttributes = FontAttributes.Bold, TextColor = Colors.White,
                    HorizontalTextAlignment = TextAlignment.Center },
                new Label { Text = $"Устанавливаем последнюю версию", FontSize = 16, TextColor = Colors.White.WithAlpha(0.75f),
                    HorizontalTextAlignment = TextAlignment.Center },
            }
        };

        var panel = new Border
        {
            BackgroundColor = Colors.White,
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(28, 28, 0, 0) },
            Margin = new Thickness(0, -28, 0, 0),
            Padding = new Thickness(24, 30, 24, 28),
            Content = new VerticalStackLayout
            {
                Spacing = 16,
                Children =
                {
                    versionLabel, notesLabel, progressGroup, statusLabel, installButton, laterButton,
                }
            }
        };

        var main = new VerticalStackLayout
        {
            Children =
            {
                new Border
                {
                    StrokeThickness = 0,
                    Background = UI.HeaderGradient(),
                    Content = header,
                },
                panel,
            }
        };

        Content = new ScrollView { Content = main, BackgroundColor = Theme.Background };
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Removing the handler before adding it keeps a single subscription when the page appears
        // more than once.
        updater.StateChanged -= HandleStateChanged;
        updater.StateChanged += HandleStateChanged;
        // Applies the current state right away, which can continue at once if no update is
        // available, downloading or ready.
        Refresh();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        updater.StateChanged -= HandleStateChanged;
    }

    protected override bool OnBackButtonPressed()
    {
        ContinueOnce();
        // Returning true consumes the press, so the system does not navigate back on top of the
        // continuation.
        return true;
    }

    /// <summary>
    /// Refresh touches controls, so it is queued to the main thread whichever thread raises the
    /// event.
    /// </summary>
    private void HandleStateChanged() => MainThread.BeginInvokeOnMainThread(Refresh);

    private void Refresh()
    {
        switch (updater.CurrentState)
        {
            case UpdateState.Downloading:
            case UpdateState.Available:
                versionLabel.Text = $"Доступно обновление {updater.AvailableVersion}";
                ApplyNotes();
                progressGroup.IsVisible = true;
                progressBar.Progress = updater.Progress;
                // Progress is a fraction; for example, 0.456 becomes Math.Round(45.6) = 46 and
                // shows as "46%".
                percentLabel.Text = $"{(int)Math.Round(updater.Progress * 100)}%";
                installButton.IsVisible = false;
                // A non-null StatusMessage from the updater replaces the default text.
                statusLabel.Text = updater.StatusMessage ?? "Скачиваем обновление...";
                break;
            case UpdateState.ReadyToInstall:
                versionLabel.Text = $"Обновление {updater.AvailableVersion} готово к установке";
                ApplyNotes();
                progressGroup.IsVisible = false;
                installButton.IsVisible = true;
                statusLabel.Text = updater.StatusMessage ?? "Нажмите «Установить» и подтвердите обновление.";
                break;
            // Any state other than the three above leaves the gate.
            default:
                ContinueOnce();
                break;
        }
    }

    private void ApplyNotes()
    {
        var notes = updater.Available?.ReleaseNotes;
        notesLabel.Text = notes ?? string.Empty;
        // The notes label is hidden when the notes are null, empty or whitespace.
        notesLabel.IsVisible = !string.IsNullOrWhiteSpace(notes);
    }

    private void ContinueOnce()
    {
        // Only the first caller sees 0, so later calls from "Later", back or Refresh return here
        // and onContinue never runs twice.
        if (Interlocked.Exchange(ref continued, 1) != 0) return;
        updater.StateChanged -= HandleStateChanged;
        // Exceptions from the continuation are swallowed, so a failing continuation does not
        // escape from a button handler or a state callback.
        try { onContinue(); } catch { }
    }

    /// <summary>Runs the update check/download and then continues (with <paramref name="proceed"/>).</summary>
    public static async Task GateThenAsync(AppUpdater updater, Action proceed)
    {
        try
        {
            // An exception from the check, or from anything else in this block, falls through to
            // proceed() below.
            await updater.CheckAsync(userInitiated: false);
            if (updater.UpdateExists)
            {
                // When the gate is shown, proceed is handed to the page instead of being called
                // here, and ContinueOnce calls it later.
                AppRoot.SetRootPage(new NavigationPage(new UpdateGatePage(updater, proceed)));
                return;
            }
        }
        catch { /* no network -> continue */ }

        proceed();
    }
}
