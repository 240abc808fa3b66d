/*
 * Builds the dashboard's detail pages: line details, protection, settings and the mobile QR flow.
 * Every page calls OpenDetail first, which clears the shared detailCards stack. The page then adds
 * bordered cards made by Card or SettingsPanel. Buttons that change a stored choice write a small
 * file and then call their own page method again, so the page is rebuilt from scratch with the new
 * state. Network calls run on the thread pool, and their continuations return to the UI context
 * through the synchronization context of the calling thread. So these methods must be entered from
 * the UI thread.
 */
using System;using System.Collections;using System.Collections.Generic;using System.Diagnostics;using System.IO;using System.Linq;using System.Net;using System.Runtime.InteropServices;using System.Runtime.CompilerServices;using System.Text;using System.Threading.Tasks;using System.Windows;using System.Windows.Controls;using System.Windows.Input;using System.Windows.Media;using System.Windows.Media.Imaging;using System.Windows.Shapes;using System.Web.Script.Serialization;
public sealed partial class AtlasWindow : Window {
  /// <summary>
  /// Asks the server for a mobile profile for one line and device, then shows the QR dialog. The
  /// caller is expected to have disabled the button; the continuation re-enables it and restores
  /// its label on every outcome, success or failure.
  /// </summary>
  private void GenerateMobileQrSafe(MobileLineChoice choice,string deviceName,Button button){
    // The device name is URL-escaped because it is user text placed in the query string. The
    // continuation is bound to the current synchronization context so that it can touch WPF
    // controls.
    Task.Run(delegate{return GetJson("/api/client/lines/"+Long(choice.Id)+"/mobile-profile?deviceName="+Uri.EscapeDataString(deviceName),token);}).ContinueWith(delegate(Task<Dictionary<string,object>> t2){
      button.IsEnabled=true;button.Content="生成二维码";
      // On failure, the base exception's message is shown when one exists, and the method returns
      // before reading Result, which would throw again.
      if(t2.IsFaulted||t2.Exception!=null){
        MessageBox.Show(t2.Exception==null?"生成失败":t2.Exception.GetBaseException().Message,"生成失败",MessageBoxButton.OK,MessageBoxImage.Warning);return;
      }
      Dictionary<string,object>r=t2.Result;
      // ShowMobileQrDialog uses ShowDialog, so this line blocks until the QR window closes. The
      // port notice below only appears afterwards.
      ShowMobileQrDialog(r,choice.Label);
      MessageBox.Show("VLESS 二维码已生成。请用 Streisand / 小火箭扫码连接：\n节点端口："+Long(r["port"]),"手游加速");
      // Errors thrown while starting the account refresh are swallowed so that they cannot undo
      // the success path shown above.
      try{RefreshAccountAsync();}catch{}
    },TaskScheduler.FromCurrentSynchronizationContext());
  }
  /// <summary>
  /// Adjusts a mobile panel already built inside detailCards. It hides or rewrites specific labels,
  /// hides every TextBox, and adds a reset-keys button once. It does nothing when the detail panel
  /// has not been built.
  /// </summary>
  private void OptimizeMobilePanelUi(){
    if(detailCards==null)return;
    foreach(var d in LogicalDescendants(detailCards)){
      var text=d as TextBlock;if(text!=null){
        // Each matched label is handled once and then skipped with continue, so a TextBlock never
        // falls through to the TextBox check.
        if(text.Text=="手机设备备注"||text.Text.Contains("才会正式占用一个设备名额")){text.Visibility=Visibility.Collapsed;continue;}
        if(text.Text=="安装 Streisand"){text.Text="安装 Streisand 或小火箭";continue;}
        if(text.Text.Contains("手机端同样会占用一个授权端口")){text.Text="手机设备不计入授权端口；请为每台手机单独生成二维码，便于异常时单独停用。";text.Foreground=new SolidColorBrush(Color.FromRgb(47,108,226));continue;}
      }
      // Every TextBox found is collapsed, whatever its role, so the device-note input no longer
      // shows.
      var box=d as TextBox;if(box!=null){box.Visibility=Visibility.Collapsed;continue;}
    }
    if(detailCards.Children.Count>0){
      // The reset button is added only when the first card grid has no Button yet. Calling this
      // method again therefore does not stack duplicate buttons.
      var first=detailCards.Children[0] as Grid;if(first!=null&&!first.Children.OfType<Button>().Any()){
        var reset=SettingButton("重置手机密钥",false);reset.Width=132;reset.Height=38;reset.HorizontalAlignment=HorizontalAlignment.Right;reset.VerticalAlignment=VerticalAlignment.Center;reset.Margin=new Thickness(0,0,24,16);reset.Background=new SolidColorBrush(Color.FromRgb(210,64,78));reset.Foreground=Brushes.White;reset.FontWeight=FontWeights.SemiBold;
        // The selected line is read at click time from the first ComboBox under detailCards. If
        // there is none, or the selection is not a MobileLineChoice, null is passed on.
        reset.Click+=delegate{var combo=LogicalDescendants(detailCards).OfType<ComboBox>().FirstOrDefault();ResetMobileKeys(combo==null?null:combo.SelectedItem as MobileLineChoice,reset);};
        // The raised Z-index keeps the button above other children sharing the same grid cell.
        Panel.SetZIndex(reset,5);first.Children.Add(reset);
      }
    }
  }
  /// <summary>
  /// Creates the detail overlay once: a header with title, subtitle and a back button, then a
  /// scrollable card stack. It must run before OpenDetail, which uses the fields set here.
  /// </summary>
  private void BuildDetailPanel(){
    // The detail pages cover the dashboard's main area; the sidebar stays usable beside them.
    detailTitle=new TextBlock{FontSize=24,FontWeight=FontWeights.Bold,Foreground=new SolidColorBrush(Color.FromRgb(19,38,75))};
    detailSubtitle=new TextBlock{Margin=new Thickness(0,6,0,18),Foreground=new SolidColorBrush(Color.FromRgb(101,121,158))};
    detailCards=new StackPanel();
    Button back=SettingButton("返回加速",false);back.Width=110;back.VerticalAlignment=VerticalAlignment.Top;back.Click+=delegate{HideDetail();};
    Grid header=new Grid();header.ColumnDefinitions.Add(new ColumnDefinition());header.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
    StackPanel titles=new StackPanel();titles.Children.Add(detailTitle);titles.Children.Add(detailSubtitle);header.Children.Add(titles);Grid.SetColumn(back,1);header.Children.Add(back);
    Grid layout=new Grid{Margin=new Thickness(28,24,28,12)};layout.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});layout.RowDefinitions.Add(new RowDefinition());
    ScrollViewer scroll=new ScrollViewer{Content=detailCards,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};Grid.SetRow(scroll,1);
    layout.Children.Add(header);layout.Children.Add(scroll);
    // The panel starts collapsed and only becomes visible through OpenDetail.
    detailPanel=new Border{Background=new SolidColorBrush(Color.FromRgb(245,248,253)),Child=layout,Visibility=Visibility.Collapsed};
    // The overlay is added as an extra child of the DashboardContent grid, so it overlaps the
    // dashboard content placed in that grid.
    N<Grid>("DashboardContent").Children.Add(detailPanel);
  }
  /// <summary>
  /// Clearing the cards here is what lets each page method rebuild its page in full on every call.
  /// </summary>
  private void OpenDetail(string title,string subtitle){detailTitle.Text=title;detailSubtitle.Text=subtitle;detailCards.Children.Clear();detailPanel.Visibility=Visibility.Visible;}
  private void HideDetail(){detailPanel.Visibility=Visibility.Collapsed;}
  /// <summary>
  /// A read-only card made of three text rows: a bold title, a blue value and a wrapped
  /// description.
  /// </summary>
  private Border Card(string title,string value,string text){
    StackPanel panel=new StackPanel();
    panel.Children.Add(new TextBlock{Text=title,FontSize=15,FontWeight=FontWeights.SemiBold,Foreground=new SolidColorBrush(Color.FromRgb(23,35,62))});
    panel.Children.Add(new TextBlock{Text=value,Margin=new Thickness(0,8,0,6),FontWeight=FontWeights.SemiBold,Foreground=new SolidColorBrush(Color.FromRgb(47,108,226))});
    panel.Children.Add(new TextBlock{Text=text,TextWrapping=TextWrapping.Wrap,Foreground=new SolidColorBrush(Color.FromRgb(104,122,155))});
    return SettingsPanel(panel);
  }
  /// <summary>
  /// Shared card frame: white background with a rounded, light border, and a bottom margin that
  /// spaces stacked cards apart.
  /// </summary>
  private Border SettingsPanel(UIElement content){return new Border{Child=content,Padding=new Thickness(22,18,22,18),Margin=new Thickness(0,0,0,14),Background=Brushes.White,BorderBrush=new SolidColorBrush(Color.FromRgb(218,228,244)),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(14)};}
  /// <summary>
  /// The primary button is filled blue; the others are light, like the quantity buttons of the
  /// purchase dialogs.
  /// </summary>
  private Button SettingButton(string text,bool primary){return new Button{Content=text,Height=38,Margin=new Thickness(0,0,10,0),BorderThickness=new Thickness(0),FontWeight=FontWeights.SemiBold,Background=new SolidColorBrush(primary?Color.FromRgb(47,108,226):Color.FromRgb(238,243,252)),Foreground=primary?Brushes.White:new SolidColorBrush(Color.FromRgb(55,82,125))};}
  /// <summary>
  /// The warning flag only picks the icon; title and message are passed through as given.
  /// </summary>
  private void ShowClientNotice(string title,string message,bool warning){ShowOwnedMessage(message,title,MessageBoxButton.OK,warning?MessageBoxImage.Warning:MessageBoxImage.Information);}
  /// <summary>
  /// Shows the dashboard for the signed-in account and lists its lines. A chosen line stays chosen
  /// while the account still has it; while a tunnel is up the chosen line is never dropped.
  /// </summary>
  private void ShowAccount(){
    // Missing keys read as empty strings, so the Length checks below act as "value present" tests.
    Func<string,string> text=key=>account.ContainsKey(key)?Convert.ToString(account[key]):"";
    // A missing "lines" key is passed to List as null, and the loop and count below use whatever
    // List returns.
    ArrayList values=List(account.ContainsKey("lines")?account["lines"]:null);
    login.Visibility=Visibility.Collapsed;dashboard.Visibility=Visibility.Visible;
    accountName.Text=text("username").Length>0?text("username"):user.Text;
    plan.Text=(text("plan").Length>0?text("plan"):"专属 IP")+" · "+values.Count+" 条线路";
    // The quota text is shown only when the account has a traffic limit; otherwise it is left
    // blank.
    quota.Text=text("trafficLimit").Length>0?"本月流量 "+Format(Long(text("trafficUsed")))+" / "+Format(Long(text("trafficLimit"))):"";
    device.Text="本机："+Environment.MachineName;
    tunnelInfo.Text="TCP/TLS 专属通道 · 严格路由 · DNS 防泄露";
    // kept records whether the current selection still matches a listed line after the rebuild.
    string dir=System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);bool kept=false;
    lines.Children.Clear();
    foreach(object value in values){
      // A line without a name is labelled by its public IP.
      var line=Dict(value);string id=Convert.ToString(line.ContainsKey("id")?line["id"]:""),ip=Convert.ToString(line.ContainsKey("publicIp")?line["publicIp"]:""),name=Convert.ToString(line.ContainsKey("name")?line["name"]:"");if(name.Length==0)name=ip;
      StackPanel content=new StackPanel{Orientation=Orientation.Horizontal};string logo=System.IO.Path.Combine(dir,GameAssetCatalog.Resolve(name));
      // Logo files are resolved next to the executing assembly. Load errors are ignored, so a bad
      // image just leaves the row without a logo.
      try{if(File.Exists(logo))content.Children.Add(new Image{Source=new BitmapImage(new Uri(logo,UriKind.Absolute)),Width=36,Height=36,Margin=new Thickness(0,0,12,0)});}catch{}
      content.Children.Add(new TextBlock{Text=name+" · "+ip+"\n到期："+Date(Long(line.ContainsKey("expiresAt")?line["expiresAt"]:0)),VerticalAlignment=VerticalAlignment.Center});
      Button item=new Button{Content=content,HorizontalContentAlignment=HorizontalAlignment.Left,Padding=new Thickness(12,8,12,8),Margin=new Thickness(0,0,0,8),Background=Brushes.White,BorderThickness=new Thickness(2),BorderBrush=new SolidColorBrush(Color.FromRgb(218,228,244))};
      // Choosing a line stores id, IP and name in the shared fields that ConnectionCandidates
      // reads. It then resets every row border to light and marks only this row blue.
      Action choose=delegate{lineId=id;publicIp=ip;selectedGameName=name;selected.Text="已选择："+name+" · "+ip;foreach(Button other in lines.Children.OfType<Button>())other.BorderBrush=new SolidColorBrush(Color.FromRgb(218,228,244));item.BorderBrush=new SolidColorBrush(Color.FromRgb(47,108,226));};
      item.Click+=delegate{choose();};lines.Children.Add(item);
      if(id==lineId&&ip==publicIp&&id.Length>0){choose();kept=true;}
    }
    // The selection is cleared only when no match was found and the tunnel is Disconnected. While
    // connecting or connected, the stored line survives even if the account no longer lists it.
    if(!kept&&tunnelState==TunnelState.Disconnected){lineId="";publicIp="";selectedGameName="";selected.Text=values.Count==0?"暂无专属 IP，请联系管理员分配":"请选择游戏区服";}
    // The refresh timer, if present, is started again after every account render.
    if(refreshClock!=null)refreshClock.Start();
  }
  /// <summary>
  /// The chosen line as (lineId, publicIp); empty when none is chosen. The client never picks or
  /// switches a line by itself.
  /// </summary>
  private List<KeyValuePair<string,string>> ConnectionCandidates(){var result=new List<KeyValuePair<string,string>>();if(!string.IsNullOrEmpty(lineId)&&!string.IsNullOrEmpty(publicIp))result.Add(new KeyValuePair<string,string>(lineId,publicIp));return result;}
  /// <summary>
  /// Card for one line showing status, ports, traffic and expiry, with buttons that open the price
  /// dialog for "renew", "ports" or "traffic".
  /// </summary>
  private Border LineDetailCard(Dictionary<string,object> line){
    Func<string,string> text=key=>line.ContainsKey(key)?Convert.ToString(line[key]):"";
    // expiresAt is read as Unix milliseconds. Long turns a missing value, read here as an empty
    // string, into the value that Date and the status test then use.
    string ip=text("publicIp");long expires=Long(text("expiresAt"));
    StackPanel panel=new StackPanel();
    panel.Children.Add(new TextBlock{Text=(text("name").Length>0?text("name")+" · ":"")+ip,FontSize=17,FontWeight=FontWeights.SemiBold,Foreground=new SolidColorBrush(Color.FromRgb(23,35,62))});
    // The line counts as in service only while expiry is after the current time. A missing ports
    // value or traffic limit shows as a dash instead of a number.
    panel.Children.Add(new TextBlock{Text="服务状态："+(expires>UnixMilliseconds()?"服务中":"待同步或已到期")+"\n授权端口："+(text("ports").Length>0?text("ports"):"—")+"\n本月流量："+Format(Long(text("trafficUsed")))+" / "+(text("trafficLimit").Length>0?Format(Long(text("trafficLimit"))):"—")+"\n到期时间："+Date(expires),Margin=new Thickness(0,10,0,14),LineHeight=22,Foreground=new SolidColorBrush(Color.FromRgb(66,85,119))});
    StackPanel actions=new StackPanel{Orientation=Orientation.Horizontal};
    // Each button captures this line's IP and expiry, so every card's buttons act on their own
    // line.
    Button renew=SettingButton("续费",true);renew.Width=90;renew.Click+=delegate{ShowServicePrice("renew",ip,expires);};
    Button ports=SettingButton("增加端口",false);ports.Width=110;ports.Click+=delegate{ShowServicePrice("ports",ip,expires);};
    Button traffic=SettingButton("增加流量",false);traffic.Width=110;traffic.Click+=delegate{ShowServicePrice("traffic",ip,expires);};
    actions.Children.Add(renew);actions.Children.Add(ports);actions.Children.Add(traffic);panel.Children.Add(actions);
    return SettingsPanel(panel);
  }
  /// <summary>
  /// Decodes a data URL such as "data:image/png;base64,AAAA" by base64-decoding everything after
  /// the first comma. A null or empty value, or one with no comma, is rejected with an exception.
  /// </summary>
  private BitmapImage DataUrlImage(string value){
    int comma=string.IsNullOrEmpty(value)?-1:value.IndexOf(',');if(comma<0)throw new Exception("二维码数据无效");
    byte[] bytes=Convert.FromBase64String(value.Substring(comma+1));BitmapImage image=new BitmapImage();
    // OnLoad makes the bitmap read all bytes during EndInit, so the stream can be disposed
    // straight after.
    using(MemoryStream stream=new MemoryStream(bytes)){image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.StreamSource=stream;image.EndInit();}
    // Freezing makes the image immutable, so it can be used outside the thread that created it.
    image.Freeze();return image;
  }
  /// <summary>
  /// Modal QR window that counts down to expiry and polls every two seconds for the new device. It
  /// switches to a connected or expired view, and both end states stop the timer and refresh the
  /// account.
  /// </summary>
  private void ShowMobileQrDialog(Dictionary<string,object> result,string lineLabel){
    Window dialog=new Window{Title="手游加速",Width=430,Height=610,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterOwner,Owner=this,Background=Brushes.White,ShowInTaskbar=false};
    StackPanel panel=new StackPanel{Margin=new Thickness(30)};
    panel.Children.Add(new TextBlock{Text="使用 Streisand / 小火箭扫码",FontSize=21,FontWeight=FontWeights.SemiBold,HorizontalAlignment=HorizontalAlignment.Center,Foreground=new SolidColorBrush(Color.FromRgb(23,35,62))});
    panel.Children.Add(new TextBlock{Text=lineLabel,Margin=new Thickness(0,8,0,12),HorizontalAlignment=HorizontalAlignment.Center,Foreground=new SolidColorBrush(Color.FromRgb(47,108,226))});
    TextBlock status=new TextBlock{Text="●  等待手机连接 · 二维码剩余 180 秒",Margin=new Thickness(0,0,0,12),FontSize=14,FontWeight=FontWeights.SemiBold,HorizontalAlignment=HorizontalAlignment.Center,Foreground=new SolidColorBrush(Color.FromRgb(221,139,42))};panel.Children.Add(status);
    // result must hold "qr" and "deviceId". A missing key throws here, before the dialog is shown.
    Border qrBorder=new Border{Width=292,Height=292,Padding=new Thickness(8),BorderBrush=new SolidColorBrush(Color.FromRgb(220,229,243)),BorderThickness=new Thickness(1),Child=new Image{Source=DataUrlImage(Convert.ToString(result["qr"])),Stretch=Stretch.Uniform}};panel.Children.Add(qrBorder);
    var hint=new TextBlock{Text="请使用 Streisand 或小火箭扫码添加。二维码显示 3 分钟，禁止转发；转发可能导致隧道被窃取，发现流量异常将直接停用。",Margin=new Thickness(0,16,0,14),TextWrapping=TextWrapping.Wrap,TextAlignment=TextAlignment.Center,FontWeight=FontWeights.SemiBold,Foreground=new SolidColorBrush(Color.FromRgb(196,75,75))};
    panel.Children.Add(hint);
    StackPanel downloads=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center};
    // Launch failures from the download buttons are swallowed, so the dialog stays usable.
    Button streisand=SettingButton("下载 Streisand",true);streisand.Width=150;streisand.Margin=new Thickness(0,0,8,0);streisand.Click+=delegate{try{Process.Start(new ProcessStartInfo{FileName="https://apps.apple.com/app/streisand/id6450534064",UseShellExecute=true});}catch{}};downloads.Children.Add(streisand);
    Button rocket=SettingButton("下载小火箭",false);rocket.Width=130;rocket.Click+=delegate{try{Process.Start(new ProcessStartInfo{FileName="https://apps.apple.com/app/shadowrocket/id932747118",UseShellExecute=true});}catch{}};downloads.Children.Add(rocket);
    panel.Children.Add(downloads);
    // The deadline is the server's expiresAt clamped to at most 180 s from now, and it is 180 s
    // when the server gives none. Example: a server value 300 s ahead becomes now+180000 ms.
    // finished stops all further work, and checking prevents overlapping polls.
    System.Windows.Threading.DispatcherTimer timer=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromSeconds(2)};bool checking=false,finished=false;string generatedDeviceId=Convert.ToString(result["deviceId"]);long expiresAt=Math.Min(result.ContainsKey("expiresAt")?Convert.ToInt64(result["expiresAt"]):UnixMilliseconds()+180000,UnixMilliseconds()+180000);
    // Both end states hide the QR code, hint and download buttons, so a used or stale code can no
    // longer be scanned.
    Action showConnected=delegate(){finished=true;timer.Stop();status.Text="●  手机已连接成功";status.Foreground=new SolidColorBrush(Color.FromRgb(28,157,94));qrBorder.Visibility=Visibility.Collapsed;hint.Visibility=Visibility.Collapsed;downloads.Visibility=Visibility.Collapsed;try{RefreshAccountAsync();}catch{}};
    Action showExpired=delegate(){finished=true;timer.Stop();status.Text="●  二维码已过期";status.Foreground=new SolidColorBrush(Color.FromRgb(196,75,75));qrBorder.Visibility=Visibility.Collapsed;hint.Visibility=Visibility.Collapsed;downloads.Visibility=Visibility.Collapsed;try{RefreshAccountAsync();}catch{}};
    timer.Tick+=delegate(object s,EventArgs e){
      if(finished||checking)return;
      // The countdown rounds up. For example, 1500 ms left shows as 2 s, and 0 or less ends in the
      // expired view before any poll.
      long remaining=expiresAt-UnixMilliseconds();if(remaining<=0){showExpired();return;}status.Text="●  等待手机连接 · 二维码剩余 "+Math.Ceiling(remaining/1000.0)+" 秒";
      // A poll starts only when none is pending. Faults and any status other than "connected" are
      // ignored, so the next tick simply tries again. finished is re-checked because expiry may
      // have fired while the poll ran.
      checking=true;Task.Run(delegate{return MobileDeviceConnectionStatus(generatedDeviceId);}).ContinueWith(delegate(Task<string> t2){checking=false;if(finished||t2.IsFaulted||t2.Exception!=null||t2.Result!="connected")return;showConnected();},TaskScheduler.FromCurrentSynchronizationContext());
    };
    // Closing the window stops the timer. A poll already running can still complete, but it does
    // nothing once its continuation sees finished.
    dialog.Closed+=delegate{timer.Stop();};dialog.Content=panel;timer.Start();dialog.ShowDialog();
  }
  /// <summary>
  /// Ordinal match of deviceId against the "id" of each entry in the account's "devices" list.
  /// </summary>
  private static bool AccountContainsDevice(Dictionary<string,object> value,string deviceId){
    foreach(object deviceValue in List(value["devices"])){Dictionary<string,object> device=Dict(deviceValue);if(string.Equals(Convert.ToString(device["id"]),deviceId,StringComparison.Ordinal))return true;}return false;
  }
  private string MobileDeviceConnectionStatus(string deviceId){
    // The status endpoint is tried first. If it throws, the device counts as connected once it
    // appears in a freshly fetched account, and as pending otherwise.
    try{return Convert.ToString(GetJson("/api/client/mobile-devices/"+deviceId+"/status",token)["status"]);}
    catch{return AccountContainsDevice(FetchAccount(),deviceId)?"connected":"pending";}
  }
  /// <summary>
  /// Current UTC time as milliseconds since the Unix epoch, the same unit used for expiry values.
  /// </summary>
  private static long UnixMilliseconds(){return(long)(DateTime.UtcNow-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalMilliseconds;}
  /// <summary>
  /// The last card reports the connection state. connect.IsEnabled is used as the signal: an
  /// enabled connect button means no tunnel is running. ShowProtection relies on this card being
  /// added last.
  /// </summary>
  private void ShowProtectionWithStatus(){OpenDetail("网络保护","轻量防劫持与防泄露，不扫描流量、不影响带宽");detailCards.Children.Add(Card("出口保护","已开启","连接时验证公网出口 IP，发现流量绕过所选线路会停止当前通道并恢复普通网络。"));detailCards.Children.Add(Card("DNS 防泄露","已开启","DNS 仅通过当前专属通道解析并验证出口，阻止本地路由器或运营商 DNS 劫持。"));detailCards.Children.Add(Card("IPv6 防泄露","已开启","连接期间阻止 IPv6 绕过专属通道；断开后立即恢复系统原有网络。"));detailCards.Children.Add(Card("系统设置保护","保持原状","不做流量扫描、不限速、不写入永久防火墙规则，也不修改现有线路参数。"));detailCards.Children.Add(Card("当前网络状态",connect.IsEnabled?"普通网络":"专属 IP 已连接",connect.IsEnabled?"当前没有运行凌境游戏加速通道。":"断开或异常退出后将自动恢复普通网络。"));}
  private void ShowSettingsInfo(){OpenDetail("设置","客户端、设备与网络组件信息");detailCards.Children.Add(Card("自动登录","已开启","登录凭据使用当前 Windows 用户的数据保护功能加密保存。"));detailCards.Children.Add(Card("可用线路","由后台授权动态显示","客户端仅显示当前账号已授权的出口 IP；后台新增线路后会自动同步。"));detailCards.Children.Add(Card("当前设备",Environment.MachineName,"设备指纹在本机生成，不显示给其他客户。"));detailCards.Children.Add(Card("线路策略","仅显示已授权 IP · 手动选择","客户端不会显示未授权节点，也不会擅自选择或切换线路。"));detailCards.Children.Add(Card("DNS 防污染","节点专用 DNS · 自动清理缓存","避免本地路由器或运营商返回错误地址，并过滤异常 IPv6。"));detailCards.Children.Add(Card("完全异步网络任务","连接和账号刷新互不阻塞","连接期间暂停自动刷新，所有网络等待都在后台执行。"));detailCards.Children.Add(Card("客户端版本",AppVersion,"多入口容错 · 授权自动同步"));}
  /// <summary>
  /// Zero or negative timestamps show a placeholder text instead of a 1970 date.
  /// </summary>
  private static string Date(long value){return value<=0?"暂无记录":DateTimeOffset.FromUnixTimeMilliseconds(value).LocalDateTime.ToString("yyyy-MM-dd HH:mm");}
  /// <summary>
  /// Settings page with a route-mode choice and a close-button choice. Each button writes its
  /// choice file and then rebuilds this page to show the new current value.
  /// </summary>
  private void ShowRouteStrategySettings(){
    OpenDetail("设置","选择线路策略与关闭窗口行为");
    StackPanel strategy=new StackPanel();
    strategy.Children.Add(new TextBlock{Text="线路选择策略",FontSize=15,FontWeight=FontWeights.SemiBold,Foreground=new SolidColorBrush(Color.FromRgb(23,35,62))});
    strategy.Children.Add(new TextBlock{Text=AutomaticMode?"当前：自动优选稳定线路":"当前：手动指定线路",Margin=new Thickness(0,10,0,14),Foreground=new SolidColorBrush(Color.FromRgb(47,108,226))});
    Grid strategyButtons=new Grid();strategyButtons.ColumnDefinitions.Add(new ColumnDefinition());strategyButtons.ColumnDefinitions.Add(new ColumnDefinition());
    Button auto=SettingButton("自动优选",true);Button manual=SettingButton("手动选择",false);Grid.SetColumn(manual,1);
    strategyButtons.Children.Add(auto);strategyButtons.Children.Add(manual);strategy.Children.Add(strategyButtons);
    strategy.Children.Add(new TextBlock{Text="自动模式只会使用后台已授权线路；当前线路失败时自动清理并尝试下一条。",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,14,0,0),Foreground=new SolidColorBrush(Color.FromRgb(104,122,155))});
    // The mode is stored as the text "auto" or "manual" in RouteModeFile. AutomaticMode decides
    // which label shows above.
    auto.Click+=delegate{File.WriteAllText(RouteModeFile,"auto");ShowRouteStrategySettings();};
    manual.Click+=delegate{File.WriteAllText(RouteModeFile,"manual");ShowRouteStrategySettings();};
    detailCards.Children.Add(SettingsPanel(strategy));

    StackPanel close=new StackPanel();
    // A missing or unreadable choice file counts as "ask"; the stored text is trimmed before
    // comparison.
    string current="ask";try{if(File.Exists(CloseChoiceFile))current=File.ReadAllText(CloseChoiceFile).Trim();}catch{}
    close.Children.Add(new TextBlock{Text="点击关闭按钮时",FontSize=15,FontWeight=FontWeights.SemiBold,Foreground=new SolidColorBrush(Color.FromRgb(23,35,62))});
    // Only "exit" and "minimize" are recognised; any other content shows as ask-every-time.
    close.Children.Add(new TextBlock{Text=current=="exit"?"当前：退出程序":current=="minimize"?"当前：最小化到任务栏":"当前：每次询问",Margin=new Thickness(0,10,0,14),Foreground=new SolidColorBrush(Color.FromRgb(47,108,226))});
    Grid buttons=new Grid();buttons.ColumnDefinitions.Add(new ColumnDefinition());buttons.ColumnDefinitions.Add(new ColumnDefinition());buttons.ColumnDefinitions.Add(new ColumnDefinition());
    Button ask=SettingButton("每次询问",true);Button background=SettingButton("后台运行",false);Button exit=SettingButton("退出程序",false);Grid.SetColumn(background,1);Grid.SetColumn(exit,2);
    buttons.Children.Add(ask);buttons.Children.Add(background);buttons.Children.Add(exit);close.Children.Add(buttons);
    // "Ask" is stored by deleting the file, not by writing a value. A failed delete is ignored and
    // the page is still rebuilt.
    ask.Click+=delegate{try{File.Delete(CloseChoiceFile);}catch{}ShowRouteStrategySettings();};
    background.Click+=delegate{File.WriteAllText(CloseChoiceFile,"minimize");ShowRouteStrategySettings();};
    exit.Click+=delegate{File.WriteAllText(CloseChoiceFile,"exit");ShowRouteStrategySettings();};
    detailCards.Children.Add(SettingsPanel(close));
    detailCards.Children.Add(Card("连接保护","可停止 · 有超时 · 自动回退","连接期间再次点击蓝色圆形按钮即可停止。"));
    detailCards.Children.Add(Card("客户端版本","2.6.0","线路已切换 TCP/TLS 智能加速通道。"));
  }
  /// <summary>
  /// Settings page: the same close-button choice as above without the route-mode card, followed by
  /// error-reporting settings added by AddErrorReportingSettings.
  /// </summary>
  private void ShowSettings(){
    OpenDetail("设置","线路连接与关闭窗口行为");
    detailCards.Children.Add(Card("可用线路","由后台授权动态显示","客户端仅显示当前账号已授权的出口 IP；后台新增线路后会自动同步。"));
    detailCards.Children.Add(Card("线路选择","手动选择已授权出口 IP","客户端严格连接当前选中的 IP，不会擅自切换到其他线路。"));
    StackPanel close=new StackPanel();
    string current="ask";try{if(File.Exists(CloseChoiceFile))current=File.ReadAllText(CloseChoiceFile).Trim();}catch{}
    close.Children.Add(new TextBlock{Text="点击关闭按钮时",FontSize=15,FontWeight=FontWeights.SemiBold,Foreground=new SolidColorBrush(Color.FromRgb(23,35,62))});
    // Same mapping as the read above: unknown or missing content falls back to ask-every-time.
    close.Children.Add(new TextBlock{Text=current=="exit"?"当前：退出程序":current=="minimize"?"当前：隐藏到系统托盘":"当前：每次询问",Margin=new Thickness(0,10,0,14),Foreground=new SolidColorBrush(Color.FromRgb(47,108,226))});
    Grid buttons=new Grid();buttons.ColumnDefinitions.Add(new ColumnDefinition());buttons.ColumnDefinitions.Add(new ColumnDefinition());buttons.ColumnDefinitions.Add(new ColumnDefinition());
    Button ask=SettingButton("每次询问",true);Button background=SettingButton("后台运行",false);Button exit=SettingButton("退出程序",false);Grid.SetColumn(background,1);Grid.SetColumn(exit,2);
    buttons.Children.Add(ask);buttons.Children.Add(background);buttons.Children.Add(exit);close.Children.Add(buttons);
    ask.Click+=delegate{try{File.Delete(CloseChoiceFile);}catch{}ShowSettings();};
    background.Click+=delegate{File.WriteAllText(CloseChoiceFile,"minimize");ShowSettings();};
    exit.Click+=delegate{File.WriteAllText(CloseChoiceFile,"exit");ShowSettings();};
    detailCards.Children.Add(SettingsPanel(close));
    detailCards.Children.Add(Card("连接保护","可停止 · 独立超时 · 自动恢复","连接失败或取消时只清理当前凌境游戏加速通道并恢复普通网络。"));
    detailCards.Children.Add(Card("客户端版本",AppVersion,"多入口容错 · 失败自动恢复普通网络"));
    // Runs after OpenDetail, so the error-reporting cards it adds are placed after those listed
    // here.
    AddErrorReportingSettings();
  }
  /// <summary>
  /// Shows the protection cards without the last one, the network-status card, since
  /// ShowProtectionWithStatus adds that card last.
  /// </summary>
  private void ShowProtection(){ShowProtectionWithStatus();if(detailCards.Children.Count>0)detailCards.Children.RemoveAt(detailCards.Children.Count-1);}
  /// <summary>
  /// Indexes account["lines"] directly. An empty list shows a single placeholder card; otherwise
  /// there is one LineDetailCard per line, in account order.
  /// </summary>
  private void ShowLineDetails(){OpenDetail("线路详情","查看每条专属 IP 的服务状态、套餐流量与到期时间");ArrayList values=List(account["lines"]);if(values.Count==0){detailCards.Children.Add(Card("暂无专属 IP","尚未购买","购买完成并由技术人员搭建后会自动显示。"));return;}foreach(object value in values)detailCards.Children.Add(LineDetailCard(Dict(value)));}
}
