using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace EvdeVik.TiaOpennessBridge.Tests
{
    public class OpennessAccessTests
    {
        private static readonly string Stubs = FindStubs(AppDomain.CurrentDomain.BaseDirectory);

        private static string FindStubs(string dir) =>
            Directory.Exists(Path.Combine(dir, "stubs")) ? Path.Combine(dir, "stubs") : FindStubs(Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar)));

        // The net stand-in is found on PATH as Windows finds net; its groups live in a folder of this test's own.
        private static Dictionary<string, string> NetWorld(bool withGroup)
        {
            var env = new Dictionary<string, string>
            {
                ["PATH"] = Path.Combine(Stubs, "net") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"),
                ["LOCALGROUPS_DIR"] = Path.Combine(Path.GetTempPath(), "b4-net-" + Guid.NewGuid().ToString("N")),
            };
            if (withGroup)
            {
                var info = new ProcessStartInfo(Path.Combine(Stubs, "net", "net"), "localgroup \"Siemens TIA Openness\" /add") { UseShellExecute = false };
                foreach (var pair in env) info.EnvironmentVariables[pair.Key] = pair.Value;
                using (var net = Process.Start(info)) net.WaitForExit();
            }
            return env;
        }

        [Fact]
        public void AddOpennessGroupAddsTheUserAndCountsAlreadyMemberAsSuccess()
        {
            var env = NetWorld(withGroup: true);

            var (exit, json) = Bridge.RunWith(env, "add-openness-group", "--user", @"DESKTOP-1\ada");
            Assert.Equal(0, exit);
            Assert.Equal(false, json.At("data.alreadyMember"));

            (exit, json) = Bridge.RunWith(env, "add-openness-group", "--user", @"desktop-1\ADA");
            Assert.Equal(0, exit);
            Assert.Equal(true, json.At("data.alreadyMember"));
        }

        [Fact]
        public void AddOpennessGroupReportsAMissingGroupAsHostNotInstalled()
        {
            var (exit, json) = Bridge.RunWith(NetWorld(withGroup: false), "add-openness-group", "--user", "ada");

            Assert.Equal(2, exit);
            Assert.Equal("TIA_OPENNESS_GROUP_MISSING", json.At("error.code"));
            Assert.Equal(1376, json.At("error.details.systemError"));
        }
    }
}
