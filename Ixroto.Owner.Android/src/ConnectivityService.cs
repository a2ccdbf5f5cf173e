using Microsoft.Maui.Networking;

namespace Ixroto.Owner.Android;

/// <summary>
/// Sends what was queued offline as soon as the phone is back on the internet.
/// </summary>
public sealed class ConnectivityService
{
    private readonly OfflineQueue queue;
    private bool hooked;

    public ConnectivityService(OfflineQueue queue)
    {
        this.queue = queue;
    }

    /// <summary>Subscribes once; later calls do nothing.</summary>
    public void EnsureHooked()
    {
        if (hooked) return;
        hooked = true;
        Connectivity.Current.ConnectivityChanged += async (_, e) =>
        {
            if (e.NetworkAccess != NetworkAccess.Internet) return;
            try { await queue.FlushQueuesAsync(silent: true); }
            catch { /* следующая смена сети попробует снова */ }
        };
    }
}
