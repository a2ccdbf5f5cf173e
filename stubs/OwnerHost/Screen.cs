// Stands in for the phone's screen and the user's finger: finds the app's controls in a page's
// view tree, types into entries, presses buttons and taps tappable views, so the app's own
// handlers run as they would on a phone.
using System.Reflection;
using Ixroto.Owner.Android;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Ixroto.Stubs.OwnerHost;

public static class Screen
{
    /// <summary>Every element under <paramref name="root"/>, depth first.</summary>
    public static IEnumerable<Element> All(Element root)
    {
        foreach (var child in ((IVisualTreeElement)root).GetVisualChildren().OfType<Element>())
        {
            yield return child;
            foreach (var below in All(child)) yield return below;
        }
    }

    public static T Find<T>(Element root, Func<T, bool>? match = null) where T : Element =>
        All(root).OfType<T>().FirstOrDefault(e => match?.Invoke(e) ?? true)
        ?? throw new InvalidOperationException($"{root.GetType().Name} shows no {typeof(T).Name} like that.");

    public static Button Button(Element root, string text) => Find<Button>(root, b => b.Text == text);

    /// <summary>The entry whose placeholder starts with <paramref name="placeholder"/>.</summary>
    public static Entry Entry(Element root, string placeholder) =>
        Find<Entry>(root, e => e.Placeholder?.StartsWith(placeholder, StringComparison.Ordinal) == true);

    /// <summary>The texts of the labels and buttons shown, in order, without the icon glyphs.</summary>
    public static List<string> Texts(Element root) =>
        All(root).Select(e => e switch { Label l => l.Text, Button b => b.Text, _ => null })
            .OfType<string>().Where(t => !string.IsNullOrWhiteSpace(t) && !t.All(c => c is >= '\uE000' and <= '\uF8FF')).ToList();

    /// <summary>The dashboard tiles shown: caption and value of each.</summary>
    public static Dictionary<string, string> Tiles(Element root) =>
        All(root).OfType<MetricTile>().Select(Texts).ToDictionary(t => t[0], t => t[1]);

    /// <summary>Whether the element and every view around it are visible.</summary>
    public static bool IsShown(VisualElement element) =>
        element.IsVisible && (element.Parent is not VisualElement parent || IsShown(parent));

    public static void Click(Button button) => ((IButtonController)button).SendClicked();

    /// <summary>Taps the first view at or under <paramref name="view"/> that takes taps.</summary>
    public static void Tap(View view)
    {
        var target = new[] { (Element)view }.Concat(All(view)).OfType<View>()
            .First(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any());
        var tap = target.GestureRecognizers.OfType<TapGestureRecognizer>().First();
        // The platform's gesture handler calls this internal member when a finger taps the view.
        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!
            .Invoke(tap, [target, null]);
    }
}
