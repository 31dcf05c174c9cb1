/*
 * Dials and hangs up an SSTP phonebook entry through the Windows RAS API and drives it from a
 * small trial dialog. SstpRasSession checks the profile name and host, calls RasDialW with a
 * callback that completes a TaskCompletionSource, and waits up to 90 seconds; any failure after
 * the dial call hangs up whatever handle it got back. One semaphore keeps connect and hang-up from
 * running at the same time, while DisconnectAsync cancels an attempt already in progress under a
 * short lock so it can then take that semaphore. SstpTrialForm fetches credentials, creates the
 * profile and connects, and on cancel, failure or close it runs one cleanup that disconnects and
 * removes the profile, keeping the window open until that cleanup succeeds.
 */
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace EllaVan
{
    internal sealed class SstpRasSession
    {
        /// <summary>
        /// Held for a whole connect, including the wait on the RAS callback, and for every hang-up.
        /// </summary>
        private readonly SemaphoreSlim serial = new SemaphoreSlim(1,1);
        // Short state-only pair lock; never held while waiting on RAS or HTTP.
        readonly object cancellationLock=new object();
        /// <summary>
        /// Lets DisconnectAsync cancel a connect that already holds serial; otherwise disconnect
        /// would wait out that connect's 90-second limit.
        /// </summary>
        private CancellationTokenSource activeAttempt;
        /// <summary>
        /// Nonzero means this session owns a RAS connection that must be hung up before another
        /// dial is allowed.
        /// </summary>
        private IntPtr handle = IntPtr.Zero;
        private volatile bool connected;
        /// <summary>
        /// Kept in a field so the delegate handed to native code stays reachable after RasDialW
        /// returns and while callbacks can still arrive.
        /// </summary>
        private Notify callback;

        public SstpRasSession() {}

        /// <summary>
        /// Sequential Unicode layout with fixed inline character arrays; each ByValTStr length
        /// includes room for the terminating null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode, Pack=4)]
        internal struct DialParams
        {
            internal uint Size;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=257)] internal string Entry;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=129)] internal string Phone;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=129)] internal string Callback;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=257)] internal string User;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=257)] internal string Password;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=16)] internal string Domain;
            internal uint SubEntry; internal UIntPtr CallbackId; internal uint InterfaceIndex;
        }

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        internal delegate uint Notify(UIntPtr id, uint sub, IntPtr connection,
            uint message, uint state, uint error, uint extended);

        /// <summary>
        /// The name must be exactly "WELTALIO-SSTP-" followed by 32 lowercase hex digits. \A and \z
        /// anchor the whole string, so a trailing newline is rejected, which $ would allow. Worker
        /// replies are checked against the same rule.
        /// </summary>
        internal static void ValidateProfile(string name)
        {
            // A null name fails the same way as a mismatch; SstpEngine also uses this to reject a
            // bad worker reply.
            if(name==null || !Regex.IsMatch(name, @"\AF1VPN-SSTP-[a-f0-9]{32}\z"))
                throw new ArgumentException("SSTP 프로필 소유권 오류");
        }

        internal bool IsConnected { get { return connected; } }

        [DllImport("rasapi32.dll", CharSet=CharSet.Unicode, ExactSpelling=true)]
        static extern uint RasDialW(IntPtr extensions, string phonebook, IntPtr parameters,
            uint type, Notify callback, out IntPtr connection);
        [DllImport("rasapi32.dll", ExactSpelling=true)]
        static extern uint RasHangUpW(IntPtr connection);

        internal async Task ConnectAsync(SstpProfile profile, SstpConnectMaterial material,
            CancellationToken cancel)
        {
            if(profile==null) throw new ArgumentNullException("profile");
            ValidateProfile(profile.Name);
            if(material==null || material.Identity==null || material.Secret==null)
                throw new ArgumentException("SSTP 인증 정보 없음");
            // The profile's host must equal the host the credentials were fetched for.
            if(profile==null || profile.Host!=material.Host)
                throw new ArgumentException("SSTP 서버 선택 불일치");
            await serial.WaitAsync(cancel).ConfigureAwait(false);
            CancellationTokenSource attempt=CancellationTokenSource.CreateLinkedTokenSource(cancel);
            lock(cancellationLock) { activeAttempt=attempt; }
            // From here on, every check also sees a cancel sent by DisconnectAsync through
            // activeAttempt.
            cancel=attempt.Token;
            try
            {
            // Inside the try, so the finally still clears activeAttempt and releases serial.
            if(handle!=IntPtr.Zero) throw new InvalidOperationException("기존 SSTP 연결 정리가 필요합니다");
            await profile.VerifyAsync().ConfigureAwait(false);
            cancel.ThrowIfCancellationRequested();
            var done = new TaskCompletionSource<uint>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // An error or state 8193 clears connected, and state 8192 sets it; the first of error
            // code, 0 (for 8192) or 628 (for 8193) completes done, and later calls are ignored by
            // TrySetResult. Other states change nothing.
            callback = (id,sub,conn,msg,state,error,ext) => {
                if(error!=0 || state==8193)
                    connected=false;
                else if(state==8192)
                    connected=true;
                if(error!=0) done.TrySetResult(error);
                else if(state==8192) done.TrySetResult(0);
                else if(state==8193) done.TrySetResult(628);
                return 1;
            };
            var p = new DialParams {
                Size = (uint)Marshal.SizeOf(typeof(DialParams)),
                Entry = profile.Name, Phone="", Callback="",
                User = material.DialUser, Password = material.Secret,
                Domain = "", SubEntry = 1
            };
            IntPtr mem = Marshal.AllocHGlobal((int)p.Size); uint r;
            try {
                Marshal.StructureToPtr(p, mem, false);
                // The out parameter sets handle before r is checked, and a nonzero r is raised
                // inside the try below so the hang-up path still runs.
                r = RasDialW(IntPtr.Zero, null, mem, 2, callback, out handle);
            }
            finally {
                // The unmanaged copy held the password, so it is zeroed byte by byte before it is
                // freed; clearing p only drops the managed references.
                for(int i=0;i<(int)p.Size;i++) Marshal.WriteByte(mem,i,0);
                Marshal.FreeHGlobal(mem);
                p.Password=null; p.User=null;
            }
            // RAS handle ownership is published at the native boundary. Any exit
            // from here, including cancellation,
            // transfers to the single-owner disconnect path.
            Exception terminal=null;
            try
            {
            if(r!=0) throw new InvalidOperationException("SSTP 시작 실패 (" + r + ")");
            using (var deadline=CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
            deadline.CancelAfter(90000);
            CancellationToken token=deadline.Token;
            using(token.Register(() => done.TrySetCanceled()))
            r = await done.Task.ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            if(r!=0) throw new InvalidOperationException("SSTP 연결 실패 (" + r + ")");
            }
            }
            catch(Exception ex)
            {
                // The exception is stored so the hang-up can be awaited outside the catch;
                // ExceptionDispatchInfo then rethrows it with its original stack. If the hang-up
                // throws, that exception is raised instead and handle stays set.
                terminal=ex;
            }
            if(terminal!=null)
            {
                await HangUpOwnedAsync().ConfigureAwait(false);
                ExceptionDispatchInfo.Capture(terminal).Throw();
            }
            }
            finally {
                // Done under the lock so DisconnectAsync can never call Cancel on a source that
                // has already been disposed.
                lock(cancellationLock) { activeAttempt=null; attempt.Dispose(); }
                serial.Release();
            }
        }

        private async Task HangUpOwnedAsync()
        {
            connected=false;
            if(handle==IntPtr.Zero) return;
            uint r=RasHangUpW(handle);
            // Results 0 and 6 count as done; any other result throws and leaves handle set, so a
            // later disconnect can try again.
            if((r!=0) && (r!=6))
                throw new InvalidOperationException("SSTP 정리 실패 (" + r + ")");
            // Keep ownership and serial gate until RAS has quiesced the adapter.
            await Task.Delay(3000).ConfigureAwait(false);
            handle = IntPtr.Zero;
        }

        internal async Task DisconnectAsync()
        {
            // Cancels any pending connect before waiting, so that connect hangs up its own handle
            // and releases serial; the hang-up that follows then finds either a zero handle or a
            // connected one.
            lock(cancellationLock) { if(activeAttempt!=null) activeAttempt.Cancel(); }
            await serial.WaitAsync().ConfigureAwait(false);
            try { await HangUpOwnedAsync().ConfigureAwait(false); }
            finally { serial.Release(); }
        }
    }

    internal sealed class SstpTrialForm : System.Windows.Forms.Form
    {
        private readonly string user, password, device;
        private readonly SstpRasSession session = new SstpRasSession();
        private SstpProfile profile;
        private CancellationTokenSource cancel;
        /// <summary>
        /// FormClosing first blocks the close and runs cleanup, then sets mayClose and calls Close
        /// again, which this time goes through.
        /// </summary>
        private bool closing, mayClose;
        /// <summary>
        /// Starts out completed so the first Connect click is accepted.
        /// </summary>
        private Task operation = Task.CompletedTask;
        /// <summary>
        /// Stop, close and ConnectAsync's own error handling can all reach CleanupAsync; this keeps
        /// those cleanups from overlapping.
        /// </summary>
        private readonly SemaphoreSlim cleanupLock = new SemaphoreSlim(1,1);
        private readonly System.Windows.Forms.Label status = new System.Windows.Forms.Label {
            AutoSize=false, Dock=System.Windows.Forms.DockStyle.Fill,
            Text="연결 대기 · 회원용 서버 활성화 필요",
            Padding=new System.Windows.Forms.Padding(16)
        };
        private readonly System.Windows.Forms.Button connect = new System.Windows.Forms.Button {
            Text="SSTP 연결", AutoSize=true
        };
        private readonly System.Windows.Forms.ComboBox route = new System.Windows.Forms.ComboBox {
            DropDownStyle=System.Windows.Forms.ComboBoxStyle.DropDownList, Width=280
        };
        private readonly System.Windows.Forms.Button stop = new System.Windows.Forms.Button {
            Text="연결 취소 / 해제", AutoSize=true
        };

        internal SstpTrialForm(string user,string password,string device)
        {
            this.user=user; this.password=password; this.device=device;
            Text="WELTALIO · SSTP 직결 / 홍콩 시험판";
            ClientSize=new System.Drawing.Size(620,260);
            route.Items.AddRange(new[] {"서울01 직결 · seoul01.tunnel.example","홍콩 경유 → 서울02 · sstp.tunnel.example","서울02 직결 · seoul02.tunnel.example"});
            route.SelectedIndex=0;
            StartPosition=System.Windows.Forms.FormStartPosition.CenterParent;
            MaximizeBox=false; FormBorderStyle=System.Windows.Forms.FormBorderStyle.FixedDialog;
            var actions=new System.Windows.Forms.FlowLayoutPanel {Dock=System.Windows.Forms.DockStyle.Bottom,Height=55,Padding=new System.Windows.Forms.Padding(12)};
            actions.Controls.Add(route); actions.Controls.Add(connect); actions.Controls.Add(stop);
            Controls.Add(status); Controls.Add(actions);
            connect.Click += async (_,__) => {
                if(!operation.IsCompleted || closing) return;
                operation=ConnectAsync();
                await operation;
            };
            // Cleans up even when nothing is connected; with a zero handle and no profile, cleanup
            // only resets the controls.
            stop.Click += async (_,__) => {
                if(closing) return;
                stop.Enabled=false;
                if(cancel!=null) cancel.Cancel();
                await operation;
                await CleanupAsync();
                stop.Enabled=true;
            };
            FormClosing += async (_,e) => {
                if(mayClose) return;
                e.Cancel=true;
                if(closing) return;
                closing=true;
                connect.Enabled=false;
                stop.Enabled=false;
                if(cancel!=null) cancel.Cancel();
                await operation;
                if(await CleanupAsync()) { mayClose=true; Close(); }
                else { closing=false; stop.Enabled=true; }
            };
        }

        private async Task ConnectAsync()
        {
            // Index 0 selects direct and index 2 selects node2Direct; index 1 leaves both false,
            // which gives the third status text.
            bool direct=route.SelectedIndex==0;
            bool node2Direct=route.SelectedIndex==2;
            connect.Enabled=false; route.Enabled=false;
            cancel=new CancellationTokenSource();
            try
            {
                status.Text="SSTP 회원 인증 확인 중";
                using (SstpConnectMaterial material=await SstpConnectClient.FetchAsync(
                    user,password,device,cancel.Token,direct,node2Direct))
                {
                    cancel.Token.ThrowIfCancellationRequested();
                    profile=new SstpProfile(direct,node2Direct);
                    await profile.CreateAsync();
                    cancel.Token.ThrowIfCancellationRequested();
                    status.Text="SSTP 연결 중 · 최대 90초";
                    await session.ConnectAsync(profile,material,cancel.Token);
                    status.Text=(direct ? "서울01 직결" : 
                        (node2Direct ? "서울02 직결" : "홍콩 경유 → 서울02")) +
                        " SSTP 터널 연결됨\r\n" +
                        "실제 인터넷·DNS·한국 출구 IP는 별도 확인이 필요합니다.\r\n" +
                        "시험 중에는 이 창을 열어 두세요.";
                }
            }
            catch(OperationCanceledException)
            {
                // Only sets the text when cleanup succeeded; otherwise the failure message set by
                // CleanupAsync stays.
                if(await CleanupAsync()) status.Text="연결 취소됨";
            }
            catch(Exception)
            {
                bool clean=await CleanupAsync();
                status.Text=clean ? "SSTP 연결 실패 · 서버 활성화·계정 권한·인증서를 확인하세요." : "SSTP 정리 실패 · 해제를 다시 눌러 주세요.";
            }
            finally { cancel.Dispose(); cancel=null; }
        }

        private async Task<bool> CleanupAsync()
        {
            await cleanupLock.WaitAsync();
            try
            {
                await session.DisconnectAsync();
                // The profile is removed only after a successful disconnect, then set to null so a
                // second cleanup skips it.
                if (profile != null) { await profile.RemoveAsync(); profile = null; }
                status.Text="연결 해제됨";
                // While closing, both controls stay disabled because the form is about to close.
                connect.Enabled=!closing;
                route.Enabled=!closing;
                return true;
            }
            catch
            {
                status.Text="SSTP 정리 실패 · 해제를 다시 눌러 주세요.";
                // Connect stays off after a failed cleanup and only the stop button remains to try
                // the cleanup again.
                connect.Enabled=false;
                return false;
            }
            finally { cleanupLock.Release(); }
        }

    }
}
