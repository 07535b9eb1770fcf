namespace EvdeVik.StandardPlcsimSidecar;

/// <summary>Bin is the resolved install folder; Code and Message are empty when Ok.</summary>
internal sealed record InstallResolution(bool Ok, string? Bin, string Code, string Message, object Details);

internal sealed record SimulationInstallation(
    string Version,
    string Bin,
    string RuntimeExe,
    string? LegacyExe,
    string? ProductVersion);
