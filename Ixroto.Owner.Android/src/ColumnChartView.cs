/*
 * Renders a bar chart on a GraphicsView by passing all drawing to a private drawable. SetData
 * stores the columns, an optional overlay series and an optional caption on that drawable, then
 * calls Invalidate so Draw runs again with the new data. Draw scales bars and overlay against one
 * shared maximum. It paints a baseline, the bars and their labels, the overlay polyline and the
 * caption. It falls back to a centered message when there is nothing positive to show.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Ixroto.Owner.Android;

/// <summary>Точка столбчатой диаграммы: подпись и значение.</summary>
public readonly record struct ColumnPoint(string Label, double Value);

/// <summary>
/// Столбчатая диаграмма (нативный GraphicsView без внешних чарт-библиотек):
/// акцентные столбцы и опциональный штриховой оверлей (прошлый период).
/// Значения подписей рисуются под столбцами; пустое состояние — по центру.
/// </summary>
public sealed class ColumnChartView : GraphicsView
{
    /// <summary>
    /// The only state the view holds: SetData writes it and Draw reads it on each redraw.
    /// </summary>
    private readonly ColumnDrawable drawable = new();

    /// <summary>
    /// Only the height is fixed here; the width comes from the surrounding layout.
    /// </summary>
    public ColumnChartView(double height = 170)
    {
        Drawable = drawable;
        HeightRequest = height;
        BackgroundColor = Colors.Transparent;
    }

    /// <summary>
    /// Overlay values line up with columns by index. Overlay values past the column count are not
    /// drawn, but they still raise the shared maximum in Draw.
    /// </summary>
    public void SetData(IReadOnlyList<ColumnPoint> columns,
                        IReadOnlyList<double>? overlay = null,
                        string? maxText = null)
    {
        drawable.Columns = columns;
        drawable.Overlay = overlay;
        drawable.MaxText = maxText;
        Invalidate();
    }

    private sealed class ColumnDrawable : IDrawable
    {
        public IReadOnlyList<ColumnPoint> Columns { get; set; } = Array.Empty<ColumnPoint>();
        public IReadOnlyList<double>? Overlay { get; set; }
        public string? MaxText { get; set; }

        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            // Paired with RestoreState on both return paths so font and stroke changes made here
            // do not leak into later drawing.
            canvas.SaveState();
            canvas.Antialias = true;
            canvas.FontColor = Theme.TextSecondary;
            canvas.FontSize = 13;

            var hasOverlay = Overlay is { Count: > 0 } && Overlay.Any(v => v > 0);
            // The empty message appears when there are no columns, or when no column is positive
            // and the overlay has no positive value. For example, columns all 0 with overlay [0,
            // 5] still draw the chart.
            if (Columns.Count == 0 || (Columns.All(c => c.Value <= 0) && !hasOverlay))
            {
                canvas.DrawString("Нет данных за период", dirtyRect.X, dirtyRect.Y,
                    dirtyRect.Width, dirtyRect.Height,
                    HorizontalAlignment.Center, VerticalAlignment.Center);
                canvas.RestoreState();
                return;
            }

            // Нижняя полоса: доступные подписи под столбцами.
            var area = new RectF(
                dirtyRect.X + 2, dirtyRect.Y + 20,
                Math.Max(dirtyRect.Width - 4, 1),
                Math.Max(dirtyRect.Height - 20 - 20, 1));

            // Bars and overlay share this maximum so they are drawn on one scale. The fallback to
            // 1 keeps the divisions below from dividing by zero.
            var max = (float)Columns.Max(c => c.Value);
            if (Overlay is { Count: > 0 })
                max = Math.Max(max, (float)Overlay.Max());
            if (max <= 0)
                max = 1;

            // Each column gets an equal slot, and its bar fills 62% of the slot but is never under
            // 2 units. For example, a width of 300 with 10 columns gives a step of 30 and a bar of
            // 18.6.
            var step = area.Width / Columns.Count;
            var barW = Math.Max(step * 0.62f, 2f);

            // Базовая линия.
            canvas.StrokeColor = Theme.BorderSoft;
            canvas.StrokeSize = 1;
            canvas.DrawLine(area.Left, area.Bottom, area.Right, area.Bottom);

            // Акцентные столбцы.
            for (var i = 0; i < Columns.Count; i++)
            {
                var (label, value) = Columns[i];
                var cx = area.Left + step * i + step / 2;
                // The height is proportional to value/max. For example, max 200, area height 130
                // and value 50 give 32.5. Positive values under 3 are raised to 3 so they stay
                // visible; zero or negative values give no bar.
                var h = (float)value / max * area.Height;
                if (value > 0 && h < 3)
                    h = 3;
                if (h > 0)
                {
                    canvas.FillColor = Theme.Primary;
                    // The corner radius is capped at half the bar width so narrow bars stay well
                    // formed.
                    canvas.FillRoundedRectangle(cx - barW / 2, area.Bottom - h, barW, h,
                        Math.Min(4, barW / 2));
                }

                if (!string.IsNullOrEmpty(label))
                {
                    canvas.FontColor = Theme.TextSecondary;
                    canvas.FontSize = 10;
                    // The label box spans three slots centered on the bar, so long labels may
                    // spread over their neighbours.
                    canvas.DrawString(label, cx - step * 1.5f, area.Bottom + 4,
                        step * 3, 14, HorizontalAlignment.Center, VerticalAlignment.Top);
                }
            }

            // Штриховой оверлей: прошлый период.
            if (Overlay is { Count: > 1 })
            {
                // The overlay needs at least two values to form a line. Its points sit on the same
                // slot centers as the bars.
                var path = new PathF();
                var count = Math.Min(Overlay.Count, Columns.Count);
                for (var i = 0; i < count; i++)
                {
                    var cx = area.Left + step * i + step / 2;
                    var y = area.Bottom - (float)Overlay[i] / max * area.Height;
                    if (i == 0)
                        path.MoveTo(cx, y);
                    else
                        path.LineTo(cx, y);
                }

                canvas.StrokeColor = Theme.AccentSky;
                canvas.StrokeSize = 2.5f;
                canvas.StrokeLineCap = LineCap.Round;
                canvas.StrokeLineJoin = LineJoin.Round;
                canvas.DrawPath(path);
            }

            // Максимум-подпись в верхней части.
            if (!string.IsNullOrEmpty(MaxText))
            {
                // The size is set again because the label loop left it at 10.
                canvas.FontColor = Theme.TextSecondary;
                canvas.FontSize = 13;
                // The caption sits in the band above the chart area, which is reserved by the
                // 20-unit top offset.
                canvas.DrawString("макс " + MaxText, area.Left, dirtyRect.Y, area.Width, 16,
                    HorizontalAlignment.Left, VerticalAlignment.Center);
            }

            // Restores the state saved at the start of Draw.
            canvas.RestoreState();
        }
    }
}
