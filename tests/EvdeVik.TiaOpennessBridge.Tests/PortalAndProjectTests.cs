/*
 * Runs the bridge's portal and project commands end to end and checks each exit code and the
 * fields of the returned JSON. Every call goes through Run, which hands a state dictionary from
 * the shared EngineeringHost fixture to Bridge.RunWith. Calls that reuse one dictionary see the
 * projects, devices and portals that earlier calls made, which is how later commands find the
 * earlier results. Created gives a test its own state with a freshly created project and optional
 * devices. Refusals are expected to exit with 2 and carry an error code.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace EvdeVik.TiaOpennessBridge.Tests
{
    public class PortalAndProjectTests : IClassFixture<EngineeringHost>
    {
        /// <summary>
        /// Type identifier that Created gives every device it adds;
        /// ProjectTreeListsEachDeviceByItsPath expects it echoed back unchanged as type_identifier.
        /// </summary>
        private const string Cpu = "OrderNumber:6ES7 511-1AK02-0AB0/V2.8";
        private readonly EngineeringHost _host;

        public PortalAndProjectTests(EngineeringHost host)
        {
            _host = host;
        }

        /// <summary>
        /// Appends "--tia-version V18" unless an argument equals "--tia-version" exactly. For
        /// example, Run(state, "attach") sends attach --tia-version V18, while the V16 test keeps
        /// only its own version. It is internal static so SafetyAndServerFeatureTests can reuse the
        /// same default.
        /// </summary>
        internal static (int ExitCode, Dictionary<string, object> Json) Run(Dictionary<string, string> state, params string[] args)
        {
            return Bridge.RunWith(state, args.Concat(args.Contains("--tia-version") ? new string[0] : new[] { "--tia-version", "V18" }).ToArray());
        }

        /// <summary>A fresh state folder whose portal holds a newly created project.</summary>
        private Dictionary<string, string> Created(string name, out Dictionary<string, object> created, params string[] devices)
        {
            // Each test gets its own state, so portals and projects from other tests stay out of
            // its results.
            var state = _host.NewState();
            int exit;
            (exit, created) = Run(state, "create-project", "--target-directory", _host.Folder("projects-" + state["ENGINEERING_STANDIN_STATE"].Split('/').Last()), "--project-name", name, "--confirm", "true");
            // Devices are only added after creation succeeded, so a failure shows up here and not
            // as a missing device later.
            Assert.Equal(0, exit);
            foreach (var device in devices)
            {
                Assert.Equal(0, Run(state, "add-network-device", "--type-identifier", Cpu, "--device-name", device, "--confirm", "true").ExitCode);
            }
            return state;
        }

        [Fact]
        public void CreateProjectStartsAPortalAndWritesTheProjectFile()
        {
            Created("Plant", out var json);

            Assert.Equal("new-with-user-interface", json.At("data.portalMode"));
            Assert.Equal("Plant", json.At("data.project.Name"));
            // The project file sits in a subfolder named after the project and carries the same
            // name, e.g. .../Plant/Plant.ap18.
            Assert.EndsWith("/Plant/Plant.ap18", (string)json.At("data.project.Path"));
            Assert.True(File.Exists((string)json.At("data.project.Path")));
        }

        [Fact]
        public void ListDevicesSeesTheDevicesEarlierCallsAdded()
        {
            // Devices are added in this order, and list-devices is expected to return them in the
            // same order.
            var state = Created("Line", out _, "PLC_1", "PLC_2");

            var (exit, json) = Run(state, "list-devices");

            Assert.Equal(0, exit);
            Assert.Equal(new[] { "PLC_1", "PLC_2" }, ((object[])json.At("data.devices")).Select(d => ((Dictionary<string, object>)d)["device_name"]));
        }

        [Fact]
        public void ProjectTreeListsEachDeviceByItsPath()
        {
            var state = Created("Tree", out _, "PLC_7");

            var (exit, json) = Run(state, "project-tree");

            Assert.Equal(0, exit);
            var device = (Dictionary<string, object>)((object[])json.At("data.devices")).Single();
            Assert.Equal("PLC_7", device["path"]);
            Assert.Equal(Cpu, device["type_identifier"]);
        }

        [Fact]
        public void AttachReportsTheRunningPortalAndItsProject()
        {
            var state = Created("Attached", out var created);

            var (exit, json) = Run(state, "attach");

            Assert.Equal(0, exit);
            // attach must find the same process that create-project started, not a new one.
            Assert.Equal(created.At("data.portalProcessId"), json.At("data.portal.processId"));
            Assert.Equal(new object[] { "Attached" }, (object[])json.At("data.portal.openProjects"));
        }

        [Fact]
        public void AttachWithNoPortalRunningFails()
        {
            var (exit, json) = Run(_host.NewState(), "attach");

            Assert.Equal(2, exit);
            Assert.Equal("TIA_PORTAL_NOT_RUNNING", json.At("error.code"));
            // Even a failed call reports the version it resolved, here the V18 default that Run
            // added.
            Assert.Equal("V18", json.At("runtime.resolvedVersion"));
        }

        [Fact]
        public void EnsurePortalStartsAPortalOnlyWhenNoneRuns()
        {
            var state = _host.NewState();

            var first = Run(state, "ensure-portal", "--confirm", "true").Json;
            // The second call reuses the state of the first, so it must find the portal the first
            // one started.
            var second = Run(state, "ensure-portal", "--confirm", "true").Json;

            Assert.Equal("started-new", first.At("data.portalActionEffect"));
            Assert.Equal("already-running", second.At("data.portalActionEffect"));
            // The same process id on both calls shows the second call started nothing.
            Assert.Equal(first.At("data.tiaPortalProcessId"), second.At("data.tiaPortalProcessId"));
        }

        [Fact]
        public void EnsurePortalAdoptsAPortalThatIsStillBooting()
        {
            var state = _host.NewState();
            var exe = Path.Combine(_host.Folder("Portal V18"), "Bin", "Siemens.Automation.Portal.exe");
            // The portal executable is started directly under mono and told to take 1500 ms to
            // boot, so it is still booting when ensure-portal runs.
            var booting = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" --state \"{state["ENGINEERING_STANDIN_STATE"]}\" --boot-ms 1500") { UseShellExecute = false });
            while (!Directory.Exists(Path.Combine(state["ENGINEERING_STANDIN_STATE"], "portals")) || Directory.GetFiles(Path.Combine(state["ENGINEERING_STANDIN_STATE"], "portals"), "*.portal").Length == 0) System.Threading.Thread.Sleep(50);

            var (exit, json) = Run(state, "ensure-portal", "--confirm", "true");

            Assert.Equal(0, exit);
            Assert.Equal("adopted-booting", json.At("data.portalActionEffect"));
            // Adoption means the reported process is the one started above, not a newly started
            // portal.
            Assert.Equal(booting.Id, json.At("data.tiaPortalProcessId"));
        }

        [Fact]
        public void OpenProjectOpensASavedProjectFile()
        {
            var state = Created("Reopen", out var created, "PLC_1");
            // Closing with save first writes PLC_1 into the file, so the reopened project must
            // still list exactly one device.
            Run(state, "close-project", "--confirm", "true", "--save-before-close", "true");

            var (exit, json) = Run(state, "open-project", "--project-path", (string)created.At("data.project.Path"), "--confirm", "true");

            Assert.Equal(0, exit);
            Assert.Equal("Reopen", json.At("data.project.Name"));
            // The portal started by create-project is expected to keep running after the project
            // is closed, so open-project attaches to it.
            Assert.Equal("attach-existing", json.At("data.portalMode"));
            Assert.Single((object[])Run(state, "list-devices").Json.At("data.devices"));
        }

        [Fact]
        public void RetrieveProjectRestoresAnArchiveIntoANewPortal()
        {
            var state = Created("Archived", out _, "PLC_1");
            Run(state, "archive-project", "--archive-directory", _host.Root, "--archive-name", "Retrievable", "--save-before-archive", "true", "--confirm", "true");
            var target = _host.Folder("retrieved");

            // --start-new opens the retrieved project in a second portal while the first one still
            // holds the original.
            var (exit, json) = Run(state, "retrieve-project", "--archive-path", Path.Combine(_host.Root, "Retrievable.zap18"), "--target-directory", target, "--start-new", "true", "--confirm", "true");

            Assert.Equal(0, exit);
            // The project folder and file take the project's name, Archived, and not the archive's
            // name, Retrievable.
            Assert.Equal(Path.Combine(target, "Archived", "Archived.ap18"), json.At("data.project.Path"));
            // With two portals now running, --project-match on the target folder picks the
            // retrieved project.
            Assert.Single((object[])Run(state, "list-devices", "--project-match", target).Json.At("data.devices"));
        }

        [Fact]
        public void GetProjectStatusReportsTheProjectAndItsPortal()
        {
            var state = Created("Status", out var created, "PLC_1");

            var (exit, json) = Run(state, "get-project-status");

            Assert.Equal(0, exit);
            Assert.Equal(created.At("data.portalProcessId"), json.At("data.pid"));
            // Adding PLC_1 without saving leaves the project modified; the flag comes back as the
            // string "True".
            Assert.Equal("True", json.At("data.project.IsModified"));
        }

        [Fact]
        public void ReadProjectLanguagesReadsTheProjectLanguageSettings()
        {
            var state = Created("Languages", out _);

            var (exit, json) = Run(state, "read-project-languages");

            Assert.Equal(0, exit);
            Assert.Equal("en-US", json.At("data.editing_language.Culture"));
            Assert.Single((object[])json.At("data.active_languages"));
            Assert.Contains("de-DE", ((object[])json.At("data.languages")).Select(l => ((Dictionary<string, object>)l)["Culture"]));
        }

        [Fact]
        public void ReadProjectMultilingualTextsExportsTheProjectTexts()
        {
            var state = Created("Texts", out _, "PLC_3");
            var sheet = Path.Combine(_host.Root, "texts", "Texts.xlsx");

            var (exit, json) = Run(state, "read-project-multilingual-texts", "--output-path", sheet, "--target-culture", "de-DE");

            Assert.Equal(0, exit);
            Assert.True((bool)json.At("data.exportPerformed"));
            // Contains on the array of lines needs one whole line to equal the string, so the
            // column after the device name must be empty.
            Assert.Contains("Texts/PLC_3\tPLC_3\t", File.ReadAllLines(sheet));
        }

        [Fact]
        public void ReadUmacStatusFindsTheUmacRetrieveOverloads()
        {
            var (exit, json) = Run(Created("Umac", out _), "read-umac-status");

            Assert.Equal(0, exit);
            Assert.Equal("Siemens.Engineering.UmacDelegate", json.At("data.delegateType"));
            // The test expects exactly two overloads to be reported.
            Assert.Equal(2, ((object[])json.At("data.projectCompositionRetrieveUmacOverloads")).Length);
        }

        [Fact]
        public void ReadMultiuserAndTeamcenterStatusFindNeitherApi()
        {
            var state = Created("Optional", out _);

            var multiuser = Run(state, "read-multiuser-status").Json;
            var teamcenter = Run(state, "read-teamcenter-status").Json;

            Assert.Equal(false, multiuser.At("data.multiuserApiAvailable"));
            Assert.Equal(0, multiuser.At("data.multiuserTypeCount"));
            Assert.Equal(false, teamcenter.At("data.teamcenterApiAvailable"));
        }

        [Fact]
        public void SaveWritesTheChangesAndClearsTheModifiedFlag()
        {
            var state = Created("Saved", out _, "PLC_1");

            var (exit, json) = Run(state, "save", "--confirm", "true");

            Assert.Equal(0, exit);
            Assert.Equal("False", json.At("data.project.IsModified"));
            // The saved project file must contain the device added before saving.
            Assert.Contains("PLC_1", File.ReadAllText((string)json.At("data.project.Path")));
        }

        [Fact]
        public void SaveProjectAsWritesANamedCopy()
        {
            var state = Created("Original", out _);
            // The copies folder is created here before save-project-as runs.
            var copies = Directory.CreateDirectory(_host.Folder("copies")).FullName;

            var (exit, json) = Run(state, "save-project-as", "--target-directory", copies, "--target-name", "Copy", "--confirm", "true");

            Assert.Equal(0, exit);
            Assert.Equal(Path.Combine(copies, "Copy", "Copy.ap18"), json.At("data.targetProjectFile"));
            // The reported source is still the project that was open, Original.
            Assert.Equal("Original", json.At("data.sourceProject.Name"));
        }

        [Fact]
        public void ArchiveProjectWritesACompressedArchive()
        {
            var state = Created("Zipped", out _);

            var (exit, json) = Run(state, "archive-project", "--archive-directory", _host.Root, "--archive-name", "Zipped", "--confirm", "true");

            Assert.Equal(0, exit);
            Assert.Equal("Compressed", json.At("data.mode"));
            Assert.True(File.Exists(Path.Combine(_host.Root, "Zipped.zap18")));
        }

        [Fact]
        public void CloseProjectRefusesUnsavedChangesUnlessDiscarded()
        {
            var state = Created("Closing", out _, "PLC_1");

            // PLC_1 was added without saving, so the first close is refused and the project stays
            // open; the second close proves this by reporting wasModified true.
            var refused = Run(state, "close-project", "--confirm", "true");
            var (exit, json) = Run(state, "close-project", "--confirm", "true", "--discard-unsaved-changes", "true");

            Assert.Equal("TIA_CLOSE_UNSAVED_DISCARD_CONFIRMATION_REQUIRED", refused.Json.At("error.code"));
            Assert.Equal(0, exit);
            Assert.Equal(true, json.At("data.wasModified"));
            // After the discarding close, no project is open for status to report.
            Assert.Equal("TIA_NO_OPEN_PROJECT", Run(state, "get-project-status").Json.At("error.code"));
        }

        [Fact]
        public void PidAndProjectMatchSelectOneOfSeveralPortals()
        {
            var state = Created("First", out var first);
            // --start-new puts the second project in its own portal, so two portals now run on
            // this state.
            Run(state, "create-project", "--target-directory", _host.Folder("second"), "--project-name", "Second", "--start-new", "true", "--confirm", "true");

            // With two portals and no selector, status refuses to guess between them.
            Assert.Equal("TIA_PORTAL_AMBIGUOUS", Run(state, "get-project-status").Json.At("error.code"));
            // "second" appears in the second project's folder path, which selects that portal.
            Assert.Equal("Second", Run(state, "get-project-status", "--project-match", "second").Json.At("data.project.Name"));
            Assert.Equal("First", Run(state, "get-project-status", "--pid", first.At("data.portalProcessId").ToString()).Json.At("data.project.Name"));
            // PID 1 is expected to match no running portal.
            Assert.Equal("TIA_PORTAL_PID_NOT_FOUND", Run(state, "get-project-status", "--pid", "1").Json.At("error.code"));
        }

        [Fact]
        public void ARefusedAttachCarriesTheAccessDeniedCodeAndItsDiagnosis()
        {
            var state = _host.NewState();
            // Pointing LOCALGROUPS_DIR at the no-groups folder makes ensure-portal fail with an
            // access-denied error.
            state["LOCALGROUPS_DIR"] = _host.Folder("no-groups");

            var (exit, json) = Run(state, "ensure-portal", "--confirm", "true");

            Assert.Equal(2, exit);
            Assert.Equal("TIA_OPENNESS_ACCESS_DENIED", json.At("error.code"));
            Assert.NotNull(json.At("error.diagnosis.actions"));
        }

        [Fact]
        public void AVersionThatIsNotInstalledIsRefusedNamingTheInstalledOnes()
        {
            var (exit, json) = Run(_host.NewState(), "attach", "--tia-version", "V16");

            Assert.Equal(2, exit);
            Assert.Equal("TIA_VERSION_NOT_INSTALLED", json.At("error.code"));
            // The refusal lists the installed versions in ascending order.
            Assert.Equal(new object[] { "V17", "V18" }, (object[])json.At("error.details.installed"));
        }

        [Fact]
        public void AnAdapterNamingAnotherLayoutIsRefused()
        {
            // The requested adapter differs from the one the bridge detects, which is reported in
            // error.details.detected.
            var (exit, json) = Run(_host.NewState(), "attach", "--adapter", "SplitNet48Adapter");

            Assert.Equal(2, exit);
            Assert.Equal("TIA_ADAPTER_MISMATCH", json.At("error.code"));
            Assert.Equal("ClassicSingleDllAdapter", json.At("error.details.detected"));
        }
    }
}
