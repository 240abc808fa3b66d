/*
 * Builds the modal dialogs that price extra services for the account's dedicated IPs: added ports,
 * extra traffic and renewal. ShowServicePrice is the entry point and routes by action name to the
 * ports window, the traffic window or a plain renewal message. Both windows read their IP choices
 * from the "lines" list in the shared account data and give up with a message when no line has a
 * non-blank publicIp. The ports window recomputes a prorated price whenever the IP or quantity
 * changes. In both windows the confirm button only closes the dialog and shows a message telling
 * the user to contact the administrator.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

public sealed partial class AtlasWindow : Window {
  /// <summary>
  /// selectedIp preselects an entry in the IP list, and selectedExpires is used as the expiry for
  /// any line that has no expiresAt key.
  /// </summary>
  private void ShowAddPortsWindow(string selectedIp, long selectedExpires) {
    var choices=new List<Dictionary<string,object>>();
    // Whole line dictionaries are kept, not just the IP strings, so that refresh can later read
    // expiresAt from the chosen line by the same index as the combo box.
    if(account!=null && account.ContainsKey("lines")) foreach(object raw in List(account["lines"])) { var line=Dict(raw); if(!string.IsNullOrWhiteSpace(Convert.ToString(line.ContainsKey("publicIp")?line["publicIp"]:""))) choices.Add(line); }
    // Nothing opens when no line has a usable IP, so refresh can assume choices is non-empty when
    // it indexes it.
    if(choices.Count==0){ ShowOwnedMessage("当前账号暂无可增加端口的专属 IP。","增加端口",MessageBoxButton.OK,MessageBoxImage.Asterisk); return; }
    var dialog=new Window { Title="增加端口", Width=680, Height=700, ResizeMode=ResizeMode.NoResize, WindowStartupLocation=WindowStartupLocation.CenterOwner, Owner=this, Background=new SolidColorBrush(Color.FromRgb(245,248,253)), ShowInTaskbar=false };
    var layout=new Grid { Margin=new Thickness(32) };
    // Four auto-height rows, stacked in order: header, selection card, price card, footer.
    for(int i=0;i<4;i++) layout.RowDefinitions.Add(new RowDefinition{ Height=GridLength.Auto });

    var header=new StackPanel();
    header.Children.Add(new TextBlock{ Text="增加授权端口", FontSize=26, FontWeight=FontWeights.Bold, Foreground=new SolidColorBrush(Color.FromRgb(19,38,75)) });
    header.Children.Add(new TextBlock{ Text="费用按专属 IP 的真实剩余服务时间精确折算", Margin=new Thickness(0,8,0,0), Foreground=new SolidColorBrush(Color.FromRgb(101,121,158)) });
    layout.Children.Add(header);

    var selectionCard=new Border { Margin=new Thickness(0,24,0,16), Padding=new Thickness(22), Background=Brushes.White, BorderBrush=new SolidColorBrush(Color.FromRgb(218,228,244)), BorderThickness=new Thickness(1), CornerRadius=new CornerRadius(14) };
    Grid.SetRow(selectionCard,1);
    var selectionGrid=new Grid();
    selectionGrid.ColumnDefinitions.Add(new ColumnDefinition());
    selectionGrid.ColumnDefinitions.Add(new ColumnDefinition{ Width=new GridLength(24) });
    selectionGrid.ColumnDefinitions.Add(new ColumnDefinition());
    selectionGrid.RowDefinitions.Add(new RowDefinition{ Height=GridLength.Auto });
    selectionGrid.RowDefinitions.Add(new RowDefinition{ Height=GridLength.Auto });
    selectionGrid.Children.Add(new TextBlock{ Text="选择专属 IP", FontWeight=FontWeights.SemiBold, Foreground=new SolidColorBrush(Color.FromRgb(28,48,82)) });
    var quantityLabel=new TextBlock{ Text="增加数量", FontWeight=FontWeights.SemiBold, Foreground=new SolidColorBrush(Color.FromRgb(28,48,82)) };
    Grid.SetColumn(quantityLabel,2); selectionGrid.Children.Add(quantityLabel);

    var ipBox=new ComboBox { Height=44, Margin=new Thickness(0,10,0,0), Padding=new Thickness(11,0,11,0) };
    foreach(var choice in choices) ipBox.Items.Add(Convert.ToString(choice["publicIp"]));
    int selectedIndex=0;
    // If selectedIp matches no entry, or is null, index 0 stays selected. If several lines share
    // the IP, the first match wins.
    for(int i=0;i<choices.Count;i++) if(Convert.ToString(choices[i]["publicIp"])==selectedIp){ selectedIndex=i; break; }
    ipBox.SelectedIndex=selectedIndex;
    Grid.SetRow(ipBox,1); selectionGrid.Children.Add(ipBox);

    var quantityPanel=new StackPanel { Margin=new Thickness(0,10,0,0) };
    var optionsPanel=new WrapPanel();
    var buttonsByQuantity=new List<Button>();
    // The custom quantity box starts hidden with "1". MaxLength 3 together with the 1–999 checks
    // keeps typed quantities in that range.
    var custom=new TextBox { Width=220, Height=38, Margin=new Thickness(0,9,0,0), Padding=new Thickness(10,7,10,0), Visibility=Visibility.Collapsed, Text="1", MaxLength=3 };
    int quantity=1;
    // refresh is declared as null first so that select and the TextChanged handler can refer to it
    // before it is assigned further down. Both check it for null before calling it.
    Action refresh=null;
    // Highlights the clicked button, resets the others, and shows the custom box only for the
    // "custom" option.
    Action<Button> select=chosen=>{
      foreach(var button in buttonsByQuantity){ button.Background=new SolidColorBrush(Color.FromRgb(238,243,252)); button.Foreground=new SolidColorBrush(Color.FromRgb(55,82,125)); }
      chosen.Background=new SolidColorBrush(Color.FromRgb(47,108,226)); chosen.Foreground=Brushes.White;
      custom.Visibility=Convert.ToString(chosen.Content)=="自定义"?Visibility.Visible:Visibility.Collapsed;
      int picked;
      // Numeric buttons set the quantity directly. For "custom", the box's current text is used
      // only if it parses to 1–999. Otherwise the previous quantity is kept, so switching to
      // custom with invalid text does not reset it.
      if(int.TryParse(Convert.ToString(chosen.Content),out picked)) quantity=picked;
      else { int typed; if(int.TryParse(custom.Text,out typed) && typed>=1 && typed<=999) quantity=typed; }
      if(refresh!=null) refresh();
    };
    // Button labels double as values: each numeric label is parsed back into the quantity in
    // select, and only the non-numeric "custom" label takes the other branch.
    foreach(string option in new[]{"1","5","10","15","20","自定义"}) {
      var optionButton=new Button { Content=option, Width=option=="自定义"?70:43, Height=36, Margin=new Thickness(0,0,6,0), BorderThickness=new Thickness(0), Background=new SolidColorBrush(Color.FromRgb(238,243,252)), Foreground=new SolidColorBrush(Color.FromRgb(55,82,125)) };
      buttonsByQuantity.Add(optionButton);
      // Each lambda captures its own optionButton, because the variable is declared inside the
      // loop body.
      optionButton.Click += (sender,e)=>select(optionButton);
      optionsPanel.Children.Add(optionButton);
    }
    quantityPanel.Children.Add(optionsPanel);
    quantityPanel.Children.Add(custom);
    Grid.SetRow(quantityPanel,1); Grid.SetColumn(quantityPanel,2); selectionGrid.Children.Add(quantityPanel);
    selectionCard.Child=selectionGrid;
    layout.Children.Add(selectionCard);

    var priceCard=new Border { Padding=new Thickness(24,22,24,22), Background=new SolidColorBrush(Color.FromRgb(232,240,255)), BorderBrush=new SolidColorBrush(Color.FromRgb(196,214,250)), BorderThickness=new Thickness(1), CornerRadius=new CornerRadius(16) };
    Grid.SetRow(priceCard,2);
    var pricePanel=new StackPanel();
    var priceLabel=new TextBlock { Text="预计费用", Foreground=new SolidColorBrush(Color.FromRgb(76,103,151)) };
    var price=new TextBlock { FontSize=32, FontWeight=FontWeights.Bold, Margin=new Thickness(0,8,0,14), Foreground=new SolidColorBrush(Color.FromRgb(43,102,225)) };
    var detail=new TextBlock { TextWrapping=TextWrapping.Wrap, LineHeight=24, Foreground=new SolidColorBrush(Color.FromRgb(66,85,119)) };
    pricePanel.Children.Add(priceLabel); pricePanel.Children.Add(price); pricePanel.Children.Add(detail);
    priceCard.Child=pricePanel;
    layout.Children.Add(priceCard);

    var footer=new Grid { Margin=new Thickness(0,22,0,0) };
    footer.ColumnDefinitions.Add(new ColumnDefinition());
    footer.ColumnDefinitions.Add(new ColumnDefinition{ Width=GridLength.Auto });
    var note=new TextBlock { VerticalAlignment=VerticalAlignment.Center, TextWrapping=TextWrapping.Wrap, Foreground=new SolidColorBrush(Color.FromRgb(112,127,154)) };
    footer.Children.Add(note);
    var buttons=new StackPanel { Orientation=Orientation.Horizontal };
    var cancel=new Button { Content="取消", Width=96, Height=44, Margin=new Thickness(0,0,10,0) };
    var confirm=new Button { Content="确认增加", Width=124, Height=44, Background=new SolidColorBrush(Color.FromRgb(47,108,226)), Foreground=Brushes.White, FontWeight=FontWeights.SemiBold };
    cancel.Click += (sender,e)=>dialog.Close();
    // Confirming sends nothing anywhere. It closes the dialog and shows a message that the
    // quantity and estimated price are confirmed and the purchase is completed through the
    // administrator.
    confirm.Click += (sender,e)=>{ dialog.Close(); ShowOwnedMessage("端口数量与预计费用已确认。\n\n请联系管理员完成购买。","联系管理员购买",MessageBoxButton.OK,MessageBoxImage.Asterisk); };
    buttons.Children.Add(cancel); buttons.Children.Add(confirm);
    Grid.SetColumn(buttons,1); footer.Children.Add(buttons);
    Grid.SetRow(footer,3); layout.Children.Add(footer);

    // Recomputes the price card for the current IP and quantity. Confirm is enabled only when the
    // chosen line has an expiry still in the future.
    refresh=()=>{
      // Clamps a SelectedIndex of -1 (no selection) to 0. The quantity is clamped to at least 1.
      int index=Math.Max(0,ipBox.SelectedIndex);
      int count=Math.Max(1,quantity);
      var line=choices[index];
      // When the line lacks expiresAt, the expiry passed into the method is used, whichever IP is
      // selected.
      long expires=line.ContainsKey("expiresAt") ? Long(line["expiresAt"]) : selectedExpires;
      long now=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
      // An expiry at or before now, including a fallback of zero, shows "waiting for sync" instead
      // of a price and disables confirm.
      if(expires<=now) {
        price.Text="等待同步";
        detail.Text="尚未取得该专属 IP 的真实到期时间，暂不生成费用。\n请联系管理员同步专属 IP 服务到期时间。";
        note.Text="到期时间同步后才能确认";
        confirm.IsEnabled=false;
        return;
      }
      // Exact remaining time in days, in milliseconds divided by 86,400,000. The price uses this
      // fractional value, while the detail text rounds it up.
      double remainingDays=Math.Max(0,(expires-now)/86400000.0);
      // Prorates a 30 USDT quarterly per-port price over a 90-day quarter. For example, 45 days
      // left gives 30 × 45 / 90 = 15.00 per port, and 5 ports give 75.00 USDT.
      double unitPrice=30*remainingDays/90;
      double total=unitPrice*count;
      price.Text=total.ToString("0.00")+" USDT";
      // The detail lists the quarterly unit price, the remaining days rounded up (44.2 days shows
      // as 45), the prorated unit price, the quantity and the expiry in local time.
      detail.Text="季度单价：30 USDT / 端口\n真实剩余时间："+Math.Ceiling(remainingDays).ToString("0")+" 天\n折算单价："+unitPrice.ToString("0.00")+" USDT / 端口\n增加数量："+count+" 个\n到期日期："+DateTimeOffset.FromUnixTimeMilliseconds(expires).LocalDateTime.ToString("yyyy-MM-dd HH:mm");
      note.Text="提交后请联系管理员完成购买";
      confirm.IsEnabled=true;
    };
    // Changing the IP reprices immediately, because each line can have a different expiry.
    ipBox.SelectionChanged += (sender,e)=>refresh();
    // Typing updates the quantity only for values 1–999. Invalid or empty text leaves the last
    // valid quantity in effect, so the price still reflects it.
    custom.TextChanged += (sender,e)=>{ int typed; if(int.TryParse(custom.Text,out typed) && typed>=1 && typed<=999) quantity=typed; if(refresh!=null) refresh(); };
    // Preselects the "1" option so that the highlight, the quantity and the first price are set
    // before the dialog opens.
    select(buttonsByQuantity[0]);
    // Runs refresh once more after wiring, so the price card is filled in even though select
    // already called it.
    refresh();
    dialog.Content=layout;
    // ShowDialog blocks until either button closes the window or the user dismisses it.
    dialog.ShowDialog();
  }

  /// <summary>
  /// "ports" passes the IP and expiry on, and "traffic" passes only the IP. Any other action,
  /// including null, shows the renewal message.
  /// </summary>
  private void ShowServicePrice(string action, string ip, long expires) {
    if(action=="ports"){ ShowAddPortsWindow(ip,expires); return; }
    if(action=="traffic"){ ShowAddTrafficWindow(ip); return; }
    // The IP line is left out of the renewal message when ip is null or empty.
    string ipLine=string.IsNullOrEmpty(ip) ? "" : "\n专属 IP："+ip;
    ShowOwnedMessage("专属 IP 续费"+ipLine+"\n\n价格：318 USDT / 季度，包含10个端口。\n\n请与管理员联系办理。","续费",MessageBoxButton.OK,MessageBoxImage.Asterisk);
  }

  /// <summary>
  /// Unlike the ports window, this one keeps only IP strings and has no live pricing. The price
  /// shown is fixed text.
  /// </summary>
  private void ShowAddTrafficWindow(string selectedIp) {
    var ips=new List<string>();
    if(account!=null && account.ContainsKey("lines")) foreach(object raw in List(account["lines"])) { var line=Dict(raw); string lineIp=Convert.ToString(line.ContainsKey("publicIp")?line["publicIp"]:""); if(!string.IsNullOrWhiteSpace(lineIp)) ips.Add(lineIp); }
    if(ips.Count==0){ ShowOwnedMessage("当前账号暂无可增加流量的专属 IP。","增加流量",MessageBoxButton.OK,MessageBoxImage.Asterisk); return; }
    var dialog=new Window { Title="增加流量", Width=620, Height=620, ResizeMode=ResizeMode.NoResize, WindowStartupLocation=WindowStartupLocation.CenterOwner, Owner=this, Background=new SolidColorBrush(Color.FromRgb(245,248,253)), ShowInTaskbar=false };
    var layout=new Grid { Margin=new Thickness(32) };
    // Five auto-height rows: header, selection card, price card, notice and footer.
    for(int i=0;i<5;i++) layout.RowDefinitions.Add(new RowDefinition{ Height=GridLength.Auto });

    var header=new StackPanel();
    header.Children.Add(new TextBlock{ Text="增加套餐流量", FontSize=26, FontWeight=FontWeights.Bold, Foreground=new SolidColorBrush(Color.FromRgb(19,38,75)) });
    header.Children.Add(new TextBlock{ Text="为指定专属 IP 提升每月可用流量", Margin=new Thickness(0,8,0,0), FontSize=14, Foreground=new SolidColorBrush(Color.FromRgb(101,121,158)) });
    layout.Children.Add(header);

    var selectionCard=new Border { Margin=new Thickness(0,24,0,16), Padding=new Thickness(22,18,22,20), Background=Brushes.White, BorderBrush=new SolidColorBrush(Color.FromRgb(218,228,244)), BorderThickness=new Thickness(1), CornerRadius=new CornerRadius(14) };
    Grid.SetRow(selectionCard,1);
    var selectionPanel=new StackPanel();
    selectionPanel.Children.Add(new TextBlock{ Text="选择专属 IP", FontWeight=FontWeights.SemiBold, Foreground=new SolidColorBrush(Color.FromRgb(28,48,82)) });
    var ipBox=new ComboBox { Height=44, Margin=new Thickness(0,10,0,0), Padding=new Thickness(12,0,12,0), ItemsSource=ips };
    // IndexOf returns -1 for an unknown or null IP and the first position for duplicates. -1 falls
    // back to the first entry.
    int selectedIndex=ips.IndexOf(selectedIp);
    ipBox.SelectedIndex=selectedIndex>=0 ? selectedIndex : 0;
    selectionPanel.Children.Add(ipBox);
    selectionCard.Child=selectionPanel;
    layout.Children.Add(selectionCard);

    var priceCard=new Border { Padding=new Thickness(24,22,24,22), Background=new SolidColorBrush(Color.FromRgb(232,240,255)), BorderBrush=new SolidColorBrush(Color.FromRgb(196,214,250)), BorderThickness=new Thickness(1), CornerRadius=new CornerRadius(16) };
    Grid.SetRow(priceCard,2);
    var pricePanel=new StackPanel();
    pricePanel.Children.Add(new TextBlock{ Text="流量升级套餐", FontSize=14, FontWeight=FontWeights.SemiBold, Foreground=new SolidColorBrush(Color.FromRgb(76,103,151)) });
    pricePanel.Children.Add(new TextBlock{ Text="200 USDT / 季度", FontSize=32, FontWeight=FontWeights.Bold, Margin=new Thickness(0,8,0,16), Foreground=new SolidColorBrush(Color.FromRgb(43,102,225)) });
    pricePanel.Children.Add(new TextBlock{ Text="每月总流量提升至 2 TB", FontSize=16, FontWeight=FontWeights.SemiBold, Foreground=new SolidColorBrush(Color.FromRgb(28,48,82)) });
    pricePanel.Children.Add(new TextBlock{ Text="办理完成后立即生效 · 每月随套餐周期刷新", Margin=new Thickness(0,9,0,0), Foreground=new SolidColorBrush(Color.FromRgb(78,101,142)) });
    priceCard.Child=pricePanel;
    layout.Children.Add(priceCard);

    var notice=new Border { Margin=new Thickness(0,16,0,0), Padding=new Thickness(16,13,16,13), Background=new SolidColorBrush(Color.FromRgb(255,247,231)), BorderBrush=new SolidColorBrush(Color.FromRgb(244,211,145)), BorderThickness=new Thickness(1), CornerRadius=new CornerRadius(10) };
    Grid.SetRow(notice,3);
    notice.Child=new TextBlock{ Text="此项服务由管理员人工办理，确认后请联系管理员，暂不自动到账。", TextWrapping=TextWrapping.Wrap, Foreground=new SolidColorBrush(Color.FromRgb(154,99,18)) };
    layout.Children.Add(notice);

    var footer=new Grid { Margin=new Thickness(0,22,0,0) };
    footer.ColumnDefinitions.Add(new ColumnDefinition());
    footer.ColumnDefinitions.Add(new ColumnDefinition{ Width=GridLength.Auto });
    var buttons=new StackPanel { Orientation=Orientation.Horizontal };
    var cancel=new Button { Content="取消", Width=96, Height=44, Margin=new Thickness(0,0,10,0) };
    var confirm=new Button { Content="确认增加", Width=124, Height=44, Background=new SolidColorBrush(Color.FromRgb(47,108,226)), Foreground=Brushes.White, FontWeight=FontWeights.SemiBold };
    cancel.Click += (sender,e)=>dialog.Close();
    // The chosen IP is read before the dialog closes and is echoed in the message. Nothing is
    // submitted; the user is told to contact the administrator.
    confirm.Click += (sender,e)=>{ string chosenIp=Convert.ToString(ipBox.SelectedItem); dialog.Close(); ShowOwnedMessage("已选择专属 IP："+chosenIp+"\n\n费用：200 USDT / 季度\n权益：每月总流量提升至 2 TB\n\n请联系管理员办理。","联系管理员办理",MessageBoxButton.OK,MessageBoxImage.Asterisk); };
    buttons.Children.Add(cancel); buttons.Children.Add(confirm);
    Grid.SetColumn(buttons,1); footer.Children.Add(buttons);
    Grid.SetRow(footer,4); layout.Children.Add(footer);
    dialog.Content=layout;
    // The same modal pattern as the ports window. Closing without confirming has no further
    // effect.
    dialog.ShowDialog();
  }
}
