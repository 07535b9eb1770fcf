/*
 * Runs the bridge's whitelist registration, whitelist check and Openness group commands and checks
 * their exit codes and JSON. Each test opens its own EngineeringHost and takes a fresh environment
 * from NewState. Bridge.RunWith runs the bridge with that environment and returns the exit code
 * with the parsed JSON, which json.At reads by dotted path. Registration and check share one
 * environment, so the check sees what the earlier call wrote. The group tests prepend the
 * stubs/net folder to PATH so the bridge's net call resolves there first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace EvdeVik.TiaOpennessBridge.Tests
{
    /// <summary>register-whitelist, check-whitelist and add-openness-group, each test on an installation (registry, local groups) of its own.</summary>
    public class OpennessAccessTests
    {
        /// <summary>
        /// Resolved once per class by climbing from the test output folder until a folder holding a
        /// "stubs" subfolder is found.
        /// </summary>
        private static readonly string Stubs = FindStubs(AppDomain.CurrentDomain.BaseDirectory);

        /// <summary>
        /// The trailing separator is trimmed before GetDirectoryName. Otherwise a path such as
        /// C:\a\b\ would yield C:\a\b, the same folder, and the climb would not move up.
        /// </summary>
        private static string FindStubs(string dir) =>
            Directory.Exists(Path.Combine(dir, "stubs")) ? Path.Combine(dir, "stubs") : FindStubs(Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar)));

        // The net stand-in is found on PATH as Windows finds net.
        private static Dictionary<string, string> WithNet(Dictionary<string, string> env)
        {
            // The stubs/net folder goes ahead of the inherited PATH, so it wins over any net found
            // later on the path. The caller's dictionary is changed in place and returned.
            env["PATH"] = Path.Combine(Stubs, "net") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            return env;
        }

        /// <summary>
        /// Flattens data.versions into "version:state" strings such as "V17:not-registered", so a
        /// whole result compares as one array.
        /// </summary>
        private static string[] States(Dictionary<string, object> json) =>
            ((object[])json.At("data.versions")).Cast<Dictionary<string, object>>().Select(v => v["version"] + ":" + v["state"]).ToArray();

        /// <summary>
        /// Collects the id of every entry in issues, in order.
        /// </summary>
        private static object[] IssueIds(Dictionary<string, object> json) =>
            ((object[])json.At("issues")).Cast<Dictionary<string, object>>().Select(issue => issue["id"]).ToArray();

        [Fact]
        public void RegisterWhitelistWritesEveryInstalledVersionAndReportsIt()
        {
            using (var host = new EngineeringHost())
            {
                var env = host.NewState();
                var report = host.Folder("reports/register.json");

                var (exit, json) = Bridge.RunWith(env, "register-whitelist", "--report", report);

                Assert.Equal(0, exit);
                // fileHash is the Base64 SHA-256 of the bridge executable's bytes, so the test
                // hashes the same file to get the expected value.
                Assert.Equal(Convert.ToBase64String(SHA256.Create().ComputeHash(File.ReadAllBytes(Bridge.ExePath))), json.At("data.fileHash"));
                // Both installed versions report exactly one matching hash entry after a
                // registration without --tia-version.
                Assert.Equal(new object[] { 1, 1 }, ((object[])json.At("data.versions")).Cast<Dictionary<string, object>>().Select(v => v["hashMatchCount"]).ToArray());
                // With --report the result is also written to the given file.
                Assert.Contains("\"ok\":true", File.ReadAllText(report));
                // A later check with the same environment sees the registration, because the state
                // lives behind that environment.
                Assert.Equal(true, Bridge.RunWith(env, "check-whitelist").Json.At("data.registered"));
            }
        }

        [Fact]
        public void CheckWhitelistTellsUnregisteredRegisteredAndStaleApart()
        {
            using (var host = new EngineeringHost())
            {
                var env = host.NewState();
                // Registers only V18, so V17 stays unregistered.
                Bridge.RunWith(env, "register-whitelist", "--tia-version", "V18");
                var rebuilt = host.Folder("rebuilt/" + Path.GetFileName(Bridge.ExePath));
                Directory.CreateDirectory(Path.GetDirectoryName(rebuilt));
                // The rebuilt copy is the executable plus one trailing zero byte, so its hash no
                // longer matches the registered one.
                File.WriteAllBytes(rebuilt, File.ReadAllBytes(Bridge.ExePath).Concat(new byte[] { 0 }).ToArray());

                // The report path lies under the executable path, which is a file, so the report
                // can't be written. The command still exits 0 and raises a
                // whitelist_report_not_written issue instead of an error.
                var (exit, json) = Bridge.RunWith(env, "check-whitelist", "--report", Path.Combine(Bridge.ExePath, "report.json"));
                Assert.Equal(0, exit);
                Assert.Equal(new[] { "V17:not-registered", "V18:registered" }, States(json));
                Assert.Equal(new object[] { "whitelist_report_not_written" }, IssueIds(json));

                (exit, json) = Bridge.RunWith(env, "check-whitelist", "--exe-path", rebuilt);
                Assert.Equal(0, exit);
                Assert.Equal(new[] { "V17:not-registered", "V18:stale" }, States(json));
                Assert.Equal(new object[] { "whitelist_stale_registration" }, IssueIds(json));
            }
        }

        [Fact]
        public void RegisterWhitelistRefusesAVersionThatIsNotInstalled()
        {
            using (var host = new EngineeringHost())
            {
                // V16 isn't among the installed versions, so the command exits 2 and lists the
                // installed ones in error.details.
                var (exit, json) = Bridge.RunWith(host.NewState(), "register-whitelist", "--tia-version", "V16");

                Assert.Equal(2, exit);
                Assert.Equal("TIA_VERSION_NOT_INSTALLED", json.At("error.code"));
                Assert.Equal(new object[] { "V17", "V18" }, (object[])json.At("error.details.installed"));
            }
        }

        [Fact]
        public void AddOpennessGroupAddsTheUserAndCountsAlreadyMemberAsSuccess()
        {
            using (var host = new EngineeringHost())
            {
                var env = WithNet(host.NewState());

                var (exit, json) = Bridge.RunWith(env, "add-openness-group", "--user", @"DESKTOP-1\ada");
                Assert.Equal(0, exit);
                Assert.Equal(false, json.At("data.alreadyMember"));

                (exit, json) = Bridge.RunWith(env, "add-openness-group", "--user", @"desktop-1\ADA");
                Assert.Equal(0, exit);
                Assert.Equal(true, json.At("data.alreadyMember"));
            }
        }

        [Fact]
        public void AddOpennessGroupReportsAMissingGroupAsHostNotInstalled()
        {
            using (var host = new EngineeringHost())
            {
                var env = WithNet(host.NewState());
                // LOCALGROUPS_DIR points at a folder that is never created, so the group lookup
                // fails. The bridge reports TIA_OPENNESS_GROUP_MISSING and carries system error
                // 1376 in the details.
                env["LOCALGROUPS_DIR"] = host.Folder("no-groups");

                var (exit, json) = Bridge.RunWith(env, "add-openness-group", "--user", "ada");

                Assert.Equal(2, exit);
                Assert.Equal("TIA_OPENNESS_GROUP_MISSING", json.At("error.code"));
                Assert.Equal(1376, json.At("error.details.systemError"));
            }
        }
    }
}
