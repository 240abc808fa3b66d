/*
 * Supplies helpers for durable file writes, checks on update metadata, version comparison, bounded
 * child processes and stopping the core process. ProcessIdentity identifies a running process by
 * its executable image path. StartupFence serializes startup across sessions and elevation levels
 * through one named global mutex. CoreShutdown stops the core in two steps: RequestGraceful
 * launches a helper executable with "--stop-core pid ticks", and the helper then runs
 * RunSignalHelper, which attaches to the core's console and sends Ctrl+Break. Before signalling,
 * RunSignalHelper checks the image path and start time twice, so a reused pid does not pass as the
 * core.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

internal static class Reliability {
	/// <summary>
	/// Writes to a unique temporary file beside the target and flushes it to disk before replacing
	/// or moving it into place, so readers see either the old or the new contents in full. The
	/// finally block removes the temporary file if the swap failed. The target needs a directory
	/// part.
	/// </summary>
	internal static void AtomicWrite(string target, byte[] bytes) { Directory.CreateDirectory(Path.GetDirectoryName(target)); string temp = target+"."+Guid.NewGuid().ToString("N")+".new"; try { using(FileStream stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { stream.Write(bytes,0,bytes.Length); stream.Flush(true); } if(File.Exists(target)) File.Replace(temp,target,null); else File.Move(temp,target); } finally { if(File.Exists(temp)) File.Delete(temp); } }
	internal static bool ValidUpdate(string version,string path,string hash) {
		// The version must round-trip exactly: "3.7.0" passes, while "03.7.0" fails because
		// ToString gives "3.7.0". A major version of 0 is rejected.
		Version parsed=null; if(!Version.TryParse(version,out parsed)||parsed.Major<1||version!=parsed.ToString()) return false;
		// Accepts only paths under /download/ that contain no "..", backslash, line break or
		// fragment marker.
		if(String.IsNullOrEmpty(path)||!path.StartsWith("/download/",StringComparison.Ordinal)||path.Contains("..")||path.Contains("\\")||path.Contains("\r")||path.Contains("\n")||path.Contains("#")) return false;
		// Requires exactly 64 hex digits, in either case.
		if(hash==null||hash.Length!=64) return false; foreach(char c in hash) if(!Uri.IsHexDigit(c)) return false; return true;
	}
	/// <summary>
	/// Returns false only when all of these hold: the check is not manual or forced, the latest
	/// version is the deferred one, and the deferral has not expired. For example, latest "3.8.0"
	/// deferred as "3.8.0" with now before until gives false, and a newer "3.9.0" prompts again.
	/// </summary>
	internal static bool ShouldPrompt(string latest,string deferred,DateTime now,DateTime until,bool manual,bool force) { return manual||force||latest!=deferred||now>=until; }
	/// <summary>
	/// Compares versions with missing parts read as 0, so an installer's "3.7.0.0" equals an
	/// advertised "3.7.0".
	/// </summary>
	internal static int CompareVersion(string a,string b) { Version x=Version.Parse(a),y=Version.Parse(b); return new Version(x.Major,x.Minor,Math.Max(0,x.Build),Math.Max(0,x.Revision)).CompareTo(new Version(y.Major,y.Minor,Math.Max(0,y.Build),Math.Max(0,y.Revision))); }
	/// <summary>
	/// Lowercase hex SHA-256 of the file, the form update metadata advertises.
	/// </summary>
	internal static string Sha256File(string path) { using(SHA256 hash=SHA256.Create()) using(FileStream stream=File.OpenRead(path)) return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-","").ToLowerInvariant(); }
	/// <summary>
	/// Server errors (5xx) and 408 are retried; any other status is final, so 503 retries and 404
	/// does not.
	/// </summary>
	internal static bool RetryHttp(int status) { return status>=500||status==408; }
	internal static string ComponentAdvice(string message) {
		// Null is read as empty and gets the generic advice. The missing-component check runs
		// first, so a message matching both checks gets the reinstall advice, not the
		// cancelled-authorization one.
		string value=(message??"").ToLowerInvariant();
		bool missing=value.Contains("组件缺失")||value.Contains("找不到指定文件");
		if(missing) return "安装组件缺失，请运行完整安装包进行覆盖修复，无需先卸载。";
		bool declined=value.Contains("1223")||value.Contains("用户取消");
		if(declined) return "已取消管理员授权。请重新连接并允许凌境的授权提示，无需重装。";
		return "连接组件未就绪。请先点击“恢复网络”，再重试；若 Windows 提示需要重启，先重启电脑。仍失败请提供连接诊断，不要反复卸载重装。";
	}
	/// <summary>
	/// Runs a tool with no window and returns its standard output; any timeout or nonzero exit code
	/// throws instead of returning partial output.
	/// </summary>
	internal static string RunBounded(string file,string arguments,int timeoutMs) {
		using(Process process=Process.Start(new ProcessStartInfo{FileName=file,Arguments=arguments,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true})) {
			if(process==null) throw new IOException("无法启动维护工具");
			// Both streams are read asynchronously before waiting, so a tool that fills one pipe
			// cannot block while this code waits for it to exit.
			Task<string> outTask=process.StandardOutput.ReadToEndAsync(),errTask=process.StandardError.ReadToEndAsync();
			if(!process.WaitForExit(timeoutMs)) { try{process.Kill();process.WaitForExit(1000);}catch{}; throw new TimeoutException("维护工具超时；未声明操作成功"); }
			if(!Task.WaitAll(new[]{outTask,errTask},2000)) throw new TimeoutException("维护工具输出读取超时");
			if(process.ExitCode!=0) throw new IOException("维护工具返回错误码 "+process.ExitCode);
			return outTask.Result;
		}
	}
}

/// <summary>
/// Identifies processes by their full executable path rather than by name.
/// </summary>
internal static class ProcessIdentity {
	[DllImport("kernel32.dll",SetLastError=true)] static extern IntPtr OpenProcess(uint access,bool inherit,int pid);
	[DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool QueryFullProcessImageName(IntPtr process,uint flags,StringBuilder path,ref int size);
	[DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
	/// <summary>
	/// 0x1000 is the limited query right, which can be granted across elevation levels. The buffer
	/// covers long paths. The method returns null when the process cannot be opened or queried.
	/// </summary>
	internal static string ImagePath(int pid) { IntPtr handle=OpenProcess(0x1000,false,pid); if(handle==IntPtr.Zero) return null; try { var path=new StringBuilder(32768); int size=path.Capacity; return QueryFullProcessImageName(handle,0,path,ref size)?Path.GetFullPath(path.ToString()):null; } finally { CloseHandle(handle); } }
	/// <summary>
	/// Needs no HasExited, which an unelevated caller cannot query on the elevated core: a process
	/// that is gone has no image path, and any exception is treated as no match.
	/// </summary>
	internal static bool Matches(Process process,string expected) { try { return String.Equals(ImagePath(process.Id),Path.GetFullPath(expected),StringComparison.OrdinalIgnoreCase); } catch { return false; } }
}

internal sealed class StartupFence:IDisposable {
	Mutex mutex; StartupFence(Mutex value) { mutex=value; }
	internal static StartupFence Enter(int timeout,Action cancel) {
		// Authenticated users may wait on and release the mutex, and SYSTEM has full control, so
		// elevated and unelevated processes can share it.
		var security=new MutexSecurity(); var authenticated=new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid,null); var system=new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null);
		security.AddAccessRule(new MutexAccessRule(authenticated,MutexRights.Modify|MutexRights.Synchronize,AccessControlType.Allow)); security.AddAccessRule(new MutexAccessRule(system,MutexRights.FullControl,AccessControlType.Allow));
		// Opens an existing mutex first. If none exists, it creates one with the ACL, and if
		// creation is refused it falls back to opening it again.
		Mutex value; const string name=@"Global\ZenbeTra.StartupFence.v2"; try { value=Mutex.OpenExisting(name,MutexRights.Modify|MutexRights.Synchronize); }
		catch(WaitHandleCannotBeOpenedException) { try { bool created; value=new Mutex(false,name,out created,security); } catch(UnauthorizedAccessException) { value=Mutex.OpenExisting(name,MutexRights.Modify|MutexRights.Synchronize); } }
		// Waits in slices of at most 100 ms and calls cancel before each one, so the caller can
		// abort by throwing. A timeout of 250 waits 100, 100 and then 50 ms. An abandoned mutex
		// counts as acquired.
		var watch=Stopwatch.StartNew(); try { do { cancel(); try { if(value.WaitOne(Math.Min(100,Math.Max(0,timeout-(int)watch.ElapsedMilliseconds)))) return new StartupFence(value); } catch(AbandonedMutexException) { return new StartupFence(value); } } while(watch.ElapsedMilliseconds<timeout); throw new TimeoutException("连接组件仍在退出，请稍后重试，无需重装"); }
		catch { value.Dispose(); throw; }
	}
	/// <summary>
	/// Releases before disposing and can be called more than once. Mutex ownership is per thread,
	/// so it must run on the thread that entered.
	/// </summary>
	public void Dispose() { if(mutex!=null) { try { mutex.ReleaseMutex(); } finally { mutex.Dispose(); mutex=null; } } }
}

internal static class CoreShutdown {
	/// <summary>
	/// Held in a static field so the delegate outlives its registration. Returning true lets the
	/// helper survive the Ctrl+Break it broadcasts to its own console.
	/// </summary>
	delegate bool ControlHandler(uint type); static readonly ControlHandler Ignore=delegate(uint type) { return true; };
	[DllImport("kernel32.dll",SetLastError=true)] static extern bool AttachConsole(uint pid);
	[DllImport("kernel32.dll")] static extern bool FreeConsole();
	[DllImport("kernel32.dll",SetLastError=true)] static extern uint GetConsoleProcessList([Out] uint[] processes,uint count);
	[DllImport("kernel32.dll",SetLastError=true)] static extern bool GenerateConsoleCtrlEvent(uint type,uint group);
	[DllImport("kernel32.dll",SetLastError=true)] static extern bool SetConsoleCtrlHandler(ControlHandler handler,bool add);
	/// <summary>
	/// Returns 0 when the core has exited or is already gone, and 20–29 to identify the check that
	/// refused or failed.
	/// </summary>
	internal static int RunSignalHelper(int pid,long startedUtcTicks) {
		string core=Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),"sing-box.exe");
		if(pid<=0||pid==Process.GetCurrentProcess().Id) return 20;
		bool attached=false,handlerSet=false;
		try {
			// GetProcessById throws ArgumentException when the pid no longer exists, which the
			// catch below reports as success.
			using(var process=Process.GetProcessById(pid)) {
				if(!ProcessIdentity.Matches(process,core)||process.StartTime.ToUniversalTime().Ticks!=startedUtcTicks) return 21;
				// A process can attach to only one console, so the helper first drops its own.
				FreeConsole();
				if(!AttachConsole((uint)pid)) return 22; attached=true;
				uint[] attachedProcesses=new uint[64];
				uint attachedCount=GetConsoleProcessList(attachedProcesses,(uint)attachedProcesses.Length);
				// A count of 0 means the call failed, and a count above the buffer length means
				// the list was cut short.
				if(attachedCount==0||attachedCount>attachedProcesses.Length) return 23;
				uint helper=(uint)Process.GetCurrentProcess().Id; bool containsTarget=false;
				for(int i=0;i<attachedCount;i++) {
					// The event reaches every process on the console, so any process other than
					// the core and this helper stops the signal.
					if(attachedProcesses[i]==pid) containsTarget=true; else if(attachedProcesses[i]!=helper) return 24;
				}
				// Checks identity again after attaching, since the core may have exited and its
				// pid been reused meanwhile.
				if(!containsTarget||process.HasExited||!ProcessIdentity.Matches(process,core)||process.StartTime.ToUniversalTime().Ticks!=startedUtcTicks) return 25;
				if(!SetConsoleCtrlHandler(Ignore,true)) return 26; handlerSet=true;
				// Sends Ctrl+Break (1) to group 0, meaning every process attached to this console.
				if(!GenerateConsoleCtrlEvent(1,0)) return 27;
				return process.WaitForExit(4000)?0:28;
			}
		} catch(ArgumentException) { return 0; } catch { return 29; }
		finally { if(attached) FreeConsole(); if(handlerSet) SetConsoleCtrlHandler(Ignore,false); }
	}
	/// <summary>
	/// Returns 0 if the core has already exited, the helper's exit code otherwise, or 30–32 for its
	/// own failures. With elevate set, it starts the helper through the shell with "runas". The 5.5
	/// s wait exceeds the helper's own 4 s wait.
	/// </summary>
	internal static int RequestGraceful(Process core,string helper,bool elevate) {
		try {
			if(core.HasExited) return 0;
			var start=new ProcessStartInfo{FileName=helper,Arguments="--stop-core "+core.Id+" "+core.StartTime.ToUniversalTime().Ticks,UseShellExecute=elevate,CreateNoWindow=!elevate,WindowStyle=ProcessWindowStyle.Hidden};
			if(elevate) start.Verb="runas";
			using(var process=Process.Start(start)) {
				if(process==null) return 30;
				if(!process.WaitForExit(5500)) { try{process.Kill();}catch{} return 31; }
				return process.ExitCode;
			}
		} catch { return 32; }
	}
}
