using System.Diagnostics;

namespace EvdeVik.StandardPlcsimSidecar;

internal static class WindowsProcessInventory
{
    /// <summary>
    /// Every process id with its image name (untruncated off Windows, where it comes from /proc); the
    /// name is only a cheap first filter. A process that exits meanwhile keeps a null name.
    /// </summary>
    public static (int ProcessId, string? ImageName)[] Capture() =>
        Process.GetProcesses().Select(process =>
        {
            using (process)
            {
                try
                {
                    return (process.Id, (string?)process.ProcessName);
                }
                catch (InvalidOperationException)
                {
                    return (process.Id, null);
                }
            }
        }).ToArray();
}
