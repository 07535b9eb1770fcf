using EvdeVik.TiaOpennessBridge.Models;
using EvdeVik.TiaOpennessBridge.Private;

namespace EvdeVik.TiaOpennessBridge.Public {
    // Declared here; written by its own issue.
    internal static class StatusCommand {
        public static BridgeResult Run(BridgeCommandRequest request) {
            return PrivateCommandContract.NotImplemented(request);
        }
    }
}
