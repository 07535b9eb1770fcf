namespace EvdeVik.StandardPlcsimSidecar;

// Declared here so the sidecar builds; written by its own issue (S3).
internal sealed record HolderProcessFact(
    int Pid,
    string ExecutablePath,
    bool ExecutableInsideProductDirectory,
    DateTimeOffset? StartedUtc,
    string? HolderCommand,
    string? TiaVersion,
    string? Family,
    string? StorageDirectory,
    string? InstanceName,
    string? IdentityGap);
