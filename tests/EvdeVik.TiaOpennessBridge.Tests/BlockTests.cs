/*
 * Drives the bridge's block, group and PLC-object commands through Bridge.Ok and Bridge.Fails,
 * which run one command on a state and assert success or a given error code. The constructor
 * builds one V18 program and keeps its state in a static field, so every test that uses the
 * argument-only Ok and Fails shares that project. Tests therefore create objects under names of
 * their own. Rows turns a JSON array into dictionaries, Blocks lists the block paths of one PLC,
 * and Write places text files in host folders. The SD-document test builds a separate V20 program
 * through V20 and passes that state explicitly.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace EvdeVik.TiaOpennessBridge.Tests
{
    /// <summary>
    /// Blocks and PLC objects against one program built through the bridge: PLC_1 with a source file's type,
    /// FB, FC and DB generated into it, and an empty PLC_2. Each test works on objects of its own.
    /// </summary>
    public class BlockTests : IClassFixture<EngineeringHost>
    {
        /// <summary>
        /// Type identifier of the CPU added as both PLC_1 and PLC_2, in the V18 program and in the
        /// V20 program alike.
        /// </summary>
        private const string Cpu = "OrderNumber:6ES7 511-1AK02-0AB0/V2.8";
        /// <summary>
        /// PumpState is used by the Pump FB, which reads and writes the Settings DB and calls the
        /// Scale FC. The export test expects these references to show up in Pump's XML.
        /// </summary>
        private const string Source = @"TYPE ""PumpState""
   STRUCT
      Running : Bool;
   END_STRUCT;
END_TYPE

FUNCTION_BLOCK ""Pump""
   VAR_INPUT
      Enable : Bool;
   END_VAR
   VAR
      State : ""PumpState"";
   END_VAR
BEGIN
   #State.Running := #Enable AND ""Settings"".Speed > 0;
   ""Settings"".Speed := ""Scale""(x := 2);
END_FUNCTION_BLOCK

FUNCTION ""Scale"" : Int
   VAR_INPUT
      x : Int;
   END_VAR
BEGIN
   #Scale := #x * 2;
END_FUNCTION

DATA_BLOCK ""Settings""
   STRUCT
      Speed : Int;
   END_STRUCT;
BEGIN
END_DATA_BLOCK
";

        /// <summary>
        /// Program state shared by all instances: set by the first instance constructed and reused
        /// by every later one, so the project is built only once.
        /// </summary>
        private static Dictionary<string, string> _program;
        private readonly EngineeringHost _host;

        public BlockTests(EngineeringHost host)
        {
            _host = host;
            // xUnit constructs a new instance for each test; the lock keeps two instances from
            // both seeing null and building the program twice.
            lock (typeof(BlockTests))
            {
                _program = _program ?? Program(host.NewState(), "V18");
            }
        }

        /// <summary>A project with PLC_1 (the source written into it) and PLC_2.</summary>
        private Dictionary<string, string> Program(Dictionary<string, string> state, string version)
        {
            // The folder name comes from the file name in the state's ENGINEERING_STANDIN_STATE
            // entry, so the V18 and V20 programs get separate folders.
            var folder = _host.Folder("blocks-" + Path.GetFileName(state["ENGINEERING_STANDIN_STATE"]));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "line.scl"), Source);
            // The steps run in order: the project must exist before devices are added, and PLC_1
            // must exist before the source is written into it.
            Ok(state, "create-project", "--target-directory", folder, "--project-name", "Line", "--confirm", "true", "--tia-version", version);
            foreach (var device in new[] { "PLC_1", "PLC_2" })
            {
                Ok(state, "add-network-device", "--type-identifier", Cpu, "--device-name", device, "--confirm", "true", "--tia-version", version);
            }
            Ok(state, "write-source", "--source-path", Path.Combine(folder, "line.scl"), "--device-name", "PLC_1", "--confirm", "true", "--tia-version", version);
            return state;
        }

        /// <summary>
        /// Runs on an explicit state, which the V20 test needs.
        /// </summary>
        private static Dictionary<string, object> Ok(Dictionary<string, string> state, params string[] args) => Bridge.Ok(state, args);

        /// <summary>
        /// Runs on the shared program.
        /// </summary>
        private static Dictionary<string, object> Ok(params string[] args) => Ok(_program, args);

        /// <summary>
        /// Runs only on the shared program, which is V18.
        /// </summary>
        private static Dictionary<string, object> Fails(string code, params string[] args) => Bridge.Fails(code, _program, args);

        private static Dictionary<string, object>[] Rows(Dictionary<string, object> json, string path) => ((object[])json.At(path)).Cast<Dictionary<string, object>>().ToArray();

        /// <summary>
        /// Keeps only rows whose Kind is "block", so groups and other listed objects never appear
        /// in the returned paths.
        /// </summary>
        private static string[] Blocks(string device) => Rows(Ok("list-blocks", "--device-name", device), "data.blocks").Where(row => (string)row["Kind"] == "block").Select(row => (string)row["Path"]).ToArray();

        /// <summary>
        /// Uses _host.Folder to get a path and writes the text to it as a file.
        /// </summary>
        private string Write(string name, string text)
        {
            var path = _host.Folder(name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void WriteSourceGeneratesTheChangedBlocksAndReplacesItsSource()
        {
            // Two blocks in one source: FC Twice and DB Gain. They are written to PLC_2 as a
            // source named Twice, and the generated blocks are expected in source order.
            var source = Write("twice.scl", "FUNCTION \"Twice\" : Int\n   VAR_INPUT\n      v : Int;\n   END_VAR\nBEGIN\n   #Twice := #v * 2;\nEND_FUNCTION\n\nDATA_BLOCK \"Gain\"\n   VAR\n      k : Int;\n   END_VAR\nBEGIN\nEND_DATA_BLOCK\n");
            var json = Ok("write-source", "--source-path", source, "--source-name", "Twice", "--device-name", "PLC_2", "--compile", "true", "--confirm", "true");
            Assert.Equal(new object[] { "PLC_2/Blocks/Twice", "PLC_2/Blocks/Gain" }, Rows(json, "data.generatedBlocks").Select(row => row["Path"]));
            Assert.Equal(false, json.At("data.replacedExistingSource"));
            Assert.Equal("Success", json.At("data.compileResult.state"));

            // Makes Twice read Gain.k. The second write replaces the existing source, and its
            // identity is expected to list only Twice, the block whose text changed.
            File.WriteAllText(source, File.ReadAllText(source).Replace("#v * 2", "#v * 2 + \"Gain\".k"));
            json = Ok("write-source", "--source-path", source, "--source-name", "Twice", "--device-name", "PLC_2", "--confirm", "true");
            Assert.Equal(true, json.At("data.replacedExistingSource"));
            Assert.Equal(new object[] { "Twice" }, Rows(json, "data.identity.blocks").Select(row => row["name"]));
            Fails("TIA_SOURCE_FILE_MISSING", "write-source", "--source-path", _host.Folder("none.scl"), "--confirm", "true");
            // With no --device-name and two PLCs in the project, the target PLC cannot be chosen.
            Fails("TIA_TARGET_PLC_AMBIGUOUS", "write-source", "--source-path", source, "--confirm", "true");
        }

        [Fact]
        public void ExportBlockXmlWritesAValidDocumentOfTheBlock()
        {
            var path = _host.Folder("export/pump.xml");
            // The output path lies in an "export" subfolder that nothing in the test creates
            // beforehand.
            var json = Ok("export-block-xml", "--block-path", "PLC_1/Blocks/Pump", "--output-path", path);

            Assert.Equal("valid", Ok("validate-block-xml", "--xml-path", path).At("status"));
            // Pump's single network is expected to be in SCL.
            Assert.Equal(new object[] { 1, "SCL" }, new[] { json.At("data.networkOutline.networkCount"), Rows(json, "data.networkOutline.networks")[0]["programmingLanguage"] });
            var document = File.ReadAllText(path);
            // The member's data type appears XML-escaped, and Settings appears as a component
            // because Pump's body refers to it.
            Assert.Contains("<Member Name=\"State\" Datatype=\"&quot;PumpState&quot;\" />", document);
            Assert.Contains("<Component Name=\"Settings\" />", document);
            // The content hash is "sha256:" followed by the lowercase hex SHA-256 of the exact
            // bytes written to the output file.
            using (var sha = SHA256.Create()) Assert.Equal("sha256:" + string.Concat(sha.ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2"))), json.At("data.identity.contentHash"));
            // Without --output-path the XML comes back inline in data.content; the Settings DB
            // exports as a global DB.
            Assert.Contains("<SW.Blocks.GlobalDB", (string)Ok("export-block-xml", "--block-path", "PLC_1/Blocks/Settings").At("data.content"));
            // A PLC data type path is refused because the command takes only blocks.
            Fails("TIA_SOURCE_BLOCK_REQUIRED", "export-block-xml", "--block-path", "PLC_1/Types/PumpState");
            Fails("BRIDGE_REQUIRED_OPTION_MISSING", "export-block-xml");
        }

        [Fact]
        public void ImportBlockXmlAddsTheBlockWithItsNetworksAndOperands()
        {
            var lad = _host.Folder("lad.xml");
            Ok("template-block-xml", "--template-name", "LAD_Block", "--output-path", lad);
            Ok("create-block-group", "--group-path", "Imported", "--device-name", "PLC_2", "--confirm", "true");
            // The LAD template is imported into the Imported group on PLC_2 and compiled; its
            // path, type and language are checked below.
            var json = Ok("import-block-xml", "--xml-path", lad, "--device-name", "PLC_2", "--target-group-path", "Imported", "--compile", "true", "--confirm", "true");
            Assert.Equal(new object[] { "PLC_2/Blocks/Imported/LAD_Block", "FB", "LAD" }, new[] { "Path", "ObjectType", "ProgrammingLanguage" }.Select(key => Rows(json, "data.imported")[0][key]));
            Assert.Equal("Success", json.At("data.compileResult.state"));
            Assert.Equal("Motor start", Rows(json, "data.networkOutline.networks")[0]["title"]);

            // A document of a PLC_1 function whose type and operand PLC_2 lacks, which the compile reports.
            Ok("write-source", "--source-path", Write("probe.scl", "FUNCTION \"Probe\" : Void\n   VAR_INPUT\n      s : \"ProbeState\";\n   END_VAR\nBEGIN\n   \"ProbeData\".x := 1;\nEND_FUNCTION\n"), "--device-name", "PLC_1", "--confirm", "true");
            // The import below still succeeds; the missing type and DB show up only as compile
            // messages.
            var probe = _host.Folder("probe.xml");
            Ok("export-block-xml", "--block-path", "PLC_1/Blocks/Probe", "--output-path", probe);
            json = Ok("import-block-xml", "--xml-path", probe, "--device-name", "PLC_2", "--compile", "true", "--confirm", "true");
            var errors = Rows(json, "data.compileResult.messages").Select(row => (string)row["description"]).ToArray();
            Assert.Contains("Member 's': the data type \"ProbeState\" is not defined.", errors);
            Assert.Contains("Network 1 Line 1: \"ProbeData\" is not defined.", errors);
            // Importing the same document again with --import-option None fails, because FC Probe
            // now exists on PLC_2.
            Assert.Contains("already exists as a FC", (string)Fails("TIA_IMPORT_BLOCK_XML_INVOCATION_FAILED", "import-block-xml", "--xml-path", probe, "--device-name", "PLC_2", "--import-option", "None", "--confirm", "true").At("error.message"));
            Fails("TIA_BLOCK_XML_FILE_MISSING", "import-block-xml", "--xml-path", _host.Folder("none.xml"), "--confirm", "true");
        }

        /// <summary>A V20 installation of its own (SIMATIC SD documents need V20) with the same program.</summary>
        private Dictionary<string, string> V20()
        {
            // Builds a V20 installation layout by copying the V18 engineering DLL and portal
            // executable. It registers the DLL under a 20.0 key in a registry folder of its own
            // and then builds the same program with version V20.
            var install = _host.Folder("Portal V20");
            Directory.CreateDirectory(Path.Combine(install, "PublicAPI", "V20"));
            Directory.CreateDirectory(Path.Combine(install, "Bin"));
            File.Copy(_host.Folder("Portal V18/PublicAPI/V18/Siemens.Engineering.dll"), Path.Combine(install, "PublicAPI", "V20", "Siemens.Engineering.dll"), true);
            File.Copy(_host.Folder("Portal V18/Bin/Siemens.Automation.Portal.exe"), Path.Combine(install, "Bin", "Siemens.Automation.Portal.exe"), true);
            // A C# script that creates the 20.0 PublicAPI key and points its Siemens.Engineering
            // value at the copied DLL.
            var script = Write("registry20.cs", $"Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\\Siemens\\Automation\\Openness\\20.0\\PublicAPI\\20.0.0.0\").SetValue(\"Siemens.Engineering\", @\"{install}/PublicAPI/V20/Siemens.Engineering.dll\");");
            var state = _host.NewState();
            // The state carries the same MONO_REGISTRY_PATH given to the script, so the bridge
            // reads the registry the key was written to.
            state["MONO_REGISTRY_PATH"] = _host.Folder("registry20");
            var info = new ProcessStartInfo("csharp", "\"" + script + "\"") { UseShellExecute = false };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = state["MONO_REGISTRY_PATH"];
            // The script must finish before Program runs, or the V20 key might not exist yet.
            using (var csharp = Process.Start(info)) csharp.WaitForExit();
            return Program(state, "V20");
        }

        [Fact]
        public void BlockSdDocumentsCarryABlockBetweenPlcs()
        {
            // The shared V18 program refuses SD export, and the message names the V20 requirement.
            Assert.Contains("need V20 or later; this engineering host is V18", (string)Fails("TIA_EXPORT_BLOCK_SD_INVOCATION_FAILED", "export-block-sd", "--block-path", "PLC_1/Blocks/Scale", "--output-directory", _host.Folder("sd18")).At("error.message"));
            var v20 = V20();
            var folder = _host.Folder("sd");
            var json = Ok(v20, "export-block-sd", "--block-path", "PLC_1/Blocks/Pump", "--output-directory", folder, "--tia-version", "V20");
            // Each exported block yields two files named after the block, one .s7dcl and one
            // .s7res.
            Assert.Equal(new object[] { "Pump.s7dcl", "Pump.s7res" }, Rows(json, "data.identity.files").Select(row => row["fileName"]));
            Assert.StartsWith("FUNCTION_BLOCK \"Pump\"\n   VAR_INPUT\n      Enable : Bool;", File.ReadAllText(Path.Combine(folder, "Pump.s7dcl")));

            // Pump is imported into PLC_2 of the V20 program, where it is expected to get number
            // 1.
            json = Ok(v20, "import-block-sd", "--input-directory", folder, "--base-name", "Pump", "--device-name", "PLC_2", "--confirm", "true", "--tia-version", "V20");
            Assert.Equal(new object[] { "PLC_2/Blocks/Pump", "1" }, new[] { "Path", "Number" }.Select(key => Rows(json, "data.imported")[0][key]));
            // Re-exporting the imported block under the base name "again" must give declaration
            // text identical to the first export.
            Ok(v20, "export-block-sd", "--block-path", "PLC_2/Blocks/Pump", "--output-directory", folder, "--base-name", "again", "--tia-version", "V20");
            Assert.Equal(File.ReadAllText(Path.Combine(folder, "Pump.s7dcl")), File.ReadAllText(Path.Combine(folder, "again.s7dcl")));
            // Uses PortalAndProjectTests.Run because Fails works only on the V18 program. Both
            // full paths of the absent Gone files must be listed.
            Assert.Equal(new object[] { Path.Combine(folder, "Gone.s7dcl"), Path.Combine(folder, "Gone.s7res") }, (object[])PortalAndProjectTests.Run(v20, "import-block-sd", "--input-directory", folder, "--base-name", "Gone", "--confirm", "true", "--tia-version", "V20").Json.At("error.details.missing"));
            // Runs on the V18 program with only --input-directory given.
            Fails("BRIDGE_REQUIRED_OPTION_MISSING", "import-block-sd", "--input-directory", folder);
        }

        [Fact]
        public void CreateGlobalDbTakesTheGivenNumberOrNumbersItself()
        {
            Ok("create-block-group", "--group-path", "Data", "--device-name", "PLC_1", "--confirm", "true");
            // Number and IsAutoNumbered come back as strings: "7" and "False".
            var json = Ok("create-global-db", "--db-name", "Recipe", "--db-number", "7", "--device-name", "PLC_1", "--target-group-path", "Data", "--confirm", "true");
            Assert.Equal(new object[] { "PLC_1/Blocks/Data/Recipe", "7", "False" }, new[] { "Path", "Number", "IsAutoNumbered" }.Select(key => ((Dictionary<string, object>)json.At("data.created"))[key]));
            // With no --db-number the DB is numbered automatically.
            Assert.Equal("True", Ok("create-global-db", "--db-name", "Log", "--device-name", "PLC_1", "--confirm", "true").At("data.created.IsAutoNumbered"));
            // Asking for number 7 a second time fails, and the message names DB7.
            Assert.Contains("DB7", (string)Fails("TIA_CREATE_GLOBAL_DB_INVOCATION_FAILED", "create-global-db", "--db-name", "Other", "--db-number", "7", "--device-name", "PLC_1", "--confirm", "true").At("error.message"));
            Fails("BRIDGE_REQUIRED_OPTION_MISSING", "create-global-db", "--confirm", "true");
        }

        [Fact]
        public void CreateInstanceDbNeedsAFunctionBlock()
        {
            var json = Ok("create-instance-db", "--db-name", "Pump_DB", "--instance-of", "Pump", "--device-name", "PLC_1", "--confirm", "true");
            Assert.Equal(new object[] { "PLC_1/Blocks/Pump_DB", "InstanceDB" }, new[] { "Path", "ObjectType" }.Select(key => ((Dictionary<string, object>)json.At("data.created"))[key]));
            // Scale exists only as an FC, yet the expected message says 'Scale' does not exist.
            Assert.Contains("'Scale' does not exist", (string)Fails("TIA_CREATE_INSTANCE_DB_INVOCATION_FAILED", "create-instance-db", "--db-name", "Scale_DB", "--instance-of", "Scale", "--device-name", "PLC_1", "--confirm", "true").At("error.message"));
            // Passing any --db-number, here Pump_DB's own number, is refused with the FIXED_NUMBER
            // code.
            Fails("TIA_CREATE_INSTANCE_DB_FIXED_NUMBER_NOT_SUPPORTED_BY_FALLBACK", "create-instance-db", "--db-name", "Pump_DB2", "--instance-of", "Pump", "--db-number", (string)json.At("data.created.Number"), "--device-name", "PLC_1", "--confirm", "true");
        }

        [Fact]
        public void SetBlockProtectionProtectsOneBlockOrAGroup()
        {
            Ok("create-block-group", "--group-path", "Secret", "--device-name", "PLC_2", "--confirm", "true");
            Ok("create-global-db", "--db-name", "KeyA", "--device-name", "PLC_2", "--target-group-path", "Secret", "--confirm", "true");
            Ok("create-global-db", "--db-name", "KeyB", "--device-name", "PLC_2", "--target-group-path", "Secret", "--confirm", "true");
            // Protecting KeyA alone changes one block.
            Assert.Equal(1, Ok("set-block-protection", "--block-path", "PLC_2/Blocks/Secret/KeyA", "--password", "pw", "--confirm", "true", "--protection-confirm", "true").At("data.changedCount"));
            // Protecting the whole group then skips KeyA, which is already protected, and changes
            // KeyB, giving counts of 1 and 1.
            var json = Ok("set-block-protection", "--group-path", "Secret", "--device-name", "PLC_2", "--password", "pw", "--confirm", "true", "--protection-confirm", "true");
            Assert.Equal(new object[] { 1, 1 }, new[] { json.At("data.changedCount"), json.At("data.skippedCount") });
            Assert.Equal("True", Ok("export-block-xml", "--block-path", "PLC_2/Blocks/Secret/KeyB").At("data.block.IsKnowHowProtected"));
        }

        [Fact]
        public void RemoveBlockProtectionNeedsTheSamePassword()
        {
            Ok("create-global-db", "--db-name", "Locked", "--device-name", "PLC_1", "--confirm", "true");
            Ok("set-block-protection", "--block-path", "PLC_1/Blocks/Locked", "--password", "right", "--confirm", "true", "--protection-confirm", "true");
            // A wrong password does not fail the command; the target row carries the mismatch
            // message instead.
            var json = Ok("remove-block-protection", "--block-path", "PLC_1/Blocks/Locked", "--password", "wrong", "--confirm", "true", "--protection-confirm", "true");
            Assert.Equal("The password does not match the know-how protection of 'Locked'.", Rows(json, "data.targets")[0]["message"]);
            json = Ok("remove-block-protection", "--block-path", "PLC_1/Blocks/Locked", "--password", "right", "--confirm", "true", "--protection-confirm", "true");
            Assert.Equal("False", Rows(json, "data.targets")[0]["isKnowHowProtectedAfter"]);
        }

        [Fact]
        public void CopyPlcObjectCarriesBlocksAndTypesToAnotherPlc()
        {
            Ok("create-type-group", "--group-path", "Copies", "--device-name", "PLC_2", "--confirm", "true");
            // The destination is reported as the group path, not as the copied object's path.
            var json = Ok("copy-plc-object", "--object-path", "PLC_1/Types/PumpState", "--device-name", "PLC_2", "--target-group-path", "Copies", "--confirm", "true");
            Assert.Equal("PLC_2/Types/Copies", json.At("data.destination"));
            // Copying a block leaves it in place on PLC_1, as the two assertions below check.
            Ok("copy-plc-object", "--object-path", "PLC_1/Blocks/Scale", "--device-name", "PLC_2", "--confirm", "true");
            Assert.Contains("PLC_2/Blocks/Scale", Blocks("PLC_2"));
            Assert.Contains("PLC_1/Blocks/Scale", Blocks("PLC_1"));
            // A second copy of the same block to PLC_2 is refused.
            Fails("TIA_DESTINATION_OBJECT_ALREADY_EXISTS", "copy-plc-object", "--object-path", "PLC_1/Blocks/Scale", "--device-name", "PLC_2", "--confirm", "true");
        }

        [Fact]
        public void MovePlcObjectMovesABlockIntoAnotherGroup()
        {
            Ok("create-block-group", "--group-path", "Moved", "--device-name", "PLC_1", "--confirm", "true");
            // A fixed number, 30, is given so the test can check that the move keeps it.
            Ok("create-global-db", "--db-name", "Wander", "--db-number", "30", "--device-name", "PLC_1", "--confirm", "true");
            var json = Ok("move-plc-object", "--object-path", "PLC_1/Blocks/Wander", "--device-name", "PLC_1", "--target-group-path", "Moved", "--confirm", "true");
            Assert.Equal(true, json.At("data.sourceDeleted"));
            Assert.Contains("PLC_1/Blocks/Moved/Wander", Blocks("PLC_1"));
            Assert.DoesNotContain("PLC_1/Blocks/Wander", Blocks("PLC_1"));
            Assert.Equal("30", Ok("export-block-xml", "--block-path", "PLC_1/Blocks/Moved/Wander").At("data.block.Number"));
            // Moving the block into the group it is already in reports a no-op.
            Assert.StartsWith("no-op", (string)Ok("move-plc-object", "--object-path", "PLC_1/Blocks/Moved/Wander", "--device-name", "PLC_1", "--target-group-path", "Moved", "--confirm", "true").At("data.operationEvidence"));
        }

        [Fact]
        public void CreateBlockGroupCreatesEachMissingLevel()
        {
            // All three missing levels are created and listed from the outermost level inward.
            var json = Ok("create-block-group", "--group-path", "Area/Line/Cell", "--device-name", "PLC_2", "--confirm", "true");
            Assert.Equal(new object[] { "PLC_2/Blocks/Area", "PLC_2/Blocks/Area/Line", "PLC_2/Blocks/Area/Line/Cell" }, Rows(json, "data.createdGroups").Select(row => row["path"]));
            // Asking for a path whose levels all exist reports alreadyExisted instead of creating
            // anything.
            json = Ok("create-block-group", "--group-path", "Area/Line", "--device-name", "PLC_2", "--confirm", "true");
            Assert.Equal(true, json.At("data.alreadyExisted"));
        }

        [Fact]
        public void CreateTypeGroupNestsUnderTheTypeRoot()
        {
            var json = Ok("create-type-group", "--group-path", "Udt/Motors", "--device-name", "PLC_1", "--confirm", "true");
            Assert.Equal(new object[] { "PLC_1/Types/Udt", "PLC_1/Types/Udt/Motors" }, Rows(json, "data.createdGroups").Select(row => row["path"]));
            Assert.Equal("type_group", Rows(json, "data.createdGroups")[0]["kind"]);
        }

        [Fact]
        public void CreateSoftwareUnitRefusesATakenName()
        {
            var json = Ok("create-software-unit", "--unit-name", "Conveyor", "--device-name", "PLC_2", "--confirm", "true");
            Assert.Equal(new object[] { "PLC_2/SoftwareUnits/Conveyor", true }, new[] { "path", "hasBlockGroup" }.Select(key => ((Dictionary<string, object>)json.At("data.created"))[key]));
            // "conveyor" differs from "Conveyor" only in case and is still refused.
            Fails("TIA_SOFTWARE_UNIT_ALREADY_EXISTS", "create-software-unit", "--unit-name", "conveyor", "--device-name", "PLC_2", "--confirm", "true");
            Fails("TIA_TARGET_PLC_AMBIGUOUS", "create-software-unit", "--unit-name", "Other", "--confirm", "true");
        }

        [Fact]
        public void RenameObjectKeepsNamesUniqueInThePlc()
        {
            Ok("create-global-db", "--db-name", "OldName", "--device-name", "PLC_1", "--confirm", "true");
            var json = Ok("rename-object", "--object-path", "PLC_1/Blocks/OldName", "--new-name", "NewName", "--confirm", "true");
            Assert.Equal("PLC_1/Blocks/NewName", json.At("data.after.path"));
            Assert.Contains("PLC_1/Blocks/NewName", Blocks("PLC_1"));
            // The name PumpState belongs to a PLC data type, so a block may not take it: names
            // must be unique across object kinds in the PLC.
            Assert.Equal("The name 'PumpState' is already used by a PLC data type.", Fails("TIA_RENAME_OBJECT_INVOCATION_FAILED", "rename-object", "--object-path", "PLC_1/Blocks/NewName", "--new-name", "PumpState", "--confirm", "true").At("error.message"));
            Ok("create-block-group", "--group-path", "G1", "--device-name", "PLC_1", "--confirm", "true");
            // Block groups and, below, tag tables are renamed through the same command.
            Assert.Equal("PLC_1/Blocks/G2", Ok("rename-object", "--object-path", "PLC_1/Blocks/G1", "--new-name", "G2", "--confirm", "true").At("data.after.path"));
            Ok("create-tag-table", "--table-name", "Lamps", "--device-name", "PLC_1", "--confirm", "true");
            Ok("rename-object", "--object-path", "PLC_1/TagTables/Lamps", "--new-name", "Lights", "--confirm", "true");
            Assert.Contains("PLC_1/TagTables/Lights", Rows(Ok("list-tags", "--device-name", "PLC_1"), "data.tags").Select(row => row["Path"]));
            // Refused because --new-name is missing.
            Fails("BRIDGE_REQUIRED_OPTION_MISSING", "rename-object", "--object-path", "PLC_1/Blocks/G2", "--confirm", "true");
        }

        [Fact]
        public void DeleteObjectRemovesBlocksAndForcedGroups()
        {
            Ok("create-block-group", "--group-path", "Trash", "--device-name", "PLC_2", "--confirm", "true");
            Ok("create-global-db", "--db-name", "Junk", "--device-name", "PLC_2", "--target-group-path", "Trash", "--confirm", "true");
            Ok("create-global-db", "--db-name", "Scrap", "--device-name", "PLC_2", "--confirm", "true");
            Assert.Equal("block", Ok("delete-object", "--object-path", "PLC_2/Blocks/Scrap", "--confirm", "true").At("data.kind"));
            // A group with content is refused without --force; with --force, the group and the
            // Junk DB inside it are removed.
            Fails("TIA_GROUP_DELETE_REQUIRES_FORCE", "delete-object", "--object-path", "PLC_2/Blocks/Trash", "--confirm", "true");
            Ok("delete-object", "--object-path", "PLC_2/Blocks/Trash", "--force", "true", "--confirm", "true");
            Assert.DoesNotContain(Blocks("PLC_2"), path => path.Contains("Scrap") || path.Contains("Junk"));
            // Main is never created in this test; deleting it without --force is refused under the
            // protected-block code.
            Fails("TIA_PROTECTED_BLOCK_DELETE_REQUIRES_FORCE", "delete-object", "--object-path", "PLC_2/Blocks/Main", "--confirm", "true");
        }

        [Fact]
        public void WriteObjectAttributesSetsWritableAttributesOnly()
        {
            var source = Write("attr.scl", "FUNCTION \"Attr\" : Void\nBEGIN\nEND_FUNCTION\n");
            Ok("write-source", "--source-path", source, "--device-name", "PLC_1", "--confirm", "true");
            // Three assignments: the language is set, Name renames the block to Attr2, and the
            // read-only IsConsistent is skipped and stays "False".
            var json = Ok("write-object-attributes", "--object-path", "PLC_1/Blocks/Attr", "--attributes", "ProgrammingLanguage=FBD;Name=Attr2;IsConsistent=true", "--confirm", "true");
            Assert.Equal(new object[] { "FBD", "Attr2", "False" }, Rows(json, "data.after").Select(row => row["value"]));
            Assert.Equal("The attribute 'IsConsistent' of FC is read-only.", Rows(json, "data.skipped").Single()["reason"]);
            Assert.Equal("FBD", Ok("export-block-xml", "--block-path", "PLC_1/Blocks/Attr2").At("data.block.ProgrammingLanguage"));
            // With no assignments at all the command is refused.
            Fails("TIA_ATTRIBUTE_ASSIGNMENTS_MISSING", "write-object-attributes", "--object-path", "PLC_1/Blocks/Attr2", "--confirm", "true");
            // --attribute-assignments is accepted as well as --attributes.
            Assert.Empty(Rows(Ok("write-object-attributes", "--object-path", "PLC_1/Blocks/Attr2", "--attribute-assignments", "ProgrammingLanguage=LAD", "--confirm", "true"), "data.skipped"));
        }
    }
}
