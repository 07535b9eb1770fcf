/*
 * Finds the TCP ports a process listens on; FrontendProcessLifetime uses it to check that the
 * holder still owns its session's port. Off Windows it matches the process's socket inodes against
 * /proc listener rows. On Windows it reads the iphlpapi listener tables for IPv4 and IPv6, which
 * carry owner pids.
 */
using System.Runtime.InteropServices;

namespace EvdeVik.StandardPlcsimSidecar;

internal static class WindowsTcpListenerInventory
{
    /// <summary>
    /// Table class 3 asks for listening rows only, each with its owning pid.
    /// </summary>
    private const int ListenerTableOwnerPid = 3;

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(nint table, ref int size, bool order, int addressFamily, int tableClass, uint reserved);

    /// <summary>
    /// The TCP ports (IPv4 and IPv6) the process listens on; off Windows its socket inodes
    /// (/proc/&lt;pid&gt;/fd) matched with the listening rows (state 0A) of /proc/net/tcp and tcp6.
    /// </summary>
    public static int[] PortsForProcess(int processId)
    {
        if (!OperatingSystem.IsWindows())
        {
            try
            {
                var sockets = new DirectoryInfo($"/proc/{processId}/fd").GetFiles()
                    .Select(fd => fd.LinkTarget)
                    .Where(target => target?.StartsWith("socket:[", StringComparison.Ordinal) == true)
                    .Select(target => target![8..^1])
                    .ToHashSet();
                // columns[1] is the local address and port in hex, and columns[9] is the socket
                // inode; "0100007F:1F90" gives port 8080.
                return new[] { "/proc/net/tcp", "/proc/net/tcp6" }.Where(File.Exists)
                    .SelectMany(table => File.ReadLines(table).Skip(1))
                    .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    .Where(columns => columns[3] == "0A" && sockets.Contains(columns[9]))
                    .Select(columns => Convert.ToInt32(columns[1].Split(':')[1], 16))
                    .Distinct()
                    .ToArray();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // An fd folder that cannot be read yields no ports, so the caller treats the
                // process as not listening.
                return [];
            }
        }

        var ports = new List<int>();
        // MIB_TCPROW_OWNER_PID (24 bytes, port at 8, pid at 20) and MIB_TCP6ROW_OWNER_PID (56 bytes, port
        // at 20, pid at 52) after the row count; the port is in network byte order.
        foreach (var (family, rowSize, portAt, pidAt) in new[] { (2, 24, 8, 20), (23, 56, 20, 52) })
        {
            var size = 0;
            // This first call passes no buffer and only fills size with the bytes needed.
            GetExtendedTcpTable(nint.Zero, ref size, false, family, ListenerTableOwnerPid, 0);
            var table = Marshal.AllocHGlobal(size);
            try
            {
                // A failing second call, for example when the table grew meanwhile, skips that
                // family; the finally block still frees the buffer.
                if (GetExtendedTcpTable(table, ref size, false, family, ListenerTableOwnerPid, 0) != 0)
                {
                    continue;
                }
                for (var row = 0; row < Marshal.ReadInt32(table); row++)
                {
                    var at = table + 4 + row * rowSize;
                    if (Marshal.ReadInt32(at, pidAt) == processId)
                    {
                        // The port is big-endian: bytes 0x1F 0x90 give 0x1F << 8 | 0x90 = 8080.
                        ports.Add(Marshal.ReadByte(at, portAt) << 8 | Marshal.ReadByte(at, portAt + 1));
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(table);
            }
        }
        // A port listened on over both IPv4 and IPv6 is listed once.
        return ports.Distinct().ToArray();
    }
}
