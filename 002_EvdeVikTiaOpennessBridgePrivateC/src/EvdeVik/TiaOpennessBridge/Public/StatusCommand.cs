/*
 * Reports installed TIA versions from ClassicTiaRuntime and any running Portal processes; it only
 * reads machine state.
 */
using System.Diagnostics;
using System.Linq;
using EvdeVik.TiaOpennessBridge.Models;
using EvdeVik.TiaOpennessBridge.Private.Classic;

namespace EvdeVik.TiaOpennessBridge.Public {
    // Local machine inspection only (registry, process list, PublicAPI files); no TIA mutation.
    internal static class StatusCommand {
        public static BridgeResult Run(BridgeCommandRequest request) {
            var installed = ClassicTiaRuntime.FindInstalledVersions();
            // Sorting by process id keeps the list order stable between calls.
            var portals = Process.GetProcessesByName("Siemens.Automation.Portal").OrderBy(process => process.Id).Select(process => new { id = process.Id, processName = process.ProcessName }).ToArray();
            return BridgeResult.Success("status", new {
                schema = "evdevik.tia-openness-bridge.status.v1",
                registryKey = @"HKLM\" + ClassicTiaRuntime.OpennessKey,
                installedVersions = installed.Select(version => new {
                    version = version.Version,
                    registryKey = version.RegistryKey,
                    apiVersion = version.ApiVersion,
                    adapterId = version.AdapterId,
                    apiLayout = version.ApiLayout,
                    assemblyPaths = version.AssemblyPaths,
                    apiFound = version.ApiFound,
                }).ToArray(),
                engineeringApiFound = installed.Any(version => version.ApiFound),
                portalRunning = portals.Length > 0,
                portalProcesses = portals,
            });
        }
    }
}
