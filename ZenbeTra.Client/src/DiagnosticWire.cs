/*
 * Turns a DiagnosticSnapshot plus stage data from the caller into a telemetry payload dictionary
 * in which every field is constrained. Text labels must come from fixed lists, numbers are clamped
 * to ranges, and ids must be 32-digit GUIDs or empty. Build produces the schema 2 payload, and
 * Legacy cuts such a payload down to the twelve base fields and labels it schema 1.
 */
using System;
using System.Collections.Generic;
public static class DiagnosticWire {
    /// <summary>
    /// Any value not in the list, including null, becomes unknown.
    /// </summary>
    static string EnumValue(string value, string[] allowed) {
        if (Array.IndexOf(allowed, value) < 0) return "unknown";
        return value;
    }
    public static Dictionary<string, object> Build(DiagnosticSnapshot d, string category, string stage,
        long elapsed, int attempt, bool core, bool adapter, int pnpCode, long pnpStatus, int nodeSlot) {
        // A missing or malformed EventId is replaced by a new GUID, so every payload carries one.
        string eventId = GuidValue(d.EventId);
        if (eventId.Length == 0) eventId = Guid.NewGuid().ToString("N");
        // Out-of-range numbers are clamped rather than dropped: elapsed -5 gives 0 and 900000
        // gives 600000, attempt is held to 0 through 10, nodeSlot to 0 through 32, pnpCode to -1
        // through 255, and an httpStatus outside 100 to 599 becomes 0. flowId and requestId become
        // empty unless they are valid GUIDs.
        var payload = new Dictionary<string, object> {
            { "schema", 2 }, { "eventId", eventId }, { "version", RuntimeBuild.Version },
            { "category", EnumValue(category, new string[] {
                "tun_timeout", "driver_load", "core_exit", "cleanup_busy", "auth_network", "auth_rejected",
                "update_download", "update_integrity", "cache_io", "network_conflict", "slow_connect", "unknown"}) },
            { "stage", EnumValue(stage, new string[] {
                "startup", "login", "register", "restore", "connect", "wait_adapter", "wait_cleanup", "launch_core",
                "verify_exit", "update", "repair", "logout", "shutdown", "runtime", "mobile", "cleanup", "request_config",
                "wait_device_release", "start_process", "verified", "policy_verify", "policy_validate", "config_write",
                "config_cache", "adapter_config", "startup_fence", "unknown"}) },
            { "osBuild", RuntimeBuild.OsBuild },
            { "elapsedMs", Math.Max(0L, Math.Min(600000L, elapsed)) },
            { "attempt", Math.Max(0, Math.Min(10, attempt)) },
            { "coreAlive", core }, { "adapterAlive", adapter },
            { "pnpCode", Math.Max(-1, Math.Min(255, pnpCode)) }, { "pnpStatus", Math.Max(-1L, Math.Min(uint.MaxValue, pnpStatus)) },
            { "flowId", GuidValue(d.FlowId) }, { "requestId", GuidValue(d.RequestId) }, { "nodeSlot", Math.Max(0, Math.Min(32, nodeSlot)) },
            { "endpoint", EnumValue(d.Endpoint, new string[] { "primary", "backup", "download", "unknown" }) },
            { "operation", EnumValue(d.Operation, new string[] { "login", "register", "connect_config", "account", "update_manifest", "update_download", "usage", "device", "mobile", "other", "unknown" }) },
            { "httpStatus", d.HttpStatus >= 100 && d.HttpStatus <= 599 ? d.HttpStatus : 0 },
            { "network", EnumValue(d.Network, new string[] {
                "timeout", "dns_failure", "tls_trust", "tls_handshake", "connect_failure", "connection_lost", "canceled", "http_response",
                "configuration_field_missing", "configuration_type_invalid", "configuration_parse_failed", "local_access_denied", "local_io_failure",
                "crypto_failure", "startup_busy", "unexpected_exception", "unknown"}) },
            { "reason", EnumValue(d.Reason, new string[] {
                "invalid_response", "session_expired", "device_revoked", "invalid_credentials", "line_expired", "quota_exhausted", "line_not_assigned",
                "configuration_missing", "policy_invalid", "policy_missing", "device_limit", "standby_read_only", "version_required", "rate_limited",
                "server_error", "auth_rejected", "request_rejected", "adapter_timeout", "core_exit", "timeout", "dns_failure", "tls_trust",
                "tls_handshake", "connect_failure", "connection_lost", "canceled", "http_response", "configuration_field_missing", "configuration_type_invalid",
                "configuration_parse_failed", "local_access_denied", "local_io_failure", "crypto_failure", "startup_busy", "unexpected_exception", "unknown"}) }
        };
        // Per-request fields are added only when an API name was attached and the slot is 1 to 4,
        // the range Slot gives for recognized URLs; Api is normalized again, and Outcome collapses
        // to recovered or failure.
        if (d.Api.Length > 0 && d.EndpointSlot >= 1 && d.EndpointSlot <= 4) {
            payload["api"] = DiagnosticFault.ApiName(d.Api);
            payload["endpointSlot"] = d.EndpointSlot;
            payload["outcome"] = d.Outcome == "recovered" ? "recovered" : "failure";
        }
        // Exception details appear only once Describe has filled ExceptionType, and both symbols
        // are sanitized again to the same limits Describe used.
        if (d.ExceptionType.Length > 0) {
            payload["exceptionType"] = DiagnosticFault.SafeSymbol(d.ExceptionType, 160);
            payload["exceptionHResult"] = d.ExceptionHResult;
            payload["throwSite"] = DiagnosticFault.SafeSymbol(d.ThrowSite, 192);
        }
        return payload;
    }
    /// <summary>
    /// Accepts only the 32-hex-digit form without dashes and returns it in lowercase; anything
    /// else, including null, gives empty.
    /// </summary>
    static string GuidValue(string value) {
        Guid parsed;
        if (!Guid.TryParseExact(value, "N", out parsed)) return "";
        return parsed.ToString("N");
    }
    /// <summary>
    /// Expects a dictionary from Build, because indexing throws if any of the twelve keys is
    /// missing; request, endpoint, reason and exception fields are left out.
    /// </summary>
    public static Dictionary<string, object> Legacy(Dictionary<string, object> source) {
        var legacy = new Dictionary<string, object>();
        foreach (var name in new[] { "schema", "eventId", "version", "category", "stage", "osBuild", "elapsedMs", "attempt", "coreAlive", "adapterAlive", "pnpCode", "pnpStatus" }) legacy[name] = source[name];
        legacy["schema"] = 1;
        return legacy;
    }
}
