/*
 * Locates the standard S7-PLCSIM bin directory for a TIA version and the VPLC runtime DLL for a
 * PLC family. Resolve normalizes the version and builds an ordered candidate list: an explicit bin
 * first, then known install directories on ready drives, the Program Files folder and
 * registry-recorded edition paths. It returns the first existing directory that holds any of the
 * three host or runtime API files. A version or installation that cannot be resolved comes back as
 * an InstallResolution with an error code and details. ResolveVplcRuntimeDll throws instead.
 */
using Microsoft.Win32;

namespace EvdeVik.StandardPlcsimSidecar;

internal static class InstallationCatalog
{
    /// <summary>
    /// This path is opened under HKEY_LOCAL_MACHINE to find edition directories recorded by the
    /// installer.
    /// </summary>
    private const string InstallRoot = @"SOFTWARE\Siemens\Automation\_InstalledSW";

    public static InstallResolution Resolve(string? tiaVersion, string? explicitBin)
    {
        var version = NormalizeVersion(tiaVersion);
        // When normalization yields null, Resolve stops before any probing.
        if (version is null)
        {
            return new InstallResolution(
                false,
                null,
                "SIDECAR_TIA_VERSION_REQUIRED",
                "tia_version is required so the simulator release matches the TIA project.",
                new { supported = "V15-V21" });
        }

        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(explicitBin))
        {
            // An invalid explicit path makes GetFullPath throw out of Resolve instead of producing
            // a failure result.
            candidates.Add(Path.GetFullPath(explicitBin));
        }

        // AddRange drains the whole iterator, so every drive, folder and registry entry is listed
        // before any candidate is checked.
        candidates.AddRange(EnumerateKnownBins(version));
        // Distinct keeps the first occurrence, so the explicit bin keeps its priority. A Program
        // Files path already found through drive C is not probed twice.
        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(candidate))
            {
                continue;
            }

            var runtime = Path.Combine(candidate, "Siemens.Simatic.PlcSim.VplcHost64.exe");
            var legacy = Path.Combine(candidate, "Siemens.Simatic.PlcSim.VplcHost.exe");
            var official = OfficialRuntimeHolder.RuntimeApiPath(candidate);
            // Files are checked in the order 64-bit host, legacy host, official runtime API.
            var held = new[] { runtime, legacy, official }.FirstOrDefault(File.Exists);
            // A bin may hold only the official runtime API (no VplcHost process): that is
            // still a valid installation, resolved through the official runtime holder.
            if (held is null)
            {
                continue;
            }

            // The reported product version comes from the first file found, so it is the 64-bit
            // host's version whenever that exists.
            var productVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(held).ProductVersion;
            return new InstallResolution(
                true,
                candidate,
                string.Empty,
                string.Empty,
                new
                {
                    requested = version,
                    bin = candidate,
                    runtimeExe = File.Exists(runtime) ? runtime : null,
                    legacyExe = File.Exists(legacy) ? legacy : null,
                    officialRuntimeApi = File.Exists(official) ? official : null,
                    productVersion,
                });
        }

        // On failure, the details list every distinct directory probed, in probe order.
        return new InstallResolution(
            false,
            null,
            "SIDECAR_PLCSIM_NOT_INSTALLED",
            $"The standard S7-PLCSIM installation for {version} was not found.",
            new
            {
                requested = version,
                searched = candidates.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            });
    }

    public static string? NormalizeVersion(string? value) =>
        SessionIdentity.NormalizeVersion(value);

    public static string ResolveVplcRuntimeDll(string bin, string family)
    {
        // The switch matches exactly and is case-sensitive, so "S7-1500" or " s7-1500" throws.
        var fileName = family switch
        {
            "s7-1200" => "Siemens.Simatic.PlcSim.Vplc1200.dll",
            "s7-1200-g2" => "Siemens.Simatic.PlcSim.Vplc1200g2.dll",
            "s7-1500" => "Siemens.Simatic.PlcSim.Vplc1500.dll",
            _ => throw new ArgumentException("family must be s7-1200, s7-1200-g2, or s7-1500.", nameof(family)),
        };

        // The copy under wwwroot\assets\lib\vplc takes precedence over one directly in the bin.
        var candidates = new[]
        {
            Path.Combine(bin, "wwwroot", "assets", "lib", "vplc", fileName),
            Path.Combine(bin, fileName),
        };
        // The exception's FileName is the preferred wwwroot location, and its message lists both
        // searched paths.
        return candidates.FirstOrDefault(File.Exists) ??
            throw new FileNotFoundException(
                "The installed PLCSIM release does not contain the required " + family +
                    " VPLC DLL. Searched: " + string.Join("; ", candidates),
                candidates[0]);
    }

    private static IEnumerable<string> EnumerateKnownBins(string version)
    {
        // V15.1 has shipped under directory names with and without the dot. Probe both.
        string[] names = version switch
        {
            "V15.1" => ["PLCSIM_V15.1", "PLCSIM_V15_1", "S7-PLCSIM V15.1"],
            "V16" or "V17" => ["PLCSIM_" + version, "S7-PLCSIM " + version],
            _ => ["PLCSIM_" + version],
        };

        // Only ready fixed or removable drives are probed, so network, optical and empty drives
        // are skipped.
        foreach (var drive in DriveInfo.GetDrives().Where(drive =>
            drive.IsReady &&
            drive.DriveType is DriveType.Removable or DriveType.Fixed))
        {
            foreach (var name in names)
            {
                var root = Path.Combine(drive.RootDirectory.FullName, "Program Files", "Siemens", "Automation", name);
                foreach (var candidate in CandidateBins(root))
                {
                    yield return candidate;
                }
            }
        }

        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        foreach (var name in names)
        {
            var root = Path.Combine(programFiles, "Siemens", "Automation", name);
            foreach (var candidate in CandidateBins(root))
            {
                yield return candidate;
            }
        }

        // TIA Portal records the actual edition directory here. This is preferable to guessing
        // drive letters for non-default installations.
        foreach (var installRootPath in new[] { InstallRoot })
        {
            using var root = Registry.LocalMachine?.OpenSubKey(installRootPath);
            if (root is null)
            {
                continue;
            }

            // The version's dots become underscores for this match, so "V15.1" looks for subkeys
            // containing both "PLCSIM" and "V15_1".
            foreach (var subKeyName in root.GetSubKeyNames().Where(name =>
                name.Contains("PLCSIM", StringComparison.OrdinalIgnoreCase) &&
                name.Contains(version.Replace('.', '_'), StringComparison.OrdinalIgnoreCase)))
            {
                using var edition = root.OpenSubKey(subKeyName + @"\EditionMain");
                // When the subkey or its Path value is absent, Convert.ToString yields an empty
                // string and the entry is skipped.
                var value = Convert.ToString(edition?.GetValue("Path"));
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                foreach (var candidate in CandidateBins(value))
                {
                    yield return candidate;
                }
            }
        }
    }

    /// <summary>
    /// The root comes first, so a root that itself holds the host files wins over its resources\bin
    /// and Bin subdirectories.
    /// </summary>
    private static IEnumerable<string> CandidateBins(string root)
    {
        yield return root;
        yield return Path.Combine(root, "resources", "bin");
        yield return Path.Combine(root, "Bin");
    }
}
