using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// Signed control policy: the pinned signing key of the control service, RSA PKCS#1 SHA-256
/// checks, the signed connect-config envelope, and the runtime and encrypted copies of the config.
/// </summary>
public static class DynamicPolicyModule {
    static readonly RSAParameters pinned = new RSAParameters { Modulus = Convert.FromBase64String("0SJj+LiBcr13ED4Y7ZI1gRRhjqtj/v7/M3Ki7JyqwYxLDT8ObC4oOE/njF67rel3P0zXJLp6FNLdML1GZg6KBZWlie1FQHAgilUmNarQgi0hJBxx7I55HvCcFSaNEwFeVS1RsW1fbwatlPIIZbNByVjIcD+PK5DGuCu1AXFEi8XiJNNfx3Ga0ZHaR4gXiee0x4PXrCy6MDIAw6UywYnzIE8tZr7rbj5XBWyvWnKeraw73Fmr0fkmQFML70ecgIUbEiXnL+wr9Cx2ljYa0xrykQb72iGTSBnP45WrLBNG5yHQKDcOedXtSiluAfjoat3pPa6zCm1aVBQvIlxs3RPIvQ=="), Exponent = Convert.FromBase64String("AQAB") };
    static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1048576 };
    public static RSAParameters PinnedPublicKey() { return pinned; }
    /// <summary>
    /// A malformed signature counts as invalid rather than throwing.
    /// </summary>
    public static bool VerifySha256Signature(byte[] data, byte[] signature, RSAParameters key) {
        try { using (var rsa = new RSACryptoServiceProvider()) { rsa.ImportParameters(key); return rsa.VerifyData(data, "SHA256", signature); } }
        catch (CryptographicException) { return false; }
    }
    /// <summary>
    /// Opens a connect-config reply: base64 "payload" signed by the pinned key in "signature", whose
    /// issuedAt/expiresAt window must hold the server time ControlJson put under
    /// _atlasHttpsResponseTimeMs (60000 ms of clock lead allowed, as for the directory). Returns the
    /// sing-box config that the payload carries under "config".
    /// </summary>
    public static string OpenEnvelope(Dictionary<string, object> response) {
        object payloadValue, signatureValue, serverValue;
        if (!response.TryGetValue("payload", out payloadValue) || !response.TryGetValue("signature", out signatureValue)) throw new InvalidDataException("线路策略尚未生成签名");
        byte[] payload = Convert.FromBase64String(Convert.ToString(payloadValue)), signature = Convert.FromBase64String(Convert.ToString(signatureValue));
        if (payload.Length > 262144 || !VerifySha256Signature(payload, signature, pinned)) throw new InvalidDataException("线路策略签名无效");
        var root = (Dictionary<string, object>)json.DeserializeObject(new UTF8Encoding(false, true).GetString(payload));
        long issued = Convert.ToInt64(root["issuedAt"]), expires = Convert.ToInt64(root["expiresAt"]);
        long serverNow = response.TryGetValue("_atlasHttpsResponseTimeMs", out serverValue) ? Convert.ToInt64(serverValue) : 0;
        if (issued <= 0 || expires <= issued || serverNow < issued - 60000 || serverNow >= expires) throw new InvalidDataException("线路策略签名不在有效期内");
        return json.Serialize(root["config"]);
    }
    /// <summary>
    /// The cache is DPAPI-protected for the current Windows user; a missing or unreadable file
    /// gives false.
    /// </summary>
    public static bool TryLoadEncrypted(string path, out string payload) {
        payload = null;
        try { if (!File.Exists(path)) return false; payload = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)); return true; }
        catch { payload = null; return false; }
    }
    public static void SaveEncrypted(string path, string payload) { Reliability.AtomicWrite(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(payload), null, DataProtectionScope.CurrentUser)); }
    public static void WriteRuntimeAtomic(string path, string payload) { Reliability.AtomicWrite(path, Encoding.UTF8.GetBytes(payload)); }
}
