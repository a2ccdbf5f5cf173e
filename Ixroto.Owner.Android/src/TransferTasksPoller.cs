/*
 * Polls the transfer-task badge endpoint on a dispatcher timer and keeps the four counters.
 * CountForRole picks which counters the drawer shows for the session's role. EnsureStarted sets up
 * the timer and the window stop/resume hooks once. PollOnceAsync skips work while in the
 * background, while another fetch is running, or when there is no access token. Changed is raised
 * on the main thread only when the combined counters differ from the last ones seen.
 */
using Microsoft.Maui.Dispatching;

namespace Ixroto.Owner.Android
{
    /// <summary>
    /// Keeps the transfer-task badge counters fresh: 60 s polling while foreground + an immediate
    /// fetch on start. The event fires only when the counters actually change, so the
    /// shell never re-renders unnecessarily.
    /// </summary>
    public sealed class TransferTasksPoller
    {
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(60);

        private readonly SessionState session;
        private readonly TransferTaskService tasks;
        /// <summary>
        /// The timer doubles as the started flag, so EnsureStarted wires everything at most once.
        /// </summary>
        private IDispatcherTimer? timer;
        /// <summary>
        /// The timer keeps ticking in the background, but ticks become no-ops until the window
        /// resumes.
        /// </summary>
        private bool foreground = true;
        private bool fetching;
        private string lastSignature = string.Empty;

        public TransferTasksPoller(SessionState session, TransferTaskService tasks)
        {
            this.session = session;
            this.tasks = tasks;
        }

        public int PendingApproval { get; private set; }
        public int ToPick { get; private set; }
        public int ToMove { get; private set; }
        public int InTransit { get; private set; }

        /// <summary>What the drawer badge shows — depends on the profile role.</summary>
        public int CountForRole => session.Role switch
        {
            Ixroto.Domain.UserRole.Warehouse => ToPick,
            Ixroto.Domain.UserRole.Manager => ToMove + InTransit,
            _ => PendingApproval,
        };

        public event Action? Changed;

        public void EnsureStarted()
        {
            // With no application or dispatcher yet, the method returns without setting the timer,
            // so a later call can still start polling.
            if (timer is not null) return;
            var app = Microsoft.Maui.Controls.Application.Current;
            if (app?.Dispatcher is null) return;

            // Only the first window's stop and resume events are hooked. Resuming triggers an
            // immediate poll instead of waiting up to 60 seconds.
            if (app.Windows.Count > 0)
            {
                app.Windows[0].Stopped += (_, _) => foreground = false;
                app.Windows[0].Resumed += (_, _) =>
                {
                    foreground = true;
                    _ = PollOnceAsync();
                };
            }

            timer = app.Dispatcher.CreateTimer();
            timer.Interval = Interval;
            timer.Tick += async (_, _) => await PollOnceAsync();
            timer.Start();

            // The first fetch runs now rather than after the first interval.
            _ = PollOnceAsync();
        }

        public async Task PollOnceAsync()
        {
            // The fetching flag stops a slow request from overlapping with the next tick or a
            // resume-triggered poll.
            if (!foreground || fetching || string.IsNullOrWhiteSpace(session.AccessToken)) return;
            fetching = true;
            try
            {
                var badge = await tasks.GetBadgeAsync();
                // A null badge keeps the previous counters, and Changed is not raised.
                if (badge is null) return;

                PendingApproval = badge.PendingApproval;
                ToPick = badge.ToPick;
                ToMove = badge.ToMove;
                InTransit = badge.InTransit;

                // The signature joins the four counts, for example "2/0/1/3". Since lastSignature
                // starts empty, the first successful fetch always raises Changed, even when every
                // count is zero.
                var signature = $"{badge.PendingApproval}/{badge.ToPick}/{badge.ToMove}/{badge.InTransit}";
                if (signature != lastSignature)
                {
                    lastSignature = signature;
                    // Subscribers are invoked on the main thread, so they can update UI directly.
                    MainThread.BeginInvokeOnMainThread(() => Changed?.Invoke());
                }
            }
            catch
            {
                // Network errors are silent: the badge keeps its previous values, the queue is unaffected.
            }
            finally
            {
                fetching = false;
            }
        }
    }
}
