using Ixroto.Application.Chat;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

namespace Ixroto.Owner.Android;

/// <summary>
/// Polls the server's unread chat count (GET /api/chat/unread) for the badge on the chat row,
/// while the app is in the foreground and signed in.
/// </summary>
public sealed class ChatUnreadPoller
{
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    private readonly SessionState session;
    private readonly ApiClient api;
    private IDispatcherTimer? timer;
    private bool started, fetching, foreground = true;

    public ChatUnreadPoller(SessionState session, ApiClient api)
    {
        this.session = session;
        this.api = api;
    }

    public int TotalUnread { get; private set; }
    public event Action? UnreadChanged;

    public void EnsureStarted()
    {
        if (started) return;
        if (Microsoft.Maui.Controls.Application.Current is not { } app) return;
        // Set only once Application.Current exists, so an earlier call can be repeated later.
        started = true;
        var window = app.Windows.Count > 0 ? app.Windows[0] : null;
        if (window is not null)
        {
            window.Stopped += (_, _) => foreground = false;
            window.Resumed += (_, _) => { foreground = true; _ = PollOnceAsync(); };
        }
        timer = app.Dispatcher.CreateTimer();
        timer.Interval = Interval;
        timer.Tick += (_, _) => _ = PollOnceAsync();
        timer.Start();
        _ = PollOnceAsync();
    }

    public async Task PollOnceAsync()
    {
        // The fetching flag keeps the timer and a page's own poll from overlapping.
        if (!foreground || fetching || string.IsNullOrWhiteSpace(session.AccessToken)) return;
        fetching = true;
        try
        {
            var unread = await api.GetAsync<ChatUnreadDto>("/api/chat/unread");
            if (unread is null || unread.Total == TotalUnread) return;
            TotalUnread = unread.Total;
            MainThread.BeginInvokeOnMainThread(() => UnreadChanged?.Invoke());
        }
        catch { /* бейдж просто не обновится */ }
        finally { fetching = false; }
    }
}
