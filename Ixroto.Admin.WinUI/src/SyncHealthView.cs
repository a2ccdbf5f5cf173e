/*
 * Formats a store's sync health data into display text, with times shown locally in the current
 * culture's short pattern and fallback text when a timestamp is absent.
 */
namespace Ixroto.Admin.WinUI;

public sealed record SyncHealthView(
    string StoreName,
    string StatusLabel,
    string PendingLabel,
    string Detail)
{
    public static SyncHealthView From(Ixroto.Application.Erp.SyncHealthDto health)
    {
        var online = health.LastOnlineAtUtc?.LocalDateTime.ToString("g", System.Globalization.CultureInfo.CurrentCulture) ?? "нет данных";
        var sync = health.LastSyncAtUtc?.LocalDateTime.ToString("g", System.Globalization.CultureInfo.CurrentCulture) ?? "нет синхронизации";
        // Trim removes the trailing space left when Alert is empty or null.
        var detail = $"Онлайн: {online}; синхронизация: {sync}. {health.Alert}".Trim();
        return new SyncHealthView(health.StoreName, ViewFormat.SyncStatus(health.Status), $"Операций: {health.PendingOperationCount}", detail);
    }
}
