/*
 * Builds one list row as a single-row Grid whose columns are added left to right by the local
 * AddColumn helper, one column per slot that was actually supplied. The many alias parameters are
 * first folded into a few canonical slots (leading, accessory, onTap, chevron, trailing), so the
 * order of those fallbacks decides which argument wins when several are given. The fixed column
 * order is accent stripe, leading view, the stretching title block, trailing text or view, status
 * chip, badge chip, accessory and chevron. A tap handler, when given, is attached to the grid, and
 * by default a one-unit divider is stacked under it.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Ixroto.Owner.Android;

/// <summary>
/// One tappable list line: leading chip or avatar, title with an optional subtitle, and on the
/// right a trailing text or view, an accessory view and an optional chevron.
/// </summary>
public sealed class ListRow : ContentView
{
    /// <summary>
    /// <paramref name="trailing"/> is either text (drawn in <paramref name="trailingColor"/>) or a
    /// view. <paramref name="accent"/> draws a coloured stripe before the row. The parameters after
    /// <paramref name="leading"/> are the same slots under the names other screens use for them.
    /// </summary>
    public ListRow(string title, string? subtitle = null, Color? accent = null, object? trailing = null,
        Color? trailingColor = null, View? accessory = null, bool chevron = false, Action? onTap = null,
        View? leading = null,
        bool showChevron = false, bool showsChevron = false,
        Action? action = null, Action? onClick = null, Action? tapped = null,
        View? leadingIcon = null, View? icon = null, View? avatar = null, View? tile = null, View? leadingView = null, View? visual = null,
        View? badge = null, View? trailingBadge = null, View? trailingContent = null,
        string? trailingPrimary = null, bool trailingBold = false,
        string? statusText = null, Color? statusColor = null, Color? statusSoftColor = null,
        string? badgeText = null, Color? badgeColor = null, Color? badgeBackground = null,
        bool underline = true)
    {
        // Runs only when leading itself is null: the first non-null alias in this order wins, so
        // passing both icon and avatar shows the icon.
        leading ??= leadingIcon ?? icon ?? avatar ?? tile ?? leadingView ?? visual;
        accessory ??= badge ?? trailingBadge ?? trailingContent;
        // An explicit onTap wins over every alias; if onTap is null and both action and tapped are
        // given, only action is used.
        onTap ??= action ?? onClick ?? tapped;
        chevron = chevron || showChevron || showsChevron;
        // trailingPrimary fills trailing only when trailing was null, but it still sets
        // trailingColor to Primary when that was null. So a row given both trailing and
        // trailingPrimary keeps the trailing content, and a trailing string is then drawn in
        // Primary and bold.
        if (trailingPrimary is not null)
        {
            trailing ??= trailingPrimary;
            trailingColor ??= Theme.Primary;
        }

        var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 10) };
        var column = 0;
        // Each call appends exactly one column of the given width and puts the view in the next
        // index. The call order below is therefore the on-screen order, and the column count
        // equals the number of views added.
        void AddColumn(View view, GridLength width)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(width));
            view.VerticalOptions = LayoutOptions.Center;
            grid.Add(view, column++, 0);
        }

        if (accent is not null)
        {
            AddColumn(new BoxView { Color = accent, WidthRequest = 4, HeightRequest = 36, CornerRadius = 2 }, GridLength.Auto);
        }
        if (leading is not null) AddColumn(leading, GridLength.Auto);

        var text = new VerticalStackLayout { Spacing = 2 };
        text.Children.Add(new Label
        {
            Text = title,
            FontSize = 15,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.TextPrimary,
            LineBreakMode = LineBreakMode.TailTruncation
        });
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            text.Children.Add(new Label
            {
                Text = subtitle,
                FontSize = 13,
                TextColor = Theme.TextSecondary,
                LineBreakMode = LineBreakMode.WordWrap
            });
        }
        // The title block is the only Star column, so it takes whatever width the Auto columns
        // leave; long titles are truncated instead of pushing the trailing columns off the row.
        AddColumn(text, GridLength.Star);

        // A View is placed as it is, and a non-blank string becomes a label. Any other type, or a
        // null, empty or whitespace string, adds no column at all.
        switch (trailing)
        {
            case View view:
                AddColumn(view, GridLength.Auto);
                break;
            case string value when !string.IsNullOrWhiteSpace(value):
                // Bold when trailingBold is set or any trailingColor is present, including the
                // Primary colour filled in from trailingPrimary.
                AddColumn(new Label
                {
                    Text = value,
                    FontSize = 15,
                    FontAttributes = trailingBold || trailingColor is not null ? FontAttributes.Bold : FontAttributes.None,
                    TextColor = trailingColor ?? Theme.TextPrimary,
                    HorizontalTextAlignment = TextAlignment.End
                }, GridLength.Auto);
                break;
        }

        // The status chip comes before the badge chip when both texts are non-blank. A missing
        // colour falls back to secondary text on the field colour.
        if (!string.IsNullOrWhiteSpace(statusText))
            AddColumn(Badge.Custom(statusText, statusColor ?? Theme.TextSecondary, statusSoftColor ?? Theme.Field), GridLength.Auto);
        if (!string.IsNullOrWhiteSpace(badgeText))
            AddColumn(Badge.Custom(badgeText, badgeColor ?? Theme.TextSecondary, badgeBackground ?? Theme.Field), GridLength.Auto);
        if (accessory is not null) AddColumn(accessory, GridLength.Auto);
        // Added last, so the chevron is always the rightmost column.
        if (chevron) AddColumn(new Icon("\uE5CC", 22, Theme.TextPlaceholder), GridLength.Auto);

        if (onTap is not null)
        {
            // The recognizer sits on the grid, not on the outer stack, so the divider line under
            // the row does not react to taps.
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) => onTap();
            grid.GestureRecognizers.Add(tap);
        }

        // With underline false the grid is the whole content and no divider is drawn.
        if (!underline)
        {
            Content = grid;
            return;
        }
        var stack = new VerticalStackLayout { Spacing = 0 };
        stack.Children.Add(grid);
        stack.Children.Add(new BoxView { HeightRequest = 1, Color = Theme.BorderSoft });
        Content = stack;
    }
}
