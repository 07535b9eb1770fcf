/*
 * Helpers that launch the built sidecar as a child process, with its data and runtime state
 * redirected into a per-test folder. They parse the child's stdout as a JSON envelope and read the
 * error code out of a failed envelope.
 */
using System.Diagnostics;
using System.Text.Json;

namespace PlcSimStandardSidecar.Tests;

/// <summary>Runs the built sidecar apphost the way a caller does, with its own state folder, and reads its envelope.</summary>
internal static class Sidecar
{
    public static readonly string ExePath = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "PlcSimStandardSidecar.exe" : "PlcSimStandardSidecar");

    public static string TempFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "sidecar-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static (int ExitCode, JsonElement Json) Run(string stateHome, params string[] args)
    {
        var info = new ProcessStartInfo(ExePath) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        // Both the XDG data-home variable and the Windows local app-data variable point at
        // stateHome, so the record lands under it whichever one the sidecar reads.
        info.Environment["XDG_DATA_HOME"] = stateHome;
        info.Environment["LOCALAPPDATA"] = stateHome;
        info.Environment["SIMULATION_RUNTIME_STATE"] = Path.Combine(stateHome, "runtime");
        using var process = Process.Start(info)!;
        var stdout = process.StandardOutput.ReadToEnd();
        // Stderr is drained and discarded; only stdout carries the envelope, and Parse throws if
        // that output is not JSON.
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, JsonDocument.Parse(stdout).RootElement);
    }

    public static string ErrorCode(this JsonElement json) => json.GetProperty("error").GetProperty("code").GetString()!;
}
