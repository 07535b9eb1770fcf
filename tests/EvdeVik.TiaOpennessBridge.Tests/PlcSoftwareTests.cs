using System.Collections.Generic;
using System.Diagnostics;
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

        private static Dictionary<string, string> _program;
        private readonly EngineeringHost _host;

        public PlcSoftwareTests(EngineeringHost host)
        {
            _host = host;
            lock (typeof(PlcSoftwareTests))
            {
                _program = _program ?? BuildProgram();
            }
        }

        private static (int ExitCode, Dictionary<string, object> Json) Run(params string[] args) => PortalAndProjectTests.Run(_program, args);

        private Dictionary<string, string> BuildProgram()
        {
            var state = _host.NewState();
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
                Assert.Equal(0, PortalAndProjectTests.Run(state, step.Concat(new[] { "--confirm", "true" }).ToArray()).ExitCode);
            }
            File.WriteAllText(Path.Combine(folder, "line.scl"), Source);
            File.WriteAllText(Path.Combine(folder, "build.cs"), Script.Replace("SOURCE", "@\"" + Path.Combine(folder, "line.scl") + "\""));
            var info = new ProcessStartInfo("csharp", "-r:\"" + _host.Folder("Portal V18/PublicAPI/V18/Siemens.Engineering.dll") + "\" \"" + Path.Combine(folder, "build.cs") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var pair in state) info.EnvironmentVariables[pair.Key] = pair.Value;
            using (var csharp = Process.Start(info))
            {
                var output = csharp.StandardOutput.ReadToEnd() + csharp.StandardError.ReadToEnd();
                csharp.WaitForExit();
                Assert.True(output.Contains("done"), output);
            }
            return state;
        }

        private static Dictionary<string, object> Item(object list, string key, string value) => ((object[])list).Cast<Dictionary<string, object>>().Single(item => (string)item[key] == value);

        /// <summary>The named fields of the one list item whose key has the value.</summary>
        private static object[] Fields(object list, string key, string value, params string[] fields)
        {
            var item = Item(list, key, value);
            return fields.Select(field => item.TryGetValue(field, out var found) ? found : null).ToArray();
        }

        [Fact]
        public void ListBlocksWalksEveryGroupWithNumbersAndLanguages()
        {
            var (exit, json) = Run("list-blocks");

            Assert.Equal(0, exit);
            var blocks = json.At("data.blocks");
            Assert.Equal(new object[] { "OB", "1", "SCL" }, Fields(blocks, "Path", "PLC_1/Blocks/Main", "ObjectType", "Number", "ProgrammingLanguage"));
            Assert.Equal(new object[] { "FB", "1", "SCL" }, Fields(blocks, "Path", "PLC_1/Blocks/Pump", "ObjectType", "Number", "ProgrammingLanguage"));
            Assert.Equal(new object[] { "InstanceDB", "DB" }, Fields(blocks, "Path", "PLC_1/Blocks/Pump_DB", "ObjectType", "ProgrammingLanguage"));
            Assert.Equal(new object[] { "GlobalDB", "7" }, Fields(blocks, "Path", "PLC_1/Blocks/Motors/PumpData", "ObjectType", "Number"));
            Assert.Equal("block_group", Item(blocks, "Path", "PLC_1/Blocks/Motors/Pumps")["Kind"]);
            Assert.Empty((object[])Run("list-blocks", "--device-name", "HMI_1").Json.At("data.blocks"));
        }
    }
}
