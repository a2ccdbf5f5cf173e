/*
 * Builds a centered vertical stack holding a round icon chip, a wrapped message and, optionally,
 * an action button. Colors passed as null fall back to theme colors.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Ixroto.Owner.Android;

/// <summary>
/// Нативное пустое состояние: чип-глиф, текст и опциональная кнопка-призыв.
/// </summary>
public sealed class EmptyStateView : ContentView
{
    public EmptyStateView(string glyph, string message,
        string? actionText = null, Action? onAction = null,
        Color? accentStrong = null, Color? accentSoft = null)
    {
        var content = new VerticalStackLayout
        {
            Spacing = 10,
            Padding = new Thickness(12, 18),
            HorizontalOptions = LayoutOptions.Center
        };

        // The chip is larger than the default IconChip: 56 across with a 28 icon.
        content.Children.Add(new IconChip(
            glyph,
            accentStrong ?? Theme.TextSecondary,
            accentSoft ?? Theme.Field,
            size: 56,
            iconSize: 28));

        content.Children.Add(new Label
        {
            Text = message,
            TextColor = Theme.TextSecondary,
            FontSize = 13,
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.WordWrap
        });

        // The button is added only when the text is not blank and a callback is given. If either
        // is missing, no button is shown.
        if (!string.IsNullOrWhiteSpace(actionText) && onAction is not null)
        {
            var button = UI.SoftButton(actionText);
            button.HorizontalOptions = LayoutOptions.Center;
            // Each click invokes the captured callback.
            button.Clicked += (_, _) => onAction();
            content.Children.Add(button);
        }

        Content = content;
    }
}
