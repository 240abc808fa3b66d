/*
 * xUnit tests that drive the connection helpers with lambda fakes and a fixed clock, so no network
 * is needed. They cover exit counting, ready waits, exit verification and selection, adapter
 * release, rejection confirmation and usage-report retry backoff. Timing checks use short timeouts
 * and bound the elapsed time.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Linq; using System.Net; using System.Threading.Tasks; using Xunit;

public class ConnectionChecksTests {
    /// <summary>
    /// A previous count of 3 stays 3 when unverified, resets to 0 on a match and becomes 4 on a
    /// mismatch.
    /// </summary>
    [Theory] [InlineData(3, false, false, 3)] [InlineData(3, true, true, 0)] [InlineData(3, true, false, 4)]
    public void ExitFailureCountKeepsResetsOrAdds(int previous, bool verified, bool matches, int count) { Assert.Equal(count, ConnectionChecks.ExitFailureCount(previous, verified, matches)); }

    /// <summary>
    /// A readyAfterPolls of -1 means never ready. The rows cover ready on the third poll, a dead
    /// component with an immediate false, and a live but never-ready component timing out after 200
    /// ms.
    /// </summary>
    [Theory] [InlineData(2, true, 10000, true)] [InlineData(-1, false, 10000, false)] [InlineData(-1, true, 200, false)]
    public void WaitForReadyEndsOnReadyDeathOrTimeout(int readyAfterPolls, bool alive, int timeoutMs, bool result) {
        int polls = 0; var watch = Stopwatch.StartNew();
        Assert.Equal(result, ConnectionChecks.WaitForReady(() => readyAfterPolls >= 0 && ++polls > readyAfterPolls, () => alive, () => { }, timeoutMs));
        // The lower bound of timeoutMs - 20 applies only to the 200 ms row and shows it waited the
        // full time. The 2000 ms upper bound shows the 10000 ms rows ended early.
        Assert.InRange(watch.ElapsedMilliseconds, timeoutMs < 1000 ? timeoutMs - 20 : 0, 2000);
    }

    [Fact]
    public void WaitForReadyPropagatesCancel() {
        // cancel throws on its first call, before ready is ever checked, and the exception escapes
        // unchanged.
        Assert.Throws<OperationCanceledException>(() => ConnectionChecks.WaitForReady(() => false, () => true, () => { throw new OperationCanceledException(); }, 5000));
    }

    [Theory]
    [InlineData("2001:DB8::1", true, null)]
    [InlineData("198.51.100.9", true, "出口 IP 验证失败（当前 198.51.100.9），已安全恢复普通网络")]
    [InlineData(null, true, "连接已建立，但出口网络验证超时，已安全恢复普通网络")]
    [InlineData("2001:db8::1", false, "连接组件启动后异常退出")]
    public void VerifyExitMatchesExpectedOrNamesWhatWasSeen(string answer, bool alive, string error) {
        // The expected address is "2001:db8::1". The uppercase row matches case-insensitively and
        // returns the text as detected. The null row throws inside detect, leaving nothing seen,
        // which gives the timeout message. The dead row fails before detect runs.
        Func<string> run = () => ConnectionChecks.VerifyExit(() => { if (answer == null) throw new WebException("no answer"); return answer; }, "2001:db8::1", () => alive, () => { }, 50);
        if (error == null) Assert.Equal(answer, run()); else Assert.Equal(error, Assert.Throws<Exception>(run).Message);
    }

    /// <summary>
    /// Completes on its own thread after 50 ms, modelling a slow source.
    /// </summary>
    static Task<string> Later(string value) { var source = new TaskCompletionSource<string>(); new System.Threading.Thread(() => { System.Threading.Thread.Sleep(50); source.SetResult(value); }).Start(); return source.Task; }
    /// <summary>Each char is one source: e expected, o other, d other after 50 ms, - empty, f faulted, n never answers.</summary>
    [Theory]
    [InlineData("oe", "203.0.113.5")] [InlineData("-d", "198.51.100.9")] [InlineData("no", "198.51.100.9")]
    [InlineData("-f", null)] [InlineData("n-", null)]
    public void SelectExitResultPrefersExpectedThenAnotherAnswer(string sources, string result) {
        // The expected answer is padded with spaces to show it is trimmed before comparing. With
        // "no", the other answer is returned only after the 300 ms limit. "-f" and "n-" give no
        // usable answer, so they must throw.
        var tasks = sources.Select(c => c == 'e' ? Task.FromResult(" 203.0.113.5 ") : c == 'o' ? Task.FromResult("198.51.100.9")
            : c == 'd' ? Later("198.51.100.9") : c == '-' ? Task.FromResult("")
            : c == 'f' ? Task.FromException<string>(new IOException()) : new TaskCompletionSource<string>().Task).ToList();
        Func<string> run = () => ConnectionChecks.SelectExitResult(tasks, "203.0.113.5", 300, () => { });
        if (result == null) Assert.Throws<TimeoutException>(run); else Assert.Equal(result, run());
    }
}

public class TunStartPolicyTests {
    static TunnelDeviceState S(bool known, bool present, uint problem = 0) { return new TunnelDeviceState { Known = known, Present = present, Problem = problem }; }

    /// <summary>
    /// Only a known, present adapter with problem code 0 is ready. The other rows give false once
    /// the 150 ms limit passes.
    /// </summary>
    [Theory] [InlineData(true, true, 0u, true)] [InlineData(false, true, 0u, false)] [InlineData(true, false, 0u, false)] [InlineData(true, true, 28u, false)]
    public void WaitReadyNeedsKnownPresentProblemFreeAdapter(bool known, bool present, uint problem, bool result) {
        Assert.Equal(result, TunStartPolicy.WaitReady(() => true, () => true, () => S(known, present, problem), () => { }, 150));
    }

    [Fact]
    public void WaitReadyFailsAtOnceWhenCoreDiesAfterReadyAndPropagatesCancel() {
        int calls = 0; var watch = Stopwatch.StartNew();
        // The first delegate returns true once and then false. The wait must report false well
        // under its 5000 ms limit.
        Assert.False(TunStartPolicy.WaitReady(() => ++calls < 2, () => true, () => S(true, true), () => { }, 5000));
        Assert.True(watch.ElapsedMilliseconds < 1000);
        // cancel throws even though the first delegate reports false, so the cancellation is what
        // surfaces.
        Assert.Throws<OperationCanceledException>(() => TunStartPolicy.WaitReady(() => true, () => false, () => S(true, true), () => { throw new OperationCanceledException(); }, 5000));
    }

    [Fact]
    public void ReleaseRemovesStillPresentAdapterThenWaitsForAbsence() {
        int removals = 0;
        // The adapter stays present until the first removal. One removal is then expected, and
        // none is expected when the adapter is already absent.
        TunStartPolicy.ReleaseBeforeStart(() => removals > 0 ? S(true, false) : S(true, true), () => { }, () => removals++, 100, 1000);
        Assert.Equal(1, removals);
        TunStartPolicy.ReleaseBeforeStart(() => S(true, false), () => { }, () => removals++, 100, 1000);
        Assert.Equal(1, removals);
    }

    [Fact]
    public void ReleaseRethrowsUnknownStateAndFailsWhenRemovalDoesNotHelp() {
        int removals = 0;
        // An unknown state throws with the device attached and no removal attempted. An adapter
        // that stays present after one removal throws with Present set.
        var unknown = Assert.Throws<TunnelDeviceFailure>(() => TunStartPolicy.ReleaseBeforeStart(() => S(false, false), () => { }, () => removals++, 100, 100));
        Assert.False(unknown.Device.Known); Assert.Equal(0, removals);
        var stuck = Assert.Throws<TunnelDeviceFailure>(() => TunStartPolicy.ReleaseBeforeStart(() => S(true, true), () => { }, () => removals++, 100, 100));
        Assert.True(stuck.Device.Present); Assert.Equal(1, removals);
    }
}

public class AuthorizationDecisionTests {
    /// <summary>
    /// 's' is a 401 invalid-session fault and 'n' is a timeout. Only "ss" with 2 expected attempts
    /// confirms, and it yields the last exception itself.
    /// </summary>
    [Theory] [InlineData(2, "ss", true)] [InlineData(2, "sn", false)] [InlineData(2, "s", false)] [InlineData(0, "", false)]
    public void ConfirmedRejectionNeedsEveryExpectedAttemptToBeAnInvalidSession(int expected, string failures, bool confirmed) {
        var decision = new AuthorizationDecision(expected); Exception last = null;
        foreach (char kind in failures) {
            last = kind == 's' ? DiagnosticFault.ControlHttpError(401, "{\"error\":\"登录已失效，请重新登录\"}") : new WebException("timed out", WebExceptionStatus.Timeout);
            decision.Failed(last);
        }
        Assert.Same(confirmed ? last : null, decision.ConfirmedRejection);
    }
}

public class UsageReportPumpTests {
    /// <summary>
    /// A field the pump reads through its clock delegate. The tests move it forward by hand.
    /// </summary>
    DateTime now = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void FailedBatchIsRetriedAfterBackoffBeforeAnyNewCapture() {
        var pump = new UsageReportPump(() => now); var first = new UsageReportBatch("s", "a", 1, 100);
        var sent = new List<UsageReportBatch>(); int captures = 0; bool fail = true;
        Func<UsageReportBatch> capture = () => ++captures == 1 ? first : new UsageReportBatch("s", "a", captures, 5);
        Action<UsageReportBatch> send = b => { sent.Add(b); if (fail) throw new WebException("down"); };
        // The failed batch stays pending. At 29 s nothing is sent, and at 30 s the same batch is
        // sent again without a new capture. Only after that succeeds does a later run capture
        // again.
        Assert.False(pump.Run(capture, send)); Assert.Equal(1, pump.Pending);
        now = now.AddSeconds(29); Assert.False(pump.Run(capture, send)); Assert.Single(sent);
        now = now.AddSeconds(1); fail = false; Assert.True(pump.Run(capture, send));
        Assert.Equal(new[] { first, first }, sent); Assert.Equal(1, captures); Assert.Equal(0, pump.Pending);
        Assert.True(pump.Run(capture, send)); Assert.Equal(2, captures);
    }

    [Fact]
    public void BackoffDoublesFromThirtySecondsUpToFiveMinutes() {
        var pump = new UsageReportPump(() => now); int sends = 0;
        Func<UsageReportBatch> capture = () => new UsageReportBatch("s", "a", 1, 1);
        Action<UsageReportBatch> send = b => { sends++; throw new IOException(); };
        pump.Run(capture, send);
        // Each step checks that nothing is sent one second before the wait and exactly one send
        // happens at it. The waits double from 30 s and stop at 300 s.
        foreach (int wait in new[] { 30, 60, 120, 240, 300, 300 }) {
            int before = sends;
            now = now.AddSeconds(wait - 1); pump.Run(capture, send); Assert.Equal(before, sends);
            now = now.AddSeconds(1); pump.Run(capture, send); Assert.Equal(before + 1, sends);
        }
    }
}
