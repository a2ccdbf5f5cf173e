/*
 * Turns status strings from the supplier section into badges or titles with Russian labels. Each
 * mapping falls back to the raw status text, as a neutral badge or as the title itself, so an
 * unknown status is still shown.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Ixroto.Owner.Android.Pages.Supply;

/// <summary>Общие помощники раздела поставщиков: статусы, бейджи, полка.</summary>
static class SupplyKit
{
    /// <summary>Статус заказа аптеке → бейдж.</summary>
    public static Badge OrderStatusBadge(string status) => status switch
    {
        "offered" => Badge.Warning("Предложена"),
        "accepted" => Badge.Success("Принята"),
        "rejected" => Badge.Danger("Отклонена"),
        "cancelled" => Badge.Neutral("Отменена"),
        _ => Badge.Neutral(status),
    };

    /// <summary>Статус внешнего заказа (из внешней системы).</summary>
    public static Badge ExternalStatusBadge(string status) => status switch
    {
        "created" => Badge.Warning("Создана"),
        "delivered" => Badge.Success("Доставлена"),
        "cancelled" => Badge.Neutral("Отменена"),
        _ => Badge.Neutral(status),
    };

    /// <summary>
    /// A supply request in the "requested" state is labelled as new and shown as a warning.
    /// </summary>
    public static Badge RequestStatusBadge(string status) => status switch
    {
        "requested" => Badge.Warning("Новая"),
        "confirmed" => Badge.Success("Подтверждена"),
        "declined" => Badge.Danger("Отклонена"),
        "cancelled" => Badge.Neutral("Отменена"),
        _ => Badge.Neutral(status),
    };

    /// <summary>
    /// Both pending states share one waiting badge, so the badge does not say which side still has
    /// to confirm.
    /// </summary>
    public static Badge LinkStatusBadge(string status) => status switch
    {
        "active" => Badge.Success("Активна"),
        "pending_pharmacy" or "pending_supplier" => Badge.Warning("Ожидает"),
        "revoked" => Badge.Neutral("Отозвана"),
        _ => Badge.Neutral(status),
    };

    /// <summary>
    /// Covers the same cases as LinkStatusBadge but returns plain text, with a longer label for the
    /// pending states.
    /// </summary>
    public static string LinkStatusTitle(string status) => status switch
    {
        "active" => "Активна",
        "pending_pharmacy" or "pending_supplier" => "Ожидает подтверждения",
        "revoked" => "Отозвана",
        _ => status,
    };

    /// <summary>
    /// Returns a fixed info badge that marks an item as external.
    /// </summary>
    public static Badge ExternalMark() => Badge.Info("внешняя");
}
