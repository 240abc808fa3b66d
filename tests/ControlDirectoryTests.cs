/*
 * Exercises the static ControlDirectory with directories built and signed here. Signed loads an
 * RSA key from the data folder beside the test binaries, serializes content to JSON, and wraps it
 * as a base64 payload plus a SHA-256 signature. Dir assembles a schema-1 directory with a
 * revision, an issue-to-expiry window around the given now, entries and one website per revision.
 * Next hands out revisions from a shared counter, so each new directory outranks the ones already
 * applied. Tests apply a valid directory first, then check what good and bad input does to the
 * addresses, ordering and route exclusions it leaves behind.
 */
using System; using System.Collections.Generic; using System.IO; using System.Security.Cryptography; using System.Text; using System.Threading; using System.Web.Script.Serialization; using Xunit;

/// <summary>Signs test payloads with the project's control key (tests/data/control-signing-key.xml).</summary>
static class Signed {
    /// <summary>
    /// The key is read once, during type initialization, so a missing or unreadable key file fails
    /// the first test that touches Signed.
    /// </summary>
    static readonly RSACryptoServiceProvider key = Load();
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static RSACryptoServiceProvider Load() { var rsa = new RSACryptoServiceProvider(); rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "control-signing-key.xml"))); return rsa; }
    public static long NowMs { get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); } }
    /// <summary>
    /// The lock serializes use of the one shared provider, because tests in different classes can
    /// sign at the same time.
    /// </summary>
    public static byte[] Sign(byte[] data) { lock (key) return key.SignData(data, "SHA256"); }
    /// <summary>
    /// Toggles the lowest bit of the middle byte in a copy; for a 12-byte array that is index 6.
    /// The input stays untouched, so a signature or payload can be flipped without spoiling the
    /// original.
    /// </summary>
    public static byte[] Flip(byte[] b) { var c = (byte[])b.Clone(); c[c.Length / 2] ^= 0x01; return c; }
    /// <summary>{"payload","signature"} over the JSON of content; tamper alters the payload after signing.</summary>
    public static Dictionary<string, object> Envelope(object content, Func<byte[], byte[]> tamper = null) {
        // The signature always covers the untampered bytes, so a tamper function makes the payload
        // and signature disagree.
        var bytes = Encoding.UTF8.GetBytes(Json.Serialize(content)); var sig = Sign(bytes);
        return new Dictionary<string, object> { { "payload", Convert.ToBase64String(tamper == null ? bytes : tamper(bytes)) }, { "signature", Convert.ToBase64String(sig) } };
    }
}

/// <summary>All ControlDirectory tests live in this one class: it is static state whose revision only goes up.</summary>
public class ControlDirectoryTests {
    /// <summary>
    /// Seeded from the clock times ten and only ever incremented atomically. ControlDirectory
    /// refuses lower revisions and its state outlives each test, so every Apply meant to succeed
    /// takes a fresh value from Next.
    /// </summary>
    static long rev = Signed.NowMs * 10;
    static long Next() { return Interlocked.Increment(ref rev); }
    /// <summary>
    /// A priority of -1 means the key is left out. healthCheckedAt is written only together with
    /// health.
    /// </summary>
    static Dictionary<string, object> E(string url, string address, string role = "primary", int priority = -1, string health = null, long checkedAt = 0) {
        var d = new Dictionary<string, object> { { "url", url }, { "address", address }, { "role", role } };
        if (priority >= 0) d["priority"] = priority; if (health != null) { d["health"] = health; d["healthCheckedAt"] = checkedAt; }
        return d;
    }
    /// <summary>
    /// Two primary entries on distinct URLs; the test reads back only their addresses, in this
    /// order.
    /// </summary>
    static object[] Pair(string a, string b) { return new object[] { E("https://a.example", a), E("https://b.example", b) }; }
    /// <summary>
    /// A zero issued or expires falls back to now - 1000 and now + 86400000 (one day ahead). The
    /// website carries the revision, so a test can tell which directory is live.
    /// </summary>
    static string Dir(long r, long now, object[] entries, string fixedPrimary = null, long issued = 0, long expires = 0, Func<byte[], byte[]> tamper = null) {
        var root = new Dictionary<string, object> { { "schema", 1 }, { "revision", r }, { "issuedAt", issued > 0 ? issued : now - 1000 }, { "expiresAt", expires > 0 ? expires : now + 86400000L },
            { "entries", entries }, { "websites", new[] { "https://www.portal.example/r" + r } } };
        if (fixedPrimary != null) root["fixedPrimary"] = fixedPrimary;
        return Signed.Json.Serialize(Signed.Envelope(root, tamper));
    }

    [Fact]
    public void AppliesSignedDirectoryOnceAndRefusesOlderRevision() {
        long now = Signed.NowMs, r = Next();
        // Apply returns true when it installs a newer revision, returns false for an equal one and
        // throws InvalidDataException for an older one.
        Assert.True(ControlDirectory.Apply(Dir(r, now, Pair("198.51.100.7", "203.0.113.8")), now, false));
        Assert.True(ControlDirectory.HasDirectory);
        Assert.Equal(new[] { "198.51.100.7", "203.0.113.8" }, ControlDirectory.Addresses);
        Assert.Equal(new[] { "https://www.portal.example/r" + r }, ControlDirectory.Websites);
        // An equal revision verifies but is not applied; an older one is refused.
        Assert.False(ControlDirectory.Apply(Dir(r, now, Pair("198.51.100.9", "203.0.113.9")), now, false));
        Assert.Throws<InvalidDataException>(() => ControlDirectory.Apply(Dir(r - 1, now, Pair("198.51.100.9", "203.0.113.9")), now, false));
        // Neither the equal nor the older revision replaced the first directory's addresses.
        Assert.Equal(new[] { "198.51.100.7", "203.0.113.8" }, ControlDirectory.Addresses);
    }

    [Theory]
    [InlineData("signature")] [InlineData("expired")] [InlineData("future")] [InlineData("10.0.0.1")] [InlineData("172.31.0.1")] [InlineData("169.254.1.1")]
    public void RefusesDirectoryAndKeepsState(string fault) {
        long now = Signed.NowMs;
        // Baseline directory; its result is not checked because only the later refusal matters.
        ControlDirectory.Apply(Dir(Next(), now, Pair("198.51.100.1", "203.0.113.2")), now, false);
        var bad = Pair(char.IsDigit(fault[0]) ? fault : "198.51.100.50", "203.0.113.50");
        // signature flips a payload byte after signing. expired sets expiresAt equal to now.
        // future puts issuedAt 60001 ms, just over a minute, ahead of now.
        string env = fault == "signature" ? Dir(Next(), now, bad, tamper: Signed.Flip)
            : fault == "expired" ? Dir(Next(), now, bad, issued: now - 3600000, expires: now)
            : fault == "future" ? Dir(Next(), now, bad, issued: now + 60001, expires: now + 3600000)
            : Dir(Next(), now, bad);
        Assert.Throws<InvalidDataException>(() => ControlDirectory.Apply(env, now, false));
        // After every refusal, the baseline addresses are still in place.
        Assert.Equal(new[] { "198.51.100.1", "203.0.113.2" }, ControlDirectory.Addresses);
    }

    [Fact]
    public void OrderedRanksFixedPrimaryCoolingHealthPriorityPreferredAndStandby() {
        long now = Signed.NowMs;
        var entries = new object[] { E("https://s.example", "198.51.100.3", "standby53", 0), E("https://a.example", "198.51.100.1", priority: 5),
            E("https://b.example", "198.51.100.2", priority: 2, health: "healthy", checkedAt: now), E("https://c.example", "203.0.113.4", priority: 1), E("https://d.example", "203.0.113.5", priority: 1) };
        // Entry a is named the fixed primary even though its priority, 5, is the highest number.
        Assert.True(ControlDirectory.Apply(Dir(Next(), now, entries, "https://a.example"), now, false));
        // a comes first as the fixed primary. Healthy b comes next despite priority 2. c and d,
        // both priority 1, follow in entry order. The standby s is last even with priority 0.
        Assert.Equal(new[] { "https://a.example", "https://b.example", "https://c.example", "https://d.example", "https://s.example" }, ControlDirectory.Ordered("", ""));
        // Naming d as preferred moves it ahead of c, its equal-priority peer, but not ahead of the
        // fixed primary or healthy b.
        Assert.Equal(new[] { "https://a.example", "https://b.example", "https://d.example", "https://c.example", "https://s.example" }, ControlDirectory.Ordered("https://d.example", ""));
        // With a non-empty second argument, only the standby entry is returned here.
        Assert.Equal(new[] { "https://s.example" }, ControlDirectory.Ordered("", "bk53.token"));
        // After Failed, a drops behind b, c and d despite being the fixed primary, yet still stays
        // ahead of the standby.
        ControlDirectory.Failed("https://a.example");
        // The finally block restores a with Succeeded, so the cooling state does not leak into
        // other tests that share the static directory.
        try { Assert.Equal(new[] { "https://b.example", "https://c.example", "https://d.example", "https://a.example", "https://s.example" }, ControlDirectory.Ordered("", "")); }
        finally { ControlDirectory.Succeeded("https://a.example"); }
    }

    [Fact]
    public void AddDirectRoutesExcludesEachControlAddressOnTunInboundsOnly() {
        long now = Signed.NowMs;
        ControlDirectory.Apply(Dir(Next(), now, Pair("198.51.100.1", "203.0.113.2")), now, false);
        var root = (Dictionary<string, object>)Signed.Json.DeserializeObject(ControlDirectory.AddDirectRoutes(
            "{\"log\":{\"level\":\"warn\"},\"inbounds\":[{\"type\":\"tun\",\"route_exclude_address\":[\"192.0.2.0/24\",\"198.51.100.1/32\"]},{\"type\":\"mixed\"}]}"));
        var inbounds = (object[])root["inbounds"];
        Assert.Equal(new object[] { "192.0.2.0/24", "198.51.100.1/32", "203.0.113.2/32" }, (object[])((Dictionary<string, object>)inbounds[0])["route_exclude_address"]);
        // Only tun inbounds gain exclusions; the mixed inbound is left without the key.
        Assert.False(((Dictionary<string, object>)inbounds[1]).ContainsKey("route_exclude_address"));
        Assert.True(root.ContainsKey("log"));
    }

    [Theory]
    [InlineData("{\"log\":{}}")]
    [InlineData("{\"inbounds\":{\"type\":\"tun\"}}")]
    [InlineData("{\"inbounds\":[{\"type\":\"tun\",\"route_exclude_address\":\"198.51.100.1/32\"}]}")]
    public void AddDirectRoutesRefusesPayloadWithoutUsableInbounds(string payload) {
        // Refused cases: no inbounds at all, inbounds given as an object instead of an array, and
        // route_exclude_address given as a string instead of an array.
        Assert.Throws<InvalidDataException>(() => ControlDirectory.AddDirectRoutes(payload));
    }
}
