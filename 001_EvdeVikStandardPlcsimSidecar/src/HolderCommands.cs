/*
 * Recognizes the holder subcommand and runs the two maintenance commands that compare live holder
 * processes with session records. Both build a reconciliation of a process inventory against a
 * session inventory. holder-doctor only reports it. holder-reclaim, once confirmed, takes a fresh
 * one, ends each orphan holder and deletes each stale simulation record, rechecking each one just
 * before acting. The reply lists only what was actually ended or removed.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace EvdeVik.StandardPlcsimSidecar;

/// <summary>The holder subcommand (this executable re-launched as a holder) and the commands that reconcile holders with session records.</summary>
internal static class HolderCommands
{
    public const string Doctor = "holder-doctor";
    public const string Reclaim = "holder-reclaim";

    public static bool IsHolder(string? command) => string.Equals(command, OfficialRuntimeHolder.HolderCommand, StringComparison.OrdinalIgnoreCase);

    /// <summary>holder-doctor or holder-reclaim; null for any other command.</summary>
    public static Envelope? Maintain(CommandRequest request) => request.Command switch
    {
        Doctor => Diagnose(),
        Reclaim => ReclaimHolders(request),
        _ => null,
    };

    /// <summary>One reconciliation pass, reported without changing anything.</summary>
    private static Envelope Diagnose()
    {
        var reconciliation = Reconcile();
        // Status is "ok" only when the pass found no orphans and no stale records; one orphan and
        // no stale records gives "reclaimable".
        return Envelope.Success(Doctor, new
        {
            Reconciliation = reconciliation,
            Note = "Nothing was changed. Orphan holders and stale records are what holder-reclaim confirm=true acts on; unverifiable records and unclassified processes are only reported."
        }, reconciliation.Orphans.Length + reconciliation.StaleRecords.Length == 0 ? "ok" : "reclaimable");
    }

    /// <summary>Ends the orphan holders and removes the stale records that a fresh reconciliation proves.</summary>
    private static Envelope ReclaimHolders(CommandRequest request)
    {
        if (!request.Confirmed)
        {
            return Envelope.Failure(Reclaim, "SIDECAR_CONFIRMATION_REQUIRED", "Reclaiming ends orphan holder processes and removes stale session records; pass confirm=true.");
        }

        // Taken after confirmation so it acts on the present state, not on an earlier
        // holder-doctor report.
        var reconciliation = Reconcile();
        return Envelope.Success(Reclaim, new
        {
            EndedHolderPids = reconciliation.Orphans.Where(orphan => TryEnd(orphan.Process)).Select(orphan => orphan.Process.Pid).ToArray(),
            RemovedRecords = reconciliation.StaleRecords.Where(TryRemove).Select(stale => stale.Session.RecordPath).ToArray(),
            Reconciliation = reconciliation,
            Note = "An orphan was ended only while its PID still carried the start time captured with it; a stale record was removed only from the sidecar's own store and only while it still named the same PIDs. Everything else was left untouched."
        }, "ok");
    }

    private static HolderReconciliation Reconcile() =>
        HolderReconciler.Reconcile(HolderProcessInventory.Capture(), HolderSessionInventory.Capture());

    private static bool TryEnd(HolderProcessFact holder)
    {
        try
        {
            using var process = Process.GetProcessById(holder.Pid);
            // A missing captured start time leaves the process running, and so does a PID that now
            // shows another start time because the id was reused.
            if (holder.StartedUtc is null || new DateTimeOffset(process.StartTime.ToUniversalTime(), TimeSpan.Zero) != holder.StartedUtc)
            {
                return false;
            }
            process.Kill(entireProcessTree: true);
            // Counts as ended only if the tree exits within ten seconds.
            return process.WaitForExit(TimeSpan.FromSeconds(10));
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return false;
        }
    }

    /// <summary>Front-end records are only read by the sidecar, so they are never removed here.</summary>
    private static bool TryRemove(StaleHolderRecord stale)
    {
        var current = stale.Session.Store == HolderSessionFacts.SimulationStore ? StoreFiles.Load<SimulationSession>(stale.Session.RecordPath) : null;
        // The record is reread, and if its holder PIDs changed since the pass, in content or
        // order, it is kept.
        if (current is null || !HolderSessionFacts.From(current, stale.Session.RecordPath).HolderPids.SequenceEqual(stale.Session.HolderPids))
        {
            return false;
        }
        File.Delete(stale.Session.RecordPath);
        return true;
    }
}
