namespace EvdeVik.StandardPlcsimSidecar;

// Declared here so the sidecar builds; written by its own issue (S3).
internal static class WindowsProcessInventory
{
    public static (int ProcessId, string? ExecutablePath)[] Capture() => throw new NotImplementedException();
}
