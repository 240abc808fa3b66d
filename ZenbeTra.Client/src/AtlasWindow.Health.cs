/*
 * Watches a connected tunnel on a timer: Tick probes the local link, the tunnel components and the
 * public exit address in that order, stopping at the first problem. A lost local link leads to an
 * exit recheck and then reconnects with backoff before HandleTunnelExitAsync. Lifecycle work runs
 * under lifecycleGate, and protectionGeneration lets stale probes and delayed leak-protection
 * arming abandon their work.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using Microsoft.Win32;

public sealed partial class AtlasWindow : System.Windows.Window {
    /// <summary>
    /// Bumping protectionGeneration cancels any earlier arming loop. After one minute, up to six
    /// attempts five seconds apart arm protection once the detected exit equals publicIp. If the
    /// session changed meanwhile, protection is removed again so it never outlives its connection;
    /// an exception while arming is swallowed and the next attempt follows.
    /// </summary>
    async void ArmLeakProtectionWhenRouted(){int generation=Interlocked.Increment(ref protectionGeneration);string payload=pendingProtectionPayload;if(!LeakProtectionEnabled()||string.IsNullOrWhiteSpace(payload))return;SetLeakProtectionVisual("已开启");down.Text="等待保护";await Task.Run(async()=>{await Task.Delay(TimeSpan.FromMinutes(1));for(int verification=0;verification<6;verification++){if(generation!=protectionGeneration||shuttingDown||cancelRequested||!connected||tunnelState!=TunnelState.Connected)break;bool publicTunnelStillRoutes=false;try{publicTunnelStillRoutes=string.Equals(DetectPublicIpForExpected(publicIp),publicIp,StringComparison.OrdinalIgnoreCase);}catch{}if(publicTunnelStillRoutes){try{ArmLeakProtectionSafe(payload);if(generation!=protectionGeneration||!connected){DisarmLeakProtectionSafe();break;}await Dispatcher.BeginInvoke(new Action(RefreshSystemNetwork));break;}catch{}}await Task.Delay(TimeSpan.FromSeconds(5));}});}
    async void Tick(object sender,EventArgs e){
        // healthBusy stops ticks from overlapping, since each tick awaits several background
        // probes.
        if(shuttingDown||cancelRequested||connecting||recovering||!connected||tunnelState!=TunnelState.Connected||healthBusy)return;
        int generation=protectionGeneration;
        healthBusy=true;
        try{
            bool localOnLink=await Task.Run(CheckPhysicalNetwork);
            if(!HealthCheckCurrent(generation))return;
            if(!localOnLink){
                localNetworkFailures++;
                // One failed link check is tolerated; the third in a row marks the network lost
                // and resets the recovery counters so that recovery starts fresh.
                if(localNetworkFailures<3)return;
                localNetworkLost=true;
                localRecoveryAttempts=0;
                nextLocalRecoveryUtc=DateTime.MinValue;
                healthFailures=0;
                live.Text="本地网络暂不可用 · 等待恢复";
                return;
            }
            localNetworkFailures=0;
            if(localNetworkLost){
                // nextLocalRecoveryUtc holds the backoff set by a failed reconnect; until it
                // passes, ticks only update the status.
                if(DateTime.UtcNow<nextLocalRecoveryUtc){live.Text="本地网络已恢复 · 等待重试专线";return;}
                await RecoverAfterLocalNetworkAsync();
                return;
            }
            bool componentsAvailable=await Task.Run(TunnelComponentsAvailable);
            if(!HealthCheckCurrent(generation))return;
            if(!componentsAvailable){
                // A single missing-component check is forgiven; the second in a row fails the
                // session.
                if(++componentHealthFailures>=2)await EnterProtectedFaultAsync(generation);
                return;
            }
            componentHealthFailures=0;
            if(DateTime.UtcNow<healthGraceUntilUtc||DateTime.UtcNow<nextExitVerificationUtc||string.IsNullOrWhiteSpace(publicIp))return;
            string expected=publicIp;
            bool exitVerified=false;
            bool exitMatches=false;
            // Set before probing, so a probe that throws still waits 30 seconds before the next
            // one.
            nextExitVerificationUtc=DateTime.UtcNow.AddSeconds(30);
            try{
                string actual=await Task.Run(()=>DetectPublicIpForExpected(expected));
                exitVerified=true;
                exitMatches=string.Equals(actual,expected,StringComparison.OrdinalIgnoreCase);
            }catch{}
            if(!HealthCheckCurrent(generation))return;
            healthFailures=ConnectionChecks.ExitFailureCount(healthFailures,exitVerified,exitMatches);
            if(!exitVerified)return;
            if(exitMatches){
                nextExitVerificationUtc=DateTime.UtcNow.AddMinutes(2);
                live.Text="游戏通道已建立";
                return;
            }
            // A mismatch is rechecked after 5 seconds instead of 2 minutes. A rechecking status is
            // shown once the count reaches 2, and the session fails at 6.
            nextExitVerificationUtc=DateTime.UtcNow.AddSeconds(5);
            if(healthFailures<2)return;
            if(healthFailures<6){
                live.Text="出口校验不一致 · 正在复核";
                return;
            }
            await EnterProtectedFaultAsync(generation);
        }finally{healthBusy=false;}
    }
    async Task RecoverAfterLocalNetworkAsync(){
        try{
            // If the exit still matches publicIp, the drop did not break the tunnel. A failed
            // detection returns with localNetworkLost still set, so a later tick retries.
            string currentExit=await Task.Run(()=>DetectPublicIpForExpected(publicIp));
            if(string.Equals(currentExit,publicIp,StringComparison.OrdinalIgnoreCase)){
                localNetworkLost=false;
                localRecoveryAttempts=0;
                nextLocalRecoveryUtc=DateTime.MinValue;
                healthFailures=0;
                live.Text="游戏通道已建立";
                return;
            }
        }catch{return;}
        List<KeyValuePair<string,string>> candidates=ConnectionCandidates();
        // The gate serializes this with fault handling, and state is rechecked because it may
        // change while waiting.
        await lifecycleGate.WaitAsync();
        try{
            if(shuttingDown||cancelRequested||tunnelState!=TunnelState.Connected)return;
            recovering=true;
            live.Text="本地网络已恢复 · 正在恢复原专线";
            SetLeakProtectionVisual(LeakProtectionEnabled()?"恢复中":"未开启");
            string publicResult="";
            string fault="";
            try{
                publicResult=await Task.Run(()=>ConnectWorkflowSafe(candidates));
            }catch(Exception error){fault=Error(error);}
            if(!string.IsNullOrEmpty(publicResult)){
                localNetworkLost=false;
                localRecoveryAttempts=0;
                nextLocalRecoveryUtc=DateTime.MinValue;
                healthFailures=0;
                connected=true;
                tunnelState=TunnelState.Connected;
                // The 20-second grace and the first exit check at 30 seconds give the new route
                // time to settle.
                healthGraceUntilUtc=DateTime.UtcNow.AddSeconds(20);
                nextExitVerificationUtc=DateTime.UtcNow.AddSeconds(30);
                SetLeakProtectionVisual(LeakProtectionEnabled()?"保护中":"未开启");
                live.Text="保护中 · 游戏通道已恢复";
                down.Text="已防护";
                up.Text="已启用";
                return;
            }
            localRecoveryAttempts++;
            if(localRecoveryAttempts<3){
                // Backoff is 5 seconds after the first failure and 10 after the second. The third
                // failure passes the captured error to HandleTunnelExitAsync.
                nextLocalRecoveryUtc=DateTime.UtcNow.AddSeconds(5*localRecoveryAttempts);
                // The failed reconnect cleared connected; Tick skips the next attempt without it.
                connected=true;
                live.Text="专线恢复失败 · 即将重试（"+localRecoveryAttempts+"/3）";
                return;
            }
            await HandleTunnelExitAsync(fault);
        }finally{
            recovering=false;
            lifecycleGate.Release();
        }
    }
    /// <summary>
    /// The generation is checked inside the gate, so a fault found by a stale tick cannot end a
    /// session started after it.
    /// </summary>
    async Task EnterProtectedFaultAsync(int failedGeneration){await lifecycleGate.WaitAsync();try{if(HealthCheckCurrent(failedGeneration))await HandleTunnelExitAsync("");}finally{lifecycleGate.Release();}}
}
