/*
 * Drives the VPN connect and disconnect flow behind the home button. ToggleVpnAsync decides from
 * shared state whether a press cancels a round or recovery, tears the tunnel down, or starts a
 * round. Starting a round goes through ConnectAcrossServersAsync into
 * AcquireNewConnectionForRoundAsync, which asks for candidate servers within a 30000 ms cycle
 * budget and passes each node to the transport fallback. Fields such as connectingNow,
 * connectionCancel, connected and connectionCleanupBlocked carry state between these methods and
 * the controls. RefreshLiveSpeed works on its own, turning the owned interface's byte counters
 * into speeds.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using System.Net.Mime;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Microsoft.Win32;
using System.Threading;
using System.Threading.Tasks;
namespace EllaVan
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Set when the handover budget enters its pending wait for the previous connection.
        /// </summary>
        private bool ConnectionAttemptInvalidated { get; set; }

        private async Task ToggleVpnAsync(Control source)
        {
            // A press while connecting cancels the round, and one during recovery cancels the
            // recovery.
            if (connectingNow) { connectionCancel?.Cancel(); return; }
            if (recoveryCancel != null) { recoveryCancel.Cancel(); return; }
            // Reached only when no round or recovery is active; a closing tunnel or a disabled
            // button, as during a disconnect started by an earlier press, ignores the press.
            if (closingVpn || !connectButton.Enabled) return;
            // Connected, or a cleanup that failed before: the press disconnects (again).
            if (connected || connectionCleanupBlocked)
            {
                StopLiveHealth(true);
                // Disabling the button while DisconnectVpn runs on the thread pool blocks a second
                // press; the finally block re-enables it whatever the outcome.
                connectButton.Enabled = false;
                try
                {
                    await Task.Run(DisconnectVpn);
                    connectionCleanupBlocked = false;
                    connected = false;
                    connectionHeader.Text = "연결 대기";
                    connectionState.Text = "연결 대기";
                    connectButton.Text = "연결하기";
                }
                catch
                {
                    // With teardown unconfirmed, connected is still cleared, but
                    // connectionCleanupBlocked makes the next press retry the disconnect, and
                    // AcquireNewConnectionForRoundAsync refuses to start a round until that
                    // succeeds.
                    connectionCleanupBlocked = true;
                    connected = false;
                    connectionHeader.Text = "연결 정리 확인 필요";
                    connectButton.Text = "연결 정리 다시 시도";
                }
                finally { connectButton.Enabled = true; UpdateCompactState(); }
                return;
            }
            // No connection starts before the subscription is known to be valid.
            if (!subscriptionProfileReady || subscriptionExpired)
            {
                // An expired subscription also switches the compact view to the renewal page; a
                // profile that is not ready yet only asks the user to try again.
                if (subscriptionExpired)
                {
                    MessageBox.Show(this, "이용권이 만료되었습니다. 이용권을 연장한 뒤 연결해 주세요.", "WELTALIO");
                    ShowCompactPage(3);
                }
                else MessageBox.Show(this, "이용 정보를 확인하고 있습니다. 잠시 후 다시 연결해 주세요.", "WELTALIO");
                return;
            }
            connectionHeader.Text = "VPN 서버 연결 중";
            try
            {
                // Passes manualServerId unchanged, no skip server, and a token that cannot cancel,
                // so only the round's own source can stop it.
                await ConnectAcrossServersAsync(manualServerId, null, CancellationToken.None, false, true);
                connected = true;
                connectionHeader.Text = "연결됨";
                connectionState.Text = "연결됨";
                connectButton.Text = "연결 해제";
            }
            catch (OperationCanceledException)
            {
                // Cancellation, whether from a second press, an ineligible state or a discarded
                // late result, returns the idle labels without a message box.
                connectionHeader.Text = "연결 대기";
                connectionState.Text = "연결 대기";
                connectButton.Text = "연결하기";
            }
            catch (Exception ex)
            {
                // The form can close during the await, so no control is touched after disposal; a
                // failure text recorded during the round is preferred for the header.
                if (IsDisposed) return;
                connectionHeader.Text = string.IsNullOrEmpty(lastConnectionFailure) ? "연결 실패" : lastConnectionFailure;
                connectionState.Text = "연결 실패";
                connectButton.Text = "다시 연결하기";
                MessageBox.Show(this, ex.Message, "WELTALIO");
            }
            finally
            {
                // The round leaves the button either enabled as a cancel control or disabled after
                // discarding a late result; it is re-enabled here either way.
                if (!IsDisposed) { connectButton.Enabled = true; UpdateCompactState(); }
            }
        }

        /// <summary>
        /// The one route into a connection round: a home tap from ToggleVpnAsync, or an
        /// automatic recovery after the established worker ended.
        /// </summary>
        private Task ConnectAcrossServersAsync(string manualServer, string skipServer, CancellationToken recoveryToken, bool establishedWorkerEnded, bool homeTap)
        {
            // The round reads this shared field, not the parameter, when choosing between the
            // handover path and a fixed server.
            manualServerId = manualServer;
            return AcquireNewConnectionForRoundAsync(homeTap, establishedWorkerEnded, skipServer, recoveryToken);
        }

        private async Task AutoConnectFastestAsync()
        {
            // Clearing the manual pick first makes the round choose its own server; the guard
            // matters because ToggleVpnAsync would otherwise treat the call as a cancel or a
            // disconnect.
            manualServerId = null;
            UpdateCompactState();
            if (!connected && !connectingNow && recoveryCancel == null) await ToggleVpnAsync(connectButton);
        }

        private Task SelectServerAsync()
        {
            ServerItem item = serverList.SelectedItem as ServerItem;
            // A pick only takes effect while idle with the list loaded, and it sets both the
            // server the next round uses and the displayed selection.
            if (!connected && !connectingNow && !loadingServers && item != null)
            {
                manualServerId = item.id;
                selectedServerId = item.id;
                UpdateCompactState();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs on thread-pool threads and on the UI thread while closing, so it touches no
        /// control. Failures propagate to the caller.
        /// </summary>
        private void DisconnectVpn()
        {
            // The lock keeps teardown from overlapping other work under the same lock; TCP stops
            // before SSTP, and the watchdog wait runs only if the watchdog was started.
            lock (tunnelOperationLock)
            {
                StopOwnedTcp();
                StopOwnedSstp();
                if (TunnelWatchdog.IsStarted) WaitForTunnelRemoval();
            }
        }

        private Task ProveEndedTcpClosedBeforeBootstrapAsync(CancellationToken cancel)
        {
            // Installed as the handover budget's NotifyEnded callback only when an ended TCP
            // connection was found for the round's registration.
            return NotifyEndedTcpAsync(registrationId, cancel);
        }

        /// <summary>
        /// Once a second: the owned tunnel's throughput since the last tick, in Mbps.
        /// </summary>
        private void RefreshLiveSpeed()
        {
            // Only the interface of a transport this app owns is measured, TCP first; otherwise
            // the display resets and -1 marks the next sample as a fresh baseline.
            System.Net.NetworkInformation.NetworkInterface nic = connected ? (tcpOwned ? OwnTcpInterface() : sstpOwned ? OwnSstpInterface() : null) : null;
            if (nic == null)
            {
                downloadValue.Text = "0.00 Mbps";
                uploadValue.Text = "0.00 Mbps";
                lastReceived = lastSent = -1;
                return;
            }
            System.Net.NetworkInformation.IPv4InterfaceStatistics statistics = nic.GetIPv4Statistics();
            DateTime now = DateTime.UtcNow;
            // The first sample after a reset only records counters, and a clock that has not moved
            // forward is skipped, which avoids dividing by zero.
            if (lastReceived >= 0 && now > lastSpeedTime)
            {
                // Bytes to bits, per second, in millions. For example, 250000 bytes in 1 s are
                // 2.00 Mbps.
                double seconds = (now - lastSpeedTime).TotalSeconds;
                downloadValue.Text = (Math.Max(0, statistics.BytesReceived - lastReceived) * 8 / seconds / 1000000).ToString("0.00") + " Mbps";
                uploadValue.Text = (Math.Max(0, statistics.BytesSent - lastSent) * 8 / seconds / 1000000).ToString("0.00") + " Mbps";
                // Received bytes also refresh the TCP engine's last-receive time, written
                // atomically with Interlocked.Exchange.
                if (statistics.BytesReceived > lastReceived) Interlocked.Exchange(ref tcpEngine.LastReceiveUtcTicks, now.Ticks);
            }
            lastReceived = statistics.BytesReceived;
            lastSent = statistics.BytesSent;
            lastSpeedTime = now;
        }

        /// <summary>
        /// Runs one round: rejects ineligible states, sets connectingNow and a cancellation source
        /// linked to the recovery token, may wait out a hold after a physical network loss,
        /// prepares the directory, then tries candidates. Errors are captured so cleanup always
        /// runs, then rethrown with their original stack.
        /// </summary>
        private async Task AcquireNewConnectionForRoundAsync(bool homeTap, bool establishedWorkerEnded, string skipServer, CancellationToken recoveryToken)
        {
            // These cases throw OperationCanceledException so ToggleVpnAsync resets quietly;
            // registrationId must be positive.
            if (connectingNow || logoutOperationBusy || loginOperationBusy || registrationId <= 0 || sessionRevoked) throw new OperationCanceledException("Connection operation is no longer eligible");
            // Unlike the checks above, a blocked cleanup is a real error, so its message reaches
            // the user.
            if (connectionCleanupBlocked) throw new InvalidOperationException("이전 연결 종료를 확인하지 못했습니다. 연결 정리를 다시 시도해 주세요.");
            StopLiveHealth(false);
            lastConnectionFailure = "";
            // Checked before connectingNow is set, so nothing needs undoing if recovery was
            // already cancelled.
            recoveryToken.ThrowIfCancellationRequested();
            connectingNow = true;
            if (compactAnimation != null) compactAnimation.Start();
            CancellationTokenSource roundSource = CancellationTokenSource.CreateLinkedTokenSource(recoveryToken);
            connectionCancel = roundSource;
            CancellationToken roundToken = roundSource.Token;
            // Kept so the final check can tell whether registrationId changed during the round.
            long roundRegistration = registrationId;
            // The button stays enabled as a cancel control: ToggleVpnAsync sends a press during
            // connectingNow to connectionCancel.
            connectButton.Enabled = true;
            connectButton.Text = "연결 취소";
            HashSet<string> tried = new HashSet<string>();
            if (!string.IsNullOrEmpty(skipServer)) tried.Add(skipServer);
            bool success = false;
            capacityAlternativeAllowed = false;
            Exception fault = null;
            try
            {
                // manual is true only for a tap or an ended worker with no manual server set; only
                // then are ended TCP state and the physical-loss hold consulted.
                bool manual = (homeTap || establishedWorkerEnded) && manualServerId == null;
                bool hadEndedTcp = manual && HasEndedTcpForRegistration(roundRegistration);
                if (manual && !hadEndedTcp && physicalLossAt.HasValue
                    && physicalLossRegistration == roundRegistration)
                {
                    // Milliseconds still to wait after the recorded loss; zero or less skips the
                    // wait.
                    int remaining = PhysicalNetworkPath.ReceiptHoldRemaining(physicalLossAt, ConnectionClock());
                    if (remaining > 0)
                    {
                        ShowConnectionWait("이전 연결 종료 대기 중", remaining, roundToken);
                        await Task.Delay(remaining, roundToken);
                        EndConnectionWait(roundToken);
                        roundToken.ThrowIfCancellationRequested();
                        // State may have changed during the wait, so the round is dropped as
                        // cancelled on closing, disposal, revocation, expiry, logout, a new
                        // registration, or an empty physical path capture.
                        if (closingVpn || IsDisposed || sessionRevoked || subscriptionExpired || logoutOperationBusy || registrationId != roundRegistration || PhysicalNetworkPath.Capture() == string.Empty)
                            throw new OperationCanceledException();
                    }
                }
                PcHandoverPendingBudget handoverBudget = null;
                // A handover budget applies whenever no manual server is set, or for a cancellable
                // recovery after the established worker ended.
                if (manualServerId == null || (establishedWorkerEnded && recoveryToken.CanBeCanceled))
                {
                    handoverBudget = new PcHandoverPendingBudget(() => ConnectionAttemptInvalidated = true);
                    if (hadEndedTcp) handoverBudget.NotifyEnded = ProveEndedTcpClosedBeforeBootstrapAsync;
                }
                long firstAttemptStarted = ConnectionClock();
                Func<long> effectiveRemaining = () => ConnectionRecoveryPolicy.SingleCycleRemaining(
                    firstAttemptStarted, ConnectionClock());
                // Once the budget reports a Stopped time the cycle clock freezes there, so the
                // pending handover wait is not charged. For example, started at 1000 and stopped
                // at 9000, 22000 ms remain however long the wait lasts.
                if (handoverBudget != null)
                    effectiveRemaining = () => ConnectionRecoveryPolicy.SingleCycleRemaining(
                        firstAttemptStarted, handoverBudget.Stopped ?? ConnectionClock());
                initialSelectionDeadline = firstAttemptStarted + 2000;
                await EnsureDirectoryPreparedAsync(connectionCancel.Token);
                // Iterations are also capped by how many servers are visible, so two visible
                // servers allow at most two tries even when five are permitted.
                int maximumCandidateAttempts = directoryRefresh.Visible(directoryClock.ElapsedMilliseconds).Length;
                int advertisedAttemptOpportunities = 0;
                int totalAttemptLimit = establishedWorkerEnded ? 1 : 5;
                // Besides the attempt cap, the loop stops after two attempts that were not blocked
                // by capacity, or when the cycle is spent.
                for (int loop = 0; loop < Math.Min(totalAttemptLimit, maximumCandidateAttempts) &&
                    advertisedAttemptOpportunities < 2 &&
                    effectiveRemaining() > 0; loop++)
                {
                    CancellationToken currentRound = connectionCancel.Token;
                    currentRound.ThrowIfCancellationRequested();
                    bool noCandidate = false;
                    string attemptedNode = null;
                    bool attemptSucceeded = false;
                    bool capacityBlocked = false;
                    Exception capacityFact = null;
                    try
                    {
                        string node;
                        using (CancellationTokenSource candidateAttempt = CancellationTokenSource.CreateLinkedTokenSource(roundToken))
                        {
                            // The candidate timeout is the cycle remainder plus any handover time
                            // left, at least 1 ms.
                            candidateAttempt.CancelAfter((int)Math.Max(1, effectiveRemaining() + (handoverBudget == null ? 0 : handoverBudget.RemainingMilliseconds)));
                            node = await AllocateServerAsync(tried, candidateAttempt.Token, handoverBudget,
                                handoverBudget == null ? PcAllocationDeadline.WaitMilliseconds : (int)Math.Max(1, Math.Min(PcAllocationDeadline.WaitMilliseconds, effectiveRemaining())));
                            EndConnectionWait(roundToken);
                        }
                        // A handover wait can use up the cycle; the loop then ends without
                        // connecting.
                        if (handoverBudget != null && effectiveRemaining() <= 0) break;
                        // Each attempt gets the smaller of 15000 ms and the cycle remainder,
                        // inside the range RunAsync accepts; with 9000 ms left it gets 9000.
                        attemptSucceeded = await ConnectionAttemptBudget.RunAsync(
                            async attempt =>
                            {
                                // A null node means allocation found no candidate; the flag ends
                                // the loop.
                                if (node == null) { noCandidate = true; return false; }
                                // Marked before connecting so later iterations ask for a different
                                // node.
                                tried.Add(node);
                                attemptedNode = node;
                                return await TransportFallback.ConnectNodeFirstAsync(
                                    new[] { node },
                                    selectedProtocol,
                                    (candidate, protocol, attemptCancel) => ConnectProtocolOnNodeAsync(candidate, protocol, attemptCancel),
                                    () => Task.Run(DisconnectVpn),
                                    attempt) >= 0;
                            },
                            () => Task.Run(DisconnectVpn),
                            roundToken,
                            (int)Math.Max(1, Math.Min(15000, effectiveRemaining())));
                    }
                    catch (TcpServerCapacityFullException capacity)
                    {
                        // A full server does not count toward advertisedAttemptOpportunities.
                        capacityFact = capacity;
                        capacityBlocked = true;
                    }
                    if (capacityBlocked)
                    {
                        // The partial tunnel is torn down first; capacity reported before any node
                        // was tried ends the round with the original exception, otherwise the next
                        // iteration may consider alternatives.
                        await Task.Run(DisconnectVpn);
                        roundToken.ThrowIfCancellationRequested();
                        if (attemptedNode == null) ExceptionDispatchInfo.Capture(capacityFact).Throw();
                        capacityAlternativeAllowed = true;
                    }
                    else
                    {
                        capacityFact = null;
                        advertisedAttemptOpportunities++;
                        if (attemptSucceeded) { success = true; break; }
                        if (noCandidate) break;
                    }
                }
                // A failed recovery throws its own type so callers can tell it apart from the
                // user-facing failure, which appends lastConnectionFailure.
                if (!success && establishedWorkerEnded) throw new TransportUnavailableException();
                if (!success) throw new InvalidOperationException("연결 가능한 서버를 확인하지 못했습니다. 잠시 후 다시 시도하세요.\n" + lastConnectionFailure);
            }
            catch (Exception ex) { fault = ex; }
            finally
            {
                // Runs for success, failure and cancellation; the inner finally resets round state
                // even when FinishAllocationAsync throws.
                EndConnectionWait(roundToken);
                try { await FinishAllocationAsync(success); }
                finally
                {
                    capacityAlternativeAllowed = false;
                    attemptToken = CancellationToken.None;
                    // The source is disposed and nulled before connectingNow clears, so a later
                    // press finds no source to cancel.
                    connectionCancel.Dispose();
                    connectionCancel = null;
                    connectingNow = false;
                    if (compactAnimation != null) compactAnimation.Stop();
                    if (compactPower != null) compactPower.Invalidate();
                }
            }
            if (fault != null) ExceptionDispatchInfo.Capture(fault).Throw();
            // A success that arrives after cancellation, a registration change, revocation,
            // closing or logout is torn down; ToggleVpnAsync re-enables the button afterwards.
            if (roundToken.IsCancellationRequested || roundRegistration != registrationId || sessionRevoked || closingVpn || logoutOperationBusy)
            {
                // A late winner cannot discard newer durable allocation state.
                connectButton.Enabled = false;
                await Task.Run(DisconnectVpn);
                throw new OperationCanceledException("Late connection result discarded");
            }
        }
    }
}
