namespace Ixroto.Application.Recommendations;

/// <summary>
/// Recommendations wait for a week of sales: until RequiredDays full days have passed since the
/// first sale, the till only shows "collecting data, day N of 7".
/// </summary>
public static class DataCollectionPolicy
{
    public const int RequiredDays = 7;

    /// <summary>Full days since the first sale; 0 with no sale yet.</summary>
    public static int ObservedDays(DateTimeOffset? firstSaleAtUtc, DateTimeOffset nowUtc) =>
        firstSaleAtUtc is { } first ? Math.Max(0, (int)Math.Floor((nowUtc - first).TotalDays)) : 0;

    public static bool IsCollecting(int observedDays) => observedDays < RequiredDays;

    /// <summary>The day of collection shown to the user, 1 to RequiredDays.</summary>
    public static int DayN(int observedDays) => Math.Clamp(observedDays + 1, 1, RequiredDays);
}
