using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Pure waits and decisions behind the tunnel jobs: adapter readiness, exit verification and the
/// health monitor's exit-mismatch count.
/// </summary>
public static class ConnectionChecks {
    /// <summary>
    /// An unverified probe keeps the count, a matching exit resets it, and a mismatch adds one.
    /// </summary>
    public static int ExitFailureCount(int previous, bool verified, bool matches) { return !verified ? previous : matches ? 0 : previous + 1; }
    /// <summary>
    /// Polls every 100 ms until ready() holds; a dead component ends the wait at once with false.
    /// cancel() throws to abort.
    /// </summary>
    public static bool WaitForReady(Func<bool> ready, Func<bool> alive, Action cancel, int timeoutMs) {
        var wait = Stopwatch.StartNew();
        for (;;) {
            cancel(); if (ready()) return true; if (!alive()) return false;
            int remaining = timeoutMs - (int)wait.ElapsedMilliseconds; if (remaining <= 0) return false;
            Thread.Sleep(Math.Min(100, remaining));
        }
    }
    /// <summary>
    /// Probes the exit until it equals expected; a failed probe or another address waits 1.8 s and
    /// tries again. The error names the last address seen, or says that none answered.
    /// </summary>
    public static string VerifyExit(Func<string> detect, string expected, Func<bool> alive, Action cancel, int timeoutMs) {
        var wait = Stopwatch.StartNew(); string last = "";
        for (;;) {
            cancel(); if (!alive()) throw new Exception("连接组件启动后异常退出");
            try { last = detect(); if (string.Equals(last, expected, StringComparison.OrdinalIgnoreCase)) return last; } catch { }
            int remaining = timeoutMs - (int)wait.ElapsedMilliseconds; if (remaining <= 0) break;
            Thread.Sleep(Math.Min(1800, remaining));
        }
        throw new Exception(string.IsNullOrEmpty(last) ? "连接已建立，但出口网络验证超时，已安全恢复普通网络" : "出口 IP 验证失败（当前 " + last + "），已安全恢复普通网络");
    }
    /// <summary>
    /// Returns the expected address as soon as any source gives it, else another non-empty answer
    /// once every source answered or the time ran out, else throws, so callers can tell "not
    /// verified" from "mismatch".
    /// </summary>
    public static string SelectExitResult(IList<Task<string>> tasks, string expected, int timeoutMs, Action cancel) {
        var wait = Stopwatch.StartNew(); var pending = tasks.ToList(); string other = "";
        while (pending.Count > 0) {
            cancel();
            int remaining = timeoutMs - (int)wait.ElapsedMilliseconds; if (remaining <= 0) break;
            int done = Task.WaitAny(pending.ToArray(), remaining); if (done < 0) break;
            var task = pending[done]; pending.RemoveAt(done);
            string answer = task.Status == TaskStatus.RanToCompletion ? (task.Result ?? "").Trim() : "";
            if (answer.Length == 0) continue;
            if (string.IsNullOrEmpty(expected) || string.Equals(answer, expected, StringComparison.OrdinalIgnoreCase)) return answer;
            if (other.Length == 0) other = answer;
        }
        if (other.Length > 0) return other;
        throw new TimeoutException("出口网络检测暂无结果");
    }
}
