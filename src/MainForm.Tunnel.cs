/*
 * Runs the main form's tray and close behavior, its purchase and overlay screens, and the tunnel
 * connect and teardown steps. Each connect method fetches per-user material with the logged-in
 * credentials and starts an engine on a worker thread. It then reads the IPv4 address from that
 * engine's network interface, writes it to vpnConfig and selects the matching server row. Shared
 * flags such as tcpOwned, sstpOwned, closingVpn and the registrationId generation decide which
 * steps may still commit. OnFormClosing stops health checks, cancels pending work and tears
 * tunnels down, and cancels the close when that cleanup throws.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace EllaVan
{
 internal sealed partial class MainForm
 {
  /// <summary>
  /// The icon is made visible only after the form is first shown. This matters because
  /// OnFormClosing hides the window to the tray instead of closing it only while trayIcon.Visible
  /// is true. A left click and the first menu item both reopen the window, and the menu is disposed
  /// together with the form.
  /// </summary>
  void InitializeNotificationArea()
  {
   var menu=new ContextMenuStrip();
   menu.Items.Add("열기",null,(_,__)=>ShowExistingWindow());
   menu.Items.Add("종료",null,(_,__)=>ExitApplication());
   trayIcon.Text="WELTALIO";
   trayIcon.Icon=Icon;
   trayIcon.ContextMenuStrip=menu;
   trayIcon.MouseClick+=(_,e)=>{if(e.Button==MouseButtons.Left)ShowExistingWindow();};
   Shown+=(_,__)=>trayIcon.Visible=true;
   Disposed+=(_,__)=>{trayIcon.Dispose();menu.Dispose();};
  }

  internal void ExitApplication()
  {
   // Repeated calls do nothing. Setting exitRequested before Close tells OnFormClosing to treat
   // the close as a real exit rather than hiding to the tray.
   if(exitRequested||IsDisposed||Disposing)return;
   exitRequested=true;
   Close();
  }

  void BuildCompactPayment()
  {
   // Builds purchase page 3 on compactInfo, and every click rebuilds the page through
   // ShowCompactPage(3) so the highlighted choice follows purchaseDevices and purchaseTerm.
   UiLabel(compactInfo,"이용권 안내",24,8,332,32,18,true); UiLabel(compactInfo,"PC·Android·iPhone·Mac에서 사용 가능합니다.",24,43,332,22,10,false);
   for(int d=1;d<=5;d++)
   {
    // A per-iteration copy is needed because a C# for-loop variable is shared, so every lambda
    // would otherwise see the value left after the loop ends.
    int devices=d;
    UiButton(compactInfo,devices+"대",24+(d-1)*67,74,64,32,()=>{purchaseDevices=devices;ShowCompactPage(3);},devices==purchaseDevices);
   }
   for(int i=0;i<4;i++)
   {
    int selectedTerm=i;
    // PurchasePrices is indexed by term, device count minus one, and currency column. For example,
    // 2 devices and term 1 read [1,1,0] here and [1,1,1] on the line below.
    string label=(i==purchaseTerm?"● ":"○ ")+purchaseDevices+"대 · "+PurchaseMonths[i]+"개월   "+PurchasePrices[i,purchaseDevices-1,0].ToString("N0")+"원";
    UiButton(compactInfo,label,24,116+i*54,332,34,()=>{purchaseTerm=selectedTerm;ShowCompactPage(3);},i==purchaseTerm);
    UiLabel(compactInfo,PurchasePrices[i,purchaseDevices-1,1].ToString("N0")+"元",24,150+i*54,332,18,9,false);
   }
   // The link carries the chosen device count and the month count of the selected term.
   UiButton(compactInfo,"구매하기",24,342,332,36,()=>OpenCompactWeb("https://vpn-service.example/?devices="+purchaseDevices+"&months="+PurchaseMonths[purchaseTerm]+"#plans"),true);
   UiLabel(compactInfo,"구매·결제는 공식 사이트 고객지원에서 안내합니다.",24,384,332,22,8,false);
  }

  string ProtocolCaption { get { return "VPN"; } }
  /// <summary>
  /// An unknown id gets a placeholder item carrying that id, so CompactServerName always has an
  /// item to format.
  /// </summary>
  string ConnectionServerName(string id){ var s=serverList.Items.Cast<ServerItem>().FirstOrDefault(i=>i.id==id)??new ServerItem{id=id,name="서버"}; return CompactServerName(s);}

  void SelectProtocol(int value)
  {
   // The argument is ignored: the protocol is reset to 0 and only the label and choices are
   // refreshed. The call is skipped while any connection, tunnel or close is in progress.
   if(connected||connectingNow||tcpOwned||sstpOwned||closingVpn||IsDisposed||Disposing)return;
   selectedProtocol=0;
   if(protocolLabel!=null)protocolLabel.Text="연결 방식: "+ProtocolCaption;
   UpdateCompactProtocolChoices();
  }

  void ShowProtocolSelection()
  {
   selectedProtocol=0;
  }

  ContextMenuStrip GetProtocolMenu()
  {
   // The menu is built once, cached and disposed with the form. Each item's Checked state is
   // computed only at that moment.
   if(protocolMenu!=null)return protocolMenu;
   var menu=new ContextMenuStrip();
   protocolMenu=menu;
   Disposed+=(_,__)=>menu.Dispose();
   foreach(int value in new[]{0,1})
   {
    var item=new ToolStripMenuItem(value==0?"OV":"SSTP"){Checked=selectedProtocol==value,Tag=value};
    item.Click+=(_,__)=>SelectProtocol(value);
    menu.Items.Add(item);
   }
   return menu;
  }

  void OpenWebSignup()
  {
   // Shell execution opens the page in the default browser, and a failure falls back to a dialog
   // that shows the address.
   try{Process.Start(new ProcessStartInfo("https://vpn-service.example/signup"){UseShellExecute=true});}
   catch{MessageBox.Show("브라우저를 열지 못했습니다. 주소창에 https://vpn-service.example/signup 을 입력해 주세요.","회원가입");}
  }

  internal void RenderTypography(string folder)
  {
   // Clears both credential fields before capturing. Each page is shown alone, and Refresh plus
   // DoEvents let it paint before DrawToBitmap copies the whole form.
   Directory.CreateDirectory(folder); username.Text=""; password.Text=""; Show();
   foreach(Panel page in new[]{loginPage,vpnPage})
   {
    loginPage.Visible=page==loginPage; vpnPage.Visible=page==vpnPage; page.BringToFront(); Refresh(); Application.DoEvents();
    using(var bitmap=new Bitmap(Width,Height)){DrawToBitmap(bitmap,new Rectangle(Point.Empty,Size)); bitmap.Save(Path.Combine(folder,page==loginPage?"login.png":"home.png"));}
   }
   CompactUiChecks(folder);
   ExitApplication();
  }

  Label Sharp(Panel page,int x,int y,int w,int h,string text,float pixels=13,bool bold=false,string background="#061522",string foreground="#EAF4FF",Action click=null)
  {
   // The font is sized in pixels rather than points, and BringToFront keeps the label above
   // controls already on the page. A click handler is attached only when one is given.
   var label=new Label{Bounds=R(x,y,w,h),AutoSize=false,Text=text,BackColor=ColorTranslator.FromHtml(background),ForeColor=ColorTranslator.FromHtml(foreground),Font=new Font("Malgun Gothic",pixels,bold?FontStyle.Bold:FontStyle.Regular,GraphicsUnit.Pixel),TextAlign=ContentAlignment.MiddleLeft,UseCompatibleTextRendering=false,Padding=Padding.Empty,Margin=Padding.Empty};
   if(click!=null){label.Cursor=Cursors.Hand; label.Click+=(_,__)=>click();}
   page.Controls.Add(label); label.BringToFront(); return label;
  }

  void ApplySharpTypography()
  {
   // Lays labels at fixed pixel positions over both pages; the empty-text labels only cover areas
   // with the chosen background. The visible text follows existing controls through TextChanged,
   // so the connection logic drives these labels without knowing about them.
   foreach(var page in new[]{loginPage,vpnPage}) Sharp(page,58,5,230,44,"WELTALIO",12);
   Sharp(loginPage,216,238,290,65,"WELTALIO",25,true);
   Sharp(loginPage,162,302,395,38,"",12); Sharp(loginPage,70,663,570,57,"안전한 인터넷을 시작하세요",17,true);
   Sharp(loginPage,125,727,475,40,"",12); Sharp(loginPage,61,882,255,40,"한국 서버",12); Sharp(loginPage,378,882,245,40,"암호화 연결",12);
   Sharp(loginPage,978,150,290,70,"WELTALIO",27,true); Sharp(loginPage,903,216,505,42,"",12); Sharp(loginPage,848,309,400,44,"아이디",13,true); Sharp(loginPage,848,469,400,39,"비밀번호",13,true);
   Sharp(loginPage,816,603,590,45,"아이디 · 비밀번호 저장",12); var loginLabel=Sharp(loginPage,935,684,330,47,"로그인",17,true,"#0DD3E9","#031624"); loginLabel.TextAlign=ContentAlignment.MiddleCenter;
   // This hidden button is what LoginAsync receives, and its Enabled state gates whether a click
   // on the login label starts another login.
   var auth=new Button{Visible=false};
   loginLabel.Cursor=Cursors.Hand; loginLabel.Click+=async(_,__)=>{if(auth.Enabled)await LoginAsync(auth);};
   Sharp(loginPage,945,782,300,39,"회원가입",14,true,"#061522","#16DAF7",OpenWebSignup).TextAlign=ContentAlignment.MiddleCenter;
   Sharp(loginPage,940,869,445,42,"계정이 없으신가요?  회원가입",12,false,"#061522","#9FC2E0",OpenWebSignup);
   Sharp(vpnPage,55,174,215,46,"WELTALIO",20,true);
   Sharp(vpnPage,32,223,245,30,"",10);
   Sharp(vpnPage,91,308,170,42,"홈",14,true,"#082233","#16DAF7");
   Sharp(vpnPage,91,388,170,43,"서버",14,false,"#061522","#EAF4FF",()=>MessageBox.Show("오른쪽에서 서버를 선택하세요.","서버"));
   Sharp(vpnPage,91,470,170,41,"프로필",14,false,"#061522","#EAF4FF",()=>MessageBox.Show(loggedInId??"","내 프로필"));
   Sharp(vpnPage,91,550,170,41,"설정",14,false,"#061522","#EAF4FF",()=>MessageBox.Show("홈 화면에서 서버를 선택할 수 있습니다.","설정"));
   Sharp(vpnPage,89,669,178,41,"로그아웃",13,false,"#061522","#EAF4FF",async()=>await LogoutAsync(connectButton));
   var heading=Sharp(vpnPage,472,112,570,66,"준비중...",23,true);
   connectionHeader.TextChanged+=(_,__)=>heading.Text=connectionHeader.Text;
   Sharp(vpnPage,472,180,575,40,"더 안전하고 자유로운 인터넷을 즐기세요.",11);
   Sharp(vpnPage,1330,116,190,96,"",10);
   Sharp(vpnPage,957,292,455,42,"빠른 서버 자동연결",14,true,"#061522","#EAF4FF",async()=>await AutoConnectFastestAsync());
   var selectedCaption=Sharp(vpnPage,1026,380,325,42,"한국 · 서울",15,true);
   // Recomputed on each header change: "seoul-02" gives the #02 caption and any other id gives
   // #01.
   connectionHeader.TextChanged+=(_,__)=>selectedCaption.Text=selectedServerId=="seoul-02"?"한국 · 서울 #02":"한국 · 서울 #01";
   Sharp(vpnPage,1026,428,310,36,"원하는 서버를 선택하세요",11);
   Sharp(vpnPage,1000,530,290,42,"서울 #01",14,false,"#081B2A","#EAF4FF",async()=>await PickServer(0));
   Sharp(vpnPage,1000,637,290,42,"서울 #02",14,false,"#081B2A","#EAF4FF",async()=>await PickServer(1));
   var connect=Sharp(vpnPage,420,598,322,38,"연결하기",14,true,"#071E2D");
   connect.TextAlign=ContentAlignment.MiddleCenter; connectButton.TextChanged+=(_,__)=>connect.Text=connectButton.Text;
   connect.Cursor=Cursors.Hand; connect.Click+=async(_,__)=>await ToggleVpnAsync(vpnPage);
   Sharp(vpnPage,462,663,243,48,"수동 연결",11,false,"#061522","#9FC2E0").TextAlign=ContentAlignment.MiddleCenter;
   Sharp(vpnPage,348,749,315,32,"실시간 VPN 사용량",13,true); Sharp(vpnPage,386,819,210,39,"PING",12); Sharp(vpnPage,798,819,248,39,"DOWNLOAD",12); Sharp(vpnPage,1216,819,245,39,"UPLOAD",12); Sharp(vpnPage,37,920,220,61,"",10);
   // Only the fonts of the three live metric labels are replaced.
   foreach (Label metric in new[] {pingValue, downloadValue, uploadValue}) { metric.Font = new Font("Segoe UI", 18, FontStyle.Bold, GraphicsUnit.Pixel); }
  }

  NetworkInterface OwnSstpInterface()=>NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n=>n.Name==sstpEngine.InterfaceName);
  async Task<bool> ConnectSstpNodeAsync(string node,CancellationToken cancel)
  {
   cancel.ThrowIfCancellationRequested();
   connectionHeader.Text="SSTP 회원 권한 확인";
   // Uses directoryAttempt when set, otherwise RequireDirectoryNode with kind 1. The using block
   // disposes the material whether the connect succeeds or throws.
   using(var material=await SstpConnectClient.FetchAsync(loggedInId,loggedInSecret,DeviceId(),cancel,false,false,false,directoryAttempt??RequireDirectoryNode(node,1)))
   {
    // Set before the engine starts, so StopOwnedSstp can also tear down a connect that fails
    // halfway.
    sstpOwned=true;
    connectionHeader.Text=ConnectionServerName(node)+" SSTP 연결중";
    // Cancellation is checked again after the engine returns. A cancel during the connect
    // therefore still aborts before any state is committed.
    await Task.Run(()=>sstpEngine.ConnectAsync(material,cancel)); cancel.ThrowIfCancellationRequested();
    // Takes the first IPv4 unicast address of the interface whose name matches the engine's, and a
    // missing interface or address throws.
    var nic=OwnSstpInterface(); var address=nic?.GetIPProperties().UnicastAddresses.FirstOrDefault(a=>a.Address.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork)?.Address;
    if(address==null)throw new InvalidOperationException("SSTP 터널 주소 확인 실패");
    vpnConfig="Address = "+address+"/32\n"; selectedServerId=node; loadingServers=true;
    // loadingServers stays set during the programmatic selection and is cleared in finally even if
    // the loop throws.
    try{for(int i=0;i<serverList.Items.Count;i++)if(((ServerItem)serverList.Items[i]).id==node)serverList.SelectedIndex=i;}finally{loadingServers=false;}
    ArmLiveHealth(); return true;
   }
  }
  void StopOwnedSstp()
  {
   if(!sstpOwned)return;
   // The engine runs on the thread pool and the caller blocks on the result, so the engine's
   // continuations do not need the caller's synchronization context.
   Task.Run(()=>sstpEngine.DisconnectAsync()).GetAwaiter().GetResult();
   sstpOwned=false;
  }
  bool HasEndedTcpForRegistration(long registration)
  {
   // True only for a positive registration that is still current, whose session is not revoked and
   // whose end is recorded.
   return registration>0 && registration==registrationId && !sessionRevoked && tcpEndHistory.GetEnded(registration)!=null;
  }

  async Task NotifyEndedTcpAsync(long registration,CancellationToken cancel)
  {
   cancel.ThrowIfCancellationRequested();
   // Any change of registration, revocation, close, logout or missing credentials aborts with
   // OperationCanceledException. A send happens only when an end record exists.
   if(registrationId!=registration || sessionRevoked || closingVpn || logoutOperationBusy || string.IsNullOrEmpty(loggedInId) || string.IsNullOrEmpty(loggedInSecret))throw new OperationCanceledException();
   var ended=tcpEndHistory.GetEnded(registration);
   if(ended!=null)await TcpDisconnectClient.SendAsync(ended,loggedInId,loggedInSecret,DeviceId(),cancel);
  }

  NetworkInterface OwnTcpInterface()=>NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n=>n.Name==tcpEngine.InterfaceName);
  async Task<bool> TryConnectTcpAsync(CancellationToken cancel,string preferred=null,bool onlyNode=false)
  {
   // Returns false without trying when fallback is off. With onlyNode set, the list is cut to the
   // preferred node, and it is empty when that node is not in tcpServers.
   if(!tcpFallbackEnabled)return false;
   // DisconnectVpn runs on the thread pool as the cleanup callback, and success means the fallback
   // returned a non-null result.
   return await TransportFallback.ConnectTcpAsync(onlyNode?tcpServers.Where(node=>node==preferred).ToArray():tcpServers,preferred,ConnectTcpNodeAsync,()=>Task.Run(new Action(DisconnectVpn)),cancel)!=null;
  }
  async Task<bool> ConnectTcpNodeAsync(string node,CancellationToken cancel)
  {
   cancel.ThrowIfCancellationRequested();
   connectionHeader.Text="연결 설정 확인";
   cancel.ThrowIfCancellationRequested();
   // Snapshot of the generation, compared again under the lock before the session is recorded.
   long attemptRegistration=registrationId;
   var material=await TcpConnectClient.FetchAsync(loggedInId,loggedInSecret,DeviceId(),cancel,node,directoryAttempt??RequireDirectoryNode(node,0),TakeCentralTicket(node));
   try
   {
    cancel.ThrowIfCancellationRequested(); tcpOwned=true;
    connectionHeader.Text=ConnectionServerName(material.ServerId)+" 연결중";
    await Task.Run(()=>tcpEngine.ConnectAsync(material.Profile,material.SessionName,material.Ticket,cancel)); cancel.ThrowIfCancellationRequested();
    // Only an IPv4 address whose duplicate-detection state is Preferred counts, so a tentative
    // address is not used.
    var nic=OwnTcpInterface(); var address=nic?.GetIPProperties().UnicastAddresses.FirstOrDefault(a=>a.Address.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork && a.DuplicateAddressDetectionState==DuplicateAddressDetectionState.Preferred)?.Address;
    if(address==null)throw new InvalidOperationException("TCP 터널 주소를 확인하지 못했습니다.");
    // Under tunnelOperationLock the attempt commits only if the tunnel is still owned and the
    // registration is unchanged and unrevoked. Otherwise it cancels without recording Established.
    lock(tunnelOperationLock)
    { cancel.ThrowIfCancellationRequested(); if(!tcpOwned || attemptRegistration<=0 || registrationId!=attemptRegistration || sessionRevoked)throw new OperationCanceledException(); tcpEndHistory.Established(attemptRegistration,material.ServerId,material.SessionName); }
    vpnConfig="Address = "+address+"/32\n"; selectedServerId=material.ServerId; loadingServers=true;
    try{for(int i=0;i<serverList.Items.Count;i++)if(((ServerItem)serverList.Items[i]).id==selectedServerId)serverList.SelectedIndex=i;}finally{loadingServers=false;}
    ArmLiveHealth(); return true;
   }
   finally { material.Profile=null; material.Ticket=null; material.SessionName=null; }
  }

  void StopOwnedTcp()
  {
   // Stopped receives the engine's SecurityRejected value before ownership is cleared.
   if(!tcpOwned)return; Task.Run(()=>tcpEngine.DisconnectAsync()).GetAwaiter().GetResult(); tcpEndHistory.Stopped(tcpEngine.SecurityRejected); tcpOwned=false;
  }

  internal bool ExplicitExitCleaned { get; private set; }
  protected override void OnFormClosing(FormClosingEventArgs e)
  {
   // A user close without an exit request while the tray icon shows only hides the window.
   if(e.CloseReason==CloseReason.UserClosing && !exitRequested && trayIcon.Visible)
   {
    e.Cancel=true;
    Hide();
    return;
   }
   closingVpn=true;
   // Decided before teardown from the busy flags: any pending connect, login, logout, health
   // check, SSTP ownership or blocked cleanup rules out a clean explicit exit.
   bool explicitExit=exitRequested && e.CloseReason==CloseReason.UserClosing && !connectingNow && connectionCancel==null && !logoutOperationBusy && !loginOperationBusy && !healthBusy && !sstpOwned && !connectionCleanupBlocked;
   bool cleaned=false;
   StopLiveHealth(true); connectionCancel?.Cancel();
   if(TunnelWatchdog.IsStarted || tcpOwned)
   {
    // DisconnectVpn runs only when the watchdog is started or TCP is owned. If it throws, the
    // close is cancelled and the window reopens with the error shown.
    try { DisconnectVpn(); cleaned=true; }
    catch(Exception ex) { e.Cancel=true; ShowExistingWindow(); MessageBox.Show(this,"VPN 정리를 완료하지 못해 종료를 보류했습니다. 잠시 후 트레이 메뉴에서 종료를 다시 선택해 주세요.\n"+ex.Message,"WELTALIO"); }
   }
   base.OnFormClosing(e);
   // True only when the explicit exit was allowed, cleanup ran, the close was not cancelled, and
   // no tunnel or blocked cleanup remains.
   ExplicitExitCleaned=explicitExit && cleaned && !e.Cancel && !tcpOwned && !sstpOwned && !connectionCleanupBlocked;
   if(e.Cancel)
   {
    // A user may close the window while cleanup is still blocked. Reopen the
    // UI without making the explicit exit final or losing later reconnects.
    closingVpn=false;
    exitRequested=false;
    return;
   }
   // Reached only when the close goes ahead.
   StopDirectoryUi();
  }

  internal static bool TunnelRemoved()
  {
   // Returns true only when the service does not exist. It returns false when the service still
   // opens or is marked for deletion, throws on other errors, and closes the handles in finally.
   var scm=OpenSCManager(null,null,SC_MANAGER_CONNECT);
   if(scm==IntPtr.Zero)throw new Win32Exception(Marshal.GetLastWin32Error());
   try
   {
    var service=OpenService(scm,"WireGuardTunnel$weltalio",SERVICE_QUERY_STATUS);
    if(service!=IntPtr.Zero){CloseServiceHandle(service);return false;}
    int error=Marshal.GetLastWin32Error();
    if(error==ERROR_SERVICE_DOES_NOT_EXIST)return true;
    if(error==ERROR_SERVICE_MARKED_FOR_DELETE)return false;
    throw new Win32Exception(error);
   }
   finally{CloseServiceHandle(scm);}
  }

  /// <summary>
  /// Checks before each wait, so an already removed tunnel returns at once. With 20000 ms and 150
  /// ms pauses, roughly 133 pauses happen before the TimeoutException. The pause action is passed
  /// in, so the caller decides how to wait.
  /// </summary>
  internal static void WaitUntilRemoved(Func<bool> removed,int timeoutMilliseconds,Action<int> pause)
  {
   var deadline=Stopwatch.StartNew();
   while(!removed())
   {
    if(deadline.ElapsedMilliseconds>=timeoutMilliseconds)
     throw new TimeoutException("기존 VPN 서비스가 아직 종료 중입니다. 잠시 후 다시 연결해 주세요.");
    pause(150);
   }
  }
  static void WaitForTunnelRemoval()
  {
   WaitUntilRemoved(TunnelRemoved,20000,Thread.Sleep);
  }

  async Task CheckUpdateNoticeAsync()
  {
   // Three components give major.minor.build, which UpdateNoticePolicy compares with the fetched
   // notice.
   string installed=Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
   string latest=await Task.Run(()=>{
    // Redirects are off, timeouts are 4 s and caching is disabled. A non-200 status or a declared
    // length over 8192 bytes gives null. Reads of 1 KB stop past 5 s or 8192 bytes, strict UTF-8
    // throws on bad bytes, and any exception also gives null, which means no notice.
    try{var request=(HttpWebRequest)WebRequest.Create("https://vpn-service.example/downloads/app-update.json");request.Method="GET";request.AllowAutoRedirect=false;request.Timeout=4000;request.ReadWriteTimeout=4000;request.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);using(var response=(HttpWebResponse)request.GetResponse()){if(response.StatusCode!=HttpStatusCode.OK||response.ContentLength>8192)return null;using(var stream=response.GetResponseStream()) using(var memory=new MemoryStream()){byte[] buffer=new byte[1024];int read;var timer=Stopwatch.StartNew();while((read=stream.Read(buffer,0,buffer.Length))>0){if(timer.ElapsedMilliseconds>5000||memory.Length+read>8192)return null;memory.Write(buffer,0,read);}return UpdateNoticePolicy.NewVersion(new UTF8Encoding(false,true).GetString(memory.ToArray()),installed);}}}catch{return null;}
   });
   if(latest==null || IsDisposed || Disposing)return;
   if(MessageBox.Show(this,"새 버전 "+latest+"이 있습니다.\n공식 다운로드 페이지를 열까요?\n설치는 VPN 사용을 마친 후 진행해 주세요.","WELTALIO 앱 업데이트",MessageBoxButtons.YesNo,MessageBoxIcon.Information)!=DialogResult.Yes)return;
   try{Process.Start(new ProcessStartInfo("https://vpn-service.example/"){UseShellExecute=true});}
   catch{MessageBox.Show(this,"공식 사이트 vpn-service.example에서 업데이트를 다운로드해 주세요.");}
  }

  async Task<string> AllocateServerAsync(HashSet<string> tried,
                                         CancellationToken cancel,
                                         PcHandoverPendingBudget handover=null,
                                         int firstPollLimit=PcAllocationDeadline.WaitMilliseconds)
  {
    // Cleared first so a ticket from an earlier allocation cannot be taken after this one fails.
    centralTicket=null;
    cancel.ThrowIfCancellationRequested();
    // Only visible directory nodes that have an OvEndpoint are offered.
    var visible=new HashSet<string>(directoryRefresh.Visible(directoryClock.ElapsedMilliseconds).Where(n=>n.OvEndpoint!=null).Select(n=>n.Id));
    // A manual server skips allocation: it is returned only when visible and not yet tried,
    // otherwise null.
    if(manualServerId!=null && !capacityAlternativeAllowed)
      return visible.Contains(manualServerId) && !tried.Contains(manualServerId)?manualServerId:null;
    long generation=registrationId;
    // The validity check keeps the allocation alive only while the same generation is current and
    // no revocation, logout or close has happened. With a handover it also requires the
    // subscription not to be expired.
    var state=await PcAllocationTransport.PrepareTicketAsync(
      new PcAllocationAttempt(),
      loggedInId,loggedInSecret,DeviceId(),generation,visible,tried,
      ()=>registrationId==generation && !sessionRevoked && !logoutOperationBusy && !closingVpn && (handover==null || !subscriptionExpired),
      cancel,
      // The first initial-selection allocation wait is also bounded by the
      // total pre-UI budget.
      tried.Count==0 ? (int)Math.Max(1,Math.Min(firstPollLimit,initialSelectionDeadline-ConnectionClock())) : firstPollLimit,
      label=>{},handover);
    centralTicket=state;
    cancel.ThrowIfCancellationRequested();
    centralTicketRegistration=generation;
    // The ticket and its generation are stored for TakeCentralTicket, and the ticket's serverId is
    // returned.
    return centralTicket==null?null:(string)centralTicket["serverId"];
  }
 }
}
