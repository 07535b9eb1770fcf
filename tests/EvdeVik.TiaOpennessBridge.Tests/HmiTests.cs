/*
 * Tests the bridge's HMI commands against one project that is built once and shared by every test
 * in the class. The first constructor to run builds it under a lock and keeps its environment in a
 * static field. Ok and Fails add "--confirm true" to every call against that project. Because all
 * tests write into one project, each one uses new object names, and some listing checks use
 * Contains or Take to tolerate other tests' objects. List, Named and Map pull arrays, named
 * entries and maps out of the JSON by path.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace EvdeVik.TiaOpennessBridge.Tests
{
    /// <summary>
    /// HMI commands against one project built through the bridge: PLC_1, the unified HMI_U (item HMI_RT) with a
    /// connection to PLC_1, the tag table Motors (Speed linked to a PLC tag, State) and the screen Main (button
    /// Start, I/O field SpeedField), and the classic HMI_C. Each test creates objects under its own names.
    /// </summary>
    public class HmiTests : IClassFixture<EngineeringHost>
    {
        /// <summary>
        /// Static so that every test instance xUnit creates reuses the one built project.
        /// </summary>
        private static Dictionary<string, string> _project;
        private readonly EngineeringHost _host;

        public HmiTests(EngineeringHost host)
        {
            _host = host;
            // The lock and the null check make Build run once, even if constructors run at the
            // same time.
            lock (typeof(HmiTests))
            {
                _project = _project ?? Build();
            }
        }

        private Dictionary<string, string> Build()
        {
            var state = _host.NewState();
            // The folder is named after the state folder, so "state5" gives "hmi-state5".
            var folder = _host.Folder("hmi-" + Path.GetFileName(state["ENGINEERING_STANDIN_STATE"]));
            foreach (var step in new[]
            {
                new[] { "create-project", "--target-directory", folder, "--project-name", "Panel" },
                new[] { "add-network-device", "--type-identifier", "OrderNumber:6ES7 511-1AK02-0AB0/V2.8", "--device-name", "PLC_1" },
                new[] { "add-network-device", "--type-identifier", "OrderNumber:SA 128-3GB00-0AX0/18.0.0.0", "--device-name", "HMI_U", "--device-item-name", "HMI_RT" },
                new[] { "add-network-device", "--type-identifier", "OrderNumber:6AV2 124-0GC01-0AX0/17.0.0.0", "--device-name", "HMI_C" },
                new[] { "create-hmi-connection", "--connection-name", "PLC_Conn", "--communication-driver", "S7-1500", "--initial-address", "192.168.0.1" },
                new[] { "create-hmi-tag-table", "--table-name", "Motors" },
                new[] { "create-hmi-tag", "--table-name", "Motors", "--tag-name", "Speed", "--data-type", "Real", "--connection", "PLC_Conn", "--plc-tag", "Motor.Speed" },
                new[] { "create-hmi-tag", "--table-name", "Motors", "--tag-name", "State", "--data-type", "Word" },
                new[] { "create-hmi-screen", "--screen-name", "Main", "--width", "800", "--height", "480" },
                new[] { "create-hmi-screen-item", "--screen-path", "HMI_U/HMI/Screens/Main", "--item-name", "Start", "--item-type", "button" },
                new[] { "create-hmi-screen-item", "--screen-path", "HMI_U/HMI/Screens/Main", "--item-name", "SpeedField", "--item-type", "io-field", "--tag", "Speed" },
            })
            {
                // Every build step is run with confirmation.
                var (exit, json) = PortalAndProjectTests.Run(state, step.Concat(new[] { "--confirm", "true" }).ToArray());
                // Stricter than Ok: a step with status "partial" also stops the build.
                Assert.True(exit == 0 && (string)json["status"] == "ok", step[0] + ": " + json.At("error.message"));
            }
            return state;
        }

        private static Dictionary<string, object> Ok(params string[] args)
        {
            // Because confirmation is always added, no test here can reach a confirmation-required
            // error.
            var (exit, json) = PortalAndProjectTests.Run(_project, args.Concat(new[] { "--confirm", "true" }).ToArray());
            Assert.True(exit == 0, args[0] + ": " + json.At("error.message"));
            return json;
        }

        private static Dictionary<string, object> Fails(string code, params string[] args)
        {
            var (exit, json) = PortalAndProjectTests.Run(_project, args.Concat(new[] { "--confirm", "true" }).ToArray());
            Assert.Equal(2, exit);
            Assert.Equal(code, json.At("error.code"));
            return json;
        }

        private static Dictionary<string, object>[] List(Dictionary<string, object> json, string path) => ((object[])json.At(path)).Cast<Dictionary<string, object>>().ToArray();

        /// <summary>
        /// HMI payloads use PascalCase keys such as "Name", unlike the camelCase of the hardware
        /// commands.
        /// </summary>
        private static Dictionary<string, object> Named(Dictionary<string, object> json, string path, string name) => List(json, path).Single(item => (string)item["Name"] == name);

        /// <summary>
        /// The cast fails if the value at the path is an array or a string.
        /// </summary>
        private static Dictionary<string, object> Map(Dictionary<string, object> json, string path) => (Dictionary<string, object>)json.At(path);

        [Fact]
        public void ListHmiTargetsFindsTheSoftwareOfEveryHmiDevice()
        {
            var targets = List(Ok("list-hmi-targets"), "data.targets");

            // HMI_U is listed before HMI_C. The unified HMI reports its software item HMI_RT; the
            // classic one reports itself.
            Assert.Equal(new[] { "HMI_U:HMI_RT:unified_hmi:Siemens.Engineering.HmiUnified.HmiSoftware", "HMI_C:HMI_C:classic_hmi:Siemens.Engineering.Hmi.HmiTarget" },
                targets.Select(t => t["DeviceName"] + ":" + t["HmiName"] + ":" + t["HmiKind"] + ":" + t["SoftwareType"]));
            // The filter "hmi_c" matches HMI_C, so device names are compared without regard to
            // case.
            Assert.Equal(1, Ok("list-hmi-targets", "--device-name", "hmi_c").At("data.count"));
        }

        [Fact]
        public void HmiTreeGivesThePathsOfScreensTagTablesAndConnections()
        {
            var target = List(Ok("hmi-tree", "--device-name", "HMI_U"), "data.targets").Single();

            Assert.Contains("HMI_U/HMI/Screens/Main", List(target, "screens").Select(s => s["Path"]));
            // Take(2) is used because other tests add tables such as Valves to the shared project.
            Assert.Equal(new[] { "HMI_U/HMI/TagTables/Default tag table", "HMI_U/HMI/TagTables/Motors" }, List(target, "tagTables").Select(t => (string)t["Path"]).Take(2));
            Assert.Contains("HMI_U/HMI/Connections/PLC_Conn", List(target, "connections").Select(c => c["Path"]));
        }

        [Fact]
        public void ListHmiScreensReadsSizes()
        {
            var main = Named(Ok("list-hmi-screens", "--device-name", "HMI_U"), "data.screens", "Main");

            // Width and height come back as strings.
            Assert.Equal(new object[] { "HMI_U/HMI/Screens/Main", "hmi_screen", "800", "480" }, new[] { main["Path"], main["Kind"], main["Width"], main["Height"] });
            // The classic screen list may include Main once the import test has run, so only the
            // path prefix is checked.
            Assert.All(List(Ok("list-hmi-screens", "--device-name", "HMI_C"), "data.screens"), screen => Assert.StartsWith("HMI_C/", (string)screen["Path"]));
        }

        [Fact]
        public void ListHmiTagsReadsTablesWithTheirTags()
        {
            var json = Ok("list-hmi-tags");

            var speed = List(List(json, "data.tagTables").Single(t => (string)t["Path"] == "HMI_U/HMI/TagTables/Motors"), "Tags").Single(t => (string)t["Name"] == "Speed");
            Assert.Equal(new object[] { "HMI_U/HMI/TagTables/Motors/Speed", "Real", "PLC_Conn" }, new[] { speed["Path"], speed["DataTypeName"], speed["Connection"] });
            // IsDefault is the string "True", not a JSON boolean.
            Assert.Equal("True", List(json, "data.tagTables").Single(t => (string)t["Path"] == "HMI_C/HMI/TagTables/Default tag table")["IsDefault"]);
        }

        [Fact]
        public void ListHmiConnectionsFindsThePartnerByItsAddress()
        {
            var connection = Named(Ok("list-hmi-connections", "--device-name", "HMI_U"), "data.connections", "PLC_Conn");

            // The partner PLC_1 is found from the initial address, which the build step set to
            // 192.168.0.1.
            Assert.Equal(new object[] { "PLC_1", "S7-1500", "192.168.0.1" }, new[] { connection["Partner"], connection["CommunicationDriver"], connection["InitialAddress"] });
        }

        [Fact]
        public void CreateHmiConnectionSetsDriverAddressAndDriverPropertiesOnUnifiedHmiOnly()
        {
            // The driver is given here by --driver, while Build uses --communication-driver.
            // "Rack=0;Slot=1" is split into one applied entry per property.
            var json = Ok("create-hmi-connection", "--connection-name", "Drive", "--driver", "S7-1200", "--initial-address", "192.168.0.1", "--driver-properties", "Rack=0;Slot=1");
            Assert.Equal("PLC_1", json.At("data.connection.Partner"));
            Assert.Equal(new object[] { "S7-1200", "0", "1" }, new[] { json.At("data.applied.CommunicationDriver"), json.At("data.applied.DriverProperties:Rack"), json.At("data.applied.DriverProperties:Slot") });

            // Reusing the name makes the call report alreadyExists. Its driver, its driver
            // property and its address, which matches no device, are then all skipped.
            json = Ok("create-hmi-connection", "--connection-name", "Drive", "--driver", "Fieldbus", "--initial-address", "10.1.1.1", "--driver-properties", "Slot=40");
            Assert.Equal(true, json.At("data.alreadyExists"));
            Assert.Equal(new[] { "CommunicationDriver", "DriverProperties:Slot", "InitialAddress" }, Map(json, "data.skipped").Keys.OrderBy(k => k));
            Assert.Equal("No device of the project has the address '10.1.1.1'.", json.At("data.skipped.InitialAddress"));
            // Classic HMI targets are refused for direct changes.
            Fails("TIA_CLASSIC_HMI_DIRECT_MUTATION_NOT_ENABLED", "create-hmi-connection", "--device-name", "HMI_C", "--connection-name", "Drive");
            // With no options at all, the required-option check fails first.
            Fails("BRIDGE_REQUIRED_OPTION_MISSING", "create-hmi-connection");
        }

        [Fact]
        public void CreateHmiTagTableCreatesOnceAndReusesByName()
        {
            Assert.Equal("HMI_U/HMI/TagTables/Valves", Ok("create-hmi-tag-table", "--table-name", "Valves").At("data.tagTable.Path"));
            // "valves" reuses the table "Valves" instead of creating a second one.
            Assert.Equal(true, Ok("create-hmi-tag-table", "--table-name", "valves").At("data.alreadyExists"));
            // A missing folder is an error, not something the call creates.
            Fails("TIA_HMI_TAG_GROUP_NOT_FOUND", "create-hmi-tag-table", "--table-name", "X", "--folder-path", "Nope");
        }

        [Fact]
        public void CreateHmiTagChecksDataTypeConnectionAndNameAcrossTables()
        {
            // "lreal" is normalised to "LReal" in the result.
            var json = Ok("create-hmi-tag", "--table-name", "Motors", "--tag-name", "Torque", "--data-type", "lreal", "--connection", "PLC_Conn", "--plc-tag", "Motor.Torque", "--comment", "Nm");
            Assert.Equal(new object[] { "HMI_U/HMI/TagTables/Motors/Torque", "LReal", "Nm" }, new[] { json.At("data.tag.Path"), json.At("data.tag.DataTypeName"), json.At("data.tag.Comment") });
            Assert.Equal(true, json.At("data.plcTagLinkApplied"));

            // Each of the three bad inputs is skipped separately. An unknown connection also means
            // the PLC tag link is skipped, and the call ends partial.
            json = Ok("create-hmi-tag", "--table-name", "Motors", "--tag-name", "Spare", "--data-type", "Float", "--connection", "Nope", "--plc-tag", "Motor.Spare");
            Assert.Equal("partial", json["status"]);
            Assert.Equal(false, json.At("data.plcTagLinkApplied"));
            Assert.Equal("The HMI 'HMI_RT' has no connection 'Nope'.", json.At("data.skipped.Connection"));
            Assert.Equal("The HMI tag 'Spare' has no connection; a PLC tag is reached through one.", json.At("data.skipped.PlcTag"));
            Assert.Contains("is not an HMI data type", (string)json.At("data.skipped.DataType"));
            // "torque" clashes with Torque in Motors, so tag names are unique across tables and
            // compared without regard to case; the message quotes the requested spelling.
            Assert.Equal("An object named 'torque' already exists.", Fails("TIA_HMI_TAG_CREATE_INVOCATION_FAILED", "create-hmi-tag", "--table-name", "Default tag table", "--tag-name", "torque").At("error.message"));
            Fails("TIA_HMI_TAG_TABLE_NOT_FOUND", "create-hmi-tag", "--table-name", "Nope", "--tag-name", "T");
        }

        [Fact]
        public void CreateHmiScreenCreatesReusesAndReplaces()
        {
            // A height of -1 is rejected as an unsigned value and the screen keeps height 0, while
            // the other settings apply.
            var json = Ok("create-hmi-screen", "--screen-name", "Detail", "--width", "640", "--height", "-1", "--title", "Details");
            Assert.Equal(new object[] { "HMI_U/HMI/Screens/Detail", "640", "0" }, new[] { json.At("data.screen.Path"), json.At("data.screen.Width"), json.At("data.screen.Height") });
            Assert.Equal("Invalid UInt32 value: -1", json.At("data.skipped.Height"));
            Ok("create-hmi-screen-item", "--screen-path", "HMI_U/HMI/Screens/Detail", "--item-name", "Label", "--item-type", "text");

            // Replacing the screen without sizes gives width 0 and drops its items, so Label is
            // gone below.
            json = Ok("create-hmi-screen", "--screen-name", "Detail", "--replace", "true");
            Assert.Equal(new object[] { true, true, "0" }, new[] { json.At("data.alreadyExists"), json.At("data.replaced"), json.At("data.screen.Width") });
            Fails("TIA_OBJECT_NOT_FOUND", "delete-hmi-screen-item", "--screen-item-path", "HMI_U/HMI/Screens/Detail/Items/Label");
            // The screen folder "Group" does not exist.
            Fails("TIA_HMI_SCREEN_GROUP_NOT_FOUND", "create-hmi-screen", "--screen-name", "Sub", "--folder-path", "Group");
        }

        [Fact]
        public void CreateHmiScreenItemBindsTagsWhereTheItemHasOne()
        {
            // The full widget name "HmiIOField" is accepted as a type. A negative top of -5 is
            // kept, and the tag binds because an I/O field has a process value.
            var json = Ok("create-hmi-screen-item", "--screen-path", "HMI_U/HMI/Screens/Main", "--item-name", "StateField", "--item-type", "HmiIOField", "--left", "10", "--top", "-5", "--tag", "State");
            Assert.Equal(new object[] { "HMI_U/HMI/Screens/Main/Items/StateField", "Siemens.Engineering.HmiUnified.UI.Widgets.HmiIOField", "10", "-5", "True" },
                new[] { json.At("data.item.Path"), json.At("data.item.ObjectType"), json.At("data.item.Left"), json.At("data.item.Top"), json.At("data.item.Visible") });
            Assert.Equal(true, json.At("data.hmiTagBindingApplied"));

            // A text item has no tag to bind to, so the call ends partial with one issue.
            json = Ok("create-hmi-screen-item", "--screen-path", "HMI_U/HMI/Screens/Main", "--item-name", "Caption", "--item-type", "text", "--text", "Speed", "--tag", "Speed");
            Assert.Equal("partial", json["status"]);
            Assert.Equal("hmi_binding_not_applied", List(json, "issues").Single()["id"]);
            // An unknown tag is skipped, yet the item is still created and the call exits 0.
            Assert.Equal("The HMI 'HMI_RT' has no tag 'Nope'.", Ok("create-hmi-screen-item", "--screen-path", "HMI_U/HMI/Screens/Main", "--item-name", "F2", "--item-type", "io-field", "--tag", "Nope").At("data.skipped.ProcessValueTag"));
            // "gauge" is not a known item type.
            Fails("TIA_HMI_SCREEN_ITEM_CREATE_FAILED", "create-hmi-screen-item", "--screen-path", "HMI_U/HMI/Screens/Main", "--item-name", "G", "--item-type", "gauge");
            // The path leads to a tag table, not a screen.
            Fails("TIA_HMI_SCREEN_REQUIRED", "create-hmi-screen-item", "--screen-path", "HMI_U/HMI/TagTables/Motors", "--item-name", "G", "--item-type", "text");
        }

        [Fact]
        public void AddHmiButtonEventStoresTheHandlerOfAnEventTheItemHas()
        {
            // Without --event-name, the button's handler goes to Click.
            Assert.Equal("Click", Ok("add-hmi-button-event", "--screen-item-path", "HMI_U/HMI/Screens/Main/Items/Start", "--handler-script", "Tags('State').Write(1);").At("data.eventName"));
            // "release" is stored as Release, as the exported XML below shows.
            Ok("add-hmi-button-event", "--screen-item-path", "HMI_U/HMI/Screens/Main/Items/Start", "--event-name", "release", "--handler-script", "Tags('State').Write(0);");

            var xml = (string)Ok("export-hmi-xml", "--object-path", "HMI_U/HMI/Screens/Main").At("data.xmlContent");
            Assert.Contains("<Events.Click>Tags('State').Write(1);</Events.Click>", xml);
            Assert.Contains("<Events.Release>Tags('State').Write(0);</Events.Release>", xml);
            // The I/O field SpeedField has no Click event.
            Fails("TIA_EVENT_NOT_FOUND", "add-hmi-button-event", "--screen-item-path", "HMI_U/HMI/Screens/Main/Items/SpeedField", "--handler-script", "x();");
            Fails("TIA_OBJECT_NOT_FOUND", "add-hmi-button-event", "--screen-item-path", "HMI_U/HMI/Screens/Main/Items/Nope", "--handler-script", "x();");
        }

        [Fact]
        public void CreateHmiDynamizationResolvesTheItemThenRefuses()
        {
            // The item is found, and only then is the dynamization refused.
            Fails("TIA_DYNAMIZATION_NOT_FULLY_IMPLEMENTED", "create-hmi-dynamization", "--screen-item-path", "HMI_U/HMI/Screens/Main/Items/SpeedField", "--property-name", "BackColor");
            // A missing item gives not-found before the refusal is reached.
            Fails("TIA_OBJECT_NOT_FOUND", "create-hmi-dynamization", "--screen-item-path", "HMI_U/HMI/Screens/Main/Items/Nope", "--property-name", "BackColor");
        }

        [Fact]
        public void DeleteHmiScreenItemRemovesTheItem()
        {
            Ok("create-hmi-screen-item", "--screen-path", "HMI_U/HMI/Screens/Main", "--item-name", "Temp", "--item-type", "button");

            Assert.Equal("Temp", Ok("delete-hmi-screen-item", "--screen-item-path", "HMI_U/HMI/Screens/Main/Items/Temp").At("data.itemName"));
            // A second delete of the same item finds nothing.
            Fails("TIA_OBJECT_NOT_FOUND", "delete-hmi-screen-item", "--screen-item-path", "HMI_U/HMI/Screens/Main/Items/Temp");
        }

        [Fact]
        public void ExportHmiXmlWritesTheObjectWithItsChildren()
        {
            // The export folder does not exist beforehand.
            var file = _host.Folder("hmi-export/motors.xml");
            var json = Ok("export-hmi-xml", "--tag-table-path", "HMI_U/HMI/TagTables/Motors", "--output-path", file);

            var xml = File.ReadAllText(file);
            Assert.Equal("hmi_tag_table", json.At("data.kind"));
            Assert.Contains("<Hmi.Tag.TagTable>", xml);
            Assert.Contains("<Name>Speed</Name>", xml);
            Assert.Contains("<PlcTag>Motor.Speed</PlcTag>", xml);
            // A single tag cannot be exported on its own; its table can.
            Fails("TIA_HMI_OBJECT_KIND_NOT_EXPORTABLE", "export-hmi-xml", "--object-path", "HMI_U/HMI/TagTables/Motors/Speed");
            Fails("TIA_HMI_OBJECT_NOT_FOUND", "export-hmi-xml", "--object-path", "HMI_U/HMI/Screens/Nope");
        }

        [Fact]
        public void ImportHmiXmlCarriesObjectsToTheClassicHmiInTheirOrder()
        {
            // Each export is saved under the last segment of its path, so "Connections/PLC_Conn"
            // becomes PLC_Conn.xml.
            var folder = _host.Folder("hmi-import");
            foreach (var path in new[] { "Connections/PLC_Conn", "TagTables/Motors", "Screens/Main" })
            {
                Ok("export-hmi-xml", "--object-path", "HMI_U/HMI/" + path, "--output-path", Path.Combine(folder, path.Split('/')[1] + ".xml"));
            }
            // Motors refers to PLC_Conn, which HMI_C lacks until the connection is imported, so
            // the import order below matters.
            Assert.Equal("The HMI 'HMI_C' has no connection 'PLC_Conn'.", Fails("TIA_HMI_IMPORT_INVOCATION_FAILED", "import-hmi-xml", "--device-name", "HMI_C", "--xml-path", Path.Combine(folder, "Motors.xml")).At("error.message"));

            Assert.Equal("hmi_connections", Ok("import-hmi-xml", "--device-name", "HMI_C", "--xml-path", Path.Combine(folder, "PLC_Conn.xml")).At("data.targetKind"));
            Ok("import-hmi-xml", "--device-name", "HMI_C", "--xml-path", Path.Combine(folder, "Motors.xml"));
            var json = Ok("import-hmi-xml", "--device-name", "HMI_C", "--xml-path", Path.Combine(folder, "Main.xml"));
            Assert.Equal("Main", List(json, "data.importedObject").Single()["name"]);
            Assert.Equal("800", Named(Ok("list-hmi-screens", "--device-name", "HMI_C"), "data.screens", "Main")["Width"]);
            Assert.Equal("PLC_1", Named(Ok("list-hmi-connections", "--device-name", "HMI_C"), "data.connections", "PLC_Conn")["Partner"]);
            // Main was imported just above, and --overwrite false refuses to replace it.
            Assert.Equal("An object named 'Main' already exists.", Fails("TIA_HMI_IMPORT_INVOCATION_FAILED", "import-hmi-xml", "--device-name", "HMI_C", "--xml-path", Path.Combine(folder, "Main.xml"), "--overwrite", "false").At("error.message"));
            // --kind tag-table does not match the file, which holds a screen.
            Assert.Contains("holds a Hmi.Screen.Screen, not a Hmi.Tag.TagTable", (string)Fails("TIA_HMI_IMPORT_INVOCATION_FAILED", "import-hmi-xml", "--xml-path", Path.Combine(folder, "Main.xml"), "--kind", "tag-table").At("error.message"));
            Fails("TIA_HMI_XML_FILE_MISSING", "import-hmi-xml", "--xml-path", Path.Combine(folder, "none.xml"));
        }

        [Fact]
        public void CreateHmiDiscreteAlarmNeedsAnExistingClassAndABitOfAnIntegerTag()
        {
            // Bit 15 fits the 16-bit Word tag State.
            var json = Ok("create-hmi-discrete-alarm", "--alarm-name", "Fault", "--alarm-class", "Alarm", "--trigger-tag", "State", "--trigger-bit", "15", "--event-text", "Motor fault");
            Assert.Equal("HMI_U/HMI/DiscreteAlarms/Fault", json.At("data.coordinate"));
            Assert.Equal(new[] { "AlarmClassName", "EventText", "TriggerBitNumber", "TriggerTagName" }, Map(json, "data.applied_properties").Keys.OrderBy(k => k));

            // Bit 16 lies one past the last bit of State, and the alarm class "Nope" does not
            // exist. Both are skipped while the alarm is still created.
            json = Ok("create-hmi-discrete-alarm", "--alarm-name", "Fault2", "--alarm-class", "Nope", "--trigger-tag", "State", "--trigger-bit", "16");
            Assert.Equal("The HMI 'HMI_RT' has no alarm class 'Nope'.", json.At("data.skipped_properties.AlarmClassName"));
            Assert.Equal("Bit 16 lies outside the trigger tag (16 bits).", json.At("data.skipped_properties.TriggerBitNumber"));
            // A Real tag cannot trigger a discrete alarm.
            Assert.Equal("The tag 'Speed' (Real) cannot trigger a HmiDiscreteAlarm.", Ok("create-hmi-discrete-alarm", "--alarm-name", "Fault3", "--trigger-tag", "Speed").At("data.skipped_properties.TriggerTagName"));
            Fails("TIA_CLASSIC_HMI_DIRECT_MUTATION_NOT_ENABLED", "create-hmi-discrete-alarm", "--device-name", "HMI_C", "--alarm-name", "Fault");
        }

        [Fact]
        public void CreateHmiAnalogAlarmNeedsANumericTag()
        {
            // The limit "1500.5" is accepted as a number.
            var json = Ok("create-hmi-analog-alarm", "--alarm-name", "Overspeed", "--alarm-class", "Warning", "--trigger-tag", "Speed", "--limit-mode", "higher", "--limit", "1500.5");
            Assert.Equal(new[] { "AlarmClassName", "Limit", "LimitMode", "TriggerTagName" }, Map(json, "data.applied_properties").Keys.OrderBy(k => k));

            // The name Overspeed is reused. The unknown tag and the unknown limit mode are
            // skipped.
            json = Ok("create-hmi-analog-alarm", "--alarm-name", "Overspeed", "--trigger-tag", "Nope", "--limit-mode", "Sideways");
            Assert.Equal(true, json.At("data.reused_existing"));
            Assert.Equal(new[] { "LimitMode", "TriggerTagName" }, Map(json, "data.skipped_properties").Keys.OrderBy(k => k));
            Fails("BRIDGE_REQUIRED_OPTION_MISSING", "create-hmi-analog-alarm");
        }

        [Fact]
        public void CreateHmiAlarmClassChecksThePriority()
        {
            var json = Ok("create-hmi-alarm-class", "--class-name", "Critical", "--display-name", "Critical fault", "--priority", "12", "--ack-required", "true");
            Assert.Equal(new[] { "AcknowledgementMandatory", "DisplayName", "Priority" }, Map(json, "data.applied_properties").Keys.OrderBy(k => k));
            // Priority 12 lies within 0 to 16; 40 does not.
            Assert.Equal("The priority lies from 0 to 16.", Ok("create-hmi-alarm-class", "--class-name", "Info", "--priority", "40").At("data.skipped_properties.Priority"));
            // The lower-case "critical" finds the class Critical created above, so nothing is
            // skipped; this check depends on the order of steps in this test.
            Assert.Empty(Map(Ok("create-hmi-discrete-alarm", "--alarm-name", "Critical1", "--alarm-class", "critical"), "data.skipped_properties"));
        }

        [Fact]
        public void CreateHmiDataLogChecksTheRecordCount()
        {
            var json = Ok("create-hmi-data-log", "--log-name", "SpeedLog", "--storage-location", "Database", "--path", "/data/logs", "--max-records", "5000");
            Assert.Equal(new[] { "MaximumNumberOfDataRecords", "Path", "StorageLocation" }, Map(json, "data.applied_properties").Keys.OrderBy(k => k));
            // --data-log-name is accepted in place of --log-name. A record count of 0 is skipped.
            Assert.Equal("A data log holds at least one record.", Ok("create-hmi-data-log", "--data-log-name", "Short", "--max-records", "0").At("data.skipped_properties.MaximumNumberOfDataRecords"));
        }

        [Fact]
        public void CreateHmiVbScriptIsRefusedAtTheApiBoundary()
        {
            // Unified HMI script creation is refused with its own code.
            Fails("TIA_HMI_SCRIPT_CREATE_NOT_SUPPORTED_BY_OPENNESS", "create-hmi-vb-script", "--script-name", "Startup");
            // On the classic HMI, the classic refusal comes first.
            Fails("TIA_CLASSIC_HMI_DIRECT_MUTATION_NOT_ENABLED", "create-hmi-vb-script", "--device-name", "HMI_C", "--script-name", "Startup");
        }

        [Fact]
        public void ImportHmiTextListXmlIsRefused()
        {
            // The refusal comes before the file "texts.xml" is needed.
            Fails("TIA_HMI_UNIFIED_LIST_IMPORT_NOT_IMPLEMENTED", "import-hmi-text-list-xml", "--xml-path", "texts.xml");
        }

        [Fact]
        public void ImportHmiGraphicListXmlIsRefused()
        {
            // The graphic list import is refused with the same code as the text list import.
            Fails("TIA_HMI_UNIFIED_LIST_IMPORT_NOT_IMPLEMENTED", "import-hmi-graphic-list-xml", "--xml-path", "graphics.xml");
        }
    }
}
