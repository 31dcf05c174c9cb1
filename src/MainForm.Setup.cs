/*
 * Builds the main window and its two pages, login and VPN dashboard, on the design grid of a
 * 920x600 form, then rescales everything by the screen DPI. The constructor chain ends in the
 * three-argument constructor, which picks storage, builds the controls, loads saved login data,
 * and starts the one-second speed timer and background checks. When a login directory is given,
 * the form runs in an isolated mode: storage moves under that directory and the startup update
 * check is skipped. Two static probes test whether a resolver answers port-53 traffic sent from
 * the tunnel's own address, over UDP and TCP, and share the reply test in IsHealthDnsReply.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace EllaVan
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns true only if a UDP reply with the same two-byte ID and the response bit set
        /// arrives within 2 seconds. Any parse error, bind failure, timeout or socket error lands
        /// in the catch and gives false, so callers never see an exception.
        /// </summary>
        private static bool ProbeBoundDns(string configuration, string resolver)
        {
            try
            {
                Match address = Regex.Match(configuration ?? "", "(?m)^Address\\s*=\\s*([0-9.]+)/");
                if (!address.Success) return false;
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    socket.ReceiveTimeout = 2000; socket.SendTimeout = 2000;
                    socket.Bind(new IPEndPoint(IPAddress.Parse(address.Groups[1].Value), 0));
                    socket.Connect(IPAddress.Parse(resolver), 53);
                    byte[] query = { 0, 0, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0, 7, 101, 120, 97, 109, 112, 108, 101, 3, 99, 111, 109, 0, 0, 1, 0, 1 };
                    // The first two bytes of the fixed query are overwritten with random bytes
                    // from a new Guid, so each probe carries its own ID and a stale reply from an
                    // earlier probe is unlikely to match.
                    byte[] id = Guid.NewGuid().ToByteArray();
                    query[0] = id[0]; query[1] = id[1];
                    socket.Send(query);
                    byte[] response = new byte[512];
                    int length = socket.Receive(response);
                    // The 512-byte buffer caps what is read; a longer datagram makes Receive
                    // throw, which is reported as false.
                    return IsHealthDnsReply(query, response, length);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// TCP variant of the bound probe. It works under one 1500 ms budget for connect, a second
        /// budget shared by all sends, and a third shared by all receives. Only the 14-byte prefix
        /// of the reply is read and checked, not the full answer.
        /// </summary>
        private static bool ProbeBoundTcpDns(string configuration, string resolver)
        {
            try
            {
                Match address = Regex.Match(configuration ?? "", "(?m)^Address\\s*=\\s*([0-9.]+)/");
                if (!address.Success) return false;
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    socket.Bind(new IPEndPoint(IPAddress.Parse(address.Groups[1].Value), 0));
                    socket.SendTimeout = 1500; socket.ReceiveTimeout = 1500;
                    // Connect runs asynchronously so it can be abandoned after 1500 ms. On that
                    // early return the using block disposes the socket, which ends the pending
                    // connect.
                    IAsyncResult pending = socket.BeginConnect(new IPEndPoint(IPAddress.Parse(resolver), 53), null, null);
                    using (WaitHandle wait = pending.AsyncWaitHandle)
                    {
                        if (!wait.WaitOne(1500)) return false;
                    }
                    socket.EndConnect(pending);
                    byte[] query = { 0, 0, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0, 7, 101, 120, 97, 109, 112, 108, 101, 3, 99, 111, 109, 0, 0, 1, 0, 1 };
                    byte[] id = Guid.NewGuid().ToByteArray();
                    query[0] = id[0]; query[1] = id[1];
                    // DNS over TCP puts a two-byte big-endian length before the message. Only the
                    // low byte is written because the query is far below 256 bytes; the high byte
                    // stays zero.
                    byte[] framed = new byte[query.Length + 2];
                    framed[1] = (byte)query.Length;
                    Array.Copy(query, 0, framed, 2, query.Length);
                    int sent = 0;
                    Stopwatch clock = Stopwatch.StartNew();
                    // Send may accept only part of the buffer, so the loop resumes at the sent
                    // offset. Each pass lowers SendTimeout to what is left of the 1500 ms, so the
                    // whole loop cannot exceed the budget. A zero count is treated as failure.
                    while (sent < framed.Length)
                    {
                        int remaining = 1500 - (int)clock.ElapsedMilliseconds;
                        if (remaining <= 0) return false;
                        socket.SendTimeout = remaining;
                        int count = socket.Send(framed, sent, framed.Length - sent, SocketFlags.None);
                        if (count <= 0) return false;
                        sent += count;
                    }
                    // 14 bytes is the 2-byte length prefix plus the 12-byte DNS header, enough to
                    // check the ID and the response flag without reading the rest of the reply.
                    byte[] header = new byte[14];
                    int received = 0;
                    // The clock restarts here, so receiving gets its own full 1500 ms and does not
                    // share the time left over from sending.
                    clock.Restart();
                    while (received < header.Length)
                    {
                        int remaining = 1500 - (int)clock.ElapsedMilliseconds;
                        if (remaining <= 0) return false;
                        socket.ReceiveTimeout = remaining;
                        int count = socket.Receive(header, received, header.Length - received, SocketFlags.None);
                        if (count <= 0) return false;
                        received += count;
                    }
                    // The announced reply length must fall between a bare 12-byte header and 4096
                    // bytes. Bytes 2 and 3 are the echoed ID, shifted by the prefix, and the top
                    // bit of byte 4 marks a response rather than a query.
                    int replyLength = header[0] << 8 | header[1];
                    return replyLength >= 12 && replyLength <= 4096 && header[2] == query[0] && header[3] == query[1] && (header[4] & 128) != 0;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks a received DNS reply against the query that was sent. The length must cover the
        /// 12-byte header and fit inside the buffer, the first two bytes must equal the query's ID,
        /// and the high bit of byte 2 must be set. Null arrays or a query shorter than two bytes
        /// give false rather than an exception.
        /// </summary>
        internal static bool IsHealthDnsReply(byte[] query, byte[] response, int length)
        {
            return query != null && query.Length >= 2 && response != null && length >= 12 && response.Length >= length && response[0] == query[0] && response[1] == query[1] && (response[2] & 128) != 0;
        }

        internal MainForm() : this(null) { }

        internal MainForm(string loginDirectory) : this(loginDirectory, null) { }

        /// <summary>
        /// Holds the member text shown before the server answers; the initial strings are
        /// placeholder wording meaning the data is still being checked.
        /// </summary>
        private string noticesError = "";
        private readonly List<NoticeFeed.Item> notices = new List<NoticeFeed.Item>();
        /// <summary>
        /// Fixed at four slots.
        /// </summary>
        private readonly Button[] compactTabs = new Button[4];
        private string memberSummary = "사용 가능일 확인 중";
        private string memberDetails = "회원 정보 확인 중";
        private float compactScale = 1F;
        private DateTime lastUserActivity = DateTime.UtcNow;
        private readonly DirectoryRefresh directoryRefresh = new DirectoryRefresh();
        private readonly Stopwatch directoryClock = Stopwatch.StartNew();
        private Task directoryPreparation = Task.CompletedTask;
        private readonly LiveHealthPolicy healthPolicy = new LiveHealthPolicy();
        private long healthLastRx = -1;
        private readonly Stopwatch healthAge = Stopwatch.StartNew();
        private readonly Color Navy = Color.FromArgb(2, 7, 19);
        private readonly Color Panel = Color.FromArgb(8, 20, 40);
        private readonly Color Cyan = Color.FromArgb(22, 218, 247);
        private readonly Color Muted = Color.FromArgb(139, 157, 181);
        private long lastReceived = -1;
        private long lastSent = -1;
        /// <summary>
        /// Default storage under the machine-wide application data folder; the constructor
        /// redirects it when an isolated login directory is supplied.
        /// </summary>
        private readonly string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELTALIO");
        private readonly NotifyIcon trayIcon = new NotifyIcon();
        private int purchaseDevices = 1;
        private readonly SstpEngine sstpEngine = new SstpEngine();
        private readonly TcpEngine tcpEngine = new TcpEngine();
        private readonly TcpEndHistory tcpEndHistory = new TcpEndHistory();
        private string[] tcpServers = Array.Empty<string>();
        private readonly object tunnelOperationLock = new object();

        /// <summary>
        /// udpAttempt is only accepted together with a login directory, so a replaced UDP attempt
        /// can never write into the shared machine-wide data folder. Violating this throws before
        /// any window state is built.
        /// </summary>
        internal MainForm(string loginDirectory, Action<CancellationToken> udpAttempt)
        {
            isolatedLoginDirectory = loginDirectory;
            // In isolated mode, tunnel data lives in a "tunnel" subfolder of the login directory
            // instead of the shared folder.
            if (loginDirectory != null) dataDir = Path.Combine(loginDirectory, "tunnel");
            if (udpAttempt != null && loginDirectory == null) throw new ArgumentException("Isolated test storage required");
            isolatedUdpAttempt = udpAttempt;
            Text = "WELTALIO"; ClientSize = new Size(920, 600); MinimumSize = new Size(920, 600); StartPosition = FormStartPosition.CenterScreen;
            // AutoScaleMode.None turns off WinForms autoscaling, because the constructor scales
            // once by hand below. Doing both would enlarge the controls twice.
            BackColor = Navy; ForeColor = Color.White; Font = SystemFonts.MessageBoxFont; AutoScaleMode = AutoScaleMode.None; FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; ShowIcon = true; Icon = Icon.ExtractAssociatedIcon(typeof(MainForm).Assembly.Location);
            // loginPage and vpnPage must already be assigned at this point, since they are added
            // right after the skin is built.
            InitializeNotificationArea(); BuildCompactSkin(); Controls.Add(loginPage); Controls.Add(vpnPage);
            using (Graphics g = CreateGraphics())
            {
                // The factor is DPI over the 96 DPI baseline, for example 144 DPI gives 1.5. Scale
                // then multiplies every child's position and size by it, and compactScale keeps
                // the value for later use.
                float factor = g.DpiX / 96F; compactScale = factor; Scale(new SizeF(factor, factor));
                // Usable height is the working area minus the window frame and caption (Height -
                // ClientSize.Height) minus a 20-pixel margin. With a factor of 1.5 the page asks
                // for 975 pixels but is clamped to this value. The width becomes 570.
                int maximumHeight = Screen.FromControl(this).WorkingArea.Height - (Height - ClientSize.Height) - 20;
                fullPageHeight = Math.Min((int)(650F * factor), maximumHeight);
                ClientSize = new Size((int)(380F * factor), fullPageHeight);
            }
            // Saved login data is loaded before the timers start. The session support is told
            // whether the form is in isolated mode.
            LoadSavedLogin(); StartDeviceSessionSupport(loginDirectory != null);
            // Refreshes the live speed readout once per second on the UI thread. The login page is
            // shown last, after all background work has been started.
            speedTimer = new System.Windows.Forms.Timer { Interval = 1000 }; speedTimer.Tick += (_, __) => RefreshLiveSpeed(); speedTimer.Start(); StartLiveHealth(); StartInternetNotice(); ShowLogin();
            // The update check waits for Shown so that its dialogs have a visible owner window,
            // and it never runs in isolated mode.
            if (loginDirectory == null) Shown += async (_, __) => await CheckUpdateNoticeAsync();
        }

        /// <summary>
        /// Brings an already running window forward. It restores a minimized window first, then
        /// switches TopMost on and off to push it above other windows without leaving it pinned on
        /// top.
        /// </summary>
        internal void ShowExistingWindow()
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Show(); Activate(); TopMost = true; TopMost = false; BringToFront();
        }

        /// <summary>
        /// Scales every descendant of parent by factor, recursively. Sizes never drop below 1 pixel
        /// and fonts never below 7 points; with factor 0.5 an 11-point font would become 5.5 and is
        /// clamped to 7. A new Font is created for every child that has one.
        /// </summary>
        private static void CompactChildren(Control parent, float factor)
        {
            foreach (Control child in parent.Controls)
            {
                child.Location = new Point((int)(child.Left * factor), (int)(child.Top * factor));
                child.Size = new Size(Math.Max(1, (int)(child.Width * factor)), Math.Max(1, (int)(child.Height * factor)));
                if (child.Font != null) child.Font = new Font(child.Font.FontFamily, Math.Max(7F, child.Font.Size * factor), child.Font.Style);
                if (child.HasChildren) CompactChildren(child, factor);
            }
        }

        private Label MakeLabel(string text, float size, Color color, FontStyle style = FontStyle.Regular)
        {
            return new Label { Text = text, Font = new Font("Segoe UI", size, style), ForeColor = color, BackColor = Color.Transparent, AutoSize = true };
        }
        /// <summary>
        /// Primary buttons use a cyan fill with navy text, and secondary ones a dark fill with cyan
        /// text. ModernButton also receives the Primary flag.
        /// </summary>
        private Button MakeButton(string text, int width, int height, bool primary)
        {
            return new ModernButton { Text = text, Width = width, Height = height, FlatStyle = FlatStyle.Flat, BackColor = primary ? Cyan : Color.FromArgb(9, 25, 48), ForeColor = primary ? Navy : Cyan, Font = new Font("Segoe UI", 11.0F, FontStyle.Bold), Cursor = Cursors.Hand, Primary = primary };
        }

        private TextBox MakeInput(bool secret)
        {
            return new TextBox { Width = 354, Height = 40, Font = new Font("Segoe UI", 11F), BackColor = Color.FromArgb(9, 25, 48), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, UseSystemPasswordChar = secret };
        }

        /// <summary>
        /// Lays out the login page on the unscaled 920x600 grid: a brand column left of the 1-pixel
        /// divider at x=380 and a login card on the right. Login can be started by the button or by
        /// Enter in the password box, and both paths pass the same button to LoginAsync.
        /// </summary>
        private void BuildLoginPage()
        {
            loginPage = new Panel { Dock = DockStyle.Fill, BackColor = Navy }; loginPage.Paint += PaintBackground;
            Panel brand = new Panel { Location = new Point(380, 0), Size = new Size(1, 600), BackColor = Color.FromArgb(25, 61, 88) };
            Label f1 = MakeLabel("F1", 48F, Cyan, FontStyle.Bold | FontStyle.Italic); f1.Location = new Point(132, 76);
            Label brandName = MakeLabel("WELTALIO", 26F, Color.White, FontStyle.Bold); brandName.Location = new Point(124, 142);
            Label promise = MakeLabel("더 안전한 인터넷, 더 넓은 세상", 10F, Muted, FontStyle.Regular); promise.Location = new Point(98, 184);
            Panel shieldPanel = new Panel { Location = new Point(105, 224), Size = new Size(170, 170), BackColor = Color.Transparent };
            shieldPanel.Paint += (_, e) => PaintShield(e.Graphics, shieldPanel.ClientRectangle);
            Label tagline = MakeLabel("안전한 인터넷을 시작하세요", 18F, Color.White, FontStyle.Bold); tagline.Location = new Point(54, 418);
            Label subline = MakeLabel("계정에 로그인하고 빠르게 연결하세요.", 10F, Muted, FontStyle.Regular); subline.Location = new Point(72, 456);
            Label status = MakeLabel("●  한국 서버 정상 운영 중", 9F, Color.FromArgb(78, 213, 151), FontStyle.Bold); status.Location = new Point(99, 520);
            Panel card = new Panel { Location = new Point(455, 55), Size = new Size(405, 490), BackColor = Color.FromArgb(7, 19, 38) }; card.Paint += PaintCard;
            Label cardTitle = MakeLabel("WELTALIO", 26F, Color.White, FontStyle.Bold); cardTitle.Location = new Point(148, 35);
            Label cardSub = MakeLabel("계정에 로그인하고 빠르게 연결하세요.", 10F, Muted, FontStyle.Regular); cardSub.Location = new Point(91, 79);
            Label userLabel = MakeLabel("아이디", 10F, Color.White, FontStyle.Bold); userLabel.Location = new Point(27, 126);
            username = MakeInput(false); username.Width = 350; username.Location = new Point(27, 153);
            Label passLabel = MakeLabel("비밀번호", 10F, Color.White, FontStyle.Bold); passLabel.Location = new Point(27, 213);
            password = MakeInput(true); password.Width = 294; password.Location = new Point(27, 240);
            Button show = MakeButton("보기", 50, 40, false); show.Location = new Point(327, 240); show.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
            // Toggles password masking and flips the caption between show and hide.
            show.Click += (_, __) => { password.UseSystemPasswordChar = !password.UseSystemPasswordChar; show.Text = password.UseSystemPasswordChar ? "보기" : "숨김"; };
            remember = new CheckBox { Text = "아이디 · 비밀번호 저장", AutoSize = true, ForeColor = Color.FromArgb(174, 190, 211), BackColor = Color.Transparent, Font = new Font("Segoe UI", 9F), Location = new Point(27, 298) };
            Button loginButton = MakeButton("로그인", 350, 48, true); loginButton.Location = new Point(27, 337);
            Button signup = MakeButton("회원가입", 350, 44, false); signup.Location = new Point(27, 398);
            Label signupHint = MakeLabel("계정이 없으신가요?  회원가입", 9F, Muted, FontStyle.Regular); signupHint.Location = new Point(124, 457);
            loginButton.Click += async (_, __) => await LoginAsync(loginButton);
            signup.Click += (_, __) => OpenWebSignup();
            // SuppressKeyPress keeps the Enter key from reaching the text box, so it makes no
            // system beep.
            password.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; await LoginAsync(loginButton); } };
            card.Controls.AddRange(new Control[] { cardTitle, cardSub, userLabel, username, passLabel, password, show, remember, loginButton, signup, signupHint });
            loginPage.Controls.AddRange(new Control[] { brand, f1, brandName, promise, shieldPanel, tagline, subline, status, card });
        }

        /// <summary>
        /// Lays out the dashboard: side navigation, a status header, the connection orb, the server
        /// picker and three stat cards. The page starts hidden and stays hidden until the dashboard
        /// is switched in.
        /// </summary>
        private void BuildVpnPage()
        {
            vpnPage = new Panel { Dock = DockStyle.Fill, BackColor = Navy, Visible = false }; vpnPage.Paint += PaintBackground;
            Panel nav = new Panel { Location = new Point(0, 0), Size = new Size(170, 600), BackColor = Color.FromArgb(3, 13, 27) };
            Label brand = MakeLabel("F1", 25F, Cyan, FontStyle.Bold | FontStyle.Italic); brand.Location = new Point(29, 25);
            Label brandName = MakeLabel("WELTALIO", 15F, Color.White, FontStyle.Bold); brandName.Location = new Point(72, 32);
            Button home = SideButton("⌂   홈", 88, true); Button servers = SideButton("◎   서버", 142, false); Button profile = SideButton("○   프로필", 196, false); Button settings = SideButton("⚙   설정", 250, false);
            Button logout = SideButton("↪   로그아웃", 490, false);
            servers.Click += (_, __) => serverList.DroppedDown = true;
            profile.Click += (_, __) => MessageBox.Show(loggedInId + " 계정\n허용된 기기에서 안전하게 연결되어 있습니다.", "내 프로필");
            logout.Click += async (_, __) => await LogoutAsync(logout);
            nav.Controls.AddRange(new Control[] { brand, brandName, home, servers, profile, settings, logout });

            Panel top = new Panel { Location = new Point(190, 24), Size = new Size(705, 100), BackColor = Color.FromArgb(7, 19, 38) }; top.Paint += PaintCard;
            Label check = MakeLabel("✓", 29F, Color.FromArgb(39, 220, 143), FontStyle.Bold); check.Location = new Point(30, 27);
            connectionHeader = MakeLabel("준비중...", 22F, Color.White, FontStyle.Bold); connectionHeader.Location = new Point(82, 20);
            Label safe = MakeLabel("지금, 더 안전하고 자유로운 인터넷을 즐기세요.", 10F, Muted); safe.Location = new Point(84, 59);
            top.Controls.AddRange(new Control[] { check, connectionHeader, safe });

            Panel huge = new Panel { Location = new Point(190, 143), Size = new Size(315, 280), BackColor = Color.FromArgb(7, 19, 38) }; huge.Paint += PaintCard;
            Panel circle = new Panel { Width = 190, Height = 190, Location = new Point(62, 13), BackColor = Color.Transparent, Cursor = Cursors.Hand };
            circle.Paint += PaintConnectionOrb;
            connectionState = MakeLabel("연결 대기", 15F, Color.White, FontStyle.Bold); connectionState.AutoSize = false; connectionState.Size = new Size(150, 38); connectionState.Location = new Point(20, 82); connectionState.TextAlign = ContentAlignment.MiddleCenter;
            // The state label sits on top of the orb and would otherwise swallow clicks, so it
            // forwards to the same toggle. The orb, the label and the connect button all pass the
            // orb to ToggleVpnAsync.
            circle.Controls.Add(connectionState); circle.Click += async (_, __) => await ToggleVpnAsync(circle); connectionState.Click += async (_, __) => await ToggleVpnAsync(circle);
            connectButton = MakeButton("연결 대기", 250, 44, true); connectButton.Location = new Point(32, 216); connectButton.Click += async (_, __) => await ToggleVpnAsync(circle);
            huge.Controls.AddRange(new Control[] { circle, connectButton });

            Panel server = new Panel { Location = new Point(525, 143), Size = new Size(370, 280), BackColor = Color.FromArgb(7, 19, 38) }; server.Paint += PaintCard;
            Label globe = MakeLabel("◎", 22F, Cyan, FontStyle.Bold); globe.Location = new Point(24, 20);
            Label serverTitle = MakeLabel("빠른 서버 자동연결", 12F, Color.White, FontStyle.Bold); serverTitle.Location = new Point(69, 24); serverTitle.Cursor = Cursors.Hand; serverTitle.Click += async (_, __) => await AutoConnectFastestAsync();
            Label serverSub = MakeLabel("응답속도를 측정해 가장 빠른 서버에 연결합니다.", 8F, Muted); serverSub.Location = new Point(25, 61);
            serverList = new ComboBox { Location = new Point(25, 92), Width = 320, Height = 40, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(5, 17, 34), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 11F, FontStyle.Bold) };
            // The placeholder is selected before the handler is attached, so filling the list does
            // not trigger SelectServerAsync at startup.
            serverList.Items.Add("서버 목록 확인 중"); serverList.SelectedIndex = 0; serverList.SelectedIndexChanged += async (_, __) => await SelectServerAsync();
            Button auto = MakeButton("가장 빠른 서버로 연결", 320, 42, false); auto.Location = new Point(25, 150); auto.Click += async (_, __) => await AutoConnectFastestAsync();
            Label encrypted = MakeLabel("한국 서버 · 암호화 연결", 9F, Color.FromArgb(78, 213, 151), FontStyle.Bold); encrypted.Location = new Point(96, 218);
            server.Controls.AddRange(new Control[] { globe, serverTitle, serverSub, serverList, auto, encrypted });

            Label usage = MakeLabel("실시간 VPN 사용량", 10F, Color.White, FontStyle.Bold); usage.Location = new Point(192, 443);
            // Cards are 215 wide at x 190, 425 and 660, leaving 20-pixel gaps. Each call hands
            // back its value label through the out argument so the timer can update the number.
            Panel ping = StatCard("PING", Color.FromArgb(100, 155, 205), 190, out pingValue);
            Panel download = StatCard("DOWNLOAD", Cyan, 425, out downloadValue);
            Panel upload = StatCard("UPLOAD", Color.FromArgb(255, 70, 86), 660, out uploadValue);
            vpnPage.Controls.AddRange(new Control[] { nav, top, huge, server, usage, ping, download, upload });
        }

        private Button SideButton(string text, int top, bool active)
        {
            // FlatAppearance is read-only, so the nested initializer sets BorderSize on the
            // existing object instead of assigning a new one. Active buttons get a lighter fill
            // and cyan text.
            return new Button { Text = text, Location = new Point(8, top), Size = new Size(154, 43), FlatStyle = FlatStyle.Flat, BackColor = active ? Color.FromArgb(8, 35, 61) : Color.FromArgb(3, 13, 27), ForeColor = active ? Cyan : Color.FromArgb(201, 215, 231), Font = new Font("Segoe UI", 10F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(20, 0, 0, 0), Cursor = Cursors.Hand, FlatAppearance = { BorderSize = 0 } };
        }

        private Panel StatCard(string title, Color accent, int left, out Label value)
        {
            Panel panel = new Panel { Location = new Point(left, 470), Size = new Size(215, 100), BackColor = Color.FromArgb(7, 19, 38) }; panel.Paint += PaintCard;
            Label label = MakeLabel(title, 8F, accent, FontStyle.Bold); label.Location = new Point(20, 17);
            // The PING card starts with a waiting message, and the traffic cards start at zero
            // Mbps.
            value = MakeLabel(title == "PING" ? "측정 중" : "0.00 Mbps", 15F, Color.White, FontStyle.Bold); value.Location = new Point(20, 48);
            panel.Controls.AddRange(new Control[] { label, value }); return panel;
        }
        private void PaintShield(Graphics g, Rectangle bounds)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The shield's six points follow the panel width, with the tip at y 154; for the
            // 170-wide panel they run from (85,12) through (144,38) to (26,38). The check mark
            // coordinates below are fixed and do not follow bounds.
            Point[] points = { new Point(bounds.Width / 2, 12), new Point(bounds.Width - 26, 38), new Point(bounds.Width - 34, 112), new Point(bounds.Width / 2, 154), new Point(34, 112), new Point(26, 38) };
            // The wide translucent pen is drawn first, so the 5-pixel border lands on top of it
            // and the wide stroke shows around it as a glow.
            using (Pen glow = new Pen(Color.FromArgb(45, Cyan), 15F)) g.DrawPolygon(glow, points);
            using (Pen border = new Pen(Cyan, 5F)) g.DrawPolygon(border, points);
            using (Pen check = new Pen(Color.FromArgb(39, 220, 143), 9F) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLines(check, new[] { new Point(60, 82), new Point(78, 102), new Point(113, 64) });
        }
        /// <summary>
        /// Creates a borderless 120x88 button at the given left edge and y 0. Active buttons get
        /// cyan text, others muted text.
        /// </summary>
        private Button NavButton(string text, int left, bool active)
        {
            return new Button { Text = text, Location = new Point(left, 0), Size = new Size(120, 88), FlatStyle = FlatStyle.Flat, BackColor = Color.Transparent, ForeColor = active ? Cyan : Muted, Font = new Font("Segoe UI", 9F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand, FlatAppearance = { BorderSize = 0 } };
        }
    }
}
