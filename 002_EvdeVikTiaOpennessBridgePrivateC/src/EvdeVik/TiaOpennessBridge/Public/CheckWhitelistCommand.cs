using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using EvdeVik.TiaOpennessBridge.Models;
using EvdeVik.TiaOpennessBridge.Private.Classic;
using Microsoft.Win32;

namespace EvdeVik.TiaOpennessBridge.Public {
    // Read-only: is this exe's current hash registered in each installed version's Openness
    // whitelist? Registration appends entries, so entries without a match are a stale
    // registration of an older build, not trust.
    internal static class CheckWhitelistCommand {
        public static BridgeResult Run(BridgeCommandRequest request) {
            var exePath = Path.GetFullPath(request.Get("exe-path") ?? ThisExe());
            if (!File.Exists(exePath)) {
                return BridgeResult.Failure("check-whitelist", "TIA_WHITELIST_EXE_NOT_FOUND", "--exe-path " + exePath + " does not exist.");
            }
            var versions = TargetVersions(request, "check-whitelist", out var failure);
            if (failure != null) {
                return failure;
            }
            var hash = FileHash(exePath);
            var exeName = Path.GetFileName(exePath);
            var rows = new List<Object>();
            var stale = new List<String>();
            var registered = true;
            foreach (var version in versions) {
                var entries = Entries(version, exeName, hash);
                var matches = entries.Count(entry => entry.HashMatches);
                var state = matches > 0 ? "registered" : entries.Count > 0 ? "stale" : "not-registered";
                registered &= matches > 0;
                if (state == "stale") {
                    stale.Add(version.Version);
                }
                rows.Add(new {
                    version = version.Version,
                    entryCount = entries.Count,
                    hashMatchCount = matches,
                    state = state,
                    entries = entries.Select(entry => new { key = entry.Key, path = entry.Path, dateModified = entry.DateModified, hashMatches = entry.HashMatches }),
                });
            }
            var result = BridgeResult.Success("check-whitelist", new { exePath = exePath, fileHash = hash, registered = registered, versions = rows });
            if (stale.Count > 0) {
                result.Issues.Add(new BridgeIssue {
                    Id = "whitelist_stale_registration",
                    Severity = "warning",
                    Title = "Only older builds of this exe are whitelisted",
                    Detail = "Entries exist for " + String.Join(", ", stale) + " but none carries this exe's current hash (rebuilt since it was registered).",
                    Action = "register-whitelist (elevated) for these versions.",
                });
            }
            return result;
        }

        // Under Mono this is the entry assembly's file, not the mono binary.
        internal static String ThisExe() {
            return Assembly.GetEntryAssembly().Location;
        }

        // The whitelist's FileHash: base64 (not hex) of the file's SHA-256.
        internal static String FileHash(String path) {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path)) {
                return Convert.ToBase64String(sha.ComputeHash(stream));
            }
        }

        // --tia-version, else every installed version.
        internal static List<ClassicTiaRuntime.InstalledVersion> TargetVersions(BridgeCommandRequest request, String stage, out BridgeResult failure) {
            var installed = ClassicTiaRuntime.FindInstalledVersions();
            var requested = request.Get("tia-version");
            var versions = String.IsNullOrWhiteSpace(requested) ? installed
                : installed.Where(version => version.Version.Equals(ClassicTiaRuntime.NormalizeVersion(requested), StringComparison.OrdinalIgnoreCase)).ToList();
            failure = versions.Count > 0 ? null : BridgeResult.Failure(stage, "TIA_VERSION_NOT_INSTALLED",
                String.IsNullOrWhiteSpace(requested) ? "No TIA Portal version with Openness is installed." : "TIA Portal " + requested + " with Openness is not installed.",
                new { requested = requested, installed = installed.Select(version => version.Version).ToArray() });
            return versions;
        }

        internal static String WhitelistKey(ClassicTiaRuntime.InstalledVersion version, String exeName, Boolean wow6432) {
            var openness = wow6432 ? ClassicTiaRuntime.OpennessKey.Replace(@"SOFTWARE\", @"SOFTWARE\WOW6432Node\") : ClassicTiaRuntime.OpennessKey;
            return openness + @"\" + version.RegistryKey + @"\Whitelist\" + exeName;
        }

        // Every entry under both registry views: the whitelist may live under WOW6432Node.
        internal static List<(String Key, String Path, String DateModified, Boolean HashMatches)> Entries(ClassicTiaRuntime.InstalledVersion version, String exeName, String hash) {
            var entries = new List<(String, String, String, Boolean)>();
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
                foreach (var wow6432 in new[] { false, true }) {
                    using (var whitelist = hklm.OpenSubKey(WhitelistKey(version, exeName, wow6432))) {
                        foreach (var name in whitelist?.GetSubKeyNames() ?? new String[0]) {
                            using (var entry = whitelist.OpenSubKey(name)) {
                                entries.Add((@"HKLM\" + WhitelistKey(version, exeName, wow6432) + @"\" + name, entry?.GetValue("Path") as String,
                                    entry?.GetValue("DateModified") as String, String.Equals(entry?.GetValue("FileHash") as String, hash, StringComparison.Ordinal)));
                            }
                        }
                    }
                }
            }
            return entries;
        }
    }
}
