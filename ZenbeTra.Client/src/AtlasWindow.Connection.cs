using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Sockets;
using System.Media;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
public sealed partial class AtlasWindow : Window
{
    #region 防火墙与系统组件
    private async void DisconnectAsync(bool notice)
    {
        // While a connect attempt is running, a disconnect request cancels that attempt instead of
        // tearing down a tunnel.
        if (connecting) { CancelConnectSafe(); return; }
        if (tunnelState == TunnelState.Disconnected || tunnelState == TunnelState.Disconnecting) return;
        // This is set before waiting on the gate, so work that already holds the gate can see the
        // request.
        cancelRequested = true;
        connect.IsEnabled = false;
        live.Text = "正在断开并恢复本机 IP";
        await lifecycleGate.WaitAsync();
        try
        {
            tunnelState = TunnelState.Disconnecting;
            recovering = false;
            preserveLeakProtectionDuringRecovery = false;
            bool restored = await System.Threading.Tasks.Task.Run(DisarmLeakProtectionSafe);
            // A failed restore is only treated as fatal while the leak-protection marker file
            // exists. The state then stays Faulted and cleanup is skipped. The finally block still
            // releases the gate on this return.
            if (!restored && File.Exists(System.IO.Path.Combine(CommonDataDir, "leak-protection.ready")))
            {
                tunnelState = TunnelState.Faulted;
                live.Text = "保护规则仍在生效，请点击恢复本机 IP";
                connect.IsEnabled = true;
                ShowOwnedMessage("IPv4 保护规则暂未清除，请点击“恢复本机 IP”后重试。", "恢复本机 IP", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            await System.Threading.Tasks.Task.Run(delegate { CleanupBackgroundResidue(true); });
            tunnelState = TunnelState.Disconnected;
            ResetDisconnectedSafe();
            if (notice) ShowOwnedMessage("已停止游戏加速，本机 IP 与普通网络已恢复。", "凌境游戏加速器", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            cancelRequested = false;
            lifecycleGate.Release();
        }
    }

    private async void RestoreNetwork(Button button)
    {
        if (button == null || !button.IsEnabled) return;
        if (ShowOwnedMessage("恢复网络将停止当前凌境加速通道并清理残留组件，然后恢复普通网络。\n\n是否继续？", "恢复网络", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        button.IsEnabled = false;
        object originalContent = button.Content;
        button.Content = "正在恢复…";
        // Unlike DisconnectAsync, this runs whatever the tunnel state is. It clears every
        // connection flag itself.
        cancelRequested = true;
        await lifecycleGate.WaitAsync();
        try
        {
            try
            {
                tunnelState = TunnelState.Repairing;
                connecting = false;
                recovering = false;
                connected = false;
                await System.Threading.Tasks.Task.Run(RepairNetworkStack);
                tunnelState = TunnelState.Disconnected;
                ResetDisconnectedSafe();
                ShowOwnedMessage("网络恢复完成。\n\n凌境残留组件已停止，DNS 与网络缓存已刷新。现在可以使用普通网络或重新连接。", "恢复网络", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                tunnelState = TunnelState.Faulted;
                ShowOwnedMessage("网络未完全恢复：" + Error(ex) + "\n请重新打开客户端后再试。", "恢复网络", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally
        {
            cancelRequested = false;
            lifecycleGate.Release();
            // The button is restored in finally, so it comes back even when the repair throws.
            button.Content = originalContent;
            button.IsEnabled = true;
        }
    }

    private const string LeakProtectionRuleName = "ZenbeTra IPv4 Leak Protection";

    private bool LeakProtectionEnabled()
    {
        return leakProtectionEnabled;
    }

    private void SetupLeakProtectionChoice()
    {
        // The choice is kept per Windows user; a missing or unreadable file means off.
        try { leakProtectionEnabled = File.Exists(LeakProtectionChoiceFile) && File.ReadAllText(LeakProtectionChoiceFile).Trim() == "on"; } catch { leakProtectionEnabled = false; }
        SetLeakProtectionVisual(leakProtectionEnabled ? "已开启" : "未开启");
        if (ipv4LeakProtection == null) return;
        // loadingLeakProtection keeps the programmatic IsChecked changes below from being taken as
        // the user's choice.
        loadingLeakProtection = true;
        ipv4LeakProtection.IsChecked = leakProtectionEnabled;
        loadingLeakProtection = false;
        RoutedEventHandler changed = delegate
        {
            if (loadingLeakProtection) return;
            bool enable = ipv4LeakProtection.IsChecked == true;
            // The first time it is turned on, the user is told that the local IP is blocked when
            // the tunnel drops; declining leaves it off.
            if (enable && !File.Exists(LeakProtectionNoticeFile))
            {
                if (ShowOwnedMessage("开启后，专属通道意外中断时将阻断本机 IPv4 出口，避免游戏流量绕过所选线路；客户端会自动重连，也可点击“恢复本机 IP”立即恢复普通网络。\n\n确定开启吗？", "IPv4 防泄露保护", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    loadingLeakProtection = true;
                    ipv4LeakProtection.IsChecked = false;
                    loadingLeakProtection = false;
                    return;
                }
                try { Directory.CreateDirectory(AppDir); File.WriteAllText(LeakProtectionNoticeFile, DateTime.UtcNow.ToString("O")); } catch { }
            }
            leakProtectionEnabled = enable;
            try { Directory.CreateDirectory(AppDir); File.WriteAllText(LeakProtectionChoiceFile, enable ? "on" : "off"); } catch { }
            SetLeakProtectionVisual(enable ? "已开启" : "未开启");
        };
        ipv4LeakProtection.Checked += changed;
        ipv4LeakProtection.Unchecked += changed;
    }

    private void SetLeakProtectionVisual(string state)
    {
        if (leakProtectionAlert == null) return;
        TextBlock text = leakProtectionAlert.Child as TextBlock;
        if (text != null) text.Text = "IPv4 防泄露保护：" + state;
        bool blocked = state == "已阻断";
        leakProtectionAlert.Background = new SolidColorBrush(blocked ? Color.FromRgb(253, 236, 236) : Color.FromRgb(236, 243, 253));
        if (text != null) text.Foreground = new SolidColorBrush(blocked ? Color.FromRgb(196, 75, 75) : Color.FromRgb(47, 108, 226));
        leakProtectionAlert.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// One outbound block rule for every IPv4 address except the payload's servers and the control
    /// addresses, limited to local addresses other than the tunnel's own, so only traffic that
    /// bypasses the tunnel is blocked. The ready marker is written only after the rule is in place.
    /// </summary>
    private void ArmLeakProtectionSafe(string payload)
    {
        var allowed = new List<string>(ControlDirectory.Addresses);
        foreach (object item in List(Dict(json.DeserializeObject(payload))["outbounds"]))
        {
            var outbound = Dict(item);
            if (outbound.ContainsKey("server")) allowed.Add(Convert.ToString(outbound["server"]));
        }
        string netsh = System.IO.Path.Combine(Environment.SystemDirectory, "netsh.exe");
        // Delete and add run in one elevated shell, so arming asks for elevation once and never
        // leaves two copies of the rule.
        ElevatedSafe(System.IO.Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/c \"\"" + netsh + "\" advfirewall firewall delete rule name=\"" + LeakProtectionRuleName + "\" >nul & \"" + netsh + "\" advfirewall firewall add rule name=\"" + LeakProtectionRuleName + "\" dir=out action=block enable=yes profile=any remoteip=" + Ipv4Ranges.Complement(allowed) + " localip=" + Ipv4Ranges.Complement(startupAdapterAddresses) + "\"", 15000);
        if (!LeakProtectionRuleExists()) throw new Exception("网络保护规则未能生效");
        Directory.CreateDirectory(CommonDataDir);
        File.WriteAllText(System.IO.Path.Combine(CommonDataDir, "leak-protection.ready"), DateTime.UtcNow.ToString("O"));
    }

    /// <summary>
    /// True once no rule is left. Elevation is asked for only when a rule exists, so the check at
    /// every start stays silent.
    /// </summary>
    private bool DisarmLeakProtectionSafe()
    {
        try { if (LeakProtectionRuleExists()) ElevatedSafe(System.IO.Path.Combine(Environment.SystemDirectory, "netsh.exe"), "advfirewall firewall delete rule name=\"" + LeakProtectionRuleName + "\"", 15000); } catch { }
        if (LeakProtectionRuleExists()) return false;
        try { File.Delete(System.IO.Path.Combine(CommonDataDir, "leak-protection.ready")); } catch { }
        return true;
    }

    /// <summary>
    /// Last resort after a failed disarm: one more elevated delete with a longer wait. The marker
    /// stays while a rule stays, so the window keeps offering to restore the local IP.
    /// </summary>
    private void EmergencyRemoveLeakProtectionRulesSafe()
    {
        try { ElevatedSafe(System.IO.Path.Combine(Environment.SystemDirectory, "netsh.exe"), "advfirewall firewall delete rule name=\"" + LeakProtectionRuleName + "\"", 30000); } catch { }
        try { if (!LeakProtectionRuleExists()) File.Delete(System.IO.Path.Combine(CommonDataDir, "leak-protection.ready")); } catch { }
    }

    private bool LeakProtectionRuleExists()
    {
        // netsh exits non-zero when no rule has the name, which Run raises as an exception.
        try { Run(System.IO.Path.Combine(Environment.SystemDirectory, "netsh.exe"), "advfirewall firewall show rule name=\"" + LeakProtectionRuleName + "\"", null); return true; }
        catch { return false; }
    }

    private void RefreshSystemNetwork()
    {
        // Runs on the UI thread once the rule is armed: stale resolver answers from before the
        // rule are dropped and the window shows the protected state.
        try { DnsFlushResolverCache(); } catch { }
        if (!connected || tunnelState != TunnelState.Connected) return;
        SetLeakProtectionVisual("保护中");
        down.Text = "已防护";
    }

    private void ShowProtectionFaultNoticeNonBlocking()
    {
        // Non-modal, so the recovery loop keeps running while the notice is open; a second fault
        // brings the open notice forward instead of stacking another.
        if (protectionNoticeWindow != null) { protectionNoticeWindow.Activate(); return; }
        StackPanel panel = new StackPanel { Margin = new Thickness(28) };
        panel.Children.Add(new TextBlock { Text = "专属通道已中断，本机 IP 已阻断", FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(196, 75, 75)) });
        panel.Children.Add(new TextBlock { Text = "IPv4 防泄露保护正在阻止流量绕过所选线路，客户端会每隔几秒自动重连。需要立即使用普通网络时，请点击“恢复本机 IP”。", Margin = new Thickness(0, 12, 0, 18), TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(66, 85, 119)) });
        Button close = SettingButton("知道了", true);
        panel.Children.Add(close);
        protectionNoticeWindow = new Window { Title = "IPv4 防泄露保护", Width = 440, Height = 260, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this, ShowInTaskbar = false, Content = panel };
        close.Click += delegate { protectionNoticeWindow.Close(); };
        protectionNoticeWindow.Closed += delegate { protectionNoticeWindow = null; };
        protectionNoticeWindow.Show();
    }
    #endregion

    #region DNS、加速控制与状态监测
    private async void ConnectAsync()
    {
        if (connecting || connected || recovering) return;
        if (tunnelState != TunnelState.Disconnected) return;

        List<KeyValuePair<string, string>> candidates = ConnectionCandidates();
        if (candidates.Count == 0)
        {
            ShowOwnedMessage("请先选择一个游戏区服。", "凌境游戏加速器", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        transportMode = "tcp";
        string foreignTunnels = ForeignTunnelAdapters();
        if (!string.IsNullOrEmpty(foreignTunnels))
        {
            ShowOwnedMessage(
                "检测到其他 VPN 或代理隧道正在运行：\n" + foreignTunnels + "\n\n" +
                "请先关闭这些软件或断开其隧道，再启动游戏加速。为避免网络冲突，凌境游戏加速器不会强制关闭其他软件。",
                "凌境游戏加速器",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }
        if (initialCleanup != null)
        {
            // The startup cleanup is awaited at most once and its failure is ignored. Clearing it
            // means later connects do not await it again.
            try { await initialCleanup; } catch { }
            initialCleanup = null;
        }
        await lifecycleGate.WaitAsync();
        try
        {
            // The same checks are repeated after the gate is acquired, because state can change
            // while awaiting initialCleanup and the gate.
            if (connecting || connected || recovering || shuttingDown || updateCheckBusy || tunnelState != TunnelState.Disconnected) return;
            connecting = true;
            lines.IsEnabled = false;
            tunnelState = TunnelState.Connecting;
            cancelRequested = false;
            animationFrame = 0;
            connect.IsEnabled = true;
            // The leak-protection toggle is locked for the whole attempt. Only the failure path
            // below unlocks it again.
            if (ipv4LeakProtection != null) ipv4LeakProtection.IsEnabled = false;
            connectAnimation.Start();
            live.Text = AutomaticMode ? "自动优选稳定线路" : "正在连接指定线路";
            string connectError = "";
            string pendingConnectResult = "";
            try
            {
                pendingConnectResult = await System.Threading.Tasks.Task.Run(() => ConnectWorkflowSafe(candidates));
            }
            catch (OperationCanceledException) { connectError = "已停止连接"; }
            catch (Exception ex) { connectError = DiagnosticFault.InvalidSession(ex) ? "登录已失效，请退出登录后重新登录。" : FriendlyConnectionError(ex); }
            finally
            {
                connecting = false;
                cancelRequested = false;
                connectAnimation.Stop();
            }
            // An empty result counts as failure even when no exception was thrown. In that case
            // connectError is also empty, so the status reads "未连接" and no dialog is shown.
            if (!string.IsNullOrEmpty(pendingConnectResult))
            {
                tunnelState = TunnelState.Connected;
                connected = true;
                StartUsageMeter();
                recovering = false;
                healthFailures = 0;
                protectionFaultNotified = false;
                healthGraceUntilUtc = DateTime.UtcNow.AddSeconds(60);
                nextExitVerificationUtc = DateTime.UtcNow.AddSeconds(60);
                SetLeakProtectionVisual(LeakProtectionEnabled() ? "已开启" : "未开启");
                connectText.Text = "加速中\n" + (string.IsNullOrEmpty(selectedGameName) ? "游戏通道" : selectedGameName);
                live.Text = "正在检测 DNS";
                down.Text = LeakProtectionEnabled() ? "等待保护" : "未开启";
                up.Text = "已启用";
                disconnect.Visibility = Visibility.Visible;
                seconds = 0;
                clock.Start();
                componentHealthFailures = 0;
                localNetworkFailures = 0;
                localNetworkLost = false;
                ArmLeakProtectionWhenRouted();
                live.Text = "游戏通道已建立";
            }
            else
            {
                tunnelState = TunnelState.Disconnected;
                lines.IsEnabled = true;
                connectText.Text = "立即加速\n准备就绪";
                connect.IsEnabled = true;
                if (ipv4LeakProtection != null) ipv4LeakProtection.IsEnabled = true;
                // "已停止连接" marks a user cancel. It is shown in the status line but never as an
                // error dialog.
                live.Text = connectError == "已停止连接" ? connectError : "未连接";
                if (!string.IsNullOrEmpty(connectError) && connectError != "已停止连接") ShowOwnedMessage(connectError, "凌境游戏加速器", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        finally { lifecycleGate.Release(); }
    }


    /// <summary>
    /// Runs on a worker thread. Asks the control service for the chosen line's signed config, checks
    /// it, writes the runtime file and its encrypted cache, starts the core and returns the verified
    /// exit IP. When every control entry is unavailable, the cached config of the same line is used.
    /// connectionStage names the step a failure is reported under.
    /// </summary>
    private string ConnectWorkflowSafe(List<KeyValuePair<string, string>> candidates)
    {
        connectionFlowId = Guid.NewGuid().ToString("N");
        Exception last = new Exception("请先选择一个游戏区服。");
        foreach (KeyValuePair<string, string> candidate in candidates)
        {
            string chosenLine = candidate.Key, expectedIp = candidate.Value;
            Stopwatch watch = Stopwatch.StartNew();
            configResponseReceived = false;
            try
            {
                CheckCancelled();
                CleanupBackgroundResidue(false);
                connectionStage = "request_config";
                Dictionary<string, object> response;
                try
                {
                    response = Post(transportMode == "quic" ? "/api/client/connect-config-quic" : "/api/client/connect-config", new Dictionary<string, object> { { "lineId", chosenLine }, { "deviceId", Fingerprint() }, { "clientVersion", AppVersion } }, token, 15000);
                }
                catch (Exception ex)
                {
                    // Only an unavailable backend falls back to the local config; a rejection such
                    // as an expired line or session reaches the user as it is.
                    if (!EntryPolicy.Unavailable(ex)) throw;
                    return ConnectCachedDynamicSafe(chosenLine, expectedIp);
                }
                configResponseReceived = true;
                CheckCancelled();
                connectionStage = "policy_verify";
                string payload = DynamicPolicyModule.OpenEnvelope(response);
                connectionStage = "policy_validate";
                ValidateSignedDynamicConfigPayload(payload, expectedIp);
                connectionStage = "config_write";
                payload = ControlDirectory.AddDirectRoutes(payload);
                string singBox = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "sing-box.exe");
                if (!File.Exists(singBox)) throw new Exception("连接组件缺失，请运行完整安装包进行覆盖修复");
                string cfg = System.IO.Path.Combine(AppDir, "sing-box-dynamic.json");
                DynamicPolicyModule.WriteRuntimeAtomic(cfg, payload);
                connectionStage = "config_cache";
                DynamicPolicyModule.SaveEncrypted(System.IO.Path.Combine(AppDir, "sing-box-dynamic.cache"), payload);
                SaveDynamicRecoveryMarkerSafe(chosenLine, expectedIp);
                CleanupTunnelSafe();
                pendingProtectionPayload = payload;
                Dispatcher.BeginInvoke((Action)(() => live.Text = "正在建立专属通道"));
                LaunchAcceleratorSafe(singBox, cfg);
                accelerated = true;
                CheckCancelled();
                DnsFlushResolverCache();
                return VerifiedConnectionSafe(expectedIp);
            }
            catch (Exception ex)
            {
                // Protection is disarmed (unless a protected recovery keeps it) and the core stopped on
                // every failure; the original exception goes on so the caller can classify it.
                bool cancelled = ex is OperationCanceledException;
                if (!cancelled) ErrorReporting.CaptureException(ex, connectionStage, watch.ElapsedMilliseconds, 1, AnySingBoxAlive(), ManagedTunnelAdapterAliveSafe(), DiagnosticFault.NodeSlot(chosenLine));
                WriteConnectionDiagnosticSafe(chosenLine, watch.ElapsedMilliseconds, "event=connect_failed stage=" + connectionStage + " configReceived=" + configResponseReceived + " reason=" + (cancelled ? "canceled" : DiagnosticFault.Read(ex).Reason));
                DisarmAfterConnectFailureSafe();
                CleanupTunnelSafe();
                if (cancelled) throw;
                last = ex;
            }
        }
        throw last;
    }

    private void CancelConnectSafe()
    {
        // The running attempt (or the sidebar's wait for update readiness) sees the flag at its next
        // check and unwinds through its own cleanup.
        if (!connecting) return;
        cancelRequested = true;
        if (tunnelState == TunnelState.Connecting) live.Text = "正在停止连接";
    }

    /// <summary>
    /// Names of other VPN or proxy tunnels that are up, one a line; empty when there are none. This
    /// client's own adapters (ZenbeTra-) and Windows' built-in IPv6 transition tunnels don't count.
    /// </summary>
    private string ForeignTunnelAdapters()
    {
        var found = new List<string>();
        try
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up || adapter.Name.StartsWith("ZenbeTra-", StringComparison.OrdinalIgnoreCase)) continue;
                if (adapter.NetworkInterfaceType == NetworkInterfaceType.Ppp || Regex.IsMatch(adapter.Description, @"(?i)tap-windows|wireguard|wintun|openvpn|\btun\b")) found.Add(adapter.Name + "（" + adapter.Description + "）");
            }
        }
        catch { }
        return string.Join("\n", found);
    }

    private void DisarmAfterConnectFailureSafe()
    {
        // A protected recovery keeps the rule, so the local IP stays blocked between attempts.
        if (preserveLeakProtectionDuringRecovery) return;
        if (!DisarmLeakProtectionSafe()) EmergencyRemoveLeakProtectionRulesSafe();
    }

    private bool TunnelComponentsAvailable()
    {
        return accelerated && AnySingBoxAlive() && ManagedTunnelAdapterAliveSafe();
    }

    /// <summary>
    /// A health result counts only while the tunnel it probed is still the current, connected one.
    /// </summary>
    private bool HealthCheckCurrent(int generation)
    {
        return generation == protectionGeneration && !shuttingDown && !cancelRequested && connected && tunnelState == TunnelState.Connected;
    }

    private void SetupHealthMonitor()
    {
        healthClock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        healthClock.Tick += Tick;
        healthClock.Start();
    }

    /// <summary>
    /// An ordinary (non-tunnel, non-loopback) adapter that is up and has an IPv4 gateway.
    /// </summary>
    private bool PhysicalNetworkAvailableSafe()
    {
        try
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback || adapter.NetworkInterfaceType == NetworkInterfaceType.Tunnel || adapter.Name.StartsWith("ZenbeTra-", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (GatewayIPAddressInformation gateway in adapter.GetIPProperties().GatewayAddresses)
                    if (gateway.Address.AddressFamily == AddressFamily.InterNetwork && !gateway.Address.Equals(IPAddress.Any)) return true;
            }
        }
        catch { }
        return false;
    }
    #endregion
    #region 状态文件、账户缓存与后台清理

    private async void RefreshAccountAsync()
    {
        if (connecting || refreshBusy || authBusy || shuttingDown || string.IsNullOrEmpty(token) || account == null) return;
        refreshBusy = true;
        int epoch = authEpoch;
        string savedToken = token;
        try
        {
            Dictionary<string, object> refreshed = await System.Threading.Tasks.Task.Run(() => Dict(GetJson("/api/client/account", savedToken)["account"]));
            // The account is fetched with the token captured at the start. If the user signed in
            // or out, the token changed or a connect began during the fetch, the result is
            // dropped.
            if (connecting || shuttingDown || epoch != authEpoch || savedToken != token) return;
            string previousSignature = AccountSignature(account);
            string refreshedSignature = AccountSignature(refreshed);
            account = refreshed;
            // The cache is saved on every successful refresh, but the view is redrawn only when
            // the account signature changed.
            SaveAccountCacheSafe();
            if (previousSignature != refreshedSignature) ShowAccount();
        }
        catch (WebException ex)
        {
            // Only authorization failures from the current sign-in epoch force a logout. Other
            // errors are ignored and the cached account is kept.
            if (!shuttingDown && epoch == authEpoch && IsAuthorizationFailure(ex))
            {
                ShowOwnedMessage(Error(ex), "账号验证", MessageBoxButton.OK, MessageBoxImage.Warning);
                Logout();
            }
        }
        catch { }
        finally { refreshBusy = false; }
    }

    private string AccountSignature(Dictionary<string, object> value)
    {
        return value == null ? "" : json.Serialize(value);
    }

    private Dictionary<string, object> FetchAccount()
    {
        return Dict(GetJson("/api/client/account", token)["account"]);
    }

    /// <summary>
    /// Stops the tunnel when asked, and clears a cleanup request once no core is left: no watchdog
    /// ships with this client to consume it, and a pending request blocks every later start.
    /// </summary>
    private void CleanupBackgroundResidue(bool stopTunnel)
    {
        if (stopTunnel) CleanupTunnelSafe();
        try { if (!AnySingBoxAlive()) File.Delete(System.IO.Path.Combine(CommonDataDir, "cleanup.request")); } catch { }
    }

    private void StartUsageMeter()
    {
        long total = TunnelAdapterBytes();
        lock (usageGate) { usageSession = Guid.NewGuid().ToString("N"); usageSequence = 0; usageLastBytes = total; usagePendingBytes = 0; }
    }

    private void SampleUsage()
    {
        long total = TunnelAdapterBytes();
        lock (usageGate)
        {
            if (usageSession.Length == 0) return;
            // A counter that went backwards means the adapter was recreated; counting restarts from
            // its new value.
            if (total >= usageLastBytes) usagePendingBytes += total - usageLastBytes;
            usageLastBytes = total;
        }
    }

    private long TunnelAdapterBytes()
    {
        try
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (!string.Equals(adapter.Name, startupAdapterName, StringComparison.OrdinalIgnoreCase)) continue;
                IPInterfaceStatistics statistics = adapter.GetIPStatistics();
                return statistics.BytesReceived + statistics.BytesSent;
            }
        }
        catch { }
        return 0;
    }

    private UsageReportBatch CaptureUsageBatch()
    {
        lock (usageGate)
        {
            if (usageSession.Length == 0 || usagePendingBytes <= 0) return null;
            var batch = new UsageReportBatch(usageSession, token, ++usageSequence, usagePendingBytes);
            usagePendingBytes = 0;
            return batch;
        }
    }

    private void ReportUsageSafe()
    {
        // The pump keeps a failed batch and backs off, so this may run on every tick.
        try { usagePump.Run(CaptureUsageBatch, batch => Post("/api/client/usage", new Dictionary<string, object> { { "session", batch.Session }, { "sequence", batch.Sequence }, { "bytes", batch.Delta } }, batch.Auth, 5000)); } catch { }
    }

    private void LoadConnectionDiagnostics()
    {
        // The log is what users send with a connection problem; it keeps its last 500 lines.
        try
        {
            if (!File.Exists(ConnectionDiagnosticsFile)) return;
            string[] entries = File.ReadAllLines(ConnectionDiagnosticsFile, Encoding.UTF8);
            if (entries.Length > 500) Reliability.AtomicWrite(ConnectionDiagnosticsFile, Encoding.UTF8.GetBytes(string.Join("\n", entries.Skip(entries.Length - 500)) + "\n"));
        }
        catch { }
    }

    private void WriteConnectionDiagnosticSafe(string line, long elapsedMs, string detail)
    {
        try
        {
            lock (usageGate) File.AppendAllText(ConnectionDiagnosticsFile, DateTime.UtcNow.ToString("O") + " version=" + AppVersion + " flow=" + connectionFlowId + " line=" + line + " stage=" + connectionStage + " elapsedMs=" + elapsedMs + " " + detail + "\n", Encoding.UTF8);
        }
        catch { }
    }

    #endregion
}
