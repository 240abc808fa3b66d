using System; using System.Diagnostics; using System.IO; using System.Security.AccessControl; using System.Security.Principal; using System.Text; using System.Threading; using System.Threading.Tasks; using System.Security.Cryptography;
internal static class Reliability {
 /// <summary>
 /// Data is flushed to disk before the temporary file replaces the target, so readers see either
 /// the old content or the new, never a partial file. A leftover temporary file is always deleted.
 /// </summary>
 internal static void AtomicWrite(string target,byte[] bytes){Directory.CreateDirectory(Path.GetDirectoryName(target));string tmp=target+"."+Guid.NewGuid().ToString("N")+".new";try{using(var stream=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}if(File.Exists(target))File.Replace(tmp,target,null);else File.Move(tmp,target);}finally{if(File.Exists(tmp))File.Delete(tmp);}}
 internal static bool ValidUpdate(string version,string path,string hash){Version parsed;if(!Version.TryParse(version,out parsed)||parsed.Major<1||version!=parsed.ToString())return false;if(string.IsNullOrEmpty(path)||!path.StartsWith("/download/",StringComparison.Ordinal)||path.Contains("..")||path.Contains("\\")||path.Contains("\r")||path.Contains("\n")||path.Contains("#"))return false;if(hash==null||hash.Length!=64)return false;foreach(char c in hash)if(!Uri.IsHexDigit(c))return false;return true;}
 internal static bool ShouldPrompt(string latest,string deferred,DateTime now,DateTime until,bool manual,bool force){return manual||force||latest!=deferred||now>=until;}
 internal static bool RetryHttp(int status){return status>=500||status==408;}
 internal static string ComponentAdvice(string message){string text=(message??"").ToLowerInvariant();if(text.Contains("组件缺失")||text.Contains("找不到指定文件"))return "安装组件缺失，请运行完整安装包进行覆盖修复，无需先卸载。";if(text.Contains("1223")||text.Contains("用户取消"))return "已取消管理员授权。请重新连接并允许凌境的授权提示，无需重装。";return "连接组件未就绪。请先点击“恢复网络”，再重试；若 Windows 提示需要重启，先重启电脑。仍失败请提供连接诊断，不要反复卸载重装。";}
 /// <summary>
 /// Both output streams are drained asynchronously so that a full pipe cannot stall the child. A
 /// timeout, unread output or a non-zero exit code throws rather than returning.
 /// </summary>
 internal static string RunBounded(string file,string arguments,int timeoutMs){var psi=new ProcessStartInfo{FileName=file,Arguments=arguments,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};using(var process=Process.Start(psi)){if(process==null)throw new IOException("无法启动维护工具");var output=process.StandardOutput.ReadToEndAsync();var error=process.StandardError.ReadToEndAsync();if(!process.WaitForExit(timeoutMs)){try{process.Kill();process.WaitForExit(1000);}catch{}throw new TimeoutException("维护工具超时；未声明操作成功");}if(!Task.WaitAll(new Task[]{output,error},2000))throw new TimeoutException("维护工具输出读取超时");if(process.ExitCode!=0)throw new IOException("维护工具返回错误码 "+process.ExitCode);return output.Result;}}
}
internal sealed class StartupFence:IDisposable {
 private Mutex mutex;
 private StartupFence(Mutex value){mutex=value;}
 /// <summary>
 /// Authenticated users get Modify and Synchronize rights so that processes running in different
 /// sessions or at different privilege levels share one fence. If creating the mutex is denied
 /// because another process made it first, it is opened instead.
 /// </summary>
 internal static StartupFence Enter(int timeout,Action cancel){var sd=new MutexSecurity();sd.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid,null),MutexRights.Modify|MutexRights.Synchronize,AccessControlType.Allow));sd.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),MutexRights.FullControl,AccessControlType.Allow));
  string name="Global\\ZenbeTra.StartupFence.v2";Mutex candidate;
  try{candidate=Mutex.OpenExisting(name,MutexRights.Modify|MutexRights.Synchronize);}catch(WaitHandleCannotBeOpenedException){bool created;try{candidate=new Mutex(false,name,out created,sd);}catch(UnauthorizedAccessException){candidate=Mutex.OpenExisting(name,MutexRights.Modify|MutexRights.Synchronize);}}
  Stopwatch timer=Stopwatch.StartNew();
  // cancel runs before each wait of at most 100 ms, so it can abort the loop by throwing. An
  // abandoned mutex still counts as acquired, and on any failure the handle is disposed.
  try{do{cancel();try{if(candidate.WaitOne(Math.Min(100,Math.Max(0,timeout-(int)timer.ElapsedMilliseconds))))return new StartupFence(candidate);}catch(AbandonedMutexException){return new StartupFence(candidate);}}while(timer.ElapsedMilliseconds<timeout);throw new TimeoutException("连接组件仍在退出，请稍后重试，无需重装");}catch{candidate.Dispose();throw;}}
 public void Dispose(){if(mutex!=null){try{mutex.ReleaseMutex();}finally{mutex.Dispose();mutex=null;}}}
}
