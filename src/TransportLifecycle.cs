/*
 * Small policies and helpers for the connection lifecycle. ConnectionAttemptBudget bounds one
 * attempt with a deadline linked to user cancellation and runs cleanup when only the deadline
 * fired, while ConnectionRecoveryPolicy, InternetNoticePolicy and LiveHealthPolicy turn clock
 * readings and link or health observations into decisions for their callers. DirectoryCache keeps
 * a per-user, DPAPI-protected copy of the server directory, validated on both save and load.
 * IkeConnectClient posts credentials over HTTPS and checks the returned IKEv2 identity and secret;
 * the remaining types label carriers, word expiry notices and record opt-in timing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mime;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Diagnostics;
using Microsoft.Win32;

namespace EllaVan
{
    internal static class CarrierLabel
    {
        // Server-owned NAT egress contract. Unknown endpoints
        // stay honest instead of being mislabelled as SK.
        internal static string ForEndpoint(string endpoint)
        {
            // Only the part before the first colon is compared, so host:port endpoints match; null
            // becomes empty and gets the default label.
            string address = (endpoint ?? "").Split(':')[0];
            switch (address)
            {
                case "203.0.113.10": case "203.0.113.11": case "203.0.113.12": case "203.0.113.13": return "SK브로드밴드";
                case "203.0.113.14": return "다우기술";
                default: return "통신사 미등록";
            }
        }
    }

    internal static class ConnectionAttemptBudget
    {
        /// <summary>
        /// Returns the attempt's result, or false when only the deadline expired; user cancellation
        /// always propagates.
        /// </summary>
        internal static async Task<bool> RunAsync(
            Func<CancellationToken, Task<bool>> attempt,
            Func<Task> cleanup,
            CancellationToken user,
            int milliseconds = 15000,
            Action onDeadlineExpired = null)
        {
            // Callers clamp their budget with Math.Max(1, Math.Min(15000, ...)) to stay in this
            // range.
            if (milliseconds < 1 || milliseconds > 15000)
                throw new ArgumentOutOfRangeException("milliseconds");
            using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(user))
            {
                deadline.CancelAfter(milliseconds);
                try
                {
                    deadline.Token.ThrowIfCancellationRequested();
                    bool result = await attempt(deadline.Token);
                    // A result produced after the deadline fired is treated as expired, so a late
                    // success goes through cleanup instead of being returned.
                    deadline.Token.ThrowIfCancellationRequested();
                    return result;
                }
                catch (OperationCanceledException) when (!user.IsCancellationRequested && deadline.IsCancellationRequested)
                {
                    // The filter catches deadline expiry only. Cleanup runs first; a user cancel
                    // during cleanup still wins, and a throwing onDeadlineExpired is ignored.
                    await cleanup(); user.ThrowIfCancellationRequested();
                    try { onDeadlineExpired?.Invoke(); } catch { }
                    return false;
                }
            }
        }
    }

    // Opt-in measurement only. Never writes server data, credentials, paths,
    // IP, or error text, and never alters the connection transaction.
    internal static class ConnectionTiming
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// Calls compile away unless the caller defines WELTALIO_LATENCY_DIAGNOSTICS.
        /// </summary>
        [System.Diagnostics.Conditional("WELTALIO_LATENCY_DIAGNOSTICS")]
        internal static void Mark(string stage)
        {
            try
            {
                // Each process appends tab-separated lines to its own file named by process id;
                // any I/O failure is swallowed.
                string directory = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "WELTALIO", "connection-timing");
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory,
                    "timing-" + Process.GetCurrentProcess().Id + ".tsv"),
                    DateTime.UtcNow.ToString("O") + "\t" + Clock.ElapsedMilliseconds + "\t" + stage + Environment.NewLine);
            }
            catch { }
        }
    }

    internal sealed class LocalConnectionAttempt
    {
        /// <summary>
        /// A new random id per attempt keeps its single emitted line distinct.
        /// </summary>
        private readonly string id = Guid.NewGuid().ToString("N");
        private readonly Func<long> elapsed;
        private readonly Action<string> emit;
        private int completed;
        internal LocalConnectionAttempt(Func<long> elapsed = null, Action<string> emit = null)
        {
            // Without an injected clock, elapsed time counts from construction.
            if (elapsed == null) { Stopwatch watch = Stopwatch.StartNew(); elapsed = () => watch.ElapsedMilliseconds; }
            this.elapsed = elapsed;
            this.emit = emit ?? (line => { });
        }
        internal void Finish(string outcome)
        {
            // Any other outcome is ignored without using up the single emission.
            if (outcome != "READY" && outcome != "CANCELLED_UNCLASSIFIED" && outcome != "ERROR_UNCLASSIFIED")
                return;
            // Only the first qualifying Finish emits, even across threads.
            if (Interlocked.Exchange(ref completed, 1) != 0) return;
            try
            {
                long milliseconds = elapsed();
                // Negative elapsed time is dropped, and failures in emit are swallowed.
                if (milliseconds < 0) return;
                emit("local-native-to-address-ready-v1:" + id + ":" + outcome + ":" +
                    milliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            catch { }
        }
    }

    // Protected for this Windows account only; no .NET support files are added.
    internal static class DirectoryCache
    {
        /// <summary>
        /// 24 × 60 × 60 × 1000 = 86400000 ms, one day.
        /// </summary>
        internal const long OfflineRetentionMilliseconds = 24L * 60L * 60L * 1000L;
        private static readonly object Gate = new object();
        /// <summary>
        /// The SHA-256 of the user name is used both in the file name and as DPAPI entropy, tying
        /// each file to that user name.
        /// </summary>
        private static byte[] Binding(string user)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(user));
        }
        private static string FileName(string user)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WELTALIO", "DirectoryCache", BitConverter.ToString(Binding(user)).Replace("-", "") + ".bin");
        }
        internal static void Save(string user, string json)
        {
            // Gate serialises Save, Load and Clear within this process.
            lock (Gate)
            {
                string temporary = null;
                try
                {
                    // Never persist a fresh-but-unusable directory: it could
                    // mask a later refresh/rotation error.
                    DirectoryDecoder.Accept(new DirectoryState(false), json, 0L);
                    // The save time is stored with the body so Load can enforce the retention
                    // window.
                    byte[] plain = Encoding.UTF8.GetBytes(new JavaScriptSerializer()
                        .Serialize(new { saved = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), body = json }));
                    // Oversized payloads are not cached at all; Load separately rejects files over
                    // 540000 bytes.
                    if (plain.Length > 530000) return;
                    byte[] protectedData;
                    // The plain bytes are cleared whether protection succeeds or throws.
                    try { protectedData = System.Security.Cryptography.ProtectedData.Protect(plain, Binding(user),
                        System.Security.Cryptography.DataProtectionScope.CurrentUser); }
                    finally { Array.Clear(plain, 0, plain.Length); }
                    string path = FileName(user);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Writing a uniquely named temporary file with CreateNew and flushing to disk
                    // before the swap means readers see either the old file or the complete new
                    // one.
                    temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    using (FileStream destination = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        destination.Write(protectedData, 0, protectedData.Length);
                        destination.Flush(true);
                    }
                    // replace retains the canonical name in every initial-create
                    // conflict order and removes its backup atomically.
                    if (File.Exists(path)) File.Replace(temporary, path, null);
                    else File.Move(temporary, path);
                    // Nulling temporary after the swap keeps the finally from deleting the
                    // committed file; after any earlier failure the temporary is removed.
                    temporary = null;
                }
                catch { }
                finally { if (temporary != null) { try { File.Delete(temporary); } catch { } } }
            }
        }
        /// <summary>
        /// Returns null for a missing, oversized, unreadable, expired or invalid cache instead of
        /// throwing.
        /// </summary>
        internal static string Load(string user)
        {
            lock (Gate)
            {
                try
                {
                    string path = FileName(user);
                    if (!File.Exists(path) || new FileInfo(path).Length > 540000) return null;
                    byte[] plain = System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(path),
                        Binding(user), System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    Dictionary<string, object> wrapper;
                    try { wrapper = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(plain)); }
                    finally { Array.Clear(plain, 0, plain.Length); }
                    // A save time in the future counts as invalid; for example, a file saved 25
                    // hours ago is ignored.
                    long age = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - Convert.ToInt64(wrapper["saved"]);
                    if (age < 0 || age >= OfflineRetentionMilliseconds) return null;
                    string body = (string)wrapper["body"];
                    // The body is checked with the same decoder call used before saving.
                    DirectoryDecoder.Accept(new DirectoryState(false), body, 0L);
                    return body;
                }
                catch { return null; }
            }
        }
        internal static void Clear(string user)
        {
            lock (Gate)
            {
                try { File.Delete(FileName(user)); } catch { }
            }
        }
    }

    internal static class ExpiryNotice
    {
        internal static string Message(int days)
        {
            // 1 to 3 days gives a remaining-days notice, zero or less the expired notice, and 4 or
            // more null for no notice.
            return days > 0 && days <= 3
                ? "이용 가능일 " + days + "일 남음"
                : days <= 0 ? "이용권이 만료되었습니다" : null;
        }
    }

    internal sealed class IkeConnectMaterial : IDisposable
    {
        internal const string Node = "seoul-02"; internal const string Host = "203.0.113.14";
        internal string Identity, Secret;
        /// <summary>
        /// Dispose drops the credential references, and ToString never prints them.
        /// </summary>
        public void Dispose() { Identity = null; Secret = null; }
        public override string ToString() { return "IkeConnectMaterial[REDACTED]"; }
    }

    internal static class IkeConnectClient
    {
        internal static IkeConnectMaterial Parse(string json)
        {
            // Input is limited to 8192 characters and parsed with a recursion limit of 8.
            if (json == null || json.Length > 8192) throw new InvalidDataException("IKE response invalid");
            var data = new JavaScriptSerializer { MaxJsonLength = 8192,
                RecursionLimit = 8 }.Deserialize<Dictionary<string, object>>(json);
            string Field(string name)
            { object value; string text;
                // Each field must exist as a string, and every failure raises the same generic
                // error.
                if (data == null || !data.TryGetValue(name, out value) || (text = value as string) == null) throw new InvalidDataException("IKE response invalid");
                return text; }
            string identity = Field("identity"), secret = Field("secret");
            // The response must name the fixed node and the ikev2 transport; the identity is a
            // fixed prefix plus 32 lowercase hex digits, the secret 43 URL-safe base64 characters.
            if (Field("serverId") != IkeConnectMaterial.Node || Field("transport") != "ikev2"
                || !Regex.IsMatch(identity, @"\Af1ike-[a-f0-9]{32}\z") || !Regex.IsMatch(secret, @"\A[A-Za-z0-9_-]{43}\z"))
                throw new InvalidDataException("IKE response invalid");
            return new IkeConnectMaterial { Identity = identity, Secret = secret };
        }

        internal static async Task<IkeConnectMaterial> FetchAsync(string username, string password, string deviceId, CancellationToken cancel)
        {
            // Checked before any network work: user name and password 1 to 128 characters, device
            // id 16 to 128.
            if (string.IsNullOrEmpty(username) || username.Length > 128 || string.IsNullOrEmpty(password) || password.Length > 128
                || deviceId == null || deviceId.Length < 16 || deviceId.Length > 128) throw new ArgumentException("Invalid IKE request");
            cancel.ThrowIfCancellationRequested();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://api.service.example/ike-connect");
            request.Method = "POST";
            // No proxy, redirects, caching or compression are allowed, and both timeouts are 10
            // seconds.
            request.Proxy = null;
            request.AllowAutoRedirect = false; request.ContentType = "application/json";
            request.Accept = "application/json"; request.Headers[HttpRequestHeader.CacheControl] = "no-store"; request.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
            request.Timeout = 10000; request.ReadWriteTimeout = 10000;
            byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new {
                username, password, deviceId, preferredServerId = IkeConnectMaterial.Node }));
            request.ContentLength = body.Length;
            using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                deadline.CancelAfter(10000);
            // Aborting on cancel or after 10 seconds also covers GetRequestStreamAsync and
            // GetResponseAsync, which take no token.
            using (CancellationTokenRegistration abort = deadline.Token.Register(request.Abort))
            {
                try
                {
                    using (Stream output = await request.GetRequestStreamAsync().ConfigureAwait(false))
                        await output.WriteAsync(body, 0, body.Length, deadline.Token).ConfigureAwait(false);
                    using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
                    {
                        // Only status 200 with a JSON content type and no encoding or identity
                        // encoding is accepted.
                        if (response.StatusCode != HttpStatusCode.OK
                            || !string.Equals(response.ContentType.Split(';')[0].Trim(), "application/json", StringComparison.OrdinalIgnoreCase)
                            || !string.IsNullOrEmpty(response.ContentEncoding) && response.ContentEncoding != "identity")
                            throw new InvalidDataException("IKE response invalid");
                        using (Stream input = response.GetResponseStream())
                        using (MemoryStream bytes = new MemoryStream())
                        {
                            byte[] block = new byte[1024];
                            try
                            {
                                int count;
                                while ((count = await input.ReadAsync(block, 0, block.Length, deadline.Token).ConfigureAwait(false)) > 0)
                                {
                                    // Read in 1024-byte blocks and rejected once it would pass
                                    // 8192 bytes, matching Parse's limit; both buffers are cleared
                                    // afterwards.
                                    if (bytes.Length + count > 8192) throw new InvalidDataException("IKE response too large");
                                    bytes.Write(block, 0, count);
                                }
                                deadline.Token.ThrowIfCancellationRequested();
                                return Parse(Encoding.UTF8.GetString(bytes.GetBuffer(), 0, (int)bytes.Length));
                            }
                            finally { Array.Clear(block, 0, block.Length); Array.Clear(bytes.GetBuffer(), 0, (int)bytes.Length); }
                        }
                    }
                }
                catch (WebException error)
                {
                    // An abort surfaces as WebException: a caller cancel is rethrown as
                    // cancellation, otherwise the HTTP status, or 0 without a response, goes into
                    // the message.
                    using (HttpWebResponse response = error.Response as HttpWebResponse)
                    {
                        cancel.ThrowIfCancellationRequested(); int status = (int)(response == null ? 0 : response.StatusCode);
                        throw new InvalidOperationException("IKE 인증 요청 실패 (HTTP " + status + ")");
                    }
                }
                finally { Array.Clear(body, 0, body.Length); }
            } }
        }
    }
    // At most one nontechnical notice per connected session. It deliberately
    // withholds IP, tunnel shape, protocol, carrier, and PC health details.
    internal sealed class InternetNoticePolicy
    {
        // Results of the physical-link Observe and PollAsync.
        internal const int None = 0, Show = 1, Clear = 2;
        /// <summary>
        /// A live TCP worker that received data within this many ms proves the link is up.
        /// </summary>
        internal const long DataStaleMs = 5000;
        /// <summary>
        /// notified allows one health notice per instance; linkNotified records whether a
        /// missing-link notice is showing.
        /// </summary>
        private bool notified, linkNotified;
        internal int Observe(long now)
        {
            // A missing link notifies once; the link coming back after a notice clears it.
            bool missing = PhysicalNetworkPath.Capture() == string.Empty;
            if (missing && !linkNotified) { linkNotified = true; return Show; }
            if (!missing && linkNotified) { linkNotified = false; return Clear; }
            return None;
        }
        internal async Task<int> PollAsync(Func<bool> missing, int intervalMs, CancellationToken cancel)
        {
            // Any poll that finds the link present ends the wait without a notice.
            while (true)
            {
                // A cancelled delay ends polling; the notice is then shown once, unless one is
                // already showing.
                if (!missing()) return None;
                try { await Task.Delay(intervalMs, cancel); }
                catch (OperationCanceledException) { break; }
            }
            if (linkNotified) return None;
            linkNotified = true; return Show;
        }
        internal bool Observe(bool? healthy, long now)
        {
            // Only a definite false triggers the notice, and after the first one this always
            // returns false.
            if (healthy == false && !notified)
            {
                notified = true; return true;
            }
            return false;
        }
    }

    internal static class ConnectionRecoveryPolicy
    {
        /// <summary>
        /// The 30000 ms connection cycle counted from its start. For example, 12000 ms elapsed
        /// leaves 18000; the result goes negative once the cycle is spent.
        /// </summary>
        internal static long SingleCycleRemaining(long started, long now)
        {
            return 30000L - (now - started);
        }
    }

    internal sealed class LiveHealthPolicy
    {
        /// <summary>
        /// Failures counts consecutive unhealthy observations; Switches counts actions within the
        /// current 300000 ms window.
        /// </summary>
        internal int Failures, Switches;
        internal bool AwaitingRecoveredTraffic { get; private set; }
        internal void TrackRecoveredWorker() { AwaitingRecoveredTraffic = true; }
        internal void ForgetRecoveredWorker() { AwaitingRecoveredTraffic = false; }
        internal void ObserveOwnedTraffic(long received)
        {
            // The first traffic from a tracked recovered worker refunds one switch, once per
            // tracked worker.
            if (!AwaitingRecoveredTraffic || received <= 0) return;
            if (Switches > 0) Switches--; ForgetRecoveredWorker();
        }
        internal void Reset()
        {
            // A windowStart of -1 starts a new window at the next evaluation.
            Failures = 0; Switches = 0; windowStart = -1; ForgetRecoveredWorker();
        }
        // 0 none, 1 safe automatic attempt, 2 limit reached.
        internal int Observe(bool healthy, long nowMs)
        {
            return Evaluate(healthy, nowMs, false);
        }
        internal int ObserveDisconnected(long nowMs)
        {
            return Evaluate(false, nowMs, true);
        }
        /// <summary>
        /// Three unhealthy observations in a row, or one disconnect, yield an action: the first two
        /// in a window return 1, later ones 2. For example, three successive batches of three
        /// failures return 1, 1, then 2.
        /// </summary>
        private int Evaluate(bool healthy, long nowMs, bool disconnected)
        {
            // The window restarts after 300000 ms, clearing Switches but not Failures.
            if (windowStart < 0 || nowMs - windowStart >= 300000)
            {
                Switches = 0; windowStart = nowMs;
            }
            if (healthy) { Failures = 0; return 0; }
            // A disconnect skips the streak and acts at once.
            if (!disconnected && ++Failures < 3) return 0;
            Failures = 0;
            if (Switches++ >= 2) return 2;
            return 1;
        }
        private long windowStart = -1;
    }
}
