namespace EvdeVik.StandardPlcsimSidecar;

/// <summary>One session record as the inventory saw it, with the holder PIDs it names.</summary>
internal sealed record HolderSessionFact(
    string Store,
    string Key,
    string RecordPath,
    string? TiaVersion,
    string? Family,
    string? StorageDirectory,
    IReadOnlyList<int> HolderPids);
