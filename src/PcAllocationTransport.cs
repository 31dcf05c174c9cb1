/*
 * Chooses a server through a central HTTPS allocation service, with a local random fallback, and
 * builds the ticket body for connecting to it. PrepareTicketAsync snapshots the visible and tried
 * server sets and hands selection to PcAllocationAttempt, which runs it once and turns the chosen
 * server into a ticket marked "selected" or "fallback". SelectAsync retries while the service
 * reports a previous connection still pending, using either a PcHandoverPendingBudget or a fixed
 * 12-second loop. Each try is SelectOnceAsync, which races SendAsync against the
 * PcAllocationDeadline timer. SendAsync posts JSON, bounds request and response sizes, and maps
 * the reply to a server, an explicit wait (null) or an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Each instance serves one allocation: started admits a single SelectTicketAsync run and finished
/// admits a single TicketBody. Once finished is set, every later step cancels.
/// </summary>
internal sealed class PcAllocationAttempt
{
    /// <summary>
    /// Sent with the request; ValidateSelection requires the service to echo it back unchanged.
    /// </summary>
    internal readonly string RequestId = Guid.NewGuid().ToString("N");
    private int finished;
    private int started;
    internal Dictionary<string, object> TicketBody(
        string username, string password, string device, string node, bool fallback)
    {
        if (string.IsNullOrEmpty(node))
        { throw new ArgumentException("Missing server"); }
        // CompareExchange lets TicketBody succeed only once; a second call, or a call after
        // Cancel, throws.
        if (Interlocked.CompareExchange(ref finished, 1, 0) != 0)
        { throw new OperationCanceledException("Attempt already finished"); }
        return new Dictionary<string, object>
        {
            { "username", username }, { "password", password },
            { "deviceId", device }, { "serverId", node },
            { "allocation", new Dictionary<string, object>
                { { "mode", fallback ? "fallback" : "selected" }, { "requestId", RequestId } } }
        };
    }
    internal void Cancel() { Interlocked.Exchange(ref finished, 1); }
    /// <summary>
    /// Copies the sets again so the fallback and the final check below use fixed contents for the
    /// whole selection.
    /// </summary>
    internal async Task<Dictionary<string, object>> SelectTicketAsync(
        string username, string password, string device, ISet<string> eligible,
        ISet<string> attempted,
        Func<string, Func<string>, CancellationToken, Task<string>> select,
        CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        if (Volatile.Read(ref finished) != 0)
        { throw new OperationCanceledException(); }
        if (Interlocked.CompareExchange(ref started, 1, 0) != 0)
        { throw new OperationCanceledException("Attempt already started"); }
        HashSet<string> candidates = new HashSet<string>(eligible);
        HashSet<string> tried = new HashSet<string>(attempted);
        bool fallback = false;
        try
        {
            // The fallback delegate runs only when the central answer is unavailable or late. It
            // sets fallback to true so the ticket records the "fallback" mode.
            string node = await select(RequestId, delegate
            {
                cancel.ThrowIfCancellationRequested();
                if (Volatile.Read(ref finished) != 0)
                { throw new OperationCanceledException(); }
                fallback = true;
                return PcAllocationDeadline.SelectCachedRandom(candidates, tried);
            }, cancel);
            cancel.ThrowIfCancellationRequested();
            if (Volatile.Read(ref finished) != 0)
            { throw new OperationCanceledException(); }
            // Null means no server, either an explicit wait from the service or a fallback that
            // found nothing, and the attempt is then finished.
            if (node == null)
            {
                Cancel();
                return null;
            }
            // Rechecks the result against the snapshots whichever path produced it, central or
            // fallback.
            if (!candidates.Contains(node) || tried.Contains(node))
            { throw new InvalidOperationException("Invalid selected server"); }
            return TicketBody(username, password, device, node, fallback);
        }
        catch
        {
            // Any failure, including cancellation, marks the attempt finished so it cannot be
            // reused.
            Cancel();
            throw;
        }
    }
}

internal static class PcAllocationTransport
{
    internal sealed class PreviousConnectionPending : Exception
    {
        /// <summary>
        /// Zero when no retry hint was given or the hint was not requested.
        /// </summary>
        internal readonly int RetryAfterMilliseconds;
        internal PreviousConnectionPending(int retryAfterMilliseconds = 0)
            : base("이전 연결 정리를 확인 중입니다. 잠시 후 다시 시도해 주세요.")
        { RetryAfterMilliseconds = retryAfterMilliseconds; }
    }
    /// <summary>
    /// Exceptions from the diagnostic callback are swallowed, so logging can never break an
    /// allocation.
    /// </summary>
    private static void Emit(Action<string> diagnostic, string label)
    {
        try
        {
            if (diagnostic != null)
            { diagnostic(label); }
        }
        catch
        { }
    }
    internal static Task<Dictionary<string, object>> PrepareTicketAsync(
        PcAllocationAttempt attempt, string username, string password, string deviceId,
        long registrationId, ISet<string> visible, ISet<string> tried,
        Func<bool> current, CancellationToken cancel,
        int waitMilliseconds = PcAllocationDeadline.WaitMilliseconds, Action<string> diagnostic = null,
        PcHandoverPendingBudget handover = null)
    {
        // The same snapshot objects go both into the HTTP request's eligible and attempted lists
        // and into the selection checks, so the service and the validation see the same sets.
        HashSet<string> eligibleSnapshot = new HashSet<string>(visible);
        HashSet<string> triedSnapshot = new HashSet<string>(tried);
        return attempt.SelectTicketAsync(username, password, deviceId,
            eligibleSnapshot, triedSnapshot,
            delegate(string id, Func<string> random, CancellationToken token)
            {
                return SelectAsync(username, password, deviceId, registrationId, id,
                    eligibleSnapshot, triedSnapshot, random, current, token,
                    waitMilliseconds, diagnostic, handover);
            }, cancel);
    }
    internal static Task<string> SelectAsync(
        string username, string password, string deviceId, long registrationId,
        string requestId, ISet<string> visible, ISet<string> attempted,
        Func<string> fallback, Func<bool> current, CancellationToken cancel,
        int waitMilliseconds = PcAllocationDeadline.WaitMilliseconds, Action<string> diagnostic = null,
        PcHandoverPendingBudget handover = null)
    {
        Func<int, Func<string>, Task<string>> select = delegate(int timeout, Func<string> onUnavailable)
        {
            return SelectOnceAsync(username, password, deviceId, registrationId,
                requestId, visible, attempted, onUnavailable, current, cancel, timeout,
                diagnostic, handover != null);
        };
        // With a handover budget, pending waits draw on its shared 84-second allowance; otherwise
        // the fixed 12-second recheck loop applies.
        if (handover != null)
        { return handover.SelectAsync(select, waitMilliseconds, fallback, current, cancel); }
        return SelectWithPendingRechecksAsync(
            select, waitMilliseconds, fallback, current, cancel);
    }

    /// <summary>
    /// Makes at most 10 tries within 12 seconds. The first uses the caller's wait, later ones use
    /// min(2000, time left), with 1 second between tries. If the service reports pending at 11.2 s,
    /// 11.2 + 1 ≥ 12, so the exception is rethrown instead of waiting.
    /// </summary>
    internal static async Task<string> SelectWithPendingRechecksAsync(
        Func<int, Func<string>, Task<string>> select,
        int initialWaitMilliseconds,
        Func<string> fallback,
        Func<bool> current,
        CancellationToken cancel)
    {
        Stopwatch clock = Stopwatch.StartNew();
        Func<string> onUnavailable = fallback;
        for (int attempt = 0; attempt < 10; attempt++)
        {
            cancel.ThrowIfCancellationRequested();
            if (!current()) { throw new OperationCanceledException(); }
            long budget = 12000L - clock.ElapsedMilliseconds;
            if (budget <= 0)
            { throw new PreviousConnectionPending(); }
            int timeout = attempt == 0 ? initialWaitMilliseconds
                : (int)Math.Min(PcAllocationDeadline.WaitMilliseconds, budget);
            try
            { return await select(timeout, onUnavailable); }
            catch (PreviousConnectionPending)
            {
                if (attempt == 9 || clock.ElapsedMilliseconds + 1000L >= 12000L)
                { throw; }
                // After the first pending reply, fallback is replaced with a delegate that throws
                // pending, so a random local pick can happen only on the first try.
                onUnavailable = () => { throw new PreviousConnectionPending(); };
                await Task.Delay(1000, cancel);
            }
        }
        throw new PreviousConnectionPending();
    }
    internal static Task<string> SelectOnceAsync(
        string username, string password, string deviceId, long registrationId,
        string requestId, ISet<string> visible, ISet<string> attempted,
        Func<string> fallback, Func<bool> current, CancellationToken cancel,
        int waitMilliseconds = PcAllocationDeadline.WaitMilliseconds, Action<string> diagnostic = null,
        bool handover = false)
    {
        if (waitMilliseconds < 1 || waitMilliseconds > PcAllocationDeadline.WaitMilliseconds)
        { throw new ArgumentOutOfRangeException("waitMilliseconds"); }
        // A new gate per try keeps error statuses from earlier tries from blocking this try's
        // fallback.
        PcAllocationDeadline.ResponseGate gate =
            new PcAllocationDeadline.ResponseGate();
        return PcAllocationDeadline.SelectForTestAsync(
            delegate(CancellationToken token)
            {
                // The request is given the lifetime token from SelectForTestAsync, so it stops
                // once the race is decided and the call ends.
                return SendAsync(new Uri("https://api.allocation.example/server-allocate"), username, password, deviceId, registrationId,
                    requestId, visible, attempted, token, gate, diagnostic, handover);
            },
            fallback, current, cancel, waitMilliseconds, gate.AllowsFallback);
    }
    /// <summary>
    /// Sends one request without a deadline race or diagnostics, mapping the reply with the same
    /// rules as SendAsync.
    /// </summary>
    internal static Task<string> RequestAsync(
        string username, string password, string deviceId, long registrationId,
        string requestId, ISet<string> visible, ISet<string> attempted,
        CancellationToken cancel, PcAllocationDeadline.ResponseGate gate = null)
    {
        return SendAsync(new Uri("https://api.allocation.example/server-allocate"), username, password, deviceId, registrationId,
            requestId, visible, attempted, cancel, gate, null, false);
    }

    internal static async Task<string> SendAsync(
        Uri request,
        string username, string password, string deviceId, long registrationId,
        string requestId, ISet<string> visible, ISet<string> attempted,
        CancellationToken cancel,
        PcAllocationDeadline.ResponseGate gate = null,
        Action<string> diagnostic = null,
        bool handover = false)
    {
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        Dictionary<string, object> body = new Dictionary<string, object>
        {
            { "username", username },
            { "password", password },
            { "deviceId", deviceId },
            { "registrationId", registrationId },
            { "requestId", requestId },
            { "eligible", new List<string>(visible).ToArray() },
            { "attempted", new List<string>(attempted).ToArray() }
        };
        // The serialized request is limited to 8192 bytes and is rejected before anything is sent.
        byte[] data = Encoding.UTF8.GetBytes(serializer.Serialize(body));
        if (data.Length > 8192)
        { throw new ArgumentException("Allocation request too large"); }
        using (HttpClientHandler handler = new HttpClientHandler())
        {
            // Redirects and the system proxy are both turned off, so the request goes only to the
            // given URI.
            handler.AllowAutoRedirect = false;
            handler.UseProxy = false;
            using (HttpClient client = new HttpClient(handler))
            using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, request))
            {
                // The HttpClient timeout is disabled; how long the call runs depends only on the
                // cancellation token.
                client.Timeout = Timeout.InfiniteTimeSpan;
                message.Content = new ByteArrayContent(data);
                message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                HttpResponseMessage response = null;
                try
                {
                    cancel.ThrowIfCancellationRequested();
                    // ResponseHeadersRead returns as soon as headers arrive, so the gate sees the
                    // status even if the deadline passes while the body is still being read.
                    response = await client.SendAsync(
                        message, HttpCompletionOption.ResponseHeadersRead,
                        cancel).ConfigureAwait(false);
                    int status = (int)response.StatusCode;
                    if (gate != null)
                    { gate.Observe(status); }
                    Emit(diagnostic, status == 200 ? "allocation-http-ok"
                        : status == 503 ? "allocation-http-unavailable" : "allocation-http-rejected");
                    // Statuses other than 200 and 503 are rejected before the body is read.
                    if (status != 200 && status != 503)
                    { PcAllocationDeadline.CheckHttpStatus(status, null); }
                    using (System.IO.Stream stream =
                        await response.Content.ReadAsStreamAsync()
                            .ConfigureAwait(false))
                    using (MemoryStream output = new MemoryStream())
                    {
                        byte[] buffer = new byte[2048];
                        int read;
                        while ((read = await stream.ReadAsync(
                            buffer, 0, buffer.Length, cancel)
                                .ConfigureAwait(false)) > 0)
                        {
                            // Reading stops with an error once the body would exceed 16384 bytes.
                            if (output.Length + read > 16384)
                            { throw new InvalidDataException("Allocation response too large"); }
                            output.Write(buffer, 0, read);
                        }
                        cancel.ThrowIfCancellationRequested();
                        Dictionary<string, object> payload;
                        // An unparseable body after 200 throws Unavailable, which allows fallback.
                        // After 503 it throws UnauthorizedAccessException, and the gate stays
                        // blocked.
                        try
                        {
                            payload = serializer.Deserialize<Dictionary<string, object>>(
                            Encoding.UTF8.GetString(output.ToArray()));
                        }
                        catch
                        {
                            if (response.StatusCode == HttpStatusCode.OK)
                            { throw new PcAllocationDeadline.Unavailable(); }
                            throw new UnauthorizedAccessException();
                        }
                        object value;
                        string code = payload != null
                            && payload.TryGetValue("code", out value) ? value as string : null;
                        // Only a 503 confirmed by its ALLOCATION_UNAVAILABLE code clears the gate.
                        // A 503 with any other code then fails CheckHttpStatus.
                        if (status == 503 && code == "ALLOCATION_UNAVAILABLE" && gate != null)
                        { gate.ConfirmUnavailable(); }
                        PcAllocationDeadline.CheckHttpStatus(status, code);
                        object requestValue;
                        object candidatesValue;
                        object waitValue;
                        // A 200 reply that lacks requestId, candidates or a boolean wait counts as
                        // unavailable, so fallback may be used.
                        if (payload == null || !payload.TryGetValue("requestId", out requestValue)
                            || !payload.TryGetValue("candidates", out candidatesValue)
                            || !payload.TryGetValue("wait", out waitValue)
                            || !(waitValue is bool))
                        { throw new PcAllocationDeadline.Unavailable(); }
                        System.Collections.IEnumerable rows =
                            candidatesValue as System.Collections.IEnumerable;
                        // A string is also IEnumerable (of chars), so it is excluded explicitly
                        // and candidates must be a real array.
                        if (rows == null || candidatesValue is string)
                        { throw new PcAllocationDeadline.Unavailable(); }
                        List<string> candidates = new List<string>();
                        foreach (object row in rows)
                        {
                            if (!(row is string))
                            { throw new PcAllocationDeadline.Unavailable(); }
                            candidates.Add((string)row);
                        }
                        string selected = PcAllocationDeadline.ValidateSelection(requestId,
                            requestValue as string, candidates.ToArray(), (bool)waitValue,
                            visible, attempted);
                        object reasonValue;
                        // An explicit wait that gives the PREVIOUS_CONNECTION_PENDING reason
                        // becomes a PreviousConnectionPending exception, carrying a retry hint
                        // only in handover mode. A wait without that reason returns null.
                        if (selected == null && payload.TryGetValue("reason", out reasonValue)
                            && reasonValue is string
                            && (string)reasonValue == "PREVIOUS_CONNECTION_PENDING")
                        {
                            throw new PreviousConnectionPending(
                                handover ? PendingRetryAfter(response, payload) : 0);
                        }
                        Emit(diagnostic, selected == null ? "allocation-explicit-wait"
                            : "allocation-candidate-validated");
                        return selected;
                    }
                }
                catch (HttpRequestException ex)
                {
                    // In handover mode a TLS failure is never treated as unavailable. A failure
                    // before any response is Unavailable, while a failure after the response
                    // arrived is rethrown, which does not permit fallback.
                    cancel.ThrowIfCancellationRequested();
                    if (handover && IsTlsFailure(ex))
                    { throw new UnauthorizedAccessException("VPN 서버 인증서를 확인하지 못했습니다.", ex); }
                    if (response == null)
                    { throw new PcAllocationDeadline.Unavailable(); }
                    throw;
                }
                finally
                {
                    if (response != null)
                    { response.Dispose(); }
                }
            }
        }
    }
    /// <summary>
    /// Takes the larger of the body's retryAfterSeconds (integer values only, with negatives
    /// treated as 0) and the Retry-After header, either its delta or its date minus now, rounded
    /// up. The result is capped at int.MaxValue/1000 seconds and returned in ms; for example, a
    /// body of 5 and a header of 7.2 s give 8000.
    /// </summary>
    internal static int PendingRetryAfter(
        HttpResponseMessage response, Dictionary<string, object> body)
    {
        object value;
        long seconds = 0;
        if (body.TryGetValue("retryAfterSeconds", out value)
            && (value is int || value is long))
        { seconds = Math.Max(0, Convert.ToInt64(value)); }
        RetryConditionHeaderValue retry = response.Headers.RetryAfter;
        TimeSpan? delta = retry == null ? null : retry.Delta;
        if (retry != null && retry.Date.HasValue)
        { delta = retry.Date.Value - DateTimeOffset.UtcNow; }
        if (delta.HasValue)
        { seconds = Math.Max(seconds, (long)Math.Ceiling(delta.Value.TotalSeconds)); }
        return ((int)Math.Min((long)int.MaxValue / 1000, seconds)) * 1000;
    }
    /// <summary>
    /// Walks the whole inner-exception chain, because the TLS error is usually wrapped inside the
    /// HttpRequestException.
    /// </summary>
    internal static bool IsTlsFailure(Exception error)
    {
        for (Exception current = error; current != null; current = current.InnerException)
        {
            if (current is AuthenticationException)
            { return true; }
            WebException web = current as WebException;
            if (web != null && (web.Status == WebExceptionStatus.TrustFailure
                || web.Status == WebExceptionStatus.SecureChannelFailure))
            { return true; }
        }
        return false;
    }
}
