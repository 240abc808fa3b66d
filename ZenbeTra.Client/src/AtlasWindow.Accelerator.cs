/*
 * Manages the sing-box core for AtlasWindow: starting it elevated, waiting for its tun adapter,
 * checking the public exit IP, and stopping it again. A launch goes through LaunchAcceleratorSafe,
 * which reads the adapter name and IPv4 addresses from the config, waits out any cleanup.request
 * marker, and takes StartupFence before LaunchAcceleratorUncheckedSafe does the work. Shared
 * fields tie the steps together. launchedAccelerator, acceleratorPid and the pid file record the
 * running core, startupAdapterName and startupAdapterAddresses feed the adapter checks, and
 * connectionStage names the phase in progress. The file also persists the session, account cache
 * and update backoff, and holds JSON and formatting helpers.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using System.Windows.Media.Media3D;

public sealed partial class AtlasWindow : Window
{
    /// <summary>
    /// Success needs both the cleanup.request marker gone and no core alive. On success it sleeps
    /// 250 ms more and returns. On timeout it just returns, so callers must re-check
    /// AnySingBoxAlive themselves, as StopAcceleratorSafe does.
    /// </summary>
    private void WaitForWatchdogCleanupSafe(int timeout)
    {
        string watchdogRequest = Path.Combine(CommonDataDir, "cleanup.request");
        // Environment.TickCount wraps about every 24.9 days, so each wait here compares the elapsed
        // difference, which stays right across the wrap.
        int start = Environment.TickCount;
        while (Environment.TickCount - start < timeout)
        {
            if (!File.Exists(watchdogRequest) && !AnySingBoxAlive())
            {
                Thread.Sleep(250);
                return;
            }
            Thread.Sleep(150);
        }
    }

    /// <summary>
    /// Compares the process against sing-box.exe next to the running assembly, the same path
    /// AnySingBoxAlive and KillAtlasOrphansSafe build.
    /// </summary>
    private bool IsAtlasAcceleratorProcessSafe(Process process)
    {
        string executablePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "sing-box.exe");
        return ProcessIdentity.Matches(process, executablePath);
    }

    private bool AnySingBoxAlive()
    {
        // Only true means "known and still running"; null (nothing launched yet) and
        // false fall through to the by-path process scan, so a core left over from an earlier run
        // still counts as alive.
        if (LaunchedAcceleratorAliveSafe() == true) return true;
        string executablePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "sing-box.exe");
        return FindAtlasAcceleratorPid(executablePath) > 0;
    }

    /// <summary>
    /// Checks for a live core before each 200 ms sleep, so a core that is already gone returns at
    /// once. Nothing is returned; callers re-check AnySingBoxAlive afterwards.
    /// </summary>
    private void WaitForAcceleratorExit(int timeout)
    {
        int start = Environment.TickCount;
        while (AnySingBoxAlive() && Environment.TickCount - start < timeout) Thread.Sleep(200);
    }

    /// <summary>
    /// Polls the ZenbeTraAccelerator service every 250 ms until it reports Stopped. Any exception
    /// from ServiceController counts as stopped. CheckCancelled runs on each round, so a
    /// cancellation escapes as whatever it throws.
    /// </summary>
    private bool WaitAcceleratorStopped(int ms)
    {
        int start = Environment.TickCount;
        while (Environment.TickCount - start < ms)
        {
            CheckCancelled();
            try
            {
                using (ServiceController service = new ServiceController("ZenbeTraAccelerator"))
                {
                    service.Refresh();
                    if (service.Status == ServiceControllerStatus.Stopped) return true;
                }
            }
            catch { return true; }
            Thread.Sleep(250);
        }
        return false;
    }

    /// <summary>
    /// Returns the Id of the first sing-box process that matches exe, or 0 if none match. Every
    /// Process from the scan is disposed, the matching one included, after its Id is read.
    /// </summary>
    private int FindAtlasAcceleratorPid(string exe)
    {
        foreach (Process p in Process.GetProcessesByName("sing-box"))
        {
            using (p)
            {
                if (ProcessIdentity.Matches(p, exe)) return p.Id;
            }
        }
        return 0;
    }

    /// <summary>
    /// LaunchAcceleratorSafe calls this while holding the startup fence. The order is: wait out a
    /// pending cleanup, refuse if an old core still runs, let TunStartPolicy release a leftover tun
    /// device, start the core elevated, record it, then wait up to 20 s for the adapter.
    /// connectionStage is set before each phase so a failure can be attributed to it, and each
    /// timed phase goes to ReportSlowPhaseSafe.
    /// </summary>
    private void LaunchAcceleratorUncheckedSafe(string exe, string cfg)
    {
        Stopwatch sw = Stopwatch.StartNew();
        connectionStage = "wait_cleanup";
        Directory.CreateDirectory(CommonDataDir);
        WaitForNoPendingCleanupSafe(8000);
        EnsureNoOldCoreSafe(exe);
        connectionStage = "wait_device_release";
        // The fallback passed to TunStartPolicy re-checks for an old core before removing the
        // adapter's device by instance id with pnputil, elevated with an 8000 ms limit.
        TunStartPolicy.ReleaseBeforeStart(delegate { return NativeTunDevice.Read(startupAdapterName); }, CheckCancelled, delegate
        {
            EnsureNoOldCoreSafe(exe);
            string id = NativeTunDevice.InstanceId(startupAdapterName);
            ElevatedSafe(Path.Combine(Environment.SystemDirectory, "pnputil.exe"), "/remove-device \"" + id + "\"", 8000);
        }, 12000, 5000);
        ReportSlowPhaseSafe("wait_device_release", sw);
        sw.Restart();
        TrimLogSafe();
        connectionStage = "start_process";
        // UseShellExecute with the runas verb is what makes the core start elevated. For the same
        // reason Process.Start may return null, which is checked next.
        var psi = new ProcessStartInfo()
        {
            FileName = exe,
            Arguments = "run -c \"" + cfg + "\"",
            WorkingDirectory = Path.GetDirectoryName(exe),
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        };
        Process launched = Process.Start(psi);
        if (launched == null) throw new Exception("专属通道未能启动");
        // Interlocked.Exchange publishes the new handle in one step, because
        // LaunchedAcceleratorAliveSafe reads it from other threads with Volatile.Read. Any handle
        // it replaces is disposed.
        Process previous = Interlocked.Exchange(ref launchedAccelerator, launched);
        if (previous != null) previous.Dispose();
        acceleratorPid = launched.Id;
        accelerated = true;
        // The pid is written as ASCII text. StopAcceleratorSafe deletes this file only after the
        // core is confirmed gone.
        File.WriteAllText(AcceleratorPidFile, acceleratorPid.ToString(), Encoding.ASCII);
        ReportSlowPhaseSafe("start_process", sw);
        sw.Restart();
        connectionStage = "wait_adapter";
        // If the adapter is not ready in time and the core has already exited, the exit code and
        // device state are logged and raised as TunnelDeviceFailure. If the core is still running,
        // the message comes from DiagnoseTunTimeoutSafe instead.
        if (!WaitStartupAdapterReadySafe(20000))
        {
            if (launched.HasExited)
            {
                TunnelDeviceState deviceState = NativeTunDevice.Read(startupAdapterName);
                WriteConnectionDiagnosticSafe(lineId, 0, "event=core_exit exitCode=" + launched.ExitCode + " " + deviceState.Summary);
                throw new TunnelDeviceFailure("连接组件启动后退出，错误码 " + launched.ExitCode, deviceState);
            }
            throw new Exception(DiagnoseTunTimeoutSafe(cfg));
        }
        ReportSlowPhaseSafe("wait_adapter", sw);
    }

    /// <summary>
    /// Polls every 100 ms until cleanup.request disappears or the timeout passes, then throws if it
    /// is still there. CheckCancelled runs once more after the loop, so a cancel during the last
    /// sleep wins over the cleanup error.
    /// </summary>
    private void WaitForNoPendingCleanupSafe(int timeout)
    {
        string request = Path.Combine(CommonDataDir, "cleanup.request");
        Stopwatch clock = Stopwatch.StartNew();
        while (File.Exists(request) && clock.ElapsedMilliseconds < timeout)
        {
            CheckCancelled();
            Thread.Sleep(100);
        }
        CheckCancelled();
        if (File.Exists(request)) throw new Exception("网络组件仍在清理，请稍后重试");
    }

    /// <summary>
    /// Empties sing-box.log once it passes 5 * 1024 * 1024 = 5,242,880 bytes. Errors are swallowed,
    /// so a locked or missing log does not stop a launch.
    /// </summary>
    private void TrimLogSafe()
    {
        try
        {
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZenbeTra", "sing-box.log");
            if (File.Exists(log) && new FileInfo(log).Length > 5 * 1024 * 1024) File.WriteAllText(log, "", Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// Passes the adapter check, the core-alive check and the cancel check to
    /// ConnectionChecks.WaitForReady.
    /// </summary>
    private bool WaitManagedTunnelAdapterSafe(int timeout)
    {
        return ConnectionChecks.WaitForReady(ManagedTunnelAdapterAliveSafe, AnySingBoxAlive, CheckCancelled, timeout);
    }

    /// <summary>
    /// Returns true as soon as the managed adapter stops being up with its address, polling every
    /// 200 ms. After the timeout it checks once more, so a drop during the last sleep still counts.
    /// </summary>
    private bool WaitManagedTunnelAdapterDownSafe(int timeout)
    {
        int start = Environment.TickCount;
        while (Environment.TickCount - start < timeout)
        {
            CheckCancelled();
            if (!ManagedTunnelAdapterAliveSafe()) return true;
            Thread.Sleep(200);
        }
        return !ManagedTunnelAdapterAliveSafe();
    }

    /// <summary>
    /// The adapter gets 12 s first. If it fails, the message tells a core that is still running
    /// apart from one that died. Then ConnectionChecks.VerifyExit gets 15 s to match the exit IP
    /// against expected. The finally block reports slow_connect when this took 5 s or more, whether
    /// it returned or threw.
    /// </summary>
    private string VerifiedPublicIpSafe(string expected)
    {
        if (!WaitManagedTunnelAdapterSafe(12000)) throw new Exception(AnySingBoxAlive() ? "虚拟网卡初始化超时" : "连接组件启动后异常退出");
        connectionStage = "verify_exit";
        Stopwatch exitClock = Stopwatch.StartNew();
        try
        {
            return ConnectionChecks.VerifyExit(() => DetectPublicIpForExpected(expected), expected, AnySingBoxAlive, CheckCancelled, 15000);
        }
        finally
        {
            if (exitClock.ElapsedMilliseconds >= 5000L)
                ErrorReporting.Capture("slow_connect", "verify_exit", exitClock.ElapsedMilliseconds, 0, AnySingBoxAlive(), ManagedTunnelAdapterAliveSafe(), -1, -1);
        }
    }

    /// <summary>
    /// Checks for cancellation again after verification, so a cancel during the probe stops the
    /// stage from being marked verified.
    /// </summary>
    private string VerifiedConnectionSafe(string expected)
    {
        string publicIp = VerifiedPublicIpSafe(expected);
        CheckCancelled();
        connectionStage = "verified";
        return publicIp;
    }

    /// <summary>
    /// Polls every 400 ms for Running. Exceptions, for example a service that does not exist, are
    /// swallowed and polling goes on until ms runs out, then it returns false.
    /// </summary>
    private static bool WaitService(string name, int ms)
    {
        int start = Environment.TickCount;
        while (Environment.TickCount - start < ms)
        {
            try { using (var sc = new ServiceController(name)) { if (sc.Status == ServiceControllerStatus.Running) return true; } }
            catch { }
            Thread.Sleep(400);
        }
        return false;
    }

    /// <summary>
    /// Reading Status makes ServiceController query the service, and an exception there is taken to
    /// mean it does not exist.
    /// </summary>
    private static bool ServiceExists(string name)
    {
        try { using (var sc = new ServiceController(name)) { var _ = sc.Status; return true; } }
        catch { return false; }
    }

    /// <summary>
    /// Makes six attempts that rotate through the sources by i % 3, so each source is asked twice.
    /// A failed or mismatched attempt sleeps 1.8 s, including the last one, which adds up to 10.8 s
    /// of sleeping in the worst case. A probe that throws leaves last unchanged, so the error text
    /// reports the most recent reply that did arrive.
    /// </summary>
    private static string VerifiedPublicIp(string expected)
    {
        string last = "";
        string[] sources = { "https://api4.ipify.org", "https://ipv4.icanhazip.com", "https://v4.ident.me" };
        for (int i = 0; i < 6; i++)
        {
            try
            {
                last = PublicIp(sources[i % sources.Length]);
                if (string.Equals(last, expected, StringComparison.OrdinalIgnoreCase)) return last;
            }
            catch { }
            Thread.Sleep(1800);
        }
        throw new Exception(string.IsNullOrEmpty(last) ? "连接已建立，但出口网络验证超时，已安全恢复普通网络" : "出口 IP 验证失败（当前 " + last + "），已安全恢复普通网络");
    }

    private static string DetectPublicIp()
    {
        return DetectPublicIpForExpected(null);
    }

    /// <summary>
    /// Queries all three sources in parallel on the thread pool. Each task turns any failure into
    /// an empty string, so no task faults. The tasks, expected (null when called from
    /// DetectPublicIp), 3000 and an empty callback go to ConnectionChecks.SelectExitResult.
    /// </summary>
    private static string DetectPublicIpForExpected(string expected)
    {
        string[] sources = { "https://api4.ipify.org", "https://ipv4.icanhazip.com", "https://v4.ident.me" };
        var attempts = new List<Task<string>>();
        foreach (string source in sources)
        {
            attempts.Add(Task.Run(delegate
            {
                try { return PublicIp(source); }
                catch { return ""; }
            }));
        }
        return ConnectionChecks.SelectExitResult(attempts, expected, 3000, () => { });
    }

    /// <summary>
    /// A single GET with 2.5 s connect and read timeouts that bypasses any configured proxy.
    /// Caching and keep-alive are off, so each probe opens a fresh connection and gets a fresh
    /// answer. On a WebException the error response is closed before rethrowing, which frees its
    /// connection.
    /// </summary>
    private static string PublicIp(string url)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Timeout = 2500;
        req.ReadWriteTimeout = 2500;
        req.Proxy = null;
        req.UserAgent = "ZenbeTra-Windows/" + AppVersion;
        req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
        req.KeepAlive = false;
        req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        try { using (WebResponse resp = req.GetResponse()) using (StreamReader reader = new StreamReader(resp.GetResponseStream())) return reader.ReadToEnd().Trim(); }
        catch (WebException e) { if (e.Response != null) e.Response.Close(); throw; }
    }

    /// <summary>
    /// Base64 of a SHA-256 over MachineGuid, a "|" and the machine name, which gives 44 characters
    /// for the 32-byte hash. A missing registry value adds nothing before the separator.
    /// </summary>
    private static string Fingerprint()
    {
        string machine = Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", ""));
        using (SHA256 sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(machine + "|" + Environment.MachineName)));
    }

    /// <summary>
    /// Stores four newline-separated fields in this order: token, private key, public key, user
    /// name. The bytes are protected by LoginAuthorizationModule.Protect and written atomically.
    /// </summary>
    private void SaveSession()
    {
        string raw = token + "\n" + privateKey + "\n" + publicKey + "\n" + user.Text;
        Reliability.AtomicWrite(SessionFile, LoginAuthorizationModule.Protect(Encoding.UTF8.GetBytes(raw)));
    }

    /// <summary>
    /// Milliseconds since the Unix epoch in UTC; the account cache stores this as savedAt and
    /// compares against it.
    /// </summary>
    private long UnixNowMs()
    {
        return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
    }

    /// <summary>
    /// The account is saved together with its savedAt time. Nothing is saved when account is null,
    /// and errors are ignored because the cache is optional.
    /// </summary>
    private void SaveAccountCacheSafe()
    {
        try
        {
            if (account == null) return;
            Directory.CreateDirectory(AppDir);
            var cache = new Dictionary<string, object>();
            cache["savedAt"] = UnixNowMs();
            cache["account"] = account;
            byte[] raw = Encoding.UTF8.GetBytes(json.Serialize(cache));
            Reliability.AtomicWrite(AccountCacheFile, LoginAuthorizationModule.Protect(raw));
        }
        catch { }
    }

    /// <summary>
    /// Returns the cached account only if it is under 24 h old (86,400,000 ms), its status is
    /// "active" in any case, and it has at least one line. A savedAt in the future gives a negative
    /// age and passes. Any read, decrypt, parse or missing-key error returns null, as if there were
    /// no cache.
    /// </summary>
    private Dictionary<string, object> LoadAccountCacheSafe()
    {
        try
        {
            if (!File.Exists(AccountCacheFile)) return null;
            byte[] raw = LoginAuthorizationModule.Unprotect(File.ReadAllBytes(AccountCacheFile));
            var cache = Dict(json.DeserializeObject(Encoding.UTF8.GetString(raw)));
            long savedAt = Long(cache["savedAt"]);
            var cachedAccount = Dict(cache["account"]);
            if (savedAt <= 0 || UnixNowMs() - savedAt > 24L * 60L * 60L * 1000L) return null;
            if (!string.Equals(Convert.ToString(cachedAccount["status"]), "active", StringComparison.OrdinalIgnoreCase)) return null;
            if (!cachedAccount.ContainsKey("lines") || List(cachedAccount["lines"]).Count == 0) return null;
            return cachedAccount;
        }
        catch { return null; }
    }

    /// <summary>
    /// Each file is deleted in its own try, so a failure on one does not skip the other.
    /// </summary>
    private void DeleteLocalAuthorizationSafe()
    {
        try { File.Delete(SessionFile); } catch { }
        try { File.Delete(AccountCacheFile); } catch { }
    }

    /// <summary>
    /// A JSON object from JavaScriptSerializer arrives as Dictionary&lt;string, object&gt;.
    /// Anything else, null included, raises the server-format error.
    /// </summary>
    private static Dictionary<string, object> Dict(object o)
    {
        Dictionary<string, object> d = o as Dictionary<string, object>;
        if (d == null) throw new Exception("服务器返回数据格式错误");
        return d;
    }

    /// <summary>
    /// An ArrayList is returned as is, an object[] is wrapped, and any other enumerable is copied
    /// item by item. Strings are excluded so they are not split into characters. Null or a scalar
    /// gives an empty list, so callers see Count 0 rather than an exception.
    /// </summary>
    private static ArrayList List(object o)
    {
        ArrayList list = o as ArrayList;
        if (list != null) return list;

        object[] array = o as object[];
        if (array != null) return new ArrayList(array);

        ArrayList converted = new ArrayList();
        IEnumerable items = o as IEnumerable;
        if (items != null && !(o is string))
        {
            foreach (object item in items) converted.Add(item);
        }
        return converted;
    }

    /// <summary>
    /// Parses through the value's string form. Null, text, a fraction such as 1.5, or an
    /// out-of-range number all give 0.
    /// </summary>
    private static long Long(object o)
    {
        long value;
        if (!long.TryParse(Convert.ToString(o), out value)) return 0;
        return value;
    }

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or the unit is TB. Bytes are shown without a
    /// decimal. For example, 1536 becomes "1.5 KB" and 1023 stays "1023 B". Negative values stay in
    /// B.
    /// </summary>
    private static string Format(long value)
    {
        double d = value;
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        int i = 0;
        while (d >= 1024 && i < units.Length - 1) { d /= 1024; i++; }
        return d.ToString(i == 0 ? "0" : "0.0") + " " + units[i];
    }

    private static string FriendlyConnectionError(Exception ex)
    {
        return DiagnosticFault.Friendly(ex);
    }

    /// <summary>
    /// Calls DiagnosticFault.Read first, then returns the same friendly text as
    /// FriendlyConnectionError.
    /// </summary>
    private static string Error(Exception ex)
    {
        DiagnosticFault.Read(ex);
        return DiagnosticFault.Friendly(ex);
    }

    /// <summary>
    /// Re-reads the generated config to find the tun inbound. For each match it reports driver_load
    /// when the device has a problem code and tun_timeout when it does not, passing -1 for an
    /// unknown problem or status. Any failure here falls back to the generic text.
    /// </summary>
    private string DiagnoseTunTimeoutSafe(string cfg)
    {
        try
        {
            Dictionary<string, object> generated = Dict(json.DeserializeObject(File.ReadAllText(cfg, Encoding.UTF8)));
            foreach (object inboundObject in List(generated["inbounds"]))
            {
                Dictionary<string, object> inbound = Dict(inboundObject);
                // Only the ZenbeTra-prefixed tun inbound is diagnosed. A Windows device problem
                // code shows up in the message only when the device is known and present; every
                // other case falls through to the generic text at the end.
                if (!inbound.ContainsKey("type") || Convert.ToString(inbound["type"]) != "tun" || !inbound.ContainsKey("interface_name")) continue;
                string interfaceName = Convert.ToString(inbound["interface_name"]);
                if (!interfaceName.StartsWith("ZenbeTra-", StringComparison.OrdinalIgnoreCase)) continue;
                TunnelDeviceState state = NativeTunDevice.Read(interfaceName);
                ErrorReporting.Capture(state.Problem != 0 ? "driver_load" : "tun_timeout", "wait_adapter", 20000, 0, AnySingBoxAlive(), ManagedTunnelAdapterAliveSafe(), state.Known ? (int)state.Problem : -1, state.ProblemStatus.HasValue ? state.ProblemStatus.Value : -1L);
                WriteConnectionDiagnosticSafe(lineId, 0, "event=adapter_timeout " + state.Summary);
                if (state.Known && state.Present && state.Problem != 0) return "连接组件已启动，但虚拟网卡初始化超时（Windows 设备错误码 " + state.Problem + "）";
            }
        }
        catch { }
        return "连接组件已启动，但虚拟网卡初始化超时";
    }

    /// <summary>
    /// Leak protection must be disarmed before the tunnel is cleaned up. The call fails if
    /// disarming does not succeed or a core is still alive afterwards.
    /// </summary>
    private void VerifyCleanupForMaintenanceSafe()
    {
        if (!DisarmLeakProtectionSafe()) throw new Exception("网络保护规则尚未解除，请保留客户端并重试恢复网络");
        CleanupTunnelSafe();
        if (AnySingBoxAlive()) throw new Exception("连接组件仍未退出，网络恢复未完成");
    }

    /// <summary>
    /// Each stop step runs off the UI thread, one after another. Exceptions are swallowed, and
    /// Close always runs afterwards, back on the UI context after the awaits.
    /// </summary>
    private async void ExitApplication()
    {
        try
        {
            await Task.Run(() => StopAcceleratorSafe());
            await Task.Run(() => RequestWatchdogCleanupSafe());
            await Task.Run(() => CleanupTunnelSafe());
        }
        catch { }
        Close();
    }

    /// <summary>
    /// Reading the config first fills startupAdapterName and startupAdapterAddresses, which the
    /// adapter waits depend on. cleanup.request is checked again inside the fence because it can
    /// appear between the first wait and taking the fence. The using block releases the fence even
    /// when the launch throws.
    /// </summary>
    private void LaunchAcceleratorSafe(string exe, string cfg)
    {
        connectionStage = "adapter_config";
        ReadStartupAdapterSafe(cfg);
        WaitForNoPendingCleanupSafe(8000);
        connectionStage = "startup_fence";
        using (StartupFence.Enter(8000, CheckCancelled))
        {
            if (File.Exists(Path.Combine(CommonDataDir, "cleanup.request"))) throw new Exception("网络组件仍在清理，请稍后重试");
            LaunchAcceleratorUncheckedSafe(exe, cfg);
        }
    }

    /// <summary>
    /// Sets authBusy and the enabled state of all four login controls together, so the UI matches
    /// the flag.
    /// </summary>
    private void SetAuthBusy(bool value)
    {
        authBusy = value;
        this.N<Button>("LoginButton").IsEnabled = !value;
        this.N<Button>("RegisterButton").IsEnabled = !value;
        user.IsEnabled = !value;
        pass.IsEnabled = !value;
    }

    /// <summary>
    /// If SetEnabled throws, the checkbox is reset to ErrorReporting.Enabled so it shows the stored
    /// setting.
    /// </summary>
    private void AddErrorReportingSettings()
    {
        StackPanel panel = new StackPanel();
        CheckBox choice = new CheckBox { Content = "自动上报脱敏错误（后台保留24小时）", IsChecked = ErrorReporting.Enabled, Margin = new Thickness(0, 0, 0, 10) };
        choice.Click += (s, e) => { try { ErrorReporting.SetEnabled(choice.IsChecked == true); } catch { choice.IsChecked = ErrorReporting.Enabled; } };
        panel.Children.Add(choice);
        detailCards.Children.Add(SettingsPanel(panel));
    }

    /// <summary>
    /// Maps the caption to a stage by keyword, checked in a fixed order where the first match wins.
    /// A caption that matches no keyword maps to connect. Reporting errors are swallowed.
    /// </summary>
    private void ReportMessageSafe(string message, string caption)
    {
        try
        {
            string stage = caption.Contains("登录") ? "login" : caption.Contains("注册") ? "register" : caption.Contains("更新") ? "update" : caption.Contains("账号") ? "logout" : caption.Contains("恢复") ? "repair" : caption.Contains("手机") ? "mobile" : caption.Contains("退出") ? "shutdown" : "connect";
            ErrorReporting.Capture(ErrorReporting.Classify(message, stage), stage, 0, 0, false, false, -1, -1);
        }
        catch { }
    }

    private void ReadUpdateBackoff()
    {
        try
        {
            string[] lines = File.ReadAllLines(Path.Combine(AppDir, "update-backoff.txt"));
            long ticks;
            if (lines.Length >= 2 && long.TryParse(lines[1], out ticks))
            {
                deferredUpdateVersion = lines[0];
                deferredUpdateUntil = new DateTime(ticks, DateTimeKind.Utc);
                deferredUpdateFailed = lines.Length >= 3 && lines[2] == "failed";
            }
        }
        catch { }
    }

    /// <summary>
    /// Writes the same three-line format that ReadUpdateBackoff reads. For example, minutes = 60
    /// defers the update until one hour from now, and "later" on the third line reads back as not
    /// failed.
    /// </summary>
    private void DeferUpdate(string latest, int minutes, bool failed = false)
    {
        deferredUpdateVersion = latest;
        deferredUpdateUntil = DateTime.UtcNow.AddMinutes(minutes);
        deferredUpdateFailed = failed;
        try
        {
            Reliability.AtomicWrite(Path.Combine(AppDir, "update-backoff.txt"), Encoding.UTF8.GetBytes(latest + "\n" + deferredUpdateUntil.Ticks + "\n" + (failed ? "failed" : "later")));
        }
        catch { }
    }

    /// <summary>
    /// The same OperationCanceledException is thrown for a user cancel and for a shutdown in
    /// progress.
    /// </summary>
    private void CheckUpdateCancelled()
    {
        if (updateCancelled || shuttingDown) throw new OperationCanceledException("已取消更新，当前版本保留");
    }

    /// <summary>
    /// Only phases that took 4000 ms or more are reported.
    /// </summary>
    private void ReportSlowPhaseSafe(string stage, Stopwatch elapsed)
    {
        if (elapsed.ElapsedMilliseconds >= 4000)
            ErrorReporting.Capture("slow_connect", stage, elapsed.ElapsedMilliseconds, 0, AnySingBoxAlive(), ManagedTunnelAdapterAliveSafe(), -1, -1);
    }

    /// <summary>
    /// Returns three states: null when no core was launched, true while it runs, and false once it
    /// has exited or cannot be queried. Other exception types still propagate.
    /// </summary>
    private bool? LaunchedAcceleratorAliveSafe()
    {
        Process launched = Volatile.Read(ref launchedAccelerator);
        if (launched == null) return null;
        try { return !launched.HasExited; }
        catch (InvalidOperationException) { return false; }
        catch (Win32Exception) { return false; }
    }

    private void ReadStartupAdapterSafe(string path)
    {
        Dictionary<string, object> config = Dict(json.DeserializeObject(File.ReadAllText(path)));
        string name = "";
        var addresses = new List<string>();
        int count = 0;
        foreach (object inboundObject in List(config["inbounds"]))
        {
            Dictionary<string, object> inbound = Dict(inboundObject);
            if (!inbound.ContainsKey("type") || Convert.ToString(inbound["type"]) != "tun") continue;
            count++;
            name = Convert.ToString(inbound["interface_name"]);
            foreach (object cidr in List(inbound["address"]))
            {
                string ip = Convert.ToString(cidr).Split('/')[0];
                IPAddress parsed;
                if (IPAddress.TryParse(ip, out parsed) && parsed.AddressFamily == AddressFamily.InterNetwork) addresses.Add(parsed.ToString());
            }
        }
        // Exactly one tun inbound is accepted. Its name must carry the ZenbeTra- prefix and it
        // needs at least one IPv4 address. If there are two tun inbounds, name would hold only the
        // last one, which is why count != 1 is rejected.
        if (count != 1 || !name.StartsWith("ZenbeTra-", StringComparison.OrdinalIgnoreCase) || addresses.Count == 0) throw new Exception("虚拟网卡配置无效");
        // The fields are assigned only after validation passes, so an invalid config leaves the
        // previous values in place.
        startupAdapterName = name;
        startupAdapterAddresses = addresses.ToArray();
    }

    /// <summary>
    /// Counts the adapter as alive only if an interface with that name is Up and carries one of the
    /// startup IPv4 addresses. An empty name or an enumeration error gives false.
    /// </summary>
    private bool ManagedTunnelAdapterAliveSafe()
    {
        if (string.IsNullOrEmpty(startupAdapterName)) return false;
        try
        {
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (!string.Equals(networkInterface.Name, startupAdapterName, StringComparison.OrdinalIgnoreCase)) continue;
                if (networkInterface.OperationalStatus != OperationalStatus.Up) continue;
                foreach (UnicastIPAddressInformation address in networkInterface.GetIPProperties().UnicastAddresses)
                    if (startupAdapterAddresses.Contains(address.Address.ToString())) return true;
            }
        }
        catch { }
        return false;
    }

    private bool WaitStartupAdapterReadySafe(int timeout)
    {
        return TunStartPolicy.WaitReady(AnySingBoxAlive, ManagedTunnelAdapterAliveSafe, () => NativeTunDevice.Read(startupAdapterName), CheckCancelled, timeout);
    }

    /// <summary>
    /// Refuses a second launch while the tracked handle is running or any sing-box at exe is
    /// running. Every scanned process is disposed.
    /// </summary>
    private void EnsureNoOldCoreSafe(string exe)
    {
        if (LaunchedAcceleratorAliveSafe() == true) throw new Exception("旧连接组件尚未退出，已停止重复启动");
        foreach (Process process in Process.GetProcessesByName("sing-box"))
        {
            using (process)
            {
                if (ProcessIdentity.Matches(process, exe)) throw new Exception("旧连接组件尚未退出，已停止重复启动");
            }
        }
    }

    /// <summary>
    /// Kills matching cores first. If one is still alive, it asks the watchdog to clean up and
    /// waits up to 7 s, then waits up to 3 s more. If a core is still alive it throws, which keeps
    /// the handle and pid file for a retry. Only after that are the handle, pid and file cleared
    /// and the service stopped through an elevated sc.exe, with service errors ignored.
    /// </summary>
    private void StopAcceleratorSafe()
    {
        KillAtlasOrphansSafe();
        if (AnySingBoxAlive())
        {
            RequestWatchdogCleanupSafe();
            WaitForWatchdogCleanupSafe(7000);
        }
        WaitForAcceleratorExit(3000);
        if (AnySingBoxAlive()) throw new Exception("旧连接组件尚未退出");
        Process oldLaunched = Interlocked.Exchange(ref launchedAccelerator, null);
        if (oldLaunched != null) oldLaunched.Dispose();
        acceleratorPid = 0;
        try { File.Delete(AcceleratorPidFile); }
        catch { }
        try
        {
            using (ServiceController service = new ServiceController("ZenbeTraAccelerator"))
            {
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    try { ElevatedSafe(Path.Combine(Environment.SystemDirectory, "sc.exe"), "stop ZenbeTraAccelerator", 3000); }
                    catch { }
                    WaitAcceleratorStopped(2500);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// For each matching core, it asks CoreShutdown.RequestGraceful through the watchdog when that
    /// exe exists, and records 30 when it does not. It logs the result, then force-kills the
    /// process tree elevated if the process still matches. Errors are swallowed per process, so one
    /// failure does not skip the rest.
    /// </summary>
    private void KillAtlasOrphansSafe()
    {
        string singBoxPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "sing-box.exe");
        string watchdogPath = Path.Combine(Path.GetDirectoryName(singBoxPath), "ZenbeTraWatchdog.exe");
        foreach (Process process in Process.GetProcessesByName("sing-box"))
        {
            using (process)
            {
                try
                {
                    if (!ProcessIdentity.Matches(process, singBoxPath)) continue;
                    int gracefulResult = File.Exists(watchdogPath) ? CoreShutdown.RequestGraceful(process, watchdogPath, true) : 30;
                    WriteConnectionDiagnosticSafe(lineId, 0, "event=core_stop gracefulResult=" + gracefulResult);
                    if (ProcessIdentity.Matches(process, singBoxPath))
                        ElevatedSafe(Path.Combine(Environment.SystemDirectory, "taskkill.exe"), "/F /T /PID " + process.Id, 5000);
                }
                catch { }
            }
        }
    }

}
