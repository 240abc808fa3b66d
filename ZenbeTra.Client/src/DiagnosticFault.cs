/*
 * Turns exceptions from the control-server HTTP client and from local startup code into
 * DiagnosticSnapshot records, then derives reason codes, telemetry labels and Chinese user
 * messages from them. Read is the hub. It looks an exception up in a weak cache keyed by exception
 * identity. On a miss it builds a snapshot from the nearest WebException in the inner chain, or
 * else from the innermost exception, and stores it so later calls get the same object.
 * ControlHttpError seeds that cache for synthetic HTTP errors. Attach, BindIdentity,
 * InvalidResponse and TakeCapture change the shared snapshot under one lock, and Friendly,
 * Message, InvalidSession and AuthStatus read it back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

public static class DiagnosticFault {
    /// <summary>
    /// Keys are held weakly by identity, so an entry stays while its exception is reachable and
    /// goes with it, and a wrapper and its inner exception can map to the same snapshot instance.
    /// </summary>
    static readonly ConditionalWeakTable<Exception, DiagnosticSnapshot> cache =
        new ConditionalWeakTable<Exception, DiagnosticSnapshot>();
    /// <summary>
    /// Guards both the cache and every change to a cached snapshot; Read takes it again when it
    /// recurses, which Monitor locks allow on the same thread.
    /// </summary>
    static readonly object gate = new object();

    /// <summary>
    /// Creates a protocol-error WebException with no live Response and registers its snapshot up
    /// front, so Read returns this parsed status and message instead of calling FromWeb, which
    /// would find no body.
    /// </summary>
    public static WebException ControlHttpError(int status, string body) {
        var error = new WebException("Control HTTP response", WebExceptionStatus.ProtocolError);
        var snapshot = new DiagnosticSnapshot { HttpStatus = status, Network = "http_response", Reason = "request_rejected" };
        try {
            // Bodies up to 1 MiB are parsed; a non-JSON or non-object body leaves JsonError false
            // and LocalMessage at its default, and the empty catch keeps a parse failure from
            // replacing the HTTP error.
            var parsed = new JavaScriptSerializer { MaxJsonLength = 1048576 }
                .DeserializeObject(body) as Dictionary<string, object>;
            object message;
            if (parsed != null && parsed.TryGetValue("error", out message) && message is string) {
                snapshot.JsonError = true;
                // Only a string "error" field counts as a server message, and it is cut to 512
                // characters.
                snapshot.LocalMessage = ((string)message).Substring(0, Math.Min(512, ((string)message).Length));
            }
        } catch { }
        // Recomputed from the message and status, so the request_rejected set above is only a
        // starting value; e.g. status 503 with no message gives server_error.
        snapshot.Reason = Reason(snapshot.LocalMessage, status);
        lock (gate) cache.Add(error, snapshot);
        return error;
    }

    /// <summary>
    /// Returns the single cached snapshot for an exception and creates it on first use; null gets a
    /// fresh empty snapshot that is not cached.
    /// </summary>
    public static DiagnosticSnapshot Read(Exception error) {
        if (error == null) return new DiagnosticSnapshot();
        lock (gate) {
            DiagnosticSnapshot existing;
            if (cache.TryGetValue(error, out existing)) return existing;
            var cursor = error;
            // Walks at most eight levels, the exception plus seven inner ones; the first level
            // that is cached or is a WebException wins, and its snapshot is also filed under the
            // outer exception so later reads of either return the same object.
            for (var depth = 0; depth < 8 && cursor != null; depth++, cursor = cursor.InnerException) {
                if (cache.TryGetValue(cursor, out existing)) {
                    cache.Add(error, existing);
                    return existing;
                }
                var web = cursor as WebException;
                if (web != null) {
                    existing = FromWeb(web);
                    cache.Add(cursor, existing);
                    if (!ReferenceEquals(cursor, error)) cache.Add(error, existing);
                    return existing;
                }
            }
            // Reached only when none of those levels matched; the recursion then continues down
            // the chain past eight levels, re-entering the lock.
            if (error.InnerException != null) {
                existing = Read(error.InnerException);
                cache.Add(error, existing);
                return existing;
            }
            // A chain without a WebException ends here at its innermost exception: the message is
            // classified by text alone, then Describe adds type details and, if the reason is
            // still unknown, a type-based reason.
            existing = new DiagnosticSnapshot { LocalMessage = error.Message ?? "" };
            existing.Reason = Reason(existing.LocalMessage, 0);
            Describe(error, existing);
            cache.Add(error, existing);
            return existing;
        }
    }


    /// <summary>
    /// Records the innermost exception's type, HResult and first stack frame that has a declaring
    /// type, looking at most seven levels down and sanitizing the symbols. The type-based reason
    /// applies only while Reason is still unknown, so a text match is kept; the first matching
    /// branch wins and anything unmatched becomes unexpected_exception.
    /// </summary>
    public static void Describe(Exception error, DiagnosticSnapshot d) {
        var cur = error;
        for (int i = 0; i < 7 && cur.InnerException != null; i++) cur = cur.InnerException;
        d.ExceptionType = SafeSymbol(cur.GetType().FullName, 160);
        d.ExceptionHResult = cur.HResult;
        try {
            // Frames come from the exception's captured trace without file info; a failure while
            // reading them is swallowed and leaves ThrowSite unset.
            var frames = new StackTrace(cur, false).GetFrames();
            if (frames != null) foreach (var f in frames) { var m = f.GetMethod(); if (m != null && m.DeclaringType != null) { d.ThrowSite = SafeSymbol(m.DeclaringType.FullName + "." + m.Name, 192); break; } }
        } catch { }
        if (d.Reason != "unknown") return;
        if (cur is System.Collections.Generic.KeyNotFoundException) d.Reason = "configuration_field_missing";
        else if (cur is InvalidCastException || cur is FormatException || cur is OverflowException) d.Reason = "configuration_type_invalid";
        else if (cur is UnauthorizedAccessException || cur is System.Security.SecurityException) d.Reason = "local_access_denied";
        else if (cur is System.Security.Cryptography.CryptographicException) d.Reason = "crypto_failure";
        else if (cur is IOException) d.Reason = "local_io_failure";
        else if (cur is ArgumentException) d.Reason = "configuration_parse_failed";
        else if (cur is TimeoutException) d.Reason = "startup_busy";
        else d.Reason = "unexpected_exception";
    }
    /// <summary>
    /// Keeps letters, digits and _ . + ` &lt; &gt;, replaces every other character with an
    /// underscore, then truncates to max; e.g. "List`1[Int32]" becomes "List`1_Int32_", and null or
    /// empty gives empty.
    /// </summary>
    public static string SafeSymbol(string value, int max) {
        if (string.IsNullOrEmpty(value)) return "";
        string clean = System.Text.RegularExpressions.Regex.Replace(value, "[^A-Za-z0-9_.+`<>]", "_");
        return clean.Substring(0, Math.Min(max, clean.Length));
    }

    /// <summary>
    /// Builds a snapshot from a real WebException: the network code comes from its status, the HTTP
    /// status from an HTTP response, and a server message from a JSON body.
    /// </summary>
    static DiagnosticSnapshot FromWeb(WebException web) {
        var snapshot = new DiagnosticSnapshot {
            LocalMessage = web.Message ?? "", Network = NetworkCode(web.Status)
        };
        var http = web.Response as HttpWebResponse;
        if (http != null) snapshot.HttpStatus = (int)http.StatusCode;
        if (web.Response != null) {
            try {
                using (Stream stream = web.Response.GetResponseStream())
                using (var reader = new StreamReader(stream)) {
                    // Reads at most 4096 characters, looping because Read may return fewer than
                    // asked; a longer body is cut off, usually fails to parse, and leaves the
                    // exception message in place.
                    var buffer = new char[4096];
                    int count = 0, n;
                    while (count < buffer.Length && (n = reader.Read(buffer, count, buffer.Length - count)) > 0) count += n;
                    var parsed = new JavaScriptSerializer { MaxJsonLength = 4096 }
                        .DeserializeObject(new string(buffer, 0, count)) as Dictionary<string, object>;
                    object message;
                    if (parsed != null && parsed.TryGetValue("error", out message) && message is string) {
                        snapshot.JsonError = true;
                        snapshot.LocalMessage = ((string)message).Substring(0, Math.Min(512, ((string)message).Length));
                    }
                }
            } catch { }
        }
        snapshot.Reason = Reason(snapshot.LocalMessage, snapshot.HttpStatus);
        // Without an HTTP status, the network code replaces the text-based reason; e.g. a Timeout
        // with no response gets Reason timeout, which DiagnosticWire also accepts as a reason
        // value.
        if (snapshot.HttpStatus == 0) snapshot.Reason = snapshot.Network;
        return snapshot;
    }

    /// <summary>
    /// Overwrites the shared snapshot so the failure reports as a malformed server response, and
    /// returns the same exception for rethrowing; every exception sharing that snapshot sees the
    /// change.
    /// </summary>
    public static Exception InvalidResponse(Exception error) {
        var original = Read(error);
        lock (gate) {
            original.Reason = "invalid_response";
            original.Network = "http_response";
            original.LocalMessage = "后台响应格式异常，可能返回了网关页面或不完整数据。";
        }
        return error;
    }

    /// <summary>
    /// True only for a JSON error whose status and exact message pair up, either 401 with the
    /// session-expired text or 403 with the device-revoked text; other 401 or 403 answers do not
    /// count as a lost session.
    /// </summary>
    public static bool InvalidSession(Exception error) {
        var diagnostic = Read(error);
        return diagnostic.JsonError && (
            (diagnostic.HttpStatus == 401 && diagnostic.LocalMessage == "登录已失效，请重新登录") ||
            (diagnostic.HttpStatus == 403 && diagnostic.LocalMessage == "设备授权已失效，请重新登录"));
    }

    /// <summary>
    /// Broader than InvalidSession: any 401 or 403, whatever the body held.
    /// </summary>
    public static bool AuthStatus(Exception error) {
        var diagnostic = Read(error);
        return diagnostic.HttpStatus == 401 || diagnostic.HttpStatus == 403;
    }

    /// <summary>
    /// Maps WebExceptionStatus to the network labels used in snapshots and telemetry; any unlisted
    /// status gives unknown.
    /// </summary>
    public static string NetworkCode(WebExceptionStatus status) {
        switch (status) {
            case WebExceptionStatus.Timeout: return "timeout";
            case WebExceptionStatus.NameResolutionFailure:
            case WebExceptionStatus.ProxyNameResolutionFailure: return "dns_failure";
            case WebExceptionStatus.TrustFailure: return "tls_trust";
            case WebExceptionStatus.SecureChannelFailure: return "tls_handshake";
            case WebExceptionStatus.ConnectFailure: return "connect_failure";
            case WebExceptionStatus.ReceiveFailure:
            case WebExceptionStatus.SendFailure:
            case WebExceptionStatus.ConnectionClosed:
            case WebExceptionStatus.KeepAliveFailure: return "connection_lost";
            case WebExceptionStatus.RequestCanceled: return "canceled";
            case WebExceptionStatus.ProtocolError: return "http_response";
            default: return "unknown";
        }
    }

    // Text and status only.
    public static string Reason(string text, int status) {
        // Checks run in a fixed order and the first hit wins: message fragments first, then
        // status, then two local-failure patterns that only apply below 400. For example, 401 with
        // the session text gives session_expired, 401 without it gives auth_rejected, and 404
        // gives request_rejected.
        text = text ?? "";
        if (text.Contains("qrencode") || text.Contains("atlas-mobile-sync") ||
            text.Contains("atlas-mobile-apply") || text.Contains("手机授权暂未同步"))
            return "server_error";
        if (text.Contains("登录已失效")) return "session_expired";
        if (text.Contains("设备授权已失效")) return "device_revoked";
        if (text.Contains("密码") && (text.Contains("错误") || text.Contains("不正确"))) return "invalid_credentials";
        if (text.Contains("已到期")) return "line_expired";
        if (text.Contains("流量已用完") || text.Contains("套餐流量")) return "quota_exhausted";
        if (text.Contains("未授权") || text.Contains("未分配") || text.Contains("尚未购买")) return "line_not_assigned";
        if (text.Contains("参数尚未配置")) return "configuration_missing";
        if (text.Contains("签名") && (text.Contains("无效") || text.Contains("有效期"))) return "policy_invalid";
        if (text.Contains("尚未生成签名")) return "policy_missing";
        if (text.Contains("设备数量") || text.Contains("端口不足")) return "device_limit";
        if (text.Contains("备用后台只读")) return "standby_read_only";
        if (status == 426) return "version_required";
        if (status == 429) return "rate_limited";
        if (status >= 500) return "server_error";
        if (status == 401 || status == 403) return "auth_rejected";
        if (status >= 400) return "request_rejected";
        if (text.Contains("网卡") && text.Contains("超时")) return "adapter_timeout";
        if (text.Contains("组件") && text.Contains("退出")) return "core_exit";
        return "unknown";
    }

    /// <summary>
    /// Groups a request path under a coarse operation label; prefix groups are tested before exact
    /// paths, and a null or unlisted path gives other.
    /// </summary>
    public static string Operation(string path) {
        if ((path ?? "").StartsWith("/download/", StringComparison.Ordinal)) return "update_download";
        if ((path ?? " ").StartsWith("/api/client/devices/", StringComparison.Ordinal)) return "device";
        if ((path ?? " ").StartsWith("/api/client/mobile", StringComparison.Ordinal)) return "mobile";
        switch (path) {
            case "/api/client/login": return "login";
            case "/api/client/register": return "register";
            case "/api/client/connect-config":
            case "/api/client/connect-config-quic": return "connect_config";
            case "/api/client/usage": return "usage";
            case "/api/client/account": return "account";
            case "/api/client/update": return "update_manifest";
            default: return "other";
        }
    }

    /// <summary>
    /// Numbers a control URL from 1 to 4 for telemetry; a positive result from
    /// ControlDirectory.Slot takes precedence, otherwise a fixed table of known URLs is used, and
    /// anything else gives 0.
    /// </summary>
    public static int Slot(string url) {
    int canonical = ControlDirectory.Slot(url);
    if (canonical > 0) return canonical;
        switch (url) {
            case "https://control.203-0-113-9.example:2053": return 1;
            case "https://control.203-0-113-5.example:2053": case "https://control.203-0-113-5.example:2083": return 2;
            case "https://admin.ip.example": return 3;
            case "https://admin.ip2.example": case "https://control.203-0-113-7.example:2053": return 4;
            default: return 0;
        }
    }
    /// <summary>
    /// Reduces a path to one of a fixed set of API names by dropping the query string and turning
    /// device ids into :id; e.g. "/api/client/devices/42/rename?x=1" gives
    /// "/api/client/devices/:id/rename". Device paths with other endings and any unlisted path give
    /// other.
    /// </summary>
    public static string ApiName(string value) {
        string clean = (value ?? "").Split('?')[0];
        if (clean.StartsWith("/api/client/devices/", StringComparison.Ordinal)) {
            if (clean.EndsWith("/unbind", StringComparison.Ordinal)) return "/api/client/devices/:id/unbind";
            if (clean.EndsWith("/rename", StringComparison.Ordinal)) return "/api/client/devices/:id/rename";
        }
        if (clean == "/api/client/mobile-devices/revoke-all") return clean;
        if (clean.StartsWith("/api/client/mobile-devices/", StringComparison.Ordinal) && clean.EndsWith("/status", StringComparison.Ordinal))
            return "/api/client/mobile-devices/:id/status";
        switch (clean) {
            case "/api/client/login": case "/api/client/register": case "/api/client/connect-config": case "/api/client/connect-config-quic":
            case "/api/client/account": case "/api/client/update": case "/api/client/usage": case "/api/client/mobile-devices/revoke-all": case "/api/client/mobile-qr": return clean;
            default: return "other";
        }
    }
    /// <summary>
    /// Stamps request context onto the shared snapshot; endpoint is limited to primary, backup or
    /// unknown, and RequestId is only generated when empty, so repeated attaches keep the first id.
    /// </summary>
    public static DiagnosticSnapshot Attach(Exception error, string endpoint, string path, string flow, int slot = 0) {
        var info = Read(error);
        lock (gate) {
            info.Endpoint = endpoint == "primary" || endpoint == "backup" ? endpoint : "unknown";
            info.Operation = Operation(path);
            info.FlowId = flow ?? "";
            info.Api = ApiName(path);
            info.EndpointSlot = slot;
            if (info.RequestId.Length == 0) info.RequestId = Guid.NewGuid().ToString("N");
        }
        return info;
    }
    /// <summary>
    /// Stores the session and login values exactly as passed, with null turned into empty;
    /// IdentityBound records that they were set.
    /// </summary>
    public static void BindIdentity(Exception error, string session, string login) {
        var info = Read(error);
        lock (gate) { info.IdentityBound = true; info.SessionHash = session ?? ""; info.LoginHash = login ?? ""; }
    }
    /// <summary>
    /// One-shot flag under the lock: the first call for a snapshot returns true and later calls
    /// return false, including calls through other exceptions that share the snapshot.
    /// </summary>
    public static bool TakeCapture(Exception error) {
        var info = Read(error);
        lock (gate) {
            if (info.Captured) return false;
            info.Captured = true;
            return true;
        }
    }
    public static int NodeSlot(string id) {
        string[] nodes = {
            "ip-203-0-113-1", "ip-203-0-113-2", "ip-203-0-113-3", "ip-203-0-113-4",
            "ip-203-0-113-5", "ip-203-0-113-6", "ip-203-0-113-7", "ip-203-0-113-8",
            "ip-203-0-113-9", "ip-203-0-113-10", "ip-203-0-113-11"
        };
        // Position in the list plus one, so known ids give 1 to 11 and unknown or null ids give 0.
        return Array.IndexOf(nodes, id) + 1;
    }
    public static string Message(Exception error) { return Read(error).LocalMessage; }
    /// <summary>
    /// Picks one user message by priority: mobile-specific server texts first, then reason codes,
    /// then HTTP status, then network code, and finally a generic fallback. Login gets its own
    /// wording for server errors, timeouts and dropped connections.
    /// </summary>
    public static string Friendly(Exception error) {
        var info = Read(error);
        if (info.Operation == "mobile") {
            var message = info.LocalMessage ?? "";
            if (message.Contains("手机授权暂未同步") || message.Contains("atlas-mobile-sync") || message.Contains("atlas-mobile-apply")) return "手机授权同步未完成，暂时无法生成二维码，请联系管理员处理。";
            if (message.Contains("qrencode")) return "二维码生成服务暂不可用，请联系管理员处理。";
            if (message.Contains("暂未开通手游")) return "账号尚未开通手机加速，请联系管理员。";
            if (message.Contains("手游加速权限")) return "账号尚未获得这条线路的手机加速权限，请联系管理员。";
            if (message.Contains("手游直连入口尚未开放")) return "这条线路暂未开放手机加速，请选择其他线路或联系管理员。";
            if (message.Contains("未授权给当前账号")) return "这条线路尚未授权给你的账号，请联系管理员。";
            if (info.HttpStatus == 400) return "手机配置生成失败，请稍后重试；如仍失败，请联系管理员。";
        }
        if (info.Reason == "local_access_denied") return "客户端无法访问所需组件，请以管理员身份打开后重试。";
        if (info.Reason == "local_io_failure") return "客户端配置文件读写失败，请运行完整安装包覆盖修复。";
        if (info.Reason == "configuration_field_missing" || info.Reason == "configuration_type_invalid" || info.Reason == "configuration_parse_failed") return "线路配置与客户端不兼容，详细原因已上报，请联系管理员。";
        if (info.Reason == "crypto_failure") return "客户端安全校验失败，详细原因已上报，请联系管理员。";
        if (info.Reason == "startup_busy") return "连接组件仍在处理，请稍后重试。";
        if (info.Reason == "invalid_credentials") return "用户名或密码不正确，请检查后重试。";
        if (info.Reason == "session_expired") return "登录已失效，请重新登录。";
        if (info.Reason == "device_revoked") return "设备授权已失效，请联系管理员。";
        if (info.Reason == "line_expired") return "线路已到期，请联系管理员续期。";
        if (info.Reason == "quota_exhausted") return "可用流量已用完，请联系管理员。";
        if (info.Reason == "line_not_assigned") return "账号尚未分配线路，请联系管理员。";
        if (info.Reason == "device_limit") {
            // Display only the server's own count pair. Never infer units.
            var match = Regex.Match(info.LocalMessage ?? "", "当前已使用\\s+(\\d{1,4})\\s*/\\s*(\\d{1,4})");
            // The count pair is shown only when it came from a server JSON message; e.g. text
            // containing "当前已使用 3 / 3" shows (3/3), and otherwise a generic limit message is used.
            if (info.JsonError && match.Success) return "电脑名额已用满（" + match.Groups[1].Value + "/" + match.Groups[2].Value + "）。请联系管理员释放旧电脑名额或增加额度。";
            return "设备名额已用满，请联系管理员释放旧设备名额或增加额度。";
        }
        if (info.Reason == "policy_invalid" || info.Reason == "policy_missing" || info.Reason == "configuration_missing") return "线路配置暂不可用，请联系管理员处理。";
        if (info.Reason == "invalid_response") return "服务响应异常，请稍后重试。";
        if (info.HttpStatus == 429) return "操作过于频繁，请稍后再试。";
        if (info.HttpStatus == 409) return "该信息已被使用，请检查后重试。";
        // Three known validation messages are matched exactly; any other JSON 400 answer gets a
        // generic input message.
        if (info.HttpStatus == 400 && info.JsonError) {
            if (info.LocalMessage == "用户名至少需要2个字符") return "请填写至少 2 个字符的用户名。";
            if (info.LocalMessage == "用户名包含无效字符") return "用户名包含不支持的字符，请修改。";
            if (info.LocalMessage == "密码需要8至128个字符") return "请填写 8 至 128 个字符的密码。";
            return "提交的信息有误，请检查后重试。";
        }
        if (info.HttpStatus >= 500) return info.Operation == "login" ? "登录服务暂时异常，请稍后重试。" : "服务暂时异常，请稍后重试。";
        if (info.HttpStatus == 401 || info.HttpStatus == 403) return "暂时无法完成验证，请稍后重试或联系管理员。";
        if (info.Network == "tls_trust") return "服务器证书验证失败，请联系管理员。";
        if (info.Network == "timeout") return info.Operation == "login" ? "连接登录服务超时，请稍后重试。" : "网络连接超时，请稍后重试。";
        if (info.Network == "connection_lost") return info.Operation == "login" ? "与登录服务的连接已中断，请稍后重试。" : "服务连接已中断，请稍后重试。";
        if (info.Network == "dns_failure") return "服务地址暂时无法解析，请检查网络后重试。";
        if (info.Network == "tls_handshake") return "无法建立安全连接，请检查系统时间和网络后重试。";
        if (info.Network == "connect_failure") return "暂时连接不上服务，请稍后重试。";
        if (info.Network == "canceled") return "操作已取消，请重试。";
        return "操作未完成，请稍后重试；如仍无法使用，请联系管理员。";
    }
}
