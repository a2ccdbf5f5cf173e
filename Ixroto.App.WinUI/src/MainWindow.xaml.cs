/*
 * Builds and runs the camera-viewing part of the main window. Its parts are a header bar with a
 * title, a status badge and a refresh button over a black viewer area, a list of cameras, and add,
 * edit and remove handlers that save through db. Selecting a camera in the list or pressing
 * refresh calls ShowCameraView. That method first stops the running pollers, then shows either a
 * grid of tiles or one focused camera, and starts a poller with a render callback for each image
 * it shows. The suppressCameraSelection flag lets code change the list's selected index without
 * the SelectionChanged handler rebuilding the view, and cameraGridMode picks between the grid and
 * single views. A camera's connection is checked by fetching candidate snapshot URLs with HTTP
 * credentials, both from the editor form and right after a new camera is saved.
 */
using Ixroto.Infrastructure.Sqlite;
using Ixroto.Infrastructure.Http;
using Ixroto.Licensing;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using Windows.Graphics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Windows.Storage;
using System.Resources;
using Microsoft.Windows.ApplicationModel.Resources;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Composition;
using System.Numerics;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using Microsoft.UI.Xaml.Markup;
using QRCoder;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Input;
using WinRT.Interop;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    // ----- Видеонаблюдение: просмотр камер с роутера -----

    Grid BuildCameraViewPane()
    {
        // Two rows: the header bar takes its natural height, and the viewer frame takes all
        // remaining height.
        var root = new Grid { RowSpacing = 12 };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var header = new Grid { ColumnSpacing = 10 };
        // The name column stretches, so the badge and refresh button stay pushed to the right at
        // their own widths.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        cameraViewHeaderName = new TextBlock { Text = "Камеры", FontSize = 16, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, Foreground = Res("IxrotoTextBrush") };
        Grid.SetColumn(cameraViewHeaderName, 0);
        // The badge parts are kept in fields so CreateSingleTile can hand them to MakeRender; the
        // badge starts hidden and only SetHeader shows it, when a single camera is in focus.
        var (badge, badgeDot, badgeText) = CreateStatusBadge(false);
        cameraHeaderBadge = badge;
        cameraHeaderDot = badgeDot;
        cameraHeaderBadgeText = badgeText;
        cameraHeaderBadge.Visibility = Visibility.Collapsed;
        Grid.SetColumn(cameraHeaderBadge, 1);
        var refreshButton = new Button { Content = "Обновить", VerticalAlignment = VerticalAlignment.Center };
        refreshButton.Click += RefreshCameraView_Click;
        Grid.SetColumn(refreshButton, 2);
        header.Children.Add(cameraViewHeaderName);
        header.Children.Add(cameraHeaderBadge);
        header.Children.Add(refreshButton);

        var headerBar = new Border
        {
            Child = header,
            Background = Res("IxrotoSurfaceBrush"),
            BorderBrush = Res("IxrotoBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 10, 12, 10)
        };
        Grid.SetRow(headerBar, 0);

        // Экран воспроизведения — в рамке, без растягивания на всё окно.
        cameraViewHost = new Grid { Background = new SolidColorBrush(Colors.Black), CornerRadius = new CornerRadius(12), MinHeight = 420 };
        // cameraViewHost is emptied and refilled by every ShowCameraView call; its MinHeight of
        // 420 keeps the black area visible even when it only holds a hint.
        var viewerFrame = new Border
        {
            Child = cameraViewHost,
            CornerRadius = new CornerRadius(12),
            BorderBrush = Res("IxrotoBorderBrush"),
            BorderThickness = new Thickness(1)
        };
        Grid.SetRow(viewerFrame, 1);

        root.Children.Add(headerBar);
        root.Children.Add(viewerFrame);
        return root;
    }

    private void CameraList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns early while code is setting the selection itself, and in grid mode, where the
        // view shows all cameras no matter which row is selected.
        if (suppressCameraSelection || cameraGridMode) return;
        ShowCameraView();
    }

    // Перечитывает список камер и перестраивает колонку слева
    void RefreshCameraList()
    {
        // Nothing to rebuild until the list view has been created.
        if (cameraListView is null) return;
        // The selected id is read before the rows are cleared, so the same camera can be
        // reselected afterwards; if that camera is gone, the first row is selected instead.
        var previousId = SelectedCamera()?.Id;
        // BuildCameraListRow refills the dot map and the face status line for the new rows, so
        // references to the old rows are dropped first.
        cameraListDots.Clear();
        faceCameraStatusLine = null;
        cameraListView.Items.Clear();
        foreach (var camera in cameras)
            cameraListView.Items.Add(BuildCameraListRow(camera));
        // Selection events are muted during the rebuild so that the view is rebuilt once, by the
        // explicit ShowCameraView call below.
        suppressCameraSelection = true;
        if (cameras.Count > 0)
        {
            // FindIndex gives -1 when the previous camera was deleted, which falls back to index
            // 0.
            var index = previousId is Guid id ? cameras.FindIndex(c => c.Id == id) : -1;
            cameraListView.SelectedIndex = index >= 0 ? index : 0;
        }
        suppressCameraSelection = false;
        // Called even with an empty list, so the viewer then shows the "no cameras added" hint.
        ShowCameraView();
    }

    Grid BuildCameraListRow(PharmacyCamera camera)
    {
        // Точка статуса камеры в списке
        var dot = new Ellipse { Width = 10, Height = 10, VerticalAlignment = VerticalAlignment.Center, Fill = Res("IxrotoMutedTextBrush") };
        // The dot is stored by camera id so it can be found later without walking the list rows; a
        // repeated id would replace the earlier entry.
        cameraListDots[camera.Id] = dot;
        var name = new TextBlock { Text = camera.Name, FontWeight = FontWeights.SemiBold,
            Foreground = Res("IxrotoTextBrush"), TextTrimming = TextTrimming.CharacterEllipsis };
        var subtitle = new TextBlock
        {
            Text = $"{camera.Host}  ·  {CameraStore.BrandLabel(camera.Brand)}" +
                   (camera.AnalyticsEnabled ? "  ·  Аналитика" : string.Empty) +
                   (camera.FaceTrackingEnabled ? "  ·  Лица" : string.Empty),
            FontSize = 12, Foreground = Res("IxrotoMutedTextBrush"), TextTrimming = TextTrimming.CharacterEllipsis
        };
        var stack = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(name);
        stack.Children.Add(subtitle);
        if (camera.FaceTrackingEnabled)
        {
            // faceCameraStatusLine is a single field, so when several cameras have face tracking
            // it ends up pointing at the last such row.
            faceCameraStatusLine = new TextBlock { Text = FaceRecognitionStatusText(),
                FontSize = 12, Foreground = Res("IxrotoMutedTextBrush"), TextTrimming = TextTrimming.CharacterEllipsis };
            stack.Children.Add(faceCameraStatusLine);
        }
        // The camera id in Tag is what SelectedCamera reads back from the selected item.
        var grid = new Grid { Tag = camera.Id, ColumnSpacing = 10, Padding = new Thickness(2, 4, 2, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(dot, 0);
        Grid.SetColumn(stack, 1);
        grid.Children.Add(dot);
        grid.Children.Add(stack);
        return grid;
    }

    async void DiscoverCameras_Click(object sender, RoutedEventArgs e)
    {
        await ScanAndFindCamerasAsync();
    }

    async void AddCamera_Click(object sender, RoutedEventArgs e)
    {
        // Passing null opens the editor in add mode.
        try { await ShowCameraEditorAsync(null); }
        catch (Exception ex) { ShowAction("Не удалось добавить камеру: " + ex.Message); }
    }

    async void EditCamera_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var camera = SelectedCamera();
            if (camera is null) { ShowAction("Выберите камеру для изменения."); return; }
            await ShowCameraEditorAsync(camera);
        }
        catch (Exception ex) { ShowAction("Не удалось изменить камеру: " + ex.Message); }
    }

    void RefreshCameraView_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ShowCameraView();
            ShowAction("Обновляем изображение с камер...");
        }
        catch (Exception ex) { ShowAction("Не удалось обновить: " + ex.Message); }
    }

    // prefillHost — IP, найденный сканером в сети; поля остальных параметров подставляются умолчаниями
    async Task ShowCameraEditorAsync(PharmacyCamera? existing, string? prefillHost = null)
    {
        var isNew = existing is null;
        // These defaults fill the form for a new camera; prefillHost, when given, takes the host
        // field.
        var fields = CameraForm.Build(existing, new CameraFormDefaults(
            "Камера", "192.168.1.64", "admin", "12345", "80", "554", "False", 1, 0), prefillHost);

        // «Подключить» — проверка связи по введённым параметрам прямо в форме
        var probeResult = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 360, FontSize = 12, Visibility = Visibility.Collapsed };
        var probeRow = new Grid { ColumnSpacing = 10 };
        probeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        probeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var probeButton = new Button { Content = "Подключить" };
        ToolTipService.SetToolTip(probeButton, "Проверить связь с камерой по введённым параметрам.");
        Grid.SetColumn(probeResult, 1);
        probeRow.Children.Add(probeButton);
        probeRow.Children.Add(probeResult);
        var panel = new StackPanel { Children = { CameraForm.Grid(fields.rows), probeRow } };

        // The probe uses the form's current, unsaved values; the button is disabled while the
        // probe runs, and finally shows the result area and enables the button again.
        probeButton.Click += async (_, _) =>
        {
            // The previous result is hidden while the new probe runs.
            probeResult.Visibility = Visibility.Collapsed;
            probeButton.IsEnabled = false;
            try
            {
                var result = await ProbeCameraAsync(fields.host.Text.Trim(), CameraForm.Item(fields.brand) ?? "Generic",
                    CameraForm.ToInt(fields.channel, 1), fields.user.Text.Trim(), fields.password.Password);
                probeResult.Text = result.Message;
                probeResult.Foreground = Res(result.Success ? "IxrotoSuccessBrush" : "IxrotoDangerBrush");
            }
            finally
            {
                probeResult.Visibility = Visibility.Visible;
                probeButton.IsEnabled = true;
            }
        };

        // If the dialog is cancelled, nothing is saved and no probe is made.
        if (!await ShowFormDialogAsync(isNew ? "Добавить камеру" : "Камера", panel,
            isNew ? "Добавить" : "Сохранить")) return;

        // These values are read before saving because the probe after adding a new camera needs
        // them.
        var host = fields.host.Text.Trim();
        var brand = CameraForm.Item(fields.brand) ?? "Generic";
        var channel = CameraForm.ToInt(fields.channel, 1);
        var user = fields.user.Text.Trim();
        var analytics = fields.analytics.IsOn;
        var saved = CameraForm.Save(existing, fields, DateTime.Now);
        try
        {
            // A new camera is inserted and an existing one is updated; RefreshCameraList then
            // rebuilds the rows and keeps the selection.
            if (isNew) await db.SaveCameraAsync(saved);
            else await db.UpdatePharmacyCameraAsync(saved);
            RefreshCameraList();
        }
        catch (Exception ex) { ShowAction("Не удалось сохранить камеру: " + ex.Message); return; }
        ShowAction(isNew ? "Камера добавлена." : "Изменения сохранены.");

        // После добавления — сразу проверяем связь и показываем результат
        if (isNew)
        {
            var probe = await ProbeCameraAsync(host, brand, channel, user, fields.password.Password);
            // TrimEnd removes the probe message's final period so the sentence ends with exactly
            // one, e.g. "...по X." rather than "...по X..".
            if (probe.Success) ShowAction("Камера добавлена: " + probe.Message.TrimEnd('.') + ".");
            else
            {
                var keep = await ShowDialogAsync("Камера добавлена",
                    "Камера добавлена, но с ней сейчас нет связи: " + probe.Message.ToLowerInvariant() +
                    ".\n\nОставить в списке? Связь подтянется позже, когда камера станет доступна.", "Оставить", "Удалить");
                // When the dialog returns false, the camera that was just saved is deleted again
                // and the list is rebuilt.
                if (!keep)
                {
                    await db.DeletePharmacyCameraAsync(saved.Id);
                    RefreshCameraList();
                    ShowAction("Камера не добавлена: " + probe.Message);
                }
                else ShowAction("Камера добавлена (связь пока нет).");
            }
        }
        // Сохранение показало текущий кадр любым подключением (например, голым IP:портом) —
        // фиксируем рабочий адрес и перезапускаем просмотр без ручного обновления страницы
        else if (!string.IsNullOrWhiteSpace(CameraForm.FoundUrl))
        {
            // The camera is looked up in the freshly refreshed list, and the working URL from the
            // form is stored as SnapshotUrl with a "dd.MM.yyyy HH:mm" timestamp.
            var current = cameras.FirstOrDefault(c => c.Id == saved.Id);
            if (current is not null)
            {
                await db.UpdatePharmacyCameraAsync(current with { SnapshotUrl = CameraForm.FoundUrl!, UpdatedAt = DateTime.Now.ToString("dd.MM.yyyy HH:mm") });
                RefreshCameraList();
            }
            ShowAction("Камера подключена по " + CameraForm.Conn(CameraForm.FoundUrl!) + ".");
        }
    }

    // Проверка связи с камерой по введённым, ещё не сохранённым параметрам
    static async Task<CameraProbeResult> ProbeCameraAsync(string host, string brand, int channel, string user, string password)
    {
        // A null password is treated as empty for both the credential and the fetches.
        var pwd = password ?? string.Empty;
        // One handler and one client serve every candidate URL; the 4-second timeout applies to
        // each request, not to the whole probe.
        using var handler = new HttpClientHandler { Credentials = new NetworkCredential(user, pwd), PreAuthenticate = true };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(4) };
        var best = FetchResult.None;
        // Candidates are tried in order, and the first success returns at once with that URL.
        foreach (var url in CameraStore.SnapshotCandidates(host, brand, channel))
        {
            var result = await CameraPoller.FetchAsync(http, url, user, pwd, false, CancellationToken.None);
            if (result.Outcome == FetchOutcome.Success) return new CameraProbeResult(true, url, "Камера отвечает по " + CameraForm.Conn(url) + ".");
            if (result.Outcome == FetchOutcome.Unauthorized)
            {
                // корявая закодировка русского пароля в URL — пробуем ASCII-байты пароля
                var ascii = await CameraPoller.FetchAsync(http, url, user, pwd, true, CancellationToken.None);
                // After an Unauthorized answer, the same URL is fetched again with the flag set to
                // true; a success returns, otherwise both results are merged with Worse.
                if (ascii.Outcome == FetchOutcome.Success) return new CameraProbeResult(true, url, "Камера отвечает по " + CameraForm.Conn(url) + ".");
                result = CameraPoller.Worse(result, ascii);
            }
            // best starts as None and folds in each URL's outcome, so the final message reflects
            // the outcome Worse keeps across all candidates.
            best = CameraPoller.Worse(best, result);
        }
        // Unauthorized, NotFound and HttpError each get their own message; None and any other
        // outcome fall to "camera does not respond at the host".
        return new CameraProbeResult(false, null, best.Outcome switch
        {
            FetchOutcome.Unauthorized => "Неверный логин или пароль",
            FetchOutcome.NotFound => "Поток не найден — проверьте марку/канал",
            FetchOutcome.HttpError => $"Ошибка камеры: HTTP {best.StatusCode}",
            _ => "Камера не отвечает по адресу " + host
        });
    }

    async void RemoveCamera_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var camera = SelectedCamera();
            if (camera is null) { ShowAction("Выберите камеру для удаления."); return; }
            // Deletion happens only after the user confirms.
            if (!await ShowDialogAsync("Удалить камеру", $"Удалить камеру «{camera.Name}» из списка?", "Удалить", "Отмена")) return;
            await db.DeletePharmacyCameraAsync(camera.Id);
            RefreshCameraList();
            ShowAction("Камера удалена.");
        }
        catch (Exception ex) { ShowAction("Не удалось удалить камеру: " + ex.Message); }
    }

    // Выбранная пользователем камера в списке
    PharmacyCamera? SelectedCamera()
    {
        // Matches only a selected row whose Tag is a Guid, then finds that id in cameras; it
        // returns null when nothing is selected or the camera is no longer in the list.
        if (cameraListView?.SelectedItem is FrameworkElement { Tag: Guid id })
            return cameras.FirstOrDefault(c => c.Id == id);
        return null;
    }

    // Перестраивает правую панель: одна камера на весь экран или сетка всех камер
    void ShowCameraView()
    {
        // Pollers are stopped before anything else, even when the host is missing, so no old
        // poller keeps feeding images that are about to be removed.
        StopCameraPollers();
        if (cameraViewHost is null) return;
        cameraViewHost.Children.Clear();
        cameraViewHost.RowDefinitions.Clear();
        cameraViewHost.ColumnDefinitions.Clear();
        if (cameras.Count == 0)
        {
            SetHeader("Камеры", null);
            cameraViewHost.Children.Add(NewCameraHint("Камеры не добавлены — нажмите «Найти камеры»"));
            return;
        }
        if (cameraGridMode)
        {
            SetHeader("Все камеры", null);
            // The grid size maps to a square layout: 4 gives 2×2, 9 gives 3×3, 16 gives 4×4, and
            // any other size falls back to 2 columns; Take limits how many cameras are shown.
            var columns = cameraGridSize switch { 1 => 1, 4 => 2, 9 => 3, 16 => 4, _ => 2 };
            var visible = cameras.Take(cameraGridSize).ToList();
            for (int c = 0; c < columns; c++) cameraViewHost.ColumnDefinitions.Add(new ColumnDefinition());
            // For example, 5 cameras in 3 columns need ceil(5/3) = 2 rows; Math.Max keeps at least
            // one row.
            var rowCount = (int)Math.Ceiling(visible.Count / (double)columns);
            for (int r = 0; r < Math.Max(1, rowCount); r++) cameraViewHost.RowDefinitions.Add(new RowDefinition());
            for (int i = 0; i < visible.Count; i++)
            {
                var (tile, mediaElement, render) = CreateGridTile(visible[i]);
                // Tiles fill row by row: with 3 columns, i = 4 lands in row 1, column 1.
                Grid.SetRow(tile, i / columns);
                Grid.SetColumn(tile, i % columns);
                // По клику на камеру из сетки — сфокусировать её на весь экран
                var tileCamera = visible[i];
                // tileCamera is a copy made in each loop pass, so each tap handler opens its own
                // camera.
                tile.Tapped += (_, _) => OpenFocusedFromGrid(tileCamera);
                cameraViewHost.Children.Add(tile);
                // Each visible tile gets its own poller, with a render callback bound to that
                // tile's badge and overlay.
                StartPoller(visible[i], mediaElement, render);
            }
            return;
        }
        var camera = SelectedCamera();
        if (camera is null)
        {
            SetHeader("Камеры", null);
            cameraViewHost.Children.Add(NewCameraHint("Выберите камеру для просмотра."));
            return;
        }
        SetHeader(camera.Name, camera);
        // When video can be used, ShowFocusedVideo takes over the display and no snapshot poller
        // is started here.
        if (CanUseVideo(camera)) { ShowFocusedVideo(camera); return; }
        var (grid, image, renderCell) = CreateSingleTile(camera);
        cameraViewHost.Children.Add(grid);
        StartPoller(camera, image, renderCell);
    }

    // Клик по камере из сетки возвращает фокусный режим на эту камеру
    void OpenFocusedFromGrid(PharmacyCamera camera)
    {
        var index = cameras.FindIndex(c => c.Id == camera.Id);
        if (index >= 0 && cameraListView is not null)
        {
            // The selection is moved with events muted, so this change does not trigger a rebuild
            // of its own.
            suppressCameraSelection = true;
            cameraListView.SelectedIndex = index;
            suppressCameraSelection = false;
        }
        // Grid mode is turned off before the toggle changes, so the rebuild that follows takes the
        // single-camera path.
        cameraGridMode = false;
        if (cameraGridToggle?.IsChecked == true)
            cameraGridToggle.IsChecked = false;   // событие Unchecked само перестроит вид в фокусе
        else
            ShowCameraView();
    }

    void SetHeader(string title, PharmacyCamera? camera)
    {
        if (cameraViewHeaderName is not null) cameraViewHeaderName.Text = title;
        // Бейдж статуса уместен только в полноэкранном просмотре, не в сетке
        if (cameraHeaderBadge is not null) cameraHeaderBadge.Visibility = camera is not null ? Visibility.Visible : Visibility.Collapsed;
    }

    // Одна камера на весь экран: снимки с камеры, статус — в бейдже заголовка
    (Grid grid, Image image, Action<CameraStatus> render) CreateSingleTile(PharmacyCamera camera)
    {
        // The image and the overlay share the same cell, and the overlay, added second, draws over
        // the picture.
        var grid = new Grid();
        var media = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
        grid.Children.Add(media);
        var (overlay, spinner, overlayLabel) = CreateCenterOverlay();
        grid.Children.Add(overlay);
        // The render callback is given the header badge's dot, text and border rather than a badge
        // of its own, so this camera's status appears in the header.
        var render = MakeRender(camera.Id, cameraHeaderDot, cameraHeaderBadgeText, cameraHeaderBadge,
            overlay, spinner, overlayLabel);
        return (grid, media, render);
    }

    // Плитка сетки: изображение + имя камеры + индикатор статуса
    (Grid grid, Image image, Action<CameraStatus> render) CreateGridTile(PharmacyCamera camera)
    {
        var tile = new Grid { Margin = new Thickness(3), CornerRadius = new CornerRadius(10), Background = new SolidColorBrush(Colors.Black) };
        var image = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
        tile.Children.Add(image);
        var (overlay, spinner, overlayLabel) = CreateCenterOverlay();
        tile.Children.Add(overlay);
        // Each grid tile gets its own badge, unlike the single view, which reuses the header
        // badge.
        var (indicator, dot, statusText) = CreateStatusBadge(true);
        // A black chip with alpha 153 of 255 keeps the white name readable over the camera image.
        var nameChip = new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(153, 0, 0, 0)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 3, 8, 3),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock { Text = camera.Name, Foreground = new SolidColorBrush(Colors.White),
                FontSize = 12, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis }
        };
        var topRow = new Grid
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8, 8, 8, 0),
            ColumnSpacing = 6
        };
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(nameChip, 0);
        Grid.SetColumn(indicator, 1);
        topRow.Children.Add(nameChip);
        topRow.Children.Add(indicator);
        tile.Children.Add(topRow);
        // This callback drives only this tile's dot, text, indicator and overlay.
        var render = MakeRender(camera.Id, dot, statusText, indicator, overlay, spinner, overlayLabel);
        return (tile, image, render);
    }
}
