namespace EvdeVik.StandardPlcsimSidecar;

// Declared here so the sidecar builds; written by its own issue (S3).
internal sealed record HolderLaunch(string? Command)
{
    public static HolderLaunch None { get; } = new((string?)null);

    public string? Get(string name) => throw new NotImplementedException();
}
