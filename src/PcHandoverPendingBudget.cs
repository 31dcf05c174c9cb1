/*
 * Limits how long allocation may keep waiting for a previous connection to clear: 84 seconds from
 * the first SelectAsync on the instance, shared by later calls. SelectAsync makes one normal try
 * with the caller's fallback. If the service reports pending, it records when pending started,
 * calls onPending and the one-shot NotifyEnded hook, then retries with no fallback after waits of
 * 3, 5 and then 10 seconds, or the server's longer hint. It stops when a server is returned or the
 * next wait would reach the deadline. Clock and delay are injectable.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

internal sealed class PcHandoverPendingBudget
{
    private const int MaxMilliseconds = 84000;
    private readonly Func<long> clock;
    private readonly Func<int, CancellationToken, Task> delay;
    private readonly Action onPending;
    /// <summary>
    /// Set on the first SelectAsync and never reset, so every later call on the instance shares the
    /// same deadline.
    /// </summary>
    private long? firstIssue;
    internal Func<CancellationToken, Task> NotifyEnded { private get; set; }
    internal int SpentMilliseconds { get; private set; }
    /// <summary>
    /// The clock reading at which the budget first entered its pending wait; null before.
    /// </summary>
    internal long? Stopped { get; private set; }
    /// <summary>
    /// For example, with a first call at clock 1000 and now 50000, 84000 − 49000 = 35000 remains.
    /// The value never goes below 0.
    /// </summary>
    internal int RemainingMilliseconds
    {
        get
        {
            if (!firstIssue.HasValue)
            { return MaxMilliseconds; }
            return (int)Math.Max(0, MaxMilliseconds
                - Math.Max(0, clock() - firstIssue.Value));
        }
    }

    internal PcHandoverPendingBudget(Action onPending = null)
        : this(DefaultClock, Task.Delay, onPending) { }

    private static long DefaultClock()
    {
        // Converts Stopwatch ticks to milliseconds.
        return (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
    }

    internal PcHandoverPendingBudget(
        Func<long> clock, Func<int, CancellationToken, Task> delay, Action onPending = null)
    {
        this.clock = clock;
        this.delay = delay;
        this.onPending = onPending;
    }

    internal async Task<string> SelectAsync(
        Func<int, Func<string>, Task<string>> select,
        int initialTimeout,
        Func<string> fallback,
        Func<bool> current,
        CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        if (!current()) { throw new OperationCanceledException(); }
        if (!firstIssue.HasValue)
        { firstIssue = clock(); }
        long deadline = firstIssue.Value + MaxMilliseconds;
        int firstTimeout = Math.Min(initialTimeout, RemainingMilliseconds);
        if (firstTimeout < 1)
        { throw new PcAllocationTransport.PreviousConnectionPending(); }
        int serverDelay;
        try
        {
            string value = await select(firstTimeout, fallback);
            cancel.ThrowIfCancellationRequested();
            if (!current()) { throw new OperationCanceledException(); }
            // A result that arrives at or after the deadline is turned into pending instead of
            // being returned.
            if (clock() < deadline)
            { return value; }
            throw new PcAllocationTransport.PreviousConnectionPending();
        }
        catch (PcAllocationTransport.PreviousConnectionPending pending)
        { serverDelay = pending.RetryAfterMilliseconds; }
        cancel.ThrowIfCancellationRequested();
        if (!current()) { throw new OperationCanceledException(); }
        if (!Stopped.HasValue)
        { Stopped = clock(); }
        if (onPending != null)
        { onPending(); }
        long start = clock();
        Func<string> noFallback =
            () => { throw new PcAllocationTransport.PreviousConnectionPending(); };
        try
        {
            // The hook is read and cleared before it is awaited, so each assignment runs at most
            // once.
            Func<CancellationToken, Task> notify = NotifyEnded;
            NotifyEnded = null;
            if (notify != null && RemainingMilliseconds > 0)
            {
                await notify(cancel);
                cancel.ThrowIfCancellationRequested();
                if (!current()) { throw new OperationCanceledException(); }
            }
            for (int retry = 0; ; retry++)
            {
                cancel.ThrowIfCancellationRequested();
                if (!current()) { throw new OperationCanceledException(); }
                // For example, with a server hint of 4000 the waits are 4000, then 5000, then
                // 10000 on every later retry.
                int wait = Math.Max(serverDelay,
                    retry == 0 ? 3000 : retry == 1 ? 5000 : 10000);
                // Gives up instead of sleeping when the wait would reach or pass the deadline.
                if (deadline - clock() <= wait)
                { throw new PcAllocationTransport.PreviousConnectionPending(); }
                await delay(wait, cancel);
                cancel.ThrowIfCancellationRequested();
                if (!current()) { throw new OperationCanceledException(); }
                long remaining = deadline - clock();
                if (remaining <= 0)
                { throw new PcAllocationTransport.PreviousConnectionPending(); }
                try
                {
                    string value = await select((int)Math.Min(PcAllocationDeadline.WaitMilliseconds, remaining), noFallback);
                    cancel.ThrowIfCancellationRequested();
                    if (!current()) { throw new OperationCanceledException(); }
                    // A late result falls through to the next loop pass, where the deadline check
                    // throws pending.
                    if (clock() < deadline)
                    { return value; }
                }
                catch (PcAllocationTransport.PreviousConnectionPending pending)
                { serverDelay = pending.RetryAfterMilliseconds; }
            }
        }
        finally
        {
            // Adds the time spent in this pending phase, capped so the total never exceeds 84000.
            SpentMilliseconds += (int)Math.Min(
                MaxMilliseconds - SpentMilliseconds,
                Math.Max(0, clock() - start));
        }
    }
}
