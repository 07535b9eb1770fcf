namespace EvdeVik.StandardPlcsimSidecar;

// Declared here so the sidecar builds; written by its own issue (S2).
internal sealed record OfficialRuntimeReady(
    bool Ok,
    string InstanceName,
    int ProcessId,
    string? OperatingState,
    string[] ControllerIp,
    string? PowerOnResult,
    string? Error);
