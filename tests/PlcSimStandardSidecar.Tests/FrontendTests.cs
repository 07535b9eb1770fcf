/*
 * Drives the sidecar through a frontend session. FrontendHolder starts the FrontendHolder
 * executable and reads the port from the JSON on its first stdout line. It then writes a session
 * record, keyed by version and family, into the frontend-sessions folder under its own state
 * folder. The tests send status, power-on, run, process-value, read-output and release commands
 * for that key and check the returned data. Order matters: run follows power-on, and the output
 * image is read only after inputs are written with the CPU in run.
 */
using System.Diagnostics;
using System.Text.Json;

namespace PlcSimStandardSidecar.Tests;

/// <summary>A front end holder stand-in (its VPLC host runs as its child) and the frontend session record presenting it; ended on Dispose.</summary>
public sealed class FrontendHolder : IDisposable
{
    /// <summary>
    /// This folder is the sidecar state, and the record also names it as installBin and
    /// storageDirectory.
    /// </summary>
    public readonly string State = Sidecar.TempFolder();
    public readonly Process Holder;
    private readonly string version;

    /// <summary>
    /// recordToken and recordPid let a test write a record that disagrees with the real holder,
    /// which is always started with token=secret; recordPid replaces the holder's real process id.
    /// </summary>
    public FrontendHolder(string version = "V19", string recordToken = "secret", int? recordPid = null)
    {
        this.version = version;
        // Standard output is redirected so the first line the holder prints can be parsed below.
        Holder = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "FrontendHolder.exe" : "FrontendHolder"), "token=secret") { RedirectStandardOutput = true })!;
        // Blocks until the holder prints its first line; that JSON must contain an integer port.
        var started = JsonDocument.Parse(Holder.StandardOutput.ReadLine()!).RootElement;
        var folder = Path.Combine(State, "EvdeVik", "StandardPlcsimSidecar", "frontend-sessions");
        Directory.CreateDirectory(folder);
        // For the default version the file is V19_s7-1500.json with key V19_s7-1500. Family is
        // fixed to s7-1500, the same value Run passes.
        File.WriteAllText(Path.Combine(folder, version + "_s7-1500.json"), JsonSerializer.Serialize(new
        {
            key = version + "_s7-1500", tiaVersion = version, family = "s7-1500", installBin = State, storageDirectory = State,
            holderPid = recordPid ?? Holder.Id, holderPort = started.GetProperty("port").GetInt32(), holderToken = recordToken
        }));
    }

    /// <summary>
    /// Prepends the command and the version and family matching the record, so each call targets
    /// this record; the test's options go after them.
    /// </summary>
    public (int ExitCode, JsonElement Json) Run(string command, params string[] options) =>
        Sidecar.Run(State, [command, "tia-version=" + version, "family=s7-1500", .. options]);

    /// <summary>
    /// Requires exit code 0, putting the whole JSON reply in the failure message, and returns only
    /// its data element.
    /// </summary>
    public JsonElement Data(string command, params string[] options)
    {
        var (exit, json) = Run(command, options);
        Assert.True(exit == 0, json.ToString());
        return json.GetProperty("data");
    }

    /// <summary>
    /// Kills the whole process tree so the child host ends too; the HasExited check covers tests
    /// where release has already ended the holder.
    /// </summary>
    public void Dispose()
    {
        if (!Holder.HasExited) Holder.Kill(entireProcessTree: true);
        Holder.Dispose();
    }
}

/// <summary>
/// Shares the holders collection with HolderTests, so xUnit runs these classes one after the other
/// rather than in parallel.
/// </summary>
[Collection("holders")]
public class FrontendTests
{
    private static string Text(JsonElement data, string part, string property) => data.GetProperty(part).GetProperty(property).ToString();

    [Fact]
    public void StatusShowsTheHeldInstance()
    {
        using var frontend = new FrontendHolder();
        var data = frontend.Data("status");
        Assert.Equal("PLC_1", Text(data, "instance", "name"));
        Assert.Equal("off", Text(data, "instance", "runStopClass"));
    }

    [Fact]
    public void PowerOnNeedsConfirmationAndPowersTheCpu()
    {
        using var frontend = new FrontendHolder();
        // Without confirm the command is refused, and the following status shows the CPU still
        // off; with confirm=true it moves to stop.
        Assert.Equal("SIDECAR_CONFIRMATION_REQUIRED", frontend.Run("power-on").Json.ErrorCode());
        Assert.Equal("off", Text(frontend.Data("status"), "instance", "runStopClass"));
        Assert.Equal("stop", Text(frontend.Data("power-on", "confirm=true"), "instance", "runStopClass"));
    }

    [Fact]
    public void RunPutsThePoweredCpuIntoRun()
    {
        using var frontend = new FrontendHolder();
        frontend.Data("power-on", "confirm=true");
        Assert.Equal("run", Text(frontend.Data("run", "confirm=true"), "instance", "runStopClass"));
    }

    [Fact]
    public void InputWritesReachTheOutputImageTheProgramProduces()
    {
        using var frontend = new FrontendHolder();
        frontend.Data("power-on", "confirm=true");
        frontend.Data("run", "confirm=true");
        // Writes bytes 0A and 1B at input offsets 0 and 1 and expects Success as the first display
        // value.
        Assert.Equal("Success", frontend.Data("set-process-value", "area=input", "byte-offset=0", "value-hex=0A1B", "confirm=true").GetProperty("processValue").GetProperty("displayValues")[0].GetString());
        frontend.Data("set-process-value", "area=input", "byte-offset=3", "value-hex=C3", "confirm=true");
        // Offset 2 was never written, so the four output bytes read 0A 1B 00 C3; the addresses
        // list has one entry per byte, so index 3 is QB3.
        var output = frontend.Data("read-output", "byte-offset=0", "byte-count=4");
        Assert.Equal("0A1B00C3", Text(output, "processValue", "valueHex"));
        Assert.Equal("QB3", output.GetProperty("processValue").GetProperty("addresses")[3].GetString());
    }

    [Fact]
    public void ReadProcessValueComesFromTheHolder()
    {
        using var frontend = new FrontendHolder();
        // The CPU is never powered here. Writing 7F at input byte 2 and reading bytes 1 and 2
        // gives 00 7F, while output byte 2 stays 00.
        frontend.Data("set-process-value", "area=input", "byte-offset=2", "value-hex=7F", "confirm=true");
        var data = frontend.Data("read-process-value", "area=input", "byte-offset=1", "byte-count=2");
        Assert.Equal("007F", Text(data, "processValue", "valueHex"));
        Assert.Equal("00", Text(frontend.Data("read-output", "byte-offset=2", "byte-count=1"), "processValue", "valueHex"));
    }

    [Fact]
    public void V21InputsAreWrittenBitByBit()
    {
        using var frontend = new FrontendHolder("V21");
        // FF is written first, so reading back A5 proves the bit-wise write also clears the bits
        // that are 0, not just sets those that are 1.
        frontend.Data("set-process-value", "area=input", "byte-offset=0", "value-hex=FF", "confirm=true");
        var data = frontend.Data("set-process-value", "area=input", "byte-offset=0", "value-hex=A5", "confirm=true");
        // The V21 record makes the reply report eight SetInputBit calls, one for each bit of the
        // byte.
        Assert.Equal("Success (SetInputBit x8)", data.GetProperty("processValue").GetProperty("displayValues")[0].GetString());
        Assert.Equal("A5", Text(frontend.Data("read-process-value", "area=input", "byte-offset=0", "byte-count=1"), "processValue", "valueHex"));
    }

    [Theory]
    [InlineData("output", "SIDECAR_VPLC_BARE_AREA_UNSUPPORTED")]
    [InlineData("db", "SIDECAR_AREA_INVALID")]
    public void OnlyInputsAreWrittenByAbsoluteAddress(string area, string code)
    {
        using var frontend = new FrontendHolder();
        // Output is refused as an unsupported bare area and db as an invalid area; both exit with
        // code 2.
        var (exit, json) = frontend.Run("set-process-value", "area=" + area, "byte-offset=0", "value-hex=FF", "confirm=true");
        Assert.Equal(2, exit);
        Assert.Equal(code, json.ErrorCode());
    }

    [Fact]
    public void AWrongTokenIsRefusedByTheHolder()
    {
        // The record's token differs from the secret the holder was started with, so the holder
        // refuses the command.
        using var frontend = new FrontendHolder(recordToken: "guessed");
        var (exit, json) = frontend.Run("power-on", "confirm=true");
        Assert.Equal(2, exit);
        Assert.Equal("SIDECAR_FRONTEND_HOLDER_FAILED", json.ErrorCode());
    }

    [Fact]
    public void TheHostIsOnlySoughtUnderTheProcessOwningTheHolderPort()
    {
        // The record names this test process, which does not own the holder's port, so the sidecar
        // finds no ownership.
        using var frontend = new FrontendHolder(recordPid: Environment.ProcessId);
        var (exit, json) = frontend.Run("read-output", "byte-offset=0", "byte-count=1");
        Assert.Equal(2, exit);
        Assert.Equal("SIDECAR_FRONTEND_OWNERSHIP_MISSING", json.ErrorCode());
    }

    [Fact]
    public void ReleaseEndsTheHeldInstance()
    {
        using var frontend = new FrontendHolder();
        frontend.Data("power-on", "confirm=true");
        // Release reports powered as False, and the holder process must exit within 5000 ms.
        Assert.Equal("False", Text(frontend.Data("release", "confirm=true"), "instance", "powered"));
        Assert.True(frontend.Holder.WaitForExit(5000));
    }
}
