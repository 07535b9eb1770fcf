namespace EvdeVik.StandardPlcsimSidecar;

/// <summary>A managed simulator recorded under its version/family key in the sessions store.</summary>
internal sealed record SimulationSession(
    string Key,
    string TiaVersion,
    string Family,
    string Bin,
    string StorageDirectory,
    string Backend,
    int Port,
    int HostPid,
    DateTimeOffset StartedUtc,
    string? OfficialInstanceName = null,
    int? OfficialRuntimePid = null,
    int? RuntimeHolderPid = null);
