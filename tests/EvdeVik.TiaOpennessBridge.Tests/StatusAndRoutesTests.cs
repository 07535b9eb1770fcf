/*
 * Checks what the bridge's status and routes commands report about installed versions, the running
 * portal and which commands each version may claim. Each test gets a fresh state from the shared
 * host, runs the bridge with it and reads the returned JSON through Rows and Names, which cast
 * values found by dotted path to arrays. Two tests set MONO_REGISTRY_PATH to a folder of their
 * own, one filled by a separate csharp script and one left empty. The installed versions the
 * bridge reports then come only from that folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace EvdeVik.TiaOpennessBridge.Tests
{
    /// <summary>
    /// xUnit creates one EngineeringHost for the whole class and passes the same instance to each
    /// test's constructor. Every test still asks it for a new state, so each starts from its own
    /// settings.
    /// </summary>
    public class StatusAndRoutesTests : IClassFixture<EngineeringHost>
    {
        private readonly EngineeringHost _host;

        public StatusAndRoutesTests(EngineeringHost host)
        {
            _host = host;
        }

        /// <summary>
        /// Casts the value at a dotted path to an array. A value that is not an array throws
        /// InvalidCastException, which fails the test.
        /// </summary>
        private static object[] Rows(Dictionary<string, object> json, string path)
        {
            return (object[])json.At(path);
        }

        /// <summary>
        /// Reads a string array nested in one row, such as commands.claimable inside a version
        /// entry. Every element must be a string, or Cast throws when the array is enumerated.
        /// </summary>
        private static string[] Names(object row, string path)
        {
            return ((object[])((Dictionary<string, object>)row).At(path)).Cast<string>().ToArray();
        }

        [Fact]
        public void StatusListsTheInstalledVersionsAndTheRunningPortal()
        {
            var state = _host.NewState();
            // ensure-portal and status run on the same state, so status has to report the portal
            // that this call started. Its process id is kept for the last check.
            var (_, portal) = Bridge.RunWith(state, "ensure-portal", "--tia-version", "V18", "--confirm", "true");
            var (exit, json) = Bridge.RunWith(state, "status");

            Assert.Equal(0, exit);
            // Assert.Equal compares sequences in order, so V17 must come before V18.
            Assert.Equal(new object[] { "V17", "V18" }, Rows(json, "data.installedVersions").Select(row => ((Dictionary<string, object>)row)["version"]));
            Assert.All(Rows(json, "data.installedVersions"), row => Assert.Equal(true, ((Dictionary<string, object>)row)["apiFound"]));
            Assert.Equal(true, json.At("data.portalRunning"));
            Assert.Contains(portal.At("data.tiaPortalProcessId"), Rows(json, "data.portalProcesses").Select(row => ((Dictionary<string, object>)row)["id"]));
        }

        [Fact]
        public void RoutesPlanTheVersionAdapterAndWithholdCommandsThatNeedLocalValidation()
        {
            var (exit, json) = Bridge.RunWith(_host.NewState(), "routes");

            Assert.Equal(0, exit);
            // Single fails if routes lists V18 zero times or more than once.
            var v18 = Rows(json, "data.versions").Cast<Dictionary<string, object>>().Single(row => (string)row["version"] == "V18");
            Assert.Equal("ClassicSingleDllAdapter", v18["adapterId"]);
            Assert.Contains("list-devices", Names(v18, "commands.claimable"));
            // connect-ports is in requiresLocalValidation and, as the check after shows, not in
            // claimable.
            Assert.Contains("connect-ports", Names(v18, "commands.requiresLocalValidation"));
            Assert.Contains("create-hmi-data-log", Names(v18, "commands.requiresLocalValidation"));
            Assert.DoesNotContain("connect-ports", Names(v18, "commands.claimable"));
            // The version-independent public list is separate from the per-version lists:
            // list-devices is claimable for V18 but is not public, while status is public.
            Assert.DoesNotContain("list-devices", Names(json, "data.publicCommands.claimable"));
            Assert.Contains("status", Names(json, "data.publicCommands.claimable"));
        }

        [Fact]
        public void MissingApiFilesWithholdEveryClaimAndSplitAssembliesPlanTheSplitAdapter()
        {
            // A GUID in the folder name keeps keys from earlier runs out of this registry.
            var registry = _host.Folder("registry-" + Guid.NewGuid().ToString("N"));
            var dll = _host.Folder("Portal V18/PublicAPI/V18/Siemens.Engineering.dll");
            // The script writes two Openness keys. 19.0 names one assembly at a path that does not
            // exist. 20.0 names separate Base and Step7 assemblies, both at the dll path. That
            // path is spliced into a verbatim string inside the script, so its backslashes pass
            // through as written, but a double quote in it would break the script.
            File.WriteAllText(registry + ".cs", "var k = Microsoft.Win32.Registry.LocalMachine;"
                + "k.CreateSubKey(@\"SOFTWARE\\Siemens\\Automation\\Openness\\19.0\\PublicAPI\\19.0.0.0\").SetValue(\"Siemens.Engineering\", \"/nonexistent/Siemens.Engineering.dll\");"
                + "var split = k.CreateSubKey(@\"SOFTWARE\\Siemens\\Automation\\Openness\\20.0\\PublicAPI\\20.0.0.0\");"
                + "split.SetValue(\"Siemens.Engineering.Base\", @\"" + dll + "\"); split.SetValue(\"Siemens.Engineering.Step7\", @\"" + dll + "\");");
            // UseShellExecute must be false for EnvironmentVariables to take effect; with it true,
            // Process.Start throws.
            var info = new ProcessStartInfo("csharp", "\"" + registry + ".cs\"") { UseShellExecute = false };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            // Blocks until the script has finished, so the keys exist before the bridge runs
            // below.
            using (var csharp = Process.Start(info)) csharp.WaitForExit();
            var state = _host.NewState();
            // The bridge gets the same variable through the state, so it reads the registry the
            // script wrote.
            state["MONO_REGISTRY_PATH"] = registry;

            var status = Bridge.RunWith(state, "status").Json;
            var routes = Rows(Bridge.RunWith(state, "routes").Json, "data.versions").Cast<Dictionary<string, object>>().ToArray();

            // Index 0 is the 19.0 entry and index 1 the 20.0 entry, so these checks rely on that
            // order. The 19.0 row has apiFound false while engineeringApiFound is still expected
            // to be true.
            Assert.Equal(false, ((Dictionary<string, object>)Rows(status, "data.installedVersions")[0])["apiFound"]);
            Assert.Equal(true, status.At("data.engineeringApiFound"));
            // A version whose API file is missing claims no command, and list-devices is reported
            // under apiMissing instead.
            Assert.Empty(Names(routes[0], "commands.claimable"));
            Assert.Contains("list-devices", Names(routes[0], "commands.apiMissing"));
            // Two separate assemblies instead of one select the split adapter for 20.0.
            Assert.Equal("SplitNet48Adapter", routes[1]["adapterId"]);
            Assert.Contains("list-devices", Names(routes[1], "commands.claimable"));
        }

        [Fact]
        public void NothingInstalledLeavesNoVersionRoutes()
        {
            var state = _host.NewState();
            // An empty folder as the registry means no Openness keys at all.
            state["MONO_REGISTRY_PATH"] = _host.Folder("no-registry");

            var status = Bridge.RunWith(state, "status").Json;
            var routes = Bridge.RunWith(state, "routes").Json;

            Assert.Empty(Rows(status, "data.installedVersions"));
            Assert.Equal(false, status.At("data.engineeringApiFound"));
            Assert.Empty(Rows(routes, "data.versions"));
            // status stays claimable even with no version installed.
            Assert.Contains("status", Names(routes, "data.publicCommands.claimable"));
        }
    }
}
