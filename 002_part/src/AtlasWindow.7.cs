using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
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
            bool restored = await System.Threading.Tasks.Task.Run<bool>(() => DisarmLeakProtectionStep());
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
                await System.Threading.Tasks.Task.Run(new Action(RepairNetworkStack));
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
            quota.Text = "";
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

    #endregion
}
