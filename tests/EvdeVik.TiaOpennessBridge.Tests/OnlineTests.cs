/*
 * Drives the bridge's online commands (target listing, simulation settings, CPU protection,
 * download, go online and offline, compare, upload, device fingerprint, run and stop) through one
 * EngineeringHost fixture shared by the whole class. Each test builds a fresh project with Plant
 * and then runs a chain of commands. Ok expects a command to succeed and returns its JSON, which
 * the tests read with dotted paths through At. Fails expects the named error code. The order
 * inside a test matters: a device only holds what an earlier download put there, and compare and
 * upload need go-online to have run first.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static EvdeVik.TiaOpennessBridge.Tests.Bridge;

namespace EvdeVik.TiaOpennessBridge.Tests
{
    /// <summary>Online, download, compare, upload, fingerprint, simulation and CPU protection commands against a
    /// project built through the bridge; the devices downloaded to live in each test's own state folder.</summary>
    public class OnlineTests : IClassFixture<EngineeringHost>
    {
        /// <summary>
        /// Base arguments for every download. Both confirmation flags are set so neither guard
        /// stops the command. Tests add flags with Concat, which builds a new array and leaves this
        /// shared static one unchanged.
        /// </summary>
        private static readonly string[] Download = { "download-to-device", "--pc-interface", "PLCSIM", "--confirm", "true", "--download-confirm", "true" };
        /// <summary>
        /// xUnit builds one EngineeringHost per test class and passes it to every test instance, so
        /// anything kept here is shared across tests.
        /// </summary>
        private readonly EngineeringHost _host;

        public OnlineTests(EngineeringHost host)
        {
            _host = host;
        }

        /// <summary>A new project with PLC_1; `ready` switches its confidential-data protection off and turns simulation support on.</summary>
        private Dictionary<string, string> Plant(bool ready = true)
        {
            // Each call gets its own state dictionary. The project folder name is built from the
            // last segment of that state's folder path, which ties the project to this test's
            // state.
            var state = _host.NewState();
            Ok(state, "create-project", "--target-directory", _host.Folder("online-" + Path.GetFileName(state["ENGINEERING_STANDIN_STATE"])), "--project-name", "Line", "--confirm", "true");
            Ok(state, "add-network-device", "--type-identifier", "OrderNumber:6ES7 511-1AK02-0AB0/V2.8", "--device-name", "PLC_1", "--confirm", "true");
            // With ready false the CPU keeps its new-device protection (confidential data
            // NotConfigured) and simulation support stays off. The read-security,
            // simulation-setting and refused-download tests depend on starting from exactly that.
            if (!ready) return state;
            Ok(state, "configure-plc-security", "--confidential-protection", "disabled", "--confirm", "true");
            Ok(state, "configure-simulation-support", "--confirm", "true");
            return state;
        }

        /// <summary>
        /// Expects an object array whose entries are all string-keyed dictionaries. Any other shape
        /// throws an InvalidCastException instead of failing an assertion.
        /// </summary>
        private static Dictionary<string, object>[] List(object list) => ((object[])list).Cast<Dictionary<string, object>>().ToArray();

        /// <summary>
        /// Each entry must have a "message" key, or the indexer throws. Only when that value is
        /// null is "description" used instead.
        /// </summary>
        private static string[] Messages(Dictionary<string, object> json, string path) => List(json.At(path)).Select(m => (string)(m["message"] ?? m["description"])).ToArray();

        [Fact]
        public void ListOnlineTargetsShowsTheCpuWithItsInterfacesAndAddresses()
        {
            var state = Plant(false);
            // Only the address is set here, so the PLC needs no security or simulation setup
            // before it can be listed.
            Ok(state, "configure-network-device", "--device-name", "PLC_1", "--ip-address", "10.0.0.5", "--confirm", "true");
            var target = List(Ok(state, "list-online-targets").At("data.targets")).Single();

            Assert.Equal("PLC_1/DeviceItems/PLC_1", target["objectPath"]);
            Assert.Equal("Offline", target.At("online.state"));
            var mode = List(target.At("configuration.modes")).Single();
            Assert.Equal("PN/IE", mode["name"]);
            // Exactly one PC interface must carry the is_plcsim flag. Other, real adapters may be
            // listed next to it, and the refused-download test picks one of them.
            var plcsim = List(mode["pc_interfaces"]).Single(pc => (bool)pc["is_plcsim"]);
            var face = List(plcsim["target_interfaces"]).Single();
            // Both sides are object arrays, so Assert.Equal compares them element by element:
            // interface name first, then its only address.
            Assert.Equal(new object[] { "PROFINET interface_1", "10.0.0.5" }, new[] { face["name"], List(face["addresses"]).Single()["name"] });
        }

        [Fact]
        public void PlcsimStatusReportsPlcsimRoutesAndTheSimulationSetting()
        {
            var json = Ok(Plant(false), "plcsim-status");

            // Plant(false) never turns simulation on, so the project setting still reads false.
            Assert.Equal(false, json.At("data.simulationDuringBlockCompilation"));
            var route = List(json.At("data.routes")).Single();
            Assert.Equal(new object[] { "PLC_1", "Offline", "PLCSIM" }, new[] { route["device"], route["onlineState"], List(route["routes"]).Single()["name"] });
        }

        [Fact]
        public void ConfigureSimulationSupportWritesAndReadsBackTheProjectSetting()
        {
            var state = Plant(false);
            var json = Ok(state, "configure-simulation-support", "--confirm", "true");

            // Reports the value before and after the write plus the property it went through. A
            // first call with no --enabled turns the setting on.
            Assert.Equal(new object[] { false, true, "Project.IsSimulationDuringBlockCompilationEnabled" }, new[] { json.At("data.before"), json.At("data.after"), json.At("data.route") });
            Assert.Equal(false, Ok(state, "configure-simulation-support", "--enabled", "false", "--confirm", "true").At("data.after"));
            // Leaving out --confirm is refused before anything is written.
            Fails("TIA_CONFIRMATION_REQUIRED", state, "configure-simulation-support");
        }

        [Fact]
        public void ReadPlcSecurityShowsTheProtectionOfANewCpu()
        {
            var json = Ok(Plant(false), "read-plc-security");

            Assert.Equal("FullAccess", json.At("data.accessLevel.currentValue"));
            Assert.Equal("AccessLevels", json.At("data.accessControlConfiguration.currentValue"));
            Assert.Equal("NotConfigured", json.At("data.confidentialProtection.currentValue"));
        }

        [Fact]
        public void ConfigurePlcSecuritySetsLevelsAndGuardsThePasswordProtection()
        {
            var state = Plant(false);
            // The lower-case "hmiaccess" is accepted and comes back as HMIAccess. Enabling
            // confidential protection together with a password yields WithPassword.
            var json = Ok(state, "configure-plc-security", "--access-level", "hmiaccess", "--confidential-protection", "enabled", "--password", "s3cret", "--confirm", "true");

            Assert.Equal(new object[] { "FullAccess", "HMIAccess", "WithPassword" }, new[] { json.At("data.before.accessLevel.currentValue"), json.At("data.after.accessLevel.currentValue"), json.At("data.after.confidentialProtection.currentValue") });
            // Switching protection off needs the current password. A wrong one fails when the call
            // is made, so the correct password still works on the next line.
            Fails("TIA_PLC_SECURITY_CONFIGURE_INVOCATION_FAILED", state, "configure-plc-security", "--confidential-protection", "disabled", "--current-password", "wrong", "--confirm", "true");
            Assert.Equal("None", Ok(state, "configure-plc-security", "--confidential-protection", "disabled", "--current-password", "s3cret", "--confirm", "true").At("data.after.confidentialProtection.currentValue"));
            // An unknown level name is refused, and the error lists the four accepted levels in
            // this order.
            Assert.Contains("FullAccess, ReadAccess, HMIAccess, NoAccess", (string)Fails("TIA_PLC_SECURITY_CONFIGURE_FAILED", state, "configure-plc-security", "--access-level", "Everyone", "--confirm", "true").At("error.message"));
        }

        [Fact]
        public void DownloadCopiesTheProgramToThePlcsimDeviceAndAnswersItsQuestions()
        {
            var state = Plant();
            // The first download sends the hardware configuration and the Main block. Starting
            // after download adds the StartModules question to the trace.
            var first = Ok(state, Download.Concat(new[] { "--start-after-download", "true" }).ToArray());

            Assert.Equal(new[] { "Hardware configuration of 'PLC_1' downloaded.", "Block 'Main' downloaded." }, Messages(first, "data.downloadResult.messages"));
            // The trace lists, by type, each question the download asked and how it was answered.
            Assert.Equal(new[] { "ConsistentBlocksDownload", "StartModules" }, List(first.At("data.downloadConfigurationTrace")).Select(t => t["type"]));
            Ok(state, "create-global-db", "--db-name", "Speeds", "--confirm", "true");
            // A software-only download of the changed project names only the new Speeds block. The
            // device's stop question is answered with StopAll.
            var second = Ok(state, Download.Concat(new[] { "--download-options", "Software" }).ToArray());
            Assert.Equal(new[] { "Block 'Speeds' downloaded." }, Messages(second, "data.downloadResult.messages"));
            Assert.Equal("StopAll", List(second.At("data.downloadConfigurationTrace")).First(t => (string)t["type"] == "StopModules")["selected"]);
            // The download leaves a target file in the state folder's targets subfolder, named
            // after the interface and the address used.
            Assert.True(File.Exists(Path.Combine(state["ENGINEERING_STANDIN_STATE"], "targets", "PLCSIM_192.168.0.1.target")));
        }

        [Fact]
        public void DownloadIsRefusedWhenHardwareSimulationOrTrustDoNotAllowIt()
        {
            var state = Plant(false);
            // Each step clears one refusal and exposes the next. Unconfigured confidential data
            // fails the pre-download compile. NoAccess fails the hardware compile even for a
            // software-only download. Simulation support still off fails the simulated download. A
            // real adapter fails as untrusted.
            var compile = Fails("TIA_PRE_DOWNLOAD_COMPILE_ERRORS", state, Download);
            Assert.Contains("confidential PLC configuration data is not configured", Messages(compile, "error.details.verifiedCompile.result.messages")[0]);
            Ok(state, "configure-plc-security", "--confidential-protection", "disabled", "--access-level", "NoAccess", "--confirm", "true");
            Assert.Contains("access level NoAccess", (string)Fails("TIA_DOWNLOAD_HARDWARE_CONFIG_COMPILE_FAILED", state, Download.Concat(new[] { "--download-options", "Software" }).ToArray()).At("error.message"));
            Ok(state, "configure-plc-security", "--access-level", "FullAccess", "--confirm", "true");
            Assert.Contains("simulation", (string)Fails("TIA_DOWNLOAD_INVOCATION_FAILED", state, Download).At("error.message"));
            var mode = List(List(Ok(state, "list-online-targets").At("data.targets"))[0].At("configuration.modes"))[0];
            // Takes the first listed adapter that is not the simulated one. It is passed with only
            // the confirmation flags.
            var adapter = (string)List(mode["pc_interfaces"]).First(pc => !(bool)pc["is_plcsim"])["name"];
            Assert.Contains("was not trusted", (string)Fails("TIA_DOWNLOAD_INVOCATION_FAILED", state, "download-to-device", "--pc-interface", adapter, "--confirm", "true", "--download-confirm", "true").At("error.message"));
        }

        [Fact]
        public void DownloadOfADataBlockWithAChangedInterfaceNeedsAPlcsimReinitialization()
        {
            var state = Plant();
            Ok(state, "create-global-db", "--db-name", "Speeds", "--confirm", "true");
            Ok(state, Download);
            var folder = _host.Folder("online-" + Path.GetFileName(state["ENGINEERING_STANDIN_STATE"]));
            // Speeds was first downloaded with an empty structure. This source gives it a Fast
            // member, so its interface differs from the device's copy.
            File.WriteAllText(Path.Combine(folder, "speeds.db"), "DATA_BLOCK \"Speeds\"\n   STRUCT\n      Fast : Int;\n   END_STRUCT;\nBEGIN\nEND_DATA_BLOCK\n");
            // The script attaches to the first running process, takes the first device item's
            // software of the first project, and regenerates Speeds from the source file. It
            // prints "done" at the end.
            File.WriteAllText(Path.Combine(folder, "change.cs"), "using Siemens.Engineering; using Siemens.Engineering.HW.Features; using Siemens.Engineering.SW;\n"
                + "var plc = (PlcSoftware)TiaPortal.GetProcesses()[0].Attach().Projects.First().Devices.First().DeviceItems.First().GetService<SoftwareContainer>().Software;\n"
                + "plc.ExternalSourceGroup.ExternalSources.CreateFromFile(\"Speeds\", @\"" + Path.Combine(folder, "speeds.db") + "\").GenerateBlocksFromSource();\nprint(\"done\");\n");
            _host.RunScript(state, Path.Combine(folder, "change.cs"));

            // With the interface changed, a plain download is refused. Allowing the memory reset
            // lets it through, and the trace records StopPlcAndReinitialize as the
            // reinitialization answer.
            Fails("TIA_DOWNLOAD_DATABLOCK_REINITIALIZATION_REQUIRED", state, Download);
            var json = Ok(state, Download.Concat(new[] { "--allow-plcsim-memory-reset", "true" }).ToArray());
            Assert.Equal("StopPlcAndReinitialize", List(json.At("data.downloadConfigurationTrace")).Single(t => (string)t["type"] == "DataBlockReinitialization")["selected"]);
        }

        [Fact]
        public void GoOnlineConnectsThroughATrustedPlcsimAddress()
        {
            var state = Plant();
            // Without a download and without an interface or address, go-online fails. With the
            // simulated interface and its address it connects and reports the legitimation as
            // trusted.
            Fails("TIA_GO_ONLINE_INVOCATION_FAILED", state, "go-online", "--confirm", "true");
            var json = Ok(state, "go-online", "--pc-interface", "PLCSIM", "--target-address", "192.168.0.1", "--confirm", "true");

            Assert.Equal(new object[] { "Offline", "Online", true }, new[] { json.At("data.stateBefore"), json.At("data.stateAfter"), json.At("data.plcSimLegitimationTrusted") });
            // The listing reflects the online state that go-online set.
            Assert.Equal("Online", List(Ok(state, "list-online-targets").At("data.targets"))[0].At("online.state"));
        }

        [Fact]
        public void GoOfflineClosesTheConnectionTheServicesNeed()
        {
            var state = Plant();
            Ok(state, Download);
            // After a download, go-online with only the confirmation flag succeeds.
            Ok(state, "go-online", "--confirm", "true");
            var json = Ok(state, "go-offline", "--confirm", "true");

            Assert.Equal(new object[] { "Online", "Offline" }, new[] { json.At("data.stateBefore"), json.At("data.stateAfter") });
            // Compare works only while online, so going offline makes it fail with a hint to go
            // online first.
            Assert.Contains("go online first", (string)Fails("TIA_COMPARE_INVOCATION_FAILED", state, "compare-with-device").At("error.message"));
        }

        [Fact]
        public void CompareWithDeviceListsWhatDiffersFromTheDownloadedProgram()
        {
            var state = Plant();
            // The group puts the block created later under Motors, which then shows up in the
            // difference path.
            Ok(state, "create-block-group", "--group-path", "Motors", "--confirm", "true");
            Ok(state, Download);
            Ok(state, "go-online", "--confirm", "true");
            // Right after the download the program matches the device. Only the block created
            // afterwards is reported, as existing offline only.
            Assert.Equal("Identical", Ok(state, "compare-with-device").At("data.state"));
            Ok(state, "create-global-db", "--db-name", "Speeds", "--target-group-path", "Motors", "--confirm", "true");

            var difference = List(Ok(state, "compare-with-device").At("data.differences")).Single();
            Assert.Equal(new object[] { "Program blocks/Motors/Speeds", "OfflineOnly" }, new[] { difference["path"], difference["status"] });
        }

        [Fact]
        public void UploadFromDeviceReplacesTheProjectProgramWithTheDevices()
        {
            var state = Plant();
            Ok(state, "create-block-group", "--group-path", "Motors", "--confirm", "true");
            Ok(state, "create-global-db", "--db-name", "Speeds", "--target-group-path", "Motors", "--confirm", "true");
            Ok(state, Download);
            Ok(state, "go-online", "--confirm", "true");
            Ok(state, "create-global-db", "--db-name", "Extra", "--confirm", "true");
            // Upload needs its own --upload-confirm besides --confirm.
            Fails("TIA_UPLOAD_CONFIRMATION_REQUIRED", state, "upload-from-device", "--confirm", "true");

            Assert.Equal("Software", Ok(state, "upload-from-device", "--confirm", "true", "--upload-confirm", "true").At("data.uploadScope"));
            // Extra, created after the download, is gone, and only the device's blocks remain.
            // Filtering on Kind drops the group entries from the list.
            Assert.Equal(new[] { "PLC_1/Blocks/Main", "PLC_1/Blocks/Motors/Speeds" }, List(Ok(state, "list-blocks").At("data.blocks")).Where(b => (string)b["Kind"] == "block").Select(b => b["Path"]));
            Assert.Equal("Identical", Ok(state, "compare-with-device").At("data.state"));
        }

        [Fact]
        public void ReadDeviceFingerprintFollowsWhatTheDeviceHolds()
        {
            var state = Plant();
            // Before any download the fingerprint is empty. Offline edits leave it as it was, and
            // only a new download changes it.
            Assert.Equal("", Ok(state, "read-device-fingerprint").At("data.fingerprint"));
            Ok(state, Download);
            var first = (string)Ok(state, "read-device-fingerprint").At("data.fingerprint");
            Ok(state, "create-global-db", "--db-name", "Speeds", "--confirm", "true");
            Assert.Equal(first, Ok(state, "read-device-fingerprint").At("data.fingerprint"));
            Ok(state, Download);

            // The test expects the fingerprint to be 64 characters long.
            Assert.Equal(64, first.Length);
            Assert.NotEqual(first, Ok(state, "read-device-fingerprint").At("data.fingerprint"));
        }

        [Fact]
        public void PlcRunAndStopAreAnsweredAsNotSupportedByTheApi()
        {
            var state = Plant(false);
            // Run and stop both fail with the same not-supported code, even with confirmation
            // given.
            Fails("TIA_OPERATING_STATE_NOT_SUPPORTED_BY_OPENNESS", state, "plc-run", "--confirm", "true");
            Fails("TIA_OPERATING_STATE_NOT_SUPPORTED_BY_OPENNESS", state, "plc-stop", "--confirm", "true");
        }
    }
}
