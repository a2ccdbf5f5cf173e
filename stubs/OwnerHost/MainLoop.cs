// Stands in for the phone's main (UI) thread: Android's Looper behind MAUI's dispatcher, the main
// thread's SynchronizationContext and MainThread. Work posted from any thread runs in order on the
// thread that calls Run.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace Ixroto.Stubs.OwnerHost;

/// <summary>
/// Queues work from any thread and runs it in order while Run pumps, on the thread that created the
/// loop.
/// </summary>
public sealed class MainLoop : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> queue = new();
    private readonly Thread thread = Thread.CurrentThread;

    public bool IsDispatchRequired => Thread.CurrentThread != thread;

    public bool IsMainThread => !IsDispatchRequired;

    public bool Dispatch(Action action)
    {
        queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => queue.Add(action), TaskScheduler.Default);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new LoopTimer(this);

    public IDispatcher GetForCurrentThread() => this;

    public override void Post(SendOrPostCallback callback, object? state) => queue.Add(() => callback(state));

    public override void Send(SendOrPostCallback callback, object? state)
    {
        if (IsMainThread)
        {
            callback(state);
            return;
        }
        using var done = new ManualResetEventSlim();
        queue.Add(() =>
        {
            try { callback(state); }
            finally { done.Set(); }
        });
        done.Wait();
    }

    /// <summary>Runs posted work until <paramref name="done"/> holds or the time is up.</summary>
    public bool Run(Func<bool> done, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (!done())
        {
            var left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) return false;
            if (!queue.TryTake(out var action, left < TimeSpan.FromMilliseconds(50) ? left : TimeSpan.FromMilliseconds(50))) continue;
            // An exception from posted work is printed and the pumping goes on, whereas on Android
            // an unhandled exception on the main thread ends the app.
            try { action(); }
            catch (Exception ex) { Console.Error.WriteLine("Main thread: " + ex); }
        }
        return true;
    }

    private sealed class LoopTimer(MainLoop loop) : IDispatcherTimer
    {
        private Timer? timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer is not null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            timer = new Timer(_ => loop.Dispatch(() =>
            {
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}
