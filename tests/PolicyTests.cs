/*
 * Checks DynamicPolicyModule's signature check, envelope opening and encrypted cache, plus
 * Ipv4Ranges.Complement. Signatures come from Signed, so these tests expect the module's pinned
 * public key to pair with that signing key. OpenEnvelope receives envelopes whose time window,
 * signature and server-time field are varied. The cache round trip runs in a temporary folder that
 * is removed afterwards.
 */
using System; using System.Collections.Generic; using System.IO; using System.Text; using Xunit;

public class DynamicPolicyTests {
    [Fact]
    public void VerifySha256SignatureAcceptsOnlyTheSignedBytes() {
        var data = Encoding.UTF8.GetBytes("{\"policy\":1}"); var signature = Signed.Sign(data); var key = DynamicPolicyModule.PinnedPublicKey();
        // Changed data, a changed signature and a three-byte signature all give false instead of
        // throwing.
        Assert.True(DynamicPolicyModule.VerifySha256Signature(data, signature, key));
        Assert.False(DynamicPolicyModule.VerifySha256Signature(Signed.Flip(data), signature, key));
        Assert.False(DynamicPolicyModule.VerifySha256Signature(data, Signed.Flip(signature), key));
        Assert.False(DynamicPolicyModule.VerifySha256Signature(data, new byte[] { 1, 2, 3 }, key));
    }

    [Theory]
    [InlineData("good", null)]
    [InlineData("signature", "线路策略签名无效")]
    [InlineData("expired", "线路策略签名不在有效期内")]
    [InlineData("future", "线路策略签名不在有效期内")]
    [InlineData("noServerTime", "线路策略签名不在有效期内")]
    [InlineData("unsigned", "线路策略尚未生成签名")]
    public void OpenEnvelopeReturnsConfigOnlyWhenSignedAndCurrent(string kind, string error) {
        long now = Signed.NowMs;
        var config = new Dictionary<string, object> { { "log", new Dictionary<string, object> { { "level", "warn" } } } };
        // future puts issuedAt 60001 ms ahead, and expired sets expiresAt to now; the signature
        // kind flips a payload byte after signing.
        var envelope = Signed.Envelope(new Dictionary<string, object> { { "issuedAt", kind == "future" ? now + 60001 : now - 1000 }, { "expiresAt", kind == "expired" ? now : now + 600000 }, { "config", config } },
            kind == "signature" ? Signed.Flip : (Func<byte[], byte[]>)null);
        // The server-time field is left out only for noServerTime, and that alone makes the
        // envelope fail its validity check.
        if (kind != "noServerTime") envelope["_atlasHttpsResponseTimeMs"] = now;
        if (kind == "unsigned") envelope.Remove("signature");
        // Only the config object comes back, serialized as a JSON string.
        if (error == null) Assert.Equal("{\"log\":{\"level\":\"warn\"}}", DynamicPolicyModule.OpenEnvelope(envelope));
        else Assert.Equal(error, Assert.Throws<InvalidDataException>(() => DynamicPolicyModule.OpenEnvelope(envelope)).Message);
    }

    [Fact]
    public void EncryptedCacheRoundTripsAndUnreadableCopyGivesFalse() {
        string dir = Path.Combine(Path.GetTempPath(), "zt-policy-" + Guid.NewGuid().ToString("N")), path = Path.Combine(dir, "cache", "policy.bin"), loaded;
        try {
            // A missing file and missing folders give false rather than an exception;
            // SaveEncrypted then creates the cache folder.
            Assert.False(DynamicPolicyModule.TryLoadEncrypted(path, out loaded));
            DynamicPolicyModule.SaveEncrypted(path, "{\"config\":\"线路\"}");
            Assert.DoesNotContain("config", Encoding.UTF8.GetString(File.ReadAllBytes(path)));
            Assert.True(DynamicPolicyModule.TryLoadEncrypted(path, out loaded)); Assert.Equal("{\"config\":\"线路\"}", loaded);
            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
            // Undecryptable bytes give false and set loaded to null.
            Assert.False(DynamicPolicyModule.TryLoadEncrypted(path, out loaded)); Assert.Null(loaded);
        } finally { try { Directory.Delete(dir, true); } catch { } }
    }
}

public class LeakProtectionRangeTests {
    [Fact]
    public void ComplementBlocksEverythingButTheAllowedAddresses() {
        Assert.Equal("0.0.0.0-198.51.100.6,198.51.100.8-203.0.113.9,203.0.113.11-255.255.255.255", Ipv4Ranges.Complement(new[] { "203.0.113.10", "198.51.100.7", "203.0.113.10", "2001:db8::1", "not-an-ip" }));
        Assert.Equal("0.0.0.1-255.255.255.254", Ipv4Ranges.Complement(new[] { "0.0.0.0", "255.255.255.255" }));
    }
}
