/*
 * Builds and switches the pages of the compact window, fetches the account's remaining days and
 * expiry, and runs an offline UI check that saves screenshots. ShowCompactPage is the hub: the
 * home page stays alive in compactHome, while every other page is rebuilt from scratch inside
 * compactInfo on each visit. RefreshCompactProfileAsync and ClearCompactProfile share
 * profileEpoch, so a profile reply that arrives after a logout or a newer refresh is dropped.
 * CompactUiChecks drives the real controls with sample servers and state, throws on the first
 * broken expectation, and writes PNG previews through SaveCompactPreview.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace EllaVan
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Page 0 is home, 1 the account, 2 the notice list, 6 one notice, 3 payment, 5 server
        /// cards, and any other value the settings text. Only home resizes the window below
        /// fullPageHeight; every other page restores the full height.
        /// </summary>
        void ShowCompactPage(int page)
        {
            compactPage = page;
            homeSupportLink.Visible = page == 0;
            compactHome.Visible = page == 0;
            compactInfo.Visible = page != 0;
            int target = fullPageHeight;
            if (page == 0)
            {
                int contentBottom = downloadValue.Parent.Bottom;
                Point scrolled = compactHome.AutoScrollPosition;
                int visibleBottom = contentBottom - scrolled.Y;
                int tabTop = memberCaption.Parent.Height + compactTabs[0].Parent.Height;
                // Excess is the blank space under the home content that would still be visible.
                // For example, with fullPageHeight 600, compactBody.Top 60, a visible content
                // bottom of 400 and 80 for the caption and tab strips, excess is 60 and the window
                // shrinks by 40 to 560. Only two thirds of the gap is removed, so some margin
                // remains.
                int excess = Math.Max(0, fullPageHeight - compactBody.Top - visibleBottom - tabTop);
                target -= (int)Math.Round(excess * 2.0 / 3.0);
            }
            // A zero or negative target, or one equal to the current height, leaves the window
            // size untouched.
            if (target > 0 && ClientSize.Height != target)
                ClientSize = new Size(ClientSize.Width, target);
            for (int i = 0; i < 4; i++)
            {
                // Sub-pages light up their parent tab: the notice detail (6) highlights the
                // notices tab (2), and the server list (5) highlights the home tab (0).
                bool selected = i == (page == 6 ? 2 : page == 5 ? 0 : page);
                compactTabs[i].ForeColor = selected ? Blue : Gray;
                compactTabs[i].BackColor = selected ? Pale : SkinBackground;
            }
            if (page == 0)
            {
                compactHome.BringToFront();
                return;
            }
            while (compactInfo.Controls.Count > 0) compactInfo.Controls[0].Dispose();
            profileText = null;
            compactInfo.BringToFront();
            compactInfo.AutoScrollPosition = Point.Empty;
            // The account and payment pages do not scroll; they are squeezed to fit by the
            // vertical scaling further down.
            compactInfo.AutoScroll = page != 1 && page != 3;
            if (page == 1)
            {
                UiLabel(compactInfo, "내 계정", 24, 8, 332, 32, 18, true).ForeColor = Gray;
                var service = new Panel { Bounds = new Rectangle(24, 48, 332, 58), BackColor = Pale };
                compactInfo.Controls.Add(service);
                UiLabel(service, "계정 아이디", 16, 5, 300, 22, 9).ForeColor = Gray;
                UiLabel(service, loggedInId ?? "로그인 계정", 16, 26, 300, 26, 12, true);
                var package = new Panel { Bounds = new Rectangle(24, 116, 332, 88), BackColor = Pale };
                compactInfo.Controls.Add(package);
                UiLabel(package, "이용 정보", 16, 5, 300, 22, 9).ForeColor = Gray;
                // profileText keeps a reference to this label so other code can update the
                // membership text while the account page is open.
                profileText = UiLabel(package, memberDetails, 16, 29, 300, 54, 10);
                profileText.TextAlign = ContentAlignment.TopLeft;
                UiButton(compactInfo, "결제·연장 안내", 24, 218, 332, 36, () => ShowCompactPage(3), false);
                UiButton(compactInfo, "고객지원", 24, 264, 332, 36, OpenSupportPage, false);
                // The sign-out button awaits LogoutAsync, passing connectButton.
                Button signOut = UiButton(compactInfo, "로그아웃", 24, 310, 332, 36, async () =>
                    await LogoutAsync(connectButton), false);
                signOut.ForeColor = Color.FromArgb(255, 83, 105);
                signOut.FlatAppearance.BorderColor = Color.FromArgb(149, 51, 68);
                var version = UiLabel(compactInfo, "앱 버전 " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3), 24, 356, 332, 22, 9);
                version.Name = "AccountAppVersion";
                version.ForeColor = Gray;
                version.TextAlign = ContentAlignment.MiddleCenter;
            }
            else if (page == 2)
            {
                BuildCompactNotices();
            }
            else if (page == 6)
            {
                BuildCompactNoticeDetail();
            }
            else if (page == 3)
            {
                BuildCompactPayment();
            }
            else if (page == 5)
            {
                BuildCompactServers();
            }
            else
            {
                UiLabel(compactInfo, "설정", 24, 16, 332, 36, 18, true);
                UiLabel(compactInfo, "WELTALIO\n\n창을 닫아도 VPN 연결은 유지됩니다.\n시계 옆 WELTALIO 아이콘을 누르면 다시 열립니다.\n앱을 끝내려면 아이콘을 오른쪽 클릭하고 ‘종료’를 선택하세요.", 24, 85, 332, 210, 10).TextAlign = ContentAlignment.TopLeft;
            }
            // Pages are laid out in unscaled coordinates and multiplied by compactScale here,
            // after all controls exist.
            foreach (Control control in compactInfo.Controls) control.Scale(new SizeF(compactScale, compactScale));
            if (page == 1 || page == 3)
            {
                int bottom = 0;
                foreach (Control control in compactInfo.Controls) bottom = Math.Max(bottom, control.Bottom);
                float maximum = 1f, minimum = 1f;
                // Maximum and minimum are both 1, so fit is the usable height divided by the
                // lowest control bottom, capped at 1. With 300 pixels usable and content ending at
                // 400, fit is 0.75 and every control is squashed vertically to three quarters.
                // Content that already fits is left alone.
                float fit = Math.Min(maximum, Math.Max(minimum, compactInfo.ClientSize.Height - 8f * compactScale) / Math.Max(1, bottom));
                if (fit < 1f) foreach (Control control in compactInfo.Controls) control.Scale(new SizeF(1f, fit));
            }
            // The first visit to the notices page loads the first page of the feed.
            if (page == 2 && !noticesLoaded) LoadCompactNoticesAsync(true);
        }

        /// <summary>
        /// Draws a wireframe globe in unscaled units: an outer ellipse 188 by 156 centred on (190,
        /// 56), plus three inner meridians 47, 94 and 141 wide and three parallels 39, 78 and 117
        /// high. The graphics state is saved first, so the antialiasing and scale transform do not
        /// leak into later painting.
        /// </summary>
        void PaintCompactGlobe(Graphics g)
        {
            GraphicsState save = g.Save(); g.SmoothingMode = SmoothingMode.AntiAlias; g.ScaleTransform(compactScale, compactScale);
            using (Pen pen = new Pen(SkinLine, 1f)) { g.DrawEllipse(pen, 96, -22, 188, 156); for (int i = 1; i < 4; i++) { float w = 188f * i / 4, h = 156f * i / 4; g.DrawEllipse(pen, 190f - w / 2, -22, w, 156); g.DrawEllipse(pen, 96, 56f - h / 2, 188, h); } g.Restore(save); }
        }

        void OpenSupportPage()
        {
            OpenCompactWeb("https://vpn-service.example/#support");
        }

        /// <summary>
        /// Opens the URL through the shell's default handler. If starting it throws, the user gets
        /// a message box asking them to open the address in a browser themselves.
        /// </summary>
        void OpenCompactWeb(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { MessageBox.Show("브라우저에서 " + url + " 을 열어 주세요.", "WELTALIO"); }
        }

        /// <summary>
        /// Resets the membership state to its "checking" texts. Incrementing profileEpoch makes any
        /// refresh still in flight discard its result.
        /// </summary>
        void ClearCompactProfile()
        {
            subscriptionProfileReady = false;
            subscriptionExpired = false;
            expiryNoticePending = false;
            profileEpoch++;
            memberSummary = "사용 가능일 확인 중";
            memberDetails = "회원 정보 확인 중";
            if (memberCaption != null) memberCaption.Text = memberSummary;
        }

        /// <summary>
        /// Posts the account and secret as JSON and turns the reply into the summary caption and
        /// details. Without both credentials it returns at once and changes nothing.
        /// </summary>
        async Task RefreshCompactProfileAsync()
        {
            string account = loggedInId;
            string secret = loggedInSecret;
            if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(secret)) return;
            // The epoch captured here is compared after the await; a later refresh or a
            // ClearCompactProfile call bumps the counter, and this older result is then ignored.
            int epoch = ++profileEpoch;
            // These failure texts stay in place when the request throws, times out, or the reply
            // lacks a required field, because the catch below swallows everything.
            string summary = "사용 가능일 조회 실패";
            string details = "회원 정보를 불러오지 못했습니다.";
            string expiryMessage = null;
            bool profileLoaded = false;
            bool expired = false;
            try
            {
                // The blocking HTTP exchange runs on a worker thread. When this method is called
                // from the UI thread, the code after the await returns to it, so controls are
                // updated there.
                Dictionary<string, object> profile = await Task.Run(() =>
                {
                    var request = (HttpWebRequest)WebRequest.Create("https://api.vpn-service.example/account-profile");
                    request.Method = "POST";
                    request.ContentType = "application/json; charset=utf-8";
                    request.Timeout = 12000;
                    request.ReadWriteTimeout = 12000;
                    request.AllowAutoRedirect = false;
                    byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { account, secret }));
                    using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                    using (WebResponse response = request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                });
                // Both keys must exist, but either may hold null; null values are shown as needing
                // an administrator check instead of failing.
                if (!profile.ContainsKey("remainingDays") || !profile.ContainsKey("expiresAt"))
                    throw new InvalidDataException("Profile fields missing");
                object days, expires;
                profile.TryGetValue("remainingDays", out days);
                profile.TryGetValue("expiresAt", out expires);
                string expiry = expires == null ? "관리자 확인 필요" : Convert.ToString(expires);
                // Only the first 10 characters of the expiry value are shown; a longer timestamp
                // is cut to its leading date part.
                if (expiry.Length > 10 && expires != null) expiry = expiry.Substring(0, 10);
                summary = "사용 가능일  " + (days != null ? Convert.ToInt32(days).ToString() + "일" : "관리자 확인 필요") + "\n만료일  " + expiry;
                details = summary;
                // Zero or negative remaining days count as expired; an unknown (null) day count
                // does not.
                expired = days != null && !(Convert.ToInt32(days) > 0);
                expiryMessage = days == null ? null : ExpiryNotice.Message(Convert.ToInt32(days));
                profileLoaded = true;
            }
            catch { }
            // The result is dropped if the form is gone, a newer refresh or clear has happened, or
            // a different account logged in meanwhile.
            if (IsDisposed || epoch != profileEpoch || account != loggedInId) return;
            subscriptionProfileReady = profileLoaded;
            subscriptionExpired = expired;
            memberSummary = summary;
            memberDetails = details;
            memberCaption.Text = summary;
            UpdateCompactState();
            // The expiry dialog needs a successful load and a pending request. The flag is cleared
            // before showing it, so it appears at most once per request, and a null message from
            // ExpiryNotice.Message means no dialog.
            if (!profileLoaded || !expiryNoticePending) return;
            expiryNoticePending = false;
            if (expiryMessage == null) return;
            using (var notice = new Form { Text = "이용권 만료 안내", ClientSize = new Size(370, 164), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Pale, ForeColor = Gray, ShowInTaskbar = false })
            {
                var headline = new Label { Text = expiryMessage, Bounds = new Rectangle(20, 18, 330, 30), Font = new Font("맑은 고딕", 14f, FontStyle.Bold) };
                var hint = new Label { Text = "계속 이용하시려면 이용권을 연장해 주세요.", Bounds = new Rectangle(20, 58, 330, 30) };
                var later = new Button { Text = "나중에", Bounds = new Rectangle(130, 110, 100, 34), DialogResult = DialogResult.Cancel };
                var pay = new Button { Text = "결제 페이지", Bounds = new Rectangle(240, 110, 110, 34), DialogResult = DialogResult.OK };
                notice.Controls.AddRange(new Control[] { headline, hint, later, pay });
                notice.CancelButton = later;
                // Only the payment button returns OK. Escape maps to "나중에" through CancelButton
                // and simply closes the dialog.
                if (notice.ShowDialog(this) == DialogResult.OK) OpenSupportPage();
            }
        }

        /// <summary>
        /// Self-test that runs only when isolatedLoginDirectory is set. The timers are stopped
        /// first, so background updates cannot overwrite the state that each check sets up by hand.
        /// </summary>
        void CompactUiChecks(string folder)
        {
            if (isolatedLoginDirectory == null) throw new InvalidOperationException("Isolated UI checks only");
            speedTimer.Stop();
            healthTimer.Stop();
            compactTick.Stop();
            serverList.Items.Add(new ServerItem { id = "seoul-01", name = "서울 #01", endpoint = "203.0.113.10:24443" });
            serverList.Items.Add(new ServerItem { id = "seoul-02", name = "서울 #02", endpoint = "203.0.113.31:24443" });
            // A manual choice makes the idle picker name the server instead of "자동 선택".
            selectedServerId = manualServerId = "seoul-02";
            UpdateCompactState();
            foreach (Control home in new Control[] { serverPicker, downloadValue, uploadValue, pingValue, memberCaption })
                if (home.ForeColor != Gray) throw new Exception("Disconnected home text color regression");
            // The picker must show the display name from ConnectionServerName ("대한민국 #02"), not
            // the raw list name containing "서울".
            if (serverPicker.Text.Contains("서울") || !serverPicker.Text.Contains("대한민국 #02")) throw new Exception("Server name regression");
            if (selectedProtocol != 0 || compactTcp.Left >= compactSstp.Left) throw new Exception("OpenVPN initial priority regression");
            if (ConnectionServerName("seoul-01") != "대한민국 #01" || ConnectionServerName("seoul-02") != "대한민국 #02") throw new Exception("Connection server name regression");
            ContextMenuStrip menu = GetProtocolMenu();
            // Opening the protocol menu's two items 50 times in a row must leave the same menu
            // undisposed with exactly two items.
            for (int cycle = 0; cycle < 50; cycle++) { ((ToolStripMenuItem)menu.Items[cycle % 2]).PerformClick(); menu.Close(); }
            if (menu.IsDisposed || menu.Items.Count != 2) throw new Exception("Protocol lifecycle regression");
            ((ToolStripMenuItem)menu.Items[0]).PerformClick();
            if (selectedProtocol != 0) throw new Exception("OpenVPN default regression");
            ShowCompactPage(0);
            compactTcp.PerformClick();
            if (selectedProtocol != 0 || compactTcp.ForeColor != Blue || compactSstp.ForeColor != Gray) throw new Exception("TCP choice regression");
            SaveCompactPreview(folder, "tcp-selected");
            // Picking the second protocol through either the button or SelectProtocol must still
            // leave protocol 0 active, and the protocol controls must be hidden.
            compactSstp.PerformClick(); SelectProtocol(1);
            if (selectedProtocol != 0 || compactSstp.Visible || compactTcp.Visible || protocolLabel.Visible) throw new Exception("OV-only selector regression");
            connectingNow = true; UpdateCompactState(); SelectProtocol(0);
            connectionHeader.Text = "연결 확인 중"; connectButton.Text = "연결 취소";
            if (connectionHeader.ForeColor != Gray || compactAction.ForeColor != Gray) throw new Exception("Connecting text color regression");
            SaveCompactPreview(folder, "connecting-preview");
            connectButton.Text = "연결중";
            if (compactAction.ForeColor != Gray) throw new Exception("Connecting action color regression");
            if (selectedProtocol != 0 || compactTcp.Enabled || compactSstp.Enabled) throw new Exception("Connecting protocol guard regression");
            connectingNow = false; connected = true; UpdateCompactState(); SelectProtocol(0);
            if (downloadValue.ForeColor != Ink || memberCaption.ForeColor != Ink) throw new Exception("Connected text color regression");
            if (selectedProtocol != 0 || compactTcp.Enabled) throw new Exception("Connected protocol guard regression");
            connected = false; UpdateCompactState();
            // Assigning "준비중..." together with "연결하기" is expected to leave the header reading "연결
            // 대기" in blue, with no action text shown.
            connectionHeader.Text = "준비중..."; connectButton.Text = "연결하기";
            // After "준비중..." is assigned, the header handler turns it into the idle "연결 대기" in
            // blue.
            if (connectionHeader.Text != "연결 대기" || connectionHeader.ForeColor != Blue || compactAction.Visible) throw new Exception("Idle cyan connect caption regression");
            if (!compactTcp.Enabled || exitCaption.Visible) throw new Exception("Protocol reset or duplicate caption regression");
            memberCaption.Text = "이용 기간 30일"; ShowCompactServers();
            MainForm.ServerCardButton first = null; int cards = 0; bool selectedCard = false; bool title = false;
            foreach (Control child in compactInfo.Controls)
            {
                if (child.Text == "서버 선택") title = true;
                MainForm.ServerCardButton card = child as MainForm.ServerCardButton;
                if (card == null) continue;
                cards++;
                if ((string)card.Tag == "seoul-01") first = card;
                if ((string)card.Tag == "seoul-02") selectedCard = card.Selected;
            }
            if (cards != 2 || !selectedCard || !title || first == null) throw new Exception("Server card page regression");
            SaveCompactPreview(folder, "server-selection");
            // While connectingNow is set, clicking a server card must not change the selection.
            // The same click after it clears must select the server and return to home.
            connectingNow = true; first.PerformClick();
            if (selectedServerId != "seoul-02") throw new Exception("Server card connection guard regression");
            connectingNow = false; first.PerformClick();
            if (selectedServerId != "seoul-01" || !compactHome.Visible || pingValue.Text != "SK브로드밴드")
                throw new Exception("Server card selection regression");
            ShowCompactServers(); SaveCompactPreview(folder, "server-selection-changed");
            ShowCompactPage(0);
            // Each main page is built and painted in turn. On the account page, the version label
            // must sit below the logout button and inside the visible client area.
            foreach (int smokePage in new int[] { 0, 1, 2, 3, 4 })
            {
                ShowCompactPage(smokePage);
                this.Refresh(); System.Windows.Forms.Application.DoEvents();
                if (smokePage == 1)
                {
                    Control version = null, last = null;
                    foreach (Control child in compactInfo.Controls)
                    {
                        if (child.Name == "AccountAppVersion") version = child;
                        if (child.Text == "로그아웃") last = child;
                    }
                    string expected = "앱 버전 " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
                    if (version == null || last == null || version.Text != expected || version.Top < last.Bottom ||
                        version.Bottom > compactInfo.ClientSize.Height) throw new Exception("Account version placement regression");
                }
                SaveCompactPreview(folder, "page-" + smokePage);
            }
            ShowCompactPage(0);
            connected = true;
            UpdateCompactState();
            // Fills the home page with sample connected values for the screenshot only; no
            // connection is made.
            connectionHeader.Text = "연결됨"; connectButton.Text = "연결 해제"; compactTimer.Text = "00:12:38"; downloadValue.Text = "18.42 Mbps"; uploadValue.Text = "2.16 Mbps"; pingValue.Text = "SK브로드밴드"; exitCaption.Text = "디자인 검증용 예시 · 실제 VPN 연결 아님";
            SaveCompactPreview(folder, "connected-preview");
            // Scaling the whole form by 1.5 imitates 150 percent display scaling, and the caption
            // and tab strips must still fit inside vpnPage.
            Scale(new SizeF(1.5f, 1.5f)); PerformLayout(); Application.DoEvents();
            if (memberCaption.Parent.Bottom > vpnPage.ClientSize.Height || compactTabs[0].Parent.Bottom > vpnPage.ClientSize.Height) throw new Exception("Footer clipped");
            SaveCompactPreview(folder, "dpi150-preview");
            // The summary file is written only when every check above passed, since any failure
            // throws first.
            File.WriteAllText(Path.Combine(folder, "checks.txt"), "NATIVE_UI_PAGES_LEGACY_50_CYCLES_NAMES_FOOTER_DPI=PASS\nOV_ONLY_HIDDEN_SELECTION_AND_CONNECTION_GUARDS=PASS\nNO_LOGIN_OR_VPN_CONNECTION_PERFORMED\n");
        }

        void SaveCompactPreview(string folder, string name)
        {
            // Refresh and DoEvents run any pending painting, so the bitmap shows the state just
            // set instead of the previous frame.
            Refresh(); Application.DoEvents();
            using (Bitmap bitmap = new Bitmap(Width, Height))
            {
                DrawToBitmap(bitmap, new Rectangle(Point.Empty, Size));
                bitmap.Save(Path.Combine(folder, name + ".png"));
            }
        }

        /// <summary>
        /// Converts the monotonic Stopwatch tick count to milliseconds. For example, 30,000,000
        /// ticks at a frequency of 10,000,000 gives 3000. The value is unaffected by changes to the
        /// wall clock.
        /// </summary>
        static long ConnectionClock()
        {
            return (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
        }

        /// <summary>
        /// Only protocol 0 gets past the guard, so the call goes to ConnectTcpNodeAsync. The
        /// failure caption is prepared before connecting, so it is ready if the attempt fails.
        /// </summary>
        async Task<bool> ConnectProtocolOnNodeAsync(string id, int protocol, CancellationToken cancel)
        {
            if (protocol != 0) throw new InvalidOperationException("지원하지 않는 연결 요청입니다.");
            connectionHeader.Text = ConnectionServerName(id) + " 연결중";
            lastConnectionFailure = ConnectionServerName(id) + " 연결 실패";
            directoryAttempt = RequireDirectoryNode(id, protocol);
            try
            {
                return protocol == 1
                    ? await ConnectSstpNodeAsync(id, cancel)
                    : await ConnectTcpNodeAsync(id, cancel);
            }
            finally
            {
                // directoryAttempt is cleared whether the connection succeeds, throws or is
                // cancelled, so a finished attempt never stays recorded as current.
                directoryAttempt = null;
            }
        }

        static void StyleDeviceButton(Button button, Color background, Color foreground)
        {
            // The border color set below takes effect only with the flat style.
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = background;
            button.ForeColor = foreground;
            button.FlatAppearance.BorderColor = Color.FromArgb(80, 110, 140);
        }
    }
}
