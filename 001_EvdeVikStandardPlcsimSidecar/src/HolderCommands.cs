namespace EvdeVik.StandardPlcsimSidecar;

/// <summary>The subcommands that are this executable re-launched as a holder.</summary>
internal static class HolderCommands
{
    public static bool IsHolder(string? command) => string.Equals(command, OfficialRuntimeHolder.HolderCommand, StringComparison.OrdinalIgnoreCase);

    public static Task<int> RunAsync(CommandRequest request) => OfficialRuntimeHolder.HoldAsync(request);
}
