using Ixroto.Domain;

namespace Ixroto.Application.Suppliers;

/// <summary>
/// The text statuses of supplier links, distribution orders and marketplace orders, as the server
/// sends them.
/// </summary>
public static class SupplierLinkStatuses
{
    public const string PendingSupplier = "pending_supplier";
    public const string Active = "active";
    public const string Revoked = "revoked";

    public static bool IsActive(string status) => status == Active;
}

public static class DistributionOrderStatuses
{
    public const string Offered = "offered";
    public const string Accepted = "accepted";
    public const string Rejected = "rejected";
    public const string Cancelled = "cancelled";

    /// <summary>
    /// An offered order still waits for the pharmacy's answer; only then can it be accepted,
    /// rejected or cancelled by the supplier.
    /// </summary>
    public static bool IsOffered(string status) => status == Offered;
}

public static class MarketplaceOrderStatuses
{
    public const string Requested = "requested";
    public const string Confirmed = "confirmed";
    public const string Declined = "declined";
    public const string Cancelled = "cancelled";

    /// <summary>
    /// The supplier confirms or declines, and the pharmacy cancels, only while the order is
    /// requested.
    /// </summary>
    public static bool CanResolve(string status) => status == Requested;

    public static bool CanCancel(string status) => status == Requested;
}

/// <summary>
/// Checks on a pharmacy's order to a marketplace supplier, made before it is sent. A broken rule
/// throws IxrotoDomainException with the text for the user.
/// </summary>
public static class MarketplaceOrderRules
{
    public const int MaxNoteLength = 500;
    public const int MaxDeclineReasonLength = 300;

    public static void ValidateLines(IReadOnlyCollection<MarketplaceOrderLineRequest> lines)
    {
        if (lines.Count == 0)
        {
            throw new IxrotoDomainException("Укажите количество хотя бы по одной позиции.");
        }

        if (lines.Any(l => l.QuantityBase <= 0))
        {
            throw new IxrotoDomainException("Количество в заказе должно быть больше нуля.");
        }
    }

    /// <summary>
    /// A null or non-positive minimum order quantity means no minimum.
    /// </summary>
    public static void EnforceMoq(string offerName, decimal? moq, decimal quantity)
    {
        if (moq is > 0m && quantity < moq.Value)
        {
            throw new IxrotoDomainException($"Минимальный заказ по «{offerName}» — {moq.Value:0.###}.");
        }
    }

    /// <summary>
    /// A null or non-positive minimum order sum means no minimum.
    /// </summary>
    public static void EnforceMinOrderTotal(decimal? minOrderTotal, decimal total)
    {
        if (minOrderTotal is > 0m && total < minOrderTotal.Value)
        {
            throw new IxrotoDomainException($"Минимальная сумма заказа у этого поставщика — {minOrderTotal.Value:0.##} TJS.");
        }
    }

    /// <summary>
    /// Trimmed; a missing note becomes an empty one.
    /// </summary>
    public static string NormalizeNote(string? note)
    {
        var text = (note ?? string.Empty).Trim();
        return text.Length <= MaxNoteLength
            ? text
            : throw new IxrotoDomainException($"Комментарий длиннее {MaxNoteLength} символов.");
    }

    /// <summary>
    /// Trimmed; a blank reason is sent as none.
    /// </summary>
    public static string? NormalizeDeclineReason(string? reason)
    {
        var text = reason?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        return text.Length <= MaxDeclineReasonLength
            ? text
            : throw new IxrotoDomainException($"Причина длиннее {MaxDeclineReasonLength} символов.");
    }
}

/// <summary>
/// Checks on a supplier's order to a linked pharmacy, made before it is sent.
/// </summary>
public static class DistributionOrderRules
{
    public const int MaxNoteLength = 500;

    public static void ValidateLines(IReadOnlyCollection<DistributionOrderLineRequest> lines)
    {
        if (lines.Count == 0)
        {
            throw new IxrotoDomainException("Добавьте хотя бы одну позицию.");
        }

        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line.ProductName))
            {
                throw new IxrotoDomainException("У каждой позиции должно быть название.");
            }

            if (line.QuantityBase <= 0 || line.UnitCost < 0 || line.SalePrice < 0)
            {
                throw new IxrotoDomainException($"«{line.ProductName}»: количество больше нуля, цены не меньше нуля.");
            }
        }
    }

    /// <summary>
    /// Trimmed; a blank note is sent as none.
    /// </summary>
    public static string? NormalizeNote(string? note)
    {
        var text = note?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        return text.Length <= MaxNoteLength
            ? text
            : throw new IxrotoDomainException($"Комментарий длиннее {MaxNoteLength} символов.");
    }
}

/// <summary>
/// Checks on what a business in supplier mode enters: its supplier name and the lines of a
/// delivery to a pharmacy outside the network.
/// </summary>
public static class SupplierCapabilityRules
{
    public const int MaxSupplierNameLength = 200;

    /// <summary>
    /// Returns the trimmed name.
    /// </summary>
    public static string ValidateSupplierName(string? name)
    {
        var text = (name ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            throw new IxrotoDomainException("Укажите название поставщика.");
        }

        return text.Length <= MaxSupplierNameLength
            ? text
            : throw new IxrotoDomainException($"Название поставщика длиннее {MaxSupplierNameLength} символов.");
    }

    public static void ValidateExternalLines(IReadOnlyCollection<ExternalOrderLineRequest> lines)
    {
        if (lines.Count == 0)
        {
            throw new IxrotoDomainException("Добавьте хотя бы одну позицию.");
        }

        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line.ProductName))
            {
                throw new IxrotoDomainException("У каждой позиции должно быть название.");
            }

            if (line.QuantityBase <= 0 || line.UnitPrice < 0)
            {
                throw new IxrotoDomainException($"«{line.ProductName}»: количество больше нуля, цена не меньше нуля.");
            }
        }
    }
}
