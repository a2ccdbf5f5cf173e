// Members of MainWindow.StateNavAndSupplyRequests.cs written against another version of the program
// (other client APIs, types or UI helpers). Nothing in the build calls them; this file is kept for
// reference and is excluded from the build.
using System.IO;
using Ixroto.Application.Erp;
using Ixroto.Application.Suppliers;
using Ixroto.Domain;
using Ixroto.Application.Chat;
using Ixroto.Infrastructure.Http;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Ixroto.Erp.WinUI;

public sealed partial class MainWindow
{
    private async Task ConfirmSupplyRequestAsync(MarketplaceOrderDto request, Button confirmButton, Button declineButton)
    {
        // Without an admin-capable gateway the click does nothing, and no message is shown.
        if (supplyGateway is not ISupplyAdminGateway admin) return;
        SetSupplyActionState(confirmButton, declineButton, enabled: true, declineButton.Content as string);
        await RunActionAsync("Подтверждаем заявку…", async () =>
        {
            await admin.ConfirmMarketplaceRequestAsync(request.OrderId);
            // The list is reloaded after the server call so the card shows the new status and
            // loses its buttons.
            await RefreshSupplyRequestsAsync();
        });
    }

    private async Task DeclineSupplyRequestAsync(MarketplaceOrderDto request, Button confirmButton, Button declineButton)
    {
        if (supplyGateway is not ISupplyAdminGateway admin) return;
        // Only null from the dialog aborts; any other returned text, including an empty one, is
        // sent as the reason, which the pharmacy sees.
        var reason = await AskTextAsync("Отклонить заявку", "Укажите причину отказа (видна аптеке):");
        if (reason is null) return;
        SetSupplyActionState(confirmButton, declineButton, enabled: false, declineButton.Content as string);
        await RunActionAsync("Отклоняем заявку…", async () =>
        {
            await admin.DeclineMarketplaceRequestAsync(request.OrderId, reason);
            await RefreshSupplyRequestsAsync();
        });
    }
}
