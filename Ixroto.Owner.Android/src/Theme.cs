/*
 * Holds the app's colours as static read-only fields, each parsed once from a hex string when the
 * class is first used, plus two methods that build shadows. Views read the fields directly:
 * SkeletonView fills with Field, StepIndicator colours its bars with Primary or BorderSoft, and
 * TrendChartView draws with Primary, PrimarySoft and TextSecondary. CardShadow and BarShadow build
 * a new Shadow on each call, so every view gets its own object. Both tint with the TextPrimary hex
 * at low opacity; the card shadow falls downward and the bar shadow casts upward.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Ixroto.Owner.Android;

/// <summary>
/// The app's palette: a teal primary (the header gradient's start colour), slate text and
/// surfaces, and six accent pairs of a strong colour on its soft tint.
/// </summary>
public static class Theme
{
    /// <summary>
    /// Colours the filled and current bars of StepIndicator and the revenue line of TrendChartView.
    /// </summary>
    public static readonly Color Primary = Color.FromArgb("#0F766E");
    public static readonly Color PrimarySoft = Color.FromArgb("#E6F4F2");
    public static readonly Color PrimaryAccent = Color.FromArgb("#14B8A6");
    public static readonly Color Background = Color.FromArgb("#F6F8FA");
    /// <summary>
    /// Background of every SkeletonView placeholder block.
    /// </summary>
    public static readonly Color Field = Color.FromArgb("#F1F5F9");
    /// <summary>
    /// Colours the steps of StepIndicator that lie after the current one.
    /// </summary>
    public static readonly Color BorderSoft = Color.FromArgb("#E2E8F0");

    public static readonly Color TextPrimary = Color.FromArgb("#0F172A");
    public static readonly Color TextSecondary = Color.FromArgb("#64748B");
    public static readonly Color TextPlaceholder = Color.FromArgb("#94A3B8");

    /// <summary>
    /// AccentPairs below reads these fields, and static initializers run in textual order, so these
    /// must stay above it or the pairs would capture nulls.
    /// </summary>
    public static readonly Color AccentTeal = Color.FromArgb("#0D9488");
    public static readonly Color AccentTealSoft = Color.FromArgb("#CCFBF1");
    public static readonly Color AccentEmerald = Color.FromArgb("#059669");
    public static readonly Color AccentEmeraldSoft = Color.FromArgb("#D1FAE5");
    public static readonly Color AccentIndigo = Color.FromArgb("#4F46E5");
    public static readonly Color AccentIndigoSoft = Color.FromArgb("#E0E7FF");
    public static readonly Color AccentSky = Color.FromArgb("#0284C7");
    public static readonly Color AccentSkySoft = Color.FromArgb("#E0F2FE");
    public static readonly Color AccentAmber = Color.FromArgb("#D97706");
    public static readonly Color AccentAmberSoft = Color.FromArgb("#FEF3C7");
    public static readonly Color AccentRose = Color.FromArgb("#E11D48");
    public static readonly Color AccentRoseSoft = Color.FromArgb("#FFE4E6");

    public static readonly Color Success = Color.FromArgb("#16A34A");
    public static readonly Color SuccessSoft = Color.FromArgb("#DCFCE7");
    public static readonly Color Warning = Color.FromArgb("#F59E0B");
    /// <summary>
    /// Same value as AccentAmberSoft.
    /// </summary>
    public static readonly Color WarningSoft = Color.FromArgb("#FEF3C7");
    public static readonly Color Danger = Color.FromArgb("#DC2626");
    public static readonly Color DangerSoft = Color.FromArgb("#FEE2E2");
    public static readonly Color Info = Color.FromArgb("#0369A1");

    /// <summary>Strong/soft pairs that avatars pick from by name.</summary>
    public static readonly (Color Strong, Color Soft)[] AccentPairs =
    [
        (AccentTeal, AccentTealSoft),
        (AccentIndigo, AccentIndigoSoft),
        (AccentEmerald, AccentEmeraldSoft),
        (AccentSky, AccentSkySoft),
        (AccentAmber, AccentAmberSoft),
        (AccentRose, AccentRoseSoft),
    ];

    /// <summary>Soft shadow under white cards.</summary>
    public static Shadow CardShadow() => new()
    {
        Brush = new SolidColorBrush(Color.FromArgb("#0F172A")),
        Opacity = 0.06f,
        Radius = 14,
        Offset = new Point(0, 4)
    };

    /// <summary>Shadow above bars pinned to the bottom of a page.</summary>
    public static Shadow BarShadow() => new()
    {
        Brush = new SolidColorBrush(Color.FromArgb("#0F172A")),
        Opacity = 0.08f,
        Radius = 16,
        Offset = new Point(0, -4)
    };
}
