/*
 * Registers the running exe in the Openness whitelist of each version that
 * CheckWhitelistCommand.TargetVersions returns, then reads every entry back through
 * CheckWhitelistCommand.Entries to confirm it. The hash and the timestamp are computed once and
 * written unchanged under every version. A refused write stops the loop at once and reports only
 * the rows already done. A version that was written but whose read-back shows no matching hash
 * does not stop the loop; it is collected and reported after all versions are written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using EvdeVik.TiaOpennessBridge.Models;
using Microsoft.Win32;

namespace EvdeVik.TiaOpennessBridge.Public {
    // Writes this exe's whitelist entry the way TIA Portal writes it when the user trusts an
    // application (Path, DateModified, FileHash under Whitelist\{exe}\Entry), so a rebuilt bridge
    // attaches without the per-version trust dialog. Needs elevation (HKLM write).
    internal static class RegisterWhitelistCommand {
        public static BridgeResult Run(BridgeCommandRequest request) {
            // If TargetVersions sets a failure, it is returned as is and nothing is written.
            var versions = CheckWhitelistCommand.TargetVersions(request, "register-whitelist", out var failure);
            if (failure != null) {
                return failure;
            }
            var exe = new FileInfo(CheckWhitelistCommand.ThisExe());
            var hash = CheckWhitelistCommand.FileHash(exe.FullName);
            // Invariant culture keeps the separators and digits fixed whatever the machine's
            // locale, with the time in UTC to the millisecond.
            var dateModified = exe.LastWriteTimeUtc.ToString("yyyy/MM/dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            var rows = new List<Object>();
            var unverified = new List<String>();
            foreach (var version in versions) {
                var key = CheckWhitelistCommand.WhitelistKey(version, exe.Name, false) + @"\Entry";
                try {
                    // Registry64 makes a 32-bit process write the 64-bit hive instead of the
                    // WOW64-redirected view.
                    using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (var entry = hklm.CreateSubKey(key)) {
                        entry.SetValue("Path", exe.FullName);
                        entry.SetValue("DateModified", dateModified);
                        entry.SetValue("FileHash", hash);
                    }
                } catch (Exception ex) when (ex is UnauthorizedAccessException || ex is SecurityException) {
                    // Entries already written for earlier versions stay in the registry;
                    // registered lists their rows.
                    return BridgeResult.Failure("register-whitelist", "TIA_WHITELIST_REGISTER_ELEVATION_REQUIRED",
                        "Writing HKLM\\" + key + " was refused (" + ex.Message + "); run register-whitelist elevated.", new { exePath = exe.FullName, registered = rows });
                }
                // Read back through the same path check-whitelist takes.
                var matches = CheckWhitelistCommand.Entries(version, exe.Name, hash).Count(entry => entry.HashMatches);
                // Zero matches means the read-back did not show this exe's hash, so the version is
                // marked unverified but its row is still recorded.
                if (matches == 0) {
                    unverified.Add(version.Version);
                }
                rows.Add(new { version = version.Version, key = @"HKLM\" + key, hashMatchCount = matches });
            }
            var data = new { exePath = exe.FullName, fileHash = hash, dateModified = dateModified, versions = rows };
            if (unverified.Count > 0) {
                return BridgeResult.Failure("register-whitelist", "TIA_WHITELIST_REGISTER_NOT_VERIFIED",
                    "The whitelist entry was written but reading it back does not show this exe's hash for " + String.Join(", ", unverified) + ".", data);
            }
            return BridgeResult.Success("register-whitelist", data);
        }
    }
}
