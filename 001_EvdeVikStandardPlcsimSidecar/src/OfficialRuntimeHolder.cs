using System.Diagnostics;
using System.Reflection;
using System.Text.Json;

namespace EvdeVik.StandardPlcsimSidecar;

/// <summary>
/// The official route: this executable, re-launched as the holder subcommand, loads the runtime API
/// from the install folder by reflection, registers and powers on the instance, reports Ready as one
/// JSON line on its stdout and holds the registration until its stop file appears.
/// </summary>
internal static class OfficialRuntimeHolder
{
    public const string Backend = "official-runtime";
    public const string HolderCommand = "official-runtime-holder";

    public static string RuntimeApiPath(string bin) => Path.Combine(bin, "Siemens.Simatic.Simulation.Runtime.Api.x64.dll");

    public static bool IsSupported(string bin) => File.Exists(RuntimeApiPath(bin));

    /// <summary>True only when the runtime API loads and its manager says it is available.</summary>
    public static bool IsAvailable(string? bin)
    {
        try
        {
            return bin is not null && IsSupported(bin) && Manager(bin).GetProperty("IsRuntimeManagerAvailable")?.GetValue(null) is true;
        }
        catch (Exception ex) when (ex is BadImageFormatException or FileLoadException or TargetInvocationException or TypeLoadException)
        {
            return false;
        }
    }

    public static bool IsOfficial(SimulationSession session) => session.Backend == Backend;

    /// <summary>
    /// Starts the holder with its own pipes (so it never holds the caller's stdout) and waits for its
    /// Ready line. A holder that cannot register or power on reports why and exits; that is thrown.
    /// </summary>
    public static async Task<(Process Process, OfficialRuntimeReady Ready)> StartAsync(
        SimulationInstallation installation, string family, string instanceName, string storageDirectory)
    {
        var info = new ProcessStartInfo(Environment.ProcessPath!) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { HolderCommand, "tia-version=" + installation.Version, "family=" + family, "instance-name=" + instanceName, "storage-directory=" + storageDirectory, "install-bin=" + installation.Bin })
        {
            info.ArgumentList.Add(argument);
        }

        var process = Process.Start(info)!;
        var line = await process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60));
        var ready = string.IsNullOrWhiteSpace(line) ? null : JsonSerializer.Deserialize<OfficialRuntimeReady>(line, JsonOptions.Default);
        if (ready is not { Ok: true })
        {
            process.Kill(entireProcessTree: true);
            throw new InvalidOperationException(ready?.Error ?? "The official runtime holder exited before it reported Ready.");
        }

        return (process, ready);
    }

    /// <summary>The holder subcommand itself; it lives until RequestStop, then powers off and unregisters.</summary>
    public static async Task<int> HoldAsync(CommandRequest request)
    {
        var instanceName = request.Get("instance-name") ?? string.Empty;
        // A stop file left by a holder that was killed must not end this one.
        var stopFile = StopFile(SessionIdentity.BuildKey(InstallationCatalog.NormalizeVersion(request.Get("tia-version")), SessionIdentity.NormalizeFamily(request.Get("family"))));
        if (File.Exists(stopFile))
        {
            File.Delete(stopFile);
        }

        object instance;
        try
        {
            instance = Manager(request.Get("install-bin")!).GetMethod("RegisterInstance", [typeof(string), typeof(string)])!
                .Invoke(null, [instanceName, request.Get("storage-directory")])!;
            var powerOn = instance.GetType().GetMethod("PowerOn")!.Invoke(instance, null);
            var client = new OfficialRuntimeClient(instance);
            Console.WriteLine(JsonSerializer.Serialize(new OfficialRuntimeReady(true, client.InstanceName, Environment.ProcessId, client.State, client.ControllerIp, powerOn?.ToString() ?? "OK", null), JsonOptions.Default));
        }
        catch (Exception ex)
        {
            var error = ex is TargetInvocationException { InnerException: not null } inner ? inner.InnerException : ex;
            Console.WriteLine(JsonSerializer.Serialize(new OfficialRuntimeReady(false, instanceName, Environment.ProcessId, null, [], null, error.Message), JsonOptions.Default));
            return 2;
        }

        while (!File.Exists(stopFile))
        {
            await Task.Delay(200);
        }

        try
        {
            instance.GetType().GetMethod("PowerOff")!.Invoke(instance, null);
            instance.GetType().GetMethod("UnregisterInstance")!.Invoke(instance, null);
        }
        finally
        {
            File.Delete(stopFile);
        }

        return 0;
    }

    public static void RequestStop(SimulationSession session)
    {
        var stopFile = StopFile(session.Key);
        Directory.CreateDirectory(Path.GetDirectoryName(stopFile)!);
        File.WriteAllText(stopFile, session.OfficialInstanceName);
    }

    public static OfficialRuntimeClient Connect(SimulationSession session) =>
        new(Manager(session.Bin).GetMethod("CreateInterface", [typeof(string)])!.Invoke(null, [session.OfficialInstanceName])!);

    private static string StopFile(string key) => Path.ChangeExtension(StoreFiles.PathFor(HolderSessionFacts.SimulationStore, key), ".stop");

    private static Type Manager(string bin) =>
        Assembly.LoadFrom(RuntimeApiPath(bin)).GetType("Siemens.Simatic.Simulation.Runtime.SimulationRuntimeManager", true)!;
}
