/*
 * Maps a pharmacy data object into a display record that keeps the raw id, kind and enabled flag
 * next to ready-made text labels.
 */
using Ixroto.Domain.Network;

namespace Ixroto.Admin.WinUI;

public sealed record PharmacyView(
    Guid Id,
    string Name,
    PharmacyNodeKind Kind,
    bool IsEnabled,
    string KindLabel,
    string StateLabel,
    string SelectorLabel)
{
    public static PharmacyView From(Ixroto.Application.Erp.PharmacyDto pharmacy)
    {
        var kind = ViewFormat.PharmacyKind(pharmacy.Kind);
        var state = pharmacy.IsEnabled ? "Активна" : "Отключена";
        // The selector label joins the name and the formatted kind with a dot separator.
        return new PharmacyView(pharmacy.Id, pharmacy.Name, pharmacy.Kind, pharmacy.IsEnabled, kind, state, $"{pharmacy.Name} · {kind}");
    }
}
