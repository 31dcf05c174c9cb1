/*
 * Holds the form's nested helper types: rounded owner-drawn buttons and cards, plain data shapes
 * for devices, login replies and servers, and watchers that react to network changes, health timer
 * ticks and handover timing. The two watcher classes keep no logic of their own beyond
 * marshalling. They post work onto the form's UI thread with BeginInvoke and call back into
 * MainForm for the actual checks and disconnects. TakeCentralTicket and FinishAllocationAsync
 * share the single centralTicket field, which a ticket leaves as soon as it is taken.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace EllaVan
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Hands out the pending ticket at most once. The field is cleared before any check runs,
        /// so a ticket that fails validation is discarded rather than retried. A null ticket passes
        /// straight through as null. A ticket whose registration, credentials or device id no
        /// longer match current state, or that arrives while revocation, logout or VPN closing is
        /// in progress, raises OperationCanceledException. A ticket for a different node raises
        /// InvalidDataException.
        /// </summary>
        private Dictionary<string, object> TakeCentralTicket(string node)
        {
            Dictionary<string, object> ticket = centralTicket;
            centralTicket = null;
            if (ticket != null && (
                centralTicketRegistration != registrationId ||
                sessionRevoked ||
                logoutOperationBusy ||
                closingVpn ||
                (string)ticket["username"] != loggedInId ||
                (string)ticket["password"] != loggedInSecret ||
                (string)ticket["deviceId"] != DeviceId())) throw new OperationCanceledException("Allocation identity changed");
            if (ticket != null && (string)ticket["serverId"] != node) throw new InvalidDataException("Allocation ticket node mismatch");
            return ticket;
        }
        private Task FinishAllocationAsync(bool success)
        {
            // Only drops any remaining ticket and completes synchronously, so callers can await it
            // without a thread switch.
            centralTicket = null;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Shared palette for the custom-painted controls. Blue and SkinLine mark selected and
        /// unselected borders, Gray marks secondary glyphs, and SkinBackground is the fallback when
        /// a control has no parent.
        /// </summary>
        private static readonly Color Blue = Color.FromArgb(39, 203, 216), Ink = Color.FromArgb(242, 245, 250), Gray = Color.FromArgb(195, 206, 221), Pale = Color.FromArgb(32, 54, 84), SkinBackground = Color.FromArgb(20, 37, 65), SkinLine = Color.FromArgb(64, 89, 119);

        /// <summary>
        /// Server row drawn entirely in OnPaint, with a rounded border, ellipsized text and a
        /// trailing arrow. Selected switches the border to Blue and thickens it.
        /// </summary>
        private sealed class ServerCardButton : Button
        {
            internal bool Selected;
            /// <summary>
            /// UserPaint with double buffering means the base Button never draws, so every pixel
            /// comes from OnPaint below.
            /// </summary>
            internal ServerCardButton() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.Clear(Parent?.BackColor ?? SkinBackground);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // All metrics scale from a 56-pixel reference height. For example, Height 42 gives
                // scale 0.75 and corner radius 9. Further down it gives pad 12 and arrowSpace 21.
                float scale = Height / 56f, r = 12 * scale;
                // Insetting by 1 and shrinking by 3 keeps the stroked outline inside the client
                // area, so the border is not clipped on the right and bottom.
                RectangleF rect = new RectangleF(1, 1, Width - 3, Height - 3);
                using (GraphicsPath p = new GraphicsPath())
                {
                    p.AddArc(rect.Left, rect.Top, 2 * r, 2 * r, 180, 90);
                    // The four quarter-arcs run clockwise from the top-left corner, and
                    // CloseFigure joins them with straight edges into one rounded rectangle.
                    p.AddArc(rect.Right - 2 * r, rect.Top, 2 * r, 2 * r, 270, 90); p.AddArc(rect.Right - 2 * r, rect.Bottom - 2 * r, 2 * r, 2 * r, 0, 90); p.AddArc(rect.Left, rect.Bottom - 2 * r, 2 * r, 2 * r, 90, 90); p.CloseFigure();
                    using (SolidBrush b = new SolidBrush(BackColor)) using (Pen pen = new Pen(Selected ? Blue : SkinLine, (Selected ? 1.5f : 1f) * scale))
                    {
                        e.Graphics.FillPath(b, p); e.Graphics.DrawPath(pen, p);
                        int pad = (int)(16 * scale), arrowSpace = (int)(28 * scale);
                        // The text box stops arrowSpace short of the right edge, so long names end
                        // in an ellipsis instead of running under the arrow.
                        TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(pad, 0, Width - pad - arrowSpace, Height), Enabled ? ForeColor : SystemColors.GrayText, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                        TextRenderer.DrawText(e.Graphics, "›", Font, new Rectangle(Width - arrowSpace, 0, arrowSpace - 4, Height), Gray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                        if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, new Rectangle(pad, 5, Width - pad * 2, Height - 10));
                    }
                }
            }
        }
        private sealed class ModernButton : Button
        {
            internal bool Primary { get; set; }
        }
        /// <summary>
        /// Panel with a fixed 10-pixel corner radius and a SkinLine border, drawn over the parent's
        /// background colour so the corners blend in.
        /// </summary>
        private sealed class NavyCard : Panel
        {
            internal NavyCard() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e); e.Graphics.Clear(Parent?.BackColor ?? SkinBackground); e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                float r = 10; RectangleF rect = new RectangleF(1,1,Width-3,Height-3);
                using (GraphicsPath p=new GraphicsPath()) {p.AddArc(rect.Left,rect.Top,2*r,2*r,180,90);p.AddArc(rect.Right-2*r,rect.Top,2*r,2*r,270,90);p.AddArc(rect.Right-2*r,rect.Bottom-2*r,2*r,2*r,0,90);p.AddArc(rect.Left,rect.Bottom-2*r,2*r,2*r,90,90);p.CloseFigure();using(SolidBrush b=new SolidBrush(BackColor))using(Pen pen=new Pen(SkinLine)){e.Graphics.FillPath(b,p);e.Graphics.DrawPath(pen,p);}}
            }
        }
        /// <summary>
        /// Button that draws a rounded shape unless NativePainting is set. Its border follows
        /// FlatAppearance, and an arrow appears only when the right padding leaves room for it.
        /// </summary>
        private sealed class RoundedUiButton : Button
        {
            internal bool NativePainting { get; set; }
            internal RoundedUiButton() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
            protected override void OnPaint(PaintEventArgs e)
            {
                // The base painting runs first, so with NativePainting set the standard look is
                // kept and the early return skips all custom drawing.
                base.OnPaint(e);
                if (NativePainting) return;
                e.Graphics.Clear(Parent?.BackColor ?? SkinBackground); e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The radius is capped at a third of the height so short buttons stay pill-shaped.
                // Height 30 gives r = 10, while Height 60 is capped at 12.
                float r = Math.Min(12, Height / 3f); RectangleF rect = new RectangleF(1, 1, Width - 3, Height - 3);
                using (GraphicsPath p = new GraphicsPath())
                {
                    p.AddArc(rect.Left, rect.Top, r * 2, r * 2, 180, 90); p.AddArc(rect.Right - r * 2, rect.Top, r * 2, r * 2, 270, 90); p.AddArc(rect.Right - r * 2, rect.Bottom - r * 2, r * 2, r * 2, 0, 90); p.AddArc(rect.Left, rect.Bottom - r * 2, r * 2, r * 2, 90, 90); p.CloseFigure();
                    using (SolidBrush brush = new SolidBrush(BackColor)) e.Graphics.FillPath(brush, p);
                    if (FlatAppearance.BorderSize > 0) using (Pen pen = new Pen(FlatAppearance.BorderColor, FlatAppearance.BorderSize)) e.Graphics.DrawPath(pen, p);
                    TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | (TextAlign == ContentAlignment.MiddleLeft ? TextFormatFlags.Left : TextFormatFlags.HorizontalCenter);
                    // The width is clamped to at least 1 so a very narrow button or large padding
                    // never yields a zero or negative text box.
                    TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(Padding.Left + 4, 0, Math.Max(1, Width - Padding.Horizontal - 8), Height), Enabled ? ForeColor : Gray, flags);
                    if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, new Rectangle(5, 5, Width - 10, Height - 10), ForeColor, BackColor);
                    // A right padding of 30 or more is treated as reserving space for the arrow,
                    // which is drawn in the last 32 pixels.
                    if (Padding.Right >= 30) TextRenderer.DrawText(e.Graphics, "›", Font, new Rectangle(Width - 32, 0, 24, Height), Enabled ? ForeColor : Gray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }
        }
        /// <summary>
        /// Four month counts. PurchasePrices below also has four rows.
        /// </summary>
        private static readonly int[] PurchaseMonths = { 1, 3, 6, 12 };
        /// <summary>
        /// Indexed [row, column, pair]: four rows, five columns, and two integers per entry.
        /// </summary>
        private static readonly int[,,] PurchasePrices = {
            { { 10000, 58 }, { 14000, 78 }, { 18000, 98 }, { 22000, 118 }, { 26000, 138 } },
            { { 27000, 156 }, { 39000, 210 }, { 51000, 264 }, { 63000, 318 }, { 75000, 372 } },
            { { 51000, 300 }, { 72000, 390 }, { 93000, 480 }, { 114000, 570 }, { 135000, 660 } },
            { { 96000, 576 }, { 120000, 696 }, { 144000, 816 }, { 168000, 936 }, { 192000, 1056 } }
        };
        /// <summary>
        /// One device as listed for the user. ToString builds the list text from the platform,
        /// registration id and last-seen value.
        /// </summary>
        public sealed class DeviceChoice
        {
            public long registrationId { get; set; }
            public string platform { get; set; }
            public string lastSeen { get; set; }
            public bool current { get; set; }
            public override string ToString()
            {
                // Only "windows" and "android" get specific labels, and any other or null platform
                // falls back to the generic label.
                return (platform == "windows" ? "PC" : platform == "android" ? "Android" : "기기") + " #" + registrationId + " · 최근 활동: " + lastSeen + " (서버 시간)";
            }
        }
        /// <summary>
        /// Application-wide message filter that timestamps user input aimed at this form or any of
        /// its child controls.
        /// </summary>
        private sealed class DeviceActivityFilter : IMessageFilter
        {
            private readonly MainForm owner;
            internal DeviceActivityFilter(MainForm owner) { this.owner = owner; }
            public bool PreFilterMessage(ref Message message)
            {
                int id = message.Msg;
                // These are the Win32 keyboard message range and the mouse button and wheel range.
                // Starting at 0x0201 leaves plain mouse movement out, so hovering does not count
                // as activity.
                if (((id >= 0x0100 && id <= 0x0109) || (id >= 0x0201 && id <= 0x020E)))
                {
                    Control control = Control.FromHandle(message.HWnd);
                    // Contains checks descendants, so input on nested controls also counts.
                    // Messages for windows outside this form, or with no managed control, are
                    // ignored.
                    if (control != null && (object.ReferenceEquals(control, owner) || owner.Contains(control))) owner.lastUserActivity = DateTime.UtcNow;
                }
                // Returning false never consumes the message, so normal dispatch always continues.
                return false;
            }
        }
        private sealed class LoginResponse
        {
            public long registrationId { get; set; }
            public string vpnConfig { get; set; }
            public string transportPolicy { get; set; }
            public bool tcpFallbackEnabled { get; set; }
            public string[] tcpServers { get; set; }
            public string selectedServerId { get; set; }
            public ServerItem[] servers { get; set; }
        }
        private sealed class ServerItem
        {
            public string id { get; set; }
            public string name { get; set; }
            public string country { get; set; }
            public string endpoint { get; set; }
            public int latencyMs { get; set; }
            public int[] ports { get; set; }
            /// <summary>
            /// Latency starts at -1 so a server whose latency was never set can be told apart from
            /// one measured at 0 ms.
            /// </summary>
            public ServerItem() { latencyMs = -1; }
            public override string ToString() { return "🇰🇷  " + country + "  " + name + "    " + CarrierLabel.ForEndpoint(endpoint); }
        }
        /// <summary>
        /// Stateless adapter test shared through one instance, used to pick real uplinks and
        /// normalize their ids.
        /// </summary>
        internal sealed class NetworkAdapterFilter
        {
            public static readonly NetworkAdapterFilter Shared = new NetworkAdapterFilter();
            internal bool IsPhysicalUplink(NetworkInterface n)
            {
                // An adapter counts only when it is up, is neither loopback nor tunnel, has no TAP
                // or Wintun in its description (case-insensitive), and has at least one gateway.
                // This excludes virtual VPN adapters.
                return n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel && n.Description.IndexOf("TAP", StringComparison.OrdinalIgnoreCase) < 0 && n.Description.IndexOf("Wintun", StringComparison.OrdinalIgnoreCase) < 0 && n.GetIPProperties().GatewayAddresses.Count > 0;
            }
            internal string AdapterId(NetworkInterface n)
            {
                // The braces are stripped so the id matches a plain hyphenated GUID string in
                // AdapterIdMatch.
                return n.Id.Trim(new char[] { '{', '}' });
            }
        }
        /// <summary>
        /// Watches OS network events while the VPN is idle and asks policy whether to warn the
        /// user. Its delegate fields (check, queue, address, availability) must be set before
        /// StartWatching. They are stored so the same instances can be unsubscribed later.
        /// </summary>
        private sealed class InternetNoticeWatcher
        {
            public MainForm owner;
            public InternetNoticePolicy policy;
            public Stopwatch clock;
            public bool closed;
            public int queued;
            public EventHandler check;
            public Action queue;
            public NetworkAddressChangedEventHandler address;
            public NetworkAvailabilityChangedEventHandler availability;
            public Func<Task> disconnect;
            internal async void CheckInternet(object sender, EventArgs e)
            {
                // While connected or connecting, only the physical-link check runs. The
                // background-disconnect delegate is created once and reused on later calls.
                if (owner.connected || owner.connectingNow)
                {
                    await owner.CheckPhysicalLinkAsync(PhysicalNetworkPath.Capture, Task.Delay, disconnect ?? (disconnect = DisconnectInBackground));
                    return;
                }
                // Health monitoring, a recovery in progress or a VPN shutdown each own the network
                // state at that moment, so no idle check or notice is made.
                if (owner.healthArmed || owner.recoveryCancel != null || owner.closingVpn) return;
                // Three-state result: false means no physical uplink, true means at least one
                // matching connection reports internet, and null means unknown. Null covers any
                // exception and also the case where no enumerated connection matched an uplink.
                bool? connected = null;
                object manager = null;
                try
                {
                    try
                    {
                        string[] ids = NetworkInterface.GetAllNetworkInterfaces().Where(NetworkAdapterFilter.Shared.IsPhysicalUplink).Select(NetworkAdapterFilter.Shared.AdapterId).ToArray();
                        if (ids.Length == 0) connected = false;
                        else
                        {
                            Type managerType = Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"));
                            manager = Activator.CreateInstance(managerType);
                            object connections = managerType.InvokeMember("GetNetworkConnections", BindingFlags.InvokeMethod, null, manager, null);
                            try
                            {
                                foreach (object item in (IEnumerable)connections)
                                {
                                    try
                                    {
                                        LocalNetworkConnection connection = (LocalNetworkConnection)item;
                                        AdapterIdMatch match = new AdapterIdMatch { id = connection.GetAdapterId().ToString() };
                                        if (!ids.Any(match.Matches)) continue;
                                        bool internet = connection.GetIsConnectedToInternet();
                                        // OR-accumulates across adapters, so one adapter with
                                        // internet makes the result true even if others report
                                        // none.
                                        connected = connected.GetValueOrDefault() | internet;
                                    }
                                    finally
                                    {
                                        // Each COM item is released in its own finally so a failed
                                        // cast or call does not leak the reference.
                                        if (Marshal.IsComObject(item)) Marshal.ReleaseComObject(item);
                                    }
                                }
                            }
                            finally
                            {
                                if (connections != null && Marshal.IsComObject(connections)) Marshal.ReleaseComObject(connections);
                            }
                        }
                    }
                    catch { connected = null; }
                }
                finally
                {
                    if (manager != null && Marshal.IsComObject(manager)) Marshal.ReleaseComObject(manager);
                }
                // policy decides from the result and elapsed time whether to warn. The balloon
                // asks the user to check the internet and stays for 8000 ms.
                if (policy.Observe(connected, clock.ElapsedMilliseconds)) owner.trayIcon.ShowBalloonTip(8000, "WELTALIO", "인터넷을 확인해 주세요.", ToolTipIcon.Warning);
            }
            internal Task DisconnectInBackground() { return Task.Run(new Action(owner.DisconnectVpn)); }
            internal void QueueCheck()
            {
                // NetworkChange events can fire in bursts from other threads. The interlocked flag
                // lets only one check wait on the UI queue at a time. A missing handle or a closed
                // watcher drops the event.
                if (closed || owner.IsDisposed || !owner.IsHandleCreated || Interlocked.Exchange(ref queued, 1) != 0) return;
                try { owner.BeginInvoke(new Action(RunQueuedCheck)); }
                catch (InvalidOperationException) { Interlocked.Exchange(ref queued, 0); }
            }
            internal void RunQueuedCheck()
            {
                // The flag is cleared before the check runs, so events arriving during the check
                // can queue a follow-up instead of being lost.
                Interlocked.Exchange(ref queued, 0);
                if (!closed && !owner.IsDisposed) check(owner, EventArgs.Empty);
            }
            internal void OnAddressChanged(object sender, EventArgs e) { queue(); }
            internal void OnAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e) { queue(); }
            /// <summary>
            /// Subscribes to both events and runs one immediate check so the initial state is known
            /// without waiting for a network change.
            /// </summary>
            internal void StartWatching(object sender, EventArgs e)
            {
                NetworkChange.NetworkAddressChanged += address;
                NetworkChange.NetworkAvailabilityChanged += availability;
                check(owner, EventArgs.Empty);
            }
            internal void StopWatching(object sender, FormClosedEventArgs e)
            {
                // closed is set before unsubscribing, so a check already posted to the UI queue
                // sees it and does nothing.
                closed = true;
                NetworkChange.NetworkAddressChanged -= address;
                NetworkChange.NetworkAvailabilityChanged -= availability;
            }
        }
        /// <summary>
        /// Holds one adapter id so a method group can be passed to Any as a case-insensitive
        /// equality test.
        /// </summary>
        private sealed class AdapterIdMatch
        {
            public string id;
            internal bool Matches(string p) { return string.Equals(p, id, StringComparison.OrdinalIgnoreCase); }
        }
        /// <summary>
        /// Bridges the VPN health timer and engine events to the form's live-health and
        /// physical-link checks.
        /// </summary>
        private sealed class HealthWatch
        {
            public MainForm owner;
            public Action terminated;
            public Action queuedCheck;
            public Func<Task> disconnect;
            internal void QueueHealthCheck()
            {
                if (owner.IsDisposed || !owner.IsHandleCreated) return;
                // The posted delegate is created once and reused. A handle destroyed between the
                // check and the post surfaces as InvalidOperationException, which is ignored.
                try { owner.BeginInvoke(queuedCheck ?? (queuedCheck = new Action(RunHealthCheck))); }
                catch (InvalidOperationException) { }
            }
            internal async void RunHealthCheck()
            {
                if (owner.IsDisposed) return;
                await owner.CheckLiveHealthAsync();
            }
            internal async void OnHealthTimerTick(object sender, EventArgs e)
            {
                // The interval is reset on every tick, so a different first delay settles into
                // DnsHealthIntervalMs from then on.
                owner.healthTimer.Interval = DnsHealthIntervalMs;
                await owner.CheckLiveHealthAsync();
                // This runs only after the health check completes, so the two checks never overlap
                // within one tick.
                await owner.CheckPhysicalLinkAsync(PhysicalNetworkPath.Capture, Task.Delay, disconnect ?? (disconnect = DisconnectInBackground));
            }
            internal Task DisconnectInBackground() { return Task.Run(new Action(owner.DisconnectVpn)); }
            internal void OnFormClosed(object sender, FormClosedEventArgs e)
            {
                // The same terminated delegate was attached to both engine events, so both must be
                // removed to stop callbacks after close.
                owner.tcpEngine.Terminated -= terminated;
                owner.tcpEngine.SecurityFailed -= terminated;
                owner.healthTimer.Stop();
                owner.healthTimer.Dispose();
            }
        }
        /// <summary>
        /// State for one TCP connection round: its cancellation token, the registration it started
        /// under, and the node ids already tried.
        /// </summary>
        private sealed class TcpEndRound
        {
            public MainForm owner;
            public CancellationToken roundToken;
            public long roundRegistration;
            public HashSet<string> tried;
            /// <summary>
            /// Uses the registration captured for this round rather than the current one, so a late
            /// notice refers to the right session.
            /// </summary>
            internal Task NotifyEndedAsync(CancellationToken token) { return owner.NotifyEndedTcpAsync(roundRegistration, token); }
            internal Task DisconnectInBackground() { return Task.Run(new Action(owner.DisconnectVpn)); }
        }
        /// <summary>
        /// Timing for one connection attempt that may have to wait for an earlier connection to be
        /// handed over.
        /// </summary>
        private sealed class HandoverWait
        {
            public PcHandoverPendingBudget handoverBudget;
            public long firstAttemptStarted;
            public TcpEndRound round;
            internal void ShowPreviousConnectionWait()
            {
                round.owner.ShowConnectionWait("이전 연결 확인 중", handoverBudget.RemainingMilliseconds, round.roundToken);
            }
            internal long FirstAttemptRemainingMilliseconds()
            {
                // This is a fixed 30-second window from the first attempt. For example, a start at
                // 1000 with ConnectionClock at 26000 leaves 5000, and it goes negative once the
                // window has passed.
                return 30000L - (ConnectionClock() - firstAttemptStarted);
            }
            internal long HandoverRemainingMilliseconds()
            {
                // Time already spent in the handover budget extends the same 30-second window.
                // With the numbers above and 5000 spent, 10000 remain.
                return 30000 + handoverBudget.SpentMilliseconds - (ConnectionClock() - firstAttemptStarted);
            }
        }
        private sealed partial class AttemptState
        {
            /// <summary>
            /// Per-attempt fields: the candidate flag, the node tried and the chosen node, plus the
            /// HandoverWait that carries this attempt's timing.
            /// </summary>
            public bool noCandidate;
            public string attemptedNode;
            public string node;
            public HandoverWait wait;
        }
    }
}
