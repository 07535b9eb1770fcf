namespace EvdeVik.StandardPlcsimSidecar;

// Declared here so the sidecar builds; written by its own issue (S4).
internal sealed record FrontendProcessNode(int Pid, string ExecutablePath, DateTimeOffset StartedUtc);

internal sealed record FrontendProcessTreeSnapshot(FrontendProcessNode[] Nodes);

internal sealed record FrontendProcessTreeCapture(bool Ok, FrontendProcessTreeSnapshot? Snapshot, string? Error);

internal static class FrontendProcessTree
{
    public static FrontendProcessTreeCapture Capture(FrontendProcessLifetime lifetime) => throw new NotImplementedException();
}
