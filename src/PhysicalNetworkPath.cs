using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace EllaVan
{
    /// <summary>
    /// The machine's own path to the internet: the adapters that MainForm.NetworkAdapterFilter
    /// counts as a physical uplink. VPN adapters never count.
    /// </summary>
    internal static class PhysicalNetworkPath
    {
        /// <summary>
        /// After a physical loss the server may still hold the previous TCP session until its
        /// receipt runs out, so a new round waits this long from the loss.
        /// </summary>
        internal const int ReceiptHoldMilliseconds = 10000;

        /// <summary>
        /// The uplink adapter ids, sorted and joined with ';', so the same adapters always give
        /// the same text. Empty when no adapter counts.
        /// </summary>
        internal static string Capture()
        {
            return string.Join(";", NetworkInterface.GetAllNetworkInterfaces()
                .Where(MainForm.NetworkAdapterFilter.Shared.IsPhysicalUplink)
                .Select(MainForm.NetworkAdapterFilter.Shared.AdapterId)
                .OrderBy(id => id, StringComparer.Ordinal));
        }

        /// <summary>
        /// Blocks until the link is back, checking every 250 ms for at most 5 s. A null capture
        /// uses Capture.
        /// </summary>
        internal static void WaitForLink(Func<string> capture)
        {
            capture = capture ?? Capture;
            Stopwatch clock = Stopwatch.StartNew();
            while (capture() == string.Empty && clock.ElapsedMilliseconds < 5000) Thread.Sleep(250);
        }

        /// <summary>
        /// The ms left of the receipt hold after a loss at lossAt; 0 without a loss. For example,
        /// a loss 4000 ms ago leaves 6000.
        /// </summary>
        internal static int ReceiptHoldRemaining(long? lossAt, long now)
        {
            if (!lossAt.HasValue) return 0;
            return (int)Math.Max(0, Math.Min(ReceiptHoldMilliseconds, ReceiptHoldMilliseconds - (now - lossAt.Value)));
        }

        /// <summary>
        /// Returns once the link is back and the service check answers Ready, pausing 1 s between
        /// tries. Only the token ends the wait early.
        /// </summary>
        internal static async Task WaitForRecoveryAsync(Func<string> capture,
            Func<CancellationToken, Task<StartupNetworkResult>> check,
            Func<int, CancellationToken, Task> delay, CancellationToken token, Action<string> diagnostic)
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                if (capture() != string.Empty && await check(token) == StartupNetworkResult.Ready) return;
                if (diagnostic != null) diagnostic("physical-recovery-waiting");
                await delay(1000, token);
            }
        }
    }
}
