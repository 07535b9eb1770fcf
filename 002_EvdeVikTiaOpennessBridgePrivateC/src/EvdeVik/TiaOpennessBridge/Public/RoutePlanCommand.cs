using System;
using System.Collections.Generic;
using System.Linq;
using EvdeVik.TiaOpennessBridge.Models;
using EvdeVik.TiaOpennessBridge.Private.Classic;

namespace EvdeVik.TiaOpennessBridge.Public {
    // Which adapter each detected version would use, and which commands may be claimed on it. Public
    // commands need no engineering session; private ones run through the version's adapter, so none
    // of them may be claimed where the version's Siemens.Engineering files are missing.
    internal static class RoutePlanCommand {
        public static BridgeResult Run(BridgeCommandRequest request) {
            var privateCommands = CapabilityMatrix.All.Where(entry => entry.Layer == "private").ToArray();
            return BridgeResult.Success("routes", new {
                schema = "evdevik.tia-openness-bridge.routes.v1",
                publicCommands = Plan(CapabilityMatrix.All.Where(entry => entry.Layer != "private"), true),
                versions = ClassicTiaRuntime.FindInstalledVersions().Select(version => new {
                    version = version.Version,
                    adapterId = version.AdapterId,
                    apiLayout = version.ApiLayout,
                    apiVersion = version.ApiVersion,
                    apiFound = version.ApiFound,
                    commands = Plan(privateCommands, version.ApiFound),
                }).ToArray(),
            });
        }

        private static Object Plan(IEnumerable<CapabilityDescriptor> entries, Boolean apiFound) {
            return new {
                claimable = entries.Where(entry => apiFound && CapabilityMatrix.IsClaimable(entry)).Select(entry => entry.Command).ToArray(),
                requiresLocalValidation = entries.Where(CapabilityMatrix.RequiresLocalValidation).Select(entry => entry.Command).ToArray(),
                apiMissing = entries.Where(entry => !apiFound && CapabilityMatrix.IsClaimable(entry)).Select(entry => entry.Command).ToArray(),
            };
        }
    }
}
