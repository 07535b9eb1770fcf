/*
 * Builds one shared project with fail-safe, standard and compact CPUs through the bridge, then
 * checks safety, OPC UA and web server commands against it. The project lives in a static state
 * dictionary that the first test instance builds under a lock, so every later instance reuses the
 * same portal. Because state carries over between tests, each test uses its own CPU or its own
 * names. This keeps results from depending on the order the tests run in. Ok and Fails run a
 * command on the shared state and assert its exit code and error code.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace EvdeVik.TiaOpennessBridge.Tests
{
    /// <summary>
    /// Safety, OPC UA and web server commands against one project built through the bridge: fail-safe CPUs (one per
    /// safety test, so log-on states stay apart), a standard CPU with OPC UA and the full web server, a compact CPU
    /// with the simple web server only; the FB/FC a runtime group uses come from a source through the stand-in's API.
    /// </summary>
    public class SafetyAndServerFeatureTests : IClassFixture<EngineeringHost>
    {
        private const string FailSafeCpu = "OrderNumber:SA 515-2FM00-0AB0/V1.0";
        /// <summary>
        /// Static so they survive the new class instance created for each test; _folder is only set
        /// inside Build.
        /// </summary>
        private static Dictionary<string, string> _plant;
        private static string _folder;

        public SafetyAndServerFeatureTests(EngineeringHost host)
        {
            // The lock and the null check make Build run once, however many instances are
            // constructed.
            lock (typeof(SafetyAndServerFeatureTests))
            {
                _plant = _plant ?? Build(host);
            }
        }

        private static Dictionary<string, string> Build(EngineeringHost host)
        {
            var state = host.NewState();
            _folder = host.Folder("safety-" + Path.GetFileName(state["ENGINEERING_STANDIN_STATE"]));
            Directory.CreateDirectory(_folder);
            Run(state, 0, "create-project", "--target-directory", _folder, "--project-name", "Cell", "--confirm", "true");
            // Five fail-safe CPUs, one standard CPU and one compact CPU, written as
            // "name=identifier" and split on '='. The identifiers contain no '=', so each split
            // gives exactly a name and an identifier.
            foreach (var device in new[] { "FPLC", "F_Sig", "F_Login", "F_Logout", "F_Admin" }.Select(name => name + "=" + FailSafeCpu)
                .Concat(new[] { "PLC_1=OrderNumber:6ES7 511-1AK02-0AB0/V2.8", "Compact=OrderNumber:SA 214-1DC00-0XB0/V1.0" }).Select(d => d.Split('=')))
            {
                Run(state, 0, "add-network-device", "--type-identifier", device[1], "--device-name", device[0], "--confirm", "true");
            }
            // The source defines two function blocks, Guard and Guard2, and a function, Prep,
            // which later tests name as the main safety block and the pre-processing block.
            File.WriteAllText(Path.Combine(_folder, "guard.scl"), "FUNCTION_BLOCK \"Guard\"\nBEGIN\n   \"Stop\".x := 1;\nEND_FUNCTION_BLOCK\n\nFUNCTION_BLOCK \"Guard2\"\nBEGIN\nEND_FUNCTION_BLOCK\n\nFUNCTION \"Prep\" : Int\nBEGIN\n   #Prep := 1;\nEND_FUNCTION\n");
            // The script attaches to the first running portal process, takes the first project and
            // the FPLC device, and creates an external source from guard.scl. It then generates
            // the blocks, so only FPLC holds Guard, Guard2 and Prep.
            File.WriteAllText(Path.Combine(_folder, "build.cs"), "using Siemens.Engineering; using Siemens.Engineering.HW.Features; using Siemens.Engineering.SW;\n"
                + "var plc = (PlcSoftware)TiaPortal.GetProcesses()[0].Attach().Projects.First().Devices.First(d => d.Name == \"FPLC\").DeviceItems.First().GetService<SoftwareContainer>().Software;\n"
                + "plc.ExternalSourceGroup.ExternalSources.CreateFromFile(\"Guard\", @\"" + Path.Combine(_folder, "guard.scl") + "\").GenerateBlocksFromSource(); print(\"done\");\n");
            host.RunScript(state, Path.Combine(_folder, "build.cs"));
            return state;
        }

        private static Dictionary<string, object> Run(Dictionary<string, string> state, int expectedExit, params string[] args)
        {
            var (exit, json) = PortalAndProjectTests.Run(state, args);
            // On a wrong exit code, the message shows the command and its error code and message.
            Assert.True(exit == expectedExit, args[0] + ": " + json.At("error.code") + " " + json.At("error.message"));
            return json;
        }

        private static Dictionary<string, object> Ok(params string[] args) => Run(_plant, 0, args);

        /// <summary>
        /// Refusals are expected to exit with 2; only the error code is compared.
        /// </summary>
        private static void Fails(string code, params string[] args) => Assert.Equal(code, Run(_plant, 2, args).At("error.code"));

        /// <summary>
        /// Casts the array at the path to dictionaries; it throws if the path holds no array.
        /// </summary>
        private static Dictionary<string, object>[] List(Dictionary<string, object> json, string path) => ((object[])json.At(path)).Cast<Dictionary<string, object>>().ToArray();

        /// <summary>
        /// Single throws if no item or more than one item has that name, so duplicates fail the
        /// test.
        /// </summary>
        private static Dictionary<string, object> Named(IEnumerable<Dictionary<string, object>> items, string key, string name) => items.Single(item => (string)item[key] == name);

        private static string[] Values(IEnumerable<Dictionary<string, object>> items, string key) => items.Select(item => (string)item[key]).ToArray();

        /// <summary>
        /// Safety commands need both confirm and safety-confirm; dropping safety-confirm is refused
        /// with TIA_SAFETY_CONFIRMATION_REQUIRED.
        /// </summary>
        private static readonly string[] LoggedOn = { "--confirm", "true", "--safety-confirm", "true" };

        [Fact]
        public void ListSafetyUnitsFindsTheSafetyUnitOfEachFailSafeCpu()
        {
            var devices = List(Ok("list-safety-units"), "data.devices");

            // FPLC has one unit, named "Safety unit", while the standard PLC_1 is listed with no
            // units.
            Assert.Equal(new[] { "Safety unit" }, Values(List(Named(devices, "device_name", "FPLC"), "units"), "name"));
            Assert.Empty(List(Named(devices, "device_name", "PLC_1"), "units"));
            // Filtering by device name gives one device, whose unit path is
            // device/SafetyUnits/unit name.
            Assert.Equal("F_Sig/SafetyUnits/Safety unit", List(List(Ok("list-safety-units", "--device-name", "F_Sig"), "data.devices").Single(), "units")[0]["path"]);
        }

        [Fact]
        public void SafetyLoginSetsThePasswordFirstAndChecksItThen()
        {
            // The first login on F_Login succeeds and leaves the offline program password set, so
            // "Secret1" becomes the password later logins are checked against.
            Assert.Equal("True", Ok(new[] { "safety-login", "--device-name", "F_Login", "--password", "Secret1" }.Concat(LoggedOn).ToArray()).At("data.loggedIn"));
            Assert.Equal("True", Ok("read-safety-administration", "--device-name", "F_Login").At("data.isSafetyOfflineProgramPasswordSet"));

            // With the password now set, a different one is refused.
            Fails("TIA_SAFETY_COMMAND_FAILED", new[] { "safety-login", "--device-name", "F_Login", "--password", "wrong" }.Concat(LoggedOn).ToArray());
            Fails("TIA_SAFETY_PASSWORD_REQUIRED", new[] { "safety-login", "--device-name", "F_Login" }.Concat(LoggedOn).ToArray());
            Fails("TIA_SAFETY_CONFIRMATION_REQUIRED", "safety-login", "--device-name", "F_Login", "--password", "Secret1", "--confirm", "true");
            // PLC_1 is not fail-safe, so it has no safety administration.
            Fails("TIA_SAFETY_ADMINISTRATION_UNAVAILABLE", new[] { "safety-login", "--device-name", "PLC_1", "--password", "Secret1" }.Concat(LoggedOn).ToArray());
        }

        [Fact]
        public void SafetyLogoutEndsTheLogOnAndProtectsTheSafetyProgram()
        {
            Ok(new[] { "safety-login", "--device-name", "F_Logout", "--password", "pw" }.Concat(LoggedOn).ToArray());
            Assert.Equal("False", Ok(new[] { "safety-logout", "--device-name", "F_Logout" }.Concat(LoggedOn).ToArray()).At("data.loggedIn"));

            // After the logout, a second logout fails, and so does creating a runtime group. This
            // contrasts with F_Admin, which has no password and accepts a group without logging
            // in.
            Fails("TIA_SAFETY_COMMAND_FAILED", new[] { "safety-logout", "--device-name", "F_Logout" }.Concat(LoggedOn).ToArray());
            Fails("TIA_SAFETY_GROUP_CREATE_FAILED", "create-safety-runtime-group", "--device-name", "F_Logout", "--group-name", "G", "--confirm", "true");
        }

        [Fact]
        public void ReadSafetyAdministrationShowsTheRuntimeGroupsOfAFailSafeCpuOnly()
        {
            // No other test adds a runtime group to F_Admin, so it starts empty.
            Assert.Empty(List(Ok("read-safety-administration", "--device-name", "F_Admin"), "data.runtimeGroups"));
            Ok("create-safety-runtime-group", "--device-name", "F_Admin", "--group-name", "RTG1", "--confirm", "true");

            var group = List(Ok("read-safety-administration", "--device-name", "F_Admin"), "data.runtimeGroups").Single();
            // A group created without cycle options reports cycle times "200" and "100", as
            // strings.
            Assert.Equal(new object[] { "RTG1", "200", "100" }, new[] { group["name"], group["maximumCycleTime"], group["warnCycleTime"] });

            var refusal = Run(_plant, 2, "read-safety-administration", "--device-name", "PLC_1");
            Assert.Equal("TIA_SAFETY_ADMINISTRATION_UNAVAILABLE", refusal.At("error.code"));
            // The refusal carries a diagnostic whose first attempt is marked as loaded.
            Assert.Equal(true, List(refusal, "error.details.diagnostic.attempts")[0]["loaded"]);
        }

        [Fact]
        public void CreateSafetyRuntimeGroupTakesTheNamedBlocksOfTheProgram()
        {
            // Guard and Prep exist on FPLC because Build generated them there.
            var created = Ok("create-safety-runtime-group", "--device-name", "FPLC", "--group-name", "Guarding", "--main-safety-block", "Guard", "--pre-processing-block", "Prep", "--confirm", "true");
            Assert.Equal(new object[] { "Guarding", "Guard", "Prep" }, new[] { created.At("data.createdRuntimeGroup"), created.At("data.mainSafetyBlockName"), created.At("data.preProcessingName") });

            // Guard already serves as the main block of Guarding, so a second group naming it is
            // refused.
            Fails("TIA_SAFETY_GROUP_CREATE_FAILED", "create-safety-runtime-group", "--device-name", "FPLC", "--group-name", "Again", "--main-safety-block", "Guard", "--confirm", "true");
            // "guarding" differs from Guarding only in case and is still refused as a group name.
            Fails("TIA_SAFETY_GROUP_CREATE_FAILED", "create-safety-runtime-group", "--device-name", "FPLC", "--group-name", "guarding", "--confirm", "true");
            Fails("TIA_SAFETY_GROUP_CREATE_FAILED", "create-safety-runtime-group", "--device-name", "FPLC", "--group-name", "OnOb", "--main-safety-block", "Main", "--confirm", "true");
            // A block that does not exist gets its own error code, separate from a general
            // creation failure.
            Fails("TIA_SAFETY_MAIN_BLOCK_NOT_FOUND", "create-safety-runtime-group", "--device-name", "FPLC", "--group-name", "X", "--main-safety-block", "Nope", "--confirm", "true");
            Fails("TIA_SAFETY_ADMINISTRATION_UNAVAILABLE", "create-safety-runtime-group", "--device-name", "PLC_1", "--group-name", "X", "--confirm", "true");
        }

        [Fact]
        public void ExportSafetyPrintoutWritesThePdfOfTheSafetyProgram()
        {
            // The group uses Guard2 so it does not clash with Guarding, which takes Guard.
            Ok("create-safety-runtime-group", "--device-name", "FPLC", "--group-name", "Printed", "--main-safety-block", "Guard2", "--confirm", "true");
            var pdf = Path.Combine(_folder, "fplc.pdf");
            var printed = Ok("export-safety-printout", "--device-name", "FPLC", "--output-path", pdf, "--confirm", "true");
            // With only an output path given, the printer is MicrosoftPrintToPdf, the option is
            // Complete, and the job name is the output file's name without its extension.
            Assert.Equal(new object[] { "MicrosoftPrintToPdf", "Complete", "fplc" }, new[] { printed.At("data.printer"), printed.At("data.printoutOption"), printed.At("data.jobName") });
            var text = File.ReadAllText(pdf);
            Assert.StartsWith("%PDF-1.4", text);
            Assert.Contains("Printed: main safety block Guard2", text);
            Assert.Contains("FB 2 Guard2", text);

            // The device can also be chosen by device-item path. The Summary option leaves out the
            // block listing that Complete printed, so the file must lack the Guard2 block line.
            Ok("export-safety-printout", "--device-item-path", "FPLC/FPLC", "--output-path", pdf, "--printout-option", "Summary", "--job-name", "Review", "--confirm", "true");
            Assert.DoesNotContain("FB 2 Guard2", File.ReadAllText(pdf));
            Fails("TIA_SAFETY_PRINTOUT_OPTION_INVALID", "export-safety-printout", "--device-name", "FPLC", "--output-path", pdf, "--printer", "Plotter", "--confirm", "true");
            Fails("TIA_SAFETY_PRINTOUT_NOT_EXPOSED", "export-safety-printout", "--device-name", "PLC_1", "--output-path", pdf, "--confirm", "true");
            // Without --output-path, the bridge refuses before any printout.
            Fails("BRIDGE_REQUIRED_OPTION_MISSING", "export-safety-printout", "--device-name", "FPLC", "--confirm", "true");
        }

        [Fact]
        public void ReadSafetySignatureFollowsTheSafetyProgram()
        {
            // Reads the first signature of the single F_Sig device as a hex string.
            string Signature() => (string)List(List(Ok("read-safety-signature", "--device-name", "F_Sig"), "data.devices").Single(), "signatures")[0]["hex"];
            // With no runtime groups, the signature is all zeros.
            Assert.Equal("0x00000000", Signature());
            Ok("create-safety-runtime-group", "--device-name", "F_Sig", "--group-name", "RTG1", "--confirm", "true");
            var first = Signature();
            Ok("create-safety-runtime-group", "--device-name", "F_Sig", "--group-name", "RTG2", "--confirm", "true");

            Assert.NotEqual("0x00000000", first);
            // Each added group changes the signature again.
            Assert.NotEqual(first, Signature());
            // Without a device filter, CPUs that have no signature are listed under
            // data.unavailable.
            Assert.Contains("PLC_1", Values(List(Ok("read-safety-signature"), "data.unavailable"), "deviceName"));
            Fails("TIA_TARGET_PLC_NOT_FOUND", "read-safety-signature", "--device-name", "Nope");
        }

        [Fact]
        public void ReadOpcUaSettingsShowsTheServerOfCpusThatHaveOne()
        {
            var plc = Ok("read-opcua-settings", "--device-name", "PLC_1");
            // PLC_1 reports exactly these three provider attributes, in this order.
            Assert.Equal(new[] { "ServerEnabled", "ApplicationName", "Port" }, Values(List(plc, "data.providerAttributes"), "name"));
            Assert.Equal("PLC_1", plc.At("data.opcUaUserManagement"));

            var compact = Ok("read-opcua-settings", "--device-name", "Compact");
            // The compact CPU exposes no OPC UA provider, so its user management comes back null.
            Assert.Equal(false, compact.At("data.opcUaProviderExposed"));
            Assert.Null(compact.At("data.opcUaUserManagement"));
        }

        [Fact]
        public void ConfigureOpcUaServerWritesTheAttributesTheTargetAccepts()
        {
            // Attributes are separated by ';'. The unknown Bogus is skipped while the others
            // apply.
            var configured = Ok("configure-opcua-server", "--device-name", "FPLC", "--attributes", "ServerEnabled=true;Port=4850;Bogus=1", "--confirm", "true");
            Assert.Equal(new[] { "ServerEnabled", "Port" }, Values(List(configured, "data.attributesApplied"), "name"));
            Assert.Equal(new[] { "Bogus" }, Values(List(configured, "data.attributesSkipped"), "name"));
            Assert.Equal("4850", Named(List(configured, "data.attributesAfter"), "name", "Port")["value"]);

            // 70000 is above the highest TCP port, 65535; it is skipped and the Port of 4850 from
            // the first call stays.
            var refused = Ok("configure-opcua-server", "--device-name", "FPLC", "--attributes", "Port=70000", "--confirm", "true");
            Assert.Equal("4850", Named(List(refused, "data.attributesAfter"), "name", "Port")["value"]);
            Assert.Equal("Port", List(refused, "data.attributesSkipped").Single()["name"]);
            // --target takes the form "interface:name"; a missing interface and an unknown form
            // get different codes.
            Fails("TIA_OPCUA_INTERFACE_NOT_FOUND", "configure-opcua-server", "--device-name", "FPLC", "--target", "interface:Nope", "--attributes", "Comment=x", "--confirm", "true");
            Fails("TIA_OPCUA_TARGET_INVALID", "configure-opcua-server", "--device-name", "FPLC", "--target", "everything", "--attributes", "Comment=x", "--confirm", "true");
        }

        [Fact]
        public void CreateOpcUaServerInterfaceAddsANamedInterface()
        {
            var created = Ok("create-opcua-server-interface", "--device-name", "PLC_1", "--interface-name", "Line", "--attributes", "Comment=Line data;Enabled=false", "--confirm", "true");
            // The new interface reads back its name, Enabled and Comment as strings, with false
            // becoming "False".
            Assert.Equal(new[] { "Line", "False", "Line data" }, new[] { "Name", "Enabled", "Comment" }.Select(name => (string)Named(List(created, "data.attributes"), "name", name)["value"]));
            Assert.Contains("Line", Values(List(Ok("read-opcua-settings", "--device-name", "PLC_1"), "data.serverInterfaces"), "name"));

            // "line" differs from the Line interface only in case and is still refused.
            Fails("TIA_OPCUA_INTERFACE_CREATE_FAILED", "create-opcua-server-interface", "--device-name", "PLC_1", "--interface-name", "line", "--confirm", "true");
            Fails("TIA_OPCUA_PROVIDER_NOT_EXPOSED", "create-opcua-server-interface", "--device-name", "Compact", "--interface-name", "Line", "--confirm", "true");
        }

        [Fact]
        public void CreateOpcUaUserAddsAUserOnce()
        {
            Assert.Equal("op1", Ok("create-opcua-user", "--device-name", "PLC_1", "--user-name", "op1", "--password", "pw1", "--confirm", "true").At("data.userName"));
            Assert.Contains("op1", Values(List(Ok("read-opcua-settings", "--device-name", "PLC_1"), "data.opcUaUsers"), "userName"));

            // "OP1" clashes with op1 despite the case difference.
            Fails("TIA_OPCUA_USER_CREATE_FAILED", "create-opcua-user", "--device-name", "PLC_1", "--user-name", "OP1", "--password", "pw2", "--confirm", "true");
            Fails("TIA_OPCUA_USER_MANAGEMENT_NOT_EXPOSED", "create-opcua-user", "--device-name", "Compact", "--user-name", "op1", "--password", "pw1", "--confirm", "true");
        }

        [Fact]
        public void ReadWebserverSettingsTellsTheFullFromTheSimpleWebserver()
        {
            var plc = Ok("read-webserver-settings", "--device-name", "PLC_1");
            // PLC_1 reports exactly these two web server attributes and has user-defined web
            // pages.
            Assert.Equal(new[] { "WebserverActivate", "WebserverHttpsOnly" }, Values(List(plc, "data.webserverAttributes"), "name"));
            Assert.Equal(true, plc.At("data.hasUserDefinedWebPages"));

            var compact = Ok("read-webserver-settings", "--device-name", "Compact");
            Assert.Equal("Compact", compact.At("data.webserverHostDeviceItem"));
            Assert.Equal(false, compact.At("data.hasUserDefinedWebPages"));
        }

        [Fact]
        public void ConfigureWebserverWritesTheHostItemsAttributes()
        {
            var configured = Ok("configure-webserver", "--device-name", "Compact", "--attributes", "WebserverHttpsOnly=true;WebserverActivate=yes", "--confirm", "true");
            // The two assignments are reported apart: WebserverHttpsOnly under before, and
            // WebserverActivate=yes under converted.
            Assert.Equal(new[] { "WebserverHttpsOnly" }, Values(List(configured, "data.before"), "attributeName"));
            Assert.Equal(new[] { "WebserverActivate" }, Values(List(configured, "data.converted"), "attributeName"));
            // data.after holds "True" then "False".
            Assert.Equal(new[] { "True", "False" }, Values(List(configured, "data.after"), "value"));

            Fails("TIA_ATTRIBUTE_ASSIGNMENTS_MISSING", "configure-webserver", "--device-name", "Compact", "--confirm", "true");
        }

        [Fact]
        public void CreateWebserverUserTakesTheNamedPermissions()
        {
            // Permissions separated by ';' come back joined by ", ".
            Assert.Equal("ReadTag, DoDiagnosis", Ok("create-webserver-user", "--device-name", "PLC_1", "--user-name", "maint", "--password", "pw", "--permissions", "ReadTag;DoDiagnosis", "--confirm", "true").At("data.permissions"));
            var user = Named(List(Ok("read-webserver-settings", "--device-name", "PLC_1"), "data.webserverUsers"), "name", "maint");
            Assert.Equal("ReadTag, DoDiagnosis", Named(List(user, "attributes"), "name", "Permissions")["value"]);

            // The unknown permission Fly makes the whole list invalid.
            Fails("TIA_WEBSERVER_PERMISSIONS_INVALID", "create-webserver-user", "--device-name", "PLC_1", "--user-name", "x", "--password", "pw", "--permissions", "ReadTag,Fly", "--confirm", "true");
            // "Maint" clashes with maint despite the case difference.
            Fails("TIA_WEBSERVER_USER_CREATE_FAILED", "create-webserver-user", "--device-name", "PLC_1", "--user-name", "Maint", "--password", "pw", "--permissions", "ReadTag", "--confirm", "true");
            Fails("TIA_WEBSERVER_NOT_EXPOSED", "create-webserver-user", "--device-name", "Compact", "--user-name", "x", "--password", "pw", "--permissions", "ReadTag", "--confirm", "true");
        }

        [Fact]
        public void GenerateWebPagesBlocksNeedsTheActiveWebserverAndReplacesOnlyWithOverride()
        {
            var html = Path.Combine(_folder, "web");
            Directory.CreateDirectory(html);
            File.WriteAllText(Path.Combine(html, "index.html"), "<html>Hello</html>");
            // Builds the generate command for F_Admin with any extra options appended at the end.
            string[] Generate(params string[] more) => new[] { "generate-web-pages-blocks", "--device-name", "F_Admin", "--html-directory", html, "--default-page", "index.html", "--application-name", "Panel", "--confirm", "true" }.Concat(more).ToArray();
            // The web server on F_Admin is not active yet, so generation fails; no other test
            // activates it.
            Fails("TIA_WEB_GENERATE_FAILED", Generate());
            Ok("configure-webserver", "--device-name", "F_Admin", "--attributes", "WebserverActivate=true", "--confirm", "true");

            // Without --override, the options report Override.
            Assert.Equal("Override", Ok(Generate()).At("data.options"));
            // The blocks are named after the application name, Panel, with _Control and
            // _Fragments.
            Assert.Equal(new[] { "Panel_Control", "Panel_Fragments" }, Values(List(Ok("list-blocks", "--device-name", "F_Admin"), "data.blocks"), "Name").Where(name => name.StartsWith("Panel")));
            // The blocks now exist, so generating again with override turned off is refused.
            Fails("TIA_WEB_GENERATE_FAILED", Generate("--override", "false"));
            Fails("TIA_WEB_DEFAULT_PAGE_NOT_FOUND", "generate-web-pages-blocks", "--device-name", "F_Admin", "--html-directory", html, "--default-page", "missing.html", "--confirm", "true");
            Fails("TIA_WEB_PAGES_NOT_EXPOSED", "generate-web-pages-blocks", "--device-name", "Compact", "--html-directory", html, "--default-page", "index.html", "--confirm", "true");
        }
    }
}
