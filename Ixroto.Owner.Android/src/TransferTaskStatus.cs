/*
 * Holds the server's transfer-task status codes and maps each code to a display label, a badge
 * colour pair, and two grouping checks. Unknown codes still get a label and a neutral colour, so a
 * new server status does not break a screen.
 */
using Microsoft.Maui.Graphics;

namespace Ixroto.Owner.Android
{
    /// <summary>
    /// Status codes and their labels for the warehouse queue. Kept as a separate
    /// static class so the screens reuse one mapping instead of scattering magic strings.
    /// </summary>
    public static class TransferTaskStatus
    {
        public const string PendingApproval = "pending_approval";
        public const string Approved = "approved";
        public const string Rejected = "rejected";
        public const string Picking = "picking";
        public const string Ready = "ready";
        public const string InTransit = "in_transit";
        public const string Delivered = "delivered";
        public const string Completed = "completed";
        public const string Cancelled = "cancelled";

        /// <summary>
        /// An unrecognised code is shown as the raw code, and a null status shows a dash.
        /// </summary>
        public static string Label(string? status) => status switch
        {
            PendingApproval => "На согласовании",
            Approved => "Одобрено · ждёт сборки",
            Rejected => "Отклонено",
            Picking => "Сборка",
            Ready => "Готово к отправке",
            InTransit => "В пути",
            Delivered => "Доставлено · ждёт приёмки",
            Completed => "Завершено",
            Cancelled => "Отменено",
            _ => status ?? "—",
        };

        /// <summary>Foreground + soft background colour pair for a status badge.</summary>
        public static (Color Strong, Color Soft) Accent(string? status) => status switch
        {
            PendingApproval => (Theme.AccentAmber, Theme.AccentAmberSoft),
            Approved => (Theme.AccentIndigo, Theme.AccentIndigoSoft),
            Picking => (Theme.AccentSky, Theme.AccentSkySoft),
            Ready => (Theme.AccentEmerald, Theme.AccentEmeraldSoft),
            InTransit => (Theme.AccentIndigo, Theme.AccentIndigoSoft),
            Delivered => (Theme.AccentEmerald, Theme.AccentEmeraldSoft),
            Completed => (Theme.Primary, Theme.PrimarySoft),
            Rejected or Cancelled => (Theme.AccentRose, Theme.AccentRoseSoft),
            _ => (Theme.TextSecondary, Theme.Field),
        };

        /// <summary>
        /// Pending approval is neither active nor history, so it falls outside both groups.
        /// </summary>
        public static bool IsActiveForWarehouse(string? status) =>
            status is Approved or Picking or Ready or InTransit;

        /// <summary>
        /// Delivered counts as history even though its label says it still awaits acceptance.
        /// </summary>
        public static bool IsHistory(string? status) =>
            status is Delivered or Completed or Rejected or Cancelled;
    }
}
