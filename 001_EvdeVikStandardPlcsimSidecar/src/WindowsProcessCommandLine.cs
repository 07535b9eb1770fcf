namespace EvdeVik.StandardPlcsimSidecar;

// Declared here so the sidecar builds; written by its own issue (S3).
internal static class WindowsProcessCommandLine
{
    public static string? Read(int processId) => throw new NotImplementedException();
}
