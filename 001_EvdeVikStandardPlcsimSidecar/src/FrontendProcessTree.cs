using System.Runtime.InteropServices;

namespace EvdeVik.StandardPlcsimSidecar;

internal sealed record FrontendProcessNode(int Pid, string ExecutablePath, DateTimeOffset StartedUtc);

internal sealed record FrontendProcessTreeSnapshot(FrontendProcessNode[] Nodes);

internal sealed record FrontendProcessTreeCapture(bool Ok, FrontendProcessTreeSnapshot? Snapshot, string? Error);

internal static class FrontendProcessTree
{
    /// <summary>
    /// The front end process and every process descending from it, each with its image path and start
    /// time. A child counts only when it started after its parent, so a reused parent id adds nothing;
    /// the capture fails when the front end process is no longer the one the lifetime names.
    /// </summary>
    public static FrontendProcessTreeCapture Capture(FrontendProcessLifetime lifetime)
    {
        var root = lifetime.Identity;
        if (WindowsProcessImage.StartedUtc(root.Pid) != root.StartedUtc)
        {
            return new FrontendProcessTreeCapture(false, null, $"The frontend process {root.Pid} is no longer running.");
        }

        var parents = WindowsProcessInventory.Capture().Select(process => (Pid: process.ProcessId, Parent: ParentId(process.ProcessId))).ToArray();
        var nodes = new List<FrontendProcessNode> { new(root.Pid, WindowsProcessImage.Path(root.Pid) ?? string.Empty, root.StartedUtc) };
        for (var index = 0; index < nodes.Count; index++)
        {
            var parent = nodes[index];
            foreach (var (pid, _) in parents.Where(item => item.Parent == parent.Pid && nodes.All(node => node.Pid != item.Pid)))
            {
                if (WindowsProcessImage.StartedUtc(pid) is { } started && started >= parent.StartedUtc)
                {
                    nodes.Add(new FrontendProcessNode(pid, WindowsProcessImage.Path(pid) ?? string.Empty, started));
                }
            }
        }
        return new FrontendProcessTreeCapture(true, new FrontendProcessTreeSnapshot(nodes.ToArray()), null);
    }

    /// <summary>The parent process id (off Windows the fourth field of /proc/&lt;pid&gt;/stat), or 0 when unreadable.</summary>
    private static int ParentId(int processId)
    {
        if (!OperatingSystem.IsWindows())
        {
            try
            {
                // The command name in parentheses may hold spaces, so the fields are counted after its closing parenthesis.
                var stat = File.ReadAllText($"/proc/{processId}/stat");
                return int.Parse(stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[1]);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return 0;
            }
        }

        var process = WindowsProcessCommandLine.OpenProcess(WindowsProcessCommandLine.QueryLimitedInformation, false, processId);
        if (process == nint.Zero)
        {
            return 0;
        }
        var information = Marshal.AllocHGlobal(6 * IntPtr.Size);
        try
        {
            // PROCESS_BASIC_INFORMATION (class 0): the sixth pointer-sized field is InheritedFromUniqueProcessId.
            return WindowsProcessCommandLine.NtQueryInformationProcess(process, 0, information, 6 * IntPtr.Size, out _) == 0
                ? (int)Marshal.ReadIntPtr(information, 5 * IntPtr.Size)
                : 0;
        }
        finally
        {
            Marshal.FreeHGlobal(information);
            WindowsProcessCommandLine.CloseHandle(process);
        }
    }
}
