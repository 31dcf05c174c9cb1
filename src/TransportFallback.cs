/*
 * Chooses VPN connection candidates and tries them in order, running cleanup around each attempt.
 * The node loops rethrow, after cleanup, failures signalling cancellation, authentication, bad
 * data or a TCP admission or capacity refusal, and move on for any other failure. ConnectAsync
 * tries each UDP server and then one TCP route, moving on only after
 * TransportUnavailableException, and throws that exception when nothing connects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EllaVan {
    internal sealed class TransportUnavailableException : Exception { public TransportUnavailableException() : base("VPN 통신 경로를 확인하지 못했습니다.") {} }
    internal static class TransportFallback {
        private static readonly Random candidateRandom = new Random(Guid.NewGuid().GetHashCode());
        /// <summary>
        /// The pick is not recorded; the caller adds it to tried. Returns null once tried reaches
        /// min(5, attemptLimit), so after three picks by default. Example: candidates a, b, b, c
        /// with tried {a} leave b and c for choose(2). preferred wins only on the first pick.
        /// </summary>
        internal static string SelectCandidate(IEnumerable<string> candidates, string preferred, ISet<string> tried, Func<int, int> choose = null, int attemptLimit = 3) {
            if (tried.Count >= Math.Min(5, attemptLimit)) return null;
            var remaining = candidates.Where(id => !string.IsNullOrWhiteSpace(id) && !tried.Contains(id)).Distinct().ToArray();
            if (remaining.Length == 0) return null;
            if (tried.Count == 0 && remaining.Contains(preferred)) return preferred;
            int index;
            // choose makes the pick deterministic; otherwise the shared Random is locked, since
            // Random is not thread-safe.
            if (choose != null) index = choose(remaining.Length);
            else lock (candidateRandom) index = candidateRandom.Next(remaining.Length);
            if (index < 0 || index >= remaining.Length) throw new ArgumentOutOfRangeException(nameof(choose));
            return remaining[index];
        }
        /// <summary>
        /// Clamps to 0..3: 5 candidates give 3, and 0 or a negative count give 0.
        /// </summary>
        internal static int AttemptLimit(int candidateCount) => Math.Max(0, Math.Min(3, candidateCount));
        internal static async Task<int> ConnectNodeFirstAsync(IEnumerable<string> servers, int preferredProtocol, Func<string, int, CancellationToken, Task<bool>> connect, Func<Task> cleanup, CancellationToken cancel) {
            foreach (var node in servers.Where(s => !string.IsNullOrEmpty(s)).Distinct()) {
                // Only protocol 0 is tried, so success always returns 0, and -1 means no node
                // connected.
                foreach (var protocol in new[] { 0 }) {
                    // Cleanup runs before each attempt, so a node that returned false is cleaned
                    // up by the next iteration or the final cleanup.
                    cancel.ThrowIfCancellationRequested(); await cleanup(); cancel.ThrowIfCancellationRequested();
                    try { if (await connect(node, protocol, cancel)) { cancel.ThrowIfCancellationRequested(); return protocol; } }
                    catch (Exception error) { await cleanup(); cancel.ThrowIfCancellationRequested(); if (error is OperationCanceledException || error is System.Security.Authentication.AuthenticationException || error is UnauthorizedAccessException || error is System.IO.InvalidDataException || error is TcpAdmissionRejectedException || error is TcpServerCapacityFullException) throw; }
                }
            }
            await cleanup(); cancel.ThrowIfCancellationRequested(); return -1;
        }
        internal static async Task<string> ConnectTcpAsync(IEnumerable<string> servers, string preferred, Func<string, CancellationToken, Task> connect, Func<Task> cleanup, CancellationToken cancel) {
            // Only the three named nodes qualify. OrderBy is stable, so preferred goes first and
            // the rest keep their input order.
            foreach (var node in servers.Where(s => s == "seoul-01" || s == "seoul-02" || s == "seoul-03").Distinct().OrderBy(s => s == preferred ? 0 : 1)) {
                cancel.ThrowIfCancellationRequested();
                try { await connect(node, cancel); cancel.ThrowIfCancellationRequested(); return node; }
                catch (Exception error) { await cleanup(); cancel.ThrowIfCancellationRequested(); if (error is OperationCanceledException || error is System.Security.Authentication.AuthenticationException || error is UnauthorizedAccessException || error is System.IO.InvalidDataException || error is TcpAdmissionRejectedException || error is TcpServerCapacityFullException) throw; }
            }
            return null;
        }
        public static async Task<string> ConnectAsync(IEnumerable<string> udpServers, Func<string, CancellationToken, Task> udp, Func<CancellationToken, Task> tcp, Func<Task> cleanup, CancellationToken cancel) {
            var visited = new HashSet<string>(StringComparer.Ordinal);
            foreach (var server in udpServers) if (!string.IsNullOrWhiteSpace(server) && visited.Add(server)) if (await Attempt(t => udp(server, t), cleanup, cancel)) return "udp:" + server;
            // The label is fixed, whatever route tcp actually used.
            if (tcp != null && await Attempt(tcp, cleanup, cancel)) return "tcp:seoul-02";
            cancel.ThrowIfCancellationRequested();
            throw new TransportUnavailableException();
        }
        private static async Task<bool> Attempt(Func<CancellationToken, Task> connect, Func<Task> cleanup, CancellationToken cancel) {
            cancel.ThrowIfCancellationRequested();
            // Cancellation after a successful connect throws inside the try, so the general catch
            // cleans up that connection before rethrowing.
            try { await connect(cancel); cancel.ThrowIfCancellationRequested(); return true; }
            catch (TransportUnavailableException) { await cleanup(); cancel.ThrowIfCancellationRequested(); return false; }
            catch { await cleanup(); throw; }
        }
    }
}
