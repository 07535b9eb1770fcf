namespace EvdeVik.StandardPlcsimSidecar;

/// <summary>One sidecar-named process as the inventory saw it; IdentityGap says why it cannot count as a product holder.</summary>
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
