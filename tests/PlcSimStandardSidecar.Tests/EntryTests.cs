/*
 * Checks that the sidecar refuses bad invocations: each test runs one command against this class's
 * state folder and expects exit code 2 plus a specific error code in the JSON reply.
 */
namespace PlcSimStandardSidecar.Tests;

public class EntryTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own empty state
    /// folder.
    /// </summary>
    private readonly string state = Sidecar.TempFolder();

    private string InstallWithRuntimeApi()
    {
        var bin = Sidecar.TempFolder();
        File.WriteAllBytes(Path.Combine(bin, "Siemens.Simatic.Simulation.Runtime.Api.x64.dll"), []);
        return bin;
    }

    [Fact]
    public void UnknownCommandIsRefused()
    {
        // Version, family and install are all valid here, so the refusal can come only from the
        // command name, which the reply echoes back.
        var (exit, json) = Sidecar.Run(state, "frobnicate", "tia-version=V18", "family=s7-1500", "install-bin=" + InstallWithRuntimeApi());
        Assert.Equal(2, exit);
        Assert.Equal("SIDECAR_UNKNOWN_COMMAND", json.ErrorCode());
        Assert.Equal("frobnicate", json.GetProperty("command").GetString());
    }

    [Fact]
    public void MissingTiaVersionIsRefused()
    {
        var (exit, json) = Sidecar.Run(state, "status", "family=s7-1500");
        Assert.Equal(2, exit);
        Assert.Equal("SIDECAR_TIA_VERSION_REQUIRED", json.ErrorCode());
    }

    [Fact]
    public void FolderWithoutHostFilesIsNotAnInstallation()
    {
        var empty = Sidecar.TempFolder();
        // The lower-case, underscore form v15_1 must come back as V15.1 in details.requested, and
        // the given install-bin folder must be the first entry in details.searched.
        var (exit, json) = Sidecar.Run(state, "status", "tia-version=v15_1", "family=s7-1500", "install-bin=" + empty);
        Assert.Equal(2, exit);
        Assert.Equal("SIDECAR_PLCSIM_NOT_INSTALLED", json.ErrorCode());
        var details = json.GetProperty("error").GetProperty("details");
        Assert.Equal("V15.1", details.GetProperty("requested").GetString());
        Assert.Equal(empty, details.GetProperty("searched")[0].GetString());
    }

    [Fact]
    public void StartWithoutConfirmIsRefused()
    {
        // Every other option is valid, so the refusal comes only from the missing confirm=true.
        var (exit, json) = Sidecar.Run(state, "start", "tia-version=V21", "family=S7-1200 G2", "instance-name=PLC_1", "install-bin=" + InstallWithRuntimeApi());
        Assert.Equal(2, exit);
        Assert.Equal("SIDECAR_CONFIRMATION_REQUIRED", json.ErrorCode());
    }
}
