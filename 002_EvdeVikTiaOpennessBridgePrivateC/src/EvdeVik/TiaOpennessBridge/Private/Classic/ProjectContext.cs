using EvdeVik.TiaOpennessBridge.Models;

namespace EvdeVik.TiaOpennessBridge.Private.Classic
{
    /// <summary>
    /// What an attach hands the adapter: the portal, its process and the open project, or the
    /// failure that stopped it, given back as the calling command's own failure.
    /// </summary>
    internal sealed class ProjectContext
    {
        public bool Ok { get; private set; }
        public object Portal { get; private set; }
        public int ProcessId { get; private set; }
        public string Mode { get; private set; }
        public object Project { get; private set; }
        public string ProjectName { get; private set; }
        public BridgeResult Failure { get; private set; }

        public static ProjectContext Attached(object portal, int processId, string mode, object project, string projectName)
        {
            return new ProjectContext { Ok = true, Portal = portal, ProcessId = processId, Mode = mode, Project = project, ProjectName = projectName };
        }

        public static ProjectContext Failed(BridgeResult failure)
        {
            return new ProjectContext { Ok = false, Failure = failure };
        }

        public BridgeResult ToFailure(string stage)
        {
            var error = Failure?.Error;
            var result = BridgeResult.Failure(stage, error?.Code ?? "TIA_ATTACH_FAILED", error?.Message ?? "No attached TIA Portal project.", error?.Details, Failure?.Status ?? "failed");
            result.Error.Diagnosis = error?.Diagnosis;
            return result;
        }
    }
}
