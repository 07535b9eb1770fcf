namespace EvdeVik.StandardPlcsimSidecar;

internal static class HolderCommandLine
{
    /// <summary>arguments[0] is the executable; the rest are read the way Main reads its own.</summary>
    public static HolderLaunch Parse(string[] arguments)
    {
        var request = CommandRequest.Parse(arguments.Skip(1).ToArray());
        return HolderCommands.IsHolder(request.Command) ? new HolderLaunch(request.Command, request.Options) : HolderLaunch.None;
    }
}
