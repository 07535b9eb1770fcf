namespace EvdeVik.StandardPlcsimSidecar;

internal static class HolderSessionFacts
{
    public const string SimulationStore = "sessions";
    public const string FrontendStore = "frontend-sessions";

    /// <summary>
    /// Builds the PID list in address order with no duplicates and no non-positive PIDs; an empty
    /// list makes the record unverifiable during reconciliation.
    /// </summary>
    public static HolderSessionFact From(SimulationSession session, string recordPath)
    {
        var pids = new List<int>();
        // A session bound to an official instance addresses its official runtime process first;
        // the host PID stands in when no runtime PID was recorded. The runtime holder PID, when
        // present, follows.
        if (!string.IsNullOrWhiteSpace(session.OfficialInstanceName))
        {
            // A recorded runtime PID of zero is not replaced by HostPid, because ?? only falls
            // back on null; the zero is then dropped.
            var official = session.OfficialRuntimePid ?? session.HostPid;
            if (official > 0)
            {
                pids.Add(official);
            }
        }

        if (session.RuntimeHolderPid is { } holder && holder > 0 && !pids.Contains(holder))
        {
            pids.Add(holder);
        }

        return new HolderSessionFact(
            SimulationStore,
            session.Key,
            recordPath,
            session.TiaVersion,
            session.Family,
            session.StorageDirectory,
            pids);
    }

    /// <summary>
    /// Frontend records carry at most one holder PID; a non-positive value gives an empty list.
    /// </summary>
    public static HolderSessionFact From(FrontendSession session, string recordPath) =>
        new(
            FrontendStore,
            session.Key,
            recordPath,
            session.TiaVersion,
            session.Family,
            session.StorageDirectory,
            session.HolderPid > 0 ? [session.HolderPid] : []);
}
