/// <summary>
/// Holds query results for one device; StatusQueryResult starts at uint.MaxValue until assigned,
/// and Summary joins every field into one line, printing ProblemStatus as eight hex digits or
/// "unknown" when null.
/// </summary>
sealed class TunnelDeviceState { internal bool Known; internal bool Present; internal uint Problem; internal uint QueryResult; internal uint StatusQueryResult=uint.MaxValue; internal uint StatusPropertyType; internal uint StatusPropertySize; internal uint? ProblemStatus; internal string Summary{get{return "pnpKnown="+Known+" pnpPresent="+Present+" pnpCode="+Problem+" pnpStatus="+(ProblemStatus.HasValue?"0x"+ProblemStatus.Value.ToString("X8"):"unknown")+" queryResult="+QueryResult+" statusQueryResult="+StatusQueryResult+" statusType="+StatusPropertyType+" statusSize="+StatusPropertySize;}} }
/// <summary>
/// Exception that keeps the TunnelDeviceState it was thrown with, so a catcher can read Device or
/// its Summary alongside the message.
/// </summary>
sealed class TunnelDeviceFailure:System.Exception { internal readonly TunnelDeviceState Device; internal TunnelDeviceFailure(string message,TunnelDeviceState device):base(message){Device=device;} }
