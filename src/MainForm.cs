/*
 * Part of the main window: it builds two layouts, handles sign-in and sign-out, keeps a
 * per-machine device id and pages through the notice feed. The skinned layout stretches a resource
 * image over each page and lays transparent hit labels on it, placing them with R. The compact
 * layout draws ordinary controls through UiLabel and UiButton. LoginAsync posts the credentials on
 * a thread-pool thread and, on success, copies the session fields and switches to the VPN page.
 * LogoutAsync undoes those fields only after the tunnel is torn down, and the two shared busy
 * flags keep the two operations from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;
using System.Web.Script.Serialization;

namespace EllaVan
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Factor that R applies to every skin coordinate to turn a position on the background
        /// image into client pixels.
        /// </summary>
        private const float SkinScale = .45074052f;
        /// <summary>
        /// Index last passed to ShowCompactPage. The notice code treats 2 as the notice list and 6
        /// as a single notice.
        /// </summary>
        private int compactPage;
        /// <summary>
        /// Number of notices already fetched. It is sent as the start position of the next "more"
        /// request and goes back to zero on a reset.
        /// </summary>
        private int noticeOffset;
        /// <summary>
        /// noticesLoading guards against overlapping fetches, noticesLoaded is set after the first
        /// attempt ends either way, and noticesMore decides whether the list shows its "more"
        /// button.
        /// </summary>
        private bool noticesLoading, noticesLoaded, noticesMore;
        private NoticeFeed.Item selectedNotice;
        private Panel compactBody, compactHome, compactInfo;
        private LinkLabel homeSupportLink;
        private Label memberCaption, compactTimer, profileText, exitCaption, compactAction;
        private Button serverPicker, compactSstp, compactTcp, compactPower;
        private System.Windows.Forms.Timer compactTick, compactAnimation;
        private System.Threading.CancellationToken connectionWaitToken;
        private string connectionWaitStage, connectionWaitText;
        private long connectionWaitDeadline;
        private DateTime? compactConnectedAt;
        private int profileEpoch, fullPageHeight;
        /// <summary>
        /// Used by DragWindow to let a borderless window be moved by its top strip.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
        /// <summary>
        /// Service Control Manager imports. The access rights and error codes below are meant to be
        /// used with them.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string machine, string database, uint access);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr manager, string name, uint access);
        [DllImport("advapi32.dll")]
        private static extern bool CloseServiceHandle(IntPtr handle);
        private const uint SC_MANAGER_CONNECT = 0x0001;
        private const uint SERVICE_QUERY_STATUS = 0x0004;
        private const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
        private const int ERROR_SERVICE_MARKED_FOR_DELETE = 1072;

        private const string ApiBase = "https://api.vpnservice.example/";

        private TextBox username;
        private TextBox password;
        private CheckBox remember;
        private Panel loginPage;
        private Panel vpnPage;
        private Button connectButton;
        private Label connectionState;
        private Label connectionHeader;
        private ComboBox serverList;
        private Label pingValue;
        private Label downloadValue, uploadValue;
        private DateTime lastSpeedTime;
        private System.Windows.Forms.Timer speedTimer;
        private bool loadingServers;
        private bool serverListPreparing;
        private string selectedServerId;
        private bool connected;
        private string vpnConfig;
        private string loggedInId;
        private string loggedInSecret;
        private readonly string isolatedLoginDirectory;
        private readonly Action<CancellationToken> isolatedUdpAttempt;
        private bool loginOperationBusy, logoutOperationBusy, exitRequested;
        private int purchaseTerm;
        private bool expiryNoticePending;
        private bool subscriptionProfileReady;
        private bool subscriptionExpired;
        private CancellationTokenSource connectionCancel;
        private CancellationToken attemptToken;
        private bool connectingNow;
        private bool capacityAlternativeAllowed;
        private long initialSelectionDeadline;
        private volatile bool connectionCleanupBlocked;
        private string lastConnectionFailure;
        private long registrationId;
        private Button compactLoginButton;
        private int selectedProtocol;
        private Label protocolLabel;
        private ContextMenuStrip protocolMenu;
        private volatile bool sstpOwned, tcpOwned;
        private bool tcpFallbackEnabled;
        private volatile bool closingVpn;
        private System.Windows.Forms.Timer deviceSessionTimer;
        private bool sessionCheckBusy;
        private bool sessionRevoked;
        private string manualServerId;
        private string retirementPreferredServer;
        private CancellationTokenSource directoryCancel;
        private DirectoryState.Node directoryAttempt;
        private Dictionary<string, object> centralTicket;
        private long centralTicketRegistration;
        private System.Windows.Forms.Timer healthTimer;
        private const int DnsHealthIntervalMs = 15000;
        private bool healthArmed, healthBusy, physicalCheckBusy;
        private long? firstMissingLink, physicalLossAt;
        private long physicalLossRegistration;
        private int healthEpoch;
        private long healthLastProbe;
        private CancellationTokenSource recoveryCancel;
        private System.Threading.Tasks.TaskCompletionSource<bool> recoveryFinished;
        private Form compactErrorForm;
        /// <summary>
        /// Lock for deviceId, because DeviceId is called both from the UI thread and from inside
        /// Task.Run.
        /// </summary>
        private readonly object deviceIdGate = new object();
        private string deviceId;

        /// <summary>
        /// The isolated directory when one is set, otherwise the per-user WELTALIO folder that
        /// DirectoryCache also uses.
        /// </summary>
        private string LoginDirectory
        {
            get { return isolatedLoginDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WELTALIO"); }
        }

        private string SavedLoginPath { get { return Path.Combine(LoginDirectory, "login.dat"); } }

        /// <summary>
        /// "pc-" plus a Guid, created once and kept in the login directory, so every call and
        /// every start sends the same id. Calls come from the UI and from thread-pool threads.
        /// </summary>
        private string DeviceId()
        {
            // The lock makes concurrent first calls read or create the file only once, and every
            // caller gets the same string.
            lock (deviceIdGate)
            {
                if (deviceId != null) return deviceId;
                string path = Path.Combine(LoginDirectory, "device-id");
                // A missing file and a file with an out-of-range length are handled the same way:
                // a new id replaces them.
                string value = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
                // A fresh id is "pc-" plus 32 hex digits, which is 35 characters and passes this
                // 16 to 128 check on the next start.
                if (value.Length < 16 || value.Length > 128)
                {
                    value = "pc-" + Guid.NewGuid().ToString("N");
                    Directory.CreateDirectory(LoginDirectory);
                    File.WriteAllText(path, value);
                }
                return deviceId = value;
            }
        }

        /// <summary>
        /// Fills the login fields only when the store returns both values. Otherwise the fields
        /// keep whatever they already hold.
        /// </summary>
        private void LoadSavedLogin()
        {
            string account, secret;
            // A failed load leaves the remember box as the skin built it.
            if (!SavedLoginStore.TryLoad(SavedLoginPath, out account, out secret)) return;
            username.Text = account;
            password.Text = secret;
            remember.Checked = true;
        }

        /// <summary>
        /// Re-enables the compact login button, since a finished logout routes back through here.
        /// </summary>
        private void ShowLogin()
        {
            vpnPage.Visible = false;
            loginPage.Visible = true;
            loginPage.BringToFront();
            compactLoginButton.Enabled = true;
        }

        /// <summary>
        /// The button passed in is disabled for the whole attempt and re-enabled in finally,
        /// whatever the outcome. Each failure path, including network errors thrown inside
        /// Task.Run, ends in the single catch below with one generic message.
        /// </summary>
        private async Task LoginAsync(Button button)
        {
            // Login and logout share these two flags, so a click during either operation is
            // ignored rather than queued.
            if (loginOperationBusy || logoutOperationBusy) return;
            string account = username.Text.Trim();
            string secret = password.Text;
            // Nothing is sent without both values.
            if (account.Length == 0 || secret.Length == 0)
            {
                MessageBox.Show(this, "아이디와 비밀번호를 입력해 주세요.", "로그인");
                return;
            }
            loginOperationBusy = true;
            button.Enabled = false;
            try
            {
                // Stays 0 if no response is read. In that case an exception has already been
                // thrown and neither status branch below is reached.
                int status = 0;
                string body = null;
                await Task.Run(() =>
                {
                    var request = (HttpWebRequest)WebRequest.Create(ApiBase + "login");
                    request.Method = "POST";
                    request.ContentType = "application/json; charset=utf-8";
                    // Both the connect wait and each stream read or write are capped at 12
                    // seconds.
                    request.Timeout = 12000;
                    request.ReadWriteTimeout = 12000;
                    // Any 3xx reply is kept as a status instead of being followed, and it lands on
                    // the "status != 200" throw.
                    request.AllowAutoRedirect = false;
                    // DeviceId is called here on the pool thread, which is why it takes a lock.
                    byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { username = account, password = secret, deviceId = DeviceId() }));
                    // The request bytes hold the password and are zeroed on every path.
                    try
                    {
                        using (Stream stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
                        HttpWebResponse response;
                        // Refusals (401, 409) arrive as a WebException that carries the response.
                        try { response = (HttpWebResponse)request.GetResponse(); }
                        catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
                        using (response)
                        using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                        {
                            status = (int)response.StatusCode;
                            body = reader.ReadToEnd();
                        }
                    }
                    finally { Array.Clear(data, 0, data.Length); }
                });
                var json = new JavaScriptSerializer();
                if (status == 401)
                {
                    MessageBox.Show(this, "아이디 또는 비밀번호가 올바르지 않습니다.", "로그인");
                    return;
                }
                // A 409 counts only when it names the device limit and lists devices. Any other
                // 409 body is treated as malformed and ends in the generic failure message.
                if (status == 409)
                {
                    var conflict = json.Deserialize<Dictionary<string, object>>(body);
                    object code, devices;
                    if (conflict == null || !conflict.TryGetValue("code", out code) || (code as string) != "DEVICE_LIMIT" || !conflict.TryGetValue("devices", out devices))
                        throw new InvalidDataException("Login conflict invalid");
                    // Signing in is handed over completely to the device-selection flow, so
                    // nothing below runs in this case.
                    await SelectDeviceToLogoutAsync(account, secret, devices);
                    return;
                }
                if (status != 200) throw new InvalidOperationException("Login failed");
                LoginResponse login = json.Deserialize<LoginResponse>(body);
                // A missing or non-positive registration id is rejected before any session field
                // is changed, so a bad body leaves the previous state intact.
                if (login == null || login.registrationId <= 0) throw new InvalidDataException("Login response invalid");
                tcpFallbackEnabled = login.tcpFallbackEnabled;
                // A null list from the server becomes an empty array, so later code can enumerate
                // it without a null check.
                tcpServers = login.tcpServers ?? Array.Empty<string>();
                selectedServerId = login.selectedServerId;
                vpnConfig = login.vpnConfig;
                registrationId = login.registrationId;
                loggedInId = account;
                // The plain password is kept in memory for the length of the session and is
                // cleared by LogoutAsync.
                loggedInSecret = secret;
                sessionRevoked = false;
                // Only a checked box keeps the login. A failed save leaves the sign-in as it is.
                try
                {
                    if (remember.Checked) SavedLoginStore.Save(SavedLoginPath, account, secret);
                    else File.Delete(SavedLoginPath);
                }
                catch { }
                // The old profile is cleared before the refresh starts, so the previous account's
                // details are never shown for the new one.
                ClearCompactProfile();
                expiryNoticePending = true;
                loginPage.Visible = false;
                vpnPage.Visible = true;
                ShowCompactPage(0);
                StartDirectoryUi();
                // Not awaited: the profile loads in the background while the dashboard is already
                // visible.
                _ = RefreshCompactProfileAsync();
            }
            catch
            {
                MessageBox.Show(this, "로그인하지 못했습니다. 잠시 후 다시 시도해 주세요.", "로그인");
            }
            finally
            {
                loginOperationBusy = false;
                button.Enabled = true;
            }
        }

        /// <summary>
        /// The same steps as the revocation branch of CheckDeviceSessionAsync. A failed tunnel
        /// cleanup keeps the account signed in.
        /// </summary>
        private async Task LogoutAsync(Button button)
        {
            if (loginOperationBusy || logoutOperationBusy) return;
            logoutOperationBusy = true;
            button.Enabled = false;
            try
            {
                // Health checks, any connect attempt and any recovery are stopped first, so none
                // of them can start a new tunnel while it is being torn down.
                StopLiveHealth(true);
                connectionCancel?.Cancel();
                recoveryCancel?.Cancel();
                var pendingRecovery = recoveryFinished;
                // The disconnect starts only after a pending recovery reports that it is done.
                // ConfigureAwait(true) resumes on the UI thread, which the control updates below
                // need.
                if (pendingRecovery != null) await pendingRecovery.Task.ConfigureAwait(true);
                try { await Task.Run(DisconnectVpn); }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "VPN 연결을 정리하지 못해 로그아웃하지 않았습니다.\n" + ex.Message, "WELTALIO");
                    // The early return leaves every session field and the VPN page as they were,
                    // so the user is still signed in and can try again.
                    return;
                }
                StopDirectoryUi();
                tcpEndHistory.Clear();
                registrationId = 0;
                connected = false;
                vpnConfig = null;
                loggedInId = null;
                // Dropping the stored credentials here also means the password field is blanked
                // below, while the user name stays for the next sign-in.
                loggedInSecret = null;
                manualServerId = null;
                ClearCompactProfile();
                connectButton.Enabled = true;
                connectButton.Text = "연결하기";
                password.Text = "";
                ShowLogin();
            }
            finally
            {
                logoutOperationBusy = false;
                button.Enabled = true;
            }
        }

        /// <summary>
        /// One modeless notice at a time. A second call brings the open one to the front.
        /// </summary>
        private void ShowCompactConnectionError()
        {
            // A notice opened after the form is gone would have no owner, so the call does
            // nothing.
            if (IsDisposed) return;
            // The open instance is reused instead of stacking several copies when failures repeat.
            if (compactErrorForm != null) { compactErrorForm.Activate(); return; }
            Form notice = new Form { Text = "WELTALIO", ClientSize = new Size(300, 124), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, BackColor = Pale, ForeColor = Ink };
            Label text = new Label { Text = "인터넷 연결을 확인해 주세요.", Bounds = new Rectangle(16, 18, 268, 40), TextAlign = ContentAlignment.MiddleCenter, Font = new Font("맑은 고딕", 11) };
            Button ok = new Button { Text = "확인", Bounds = new Rectangle(100, 72, 100, 34), ForeColor = Ink };
            ok.Click += delegate { notice.Close(); };
            notice.Controls.Add(text);
            notice.Controls.Add(ok);
            notice.AcceptButton = ok;
            // A closed modeless form is disposed, so Disposed covers both a close and Clear.
            notice.Disposed += delegate { if (compactErrorForm == notice) compactErrorForm = null; };
            // The field is set before Show, so a second call during showing already sees the open
            // notice.
            compactErrorForm = notice;
            notice.Show(this);
        }

        /// <summary>
        /// Clips the control to the ellipse of its client rectangle. The old region is disposed
        /// only after the new one is in place, so the control is never left holding a disposed
        /// region.
        /// </summary>
        private static void ApplyEllipse(Control control)
        {
            Region previous = control.Region;
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddEllipse(control.ClientRectangle);
                control.Region = new Region(path);
            }
            if (previous != null) previous.Dispose();
        }

        private void PaintBackground(object sender, PaintEventArgs e)
        {
            e.Graphics.Clear(Navy);
        }

        private void PaintCard(object sender, PaintEventArgs e)
        {
            Control card = (Control)sender;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            float r = 10;
            // One pixel is taken off the width and height so the right and bottom edges of the pen
            // stay inside the control.
            RectangleF rect = new RectangleF(0, 0, card.Width - 1, card.Height - 1);
            using (GraphicsPath path = new GraphicsPath())
            using (Pen border = new Pen(Color.FromArgb(25, 61, 88)))
            {
                // Arcs of radius 10 (a 20 by 20 box) are added clockwise from the top-left corner.
                // CloseFigure draws the straight edges between them.
                path.AddArc(rect.Left, rect.Top, 2 * r, 2 * r, 180, 90); path.AddArc(rect.Right - 2 * r, rect.Top, 2 * r, 2 * r, 270, 90);
                path.AddArc(rect.Right - 2 * r, rect.Bottom - 2 * r, 2 * r, 2 * r, 0, 90); path.AddArc(rect.Left, rect.Bottom - 2 * r, 2 * r, 2 * r, 90, 90);
                path.CloseFigure();
                e.Graphics.DrawPath(border, path);
            }
        }

        private void PaintConnectionOrb(object sender, PaintEventArgs e)
        {
            Control orb = (Control)sender;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The 6 px pen is centred on the ellipse. With a 6 px inset and 13 px taken off each
            // size, a 100 px orb gets an ellipse from 6 to 93, so the stroke spans about 3 to 96
            // and is not clipped.
            using (Pen ring = new Pen(Cyan, 6)) e.Graphics.DrawEllipse(ring, 6, 6, orb.Width - 13, orb.Height - 13);
        }

        private void ApplySkin()
        {
            SuspendLayout();
            // The old limits are cleared first so the new client size is not clamped by them. The
            // limits are then fixed to the resulting size, so the window cannot be resized.
            MinimumSize = Size.Empty;
            MaximumSize = Size.Empty;

            FormBorderStyle = FormBorderStyle.None;
            ClientSize = new Size(700, 457);
            MinimumSize = Size;
            MaximumSize = Size;
            AutoScaleMode = AutoScaleMode.None;

            // Paint handlers and children are removed before rebuilding, so calling this again
            // does not stack a second set of controls or handlers.
            loginPage.Paint -= PaintBackground;
            vpnPage.Paint -= PaintBackground;
            loginPage.Controls.Clear();
            vpnPage.Controls.Clear();
            BuildSkinnedLogin();
            BuildSkinnedDashboard();
            // Typography is applied after both pages are built so it reaches their new controls.
            ApplySharpTypography();
            ResumeLayout(true);
        }

        /// <summary>
        /// The resource name is the full manifest name. A missing one throws instead of returning
        /// null.
        /// </summary>
        private Image SkinImage(string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (stream == null) throw new InvalidOperationException("화면 리소스를 찾을 수 없습니다: " + name);
                // The image is copied into a new Bitmap because Image.FromStream needs its stream
                // for as long as the image lives, and the stream is closed here.
                using (Image source = Image.FromStream(stream)) return new Bitmap(source);
            }
        }

        private void PrepareSkinPanel(Panel page, string resource)
        {
            // The image is stretched to fill the panel, which is why every overlay position goes
            // through R.
            page.Dock = DockStyle.Fill;
            page.BackgroundImage = SkinImage(resource);
            page.BackgroundImageLayout = ImageLayout.Stretch;
            page.MouseDown += DragWindow;
            // Minimise and close hit areas sit at the top right of the image. For example R turns
            // 1355 into about 610 px from the left, with a 35 by 23 area.
            AddHit(page, 1355, 0, 78, 52, delegate { WindowState = FormWindowState.Minimized; });
            AddHit(page, 1475, 0, 78, 52, Close);
        }

        /// <summary>
        /// Each value is multiplied by SkinScale and truncated. A width or height that truncates to
        /// 0 becomes 1. For example R(0, 0, 1, 54) gives a 1 by 24 rectangle.
        /// </summary>
        private Rectangle R(int x, int y, int width, int height)
        {
            return new Rectangle((int)(x * SkinScale), (int)(y * SkinScale), Math.Max(1, (int)(width * SkinScale)), Math.Max(1, (int)(height * SkinScale)));
        }

        private Control AddHit(Control parent, int x, int y, int width, int height, Action action)
        {
            // A transparent label is used as the clickable area. BringToFront puts it above
            // everything added earlier, so hits added later win where they overlap.
            Label hit = new Label { Bounds = R(x, y, width, height), BackColor = Color.Transparent, Cursor = Cursors.Hand };
            hit.Click += delegate { action(); };
            parent.Controls.Add(hit);
            hit.BringToFront();
            return hit;
        }

        private void BuildSkinnedLogin()
        {
            PrepareSkinPanel(loginPage, "EllaVan.login-reference.png");
            username = SkinTextBox(false, R(787, 361, 625, 53));
            password = SkinTextBox(true, R(787, 517, 565, 53));
            // The box is shown as a borderless transparent button, so only the skin image shows
            // where it is. It starts checked, so a new sign-in is remembered unless the user
            // unticks it.
            remember = new CheckBox
            {
                Bounds = R(770, 604, 48, 40),
                Appearance = Appearance.Button,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                Text = "",
                Checked = true,
                Cursor = Cursors.Hand
            };
            remember.FlatAppearance.BorderSize = 0;
            remember.FlatAppearance.CheckedBackColor = Color.Transparent;
            loginPage.Controls.Add(username);
            loginPage.Controls.Add(password);
            loginPage.Controls.Add(remember);

            // A hidden 1 by 1 button. It exists only as the control LoginAsync disables while an
            // attempt runs, and both Enter and the login hit area share it.
            Button login = new Button { Visible = false, Size = new Size(1, 1), Text = "로그인" };
            password.KeyDown += async delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Return) return;
                // Stops the Enter key from reaching the text box after the login has started.
                e.SuppressKeyPress = true;
                await LoginAsync(login);
            };
            loginPage.Controls.Add(login);
            AddHit(loginPage, 770, 668, 660, 79, async delegate { await LoginAsync(login); });
            AddHit(loginPage, 770, 762, 660, 76, OpenWebSignup);
            // This hit area toggles the password field between masked and plain text.
            AddHit(loginPage, 1350, 515, 70, 58, delegate { password.UseSystemPasswordChar = !password.UseSystemPasswordChar; });
            // The inputs are raised again because the hit areas added after them would otherwise
            // cover them.
            username.BringToFront();
            password.BringToFront();
            remember.BringToFront();
        }

        private TextBox SkinTextBox(bool secret, Rectangle bounds)
        {
            return new TextBox
            {
                Bounds = bounds,
                BackColor = Color.FromArgb(8, 27, 49),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 10.0f),
                UseSystemPasswordChar = secret
            };
        }

        private void BuildSkinnedDashboard()
        {
            PrepareSkinPanel(vpnPage, "EllaVan.dashboard-reference.png");
            connectionState = SkinOverlayLabel(R(450, 395, 260, 78), "");
            connectionHeader = SkinOverlayLabel(R(474, 112, 470, 60), "");
            vpnPage.Controls.Add(connectionState);
            vpnPage.Controls.Add(connectionHeader);
            // Hidden. PickServer reads its Enabled state as a "connect available" flag, and the
            // logout hit area passes it to LogoutAsync as the button to disable.
            connectButton = new Button { Visible = false, Size = new Size(1, 1), Text = "연결하기" };
            vpnPage.Controls.Add(connectButton);
            // Hidden list that starts with one placeholder string. PickServer's "as ServerItem"
            // test skips it, so a click before the servers load finds nothing.
            serverList = new ComboBox { Visible = false, DropDownStyle = ComboBoxStyle.DropDownList };
            serverList.Items.Add("서버 목록 확인 중");
            serverList.SelectedIndex = 0;
            vpnPage.Controls.Add(serverList);

            AddHit(vpnPage, 895, 351, 615, 132, async delegate { await AutoConnectFastestAsync(); });
            AddHit(vpnPage, 895, 503, 615, 92, async delegate { await PickServer(0); });
            AddHit(vpnPage, 895, 608, 615, 92, async delegate { await PickServer(1); });
            AddHit(vpnPage, 6, 292, 270, 66, delegate { });
            AddHit(vpnPage, 6, 368, 270, 72, delegate { MessageBox.Show("서울 서버 #01과 #02 중 원하는 서버를 선택하세요.", "서버 선택"); });
            AddHit(vpnPage, 6, 447, 270, 72, delegate { MessageBox.Show(loggedInId + " 계정\n등록된 기기에서 안전하게 연결됩니다.", "내 프로필"); });
            AddHit(vpnPage, 6, 525, 270, 72, ShowProtocolSelection);
            AddHit(vpnPage, 6, 636, 270, 90, async delegate { await LogoutAsync(connectButton); });
            AddHit(vpnPage, 390, 300, 385, 290, async delegate { await ToggleVpnAsync(vpnPage); });
            pingValue = SkinValue(R(382, 866, 135, 52));
            downloadValue = SkinValue(R(788, 866, 190, 52));
            uploadValue = SkinValue(R(1210, 866, 175, 52));
            vpnPage.Controls.Add(pingValue);
            vpnPage.Controls.Add(downloadValue);
            vpnPage.Controls.Add(uploadValue);

            // Built and wired but then hidden. The same selection is also reachable through the
            // side-menu hit area.
            protocolLabel = new Label
            {
                Bounds = R(895, 730, 615, 60),
                Text = "연결 방식: " + ProtocolCaption,
                BackColor = Color.FromArgb(5, 19, 37),
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 10.0f),
                Cursor = Cursors.Hand
            };
            protocolLabel.Click += delegate { ShowProtocolSelection(); };
            vpnPage.Controls.Add(protocolLabel);
            protocolLabel.Visible = false;
        }

        private Label SkinOverlayLabel(Rectangle bounds, string text)
        {
            return new Label
            {
                Bounds = bounds,
                Text = text,
                BackColor = Color.Transparent,
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 12.0f, FontStyle.Bold)
            };
        }

        private Label SkinValue(Rectangle bounds)
        {
            return new Label
            {
                Bounds = bounds,
                BackColor = Color.FromArgb(5, 19, 37),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 14.0f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "--"
            };
        }

        private async System.Threading.Tasks.Task PickServer(int index)
        {
            // Clicks are ignored while servers are loading or while the connect button is
            // disabled.
            if (!connectButton.Enabled || loadingServers) return;
            // Index 0 maps to seoul-01 and any other value to seoul-02.
            string id = index == 0 ? "seoul-01" : "seoul-02";
            int found = -1;
            for (int i = 0; i < serverList.Items.Count; i++)
            {
                ServerItem item = serverList.Items[i] as ServerItem;
                if (item != null && item.id == id) { found = i; break; }
            }
            if (found < 0) { MessageBox.Show("선택한 서버를 사용할 수 없습니다.", "서버"); return; }
            // Setting SelectedIndex first means SelectServerAsync sees the chosen item as the
            // current selection.
            serverList.SelectedIndex = found;
            await SelectServerAsync();
        }

        private void DragWindow(object sender, MouseEventArgs e)
        {
            // Only a left press within the top R(…,54) strip, 24 px, starts a drag. Presses lower
            // on the page pass through.
            if (e.Button != MouseButtons.Left || e.Y > R(0, 0, 1, 54).Height) return;
            ReleaseCapture();
            // ReleaseCapture followed by WM_NCLBUTTONDOWN with HTCAPTION makes Windows treat the
            // press as a press on a title bar, so the system drags the window.
            SendMessage(Handle, 0xA1, 0x2, 0);
        }


        /// <summary>
        /// With reset true it fetches from offset 0 and replaces the list. Otherwise it appends
        /// from noticeOffset. The list page is redrawn before the fetch (to show the loading state)
        /// and after it, but only when page 2 is on screen.
        /// </summary>
        private async System.Threading.Tasks.Task LoadCompactNoticesAsync(bool reset)
        {
            // One fetch at a time. A second refresh or "more" click during a load is dropped.
            if (noticesLoading || IsDisposed || Disposing) return;
            noticesLoading = true;
            noticesError = "";
            if (compactPage == 2) ShowCompactPage(2);
            try
            {
                NoticeFeed.Page result = await System.Threading.Tasks.Task.Run(delegate { return NoticeFeed.Fetch(reset ? 0 : noticeOffset); });
                // An early return here still runs the finally block, so the busy flag is always
                // cleared.
                if (IsDisposed || Disposing) return;
                if (reset) { notices.Clear(); noticeOffset = 0; }
                // The offset grows by the number of items received, including duplicates that are
                // not added. Starting at 20 with 10 items gives 30.
                noticeOffset += result.Items.Count;
                foreach (NoticeFeed.Item item in result.Items)
                    if (!notices.Any(delegate(NoticeFeed.Item n){ return n.Id == item.Id; })) notices.Add(item);
                // Paging stops on an empty page even if the feed reports more, and stops at 1000
                // fetched items.
                noticesMore = result.HasMore && result.Items.Count > 0 && noticeOffset < 1000;
            }
            catch (Exception)
            {
                if (IsDisposed || Disposing) return;
                noticesError = "공지를 불러오지 못했습니다. 새로고침해 주세요.";
            }
            finally { noticesLoading = false; noticesLoaded = true; }
            if (!IsDisposed && !Disposing && compactPage == 2) ShowCompactPage(2);
        }

        private void BuildCompactNotices()
        {
            UiLabel(compactInfo, "공지사항", 24, 16, 220, 36, 18, true);
            UiButton(compactInfo, "새로고침", 268, 18, 88, 34, delegate { LoadCompactNoticesAsync(true); }, false).Enabled = !noticesLoading;
            int y = 66;
            // Status text, by priority: loading, then the last error, then an empty-list message.
            // When there is none, no status line is added.
            string status = noticesLoading ? "공지사항을 불러오는 중..." : noticesError.Length > 0 ? noticesError : notices.Count == 0 ? "등록된 공지사항이 없습니다." : "";
            if (status.Length > 0)
            {
                UiLabel(compactInfo, status, 24, y, 332, 44, 9).ForeColor = Gray;
                y += 52;
            }
            foreach (NoticeFeed.Item item in notices)
            {
                // Rows are 126 px high and 138 px apart, so there is a 12 px gap. With a status
                // line, two rows start at 118 and 256, and "more" sits at 394.
                Panel row = new Panel { Bounds = new Rectangle(24, y, 332, 126), BackColor = Pale };
                compactInfo.Controls.Add(row);
                Label title = UiLabel(row, item.Title, 12, 5, 308, 32, 11, true);
                UiLabel(row, item.Date, 12, 37, 308, 22, 8).ForeColor = Gray;
                Label body = UiLabel(row, item.Content.Replace("\r", "").Replace("\n", " "), 12, 62, 308, 49, 9);
                body.ForeColor = Gray; body.TextAlign = ContentAlignment.TopLeft;
                // Captures this loop's item, so each row opens its own notice on page 6.
                Action open = delegate { selectedNotice = item; ShowCompactPage(6); };
                foreach (Control control in row.Controls)
                {
                    control.Cursor = Cursors.Hand;
                    control.Click += delegate { open(); };
                }
                // The title label is replaced by a flat button with the same text and action in
                // the same spot. The date and body labels keep the click handlers added above.
                title.Dispose();
                Button openButton = UiButton(row, item.Title, 8, 3, 316, 34, open); openButton.TextAlign = ContentAlignment.MiddleLeft; openButton.FlatAppearance.BorderSize = 0;
                y += 138;
            }
            if (noticesMore)
                UiButton(compactInfo, "더 보기", 24, y, 332, 38, delegate { LoadCompactNoticesAsync(false); }, false).Enabled = !noticesLoading;
        }

        private void BuildCompactNoticeDetail()
        {
            UiButton(compactInfo, "‹ 공지사항", 24, 12, 332, 36, delegate { ShowCompactPage(2); }, false);
            // The back button is always added, so the page can be left even when no notice is
            // selected.
            if (selectedNotice == null) return;
            Label title = UiLabel(compactInfo, selectedNotice.Title, 24, 64, 332, 60, 14, true);
            // A MaximumSize height of 0 means no height limit. The title wraps at 332 px and
            // grows, and the date and body below are placed from its Bottom.
            title.AutoSize = true; title.MaximumSize = new Size(332, 0); title.AutoEllipsis = false; title.TextAlign = ContentAlignment.TopLeft;
            Label date = UiLabel(compactInfo, selectedNotice.Date, 24, title.Bottom + 10, 332, 24, 9); date.ForeColor = Gray;
            // Line breaks are first folded to LF and then expanded to CRLF, so LF-only and CRLF
            // content both show as separate lines in the multiline box.
            TextBox body = new TextBox { Bounds = new Rectangle(24, date.Bottom + 12, 332, 290), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true, BorderStyle = BorderStyle.None, BackColor = SkinBackground, ForeColor = Ink, Font = new Font("맑은 고딕", 11), Text = selectedNotice.Content.Replace("\r\n", "\n").Replace("\n", "\r\n"), AccessibleName = "공지사항 본문" };
            compactInfo.Controls.Add(body);
        }

        private Label UiLabel(Control parent, string text, int x, int y, int w, int h, float size = 10, bool bold = false)
        {
            // AutoEllipsis trims text that does not fit the fixed bounds instead of wrapping it.
            Label label = new Label { Text = text, Bounds = new Rectangle(x, y, w, h), ForeColor = Ink, BackColor = Color.Transparent, Font = new Font("맑은 고딕", size, bold ? FontStyle.Bold : FontStyle.Regular), AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
            parent.Controls.Add(label); return label;
        }

        private Button UiButton(Control parent, string text, int x, int y, int w, int h, Action click, bool primary = false)
        {
            // NativePainting is turned on only for buttons exactly 58 px high. Primary buttons are
            // filled with Blue, and the others use Pale with a 1 px border.
            RoundedUiButton button = new RoundedUiButton { NativePainting = h == 58, Text = text, Bounds = new Rectangle(x, y, w, h), FlatStyle = FlatStyle.Flat, BackColor = primary ? Blue : Pale, ForeColor = primary ? SkinBackground : Ink, Font = new Font("맑은 고딕", 10, FontStyle.Bold), Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
            button.FlatAppearance.BorderColor = SkinLine; button.FlatAppearance.BorderSize = primary ? 0 : 1;
            button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(8, 122, 171) : Pale;
            button.Click += delegate { click(); }; parent.Controls.Add(button); return button;
        }

        private void BuildCompactSkin()
        {
            SuspendLayout();
            Text = "WELTALIO";
            BackColor = SkinBackground;
            ForeColor = Ink;
            MinimumSize = Size.Empty;
            MaximumSize = Size.Empty;
            AutoScaleMode = AutoScaleMode.None;
            // The compact window has a fixed size and single border, and it is not maximisable.
            ClientSize = new Size(380, 650);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            loginPage = new Panel { Dock = DockStyle.Fill, BackColor = SkinBackground, AutoScroll = true };
            vpnPage = new Panel { Dock = DockStyle.Fill, BackColor = SkinBackground };
            BuildCompactLogin();
            BuildCompactDashboard();

            // compactTick refreshes the connection wait and state every second. compactAnimation
            // repaints the power button about 30 times a second but only while a connection is in
            // progress, and it is not started here.
            compactTick = new System.Windows.Forms.Timer { Interval = 1000 };
            compactAnimation = new System.Windows.Forms.Timer { Interval = 33 };
            compactAnimation.Tick += delegate { if (connectingNow) compactPower?.Invalidate(); };
            compactTick.Tick += delegate { RefreshConnectionWait(); UpdateCompactState(); };
            compactTick.Start();
            // Both timers are stopped and disposed when the form closes, so no tick reaches a
            // control that has been disposed.
            FormClosed += delegate { compactTick.Stop(); compactTick.Dispose(); compactAnimation.Stop(); compactAnimation.Dispose(); };
            ResumeLayout(true);
        }

        private void CompactBrand(Control parent)
        {
            Panel brand = new Panel { Bounds = new Rectangle(24, 18, 194, 38), BackColor = SkinBackground };
            brand.Paint += delegate(object sender, PaintEventArgs e) {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The drawing is laid out for a 194 by 38 box and scaled to the panel's real size.
                // At the size set above the scale is 1.
                e.Graphics.ScaleTransform(brand.Width / 194.0f, brand.Height / 38.0f);
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                using (Font logoFont = new Font("맑은 고딕", 30.0f, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Pixel))
                using (Font englishFont = new Font("Segoe UI", 12.0f, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Pixel))
                using (SolidBrush blue = new SolidBrush(Blue))
                using (SolidBrush ink = new SolidBrush(Ink))
                using (SolidBrush gray = new SolidBrush(Gray))
                using (StringFormat measure = (StringFormat)StringFormat.GenericTypographic.Clone())
                {
                    float firstWidth = e.Graphics.MeasureString("에프", logoFont, PointF.Empty, measure).Width;
                    float secondWidth = e.Graphics.MeasureString("원", logoFont, PointF.Empty, measure).Width;
                    e.Graphics.DrawString("에프", logoFont, blue, 2.0f, 0.0f, measure);
                    e.Graphics.DrawString("원", logoFont, ink, 2.0f + firstWidth, 0.0f, measure);
                    // The small run is offset 6 px further than the end of the first two runs and
                    // dropped 20 px, onto their lower half.
                    e.Graphics.DrawString("VPN", englishFont, gray, 8.0f + firstWidth + secondWidth, 20.0f, measure);
                }
            };
            parent.Controls.Add(brand);
        }
    }
}
