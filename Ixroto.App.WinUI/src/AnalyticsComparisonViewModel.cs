/*
 * Immutable display rows for analytics screens. Each type takes every value through its
 * constructor and exposes it through get-only properties, so a row cannot change after it is
 * created. Text fields arrive already formatted, and the double percentages are stored exactly as
 * passed, with no clamping or checks here.
 */
namespace Ixroto.App.WinUI;

public sealed class AnalyticsCardRow
{
    public AnalyticsCardRow(string title, string value, string detail)
    {
        Title = title;
        Value = value;
        Detail = detail;
    }

    public string Title { get; }
    public string Value { get; }
    public string Detail { get; }
}

public sealed class MetricBarRow
{
    public MetricBarRow(string label, string valueText, double percent, string detailText)
    {
        Label = label;
        ValueText = valueText;
        Percent = percent;
        DetailText = detailText;
    }

    public string Label { get; }
    public string ValueText { get; }
    public double Percent { get; }
    public string DetailText { get; }
}

/// <summary>
/// Pairs two labelled values for one metric. FirstPercent and SecondPercent are independent
/// numbers, and WinnerText and Recommendation are kept as given rather than derived from them.
/// </summary>
public sealed class ComparisonMetricRow
{
    public ComparisonMetricRow(
        string metric,
        string firstLabel,
        string secondLabel,
        string firstValue,
        string secondValue,
        string winnerText,
        double firstPercent,
        double secondPercent,
        string recommendation)
    {
        Metric = metric;
        FirstLabel = firstLabel;
        SecondLabel = secondLabel;
        FirstValue = firstValue;
        SecondValue = secondValue;
        WinnerText = winnerText;
        FirstPercent = firstPercent;
        SecondPercent = secondPercent;
        Recommendation = recommendation;
    }

    public string Metric { get; }
    public string FirstLabel { get; }
    public string SecondLabel { get; }
    public string FirstValue { get; }
    public string SecondValue { get; }
    public string WinnerText { get; }
    public double FirstPercent { get; }
    public double SecondPercent { get; }
    public string Recommendation { get; }
}
