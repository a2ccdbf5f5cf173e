/*
 * Turns money amounts, durations and domain enum values into display strings for the admin UI,
 * mostly Russian labels. Each enum mapper falls back to the value's ToString() for members it does
 * not list, so a new enum member shows its code name instead of failing.
 */
using Ixroto.Application.Sessions;
using Ixroto.Domain;
using Ixroto.Domain.Billing;
using Ixroto.Domain.Network;

namespace Ixroto.Admin.WinUI;

internal static class ViewFormat {
    /// <summary>
    /// Uses the N2 format under the current culture, so grouping and decimal separators follow the
    /// thread's culture; for example, 1234.5 gives "1,234.50 TJS" under an English culture.
    /// </summary>
    public static string Money(decimal value, string currency = "TJS") => $"{value:N2} {currency}";
    public static string Duration(TimeSpan value) {
        // Zero and negative spans both display as "0ч".
        if (value <= TimeSpan.Zero) return "0ч";
        // Hours are truncated totals, so days fold into hours and seconds are dropped; for
        // example, 1 day 2 h 5 min gives "26ч 5м", and 45 min 50 s gives "45м".
        return value.TotalHours >= 1 ? $"{(int)value.TotalHours}ч {value.Minutes}м" : $"{value.Minutes}м";
    }
    /// <summary>
    /// Case labels use the fully qualified enum because inside this class the bare name
    /// SubscriptionStatus refers to this method; the same holds for UserRole and TransferStatus
    /// below.
    /// </summary>
    public static string SubscriptionStatus(SubscriptionStatus status) => status switch {
        Ixroto.Domain.Billing.SubscriptionStatus.Trial => "trial",
        Ixroto.Domain.Billing.SubscriptionStatus.Active => "активна",
        Ixroto.Domain.Billing.SubscriptionStatus.PastDue => "оплата просрочена",
        Ixroto.Domain.Billing.SubscriptionStatus.Cancelled => "отменена",
        Ixroto.Domain.Billing.SubscriptionStatus.Suspended => "приостановлена",
        Ixroto.Domain.Billing.SubscriptionStatus.Expired => "истекла",
        _ => status.ToString()
    };
    public static string PlanTier(SubscriptionPlanTier tier) => tier switch {
        SubscriptionPlanTier.Starter => "Starter",
        SubscriptionPlanTier.Business => "Business",
        SubscriptionPlanTier.Enterprise => "Enterprise",
        _ => tier.ToString()
    };
    public static string PharmacyKind(PharmacyNodeKind kind) => kind switch {
        PharmacyNodeKind.Pharmacy => "Аптека",
        PharmacyNodeKind.CentralWarehouse => "Центральный склад",
        PharmacyNodeKind.LocalWarehouse => "Локальный склад",
        PharmacyNodeKind.Branch => "Филиал",
        _ => kind.ToString()
    };
    public static string SyncStatus(SyncConnectionStatus status) => status switch {
        SyncConnectionStatus.Online => "Онлайн",
        SyncConnectionStatus.Offline => "Офлайн",
        SyncConnectionStatus.Warning => "Внимание",
        SyncConnectionStatus.Blocked => "Заблокирована",
        _ => status.ToString()
    };
    public static string CashierStatus(CashierSessionStatus status) => status switch {
        CashierSessionStatus.Active => "Работает",
        CashierSessionStatus.PendingClose => "Закрывается",
        CashierSessionStatus.Closed => "Закрыта",
        CashierSessionStatus.FailedClose => "Ошибка закрытия",
        _ => status.ToString()
    };
    public static string UserRole(UserRole role) => role switch {
        Ixroto.Domain.UserRole.Admin => "Администратор",
        Ixroto.Domain.UserRole.Owner => "Владелец",
        Ixroto.Domain.UserRole.Cashier => "Кассир",
        Ixroto.Domain.UserRole.Manager => "Менеджер",
        Ixroto.Domain.UserRole.Warehouse => "Склад",
        _ => role.ToString()
    };
    /// <summary>
    /// Unlisted operation names are returned exactly as given, and a null operation is returned as
    /// null.
    /// </summary>
    public static string Operation(string? operation) => operation switch {
        "Discount" => "Скидка",
        "OwnerWithdrawal" => "Взято администратором",
        "Return" => "Возврат",
        _ => operation!
    };
    public static string TransferStatus(TransferStatus status) => status switch {
        Ixroto.Domain.Network.TransferStatus.Draft => "Черновик",
        Ixroto.Domain.Network.TransferStatus.Requested => "Ожидает",
        Ixroto.Domain.Network.TransferStatus.Accepted => "Принято",
        Ixroto.Domain.Network.TransferStatus.Rejected => "Отклонено",
        Ixroto.Domain.Network.TransferStatus.Cancelled => "Отменено",
        _ => status.ToString()
    };
}
