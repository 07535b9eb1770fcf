using System.Diagnostics;

namespace EvdeVik.StandardPlcsimSidecar;

// Declared here so the sidecar builds; written by its own issue (S2), except the runtime API's file name.
internal static class OfficialRuntimeHolder
{
    public static string RuntimeApiPath(string bin) => Path.Combine(bin, "Siemens.Simatic.Simulation.Runtime.Api.x64.dll");

    public static bool IsSupported(string bin) => File.Exists(RuntimeApiPath(bin));

    public static bool IsAvailable(string? bin) => throw new NotImplementedException();

    public static bool IsOfficial(SimulationSession session) => throw new NotImplementedException();

    public static Task<(Process Process, OfficialRuntimeReady Ready)> StartAsync(
        SimulationInstallation installation, string family, string instanceName, string storageDirectory) =>
        throw new NotImplementedException();

    public static void RequestStop(SimulationSession session) => throw new NotImplementedException();

    public static OfficialRuntimeClient Connect(SimulationSession session) => throw new NotImplementedException();
}
