/*
 * Shows a full-screen camera page that reads codes with ZXing.Net.MAUI and hands each accepted
 * value to a caller callback. The static entry points request camera permission, optionally wrap
 * the callback with ScannedCode.Parse, and push the page modally. The detector event decides
 * acceptance under gateLock, using a two-read stability check for linear codes and a shared
 * cooldown for all codes, then moves to the main thread for feedback. Single-shot modes set
 * closing, pop the page and only then call the callback. Continuous mode keeps the camera running
 * and counts acceptances on the Done button.
 */
using Ixroto.Domain;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;

namespace Ixroto.Owner.Android.Pages.Pos;

/// <summary>
/// Полноэкранный сканер кодов камерой (ZXing.Net.MAUI).
/// Линейные коды принимаются после двух одинаковых чтений подряд, 2D-коды — с первого
/// чтения; между принятыми чтениями держится пауза.
///
/// Режимы:
///  * continuous — коды сканируются подряд; сканер закрывается кнопкой «Готово»;
///  * qrMode — одиночный ввод QR-кода.
/// </summary>
public sealed class ScannerPage : ContentPage
{
    /// <summary>
    /// Two identical linear reads count as consistent only when they are at most 900 ms apart:
    /// reads at 0 and 400 ms pass, while reads at 0 and 1000 ms restart the count.
    /// </summary>
    const int ConsistencyWindowMs = 900;
    /// <summary>
    /// After any accepted read, both acceptance paths refuse every read for 1500 ms, so a code left
    /// in the frame is not taken twice in a row.
    /// </summary>
    const int CooldownMs = 1500;

    /// <summary>
    /// From the public entry points this is either the caller's callback or a wrapper that parses
    /// the raw value first.
    /// </summary>
    readonly Action<string> onBarcode;            // сырое значение кода
    readonly bool qrMode;
    readonly bool continuous;
    readonly double windowHeight;                 // высота ВНУТРЕННЕЙ рамки: 230 штрих, 280 QR
    readonly string idleHint;
    readonly CameraBarcodeReaderView scannerView;
    readonly Border scanWindow;
    readonly BoxView laser;
    readonly Label hintLabel;
    readonly Button doneButton;
    /// <summary>
    /// Guards lastValue, sameCount, lastSeenAt, cooldownUntil and gtinFormat, which the detector
    /// callback reads and writes on the detector thread.
    /// </summary>
    readonly object gateLock = new();             // защита устойчивости/паузы (поток детектора)

    /// <summary>
    /// Value and time of the linear read awaiting confirmation. They are reset to null and zero
    /// after an acceptance or a failed check digit, so the next read starts a fresh count.
    /// </summary>
    string? lastValue;
    int sameCount;
    long lastSeenAt;
    long cooldownUntil;
    /// <summary>
    /// True when the current linear read is EAN-8, EAN-13 or UPC-A, whose value carries a GTIN
    /// check digit. Read and written only under gateLock.
    /// </summary>
    bool gtinFormat;
    /// <summary>
    /// Set by CloseAsync or AcceptSingleShotAsync and never cleared. It stops detection handling,
    /// the laser repeat, hint restoring and any restart in OnAppearing.
    /// </summary>
    bool closing;
    int acceptedCount;
    /// <summary>
    /// Incremented by each FlashHint call; a pending restore compares against it and gives up if a
    /// newer flash has happened.
    /// </summary>
    int hintRevision;

    public ScannerPage(Action<string> onBarcode, bool qrMode = false, bool continuous = false)
    {
        this.onBarcode = onBarcode;
        this.qrMode = qrMode;
        this.continuous = continuous && !qrMode;      // QR — всегда одиночный ввод
        windowHeight = qrMode ? 280 : 230;
        idleHint = qrMode ? "Наведите на QR-код на экране ПК"
            : "Наведите на код · мелкий QR — поднесите ближе";

        Title = qrMode ? "Сканер QR" : "Сканер кода";
        BackgroundColor = Colors.Black;
        NavigationPage.SetHasNavigationBar(this, false);

        // TryHarder and TryInverted are on in single-shot modes and off in continuous mode.
        scannerView = new CameraBarcodeReaderView
        {
            IsDetecting = true,
            Options = new BarcodeReaderOptions
            {
                Formats = qrMode
                    ? BarcodeFormat.QrCode
                    : BarcodeFormats.OneDimensional | BarcodeFormat.QrCode | BarcodeFormat.DataMatrix,
                AutoRotate = true,                    // коды в любой ориентации
                TryHarder = !this.continuous,
                TryInverted = !this.continuous,
                Multiple = false,
            },
        };
        // The handler takes gateLock and marshals to the main thread, because this event arrives
        // on the detector thread.
        scannerView.BarcodesDetected += OnBarcodesDetected;

        var laserBar = new BoxView { Color = Theme.Danger, HeightRequest = 2, CornerRadius = 1, Margin = new Thickness(18, 0),
            VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.Fill };
        laser = laserBar;

        scanWindow = new Border
        {
            Stroke = new SolidColorBrush(Theme.PrimaryAccent),
            StrokeThickness = 3,
            StrokeShape = new RoundRectangle { CornerRadius = 20 },
            BackgroundColor = Colors.Transparent,
            Content = new Grid { Children = { laser } },
        };

        // The rows (free space, window height, free space) and the columns (28, star, 28) frame
        // the scan window with four translucent panels. Add takes the column first and then the
        // row, so the first two panels span the whole top and bottom rows and the next two fill
        // the sides of the middle row.
        var dim = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(windowHeight), new RowDefinition(GridLength.Star) },
            ColumnDefinitions = { new ColumnDefinition(28), new ColumnDefinition(GridLength.Star), new ColumnDefinition(28) },
        };
        dim.Add(DimPanel(), 0, 0); dim.SetColumnSpan(dim.Children[^1], 3);
        dim.Add(DimPanel(), 0, 2); dim.SetColumnSpan(dim.Children[^1], 3);
        dim.Add(DimPanel(), 0, 1);
        dim.Add(DimPanel(), 2, 1);
        dim.Add(scanWindow, 1, 1);

        // верхняя панель: фонарик + закрыть
        var torchButton = UI.IconButton("\uF00B", Colors.White, Colors.White.WithAlpha(0.18f), 44, 22);
        // Toggles the torch, then sets the button icon and background to match its new state.
        torchButton.Clicked += (_, _) =>
        {
            scannerView.IsTorchOn = !scannerView.IsTorchOn;
            torchButton.Text = scannerView.IsTorchOn ? "\uF00A" : "\uF00B";
            torchButton.BackgroundColor = scannerView.IsTorchOn ? Theme.Primary : Colors.White.WithAlpha(0.18f);
        };
        var closeButton = UI.IconButton("\uE5CD", Colors.White, Colors.White.WithAlpha(0.18f), 44, 22);
        closeButton.Clicked += async (_, _) =>
        {
            try { await CloseAsync(); } catch { /* игнор */ }
        };

        var topBar = new Grid
        {
            Padding = new Thickness(16, 14, 16, 0),
            ColumnSpacing = 8,
            VerticalOptions = LayoutOptions.Start,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
        };
        topBar.Add(new Label
        {
            Text = Title, TextColor = Colors.White, FontSize = 20, FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.TailTruncation,
        }, 0, 0);
        topBar.Add(torchButton, 1, 0);
        topBar.Add(closeButton, 2, 0);

        hintLabel = new Label
        {
            Text = idleHint,
            TextColor = Colors.White, FontSize = 16, FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.TailTruncation,
        };

        doneButton = UI.PrimaryButton("Готово (0)");
        doneButton.Clicked += async (_, _) =>
        {
            try { await CloseAsync(); } catch { /* игнор */ }
        };

        var bottom = new VerticalStackLayout
        {
            Spacing = 14, Padding = new Thickness(24, 0, 24, 28),
            VerticalOptions = LayoutOptions.End,
            Children = { hintLabel },
        };
        // The Done button appears only in continuous mode; single-shot modes close on their own
        // after a read.
        if (this.continuous) bottom.Children.Add(doneButton);

        var content = new Grid();
        content.Add(scannerView);
        content.Add(dim);
        content.Add(topBar);
        content.Add(bottom);
        Content = content;
    }

    /// <summary>
    /// Сканирование с разбором кода: отдаётся штрихкод товара; если код несёт только
    /// дополнительные данные без штрихкода — пустая строка, иначе — сырое значение.
    /// В режиме QR значение отдаётся как есть.
    /// </summary>
    public static Task ShowAsync(Page host, Action<string> onBarcode, bool qrMode = false,
        bool continuous = false)
    {
        // QR mode passes the value through unchanged. Otherwise the Parse result decides: the
        // product barcode if there is one, an empty string when the code carries only extra data,
        // or else the raw text.
        Action<string> onRaw = qrMode ? onBarcode : raw =>
        {
            var parsed = ScannedCode.Parse(raw);
            onBarcode(parsed.Barcode ?? (parsed.HasExtras ? string.Empty : raw));
        };
        return PushAsync(host, onRaw, qrMode, continuous);
    }

    /// <summary>Одиночное сканирование: код возвращается разобранным в <see cref="ScannedProduct"/>.</summary>
    public static Task ShowForProductAsync(Page host, Action<ScannedProduct> onParsed) =>
        PushAsync(host, raw => onParsed(ScannedCode.Parse(raw)), qrMode: false, continuous: false);

    static async Task PushAsync(Page host, Action<string> onRaw, bool qrMode, bool continuous)
    {
        // Without camera permission an alert is shown and the page is never pushed, so the
        // callback is never called.
        if (await Permissions.RequestAsync<Permissions.Camera>() != PermissionStatus.Granted)
        {
            await host.DisplayAlert("Камера", "Нет разрешения на камеру. Введите код вручную.", "OK");
            return;
        }
        await host.Navigation.PushModalAsync(new ScannerPage(onRaw, qrMode, continuous));
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // After a single-shot acceptance or a close, detection and the laser stay off even if the
        // page appears again.
        if (closing) return;
        scannerView.IsDetecting = true;
        StartLaser();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Detection and the laser stop whenever the page is hidden; OnAppearing restarts them.
        scannerView.IsDetecting = false;
        this.AbortAnimation("scanLaser");
    }

    static BoxView DimPanel() => new() { Color = Colors.Black.WithAlpha(0.55f) };

    void StartLaser()
    {
        this.AbortAnimation("scanLaser");
        // The laser moves between 6 and windowHeight − 14 (216 for the 230 barcode window, 266 for
        // the 280 QR window): down in the first half and up in the second half of a 2200 ms loop.
        // Aborting first stops a repeated OnAppearing from stacking two loops.
        var travel = windowHeight - 14;
        var down = new Animation(v => laser.TranslationY = v, 6, travel, Easing.SinInOut);
        var up = new Animation(v => laser.TranslationY = v, travel, 6, Easing.SinInOut);
        var loop = new Animation { { 0, 0.5, down }, { 0.5, 1, up } };
        // The loop repeats until closing is set.
        loop.Commit(this, "scanLaser", 16, 2200, repeat: () => !closing);
    }

    void OnBarcodesDetected(object? sender, BarcodeDetectionEventArgs args)
    {
        // Multiple is off, so only the first result is used, and it is trimmed before the
        // emptiness check.
        var result = args.Results?.FirstOrDefault();
        var value = result?.Value?.Trim();
        if (string.IsNullOrWhiteSpace(value) || closing) return;

        if (qrMode)
        {
            // In QR mode every non-empty read is accepted at once with no gates. Reads queued
            // before the first one closes the page are dropped by the closing check in
            // AcceptSingleShotAsync.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                try { await AcceptSingleShotAsync(value, delayForFlash: false); } catch { /* игнор */ }
            });
            return;
        }

        // 2D-коды (QR, DataMatrix, Aztec, PDF417) принимаются с первого чтения, только с паузой;
        // линейные — после проверки устойчивости
        bool direct = result!.Format is BarcodeFormat.QrCode or BarcodeFormat.DataMatrix
            or BarcodeFormat.Aztec or BarcodeFormat.Pdf417;
        bool accepted;
        lock (gateLock)
        {
            // Recorded for each read so that TryPassGates applies the check-digit rule only to
            // EAN-8, EAN-13 and UPC-A.
            gtinFormat = result.Format is BarcodeFormat.Ean8 or BarcodeFormat.Ean13 or BarcodeFormat.UpcA;
            accepted = direct ? TryPassCooldown() : TryPassGates(value);
        }
        if (!accepted) return;

        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try { await OnAcceptedAsync(value); } catch { /* игнор */ }
        });
    }

    /// <summary>
    /// Returns true only on the second identical read within ConsistencyWindowMs, outside the
    /// cooldown and, for GTIN formats, with a valid check digit. Trace: "A" at 0 ms is stored with
    /// count 1 and fails; "A" at 400 ms raises the count to 2, sets cooldownUntil to 1900 and
    /// passes.
    /// </summary>
    bool TryPassGates(string value)
    {
        // вызывается под gateLock; время в тиках машины — монотонно, без сдвигов системных часов
        long now = Environment.TickCount64;
        if (now < cooldownUntil) return false;
        // A different value, or a gap longer than the window, restarts the count at this read.
        if (!string.Equals(value, lastValue, StringComparison.Ordinal) || now - lastSeenAt > ConsistencyWindowMs)
        {
            lastValue = value;
            sameCount = 1;
            lastSeenAt = now;
            return false;
        }
        sameCount++;
        lastSeenAt = now;
        if (sameCount < 2) return false;
        // GTIN-контрольная сумма: чтение с неверной контрольной цифрой отбрасывается
        if (gtinFormat && IsGtinCandidate(value) && !HasValidGtinCheckDigit(value))
        {
            // A bad check digit clears the pending value, so two more good reads are needed.
            lastValue = null;
            sameCount = 0;
            return false;
        }
        // Acceptance clears the pending value too, so after the cooldown the same code needs a
        // fresh pair of reads.
        cooldownUntil = now + CooldownMs;
        lastValue = null;
        sameCount = 0;
        return true;
    }

    /// <summary>
    /// Пауза между принятыми чтениями: код, остающийся в кадре, не принимается повторно подряд.
    /// </summary>
    bool TryPassCooldown()
    {
        // Called under gateLock. It shares cooldownUntil with TryPassGates, so a 2D acceptance
        // also blocks linear reads and the other way round. It also drops any half-confirmed
        // linear read.
        long now = Environment.TickCount64;
        if (now < cooldownUntil) return false;
        cooldownUntil = now + CooldownMs;
        lastValue = null;
        sameCount = 0;
        return true;
    }

    /// <summary>
    /// Accepts lengths 8, 12, 13 or 14 made only of ASCII digits. Any other value skips the
    /// check-digit test and is accepted on stability alone.
    /// </summary>
    static bool IsGtinCandidate(string value) =>
        value.Length is 8 or >= 12 and <= 14 && value.All(char.IsAsciiDigit);

    /// <summary>
    /// Example "12345670": from the digit before the check digit leftwards, 7·3 + 6·1 + 5·3 + 4·1 +
    /// 3·3 + 2·1 + 1·3 = 60, and (10 − 60 % 10) % 10 = 0 matches the final 0.
    /// </summary>
    static bool HasValidGtinCheckDigit(string value)
    {
        // вес 3-1-… справа налево; контрольная цифра (последняя) весом 1
        int sum = 0, weight = 3;
        for (int i = value.Length - 2; i >= 0; i--)
        {
            sum += (value[i] - '0') * weight;
            weight = weight == 3 ? 1 : 3;
        }
        return (10 - sum % 10) % 10 == value[^1] - '0';
    }

    async Task OnAcceptedAsync(string value)
    {
        if (closing) return;
        // A haptic failure on a device without vibration is swallowed, so it cannot stop the
        // acceptance.
        try { HapticFeedback.Default.Perform(HapticFeedbackType.Click); } catch { /* нет вибро */ }
        acceptedCount++;
        FlashHint(value);
        // Not awaited: the frame flash runs while the code below continues.
        _ = FlashWindowAsync();
        // In continuous mode the callback runs right away on the main thread and the page stays
        // open; otherwise the single-shot path closes the page first.
        if (continuous)
        {
            doneButton.Text = $"Готово ({acceptedCount})";
            onBarcode(value);
            // камера не останавливается: коды сканируются подряд
        }
        else await AcceptSingleShotAsync(value, delayForFlash: true);
    }

    /// <summary>Одиночный ввод: закрыть -> отдать распознанное значение.</summary>
    async Task AcceptSingleShotAsync(string value, bool delayForFlash)
    {
        // closing is set before any await, so a second queued acceptance or a later close tap
        // returns here and the value is delivered only once.
        if (closing) return;
        closing = true;
        scannerView.IsDetecting = false;
        // The 160 ms wait lets the 150 ms frame flash show before the page is popped.
        if (delayForFlash) await System.Threading.Tasks.Task.Delay(160);
        try { await Navigation.PopModalAsync(); } catch { /* страница уже закрыта */ }
        // The callback runs after the pop attempt, whether that attempt succeeded or failed.
        onBarcode(value);
    }

    /// <summary>Вспышка рамки «код принят» (~150 мс).</summary>
    async System.Threading.Tasks.Task FlashWindowAsync()
    {
        try
        {
            // Shows the success colours for 150 ms, then returns to the idle accent. Exceptions
            // raised after the page is gone are ignored.
            scanWindow.Stroke = new SolidColorBrush(Theme.Success);
            scanWindow.BackgroundColor = Theme.Success.WithAlpha(0.22f);
            await System.Threading.Tasks.Task.Delay(150);
            scanWindow.Stroke = new SolidColorBrush(Theme.PrimaryAccent);
            scanWindow.BackgroundColor = Colors.Transparent;
        }
        catch { /* страница закрыта */ }
    }

    /// <summary>Подсказка подтверждает принятый код и возвращается к инструкции через 1,2 с.</summary>
    void FlashHint(string value)
    {
        // Stamps this flash so that only its own restore may reset the hint.
        var revision = ++hintRevision;
        hintLabel.Text = value;
        hintLabel.TextColor = Theme.PrimaryAccent;
        _ = RestoreHintAsync(revision);
    }

    async System.Threading.Tasks.Task RestoreHintAsync(int revision)
    {
        try
        {
            await System.Threading.Tasks.Task.Delay(1200);
            // Only the latest flash restores the hint: with two codes accepted 0.8 s apart, the
            // hint resets 1.2 s after the second code, not after the first.
            if (revision != hintRevision || closing) return;
            hintLabel.Text = idleHint;
            hintLabel.TextColor = Colors.White;
        }
        catch { /* страница закрыта */ }
    }

    /// <summary>Закрыть сканер: останавливает детекцию и убирает страницу из стека модальных.</summary>
    async System.Threading.Tasks.Task CloseAsync()
    {
        // Shares the closing flag with the single-shot path, so a close or Done tap after an
        // acceptance does not pop the page a second time.
        if (closing) return;
        closing = true;
        scannerView.IsDetecting = false;
        try { await Navigation.PopModalAsync(); } catch { /* страница уже закрыта */ }
    }
}
