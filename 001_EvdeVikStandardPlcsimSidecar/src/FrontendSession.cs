namespace EvdeVik.StandardPlcsimSidecar;

// Declared here so the sidecar builds; written by its own issue (S4).
internal sealed record FrontendSession(
    string Key,
    string TiaVersion,
    string Family,
    string InstallBin,
    string StorageDirectory,
    int HolderPid,
    int HolderPort,
    string HolderToken);
