namespace EvdeVik.StandardPlcsimSidecar;

// Declared here so the sidecar builds; written by its own issue (S4).
internal static class WindowsTcpListenerInventory
{
    public static int[] PortsForProcess(int processId) => throw new NotImplementedException();
}
