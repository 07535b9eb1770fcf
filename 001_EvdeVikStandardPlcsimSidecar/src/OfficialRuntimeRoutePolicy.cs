namespace EvdeVik.StandardPlcsimSidecar;

internal static class OfficialRuntimeRoutePolicy
{
    /// <summary>
    /// The official route is verified for S7-1500 and S7-1200 G2, and needs the runtime API in the
    /// install folder and a 64-bit process to load its x64 assembly.
    /// </summary>
    public static bool ShouldUseOfficialRuntime(string? version, string family, bool runtimeApiSupported, bool is64BitProcess) =>
        version is not null && family is ("s7-1500" or "s7-1200-g2") && runtimeApiSupported && is64BitProcess;
}
