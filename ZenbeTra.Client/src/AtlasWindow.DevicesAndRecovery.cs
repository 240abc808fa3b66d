/*
 * Handles an unexpected tunnel exit and builds the account's device and phone-acceleration detail
 * views. On exit, if leak protection is on and its ready marker file exists, the window stays
 * blocked and a retry loop reconnects every five seconds. Otherwise the tunnel is cleaned up and
 * ordinary networking returns. The loop shares tunnelState, the shutdown and cancel flags and
 * lifecycleGate with the rest of the window. Each device or phone action posts to the server,
 * replaces the cached account with the "account" the server returns, and redraws the view from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

public sealed partial class AtlasWindow : Window {
    /// <summary>
    /// Only a Connected tunnel is handled, so a second exit report, or one that arrives while
    /// connecting or recovering, returns without running cleanup again.
    /// </summary>
    private async Task HandleTunnelExitAsync(string failure) {
        if (tunnelState != TunnelState.Connected) {
            return;
        }

        // Faulted is set before the first await, so the recovery loop's condition and other state
        // checks see the fault at once.
        tunnelState = TunnelState.Faulted;
        connected = false;
        localNetworkLost = false;
        // Blocking is kept only when protection is enabled and the marker file exists; in every
        // other case the else path below restores normal networking.
        if (LeakProtectionEnabled() && File.Exists(Path.Combine(CommonDataDir, "leak-protection.ready"))) {
            SetLeakProtectionVisual("已阻断");
            live.Text = "本机 IP 已阻断 · 正在自动重连";
            down.Text = "已阻止";
            up.Text = "保护中";
            disconnect.Content = "恢复本机 IP";
            disconnect.Visibility = Visibility.Visible;
            // Connect stays disabled while traffic is blocked, and the recovery loop turns it back
            // on after a successful reconnect.
            connect.IsEnabled = false;
            await Task.Run(CleanupTunnelSafe);
            StartProtectedRecoveryLoop();
            // The notice appears once per fault episode; the flag is cleared again only when a
            // recovery attempt succeeds.
            if (!protectionFaultNotified) {
                protectionFaultNotified = true;
                ShowProtectionFaultNoticeNonBlocking();
            }
            return;
        }

        live.Text = "通道已退出，正在恢复网络";
        await Task.Run(CleanupTunnelSafe);
        // Disconnected is set only after cleanup has finished on the worker thread.
        tunnelState = TunnelState.Disconnected;
        ResetDisconnectedSafe();
        // An empty or null failure means a plain exit; any text selects the recovery-failed
        // message.
        live.Text = string.IsNullOrEmpty(failure) ? "未连接 · 普通网络已恢复" : "专线恢复失败 · 普通网络已恢复";
    }

    /// <summary>
    /// This is async void and so fire-and-forget; protectedRecoveryLoopActive stops a second call
    /// from starting a parallel loop, and the outer finally clears it on every exit path.
    /// </summary>
    private async void StartProtectedRecoveryLoop() {
        if (protectedRecoveryLoopActive) {
            return;
        }

        protectedRecoveryLoopActive = true;
        protectedRecoveryAttempts = 0;
        try {
            while (!shuttingDown && !cancelRequested && tunnelState == TunnelState.Faulted) {
                protectedRecoveryAttempts++;
                // Counts down 5 to 1 with one-second waits and checks the exit conditions after
                // each tick. For example, a cancel with 3 seconds left breaks this loop, and the
                // check just below then ends the outer loop.
                for (int seconds = 5; seconds > 0; seconds--) {
                    live.Text = "本机 IP 已阻断 · " + seconds + " 秒后自动重连";
                    await Task.Delay(TimeSpan.FromSeconds(1.0));
                    if (shuttingDown || cancelRequested || tunnelState != TunnelState.Faulted) {
                        break;
                    }
                }

                if (shuttingDown || cancelRequested || tunnelState != TunnelState.Faulted) {
                    break;
                }

                // The gate serialises this attempt with other lifecycle work, so the conditions
                // are checked again after waiting; continue jumps back to the while test, which
                // then ends the loop, and the finally still releases the gate.
                await lifecycleGate.WaitAsync();
                try {
                    if (shuttingDown || cancelRequested || tunnelState != TunnelState.Faulted) {
                        continue;
                    }

                    recovering = true;
                    // preserveLeakProtectionDuringRecovery lasts only for this attempt; the
                    // finally clears it whether the attempt succeeds, fails or throws.
                    preserveLeakProtectionDuringRecovery = true;
                    live.Text = "本机 IP 已阻断 · 正在自动重连（第 " + protectedRecoveryAttempts + " 次）";
                    string result = "";
                    // An exception from RunConnectWorkflow is swallowed and leaves result empty,
                    // so it counts as a failed attempt.
                    try {
                        result = await Task.Run(RunConnectWorkflow);
                    } catch {
                    }

                    // Any non-empty result counts as success. The window gets a 20-second health
                    // grace period and an exit check after 30 seconds.
                    if (!string.IsNullOrEmpty(result)) {
                        tunnelState = TunnelState.Connected;
                        connected = true;
                        healthFailures = 0;
                        protectedRecoveryAttempts = 0;
                        healthGraceUntilUtc = DateTime.UtcNow.AddSeconds(20.0);
                        SetLeakProtectionVisual(LeakProtectionEnabled() ? "保护中" : "未开启");
                        live.Text = "保护中 · 游戏通道已恢复";
                        down.Text = "已防护";
                        up.Text = "已启用";
                        disconnect.Content = "断开";
                        connect.IsEnabled = true;
                        protectionFaultNotified = false;
                        nextExitVerificationUtc = DateTime.UtcNow.AddSeconds(30.0);
                        // break leaves the retry loop; the finally above still releases the gate.
                        break;
                    }

                    // After a failure, the next pass of the while loop starts a new countdown and
                    // raises the attempt number.
                    SetLeakProtectionVisual("已阻断");
                    live.Text = "本机 IP 已阻断 · 自动重连未成功";
                } finally {
                    preserveLeakProtectionDuringRecovery = false;
                    recovering = false;
                    lifecycleGate.Release();
                }
            }
        } finally {
            protectedRecoveryLoopActive = false;
        }
    }

    /// <summary>
    /// A null choice only shows a notice. After confirmation the server revokes every phone key for
    /// that line. On success the view is redrawn, so the disabled button is replaced rather than
    /// re-enabled.
    /// </summary>
    private async void ResetMobileKeys(MobileLineChoice choice, Button button) {
        if (choice == null) {
            ShowClientNotice("请选择专属 IP", "请先选择需要重置手机密钥的专属 IP。", true);
            return;
        }
        if (!ShowResetMobileKeysConfirm()) {
            return;
        }
        button.IsEnabled = false;
        button.Content = "正在重置…";
        try {
            // If the reply has no "account" key, the indexer throws and the catch restores the
            // button and reports the error.
            Dictionary<string, object> result = await Task.Run(() => Post("/api/client/mobile-devices/revoke-all", new Dictionary<string, object>{{"lineId", choice.Id}}, token, 0));
            account = Dict(result["account"]);
            ShowClientNotice("手机权限已停用", "暂无权限，请联系管理员", false);
            ShowMobileAcceleration();
        } catch (Exception failure) {
            button.IsEnabled = true;
            button.Content = "重置手机密钥";
            ShowClientNotice("重置失败", Error(failure), true);
        }
    }

    private async void UnbindDevice(string id, string name, Button button) {
        // The confirmation shows the device's stored name; anything other than Yes cancels the
        // unbind.
        if (ShowOwnedMessage("确定解绑设备\u201c" + name + "\u201d吗？\n解绑后该设备需要重新登录并重新占用设备名额。", "释放设备名额", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) {
            return;
        }
        button.IsEnabled = false;
        button.Content = "正在解绑…";
        try {
            // Uri.EscapeDataString keeps the id a single path segment even if it contains '/' or
            // spaces.
            Dictionary<string, object> result = await Task.Run(() => Post("/api/client/devices/" + Uri.EscapeDataString(id) + "/unbind", new Dictionary<string, object>(), token, 0));
            account = Dict(result["account"]);
            ShowDevices();
        } catch (Exception failure) {
            button.IsEnabled = true;
            button.Content = "解绑并释放名额";
            ShowOwnedMessage(Error(failure), "解绑失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void RenameDevice(string id, string name, Button button) {
        // Blank or whitespace-only notes are rejected before any request; valid notes are sent
        // trimmed.
        if (string.IsNullOrWhiteSpace(name)) {
            ShowOwnedMessage("设备备注不能为空。", "保存备注", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        button.IsEnabled = false;
        button.Content = "保存中…";
        try {
            Dictionary<string, object> result = await Task.Run(() => Post("/api/client/devices/" + Uri.EscapeDataString(id) + "/rename", new Dictionary<string, object>{{"name", name.Trim()}}, token, 0));
            account = Dict(result["account"]);
            ShowDevices();
        } catch (Exception failure) {
            button.IsEnabled = true;
            button.Content = "保存备注";
            // After a failed rename the account is fetched again, cached and redrawn, so the list
            // shows the server's state. Errors from that refresh are ignored, and the original
            // error is still shown.
            try {
                account = FetchAccount();
                SaveAccountCacheSafe();
                ShowDevices();
            } catch {
            }
            ShowOwnedMessage(Error(failure), "保存失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A null choice does nothing. Unlike the other actions, the finally restores the button after
    /// both success and failure.
    /// </summary>
    private async void GenerateMobileQr(MobileLineChoice choice, string deviceName, Button button) {
        if (choice == null) {
            return;
        }
        button.IsEnabled = false;
        button.Content = "正在生成…";
        try {
            try {
                // A blank note is replaced by the next "手机 N" name. This call passes 20000 as the
                // last argument where the others pass 0.
                Dictionary<string, object> result = await Task.Run(() => Post("/api/client/mobile-qr", new Dictionary<string, object>{{"lineId", choice.Id}, {"deviceName", string.IsNullOrWhiteSpace(deviceName) ? NextMobileDeviceName() : deviceName.Trim()}}, token, 20000));
                // The account refresh is started without waiting, so the QR dialog opens straight
                // away.
                RefreshAccountAsync();
                ShowMobileQrDialog(result, choice.Label);
            } catch (Exception failure) {
                ShowClientNotice("二维码生成失败", Error(failure), true);
            }
        } finally {
            button.IsEnabled = true;
            button.Content = "生成专属二维码";
        }
    }

    private void ShowDevices() {
        OpenDetail("设备管理", "查看已登录本账号的设备，修改备注或释放设备名额");
        // Builds one card per device entry in the cached account, and one placeholder card when
        // there are none.
        System.Collections.ArrayList values = List(account.ContainsKey("devices") ? account["devices"] : null);
        if (values.Count == 0) {
            detailCards.Children.Add(Card("暂无设备", "尚未记录", "登录过本账号的设备会显示在这里。"));
            return;
        }
        foreach (object value in values) {
            Dictionary<string, object> item = Dict(value);
            string id = Convert.ToString(item["id"]);
            // Devices without a name show their id in both the title and the note box.
            string name = item.ContainsKey("name") ? Convert.ToString(item["name"]) : id;
            StackPanel panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = name, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(23, 35, 62)) });
            // A missing lastSeenAt passes 0 to Date.
            panel.Children.Add(new TextBlock { Text = "最近使用：" + Date(item.ContainsKey("lastSeenAt") ? Long(item["lastSeenAt"]) : 0), Margin = new Thickness(0, 6, 0, 12), Foreground = new SolidColorBrush(Color.FromRgb(104, 122, 155)) });
            TextBox note = new TextBox { Text = name, Height = 34, MaxLength = 40, Padding = new Thickness(8, 6, 8, 0), Margin = new Thickness(0, 0, 0, 12) };
            panel.Children.Add(note);
            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal };
            Button rename = SettingButton("保存备注", true);
            rename.Width = 110;
            // id, note and rename are declared inside the loop body, so each card's handler uses
            // its own device; note.Text is read when the button is clicked, not when the card is
            // built.
            rename.Click += delegate { RenameDevice(id, note.Text, rename); };
            Button unbind = SettingButton("解绑并释放名额", false);
            unbind.Width = 140;
            // Unbinding confirms using the stored name, not any unsaved text in the note box.
            unbind.Click += delegate { UnbindDevice(id, name, unbind); };
            actions.Children.Add(rename);
            actions.Children.Add(unbind);
            panel.Children.Add(actions);
            detailCards.Children.Add(SettingsPanel(panel));
        }
    }

    /// <summary>
    /// The first card is a Grid without a Button of its own, and its texts are the ones
    /// OptimizeMobilePanelUi rewrites; once it has loaded, that pass adds the reset button to it.
    /// </summary>
    private void ShowMobileAcceleration() {
        OpenDetail("手游加速", "为手机生成专属 IP 的扫码配置");
        List<MobileLineChoice> choices = new List<MobileLineChoice>();
        // Only lines with a non-blank publicIp become choices; the label is "name · ip", or just
        // the ip when no name exists.
        foreach (object value in List(account.ContainsKey("lines") ? account["lines"] : null)) {
            Dictionary<string, object> line = Dict(value);
            string ip = Convert.ToString(line.ContainsKey("publicIp") ? line["publicIp"] : "");
            if (string.IsNullOrWhiteSpace(ip)) {
                continue;
            }
            choices.Add(new MobileLineChoice { Id = Convert.ToString(line["id"]), Label = (line.ContainsKey("name") ? Convert.ToString(line["name"]) + " · " : "") + ip });
        }
        StackPanel steps = new StackPanel { Margin = new Thickness(22, 18, 22, 64) };
        steps.Children.Add(new TextBlock { Text = "选择专属 IP", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(23, 35, 62)) });
        // The first line is preselected; with no lines the index is -1, and the generate button
        // below is disabled.
        ComboBox lineBox = new ComboBox { ItemsSource = choices, Height = 40, Margin = new Thickness(0, 10, 0, 14), SelectedIndex = choices.Count > 0 ? 0 : -1 };
        steps.Children.Add(lineBox);
        steps.Children.Add(new TextBlock { Text = "手机设备备注", FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(23, 35, 62)) });
        TextBox deviceName = new TextBox { Height = 36, MaxLength = 40, Margin = new Thickness(0, 8, 0, 6) };
        steps.Children.Add(deviceName);
        steps.Children.Add(new TextBlock { Text = "手机扫码连接后，才会正式占用一个设备名额。", TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(104, 122, 155)) });
        steps.Children.Add(new TextBlock { Text = "安装 Streisand", Margin = new Thickness(0, 14, 0, 6), FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(23, 35, 62)) });
        steps.Children.Add(new TextBlock { Text = "手机端同样会占用一个授权端口，请按需为手机生成二维码。", TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(104, 122, 155)) });
        Grid first = new Grid { Background = Brushes.White, Margin = new Thickness(0, 0, 0, 14) };
        first.Children.Add(steps);
        first.Loaded += OnMobilePanelLoaded;
        detailCards.Children.Add(first);
        StackPanel generatePanel = new StackPanel();
        generatePanel.Children.Add(new TextBlock { Text = "二维码有效 3 分钟，请勿转发。", Margin = new Thickness(0, 0, 0, 12), Foreground = new SolidColorBrush(Color.FromRgb(196, 75, 75)) });
        Button generate = SettingButton("生成专属二维码", true);
        generate.Width = 160;
        generate.HorizontalAlignment = HorizontalAlignment.Left;
        generate.IsEnabled = choices.Count > 0;
        // The selection is read at click time; the as cast gives null when nothing is selected,
        // and GenerateMobileQr then returns without a request.
        generate.Click += delegate { GenerateMobileQr(lineBox.SelectedItem as MobileLineChoice, deviceName.Text, generate); };
        generatePanel.Children.Add(generate);
        detailCards.Children.Add(SettingsPanel(generatePanel));
    }

    /// <summary>
    /// Numbers phones after the ones the account already has: 手机 1, 手机 2, …
    /// </summary>
    private string NextMobileDeviceName() {
        // The number comes from how many device names start with "手机" (ordinal match), not from
        // the highest number in use. For example, devices "手机 1" and "手机 5" give a count of 2 and
        // the name "手机 3".
        int count = 0;
        // A null account, or one without devices, gives a count of 0 and so the name "手机 1".
        foreach (object value in List(account != null && account.ContainsKey("devices") ? account["devices"] : null)) {
            Dictionary<string, object> item = Dict(value);
            if (Convert.ToString(item.ContainsKey("name") ? item["name"] : "").StartsWith("手机", StringComparison.Ordinal)) {
                count++;
            }
        }
        return "手机 " + (count + 1);
    }

    private bool ShowResetMobileKeysConfirm() {
        return ShowOwnedMessage("重置后，该专属 IP 下所有手机的密钥立即停用，已扫码的手机需要重新生成二维码。\n\n确定重置吗？", "重置手机密钥", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Walks the logical tree depth-first, yielding each node before its children. For Grid →
    /// StackPanel → TextBlock it yields the StackPanel, then the TextBlock. The walk is lazy, and
    /// children that are not DependencyObjects, such as plain string content, are skipped along
    /// with anything beneath them.
    /// </summary>
    private IEnumerable<DependencyObject> LogicalDescendants(DependencyObject root) {
        foreach (object child in LogicalTreeHelper.GetChildren(root)) {
            DependencyObject node = child as DependencyObject;
            if (node == null) {
                continue;
            }

            yield return node;
            foreach (DependencyObject descendant in LogicalDescendants(node)) {
                yield return descendant;
            }
        }
    }
}
