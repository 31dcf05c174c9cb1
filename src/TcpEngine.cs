/*
 * Runs a TCP connection inside a separate worker process started from this same executable.
 * TcpEngine starts the worker with --tcp-worker plus its own process id and start ticks, writes
 * one JSON request line to the worker's stdin, and waits for a status line on its stdout.
 * TcpWorker, in the child, holds a global mutex, checks its parent and runs TcpNativeEngine. It
 * disconnects when stdin gets another line or closes, the parent exits, or the native run
 * completes. Event lines on stderr drive TcpEngine's Alive, Terminated and SecurityFailed, and an
 * exit code of 0 reports a confirmed disconnect.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace EllaVan {
    internal static class TcpWorker {
        /// <summary>
        /// Written to stderr when the native run finishes by itself; TcpEngine matches it exactly
        /// to mark the run ended.
        /// </summary>
        internal const string NativeRunEnded = "PC_TCP_ENGINE_COMPLETED";
        /// <summary>
        /// Held for the worker's whole run; TunnelWatchdog treats its existence as TCP resources
        /// not yet released.
        /// </summary>
        internal const string OwnershipMutex = "Global\\WELTALIO.TcpWorkerOwner";
        internal sealed class Request {
            public string Profile; public string Name; public string Ticket;
        }
        /// <summary>
        /// Only these three lines count as a rejection; a connection timeout is named by
        /// DiagnosticStage but is not one.
        /// </summary>
        internal static bool IsSecurityRejection(string line) {
            return line == "PC_TCP_EVENT=AUTH_FAILED" || line == "PC_TCP_EVENT=CERT_VERIFY_FAIL" || line == "PC_TCP_EVENT=TLS_AUTH_FAIL";
        }
        internal static string DiagnosticStage(string line) {
            switch (line) {
                case "PC_TCP_EVENT=AUTH_FAILED": return "native-event-auth-denied";
                case "PC_TCP_EVENT=CERT_VERIFY_FAIL": return "native-event-certificate-rejected";
                case "PC_TCP_EVENT=CONNECTION_TIMEOUT": return "native-event-connection-timeout";
                default: return null;
            }
        }
        /// <summary>
        /// Swallows only IOException and ObjectDisposedException, so writing to a stream the parent
        /// closed cannot end the worker.
        /// </summary>
        internal static void BestEffortStatus(Action output) {
            try { output(); } catch (IOException) { } catch (ObjectDisposedException) { }
        }
        internal static bool Dispatch(string[] args) {
            if (args.Length < 2 || args[1] != "--tcp-worker") return false;
            using (var ownership = new Mutex(false, OwnershipMutex)) {
                bool owned = false;
                try {
                    // Waits up to 10 s for a previous worker; an abandoned mutex is owned by this
                    // thread, so it counts as acquired. Failure gives exit code 2 without
                    // connecting.
                    try { owned = ownership.WaitOne(10000); }
                    catch (AbandonedMutexException) { owned = true; }
                    // Run is awaited by blocking, so the finally releases the mutex on the thread
                    // that acquired it, as Mutex requires.
                    Environment.ExitCode = owned ? Run(args).GetAwaiter().GetResult() : 2;
                } finally { if (owned) ownership.ReleaseMutex(); }
            }
            return true;
        }
        private static async Task<int> Run(string[] args) {
            // stage labels the TCP_WORKER_ERROR line: parent until a request line arrives, decode
            // afterwards.
            if (args.Length != 4) return 2; string stage = "parent"; var engine = new TcpNativeEngine(); using (var cancel = new CancellationTokenSource()) try {
                using (var parent = Process.GetProcessById(int.Parse(args[2]))) {
                    // Mono derives a start time from the uptime clock on every read, so two reads
                    // of the same process differ by milliseconds; a second apart is another process.
                    if (Math.Abs(parent.StartTime.ToUniversalTime().Ticks - long.Parse(args[3])) >= TimeSpan.TicksPerSecond) return 2;
                    // Parent exit cancels everything, including the 10 s wait for the request.
                    // Mono cannot wait on a process it did not start (WaitForExit returns at once),
                    // so the parent is polled.
                    var parentGone = Task.Run(() => { while (!parent.HasExited) Thread.Sleep(250); cancel.Cancel(); });
                    var reader = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false, true)); var input = reader.ReadLineAsync();
                    // A timeout, a parent exit (the cancelled delay completes too) and a closed
                    // stdin all return 0 without connecting.
                    if (await Task.WhenAny(input, Task.Delay(10000, cancel.Token)) != input) return 0;
                    var payloadText = await input; if (payloadText == null) return 0; stage = "decode";
                    if (payloadText.Length > 300000) return 2;
                    var request = new JavaScriptSerializer { MaxJsonLength = 300000 }.Deserialize<Request>(payloadText);
                    payloadText = null;
                    // After the request, any further stdin line or end of stream cancels the run;
                    // StopAsync closes stdin for this.
                    Task stop = Task.Run(async () => { try { await reader.ReadLineAsync(); } finally { cancel.Cancel(); } });
                    // A failure whose message matches the text TcpEngine throws on INVALID_PROFILE
                    // is reported as INVALID_PROFILE, so that classification reaches the parent.
                    // Any failure still falls through to the disconnect loop.
                    try {
                        await engine.ConnectAsync(request.Profile, request.Name, request.Ticket, cancel.Token); request.Profile = request.Name = request.Ticket = null; Status("CONNECTED");
                        var nativeRun = engine.Completion;
                        // Only a completed native run is reported; stop and parent exit go
                        // straight to disconnect.
                        if (await Task.WhenAny(stop, parentGone, nativeRun) == nativeRun) BestEffortStatus(() => Console.Error.WriteLine(NativeRunEnded));
                    }
                    catch (Exception ex) { Status(ex is InvalidOperationException && ex.Message == "TCP 연결 설정을 확인하지 못했습니다." ? "INVALID_PROFILE" : "FAILED"); }
                    // Retries every second until DisconnectAsync succeeds, then returns 0, the
                    // exit code StopAsync requires.
                    while (true) { try { await engine.DisconnectAsync(); return 0; } catch { await Task.Delay(1000); continue; } }
                }
            } catch (Exception ex) { Console.Error.WriteLine("TCP_WORKER_ERROR=" + stage + "/" + ex.GetType().Name); return 2; }
        }
        /// <summary>
        /// Flushes at once, since TcpEngine reads this line under a 20 s deadline.
        /// </summary>
        private static void Status(string value) { BestEffortStatus(() => { Console.WriteLine(value); Console.Out.Flush(); }); }
    }
    internal sealed class TcpEngine {
        /// <summary>
        /// Serializes ConnectAsync and DisconnectAsync, so only one of them works on child at a
        /// time.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private Process child;
        private volatile bool nativeRunEnded;
        private volatile bool securityRejected;
        internal bool SecurityRejected { get { return securityRejected; } }
        /// <summary>
        /// True from the worker's CONNECTED until the worker ends or is stopped.
        /// </summary>
        internal bool Alive;
        /// <summary>
        /// UTC ticks of the last time tunnel data was seen arriving; 0 before any.
        /// </summary>
        internal long LastReceiveUtcTicks;
        internal event Action Terminated;
        internal event Action SecurityFailed;
        /// <summary>
        /// Built from the worker's process id, matching the adapter names TunnelWatchdog scans for.
        /// </summary>
        internal string InterfaceName { get { return child != null ? "WELTALIO TCP Test " + child.Id : null; } }
        internal bool HasEnded {
            get {
                if (nativeRunEnded) return true;
                var current = child;
                try { return current == null || current.HasExited; }
                catch (InvalidOperationException) { return false; }
            }
        }
        public async Task ConnectAsync(string profile, string name, string ticket, CancellationToken cancel) {
            await gate.WaitAsync(cancel);
            try {
                // A worker whose exit StopAsync could not confirm stays in child, so new
                // connections are refused until a later disconnect succeeds.
                if (child != null) throw new InvalidOperationException("기존 TCP 연결을 먼저 해제해주세요.");
                cancel.ThrowIfCancellationRequested();
                using (var parent = Process.GetCurrentProcess()) child = Process.Start(new ProcessStartInfo(parent.MainModule.FileName, "--tcp-worker " + parent.Id + " " + parent.StartTime.ToUniversalTime().Ticks) {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });
                // Captured so handlers of a stopped or replaced worker, whose child no longer
                // matches, raise no events; flags are reset before the handlers are attached.
                var observedChild = child;
                nativeRunEnded = false; securityRejected = false;
                child.Exited += (sender, args) => { if (child == observedChild) { Volatile.Write(ref Alive, false); Terminated?.Invoke(); } };
                child.EnableRaisingEvents = true;
                child.ErrorDataReceived += (sender, args) => {
                    if (child == observedChild && args.Data == TcpWorker.NativeRunEnded) { nativeRunEnded = true; Volatile.Write(ref Alive, false); Terminated?.Invoke(); }
                    if (child == observedChild && !securityRejected && TcpWorker.IsSecurityRejection(args.Data)) { securityRejected = true; SecurityFailed?.Invoke(); }
                    if (args.Data != null && args.Data.StartsWith("TCP_WORKER_ERROR=", StringComparison.Ordinal)) Console.Error.WriteLine(args.Data);
                };
                child.BeginErrorReadLine();
                try {
                    var request = new JavaScriptSerializer().Serialize(new TcpWorker.Request { Profile = profile, Name = name, Ticket = ticket }) + "\n";
                    // The request bytes are zeroed after sending, even if the write fails.
                    var payload = Encoding.UTF8.GetBytes(request);
                    try { await child.StandardInput.BaseStream.WriteAsync(payload, 0, payload.Length); await child.StandardInput.BaseStream.FlushAsync(); }
                    finally { Array.Clear(payload, 0, payload.Length); }
                    using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
                        deadline.CancelAfter(20000);
                        var reply = child.StandardOutput.ReadLineAsync();
                        // A Delay of Infinite completes only when the linked token cancels. Caller
                        // cancellation surfaces as OperationCanceledException; the 20 s deadline
                        // surfaces as TimeoutException.
                        if (await Task.WhenAny(reply, Task.Delay(Timeout.Infinite, deadline.Token)) != reply) { cancel.ThrowIfCancellationRequested(); throw new TimeoutException("TCP 연결 시간 초과"); }
                        var status = await reply;
                        if (status == "INVALID_PROFILE") throw new InvalidOperationException("TCP 연결 설정을 확인하지 못했습니다.");
                        if (status != "CONNECTED") throw new InvalidOperationException("TCP 서버에 연결하지 못했습니다.");
                        cancel.ThrowIfCancellationRequested();
                        // Catches a worker that ended between CONNECTED and this point.
                        if (HasEnded) throw new InvalidOperationException("TCP 서버 연결이 종료되었습니다.");
                        Volatile.Write(ref Alive, true);
                    }
                } catch {
                    // Every failure stops the worker first. Cancellation takes precedence, then a
                    // security rejection seen on stderr, then the original error.
                    await StopAsync(); cancel.ThrowIfCancellationRequested();
                    if (securityRejected) throw new UnauthorizedAccessException("VPN 인증 또는 인증서 검증에 실패했습니다.");
                    throw;
                }
            } finally { gate.Release(); }
        }
        public async Task DisconnectAsync() {
            await gate.WaitAsync();
            try { await StopAsync(); } finally { gate.Release(); }
        }
        /// <summary>
        /// Closing stdin makes the worker disconnect and exit. child is cleared only after exit
        /// code 0 within 10 s; otherwise it stays set and the thrown message reports cleanup as
        /// pending.
        /// </summary>
        private async Task StopAsync() {
            if (child == null) return;
            Volatile.Write(ref Alive, false);
            try { child.StandardInput.Close(); } catch (IOException) { }
            var wait = Task.Run(() => child.WaitForExit());
            if (await Task.WhenAny(wait, Task.Delay(10000)) != wait)
                throw new InvalidOperationException("TCP 정리 중입니다. 다른 연결을 시작하지 않습니다.");
            await wait;
            if (child.ExitCode != 0) throw new InvalidOperationException("TCP 경로 정리를 확인하지 못했습니다. (" + child.ExitCode + ")");
            child.Dispose(); child = null;
        }
    }
}
