/*
 * Holds the rules for choosing a server during allocation: checking the central service's answer,
 * picking a random local fallback, mapping HTTP status to outcomes, and racing the central request
 * against a deadline. SelectForTestAsync runs the request on the thread pool and waits for it or a
 * timer. It returns the request's result when the request finishes first without throwing
 * Unavailable, and otherwise calls the fallback, unless the optional fallbackAllowed check
 * refuses. Unavailable is the one exception that permits fallback. ResponseGate lets the HTTP
 * layer record an unconfirmed error status so that fallback is then refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class PcAllocationDeadline
{
    /// <summary>
    /// Caps the number of servers tried in one allocation. Both ValidateSelection and
    /// SelectCachedRandom stop at this count.
    /// </summary>
    internal const int MaxAttempts = 5;
    public const int WaitMilliseconds = 2000;
    internal sealed class Unavailable : Exception { }
    /// <summary>
    /// Accepts the service's answer only if it echoes the request id, the candidate count fits the
    /// remaining attempt budget, and the wait flag agrees with the list. For example, with 3
    /// servers already attempted, at most 2 candidates are allowed. It returns the first candidate,
    /// or null for an explicit wait, and any violation throws Unavailable.
    /// </summary>
    internal static string ValidateSelection(
        string expected,
        string received,
        string[] candidates,
        bool wait,
        ISet<string> visible,
        ISet<string> attempted)
    {
        // The last condition means wait=true must come with an empty list and wait=false with at
        // least one candidate.
        if (string.IsNullOrEmpty(expected)
            || expected != received
            || candidates == null
            || visible == null
            || attempted == null
            || attempted.Count > MaxAttempts
            || candidates.Length > MaxAttempts - attempted.Count
            || wait != (candidates.Length == 0))
        {
            throw new Unavailable();
        }
        HashSet<string> unique = new HashSet<string>();
        // Only the first candidate is returned, but every candidate must be non-empty, visible,
        // not yet attempted and not repeated.
        foreach (string value in candidates)
        {
            if (string.IsNullOrEmpty(value)
                || !visible.Contains(value)
                || attempted.Contains(value)
                || !unique.Add(value))
            {
                throw new Unavailable();
            }
        }
        return wait ? null : candidates[0];
    }

    /// <summary>
    /// Picks uniformly among eligible servers not yet attempted, using a cryptographic random
    /// source. It returns null when the attempt cap is reached or no server remains.
    /// </summary>
    internal static string SelectCachedRandom(ISet<string> eligible, ISet<string> attempted)
    {
        if (eligible == null || attempted == null)
        {
            throw new ArgumentNullException();
        }
        if (attempted.Count >= MaxAttempts)
        {
            return null;
        }
        List<string> candidates = new List<string>();
        foreach (string value in eligible)
        {
            if (!string.IsNullOrEmpty(value) && !attempted.Contains(value))
            {
                candidates.Add(value);
            }
        }
        if (candidates.Count == 0)
        {
            return null;
        }
        using (RandomNumberGenerator random = RandomNumberGenerator.Create())
        {
            byte[] bytes = new byte[4];
            // This is rejection sampling: limit is the largest multiple of the count that is at
            // most 2^32. With 3 candidates, 2^32 mod 3 = 1, so limit is 4294967295 and only that
            // one value is redrawn, which keeps every index equally likely.
            ulong limit = ((ulong)uint.MaxValue + 1UL)
                - ((ulong)uint.MaxValue + 1UL) % (uint)candidates.Count;
            uint value;
            do
            {
                random.GetBytes(bytes); value = BitConverter.ToUInt32(bytes, 0);
            }
            while (value >= limit);
            return candidates[(int)(value % (uint)candidates.Count)];
        }
    }

    /// <summary>
    /// A status of 200 passes. A 503 with the ALLOCATION_UNAVAILABLE code throws Unavailable, which
    /// permits fallback. Any other combination, including 503 with another code, throws
    /// UnauthorizedAccessException, which does not.
    /// </summary>
    internal static void CheckHttpStatus(int status, string code)
    {
        if (status == 200)
        { return; }
        if (status == 503 && code == "ALLOCATION_UNAVAILABLE")
        { throw new Unavailable(); }
        throw new UnauthorizedAccessException("Allocation response rejected");
    }

    public static Task<string> SelectAsync(
        Func<CancellationToken, Task<string>> central,
        Func<string> fallback,
        Func<bool> current,
        CancellationToken cancel)
    {
        return SelectForTestAsync(central, fallback, current, cancel, WaitMilliseconds);
    }

    internal sealed class ResponseGate
    {
        /// <summary>
        /// Holds 0 or 1 and is changed with Interlocked, because Observe runs inside the request
        /// task while AllowsFallback is read by the waiting side.
        /// </summary>
        private int blocked;
        /// <summary>
        /// Any non-200 status blocks fallback until ConfirmUnavailable clears it after the body
        /// proves the 503 was ALLOCATION_UNAVAILABLE.
        /// </summary>
        internal void Observe(int status)
        {
            if (status != 200)
            { Interlocked.Exchange(ref blocked, 1); }
        }
        internal void ConfirmUnavailable()
        { Interlocked.Exchange(ref blocked, 0); }
        internal bool AllowsFallback()
        { return Volatile.Read(ref blocked) == 0; }
    }

    internal static async Task<string> SelectForTestAsync(
        Func<CancellationToken, Task<string>> central,
        Func<string> fallback,
        Func<bool> current,
        CancellationToken cancel,
        int milliseconds,
        Func<bool> fallbackAllowed = null)
    {
        // The wait must be between 1 and 2000 ms, so a caller cannot stretch the deadline beyond
        // WaitMilliseconds.
        if (milliseconds < 1 || milliseconds > WaitMilliseconds)
        { throw new ArgumentOutOfRangeException(); }
        cancel.ThrowIfCancellationRequested();
        if (!current()) { throw new OperationCanceledException(); }
        // Two linked sources are used: timer stops the delay and lifetime stops the request. Both
        // are cancelled in finally, so neither outlives this call.
        using (CancellationTokenSource lifetime =
            CancellationTokenSource.CreateLinkedTokenSource(cancel))
        using (CancellationTokenSource timer =
            CancellationTokenSource.CreateLinkedTokenSource(cancel))
        {
            Task<string> request = null;
            try
            {
                Task deadline = Task.Delay(milliseconds, timer.Token);
                CancellationToken requestToken = lifetime.Token;
                // Task.Run means a provider that blocks synchronously cannot hold up the deadline
                // race. A provider that returns a null task is treated as an error.
                request = Task.Run(async delegate
                {
                    requestToken.ThrowIfCancellationRequested();
                    Task<string> task = central(requestToken);
                    if (task == null)
                    { throw new InvalidOperationException("Invalid provider"); }
                    return await task.ConfigureAwait(false);
                }, requestToken);
                // WhenAny does not rethrow, so a faulted request shows its exception only when
                // awaited below.
                Task first = await Task.WhenAny(request, deadline);
                cancel.ThrowIfCancellationRequested();
                if (!current()) { throw new OperationCanceledException(); }
                // If the request finished first, a result is returned and Unavailable falls
                // through to fallback, while any other exception propagates. If the deadline won,
                // the request is abandoned and fallback follows.
                if (ReferenceEquals(first, request))
                {
                    try
                    {
                        return await request;
                    }
                    catch (Unavailable)
                    { }
                }
                cancel.ThrowIfCancellationRequested();
                if (!current()) { throw new OperationCanceledException(); }
                // The gate refuses when the deadline passed, or Unavailable was thrown, after a
                // non-200 status that the body never confirmed as unavailable.
                if (fallbackAllowed != null && !fallbackAllowed())
                { throw new UnauthorizedAccessException("Unverified error response"); }
                return fallback();
            }
            finally
            {
                timer.Cancel();
                lifetime.Cancel();
                if (request != null)
                {
                    // The continuation runs only for a faulted request and reads its Exception, so
                    // an abandoned request's error is not left unobserved.
                    request.ContinueWith(
                        delegate(Task<string> completed) { var ignored = completed.Exception; },
                        CancellationToken.None,
                        TaskContinuationOptions.NotOnRanToCompletion
                            | TaskContinuationOptions.NotOnCanceled
                            | TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default);
                }
            }
        }
    }
}
