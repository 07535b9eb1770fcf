namespace EvdeVik.StandardPlcsimSidecar;

// Declared here so the sidecar builds; written by its own issue (S3); no subcommand is a holder until then.
internal static class HolderCommands
{
    public static bool IsHolder(string? command) => false;

    public static Task<int> RunAsync(CommandRequest request) => throw new NotImplementedException();
}
