namespace EvdeVik.StandardPlcsimSidecar;

/// <summary>The holder's one Ready line: what it registered and powered on, or why it could not.</summary>
internal sealed record OfficialRuntimeReady(
    bool Ok,
    string InstanceName,
    int ProcessId,
    string? OperatingState,
    string[] ControllerIp,
    string? PowerOnResult,
    string? Error);
