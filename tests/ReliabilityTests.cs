/*
 * Checks Reliability helpers: atomic file writes, update manifest validation, version comparison
 * and prompt rules, file hashing, and running an external process under a time limit. Tests that
 * touch disk use unique temporary paths and delete them afterwards.
 */
using System; using System.Diagnostics; using System.IO; using Xunit;

public class ReliabilityTests {
    /// <summary>
    /// Sixty-four hex digits in mixed case; the valid row shows upper case is accepted.
    /// </summary>
    const string Hash = "0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789abcdef";

    [Fact]
    public void AtomicWriteCreatesThenReplacesWithoutLeftovers() {
        string dir = Path.Combine(Path.GetTempPath(), "zt-atomic-" + Guid.NewGuid().ToString("N")), path = Path.Combine(dir, "sub", "state.json");
        try {
            // The first write creates the missing sub folder, and the second replaces the file
            // with no stray temporary file left beside it.
            Reliability.AtomicWrite(path, new byte[] { 1 });
            Reliability.AtomicWrite(path, new byte[] { 2, 3 });
            Assert.Equal(new byte[] { 2, 3 }, File.ReadAllBytes(path));
            Assert.Equal(new[] { path }, Directory.GetFiles(Path.GetDirectoryName(path)));
        } finally { try { Directory.Delete(dir, true); } catch { } }
    }

    /// <summary>
    /// Refused cases: a zero-padded version part, 0.9.0, a path outside /download/, a parent
    /// segment, a backslash, a fragment, a trailing newline, a 63-digit hash and a non-hex digit.
    /// </summary>
    [Theory]
    [InlineData("3.6.1", "/download/ZenbeTra-3.6.1.exe", Hash, true)]
    [InlineData("3.6.01", "/download/ZenbeTra.exe", Hash, false)]
    [InlineData("0.9.0", "/download/ZenbeTra.exe", Hash, false)]
    [InlineData("3.6.1", "/downloads/ZenbeTra.exe", Hash, false)]
    [InlineData("3.6.1", "/download/../ZenbeTra.exe", Hash, false)]
    [InlineData("3.6.1", "/download/a\\ZenbeTra.exe", Hash, false)]
    [InlineData("3.6.1", "/download/ZenbeTra.exe#x", Hash, false)]
    [InlineData("3.6.1", "/download/ZenbeTra.exe\n", Hash, false)]
    [InlineData("3.6.1", "/download/ZenbeTra.exe", "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcde", false)]
    [InlineData("3.6.1", "/download/ZenbeTra.exe", "g123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef", false)]
    public void ValidUpdateNeedsCanonicalVersionDownloadPathAndSha256Hex(string version, string path, string hash, bool valid) {
        Assert.Equal(valid, Reliability.ValidUpdate(version, path, hash));
    }

    [Fact]
    public void UpdateRulesCompareInstallerVersionAndPromptOnlyWhenDue() {
        // The installer's assembly version has four parts, the advertised one three.
        Assert.Equal(0, Reliability.CompareVersion("3.7.0.0", "3.7.0"));
        // Parts compare as numbers, so 3.6.0 is below 3.10.0 because 6 < 10, where a string
        // comparison would say the opposite.
        Assert.True(Reliability.CompareVersion("3.7.0", "3.6.9") > 0);
        Assert.True(Reliability.CompareVersion("3.6.0", "3.10.0") < 0);
        DateTime now = new DateTime(2026, 12, 14, 0, 0, 0, DateTimeKind.Utc);
        // With equal versions and the fourth argument an hour after now, there is no prompt. A
        // newer first version, a fourth argument equal to now, or the first flag set each gives a
        // prompt.
        Assert.False(Reliability.ShouldPrompt("3.7.0", "3.7.0", now, now.AddHours(1), false, false));
        Assert.True(Reliability.ShouldPrompt("3.7.1", "3.7.0", now, now.AddHours(1), false, false));
        Assert.True(Reliability.ShouldPrompt("3.7.0", "3.7.0", now, now, false, false));
        Assert.True(Reliability.ShouldPrompt("3.7.0", "3.7.0", now, now.AddHours(1), true, false));
    }

    [Fact]
    public void Sha256FileIsTheLowercaseHexTheManifestAdvertises() {
        string path = Path.GetTempFileName();
        try {
            File.WriteAllText(path, "abc");
            string hash = Reliability.Sha256File(path);
            // The well-known SHA-256 of "abc", as lowercase hex.
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", hash);
            // The computed hash passes ValidUpdate unchanged, so the two share one format.
            Assert.True(Reliability.ValidUpdate("3.7.0", "/download/ZenbeTra-Setup.exe", hash));
        } finally { File.Delete(path); }
    }

    [Fact]
    public void RunBoundedReturnsOutputAndRefusesFailureOrTimeout() {
        // Standard output comes back whole, including echo's trailing newline.
        Assert.Equal("hello\n", Reliability.RunBounded("/bin/echo", "hello", 5000));
        // A non-zero exit raises IOException whose message carries the exit code, here 3.
        Assert.Equal("维护工具返回错误码 3", Assert.Throws<IOException>(() => Reliability.RunBounded("/bin/sh", "-c \"exit 3\"", 5000)).Message);
        var watch = Stopwatch.StartNew();
        Assert.Throws<TimeoutException>(() => Reliability.RunBounded("/bin/sleep", "30", 200));
        // Finishing well under 5 s shows the call gives up at the 200 ms limit instead of waiting
        // for the 30 s sleep.
        Assert.True(watch.ElapsedMilliseconds < 5000);
    }
}
