/*
 * Checks how failures become reason codes, user messages and queued diagnostic reports.
 * DiagnosticFault maps server text and HTTP status to reasons and builds control HTTP errors,
 * which Read and InvalidSession then inspect. Attach adds the endpoint and API path that Friendly
 * uses to choose its message. DiagnosticOutbox stores encrypted report items in a per-test
 * temporary folder under an injectable clock. ErrorReporting classifies text by stage and decides
 * whether a server reply confirms a report.
 */
using System; using System.Collections.Generic; using System.IO; using System.Net; using System.Text; using Xunit;

public class DiagnosticFaultTests {
    /// <summary>
    /// Text is checked before status. Text mentioning qrencode gives server_error even with 401 and
    /// the session-expired wording that alone gives session_expired. Empty text falls back to
    /// status: 426 gives version_required and 502 gives server_error. Unmatched text with 200 gives
    /// unknown.
    /// </summary>
    [Theory]
    [InlineData("qrencode 失败，登录已失效", 401, "server_error")]
    [InlineData("登录已失效，请重新登录", 401, "session_expired")]
    [InlineData("密码不正确", 0, "invalid_credentials")]
    [InlineData("套餐流量已用完", 500, "quota_exhausted")]
    [InlineData("", 426, "version_required")]
    [InlineData("", 429, "rate_limited")]
    [InlineData("", 502, "server_error")]
    [InlineData("", 403, "auth_rejected")]
    [InlineData("", 404, "request_rejected")]
    [InlineData("网卡启动超时", 0, "adapter_timeout")]
    [InlineData("other", 200, "unknown")]
    public void ReasonMapsServerTextBeforeStatus(string text, int status, string reason) { Assert.Equal(reason, DiagnosticFault.Reason(text, status)); }

    /// <summary>
    /// InvalidSession is true only for 401 with the session message or 403 with the device message.
    /// A 403 carrying the session message still reads as session_expired but is not invalid, and an
    /// HTML body gives auth_rejected. The result holds through an outer exception too.
    /// </summary>
    [Theory]
    [InlineData(401, "{\"error\":\"登录已失效，请重新登录\"}", true, "session_expired")]
    [InlineData(403, "{\"error\":\"设备授权已失效，请重新登录\"}", true, "device_revoked")]
    [InlineData(403, "{\"error\":\"登录已失效，请重新登录\"}", false, "session_expired")]
    [InlineData(401, "<html>401 Unauthorized</html>", false, "auth_rejected")]
    public void InvalidSessionNeedsStatusAndExactServerJson(int status, string body, bool invalid, string reason) {
        var error = DiagnosticFault.ControlHttpError(status, body);
        Assert.Equal(reason, DiagnosticFault.Read(error).Reason);
        Assert.Equal(status, DiagnosticFault.Read(error).HttpStatus);
        Assert.Equal(invalid, DiagnosticFault.InvalidSession(error));
        Assert.Equal(invalid, DiagnosticFault.InvalidSession(new InvalidOperationException("wrapped", error)));
    }

    /// <summary>
    /// The message depends on status, error body and attached path together. The device-limit row
    /// copies the 3/3 count from the server text into the message.
    /// </summary>
    [Theory]
    [InlineData(409, "{}", "/api/client/register", "该信息已被使用，请检查后重试。")]
    [InlineData(403, "{\"error\":\"设备数量已达上限，当前已使用 3/3\"}", "/api/client/login", "电脑名额已用满（3/3）。请联系管理员释放旧电脑名额或增加额度。")]
    [InlineData(400, "{\"error\":\"用户名至少需要2个字符\"}", "/api/client/register", "请填写至少 2 个字符的用户名。")]
    [InlineData(400, "{\"error\":\"qrencode missing\"}", "/api/client/mobile-qr", "二维码生成服务暂不可用，请联系管理员处理。")]
    [InlineData(502, "", "/api/client/login", "登录服务暂时异常，请稍后重试。")]
    public void FriendlyTextForHttpFailures(int status, string body, string path, string text) {
        var error = DiagnosticFault.ControlHttpError(status, body);
        // Attach is what supplies the endpoint and path Friendly reads; the last argument is left
        // empty here.
        DiagnosticFault.Attach(error, "primary", path, "");
        Assert.Equal(text, DiagnosticFault.Friendly(error));
    }

    [Fact]
    public void FriendlyTextForTransportAndLocalFailures() {
        var timeout = new WebException("timed out", WebExceptionStatus.Timeout);
        DiagnosticFault.Attach(timeout, "primary", "/api/client/login", "");
        Assert.Equal("连接登录服务超时，请稍后重试。", DiagnosticFault.Friendly(timeout));
        // A bare IOException gets the configuration-file message without any Attach.
        Assert.Equal("客户端配置文件读写失败，请运行完整安装包覆盖修复。", DiagnosticFault.Friendly(new IOException("disk")));
    }
}

public class DiagnosticOutboxTests : IDisposable {
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder, which Dispose
    /// removes.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "zt-outbox-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { try { Directory.Delete(dir, true); } catch { } }
    static Dictionary<string, object> Report() {
        return DiagnosticWire.Build(new DiagnosticSnapshot { EventId = Guid.NewGuid().ToString("N"), FlowId = Guid.NewGuid().ToString("N"), Endpoint = "primary", Operation = "login",
            Network = "timeout", Reason = "timeout", Api = "/api/client/login", EndpointSlot = 1, ExceptionType = "System.Net.WebException", ThrowSite = "Client.Login" },
            "auth_network", "login", 1500, 1, false, false, -1, -1, 2);
    }

    [Fact]
    public void SaveThenLoadRoundTripsEncryptedAndExpiresAfterLifetime() {
        var now = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // QueuedAt is one tick before the clock. LoginHash is never set, so the round trip shows
        // how an unset value comes back.
        var item = new DiagnosticOutboxItem { Report = Report(), QueuedAt = now.Ticks - 1, SessionHash = new string('a', 64) };
        new DiagnosticOutbox(dir, () => now).Save(item);
        var file = Assert.Single(Directory.GetFiles(dir));
        // The saved bytes do not contain the item's Id in plain text.
        Assert.DoesNotContain(item.Id, Encoding.UTF8.GetString(File.ReadAllBytes(file)));
        var loaded = Assert.Single(new DiagnosticOutbox(dir, () => now).Load());
        Assert.Equal(item.Id, loaded.Id); Assert.Equal(item.QueuedAt, loaded.QueuedAt);
        Assert.Equal(item.SessionHash, loaded.SessionHash); Assert.Equal("", loaded.LoginHash);
        Assert.Equal(Signed.Json.Serialize(item.Report), Signed.Json.Serialize(loaded.Report));
        // With the clock a day later, Load returns nothing and also deletes the stored file.
        Assert.Empty(new DiagnosticOutbox(dir, () => now.AddDays(1)).Load());
        Assert.Empty(Directory.GetFiles(dir));
    }

    [Theory] [InlineData("extra")] [InlineData("freeText")] [InlineData("double")]
    public void SaveRefusesReportFailingClean(string fault) {
        var report = Report();
        // Each fault breaks one rule: an extra email key, free text in reason, or elapsedMs as a
        // double instead of an integer.
        if (fault == "extra") report["email"] = "user@example.com"; else if (fault == "freeText") report["reason"] = "password wrong for bob"; else report["elapsedMs"] = 1500.0;
        var box = new DiagnosticOutbox(dir);
        Assert.Throws<InvalidDataException>(() => box.Save(new DiagnosticOutboxItem { Report = report, QueuedAt = DateTime.UtcNow.Ticks }));
        // A refused save leaves no file behind.
        Assert.Empty(Directory.GetFiles(dir));
    }
}

public class ErrorReportingTests {
    /// <summary>
    /// Stage matters as well as text. The same integrity text gives update_integrity under update
    /// but unknown under connect.
    /// </summary>
    [Theory]
    [InlineData("设备错误 Code31", "connect", "driver_load")]
    [InlineData("网卡启动超时", "wait_adapter", "tun_timeout")]
    [InlineData("旧连接未释放", "connect", "cleanup_busy")]
    [InlineData("连接组件异常退出", "connect", "core_exit")]
    [InlineData("文件校验失败", "update", "update_integrity")]
    [InlineData("下载中断", "update", "update_download")]
    [InlineData("检测到其他 VPN", "login", "network_conflict")]
    [InlineData("密码错误", "login", "auth_rejected")]
    [InlineData("连接超时", "restore", "auth_network")]
    [InlineData("文件校验失败", "connect", "unknown")]
    public void ClassifyFirstMatchWins(string text, string stage, string category) { Assert.Equal(category, ErrorReporting.Classify(text, stage)); }

    /// <summary>
    /// Ok lacks its closing brace; the rows append one, or padding plus one.
    /// </summary>
    const string Ok = "{\"ok\":true,\"schema\":2,\"eventId\":\"e1\"";
    /// <summary>
    /// A receipt returns 202 only for status 202, boolean ok true, schema 2, an eventId echoing e1,
    /// and a body of at most 2048 characters; anything else gives 0.
    /// </summary>
    [Theory]
    [InlineData(202, Ok + "}", 202)]
    [InlineData(200, Ok + "}", 0)]
    [InlineData(202, "{\"ok\":\"true\",\"schema\":2,\"eventId\":\"e1\"}", 0)]
    [InlineData(202, "{\"ok\":true,\"schema\":1,\"eventId\":\"e1\"}", 0)]
    [InlineData(202, "{\"ok\":true,\"schema\":2,\"eventId\":\"e2\"}", 0)]
    [InlineData(202, "<html>accepted</html>", 0)]
    [InlineData(202, "", 0)]
    [InlineData(202, "2048", 202)]
    [InlineData(202, "2049", 0)]
    public void ConfirmReceiptNeedsAcceptedEchoOfTheEventWithinSizeLimit(int status, string body, int result) {
        int length; // a number stands for a valid body padded to that many characters
        // Ok is 36 characters. The wrapper ,"p":" and "} adds 8 more, so for 2048 the padding is
        // 2048 - 36 - 8 = 2004 x's, for a total of exactly 2048.
        if (int.TryParse(body, out length)) body = Ok + ",\"p\":\"" + new string('x', length - Ok.Length - 8) + "\"}";
        // Guards the padding arithmetic itself, so the size-limit rows really test 2048 and 2049.
        if (body.StartsWith(Ok + ",")) Assert.Equal(length, body.Length);
        Assert.Equal(result, ErrorReporting.ConfirmReceipt(status, body, "e1"));
    }
}
