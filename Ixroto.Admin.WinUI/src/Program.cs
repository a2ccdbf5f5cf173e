/*
 * Turns application-layer DTOs into display records of ready-formatted strings, most of them
 * Russian-language labels. The DTOs cover cashier sessions, cashier analytics, special operations,
 * web stats, releases, plan limits and transfers. Each record has a static From factory that reads
 * one DTO and builds the record, using ViewFormat helpers for status, duration, operation and
 * money text. UTC timestamps are converted to local time and shown in the current culture's short
 * "g" pattern. No state is shared, so the factories can be called in any order.
 */
using System.Globalization;
using Ixroto.Application.Admin;
using Ixroto.Application.Billing;
using Ixroto.Application.Erp;
using Ixroto.Application.Sessions;

namespace Ixroto.Admin.WinUI;

public sealed record CashierSessionView(string CashierName, string Detail, string StatusLabel, string PendingLabel)
{
    public static CashierSessionView From(CashierSessionDto session)
    {
        // An open session, with a null ClosedAtUtc, shows "сейчас" as its end instead of a time.
        var closed = session.ClosedAtUtc is null
            ? "сейчас"
            : session.ClosedAtUtc.Value.LocalDateTime.ToString("g", CultureInfo.CurrentCulture);
        // The detail reads as "device · start - end", and the interpolated :g format also follows
        // the current culture.
        var detail = $"{session.DeviceName} · {session.StartedAtUtc.LocalDateTime:g} - {closed}";
        return new CashierSessionView(
            session.CashierName,
            detail,
            ViewFormat.CashierStatus(session.Status),
            $"Очередь: {session.PendingEventCount}");
    }
}

public sealed record CashierAnalyticsView(string CashierName, string Summary)
{
    public static CashierAnalyticsView From(CashierAnalyticsDto analytics)
    {
        // Every money figure here is labelled with the fixed currency code TJS, not with a value
        // from the DTO.
        var summary =
            $"смен {analytics.SessionCount}, активных {analytics.ActiveSessionCount}, " +
            $"работал {ViewFormat.Duration(analytics.WorkedTime)}, переработка {ViewFormat.Duration(analytics.Overtime)}, " +
            $"ранних закрытий {analytics.EarlyCloseCount}, ошибок sync {analytics.FailedSyncCount}, " +
            $"продаж {analytics.SaleCount}, выручка {ViewFormat.Money(analytics.Revenue, "TJS")}, скидки {ViewFormat.Money(analytics.Discounts, "TJS")}, " +
            $"средний чек {ViewFormat.Money(analytics.AverageReceipt, "TJS")}";
        return new CashierAnalyticsView(
            analytics.CashierName,
            summary);
    }
}

public sealed record SpecialOperationView(
    string OccurredLabel,
    string Title,
    string Reason,
    string CashierName,
    string AmountLabel)
{
    public static SpecialOperationView From(SpecialOperationDto operation)
    {
        // The 0.## format drops trailing zeros, so a quantity of 2 shows as x2, 1.5 as x1.5 and
        // 1.256 as x1.26.
        var title = $"{ViewFormat.Operation(operation.Operation)} · {operation.Item} · x{operation.Quantity:0.##}";
        // A reason that is empty or only whitespace falls back to the session id, so the row still
        // has a second line.
        var reason = string.IsNullOrWhiteSpace(operation.Reason)
            ? $"Смена: {operation.SessionId}"
            : operation.Reason;
        return new SpecialOperationView(
            operation.OccurredAtUtc.LocalDateTime.ToString("g", CultureInfo.CurrentCulture),
            title,
            reason,
            operation.CashierName,
            ViewFormat.Money(operation.Amount, "TJS"));
    }
}

public sealed record WebStatsDayView(string DateLabel, string VisitsLabel, string DownloadsLabel)
{
    public static WebStatsDayView From(WebStatsDayDto day)
        => new(
            day.Date.ToString("dd.MM.yyyy", CultureInfo.CurrentCulture),
            $"просмотры: {day.PageViews:N0}",
            $"скачивания: {day.Downloads:N0}");
}

public sealed record ReleaseView(string Title, string Detail)
{
    public static ReleaseView From(AppReleaseDto release)
    {
        var required = release.IsRequired ? "обязательный" : "обычный";
        var title = $"{release.Version} · {release.Channel}";
        // The detail spans three lines: the kind and publish time, then the download URL, then the
        // release notes.
        var detail = $"{required} · {release.PublishedAtUtc.LocalDateTime:g}\n{release.DownloadUrl}\n{release.ReleaseNotes}";
        return new ReleaseView(title, detail);
    }
}

public sealed record PlanLimitView(string Display)
{
    public static PlanLimitView From(PlanLimitDto limit)
        => new(
            $"{limit.PlanCode}: включено {limit.IncludedPharmacies}, максимум {limit.MaxPharmacies}, доп. аптека {limit.ExtraPharmacyPrice:0.##} {limit.Currency}");
}

public sealed record TransferView(string Title, string Detail)
{
    public static TransferView From(TransferDto transfer)
    {
        var title = $"{ViewFormat.TransferStatus(transfer.Status)} · {transfer.SourceStoreName} -> {transfer.DestinationStoreName}";
        // Only the number of transfer lines is shown, not their contents.
        var detail = $"{transfer.RequestedAtUtc.LocalDateTime:g} · позиций {transfer.Lines.Count} · {transfer.Id}";
        return new TransferView(title, detail);
    }
}
