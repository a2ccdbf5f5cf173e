/*
 * Sizes a WinUI window for the monitor's DPI and restores the placement the user left it in. Apply
 * converts logical sizes to physical pixels and sets the minimum size. It then either restores a
 * saved placement clamped into the current work area or picks a centered default. Finally it hooks
 * Closing so that Save writes the placement to a per-appKey JSON file, which Load reads on the
 * next run. Each step swallows its exceptions, so a failure skips the remaining work and never
 * reaches the caller.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace Ixroto.Erp.WinUI;

/// <summary>
/// Размер окна под масштаб Windows (150% — 4K и ноутбук на Dell) и запоминание
/// размера/позиции: при повторном запуске окно встаёт туда же, куда его подвинул
/// пользователь, — он вернулся на последнюю задачу без лишних движений.
/// </summary>
internal static class IxrotoWindowSizing
{
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);

    public static void Apply(
        Window window,
        string appKey,
        double logicalWidth,
        double logicalHeight,
        double logicalMinWidth = 0,
        double logicalMinHeight = 0)
    {
        // Window placement is best effort: any failure below is swallowed by the empty catch, and
        // the window keeps whatever bounds it already has.
        try
        {
            var hwnd = WindowNative.GetWindowHandle(window);
            var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd);
            var appWindow = AppWindow.GetFromWindowId(windowId);
            var work = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Nearest).WorkArea;

            var dpi = GetDpiForWindow(hwnd);
            // 96 DPI is 100% scaling, so 144 DPI gives 1.5 and a logical 1200 becomes 1800 px; a
            // result of 0 from the API falls back to 1.0.
            var scale = dpi <= 0 ? 1.0 : dpi / 96.0;

            // Пользователь должен иметь возможность растянуть окно — иначе на
            // широком мониторе интерфейс навсегда останется узкой колонкой.
            if (appWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.IsResizable = true;
                presenter.IsMaximizable = true;
                if (logicalMinWidth > 0)
                    presenter.PreferredMinimumWidth = (int)(logicalMinWidth * scale);
                if (logicalMinHeight > 0)
                    presenter.PreferredMinimumHeight = (int)(logicalMinHeight * scale);
            }

            var saved = Load(appKey);
            // A saved width or height of 200 px or less is not restored, and the default sizing
            // branch runs instead.
            if (saved is not null && saved.Width > 200 && saved.Height > 200)
            {
                // The size is capped to the work area first, so the clamp bounds below are valid;
                // Math.Max keeps the upper bound from dropping under work.X, since Math.Clamp
                // throws when min exceeds max.
                var w = Math.Min(saved.Width, work.Width);
                var h = Math.Min(saved.Height, work.Height);
                // Example: on a 1920-wide work area at X 0, a saved X of 2500 with width 1000
                // clamps to 920, pulling the window back fully on screen.
                var x = Math.Clamp(saved.X, work.X, Math.Max(work.X, work.X + work.Width - w));
                var y = Math.Clamp(saved.Y, work.Y, Math.Max(work.Y, work.Y + work.Height - h));
                // Bounds are set before Maximize, so the saved normal size is in place before the
                // window is maximized.
                appWindow.MoveAndResize(new(x, y, w, h));
                if (saved.Maximized && appWindow.Presenter is OverlappedPresenter maximized)
                    maximized.Maximize();
            }
            else
            {
                // The default size is the scaled size capped at 85% of the work area and raised to
                // at least 60%. Example: 1200x800 logical at 1.5 on a 2560x1400 area gives
                // 1800x1190.
                var width = (int)Math.Min(logicalWidth * scale, work.Width * 0.85);
                var height = (int)Math.Min(logicalHeight * scale, work.Height * 0.85);
                width = Math.Max(width, (int)(work.Width * 0.6));
                height = Math.Max(height, (int)(work.Height * 0.6));
                // Because width and height are at most 85% of the work area, the offsets are
                // positive and the window is centered; Math.Max(0, ...) keeps them non-negative.
                var x = work.X + Math.Max(0, (work.Width - width) / 2);
                var y = work.Y + Math.Max(0, (work.Height - height) / 2);
                appWindow.MoveAndResize(new(x, y, width, height));
            }

            // Every call to Apply adds another handler; each one writes the same file on close.
            appWindow.Closing += (sender, _) => Save(appKey, sender);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Creates the IXROTO folder on every call, so even Load ensures it exists.
    /// </summary>
    private static string PlacementPath(string appKey)
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXROTO");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, $"window-{appKey}.json");
    }

    /// <summary>
    /// A missing file, a read failure, or invalid JSON all give null, which sends Apply to default
    /// sizing.
    /// </summary>
    private static SavedPlacement? Load(string appKey)
    {
        try
        {
            var path = PlacementPath(appKey);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<SavedPlacement>(File.ReadAllText(path))
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static void Save(string appKey, AppWindow appWindow)
    {
        try
        {
            var maximized = appWindow.Presenter is OverlappedPresenter p
                && p.State == OverlappedPresenterState.Maximized;
            var placement = new SavedPlacement(
                appWindow.Position.X,
                appWindow.Position.Y,
                appWindow.Size.Width,
                appWindow.Size.Height,
                maximized);
            // Overwrites the previous placement for this appKey.
            File.WriteAllText(PlacementPath(appKey), JsonSerializer.Serialize(placement));
        }
        catch
        {
        }
    }

    /// <summary>
    /// The property names are the JSON keys. A renamed property reads back as 0, which fails the
    /// 200 px check and falls back to default sizing.
    /// </summary>
    private sealed record SavedPlacement(int X, int Y, int Width, int Height, bool Maximized);
}
