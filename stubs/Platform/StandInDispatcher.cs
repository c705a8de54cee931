// Stand-in for the phone's UI thread dispatcher: one dispatcher that runs work on the calling
// thread at once, delayed work and timers on the thread pool.
using Microsoft.Maui.Dispatching;

namespace Stubs.Platform;

public class StandInDispatcherProvider : IDispatcherProvider
{
    private static readonly StandInDispatcher Dispatcher = new();

    public IDispatcher GetForCurrentThread() => Dispatcher;
}

public class StandInDispatcher : IDispatcher
{
    public bool IsDispatchRequired => false;

    public bool Dispatch(Action action)
    {
        // Runs the action at once on the calling thread and returns after it, where MAUI posts it
        // to the UI thread's queue.
        action();
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => action());
        return true;
    }

    public IDispatcherTimer CreateTimer() => new StandInDispatcherTimer();
}

public class StandInDispatcherTimer : IDispatcherTimer
{
    private Timer _timer;

    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning => _timer != null;
    public event EventHandler Tick;

    public void Start()
    {
        Stop();
        _timer = new Timer(_ =>
        {
            if (!IsRepeating)
            {
                Stop();
            }
            Tick?.Invoke(this, EventArgs.Empty);
        }, null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }
}
