/*
 * Keeps a signed list of control endpoints and public website URLs, starting from two built-in
 * entries, and ranks the endpoints for callers to try. Apply checks a signed envelope, validates
 * every field and swaps the new list in under one lock. The static constructor replays the cached
 * envelope at startup, and Refresh fetches new ones, which go through Apply with saving on. Failed
 * and Succeeded drive a 60-second cool-down that Ordered reads, and AddDirectRoutes copies
 * endpoint addresses into tun route exclusions. OfficialWebsite picks the first reachable site,
 * and GameAssetCatalog maps game titles to image file names.
 */
using System;using System.Collections.Generic;using System.Diagnostics;using System.Diagnostics.Tracing;using System.IO;using System.Linq;using System.Net;using System.Net.Sockets;using System.Runtime.InteropServices;using System.Text;using System.Threading;using System.Web.Script.Serialization;
public static class ControlDirectory{
 internal const string BuiltInPrimary="https://atlas-control-a.example:2083";
 internal const string BuiltInSecondary="https://atlas-control-b.example:2083";
 const string DirectoryPath="/api/client/control-entries";
 /// <summary>
 /// Guards entries, websites, fixedPrimary, healthAge, failed, revision, refreshAge and
 /// officialUrl; every public reader takes it.
 /// </summary>
 static readonly object gate=new object();
 static readonly JavaScriptSerializer json=new JavaScriptSerializer();
 static readonly string cache=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"AtlasIP","control-directory.json");
 static List<ControlEntry> entries=BuiltInEntries();
 static string[] websites={"https://ip.portal.example/"};
 /// <summary>
 /// Restarted on each accepted directory, so an entry's healthValidForMs counts from the moment its
 /// list was applied.
 /// </summary>
 static Stopwatch healthAge=Stopwatch.StartNew();
 static string fixedPrimary=BuiltInPrimary;
 /// <summary>
 /// Maps an endpoint URL to the time it last failed; Succeeded removes the entry, so only endpoints
 /// whose latest call failed can be cooling.
 /// </summary>
 static readonly Dictionary<string,Stopwatch> failed=new Dictionary<string,Stopwatch>();
 /// <summary>
 /// A revision of 0 means only built-ins are loaded; busy is the Interlocked flag that lets one
 /// Refresh run at a time.
 /// </summary>
 static long revision;static int busy;static Stopwatch refreshAge;static string officialUrl="https://ip.portal.example/";
 internal static event Action OfficialUrlChanged;
 /// <summary>
 /// Replays the cached envelope with serverNow 0, which skips the time-window check and leaves
 /// every health hint expired; any error keeps the built-ins.
 /// </summary>
 static ControlDirectory(){try{if(File.Exists(cache))Apply(File.ReadAllText(cache),0L,false);}catch{}}
 static List<ControlEntry> BuiltInEntries(){return new List<ControlEntry>{new ControlEntry{url=BuiltInPrimary,address="203.0.113.10",role="primary",priority=0},new ControlEntry{url=BuiltInSecondary,address="203.0.113.20",role="primary",priority=1}};}
 public static string[] Websites{get{lock(gate)return (string[])websites.Clone();}}
 /// <summary>
 /// A hint counts only while healthAge is under its window: healthy ranks 0, unknown 1, unreachable
 /// 2; once expired, every entry ranks 1.
 /// </summary>
 static int HealthRank(ControlEntry e){if(healthAge.ElapsedMilliseconds>=e.healthValidForMs)return 1;if(e.health=="healthy")return 0;return e.health=="unreachable"?2:1;}
 static bool Cooling(string url){Stopwatch t;return failed.TryGetValue(url,out t)&&t.ElapsedMilliseconds<60000;}
 public static void Failed(string url){lock(gate)failed[url]=Stopwatch.StartNew();}
 public static void Succeeded(string url){lock(gate)failed.Remove(url);}
 static Dictionary<string,object> Dict(object v){return (Dictionary<string,object>)v;}
 /// <summary>
 /// An auth value starting with "bk53." keeps only standby53 entries. Sort keys, in order: primary
 /// role, not cooling, the fixed primary, health rank, priority, then the caller's preferred URL,
 /// so preference only breaks ties.
 /// </summary>
 public static string[] Ordered(string preferred,string auth){lock(gate){bool standby=(auth??"").StartsWith("bk53.",StringComparison.Ordinal);return entries.Where(e=>!standby||e.role=="standby53").OrderBy(e=>e.role=="primary"?0:1).ThenBy(e=>Cooling(e.url)?1:0).ThenBy(e=>e.url==fixedPrimary?0:1).ThenBy(e=>HealthRank(e)).ThenBy(e=>e.priority).ThenBy(e=>e.url==preferred?0:1).Select(e=>e.url).Distinct().ToArray();}}
 /// <summary>
 /// For each tun inbound, keeps its existing route_exclude_address items and adds each control
 /// address as a /32 not already listed; other inbounds are left as they are.
 /// </summary>
 public static string AddDirectRoutes(string payload){var json=new JavaScriptSerializer();var root=Dict(json.DeserializeObject(payload));object inbounds;
 // A missing or non-array inbounds list throws instead of returning the payload unchanged.
 if(!root.TryGetValue("inbounds",out inbounds)||!(inbounds is object[]))throw new InvalidDataException("Control bypass requires explicit inbounds");
 foreach(var n in (object[])inbounds){var i=Dict(n);if(!i.ContainsKey("type")||Convert.ToString(i["type"])!="tun")continue;
 var routes=new List<object>();object old;
 if(i.TryGetValue("route_exclude_address",out old)){if(!(old is object[]))throw new InvalidDataException("Control bypass routes invalid");routes.AddRange((object[])old);}
 foreach(var ip in Addresses){var key=ip+"/32";if(!routes.Any(x=>Convert.ToString(x)==key))routes.Add(key);}
 i["route_exclude_address"]=routes.ToArray();}
 return json.Serialize(root);}
 public static bool IsStandby(string url){lock(gate)return entries.Any(e=>e.url==url&&e.role=="standby53");}
 public static int PrimaryCount{get{lock(gate)return entries.Count(e=>e.role=="primary");}}
 public static string[] Addresses{get{lock(gate)return entries.Select(e=>e.address).Distinct().ToArray();}}
 /// <summary>
 /// Gives the 1-based position in the current list, or 0 for an unknown URL.
 /// </summary>
 public static int Slot(string url){lock(gate){var i=entries.FindIndex(e=>e.url==url);return i<0?0:i+1;}}
 public static string Address(Uri uri){lock(gate){var e=entries.FirstOrDefault(x=>x.url==uri.GetLeftPart(UriPartial.Authority));return e==null?null:e.address;}}
 public static bool Apply(string envelope,long serverNow,bool save){var document=Dict(json.DeserializeObject(envelope));
 byte[] payload=Convert.FromBase64String((string)document["payload"]),sig=Convert.FromBase64String((string)document["signature"]);
 // Payloads over 32768 bytes are rejected before verification, and the signature must check
 // against the pinned key.
 if(payload.Length>32768||!DynamicPolicyModule.VerifySha256Signature(payload,sig,DynamicPolicyModule.PinnedPublicKey()))throw new InvalidDataException("Control directory signature invalid");
 // The strict UTF-8 decoder throws on invalid bytes, so a malformed payload fails here rather than
 // being parsed.
 var root=Dict(json.DeserializeObject(new UTF8Encoding(false,true).GetString(payload)));long r=Convert.ToInt64(root["revision"]),issued=Convert.ToInt64(root["issuedAt"]),expires=Convert.ToInt64(root["expiresAt"]);
 // The window may span at most 31 days. When serverNow is known it must lie from one minute before
 // issuedAt up to expiresAt; for a 31-day window, the maximum is 2,678,400,000 ms.
 if(Convert.ToInt32(root["schema"])!=1||r<=0||issued<=0||expires<=issued||expires-issued>31*24*60*60*1000L||(serverNow>0&&(serverNow<issued-60000||serverNow>=expires)))throw new InvalidDataException("Control directory validity invalid");
 var next=new List<ControlEntry>();
 // candidateEntries, when present, takes the place of entries.
 foreach(object o in (object[])root[root.ContainsKey("candidateEntries")?"candidateEntries":"entries"]){var e=Dict(o);var url=(string)e["url"];var addr=(string)e["address"];var role=(string)e["role"];IPAddress ip;Uri uri;
  // The URL must be a bare https origin: no user info, path, query or fragment, and no trailing
  // slash, so it equals the authority form used by Address. The address must be IPv4.
  if(!Uri.TryCreate(url,UriKind.Absolute,out uri)||uri.Scheme!="https"||uri.UserInfo!=""||uri.AbsolutePath!="/"||uri.Query!=""||uri.Fragment!=""||url.EndsWith("/")||!IPAddress.TryParse(addr,out ip)||ip.AddressFamily!=AddressFamily.InterNetwork||(role!="primary"&&role!="standby53"))throw new InvalidDataException("Control directory entry invalid");
  // Rejects, by leading bytes, addresses in 0, 10, 127, 224 and above, 169.254, 172.16 to 172.31
  // and 192.168.
  byte[] b=ip.GetAddressBytes();if(b[0]==0||b[0]==10||b[0]==127||b[0]>=224||(b[0]==169&&b[1]==254)||(b[0]==172&&b[1]>=16&&b[1]<=31)||(b[0]==192&&b[1]==168))throw new InvalidDataException("Private control address rejected");
  // Any health value other than healthy or unreachable, including a missing or non-string one,
  // becomes unknown.
  string health=e.ContainsKey("health")?e["health"] as string:"unknown";if(health!="healthy"&&health!="unreachable")health="unknown";
  long checkedAt=e.ContainsKey("healthCheckedAt")?Convert.ToInt64(e["healthCheckedAt"]):0,age=serverNow-checkedAt;
  // A hint lasts 8,100,000 ms (135 minutes) from its check time. For example, age 600,000 gives
  // 7,500,000; age -30,000 gives 8,130,000, capped at 8,100,000; an unknown time gives 0.
  long valid=serverNow>0&&checkedAt>0&&age>=-60000&&age<8100000L?Math.Min(8100000L,8100000L-age):0;
  // A missing priority defaults to the entry's position; explicit values must be between 0 and
  // 100.
  int p=e.ContainsKey("priority")?Convert.ToInt32(e["priority"]):next.Count;if(p<0||p>100)throw new InvalidDataException("Control priority invalid");
  next.Add(new ControlEntry{url=url,address=addr,role=role,health=health,priority=p,healthValidForMs=valid});}
 // The list needs 2 to 32 entries with unique URLs and at least one primary.
 if(next.Count<2||next.Count>32||next.Select(e=>e.url).Distinct().Count()!=next.Count||!next.Any(e=>e.role=="primary"))throw new InvalidDataException("Control directory roles invalid");
 // A null or empty fixedPrimary is allowed and clears the pin; any other value must name a primary
 // entry.
 string nextFixed=root.ContainsKey("fixedPrimary")?root["fixedPrimary"] as string:null;if(!string.IsNullOrEmpty(nextFixed)&&!next.Any(e=>e.url==nextFixed&&e.role=="primary"))throw new InvalidDataException("Fixed primary invalid");
 string[] nextSites=null;
 // A website must be https, at most 2048 characters, with no user info, query or fragment. Its
 // host must be a dotted name: not loopback, not an IP literal, and not ending in .local or
 // .internal. It is stored in AbsoluteUri form.
 if(root.ContainsKey("websites")){var raw=(object[])root["websites"];var parsed=new List<string>();foreach(object o in raw){string s=o as string;Uri u;IPAddress ip;if(string.IsNullOrWhiteSpace(s)||s.Length>2048||!Uri.TryCreate(s,UriKind.Absolute,out u)||u.Scheme!="https"||u.UserInfo!=""||u.Query!=""||u.Fragment!=""||u.IsLoopback||u.Host.IndexOf('.')<0||u.Host.EndsWith(".local",StringComparison.OrdinalIgnoreCase)||u.Host.EndsWith(".internal",StringComparison.OrdinalIgnoreCase)||IPAddress.TryParse(u.Host,out ip))throw new InvalidDataException("Public website invalid");parsed.Add(u.AbsoluteUri);}
  // One to four sites, with no case-insensitive duplicates.
  if(parsed.Count<1||parsed.Count>4||parsed.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=parsed.Count)throw new InvalidDataException("Public websites invalid");
  nextSites=parsed.ToArray();}
 // An older revision throws. The same nonzero revision passes but changes nothing and returns
 // false; over built-ins, any revision is selected.
 Action notify=null;bool selected;lock(gate){if(r<revision)throw new InvalidDataException("Old control directory rejected");selected=(r!=revision||revision==0);
  // The raw envelope is cached, so the constructor can check its signature again at the next
  // start.
  if(selected){if(save){Directory.CreateDirectory(Path.GetDirectoryName(cache));Reliability.AtomicWrite(cache,Encoding.UTF8.GetBytes(envelope));}
   entries=next;fixedPrimary=nextFixed;healthAge=Stopwatch.StartNew();if(nextSites!=null)websites=nextSites;revision=r;}
  // The first website becomes the official URL only on saving calls, and the event runs after the
  // lock is released.
  if(save&&nextSites!=null&&nextSites[0]!=officialUrl){officialUrl=nextSites[0];notify=OfficialUrlChanged;}}
 if(notify!=null)notify();return selected;}
 public static bool HasDirectory{get{lock(gate)return revision>0;}}
 /// <summary>
 /// Tries the two built-ins within 5000 ms in total, each for at most 2500 ms. If the first takes
 /// 4000 ms, the second gets 1000 ms. A non-200 status, a missing server time or any exception
 /// moves on.
 /// </summary>
 internal static bool BootstrapDirectory(Func<Uri,int,ControlResponse> fetch,bool save){var sw=Stopwatch.StartNew();foreach(string site in new[]{BuiltInPrimary,BuiltInSecondary}){int remaining=5000-(int)sw.ElapsedMilliseconds;if(remaining<=0)break;try{var response=fetch(new Uri(site+DirectoryPath),Math.Min(2500,remaining));if(response.Status!=200||response.ServerNowMs<=0)continue;Apply(response.Body,response.ServerNowMs,save);return true;}catch{continue;}}return false;}
 /// <summary>
 /// Later callers return while one runs. Attempts are spaced 60 s apart once a directory is held,
 /// and 10 s apart before then. A bootstrap-only call does nothing once a directory exists.
 /// </summary>
 public static void Refresh(bool bootstrapOnly=false){if(Interlocked.CompareExchange(ref busy,1,0)!=0)return;try{lock(gate){if(bootstrapOnly&&revision>0)return;if(refreshAge!=null&&refreshAge.ElapsedMilliseconds<(revision>0?60000:10000))return;refreshAge=Stopwatch.StartNew();}
  if(bootstrapOnly){BootstrapDirectory(delegate(Uri uri,int timeout){return ControlAddressFallback.Send(uri,null,"",RuntimeBuild.Version,timeout);},true);return;}string[] sources=Ordered("","");
 // The mirror comes first, then the ranked endpoints; the first response that Apply accepts ends
 // the loop, and its exceptions move to the next site.
 foreach(string site in new[]{"https://ip.mirror.example"}.Concat(sources).Distinct()){
 try{ControlResponse response;
  try{using(var client=new TimedWebClient(3000)){client.Headers[HttpRequestHeader.UserAgent]="AtlasIP-Windows/"+RuntimeBuild.Version;client.Headers["X-Atlas-Continuity"]="v1";
   response=new ControlResponse{Status=200,Body=client.DownloadString(site+DirectoryPath),ServerNowMs=client.ServerNowMs};}}
  catch(WebException error){response=ControlAddressFallback.Recover(error,new Uri(site+DirectoryPath),null,"",RuntimeBuild.Version,3000);}
  // Without a server time, the validity window and health hints cannot be checked, so such
  // responses are skipped.
  if(response.Status!=200||response.ServerNowMs<=0)continue;Apply(response.Body,response.ServerNowMs,true);return;}
  catch{}}}finally{Interlocked.Exchange(ref busy,0);}}
 internal static string OfficialUrl{get{lock(gate)return officialUrl;}}
 internal static void RefreshOfficialWebsite(){Refresh(false);}}
public static class OfficialWebsite{
 /// <summary>
 /// A site whose check throws counts as unreachable. If none answers, the first site is returned,
 /// so the result is only null when the array holds null.
 /// </summary>
 public static string Select(string[] sites,Func<string,bool> reachable){if(sites==null||sites.Length==0)throw new InvalidOperationException("Official website unavailable");
  foreach(string site in sites){try{if(reachable(site))return site;}catch{}}return sites[0];}
 /// <summary>
 /// With redirects off, a 3xx reply comes back as a response and gives false. Error statuses throw
 /// after their response is closed, and Select treats that as unreachable.
 /// </summary>
 public static bool Reachable(string site){var r=(HttpWebRequest)WebRequest.Create(site);r.Method="HEAD";r.Timeout=2500;r.ReadWriteTimeout=2500;r.AllowAutoRedirect=false;
  r.UserAgent="AtlasIP-Windows/"+RuntimeBuild.Version;
  try{using(var response=(HttpWebResponse)r.GetResponse()){int code=(int)response.StatusCode;return code>=200&&code<300;}}
  catch(WebException e){if(e.Response!=null)e.Response.Close();throw;}}}
public static class GameAssetCatalog{
 /// <summary>
 /// Null becomes an empty string, and the title is trimmed and lower-cased. Checks run in order,
 /// and the first keyword match wins. Short aliases such as cod, lol and cs2 must match the whole
 /// title, so a title of " CS2 " gives the cs2 image. No match gives the logo.
 /// </summary>
 public static string Resolve(string title){string value=(title??"").Trim().ToLowerInvariant();
  if(value.Contains("使命召唤")||value.Contains("决胜时刻")||value.Contains("call of duty")||value=="cod")return "game-call-of-duty.jpg";
  if(value.Contains("英雄联盟")||value.Contains("league of legends")||value=="lol")return "game-league-of-legends.jpg";
  if(value.Contains("原神")||value.Contains("genshin"))return "game-genshin.jpg";
  if(value.Contains("堡垒之夜")||value.Contains("fortnite"))return "game-fortnite.jpg";
  if(value.Contains("实况足球")||value.Contains("efootball"))return "game-efootball.jpg";
  if(value.Contains("三角洲")||value.Contains("delta force"))return "game-delta-force.jpg";
  if(value.Contains("counter-strike")||value=="cs2"||value=="csgo"||value.Contains("反恐精英"))return "game-cs2.jpg";
  if(value.Contains("梦幻西游"))return "game-menghuan.png";
  if(value.Contains("大话西游"))return "game-dahua.png";
  if(value.Contains("西游记外传"))return "game-xiyou.jpg";
  if(value.Contains("暗区")||value.Contains("arena breakout"))return "game-arena.png";
  if(value.Contains("绝地求生")||value.Contains("pubg"))return "game-pubg.png";
  if(value.Contains("无畏契约")||value.Contains("valorant"))return "game-valorant.jpg";
  if(value=="steam")return "game-steam.png";
  return "dralanix-logo.png";}}
