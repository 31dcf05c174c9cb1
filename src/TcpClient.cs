/*
 * Fetches per-session TCP tunnel material from an HTTP API, validates it strictly, and drives a
 * native tunnel library with it. FetchAsync posts credentials, or a caller-supplied allocation
 * body, and reads a size-capped response into Parse. Parse checks every field against either a
 * directory node or a fixed table of three server ids, then builds a client profile text.
 * TcpNativeEngine takes that profile, session name and ticket, prepares a native handle, runs it
 * on a worker task, and waits until the native state and the local adapter address are ready.
 * TcpEndHistory keeps the last established session so that, after a stop, TcpDisconnectClient can
 * report that session's end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace EllaVan {
    internal static class TcpConnectClient {
        /// <summary>
        /// Checks serverId before any network call, with the same rule Parse applies: with a
        /// directory node, the node must have an endpoint and an Id equal to serverId; without one,
        /// only the three named ids pass. A non-null allocationBody is sent as the whole JSON body
        /// in place of the credential object. A parsed result whose ServerId differs from the
        /// requested one is rejected.
        /// </summary>
        internal static async Task<TcpConnectMaterial> FetchAsync(string username, string password, string deviceId, CancellationToken cancel, string serverId = "seoul-02", DirectoryState.Node expected = null, Dictionary<string, object> allocationBody = null) {
            if (expected != null) {
                if (expected.OvEndpoint == null || expected.Id != serverId) throw new InvalidDataException();
            } else if (serverId != "seoul-01" && serverId != "seoul-02" && serverId != "seoul-03") throw new InvalidDataException();
            var request = (HttpWebRequest)WebRequest.Create("https://api.vpn-service.example/tcp-connect");
            request.Method = "POST"; request.AllowAutoRedirect = false; request.ContentType = "application/json"; request.Proxy = null;
            request.ServicePoint.Expect100Continue = false; request.Timeout = 10000; request.ReadWriteTimeout = 10000;
            // The cast to object lets the ?? operator choose between the dictionary and the
            // anonymous type.
            var payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize((object)allocationBody ?? new { username, password, deviceId, serverId }));
            request.ContentLength = payload.Length;
            // HttpWebRequest's async calls take no token, so registering Abort on the linked
            // source lets either caller cancellation or the 10-second deadline break a pending
            // request or response wait.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel)) using (timeout.Token.Register(request.Abort)) {
                // The finally at the end of this try zeroes the serialized payload, which may hold
                // the password, on every exit path.
                try {
                    timeout.CancelAfter(10000);
                    using (var requestStream = await request.GetRequestStreamAsync()) await requestStream.WriteAsync(payload, 0, payload.Length, timeout.Token);
                    using (var http = (HttpWebResponse)await request.GetResponseAsync())
                    {
                        // HttpWebRequest raises WebException for 4xx and 5xx statuses, so only
                        // other non-200 statuses, including unfollowed redirects, reach this
                        // check.
                        if (http.StatusCode != HttpStatusCode.OK) throw new InvalidOperationException("TCP 설정 응답을 확인하지 못했습니다.");
                        using (var stream = http.GetResponseStream()) using (var memory = new MemoryStream()) {
                            var buffer = new byte[4096];
                            int read;
                            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, timeout.Token)) > 0) {
                                // The check runs before the write, so any chunk that would push
                                // the total past 50000 bytes fails. This matches the limit Parse
                                // enforces.
                                if (memory.Length + read > 50000) throw new InvalidDataException();
                                memory.Write(buffer, 0, read);
                            }
                            var parsed = Parse(Encoding.UTF8.GetString(memory.ToArray()), expected);
                            if (parsed.ServerId != serverId) throw new InvalidDataException();
                            return parsed;
                        }
                    }
                } catch (WebException ex) {
                    // When the caller cancelled, Abort caused this WebException, and it surfaces
                    // as a cancellation instead. When only the internal deadline fired, control
                    // falls through to the generic error below.
                    cancel.ThrowIfCancellationRequested();
                    var http = ex.Response as HttpWebResponse;
                    // Maps error statuses to typed exceptions: 401 or 403 means denied access, 409
                    // with the capacity code means the server is full, and 429, or 503 with one of
                    // three listed codes, means admission was refused. Anything else reaches the
                    // generic InvalidOperationException. The error response is disposed either
                    // way.
                    try {
                        if (http != null && (http.StatusCode == HttpStatusCode.Unauthorized || http.StatusCode == HttpStatusCode.Forbidden)) throw new UnauthorizedAccessException("계정 또는 기기 사용 권한을 확인해주세요.");
                        if (http != null && http.StatusCode == HttpStatusCode.Conflict && HasErrorCode(http, "SERVER_CAPACITY_FULL")) throw new TcpServerCapacityFullException();
                        if (http != null && http.StatusCode == (HttpStatusCode)429) throw new TcpAdmissionRejectedException("TCP 요청이 많습니다. 잠시 후 다시 연결해주세요.");
                        if (http != null && http.StatusCode == HttpStatusCode.ServiceUnavailable && HasErrorCode(http, "ACTION_GUARD_UNAVAILABLE", "AUTH_BUSY", "CAPACITY_STATE_UNAVAILABLE")) throw new TcpAdmissionRejectedException("요청 확인이 지연되고 있습니다. 잠시 후 다시 연결해주세요.");
                    } finally { if (http != null) http.Dispose(); }
                    throw new InvalidOperationException("TCP 연결 설정을 가져오지 못했습니다.");
                } finally { Array.Clear(payload, 0, payload.Length); }
            }
        }

        /// <summary>
        /// Reads an error body synchronously and reports whether its top-level "code" string is one
        /// of allowedCodes. A body over 4096 bytes, invalid JSON, a missing or non-string code, or
        /// any exception gives false, so the caller falls back to the generic error. For example, a
        /// 503 with {"code":"AUTH_BUSY"} returns true.
        /// </summary>
        private static bool HasErrorCode(HttpWebResponse response, params string[] allowedCodes) {
            try {
                using (var stream = response.GetResponseStream()) using (var memory = new MemoryStream()) {
                    var buffer = new byte[1024]; int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
                        if (memory.Length + read > 4096) return false; memory.Write(buffer, 0, read);
                    }
                    var body = new JavaScriptSerializer { MaxJsonLength = 4096 }.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(memory.ToArray()));
                    object value; return body != null && body.TryGetValue("code", out value) && value is string && Array.IndexOf(allowedCodes, value as string) >= 0;
                }
            } catch { return false; }
        }

        /// <summary>
        /// Every field is required, and the connection details must match values the client derives
        /// on its own, so the response cannot choose a different host, port or TLS name.
        /// </summary>
        internal static TcpConnectMaterial Parse(string json, DirectoryState.Node expected = null) {
            if (json == null || json.Length > 50000) throw new InvalidDataException();
            var outer = new JavaScriptSerializer { MaxJsonLength = 50000 }.Deserialize<Dictionary<string, object>>(json);
            if (outer == null) throw new InvalidDataException();
            // Any field read through this helper is mandatory: a missing key or a non-string value
            // throws.
            Func<Dictionary<string, object>, string, string> get = (map, name) => { object v; if (!map.TryGetValue(name, out v) || !(v is string)) throw new InvalidDataException(); return (string)v; };
            var serverId = get(outer, "serverId");
            // This default port stays in effect unless a directory node supplies its own port.
            var remotePort = 24443;
            if (expected != null) {
                if (expected.OvEndpoint == null || expected.Id != serverId) throw new InvalidDataException();
            } else if (serverId != "seoul-01" && serverId != "seoul-02" && serverId != "seoul-03") throw new InvalidDataException();
            // Without a node, the check above admits only the three ids, so the final branch
            // serves seoul-02. With a node, these defaults are overwritten just below.
            var remoteHost = serverId == "seoul-03" ? "203.0.113.3" : serverId == "seoul-01" ? "203.0.113.1" : "203.0.113.2";
            var remoteName = serverId == "seoul-03" ? "weltalio-seoul03-tcp" : serverId == "seoul-01" ? "weltalio-seoul01-tcp" : "weltalio-seoul02-tcp";
            if (expected != null) { remoteHost = expected.OvEndpoint.Host; remoteName = expected.OvEndpoint.TlsName; remotePort = expected.OvEndpoint.Port; }
            object validRaw;
            // validForSeconds must come back from the serializer as an int between 1 and 90
            // inclusive, and the connection object must be present.
            if (get(outer, "transport") != "openvpn-tcp" || !outer.TryGetValue("validForSeconds", out validRaw) || !(validRaw is int) || (int)validRaw < 1 || (int)validRaw > 90 || !outer.ContainsKey("connection")) throw new InvalidDataException();
            var connection = outer["connection"] as Dictionary<string, object>;
            if (connection == null) throw new InvalidDataException();
            object connectionPort;
            // The connection block must echo the server id and transport, together with the host,
            // port and TLS name chosen above.
            if (get(connection, "serverId") != serverId || get(connection, "transport") != "openvpn-tcp" || get(connection, "host") != remoteHost ||
                !connection.TryGetValue("port", out connectionPort) || !(connectionPort is int) || (int)connectionPort != remotePort ||
                get(connection, "tlsServerName") != remoteName) throw new InvalidDataException();
            var ticket = get(outer, "ticket");
            var sessionName = get(outer, "sessionName");
            // The ticket must be exactly 43 characters from the URL-safe base64 alphabet. The
            // session name must be the fixed prefix followed by 32 lowercase hex digits.
            if (!Regex.IsMatch(ticket, "\\A[A-Za-z0-9_-]{43}\\z") || !Regex.IsMatch(sessionName, "\\Af1tcp-[a-f0-9]{32}\\z")) throw new InvalidDataException();
            // Binds the session name to the ticket. BitConverter renders the SHA-256 of the
            // ticket's ASCII bytes as dash-separated uppercase pairs, for example "3A-F0-…".
            // Removing the dashes, lowercasing and keeping the first 32 characters gives "3af0…",
            // and the session name must equal the prefix plus that text.
            using (var sha = SHA256.Create()) if (sessionName != "f1tcp-" + BitConverter.ToString(sha.ComputeHash(Encoding.ASCII.GetBytes(ticket))).Replace("-", "").ToLowerInvariant().Substring(0,32)) throw new InvalidDataException();
            var caRaw = get(connection, "ca"); var keyRaw = get(connection, "tlsCryptV2");
            CheckPem(caRaw, "CERTIFICATE"); CheckPem(keyRaw, "OpenVPN tls-crypt-v2 client key");
            // TrimEnd drops the trailing newline that CheckPem allows, so each embedded block ends
            // with exactly one newline before its closing tag.
            var profile = "client\ndev tun\nproto tcp-client\nremote " + remoteHost + " " + remotePort + "\nremote-cert-tls server\nverify-x509-name " + remoteName + " name\ntls-version-min 1.2\nreneg-sec 0\nauth-user-pass\n<ca>\n" + caRaw.TrimEnd() + "\n</ca>\n<tls-crypt-v2>\n" + keyRaw.TrimEnd() + "\n</tls-crypt-v2>\n";
            return new TcpConnectMaterial { ServerId = serverId, Ticket = ticket, SessionName = sessionName, Profile = profile };
        }

        /// <summary>
        /// Accepts 64 to 16384 characters: exact BEGIN and END lines carrying the label, then only
        /// base64 characters and LF between them, with at most one trailing LF. CRLF line endings
        /// fail because '\r' is not in the allowed set.
        /// </summary>
        private static void CheckPem(string value, string label) {
            if (value.Length < 64 || value.Length > 16384 || !Regex.IsMatch(value, "\\A-----BEGIN " + Regex.Escape(label) + "-----\n[A-Za-z0-9+/=\n]+-----END " + Regex.Escape(label) + "-----\n?\\z")) throw new InvalidDataException();
        }
    }

    /// <summary>
    /// Immutable record of the session that an end report will name.
    /// </summary>
    internal sealed class EndedTcpSession {
        internal readonly long RegistrationId; internal readonly string ServerId; internal readonly string SessionName;
        internal EndedTcpSession(long registrationId, string serverId, string sessionName) { RegistrationId = registrationId; ServerId = serverId; SessionName = sessionName; }
    }

    /// <summary>
    /// Holds a single session slot under a lock. Established replaces it and clears the ended flag,
    /// Stopped marks it ended, and GetEnded hands it out only after that stop.
    /// </summary>
    internal sealed class TcpEndHistory {
        private readonly object gate = new object();
        private EndedTcpSession session;
        private bool ended;
        internal void Established(long registration, string serverId, string sessionName) { lock (gate) { session = new EndedTcpSession(registration, serverId, sessionName); ended = false; } }
        /// <summary>
        /// A security-rejected stop discards the session, so nothing is reported for it. A stop
        /// with no recorded session leaves ended false.
        /// </summary>
        internal void Stopped(bool securityRejected) { lock (gate) { if (securityRejected) session = null; ended = session != null; } }
        /// <summary>
        /// Zero or negative registrations never match, and neither does a session from a different
        /// registration.
        /// </summary>
        internal EndedTcpSession GetEnded(long registration) { lock (gate) return registration > 0 && ended && session?.RegistrationId == registration ? session : null; }
        internal void Clear() { lock (gate) { session = null; ended = false; } }
    }

    internal static class TcpDisconnectClient {
        /// <summary>
        /// Shared client with no proxy, cookies or redirects, so a 3xx reaches the status checks.
        /// The timeout is infinite because each call sets its own 2-second deadline.
        /// </summary>
        private static readonly System.Net.Http.HttpClient Client = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false, UseProxy = false, UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };
        /// <summary>
        /// Best-effort end report. Only caller cancellation, 401 or 403, any 3xx, 429 and TLS
        /// failures raise exceptions. Other statuses, other transport errors and expiry of the
        /// 2-second deadline end quietly. A passed client replaces the shared one.
        /// </summary>
        internal static async Task SendAsync(EndedTcpSession ended, string username, string password, string deviceId, CancellationToken cancel, System.Net.Http.HttpClient client = null) {
            cancel.ThrowIfCancellationRequested();
            var payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { username, password, deviceId, registration = ended.RegistrationId, serverId = ended.ServerId, sessionName = ended.SessionName }));
            try {
                using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel))
                using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, "https://api.vpn-service.example/tcp-disconnect")) {
                    deadline.CancelAfter(2000); request.Headers.ExpectContinue = false;
                    request.Content = new System.Net.Http.ByteArrayContent(payload); request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                    try {
                        // ResponseHeadersRead returns once the headers arrive, and the body is
                        // never read because only the status matters.
                        using (var response = await (client ?? Client).SendAsync(request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false)) {
                            cancel.ThrowIfCancellationRequested();
                            var code = (int)response.StatusCode;
                            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden) throw new UnauthorizedAccessException("계정 또는 기기 사용 권한을 확인해 주세요.");
                            if (code >= 300 && code < 400) throw new UnauthorizedAccessException("VPN 서버 주소를 확인하지 못했습니다.");
                            if (code == 429) throw new TcpAdmissionRejectedException("요청이 많습니다. 잠시 후 다시 연결해 주세요.");
                        }
                    } catch (System.Net.Http.HttpRequestException error) {
                        // A transport error caused by caller cancellation surfaces as
                        // cancellation. A TLS failure becomes an access error, and any other
                        // transport error is swallowed.
                        cancel.ThrowIfCancellationRequested();
                        if (PcAllocationTransport.IsTlsFailure(error)) throw new UnauthorizedAccessException("VPN 서버 인증서를 확인하지 못했습니다.");
                    } catch (OperationCanceledException) { cancel.ThrowIfCancellationRequested(); }
                }
            } finally { Array.Clear(payload, 0, payload.Length); }
        }
    }

    /// <summary>
    /// Owns at most one native tunnel at a time. A handle of 0 means none is active, and the
    /// semaphore serializes connect and disconnect so that they never interleave.
    /// </summary>
    internal sealed class TcpNativeEngine {
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private ulong handle;
        private Task<int> worker;
        /// <summary>
        /// Before any connect, and after a full cleanup, this is an already-completed task.
        /// </summary>
        internal Task Completion { get { return worker ?? Task.CompletedTask; } }
        /// <summary>
        /// Reads native state without taking the gate. A native state of 2 is what ConnectAsync
        /// waits for.
        /// </summary>
        internal bool IsConnected { get { return handle != 0 && f1tcp_state(handle) == 2; } }

        /// <summary>
        /// Refuses to start while a handle exists. It prepares a handle, runs it on a pool thread,
        /// then within one 15-second deadline polls every 50 ms for state 2, checks the connection
        /// once more, and waits for the adapter's IPv4 address. Any failure or cancellation stops
        /// and releases the handle before rethrowing, and an error during that cleanup replaces the
        /// original exception.
        /// </summary>
        public async Task ConnectAsync(string authenticatedProfile, string sessionName, string oneUseTicket, CancellationToken cancel) {
            await gate.WaitAsync(cancel);
            try {
                if (handle != 0) throw new InvalidOperationException("기존 TCP 연결을 먼저 해제해주세요.");
                cancel.ThrowIfCancellationRequested();
                var raw = Encoding.UTF8.GetBytes(authenticatedProfile);
                // The profile bytes are zeroed whether prepare returns or throws.
                try { handle = f1tcp_prepare(raw, raw.Length, sessionName, oneUseTicket); }
                finally { Array.Clear(raw, 0, raw.Length); }
                if (handle == 0) throw new InvalidOperationException("TCP 연결 설정을 확인하지 못했습니다.");
                // The handle is copied into a local so the worker and the callbacks keep their
                // value after StopCoreAsync resets the field to 0.
                var current = handle; worker = Task.Run(() => f1tcp_run(current));
                try {
                    // Caller cancellation also stops the native tunnel directly, so a blocked run
                    // ends without waiting for the polling loop.
                    using (cancel.Register(() => f1tcp_stop(current)))
                    using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel))
                    { deadline.CancelAfter(15000); while (f1tcp_state(current) != 2) { if (worker.IsCompleted) throw new InvalidOperationException("TCP 서버에 연결하지 못했습니다."); await Task.Delay(50, deadline.Token); } RequireLiveConnection(() => !worker.IsCompleted && f1tcp_state(current) == 2, deadline.Token); await WaitForAddressAsync(AddressReady, () => !worker.IsCompleted && f1tcp_state(current) == 2, deadline.Token); }
                } catch { await StopCoreAsync(); throw; }
            } finally { gate.Release(); }
        }

        /// <summary>
        /// Takes no token, so it waits behind any connect in progress before cleaning up.
        /// </summary>
        public async Task DisconnectAsync() {
            await gate.WaitAsync();
            try { await StopCoreAsync(); }
            finally { gate.Release(); }
        }

        /// <summary>
        /// The token is checked on both sides of the probe, so a cancellation during the probe is
        /// reported as cancellation and not as a dropped connection.
        /// </summary>
        internal static void RequireLiveConnection(Func<bool> connected, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            bool live = connected();
            token.ThrowIfCancellationRequested();
            if (!live) throw new InvalidOperationException("TCP connection ended before readiness");
        }

        /// <summary>
        /// Checks connected both before and after the probe, so a ready result is never accepted
        /// from a connection that dropped meanwhile. It polls every 100 ms until the token cancels.
        /// </summary>
        internal static async Task WaitForAddressAsync(Func<bool> ready, Func<bool> connected, CancellationToken token) {
            while (true) {
                token.ThrowIfCancellationRequested();
                if (!connected()) throw new InvalidOperationException("TCP 연결이 종료되었습니다.");
                bool addressReady = ready();
                token.ThrowIfCancellationRequested();
                if (!connected()) throw new InvalidOperationException("TCP 연결이 종료되었습니다.");
                if (addressReady) return;
                await Task.Delay(100, token);
            }
        }

        /// <summary>
        /// Looks for the adapter named with a fixed prefix plus this process's id. It is ready once
        /// it has an IPv4 unicast address whose duplicate-address detection state is Preferred.
        /// </summary>
        private static bool AddressReady() {
            var adapter = "WELTALIO TCP Test " + System.Diagnostics.Process.GetCurrentProcess().Id;
            foreach (var current in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()) {
                if (current.Name != adapter) continue;
                foreach (var address in current.GetIPProperties().UnicastAddresses)
                    if (address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && address.DuplicateAddressDetectionState == System.Net.NetworkInformation.DuplicateAddressDetectionState.Preferred)
                        return true;
            }
            return false;
        }

        /// <summary>
        /// Callers must hold the gate. If the worker has not finished within 15 seconds of the
        /// stop, or release returns nonzero, this throws with the handle still set. A later
        /// ConnectAsync then refuses to start, and a later disconnect tries again.
        /// </summary>
        private async Task StopCoreAsync() {
            if (handle == 0) return;
            f1tcp_stop(handle);
            if (worker != null) {
                if (await Task.WhenAny(worker, Task.Delay(15000)) != worker)
                    throw new InvalidOperationException("TCP 연결 정리가 지연되고 있습니다. 다른 터널을 시작하지 않습니다.");
                // Awaiting the finished worker rethrows any exception from the native run, and in
                // that case release is skipped.
                await worker;
            }
            if (f1tcp_release(handle) != 0)
                throw new InvalidOperationException("TCP 연결 정리가 완료되지 않았습니다.");
            handle = 0; worker = null;
        }

        /// <summary>
        /// Native entry points use cdecl with ANSI strings, loaded only from the dependency
        /// directories, System32 or the assembly's folder. The session name goes in the parameter
        /// named username, and a return of 0 is treated as failure.
        /// </summary>
        [DllImport("libf1vpn_tcp.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)] [DefaultDllImportSearchPaths(DllImportSearchPath.UseDllDirectoryForDependencies | DllImportSearchPath.System32 | DllImportSearchPath.AssemblyDirectory)] private static extern ulong f1tcp_prepare(byte[] profile, int length, [MarshalAs(UnmanagedType.LPStr)] string username, [MarshalAs(UnmanagedType.LPStr)] string ticket);
        /// <summary>
        /// Blocks until the tunnel ends, which is why ConnectAsync runs it on the thread pool.
        /// </summary>
        [DllImport("libf1vpn_tcp.dll", CallingConvention = CallingConvention.Cdecl)] [DefaultDllImportSearchPaths(DllImportSearchPath.UseDllDirectoryForDependencies | DllImportSearchPath.System32 | DllImportSearchPath.AssemblyDirectory)] private static extern int f1tcp_run(ulong id);
        [DllImport("libf1vpn_tcp.dll", CallingConvention = CallingConvention.Cdecl)] [DefaultDllImportSearchPaths(DllImportSearchPath.UseDllDirectoryForDependencies | DllImportSearchPath.System32 | DllImportSearchPath.AssemblyDirectory)] private static extern int f1tcp_state(ulong id);
        [DllImport("libf1vpn_tcp.dll", CallingConvention = CallingConvention.Cdecl)] [DefaultDllImportSearchPaths(DllImportSearchPath.UseDllDirectoryForDependencies | DllImportSearchPath.System32 | DllImportSearchPath.AssemblyDirectory)] private static extern void f1tcp_stop(ulong id);
        [DllImport("libf1vpn_tcp.dll", CallingConvention = CallingConvention.Cdecl)] [DefaultDllImportSearchPaths(DllImportSearchPath.UseDllDirectoryForDependencies | DllImportSearchPath.System32 | DllImportSearchPath.AssemblyDirectory)] private static extern int f1tcp_release(ulong id);
    }
}
