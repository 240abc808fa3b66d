/*
 * Checks the control server for a newer client, downloads and verifies the installer, takes the
 * tunnel down, starts the installer elevated and then shuts the app down. Timers, startup and
 * buttons all lead into CheckForUpdateSafe on a worker thread. It holds updateGate so only one
 * check runs at a time, and it marshals dialogs and progress UI to the dispatcher.
 * updateCheckBusy, updateCancelled, nextAutomaticUpdateUtc and the deferral fields are shared
 * between that worker and the UI thread. DownloadFromControl tries each origin in turn under a
 * shared time budget, and ControlJson sends JSON requests with a fallback used when DNS fails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Net;
using System.Net.NetworkInformation;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.ServiceProcess;
using System.Windows.Threading;
using System.Security.Cryptography;
using Microsoft.Win32;
using static Reliability;
public sealed partial class AtlasWindow : Window {
 private static readonly string AppVersion=RuntimeBuild.Version;
 private void CheckForUpdateSafe(bool manual) {
  // The CompareExchange gate admits one caller at a time; a second caller returns at once and only
  // a manual one is told why. The outer finally resets the gate to 0.
  if(Interlocked.CompareExchange(ref updateGate,1,0)!=0) { if(manual) ShowOwnedMessage("正在检查更新，请稍候。","软件更新",MessageBoxButton.OK,MessageBoxImage.None); return; }
  string latest="", target="";
  bool offered=false;
  bool handedOff=false;
  try {
   if(shuttingDown)return;
   // A connected tunnel does not block the check but later stops installation. A tunnel in any
   // in-between state is passed to Blocked as a reason to refuse.
   bool protectedTunnelActive=connected||tunnelState==TunnelState.Connected;
   string updateBlocked=UpdateCheckFeedback.Blocked(authBusy,connecting,false,recovering,tunnelState!=TunnelState.Disconnected&&!protectedTunnelActive);
   if(updateBlocked.Length>0){ if(manual) ShowOwnedMessage(updateBlocked,"软件更新",MessageBoxButton.OK,MessageBoxImage.None); return; }
   // Only automatic checks obey the throttle, but every check that gets this far pushes the next
   // automatic slot 15 minutes ahead.
   if(!manual && DateTime.UtcNow<nextAutomaticUpdateUtc) return;
   updateCheckBusy=true;updateCancelled=false;
   nextAutomaticUpdateUtc=DateTime.UtcNow.AddMinutes(15);
   var res=GetJson("/api/client/update","");CheckUpdateCancelled();
   latest=Convert.ToString(res["version"]);
   string url=Convert.ToString(res["url"]),hash=Convert.ToString(res["sha256"]);
   if(!Reliability.ValidUpdate(latest,url,hash)) throw new Exception("更新元数据无效，未修改当前版本");
   // A result of 0 or less means the offered version is the same as or older than AppVersion, so
   // only a manual caller hears about it.
   if(CompareVersion(latest,AppVersion)<=0) { if(manual) ShowOwnedMessage("当前已经是最新版。","软件更新",MessageBoxButton.OK,MessageBoxImage.None); return; }
   // With a live tunnel the update is only announced, never installed, so the connection is left
   // running.
   if(protectedTunnelActive) { if(manual) ShowOwnedMessage("发现新版本 "+latest+"。当前连接保持运行，下次打开客户端时再更新。","软件更新",MessageBoxButton.OK,MessageBoxImage.None); return; }
   bool force=res.ContainsKey("force") && Convert.ToBoolean(res["force"]);
   // A forced update skips the prompt filter only while the last deferral is not marked failed;
   // after a failed forced install, ShouldPrompt gets force=false.
   if(!Reliability.ShouldPrompt(latest,deferredUpdateVersion,DateTime.UtcNow,deferredUpdateUntil,manual,force && !deferredUpdateFailed)) return;
   // force skips the Yes/No dialog; otherwise the dialog runs on the UI thread and this worker
   // blocks until it gets the answer.
   bool accepted=force || Dispatcher.Invoke<bool>(delegate{return ShowUpdateChoice(latest);});
   if(!accepted) { DeferUpdate(latest,1440,false); return; }
   // Accepting records a deferral of 60 with the failure flag on before the download starts, so if
   // the install never completes, the next forced offer goes through ShouldPrompt like a normal
   // one.
   CheckUpdateCancelled();offered=true;DeferUpdate(latest,60,true);
   Dispatcher.Invoke((Action)delegate{ShowUpdateProgress(latest);});
   // A fresh GUID keeps the name unique, so FileMode.CreateNew in DownloadFromControl does not
   // meet a leftover file.
   target=Path.Combine(Path.GetTempPath(),"AtlasIP-Setup-"+latest+"-"+Guid.NewGuid().ToString("N")+".exe");
   // Progress callbacks come from the download thread and are posted with BeginInvoke, so a slow
   // UI never stalls the read loop.
   DownloadFromControl(url,target,hash,delegate(int p){Dispatcher.BeginInvoke((Action)delegate{SetUpdateProgress(p,null);});});
   CheckUpdateCancelled();
   Dispatcher.Invoke((Action)delegate{SetUpdateProgress(100,"正在校验更新包…");});
   // The hash is checked again after the download, and the embedded assembly version must equal
   // the advertised one, so a valid package for another release is rejected.
   if(!string.Equals(Sha256File(target),hash,StringComparison.OrdinalIgnoreCase))throw new Exception("更新包校验失败，当前版本不会被更改");
   if(CompareVersion(System.Reflection.AssemblyName.GetAssemblyName(target).Version.ToString(),latest)!=0)
    throw new Exception("更新包版本与发布信息不符，停止安装");
   // Tunnel teardown holds lifecycleGate so it cannot interleave with connect or recovery. Leak
   // protection must be disarmed first; otherwise the install stops and the tunnel and its state are
   // left as they were.
   lifecycleGate.Wait();
   // The prior state is kept so the catch can restore it if any teardown step throws.
   TunnelState before=tunnelState;
   try{
    CheckUpdateCancelled();
    tunnelState=TunnelState.Disconnecting;
    if(!DisarmLeakProtectionSafe())throw new Exception("网络保护尚未解除，停止更新，请先恢复网络");
    CleanupTunnelSafe();
    // If a tunnel process survives cleanup, the install is abandoned and tunnelState rolls back to
    // before.
    if(AnySingBoxAlive())throw new Exception("旧连接组件未退出，未开始安装");
    tunnelState=TunnelState.Disconnected;
   }catch{tunnelState=before;throw;}finally{lifecycleGate.Release();}
   CheckUpdateCancelled();
   // Launch and shutdown run on the UI thread. runas with UseShellExecute asks for elevation, and
   // an exception thrown here, such as a refused prompt, comes back through Invoke to the outer
   // catch.
   Dispatcher.Invoke((Action)delegate{
    Process installer=Process.Start(new ProcessStartInfo{FileName=target,UseShellExecute=true,Verb="runas"});
    if(installer==null)throw new Exception("安装程序未启动");
    installer.Dispose();
    // Set only once the installer has started, so the finally keeps the file for the installer
    // instead of deleting it.
    handedOff=true;
    // shuttingDown is set before Shutdown, so the finally does not touch the progress window again
    // and the error path shows no message.
    if(updateClock!=null)updateClock.Stop();shuttingDown=true;allowExit=true;CloseUpdateProgress();
    if(trayIcon!=null){trayIcon.Visible=false;trayIcon.Dispose();}
    System.Windows.Application.Current.Shutdown();
   });
  } catch(OperationCanceledException) {
   // A cancel backs off automatic checks for an hour, with no report and no message.
   nextAutomaticUpdateUtc=DateTime.UtcNow.AddHours(1);
  } catch(Exception e) {
   ErrorReporting.CaptureException(e,"update",0L,0,false,false,0);
   nextAutomaticUpdateUtc=DateTime.UtcNow.AddHours(1);
   // latest is filled as soon as the server answers, so a bad package or a failed download still
   // defers that version.
   if(latest!="")DeferUpdate(latest,60,true);
   // Only a user who asked, or who already accepted an offer, sees the failure; automatic checks
   // stay silent.
   if(!shuttingDown && (manual || offered)) ShowOwnedMessage("更新未完成："+Error(e)+"\n当前版本已保留，无需卸载重装。","软件更新",MessageBoxButton.OK,MessageBoxImage.Warning);
  } finally {
   if(!shuttingDown)Dispatcher.Invoke((Action)delegate{CloseUpdateProgress();});
   // Partial or rejected downloads are removed; delete errors are ignored.
   if(!handedOff && !string.IsNullOrEmpty(target)) try{File.Delete(target);}catch{}
   updateCheckBusy=false;Interlocked.Exchange(ref updateGate,0);
  }
 }
 /// <summary>
 /// Automatic checks: the first about 20 s after start, once startup recovery is done, then every
 /// 5 minutes; CheckForUpdateSafe itself spaces real requests at least 15 minutes apart.
 /// </summary>
 private void SetupUpdateMonitor(){
  updateClock=new DispatcherTimer{Interval=TimeSpan.FromMinutes(5)};
  // Ticks pass automatic=true, so they return early while a button operation holds
  // updateCheckBusy.
  updateClock.Tick+=async delegate{await CheckForUpdatesAsync(true,false,false,0);};
  updateClock.Start();
  // Not awaited: this first check waits 20 s, then waits for initialCleanup inside
  // CheckForUpdatesAsync.
  CheckForUpdatesAsync(true,false,true,20000);
 }
 /// <summary>
 /// An automatic check that is already running is waited out for up to 15 s; a click that still
 /// finds the update path busy is told so and leaves the button as it was.
 /// </summary>
 private async Task<bool> EnterUpdateAsync(Button button){
  if(shuttingDown)return false;
  button.IsEnabled=false;button.Content="正在检查…";
  // Polls every 200 ms, up to 75 polls before the 15000 ms cap.
  for(int waited=0;Volatile.Read(ref updateGate)!=0&&waited<15000;waited+=200)await Task.Delay(200);
  // updateCheckBusy can still be true after the gate clears, when another button operation owns
  // the update path.
  if(shuttingDown||updateCheckBusy){RestoreUpdateButton(button);if(!shuttingDown)ShowOwnedMessage("正在检查更新，请稍候。","软件更新",MessageBoxButton.OK,MessageBoxImage.None);return false;}
  // Held for the whole operation, so connect and sign-in stay out until the button is restored.
  updateCheckBusy=true;return true;
 }
 /// <summary>
 /// Only clears the flag EnterUpdateAsync set; the button is re-enabled separately by
 /// RestoreUpdateButton.
 /// </summary>
 private void ExitUpdateOperation(){updateCheckBusy=false;}
 private void RestoreUpdateButton(Button button){button.IsEnabled=true;button.Content="检查更新";}
 private async Task CheckForUpdatesAsync(bool automatic,bool manual,bool afterStartup,int delayMs){
  if(delayMs>0)await Task.Delay(delayMs);
  // Cleanup failures are swallowed; the check only needs cleanup to have finished.
  if(afterStartup){try{if(initialCleanup!=null)await initialCleanup;}catch{}}
  // An automatic check never runs inside a button's update operation or during shutdown.
  if(automatic&&(shuttingDown||updateCheckBusy))return;
  // CheckForUpdateSafe blocks on dialogs and downloads, so it runs on a pool thread.
  await Task.Run(delegate{CheckForUpdateSafe(manual);});
 }
 private void ShowUpdateUnavailable(string reason,bool manual,bool loginPage,bool automatic){
  // Only a manual, non-automatic request while the app is not shutting down shows a message.
  if(automatic||!manual||shuttingDown)return;
  ShowOwnedMessage("暂时无法检查更新："+reason+(loginPage?"\n可以先登录使用，稍后再检查更新。":"\n当前版本可继续使用，无需卸载重装。"),"软件更新",MessageBoxButton.OK,MessageBoxImage.Information);
 }
 /// <summary>
 /// Runs on a worker thread for the sidebar button, which holds connecting (spinner, cancel on
 /// click) while sign-in, recovery or a tunnel change is still in progress. Once they settle it
 /// drops connecting, which CheckForUpdateSafe refuses, and runs the real manual check; the
 /// operation's updateCheckBusy keeps connect out meanwhile.
 /// </summary>
 private void WaitForUpdateReadiness(){
  var wait=Stopwatch.StartNew();
  // Connected counts as settled, because CheckForUpdateSafe then only announces the update; states
  // between Disconnected and Connected keep the loop waiting.
  while(authBusy||recovering||(tunnelState!=TunnelState.Disconnected&&tunnelState!=TunnelState.Connected)){
   if(cancelRequested){cancelRequested=false;throw new OperationCanceledException("已取消检查更新");}
   // At 200 ms per pass, the 30000 ms limit is about 150 passes.
   if(wait.ElapsedMilliseconds>=30000)throw new System.TimeoutException("连接正在处理中，请稍后再检查更新。");
   Thread.Sleep(200);
  }
  connecting=false;
  CheckForUpdateSafe(true);
 }
 private bool ShowUpdateChoice(string latest){
  return ShowOwnedMessage("发现新版本 "+latest+"（当前 "+AppVersion+"）。\n\n现在下载并安装吗？安装前会断开加速并恢复普通网络。","软件更新",MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes;
 }
 private void ShowUpdateProgress(string latest){
  // Any earlier progress window is closed first, so updateWindow refers only to the one being
  // shown.
  CloseUpdateProgress();
  updateStatus=new TextBlock{Text="正在下载新版本 "+latest+"…",Margin=new Thickness(0,0,0,12)};
  updateProgress=new ProgressBar{Minimum=0,Maximum=100,Height=18};
  var cancel=new Button{Content="取消更新",Width=100,Height=32,Margin=new Thickness(0,16,0,0),HorizontalAlignment=HorizontalAlignment.Right};
  var panel=new StackPanel{Margin=new Thickness(24)};panel.Children.Add(updateStatus);panel.Children.Add(updateProgress);panel.Children.Add(cancel);
  var window=new Window{Title="软件更新",Width=420,Height=190,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterOwner,Owner=this,ShowInTaskbar=false,Content=panel};
  // Closing the window by hand cancels the download the same way as the button.
  cancel.Click+=delegate{updateCancelled=true;cancel.IsEnabled=false;updateStatus.Text="正在取消更新…";};
  // The identity check means a close by CloseUpdateProgress, which clears updateWindow first, does
  // not count as a user cancel.
  window.Closed+=delegate{if(updateWindow==window){updateCancelled=true;updateWindow=null;}};
  updateWindow=window;window.Show();
 }
 private void SetUpdateProgress(int percent,string status){
  // Progress posts that arrive after the window has closed are dropped.
  if(updateWindow==null)return;
  updateProgress.Value=Math.Max(0,Math.Min(100,percent));
  // A null status shows the percent, for example 37 gives download text ending in "37%".
  updateStatus.Text=status??"正在下载更新… "+percent+"%";
 }
 private void CloseUpdateProgress(){
  var window=updateWindow;updateWindow=null;
  if(window!=null)window.Close();
 }
 private IEnumerable<string> UpdateOrigins() {
  string[] baked={"https://control-a.example:2083","https://control-b.example:2083","https://mirror.example"};
  // Built-in origins come first, then the API candidates' keys. Case-insensitive duplicates are
  // removed so each origin is tried once.
  return baked.Concat(ApiCandidates(null).Select(candidate=>candidate.Key)).Distinct(StringComparer.OrdinalIgnoreCase);
 }
 /// <summary>
 /// The url from the update metadata is appended to each origin as a path.
 /// </summary>
 private void DownloadFromControl(string path, string target, string hash, Action<int> progress=null) {
  Exception last=null;
  Stopwatch overall=Stopwatch.StartNew();
  string reportId=Guid.NewGuid().ToString("N");
  string[] reportIdentity=ErrorReporting.RequestIdentity("", "/download/AtlasIP-Setup.exe");
  int attempts=0;
  Stopwatch attemptWatch=new Stopwatch();
  foreach(string origin in UpdateOrigins()) {
   // Each attempt gets at most 45 s and never more than what is left of 180 s; for example, after
   // 150 s the next origin gets 30 s, and at 180 s the loop stops.
   int remainingMs=(int)Math.Min(45000L,180000L-overall.ElapsedMilliseconds);
   if(remainingMs<=0)break;
   try {
    attempts++;attemptWatch.Restart();
    CheckUpdateCancelled();
    HttpWebRequest raw=(HttpWebRequest)WebRequest.Create(origin+path);
    raw.UserAgent="AtlasIP-Windows/"+AppVersion;raw.Headers["X-Atlas-Continuity"]="v1";raw.Timeout=Math.Min(7000,remainingMs);
    raw.ReadWriteTimeout=Math.Min(8000,remainingMs);
    // Proxy=null sends the request directly, ignoring system proxy settings.
    raw.Proxy=null;
    TrustedServerClock.Configure(raw);
    // The timer aborts the request when this attempt's budget runs out, which bounds a stall
    // beyond the per-call timeouts.
    using(Timer deadline=new Timer(delegate{raw.Abort();},null,remainingMs,Timeout.Infinite))
    using(HttpWebResponse response=(HttpWebResponse)raw.GetResponse())
    using(Stream input=response.GetResponseStream())
    using(FileStream output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None)) {
     long expected=response.ContentLength;long total=0;
     // A missing Content-Length, or one above 134217728 bytes (128 MiB), is refused before
     // anything is written.
     if(expected<=0 || expected>134217728) throw new IOException("更新包大小异常");
     byte[] buffer=new byte[65536];int reported=-1,n;
     while((n=input.Read(buffer,0,buffer.Length))>0) {
      CheckUpdateCancelled();
      if(overall.ElapsedMilliseconds>180000)throw new System.TimeoutException("更新包下载总时限已到");
      // A server that sends more than it declared is cut off here.
      total+=n;if(total>134217728 || total>expected)throw new IOException("更新包超出声明大小");
      output.Write(buffer,0,n);
      // Slow-origin cutoff: after 12 s an attempt must have received min(expected, 524288) bytes.
      // A 40 MB package needs 512 KiB by then, or the next origin is tried.
      if(attemptWatch.ElapsedMilliseconds>=12000 && total<Math.Min(expected,524288))throw new System.TimeoutException("当前更新入口下载过慢");
      // The callback fires only when the whole percent changes, so at most 101 times rather than
      // once per 64 KiB read.
      if(progress!=null) { int percent=(int)Math.Min(100,total*100/expected); if(percent!=reported) { reported=percent; progress(percent); } }
     }
     if(total!=expected)throw new IOException("更新包下载不完整");
     // Flush(true) writes the bytes through to disk before Sha256File reads the file.
     output.Flush(true);
    }
    // Checking per origin lets a bad mirror fall through to the next one.
    if(!string.Equals(Sha256File(target),hash,StringComparison.OrdinalIgnoreCase))throw new IOException("更新包校验失败");
    ErrorReporting.CaptureRecovery(origin,"/download/AtlasIP-Setup.exe",reportId,attemptWatch.ElapsedMilliseconds,attempts,200,reportIdentity[0],reportIdentity[1]);
    return;
   } catch(OperationCanceledException) { throw;
   } catch(Exception x) {
    DiagnosticFault.Attach(x,DiagnosticEndpoint(origin),"/download/AtlasIP-Setup.exe",reportId,DiagnosticFault.Slot(origin));
    DiagnosticFault.BindIdentity(x,reportIdentity[0],reportIdentity[1]);
    ErrorReporting.CaptureException(x,"update",attemptWatch.ElapsedMilliseconds,attempts,false,false,0);
    last=x;
    // The file has to go because the next attempt opens it with CreateNew.
    try{File.Delete(target);}catch{}
   }
  }
  // Only the last origin's error is kept as the inner exception.
  throw new Exception("更新包下载失败，请稍后重试。",last);
 }
 /// <summary>
 /// Sends a GET when payload is null, otherwise a JSON POST. status stays 0 unless a response path
 /// sets it.
 /// </summary>
 private Dictionary<string,object> ControlJson(string baseUrl,string path,Dictionary<string,object> payload,string auth,int timeout,out int status) {
  status=0;
  string body;
  long serverNowMs;
  var client=(TimedWebClient)Client(auth,timeout);
  try {
   using(client) {
    try{
     if(payload==null) body=client.DownloadString(baseUrl+path);
     else { client.Headers[HttpRequestHeader.ContentType]="application/json";body=client.UploadString(baseUrl+path,"POST",json.Serialize(payload)); }
     status=client.LastHttpStatus;
     serverNowMs=client.ServerNowMs;
    }catch(WebException x){if(client.DeadlineExpired&&x.Status==WebExceptionStatus.RequestCanceled)throw new WebException("Request deadline exceeded",x,WebExceptionStatus.Timeout,x.Response);throw;}
   } } catch(WebException first) {
    // Only a DNS failure for a host with a fallback address is retried; any other error propagates
    // unchanged.
    if(first.Status!=WebExceptionStatus.NameResolutionFailure
     || ControlAddressFallback.Address(new Uri(baseUrl))==null)throw;
    ControlResponse recovered;
    try {
     // TLS, IO and socket errors from the fallback are rewrapped as WebExceptions with matching
     // statuses, so callers handle both paths alike.
     recovered=ControlAddressFallback.Recover(first,new Uri(baseUrl+path),
      payload==null?null:json.Serialize(payload),auth,AppVersion,timeout);
    } catch(System.Security.Authentication.AuthenticationException x) {
     throw new WebException("Control TLS validation failed",x,WebExceptionStatus.TrustFailure,null);
    } catch(IOException x) {
     throw new WebException("Control connection interrupted",x,WebExceptionStatus.ReceiveFailure,null);
    } catch(System.Net.Sockets.SocketException x) {
     throw new WebException("Control connection failed",x,WebExceptionStatus.ConnectFailure,null);
    }
    status=recovered.Status;
    // A non-2xx fallback reply becomes a control HTTP error, just as a failed direct request
    // throws.
    if(status<200 || status>=300)throw DiagnosticFault.ControlHttpError(status,recovered.Body);
    body=recovered.Body;
    serverNowMs=recovered.ServerNowMs;
   }
  Dictionary<string,object> response;
  try{ response=Dict(json.DeserializeObject(body)); }catch(Exception parse){throw DiagnosticFault.InvalidResponse(parse);}
  // For connect-config responses, the server time captured with the reply is added under an extra
  // key.
  if(path.Contains("connect-config"))response["_atlasHttpsResponseTimeMs"]=serverNowMs;
  return response;
 }
 private void OnMobilePanelLoaded(object s,RoutedEventArgs e){OptimizeMobilePanelUi();}
 private void RecoverOrdinaryNetworkUnderGate(){
  // Startup recovery runs under lifecycleGate like tunnel teardown, and sets Disconnected only if
  // recovery returns normally.
  lifecycleGate.Wait();try{RecoverOrdinaryNetworkAtStartupSafe();tunnelState=TunnelState.Disconnected;}finally{lifecycleGate.Release();}
 }
 private async void OnLoaded(object s,RoutedEventArgs e){
  // The automatic check waits for initial cleanup and Restore; cleanup errors are ignored here.
  try{await initialCleanup;}catch{}
  await Restore();
  // manual=false, so the 15-minute throttle applies and failures stay silent.
  await Task.Run(delegate{CheckForUpdateSafe(false);});
 }
 private async void CheckUpdateButtonClick(object s,RoutedEventArgs e){
  var b=(Button)s; b.IsEnabled=false;b.Content="正在检查…";
  // The button is restored in finally whatever the outcome of the check.
  try{ await Task.Run(delegate{ CheckForUpdateSafe(true); }); }finally{ b.IsEnabled=true;b.Content="检查更新"; }
 }
 private async void CheckUpdateSecondaryClick(object s,RoutedEventArgs e){
  var b=(Button)s; b.IsEnabled=false;b.Content="正在检查…";
  try{ await Task.Run(delegate{ CheckForUpdateSafe(true); }); }finally{ b.IsEnabled=true;b.Content="检查更新"; }
 }
 private bool CheckPhysicalNetwork(){ return PhysicalNetworkAvailableSafe();}
 private bool CheckTunnelComponent(){ return AnySingBoxAlive();}
 private string DetectExpectedPublicIp(){ return DetectPublicIpForExpected(publicIp); }
 private string RunConnectWorkflow(){ return ConnectWorkflowSafe(ConnectionCandidates()); }
 /// <summary>
 /// Cleanup is verified first, then the DNS cache is flushed and the IP destination cache is
 /// cleared, each run capped by the 15000 passed to RunBounded.
 /// </summary>
 private void RepairNetworkStack(){ VerifyCleanupForMaintenanceSafe(); Reliability.RunBounded(Path.Combine(Environment.SystemDirectory,"ipconfig.exe"),"/flushdns",15000); Reliability.RunBounded(Path.Combine(Environment.SystemDirectory,"netsh.exe"),"interface ip delete destinationcache",15000); }
 /// <summary>
 /// Convert.ToString turns null into an empty string, so a null name simply does not match; the
 /// comparison ignores case.
 /// </summary>
 private static bool IsRemoteDesktopClient(object x){ return string.Equals(Convert.ToString(x),"mstsc.exe",StringComparison.OrdinalIgnoreCase); }
 private static bool IsRemoteDesktopApp(object x){ return string.Equals(Convert.ToString(x),"msrdc.exe",StringComparison.OrdinalIgnoreCase); }
 /// <summary>
 /// Entry whose ToString shows Label while Id carries the value.
 /// </summary>
 private sealed class MobileLineChoice {
  public string Id;
  public string Label;
  public override string ToString(){ return Label; }
 }
}
