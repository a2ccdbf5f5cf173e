using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Ixroto.Owner.Android;

/// <summary>
/// A sheet sliding up over the page, shown as a modal page with a dimmed backdrop. It stays open
/// until its content completes the task source; tapping the backdrop or Back closes it with the
/// default result. One sheet is open at a time.
/// </summary>
public static class BottomSheet
{
    private static Action? dismissCurrent;

    public static async Task<T> ShowAsync<T>(Page host, string title, View content, TaskCompletionSource<T> completion)
    {
        TryDismissCurrent();
        void Dismiss() => completion.TrySetResult(default!);
        Action dismiss = Dismiss;
        dismissCurrent = dismiss;
        var sheet = new SheetPage(title, content, dismiss);
        try
        {
            await host.Navigation.PushModalAsync(sheet, false);
            return await completion.Task;
        }
        finally
        {
            if (dismissCurrent == dismiss) dismissCurrent = null;
            try
            {
                if (host.Navigation.ModalStack.Count > 0 && host.Navigation.ModalStack[^1] == sheet)
                    await host.Navigation.PopModalAsync(false);
                // Over a Shell, a modal push from a page in a modal NavigationPage lands on that NavigationPage's stack.
                else if (host.Navigation.NavigationStack.Count > 0 && host.Navigation.NavigationStack[^1] == sheet)
                    await host.Navigation.PopAsync(false);
            }
            catch { /* страница-хозяин уже ушла с экрана */ }
        }
    }

    /// <summary>Closes the open sheet, if any; true when there was one (Back is then handled).</summary>
    public static bool TryDismissCurrent()
    {
        var dismiss = dismissCurrent;
        if (dismiss is null) return false;
        dismissCurrent = null;
        dismiss();
        return true;
    }

    /// <summary>Forgets the open sheet when the window's root is replaced under it.</summary>
    public static void Reset() => TryDismissCurrent();

    private sealed class SheetPage : ContentPage
    {
        private readonly Action dismiss;

        public SheetPage(string title, View content, Action dismiss)
        {
            this.dismiss = dismiss;
            BackgroundColor = Colors.Black.WithAlpha(0.4f);
            NavigationPage.SetHasNavigationBar(this, false);

            var backdrop = new BoxView { Color = Colors.Transparent };
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) => dismiss();
            backdrop.GestureRecognizers.Add(tap);

            var close = UI.IconButton("\uE5CD", Theme.TextSecondary, Theme.Field, 36, 18);
            close.CornerRadius = 18;
            close.Clicked += (_, _) => dismiss();
            var head = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                ColumnSpacing = 8
            };
            var caption = UI.Title(title);
            caption.VerticalOptions = LayoutOptions.Center;
            head.Add(caption, 0, 0);
            head.Add(close, 1, 0);

            var card = new Border
            {
                BackgroundColor = Theme.Background,
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(24, 24, 0, 0) },
                Padding = new Thickness(18, 14, 18, 24),
                VerticalOptions = LayoutOptions.End,
                MaximumHeightRequest = 640,
                Content = new VerticalStackLayout
                {
                    Spacing = 12,
                    Children = { head, new ScrollView { Content = content } }
                }
            };

            var root = new Grid { RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) } };
            root.Add(backdrop, 0, 0);
            root.Add(card, 0, 1);
            Content = root;
        }

        protected override bool OnBackButtonPressed()
        {
            dismiss();
            return true;
        }
    }
}
