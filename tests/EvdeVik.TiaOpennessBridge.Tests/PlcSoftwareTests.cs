/*
 * Checks the bridge's PLC read, analysis, compile and editor commands against one program that is
 * built once and shared by every test. IClassFixture gives the class one EngineeringHost. The
 * constructor stores it and fills the static _program environment on first use, under a lock.
 * BuildProgram runs bridge steps to create the project, both devices, a block group, a global DB
 * and a software unit. It then writes the SCL source and a client script and runs the script
 * through the host to generate blocks, tags and ProDiag supervisions. Every Run call passes that
 * same environment to PortalAndProjectTests.Run, so all tests see one program.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace EvdeVik.TiaOpennessBridge.Tests
{
    /// <summary>
    /// PLC software reads against one program: PLC_1 and HMI_1 added, a block group, a DB and a software unit
    /// created through the bridge; types, blocks and their code from a source file, tags and a ProDiag FB
    /// through the stand-in's own API (a script run as an Openness client would).
    /// </summary>
    public class PlcSoftwareTests : IClassFixture<EngineeringHost>
    {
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
   // runs while enabled
   #State.Running := #Enable AND ""Start"";
   ""Settings"".Speed := ""Scale""(x := ""Level"");
END_FUNCTION_BLOCK

FUNCTION ""Scale"" : Int
   VAR_INPUT
      x : Int;
   END_VAR
BEGIN
   #Scale := #x * 2;
END_FUNCTION

FUNCTION_BLOCK ""Tank""
BEGIN
END_FUNCTION_BLOCK

DATA_BLOCK ""Pump_DB""
""Pump""
BEGIN
END_DATA_BLOCK

DATA_BLOCK ""Settings""
   STRUCT
      Speed : Int;
   END_STRUCT;
BEGIN
END_DATA_BLOCK

ORGANIZATION_BLOCK ""Main""
BEGIN
   ""Pump_DB""(Enable := ""Start"");
   ""Missing"".x := 1;
END_ORGANIZATION_BLOCK
";

        /// <summary>
        /// SOURCE is replaced with the path of the written SCL file before the script runs. The
        /// script creates Start, Level and Spare in the default tag table and V1 in Area/Valves. It
        /// makes Tank ProDiag and adds an Operand supervision and then an Interlock one, which the
        /// ProDiag test reads back as numbers 1 and 2.
        /// </summary>
        private const string Script = @"using Siemens.Engineering; using Siemens.Engineering.HW.Features; using Siemens.Engineering.SW; using Siemens.Engineering.SW.Blocks;
var project = TiaPortal.GetProcesses()[0].Attach().Projects.First();
var plc = (PlcSoftware)project.Devices.First(d => d.Name == ""PLC_1"").DeviceItems.First().GetService<SoftwareContainer>().Software;
plc.ExternalSourceGroup.ExternalSources.CreateFromFile(""Line"", SOURCE).GenerateBlocksFromSource();
var tags = plc.TagTableGroup.TagTables.Find(""Default tag table"").Tags;
tags.Create(""Start"", ""Bool"", ""%I0.0""); tags.Create(""Level"", ""Int"", ""%IW2""); tags.Create(""Spare"", ""Bool"", ""%M10.0"");
plc.TagTableGroup.Groups.Create(""Area"").TagTables.Create(""Valves"").Tags.Create(""V1"", ""Bool"", ""%Q0.1"");
var tank = (FB)plc.BlockGroup.Blocks.Find(""Tank"");
tank.ProgrammingLanguage = ProgrammingLanguage.ProDiag;
tank.Supervisions.Create(""\""Level\"""", PlcSupervisionType.Operand, ""Level too high"");
tank.Supervisions.Create(""\""V1\"""", PlcSupervisionType.Interlock, ""Valve 1 locked"");
print(""done"");
";

        /// <summary>
        /// Static, because xUnit builds a new class instance for every test but the program has to
        /// be built only once.
        /// </summary>
        private static Dictionary<string, string> _program;
        private readonly EngineeringHost _host;

        public PlcSoftwareTests(EngineeringHost host)
        {
            _host = host;
            // The lock makes the build run once even if two constructors run at the same time. The
            // ?? leaves an existing environment untouched.
            lock (typeof(PlcSoftwareTests))
            {
                _program = _program ?? BuildProgram();
            }
        }

        /// <summary>
        /// Each command runs against the shared program's environment.
        /// </summary>
        private static (int ExitCode, Dictionary<string, object> Json) Run(params string[] args) => PortalAndProjectTests.Run(_program, args);

        private Dictionary<string, string> BuildProgram()
        {
            var state = _host.NewState();
            // The project folder is named after the state folder, so each built state gets a
            // project folder of its own.
            var folder = _host.Folder("plc-" + Path.GetFileName(state["ENGINEERING_STANDIN_STATE"]));
            Directory.CreateDirectory(folder);
            foreach (var step in new[]
            {
                new[] { "create-project", "--target-directory", folder, "--project-name", "Line" },
                new[] { "add-network-device", "--type-identifier", "OrderNumber:6ES7 511-1AK02-0AB0/V2.8", "--device-name", "PLC_1" },
                new[] { "add-network-device", "--type-identifier", "OrderNumber:6AV2 124-0GC01-0AX0/17.0.0.0", "--device-name", "HMI_1" },
                new[] { "create-block-group", "--group-path", "Motors/Pumps" },
                new[] { "create-global-db", "--db-name", "PumpData", "--target-group-path", "Motors", "--db-number", "7" },
                new[] { "create-software-unit", "--unit-name", "Conveyor" },
            })
            {
                // The steps run in order, each with --confirm true appended, and each must exit 0.
                // The project must exist before devices are added, and the Motors/Pumps group must
                // exist before PumpData is placed in Motors.
                Assert.Equal(0, PortalAndProjectTests.Run(state, step.Concat(new[] { "--confirm", "true" }).ToArray()).ExitCode);
            }
            File.WriteAllText(Path.Combine(folder, "line.scl"), Source);
            // The path is wrapped as a verbatim literal @"...", so backslashes in a Windows path
            // stay literal inside the script.
            File.WriteAllText(Path.Combine(folder, "build.cs"), Script.Replace("SOURCE", "@\"" + Path.Combine(folder, "line.scl") + "\""));
            // The script runs last because it attaches to the running project and looks up PLC_1,
            // which the bridge steps created.
            _host.RunScript(state, Path.Combine(folder, "build.cs"));
            return state;
        }

        /// <summary>
        /// Single throws unless exactly one item matches, so every lookup also checks that the key
        /// is unique in the list.
        /// </summary>
        private static Dictionary<string, object> Item(object list, string key, string value) => ((object[])list).Cast<Dictionary<string, object>>().Single(item => (string)item[key] == value);

        /// <summary>The named fields of the one list item whose key has the value.</summary>
        private static object[] Fields(object list, string key, string value, params string[] fields)
        {
            var item = Item(list, key, value);
            // A field the item lacks yields null rather than throwing, so a missing field fails
            // the comparison instead of the lookup.
            return fields.Select(field => item.TryGetValue(field, out var found) ? found : null).ToArray();
        }

        [Fact]
        public void ListBlocksWalksEveryGroupWithNumbersAndLanguages()
        {
            var (exit, json) = Run("list-blocks");

            Assert.Equal(0, exit);
            var blocks = json.At("data.blocks");
            // Numbers come back as strings, so "1" is compared, not 1.
            Assert.Equal(new object[] { "OB", "1", "SCL" }, Fields(blocks, "Path", "PLC_1/Blocks/Main", "ObjectType", "Number", "ProgrammingLanguage"));
            Assert.Equal(new object[] { "FB", "1", "SCL" }, Fields(blocks, "Path", "PLC_1/Blocks/Pump", "ObjectType", "Number", "ProgrammingLanguage"));
            Assert.Equal(new object[] { "InstanceDB", "DB" }, Fields(blocks, "Path", "PLC_1/Blocks/Pump_DB", "ObjectType", "ProgrammingLanguage"));
            // Number 7 is the --db-number given to create-global-db, and the path follows the
            // Motors target group.
            Assert.Equal(new object[] { "GlobalDB", "7" }, Fields(blocks, "Path", "PLC_1/Blocks/Motors/PumpData", "ObjectType", "Number"));
            Assert.Equal("block_group", Item(blocks, "Path", "PLC_1/Blocks/Motors/Pumps")["Kind"]);
            // An HMI device has no blocks, so the list is empty rather than an error.
            Assert.Empty((object[])Run("list-blocks", "--device-name", "HMI_1").Json.At("data.blocks"));
        }

        [Fact]
        public void ListTypesTagsAndGroupsFollowTheirTrees()
        {
            Assert.Equal(new object[] { "type", "PlcType" }, Fields(Run("list-types").Json.At("data.types"), "Path", "PLC_1/Types/PumpState", "Kind", "ObjectType"));
            var tables = Run("list-tags").Json.At("data.tags");
            // IsDefault is reported as the string "True".
            Assert.Equal("True", Item(tables, "Path", "PLC_1/TagTables/Default tag table")["IsDefault"]);
            Assert.Equal(new object[] { "Int", "%IW2" }, Fields(Item(tables, "Path", "PLC_1/TagTables/Default tag table")["Tags"], "name", "Level", "dataTypeName", "logicalAddress"));
            Assert.Equal("%Q0.1", Fields(Item(tables, "Path", "PLC_1/TagTables/Area/Valves")["Tags"], "name", "V1", "logicalAddress")[0]);
            Assert.Equal("tag_table_group", Item(tables, "Path", "PLC_1/TagTables/Area")["Kind"]);
            var groups = Run("list-groups").Json.At("data.groups");
            // Groups come in tree order: block groups first, then types, then tag table groups.
            Assert.Equal(new[] { "PLC_1/Blocks", "PLC_1/Blocks/Motors", "PLC_1/Blocks/Motors/Pumps", "PLC_1/Types", "PLC_1/TagTables", "PLC_1/TagTables/Area" },
                ((object[])groups).Cast<Dictionary<string, object>>().Select(group => group["path"]));
            // The blocks scope keeps only the three block groups, Blocks, Motors and Motors/Pumps.
            Assert.Equal(3, ((object[])Run("list-groups", "--scope", "blocks").Json.At("data.groups")).Length);
            // An unknown scope yields an empty list, not an error.
            Assert.Empty((object[])Run("list-groups", "--scope", "nothing").Json.At("data.groups"));
        }

        [Fact]
        public void ListSoftwareUnitsReportsEachUnitOfEachPlc()
        {
            var (exit, json) = Run("list-software-units");

            Assert.Equal(0, exit);
            var device = Item(json.At("data.devices"), "device_name", "PLC_1");
            Assert.Equal(new object[] { "PLC_1/SoftwareUnits/Conveyor", true }, Fields(device["units"], "name", "Conveyor", "path", "hasBlockGroup"));
            Assert.Equal(1, json.At("data.units_read"));
            // HMI_1 is not a PLC, so listing its units fails with TIA_TARGET_PLC_NOT_FOUND.
            Assert.Equal("TIA_TARGET_PLC_NOT_FOUND", Run("list-software-units", "--device-name", "HMI_1").Json.At("error.code"));
        }

        [Fact]
        public void CrossReferencesListWhoUsesEachObjectAndWhere()
        {
            var (exit, json) = Run("read-cross-references", "--filter", "objects-with-references");

            Assert.Equal(0, exit);
            Assert.Equal("ObjectsWithReferences", json.At("data.filter"));
            var sources = Item(json.At("data.targets"), "device", "PLC_1")["sources"];
            var level = Item(Item(sources, "name", "Level")["references"], "name", "Pump");
            // Tank refers to Level through its first supervision, reported as location
            // "Supervision 1" with Read access.
            Assert.Equal("Supervision 1", Fields(Item(Item(sources, "name", "Level")["references"], "name", "Tank")["locations"], "access", "Read", "name")[0]);
            Assert.Equal(new object[] { "Line 3", "Read", "\"Level\"" }, Fields(level["locations"], "name", "Line 3", "name", "access", "referencedAs"));
            Assert.Equal("Call", Fields(Item(Item(sources, "name", "Scale")["references"], "name", "Pump")["locations"], "name", "Line 3", "access")[0]);
            Assert.Equal("Instance", Fields(Item(Item(sources, "name", "Pump")["references"], "name", "Pump_DB")["locations"], "name", "Instance", "access")[0]);
            Assert.Equal(new object[] { "%I0.0", 2 }, new[] { Item(sources, "name", "Start")["address"], ((object[])Item(sources, "name", "Start")["references"]).Length });
            // With the objects-with-references filter, the unreferenced Spare tag is left out.
            Assert.DoesNotContain(((object[])sources).Cast<Dictionary<string, object>>(), source => (string)source["name"] == "Spare");
            Assert.Equal("TIA_UNSUPPORTED_CROSS_REFERENCE_FILTER", Run("read-cross-references", "--filter", "Everything").Json.At("error.code"));
            Assert.Equal("TIA_TARGET_PLC_NOT_FOUND", Run("read-cross-references", "--device-name", "PLC_9").Json.At("error.code"));
        }

        [Fact]
        public void UnusedObjectsAreThoseNothingReferencesExceptOrganizationBlocks()
        {
            var (exit, json) = Run("analyze-unused-objects", "--samples-per-type", "1");

            Assert.Equal(0, exit);
            var byType = json.At("data.summary.by_type");
            // PumpData is never referenced, so it is unused. Its sample path uses "Program blocks"
            // rather than "Blocks", and its address is %DB7. --samples-per-type 1 limits each type
            // to one sample.
            Assert.Equal(new object[] { 1, new object[] { new Dictionary<string, object> { ["name"] = "PumpData", ["type_name"] = "DB", ["path"] = "PLC_1/Program blocks/Motors", ["device"] = "PLC_1", ["address"] = "%DB7" } } },
                Fields(byType, "type_name", "DB", "count", "samples"));
            Assert.Equal(new object[] { 1, "Spare" }, new[] { Fields(byType, "type_name", "Tag", "count")[0], ((Dictionary<string, object>)((object[])Fields(byType, "type_name", "Tag", "samples")[0]).Single())["name"] });
            // The names are sorted before comparing, so the order of by_type in the output does
            // not matter. The OB Main has no users but is not counted.
            Assert.Equal(new[] { "DB", "FB", "Tag" }, ((object[])byType).Cast<Dictionary<string, object>>().Select(type => (string)type["type_name"]).OrderBy(name => name));
            // One DB, one FB and one tag make the total of 3.
            Assert.Equal(3, json.At("data.summary.total_unused"));
            // A negative samples-per-type yields no samples at all.
            Assert.Empty((object[])Fields(Run("analyze-unused-objects", "--samples-per-type", "-3").Json.At("data.summary.by_type"), "type_name", "Tag", "samples")[0]);
        }

        [Fact]
        public void ObjectAttributesAndStatusAreReadFromTheResolvedObject()
        {
            // Colour is not an attribute of the block. It comes back with ok false while the other
            // attributes read fine and the command still exits 0.
            var (exit, json) = Run("read-object-attributes", "--object-path", "PLC_1/Blocks/Pump", "--attributes", "Number,ProgrammingLanguage,Colour", "--include-attribute-infos", "true");

            Assert.Equal(0, exit);
            Assert.Equal("block", json.At("data.kind"));
            var attributes = json.At("data.attributes");
            Assert.Equal(new object[] { true, "1" }, Fields(attributes, "name", "Number", "ok", "value"));
            Assert.Equal("SCL", Fields(attributes, "name", "ProgrammingLanguage", "value")[0]);
            Assert.Equal(false, Fields(attributes, "name", "Colour", "ok")[0]);
            Assert.Equal("ReadWrite", Fields(json.At("data.attributeInfos"), "name", "ProgrammingLanguage", "accessMode")[0]);
            // Giving --kind tag for a path that resolves to a block fails instead of reading it.
            Assert.Equal("TIA_OBJECT_KIND_MISMATCH", Run("read-object-attributes", "--object-path", "PLC_1/Blocks/Pump", "--kind", "tag").Json.At("error.code"));
            Assert.Equal("TIA_OBJECT_NOT_FOUND", Run("read-object-attributes", "--object-path", "PLC_1/Blocks/Nope").Json.At("error.code"));

            // A tag's status carries its address, but tags have no fingerprint support.
            var status = Run("read-object-status", "--object-path", "PLC_1/TagTables/Default tag table/Level").Json;
            Assert.Equal(new object[] { "tag", "%IW2" }, new[] { status.At("data.kind"), status.At("data.target.address") });
            Assert.Equal(false, status.At("data.fingerprint.supported"));
            // --block-path is accepted in place of --object-path. For a block, both fingerprint
            // support and a protection provider are reported.
            var block = Run("read-object-status", "--block-path", "PLC_1/Blocks/Scale").Json;
            Assert.Equal(new object[] { true, true }, new[] { block.At("data.fingerprint.supported"), block.At("data.protection.providerAvailable") });
            Assert.NotNull(Item(block.At("data.fingerprint.items"), "name", "Code")["value"]);
            // With no path option at all, the command fails before any lookup.
            Assert.Equal("BRIDGE_REQUIRED_OPTION_MISSING", Run("read-object-status").Json.At("error.code"));
        }

        [Fact]
        public void ProDiagObjectsComeFromProDiagFunctionBlocks()
        {
            var output = _host.Folder("prodiag");
            // --output-directory makes the command also write one CSV per ProDiag block under a
            // folder named after the block.
            var (exit, json) = Run("read-prodiag-objects", "--output-directory", output);

            Assert.Equal(0, exit);
            var tank = (Dictionary<string, object>)((object[])json.At("data.blocks")).Single();
            Assert.Equal("PLC_1/Blocks/Tank", tank.At("block.Path"));
            Assert.Equal(2, tank.At("supervisions.count"));
            Assert.Equal("Valve 1 locked", Fields(((Dictionary<string, object>)((object[])tank.At("supervisions.items"))[1])["properties"], "name", "AlarmText", "value")[0]);
            // The CSV has a header and then one row per supervision in creation order, with the
            // operand quoted as the script gave it.
            Assert.Equal(new[] { "Number;SupervisionType;Operand;AlarmText", "1;Operand;\"Level\";Level too high", "2;Interlock;\"V1\";Valve 1 locked" }, File.ReadAllLines(Path.Combine(output, "Tank", "Tank.csv")));
            // Pump is not a ProDiag block, so a full scan reports it as a warning, not an error.
            Assert.Contains(((object[])json.At("data.warnings")).Cast<Dictionary<string, object>>(), warning => (string)warning["path"] == "PLC_1/Blocks/Pump");
            var pump = (Dictionary<string, object>)((object[])Run("read-prodiag-objects", "--block-path", "PLC_1/Blocks/Pump").Json.At("data.blocks")).Single();
            Assert.Equal(new object[] { false, false }, new[] { pump["hasProDiagInfo"], pump.At("supervisions.available") });
            // A path resolving to a PLC type, not a block, is refused.
            Assert.Equal("TIA_PRODIAG_TARGET_NOT_BLOCK", Run("read-prodiag-objects", "--object-path", "PLC_1/Types/PumpState").Json.At("error.code"));
        }

        [Fact]
        public void CompileChecksTheProgramAndReportsEachError()
        {
            var (exit, json) = Run("compile", "--device-name", "PLC_1");

            Assert.Equal(2, exit);
            Assert.Equal("TIA_COMPILE_ERRORS", json.At("error.code"));
            Assert.Equal("1", json.At("error.details.compileResult.errorCount"));
            Assert.Contains("Line 2: \"Missing\" is not defined.", ((object[])json.At("error.details.compileResult.messages")).Cast<Dictionary<string, object>>().Select(message => (string)message["description"]));
            // Compiling only Pump succeeds, because the error lies in Main.
            var block = Run("compile", "--block-path", "PLC_1/Blocks/Pump").Json;
            Assert.Equal(new object[] { "Success", "block" }, new[] { block.At("data.compileResult.state"), block.At("data.kind") });
            Assert.Equal("TIA_OBJECT_NOT_FOUND", Run("compile", "--block-path", "PLC_1/Blocks/Nope").Json.At("error.code"));
        }

        [Fact]
        public void ShowInEditorOpensTheObjectsEditorInThePortal()
        {
            var (exit, json) = Run("show-in-editor", "--object-path", "PLC_1/Blocks/Scale");

            Assert.Equal(0, exit);
            Assert.Equal("block", json.At("data.objectKind"));
            // The opened editor is recorded in a *.editors file under the state's portals folder.
            // Single requires there to be exactly one such file.
            var editors = Directory.GetFiles(Path.Combine(_program["ENGINEERING_STANDIN_STATE"], "portals"), "*.editors").Single();
            // The entry names the block type and its path under "Program blocks".
            Assert.Contains("FC PLC_1/Program blocks/Scale", File.ReadAllLines(editors));
            // A device path is accepted too.
            Assert.Equal(0, Run("show-in-editor", "--object-path", "PLC_1").ExitCode);
            // A tag path can't be opened in an editor and yields TIA_SHOW_IN_EDITOR_FAILED.
            Assert.Equal("TIA_SHOW_IN_EDITOR_FAILED", Run("show-in-editor", "--object-path", "PLC_1/TagTables/Default tag table/Start").Json.At("error.code"));
            Assert.Equal("BRIDGE_REQUIRED_OPTION_MISSING", Run("show-in-editor").Json.At("error.code"));
        }
    }
}
