/// <summary>
/// One failure's diagnostic fields, shared by DiagnosticFault, DiagnosticWire, DiagnosticOutbox and
/// ErrorReporting. Text fields start empty so the wire builder never meets null.
/// </summary>
public sealed class DiagnosticSnapshot {
    public string EventId = "", FlowId = "", RequestId = "", Endpoint = "", Operation = "", Network = "", Api = "", Outcome = "";
    public string Reason = "unknown", LocalMessage = "", ExceptionType = "", ThrowSite = "", SessionHash = "", LoginHash = "";
    public int HttpStatus, EndpointSlot, ExceptionHResult;
    public bool JsonError, IdentityBound, Captured;
}
