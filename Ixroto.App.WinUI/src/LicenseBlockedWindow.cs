/*
 * Builds a window that tells the user access is blocked. It stacks a fixed heading, the caller's
 * message and fixed purchase text, with a Close button. The window is returned without being
 * shown, so the caller must activate it.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Text;

namespace Ixroto.App.WinUI;

public static class LicenseBlockedWindow
{
    public static Window Create(string message, Action? openMainWindow = null)
    {
        var window = new Window { Title = "IXROTO License" };
        // MaxWidth caps the panel at 640, so the wrapped text lines stay short on wide windows.
        var root = new StackPanel { Spacing = 14, Padding = new Thickness(28), MaxWidth = 640 };
        root.Children.Add(new TextBlock { Text = "Доступ к IXROTO заблокирован", FontSize = 24, FontWeight = FontWeights.SemiBold });
        root.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.WrapWholeWords });
        root.Children.Add(new TextBlock { Text = "Для коммерческой версии откройте IXROTO Launcher. Можно начать 3 месяца trial или оплатить через Dushanbe City Bank: 000000000. После оплаты звоните: +000000000000.", TextWrapping = TextWrapping.WrapWholeWords });
        var close = new Button { Content = "Закрыть" };
        // The lambda captures the window variable, which is already assigned before any click can
        // run.
        close.Click += (_, _) => window.Close();
        root.Children.Add(close);
        window.Content = root;
        return window;
    }
}
