/*
 * Builds the compact login page and the compact VPN dashboard of the main window, then keeps the
 * dashboard in step with shared connection flags such as connected, connectingNow, closingVpn,
 * tcpOwned, sstpOwned, manualServerId and selectedServerId. Several hidden controls act as state
 * carriers: changing their text or selection fires handlers that call UpdateCompactState, the
 * single method that recomputes picker text, enabled states, colors and the connected timer. The
 * connection-wait methods work as a trio keyed by a cancellation token: ShowConnectionWait starts
 * a countdown in the header, RefreshConnectionWait rewrites it, and EndConnectionWait restores the
 * generic connecting text. BuildCompactServers fills the server panel from the hidden server list,
 * and each card writes its choice back into the shared ids.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace EllaVan
{
    sealed partial class MainForm : Form
    {
        private void BuildCompactLogin()
        {
            // The login form is a single column of absolutely placed controls 332 pixels wide at x
            // 24, stacked top to bottom by their y coordinates.
            UiLabel(loginPage, "로그인", 24, 126, 332, 48, 25, true).TextAlign = ContentAlignment.MiddleCenter;
            var subtitle = UiLabel(loginPage, "WELTALIO 계정으로 로그인해 주세요.", 24, 177, 332, 28, 10);
            subtitle.ForeColor = Gray;
            subtitle.TextAlign = ContentAlignment.MiddleCenter;
            UiLabel(loginPage, "아이디", 24, 225, 332, 26, 10, true);
            // The text boxes are positioned relative to the card panels they are added to below,
            // not to the page, which is why their x and y are small.
            username = new TextBox { Bounds = new Rectangle(40, 13, 272, 28), Font = new Font("맑은 고딕", 11), BorderStyle = BorderStyle.None, BackColor = Pale, ForeColor = Ink, AccessibleName = "아이디" };
            UiLabel(loginPage, "비밀번호", 24, 311, 250, 26, 10, true);
            password = new TextBox { Bounds = new Rectangle(40, 13, 226, 28), Font = new Font("맑은 고딕", 11), UseSystemPasswordChar = true, BorderStyle = BorderStyle.None, BackColor = Pale, ForeColor = Ink, AccessibleName = "비밀번호" };
            NavyCard user = new NavyCard { Bounds = new Rectangle(24, 255, 332, 48), BackColor = Pale };
            NavyCard pass = new NavyCard { Bounds = new Rectangle(24, 341, 332, 48), BackColor = Pale };
            // Each card is added to the page before its text box is added to the card, so the
            // borderless box sits inside the pale rounded card and reads as one field.
            loginPage.Controls.Add(user); loginPage.Controls.Add(pass); user.Controls.Add(username); pass.Controls.Add(password);
            UiLabel(user, "\uE77B", 10, 10, 24, 28, 12).Font = new Font("Segoe MDL2 Assets", 12);
            UiLabel(pass, "\uE72E", 10, 10, 24, 28, 12).Font = new Font("Segoe MDL2 Assets", 12);
            var reveal = new Button { Bounds = new Rectangle(274, 8, 48, 32), Text = "", BackColor = Pale, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false };
            pass.Controls.Add(reveal);
            // The caret position is saved before toggling masking and clamped to TextLength
            // afterwards, so it cannot land past the end of the text; the accessible name flips to
            // describe the next action.
            reveal.Click += delegate { int caret = password.SelectionStart; password.UseSystemPasswordChar = !password.UseSystemPasswordChar; password.SelectionStart = Math.Min(caret, password.TextLength); reveal.AccessibleName = password.UseSystemPasswordChar ? "비밀번호 표시" : "비밀번호 숨기기"; reveal.Invalidate(); };
            reveal.AccessibleName = "비밀번호 표시"; reveal.FlatAppearance.BorderSize = 0;
            // The eye glyph is drawn from two Bezier curves scaled against a 48×32 design size; it
            // turns blue and gains a diagonal slash while the password is shown unmasked.
            reveal.Paint += delegate(object _, PaintEventArgs e) { e.Graphics.SmoothingMode = SmoothingMode.AntiAlias; float cx = reveal.Width / 2f, cy = reveal.Height / 2f, scale = Math.Min(reveal.Width / 48f, reveal.Height / 32f); using (Pen pen = new Pen(password.UseSystemPasswordChar ? Gray : Blue, 1.7f * scale)) using (GraphicsPath eye = new GraphicsPath()) { eye.AddBezier(cx - 10 * scale, cy, cx - 5 * scale, cy - 9 * scale, cx + 5 * scale, cy - 9 * scale, cx + 10 * scale, cy); eye.AddBezier(cx + 10 * scale, cy, cx + 5 * scale, cy + 9 * scale, cx - 5 * scale, cy + 9 * scale, cx - 10 * scale, cy); e.Graphics.DrawPath(pen, eye); e.Graphics.DrawEllipse(pen, cx - 3 * scale, cy - 3 * scale, 6 * scale, 6 * scale); if (!password.UseSystemPasswordChar) e.Graphics.DrawLine(pen, cx - 11 * scale, cy - 9 * scale, cx + 11 * scale, cy + 9 * scale); } };
            // The remember box starts checked.
            remember = new CheckBox { Bounds = new Rectangle(24, 397, 332, 26), Text = "아이디 · 비밀번호 저장", ForeColor = Gray, Checked = true, AutoSize = false }; loginPage.Controls.Add(remember);
            // login is declared as null first so the click delegate can refer to the button it
            // belongs to; checking Enabled stops a second login from starting while one is already
            // running.
            Button login = null; login = UiButton(loginPage, "로그인", 24, 449, 332, 46, async delegate { if (login.Enabled) await LoginAsync(login); }, true); login.BackColor = Color.FromArgb(24, 90, 157); login.ForeColor = Color.White;
            compactLoginButton = login;
            // Enter in the password box starts the same login as the button, and SuppressKeyPress
            // keeps the key from reaching the text box.
            password.KeyDown += async delegate(object _, KeyEventArgs e) { if (e.KeyCode == Keys.Return && login.Enabled) { e.SuppressKeyPress = true; await LoginAsync(login); } };
            UiButton(loginPage, "회원가입", 24, 509, 332, 42, OpenWebSignup);
            var help = UiLabel(loginPage, "", 24, 568, 332, 24, 9); help.ForeColor = Gray; help.TextAlign = ContentAlignment.MiddleCenter;
            var version = UiLabel(loginPage, "WELTALIO " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3), 24, 599, 332, 22, 8); version.ForeColor = Gray; version.TextAlign = ContentAlignment.MiddleCenter;
        }
        private void BuildCompactDashboard()
        {
            // The header is docked to the top and holds the brand and a right-anchored support
            // link.
            Panel header = new Panel { Dock = DockStyle.Top, Size = new Size(380, 72), BackColor = SkinBackground };
            CompactBrand(header);
            homeSupportLink = new LinkLabel
            {
                Text = "고객센터", Bounds = new Rectangle(252, 15, 104, 44),
                Anchor = AnchorStyles.Top | AnchorStyles.Right, TextAlign = ContentAlignment.MiddleRight,
                Font = new Font("맑은 고딕", 11, FontStyle.Bold), BackColor = SkinBackground,
                LinkColor = Color.FromArgb(0x55, 0xD8, 0xE8), ActiveLinkColor = Ink,
                LinkBehavior = LinkBehavior.HoverUnderline, TabStop = true,
                AccessibleRole = AccessibleRole.Link
            };
            homeSupportLink.LinkClicked += delegate { OpenSupportPage(); };
            header.Controls.Add(homeSupportLink);
            Panel tabs = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = SkinBackground };
            string[] tabNames = { "홈", "내 계정", "알림", "결제" };
            string[] tabIcons = { "\uE80F", "\uE77B", "\uE7F4", "\uE8C7" };
            // Four tabs, each 95 pixels wide, span 380 pixels across the bottom bar.
            for (int i = 0; i < 4; i++)
            {
                // The loop index is copied into page because a for-loop variable is shared by
                // every iteration's closure; without the copy each tab would open page 4 and index
                // past both arrays.
                int page = i;
                Button tab = UiButton(tabs, tabNames[i], i * 95, 0, 95, 58, delegate { ShowCompactPage(page); });
                compactTabs[i] = tab;
                tab.FlatAppearance.BorderSize = 0;
                tab.Paint += delegate(object _, PaintEventArgs e)
                {
                    // The tab draws its own face: the icon glyph in the upper third and the tab
                    // name in the lower half, both in the tab's current ForeColor so the selected
                    // style set elsewhere shows through.
                    e.Graphics.Clear(tab.BackColor); using (Font icon = new Font("Segoe MDL2 Assets", 13)) using (Font label = new Font("맑은 고딕", 9)) { TextRenderer.DrawText(e.Graphics, tabIcons[page], icon, new Rectangle(0, tab.Height / 7, tab.Width, tab.Height / 3), tab.ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter); TextRenderer.DrawText(e.Graphics, tabNames[page], label, new Rectangle(0, tab.Height / 2, tab.Width, tab.Height / 2), tab.ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter); }
                };
            }
            Panel session = new Panel { Dock = DockStyle.Bottom, Height = 54, BackColor = SkinBackground };
            memberCaption = UiLabel(session, memberSummary, 24, 4, 250, 46, 9, true); memberCaption.ForeColor = Gray;
            // The extend button jumps directly to the payment tab, page index 3.
            Button membership = UiButton(session, "연장 ›", 290, 4, 66, 32, delegate { ShowCompactPage(3); }); membership.ForeColor = Blue; membership.FlatAppearance.BorderSize = 0;
            // compactHome and compactInfo both fill compactBody; only one is visible at a time,
            // and compactInfo starts hidden.
            compactBody = new Panel { Dock = DockStyle.Fill, BackColor = SkinBackground }; compactHome = new Panel { Dock = DockStyle.Fill, BackColor = SkinBackground, AutoScroll = true }; compactInfo = new Panel { Dock = DockStyle.Fill, BackColor = SkinBackground, AutoScroll = true, Visible = false };
            compactBody.Controls.Add(compactHome); compactBody.Controls.Add(compactInfo); vpnPage.Controls.Add(compactBody);
            // The fill body is added first and the header last; because WinForms lays out docked
            // controls in reverse of this order, the tab bar ends up at the very bottom, the
            // session strip just above it, and the body takes the remaining space.
            vpnPage.Controls.Add(session); vpnPage.Controls.Add(tabs); vpnPage.Controls.Add(header);
            connectionHeader = UiLabel(compactHome, "연결 대기", 18, 140, 344, 36, 9, true); connectionHeader.TextAlign = ContentAlignment.MiddleCenter; connectionHeader.ForeColor = Blue;
            // Setting Text inside this handler raises TextChanged again, but on the second pass
            // the text is already the idle value, so there is no loop; the font is only replaced
            // when its size actually differs, with 18 used for the connected text and 9 otherwise.
            connectionHeader.TextChanged += delegate { if (connectionHeader.Text == "준비중...") connectionHeader.Text = "연결 대기"; float size = connectionHeader.Text == "연결됨" ? 18 : 9; if (Math.Abs(connectionHeader.Font.Size - size) > 0.1F) connectionHeader.Font = new Font("맑은 고딕", size, FontStyle.Bold); };
            // Clicking the idle header acts as a shortcut for the power button, but only while
            // that button is enabled.
            connectionHeader.Cursor = Cursors.Hand; connectionHeader.Click += delegate { if (connectionHeader.Text == "연결 대기" && compactPower.Enabled) compactPower.PerformClick(); };
            connectionState = new Label { Visible = false }; compactHome.Controls.Add(connectionState);
            connectButton = new Button { Bounds = new Rectangle(133, 14, 114, 114), Text = "연결 대기", FlatStyle = FlatStyle.Flat, BackColor = Blue, ForeColor = SkinBackground, Cursor = Cursors.Hand, AccessibleName = "VPN 연결 또는 해제" };
            // The power button is kept in compactPower, and its elliptical region is reapplied
            // whenever the size changes so the clickable area stays round.
            compactPower = connectButton; compactPower.FlatAppearance.BorderSize = 0; ApplyEllipse(compactPower); compactPower.SizeChanged += delegate { ApplyEllipse(compactPower); };
            compactHome.Paint += delegate(object _, PaintEventArgs e) { PaintCompactGlobe(e.Graphics); };
            compactPower.Paint += delegate(object _, PaintEventArgs e)
            {
                // The button clears itself to the page background before filling a circle inset by
                // 3 pixels, so the corners outside the circle show nothing of the default button
                // face.
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias; e.Graphics.Clear(SkinBackground);
                using (GraphicsPath circle = new GraphicsPath())
                {
                    circle.AddEllipse(3, 3, compactPower.Width - 7, compactPower.Height - 7);
                    using (LinearGradientBrush fill = new LinearGradientBrush(new Rectangle(0, 0, compactPower.Width, compactPower.Height), Blue, Color.FromArgb(0x00, 0xA4, 0xC2), 90))
                    {
                        e.Graphics.FillPath(fill, circle);
                        using (Pen ring = new Pen(Blue, 2)) e.Graphics.DrawPath(ring, circle);
                        if (connectingNow)
                        {
                            using (Pen spinner = new Pen(Color.White, 3 * compactScale) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                            {
                                // The spinner angle comes from elapsed time at 300 degrees per
                                // second, so at 2.5 s it is 750 % 360 = 30 degrees; each repaint
                                // therefore draws the 270-degree arc in a new position.
                                float angle = (float)(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency * 300 % 360);
                                e.Graphics.DrawArc(spinner, 5, 5, compactPower.Width - 11, compactPower.Height - 11, angle, 270);
                            }
                        }
                        using (Pen mark = new Pen(Ink, 4) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        {
                            // The power mark is drawn in 114-pixel design coordinates and scaled
                            // to the real width, so a 57-pixel button uses s = 0.5; the graphics
                            // state is restored afterwards so the scale does not leak into later
                            // drawing.
                            float s = compactPower.Width / 114F; var state = e.Graphics.Save(); e.Graphics.ScaleTransform(s, s);
                            e.Graphics.DrawArc(mark, 37, 36, 40, 43, -52, 284); e.Graphics.DrawLine(mark, 57, 31, 57, 55); e.Graphics.Restore(state);
                        }
                    }
                }
            };
            // Shared by the three handlers below: it records whether the VPN was connected when
            // the press began.
            bool? pressedWhileConnected = null;
            compactPower.MouseDown += delegate(object _, MouseEventArgs e) { if (e.Button == MouseButtons.Left) pressedWhileConnected = connected; };
            compactPower.KeyDown += delegate(object _, KeyEventArgs e) { if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) pressedWhileConnected = connected; };
            // If the connection state changed between press and click, for example a connect
            // finished while the mouse was held, the click is ignored so it does not immediately
            // undo that change; PerformClick records no press, so it leaves the value null and
            // always toggles.
            compactPower.Click += async delegate { bool stateChanged = pressedWhileConnected.HasValue && pressedWhileConnected.Value != connected; pressedWhileConnected = null; if (!stateChanged) await ToggleVpnAsync(compactHome); };
            compactHome.Controls.Add(compactPower);
            // From here connectButton is a separate hidden button whose Text and Enabled state
            // carry the connection stage; the visible round button remains reachable through
            // compactPower.
            connectButton = new Button { Visible = false, Text = "연결 대기" };
            compactHome.Controls.Add(connectButton);
            Label action = UiLabel(compactHome, "연결 대기", 24, 199, 332, 26, 5.5F, true); action.ForeColor = Blue; action.TextAlign = ContentAlignment.MiddleCenter; compactAction = action;
            // Any change to the hidden button's text is copied into the action label and the
            // accessible name, and then triggers a full dashboard refresh.
            connectButton.TextChanged += delegate { action.Text = connectButton.Text; connectButton.AccessibleName = connectButton.Text; UpdateCompactState(); };
            compactTimer = UiLabel(compactHome, "", 18, 176, 344, 22, 9); compactTimer.ForeColor = Gray; compactTimer.TextAlign = ContentAlignment.MiddleCenter;
            // The hidden combo box holds the ServerItem list that UpdateCompactState and
            // BuildCompactServers read; its selection changes also trigger a refresh.
            serverList = new ComboBox { Visible = false, DropDownStyle = ComboBoxStyle.DropDownList };
            compactHome.Controls.Add(serverList);
            serverPicker = UiButton(compactHome, "대한민국 · 서버 선택", 24, 244, 332, 44, delegate { ShowCompactServers(); }); serverPicker.TextAlign = ContentAlignment.MiddleLeft; serverPicker.Padding = new Padding(12, 0, 30, 0); serverPicker.ForeColor = Gray; serverPicker.BackColor = Pale; serverPicker.FlatAppearance.BorderSize = 1;
            // The chevron is painted over the button face and grays out when the picker is
            // disabled.
            serverPicker.Paint += delegate(object _, PaintEventArgs e) { TextRenderer.DrawText(e.Graphics, "›", serverPicker.Font, new Rectangle(serverPicker.Width - 32, 0, 24, serverPicker.Height), serverPicker.Enabled ? Gray : SystemColors.GrayText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter); };
            serverList.SelectedIndexChanged += delegate { UpdateCompactState(); };
            // The protocol label is never shown; its TextChanged event is used only to re-sync the
            // two protocol buttons.
            protocolLabel = UiLabel(compactHome, "연결 방식: " + ProtocolCaption, 24, 320, 332, 38, 11, true);
            protocolLabel.Visible = false;
            compactSstp = UiButton(compactHome, "SSTP", 195, 298, 161, 42, delegate { SelectProtocol(1); });
            compactTcp = UiButton(compactHome, "OV", 24, 298, 161, 42, delegate { SelectProtocol(0); });
            compactSstp.AccessibleName = "연결 방식 SSTP"; compactTcp.AccessibleName = "연결 방식 OV";
            compactSstp.Visible = false; compactTcp.Visible = false;
            protocolLabel.TextChanged += delegate { UpdateCompactProtocolChoices(); };
            // The initial call styles the protocol buttons even before the label's text changes
            // for the first time.
            UpdateCompactProtocolChoices();
            NavyCard stats = new NavyCard { Bounds = new Rectangle(24, serverPicker.Bottom + 8, 332, 62), BackColor = Pale };
            // AutoScrollMinSize is set to the stats card's bottom edge so the scrollable home
            // panel can reach the whole card.
            compactHome.Controls.Add(stats); compactHome.AutoScrollMinSize = new Size(0, stats.Bottom);
            UiLabel(stats, "↓ 다운로드", 0, 5, 112, 22, 8).TextAlign = ContentAlignment.MiddleCenter;
            UiLabel(stats, "↑ 업로드", 112, 5, 112, 22, 8).TextAlign = ContentAlignment.MiddleCenter;
            UiLabel(stats, "통신사", 224, 5, 108, 22, 8).TextAlign = ContentAlignment.MiddleCenter;
            foreach (Control control in stats.Controls) control.ForeColor = Gray;
            // downloadValue, uploadValue and pingValue are created after the caption loop, so they
            // get their own color assignment in the next loop.
            downloadValue = UiLabel(stats, "0.00 Mbps", 0, 28, 112, 30, 10, true); uploadValue = UiLabel(stats, "0.00 Mbps", 112, 28, 112, 30, 10, true); pingValue = UiLabel(stats, "—", 224, 28, 108, 30, 10, true);
            foreach (Label label in new[] { downloadValue, uploadValue, pingValue }) { label.TextAlign = ContentAlignment.MiddleCenter; label.ForeColor = Gray; }
            exitCaption = UiLabel(compactHome, "", 24, 433, 332, 20, 8); exitCaption.ForeColor = Gray; exitCaption.Visible = false;
        }
        private void UpdateCompactProtocolChoices()
        {
            // This can be reached through protocolLabel's TextChanged before both buttons exist,
            // so it does nothing until they are built.
            if (compactSstp == null || compactTcp == null) return;
            foreach (Button choice in new[] { compactSstp, compactTcp })
            {
                // A protocol that is currently owned wins the highlight: sstpOwned selects SSTP,
                // tcpOwned selects OV, and only when neither is owned does selectedProtocol
                // decide, with 1 meaning SSTP.
                bool selected = choice == ((sstpOwned || (!tcpOwned && selectedProtocol == 1)) ? compactSstp : compactTcp);
                choice.BackColor = selected ? Color.FromArgb(26, 65, 87) : Pale; choice.ForeColor = selected ? Blue : Gray; choice.FlatAppearance.BorderColor = selected ? Blue : SkinLine;
                // Switching protocol is blocked while connected, connecting, closing, or while
                // either protocol is owned.
                choice.Enabled = !connected && !connectingNow && !tcpOwned && !sstpOwned && !closingVpn;
                choice.AccessibleDescription = selected ? "선택됨" : "선택하지 않음";
            }
        }
        private string CompactServerName(ServerItem server)
        {
            if (server == null) return "대한민국 · 서버 선택";
            // Three fixed ids get fixed labels; any other server uses its name with 서울 replaced,
            // or a default word when the name is null.
            if (server.id == "seoul-01") return "대한민국 #01"; if (server.id == "seoul-02") return "대한민국 #02"; if (server.id == "seoul-03") return "대한민국 #03";
            return (server.name ?? "서버").Replace("서울", "대한민국");
        }
        private bool CanDisplayConnectionWait(CancellationToken token)
        {
            // The wait text may only be shown for the current connection attempt: the token must
            // match the active connectionCancel and be uncancelled, and no close, disposal,
            // revoked session, logout or expired subscription may be in progress.
            return connectingNow && connectionCancel != null
                && connectionCancel.Token == token && !token.IsCancellationRequested
                && !closingVpn && !IsDisposed && !sessionRevoked
                && !logoutOperationBusy && !subscriptionExpired;
        }
        private void ShowConnectionWait(string stage, int remainingMs, CancellationToken token)
        {
            if (!CanDisplayConnectionWait(token)) return;
            connectionWaitToken = token;
            connectionWaitStage = stage;
            // A negative remainingMs is treated as zero, so the countdown goes straight to its
            // expired text.
            connectionWaitDeadline = ConnectionClock() + Math.Max(0, remainingMs);
            // The current header text is remembered so RefreshConnectionWait can tell when other
            // code has replaced the header.
            connectionWaitText = connectionHeader.Text;
            RefreshConnectionWait();
        }
        private void RefreshConnectionWait()
        {
            if (connectionWaitStage == null) return;
            // If the attempt is no longer valid, or something else has rewritten the header, the
            // wait display gives up by clearing the stage rather than overwriting that text.
            if (!CanDisplayConnectionWait(connectionWaitToken) || connectionHeader.Text != connectionWaitText)
            {
                connectionWaitStage = null;
                return;
            }
            // The seconds are rounded up, so 1500 ms gives (1500 + 999) / 1000 = 2, and 1 ms still
            // shows 1; only 0 ms reaches the expired branch.
            long seconds = (Math.Max(0, connectionWaitDeadline - ConnectionClock()) + 999) / 1000;
            connectionWaitText = seconds > 0
                ? connectionWaitStage + " · 최대 " + seconds + "초 남음"
                : connectionWaitStage + " · 확인 시간 종료";
            // Assigning the header only when the text differs avoids firing its TextChanged
            // handler on refreshes that change nothing.
            if (connectionHeader.Text != connectionWaitText) connectionHeader.Text = connectionWaitText;
        }
        private void EndConnectionWait(CancellationToken token)
        {
            // Only the token that started the current wait can end it, so a finishing earlier
            // attempt cannot clear a newer countdown.
            if (connectionWaitStage == null || connectionWaitToken != token) return;
            connectionWaitStage = null;
            // The generic connecting text is restored only if the header still shows the countdown
            // this wait wrote.
            if (CanDisplayConnectionWait(token) && connectionHeader.Text == connectionWaitText)
                connectionHeader.Text = "VPN 서버 연결 중";
        }
        private void UpdateCompactState()
        {
            // Returns until the dashboard has been built, and after the form is disposed.
            if (serverPicker == null || IsDisposed) return;
            ServerItem selectedItem = null;
            foreach (object serverObject in serverList.Items)
            {
                ServerItem server = serverObject as ServerItem;
                // While idle with a manual choice, the manual id is looked up; otherwise the
                // server actually selected for the session is used. When ids repeat, the last
                // match in the list wins.
                if (server != null && server.id == ((!connected && !connectingNow && manualServerId != null) ? manualServerId : selectedServerId))
                    selectedItem = server;
            }
            // An idle dashboard with no manual server shows the auto-select label instead of a
            // server name.
            serverPicker.Text = (!connected && !connectingNow && manualServerId == null) ? "자동 선택" : CompactServerName(selectedItem);
            if (pingValue != null) pingValue.Text = selectedItem == null ? "—" : CarrierLabel.ForEndpoint(selectedItem.endpoint);
            // The picker is locked during a connection, an attempt, a recovery or a close, and
            // whenever the hidden state button is disabled.
            UpdateCompactProtocolChoices(); serverPicker.Enabled = !connected && !connectingNow && recoveryCancel == null && connectButton.Enabled && !closingVpn;
            // The power button stays enabled while connecting or recovering even if the hidden
            // button is disabled, so it can cancel; it is disabled while the server list is being
            // prepared or the VPN is closing.
            compactPower.Enabled = !serverListPreparing && !closingVpn && (connectButton.Enabled || connectingNow || recoveryCancel != null); compactPower.AccessibleName = connectingNow ? "연결 취소" : connectButton.Text; compactPower.Invalidate();
            if (connected)
            {
                // The session timer starts on the first refresh that sees the connection as
                // connected and resets to null when it is not, so elapsed time is measured from
                // that refresh.
                if (!compactConnectedAt.HasValue) compactConnectedAt = DateTime.UtcNow;
                compactTimer.Text = (DateTime.UtcNow - compactConnectedAt.Value).ToString(@"hh\:mm\:ss");
            }
            else { compactConnectedAt = null; compactTimer.Text = ""; }
            connectionHeader.ForeColor = connected || connectionHeader.Text == "연결 대기" ? Blue : Gray;
            // The small action label appears only when disconnected and the header shows something
            // other than the idle text.
            if (compactAction != null) compactAction.Visible = !connected && connectionHeader.Text != "연결 대기";
            foreach (Control c in new Control[] { serverPicker, downloadValue, uploadValue, pingValue, memberCaption }) if (c != null) c.ForeColor = connected ? Ink : Gray;
            // The action text is grayed while connecting or closing, and when the hidden button
            // text names a cancel or connecting stage.
            if (compactAction != null) compactAction.ForeColor = connectingNow || closingVpn || connectButton.Text.Contains("취소") || connectButton.Text.Contains("연결중") || connectButton.Text.Contains("연결 중") ? Gray : Blue;
            exitCaption.Text = connected ? "현재 연결 방식  ·  " + ProtocolCaption : "";
            if (profileText != null && !profileText.IsDisposed) profileText.Text = memberDetails;
        }
        private void ShowCompactServers()
        {
            // The server list opens only when idle, with the state button enabled and no server
            // load in progress.
            if (connected || connectingNow || closingVpn || !connectButton.Enabled || loadingServers) return;
            ShowCompactPage(5);
        }
        private void BuildCompactServers()
        {
            UiLabel(compactInfo, "서버 선택", 24, 16, 240, 32, 11, true).ForeColor = Gray;
            Button back = UiButton(compactInfo, "‹ 홈", 290, 16, 66, 32, delegate { ShowCompactPage(0); }); back.ForeColor = Gray; back.FlatAppearance.BorderSize = 0;
            // The auto-connect entry clears the manual choice so the next connect goes back to
            // automatic server selection.
            UiButton(compactInfo, "원터치 자동연결", 24, 58, 332, 42, delegate { manualServerId = null; UpdateCompactState(); ShowCompactPage(0); }).AccessibleDescription = manualServerId == null ? "선택됨" : "선택하지 않음";
            int y = 112;
            foreach (object item in serverList.Items)
            {
                ServerItem server = item as ServerItem; if (server == null) continue;
                // A card is marked selected against the manual id when one exists, otherwise
                // against the session's selected id.
                bool selected = server.id == (manualServerId ?? selectedServerId);
                string carrier = CarrierLabel.ForEndpoint(server.endpoint);
                ServerCardButton card = new ServerCardButton { Bounds = new Rectangle(24, y, 332, 56), Text = (selected ? "✓  " : "○  ") + CompactServerName(server) + "  ·  " + carrier, Font = new Font("맑은 고딕", 11), ForeColor = Gray, BackColor = selected ? Pale : SkinBackground, Selected = selected, Tag = server.id, Cursor = Cursors.Hand, AccessibleName = CompactServerName(server) + ", " + carrier + (selected ? ", 선택됨" : ""), Enabled = !connected && !connectingNow && !closingVpn && !tcpOwned && !sstpOwned };
                // The guards are checked again on click because the connection state may change
                // after the cards are built; a valid pick updates both ids and the hidden combo
                // box, then returns home.
                card.Click += delegate { if (connected || connectingNow || closingVpn || tcpOwned || sstpOwned || !connectButton.Enabled || loadingServers) return; manualServerId = server.id; selectedServerId = server.id; serverList.SelectedItem = server; pingValue.Text = CarrierLabel.ForEndpoint(server.endpoint); UpdateCompactState(); ShowCompactPage(0); };
                // Cards are spaced 68 pixels apart, starting at y 112, below the auto-connect
                // button.
                compactInfo.Controls.Add(card); y += 68;
            }
            // If the list is empty, a message is shown where the first card would have been.
            if (serverList.Items.Count == 0) UiLabel(compactInfo, "선택할 서버가 없습니다. 잠시 후 다시 확인해 주세요.", 24, y, 332, 60, 10).ForeColor = Gray;
        }
    }
}
