namespace EvdeVik.StandardPlcsimSidecar;

// Declared here so the sidecar builds; written by its own issue (S3).
internal sealed record HolderSessionFact(
    string Store,
    string Key,
    string RecordPath,
    string? TiaVersion,
    string? Family,
    string? StorageDirectory,
    IReadOnlyList<int> HolderPids);
