/*
 * Keeps a signed-in session of this VPN client alive on the main form: it lets the user revoke
 * other registered devices, checks the device session every ten seconds, loads the server
 * directory, watches the network and the live tunnel, and tries to recover a tunnel that ended.
 * The value of registrationId acts as a login generation, so any async step that snapshots it
 * drops its result if a logout or new login changed it. The directoryCancel instance works the
 * same way for directory work, and healthEpoch does so for link checks. StartLiveHealth must run
 * before ArmLiveHealth, because it creates healthTimer. recoveryFinished lets the session check
 * wait until a running recovery is done before it disconnects the VPN.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
namespace EllaVan {
    internal sealed partial class MainForm : Form {
        async Task SelectDeviceToLogoutAsync(string account,string secret,object devices){
            var json=new JavaScriptSerializer();
            // Serializing and then deserializing turns whatever shape the caller passes into typed
            // DeviceChoice entries; a null result becomes an empty array, so the dialog then shows
            // zero devices and a disabled delete-all button.
            var choices=json.Deserialize<DeviceChoice[]>(json.Serialize(devices)) ?? Array.Empty<DeviceChoice>();
            // This device (current) and entries whose registrationId is 0 or below are left out,
            // so neither the per-row buttons nor delete-all can revoke the device that is running
            // this code.
            var available=Array.FindAll(choices,x=>!x.current&&x.registrationId>0);
            DeviceChoice[] selected=null; using(var dialog=new Form{Text="등록기기 관리",ClientSize=new Size(520,680),StartPosition=FormStartPosition.CenterParent,
                MinimizeBox=false,MaximizeBox=false,BackColor=Color.FromArgb(8,20,38),ForeColor=Color.White,Font=new Font("맑은 고딕",10f)}){
                var note=new Label{Text="사용하지 않는 기기를 삭제한 뒤 다시 로그인해 주세요.\n삭제한 기기의 VPN 연결은 종료됩니다.",Dock=DockStyle.Top,Height=64,
                    Padding=new Padding(16,10,16,0),BackColor=Color.FromArgb(17,36,59),ForeColor=Color.FromArgb(170,210,245)};
                var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(14,8,14,8)};
                // Both the delete-all button and the row buttons go through this confirmation.
                // Answering No leaves the dialog open. Answering Yes stores the chosen items and
                // sets DialogResult to OK, which closes the modal dialog.
                Action<DeviceChoice[]> choose=items=>{
                    if(MessageBox.Show(dialog,items.Length+"개 기기의 등록을 삭제하시겠습니까?\n해당 기기의 VPN 연결도 종료됩니다.","등록기기 삭제",
                        MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
                    selected=items; dialog.DialogResult=DialogResult.OK;
                };
                var header=new Panel{Width=480,Height=46};
                header.Controls.Add(new Label{Text="등록된 기기  "+available.Length+"대",Bounds=new Rectangle(4,10,230,28)});
                var all=new Button{Text="전체 삭제",Bounds=new Rectangle(360,2,116,36),Enabled=available.Length>0};
                StyleDeviceButton(all,Color.FromArgb(8,20,38),Color.FromArgb(255,180,180));
                all.Click+=(_,__)=>choose(available);
                header.Controls.Add(all); panel.Controls.Add(header);
                foreach(var item in available){
                    var row=new Panel{Width=480,Height=80,BackColor=Color.FromArgb(17,36,59),BorderStyle=BorderStyle.FixedSingle,Margin=new Padding(0,0,0,8)};
                    // Known platform codes map to short labels. Any other value, including null,
                    // falls through to the generic device label.
                    string platform=item.platform=="windows"?"PC":item.platform=="android"?"Android":item.platform=="ios"?"iPhone":item.platform=="macos"?"Mac":"기기";
                    row.Controls.Add(new Label{Text=platform+" · 기기 #"+item.registrationId,Bounds=new Rectangle(14,10,310,28),Font=new Font("맑은 고딕",12f,FontStyle.Bold)});
                    row.Controls.Add(new Label{Text="최근 활동  "+(String.IsNullOrWhiteSpace(item.lastSeen)?"기록 없음":item.lastSeen),ForeColor=Color.FromArgb(166,184,205),Bounds=new Rectangle(14,48,450,28)});
                    var remove=new Button{Text="삭제하기",Bounds=new Rectangle(358,8,106,34)}; StyleDeviceButton(remove,Color.FromArgb(17,36,59),Color.White);
                    // Since C# 5, a foreach variable is a new variable on each pass, so each row's
                    // lambda captures its own item and revokes only that row's device.
                    remove.Click+=(_,__)=>choose(new[]{item}); row.Controls.Add(remove); panel.Controls.Add(row);
                }
                var back=new Button{Text="로그인으로 돌아가기",Dock=DockStyle.Bottom,Height=48,DialogResult=DialogResult.Cancel};
                StyleDeviceButton(back,Color.FromArgb(35,136,245),Color.White);
                var title=new Label{Text="기기관리",Dock=DockStyle.Top,Height=48,TextAlign=ContentAlignment.MiddleCenter,
                    Font=new Font("맑은 고딕",16f,FontStyle.Bold)};
                // WinForms docks the last-added control first. So back takes the bottom, title
                // takes the top, note sits below title, and panel fills the space that is left.
                dialog.Controls.Add(panel); dialog.Controls.Add(note); dialog.Controls.Add(title); dialog.Controls.Add(back);
                // Esc or the back button returns Cancel. Closing the dialog any other way without
                // a confirmed choice leaves selected null, so nothing is revoked.
                dialog.CancelButton=back; if(dialog.ShowDialog(this)!=DialogResult.OK||selected==null)return;
                int removed=0;
                try{
                    // Revocations are sent one at a time in the order chosen. The first failure
                    // jumps to the catch below, which skips the rest, while devices already
                    // revoked stay revoked.
                    foreach(var chosen in selected){
                        await Task.Run(()=>{
                            // The blocking HttpWebRequest runs on the thread pool so the UI thread
                            // stays responsive. Redirects are turned off, so a 3xx reply surfaces
                            // as a failure.
                            var request=(HttpWebRequest)WebRequest.Create("https://api.service.example/device-revoke-selected");
                            request.Method="POST"; request.ContentType="application/json; charset=utf-8";
                            request.Timeout=12000; request.ReadWriteTimeout=12000; request.AllowAutoRedirect=false;
                            var requestData=System.Text.Encoding.UTF8.GetBytes(
                                json.Serialize(new { account,secret,deviceId=DeviceId(),registrationId=chosen.registrationId,confirm=true }));
                            // The buffer holds the account secret, so it is zeroed in the finally
                            // whether the post succeeds or throws.
                            try{
                                request.ContentLength=requestData.Length;
                                using(var input=request.GetRequestStream()) input.Write(requestData,0,requestData.Length);
                                using(var response=(HttpWebResponse)request.GetResponse())
                                using(var reader=new StreamReader(response.GetResponseStream())){
                                    var result=json.Deserialize<Dictionary<string,object>>(reader.ReadToEnd());
                                    // Success needs a "revoked" key whose value equals boolean
                                    // true. A missing key, false, or a string "true" throws, and a
                                    // non-success HTTP status throws a WebException from
                                    // GetResponse. Both end in the catch below.
                                    if(!result.ContainsKey("revoked")||!Equals(result["revoked"],true))throw new InvalidOperationException();
                                }
                            } finally { Array.Clear(requestData,0,requestData.Length); }
                        });
                        removed++;
                    }
                } catch {
                    // One generic message covers every failure: network errors, HTTP errors, parse
                    // errors and a rejected revocation. The user is sent back to sign in again to
                    // see the current list.
                    MessageBox.Show(this,"기기 삭제를 완료하지 못했습니다. 다시 로그인하여 최신 기기 목록을 확인하세요.","WELTALIO");
                }
            }
        }
        /// <summary>
        /// Does nothing when isolated. Otherwise it hooks an activity filter, an auto-login on
        /// first show and a 10-second session timer, and it undoes the filter and the timer when
        /// the form closes.
        /// </summary>
        void StartDeviceSessionSupport(bool isolated){
            if(isolated) return;
            var input=new DeviceActivityFilter(this);
            Application.AddMessageFilter(input);
            Activated+=(_,__)=>{ lastUserActivity=DateTime.UtcNow; };
            // Auto-login runs only when remember is checked, the username is not blank and the
            // password is not empty.
            Shown+=async(_,__)=>{ if(remember.Checked&&!String.IsNullOrWhiteSpace(username.Text)&&!String.IsNullOrEmpty(password.Text)) await LoginAsync(compactLoginButton); };
            deviceSessionTimer=new System.Windows.Forms.Timer{Interval=10000};
            // Ticks keep arriving while an earlier check is still awaiting. Overlap is prevented
            // inside CheckDeviceSessionAsync by sessionCheckBusy, not by the timer.
            deviceSessionTimer.Tick+=async(_,__)=>await CheckDeviceSessionAsync();
            deviceSessionTimer.Start();
            FormClosed+=(_,__)=>{ deviceSessionTimer.Stop(); deviceSessionTimer.Dispose(); Application.RemoveMessageFilter(input); };
        }
        async Task CheckDeviceSessionAsync(){
            // Skipped while a logout runs, while an earlier check is still in flight, or when no
            // one is logged in.
            if(logoutOperationBusy || sessionCheckBusy || registrationId<=0||String.IsNullOrEmpty(loggedInId))return;
            // generation snapshots the login. Every later comparison with registrationId drops the
            // result if the user logged out or logged in again during an await.
            sessionCheckBusy=true; long generation=registrationId;
            try{
                // Once sessionRevoked is set, the heartbeat is no longer sent. Later ticks go
                // straight to the teardown below, which retries it if an earlier tick returned
                // early, for example while a connect was still running.
                if(!sessionRevoked){
                    var request=(HttpWebRequest)WebRequest.Create("https://api.service.example/device-session");
                    request.Method="POST"; request.ContentType="application/json"; request.Timeout=12000; request.AllowAutoRedirect=false;
                    // Presence is reported only when the form has focus and the last activity was
                    // under 15 s ago. With focus and activity 10 s ago it is true; with activity
                    // 20 s ago it is false.
                    bool presence=ContainsFocus&&(DateTime.UtcNow-lastUserActivity).TotalSeconds<15;
                    var body=System.Text.Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { account=loggedInId,
                        secret=loggedInSecret,deviceId=DeviceId(),registrationId=generation,presence }));
                    // Timeout does not apply to the async calls, so the 12 s deadline aborts the request.
                    using(var deadline=new CancellationTokenSource(12000)) using(deadline.Token.Register(request.Abort)){
                        using(var stream=await request.GetRequestStreamAsync()) await stream.WriteAsync(body,0,body.Length);
                        // Only a 403 for the same generation marks the session revoked. Other HTTP
                        // errors, and aborts from the deadline, are swallowed, and the next tick
                        // tries again.
                        try{ using(await request.GetResponseAsync()){} }
                        catch(WebException ex){ using(var response=ex.Response as HttpWebResponse) if(response!=null&&response.StatusCode==HttpStatusCode.Forbidden&&generation==registrationId)sessionRevoked=true; } }
                }
                if(logoutOperationBusy||!sessionRevoked||generation!=registrationId||IsDisposed)return;
                // Stopping health with manual=true also cancels any recovery. Cancelling
                // connectionCancel stops a connect attempt that is in progress.
                StopLiveHealth(true); connectionCancel?.Cancel();
                // While a connect is still unwinding, teardown is left to a later tick, because
                // sessionRevoked stays set.
                if(connectingNow) return;
                var pendingRecovery=recoveryFinished;
                // Waits for FinishEndedTcpAsync to finish its cleanup, so DisconnectVpn does not
                // overlap it.
                if(pendingRecovery!=null) await pendingRecovery.Task.ConfigureAwait(true);
                if(IsDisposed||closingVpn||generation!=registrationId)return;
                await Task.Run(DisconnectVpn);
                if(IsDisposed||generation!=registrationId)return;
                // Clears the credentials and the tunnel state, resets the connect button and
                // returns to the login view. Because registrationId is now 0, all pending
                // generation checks become stale.
                registrationId=0; connected=false; vpnConfig=null; loggedInId=null; loggedInSecret=null; ClearCompactProfile(); connectButton.Enabled=true; connectButton.Text="연결하기"; ShowLogin();
                MessageBox.Show("기기 관리 또는 이용 권한 변경으로 로그아웃되었습니다. 다시 사용하려면 로그인해 주세요.","WELTALIO");
            }catch{}
            finally{ sessionCheckBusy=false; }
        }
        /// <summary>
        /// A null directoryCancel means no directory owner. RefreshDirectoryUiAsync then returns at
        /// once, and earlier tasks fail their ownership checks.
        /// </summary>
        void StopDirectoryUi(){
            directoryRefresh.Stop(); serverListPreparing=false;
            directoryCancel?.Cancel(); directoryCancel?.Dispose(); directoryCancel=null;
        }
        void StartDirectoryUi(){
            // The new CancellationTokenSource instance becomes the owner. Tasks started under an
            // earlier instance compare by reference, see a mismatch and leave the UI alone.
            StopDirectoryUi();
            directoryRefresh.Start(); directoryCancel=new CancellationTokenSource();
            serverList.Items.Clear(); serverListPreparing=true; connectionHeader.Text="서버목록 불러오는중";
            // The task is stored so EnsureDirectoryPreparedAsync can wait on this first load.
            UpdateCompactState(); directoryPreparation=PrepareInitialDirectoryUiAsync();
        }
        async Task PrepareInitialDirectoryUiAsync(){
            var owner=directoryCancel;
            try{ await RefreshDirectoryUiAsync(); }
            finally{
                // Only the owner that started this load resets the header. If a restart or stop
                // happened meanwhile, the newer state stays as it is.
                if(!IsDisposed&&ReferenceEquals(directoryCancel,owner)){
                    serverListPreparing=false;
                    connectionHeader.Text=serverList.Items.Count>0?"연결 대기":"서버 목록 확인 필요";
                    UpdateCompactState();
                }
            }
        }
        async Task EnsureDirectoryPreparedAsync(CancellationToken cancel){
            Task work=directoryPreparation;
            var owner=directoryCancel;
            long registration=registrationId;
            // owner and registration are captured before the wait, so the validity check fails if
            // the directory was restarted, the user changed, the session was revoked or a logout
            // began. A false result throws the message below.
            bool ready=await DirectoryPreparation.WaitAsync(work,
                ()=>directoryRefresh.Visible(directoryClock.ElapsedMilliseconds).Length>0,
                ()=>owner!=null&&ReferenceEquals(directoryCancel,owner)&&registrationId==registration&&
                    !sessionRevoked&&!logoutOperationBusy,cancel,2000);
            if(!ready)throw new InvalidOperationException(
                "서버 목록을 준비 중이거나 확인하지 못했습니다. 잠시 후 다시 연결해 주세요.");
        }
        async Task RefreshDirectoryUiAsync(){
            if(IsDisposed||directoryCancel==null||registrationId<=0)return;
            // Begin returns null when no fetch is due. The method then only re-renders the list
            // from the nodes currently visible.
            var request=directoryRefresh.Begin(directoryClock.ElapsedMilliseconds);
            var owner=directoryCancel;
            string cacheUser=loggedInId;
            if(request!=null){
                var cancel=directoryCancel.Token; string secret=loggedInSecret; string device=DeviceId(); long registration=registrationId;
                try{
                    // The fetch runs on the thread pool under the owner's token. The result is
                    // written to the cache for this user only when Success accepts it.
                    string fetched=await Task.Run(()=>DirectoryHttp.FetchAsync(cacheUser,secret,device,registration,cancel),cancel);
                    if(directoryRefresh.Success(request,fetched,directoryClock.ElapsedMilliseconds,2000))DirectoryCache.Save(cacheUser,fetched);
                }
                catch(DirectoryHttp.Failure failure){
                    // A 401 or 403 deletes this user's cached list, so a later restore cannot show
                    // servers that the account may no longer reach.
                    if(failure.Status==401||failure.Status==403)DirectoryCache.Clear(cacheUser);
                    // The cache stands in only for a 5xx that was not caused by our own
                    // cancellation. For example, a 503 with a usable cache restores it, while a
                    // 404 records a failure with status 404.
                    if(failure.Status<500||failure.Status>599||cancel.IsCancellationRequested||!RestoreDirectoryCache(request,cacheUser))
                        directoryRefresh.Failure(request,failure.Status,directoryClock.ElapsedMilliseconds);
                }
                catch(Exception ex){
                    // Only an IOException with exactly this message, or a cancellation that did
                    // not come from the owner's token, may fall back to the cache. Any other case
                    // records a failure with status 0.
                    bool replaceablePresentation=ex is IOException&&ex.Message=="Directory unavailable"||
                        ex is OperationCanceledException;
                    if(!replaceablePresentation||cancel.IsCancellationRequested||!RestoreDirectoryCache(request,cacheUser))
                        directoryRefresh.Failure(request,0,directoryClock.ElapsedMilliseconds);
                }
            }
            // The list is not rebuilt after the owner changed, or while connected or connecting,
            // so the server in use does not move under the user.
            if(IsDisposed||directoryCancel==null||!ReferenceEquals(directoryCancel,owner)||connected||connectingNow)return;
            var nodes=directoryRefresh.Visible(directoryClock.ElapsedMilliseconds);
            // If the id and name pairs already match in the same order, nothing is rebuilt, and
            // the current selection stays untouched.
            if(serverList.Items.Cast<ServerItem>().Select(s=>s.id+"|"+s.name).SequenceEqual(nodes.Select(n=>n.Id+"|"+n.Name)))return;
            // loadingServers stays raised for the whole rebuild, and the finally clears it even if
            // adding an item throws.
            loadingServers=true; try{
                serverList.Items.Clear();
                foreach(var node in nodes)serverList.Items.Add(new ServerItem{id=node.Id,name=node.Name,country="KR",
                    endpoint=(node.OvEndpoint??node.SstpEndpoint).Host+":"+(node.OvEndpoint??node.SstpEndpoint).Port});
                if(!nodes.Any(n=>n.Id==manualServerId))manualServerId=null;
                // A manual choice or a selection that is no longer listed is dropped. The
                // selection then falls back to the first node, or to null when the list is empty.
                if(!nodes.Any(n=>n.Id==selectedServerId))selectedServerId=nodes.FirstOrDefault()?.Id;
                for(int k=0;k<serverList.Items.Count;k++)if(((ServerItem)serverList.Items[k]).id==selectedServerId)serverList.SelectedIndex=k;
            } finally { loadingServers=false; }
            if(compactPage==5)ShowCompactPage(5); UpdateCompactState();
        }
        /// <summary>
        /// Returns false when this user has no cached list, or when Success rejects the cached text
        /// for this request.
        /// </summary>
        bool RestoreDirectoryCache(DirectoryRefresh.Request request,string user){
            string cached=DirectoryCache.Load(user);
            return cached!=null&&directoryRefresh.Success(request,cached,directoryClock.ElapsedMilliseconds,2000);
        }
        DirectoryState.Node RequireDirectoryNode(string id,int protocol){
            var node=directoryRefresh.Visible(directoryClock.ElapsedMilliseconds).FirstOrDefault(n=>n.Id==id);
            // Protocol 0 needs an OpenVPN endpoint and any other value needs an SSTP endpoint. A
            // missing node or a missing endpoint throws with a message asking the user to log in
            // again.
            if(node==null||(protocol==0?node.OvEndpoint==null:node.SstpEndpoint==null))
                throw new InvalidOperationException("서버 목록을 확인하지 못했습니다. 다시 로그인해 주세요.");
            return node;
        }
        void StartInternetNotice(){
            var policy=new InternetNoticePolicy(); var clock=Stopwatch.StartNew();
            // A Clear verdict from the policy disposes the error form. A Show verdict opens it,
            // but only while the main form is visible.
            EventHandler check=(_,__)=>{ int result=policy.Observe(clock.ElapsedMilliseconds);
                if(result==InternetNoticePolicy.Clear)compactErrorForm?.Dispose();
                else if(result==InternetNoticePolicy.Show&&this.Visible)ShowCompactConnectionError(); };
            bool closed=false; int queued=0; Action queue=null; queue=()=>{
                if(closed)return; long nowTicks=DateTime.UtcNow.Ticks,last=Interlocked.Read(ref tcpEngine.LastReceiveUtcTicks);
                // Milliseconds since the tunnel last received data. It is 0 when nothing was
                // received yet or the clock is behind, so a live engine that never received data
                // still counts as fresh. For example, data received 3 s ago gives 3000.
                long activeMs=last==0||nowTicks<=last?0:(nowTicks-last) / TimeSpan.TicksPerMillisecond;
                // A live tunnel with recent data lets the policy check run at once. Otherwise the
                // check waits on a background thread until the physical link comes back.
                if(Volatile.Read(ref tcpEngine.Alive)&&activeMs<InternetNoticePolicy.DataStaleMs)check(null,EventArgs.Empty);
                else if(Interlocked.CompareExchange(ref queued,1,0)==0){
                    // After WaitForLink the check is marshalled to the UI thread, which clears
                    // queued. If that UI call has not finished within 5 s, the thread clears
                    // queued itself so future events can queue again.
                    new Thread(()=>{PhysicalNetworkPath.WaitForLink(null);if(BeginInvoke(new Action(()=>{Interlocked.Exchange(ref queued,0);if(!closed)check(null,EventArgs.Empty);})).AsyncWaitHandle.WaitOne(5000))return;Interlocked.Exchange(ref queued,0);}){IsBackground=true}.Start();
                }
            };
            NetworkAddressChangedEventHandler address=(_,__)=>queue();
            NetworkAvailabilityChangedEventHandler availability=(_,__)=>queue();
            // NetworkChange events are static and keep these handlers alive, so FormClosed unhooks
            // them, and closed stops any queued work that runs after that.
            NetworkChange.NetworkAddressChanged+=address;NetworkChange.NetworkAvailabilityChanged+=availability;
            // On first show, the policy polls whether the physical path capture is empty under a
            // 3-second cancellation, and it opens the error form when the result is Show.
            Shown+=async(_,__)=>{ if(await policy.PollAsync(()=>PhysicalNetworkPath.Capture()==string.Empty,700,new CancellationTokenSource(3000).Token)==InternetNoticePolicy.Show)BeginInvoke((Action)ShowCompactConnectionError); };
            FormClosed+=(_,__)=>{closed=true;NetworkChange.NetworkAddressChanged-=address;NetworkChange.NetworkAvailabilityChanged-=availability;};
        }
        /// <summary>
        /// Makes at most two connect attempts: the first after DnsHealthIntervalMs, the second
        /// after 7000 ms. Only a first failure that is transient and not cancelled is retried. A
        /// failure on the second try, or a non-transient first failure, goes to the caller.
        /// </summary>
        internal static async Task RunRecoveryRoundsAsync(Func<int,Task> connect,Func<Exception,bool> transient,CancellationToken token){
            for(int attempt=1;attempt<=2;attempt++){
                token.ThrowIfCancellationRequested();
                await Task.Delay(attempt==1?DnsHealthIntervalMs:7000,token);
                token.ThrowIfCancellationRequested();
                // For example, if attempt 1 throws a TimeoutException that counts as transient, it
                // is swallowed, the loop waits 7 s, and attempt 2's exception propagates. Success
                // breaks out at once.
                try{ await connect(attempt); break; }
                catch(Exception ex) when(attempt==1&&!token.IsCancellationRequested&&transient(ex)){}
            }
        }
        void StartLiveHealth(){
            healthTimer = new System.Windows.Forms.Timer{Interval=DnsHealthIntervalMs};
            // BeginInvoke moves the engine event to the UI thread, where the health check decides
            // whether an armed, connected tunnel ended; a worker stopped after a failed connect or
            // a manual disconnect is not one. Failure after the window handle is gone is ignored.
            Action terminated=()=>{try{ BeginInvoke((Action)(()=>_=CheckLiveHealthAsync())); }catch{}};
            tcpEngine.Terminated+=terminated;
            tcpEngine.SecurityFailed+=terminated;
            healthTimer.Tick += async(_,__)=>await CheckLiveHealthAsync();
            // The engine events are unhooked on close so the engine no longer calls into a
            // disposed form. StopLiveHealth(true) also cancels any recovery still running.
            healthTimer.Start(); FormClosed+=(_,__)=>{healthTimer.Stop();healthTimer.Dispose();tcpEngine.Terminated-=terminated;tcpEngine.SecurityFailed-=terminated;StopLiveHealth(true);};
        }
        /// <summary>
        /// Raising healthEpoch makes any in-flight physical check stale. Only a manual stop resets
        /// the policy and cancels recovery; FinishEndedTcpAsync stops with manual=false so its own
        /// recovery survives.
        /// </summary>
        void StopLiveHealth(bool manual=true){healthEpoch++;healthArmed=false;healthLastRx=-1;firstMissingLink=null;healthPolicy.ForgetRecoveredWorker();if(manual){healthPolicy.Reset();recoveryCancel?.Cancel();}}
        /// <summary>
        /// Restarting the timer makes the first tick come a full interval after arming, and the
        /// loss markers and failure count from the last connection are cleared.
        /// </summary>
        void ArmLiveHealth(){healthEpoch++;healthArmed=true;healthLastRx=-1;firstMissingLink=null;physicalLossAt=null;physicalLossRegistration=0;healthPolicy.Failures=0;healthAge.Restart();healthLastProbe=0;healthTimer.Stop();healthTimer.Interval=DnsHealthIntervalMs;healthTimer.Start();}
        /// <summary>
        /// The link is watched either for an armed, owned, connected tunnel whose button is
        /// enabled, or for a connect attempt whose cancellation has not been requested, and only
        /// while a session is signed in and nothing is closing.
        /// </summary>
        bool MonitoringPhysicalLink(){return !IsDisposed&&!closingVpn&&!sessionRevoked&&!logoutOperationBusy&&registrationId>0&&!healthBusy&&((connected&&tcpOwned&&healthArmed&&connectButton.Enabled)||(connectingNow&&connectionCancel!=null&&!connectionCancel.IsCancellationRequested));}
        /// <summary>
        /// An empty capture means the physical link is missing. After a 2.5 s grace period the
        /// check runs again. If the link is still missing, a connect attempt is cancelled, or an
        /// established tunnel is handed to FinishEndedTcpAsync.
        /// </summary>
        async Task CheckPhysicalLinkAsync(Func<string> capture,Func<int,Task> delay,Func<Task> cleanup){
            if(physicalCheckBusy||!MonitoringPhysicalLink()||capture()!=string.Empty)return;
            physicalCheckBusy=true; int epoch=healthEpoch; long registration=registrationId; var round=connectionCancel;
            // firstMissingLink lets CheckLiveHealthAsync date the loss to when it was first seen
            // rather than when the engine reported it.
            long observedAt=ConnectionClock(); firstMissingLink=observedAt;
            try{
                await delay(2500);
                // Any change during the wait abandons the check: a new epoch, another login, a new
                // connect round, monitoring stopping, or the link coming back.
                if(epoch!=healthEpoch||registrationId!=registration||!ReferenceEquals(round,connectionCancel)||!MonitoringPhysicalLink()||capture()!=string.Empty)return;
                if(tcpOwned){physicalLossAt=observedAt;physicalLossRegistration=registration;}
                if(connectingNow){manualServerId=null;connectionCancel.Cancel();return;}
                await FinishEndedTcpAsync(cleanup);
            }finally{physicalCheckBusy=false;if(epoch==healthEpoch)firstMissingLink=null;}
        }
        /// <summary>
        /// Acts only on an armed, connected tunnel that is not busy, closing or being logged out,
        /// and only when the engine has ended or rejected security.
        /// </summary>
        async Task CheckLiveHealthAsync(){
            if(healthBusy||!healthArmed||!connected||connectingNow||closingVpn||!connectButton.Enabled||String.IsNullOrEmpty(loggedInId)||sessionRevoked||logoutOperationBusy)return;
            if(tcpOwned){
                // Unless security was rejected, a missing link, either now or seen earlier, is
                // recorded as a physical loss at its first-seen time, or else at the current time.
                if(tcpEngine.HasEnded||tcpEngine.SecurityRejected){ if(!tcpEngine.SecurityRejected&&(firstMissingLink.HasValue||PhysicalNetworkPath.Capture()==string.Empty)){physicalLossAt=firstMissingLink??ConnectionClock();physicalLossRegistration=registrationId;} await FinishEndedTcpAsync(()=>Task.Run(DisconnectVpn)); return; }
            }
        }
        /// <summary>
        /// Publishes a fresh recovery token and completion source, so StopLiveHealth can cancel the
        /// recovery and the session check can wait for it.
        /// </summary>
        async Task FinishEndedTcpAsync(Func<Task> cleanup){
            StopLiveHealth(false); healthBusy=true;
            var owner=new CancellationTokenSource(); recoveryCancel=owner;
            // RunContinuationsAsynchronously keeps the waiting session check from running inline
            // inside the finally below.
            var finished=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously); recoveryFinished=finished;
            // rejected is read before cleanup, so a security rejection is reported even if the
            // engine state changes afterwards.
            long registration=registrationId; bool rejected=tcpEngine.SecurityRejected;
            connected=false; manualServerId=null; connectButton.Enabled=false; connectionHeader.Text=rejected?"VPN 인증 또는 인증서 검증 실패":"연결 끊김"; connectionState.Text="연결 끊김"; connectButton.Text="연결 정리 중"; UpdateCompactState();
            try{
                // A cleanup failure sets connectionCleanupBlocked, which stops this and later
                // recoveries, and is rethrown to the generic catch.
                try{ await cleanup(); }
                catch { connectionCleanupBlocked=true; throw; }
                if(rejected||tcpEngine.SecurityRejected||connectionCleanupBlocked)return;
                connectionHeader.Text="자동 연결 복구 대기 중"; connectButton.Text="복구 취소"; UpdateCompactState();
                // Counted as transient only when cleanup worked, security was not rejected, and
                // the error is a transport, timeout, socket or pending-allocation exception.
                await RunRecoveryRoundsAsync(async attempt=>{
                    var token=owner.Token; token.ThrowIfCancellationRequested();
                    // Each round checks the login again. A stale registration ends recovery
                    // through the cancellation path.
                    if(!RecoveryRegistrationCurrent(registration))throw new OperationCanceledException();
                    connectionHeader.Text="자동 연결 복구 중 ("+attempt+"/2)"; connectButton.Text="복구 취소"; UpdateCompactState();
                    await PhysicalNetworkPath.WaitForRecoveryAsync(PhysicalNetworkPath.Capture,StartupNetwork.CheckAsync,Task.Delay,token,null);
                    token.ThrowIfCancellationRequested();
                    if(!RecoveryRegistrationCurrent(registration))throw new OperationCanceledException();
                    // connected is set only after ConnectAcrossServersAsync returns without
                    // throwing.
                    await ConnectAcrossServersAsync(null,null,token,true,false); connected=true;
                    connectionState.Text="연결됨"; connectionHeader.Text="연결됨"; connectButton.Text="연결 해제";
                },ex=>!connectionCleanupBlocked&&!tcpEngine.SecurityRejected&&(ex is TransportUnavailableException||ex is TimeoutException||ex is System.Net.Sockets.SocketException||ex is PcAllocationTransport.PreviousConnectionPending),owner.Token);
            }catch(OperationCanceledException){if(!IsDisposed)connectionHeader.Text="자동 복구 취소";
            }catch{if(!IsDisposed)connectionHeader.Text="자동 복구 중단 · 다시 연결해 주세요.";
            }finally{healthBusy=false;recoveryCancel=null;owner.Dispose();recoveryFinished=null;finished.TrySetResult(true);
                // The UI is restored only when the same login still owns it and no close, logout
                // or revocation is under way, since those paths manage the UI themselves. The
                // button label then shows whether cleanup must be retried.
                if(!IsDisposed&&!closingVpn&&!logoutOperationBusy&&!sessionRevoked&&registrationId==registration){if(tcpEngine.SecurityRejected||rejected)connectionHeader.Text="VPN 인증 또는 인증서 검증 실패"; else if(connectionCleanupBlocked)connectionHeader.Text="연결 정리 확인 필요";if(!connected)connectButton.Text=connectionCleanupBlocked?"연결 정리 다시 시도":"다시 연결하기";connectButton.Enabled=true;UpdateCompactState();}}
        }
        /// <summary>
        /// Besides the login checks, recovery also needs a ready subscription profile that has not
        /// expired.
        /// </summary>
        bool RecoveryRegistrationCurrent(long registration)=>!IsDisposed&&!closingVpn&&!sessionRevoked&&!logoutOperationBusy&&registration>0&&registrationId==registration&&subscriptionProfileReady&&!subscriptionExpired;
        /// <summary>
        /// Gives the IPv4 byte count received on the owned SSTP interface. It returns -1 when SSTP
        /// is not owned, the interface is not found, or reading the statistics throws.
        /// </summary>
        long ReadTunnelRx() {
            try{ return sstpOwned ? OwnSstpInterface()?.GetIPv4Statistics().BytesReceived ?? -1 : -1; }
            catch{return -1;}
        }
    }
}
