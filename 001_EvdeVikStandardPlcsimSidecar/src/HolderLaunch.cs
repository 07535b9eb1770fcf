namespace EvdeVik.StandardPlcsimSidecar;

/// <summary>A holder subcommand and its key=value options read back from a process's command line; None when it is not one.</summary>
internal sealed record HolderLaunch(string? Command, IReadOnlyDictionary<string, string>? Options = null)
{
    public static HolderLaunch None { get; } = new((string?)null);

    public string? Get(string name) => Options is not null && Options.TryGetValue(name, out var value) ? value : null;
}
