/*
 * Sorts one snapshot of live processes and persisted session records into tracked pairings, orphan
 * holders, stale records, unverifiable records and unclassified processes. Reconcile makes two
 * passes. The first walks the processes: it sets aside those outside the product directory or not
 * running a holder subcommand, then pairs each remaining holder with a record that lists its PID
 * and whose version, family and storage directory do not contradict it. The second pass walks the
 * records and skips any record paired in the first pass. It judges the rest against the
 * unclassified processes and the full process list.
 */
namespace EvdeVik.StandardPlcsimSidecar;

/// <summary>
/// The first pass puts each process in exactly one of Orphans, Tracked or Unclassified. A record
/// can appear in several Tracked pairings when more than one agreeing process carries one of its
/// PIDs.
/// </summary>
internal sealed record HolderReconciliation(
    OrphanHolder[] Orphans,
    StaleHolderRecord[] StaleRecords,
    UnverifiableHolderRecord[] UnverifiableRecords,
    HolderPairing[] Tracked,
    HolderProcessFact[] Unclassified);

internal static class HolderReconciler
{
    /// <summary>
    /// These reason codes go on OrphanHolder and StaleHolderRecord entries, next to a
    /// human-readable explanation.
    /// </summary>
    public const string OrphanNoRecord = "HOLDER_NO_SESSION_RECORD";
    public const string OrphanRecordMismatch = "HOLDER_SESSION_RECORD_MISMATCH";
    public const string StaleProcessGone = "SESSION_HOLDER_NOT_RUNNING";
    public const string StalePidReused = "SESSION_HOLDER_PID_REUSED";

    public static HolderReconciliation Reconcile(
        IReadOnlyList<HolderProcessFact> processes,
        IReadOnlyList<HolderSessionFact> sessions)
    {
        var orphans = new List<OrphanHolder>();
        var pairings = new List<HolderPairing>();
        var unclassified = new List<HolderProcessFact>();
        // Pairings are tracked by record path, ignoring case, so two facts whose paths differ only
        // in letter case count as one reconciled record.
        var reconciledRecords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var process in processes)
        {
            if (!process.ExecutableInsideProductDirectory)
            {
                // The `??` keeps any gap the process already carries, such as
                // "image-path-unavailable". The second pass depends on those specific gaps
                // surviving here.
                unclassified.Add(process with {
                    IdentityGap = process.IdentityGap ?? "executable-outside-product-directory",
                });
                continue;
            }

            if (!HolderCommands.IsHolder(process.HolderCommand))
            {
                unclassified.Add(process with {
                    IdentityGap = process.IdentityGap ?? "not-a-holder-subcommand",
                });
                continue;
            }

            // Records are tried in list order, so when several agree with the process the first
            // one wins.
            var matching = sessions.FirstOrDefault(session =>
                session.HolderPids.Contains(process.Pid) && Agrees(session, process));
            if (matching is not null)
            {
                pairings.Add(new HolderPairing(matching, process));
                // Remembering the path keeps the second pass from calling this record stale or
                // unverifiable.
                reconciledRecords.Add(matching.RecordPath);
                continue;
            }

            // A PID match alone means some record lists this PID but contradicts the process's
            // identity, which gives the mismatch code. With no PID match at all, the orphan gets
            // the no-record code.
            var pidSession = sessions.FirstOrDefault(session =>
                session.HolderPids.Contains(process.Pid));
            orphans.Add(pidSession is null
                ? new OrphanHolder(
                    process,
                    OrphanNoRecord,
                    "A live EvdeVik holder owns a simulator instance, but no session record refers to its PID, so no session command can reach it.")
                : new OrphanHolder(
                    process,
                    OrphanRecordMismatch,
                    $"A live EvdeVik holder carries this PID, but session record '{pidSession.Key}' describes a different holder identity, so the record cannot address this process."));
        }

        // A record is removable only with evidence that the holder process it names is gone or
        // reused. A record that names no holder PID offers no such evidence; calling it "gone"
        // because this snapshot never saw it could destroy a live holder's authority. Such records
        // are surfaced as unverifiable and left untouched instead.
        var staleRecords = new List<StaleHolderRecord>();
        var unverifiable = new List<UnverifiableHolderRecord>();
        foreach (var session in sessions)
        {
            if (reconciledRecords.Contains(session.RecordPath))
            {
                continue;
            }

            if (session.HolderPids.Count == 0)
            {
                unverifiable.Add(new UnverifiableHolderRecord(
                    session,
                    "The record claims no sidecar-owned holder process, so its liveness cannot be decided from holder evidence. It was neither called stale nor removed."));
                continue;
            }

            // A sidecar-named process whose image path or command line could not be read may be
            // this record's holder, so its PID is no evidence that the holder is gone.
            if (unclassified.Any(process =>
                    process.IdentityGap is "image-path-unavailable" or "command-line-unavailable" &&
                    session.HolderPids.Contains(process.Pid)))
            {
                unverifiable.Add(new UnverifiableHolderRecord(
                    session,
                    "A live sidecar-named process carries the recorded PID, but its identity could not be read, so the record was neither called stale nor removed."));
                continue;
            }

            // The process searched for here is a product holder that carries one of the record's
            // PIDs but was not paired with this record. For example, a record listing PID 200
            // whose holder 200 reports another storage directory gets SESSION_HOLDER_PID_REUSED.
            // If no such process exists, the record gets SESSION_HOLDER_NOT_RUNNING.
            var reused = processes.FirstOrDefault(process =>
                process.ExecutableInsideProductDirectory &&
                HolderCommands.IsHolder(process.HolderCommand) &&
                session.HolderPids.Contains(process.Pid));
            staleRecords.Add(reused is null
                ? new StaleHolderRecord(
                    session,
                    StaleProcessGone,
                    "No live EvdeVik holder carries the PID recorded by this session, so the record addresses nothing.")
                : new StaleHolderRecord(
                    session,
                    StalePidReused,
                    $"The recorded PID {reused.Pid} now belongs to a different EvdeVik holder, so this record addresses the wrong process."));
        }

        return new HolderReconciliation(
            orphans.ToArray(),
            staleRecords.ToArray(),
            unverifiable.ToArray(),
            pairings.ToArray(),
            unclassified.ToArray());
    }

    private static bool Agrees(HolderSessionFact session, HolderProcessFact process) =>
        // A contradicting attribute disproves sameness — but only when both sides carry a value;
        // an absent fact agrees with anything.
        !Contradicts(session.TiaVersion, process.TiaVersion) &&
        !ContradictsFamily(session.Family, process.Family) &&
        !ContradictsPath(session.StorageDirectory, process.StorageDirectory);

    /// <summary>
    /// Both values are trimmed and compared ignoring case, so " v17 " and "V17" agree while "V17"
    /// and "V18" contradict.
    /// </summary>
    private static bool Contradicts(string? left, string? right) =>
        !string.IsNullOrWhiteSpace(left) &&
        !string.IsNullOrWhiteSpace(right) &&
        !left.Trim().Equals(right.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Family values are passed through SessionIdentity.NormalizeFamily before the case-insensitive
    /// comparison.
    /// </summary>
    private static bool ContradictsFamily(string? left, string? right) =>
        !string.IsNullOrWhiteSpace(left) &&
        !string.IsNullOrWhiteSpace(right) &&
        !SessionIdentity.NormalizeFamily(left).Equals(
            SessionIdentity.NormalizeFamily(right),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// SamePath returns false when a path cannot be normalized, so two non-blank paths where either
    /// fails to parse count as a contradiction.
    /// </summary>
    private static bool ContradictsPath(string? left, string? right) =>
        !string.IsNullOrWhiteSpace(left) &&
        !string.IsNullOrWhiteSpace(right) &&
        !SamePath(left, right);

    /// <summary>
    /// Blank input gives false here. The contradiction helpers above treat blank input as
    /// agreement.
    /// </summary>
    public static bool SamePath(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        try
        {
            // After normalization, "C:\Sim\" and "c:\sim" compare equal.
            return Normalize(left).Equals(Normalize(right), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// GetFullPath resolves relative segments and ".." against the current directory before the
    /// trailing separator is dropped.
    /// </summary>
    private static string Normalize(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
}
