/*
 * Reads the full command line of another process by id and returns null when it cannot be read.
 * Off Windows it returns the raw /proc cmdline text with its NUL separators, the form
 * WindowsCommandLine.Parse splits on NUL. On Windows it opens the process with the limited query
 * right and calls NtQueryInformationProcess twice: first with no buffer to learn the size, then
 * with a buffer of that size whose UNICODE_STRING header locates the characters.
 */
using System.Runtime.InteropServices;

namespace EvdeVik.StandardPlcsimSidecar;

internal static class WindowsProcessCommandLine
{
    /// <summary>
    /// Access mask handed to OpenProcess below; it asks only for the limited query right, not full
    /// process access.
    /// </summary>
    internal const uint QueryLimitedInformation = 0x00001000;
    /// <summary>
    /// Information class handed to both NtQueryInformationProcess calls so that they return the
    /// command line.
    /// </summary>
    private const int ProcessCommandLineInformation = 60;

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern nint OpenProcess(uint desiredAccess, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(nint handle);

    [DllImport("ntdll.dll")]
    internal static extern int NtQueryInformationProcess(nint process, int informationClass, nint buffer, int length, out int returnLength);

    /// <summary>The process's command line (off Windows /proc/&lt;pid&gt;/cmdline, NUL-separated), or null when unreadable.</summary>
    public static string? Read(int processId)
    {
        if (!OperatingSystem.IsWindows())
        {
            try
            {
                // The text keeps every NUL, including the trailing one, so a caller can tell this
                // form from a Windows command line.
                return File.ReadAllText($"/proc/{processId}/cmdline");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        // A zero handle (process gone or access refused) is reported as null, before anything
        // needs freeing.
        var process = OpenProcess(QueryLimitedInformation, false, processId);
        if (process == nint.Zero)
        {
            return null;
        }
        try
        {
            // This sizing call passes no buffer, and its status is ignored; only the byte size
            // written to length is used.
            NtQueryInformationProcess(process, ProcessCommandLineInformation, nint.Zero, 0, out var length);
            // Without a positive size there is nothing to allocate, so the result is null rather
            // than an empty string.
            if (length <= 0)
            {
                return null;
            }
            // The buffer and the handle are released in the two finally blocks, so a failing query
            // or conversion leaks neither.
            var buffer = Marshal.AllocHGlobal(length);
            try
            {
                // The buffer starts with a UNICODE_STRING (byte length, maximum length, pointer into the buffer).
                return NtQueryInformationProcess(process, ProcessCommandLineInformation, buffer, length, out _) == 0
                    ? Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer, IntPtr.Size), (ushort)Marshal.ReadInt16(buffer) / 2)
                    : null;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            CloseHandle(process);
        }
    }
}
