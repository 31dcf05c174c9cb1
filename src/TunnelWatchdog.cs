/*
 * Keeps a watchdog process beside the app that removes the WireGuard tunnel service when the app
 * ends without a confirmed clean exit. Start creates two named events and launches this executable
 * with --tunnel-watchdog. It then waits until the watchdog has taken a global lease, run one
 * cleanup and signalled ready. The watchdog then waits for the parent to exit and checks whether
 * ConfirmExplicitExit set the clean-exit event. It stops if the tunnel and TCP resources are
 * already gone; otherwise it keeps cleaning through a settling window.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;

namespace EllaVan {
    internal static class TunnelWatchdog {
        private static Process watcher;
        private static EventWaitHandle cleanExit;
        private const string Lease = "Global\\WELTALIO.TunnelOwner";
        internal static bool IsStarted { get { return watcher != null; } }

        /// <summary>
        /// Returns true for any --tunnel-watchdog command line, so a malformed one just ends the
        /// process; failures are only logged.
        /// </summary>
        internal static bool Dispatch(string[] args) {
            if (args.Length < 2 || args[1] != "--tunnel-watchdog") return false;
            if (args.Length != 5) return true;
            try {
                using (var parent = Process.GetProcessById(int.Parse(args[2]))) {
                    _ = parent.Handle; // keep the parent referenced for the start-time check
                    // The start ticks must match exactly, so a reused process id belonging to a
                    // different process is ignored.
                    if (parent.StartTime.ToUniversalTime().Ticks != long.Parse(args[3])) return true;
                    using (var orphaned = EventWaitHandle.OpenExisting(args[4]))
                    using (var cooperative = EventWaitHandle.OpenExisting(args[4] + ".CleanExit"))
                    using (var lease = new Mutex(false, Lease)) {
                        bool leased = false;
                        try {
                            // The lease keeps a second watchdog from cleaning at the same time.
                            // Without it after 60 s, this one exits without signalling, and Start
                            // then fails on the exited watcher.
                            try { leased = lease.WaitOne(60000); }
                            catch (AbandonedMutexException) { leased = true; }
                            if (!leased) return true;
                            Cleanup(); orphaned.Set(); // request landing before process exit wins the wait below
                            parent.WaitForExit();
                            // Cleanup is skipped only if the parent confirmed its exit, returned
                            // exit code 0, and the tunnel and TCP resources are gone. An exception
                            // in these checks is logged, and cleanup follows.
                            try { if (cooperative.WaitOne(0) && parent.ExitCode == 0 && MainForm.TunnelRemoved() && TcpResourcesReleased()) return true; }
                            catch (Exception ex) { Log(ex); }
                            var settling = Stopwatch.StartNew();
                            CleanUntilSettled(() => Cleanup(),
                                () => settling.ElapsedMilliseconds < 35000,
                                () => Thread.Sleep(1000),
                                Log);
                        }
                        finally { if (leased) lease.ReleaseMutex(); }
                    }
                }
            } catch (Exception ex) { Log(ex); }
            return true;
        }
        /// <summary>
        /// Ends only on an iteration where cleanup succeeded and settling() is false. Example with
        /// the 35 s window and 1 s pause: about 35 cleanups run even if all succeed. If cleanup
        /// keeps failing past 35 s, the loop continues until one succeeds.
        /// </summary>
        internal static void CleanUntilSettled(Action cleanup, Func<bool> settling, Action pause, Action<Exception> log) {
            // At least one cleanup attempt. An early success must not permit
            // termination unless the policy says the short settling window ended.
            bool observedSuccessfulCleanup;
            do {
                try { cleanup(); observedSuccessfulCleanup = true; }
                catch (Exception ex) { observedSuccessfulCleanup = false; log(ex); }
                pause();
            } while (settling() || !observedSuccessfulCleanup);
        }

        internal static void Start() {
            var readyName = "Local\\WELTALIO.GuardReady." + Guid.NewGuid().ToString("N");
            using (var ready = new EventWaitHandle(false, EventResetMode.ManualReset, readyName)) {
                bool created;
                // Both events exist before the watchdog starts, since it opens them by name. A
                // CleanExit event that already exists fails the start.
                cleanExit = new EventWaitHandle(false, EventResetMode.ManualReset, readyName + ".CleanExit", out created);
                if (!created) throw new InvalidOperationException("VPN 종료 감시 신호를 준비하지 못했습니다.");
                using (var current = Process.GetCurrentProcess()) {
                    watcher = Process.Start(new ProcessStartInfo(current.MainModule.FileName,
                        "--tunnel-watchdog " + current.Id + " " + current.StartTime.ToUniversalTime().Ticks + " " + readyName) {
                        UseShellExecute = false, CreateNoWindow = true });
                }
                var watch = Stopwatch.StartNew();
                // Polls so that a watchdog which exits early is noticed instead of waiting the
                // full 65 s.
                while (!ready.WaitOne(100)) {
                    if (watcher.HasExited || watch.ElapsedMilliseconds > 65000)
                        throw new InvalidOperationException("VPN 종료 감시 기능을 시작하지 못했습니다. 앱을 다시 실행해 주세요.");
                }
            }
        }
        internal static void ConfirmExplicitExit() { if (cleanExit != null) cleanExit.Set(); }
        private static bool TcpResourcesReleased() {
            Mutex owner;
            // Any existing worker mutex means a TCP worker may still be running.
            if (Mutex.TryOpenExisting(TcpWorker.OwnershipMutex, out owner)) { owner.Dispose(); return false; }
            foreach (var item in NetworkInterface.GetAllNetworkInterfaces()) {
                const string prefix = "WELTALIO TCP Test ";
                int pid;
                var name = item.Name;
                // Matches TcpEngine.InterfaceName: the prefix plus a positive number of digits
                // only, such as WELTALIO TCP Test 4120.
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && int.TryParse(name.Substring(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out pid) && pid > 0) return false;
            }
            return true;
        }
        internal static void RequireAlive() {
            if (watcher == null || watcher.HasExited) throw new InvalidOperationException("VPN 종료 감시 기능이 중단되어 연결을 시작할 수 없습니다. 앱을 다시 실행해 주세요.");
        }
        internal static void Cleanup() {
            // Does nothing when MainForm.TunnelRemoved reports the tunnel gone. Otherwise
            // wireguard.exe gets 30 s, then MainForm.WaitUntilRemoved receives the check, a 20000
            // ms limit and Thread.Sleep.
            if (MainForm.TunnelRemoved()) return;
            var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard", "wireguard.exe"),
                "/uninstalltunnelservice weltalio") { UseShellExecute = false, CreateNoWindow = true };
            using (var process = Process.Start(start))
                if (!process.WaitForExit(30000)) throw new TimeoutException("WELTALIO 터널 정리 시간 초과");
            MainForm.WaitUntilRemoved(MainForm.TunnelRemoved, 20000, Thread.Sleep);
        }
        private static void Log(Exception ex) {
            // Each line holds a UTC round-trip timestamp, the exception type and its message.
            // Logging failures are swallowed, so they cannot change the watchdog's outcome.
            try {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WELTALIO");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "tunnel-watchdog.log"), DateTime.UtcNow.ToString("o") + " " + ex.GetType().Name + ": " + ex.Message + Environment.NewLine);
            } catch { }
        }
    }
}
