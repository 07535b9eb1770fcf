namespace EvdeVik.StandardPlcsimSidecar;

/// <summary>
/// A session the desktop front end presents in the frontend-sessions store: its holder process, the
/// loopback port of the holder listener and the token every request to it carries.
/// </summary>
internal sealed record FrontendSession(
    string Key,
    string TiaVersion,
    string Family,
    string InstallBin,
    string StorageDirectory,
    int HolderPid,
    int HolderPort,
    string HolderToken);
