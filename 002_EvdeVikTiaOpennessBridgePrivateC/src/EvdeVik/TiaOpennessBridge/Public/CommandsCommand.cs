using System;
using System.Collections.Generic;
using System.Linq;
using EvdeVik.TiaOpennessBridge.Models;

namespace EvdeVik.TiaOpennessBridge.Public {
    /// <summary>The static command contract: every CapabilityMatrix entry, and every command name the program dispatches.</summary>
    internal static class CommandsCommand {
        // Dispatched by Program but not described in the CapabilityMatrix.
        private static readonly String[] UndescribedCommands = {
            "plcsim-advanced-get-cycle-time",
            "plcsim-advanced-set-cycle-time",
            "plcsim-advanced-process-event",
            "plcsim-advanced-memory-reset",
            "plcsim-advanced-scan-status",
            "plcsim-advanced-set-operating-mode",
            "plcsim-advanced-pull-or-plug-event",
            "plcsim-advanced-run-to-next-sync-point",
            "plcsim-advanced-start-processing",
            "plcsim-advanced-retrieve-storage",
            "plcsim-advanced-archive-storage",
            "plcsim-advanced-cleanup-storage-path",
            "plcsim-advanced-rack-or-station-fault-event",
        };

        public static IReadOnlyList<String> CommandNames { get; } =
            CapabilityMatrix.All.Select(entry => entry.Command).Concat(UndescribedCommands).Distinct(StringComparer.Ordinal).ToArray();

        public static Object Run(BridgeCommandRequest request) {
            return BridgeResult.Success("commands", new {
                schema = "evdevik.tia-openness-bridge.commands.v1",
                commandCount = CommandNames.Count,
                commands = CommandNames,
                capabilities = CapabilityMatrix.All.Select(entry => new {
                    command = entry.Command,
                    layer = entry.Layer,
                    status = entry.Status,
                    claimable = CapabilityMatrix.IsClaimable(entry),
                    requiresLocalValidation = CapabilityMatrix.RequiresLocalValidation(entry),
                    route = entry.Route,
                    adapter = entry.Adapter,
                    requires = entry.Requires ?? new String[0],
                    languages = entry.Languages ?? new String[0],
                    matureEvidence = entry.MatureEvidence ?? new String[0],
                }).ToArray(),
            });
        }
    }
}
