/*
 * Drives watch and force tables, project-library master copies and technology objects through the
 * bridge, with each test on a fresh state. Plant creates a project in a folder tied to that state,
 * adds the named devices and a global DB, and returns the state. Every later Ok and Fails call,
 * imported from Bridge by using static, must receive that state. Document writes table XML files
 * for the import commands, and List and Named pick values out of the returned JSON. Most results
 * are read back through listing commands such as list-watch-force-tables and list-blocks rather
 * than taken from the command's own output.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static EvdeVik.TiaOpennessBridge.Tests.Bridge;

namespace EvdeVik.TiaOpennessBridge.Tests
{
    /// <summary>Watch and force tables, library master copies and technology objects in projects built through the bridge.</summary>
    public class WatchLibraryTechnologyTests : IClassFixture<EngineeringHost>
    {
        /// <summary>
        /// Type identifiers for add-network-device and plug-rack-module. Tests that expect
        /// different results per CPU put Cpu and CompactCpu side by side.
        /// </summary>
        private const string Cpu = "OrderNumber:6ES7 511-1AK02-0AB0/V2.8";
        private const string CompactCpu = "OrderNumber:SA 214-1DC00-0XB0/V1.0";
        private const string Di16 = "OrderNumber:SA 521-1BH00-0AB0/V1.0";
        private readonly EngineeringHost _host;

        public WatchLibraryTechnologyTests(EngineeringHost host)
        {
            _host = host;
        }

        /// <summary>A fresh portal with a new project holding the CPUs given as "name=typeIdentifier" and a global DB "Tank" on the first.</summary>
        private Dictionary<string, string> Plant(params string[] devices)
        {
            var state = _host.NewState();
            // The project goes into a folder named after this state, so Plants in different tests
            // never share a directory.
            Ok(state, "create-project", "--target-directory", Folder(state), "--project-name", "Plant", "--confirm", "true");
            // Each spec splits on '=' into name and type identifier; the identifiers contain ':'
            // and '/' but no '='.
            foreach (var device in devices.Select(d => d.Split('=')))
            {
                Ok(state, "add-network-device", "--type-identifier", device[1], "--device-name", device[0], "--confirm", "true");
            }
            // No device name is given, so the DB goes to the bridge's default device, which the
            // tests expect to be the first one.
            Ok(state, "create-global-db", "--db-name", "Tank", "--confirm", "true");
            return state;
        }

        /// <summary>
        /// Throws KeyNotFoundException if the state has no ENGINEERING_STANDIN_STATE entry. The
        /// file name of that entry, after wlt-, makes the folder unique per state.
        /// </summary>
        private string Folder(Dictionary<string, string> state) => _host.Folder("wlt-" + Path.GetFileName(state["ENGINEERING_STANDIN_STATE"]));

        /// <summary>A table document as export writes it: rows are the entries' attribute elements.</summary>
        private string Document(Dictionary<string, string> state, string kind, string name, params string[] rows)
        {
            // Rows are spliced in raw, so each is an XML fragment; an unescaped & or < in a row
            // makes the file malformed.
            var entries = string.Concat(rows.Select(row => $"<SW.WatchAndForceTables.{kind}Entry><AttributeList>{row}</AttributeList></SW.WatchAndForceTables.{kind}Entry>"));
            // The row count is part of the file name, so a one-row and a two-row Levels document
            // can coexist. A second call with the same kind, name and count overwrites the file.
            var path = Path.Combine(Folder(state), kind + "-" + name + "-" + rows.Length + ".xml");
            File.WriteAllText(path, $"<Document><SW.WatchAndForceTables.{kind}><AttributeList><Name>{name}</Name></AttributeList><ObjectList>{entries}</ObjectList></SW.WatchAndForceTables.{kind}></Document>");
            return path;
        }

        private static Dictionary<string, object>[] List(object json, string path)
        {
            // Throws InvalidCastException if the value at the path is not an array of objects.
            return ((object[])((Dictionary<string, object>)json).At(path)).Cast<Dictionary<string, object>>().ToArray();
        }

        /// <summary>
        /// Single fails the test if no item, or more than one item, has that value.
        /// </summary>
        private static Dictionary<string, object> Named(IEnumerable<Dictionary<string, object>> items, string key, string value) => items.Single(item => (string)item[key] == value);

        [Fact]
        public void ListWatchForceTablesShowsEachPlcsTablesAndEntries()
        {
            var state = Plant("PLC_1=" + Cpu, "PLC_2=" + Cpu);
            // Start gives the listing a tag to resolve for the "Start" entry.
            Ok(state, "create-tag", "--tag-name", "Start", "--logical-address", "I0.0", "--confirm", "true");
            // Four entries: a member of the Tank DB with a display format, the Start tag, a member
            // of Pump, which this project does not contain, and a plain address.
            Ok(state, "import-watch-table-xml", "--xml-path", Document(state, "PlcWatchTable", "Levels", "<Name>\"Tank\".Level</Name><DisplayFormat>DEC</DisplayFormat>", "<Name>\"Start\"</Name>", "<Name>\"Pump\".Speed</Name>", "<Address>%MW10</Address>"), "--confirm", "true");

            var json = Ok(state, "list-watch-force-tables", "--include-entries", "true");

            var plc1 = Named(List(json, "data.devices"), "deviceName", "PLC_1");
            var table = List(plc1, "watchTables").Single();
            // isConsistent is reported as the string False.
            Assert.Equal(new object[] { "PLC_1/WatchForceTables/Levels", "False" }, new[] { table["path"], table["isConsistent"] });
            Assert.Equal(new[] { "\"Tank\".Level", "\"Start\"", "\"Pump\".Speed", "" }, List(table, "entries").Select(e => e["name"]));
            // Only the symbol that names a tag gets an address. The DB member and the unknown Pump
            // member stay empty.
            Assert.Equal(new[] { "", "%I0.0", "", "%MW10" }, List(table, "entries").Select(e => e["address"]));
            Assert.Equal(new[] { "DEC", "", "", "" }, List(table, "entries").Select(e => e["displayFormat"]));
            // Each PLC has a Force table from the start, listed apart from its watch tables.
            Assert.Equal("PLC_1/WatchForceTables/Force table", List(plc1, "forceTables").Single()["path"]);
            // --device-name limits the listing to PLC_2, which has no watch table.
            var plc2 = Named(List(Ok(state, "list-watch-force-tables", "--device-name", "PLC_2"), "data.devices"), "deviceName", "PLC_2");
            Assert.Empty(List(plc2, "watchTables"));
        }

        [Fact]
        public void CreateWatchTableAddsAnEmptyTableOrReusesItsName()
        {
            var state = Plant("PLC_1=" + Cpu, "PLC_2=" + Cpu);

            var json = Ok(state, "create-watch-table", "--table-name", "Motors", "--device-name", "PLC_2", "--confirm", "true");

            Assert.Equal(new object[] { "PLC_2/WatchForceTables/Motors", false }, new[] { json.At("data.table.path"), json.At("data.reusedExisting") });
            // motors differs from Motors only in case, and the existing table is reused rather
            // than a second one made.
            Assert.Equal(true, Ok(state, "create-watch-table", "--table-name", "motors", "--device-name", "PLC_2", "--confirm", "true").At("data.reusedExisting"));
            // Watch and force tables share names here: 'Force table' is already taken by the
            // device's force table, so the create fails.
            Assert.Contains("force table named 'Force table' already exists", (string)Fails("TIA_CREATE_WATCH_TABLE_INVOCATION_FAILED", state, "create-watch-table", "--table-name", "Force table", "--confirm", "true").At("error.message"));
            Fails("BRIDGE_REQUIRED_OPTION_MISSING", state, "create-watch-table", "--confirm", "true");
            // PLC_1 still has no watch table: the failed create made none, and Motors went to
            // PLC_2.
            Assert.Empty(List(Named(List(Ok(state, "list-watch-force-tables"), "data.devices"), "deviceName", "PLC_1"), "watchTables"));
        }

        [Fact]
        public void DeleteWatchTableRemovesThatTableOnly()
        {
            var state = Plant("PLC_1=" + Cpu);
            Ok(state, "create-watch-table", "--table-name", "A", "--confirm", "true");
            Ok(state, "create-watch-table", "--table-name", "B", "--confirm", "true");

            Ok(state, "delete-watch-table", "--table-path", "PLC_1/WatchForceTables/A", "--confirm", "true");

            // The Plant has one device, so Single picks its entry.
            Assert.Equal(new[] { "B" }, List(List(Ok(state, "list-watch-force-tables"), "data.devices").Single(), "watchTables").Select(t => t["name"]));
            Fails("TIA_WATCH_FORCE_TABLE_NOT_FOUND", state, "delete-watch-table", "--table-name", "A", "--confirm", "true");
            // delete-watch-table does not find the force table by name, so it cannot remove it.
            Fails("TIA_WATCH_FORCE_TABLE_NOT_FOUND", state, "delete-watch-table", "--table-name", "Force table", "--confirm", "true");
        }

        [Fact]
        public void ExportWatchTableXmlWritesADocumentThatImportsElsewhere()
        {
            var state = Plant("PLC_1=" + Cpu, "PLC_2=" + Cpu);
            // One entry carries an address, display format, modify intention and modify value.
            Ok(state, "import-watch-table-xml", "--xml-path", Document(state, "PlcWatchTable", "Levels", "<Address>%MW10</Address><DisplayFormat>HEX</DisplayFormat><ModifyIntention>true</ModifyIntention><ModifyValue>16#00FF</ModifyValue>"), "--confirm", "true");

            // Without --output-path the XML comes back under data.content.
            var inline = (string)Ok(state, "export-watch-table-xml", "--table-name", "Levels").At("data.content");
            // The out subfolder is not created here, but the test expects the export to write the
            // file anyway and report its path.
            var file = Path.Combine(Folder(state), "out", "levels.xml");
            Assert.Equal(file, Ok(state, "export-watch-table-xml", "--table-path", "PLC_1/WatchForceTables/Levels", "--output-path", file).At("data.outputPath"));

            Assert.Contains("<ModifyValue>16#00FF</ModifyValue>", inline);
            // The inline and file exports must be identical strings.
            Assert.Equal(inline, File.ReadAllText(file));
            Ok(state, "import-watch-table-xml", "--xml-path", file, "--device-name", "PLC_2", "--confirm", "true");
            var entry = List(Named(List(Ok(state, "list-watch-force-tables", "--device-name", "PLC_2", "--include-entries", "true"), "data.devices"), "deviceName", "PLC_2"), "watchTables").Single();
            // The table imported into PLC_2 keeps every field, and modifyIntention reads True
            // although the document said true.
            Assert.Equal(new object[] { "%MW10", "HEX", "True", "16#00FF" }, new[] { "address", "displayFormat", "modifyIntention", "modifyValue" }.Select(key => List(entry, "entries").Single()[key]));
            // export-watch-table-xml does not see the force table.
            Fails("TIA_WATCH_FORCE_TABLE_NOT_FOUND", state, "export-watch-table-xml", "--table-name", "Force table");
        }

        [Fact]
        public void ImportWatchTableXmlReplacesOnlyWithOverride()
        {
            var state = Plant("PLC_1=" + Cpu);
            Ok(state, "import-watch-table-xml", "--xml-path", Document(state, "PlcWatchTable", "Levels", "<Address>%MW10</Address>"), "--confirm", "true");
            // Same name as the table just imported but with two different rows; the row count in
            // the file name keeps the first file intact.
            var twoRows = Document(state, "PlcWatchTable", "Levels", "<Address>%MW12</Address>", "<Address>%MW14</Address>");

            // Option None refuses to replace an existing table, and the message points to
            // Override.
            Assert.Contains("import with Override", (string)Fails("TIA_IMPORT_WATCH_TABLE_INVOCATION_FAILED", state, "import-watch-table-xml", "--xml-path", twoRows, "--import-option", "None", "--confirm", "true").At("error.message"));
            // Without --import-option the import replaces the table.
            var json = Ok(state, "import-watch-table-xml", "--xml-path", twoRows, "--confirm", "true");

            Assert.Equal("Levels", List(json, "data.tables").Single()["name"]);
            var table = List(List(Ok(state, "list-watch-force-tables", "--include-entries", "true"), "data.devices").Single(), "watchTables").Single();
            // Only the two new rows remain and the %MW10 row is gone, so the import replaced the
            // table rather than merging into it.
            Assert.Equal(new[] { "%MW12", "%MW14" }, List(table, "entries").Select(e => e["address"]));
            // A force-table document is refused by the watch-table import.
            Fails("TIA_IMPORT_WATCH_TABLE_INVOCATION_FAILED", state, "import-watch-table-xml", "--xml-path", Document(state, "PlcForceTable", "Force table"), "--confirm", "true");
            // A path with no file behind it gets its own code instead of an invocation failure.
            Fails("TIA_WATCH_TABLE_XML_FILE_MISSING", state, "import-watch-table-xml", "--xml-path", Path.Combine(Folder(state), "none.xml"), "--confirm", "true");
        }

        [Fact]
        public void ExportForceTableXmlWritesThePlcsForceTable()
        {
            var state = Plant("PLC_1=" + Cpu);

            // The force export returns the document under data.xml and the path under
            // data.logicalPath, not under data.content.
            var json = Ok(state, "export-force-table-xml", "--table-name", "Force table");

            Assert.Equal("PLC_1/WatchForceTables/Force table", json.At("data.logicalPath"));
            // The root element carries ID="0".
            Assert.Contains("<SW.WatchAndForceTables.PlcForceTable ID=\"0\">", (string)json.At("data.xml"));
            Fails("TIA_WATCH_FORCE_TABLE_NOT_FOUND", state, "export-force-table-xml", "--table-name", "Other");
        }

        [Fact]
        public void ImportForceTableXmlForcesOnlyInputsAndOutputsOfTheOneForceTable()
        {
            var state = Plant("PLC_1=" + Cpu);
            // Two forces: %Q0.1 with an intention and a value, and %IW4:P with only a value.
            var forces = Document(state, "PlcForceTable", "Force table", "<Address>%Q0.1</Address><ForceIntention>true</ForceIntention><ForceValue>TRUE</ForceValue>", "<Address>%IW4:P</Address><ForceValue>100</ForceValue>");

            // --confirm alone is not enough, because forcing needs its own confirmation flag.
            Fails("TIA_FORCE_TABLE_CONFIRMATION_REQUIRED", state, "import-force-table-xml", "--xml-path", forces, "--confirm", "true");
            Ok(state, "import-force-table-xml", "--xml-path", forces, "--confirm", "true", "--force-table-confirm", "true");

            var xml = (string)Ok(state, "export-force-table-xml", "--table-name", "Force table").At("data.xml");
            // The :P suffix is kept in the exported address.
            Assert.Contains("<Address>%IW4:P</Address>", xml);
            // The intention written as true is exported as True.
            Assert.Contains("<ForceIntention>True</ForceIntention>", xml);
            var memory = Document(state, "PlcForceTable", "Force table", "<Address>%M0.0</Address>");
            // A memory address cannot be forced.
            Assert.Contains("Only inputs and outputs can be forced", (string)Fails("TIA_IMPORT_FORCE_TABLE_INVOCATION_FAILED", state, "import-force-table-xml", "--xml-path", memory, "--confirm", "true", "--force-table-confirm", "true").At("error.message"));
            // A table named Second is refused; the message says a PLC has one force table.
            Assert.Contains("one force table", (string)Fails("TIA_IMPORT_FORCE_TABLE_INVOCATION_FAILED", state, "import-force-table-xml", "--xml-path", Document(state, "PlcForceTable", "Second"), "--confirm", "true", "--force-table-confirm", "true").At("error.message"));
        }

        [Fact]
        public void ListLibraryMasterCopiesWalksTheProjectLibraryFolders()
        {
            var state = Plant("PLC_1=" + Cpu);
            // With no folder path, the Tank copy goes to the library root.
            Ok(state, "create-project-master-copy", "--object-path", "PLC_1/Blocks/Tank", "--confirm", "true");
            // --create-folders makes Stations and Line as needed.
            Ok(state, "create-project-master-copy", "--object-path", "PLC_1", "--library-folder-path", "Stations/Line", "--create-folders", "true", "--confirm", "true");

            var json = Ok(state, "list-library-master-copies");

            Assert.Equal("Project library", json.At("data.library.name"));
            var copies = List(json, "data.masterCopies");
            // Paths start with ProjectLibrary, and the root copy is listed before the one in
            // Stations/Line.
            Assert.Equal(new[] { "ProjectLibrary/Tank", "ProjectLibrary/Stations/Line/PLC_1" }, copies.Select(c => c["path"]));
            // The device copy describes its content as name/classification pairs: the device and
            // its device items, the interface and both ports, then the OB, the Tank DB and the
            // default tag table.
            Assert.Equal(new[] { "PLC_1/Device", "PLC_1/DeviceItem", "PROFINET interface_1/DeviceItem", "Port_1/DeviceItem", "Port_2/DeviceItem", "Main/OB", "Tank/GlobalDB", "Default tag table/PlcTagTable" },
                List(copies[1], "content_descriptions").Select(d => d["name"] + "/" + d["classification"]));
            // A global library path with no file behind it is reported as not found.
            Fails("TIA_LIBRARY_NOT_FOUND", state, "list-library-master-copies", "--global-library-path", Path.Combine(Folder(state), "none.al18"));
        }

        [Fact]
        public void CreateProjectMasterCopyKeepsACopyOfTheObjectAsItWas()
        {
            var state = Plant("PLC_1=" + Cpu);

            // The copy of PLC_1 is taken before the technology object Axis is added below.
            var json = Ok(state, "create-project-master-copy", "--object-path", "PLC_1", "--library-folder-path", "Stations", "--create-folders", "true", "--master-copy-name", "Station", "--confirm", "true");
            Ok(state, "create-technology-object", "--object-name", "Axis", "--to-type", "TO_SpeedAxis", "--to-version", "7.0", "--confirm", "true");

            Assert.Equal("ProjectLibrary/Stations/Station", json.At("data.masterCopy.path"));
            Assert.Equal("PLC_1", json.At("data.source.name"));
            // The short path Stations/Station, without ProjectLibrary, is accepted, and the new
            // device is the PLC_2 that the next line queries.
            Ok(state, "create-from-master-copy", "--master-copy-path", "Stations/Station", "--target-kind", "device", "--confirm", "true");
            // PLC_2 has no technology objects, so the copy holds PLC_1 as it was when copied,
            // without Axis.
            Assert.Empty((object[])List(Ok(state, "list-technology-object-types", "--device-name", "PLC_2"), "data.deviceTechnologyObjects").Single()["technologyObjects"]);
            // --master-copy-name sets the copy's name, which otherwise follows the object's name,
            // as ProjectLibrary/Tank in the listing test shows.
            Assert.Equal("ProjectLibrary/Tank_1", Ok(state, "create-project-master-copy", "--object-path", "PLC_1/Blocks/Tank", "--master-copy-name", "Tank_1", "--confirm", "true").At("data.masterCopy.path"));
            // PLC_1/PLC_1 is an item inside the device, and the message asks for the device
            // itself.
            Assert.Contains("make the master copy of the device", (string)Fails("TIA_CREATE_PROJECT_MASTER_COPY_INVOCATION_FAILED", state, "create-project-master-copy", "--object-path", "PLC_1/PLC_1", "--confirm", "true").At("error.message"));
            // Without --create-folders a missing folder is an error.
            Fails("TIA_MASTER_COPY_FOLDER_NOT_FOUND", state, "create-project-master-copy", "--object-path", "PLC_1", "--library-folder-path", "Missing", "--confirm", "true");
            Fails("TIA_OBJECT_NOT_FOUND", state, "create-project-master-copy", "--object-path", "PLC_9", "--confirm", "true");
        }

        [Fact]
        public void CreateFromMasterCopyPutsAFreshCopyWithAFreeNameIntoTheTarget()
        {
            var state = Plant("PLC_1=" + Cpu, "PLC_C=" + CompactCpu);
            // DI_1 goes into position 2 of PLC_1.
            Ok(state, "plug-rack-module", "--target-path", "PLC_1", "--type-identifier", Di16, "--module-name", "DI_1", "--position-number", "2", "--confirm", "true");
            // PN_1 is created here, and PLC_1 is connected to it.
            Ok(state, "connect-device-to-subnet", "--device-name", "PLC_1", "--create-subnet-name", "PN_1", "--confirm", "true");
            Ok(state, "create-tag", "--tag-name", "Start", "--logical-address", "I0.0", "--confirm", "true");
            // Five master copies with default names: a device, a block, a module, a subnet and a
            // tag.
            foreach (var path in new[] { "PLC_1", "PLC_1/Blocks/Tank", "PLC_1/DI_1", "Subnets/PN_1", "PLC_1/TagTables/Default tag table/Start" })
            {
                Ok(state, "create-project-master-copy", "--object-path", path, "--confirm", "true");
            }

            // A full ProjectLibrary path; the later calls use bare names.
            var json = Ok(state, "create-from-master-copy", "--master-copy-path", "ProjectLibrary/PLC_1", "--target-kind", "device", "--confirm", "true");
            // With no device name the block goes to PLC_1, where Tank already exists, so it
            // becomes Tank_1 with number 2 according to the block check below.
            Ok(state, "create-from-master-copy", "--master-copy-path", "Tank", "--target-kind", "block", "--confirm", "true");
            // PLC_C has no Tank, so the copy keeps the name Tank and gets number 1.
            Ok(state, "create-from-master-copy", "--master-copy-path", "Tank", "--target-kind", "block", "--device-name", "PLC_C", "--confirm", "true");
            // PLC_2/PLC_1 is the item of the copied device that receives DI_1.
            Ok(state, "create-from-master-copy", "--master-copy-path", "DI_1", "--target-kind", "device_item", "--target-device-item-path", "PLC_2/PLC_1", "--confirm", "true");
            // PN_1 exists, so the copy is named PN_2.
            Assert.Equal("PN_2", Ok(state, "create-from-master-copy", "--master-copy-path", "PN_1", "--target-kind", "subnet", "--confirm", "true").At("data.createdObject.name"));
            // Start exists in the default table, so the copied tag becomes Start_1.
            Assert.Equal("Start_1", Ok(state, "create-from-master-copy", "--master-copy-path", "Start", "--target-kind", "tag", "--confirm", "true").At("data.createdObject.name"));

            // The copied device takes the free name PLC_2.
            Assert.Equal(new object[] { "PLC_2", "Siemens.Engineering.HW.Device" }, new[] { json.At("data.createdObject.name"), json.At("data.createdObject.type") });
            var blocks = List(Ok(state, "list-blocks"), "data.blocks");
            // PLC_2 got its own Tank with the device copy, numbered 1 like the original.
            Assert.Equal(new[] { "1", "2", "1", "1" }, new[] { "PLC_1/Blocks/Tank", "PLC_1/Blocks/Tank_1", "PLC_2/Blocks/Tank", "PLC_C/Blocks/Tank" }.Select(path => Named(blocks, "Path", path)["Number"]));
            var conflict = List(Ok(state, "detect-ip-conflicts"), "data.conflicts").Single();
            // The test expects exactly one conflict, between the PROFINET interfaces of PLC_1 and
            // of the copied PLC_2.
            Assert.Equal(new[] { "PLC_1/DeviceItems/PLC_1/PROFINET interface_1", "PLC_2/DeviceItems/PLC_1/PROFINET interface_1" }, (object[])conflict["devices"]);
            var subnets = List(Ok(state, "read-hardware-config"), "data.subnets");
            // The copied subnet has no nodes and PN_1 still has exactly one, so the device copy is
            // not attached to PN_1.
            Assert.Empty((object[])Named(subnets, "name", "PN_2")["nodes"]);
            Assert.Single((object[])Named(subnets, "name", "PN_1")["nodes"]);
            // The bridge reports that DI_1 does not fit PLC_C's rack.
            Assert.Contains("does not fit the rack", (string)Fails("TIA_CREATE_FROM_MASTER_COPY_INVOCATION_FAILED", state, "create-from-master-copy", "--master-copy-path", "DI_1", "--target-kind", "device_item", "--target-device-item-path", "PLC_C/PLC_C", "--confirm", "true").At("error.message"));
            // A master copy holding a device cannot be created with the tag-table target kind.
            Assert.Contains("holds a Device", (string)Fails("TIA_CREATE_FROM_MASTER_COPY_INVOCATION_FAILED", state, "create-from-master-copy", "--master-copy-path", "PLC_1", "--target-kind", "tag-table", "--confirm", "true").At("error.message"));
            Fails("TIA_MASTER_COPY_NOT_FOUND", state, "create-from-master-copy", "--master-copy-path", "Nope", "--target-kind", "block", "--confirm", "true");
        }

        [Fact]
        public void ListTechnologyObjectTypesShowsEachPlcsObjectsWithLibraryVersion()
        {
            var state = Plant("PLC_1=" + Cpu, "PLC_C=" + CompactCpu);
            // With no --to-version, the bridge picks the version itself, reported as 2.3 below.
            Ok(state, "create-technology-object", "--object-name", "Loop", "--to-type", "PID_Compact", "--device-name", "PLC_C", "--confirm", "true");

            var json = Ok(state, "list-technology-object-types");

            var devices = List(json, "data.deviceTechnologyObjects");
            var loop = List(Named(devices, "deviceName", "PLC_C"), "technologyObjects").Single();
            // Version and number come back as strings.
            Assert.Equal(new object[] { "Loop", "PID_Compact", "2.3", "1" }, new[] { loop["name"], loop["ofSystemLibElement"], loop["ofSystemLibVersion"], loop["number"] });
            Assert.Empty((object[])Named(devices, "deviceName", "PLC_1")["technologyObjects"]);
        }

        [Fact]
        public void CreateTechnologyObjectFindsTheHostsLibraryVersionForTheCpu()
        {
            var state = Plant("PLC_1=" + Cpu, "PLC_C=" + CompactCpu);

            // Neither a version nor a device is given, so the version is probed for PLC_1.
            // Assignments split on ';' and '=', and Nope is not a parameter of this type.
            var json = Ok(state, "create-technology-object", "--object-name", "Axis", "--to-type", "TO_PositioningAxis", "--parameters", "PositionLimits_SW.MaxPosition=2500.5;Nope=1", "--confirm", "true");

            // The test expects version 7.0, number 2 and auto-probed resolution, since no version
            // was given.
            Assert.Equal(new object[] { "7.0", "2", "auto-probed" }, new[] { json.At("data.technologyObject.ofSystemLibVersion"), json.At("data.technologyObject.number"), json.At("data.createVersionResolution") });
            // The JSON reader is expected to yield a decimal for 2500.5, so the values are
            // compared as decimals.
            Assert.Equal(2500.5m, ((Dictionary<string, object>)json.At("data.parametersApplied"))["PositionLimits_SW.MaxPosition"]);
            Assert.Contains("Nope", ((Dictionary<string, object>)json.At("data.parametersSkipped")).Keys);
            // A version given with --to-version is reported as explicit.
            Assert.Equal("explicit", Ok(state, "create-technology-object", "--object-name", "Axis_2", "--to-type", "TO_SpeedAxis", "--to-version", "7.0", "--confirm", "true").At("data.createVersionResolution"));
            // TO_SpeedAxis cannot be created on PLC_C, although it was created on PLC_1 just
            // before.
            Fails("TIA_TO_TYPE_NOT_CREATABLE_ON_CPU", state, "create-technology-object", "--object-name", "Axis_3", "--to-type", "TO_SpeedAxis", "--device-name", "PLC_C", "--confirm", "true");
            // An unknown type is refused with the same code even when a version is given.
            Fails("TIA_TO_TYPE_NOT_CREATABLE_ON_CPU", state, "create-technology-object", "--object-name", "X", "--to-type", "TO_Nothing", "--to-version", "1.0", "--confirm", "true");
            // Tank is the name of the global DB, and the rejection message starts by naming that
            // clash.
            Assert.StartsWith("The name 'Tank' is already used", (string)Fails("TIA_TO_CREATE_REJECTED", state, "create-technology-object", "--object-name", "Tank", "--to-type", "PID_Temp", "--to-version", "1.1", "--confirm", "true").At("error.message"));
            // axis differs from Axis only in case, and an existing technology object gets its own
            // code rather than a rejection.
            Fails("TIA_TO_ALREADY_EXISTS", state, "create-technology-object", "--object-name", "axis", "--to-type", "PID_Temp", "--confirm", "true");
            // --to-type is required.
            Fails("BRIDGE_REQUIRED_OPTION_MISSING", state, "create-technology-object", "--object-name", "Y", "--confirm", "true");
        }

        [Fact]
        public void ReadTechnologyObjectParametersGivesTypedValues()
        {
            var state = Plant("PLC_1=" + Cpu);
            Ok(state, "create-technology-object", "--object-name", "Axis", "--to-type", "TO_SpeedAxis", "--to-version", "7.0", "--confirm", "true");

            // Both the object name and the name filter ignore case: axis finds Axis, and
            // driveparameter matches DriveParameter.
            var json = Ok(state, "read-technology-object-parameters", "--object-name", "axis", "--name-contains", "driveparameter");

            // Each parameter reports its name, its value and the CLR type name of the value, and
            // these two are expected in this order.
            Assert.Equal(new[] { "Actor.DriveParameter.ReferenceSpeed=3000 System.Double", "Actor.DriveParameter.MaxSpeed=3300 System.Double" }, List(json, "data.parameters").Select(p => p["name"] + "=" + p["value"] + " " + p["valueType"]));
            // Without --name-contains every parameter is listed; two of them are picked here to
            // check their types.
            Assert.Equal(new[] { "System.Int32", "System.Boolean" }, new[] { "Actor.Type", "Simulation.Mode" }.Select(name => Named(List(Ok(state, "read-technology-object-parameters", "--object-name", "Axis"), "data.parameters"), "name", name)["valueType"]));
            Fails("TIA_TO_NOT_FOUND", state, "read-technology-object-parameters", "--object-name", "Spindle");
        }

        [Fact]
        public void SetTechnologyObjectParametersWritesValuesOfTheParametersType()
        {
            var state = Plant("PLC_C=" + CompactCpu);
            Ok(state, "create-technology-object", "--object-name", "Loop", "--to-type", "PID_Compact", "--to-version", "2.3", "--confirm", "true");

            // Three assignments; the last gives text where the read below shows a number.
            var json = Ok(state, "set-technology-object-parameters", "--object-name", "Loop", "--parameters", "Retain.CtrlParams.Gain=2.5;Mode=4;Config.InputUpperLimit=high", "--confirm", "true");

            // Keys are sorted longest first, so the check does not depend on dictionary order.
            Assert.Equal(new[] { "Retain.CtrlParams.Gain", "Mode" }, ((Dictionary<string, object>)json.At("data.parametersApplied")).Keys.OrderByDescending(k => k.Length));
            // The value high cannot be written, so that assignment is skipped while the others
            // still apply.
            Assert.Equal(new[] { "Config.InputUpperLimit" }, ((Dictionary<string, object>)json.At("data.parametersSkipped")).Keys);
            var values = List(Ok(state, "read-technology-object-parameters", "--object-name", "Loop"), "data.parameters");
            // Config.InputUpperLimit reads 120, not high, after the skipped assignment.
            Assert.Equal(new[] { "2.5", "4", "120" }, new[] { "Retain.CtrlParams.Gain", "Mode", "Config.InputUpperLimit" }.Select(name => Named(values, "name", name)["value"]));
            // Without --parameters the command fails with a missing-assignments code.
            Fails("TIA_TO_PARAMETER_ASSIGNMENTS_MISSING", state, "set-technology-object-parameters", "--object-name", "Loop", "--confirm", "true");
        }
    }
}
