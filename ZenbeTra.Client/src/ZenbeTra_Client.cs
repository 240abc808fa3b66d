/*
 * Helpers for a Windows networking client. One part queries the configuration manager for a
 * virtual adapter derived from a name and polls until it is ready or released. Another keeps
 * diagnostic reports as per-user encrypted files that are strictly re-validated on every save and
 * load. A third sends usage batches one at a time with exponential backoff, and a web client
 * enforces a hard per-request deadline and tracks server time. The rest are small policies that
 * turn inputs and errors into user-facing messages or endpoint order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Collections;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Web.Script.Serialization;

/// <summary>
/// Turns each failure into fields of TunnelDeviceState rather than an exception, except an invalid
/// name: InstanceId throws inside Read's try, and neither catch handles it.
/// </summary>
internal static class NativeTunDevice {
    [DllImport("cfgmgr32.dll", CharSet=CharSet.Unicode)] static extern uint CM_Locate_DevNodeW(out uint node,string id,uint flags);
    [DllImport("cfgmgr32.dll")] static extern uint CM_Get_DevNode_Status(out uint status,out uint problem,uint node,uint flags);
    [DllImport("cfgmgr32.dll", CharSet=CharSet.Unicode)] static extern uint CM_Get_DevNode_PropertyW(uint node,ref PropertyKey key,out uint type,out uint value,ref uint size,uint flags);
    [StructLayout(LayoutKind.Sequential)] struct PropertyKey { public Guid Format; public uint Id; }
    internal const uint NtStatusPropertyType = 24;
    /// <summary>
    /// Yields the value only when the query succeeded, the property type is 24 and exactly 4 bytes
    /// came back. For example, result 0, type 24, size 4 and value 5 give 5, while size 8 gives
    /// null.
    /// </summary>
    internal static uint? DecodeProblemStatus(uint result,uint type,uint size,uint value) {
        return result == 0 && type == NtStatusPropertyType && size == 4 ? (uint?)value : null;
    }
    /// <summary>
    /// Rejects names without the "ZenbeTra-" prefix before hashing, so only this client's adapters
    /// can be located. The MD5 of "wintun" plus the name becomes the Guid in the instance path, so
    /// the same name always maps to the same device id.
    /// </summary>
    internal static string InstanceId(string name) {
        if (String.IsNullOrWhiteSpace(name) || !name.StartsWith("ZenbeTra-",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("虚拟网卡配置无效");
        // An MD5 digest is exactly 16 bytes, which is the length the Guid(byte[]) constructor
        // requires.
        using (MD5 md=MD5.Create()) return @"SWD\WINTUN\"+new Guid(md.ComputeHash(Encoding.UTF8.GetBytes("wintun"+name))).ToString("B");
    }
    /// <summary>
    /// Known means the answer is definite, and Present means the node was found and its status
    /// read. QueryResult holds the last configuration-manager result.
    /// </summary>
    internal static TunnelDeviceState Read(string name) {
        var state=new TunnelDeviceState();
        try {
            uint node, status, problem;
            uint result=CM_Locate_DevNodeW(out node,InstanceId(name),0);
            state.QueryResult=result;
            // At the locate step, codes 13 and 36 count as a definite absence (Known true, Present
            // false), and any other nonzero code leaves the state unknown.
            if(result==13||result==36) { state.Known=true; return state; }
            if(result!=0) return state;
            result=CM_Get_DevNode_Status(out status,out problem,node,0);
            state.QueryResult=result;
            // Once the node is located, the same two codes on the status call leave Known false.
            if(result==13||result==36) return state;
            if(result!=0) return state;
            state.Known=true;
            state.Present=true;
            state.Problem=problem;
            // The extra property is read only for a nonzero problem code, so ProblemStatus stays
            // null when the device reports no problem.
            if(problem!=0) {
                var key=new PropertyKey { Format=new Guid("4340a6c5-93fa-4706-972c-7b648008a5a7"), Id=12 };
                uint type, value, size=4;
                state.StatusQueryResult=CM_Get_DevNode_PropertyW(node,ref key,out type,out value,ref size,0);
                state.StatusPropertyType=type;
                state.StatusPropertySize=size;
                state.ProblemStatus=DecodeProblemStatus(state.StatusQueryResult,type,size,value);
            }
            return state;
        } catch(EntryPointNotFoundException) { state.QueryResult=52; return state; }
        catch(DllNotFoundException) { state.QueryResult=52; return state; }
    }
}
internal static class TunStartPolicy {
    /// <summary>
    /// The device snapshot is taken before ready() is asked, and cancellation and liveness are
    /// checked again after ready() succeeds. True needs all three: a ready signal, a known and
    /// present device, and problem code 0.
    /// </summary>
    internal static bool WaitReady(Func<bool> alive,Func<bool> ready,Func<TunnelDeviceState> state,Action cancelled,int timeoutMs) {
        var wait=Stopwatch.StartNew();
        for(;;) {
            cancelled(); if(!alive()) return false;
            var observed=state();
            if(ready()) { cancelled(); if(!alive()) return false;
                if(observed.Known && observed.Present && observed.Problem==0) return true; }
            // Sleeps at most 100 ms and never past the deadline. For example, with a 250 ms
            // timeout and 220 ms elapsed, it sleeps 30 ms.
            int remaining=timeoutMs-(int)wait.ElapsedMilliseconds; if(remaining<=0) return false;
            Thread.Sleep(Math.Min(100,remaining));
        }
    }
    /// <summary>
    /// When the first wait times out with the device still known and present, the owned device is
    /// removed and a second wait runs with the recovery timeout. A timeout with an unknown state is
    /// rethrown without removal.
    /// </summary>
    internal static void ReleaseBeforeStart(Func<TunnelDeviceState> state,Action cancelled,Action removeOwnedDevice,int initialWaitMs,int recoveryWaitMs) {
        try { WaitReleased(state,cancelled,initialWaitMs); } catch(TunnelDeviceFailure failed) {
            if(!failed.Device.Known || !failed.Device.Present) throw;
            cancelled(); removeOwnedDevice(); WaitReleased(state,cancelled,recoveryWaitMs);
        }
    }
    /// <summary>
    /// Only a definite absence ends the wait, and unknown states keep polling. The state is read
    /// before the timeout check, so even a zero timeout takes one reading, and the thrown failure
    /// carries the last snapshot.
    /// </summary>
    internal static void WaitReleased(Func<TunnelDeviceState> state,Action cancelled,int timeoutMs) {
        var wait=Stopwatch.StartNew();
        for(;;) {
            cancelled(); var observed=state();
            if(observed.Known && !observed.Present) return;
            if(wait.ElapsedMilliseconds>=timeoutMs) throw new TunnelDeviceFailure("旧虚拟网卡尚未释放，已停止重复启动",observed);
            Thread.Sleep(50);
        }
    }
}
/// <summary>
/// Confirms a rejection only when exactly the expected number of attempts failed and every one was
/// an invalid-session error. With an expected count of 2, one invalid session plus one timeout
/// yields null, and a count of 0 always yields null; otherwise the last rejecting error is
/// returned.
/// </summary>
public sealed class AuthorizationDecision {
    readonly int expected; int failures,confirmed; Exception rejection;
    public AuthorizationDecision(int count){expected=count;}
    public void Failed(Exception error){failures++;if(DiagnosticFault.InvalidSession(error)){confirmed++;rejection=error;}}
    public Exception ConfirmedRejection{get{return expected>0&&failures==expected&&confirmed==expected?rejection:null;}}
}
public sealed class DiagnosticOutboxItem {
    public Dictionary<string,object> Report; public long QueuedAt;
    /// <summary>
    /// The id comes from the report's eventId key, so it exists only once Report is set.
    /// </summary>
    public string Id { get { return Convert.ToString(Report["eventId"]); } }
    public string SessionHash=""; public string LoginHash="";
}
public sealed class DiagnosticOutbox {
    /// <summary>
    /// Queued items live at most 200 at a time and for one day, measured in ticks.
    /// </summary>
    public const int Capacity=200; public const long Lifetime=TimeSpan.TicksPerDay;
    readonly string directory; readonly Func<DateTime> clock;
    /// <summary>
    /// The 8192 limit caps the JSON string length for both serializing and deserializing.
    /// </summary>
    readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=8192};
    public DiagnosticOutbox(string path):this(path,() => DateTime.UtcNow) { }
    public DiagnosticOutbox(string path,Func<DateTime> now){directory=Path.GetFullPath(path);clock=now;}
    /// <summary>
    /// Rebuilds the report through DiagnosticWire.Build from typed fields, then requires the raw
    /// dictionary to hold exactly the same keys with equal values, so an extra, missing or altered
    /// key is rejected. Integers must arrive boxed as int or long; a missing key throws
    /// KeyNotFoundException from the indexer.
    /// </summary>
    public static Dictionary<string,object> Clean(Dictionary<string,object> raw) {
        if(raw==null) throw new InvalidDataException();
        Func<string,string> Text=k => Convert.ToString(raw[k]);
        Func<string,long> Number=k => { object o=raw[k]; if(!(o is int) && !(o is long)) throw new InvalidDataException(); return Convert.ToInt64(o); };
        Guid id; if(!Guid.TryParseExact(Text("eventId"),"N",out id) || !Regex.IsMatch(Text("version"),@"^[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}$") ||
            Number("schema")!=2 || !(raw["coreAlive"] is bool) || !(raw["adapterAlive"] is bool)) throw new InvalidDataException();
        var snapshot=new DiagnosticSnapshot { EventId=Text("eventId"), FlowId=Text("flowId"), RequestId=Text("requestId"),
            Endpoint=Text("endpoint"), Operation=Text("operation"), Reason=Text("reason"), Network=Text("network"),
            HttpStatus=checked((int)Number("httpStatus")) };
        // Any one of these three keys makes all three mandatory.
        if(raw.ContainsKey("api") || raw.ContainsKey("endpointSlot") || raw.ContainsKey("outcome"))
            { snapshot.Api=Text("api"); snapshot.EndpointSlot=checked((int)Number("endpointSlot")); snapshot.Outcome=Text("outcome"); }
        if(raw.ContainsKey("exceptionType")) { snapshot.ExceptionType=Text("exceptionType"); snapshot.ExceptionHResult=checked((int)Number("exceptionHResult")); snapshot.ThrowSite=Text("throwSite"); }
        // The checked casts turn out-of-range numbers into OverflowException. For example, an
        // attempt of 3000000000 does not fit an int.
        var clean=checked(DiagnosticWire.Build(snapshot,Text("category"),Text("stage"),Number("elapsedMs"),(int)Number("attempt"),(bool)raw["coreAlive"],(bool)raw["adapterAlive"],
            (int)Number("pnpCode"),Number("pnpStatus"),(int)Number("nodeSlot")));
        clean["version"]=Text("version"); clean["osBuild"]=checked((int)Number("osBuild"));
        if((int)clean["osBuild"]<0 || (int)clean["osBuild"]>1000000) throw new InvalidDataException();
        // Matching counts plus the per-key loop below give an exact match: strings and bools are
        // compared by Equals, numbers by their Int64 value.
        if(raw.Count!=clean.Count) throw new InvalidDataException(); object actual;
        foreach(var expected in clean) {
            if(!raw.TryGetValue(expected.Key,out actual)) throw new InvalidDataException();
            if(expected.Value is string || expected.Value is bool) { if(!expected.Value.Equals(actual)) throw new InvalidDataException(); }
            else if(Number(expected.Key)!=Convert.ToInt64(expected.Value)) throw new InvalidDataException();
        }
        return clean;
    }
    /// <summary>
    /// Refuses an outbox directory that is a reparse point, such as a junction or symbolic link.
    /// </summary>
    void EnsureDirectory() { Directory.CreateDirectory(directory); if((File.GetAttributes(directory)&FileAttributes.ReparsePoint)!=0) throw new IOException("Diagnostic outbox directory is redirected"); }
    /// <summary>
    /// Only a 32-hex-digit id is accepted. Re-formatting with "N" gives lowercase, so the path
    /// compared in Load is canonical.
    /// </summary>
    string FileFor(string id) { Guid g; if(!Guid.TryParseExact(id,"N",out g)) throw new InvalidDataException(); return Path.Combine(directory,g.ToString("N")+".bin"); }
    static bool ValidHash(string value) { return value!=null && (value.Length==0 || Regex.IsMatch(value,"^[a-f0-9]{64}$")); }
    bool Owned(string path) { Guid g; return Path.GetExtension(path)==".bin" && Guid.TryParseExact(Path.GetFileNameWithoutExtension(path),"N",out g); }
    /// <summary>
    /// Matches the temporary names made in Save: the id, ".bin.", a second id, then ".tmp".
    /// </summary>
    bool Temporary(string path) { return Regex.IsMatch(Path.GetFileName(path),@"^[a-f0-9]{32}\.bin\.[a-f0-9]{32}\.tmp$"); }
    public void Save(DiagnosticOutboxItem item) {
        EnsureDirectory(); var clean=Clean(item.Report); long now=clock().Ticks;
        // QueuedAt must be positive, no more than 300 seconds in the future and less than one day
        // old. At most one of the two hashes may be non-empty, and each must be empty or 64
        // lowercase hex digits.
        if(item.QueuedAt<=0 || item.QueuedAt>now+300*TimeSpan.TicksPerSecond || now-item.QueuedAt>=Lifetime || !ValidHash(item.SessionHash) || !ValidHash(item.LoginHash) || (item.SessionHash.Length>0 && item.LoginHash.Length>0)) throw new InvalidDataException();
        // An existing file for the same event means it is already queued, so it is left untouched.
        string final=FileFor(item.Id); if(File.Exists(final)) return;
        byte[] raw=Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string,object> { {"queuedAt",item.QueuedAt},{"report",clean},{"sessionHash",item.SessionHash},{"loginHash",item.LoginHash} }));
        byte[] protectedBytes=ProtectedData.Protect(raw,entropy,DataProtectionScope.CurrentUser); Array.Clear(raw,0,raw.Length);
        // This size cap matches the length check in Load, so anything saved can be read back.
        if(protectedBytes.Length>8192) throw new InvalidDataException(); string temporary=final+"."+Guid.NewGuid().ToString("N")+".tmp";
        // CreateNew with a flush to disk writes the data before the rename to the final name. The
        // finally block deletes the temporary file if the move did not happen.
        try { using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { stream.Write(protectedBytes,0,protectedBytes.Length); stream.Flush(true); }
            File.Move(temporary,final); } finally { if(File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Finishes interrupted saves, then checks every file. Any file that fails decryption, parsing,
    /// validation or the age check is deleted, and the survivors are sorted and trimmed.
    /// </summary>
    public List<DiagnosticOutboxItem> Load() {
        EnsureDirectory(); var result=new List<DiagnosticOutboxItem>(); long now=clock().Ticks;
        foreach(string path in Directory.GetFiles(directory,"*.tmp").Where(Temporary)) {
            // The first 32 characters are the event id. A leftover temporary file is dropped if
            // its final file exists and moved into place otherwise, and errors are ignored so one
            // bad file does not stop the load.
            try { string final=FileFor(Path.GetFileName(path).Substring(0,32)); if(File.Exists(final)) File.Delete(path); else File.Move(path,final); } catch { }
        }
        foreach(string path in Directory.GetFiles(directory,"*.bin").Where(Owned)) {
            try {
                var info=new FileInfo(path); if((info.Attributes&FileAttributes.ReparsePoint)!=0 || info.Length>8192) throw new InvalidDataException();
                byte[] raw=ProtectedData.Unprotect(File.ReadAllBytes(path),entropy,DataProtectionScope.CurrentUser); Dictionary<string,object> wrapper;
                try { wrapper=json.DeserializeObject(Encoding.UTF8.GetString(raw)) as Dictionary<string,object>; }
                finally { Array.Clear(raw,0,raw.Length); }
                // A wrapper with two keys has no hashes, and one with four must carry both hash
                // strings.
                if(wrapper==null || (wrapper.Count!=2 && wrapper.Count!=4) || !wrapper.ContainsKey("queuedAt") || !wrapper.ContainsKey("report")) throw new InvalidDataException();
                long queuedAt=Convert.ToInt64(wrapper["queuedAt"]); var report=Clean(wrapper["report"] as Dictionary<string,object>);
                // The file name must equal the path built from its own report's eventId, so a
                // renamed or copied file is discarded.
                if(queuedAt<=0 || queuedAt>now+300*TimeSpan.TicksPerSecond || now-queuedAt>=Lifetime || FileFor(Convert.ToString(report["eventId"]))!=path) throw new InvalidDataException();
                string session="", login=""; object s; object l;
                if(wrapper.Count==4) { if(!wrapper.TryGetValue("sessionHash",out s) || !(s is string) || !wrapper.TryGetValue("loginHash",out l) || !(l is string)) throw new InvalidDataException(); session=(string)s; login=(string)l; }
                if(!ValidHash(session) || !ValidHash(login) || (session.Length>0 && login.Length>0)) throw new InvalidDataException();
                result.Add(new DiagnosticOutboxItem { QueuedAt=queuedAt,Report=report,SessionHash=session,LoginHash=login });
            } catch { try { File.Delete(path); } catch { } }
        }
        // Orders oldest first, with ties broken by id. Trimming deletes the oldest files; for
        // example, 203 valid items lose their three oldest.
        result=result.OrderBy(x=>x.QueuedAt).ThenBy(x=>x.Id,StringComparer.Ordinal).ToList();
        while(result.Count>Capacity) { Remove(result[0].Id); result.RemoveAt(0); }
        return result;
    }
    /// <summary>
    /// An id that is not a valid "N" Guid throws InvalidDataException before anything is deleted.
    /// </summary>
    public void Remove(string id) { string path=FileFor(id); if(File.Exists(path)) File.Delete(path); }
    /// <summary>
    /// Deletes only names matching the outbox patterns, so other files in the directory stay.
    /// </summary>
    public void Clear() { EnsureDirectory(); foreach(string path in Directory.GetFiles(directory).Where(p => Owned(p) || Temporary(p))) File.Delete(path); }
    /// <summary>
    /// Protect and Unprotect must get this same entropy, or stored files cannot be decrypted.
    /// </summary>
    static readonly byte[] entropy=Encoding.UTF8.GetBytes("ZenbeTra.AnonymousDiagnosticOutbox.v1");
}
public sealed class UsageReportBatch { public readonly string Session,Auth; public readonly int Sequence; public readonly long Delta;
    public UsageReportBatch(string session,string auth,int sequence,long delta){Session=session;Auth=auth;Sequence=sequence;Delta=delta;} }
/// <summary>
/// Sends at most one batch at a time. The head of the queue is retried until a send succeeds, and
/// failures push the next attempt back.
/// </summary>
public sealed class UsageReportPump {
    readonly object gate=new object(); readonly Queue<UsageReportBatch> queue=new Queue<UsageReportBatch>(); readonly Func<DateTime> clock;
    DateTime next=DateTime.MinValue; bool busy; int failures;
    public UsageReportPump():this(() => DateTime.UtcNow) { }
    public UsageReportPump(Func<DateTime> now) { clock=now; }
    /// <summary>
    /// Capture runs under the lock, so capturing and queuing cannot interleave with Run choosing a
    /// batch.
    /// </summary>
    public void EnqueueCapture(Func<UsageReportBatch> capture) { lock(gate) { var batch=capture(); if(batch!=null) queue.Enqueue(batch); } }
    /// <summary>
    /// Returns false when a send is already running, a backoff is pending, nothing is queued or
    /// captured, or send throws. The send itself runs outside the lock.
    /// </summary>
    public bool Run(Func<UsageReportBatch> capture,Action<UsageReportBatch> send) {
        UsageReportBatch batch; lock(gate) {
            if(busy || clock()<next) return false;
            if(queue.Count==0) { var captured=capture(); if(captured!=null) queue.Enqueue(captured); }
            // Peek rather than Dequeue keeps the batch queued until its send succeeds.
            if(queue.Count==0) return false; batch=queue.Peek(); busy=true;
        }
        bool sent=false;
        try { send(batch); sent=true; return true; } catch { return false; }
        finally { lock(gate) { busy=false; if(sent) { if(queue.Count>0 && ReferenceEquals(queue.Peek(),batch)) queue.Dequeue(); failures=0; next=DateTime.MinValue; }
            else { failures=Math.Min(5,failures+1); next=clock().AddSeconds(Math.Min(300,30*(1<<(failures-1)))); } } }
    }
    public int Pending { get { lock(gate) { return queue.Count; } } }
}
/// <summary>
/// Adds a one-shot timer per request that aborts it at the deadline. It also records the HTTP
/// status and a server time estimate from each response.
/// </summary>
public sealed class TimedWebClient : WebClient {
    readonly int timeout; System.Threading.Timer deadline; int expired; long serverTimeMs; Stopwatch serverAge;
    public TimedWebClient(int timeoutMs){timeout=timeoutMs;}
    public bool DeadlineExpired{get{return Volatile.Read(ref expired)!=0;}}
    public int LastHttpStatus{get;private set;}
    /// <summary>
    /// Adds the time elapsed since the response to the server time captured then, and gives 0 when
    /// no server time is known.
    /// </summary>
    public long ServerNowMs{get{return serverTimeMs<=0||serverAge==null?0:serverTimeMs+serverAge.ElapsedMilliseconds;}}
    protected override WebRequest GetWebRequest(Uri address){
        var request=base.GetWebRequest(address);request.Timeout=timeout;
        if(request is HttpWebRequest http){http.ReadWriteTimeout=timeout;http.KeepAlive=false;http.Proxy=null;http.ServicePoint.ConnectionLimit=8;TrustedServerClock.Configure(http);}
        // The timer fires once after the timeout, sets the expired flag and aborts the request.
        deadline=new System.Threading.Timer(_=>{Interlocked.Exchange(ref expired,1);try{request.Abort();}catch{}},null,timeout,Timeout.Infinite);return request;
    }
    protected override WebResponse GetWebResponse(WebRequest request){
        // A WebException with RequestCanceled after the deadline fired is rethrown with Timeout
        // status, so callers see a timeout instead of a cancel.
        try {
            var response=base.GetWebResponse(request);
            var http=response as HttpWebResponse;LastHttpStatus=http==null?0:(int)http.StatusCode;
            // Cleared for each response so a time from an earlier request is never reused.
            serverTimeMs=0;serverAge=null;
            if(http!=null && TrustedServerClock.Applies(http.ResponseUri)) serverTimeMs=TrustedServerClock.NowMilliseconds();
            // Falls back to the Date header only over HTTPS, parsed in RFC 1123 form as UTC and
            // converted to Unix milliseconds.
            if(serverTimeMs==0 && http!=null && http.ResponseUri.Scheme==Uri.UriSchemeHttps && DateTimeOffset.TryParseExact(http.Headers[HttpResponseHeader.Date],"r",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeUniversal,out DateTimeOffset date))
                serverTimeMs=(long)(date.UtcDateTime-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalMilliseconds;
            if(serverTimeMs>0) serverAge=Stopwatch.StartNew();
            return response;
        } catch(WebException error){if(Interlocked.CompareExchange(ref expired,0,0)!=0 && error.Status==WebExceptionStatus.RequestCanceled) throw new WebException("Request deadline exceeded",error,WebExceptionStatus.Timeout,error.Response);throw;}
    }
    /// <summary>
    /// Exchange ensures the timer is disposed at most once.
    /// </summary>
    protected override void Dispose(bool disposing){if(disposing){var t=Interlocked.Exchange(ref deadline,null);if(t!=null)t.Dispose();}base.Dispose(disposing);}
}
public static class RegistrationInput {
    /// <summary>
    /// Returns an empty string when the input is valid. The username is trimmed and must have at
    /// least 2 characters and no control characters or angle brackets; the password is not trimmed
    /// and must be 8 to 128 characters, with null treated as empty.
    /// </summary>
    public static string Problem(string username,string password){
        string name=(username??"").Trim();
        if(name.Length<2)return "请填写至少 2 个字符的用户名。";
        if(Regex.IsMatch(name,"[\\x00-\\x1f<>]"))return "用户名包含不支持的字符，请修改。";
        if((password??"").Length<8||(password??"").Length>128)return "请填写 8 至 128 个字符的密码。";
        return "";
    }
}
public static class UpdateCheckFeedback {
    /// <summary>
    /// Checks run in priority order, so a connected state wins over every other flag and authBusy
    /// matters only when no connection flag is set. An empty string means the check may proceed.
    /// </summary>
    public static string Blocked(bool authBusy,bool connecting,bool connected,bool recovering,bool notDisconnected){
        if(connected)return "当前正在加速，请先断开加速后再检查更新。";
        if(connecting||recovering||notDisconnected)return "连接正在处理中，请稍后再检查更新。";
        if(authBusy)return "正在处理账号，请稍后再检查更新。";
        return "";
    }
}
public static class EntryPolicy {
    /// <summary>
    /// Moves the preferred entry to the front of whichever group holds it. An auth value starting
    /// with "bk90." returns only the backup group; otherwise a preferred backup2 gives main1,
    /// main2, backup2, backup1.
    /// </summary>
    public static string[] Ordered(string main1,string main2,string backup1,string backup2,string preferred,string auth){
        var main=new[]{main1,main2};var backup=new[]{backup1,backup2};
        Func<string[],IEnumerable<string>> prefer=group=>group.Contains(preferred)?new[]{preferred}.Concat(group.Where(x=>x!=preferred)):group;
        return(auth??"").StartsWith("bk90.",StringComparison.Ordinal)?prefer(backup).ToArray():prefer(main).Concat(prefer(backup)).ToArray();
    }
    /// <summary>
    /// Decides whether an error counts as the endpoint being unavailable. 401 and 403 count only
    /// when no JSON error was read, and status 0 counts only for the listed network failure kinds.
    /// </summary>
    public static bool Unavailable(Exception error){
        var snapshot=DiagnosticFault.Read(error);
        if(snapshot.Reason=="invalid_response"||snapshot.HttpStatus>=500||snapshot.HttpStatus==408)return true;
        if((snapshot.HttpStatus==401||snapshot.HttpStatus==403)&&!snapshot.JsonError)return true;
        return snapshot.HttpStatus==0&&(snapshot.Network=="timeout"||snapshot.Network=="dns_failure"||snapshot.Network=="connect_failure"||snapshot.Network=="connection_lost"||snapshot.Network=="tls_trust"||snapshot.Network=="tls_handshake");
    }
}
public static class CustomerFeedback {
    /// <summary>
    /// Blank text gets a generic message, and text that looks technical is replaced, with adapter
    /// or driver mentions getting a network-repair message. Any other text is returned unchanged.
    /// </summary>
    public static string Clean(string text){
        if(String.IsNullOrWhiteSpace(text))return "操作未完成，请稍后重试。";
        if(Regex.IsMatch(text,@"(?i)HTTP\s*\d{3}|诊断编号|故障码|错误码|阶段[：:]|原因[：:]|connection_lost|request_rejected|rate_limited|WebException|StackTrace|System\.[A-Za-z]|[a-f0-9]{32}|0x[a-f0-9]{4,}")){
            if(text.Contains("网卡") || text.Contains("驱动")) return "网络组件初始化失败，请在设置中恢复网络后重试。";
            return "操作暂未完成，请稍后重试；如持续出现，请联系管理员。";
        }
        return text;
    }
}
public sealed class ControlResponse { public int Status;public string Body;public long ServerNowMs; }
