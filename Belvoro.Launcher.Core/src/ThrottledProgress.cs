namespace Belvoro.Launcher.Core;

/// <summary>
/// Hands the handler at most one report per interval, on the synchronization context the progress
/// was created on. A report that arrives inside the interval replaces the pending one, which is
/// handed on when the interval ends, so the last report is never lost.
/// </summary>
public sealed class ThrottledProgress<T> : IProgress<T>
{
    private readonly Action<T> handler;
    private readonly TimeSpan interval;
    private readonly SynchronizationContext? context = SynchronizationContext.Current;
    private readonly object gate = new();
    private DateTime lastDelivery = DateTime.MinValue;
    private bool flushScheduled;
    private T pending = default!;

    public ThrottledProgress(Action<T> handler, int intervalMs)
    {
        ArgumentNullException.ThrowIfNull(handler);
        this.handler = handler;
        interval = TimeSpan.FromMilliseconds(intervalMs);
    }

    public void Report(T value)
    {
        TimeSpan wait;
        lock (gate)
        {
            pending = value;
            if (flushScheduled)
            {
                return;
            }

            flushScheduled = true;
            wait = lastDelivery + interval - DateTime.UtcNow;
        }

        if (wait <= TimeSpan.Zero)
        {
            Flush();
            return;
        }

        _ = Task.Delay(wait).ContinueWith(_ => Flush(), TaskScheduler.Default);
    }

    private void Flush()
    {
        T value;
        lock (gate)
        {
            value = pending;
            pending = default!;
            flushScheduled = false;
            lastDelivery = DateTime.UtcNow;
        }

        if (context is null)
        {
            handler(value);
        }
        else
        {
            context.Post(_ => handler(value), null);
        }
    }
}
