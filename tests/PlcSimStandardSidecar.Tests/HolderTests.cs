/*
 * Checks holder-doctor and holder-reclaim against an OfficialSession. Doctor sorts records and
 * holder processes into tracked, orphans, staleRecords and unverifiableRecords. Reclaim is refused
 * without confirm=true; with it, the tests expect an orphaned holder to be ended and a stale
 * official record to be deleted while frontend records stay. The class shares the holders
 * collection with FrontendTests, so the two never run in parallel.
 */
using System.Diagnostics;
using System.Text.Json;

namespace PlcSimStandardSidecar.Tests;

[Collection("holders")]
public class HolderTests
{
    private static JsonElement Reconciliation(JsonElement json) => json.GetProperty("data").GetProperty("reconciliation");

    [Fact]
    public void DoctorPairsTheSessionWithItsHolder()
    {
        using var session = new OfficialSession(program: false);
        var (exit, json) = session.Run("holder-doctor");
        Assert.Equal(0, exit);
        Assert.Equal("ok", json.GetProperty("status").GetString());
        // A healthy session yields exactly one tracked entry, whose pid and instance name match
        // the session.
        var tracked = Assert.Single(Reconciliation(json).GetProperty("tracked").EnumerateArray());
        Assert.Equal(session.HolderPid, tracked.GetProperty("process").GetProperty("pid").GetInt32());
        Assert.Equal("PLC_1", tracked.GetProperty("process").GetProperty("instanceName").GetString());
    }

    [Fact]
    public void ReclaimEndsAHolderWhoseRecordWasLost()
    {
        using var session = new OfficialSession(program: false);
        // The process handle is taken before the record goes, so the test can later check whether
        // the holder exited.
        using var holder = Process.GetProcessById(session.HolderPid);
        // With its record deleted, the still-running holder shows up as an orphan coded
        // HOLDER_NO_SESSION_RECORD.
        File.Delete(session.Record);
        var orphan = Assert.Single(Reconciliation(session.Run("holder-doctor").Json).GetProperty("orphans").EnumerateArray());
        Assert.Equal("HOLDER_NO_SESSION_RECORD", orphan.GetProperty("code").GetString());
        Assert.Equal(session.HolderPid, orphan.GetProperty("process").GetProperty("pid").GetInt32());

        // Without confirm the reclaim is refused and the orphan keeps running.
        Assert.Equal("SIDECAR_CONFIRMATION_REQUIRED", session.Run("holder-reclaim").Json.ErrorCode());
        Assert.False(holder.HasExited);
        var (exit, json) = session.Run("holder-reclaim", "confirm=true");
        Assert.Equal(0, exit);
        Assert.Equal(session.HolderPid, Assert.Single(json.GetProperty("data").GetProperty("endedHolderPids").EnumerateArray()).GetInt32());
        Assert.True(holder.HasExited);
    }

    [Fact]
    public void ReclaimRemovesAStaleRecordButNoFrontendOrUnverifiableOne()
    {
        using var session = new OfficialSession(program: false);
        // Kills the holder and waits, so the official record now points at a dead process.
        using (var holder = Process.GetProcessById(session.HolderPid))
        {
            holder.Kill();
            holder.WaitForExit();
        }
        var frontend = Path.Combine(session.State, "EvdeVik", "StandardPlcsimSidecar", "frontend-sessions");
        Directory.CreateDirectory(frontend);
        // The V19 record has holderPid 0; the V20 record points at the same dead holder pid.
        File.WriteAllText(Path.Combine(frontend, "V19_s7-1500.json"), """{"key":"V19_s7-1500","tiaVersion":"V19","family":"s7-1500","holderPid":0}""");
        File.WriteAllText(Path.Combine(frontend, "V20_s7-1500.json"), $$"""{"key":"V20_s7-1500","tiaVersion":"V20","family":"s7-1500","holderPid":{{session.HolderPid}}}""");

        var doctor = Reconciliation(session.Run("holder-doctor").Json);
        // Two stale entries are expected, both SESSION_HOLDER_NOT_RUNNING, and the pid-0 V19
        // record is the only unverifiable one.
        Assert.Equal(["SESSION_HOLDER_NOT_RUNNING", "SESSION_HOLDER_NOT_RUNNING"], doctor.GetProperty("staleRecords").EnumerateArray().Select(stale => stale.GetProperty("code").GetString()));
        Assert.Equal("V19_s7-1500", Assert.Single(doctor.GetProperty("unverifiableRecords").EnumerateArray()).GetProperty("session").GetProperty("key").GetString());

        var (exit, json) = session.Run("holder-reclaim", "confirm=true");
        Assert.Equal(0, exit);
        // Only the official session record is removed; both frontend record files remain in their
        // folder.
        Assert.Equal(session.Record, Assert.Single(json.GetProperty("data").GetProperty("removedRecords").EnumerateArray()).GetString());
        Assert.False(File.Exists(session.Record));
        Assert.Equal(2, Directory.GetFiles(frontend).Length);
    }
}
