/*
 * Builds the main window of a game-acceleration client from an embedded XAML tree, binds its named
 * controls to handlers, adds a tray icon and decides what closing the window does. The constructor
 * runs in a fixed order: window properties, UI load, Bind, tray, the per-user data folder, the
 * health and update monitors, and then a background network recovery held under the lifecycle
 * gate. After the window loads it flushes the DNS cache, loads connection diagnostics and restores
 * a saved session if one exists. The many fields hold connection, usage, update and protection
 * state that the rest of this partial class shares across the UI thread and background tasks.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.IO;
using System.ServiceProcess;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using Forms = System.Windows.Forms;

public sealed partial class AtlasWindow : Window
{
    /// <summary>
    /// Windows DNS client call that empties the resolver cache; it runs once after the window has
    /// loaded.
    /// </summary>
    [DllImport("dnsapi.dll", SetLastError=true)]
    private static extern bool DnsFlushResolverCache();

    private const string PrimaryApi = "https://admin.ip.bravifen.example";
    /// <summary>
    /// Not readonly, unlike PrimaryApi, so the endpoint in use can be reassigned at runtime.
    /// </summary>
    private string apiBase = "https://atlas-control.203-0-113-10.sslip.io:2083";
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private string transportMode = "";
    private string connectionFlowId = "";
    private bool configResponseReceived;
    private int componentHealthFailures;
    private string connectionStage = "idle";
    private Grid login, dashboard;
    private TextBox user;
    private PasswordBox pass;
    private CheckBox ipv4LeakProtection;
    private TextBlock accountName, plan, quota, device, selected, tunnelInfo, connectText, live, down, up, time, detailTitle, detailSubtitle, updateStatus;
    private StackPanel lines, detailCards;
    private Border detailPanel, leakProtectionAlert;
    private Button connect, disconnect;
    private ProgressBar updateProgress;
    private Window updateWindow, protectionNoticeWindow;
    private Forms.NotifyIcon trayIcon;
    private string token = "", privateKey = "", publicKey = "", lineId = "", publicIp = "", usageSession = "", selectedGameName = "", pendingProtectionPayload="";
    private Dictionary<string,object> account;
    private DispatcherTimer clock, refreshClock, connectAnimation, healthClock, updateClock;
    private Task initialCleanup;
    /// <summary>
    /// Separate locks for tunnel and usage state, so usage bookkeeping never waits on tunnel work.
    /// </summary>
    private readonly object tunnelGate = new object();
    private readonly object usageGate = new object();
    private readonly ConnectionLifecycleManager lifecycle = new ConnectionLifecycleManager();
    /// <summary>
    /// Exposes the lifecycle manager's semaphore; startup cleanup holds it, so any other step that
    /// waits on the same gate cannot interleave with it.
    /// </summary>
    private SemaphoreSlim lifecycleGate { get { return lifecycle.Gate; } }
    private TunnelState tunnelState = TunnelState.Disconnected;
    /// <summary>
    /// seconds is the elapsed connected time shown by the one-second clock and also decides when
    /// usage is reported.
    /// </summary>
    private int seconds, animationFrame, acceleratorPid;
    private int healthFailures, localNetworkFailures, usageSequence;
    private int localRecoveryAttempts, protectedRecoveryAttempts;
    private int protectionGeneration;
    private long usageLastBytes, usagePendingBytes;
    private DateTime nextLocalRecoveryUtc = DateTime.MinValue;
    private DateTime nextExitVerificationUtc = DateTime.MinValue;
    private DateTime healthGraceUntilUtc = DateTime.MinValue;
    /// <summary>
    /// Volatile, so writes from the UI thread are seen by background tasks without taking a lock.
    /// </summary>
    private volatile bool cancelRequested, leakProtectionEnabled;
    private volatile bool preserveLeakProtectionDuringRecovery;
    private bool allowExit, exitInProgress, shuttingDown, connecting, refreshBusy, accelerated, connected, healthBusy, recovering;
    private bool protectedRecoveryLoopActive;
    private bool updateCheckBusy, loadingLeakProtection, localNetworkLost, protectionFaultNotified;
    private readonly UsageReportPump usagePump = new UsageReportPump();
    private volatile bool authBusy;
    private int authEpoch;
    private int updateGate;
    private volatile bool updateCancelled;
    private DateTime nextAutomaticUpdateUtc = DateTime.MinValue;
    private string deferredUpdateVersion = "";
    private DateTime deferredUpdateUntil = DateTime.MinValue;
    private bool deferredUpdateFailed;
    private string startupAdapterName = "";
    private string[] startupAdapterAddresses = new string[0];
    private Process launchedAccelerator;
    /// <summary>
    /// Per-user files live under LocalApplicationData, and CommonDataDir points to the machine-wide
    /// data folder; each path is rebuilt on every access.
    /// </summary>
    private string AppDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"AtlasIP"); } }
    private string SessionFile { get { return Path.Combine(AppDir,"wpf-session.dat"); } }
    private string AccountCacheFile { get { return Path.Combine(AppDir,"account-cache.dat"); } }
    private string CloseChoiceFile { get { return Path.Combine(AppDir,"close-choice.txt"); } }
    private string RouteModeFile { get { return Path.Combine(AppDir,"route-mode.txt"); } }
    private string AcceleratorPidFile { get { return Path.Combine(AppDir,"accelerator.pid"); } }
    private string ConnectionDiagnosticsFile { get { return Path.Combine(AppDir,"connection-diagnostics.log"); } }
    private string LeakProtectionChoiceFile { get { return Path.Combine(AppDir,"ipv4-leak-protection.txt"); } }
    private string LeakProtectionNoticeFile { get { return Path.Combine(AppDir,"ipv4-leak-notice.txt"); } }
    private string CommonDataDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"AtlasIP"); } }
    private bool AutomaticMode { get { return false; } }
    public AtlasWindow()
    {
        Title = "星途游戏加速器"; Width = 1020; Height = 700; MinWidth = 960; MinHeight = 660; MaxWidth = 1180; MaxHeight = 820;
        // With no system title bar, dragging is handled by the mouse handler in Bind, and closing
        // goes through the custom close button.
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; BorderThickness = new Thickness(0);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brushes.White;
        TrySetWindowIcon();
        // Content must be set before any N<T> lookup, because N searches the namescope of Content.
        Content = LoadUi();
        // Focus is turned off so keyboard focus and its outline never land on the connect button.
        connect = N<Button>("ConnectButton"); connect.FocusVisualStyle = null; connect.Focusable = false; Bind();
        // Registered after Bind has run, so on each click it runs after the handler that Bind
        // attaches to the same button.
        N<Button>("NavMobile").Click += delegate { OptimizeMobilePanelUi(); };
        SetupTray();
        // Creates the folder if it is missing and does nothing if it exists; the files below all
        // live in it.
        Directory.CreateDirectory(AppDir);
        SetupHealthMonitor();
        // The stored update backoff is read before the update monitor is set up.
        ReadUpdateBackoff();
        SetupUpdateMonitor();
        // The task is kept in initialCleanup so later code can wait for it; the finally releases
        // the gate even if recovery throws, and the exception then stays inside the task.
        initialCleanup = Task.Run(delegate {
            lifecycleGate.Wait();
            try {
                RecoverOrdinaryNetworkAtStartupSafe();
                tunnelState = TunnelState.Disconnected;
            } finally {
                lifecycleGate.Release();
            }
        });
        // The flush runs on the thread pool and any failure is ignored; a session is restored only
        // when its file is present.
        Loaded += async delegate {
            try { await Task.Run(() => DnsFlushResolverCache()); } catch {}
            LoadConnectionDiagnostics();
            if (File.Exists(SessionFile)) Restore();
        };
    }
    private void TrySetWindowIcon()
    {
        try
        {
            // The icon is looked up next to the running assembly; a missing file or a load error
            // keeps the default icon.
            string icon = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "DralaNix-3.5.8.ico");
            if (File.Exists(icon)) Icon = BitmapFrame.Create(new Uri(icon, UriKind.Absolute));
        }
        catch {}
    }
    
    private FrameworkElement LoadUi()
    {
        // The stream is disposed once XamlReader has built the tree.
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("AtlasIP.ui.xaml")) {
            FrameworkElement root = (FrameworkElement)XamlReader.Load(s);
            // Logos and game images come from files next to the assembly rather than from the XAML
            // itself.
            SetLocalImage(root, "BrandTopLogo", "dralanix-logo.png");
            SetLocalImage(root, "BrandLoginLogo", "dralanix-logo.png");
            SetLocalImage(root, "SupportedMenghuanLogo", "game-menghuan.png");
            SetLocalImage(root, "SupportedDeltaLogo", "game-delta.png");
            SetLocalImage(root, "SupportedCs2Logo", "game-cs2.png");
            SetLocalImage(root, "SupportedArenaLogo", "game-arena.png");
            SetLocalImage(root, "SupportedSteamLogo", "game-steam.png");
            SetLocalImage(root, "SupportedPubgLogo", "game-pubg.png");
            SetLocalImage(root, "SupportedValorantLogo", "game-valorant.png");
    SetLocalImage(root, "BrandAccountLogo", "dralanix-logo.png");
            return root;
        }
    }
    private void SetLocalImage(FrameworkElement root, string name, string file)
    {
        try {
            // A name that is missing or not an Image is skipped silently, and a missing file keeps
            // whatever source the XAML gave.
            Image image = root.FindName(name) as Image; if (image==null) return;
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); string path = Path.Combine(dir,file);
            if (File.Exists(path)) image.Source = new BitmapImage(new Uri(path,UriKind.Absolute));
        } catch {}
    }
    /// <summary>
    /// Returns null when the name is not found or the element is not of type T; the class
    /// constraint is required for the as cast.
    /// </summary>
    private T N<T>(string name) where T:class { return ((FrameworkElement)Content).FindName(name) as T; }
    private void Bind()
    {
        login=N<Grid>("LoginView"); dashboard=N<Grid>("DashboardView"); user=N<TextBox>("UsernameBox"); pass=N<PasswordBox>("PasswordBox");
        ipv4LeakProtection=N<CheckBox>("Ipv4LeakProtectionCheck"); leakProtectionAlert=N<Border>("LeakProtectionAlert");
        accountName=N<TextBlock>("AccountName"); plan=N<TextBlock>("PlanText"); quota=N<TextBlock>("QuotaText"); device=N<TextBlock>("DeviceName");
        selected=N<TextBlock>("SelectedIpText"); tunnelInfo=N<TextBlock>("TunnelInfo"); connectText=N<TextBlock>("ConnectText"); live=N<TextBlock>("LiveStatus");
        down=N<TextBlock>("DownText"); up=N<TextBlock>("UpText"); time=N<TextBlock>("TimeText"); lines=N<StackPanel>("LineList"); connect=N<Button>("ConnectButton"); disconnect=N<Button>("DisconnectButton");
        N<Button>("CloseButton").Click += delegate {HandleClose();};
        N<Button>("MinButton").Click += delegate {WindowState=WindowState.Minimized;};
        N<Button>("OfficialSiteButton").Click += delegate{OpenOfficialSite();};
        // This static event may be raised off the UI thread, which is why
        // RefreshOfficialSiteButton marshals itself back.
        ControlDirectory.OfficialUrlChanged += RefreshOfficialSiteButton;
        RefreshOfficialSiteButton();
        // The website refresh runs in the background, and its result reaches the button through
        // the event above.
        Task.Run(delegate {ControlDirectory.RefreshOfficialWebsite();});
        N<Button>("AddPortButton").Click += delegate{ShowServicePrice("ports","",0);};
        N<Button>("LoginButton").Click += delegate{Login();}; N<Button>("RegisterButton").Click += delegate{Register();};
        // When EnterUpdateAsync returns false the click does nothing; otherwise the finally
        // restores the button and leaves the update operation even after an error.
        N<Button>("LoginCheckUpdateButton").Click += async delegate (object s, RoutedEventArgs e) {
            Button button = (Button)s;
            if (!await EnterUpdateAsync(button)) return;
            try { await CheckForUpdatesAsync(false,true,true,0); }
            catch (Exception ex) { ShowUpdateUnavailable(ex.Message,true,true,false); }
            finally { RestoreUpdateButton(button); ExitUpdateOperation(); }
        };
        N<Button>("LoginNetworkRepairButton").Click += delegate(object s,RoutedEventArgs e){RestoreNetwork((Button)s);};
        N<Button>("SidebarCheckUpdateButton").Click += async delegate (object s, RoutedEventArgs e) {
            Button button = (Button)s;
            if (!await EnterUpdateAsync(button)) return;
            // Reuses the connect spinner and the connecting flag, so while this runs the connect
            // button animates and a click on it goes to CancelConnectSafe.
            connecting=true; connectAnimation.Start();
            try { await Task.Run(() => WaitForUpdateReadiness()); } catch (Exception ex) { ShowUpdateUnavailable(ex.Message,true,false,false); }
            connecting=false; connectAnimation.Stop(); connectText.Text="点击开启";
            RestoreUpdateButton(button);
            ExitUpdateOperation();
        };
        N<Button>("LogoutButton").Click += delegate {Logout();};
        // Acts as a toggle: a click during connecting cancels, and any other click starts a
        // connection without awaiting it.
        connect.Click += delegate { if (connecting) { CancelConnectSafe(); return; } ConnectAsync(); };
        disconnect.Click += delegate { DisconnectAsync(true); };
        SetupLeakProtectionChoice();
        // Only the top 48 pixels act as a title bar for dragging.
        MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) {if(e.GetPosition(this).Y<48)DragMove();};
        Closing += ClosingHandler;
        // Each tick adds a second and formats it with "hh", the hour component, which drops whole
        // days: 3725 shows 01:02:05, while 90000 shows 01:00:00. Every 15th tick sends usage on a
        // background task.
        clock=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};clock.Tick+=delegate{seconds++;time.Text=TimeSpan.FromSeconds(seconds).ToString("hh\\:mm\\:ss");SampleUsage();if(seconds%15==0)Task.Run(delegate{ReportUsageSafe();});};
        connectAnimation=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(180)};
        // animationFrame modulo 4 cycles through the four glyphs, one every 180 ms, so a full turn
        // takes 720 ms.
        connectAnimation.Tick+=delegate{string[] f=new string[]{"◐","◓","◑","◒"};connectText.Text=f[(animationFrame++)%4]+" 正在连接\n点击停止";};
        // Account data is refreshed once every 24 hours while the timer runs.
        refreshClock=new DispatcherTimer{Interval=TimeSpan.FromHours(24)};refreshClock.Tick+=delegate{RefreshAccountAsync();};
        BuildDetailPanel();
        N<Button>("NavAcceleration").Click += delegate {HideDetail();};
        N<Button>("NavStatus").Click += delegate{ShowLineDetails();};
        N<Button>("NavDevices").Click += delegate{ShowDevices();};
        N<Button>("NavProtection").Click += delegate{ShowProtection();};
        N<Button>("NavMobile").Click += delegate{ShowMobileAcceleration();};
        N<Button>("NavSettings").Click += delegate{ShowSettings();};
    }
    private void OpenOfficialSite()
    {
        OpenPurchaseUrl(ControlDirectory.OfficialUrl);
    }
    private void RefreshOfficialSiteButton()
    {
        // A call from another thread is re-posted to the dispatcher and then returns, and nothing
        // is posted once dispatcher shutdown has begun.
        if (!Dispatcher.CheckAccess()) { if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke((Action)RefreshOfficialSiteButton); return; }
        Button b=N<Button>("OfficialSiteButton");Uri u=new Uri(ControlDirectory.OfficialUrl);
        // The label shows only the host in its DNS-safe form, while the tooltip keeps the full
        // address.
        b.Content="官网 · "+u.IdnHost;b.ToolTip=u.AbsoluteUri;
    }
    private void OpenPurchase(string type)
    {
        // The type is escaped so characters such as spaces or ampersands cannot break the query
        // string.
        OpenPurchaseUrl("https://ip.bravifen.example/?type="+Uri.EscapeDataString(type)+"#purchase");
    }
    private void OpenPurchaseUrl(string url)
    {
        // The default browser opens the page; when none can start, the address is shown instead.
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch { ShowOwnedMessage("无法打开浏览器，请手动访问：\n" + url, "打开网页", MessageBoxButton.OK, MessageBoxImage.Information); }
    }
    private void SetupTray()
    {
        // Visible is set at creation, so the icon stays in the tray for the life of the window.
        trayIcon = new Forms.NotifyIcon { Text = "星途游戏加速器", Visible = true };
        // Falls back to the generic application icon when the executable's icon cannot be
        // extracted.
        try { trayIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { trayIcon.Icon = System.Drawing.SystemIcons.Application; }
        // Restores the window fully: shows it, puts it back in the taskbar, un-minimizes it and
        // brings it to the front.
        Action open = delegate { Show(); ShowInTaskbar = true; if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal; Activate(); };
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("打开", null, delegate { open(); });
        menu.Items.Add("退出", null, delegate { Exit(); });
        trayIcon.ContextMenuStrip = menu;
        trayIcon.DoubleClick += delegate { open(); };
    }
    /// <summary>
    /// CloseChoiceFile holds "exit" or "minimize" once the user has chosen in settings; without it
    /// the user is asked each time. Minimizing hides the window to the tray and keeps the tunnel.
    /// </summary>
    private void HandleClose()
    {
        string choice = "";
        // A read failure counts as no saved choice, so the user is asked.
        try { if (File.Exists(CloseChoiceFile)) choice = File.ReadAllText(CloseChoiceFile).Trim(); } catch {}
        if (choice == "exit") { Exit(); return; }
        if (choice != "minimize")
        {
            MessageBoxResult answer = ShowOwnedMessage("要退出凌境游戏加速器吗？\n\n“是”：断开加速并恢复普通网络后退出。\n“否”：隐藏到系统托盘，加速保持运行。", "关闭窗口", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (answer == MessageBoxResult.Yes) { Exit(); return; }
            // Cancel, or dismissing the dialog, leaves the window as it is; only No falls through
            // to hiding.
            if (answer != MessageBoxResult.No) return;
        }
        Hide();
        // A three-second balloon tells the user that the client keeps running in the tray.
        if (trayIcon != null) trayIcon.ShowBalloonTip(3000, "星途游戏加速器", "客户端仍在后台运行，可从系统托盘打开。", Forms.ToolTipIcon.Info);
    }
    private void ClosingHandler(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Only Exit and the update hand-off set allowExit; any other close (Alt+F4, taskbar) goes
        // through the same choice as the close button.
        if (allowExit) return;
        // The close is cancelled first; if HandleClose chooses to exit, that runs through Exit
        // rather than through this closing event.
        e.Cancel = true;
        HandleClose();
    }
}
