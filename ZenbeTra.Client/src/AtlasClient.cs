/*
 * Drives the client window's account and tunnel lifecycle: logging in, registering, restoring a
 * saved session, logging out and exiting, plus the single-instance entry point. Each auth action
 * takes a new value of the shared authEpoch counter, and exit or logout bumps that counter too, so
 * a network reply that arrives late is dropped instead of overwriting newer state. Logout and Exit
 * wait on lifecycleGate before running the tunnel cleanup on a worker thread. The saved session is
 * a newline-joined record that LoginAuthorizationModule encrypts for the current Windows user.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MessageBox=System.Windows.MessageBox;
using Application=System.Windows.Application;
using Window=System.Windows.Window;
using Button=System.Windows.Controls.Button;
using TextBox=System.Windows.Controls.TextBox;
using NotifyIcon=System.Windows.Forms.NotifyIcon;
using NotifyBalloonIcon=System.Windows.Forms.ToolTipIcon;
using IOPath=System.IO.Path;
using IOFile=System.IO.File;
using HorizontalAlignment=System.Windows.HorizontalAlignment;
using Color=System.Windows.Media.Color;
using Brush=System.Windows.Media.Brush;
using System.Diagnostics.Eventing.Reader;
using System.IO.Pipes;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Forms;
using WpfMouseButtonEventArgs=System.Windows.Input.MouseButtonEventArgs;
using Point=System.Windows.Point;
using NotifyMouseButtons=System.Windows.Forms.MouseButtons;
using NotifyMouseEventArgs=System.Windows.Forms.MouseEventArgs;
using ListBox=System.Windows.Controls.ListBox;
using Image=System.Windows.Controls.Image;
public sealed partial class AtlasWindow : Window{
 /// <summary>
 /// Explicit values fix each state's number; Faulted is set whenever cleanup during exit or logout
 /// throws.
 /// </summary>
 enum TunnelState{Disconnected=0,Connecting=1,Connected=2,Disconnecting=3,Repairing=4,Faulted=5};
 /// <summary>
 /// If cleanup throws, the catch restores flags and timers and shows a message, so the window stays
 /// open for a retry.
 /// </summary>
 private async void Exit(){
  if(exitInProgress)return;
  // Bumping authEpoch makes any login or restore still awaiting the server discard its result.
  exitInProgress=true;shuttingDown=true;updateCancelled=true;Interlocked.Increment(ref authEpoch);if(updateClock!=null)updateClock.Stop();if(healthClock!=null)healthClock.Stop();if(refreshClock!=null)refreshClock.Stop();cancelRequested=true;recovering=false;IsEnabled=false;
  try{
  // Waiting on the gate lets a running Logout finish its own cleanup before this one starts.
  await lifecycleGate.WaitAsync();
  try{tunnelState=TunnelState.Disconnecting;await Task.Run(VerifyCleanupForMaintenanceSafe);tunnelState=TunnelState.Disconnected;}
  finally{lifecycleGate.Release();}
  // allowExit is set just before Close so a close handler can tell a real exit from hiding the
  // window.
  if(trayIcon!=null){trayIcon.Visible=false;trayIcon.Dispose();}allowExit=true;Close();
  }catch(Exception e){shuttingDown=false;exitInProgress=false;cancelRequested=false;IsEnabled=true;tunnelState=TunnelState.Faulted;if(updateClock!=null)updateClock.Start();if(healthClock!=null)healthClock.Start();if(account!=null&&refreshClock!=null)refreshClock.Start();live.Text="网络恢复未完成，请重试恢复网络";ShowOwnedMessage("退出前未能完全恢复网络："+Error(e)+"\n客户端已保留，请重试恢复网络，无需卸载重装。","退出未完成",MessageBoxButton.OK,MessageBoxImage.Warning);}
 }
 private async void Logout(){
  // The epoch bump cancels a pending login; its finally then skips SetAuthBusy(false), leaving
  // this call in charge of the busy state.
  if(authBusy||shuttingDown)return;Interlocked.Increment(ref authEpoch);SetAuthBusy(true);cancelRequested=true;
  await lifecycleGate.WaitAsync();
  try{
  tunnelState=TunnelState.Disconnecting;recovering=false;
  await Task.Run(VerifyCleanupForMaintenanceSafe);
  tunnelState=TunnelState.Disconnected;ResetDisconnectedSafe();if(refreshClock!=null)refreshClock.Stop();
  // Credentials are cleared only after cleanup succeeded; if it throws, the user stays logged in.
  token="";account=null;ErrorReporting.SetSessionToken("");DeleteLocalAuthorizationSafe();dashboard.Visibility=Visibility.Collapsed;login.Visibility=Visibility.Visible;
  }catch(Exception e){tunnelState=TunnelState.Faulted;ShowOwnedMessage("网络恢复未完成，暂未退出账号："+Error(e),"退出账号未完成",MessageBoxButton.OK,MessageBoxImage.Warning);}
  finally{cancelRequested=false;lifecycleGate.Release();SetAuthBusy(false);}
 }
 private async void Login(){
  string username=null,password=null;
  // Example: if epoch is 5 and a logout raises authEpoch to 6 while the request runs, the check
  // below sees 5 != 6 and returns without storing the token.
  if(authBusy||shuttingDown||updateCheckBusy)return;username=user.Text;password=pass.Password;if(string.IsNullOrWhiteSpace(username)||password.Length==0){ShowOwnedMessage("请输入账号和密码。","登录未完成",MessageBoxButton.OK,MessageBoxImage.Information);return;}int epoch=++authEpoch;SetAuthBusy(true);ErrorReporting.SetLoginAttempt(username);
  // The request carries a 12000 timeout and an empty token, since no session exists yet.
  try{string key;Keys();key=publicKey;var r=await Task.Run(()=>Post("/api/client/login",new Dictionary<string,object>{{"username",username},{"password",password},{"deviceId",Fingerprint()},{"deviceName",Environment.MachineName},{"platform","Windows"},{"publicKey",key},{"clientVersion",AppVersion}},"",12000));
   if(shuttingDown||epoch!=authEpoch)return;
   // A missing token or account entry throws here and is reported through the catch below.
   string newToken=Convert.ToString(r["token"]);var newAccount=Dict(r["account"]);
   if(string.IsNullOrWhiteSpace(newToken))throw new Exception("服务器未返回有效登录凭据");
   // A failed SaveSession does not undo the login; it only warns that the next start will ask for
   // a password again.
   token=newToken;account=newAccount;ErrorReporting.SetSessionToken(newToken);pass.Clear();var persisted=true;try{SaveSession();}catch{persisted=false;}SaveAccountCacheSafe();ShowAccount();if(!persisted)live.Text="已登录；本机登录缓存无法保存，下次需重新登录，无需重装。";
  }catch(Exception e){ErrorReporting.CaptureException(e,"login");if(!shuttingDown&&epoch==authEpoch)ShowOwnedMessage(Error(e),"登录未完成",MessageBoxButton.OK,MessageBoxImage.Warning);}
  finally{ErrorReporting.ClearLoginAttempt();if(epoch==authEpoch)SetAuthBusy(false);}
 }
 private async void Register(){
  string username=null,password=null;
  // Unlike Login, the username is trimmed, and RegistrationInput returns an empty string when the
  // input is acceptable.
  if(authBusy||shuttingDown||updateCheckBusy)return;username=user.Text.Trim();password=pass.Password;string problem=RegistrationInput.Problem(username,password);if(problem.Length>0){ShowOwnedMessage(problem,"请检查注册信息",MessageBoxButton.OK,MessageBoxImage.Information);return;}int epoch=++authEpoch;SetAuthBusy(true);ErrorReporting.SetLoginAttempt(username);
  try{await Task.Run(()=>Post("/api/client/register",new Dictionary<string,object>{{"username",username},{"password",password}},"",12000));if(!shuttingDown&&epoch==authEpoch)ShowOwnedMessage("注册成功，现在可以登录。专属 IP 由管理员后台分配。","注册完成",MessageBoxButton.OK,MessageBoxImage.Information);
  }catch(Exception e){ErrorReporting.CaptureException(e,"register");if(!shuttingDown&&epoch==authEpoch)ShowOwnedMessage(Error(e),"注册未完成",MessageBoxButton.OK,MessageBoxImage.Warning);}
  finally{ErrorReporting.ClearLoginAttempt();if(epoch==authEpoch)SetAuthBusy(false);}
 }
 /// <summary>
 /// Called without user input at startup; every early return still passes through the finally that
 /// clears the busy state.
 /// </summary>
 private async Task Restore(){
  if(authBusy||shuttingDown)return;int epoch=++authEpoch;SetAuthBusy(true);
  try{
  if(!IOFile.Exists(SessionFile))return;
  string[] p;
  // A file that cannot be decrypted, for example one written under another Windows user, is left
  // in place and only reported.
  try{var encrypted=IOFile.ReadAllBytes(SessionFile);p=Encoding.UTF8.GetString(LoginAuthorizationModule.Unprotect(encrypted)).Split('\n');}catch{live.Text="本机登录缓存不可读取，请重新登录，无需卸载。";return;}
  // Expected line order is token, private key, public key, username; fewer than four lines is
  // ignored silently.
  if(p.Length<4)return;var savedToken=p[0];privateKey=p[1];publicKey=p[2];user.Text=p[3];token=savedToken;ErrorReporting.SetSessionToken(savedToken);
  // On success the fresh account replaces the cache and the method returns before the offline
  // fallback.
  try{var g=await Task.Run(()=>Dict(GetJson("/api/client/account",savedToken)["account"]));if(shuttingDown||epoch!=authEpoch)return;account=g;SaveAccountCacheSafe();ShowAccount();return;
  }catch(WebException x){ErrorReporting.CaptureException(x,"restore");if(IsAuthorizationFailure(x)){DeleteLocalAuthorizationSafe();token="";account=null;ErrorReporting.SetSessionToken("");return;}}catch{}
  // Reached only when the server could not be used for a reason other than rejected authorization.
  if(shuttingDown||epoch!=authEpoch)return;
  // With no cached account the session is treated as absent, though the key pair read above stays
  // loaded.
  account=LoadAccountCacheSafe();if(account!=null)ShowAccount();else{token="";account=null;ErrorReporting.SetSessionToken("");}
  }finally{if(epoch==authEpoch)SetAuthBusy(false);}
 }
}
public static class Program {
 /// <summary>
 /// Kept in a static field so the named mutex stays owned for the whole time the app runs.
 /// </summary>
 static System.Threading.Mutex instanceMutex;
 /// <summary>
 /// A named mutex in the Global namespace limits the client to one copy per machine across
 /// sessions, not only per user.
 /// </summary>
 [STAThread] public static void Main(){try{bool ownsInstance;instanceMutex=new System.Threading.Mutex(true,"Global\\ZenbeTra.Client.Singleton",out ownsInstance);if(!ownsInstance){MessageBox.Show("凌境游戏加速器已经在本机运行，请从系统托盘打开。","凌境游戏加速器",MessageBoxButton.OK,MessageBoxImage.Information);return;}ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;string errorPath=IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZenbeTra","error-reporting.txt");ErrorReporting.Initialize(errorPath);AppDomain.CurrentDomain.UnhandledException+=delegate(object s,UnhandledExceptionEventArgs e){ErrorReporting.CaptureException(e.ExceptionObject as Exception,"runtime");};Application app=new Application();app.DispatcherUnhandledException+=delegate(object s,System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e){ErrorReporting.CaptureException(e.Exception,"runtime");};app.Run(new AtlasWindow());
 }catch(Exception ex){
  ErrorReporting.CaptureException(ex,"startup");
  string folder=IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZenbeTra");
  // The startup error is also written to a plain file in case the reporter itself failed.
  System.IO.Directory.CreateDirectory(folder);IOFile.WriteAllText(IOPath.Combine(folder,"startup-error.txt"),ex.ToString(),Encoding.UTF8);
  MessageBox.Show("客户端启动未完成，请重新打开；如仍失败，请联系管理员。","凌境游戏加速器启动失败",MessageBoxButton.OK,MessageBoxImage.Error);
 }finally{ if(instanceMutex!=null){try{instanceMutex.ReleaseMutex();}catch{}instanceMutex.Dispose();}}}
}
/// <summary>
/// Uses Windows DPAPI with CurrentUser scope and no extra entropy, so only the same Windows account
/// on this machine can decrypt the data.
/// </summary>
internal static class LoginAuthorizationModule {
 public static byte[] Protect(byte[] plain){return ProtectedData.Protect(plain,null,DataProtectionScope.CurrentUser);}
 public static byte[] Unprotect(byte[] encrypted){return ProtectedData.Unprotect(encrypted,null,DataProtectionScope.CurrentUser);}
}
