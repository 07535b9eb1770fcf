using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace EvdeVik.StandardPlcsimSidecar;

/// <summary>Resolves the directories that hold the product's own executables.</summary>
internal static class ProductDirectory
{
    /// <summary>
    /// A process started from one of these runtime-identifier subfolders also treats the parent
    /// folder as a product root.
    /// </summary>
    private static readonly string[] RuntimeIdentifierFolders = ["win-x86", "win-x64", "win-arm64"];

    /// <summary>Returns the executable directory plus its parent when it is a runtime-identifier folder.</summary>
    /// <returns>Product root directories, or an empty array when unavailable.</returns>
    public static string[] Roots()
    {
        var processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath))
        {
            // With no known executable path there are no roots, so Contains is false for every
            // path.
            return [];
        }
        string directory;
        try
        {
            directory = Path.GetDirectoryName(Path.GetFullPath(processPath)) ?? string.Empty;
        }
        catch (Exception exception) when (
            exception is ArgumentException
                or NotSupportedException
                or PathTooLongException)
        {
            return [];
        }
        if (string.IsNullOrWhiteSpace(directory))
        {
            return [];
        }
        var roots = new List<string> { Path.TrimEndingDirectorySeparator(directory) };
        // roots[0] has its trailing separator trimmed first, so GetFileName returns the folder
        // name rather than an empty string.
        if (RuntimeIdentifierFolders.Contains(Path.GetFileName(roots[0]), StringComparer.OrdinalIgnoreCase))
        {
            var parent = Path.GetDirectoryName(roots[0]);
            if (!string.IsNullOrWhiteSpace(parent))
            {
                roots.Add(Path.TrimEndingDirectorySeparator(parent));
            }
        }
        return roots.ToArray();
    }

    /// <summary>Returns whether a path lies below any product root.</summary>
    /// <param name="roots">Product roots.</param>
    /// <param name="path">Candidate path.</param>
    /// <returns>true only for a descendant of a root.</returns>
    public static bool Contains(IReadOnlyList<string> roots, string path) =>
        !string.IsNullOrWhiteSpace(path)
        && roots.Any(root => StoreFiles.IsInside(root, path));
}

/// <summary>A bounded capture of holder-shaped processes and liveness-session records.</summary>
internal static class HolderProcessInventory
{
    private const string SidecarImagePrefix = "PlcSimStandardSidecar";

    /// <summary>Captures product holder processes and every current liveness file.</summary>
    /// <returns>Fact-only process and session evidence.</returns>
    public static HolderProcessFact[] Capture()
    {
        var roots = ProductDirectory.Roots();
        var result = new List<HolderProcessFact>();
        foreach (var candidate in WindowsProcessInventory.Capture())
        {
            // Skips invalid ids and this process itself, and uses the cheap inventory name as a
            // first filter before any handle is opened.
            if (candidate.ProcessId <= 0
                || candidate.ProcessId == Environment.ProcessId
                || !HasSidecarImageName(candidate.ImageName))
            {
                continue;
            }
            // The image path is read again per process because the inventory name alone is not
            // used to decide whether a process belongs to the product.
            var path = WindowsProcessImage.Path(candidate.ProcessId);
            var startedUtc = WindowsProcessImage.StartedUtc(candidate.ProcessId);
            if (string.IsNullOrWhiteSpace(path))
            {
                // A process whose image path cannot be read is still recorded, flagged as not a
                // product process, rather than silently dropped.
                result.Add(new HolderProcessFact(
                    candidate.ProcessId,
                    candidate.ImageName ?? string.Empty,
                    false,
                    startedUtc,
                    null,
                    null,
                    null,
                    null,
                    null,
                    "image-path-unavailable"));
                continue;
            }
            // The name is checked again against the full path read here, since it can differ from
            // the inventory value.
            if (!HasSidecarImageName(path))
            {
                continue;
            }
            // A sidecar-named executable outside the product roots is recorded with a reason but
            // never has its command line parsed.
            if (!ProductDirectory.Contains(roots, path))
            {
                result.Add(new HolderProcessFact(
                    candidate.ProcessId,
                    path,
                    false,
                    startedUtc,
                    null,
                    null,
                    null,
                    null,
                    null,
                    "executable-outside-product-directory"));
                continue;
            }

            var commandLine = WindowsProcessCommandLine.Read(candidate.ProcessId);
            // An unreadable or blank command line gives HolderLaunch.None, and the reason field
            // then separates an unavailable command line from one that is not a holder subcommand.
            var launch = string.IsNullOrWhiteSpace(commandLine)
                ? HolderLaunch.None
                : HolderCommandLine.Parse(WindowsCommandLine.Parse(commandLine));
            result.Add(new HolderProcessFact(
                candidate.ProcessId,
                path,
                true,
                startedUtc,
                launch.Command,
                NullIfEmpty(launch.Get("tia-version")),
                NullIfEmpty(launch.Get("family")),
                NullIfEmpty(launch.Get("storage-directory")),
                NullIfEmpty(launch.Get("instance-name")),
                launch.Command is null
                    ? string.IsNullOrWhiteSpace(commandLine)
                        ? "command-line-unavailable"
                        : "not-a-holder-subcommand"
                    : null));
        }
        return result.ToArray();
    }

    /// <summary>Bounds PID/PE-name inventory to product sidecar images.</summary>
    /// <param name="path">Executable name/path or nullable value.</param>
    /// <returns>Whether the basename is a standard sidecar image.</returns>
    private static bool HasSidecarImageName(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }
        try
        {
            // GetFileNameWithoutExtension can throw ArgumentException on some path input, which
            // counts as a non-sidecar image.
            return Path.GetFileNameWithoutExtension(path)
                .StartsWith(SidecarImagePrefix, StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>Keeps empty optional launch fields machine-null.</summary>
    /// <param name="value">Raw token.</param>
    /// <returns>Trimmed value or null.</returns>
    private static string? NullIfEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/// <summary>Owner-only file evidence shared by launch and liveness probes.</summary>
internal static class HolderSessionInventory
{
    /// <summary>Captures owner plus frontend session files independently.</summary>
    /// <returns>Every current session fact, including stale/invalid records.</returns>
    public static HolderSessionFact[] Capture()
    {
        var result = new List<HolderSessionFact>();
        // Owner and frontend session stores are loaded separately and combined, so a record from
        // each store appears as its own fact.
        result.AddRange(SessionStore.LoadAll().Select(item =>
            HolderSessionFacts.From(item.Session, item.File)));
        result.AddRange(FrontendSessionStore.LoadAll().Select(item =>
            HolderSessionFacts.From(item.Session, item.File)));
        return result.ToArray();
    }
}

/// <summary>Read-only process-image and creation-time reads for probe classification.</summary>
internal static class WindowsProcessImage
{
    private const uint QueryLimitedInformation = 0x00001000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(
        uint desiredAccess,
        [MarshalAs(UnmanagedType.Bool)] bool inheritHandle,
        int processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(
        nint process,
        uint flags,
        System.Text.StringBuilder exeName,
        ref int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    /// <summary>Reads a process executable without inheriting or modifying it.</summary>
    /// <param name="processId">Positive Windows process identifier.</param>
    /// <returns>Full executable path, or null when unavailable.</returns>
    public static string? Path(int processId)
    {
        if (!OperatingSystem.IsWindows())
        {
            // Off Windows the main module's path is the image path read from /proc.
            return MainModulePath(processId);
        }
        // Limited-information access is requested because it is the least access that
        // QueryFullProcessImageName needs.
        var process = OpenProcess(QueryLimitedInformation, false, processId);
        if (process == nint.Zero)
        {
            // If the handle cannot be opened, the path is taken from the main module instead, and
            // null is returned when that also fails.
            return MainModulePath(processId);
        }
        try
        {
            var buffer = new System.Text.StringBuilder(1024);
            var size = buffer.Capacity;
            // On success, size holds the written character count, so only that prefix of the
            // buffer is returned.
            return QueryFullProcessImageName(process, 0, buffer, ref size) && size > 0
                ? buffer.ToString(0, size)
                : MainModulePath(processId);
        }
        finally
        {
            // The handle is closed in finally so it is released even when the query or the
            // fallback throws.
            CloseHandle(process);
        }
    }

    /// <summary>Reads process creation time for stable-handle staleness checks.</summary>
    /// <param name="processId">Positive Windows process identifier.</param>
    /// <returns>UTC creation time, or null when unavailable.</returns>
    public static DateTimeOffset? StartedUtc(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            // StartTime is local time; converting to UTC with a zero offset lets it be compared
            // with other UTC start times.
            return new DateTimeOffset(process.StartTime.ToUniversalTime(), TimeSpan.Zero);
        }
        catch (Exception exception) when (
            exception is ArgumentException
                or InvalidOperationException
                or Win32Exception
                or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Provides a fail-closed fallback for protected process handles.</summary>
    /// <param name="processId">Positive Windows process identifier.</param>
    /// <returns>Main module path, or null.</returns>
    private static string? MainModulePath(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            // MainModule can be null, and reading another process's modules may throw the
            // exceptions handled below; both give null.
            return process.MainModule?.FileName;
        }
        catch (Exception exception)
            when (exception is ArgumentException or
                              InvalidOperationException or
                              Win32Exception or
                              NotSupportedException)
        {
            return null;
        }
    }
}
