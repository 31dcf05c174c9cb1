/*
 * Entry point and support code for a Windows Forms SSTP VPN client. Main first hands helper
 * command lines to worker dispatchers, which end the process without any UI. Otherwise it takes a
 * named single-instance mutex, shows a splash while it verifies the installation and starts the
 * watchdog, and then runs the main window. SavedLoginStore keeps one account and secret pair,
 * encrypted per Windows user, in a file that is replaced atomically. SstpConnectClient posts
 * credentials to a web API, polls a readiness endpoint while the server reports it is preparing,
 * and strictly parses the reply into an SstpConnectMaterial. SstpProfile adds, checks and removes
 * a Windows VPN profile through hidden PowerShell runs; CreateAsync must run before VerifyAsync or
 * RemoveAsync does anything.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EllaVan
{
    static class Program
    {
        /// <summary>
        /// Owned from EnterSingleInstance until after Application.Run returns. Mutex ownership
        /// belongs to a thread, so the release further down must run on this same Main thread.
        /// </summary>
        private static Mutex singleInstance;
        /// <summary>
        /// Named auto-reset event that a later launch sets so this instance shows its window. Each
        /// Set releases one wait and then resets itself.
        /// </summary>
        private static EventWaitHandle showExisting;
        [STAThread]
        static void Main()
        {
            // Forces TLS 1.2 for every HttpWebRequest in the process, including the SSTP API calls
            // below. It is set before any dispatch, so worker modes get it too.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // GetCommandLineArgs puts the executable path at index 0, so args.Length == 3 means
            // exactly two user arguments.
            string[] args = Environment.GetCommandLineArgs();
            // Each dispatcher returns true when it handled the run. Main then exits without a
            // mutex, splash or window, so worker processes never compete with the UI instance.
            if (TcpWorker.Dispatch(args)) { return; }
            if (SstpWorker.Dispatch(args)) { return; }
            if (args.Length == 3 && args[1] == "--tcp-package-test")
            {
                // GetAwaiter().GetResult() rethrows the self-test's own exception instead of
                // wrapping it in an AggregateException.
                Task.Run(() => PackageSelfTest.Run(args[2])).GetAwaiter().GetResult();
                return;
            }
            // Watchdog dispatch precedes UI and startup so a hidden
            // watchdog re-entry never shows a UI.
            if (TunnelWatchdog.Dispatch(args)) { return; }
            // Builds a MainForm over a fresh temp directory made unique by a GUID and renders
            // args[2]. The form is disposed without Application.Run ever starting.
            if (args.Length == 3 && args[1] == "--render-ui")
            {
                // Spare working directory, never start the watchdog.
                using (MainForm f = new MainForm(Path.Combine(
                    Path.GetTempPath(),
                    "WELTALIO-UI-" + Guid.NewGuid().ToString("N"))))
                { f.RenderTypography(args[2]); }
                return;
            }
            // Portable test: isolated mutex/event names, installer check
            // and watchdog bypassed.
            bool portable = Environment.GetEnvironmentVariable(
                "WELTALIO_PORTABLE_TEST") == "1";
            // Runs only after all helper modes, so only the UI path takes the mutex. A losing
            // launch has already signalled the running instance and simply returns.
            if (!EnterSingleInstance(portable)) { return; }
            // The splash stays open until the main form's Shown event disposes it; the using only
            // covers the early returns. Cancelled is checked again after each slow step, so a
            // cancel aborts before the next step begins.
            using (StartupSplash splash = new StartupSplash())
            {
                if (splash.Cancelled) { return; }
                // Installation verification completes before the
                // watchdog check is announced.
                if (!portable && !EnsureAppInstalled()) { return; }
                if (splash.Cancelled) { return; }
                if (!portable)
                {
                    // Only the non-portable path shows the watchdog step and starts the watchdog.
                    // Any exception from Start is shown as a message and stops startup.
                    splash.ShowWatchdogCheck();
                    try { TunnelWatchdog.Start(); }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "WELTALIO 종료 감시 오류");
                        return;
                    }
                    if (splash.Cancelled) { return; }
                }
                // Mono posts every await continuation through one control made by the first UI
                // thread, the splash's, whose loop ends with the splash. A control of this thread
                // takes its place. The field does not exist on .NET Framework.
                System.Reflection.FieldInfo posting = typeof(WindowsFormsSynchronizationContext).GetField(
                    "invoke_control", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                // The control is created on this thread, so its handle belongs to the message loop
                // that Application.Run starts below.
                if (posting != null) { Control control = new Control(); control.CreateControl(); posting.SetValue(null, control); }
                MainForm form = new MainForm();
                // Place the window at the completed splash's exact bounds.
                form.StartPosition = FormStartPosition.Manual;
                // WindowBounds is read here, while the splash is still alive; the splash is
                // disposed only in Shown.
                form.Bounds = splash.WindowBounds;
                // Fires on every Set by a later launch (-1: no timeout; false: repeats).
                // BeginInvoke moves the call to the UI thread, so the wait is registered once the
                // window handle exists; a Set made during the splash stays signalled until then.
                form.Load += delegate
                {
                    ThreadPool.RegisterWaitForSingleObject(showExisting, (state, timedOut) =>
                    {
                        // The wait callback runs on a pool thread, so BeginInvoke hands
                        // ShowExistingWindow to the UI thread.
                        if (!form.IsDisposed) { form.BeginInvoke((Action)form.ShowExistingWindow); }
                    }, null, -1, false);
                };
                form.Shown += delegate
                {
                    // Cancelled is read before Dispose so a cancel made while the main form was
                    // being built still closes the application through ExitApplication.
                    bool cancelled = splash.Cancelled;
                    splash.Dispose();
                    if (cancelled) { form.ExitApplication(); }
                };
                // Blocks until the main form closes. The cleanup after it runs on this thread,
                // which owns the mutex.
                Application.Run(form);
                showExisting.Dispose();
                singleInstance.ReleaseMutex();
                // Once the last handle is closed the named mutex no longer exists, so the next
                // launch gets created == true.
                singleInstance.Dispose();
                // Confirm the watchdog obligation only after this
                // window is fully closed.
                if (form.ExplicitExitCleaned)
                {
                    TunnelWatchdog.ConfirmExplicitExit();
                }
            }
        }

        /// <summary>
        /// Creates the event before the mutex so a losing launch can signal the winner. The Local\
        /// prefix scopes both names to the current session. In portable mode ".Test" is appended,
        /// giving for example Local\WELTALIO.SingleInstance.Test, so a test run never meets an
        /// installed instance. Returns true only when this call created the mutex, and then owns it
        /// initially.
        /// </summary>
        private static bool EnterSingleInstance(bool portableTest)
        {
            string suffix = portableTest ? ".Test" : "";
            showExisting = new EventWaitHandle(
                false, EventResetMode.AutoReset,
                "Local\\WELTALIO.ShowExisting" + suffix);
            bool created;
            singleInstance = new Mutex(
                true, "Local\\WELTALIO.SingleInstance" + suffix, out created);
            if (created) { return true; }
            // The event stays signalled until the first instance's registered wait consumes it, so
            // a launch made during that instance's splash is not lost.
            showExisting.Set();
            showExisting.Dispose();
            singleInstance.Dispose();
            return false;
        }

        /// <summary>
        /// Treats any exception from verification as a missing or altered installation. Only a
        /// fixed message is shown, and false makes Main stop startup.
        /// </summary>
        private static bool EnsureAppInstalled()
        {
            try { AppPackage.VerifyInstalled(System.Reflection.Assembly.GetExecutingAssembly()); return true; }
            catch (Exception) { MessageBox.Show("설치 파일이 누락되었거나 변경되었습니다. WELTALIO 설치 프로그램을 다시 실행해 주세요.", "WELTALIO 설치 확인"); return false; }
        }

        private static void CreateDesktopShortcut(string target)
        {
            string shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "WELTALIO.lnk");
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic link = shell.CreateShortcut(shortcut);
            link.TargetPath = target;
            link.WorkingDirectory = Path.GetDirectoryName(target);
            link.Description = "WELTALIO";
            link.IconLocation = target + ",0";
            link.Save();
        }
    }
    /// <summary>
    /// Stores one login as the UTF-8 text "account\nsecret", encrypted with DPAPI in CurrentUser
    /// scope so only the same Windows user can decrypt it. Save and TryLoad share this format.
    /// </summary>
    internal static class SavedLoginStore
    {
        /// <summary>
        /// Upper bound on the encrypted file that TryLoad accepts. Save separately caps the
        /// plaintext at 32768 bytes before encryption, because the stored blob is larger than its
        /// input.
        /// </summary>
        internal const int MaxBytes = 65536;
        internal static void Save(string path, string account, string secret)
        {
            // The first '\n' splits the fields on load, so the account may not contain one, but
            // the secret may. Example: account "a" with secret "x\ny" is stored as "a\nx\ny" and
            // loads back as "a" and "x\ny".
            if (string.IsNullOrEmpty(account) || account.IndexOf('\n') >= 0
                || string.IsNullOrEmpty(secret))
            {
                throw new ArgumentException("Invalid saved login");
            }
            // The plaintext is held in a byte array so the finally block can zero it on every
            // path.
            byte[] plain = Encoding.UTF8.GetBytes(account + "\n" + secret);
            string temp = null;
            try
            {
                if (plain.Length > 32768)
                {
                    throw new ArgumentException("Saved login too large");
                }
                byte[] protectedValue = ProtectedData.Protect(
                    plain, null, DataProtectionScope.CurrentUser);
                string directory = Path.GetDirectoryName(
                    Path.GetFullPath(path));
                Directory.CreateDirectory(directory);
                // The temp file sits in the target's directory so File.Replace and File.Move stay
                // on one volume. CreateNew refuses to overwrite an existing file.
                temp = Path.Combine(directory, ".login-"
                    + Guid.NewGuid().ToString("N") + ".tmp");
                using (FileStream stream = new FileStream(
                    temp, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    // WriteThrough together with Flush(true) puts the bytes on disk before the
                    // swap, so the file at path ends up as either the old or the new complete
                    // blob.
                    stream.Write(protectedValue, 0, protectedValue.Length);
                    stream.Flush(true);
                }
                // File.Replace swaps in the new file when one exists; File.Move is used when the
                // target is absent.
                if (File.Exists(path)) { File.Replace(temp, path, null); }
                else { File.Move(temp, path); }
                // Cleared after a successful swap so the finally block does not delete the file
                // that now lives at path. If anything throws before this line, the leftover temp
                // file is removed.
                temp = null;
            }
            finally
            {
                Array.Clear(plain, 0, plain.Length);
                // Delete errors are swallowed so the original exception is the one that
                // propagates.
                if (temp != null) { try { File.Delete(temp); } catch { } }
            }
        }
        /// <summary>
        /// Never throws: every failure returns false with both outputs left null. Failures include
        /// a missing file, a size outside 1..MaxBytes, a short read, a failed DPAPI decryption,
        /// invalid UTF-8 and a bad separator.
        /// </summary>
        internal static bool TryLoad(string path, out string account,
            out string secret)
        {
            account = secret = null;
            byte[] plain = null;
            try
            {
                byte[] protectedValue;
                using (FileStream stream = new FileStream(
                    path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Rejects an empty or oversized file before allocating, which keeps the (int)
                    // cast below in range.
                    if (stream.Length <= 0 || stream.Length > MaxBytes)
                    {
                        return false;
                    }
                    protectedValue = new byte[(int)stream.Length];
                    int offset = 0;
                    // Read may return fewer bytes than requested, so the loop runs until the
                    // buffer is full. A 0 return before that means the file was truncated.
                    while (offset < protectedValue.Length)
                    {
                        int read = stream.Read(protectedValue, offset,
                            protectedValue.Length - offset);
                        if (read == 0) { return false; }
                        offset += read;
                    }
                }
                plain = ProtectedData.Unprotect(
                    protectedValue, null, DataProtectionScope.CurrentUser);
                // The strict decoder (throwOnInvalid true) throws on malformed bytes instead of
                // substituting replacement characters, so corrupted plaintext fails the load.
                string text = new UTF8Encoding(false, true).GetString(plain);
                int separator = text.IndexOf('\n');
                // separator -1 (no newline) and 0 (empty account) are both rejected, and a
                // separator at the last index means an empty secret. Example: "ab\n" has length 3
                // and separator 2, so the call returns false.
                if (separator <= 0 || separator == text.Length - 1)
                {
                    return false;
                }
                account = text.Substring(0, separator);
                secret = text.Substring(separator + 1);
                return true;
            }
            catch { return false; }
            finally
            {
                // Zeroes the decrypted bytes on success, on an early return and on an exception
                // alike.
                if (plain != null) { Array.Clear(plain, 0, plain.Length); }
            }
        }
    }
    // Secrets and authenticated identity live only for one connect
    // operation; Dispose clears them and ToString never reveals them.
    internal sealed class SstpConnectMaterial : IDisposable
    {
        /// <summary>
        /// Precedence: a dynamic node's Id, then Node3Direct, then Direct. Node2Direct and no flag
        /// both give "seoul-02"; only Host tells those two apart.
        /// </summary>
        internal string Node
        {
            get
            {
                if (DynamicNode != null) { return DynamicNode.Id; }
                if (Node3Direct) { return "seoul-03"; }
                return Direct ? "seoul-01" : "seoul-02";
            }
        }
        /// <summary>
        /// Follows the same precedence as Node. With no flag set, the shared host is returned
        /// rather than any single node's host.
        /// </summary>
        internal string Host
        {
            get
            {
                if (DynamicNode != null)
                {
                    return DynamicNode.SstpEndpoint.Host;
                }
                if (Node3Direct) { return "seoul03.vpn-service.example"; }
                if (Direct) { return "seoul01.vpn-service.example"; }
                return Node2Direct ? "seoul02.vpn-service.example" : "sstp.vpn-service.example";
            }
        }
        /// <summary>
        /// Appends a fixed realm to Identity. After Dispose, Identity is null and this returns only
        /// the suffix.
        /// </summary>
        internal string DialUser { get { return Identity + "@WELTALIO_SSTP"; } }
        internal string Identity;
        internal string Secret;
        internal bool Direct;
        internal bool Node2Direct;
        internal bool Node3Direct;
        // A present dynamic node defines its own endpoint and server
        // identity and takes precedence over the fixed keywords.
        internal DirectoryState.Node DynamicNode;
        /// <summary>
        /// After Dispose, Identity and Secret are null, so the same instance cannot be used to dial
        /// again.
        /// </summary>
        public void Dispose() { Identity = null; Secret = null; }
        public override string ToString() { return "SstpConnectMaterial[REDACTED]"; }
    }

    internal static class SstpConnectClient
    {
        /// <summary>
        /// Makes up to 10 readiness attempts inside a 12-second budget linked to the caller's
        /// token. The first attempt posts credentials to the connect-ready endpoint. A 202 reply
        /// surfaces as PreparingException carrying a poll token, and later attempts send only that
        /// token to the status endpoint. With instant replies, 10 attempts and 10 one-second delays
        /// take about 10 s, and then TimeoutException is thrown. If the budget expires first,
        /// OperationCanceledException is thrown instead.
        /// </summary>
        internal static async Task<SstpConnectMaterial> FetchReadyAsync(
            string username, string password, string deviceId,
            CancellationToken cancel, bool direct = false,
            bool node2Direct = false, bool node3Direct = false,
            DirectoryState.Node expected = null)
        {
            using (CancellationTokenSource budget = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                budget.CancelAfter(12000);
                string pollToken = null;
                int attempt = 0;
                while (attempt < 10)
                {
                    budget.Token.ThrowIfCancellationRequested();
                    try
                    {
                        SstpConnectMaterial material = await FetchAsync(
                            username, password, deviceId, budget.Token,
                            direct, node2Direct, node3Direct, expected,
                            true, pollToken).ConfigureAwait(false);
                        // A result that arrives after the budget expired is disposed and discarded
                        // instead of returned.
                        if (budget.IsCancellationRequested)
                        {
                            material.Dispose();
                            budget.Token.ThrowIfCancellationRequested();
                        }
                        return material;
                    }
                    catch (PreparingException preparing)
                    {
                        // Every preparing reply in one sequence must repeat the first token; a
                        // different token is treated as a protocol error.
                        if (pollToken != null && pollToken != preparing.Token)
                        {
                            throw new InvalidDataException(
                                "SSTP 준비 응답 오류");
                        }
                        pollToken = preparing.Token;
                        await Task.Delay(1000, budget.Token)
                            .ConfigureAwait(false);
                    }
                    attempt++;
                }
                throw new TimeoutException("SSTP 준비 확인 시간이 초과됐습니다.");
            }
        }

        // Strict shell only: never echo reject bodies.
        internal static SstpConnectMaterial Parse(
            string json, bool direct = false, bool node2Direct = false,
            bool node3Direct = false,
            DirectoryState.Node expected = null)
        {
            try
            {
                // The direct flags are mutually exclusive, as in FetchAsync. JSON longer than 8192
                // characters is rejected before deserializing, and RecursionLimit 8 bounds
                // nesting.
                if ((direct && node2Direct) || (node3Direct && (direct || node2Direct)) || json == null || json.Length > 8192)
                {
                    throw new InvalidDataException();
                }
                Dictionary<string, object> data = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 8192, RecursionLimit = 8 }.Deserialize<Dictionary<string, object>>(json);
                // Requires the key to be present with a string value. A null, a number or a
                // missing key throws, and so does a top-level JSON null, which leaves data null.
                string Field(string name)
                {
                    object value;
                    string text;
                    if (data == null || !data.TryGetValue(name, out value)
                        || (text = value as string) == null)
                    {
                        throw new InvalidDataException();
                    }
                    return text;
                }
                string identity = Field("identity");
                string secret = Field("secret");
                // node3Direct gives "seoul-03", direct gives "seoul-01", and otherwise "seoul-02".
                // A dynamic node replaces this only when no flag is set and its SSTP port is 443.
                string server = node3Direct ? "seoul-03" : (direct ? "seoul-01" : "seoul-02");
                if (expected != null)
                {
                    if (direct || node2Direct || node3Direct
                        || expected.SstpEndpoint == null
                        || expected.SstpEndpoint.Port != 443)
                    { throw new InvalidDataException(); }
                    server = expected.Id;
                }
                // Exact material grammar: never embed network input raw.
                if (Field("serverId") != server
                    || Field("transport") != "sstp"
                    || !Regex.IsMatch(identity, "\\Asstp_[a-f0-9]{32}\\z")
                    || !Regex.IsMatch(secret, "\\A[A-Za-z0-9_-]{43}\\z"))
                {
                    throw new InvalidDataException();
                }
                return new SstpConnectMaterial
                {
                    Identity = identity, Secret = secret,
                    Direct = direct, Node2Direct = node2Direct,
                    Node3Direct = node3Direct,
                    DynamicNode = expected
                };
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException || ex is InvalidDataException)
            {
                throw new InvalidDataException("SSTP 인증 응답 형식 오류");
            }
        }
        /// <summary>
        /// Chooses among three endpoints: plain connect when readiness is false, connect-ready on
        /// the first readiness call, and ready-status when a poll token is given. Status polls send
        /// only the token; the other calls send credentials, the device id and the expected
        /// serverId.
        /// </summary>
        internal static async Task<SstpConnectMaterial> FetchAsync(
            string username,
            string password,
            string deviceId,
            CancellationToken cancel,
            bool direct = false,
            bool node2Direct = false,
            bool node3Direct = false,
            DirectoryState.Node expected = null,
            bool readiness = false,
            string pollToken = null)
        {
            // Validates everything before any network use. Username and password must be 1–128
            // characters and deviceId 16–128, and at most one direct flag may be set.
            if ((direct && node2Direct) || (node3Direct && (direct || node2Direct)) || string.IsNullOrEmpty(username) || username.Length > 128 || string.IsNullOrEmpty(password) || password.Length > 128 || deviceId == null || deviceId.Length < 16 || deviceId.Length > 128)
            {
                throw new ArgumentException("SSTP 요청 정보 오류");
            }
            cancel.ThrowIfCancellationRequested();
            // A poll token is allowed only in readiness mode and must be exactly 64 lowercase hex
            // digits.
            if (pollToken != null && (!readiness
                || !Regex.IsMatch(pollToken, "\\A[a-f0-9]{64}\\z")))
            {
                throw new ArgumentException("SSTP 준비 요청 오류");
            }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(
                readiness ? (pollToken == null
                    ? "https://api.vpn-service.example/sstp-connect-ready"
                    : "https://api.vpn-service.example/sstp-ready-status")
                : "https://api.vpn-service.example/sstp-connect");
            request.Method = "POST";
            // Ignores any configured proxy. A redirect is not followed; its 3xx response comes
            // back and then fails the status check below.
            request.Proxy = null;
            request.AllowAutoRedirect = false;
            request.ContentType = "application/json";
            request.Accept = "application/json";
            request.Headers[HttpRequestHeader.CacheControl] = "no-store";
            // Asks for an uncompressed body. The check below also rejects any other
            // Content-Encoding, so the 8192-byte cap counts the actual JSON bytes.
            request.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
            request.Timeout = 10000;
            request.ReadWriteTimeout = 10000;
            // Uses the same server choice as Parse, which compares the reply's serverId against
            // it.
            string server = node3Direct ? "seoul-03" : (direct ? "seoul-01" : "seoul-02");
            if (expected != null)
            {
                if (direct || node2Direct || node3Direct
                    || expected.SstpEndpoint == null
                    || expected.SstpEndpoint.Port != 443)
                { throw new InvalidDataException(); }
                server = expected.Id;
            }
            object requestBody = pollToken != null
                ? (object)new { pollToken = pollToken }
                : new
                {
                    username = username,
                    password = password,
                    deviceId = deviceId,
                    serverId = server
                };
            byte[] body = System.Text.Encoding.UTF8.GetBytes(
                new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(requestBody));
            request.ContentLength = body.Length;
            // Body write and full response read share one deadline;
            // cancellation aborts whichever phase is running. Thrown
            // status/oversize/parse messages never echo body or headers.
            using (CancellationTokenSource deadline =
                CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                // One 10-second deadline covers both the body write and the response read. The
                // registration calls Abort when the deadline or the caller cancels, and the
                // pending call then fails with a WebException.
                deadline.CancelAfter(10000);
                using (CancellationTokenRegistration registration =
                    deadline.Token.Register(request.Abort))
                {
                    try
                    {
                        using (Stream output = await request
                            .GetRequestStreamAsync().ConfigureAwait(false))
                        {
                            await output.WriteAsync(body, 0, body.Length,
                                deadline.Token).ConfigureAwait(false);
                        }
                        using (HttpWebResponse response =
                            (HttpWebResponse)await request
                                .GetResponseAsync().ConfigureAwait(false))
                        {
                            // Accepts 200 always and 202 only in readiness mode. The media type is
                            // compared without parameters, so "application/json; charset=utf-8"
                            // passes.
                            if ((response.StatusCode != HttpStatusCode.OK
                                    && (!readiness
                                        || response.StatusCode !=
                                            HttpStatusCode.Accepted))
                                || !string.Equals(
                                    response.ContentType.Split(';')[0].Trim(),
                                    "application/json",
                                    StringComparison.OrdinalIgnoreCase)
                                || (!string.IsNullOrEmpty(
                                        response.ContentEncoding)
                                    && response.ContentEncoding != "identity"))
                            {
                                throw new InvalidDataException(
                                    "SSTP 인증 응답 형식 오류");
                            }
                            using (Stream stream = response.GetResponseStream())
                            using (MemoryStream bytes = new MemoryStream())
                            {
                                byte[] block = new byte[1024];
                                try
                                {
                                    int read;
                                    while ((read = await stream.ReadAsync(
                                        block, 0, block.Length, deadline.Token)
                                        .ConfigureAwait(false)) > 0)
                                    {
                                        // The cap is checked before each write. Example: with 8000
                                        // bytes buffered, a further read of 1024 makes 9024, which
                                        // is over 8192, so it throws.
                                        if (bytes.Length + read > 8192)
                                        {
                                            throw new InvalidDataException(
                                                "SSTP 인증 응답 크기 초과");
                                        }
                                        bytes.Write(block, 0, read);
                                    }
                                    // If the deadline fired while reading, the collected body is
                                    // discarded rather than parsed.
                                    deadline.Token.ThrowIfCancellationRequested();
                                    // A 202 body must hold exactly three keys: state "preparing",
                                    // an integer retryAfterSeconds of 1, and a 64-hex pollToken.
                                    // PreparingException is not a WebException, so it passes the
                                    // catch below and reaches FetchReadyAsync.
                                    if (response.StatusCode == HttpStatusCode.Accepted)
                                    {
                                        Dictionary<string, object> readyData =
                                            new System.Web.Script
                                            .Serialization
                                            .JavaScriptSerializer
                                            { MaxJsonLength = 8192,
                                              RecursionLimit = 4 }
                                            .Deserialize<Dictionary
                                                <string, object>>(
                                                new UTF8Encoding(false, true)
                                                .GetString(
                                                    bytes.GetBuffer(), 0,
                                                    (int)bytes.Length));
                                        object stateValue;
                                        string state;
                                        object retryValue;
                                        object tokenValue;
                                        string token;
                                        if (readyData == null
                                            || readyData.Count != 3
                                            || !readyData.TryGetValue(
                                                "state", out stateValue)
                                            || (state = stateValue as string)
                                                == null
                                            || state != "preparing"
                                            || !readyData.TryGetValue(
                                                "retryAfterSeconds",
                                                out retryValue)
                                            || !(retryValue is int)
                                            || (int)retryValue != 1
                                            || !readyData.TryGetValue(
                                                "pollToken", out tokenValue)
                                            || (token = tokenValue as string)
                                                == null
                                            || !Regex.IsMatch(
                                                token, "\\A[a-f0-9]{64}\\z"))
                                        {
                                            throw new InvalidDataException(
                                                "SSTP 준비 응답 형식 오류");
                                        }
                                        throw new PreparingException(token);
                                    }
                                    return Parse(
                                        new UTF8Encoding(false, true)
                                            .GetString(bytes.GetBuffer(), 0,
                                                (int)bytes.Length),
                                        direct, node2Direct, node3Direct,
                                        expected);
                                }
                                finally
                                {
                                    // Runs on success and on failure. GetBuffer returns the
                                    // MemoryStream's own array, so the bytes that held the
                                    // response are the ones zeroed.
                                    Array.Clear(block, 0, block.Length);
                                    Array.Clear(bytes.GetBuffer(), 0,
                                        (int)bytes.Length);
                                }
                            }
                        }
                    }
                    catch (WebException ex)
                    {
                        // A caller cancel takes precedence over the HTTP outcome. 401 or 403
                        // becomes UnauthorizedAccessException and 429 becomes
                        // TcpAdmissionRejectedException. Any other failure reports its status, or
                        // 0 when there is no response, as after a deadline abort or a connection
                        // failure.
                        using (HttpWebResponse response =
                            ex.Response as HttpWebResponse)
                        {
                            cancel.ThrowIfCancellationRequested();
                            if (response != null
                                && (response.StatusCode ==
                                    HttpStatusCode.Unauthorized
                                    || response.StatusCode ==
                                        HttpStatusCode.Forbidden))
                            {
                                throw new System.UnauthorizedAccessException(
                                    "계정 또는 기기 사용 권한을 확인해 주세요.");
                            }
                            if (response != null
                                && (int)response.StatusCode == 429)
                            {
                                throw new TcpAdmissionRejectedException(
                                    "요청이 많습니다. 잠시 후 다시 연결해 주세요.");
                            }
                            throw new InvalidOperationException(
                                "SSTP 인증 요청 실패 (HTTP "
                                + (response == null
                                    ? 0
                                    : (int)response.StatusCode) + ")");
                        }
                    }
                    finally { Array.Clear(body, 0, body.Length); }
                }
            }
        }
        /// <summary>
        /// Private, so only FetchAsync throws it and FetchReadyAsync catches it. It carries the
        /// server's poll token to the next attempt.
        /// </summary>
        private sealed class PreparingException : IOException
        {
            internal readonly string Token;
            internal PreparingException(string token) { Token = token; }
        }
    }
    // Dedicated SSTP VPN profile. Server address and tunnel options are
    // fixed; credentials are never remembered by the profile.
    internal sealed class SstpProfile
    {
        /// <summary>
        /// Becomes true once Add-VpnConnection succeeds. It blocks a second create and gates
        /// VerifyAsync and RemoveAsync.
        /// </summary>
        private bool created;
        internal string Host { get; }
        /// <summary>
        /// Random for each instance, so every SstpProfile owns a distinct Windows profile.
        /// </summary>
        internal string Name { get; } = "WELTALIO-SSTP-" + Guid.NewGuid().ToString("N");

        // A dynamic node's SSTP endpoint; Name stays a private random profile.
        internal SstpProfile(DirectoryState.Node node)
        {
            // Requires an SSTP endpoint on port 443, the same rule FetchAsync applies to a dynamic
            // node.
            if (node == null || node.SstpEndpoint == null
                || node.SstpEndpoint.Port != 443)
            {
                throw new ArgumentException("SSTP endpoint required");
            }
            Host = node.SstpEndpoint.Host;
        }
        internal SstpProfile(bool direct = false, bool node2Direct = false,
            bool node3Direct = false)
        {
            // Uses the same flag exclusivity and host mapping as SstpConnectMaterial.Host; with no
            // flag set, the shared host is used.
            if ((direct && node2Direct) || (node3Direct && (direct || node2Direct)))
            {
                throw new ArgumentException("SSTP endpoint conflict");
            }
            Host = node3Direct ? "seoul03.vpn-service.example"
                : (direct ? "seoul01.vpn-service.example"
                    : (node2Direct ? "seoul02.vpn-service.example" : "sstp.vpn-service.example"));
        }
        /// <summary>
        /// Builds a PowerShell single-quoted literal by doubling every ' and every curly single
        /// quote (U+2018–U+201B), which PowerShell also treats as quote delimiters. For example,
        /// O'Neil becomes 'O''Neil', and null becomes ''.
        /// </summary>
        private static string Quote(string value)
        {
            StringBuilder text = new StringBuilder("'");
            foreach (char c in value ?? "")
            {
                text.Append(c);
                if (c == '\'' || (c >= '\u2018' && c <= '\u201B')) { text.Append(c); }
            }
            return text.Append('\'').ToString();
        }
        /// <summary>
        /// With -ErrorAction Stop, a missing profile throws, which the wrapper in RunAsync turns
        /// into exit code 1.
        /// </summary>
        private string Lookup { get { return "$p=Get-VpnConnection -Name " + Quote(Name) + " -ErrorAction Stop; "; } }
        /// <summary>
        /// Throws on any drift from the created settings: the server address, the tunnel type,
        /// required encryption, exactly one MSChapv2 authentication method, no remembered or
        /// Winlogon credentials, no split tunneling, and a per-user profile.
        /// </summary>
        private string Check { get { return "if($p.ServerAddress -ne " + Quote(Host) + " -or $p.TunnelType -ne 'Sstp' -or $p.EncryptionLevel -ne 'Required' -or @($p.AuthenticationMethod).Count -ne 1 -or $p.AuthenticationMethod[0] -ne 'MSChapv2' -or $p.RememberCredential -or $p.UseWinlogonCredential -or $p.SplitTunneling -or $p.AllUserConnection){throw 'profile drift'}; "; } }
        /// <summary>
        /// Wraps the script in try/catch with ErrorActionPreference Stop and passes it as base64
        /// UTF-16LE through -EncodedCommand, which avoids command-line quoting. Success needs exit
        /// code 0 and stdout equal to the sentinel alone, so any extra output fails; that is why
        /// Add-VpnConnection pipes to Out-Null.
        /// </summary>
        internal static async Task RunAsync(string script)
        {
            ProcessStartInfo info = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.System),
                    "WindowsPowerShell", "v1.0", "powershell.exe"),
                Arguments = "-NoLogo -NoProfile -NonInteractive -EncodedCommand "
                    + Convert.ToBase64String(Encoding.Unicode.GetBytes(
                        "$ErrorActionPreference='Stop'; try { " + script +
                        "; Write-Output 'F1_SSTP_OK'; exit 0 } catch { exit 1 }")),
                UseShellExecute = false, CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (Process process = Process.Start(info))
            {
                // Both streams are drained asynchronously before waiting, so a full pipe cannot
                // stall the child.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                Task<string> error = process.StandardError.ReadToEndAsync();
                if (!await Task.Run(() => process.WaitForExit(20000))
                    .ConfigureAwait(false))
                {
                    // The process may exit between the timeout and Kill; the
                    // InvalidOperationException from that race is ignored.
                    try { process.Kill(); }
                    catch (InvalidOperationException) { }
                    throw new TimeoutException("SSTP 프로필 작업 시간 초과");
                }
                string result = await output.ConfigureAwait(false);
                // Stderr is awaited only to finish draining it; its text is never shown.
                await error.ConfigureAwait(false);
                if (process.ExitCode != 0
                    || result.Trim() != "F1_SSTP_OK")
                {
                    throw new InvalidOperationException(
                        "SSTP 프로필 검증 실패");
                }
            }
        }
        internal async Task CreateAsync()
        {
            if (created) { throw new InvalidOperationException("SSTP 프로필 이미 생성됨"); }
            SstpRasSession.ValidateProfile(Name);
            await RunAsync("Add-VpnConnection -Name " + Quote(Name) + " -ServerAddress " +
                Quote(Host) + " -TunnelType Sstp -EncryptionLevel Required " +
                "-AuthenticationMethod MSChapv2 -RememberCredential:$false " +
                "-UseWinlogonCredential:$false -SplitTunneling:$false " +
                "-ErrorAction Stop | Out-Null").ConfigureAwait(false);
            // Set before verification, so a failed verify still leaves RemoveAsync able to delete
            // the added profile.
            created = true;
            await VerifyAsync().ConfigureAwait(false);
        }
        internal Task VerifyAsync()
        {
            if (!created) { throw new InvalidOperationException("SSTP 소유 프로필 없음"); }
            return RunAsync(Lookup + Check);
        }
        // Remove only a verified-owned and currently-disconnected profile.
        internal async Task RemoveAsync()
        {
            // Does nothing when this instance never created a profile. Otherwise it re-runs the
            // lookup and drift check and refuses while the profile is connected. created is
            // cleared only after removal succeeds, so a failed removal can be retried.
            if (!created) { return; }
            await RunAsync(Lookup + Check +
                "if($p.ConnectionStatus -ne 'Disconnected'){throw 'still connected'}; " +
                "Remove-VpnConnection -Name " + Quote(Name) + " -Force -ErrorAction Stop").ConfigureAwait(false);
            created = false;
        }
    }
}
