/*
 * Integration tests that drive the built sidecar executable against a copied runtime API library
 * and check the JSON envelopes it returns. OfficialSession prepares a state folder and an install
 * folder. Unless told not to, it seeds a storage folder with tag and hardware files, then starts
 * an instance named PLC_1. On Dispose it stops the instance and kills the holder process if that
 * survives. OfficialRuntimeTests share one such session through a class fixture, so writes and CPU
 * state carry over between tests, while the lifecycle tests build their own sessions because they
 * stop them. Both classes join the holders collection, so xUnit runs them one after another.
 */
using System.Diagnostics;
using System.Text.Json;

namespace PlcSimStandardSidecar.Tests;

/// <summary>
/// Every class that starts holders is in this collection: holder-reclaim ends any orphan holder of
/// the test executable's folder, so no other test's holder may run meanwhile.
/// </summary>
[CollectionDefinition("holders")]
public class HolderCollection;

/// <summary>One state folder, an install folder holding the runtime API stand-in, and the session's holder, ended on Dispose.</summary>
public sealed class OfficialSession : IDisposable
{
    /// <summary>
    /// State is the data home of every sidecar run, so session records are written under it.
    /// </summary>
    public readonly string State = Sidecar.TempFolder();
    /// <summary>
    /// Holds only the copied runtime API library and is passed as install-bin on each run.
    /// </summary>
    public readonly string Install = Sidecar.TempFolder();
    public readonly string Storage;
    /// <summary>
    /// Envelope from the constructor's start call; HolderPid reads the holder's pid from it.
    /// </summary>
    public readonly JsonElement Started;

    public OfficialSession() : this(program: true) { }

    /// <summary>
    /// With program false no storage folder is created, and the lifecycle test expects that to
    /// leave the CPU not runnable.
    /// </summary>
    internal OfficialSession(bool program)
    {
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Siemens.Simatic.Simulation.Runtime.Api.x64.dll"), Path.Combine(Install, "Siemens.Simatic.Simulation.Runtime.Api.x64.dll"));
        Storage = Path.Combine(State, "storage");
        if (program)
        {
            Directory.CreateDirectory(Storage);
            File.WriteAllText(Path.Combine(Storage, "tags.txt"), "Speed;M;2;Int\n");
            // Hardware identifier 257 here is the one the fault test pulls and plugs; 999 is not
            // listed and is refused.
            File.WriteAllText(Path.Combine(Storage, "hardware.txt"), "257;16\n");
        }
        (_, Started) = Run("start", "instance-name=PLC_1", "storage-directory=" + Storage, "confirm=true");
    }

    /// <summary>
    /// Path of the session record the sidecar writes under State; the stale-record test edits this
    /// file in place.
    /// </summary>
    public string Record => Path.Combine(State, "EvdeVik", "StandardPlcsimSidecar", "sessions", "V21_s7-1500.json");

    public int HolderPid => Started.GetProperty("data").GetProperty("session").GetProperty("hostPid").GetInt32();

    /// <summary>
    /// Fixed version, family and install options go before the caller's options, so every command
    /// addresses the same session.
    /// </summary>
    public (int ExitCode, JsonElement Json) Run(string command, params string[] options) =>
        Sidecar.Run(State, [command, "tia-version=V21", "family=s7-1500", "install-bin=" + Install, .. options]);

    public void Dispose()
    {
        // Stop runs first; the kill below only handles a holder that outlives it.
        Run("stop", "confirm=true");
        try
        {
            // GetProcessById throws ArgumentException when no process has that id, which is the
            // normal case after a clean stop; the name check keeps a reused pid that belongs to
            // another program from being killed.
            using var holder = Process.GetProcessById(HolderPid);
            if (holder.ProcessName.StartsWith("PlcSimStandardSidecar")) holder.Kill();
        }
        catch (ArgumentException)
        {
        }
    }
}

[Collection("holders")]
public class OfficialRuntimeTests(OfficialSession session) : IClassFixture<OfficialSession>
{
    private static JsonElement Data(JsonElement json) => json.GetProperty("data");

    [Fact]
    public void StartHoldsTheInstanceAndIsIdempotentPerName()
    {
        Assert.Equal("started", session.Started.GetProperty("status").GetString());

        // Lower-case plc_1 still matches the running instance and returns the same holder pid,
        // while a different name is refused with exit code 2.
        var (exit, again) = session.Run("start", "instance-name=plc_1", "confirm=true");
        Assert.Equal(0, exit);
        Assert.Equal("already-running", again.GetProperty("status").GetString());
        Assert.Equal(session.HolderPid, Data(again).GetProperty("session").GetProperty("hostPid").GetInt32());

        var (conflictExit, conflict) = session.Run("start", "instance-name=PLC_2", "confirm=true");
        Assert.Equal(2, conflictExit);
        Assert.Equal("SIDECAR_INSTANCE_CONFLICT", conflict.ErrorCode());
    }

    [Fact]
    public void StatusAttachesToTheHeldInstance()
    {
        var (exit, json) = session.Run("status");
        Assert.Equal(0, exit);
        Assert.True(Data(json).GetProperty("ownedRuntimeProcessAlive").GetBoolean());
        Assert.Equal("PLC_1", Data(json).GetProperty("instanceName").GetString());
    }

    [Fact]
    public void RunPutsTheCpuInRun()
    {
        var (exit, json) = session.Run("run", "confirm=true");
        Assert.Equal(0, exit);
        Assert.Equal("Run", Data(json).GetProperty("state").GetString());
    }

    [Fact]
    public void SetIpSetsTheControllerAddressAndRefusesNonIpv4()
    {
        var (exit, json) = session.Run("set-ip", "ip=127.0.0.1", "confirm=true");
        Assert.Equal(0, exit);
        Assert.Equal("127.0.0.1", Data(json).GetProperty("reportedInterfaceIps")[0].GetString());
        Assert.Equal("SIDECAR_IP_INVALID", session.Run("set-ip", "ip=300.1.2.3", "confirm=true").Json.ErrorCode());
        Assert.Equal("SIDECAR_IP_INVALID", session.Run("set-ip", "ip=::1", "confirm=true").Json.ErrorCode());
    }

    [Theory]
    [InlineData("input", "0A1B", "I")]
    [InlineData("output", "DEAD", "q")]
    [InlineData("memory", "04D2", "m")]
    public void ProcessValuesWrittenAreReadBack(string area, string hex, string alias)
    {
        // The write uses the short, mixed-case alias and the read uses the full name, so each case
        // also checks that both name the same area. Reading 4 bytes from offset 9 frames the two
        // written bytes: for example, 0A1B at 10–11 reads back as 000A1B00, which needs bytes 9
        // and 12 to still be zero in the shared session.
        Assert.Equal(0, session.Run("set-process-value", "area=" + alias, "byte-offset=10", "value-hex=" + hex, "confirm=true").ExitCode);
        var (exit, json) = session.Run("read-process-value", "area=" + area, "byte-offset=9", "byte-count=4");
        Assert.Equal(0, exit);
        Assert.Equal(area, Data(json).GetProperty("area").GetString());
        Assert.Equal("00" + hex + "00", Data(json).GetProperty("bytesHex").GetString());
    }

    [Fact]
    public void DataBlockWritesAreRefused() =>
        Assert.Equal("SIDECAR_OFFICIAL_DB_WRITE_UNSUPPORTED", session.Run("set-process-value", "area=db", "byte-offset=0", "value-hex=01", "confirm=true").Json.ErrorCode());

    [Fact]
    public void ReadOutputReadsTheOutputImage()
    {
        // Three bytes land at offsets 100–102; reading 2 bytes from 101 skips C0 and returns FFEE.
        session.Run("set-process-value", "area=output", "byte-offset=100", "value-hex=C0FFEE", "confirm=true");
        var (exit, json) = session.Run("read-output", "byte-offset=101", "byte-count=2");
        Assert.Equal(0, exit);
        Assert.Equal("FFEE", Data(json).GetProperty("bytesHex").GetString());
    }

    [Fact]
    public void TriggerFaultSendsTheEventAndDescribesRefusals()
    {
        // The CPU is put in Run here rather than relying on another test in this class having done
        // so on the shared session.
        session.Run("run", "confirm=true");
        Assert.Equal(0, session.Run("trigger-fault", "kind=pull", "hardware-identifier=257", "confirm=true").ExitCode);
        var (exit, json) = session.Run("trigger-fault", "kind=plug", "hardware-identifier=999", "confirm=true");
        Assert.Equal(2, exit);
        Assert.Equal("SIDECAR_FAULT_REJECTED", json.ErrorCode());
        // The runtime's own numeric error code is passed through as a string in error.details.
        Assert.Equal("-4", json.GetProperty("error").GetProperty("details").GetProperty("runtimeErrorCode").GetString());
        Assert.Equal(0, session.Run("trigger-fault", "kind=plug", "hardware-identifier=257", "confirm=true").ExitCode);
        Assert.Equal("SIDECAR_FAULT_KIND_INVALID", session.Run("trigger-fault", "kind=smash", "hardware-identifier=257", "confirm=true").Json.ErrorCode());
    }
}

[Collection("holders")]
public class OfficialRuntimeLifecycleTests
{
    [Fact]
    public void StopEndsTheHolderAndForgetsTheSession()
    {
        using var session = new OfficialSession(program: false);
        Assert.Equal("SIDECAR_CPU_NOT_RUNNABLE", session.Run("run", "confirm=true").Json.ErrorCode());
        // The handle is taken before stop so that HasExited can still be checked after the holder
        // is gone.
        using var holder = Process.GetProcessById(session.HolderPid);

        var (exit, json) = session.Run("stop", "confirm=true");
        Assert.Equal(0, exit);
        Assert.True(json.GetProperty("data").GetProperty("holderExited").GetBoolean());
        Assert.True(holder.HasExited);
        Assert.False(session.Run("status").Json.GetProperty("data").GetProperty("sessionRecorded").GetBoolean());
        Assert.Equal("SIDECAR_SESSION_NOT_FOUND", session.Run("read-output", "byte-offset=0", "byte-count=1").Json.ErrorCode());
    }

    [Fact]
    public void StopOnARecordWhosePidIsNotOursTouchesNothing()
    {
        using var session = new OfficialSession(program: false);
        using var other = Process.Start(new ProcessStartInfo("sleep", "30"))!;
        var record = session.Record;
        var real = File.ReadAllText(record);
        // Points both pids in the record at an unrelated sleep process, so stop must judge the
        // record stale instead of ending that process.
        File.WriteAllText(record, real.Replace($"\"hostPid\":{session.HolderPid}", $"\"hostPid\":{other.Id}").Replace($"\"officialRuntimePid\":{session.HolderPid}", $"\"officialRuntimePid\":{other.Id}"));

        var (exit, json) = session.Run("stop", "confirm=true");
        Assert.Equal(0, exit);
        Assert.Equal("stale", json.GetProperty("status").GetString());
        Assert.False(other.HasExited);
        other.Kill();
        // Restores the real record so that Dispose's stop can still end the actual holder.
        File.WriteAllText(record, real);
    }
}
