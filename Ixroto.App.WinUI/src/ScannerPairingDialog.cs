/*
 * Builds and shows a modal dialog for pairing a phone with the desktop scanner service. It renders
 * the bridge's pairing payload as a QR image and lists the access code and this PC's local
 * addresses. It also shows diagnostics that update while the dialog is open. ShowAsync creates the
 * text blocks, and three local functions rewrite them. UpdateLive repaints the listener and
 * phone-activity lines every second until the dialog closes. RefreshFirewallAsync and
 * RefreshLoopbackAsync run once when the dialog opens and again on each "check again" click, and
 * the firewall check also runs after the elevated rule-creation button.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;
using QRCoder;

namespace Ixroto.App.WinUI;

internal static class ScannerPairingDialog
{
    public static async Task ShowAsync(XamlRoot xamlRoot, DesktopScannerBridge bridge)
    {
        // The QR code uses error-correction level M and 10 pixels per module, and PngByteQRCode
        // returns it as encoded PNG bytes rather than as a bitmap object.
        var png = new PngByteQRCode(new QRCodeGenerator().CreateQrCode(bridge.PairingPayload, QRCodeGenerator.ECCLevel.M)).GetGraphic(10);
        var image = new BitmapImage();
        // BitmapImage.SetSourceAsync takes a random-access stream, not a byte array, so the PNG
        // bytes are copied into an in-memory stream first.
        using (var stream = new InMemoryRandomAccessStream())
        {
            using (var writer = new DataWriter(stream))
            {
                writer.WriteBytes(png);
                await writer.StoreAsync();
                await writer.FlushAsync();
                // Detaching is required because disposing a DataWriter also closes its underlying
                // stream, which the image still has to read below.
                writer.DetachStream();
            }

            // Writing leaves the position at the end of the data, so without rewinding the decoder
            // would see an empty stream.
            stream.Seek(0);
            await image.SetSourceAsync(stream);
        }

        var panel = new StackPanel { Spacing = 12 };
        // This warning is decided once when the dialog opens and is not removed afterwards, while
        // listenerText below is repainted every second.
        if (!bridge.IsListening)
        {
            panel.Children.Add(new TextBlock
            {
                Text = $"⚠ Порт {bridge.Port} занят — сервис сканера не запущен на этом ПК. " +
                       "Обычно это второй запущенный экземпляр IXROTO. Закройте лишнюю копию, " +
                       "перезапустите программу и нажмите «Проверить снова».",
                TextWrapping = TextWrapping.Wrap,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Colors.Firebrick)
            });
        }

        panel.Children.Add(new Image { Source = image, Width = 320, Height = 320, HorizontalAlignment = HorizontalAlignment.Center });
        panel.Children.Add(new TextBlock { Text = "Откройте IXROTO на телефоне → Настройки → Связь с ПК → Сканировать QR", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = $"Вручную на телефоне: код связи {bridge.Token}", TextWrapping = TextWrapping.Wrap, FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });

        // Phone connects to THIS PC - list every local IPv4 candidate. The first one
        // is the recommended address; others are alternatives in case the first fails.
        panel.Children.Add(new TextBlock
        {
            Text = $"Адреса этого ПК (порт {bridge.Port}):",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = new SolidColorBrush(Colors.Gray)
        });
        var ips = DesktopScannerBridge.LocalIpCandidates();
        // When no local IPv4 candidate is found, the bridge's own host is shown so the address
        // list always has at least one entry.
        if (ips.Count == 0) ips = new List<string> { bridge.Host };
        for (var index = 0; index < ips.Count; index++)
        {
            // The first candidate is marked as recommended and drawn larger and bold, and every
            // later one is grey with a fallback hint.
            var isRecommended = index == 0;
            panel.Children.Add(new TextBlock
            {
                Text = isRecommended
                    ? $"{ips[index]}:{bridge.Port} (рекомендуется)"
                    : $"{ips[index]}:{bridge.Port} — если не подключается, попробуйте этот адрес",
                TextWrapping = TextWrapping.Wrap,
                FontSize = isRecommended ? 13 : 12,
                FontWeight = isRecommended ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
                Foreground = isRecommended ? null : new SolidColorBrush(Colors.Gray),
                IsTextSelectionEnabled = true
            });
        }

        panel.Children.Add(new TextBlock
        {
            Text = "Если телефон в гостевой Wi-Fi или включена «изоляция клиентов» на роутере — " +
                   "подключение не пройдёт даже с правильным IP. Подключите телефон к той же " +
                   "(не гостевой) Wi-Fi сети.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Colors.DarkOrange)
        });

        // Shows whether the UDP discovery listener could bind, using the static discovery port, so
        // the user knows whether the phone can find the PC on its own.
        panel.Children.Add(new TextBlock
        {
            Text = bridge.DiscoveryEnabled
                ? $"Автопоиск в сети: включен (порт {DesktopScannerBridge.DiscoveryPort})"
                : $"Автопоиск в сети: недоступен (порт {DesktopScannerBridge.DiscoveryPort} занят) — телефон использует сохранённый адрес",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = new SolidColorBrush(Colors.Gray)
        });

        // Firewall status block. Updated after the initial diagnostics run.
        var firewallStatusText = new TextBlock
        {
            Text = "Проверка брандмауэра…",
            TextWrapping = TextWrapping.Wrap,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Colors.Gray)
        };
        // Stays collapsed until a firewall check reports at least one missing rule.
        var firewallDetailText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = new SolidColorBrush(Colors.Gray),
            Visibility = Visibility.Collapsed
        };

        // Hidden until RefreshFirewallAsync finds a missing rule, and hidden again once all three
        // rules are present.
        var elevatedButton = new Button
        {
            Content = "Разрешить в брандмауэре (нужны права администратора)",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Visibility = Visibility.Collapsed
        };
        // Uses the application's accent button style when the resource exists, otherwise the
        // button keeps the default style.
        if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("AccentButtonStyle", out var accentStyle) &&
            accentStyle is Microsoft.UI.Xaml.Style accent)
        {
            elevatedButton.Style = accent;
        }

        // Starts empty on purpose, because RefreshFirewallAsync fills in its hint only while the
        // text is empty and so never overwrites a result written by the elevated click.
        var elevatedCaption = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = new SolidColorBrush(Colors.Gray)
        };
        var retestButton = new Button
        {
            Content = "Проверить снова",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var loopbackText = new TextBlock
        {
            Text = "Проверка локального порта…",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = new SolidColorBrush(Colors.Gray)
        };
        var listenerText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
        };
        var activityText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = new SolidColorBrush(Colors.Gray)
        };

        // The button is disabled for the whole run so a second click cannot start another
        // elevation prompt. The elevated launch runs on a worker thread to keep the UI responsive
        // while it waits. The rules are then read again, so the caption reflects the actual
        // firewall state and not just whether the prompt was accepted.
        elevatedButton.Click += async (_, _) =>
        {
            elevatedButton.IsEnabled = false;
            elevatedCaption.Text = "Добавляем правила брандмауэра: подтвердите запрос администратора…";
            var launched = await Task.Run(FirewallHelper.TryCreateElevated);
            var diagnostics = await RefreshFirewallAsync();
            // Three outcomes: prompt accepted and all rules present, prompt accepted but some rule
            // still missing, or prompt not accepted.
            elevatedCaption.Text = launched
                ? diagnostics.AllOk
                    ? "Готово: подключение разрешено. Теперь нажмите «Проверить» на телефоне."
                    : "Правила добавлены не полностью. Попробуйте ещё раз или проверьте настройки брандмауэра вручную."
                : "Запрос администратора не был подтверждён. Попробуйте ещё раз.";
            elevatedButton.IsEnabled = true;
        };

        // Re-runs both checks one after the other with the button disabled, so overlapping clicks
        // cannot interleave their text updates.
        retestButton.Click += async (_, _) =>
        {
            retestButton.IsEnabled = false;
            await RefreshFirewallAsync();
            await RefreshLoopbackAsync();
            retestButton.IsEnabled = true;
        };

        // The order of these additions is the top-to-bottom order of the diagnostics in the
        // dialog.
        panel.Children.Add(listenerText);
        panel.Children.Add(activityText);
        panel.Children.Add(firewallStatusText);
        panel.Children.Add(firewallDetailText);
        panel.Children.Add(elevatedButton);
        panel.Children.Add(elevatedCaption);
        panel.Children.Add(retestButton);
        panel.Children.Add(loopbackText);

        // The QR code and diagnostics are hosted in a scroll viewer with a fixed MaxHeight
        // so the dialog buttons stay reachable and the diagnostic text is not clipped.
        var dialog = new ContentDialog
        {
            Title = "Подключение телефона",
            Content = new ScrollViewer
            {
                Content = panel,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 560
            },
            CloseButtonText = "Закрыть",
            XamlRoot = xamlRoot
        };

        // Initial diagnostics and once-per-second repaint of the listener/activity lines
        // so the user sees the live state of the local port.
        _ = RefreshFirewallAsync();
        // Both checks are started without awaiting so the dialog opens at once; their
        // continuations resume on the UI thread and update the text blocks while the dialog is
        // visible.
        _ = RefreshLoopbackAsync();
        // Painting once before the timer starts keeps the listener and activity lines from staying
        // empty for the first second.
        UpdateLive();

        var liveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        liveTimer.Tick += (_, _) => UpdateLive();
        liveTimer.Start();
        // Stopping the timer on close keeps it from repainting controls of a dialog that is no
        // longer shown.
        dialog.Closed += (_, _) => liveTimer.Stop();

        // Returns only after the user closes the dialog.
        await dialog.ShowAsync();

        // Reads the bridge's current state on each call; activity lines follow a fixed precedence
        // of authorized code, then any inbound TCP connection, then a discovery packet, then
        // nothing seen.
        void UpdateLive()
        {
            if (bridge.IsListening)
            {
                listenerText.Text = $"✓ Сервис запущен: TCP-порт {bridge.Port} открыт для телефона";
                listenerText.Foreground = new SolidColorBrush(Colors.Green);
            }
            else
            {
                // A missing StartError is shown as "port busy" text.
                listenerText.Text = $"✗ Сервис НЕ запущен (порт {bridge.Port}): {bridge.StartError ?? "порт занят"}";
                listenerText.Foreground = new SolidColorBrush(Colors.Firebrick);
            }

            // The pattern matches only when the nullable timestamp has a value and binds it for
            // FormatAge.
            if (bridge.LastAuthorizedAtUtc is { } authorized)
            {
                activityText.Text = "✓ Телефон подключён: код связи принят " + FormatAge(authorized) + ".";
                activityText.Foreground = new SolidColorBrush(Colors.Green);
            }
            else if (bridge.LastInboundAtUtc is { } inbound)
            {
                activityText.Text = "Телефон подключался " + FormatAge(inbound) + ", но код связи ещё не принят — на телефоне завершите проверку (или отсканируйте QR заново).";
                activityText.Foreground = new SolidColorBrush(Colors.DarkOrange);
            }
            else if (bridge.LastDiscoveryAtUtc is { } discovery)
            {
                activityText.Text = "Телефон искал ПК в сети " + FormatAge(discovery) +
                                    " (автопоиск получен), но TCP-подключения не было — обычно это брандмауэр: нажмите «Разрешить в брандмауэре» ниже.";
                activityText.Foreground = new SolidColorBrush(Colors.DarkOrange);
            }
            else
            {
                activityText.Text = "Сигналов с телефона пока не было. Отсканируйте QR на телефоне — эта строка обновится, как только телефон постучится.";
                activityText.Foreground = new SolidColorBrush(Colors.Gray);
            }
        }

        // All three rule lookups run on a worker thread, and the result is returned so the
        // elevated click can choose its caption from it.
        async Task<FirewallDiagnostics> RefreshFirewallAsync()
        {
            var diagnostics = await Task.Run(() => new FirewallDiagnostics(
                FirewallHelper.TcpRuleExists(),
                FirewallHelper.UdpRuleExists(),
                FirewallHelper.ProgramRuleExists()));

            if (diagnostics.AllOk)
            {
                firewallStatusText.Text = "✓ Брандмауэр настроен";
                firewallStatusText.Foreground = new SolidColorBrush(Colors.Green);
                firewallDetailText.Visibility = Visibility.Collapsed;
                elevatedButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                firewallStatusText.Text = "✗ Windows блокирует подключение";
                firewallStatusText.Foreground = new SolidColorBrush(Colors.Firebrick);
                var missingParts = new List<string>();
                if (!diagnostics.Tcp) missingParts.Add("TCP 51337 (обмен данными)");
                if (!diagnostics.Udp) missingParts.Add("UDP 51338 (автопоиск)");
                if (!diagnostics.Program) missingParts.Add("программного правила");
                // For example, with only the UDP rule missing this reads "Не настроено: UDP 51338
                // (автопоиск)."
                firewallDetailText.Text = "Не настроено: " + string.Join(", ", missingParts) + ".";
                firewallDetailText.Visibility = Visibility.Visible;
                elevatedButton.Visibility = Visibility.Visible;
                if (string.IsNullOrEmpty(elevatedCaption.Text))
                {
                    elevatedCaption.Text = "Нажмите кнопку выше и подтвердите запрос администратора, затем нажмите «Проверить» на телефоне.";
                }
            }

            return diagnostics;
        }

        async Task RefreshLoopbackAsync()
        {
            // Resets to the in-progress state so a re-test does not briefly show the previous
            // result.
            loopbackText.Text = "Проверка локального порта…";
            loopbackText.Foreground = new SolidColorBrush(Colors.Gray);
            var (ok, message) = await TestLoopbackAsync(bridge);
            loopbackText.Text = message;
            // A failed check is drawn grey rather than red, so only success gets a colour.
            loopbackText.Foreground = new SolidColorBrush(ok ? Colors.Green : Colors.Gray);
        }
    }

    /// <summary>
    /// WaitAsync caps the check at three seconds. A timeout, a refused connection and any other
    /// exception all give the same failure text.
    /// </summary>
    private static async Task<(bool Ok, string Text)> TestLoopbackAsync(DesktopScannerBridge bridge)
    {
        try
        {
            return await PingLoopbackAsync(bridge).WaitAsync(TimeSpan.FromSeconds(3));
        }
        catch
        {
            return (false, "Не удалось проверить локальный порт");
        }
    }

    private static async Task<(bool Ok, string Text)> PingLoopbackAsync(DesktopScannerBridge bridge)
    {
        using var client = new System.Net.Sockets.TcpClient();
        await client.ConnectAsync(System.Net.IPAddress.Loopback, bridge.Port);
        var body = "{\"token\":\"" + bridge.Token + "\"}";
        var bytes = System.Text.Encoding.UTF8.GetBytes(body);
        // Content-Length is the UTF-8 byte count of the body, and "Connection: close" asks the
        // server to end the connection after replying.
        var request = "POST /ping HTTP/1.1\r\nContent-Length: " + bytes.Length +
                      "\r\nConnection: close\r\n\r\n" + body;
        await using var stream = client.GetStream();
        await stream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(request));
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        // Only the status line is read; a line such as "HTTP/1.1 200 OK" contains " 200 " and
        // counts as success, while anything else or a closed stream counts as failure.
        var status = await reader.ReadLineAsync();
        return status is not null && status.Contains(" 200 ", StringComparison.Ordinal)
            ? (true, "Сервис слушает ✓")
            : (false, "Не удалось проверить локальный порт");
    }

    /// <summary>
    /// Negative ages, such as timestamps slightly in the future, are clamped to zero. Below 120
    /// seconds the age is shown in seconds, so 95 gives "95 с назад". From 120 seconds on it is
    /// shown in whole minutes, rounded down, so 150 gives "2 мин назад".
    /// </summary>
    internal static string FormatAge(DateTimeOffset at)
    {
        var seconds = (int)Math.Max(0, (DateTimeOffset.UtcNow - at).TotalSeconds);
        return seconds < 120 ? seconds + " с назад" : (seconds / 60) + " мин назад";
    }

    /// <summary>
    /// Holds one result per firewall rule; AllOk is true only when the TCP, UDP and program rules
    /// all exist.
    /// </summary>
    private readonly record struct FirewallDiagnostics(bool Tcp, bool Udp, bool Program)
    {
        public bool AllOk => Tcp && Udp && Program;
    }
}
