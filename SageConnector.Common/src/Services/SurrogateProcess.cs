namespace SageConnector.Common.Services;

/// <summary>
/// Minimal facts usually available for a process from Win32_Process, without putting WMI into
/// Common. <paramref name="StartedUtc"/> is optional because CIM exposes it as a CIM_DateTime and
/// WMI callers may not have one ready.
/// </summary>
public sealed record SurrogateProcess(
    int Pid,
    string Name,
    string CommandLine,
    string OwnerSid,
    DateTime? StartedUtc);
