/*
 * Shows a startup splash window on its own STA thread while checking whether the service API
 * answers, and blocks the constructing thread until a check succeeds or the window closes.
 * StartupNetwork sends an HTTP GET to a fixed API page within a time limit. If that gives no
 * answer, it asks a COM object whether the machine has internet, so that a service outage can be
 * told apart from a missing connection. The splash turns the result into a status line, a spinner
 * and a retry button. Other threads reach the window only by posting work through BeginInvoke, and
 * disposal closes it the same way.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EllaVan {
    internal static class StartupNetwork {
	private static readonly Uri ApiPage = new Uri("https://api.vpnservice.example/");
	/// <summary>
	/// Shared client with no redirects, proxy or cookies, and no built-in timeout, since CheckAsync
	/// races each request against its own delay.
	/// </summary>
	private static readonly HttpClient Client = new HttpClient(new HttpClientHandler {
		AllowAutoRedirect = false,
		UseProxy = false,
		UseCookies = false
	    }) { Timeout = Timeout.InfiniteTimeSpan };

	internal static Task<StartupNetworkResult> CheckAsync(CancellationToken cancel) {
	    // Uses the shared client, the COM probe and a 4 second API limit; the overload takes these
	    // as parameters.
	    return CheckAsync(Client, WindowsHasInternet, cancel, 4000);
	}

	internal static async Task<StartupNetworkResult> CheckAsync(HttpClient client,
	    Func<bool> windowsHasInternet, CancellationToken cancel, int timeoutMilliseconds) {
	    cancel.ThrowIfCancellationRequested();
	    using (var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
		var timeout = Task.Delay(timeoutMilliseconds, lifetime.Token);
		var token = lifetime.Token;
		// Started through Task.Run so the timeout race begins even if the request blocks before
		// its first await.
		var request = Task.Run(() => CheckApiAsync(client, token), token);
		try {
		    // A definite API result is returned at once. A null result (network error or
		    // cancellation) or the timeout falls through to the operating system check, and the
		    // finally cancels whichever task lost the race.
		    if (await Task.WhenAny(request, timeout).ConfigureAwait(false) == request) {
			StartupNetworkResult? result = await request.ConfigureAwait(false);
			cancel.ThrowIfCancellationRequested();
			if (result.HasValue) return result.Value;
		    }
		} finally { lifetime.Cancel(); }
	    }
	    cancel.ThrowIfCancellationRequested();
	    // Any exception from the probe counts as no internet.
	    var os = Task.Run(delegate {
		try { return windowsHasInternet(); }
		catch (Exception) { return false; }
	    });
	    using (var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
		try {
		    // The probe gets 1 second. If it is late or reports false, the result is
		    // CheckInternet; if it reports internet, the service itself is treated as unavailable.
		    var completed = await Task.WhenAny(os, Task.Delay(1000, lifetime.Token)).ConfigureAwait(false);
		    cancel.ThrowIfCancellationRequested();
		    bool internet = completed == os && await os.ConfigureAwait(false);
		    return internet ? StartupNetworkResult.ServiceUnavailable : StartupNetworkResult.CheckInternet;
		} finally { lifetime.Cancel(); }
	    }
	}

	private static async Task<StartupNetworkResult?> CheckApiAsync(
	    HttpClient client, CancellationToken cancel) {
	    try {
		using (var request = new HttpRequestMessage(HttpMethod.Get, ApiPage)) {
		    using (var response = await client.SendAsync(request,
			HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false)) {
			// Ready needs status 200, a final request URI still equal to ApiPage, and a text/html
			// content type; any other answer is ServiceUnavailable.
			bool ready = response.StatusCode == HttpStatusCode.OK &&
			    (response.RequestMessage ?? request).RequestUri == ApiPage &&
			    string.Equals(response.Content?.Headers.ContentType?.MediaType,
				"text/html", StringComparison.OrdinalIgnoreCase);
			return ready ? StartupNetworkResult.Ready : StartupNetworkResult.ServiceUnavailable;
		    }
		}
	    } catch (HttpRequestException) {
		// Null tells CheckAsync that the API gave no answer, as opposed to a wrong one.
		return null;
	    } catch (OperationCanceledException) {
		return null;
	    }
	}

	private static bool WindowsHasInternet() {
	    // Creates the COM object late-bound and reads its IsConnectedToInternet property through
	    // reflection; the object is released even if the read throws.
	    var type = Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"));
	    var manager = Activator.CreateInstance(type);
	    try {
		return (bool)type.InvokeMember("IsConnectedToInternet",
		    BindingFlags.GetProperty, null, manager, null);
	    } finally { Marshal.ReleaseComObject(manager); }
	}
    }

    internal sealed class StartupSplash : IDisposable {
	/// <summary>
	/// Double buffering and redraw on resize keep the custom Paint output from flickering.
	/// </summary>
	private sealed class BufferedWindow : Form {
	    internal BufferedWindow() {
		DoubleBuffered = true;
		ResizeRedraw = true;
	    }
	}

	/// <summary>
	/// Completed once: true after a Ready check, false on close, or with an exception from the UI
	/// thread. Continuations run asynchronously, so completing it on the UI thread never runs the
	/// waiter's code there.
	/// </summary>
	private readonly TaskCompletionSource<bool> ready =
	    new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
	private Form window;
	/// <summary>
	/// disposed is set by Dispose. cancelled is set only when the window closes before Dispose, so
	/// Cancelled separates a user close from a programmatic one.
	/// </summary>
	private int disposed;
	private int cancelled;
	internal bool Cancelled { get { return Volatile.Read(ref cancelled) != 0; } }
	internal Rectangle WindowBounds { get; private set; }

	internal StartupSplash() : this(StartupNetwork.CheckAsync) {}

	internal StartupSplash(Func<CancellationToken, Task<StartupNetworkResult>> checkNetwork) {
	    // The window lives entirely on this STA thread; checking, animate and angle are touched
	    // only from its message loop.
	    var thread = new Thread(delegate() {
		try {
		    using (CancellationTokenSource lifetime = new CancellationTokenSource()) {
			using (var image = typeof(StartupSplash).Assembly.GetManifestResourceStream(
			    "EllaVan.StartupLogo.png"))
			using (var logo = new Bitmap(image))
			using (var form = new BufferedWindow()) {
			    window = form;
			    float angle = 0;
			    bool checking = false;
			    bool animate = true;
			    form.Text = "WELTALIO";
			    form.AutoScaleMode = AutoScaleMode.None;
			    form.ClientSize = new Size(380, 650);
			    form.StartPosition = FormStartPosition.CenterScreen;
			    form.BackColor = Color.FromArgb(20, 37, 65);
			    form.FormBorderStyle = FormBorderStyle.FixedSingle;
			    form.ControlBox = true;
			    form.MaximizeBox = false;
			    form.MinimizeBox = false;
			    form.AccessibleDescription = "네트워크 연결을 확인하고 있습니다.";
			    var retry = new Button {
				Text = "다시 확인",
				ForeColor = Color.White,
				BackColor = Color.FromArgb(32, 54, 84),
				FlatStyle = FlatStyle.Flat,
				UseVisualStyleBackColor = false,
				Bounds = new Rectangle(90, 445, 200, 40),
				Visible = false,
			    };
			    form.Controls.Add(retry);
			    var cancel = lifetime.Token;
			    Func<Task> check = async delegate {
				// Prevents overlapping checks from a retry click during a running check, and
				// blocks any check after success or close.
				if (checking || ready.Task.IsCompleted || cancel.IsCancellationRequested) return;
				checking = true;
				animate = true;
				retry.Visible = false;
				form.AccessibleDescription = "네트워크 연결을 확인하고 있습니다.";
				form.Invalidate();
				StartupNetworkResult result;
				try {
				    result = await checkNetwork(cancel);
				} catch (OperationCanceledException) when (cancel.IsCancellationRequested) {
				    return;
				} catch (Exception) {
				    result = StartupNetworkResult.CheckInternet;
				}
				checking = false;
				// The form may have closed during the await; no controls are touched in that case.
				if (cancel.IsCancellationRequested || form.IsDisposed || form.Disposing) return;
				// Only Ready keeps the spinner and completes ready; other results stop it and show
				// the retry button.
				animate = result == StartupNetworkResult.Ready;
				form.AccessibleDescription = result == StartupNetworkResult.Ready ? "앱을 준비하고 있습니다" :
				    result == StartupNetworkResult.ServiceUnavailable ? "WELTALIO 서버에 연결할 수 없습니다. 잠시 후 다시 확인해 주세요." :
				    "인터넷 연결을 확인해 주세요.";
				retry.Visible = !animate;
				form.Invalidate();
				if (animate) ready.TrySetResult(true);
			    };
			    retry.Click += async delegate { await check(); };
			    var exit = new Button {
				Text = "종료",
				ForeColor = Color.White,
				BackColor = Color.FromArgb(32, 54, 84),
				FlatStyle = FlatStyle.Flat,
				UseVisualStyleBackColor = false,
				Bounds = new Rectangle(140, 493, 100, 30),
				Visible = true,
			    };
			    form.Controls.Add(exit);
			    exit.Click += delegate { form.Close(); };
			    form.FormClosing += delegate {
				// Marks a user cancel only when Dispose did not start the close. Cancelling
				// lifetime stops a pending check, and false releases the blocked constructor.
				if (Volatile.Read(ref disposed) == 0) Interlocked.Exchange(ref cancelled, 1);
				lifetime.Cancel();
				ready.TrySetResult(false);
			    };
			    float scale;
			    // Scale is DPI divided by 96, so 144 DPI gives 1.5. Layout uses 96-DPI
			    // coordinates, and the Paint handler applies the same factor through
			    // ScaleTransform.
			    using (Graphics dpiProbe = form.CreateGraphics()) scale = dpiProbe.DpiX / 96f;
			    form.Scale(new SizeF(scale, scale));
			    const int screenMargin = 20;
			    // Height is capped at the screen's working area minus the window frame and a 20
			    // pixel margin. A 650 unit layout at scale 1.5 (975 pixels) therefore shrinks on a
			    // shorter screen.
			    int workingHeight = Screen.FromControl(form).WorkingArea.Height - (form.Height - form.ClientSize.Height) - screenMargin;
			    form.ClientSize = new Size((int)(380 * scale), Math.Min((int)(650 * scale), workingHeight));
			    form.Paint += delegate(object sender, PaintEventArgs e) {
				Graphics g = e.Graphics;
				g.ScaleTransform(scale, scale);
				g.SmoothingMode = SmoothingMode.AntiAlias;
				g.InterpolationMode = InterpolationMode.HighQualityBicubic;
				g.PixelOffsetMode = PixelOffsetMode.HighQuality;
				g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
				g.DrawImage(logo, new Rectangle(147, 120, 86, 86));
				using (var titleFormat = new StringFormat { Alignment = StringAlignment.Center })
				using (var titleFont = new Font("맑은 고딕", 31, FontStyle.Bold, GraphicsUnit.Pixel))
				    g.DrawString("WELTALIO", titleFont, Brushes.White, new RectangleF(0, 232, 380, 50), titleFormat);
				using (var textFormat = new StringFormat { Alignment = StringAlignment.Center })
				using (var smallFont = new Font("맑은 고딕", 14, FontStyle.Regular, GraphicsUnit.Pixel)) {
				    g.DrawString("안전한 연결의 시작", smallFont, Brushes.LightSteelBlue,
					new RectangleF(0, 288, 380, 30), textFormat);
				    g.DrawString(form.AccessibleDescription, smallFont, Brushes.White,
					new RectangleF(15, 388, 350, 52), textFormat);
				}
				if (animate)
				    using (var indicatorPen = new Pen(Color.White, 2))
					g.DrawArc(indicatorPen, 179, 350, 22, 22, angle, 270);
			    };
			    // At about 30 ticks a second and 10 degrees a tick, the arc turns once in roughly
			    // 1.2 seconds; only the 30 by 30 unit square around the arc is invalidated.
			    using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer()) {
				timer.Interval = 33;
				timer.Tick += delegate {
				    if (animate) {
					angle = (angle + 10) % 360;
					form.Invalidate(new Rectangle((int)(175 * scale),
					    (int)(346 * scale), (int)Math.Ceiling(30 * scale),
					    (int)Math.Ceiling(30 * scale)));
				    }
				};
				timer.Start();
				form.Shown += async delegate {
				    // Bounds are recorded once the window is shown with scaling applied, before
				    // the first check starts.
				    WindowBounds = form.Bounds;
				    await check();
				};
				Application.Run(form);
			    }
			}
		    }
		} catch (Exception ex) { ready.TrySetException(ex); }
	    });
	    thread.IsBackground = true;
	    thread.SetApartmentState(ApartmentState.STA);
	    thread.Start();
	    // Blocks the constructing thread; an exception set by the UI thread is rethrown here.
	    ready.Task.GetAwaiter().GetResult();
	}

	/// <summary>
	/// Replaces the status text from any thread; a later check result can overwrite it.
	/// </summary>
	internal void ShowWatchdogCheck() {
	    Post(delegate {
		Form current = window;
		if (current == null) return;
		current.AccessibleDescription = "이전 VPN 종료 상태를 확인하고 있습니다.";
		current.Invalidate();
	    });
	}

	/// <summary>
	/// BeginInvoke throws InvalidOperationException when the window handle does not exist; such
	/// posts are dropped.
	/// </summary>
	private void Post(Action action) {
	    try {
		Form current = window;
		if (current != null) current.BeginInvoke(action);
	    } catch (InvalidOperationException) {}
	}

	public void Dispose() {
	    // Only the first call acts. It closes the window on the window's own thread, which also
	    // completes ready with false if it is still pending.
	    if (Interlocked.Exchange(ref disposed, 1) != 0) return;
	    Post(delegate { window.Close(); });
	}
    }
}
