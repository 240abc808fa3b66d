using System.Threading;
/// <summary>
/// Startup cleanup, connect, disconnect, recovery, logout, exit and update teardown all take this
/// one gate, so no two lifecycle changes interleave.
/// </summary>
public sealed class ConnectionLifecycleManager {
    public readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
}
