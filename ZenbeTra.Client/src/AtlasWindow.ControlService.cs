/*
 * Validates tunnel configs, starts and stops the local tunnel, and sends JSON requests to the
 * control backends. Each validator parses a JSON config and throws at the first missing
 * protection: a strict-route tun inbound, IPv4-only DNS with a final server, a DNS-hijack rule, an
 * IPv6-reject rule, and allowed outbounds. The connect methods validate first, then record the
 * payload in pendingProtectionPayload, launch sing-box.exe with that config, flush DNS and verify
 * the exit. CleanupTunnelSafe runs under tunnelGate before each launch and on disconnect, and
 * ResetDisconnectedSafe restores the UI afterwards. RequestJson tries primary backends before
 * standby ones and throws one combined failure if none answers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

public sealed partial class AtlasWindow : Window
{
/// <summary>
/// Only the parse is wrapped, so a missing key raises the dictionary indexer's KeyNotFoundException
/// instead of a message here. Any single matching inbound or rule is enough to set its flag.
/// </summary>
void ValidateSignedDynamicConfigPayload(string payload,string expectedIp)
{
Dictionary<string,object> root;
try{root=Dict(json.DeserializeObject(payload));}catch{throw new Exception("动态线路策略无法解析");}
bool tun=false;
foreach(object item in List(root["inbounds"])){var b=Dict(item);if(Convert.ToString(b["type"])=="tun"&&Convert.ToBoolean(b["auto_route"])&&Convert.ToBoolean(b["strict_route"]))tun=true;}
if(!tun)throw new Exception("动态线路缺少严格路由保护");
var dns=Dict(root["dns"]);if(Convert.ToString(dns["strategy"])!="ipv4_only"||String.IsNullOrEmpty(Convert.ToString(dns["final"])))throw new Exception("动态线路缺少DNS保护");
var route=Dict(root["route"]);bool dnsRule=false,ipv6RejectRule=false;
// A rule that lacks action, protocol or ip_version is read as an empty string, so it matches
// neither check.
foreach(object item in List(route["rules"])){var r=Dict(item);string action=Convert.ToString(r.ContainsKey("action")?r["action"]:"");if(Convert.ToString(r.ContainsKey("protocol")?r["protocol"]:"")=="dns"&&action=="hijack-dns")dnsRule=true;if(Convert.ToString(r.ContainsKey("ip_version")?r["ip_version"]:"")=="6"&&action=="reject")ipv6RejectRule=true;}
if(!dnsRule||!ipv6RejectRule)throw new Exception("动态线路缺少防泄漏规则");
int proxyCount=0;
// Direct outbounds are skipped and not counted. Every other outbound must be tuic or anytls, point
// at expectedIp, and use a port from 1 to 65535 with TLS enabled and not insecure. For example,
// outbounds [direct, tuic] pass with proxyCount 1, while [direct] alone reaches the final check
// with 0 and throws.
foreach(object item in List(root["outbounds"])){var outbound=Dict(item);string type=Convert.ToString(outbound["type"]).ToLowerInvariant();if(type=="direct")continue;
if(type!="tuic"&&type!="anytls")throw new Exception("动态线路包含未授权协议");
if(!String.Equals(Convert.ToString(outbound["server"]),expectedIp,StringComparison.OrdinalIgnoreCase))throw new Exception("动态线路出口与授权IP不匹配");
int port=Convert.ToInt32(outbound["server_port"]);if(port<1||port>65535)throw new Exception("动态线路端口无效");
var tls=Dict(outbound["tls"]);if(!Convert.ToBoolean(tls["enabled"])||Convert.ToBoolean(tls["insecure"]))throw new Exception("动态线路TLS保护无效");
proxyCount++;}
if(proxyCount<1)throw new Exception("动态线路缺少受控出口");
}

/// <summary>
/// The order matters. The old tunnel is torn down, then the tuic-&lt;expectedIp&gt;.json next to
/// the executable is validated before launch. The accelerated flag is set right after launch, so
/// that any later failure still passes through the cleanup handlers.
/// </summary>
string ConnectFormalTuicSafe(string expectedIp)
{
try
{
CleanupTunnelSafe();
string dir=Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
string singBox=Path.Combine(dir,"sing-box.exe");
string formalConfig=Path.Combine(dir,"tuic-"+expectedIp+".json");
if(!File.Exists(singBox)||!File.Exists(formalConfig))throw new Exception("新版 UDP 连接组件缺失，请重新安装客户端");
string payload=File.ReadAllText(formalConfig,Encoding.UTF8);
ValidateFormalTuicPayload(payload,expectedIp);
pendingProtectionPayload=payload;
// BeginInvoke queues the status text on the UI thread without waiting, because this method can run
// off that thread.
Dispatcher.BeginInvoke((Action)(()=>live.Text="正在建立低延迟 UDP 通道"));
LaunchAcceleratorSafe(singBox,formalConfig);
accelerated=true;
// The cancellation check comes after the launch, so a cancel made during launch lands in the
// OperationCanceledException handler, which disarms and tears down the tunnel.
CheckCancelled();
DnsFlushResolverCache();
return VerifiedConnectionSafe(expectedIp);
}
catch(OperationCanceledException)
{
// Cancellation is rethrown unchanged, so callers can tell it apart from a failure. Other errors
// are wrapped with the original kept as the inner exception.
DisarmAfterConnectFailureSafe();
CleanupTunnelSafe();
throw;
}
catch(Exception ex)
{
DisarmAfterConnectFailureSafe();
CleanupTunnelSafe();
throw new Exception("低延迟专属通道暂不可用："+Error(ex),ex);
}
}

/// <summary>
/// This validator is stricter than the dynamic one. It also needs remote-desktop rules that list
/// both mstsc.exe and msrdc.exe: one with network tcp to outbound rdp-tcp, and one with network udp
/// to outbound rdp-udp.
/// </summary>
void ValidateFormalTuicPayload(string payload,string expectedIp)
{
Dictionary<string,object> root;
try{root=Dict(json.DeserializeObject(payload));}catch{throw new Exception("UDP 线路保护配置无法解析");}
bool tun=false;
foreach(object item in List(root["inbounds"])){Dictionary<string,object> inbound=Dict(item);if(Convert.ToString(inbound["type"])=="tun"&&Convert.ToBoolean(inbound["auto_route"])&&Convert.ToBoolean(inbound["strict_route"]))tun=true;}
if(!tun)throw new Exception("UDP 线路缺少严格路由保护");
var dns=Dict(root["dns"]);if(Convert.ToString(dns["strategy"])!="ipv4_only"||String.IsNullOrEmpty(Convert.ToString(dns["final"])))throw new Exception("UDP 线路缺少 DNS 保护");
var route=Dict(root["route"]);bool dnsRule=false,ipv6Reject=false,remoteTcp=false,remoteUdp=false;
foreach(object item in List(route["rules"])){var rule=Dict(item);string action=Convert.ToString(rule.ContainsKey("action")?rule["action"]:"");if(Convert.ToString(rule.ContainsKey("protocol")?rule["protocol"]:"")=="dns"&&action=="hijack-dns")dnsRule=true;if(Convert.ToString(rule.ContainsKey("ip_version")?rule["ip_version"]:"")=="6"&&action=="reject")ipv6Reject=true;
// A rule that has process_name must also carry network, because that key is read without a
// ContainsKey check.
if(rule.ContainsKey("process_name")){var names=List(rule["process_name"]);bool mstsc=names.Cast<object>().Any(x=>String.Equals(Convert.ToString(x),"mstsc.exe",StringComparison.OrdinalIgnoreCase));bool msrdc=names.Cast<object>().Any(x=>String.Equals(Convert.ToString(x),"msrdc.exe",StringComparison.OrdinalIgnoreCase));string outbound=Convert.ToString(rule.ContainsKey("outbound")?rule["outbound"]:"");if(mstsc&&msrdc&&Convert.ToString(rule["network"])=="tcp"&&outbound=="rdp-tcp")remoteTcp=true;if(mstsc&&msrdc&&Convert.ToString(rule["network"])=="udp"&&outbound=="rdp-udp")remoteUdp=true;}}
if(!dnsRule||!ipv6Reject||!remoteTcp||!remoteUdp)throw new Exception("UDP 线路缺少防泄漏或远程桌面分流规则");
var tags=new HashSet<string>();
// Server names are compared case-sensitively here, while ValidateSignedDynamicConfigPayload
// ignores case.
foreach(object item in List(root["outbounds"])){var outbound=Dict(item);string type=Convert.ToString(outbound["type"]).ToLowerInvariant();if(type=="direct")continue;if(type!="tuic"||Convert.ToString(outbound["server"])!=expectedIp)throw new Exception("UDP 线路出口范围异常");
// Each non-direct outbound must be tuic on port 5455 or 5456, with cubic congestion control,
// native UDP relay, zero-RTT off, and TLS for atlas-tuic-formal.local with exactly one pinned
// public-key hash.
int port=Convert.ToInt32(outbound["server_port"]);if(port!=5455&&port!=5456)throw new Exception("UDP 线路端口异常");
if(Convert.ToString(outbound["congestion_control"])!="cubic"||Convert.ToString(outbound["udp_relay_mode"])!="native"||Convert.ToBoolean(outbound["zero_rtt_handshake"]))throw new Exception("UDP 线路传输策略异常");
var tls=Dict(outbound["tls"]);if(!Convert.ToBoolean(tls["enabled"])||Convert.ToBoolean(tls["insecure"])||Convert.ToString(tls["server_name"])!="atlas-tuic-formal.local"||List(tls["certificate_public_key_sha256"]).Count!=1)throw new Exception("UDP 线路证书保护异常");
tags.Add(Convert.ToString(outbound["tag"]));}
// The tags form a set, so duplicates collapse and extra tags are allowed. Tags {tuic-tcp,
// tuic-udp, rdp-tcp} lack rdp-udp and throw.
if(!new[]{"tuic-tcp","tuic-udp","rdp-tcp","rdp-udp"}.All(tags.Contains))throw new Exception("UDP 线路载波不完整");
}

/// <summary>
/// Writes three lines: the chosen line, the IP, and UTC ticks. ConnectCachedDynamicSafe reads them
/// back. A write failure is swallowed and only means no later local recovery.
/// </summary>
void SaveDynamicRecoveryMarkerSafe(string chosenLine,string expectedIp)
{
try
{
Directory.CreateDirectory(AppDir);
File.WriteAllText(Path.Combine(AppDir,"sing-box-dynamic.meta"),chosenLine+"\n"+expectedIp+"\n"+DateTime.UtcNow.Ticks,Encoding.UTF8);
}
catch
{
}
}

/// <summary>
/// Runs when the backend cannot supply a config. The marker's first line must equal chosenLine
/// exactly, its IP must match ignoring case, and its ticks must be under 24 hours old. A marker
/// written 25 hours ago throws the expired message. Exceptions pass to the caller unchanged.
/// </summary>
string ConnectCachedDynamicSafe(string chosenLine,string expectedIp)
{
string dir=Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
string sb=Path.Combine(dir,"sing-box.exe");
string cfg=Path.Combine(AppDir,"sing-box-dynamic.json");
string meta=Path.Combine(AppDir,"sing-box-dynamic.meta");
if(!File.Exists(sb)||!File.Exists(cfg)||!File.Exists(meta))throw new Exception("后台暂不可用，且本机没有可恢复的线路配置");
var metaValues=File.ReadAllLines(meta,Encoding.UTF8);
long ticks;
if(metaValues.Length<3||!String.Equals(metaValues[0].Trim(),chosenLine,StringComparison.Ordinal)||!String.Equals(metaValues[1].Trim(),expectedIp,StringComparison.OrdinalIgnoreCase)||!Int64.TryParse(metaValues[2].Trim(),out ticks)||DateTime.UtcNow-new DateTime(ticks,DateTimeKind.Utc)>TimeSpan.FromHours(24))throw new Exception("后台暂不可用，本机线路配置已过期");
string payload;
// The encrypted cache is preferred, and the plain sing-box-dynamic.json is read only if it cannot
// be loaded.
if(!DynamicPolicyModule.TryLoadEncrypted(Path.Combine(AppDir,"sing-box-dynamic.cache"),out payload))payload=File.ReadAllText(cfg,Encoding.UTF8);
// Validation runs on the loaded payload. Direct routes are then added and written atomically back
// to cfg, the same path sing-box is launched with.
ValidateProtectedConfigPayload(payload);
connectionStage="config_write";
payload=ControlDirectory.AddDirectRoutes(payload);
DynamicPolicyModule.WriteRuntimeAtomic(cfg,payload);
// Cleanup comes after the config write and before the launch, so the old tunnel stays up while the
// file is being prepared.
CleanupTunnelSafe();
pendingProtectionPayload=payload;
Dispatcher.BeginInvoke((Action)(()=>live.Text="后台暂不可用 · 正在使用本机配置恢复通道"));
LaunchAcceleratorSafe(sb,cfg);
accelerated=true;
CheckCancelled();
DnsFlushResolverCache();
return VerifiedConnectionSafe(expectedIp);
}

/// <summary>
/// Unlike the dynamic validator, this one tolerates absent auto_route or strict_route keys, since
/// they are checked with ContainsKey and the inbound just doesn't count. It requires route.final
/// and checks no server IP, port or TLS.
/// </summary>
void ValidateProtectedConfigPayload(string payload)
{
Dictionary<string,object> root;
try{root=Dict(json.DeserializeObject(payload));}catch{throw new Exception("线路保护配置无法解析");}
bool tun=false;
foreach(object item in List(root["inbounds"]))
{
var inbound=Dict(item);
if(Convert.ToString(inbound["type"])=="tun"&&inbound.ContainsKey("auto_route")&&Convert.ToBoolean(inbound["auto_route"])&&inbound.ContainsKey("strict_route")&&Convert.ToBoolean(inbound["strict_route"]))tun=true;
}
if(!tun)throw new Exception("线路缺少严格路由保护");
var dns=Dict(root["dns"]);
if(Convert.ToString(dns["strategy"])!="ipv4_only"||String.IsNullOrEmpty(Convert.ToString(dns["final"])))throw new Exception("线路缺少DNS与IPv6保护");
var route=Dict(root["route"]);
if(String.IsNullOrEmpty(Convert.ToString(route["final"])))throw new Exception("线路缺少默认出口保护");
bool dnsRule=false,ipv6Reject=false;
foreach(object item in List(route["rules"]))
{
var rule=Dict(item);
string action=Convert.ToString(rule.ContainsKey("action")?rule["action"]:"");
if(Convert.ToString(rule.ContainsKey("protocol")?rule["protocol"]:"")=="dns"&&action=="hijack-dns")dnsRule=true;
if(Convert.ToString(rule.ContainsKey("ip_version")?rule["ip_version"]:"")=="6"&&action=="reject")ipv6Reject=true;
}
if(!dnsRule||!ipv6Reject)throw new Exception("线路缺少DNS或IPv6防泄露规则");
foreach(object item in List(root["outbounds"]))
{
var outbound=Dict(item);
string type=Convert.ToString(outbound["type"]).ToLowerInvariant();
// The type is lowercased first, so "TUIC" is rejected as well as "tuic".
if(type=="hysteria2"||type=="wireguard"||type=="tuic"||type=="quic")throw new Exception("3.6稳定版不允许UDP线路组件");
}
}

/// <summary>
/// Polls the cancelRequested flag between slow steps, including each round of WaitServiceSafe.
/// </summary>
void CheckCancelled()
{
if(cancelRequested)throw new OperationCanceledException();
}

/// <summary>
/// Cleanup runs on the thread pool. The code after the await sets control text, so this must be
/// started from the UI thread. changedUi is true only if cleanup finished; only then is the full
/// reset run, otherwise just the line list is re-enabled.
/// </summary>
async void DisconnectSafe(bool notice)
{
bool changedUi=false;
try
{
await Task.Run(CleanupTunnelSafe);
changedUi=true;
if(notice){healthFailures=0;ReportUsageSafe();live.Text="线路已断开";ShowOwnedMessage("当前加速线路已断开","凌境游戏加速器");}
}
catch(Exception ex)
{
live.Text="线路已断开";
if(notice)ShowOwnedMessage("当前加速线路已断开\n\n可放心操作电脑，稍后可重新连接。","凌境游戏加速器");
// When cleanup throws, the watchdog is asked through a request file, and the error is reported
// without being shown to the user.
RequestWatchdogCleanupSafe();
ReportMessageSafe("断开清理延期："+Error(ex),"本地保护");
}
finally
{
if(changedUi)ResetDisconnectedSafe();
else
{
if(lines!=null)lines.IsEnabled=true;
}
}
}

/// <summary>
/// tunnelGate serializes teardown with other holders of the lock. connected is cleared first. The
/// wait for the adapter to go down is capped at 8000 ms. Errors are swallowed, so accelerated is
/// cleared and DNS is flushed even when the stop fails.
/// </summary>
void CleanupTunnelSafe()
{
lock(tunnelGate)
{
connected=false;
try{StopAcceleratorSafe();WaitManagedTunnelAdapterDownSafe(8000);}
catch{}
accelerated=false;
try{DnsFlushResolverCache();}catch{}
}
}

/// <summary>
/// Touches WPF controls, so it must run on the UI thread. Usage is sampled and a capture queued
/// before usageSession is cleared, and the final report then runs in the background.
/// </summary>
void ResetDisconnectedSafe()
{
lines.IsEnabled=true;
componentHealthFailures=0;
// protectionGeneration is incremented atomically, together with clearing pendingProtectionPayload.
Interlocked.Increment(ref protectionGeneration);
pendingProtectionPayload="";
disconnect.Content="断开";
SampleUsage();
usagePump.EnqueueCapture(CaptureUsageBatch);
lock(usageGate){usageSession="";}
Task.Run(()=>ReportUsageSafe());
connected=false;
recovering=false;
healthFailures=0;localNetworkFailures=0;localNetworkLost=false;localRecoveryAttempts=0;protectionFaultNotified=false;nextLocalRecoveryUtc=DateTime.MinValue;nextExitVerificationUtc=DateTime.MinValue;
SetLeakProtectionVisual(LeakProtectionEnabled()?"已开启":"未开启");
connectText.Text="立即加速\n准备就绪";
live.Text="未连接";
down.Text="待连接";
up.Text="待连接";
connect.IsEnabled=true;
if(ipv4LeakProtection!=null)ipv4LeakProtection.IsEnabled=true;
disconnect.Visibility=Visibility.Collapsed;
clock.Stop();
seconds=0;
time.Text="00:00:00";
}

/// <summary>
/// File.Create overwrites any existing target. A missing resource throws before the file is
/// created.
/// </summary>
void ExtractEmbedded(string resource,string target)
{
Directory.CreateDirectory(Path.GetDirectoryName(target));
using(Stream input=Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
{
if(input==null)throw new Exception("兼容连接配置缺失");
using(FileStream output=File.Create(target))input.CopyTo(output);
}
}

/// <summary>
/// Shows a wait cursor while the action runs and shows any exception as an error box. The cursor is
/// always reset in finally.
/// </summary>
void Busy(Action action)
{
try{Mouse.OverrideCursor=Cursors.Wait;action();}
catch(Exception ex){ShowOwnedMessage(Error(ex),"凌境游戏加速器",MessageBoxButton.OK,MessageBoxImage.Hand);}
finally{Mouse.OverrideCursor=null;}
}

/// <summary>
/// Clears the recovery flags. If the normal disarm returns false, the rules are removed the
/// emergency way, and the tunnel is torn down last.
/// </summary>
void RecoverOrdinaryNetworkAtStartupSafe()
{
preserveLeakProtectionDuringRecovery=false;
recovering=false;
if(!DisarmLeakProtectionSafe())EmergencyRemoveLeakProtectionRulesSafe();
CleanupTunnelSafe();
}

bool IsBackupCandidate(string url)
{
return ControlDirectory.IsStandby(url);
}
/// <summary>
/// Every candidate from the directory gets a per-request budget of 5000 ms.
/// </summary>
KeyValuePair<string,int>[] ApiCandidates(string auth=null)
{
return ControlDirectory.Ordered(apiBase,auth).Select(url=>new KeyValuePair<string,int>(url,5000)).ToArray();
}
static bool IsAuthorizationFailure(WebException ex)
{
return DiagnosticFault.InvalidSession(ex);
}
/// <summary>
/// Retries on an auth status, a retryable HTTP status, or status 0, which means no HTTP response
/// was read.
/// </summary>
bool RetryNextBackend(WebException ex)
{
return DiagnosticFault.AuthStatus(ex)||Reliability.RetryHttp(DiagnosticFault.Read(ex).HttpStatus)||DiagnosticFault.Read(ex).HttpStatus==0;
}
/// <summary>
/// Both branches use the same text. The last error is attached as the inner exception only when
/// there was one.
/// </summary>
Exception BackendFailure(Exception last)
{
return last==null?new Exception("主、备后台均暂时无法访问，请稍后重试。"):new Exception("主、备后台均暂时无法访问，请稍后重试。",last);
}

string DiagnosticEndpoint(string url)
{
return ControlDirectory.IsStandby(url)?"backup":"primary";
}

Dictionary<string,object> GetJson(string path,string auth)
{
return RequestJson(path,null,auth,0);
}

Dictionary<string,object> Post(string path,Dictionary<string,object> payload,string auth,int timeout=0)
{
return RequestJson(path,payload,auth,timeout);
}

/// <summary>
/// Walks the candidates in order and returns the first successful reply. Errors not classed as
/// unavailable are rethrown at once, and exhausting all candidates throws BackendFailure.
/// </summary>
Dictionary<string,object> RequestJson(string path,Dictionary<string,object> payload,string auth,int timeout)
{
// Requests whose path contains connect-config reuse connectionFlowId, so every candidate tried in
// one connect shares an id. Other requests get a fresh GUID.
string operationId=path.Contains("connect-config")&&!String.IsNullOrEmpty(connectionFlowId)?connectionFlowId:Guid.NewGuid().ToString("N");
string[] requestIdentity=ErrorReporting.RequestIdentity(auth,path);
Exception last=null;
int attempts=0,unavailablePrimaries=0;
// A token with the bk53. prefix allows standby backends without all primaries failing first, and
// lets their auth failures count.
bool bootstrap=(auth??"").StartsWith("bk53.",StringComparison.Ordinal);
bool update=path=="/api/client/update";
// Login refreshes the directory synchronously only when none exists yet, and otherwise in the
// background. Update requests skip the refresh.
if(path=="/api/client/login")
{
if(!ControlDirectory.HasDirectory)ControlDirectory.Refresh(true);else Task.Run(()=>ControlDirectory.Refresh(false));
}
else if(!update)ControlDirectory.Refresh(false);
var order=update?UpdateOrigins().Select(origin=>new KeyValuePair<string,int>(origin,4000)).ToArray():ApiCandidates(auth);
// Only primary candidates are counted, and AuthorizationDecision is given that count for
// confirming a rejection.
int confirmingPrimaryCount=order.Count(c=>!IsBackupCandidate(c.Key));
var authDecision=new AuthorizationDecision(confirmingPrimaryCount);
var stopwatch=Stopwatch.StartNew();
bool bootstrapBounded=path=="/api/client/login"||path=="/api/client/update";
foreach(var candidate in order)
{
// Login and update share a 12000 ms total budget. The remaining time caps each attempt: with 9500
// ms spent, timeout 0 and a 5000 ms candidate, the attempt gets 2500 ms.
int remaining=bootstrapBounded?12000-(int)stopwatch.ElapsedMilliseconds:Int32.MaxValue;
if(remaining<=0)break;
bool standby=IsBackupCandidate(candidate.Key);
// Outside bootstrap, the first standby candidate ends the loop unless every primary was counted
// unavailable. With two primaries, one auth failure and one outage give 1, not 2, so the loop
// stops.
if(standby&&!bootstrap&&unavailablePrimaries!=confirmingPrimaryCount)break;
var attemptWatch=Stopwatch.StartNew();
attempts++;
try
{
int transportAttempts;
var outcome=ControlJson(candidate.Key,path,payload,auth,Math.Min(remaining,timeout>0?Math.Min(timeout,candidate.Value):candidate.Value),out transportAttempts);
// apiBase follows the server that answered, except for update requests.
if(!update){apiBase=candidate.Key;ControlDirectory.Succeeded(candidate.Key);}
// A recovery is recorded when an earlier candidate failed, and always for login and update.
if(last!=null||path=="/api/client/login"||path=="/api/client/update")
ErrorReporting.CaptureRecovery(candidate.Key,path,operationId,attemptWatch.ElapsedMilliseconds,attempts,transportAttempts,requestIdentity[0],requestIdentity[1]);
return outcome;
}
catch(WebException ex)
{
DiagnosticFault.Attach(ex,DiagnosticEndpoint(candidate.Key),path,operationId,DiagnosticFault.Slot(candidate.Key));
DiagnosticFault.BindIdentity(ex,requestIdentity[0],requestIdentity[1]);
ErrorReporting.CaptureException(ex,path.Contains("connect-config")?"request_config":path.Contains("login")?"login":path.Contains("register")?"register":"runtime",attemptWatch.ElapsedMilliseconds,attempts,AnySingBoxAlive(),ManagedTunnelAdapterAliveSafe(),DiagnosticFault.NodeSlot(lineId));
last=ex;
// Auth failures count toward the decision only from primaries or in bootstrap. A confirmed
// rejection is thrown at once; otherwise the next candidate is tried. These failures are not
// counted as unavailable primaries.
if(!String.IsNullOrEmpty(auth)&&IsAuthorizationFailure(ex))
{
if(!standby||bootstrap)
{
authDecision.Failed(ex);
if(authDecision.ConfirmedRejection!=null)throw authDecision.ConfirmedRejection;
}
continue;
}
// An error not classed as unavailable stops the whole walk and reaches the caller.
if(!EntryPolicy.Unavailable(ex))throw;
ControlDirectory.Failed(candidate.Key);
if(!standby)
{
unavailablePrimaries++;
authDecision.Failed(ex);
}
continue;
}
catch(Exception ex)
{
DiagnosticFault.Attach(ex,DiagnosticEndpoint(candidate.Key),path,operationId,DiagnosticFault.Slot(candidate.Key));
DiagnosticFault.BindIdentity(ex,requestIdentity[0],requestIdentity[1]);
ErrorReporting.CaptureException(ex,"runtime",attemptWatch.ElapsedMilliseconds,attempts,false,false,0);
last=ex;
if(!EntryPolicy.Unavailable(ex))throw;
ControlDirectory.Failed(candidate.Key);
if(!standby)
{
unavailablePrimaries++;
authDecision.Failed(ex);
}
continue;
}
}
throw BackendFailure(last);
}

/// <summary>
/// Calls from other threads are marshalled synchronously to the UI thread. Error and warning boxes
/// are reported, except under the login and register captions. The window is shown and restored
/// before the box so the box has a visible owner.
/// </summary>
MessageBoxResult ShowOwnedMessage(string message,string caption,MessageBoxButton buttons=MessageBoxButton.OK,MessageBoxImage image=MessageBoxImage.None)
{
if(!Dispatcher.CheckAccess())
{
return Dispatcher.Invoke(new Func<MessageBoxResult>(()=>ShowOwnedMessage(message,caption,buttons,image)));
}
if((image==MessageBoxImage.Hand||image==MessageBoxImage.Exclamation)&&caption!="登录未完成"&&caption!="注册未完成")ReportMessageSafe(message,caption);
if(!IsVisible)
{
ShowInTaskbar=true;
Show();
}
if(WindowState==WindowState.Minimized)WindowState=WindowState.Normal;
Activate();
// Setting Topmost true and then false raises the window above others without keeping it pinned
// there.
Topmost=true;
Topmost=false;
Focus();
return MessageBox.Show(this,CustomerFeedback.Clean(message),caption,buttons,image);
}

/// <summary>
/// The timeout defaults to 3000 ms. A bearer header is added only for a non-empty token.
/// </summary>
WebClient Client(string auth,int timeout=3000)
{
var result=new TimedWebClient(timeout){Encoding=Encoding.UTF8};
result.Headers[HttpRequestHeader.UserAgent]="ZenbeTra-Windows/"+AppVersion;
result.Headers["X-Atlas-Continuity"]="v1";
if(!String.IsNullOrEmpty(auth))result.Headers[HttpRequestHeader.Authorization]="Bearer "+auth;
return result;
}

/// <summary>
/// Returns at once when both keys are already set. Otherwise it makes a new pair from 32 bytes of
/// the cryptographic random generator.
/// </summary>
void Keys()
{
if(privateKey!=""&&publicKey!="")return;
byte[] prv=new byte[32];
using(var rng=RandomNumberGenerator.Create())rng.GetBytes(prv);
// An X25519 pair (RFC 7748): the clamped private scalar times the base point u=9 is the public key.
prv[0]&=248;prv[31]&=127;prv[31]|=64;
privateKey=Convert.ToBase64String(prv);
publicKey=Convert.ToBase64String(X25519PublicKey(prv));
}

static byte[] X25519PublicKey(byte[] scalar)
{
// A zero byte is appended so BigInteger reads the little-endian scalar as non-negative. x2 and z2
// start at the point at infinity, and x3, z3 at u=9.
BigInteger p=BigInteger.Pow(2,255)-19,k=new BigInteger(scalar.Concat(new byte[]{0}).ToArray()),x2=1,z2=0,x3=9,z3=1;
bool swap=false;
// The Montgomery ladder over projective x and z coordinates.
for(int t=254;t>=0;t--)
{
bool bit=!(k>>t).IsEven;
if(swap!=bit){var s=x2;x2=x3;x3=s;s=z2;z2=z3;z3=s;}
swap=bit;
BigInteger a=x2+z2,aa=a*a%p,b=x2-z2,bb=b*b%p,e=aa-bb,da=(x3-z3)*a%p,cb=(x3+z3)*b%p;
// 121665 is (486662-2)/4 from the curve's A coefficient. The factor 9 is the base point's u.
x3=BigInteger.Pow(da+cb,2)%p;z3=9*BigInteger.Pow(da-cb,2)%p;x2=aa*bb%p;z2=e*(aa+121665*e)%p;
}
if(swap){x2=x3;z2=z3;}
// BigInteger remainders keep the sign of the dividend, and differences such as x2-z2 can be
// negative, so values are shifted into 0..p-1. Dividing by z uses Fermat's inverse z^(p-2).
BigInteger u=(x2*BigInteger.ModPow((z2%p+p)%p,p-2,p)%p+p)%p;
// u is below 2^255, so its little-endian bytes fit in 32. Shorter arrays leave the high bytes
// zero.
byte[] raw=u.ToByteArray(),result=new byte[32];
Array.Copy(raw,result,Math.Min(raw.Length,32));
return result;
}

static string Run(string file,string args,string input)
{
var p=new ProcessStartInfo{FileName=file,Arguments=args,UseShellExecute=false,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true};
using(var process=Process.Start(p))
{
// Closing standard input after writing lets the child see end of input.
if(input!=null){process.StandardInput.Write(input);process.StandardInput.Close();}
// Standard error is read in the background while standard output is read to its end, and
// process.WaitForExit comes after the reads, so a full pipe cannot stall the child process.
var errorRead=process.StandardError.ReadToEndAsync();
string output=process.StandardOutput.ReadToEnd(),error=errorRead.Result;
process.WaitForExit();
// A non-zero exit throws with the text the child wrote to standard error.
if(process.ExitCode!=0)throw new Exception(error);
return output;
}
}

/// <summary>
/// The runas verb needs UseShellExecute, so no streams can be redirected. It waits without a limit
/// and throws the exit code on failure.
/// </summary>
static void Elevated(string file,string args)
{
var p=new ProcessStartInfo{FileName=file,Arguments=args,UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden};
using(var process=Process.Start(p)){process.WaitForExit();if(process.ExitCode!=0)throw new Exception("连接服务操作失败，错误码 "+process.ExitCode);}
}

static void ElevatedSafe(string file,string args,int timeout)
{
var p=new ProcessStartInfo{FileName=file,Arguments=args,UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden};
using(var process=Process.Start(p))
{
// On timeout the process is killed, with kill errors ignored, and a timeout error is thrown.
if(!process.WaitForExit(timeout))
{
try{process.Kill();}catch{}
throw new Exception("网络组件操作超时");
}
if(process.ExitCode!=0)throw new Exception("网络组件操作失败，错误码 "+process.ExitCode);
}
}

/// <summary>
/// Polls every 300 ms until the service runs, returning true, or until ms elapse, returning false.
/// Lookup errors, such as a service not yet installed, are ignored and retried. A cancel throws
/// OperationCanceledException.
/// </summary>
bool WaitServiceSafe(string name,int ms)
{
// Environment.TickCount wraps about every 24.9 days; the elapsed difference stays right across the wrap.
int start=Environment.TickCount;
while(Environment.TickCount-start<ms)
{
CheckCancelled();
try{using(var sc=new ServiceController(name)){if(sc.Status==ServiceControllerStatus.Running)return true;}}catch{}
Thread.Sleep(300);
}
return false;
}

void RequestWatchdogCleanupSafe()
{
try
{
string dir=CommonDataDir;
Directory.CreateDirectory(dir);
// Writes a round-trip ISO 8601 UTC timestamp to cleanup.request. Write errors are swallowed.
File.WriteAllText(Path.Combine(dir,"cleanup.request"),DateTime.UtcNow.ToString("O"));
}
catch
{
}
}
}
