/*
 * Shows a grid of camera snapshot tiles, and size chips that set how many cameras it shows. Each
 * tile runs its own background loop that fetches a snapshot, shows it and waits before fetching
 * again. Every loop's cancellation source and HTTP client go into the shared pollers list.
 * BuildGrid runs when the page appears and on each chip click, and it first tears down all
 * existing loops through StopAllPollers. Leaving the page also tears them down.
 */
namespace Ixroto.Owner.Android.Pages.More;

public sealed class CamerasGridPage : ContentPage
{
    /// <summary>
    /// Wait after each attempt ends, so one cycle takes this long plus however long the request
    /// took.
    /// </summary>
    private const int PollIntervalMs = 2500;
    /// <summary>
    /// Passed to CreateSnapshotClient as the timeout of each tile's HTTP client.
    /// </summary>
    private static readonly TimeSpan PollTimeout = TimeSpan.FromSeconds(4);

    private readonly CameraStore cameras;
    private readonly Grid gridHost = new() { RowSpacing = 8, ColumnSpacing = 8 };
    private readonly Button[] sizeChips;
    /// <summary>
    /// Holds one entry per live tile. The page owns these objects and disposes them only in
    /// StopAllPollers.
    /// </summary>
    private readonly List<(CancellationTokenSource Cts, HttpClient Client)> pollers = [];
    /// <summary>
    /// Size 0 is the automatic option, which shows every camera. The other sizes set how many
    /// cameras the grid shows.
    /// </summary>
    private readonly (int Size, string Label)[] sizeOptions = [(1, "1"), (4, "4"), (9, "9"), (16, "16"), (0, "Авто")];

    /// <summary>
    /// Starts at 4, so the "4" chip is the one highlighted on first display.
    /// </summary>
    private int selectedSize = 4;

    public CamerasGridPage()
    {
        cameras = AppServices.Get<CameraStore>();
        Title = "Сетка камер";
        BackgroundColor = Theme.Background;

        var heading = new VerticalStackLayout { Spacing = 3 };
        heading.Add(new Label { Text = "Сетка камер", FontSize = 26, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary });
        heading.Add(UI.Muted("Снимки обновляются каждые несколько секунд. Нажмите на камеру для живого просмотра."));

        var sizeChipsRow = new Grid { ColumnSpacing = 8 };
        sizeChips = new Button[sizeOptions.Length];
        for (var i = 0; i < sizeOptions.Length; i++)
        {
            // Copied into a per-iteration local because every lambda would share the loop variable
            // i, and each click handler must keep its own size.
            var size = sizeOptions[i].Size;
            var chip = UI.SoftButton(sizeOptions[i].Label);
            chip.HeightRequest = 44;
            chip.FontSize = 14;
            chip.CornerRadius = 22;
            chip.Clicked += (_, _) =>
            {
                selectedSize = size;
                RestyleChips();
                BuildGrid();
            };
            sizeChips[i] = chip;
            sizeChipsRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            sizeChipsRow.Add(chip, i, 0);
        }
        // Styles the chips once at construction so the default chip looks selected before any
        // click.
        RestyleChips();

        var scroll = new ScrollView();
        var container = new VerticalStackLayout { Padding = new Thickness(16, 22, 16, 24), Spacing = 16 };
        container.Children.Add(heading);
        container.Children.Add(sizeChipsRow);
        container.Children.Add(gridHost);
        scroll.Content = container;
        Content = scroll;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        BuildGrid();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Stops network polling while the page is hidden. OnAppearing calls BuildGrid, which makes
        // new tiles and new loops.
        StopAllPollers();
    }

    private void RestyleChips()
    {
        for (var i = 0; i < sizeChips.Length; i++)
        {
            var active = sizeOptions[i].Size == selectedSize;
            sizeChips[i].BackgroundColor = active ? Theme.Primary : Theme.PrimarySoft;
            sizeChips[i].TextColor = active ? Colors.White : Theme.Primary;
        }
    }

    private void BuildGrid()
    {
        // Old loops are cancelled and their clients disposed before the tiles are removed, so no
        // detached tile keeps fetching.
        StopAllPollers();
        gridHost.Children.Clear();
        gridHost.RowDefinitions.Clear();
        gridHost.ColumnDefinitions.Clear();

        var all = cameras.Load();
        if (all.Count == 0)
        {
            gridHost.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            gridHost.Add(new EmptyStateView(
                "\uE04C",
                "Камеры не добавлены. Добавьте камеры на странице «Камеры аптеки».",
                accentStrong: Theme.AccentSky,
                accentSoft: Theme.AccentSkySoft), 0, 0);
            return;
        }

        // For example, with 20 cameras the automatic option gives take = 20, and size 9 gives take
        // = 9. Math.Min caps any fixed size at 16.
        var take = selectedSize == 0 ? all.Count : Math.Min(selectedSize, 16);
        // Take stops at the number of cameras there are, so size 9 with 5 cameras gives 5 tiles.
        var list = all.Take(Math.Max(1, take)).ToList();
        // The grid is made close to square. With 5 cameras, sqrt(5) ≈ 2.24 rounds up to 3 columns,
        // and rows = ceil(5/3) = 2. With 16 cameras it is 4×4.
        var columns = (int)Math.Ceiling(Math.Sqrt(list.Count));
        columns = Math.Max(1, columns);
        var rows = (int)Math.Ceiling((double)list.Count / columns);

        for (var i = 0; i < columns; i++) gridHost.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        for (var row = 0; row < rows; row++) gridHost.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        for (var i = 0; i < list.Count; i++)
        {
            var tile = CreateTile(list[i]);
            // Tiles fill the grid row by row. With 3 columns, index 4 goes to column 1 of row 1.
            gridHost.Add(tile, i % columns, i / columns);
        }

        // This is only true when a fixed size hides some cameras. The automatic option takes all
        // cameras, so it never adds the note.
        if (all.Count > list.Count)
        {
            var note = UI.Muted($"Показаны первые {list.Count} из {all.Count} камер. Выберите больший размер сетки, чтобы увидеть остальные.");
            note.Margin = new Thickness(0, 8, 0, 0);
            gridHost.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetColumnSpan(note, columns);
            // The note goes in an extra row at index rows, below every tile, and spans all
            // columns.
            gridHost.Add(note, 0, rows);
        }
    }

    private View CreateTile(PharmacyCamera camera)
    {
        var image = new Image { Aspect = Aspect.AspectFill, BackgroundColor = Colors.Black };
        var spinner = new ActivityIndicator { Color = Colors.White, IsRunning = true, IsVisible = true, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
        var nameLabel = new Label { Text = camera.Name, TextColor = Colors.White, FontSize = 11, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.TailTruncation };
        var nameBadge = new Border
        {
            BackgroundColor = Colors.Black.WithAlpha(0.55f),
            StrokeThickness = 0,
            Padding = new Thickness(8, 3),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.End,
            Margin = new Thickness(6),
            Content = nameLabel,
        };
        // All three children sit in the single cell, so the spinner and the name badge overlay the
        // image.
        var inner = new Grid { HeightRequest = 130 };
        inner.Add(image);
        inner.Add(spinner);
        inner.Add(nameBadge);
        var frame = new Border
        {
            BackgroundColor = Colors.Black,
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
            Padding = 0,
            HeightRequest = 130,
            Content = inner,
        };

        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => Navigation.PushAsync(new CameraViewPage(camera));
        frame.GestureRecognizers.Add(tap);

        // Each time a tile is built, a new polling loop starts for it.
        StartTilePoller(camera, image, spinner);
        return frame;
    }

    private void StartTilePoller(PharmacyCamera camera, Image image, ActivityIndicator spinner)
    {
        var client = CameraStore.CreateSnapshotClient(camera.UserName, camera.Password, PollTimeout);
        var cts = new CancellationTokenSource();
        // The pair is registered before the loop starts, so StopAllPollers can cancel any loop
        // that is running.
        pollers.Add((cts, client));
        // The task is discarded. The loop ends when its token is cancelled, and it can also end
        // when a call inside it throws something other than OperationCanceledException.
        _ = PollTileAsync(camera, image, spinner, client, cts.Token);
    }

    private static async Task PollTileAsync(PharmacyCamera camera, Image image, ActivityIndicator spinner, HttpClient client, CancellationToken cancellationToken)
    {
        // Set to the URL of the last successful grab and passed back on each call. A failed
        // attempt leaves the value unchanged.
        string? workingUrl = null;
        while (!cancellationToken.IsCancellationRequested)
        {
            SnapshotAttempt result;
            try
            {
                result = await CameraStore.GrabSnapshotAsync(client, camera, workingUrl, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            // A grab can return normally after cancellation was requested. Checking here keeps a
            // stopped tile from updating the UI.
            if (cancellationToken.IsCancellationRequested) break;

            if (result.Ok)
            {
                workingUrl = result.WorkingUrl;
                // When Ok is true, Bytes is taken to be non-null.
                var frame = result.Bytes!;
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // The factory makes a new MemoryStream over the same byte array each time the
                    // image asks for a stream.
                    image.Source = ImageSource.FromStream(() => new MemoryStream(frame));
                    spinner.IsRunning = false;
                    spinner.IsVisible = false;
                });
            }
            else if (image.Source == null)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    spinner.IsRunning = true;
                    spinner.IsVisible = true;
                });
            }

            try
            {
                // The delay takes the token, so a stop ends the wait at once and does not sleep
                // out the full interval.
                await Task.Delay(PollIntervalMs, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private void StopAllPollers()
    {
        foreach (var (cts, client) in pollers)
        {
            // Each token is cancelled before its source and client are disposed. The list is then
            // cleared, so the next build starts empty.
            cts.Cancel();
            cts.Dispose();
            client.Dispose();
        }
        pollers.Clear();
    }
}
