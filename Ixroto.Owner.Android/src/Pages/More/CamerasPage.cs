/*
 * Shows the cameras kept on this device, a second list of cameras that the pharmacy computer
 * shares through the server, a network search and an add/edit form. The constructor builds the
 * layout once and fills the local list. Each time the page appears, the local list is rebuilt from
 * CameraStore and the remote list is requested again without waiting for it. Discovery counts down
 * on the find button, then shows the hits in a bottom sheet; picking one opens the same add form
 * with that host filled in. The form checks the stream before writing to the store, and results go
 * to the one status label at the bottom.
 */
namespace Ixroto.Owner.Android.Pages.More;

/// <summary>
/// «Камеры аптеки» — IP-камеры аптеки (Hikvision/Dahua): просмотр живого потока
/// прямо с телефона и Wi-Fi автообнаружение. Список камер и пароли хранятся
/// только на этом устройстве; камеры, которыми поделился ПК, открываются через сервер.
/// </summary>
public sealed class CamerasPage : ContentPage
{
    /// <summary>
    /// Total time allowed for network discovery. CountdownAsync takes its starting second count
    /// from it, so 8 seconds shows 8 down to 0 on the button.
    /// </summary>
    private static readonly TimeSpan DiscoveryTimeout = TimeSpan.FromSeconds(8);
    /// <summary>
    /// Time limit passed to the stream check for each brand it tries while saving.
    /// </summary>
    private static readonly TimeSpan VerifyPerBrand = TimeSpan.FromSeconds(2.5);

    /// <summary>
    /// Services are resolved once, when the page is built. cameras holds the device-local list; api
    /// and session are used only to ask the server for the current store's shared cameras.
    /// </summary>
    private readonly CameraStore cameras = AppServices.Get<CameraStore>();
    private readonly ApiClient api = AppServices.Get<ApiClient>();
    private readonly SessionState session = AppServices.Get<SessionState>();

    private readonly Label statusLabel;
    /// <summary>
    /// Both holders are cleared and refilled as a whole by RefreshList and RenderRemoteCameras;
    /// rows are never patched in place.
    /// </summary>
    private readonly VerticalStackLayout listHost = new() { Spacing = 10 };
    private readonly VerticalStackLayout remoteListHost = new() { Spacing = 10 };
    /// <summary>
    /// Kept as a field because discovery replaces its text with the countdown and disables it while
    /// the search runs.
    /// </summary>
    private readonly Button findButton;

    public CamerasPage()
    {
        Title = "Камеры аптеки";
        BackgroundColor = Theme.Background;

        statusLabel = UI.Muted("Готово.");

        var heading = new VerticalStackLayout
        {
            Spacing = 3,
            Children =
            {
                new Label
                {
                    Text = "Камеры аптеки",
                    FontSize = 26,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Theme.TextPrimary,
                },
                UI.Muted("IP-камеры Hikvision и Dahua — просмотр прямо с телефона. Камеры и пароли хранятся только на этом устройстве."),
            },
        };

        findButton = UI.PrimaryButton("Найти камеры в сети");
        findButton.Clicked += async (_, _) => await FindCamerasAsync();

        var addButton = UI.SoftButton("Добавить вручную");
        // Errors from opening the form are caught here because an async event handler has no
        // caller to pass them to, so they go to the status bar instead.
        addButton.Clicked += async (_, _) =>
        {
            try
            {
                await ShowAddSheetAsync(null);
            }
            catch (Exception e)
            {
                SetStatus("Не удалось открыть форму: " + Formats.Friendly(e));
            }
        };

        var gridButton = UI.SoftButton("Сетка камер");
        gridButton.Clicked += (_, _) => Navigation.PushAsync(new CamerasGridPage());

        var camerasSection = new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                UI.TitleWithIcon(
                    "\uE04B",
                    Theme.AccentSky,
                    Theme.AccentSkySoft,
                    "Мои камеры"),
                UI.Muted("Для просмотра телефон должен быть в Wi-Fi сети аптеки."),
                listHost,
                gridButton,
            },
        };

        var remoteSection = new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                UI.TitleWithIcon(
                    "\uE04B",
                    Theme.AccentIndigo,
                    Theme.AccentIndigoSoft,
                    "Камеры с ПК (удалённо)"),
                UI.Muted("Через сервер аптеки — работает из любой сети, даже вне Wi-Fi аптеки (мобильный интернет и т.д.)."),
                remoteListHost,
            },
        };

        var content = new VerticalStackLayout
        {
            Padding = new Thickness(16, 22, 16, 24),
            Spacing = 16,
            Children =
            {
                heading,
                findButton,
                camerasSection,
                addButton,
                remoteSection,
            },
        };

        // The star row takes the remaining height for the scrolling content. The auto row pins the
        // status bar below it, so the bar stays visible while the list scrolls.
        var root = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) },
        };
        root.Add(new ScrollView { Content = content }, 0, 0);
        root.Add(
            new VerticalStackLayout
            {
                Children =
                {
                    new BoxView { HeightRequest = 1, BackgroundColor = Theme.BorderSoft },
                    new Border
                    {
                        BackgroundColor = Colors.White,
                        StrokeThickness = 0,
                        Padding = new Thickness(14, 10),
                        Content = statusLabel,
                    }
                }
            }, 0, 1);
        Content = root;

        // Only the local list is filled here; the remote list is first requested in OnAppearing.
        RefreshList();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Rebuilt on every return so that changes made on other pages show up. The remote request
        // is not awaited; its spinner stays until RenderRemoteCameras replaces it.
        RefreshList();
        _ = LoadRemoteCamerasAsync();
    }

    /// <summary>
    /// A back press first closes an open bottom sheet. The page handles back the usual way only
    /// when no sheet was dismissed.
    /// </summary>
    protected override bool OnBackButtonPressed() =>
        BottomSheet.TryDismissCurrent() || base.OnBackButtonPressed();

    /// <summary>
    /// Rebuilds from scratch: it clears the holder, reloads the store and shows either the empty
    /// state or one row per camera.
    /// </summary>
    private void RefreshList()
    {
        listHost.Children.Clear();
        var list = cameras.Load();
        if (list.Count == 0)
        {
            listHost.Children.Add(new EmptyStateView(
                "\uE04C",
                "Камеры не добавлены. Найдите камеры в сети аптеки или добавьте вручную.",
                accentStrong: Theme.AccentSky,
                accentSoft: Theme.AccentSkySoft));
            return;
        }

        // Each iteration has its own camera variable, so the edit, delete and tap lambdas below
        // act on their own row's camera.
        foreach (var camera in list)
        {
            var editButton = UI.IconButton(
                "\uE3C9",
                Theme.AccentSky,
                Theme.AccentSkySoft,
                size: 40);
            editButton.Clicked += async (_, _) =>
            {
                try
                {
                    // Passing the camera puts the form in edit mode. The null prefill does not
                    // matter, because the edited camera's host takes precedence in the form.
                    await ShowAddSheetAsync(null, camera);
                }
                catch (Exception e)
                {
                    SetStatus("Не удалось открыть форму: " + Formats.Friendly(e));
                }
            };

            var deleteButton = UI.IconButton(
                "\uE872",
                Theme.AccentRose,
                Theme.AccentRoseSoft,
                size: 40);
            deleteButton.Clicked += async (_, _) => await DeleteCameraAsync(camera);

            var actions = new HorizontalStackLayout
            {
                Spacing = 8,
                VerticalOptions = LayoutOptions.Center,
                Children = { StatusBadge(camera.Status), editButton, deleteButton },
            };

            // The second line joins host, brand title and channel. Tapping the row opens the live
            // view for this stored camera.
            listHost.Children.Add(new ListRow(
                camera.Name,
                $"{camera.Host} · {CameraStore.BrandTitle(camera.Brand)} · канал {camera.Channel}",
                statusText: null,
                statusColor: null,
                statusSoftColor: null,
                accessory: actions,
                showChevron: false,
                onTap: () => Navigation.PushAsync(new CameraViewPage(camera)),
                icon: new IconChip("\uE04B", Theme.AccentSky, Theme.AccentSkySoft)));
        }
    }

    // Статус последней проверки связи камеры.
    private static View StatusBadge(CameraStatus status) => status switch
    {
        CameraStatus.Online => Badge.Success("В сети"),
        CameraStatus.Offline => Badge.Danger("Нет связи"),
        _ => Badge.Neutral("Не проверено"),
    };

    /// <summary>
    /// Deletes only after the user confirms. Removal is by Id, so two cameras with the same name or
    /// host stay distinct.
    /// </summary>
    private async Task DeleteCameraAsync(PharmacyCamera camera)
    {
        try
        {
            if (!await DisplayAlert("Удалить камеру", $"Удалить «{camera.Name}»?", "Удалить", "Отмена"))
            {
                return;
            }

            cameras.Remove(camera.Id);
            RefreshList();
            SetStatus($"Камера «{camera.Name}» удалена.");
        }
        catch (Exception e)
        {
            SetStatus("Не удалось удалить: " + Formats.Friendly(e));
        }
    }

    /// <summary>
    /// A spinner is shown first, then the request runs. Any failure is turned into null so the
    /// renderer can tell it apart from an empty list.
    /// </summary>
    private async Task LoadRemoteCamerasAsync()
    {
        remoteListHost.Children.Clear();
        remoteListHost.Children.Add(new ActivityIndicator
        {
            IsRunning = true,
            Color = Theme.AccentIndigo,
            HeightRequest = 36,
        });

        List<CameraRegistryItemDto>? items;
        try
        {
            // The store comes from the current session, so the list covers only that pharmacy.
            items = await api.GetAsync<List<CameraRegistryItemDto>>($"/api/mobile/cameras/registry?storeId={session.StoreId}");
        }
        catch
        {
            // Every exception is swallowed here; the user sees only the generic connection
            // message.
            items = null;
        }

        RenderRemoteCameras(items);
    }

    /// <summary>
    /// Three states: null means the request failed, an empty list means nothing is shared, and
    /// otherwise there is one row per item.
    /// </summary>
    private void RenderRemoteCameras(List<CameraRegistryItemDto>? items)
    {
        remoteListHost.Children.Clear();
        if (items == null)
        {
            remoteListHost.Children.Add(new EmptyStateView(
                "\uE04C",
                "Не удалось получить камеры с ПК. Проверьте интернет-соединение.",
                accentStrong: Theme.AccentIndigo,
                accentSoft: Theme.AccentIndigoSoft));
            return;
        }

        if (items.Count == 0)
        {
            remoteListHost.Children.Add(new EmptyStateView(
                "\uE04C",
                "Компьютер аптеки пока не поделился ни одной камерой.",
                accentStrong: Theme.AccentIndigo,
                accentSoft: Theme.AccentIndigoSoft));
            return;
        }

        foreach (var camera in items)
        {
            // Remote rows carry no local credentials; the tap hands the server item to
            // RemoteCameraViewPage.
            remoteListHost.Children.Add(new ListRow(
                camera.Name,
                $"{CameraStore.BrandTitle(camera.Brand)} · канал {camera.Channel} · удалённо",
                accessory: null,
                showChevron: true,
                onTap: () => Navigation.PushAsync(new RemoteCameraViewPage(camera)),
                icon: new IconChip("\uE04B", Theme.AccentIndigo, Theme.AccentIndigoSoft)));
        }
    }

    /// <summary>
    /// Order: disable the button, start the countdown, run discovery, then stop the countdown and
    /// restore the button in the finally block, whether discovery succeeds or throws.
    /// </summary>
    private async Task FindCamerasAsync()
    {
        try
        {
            findButton.IsEnabled = false;
            SetStatus("Ищем камеры в Wi-Fi сети аптеки...");

            // Disposed when the method ends; by then the countdown has already been cancelled in
            // the finally block.
            using var ticker = new CancellationTokenSource();
            // Not awaited, so it runs alongside discovery and keeps rewriting the button text
            // until cancelled.
            _ = CountdownAsync(ticker.Token);

            List<(string Host, string Method)> results;
            try
            {
                results = await CameraDiscovery.DiscoverAsync(DiscoveryTimeout);
            }
            finally
            {
                // Cancelling first stops the countdown. Otherwise its next tick could overwrite
                // the restored caption.
                ticker.Cancel();
                findButton.Text = "Найти камеры в сети";
                findButton.IsEnabled = true;
            }

            if (results.Count == 0)
            {
                SetStatus("Камеры не найдены. Проверьте, что телефон подключён к Wi-Fi сети аптеки.");
                return;
            }

            SetStatus($"Найдено устройств: {results.Count}.");
            await ShowDiscoveryResultsAsync(results);
        }
        catch (Exception e)
        {
            // Restores the button again, because an exception may come from the results sheet
            // after the finally block has already run; doing it twice does no harm.
            findButton.Text = "Найти камеры в сети";
            findButton.IsEnabled = true;
            SetStatus("Поиск не удался: " + Formats.Friendly(e));
        }
    }

    private async Task CountdownAsync(CancellationToken cancellationToken)
    {
        try
        {
            // With 8 seconds, the button shows 8, 7 … 0, nine captions about a second apart,
            // unless discovery finishes first and cancels the loop.
            var left = (int)DiscoveryTimeout.TotalSeconds;
            while (left >= 0)
            {
                findButton.Text = $"Ищем камеры... {left} сек";
                await Task.Delay(1000, cancellationToken);
                left--;
            }
        }
        catch (OperationCanceledException)
        {
            // Поиск завершен — таймер тихо останавливается.
        }
    }

    private async Task ShowDiscoveryResultsAsync(List<(string Host, string Method)> results)
    {
        // Hosts already saved, compared as exact strings. Matches are only marked; they can still
        // be picked and added again.
        var stored = cameras.Load().Select(camera => camera.Host).ToHashSet();
        // Completed by the first row tapped; TrySetResult ignores any later taps.
        var completion = new TaskCompletionSource<string?>();
        var content = new VerticalStackLayout { Spacing = 8 };
        foreach (var (host, method) in results)
        {
            // Any method other than "ONVIF" is described as an open RTSP port.
            var info = method == "ONVIF" ? "Найдена по ONVIF" : "Открыт порт RTSP";
            if (stored.Contains(host))
            {
                info += " · уже добавлена";
            }

            content.Children.Add(new ListRow(
                host + " · " + method,
                info,
                accessory: null,
                showChevron: true,
                onTap: () => completion.TrySetResult(host),
                icon: new IconChip("\uE04B", Theme.AccentSky, Theme.AccentSkySoft, 40, 20)));
        }

        var body = new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                UI.Muted("Выберите устройство — останется ввести пароль камеры."),
                content,
            },
        };
        // Only a non-null pick opens the add form, with that host filled in.
        var picked = await BottomSheet.ShowAsync(this, "Найденные камеры", body, completion);
        if (picked != null)
        {
            await ShowAddSheetAsync(picked);
        }
    }

    // Форма добавления и правки: адрес, RTSP-порт, марка, канал, логин и пароль.
    // Перед сохранением поток проверяется; камера сохраняется и при неудачной
    // проверке — с её итогом в статусе.
    private async Task ShowAddSheetAsync(string? prefillHost, PharmacyCamera? editing = null)
    {
        // Handed to the sheet; OnSave completes it with true after a successful save, which closes
        // the form.
        var completion = new TaskCompletionSource<bool>();
        var nameEntry = UI.Entry("Название, например «Торговый зал»", editing?.Name ?? string.Empty);
        // When editing, the camera's host wins over the prefill; otherwise the prefill is used, or
        // an empty field.
        var hostEntry = UI.Entry("IP камеры, например 192.168.1.64", editing?.Host ?? prefillHost ?? string.Empty);
        hostEntry.Keyboard = Keyboard.Url;
        // New cameras start with port 554 and channel 1; edits show the stored values.
        var portEntry = UI.Entry("Порт RTSP", editing == null ? "554" : editing.RtspPort.ToString());
        portEntry.Keyboard = Keyboard.Numeric;
        var channelEntry = UI.Entry("Канал", editing == null ? "1" : editing.Channel.ToString());
        channelEntry.Keyboard = Keyboard.Numeric;
        var userEntry = UI.Entry("Логин", editing?.UserName ?? "admin");
        var passEntry = UI.Entry("Пароль камеры", editing?.Password ?? string.Empty, isPassword: true);
        var errorLabel = UI.Muted(string.Empty);
        errorLabel.TextColor = Theme.Danger;

        // brands holds the values that are stored and labels holds the captions shown; they are
        // matched by index, so both arrays must stay aligned.
        var brands = new[] { "Hikvision", "Dahua", "Other" };
        string[] labels = ["Hikvision", "Dahua", "Другая"];
        // The chip handlers and OnSave share this captured variable, so OnSave reads whichever
        // chip was clicked last.
        string selectedBrand = editing?.Brand ?? "Hikvision";
        var chips = new Button[brands.Length];
        Grid chipRow = new()
        {
            ColumnSpacing = 8,
        };
        for (int index = 0; index < brands.Length; index++)
        {
            // Copied into a local for each pass so that each chip's handler keeps its own brand.
            var brand = brands[index];
            var chip = UI.SoftButton(labels[index]);
            chip.HeightRequest = 44;
            chip.FontSize = 14;
            chip.CornerRadius = 22;
            chip.Clicked += (_, _) =>
            {
                selectedBrand = brand;
                ApplyChips();
            };
            chips[index] = chip;
            // One star column per chip gives the three chips equal widths.
            chipRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            chipRow.Add(chip, index, 0);
        }
        // Sets the initial highlight before the sheet is shown.
        ApplyChips();

        var save = UI.PrimaryButton("Проверить и сохранить");
        save.Clicked += OnSave;

        var panel = new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                UI.Muted("Логин и пароль указаны на наклейке камеры или задавались при её установке."),
                nameEntry, hostEntry, portEntry, chipRow, channelEntry, userEntry, passEntry, errorLabel, save,
            },
        };

        await BottomSheet.ShowAsync(this, editing == null ? "Добавить камеру" : "Изменить камеру", panel, completion);
        // Runs however the sheet was closed, saved or dismissed.
        RefreshList();

        // Recolors every chip: the selected brand gets the filled primary style and the others the
        // soft style.
        void ApplyChips()
        {
            for (int k = 0; k < chips.Length; k++)
            {
                bool active = brands[k] == selectedBrand;
                chips[k].BackgroundColor = active ? Theme.Primary : Theme.PrimarySoft;
                chips[k].TextColor = active ? Colors.White : Theme.Primary;
            }
        }

        // async void because it is an event handler. The whole body sits in a try block so that no
        // exception escapes it.
        async void OnSave(object? sender, EventArgs e)
        {
            try
            {
                string host = hostEntry.Text?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(host))
                {
                    errorLabel.Text = "Укажите IP-адрес камеры.";
                    return;
                }

                // Invalid input falls back silently instead of showing an error. For example, port
                // "70000" becomes 554, and channel "0" or "abc" becomes 1 at the next step.
                if (!int.TryParse(portEntry.Text?.Trim(), out var rtspPort) || rtspPort is < 1 or > 65535)
                {
                    rtspPort = 554;
                }

                if (!int.TryParse(channelEntry.Text?.Trim(), out var channel) || channel < 1)
                {
                    channel = 1;
                }

                // A blank login falls back to "admin". The password is kept exactly as typed,
                // spaces included.
                string userName = string.IsNullOrWhiteSpace(userEntry.Text) ? "admin" : userEntry.Text.Trim();
                string password = passEntry.Text ?? string.Empty;
                // A blank name becomes "Камера " followed by the host.
                string name = string.IsNullOrWhiteSpace(nameEntry.Text) ? $"Камера {host}" : nameEntry.Text.Trim();

                errorLabel.Text = string.Empty;
                // Disabled during the check so the form cannot be submitted twice. It is
                // re-enabled only in the error path, because a successful save closes the sheet.
                save.IsEnabled = false;
                save.Text = "Проверяем камеру...";

                var result = await CameraStore.VerifyAsync(
                    host, channel, userName, password, selectedBrand, VerifyPerBrand);

                string brand;
                CameraStatus status;
                string text;
                (brand, status, text) = result.Outcome switch
                {
                    VerifyOutcome.Connected => (
                        result.Brand,
                        CameraStatus.Online,
                        editing == null
                            ? $"Камера подключена ({CameraStore.BrandTitle(result.Brand)}): {name}."
                            : $"Камера обновлена и подключена ({CameraStore.BrandTitle(result.Brand)}): {name}."),
                    VerifyOutcome.WrongPassword => (
                        selectedBrand,
                        CameraStatus.Offline,
                        "Неверный логин или пароль камеры — сохранено, исправьте пароль."),
                    _ => (
                        selectedBrand,
                        CameraStatus.Unverified,
                        $"Камера не отвечает по адресу {host} — сохранена без проверки."),
                };

                // New cameras get a fresh Guid. An edit uses a copy of the edited record, so its
                // Id is kept and Update can find it.
                if (editing == null)
                {
                    cameras.Add(new PharmacyCamera(
                        Guid.NewGuid(),
                        name,
                        host,
                        rtspPort,
                        brand,
                        channel,
                        userName,
                        password,
                        status));
                }
                else
                {
                    cameras.Update(editing with
                    {
                        Name = name,
                        Host = host,
                        RtspPort = rtspPort,
                        Brand = brand,
                        Channel = channel,
                        UserName = userName,
                        Password = password,
                        Status = status
                    });
                }

                // The list is refreshed before the sheet is completed, so the new status badge is
                // already showing when the form closes.
                RefreshList();
                SetStatus(text);
                completion.TrySetResult(true);
            }
            catch (Exception error)
            {
                // The error stays inside the sheet, and the button is restored for a retry. The
                // sheet stays open because completion is not set.
                errorLabel.Text = "Не удалось сохранить: " + Formats.Friendly(error);
                save.IsEnabled = true;
                save.Text = "Проверить и сохранить";
            }
        }
    }

    private void SetStatus(string message)
    {
        // There is one status line; each message replaces the previous one.
        statusLabel.Text = message;
    }
}
