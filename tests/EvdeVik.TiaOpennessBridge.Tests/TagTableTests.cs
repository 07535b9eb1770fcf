/*
 * Exercises the tag-table commands against one project holding a single PLC named PLC_1, which the
 * first constructor call creates and keeps in the static _state. Every later test reuses that
 * state, so all tests add to one growing project and must not depend on what the others leave
 * behind. Ok and Fails run one command through PortalAndProjectTests.Run and check its exit code
 * and error. Table builds fixtures with create-tag-table and create-tag. Listed reads results back
 * through list-tags, so each change is checked as the bridge reports it rather than only by the
 * command's own result.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace EvdeVik.TiaOpennessBridge.Tests
{
    /// <summary>Tag tables, tags and user constants on one PLC built through the bridge; each test uses its own tables and names.</summary>
    public class TagTableTests : IClassFixture<EngineeringHost>
    {
        /// <summary>
        /// Static so that every test instance shares one project. xUnit builds a new class instance
        /// for each test, so an instance field would be set up again every time.
        /// </summary>
        private static Dictionary<string, string> _state;
        private readonly EngineeringHost _host;

        public TagTableTests(EngineeringHost host)
        {
            _host = host;
            // The lock and the null check make project and PLC creation run once per process, on
            // the first constructor call; later calls return at once. Ok is usable here because
            // _state is assigned before it runs.
            lock (typeof(TagTableTests))
            {
                if (_state != null) return;
                _state = host.NewState();
                Ok("create-project", "--target-directory", host.Folder("tags"), "--project-name", "Tags", "--confirm", "true");
                Ok("add-network-device", "--type-identifier", "OrderNumber:6ES7 511-1AK02-0AB0/V2.8", "--device-name", "PLC_1", "--confirm", "true");
            }
        }

        private Dictionary<string, object> Ok(params string[] args)
        {
            var (exit, json) = PortalAndProjectTests.Run(_state, args);
            // The message joins the command name and the bridge's error text, so a failing setup
            // step shows which command broke.
            Assert.True(exit == 0, args[0] + ": " + json.At("error.message"));
            return json;
        }

        private Dictionary<string, object> Fails(string code, params string[] args)
        {
            var (exit, json) = PortalAndProjectTests.Run(_state, args);
            // Every reported error in these tests is expected to end with exit code 2, and the
            // error code must match exactly.
            Assert.Equal(2, exit);
            Assert.Equal(code, json.At("error.code"));
            return json;
        }

        /// <summary>A table under PLC_1/TagTables with the tags given as "name:type:address".</summary>
        private void Table(string name, params string[] tags)
        {
            Ok("create-tag-table", "--table-name", name, "--confirm", "true");
            // Each spec splits on ':' into name, type and address; for example "Level:Int:%IW64"
            // gives Level, Int and %IW64. A spec with fewer than three parts throws
            // IndexOutOfRangeException, and any parts after the third are ignored.
            foreach (var tag in tags.Select(t => t.Split(':')))
            {
                Ok("create-tag", "--table-name", name, "--tag-name", tag[0], "--data-type", tag[1], "--logical-address", tag[2], "--confirm", "true");
            }
        }

        /// <summary>The tags and user constants list-tags reports for a table, by name.</summary>
        private Dictionary<string, Dictionary<string, object>> Listed(string tablePath)
        {
            // list-tags reports every table of the PLC. SingleOrDefault picks the one with exactly
            // this Path and throws if two tables match.
            var table = ((object[])Ok("list-tags").At("data.tags")).Cast<Dictionary<string, object>>().SingleOrDefault(t => (string)t["Path"] == tablePath);
            // A missing table gives null, which the deletion tests assert. ToDictionary throws on
            // two entries with the same name. Tests compare Keys against ordered arrays, so they
            // rely on the dictionary keeping the order list-tags gave.
            return table == null ? null : ((object[])table["Tags"]).Cast<Dictionary<string, object>>().ToDictionary(t => (string)t["name"]);
        }

        [Fact]
        public void CreateTagTableGroupCreatesMissingGroupsOnly()
        {
            // Plant/Line makes two new groups. The second call then creates only Cell, because
            // Plant and Line already exist.
            Assert.Equal(2, ((object[])Ok("create-tag-table-group", "--group-path", "Plant/Line", "--confirm", "true").At("data.createdGroups")).Length);
            var again = Ok("create-tag-table-group", "--group-path", "Plant/Line/Cell", "--confirm", "true");
            Assert.Equal("PLC_1/TagTables/Plant/Line/Cell", ((Dictionary<string, object>)((object[])again.At("data.createdGroups")).Single())["path"]);
        }

        [Fact]
        public void CreateTagTableCreatesInTheGroupWithANameUniqueInThePlc()
        {
            Ok("create-tag-table-group", "--group-path", "Drives", "--confirm", "true");
            var json = Ok("create-tag-table", "--table-name", "Axes", "--group-path", "Drives", "--confirm", "true");

            Assert.Equal("PLC_1/TagTables/Drives/Axes", json.At("data.result.table.path"));
            Assert.NotNull(Listed("PLC_1/TagTables/Drives/Axes"));
            // axes differs from Axes only in case and names no group, yet it is expected to fail.
            // Table names therefore clash across the whole PLC, regardless of case and group.
            Fails("TIA_CREATE_TAG_TABLE_INVOCATION_FAILED", "create-tag-table", "--table-name", "axes", "--confirm", "true");
            Fails("TIA_TAG_TABLE_GROUP_NOT_FOUND", "create-tag-table", "--table-name", "Other", "--group-path", "Nope", "--confirm", "true");
        }

        [Fact]
        public void DeleteTagTableDeletesATableButNeverTheDefaultOne()
        {
            Table("Scrap", "ScrapBit:Bool:%M90.0");
            // Without --confirm the delete is refused and Scrap stays for the call after.
            Fails("TIA_DELETE_CONFIRMATION_REQUIRED", "delete-tag-table", "--table-name", "Scrap");
            Ok("delete-tag-table", "--table-path", "PLC_1/TagTables/Scrap", "--confirm", "true");

            Assert.Null(Listed("PLC_1/TagTables/Scrap"));
            // The default table is refused even with --confirm.
            Fails("TIA_DEFAULT_TAG_TABLE_PROTECTED", "delete-tag-table", "--table-name", "Default tag table", "--confirm", "true");
        }

        [Fact]
        public void CreateTagCreatesTheTagWithAddressAndComment()
        {
            Table("Inputs");
            // No --data-type is given, and the listing below shows Bool. The lower-case address
            // i0.0 comes back as %I0.0.
            var json = Ok("create-tag", "--table-name", "Inputs", "--tag-name", "Start", "--logical-address", "i0.0", "--comment", "Start button", "--confirm", "true");

            Assert.Equal(true, json.At("data.result.created.addressApplied"));
            var start = Listed("PLC_1/TagTables/Inputs")["Start"];
            Assert.Equal(new object[] { "Bool", "%I0.0", "Start button" }, new[] { start["dataTypeName"], start["logicalAddress"], start["comment"] });
            // This call has no --table-name, and its name differs from Start only in case. The
            // test expects the bridge to fail rather than add a second tag.
            Fails("TIA_CREATE_TAG_INVOCATION_FAILED", "create-tag", "--tag-name", "START", "--logical-address", "%I0.1", "--confirm", "true");
            Fails("BRIDGE_REQUIRED_OPTION_MISSING", "create-tag", "--table-name", "Inputs", "--confirm", "true");
        }

        [Fact]
        public void CreateTagsCreatesEveryItemItCanAndReportsTheRest()
        {
            Table("Batch");
            // Three items: B1 is complete, B2 has only a name, and B3 has an address the test
            // expects to be rejected.
            var json = Ok("create-tags", "--table-name", "Batch", "--confirm", "true", "--tags-json",
                "[{\"name\":\"B1\",\"dataType\":\"Int\",\"logicalAddress\":\"%MW20\",\"comment\":\"first\"},{\"name\":\"B2\"},{\"name\":\"B3\",\"logicalAddress\":\"%MW21.9\"}]");

            // partial means some items were created and some failed, while the exit code is still
            // 0, since Ok passes.
            Assert.Equal("partial", json["status"]);
            // The pattern match turns a missing or non-array failed field into null, which fails
            // the comparison instead of throwing. Single also fails if anything besides B3 is
            // reported.
            Assert.Equal("B3", json.At("data.result.failed") is object[] failed ? ((Dictionary<string, object>)failed.Single())["name"] : null);
            var tags = Listed("PLC_1/TagTables/Batch");
            Assert.Equal(new[] { "B1", "B2" }, tags.Keys);
            Assert.Equal(new object[] { "Int", "%MW20", "first" }, new[] { tags["B1"]["dataTypeName"], tags["B1"]["logicalAddress"], tags["B1"]["comment"] });
            // B2 had no dataType and gets Bool, the same default create-tag uses.
            Assert.Equal("Bool", tags["B2"]["dataTypeName"]);
            // A JSON object instead of an array is rejected as invalid input.
            Fails("TIA_TAGS_JSON_INVALID", "create-tags", "--table-name", "Batch", "--tags-json", "{\"name\":\"B4\"}", "--confirm", "true");
            // When every item fails, here because B1 already exists, the whole command fails
            // instead of reporting partial.
            Fails("TIA_CREATE_TAGS_FAILED", "create-tags", "--table-name", "Batch", "--tags-json", "[{\"name\":\"B1\"}]", "--confirm", "true");
        }

        [Fact]
        public void UpdateTagWritesItsPropertiesButNotItsName()
        {
            Table("Levels", "Level:Int:%IW64");
            // Data type, address, writability and comment change in one call, and the result
            // reports the before and after values.
            var json = Ok("update-tag", "--tag-path", "PLC_1/TagTables/Levels/Level", "--data-type", "DInt", "--address", "%ID64", "--external-writable", "false", "--comment", "Tank", "--confirm", "true");

            Assert.Equal("%IW64", json.At("data.result.before.address"));
            // externalWritable comes back as the string False, not as a boolean.
            Assert.Equal(new object[] { "DInt", "%ID64", "Tank", "False" }, new[] { "dataType", "address", "comment", "externalWritable" }.Select(f => json.At("data.result.after." + f)));
            Assert.Equal("%ID64", Listed("PLC_1/TagTables/Levels")["Level"]["logicalAddress"]);
            // A new name is refused with its own error code.
            Fails("TIA_TAG_RENAME_NOT_SUPPORTED", "update-tag", "--table-name", "Levels", "--tag-name", "Level", "--new-name", "Level2", "--confirm", "true");
            // The address and type are rejected together. The check after shows the data type is
            // still DInt, so the failed call did not apply Real.
            Fails("TIA_UPDATE_TAG_INVOCATION_FAILED", "update-tag", "--table-name", "Levels", "--tag-name", "Level", "--address", "%ID64.1", "--data-type", "Real", "--confirm", "true");
            Assert.Equal("DInt", Listed("PLC_1/TagTables/Levels")["Level"]["dataTypeName"]);
            // A path to a table instead of a tag is refused as a kind mismatch.
            Fails("TIA_OBJECT_KIND_MISMATCH", "update-tag", "--tag-path", "PLC_1/TagTables/Levels", "--confirm", "true");
        }

        [Fact]
        public void DeleteTagDeletesOnlyThatTag()
        {
            Table("Outputs", "Q1:Bool:%Q0.0", "Q2:Bool:%Q0.1");
            Ok("delete-tag", "--table-name", "Outputs", "--tag-name", "Q1", "--confirm", "true");

            Assert.Equal(new[] { "Q2" }, Listed("PLC_1/TagTables/Outputs").Keys);
            // A second delete of Q1 reports the tag as not found.
            Fails("TIA_TAG_NOT_FOUND", "delete-tag", "--table-name", "Outputs", "--tag-name", "Q1", "--confirm", "true");
            // With no table name the tag goes wherever the bridge puts it by default. The next
            // call deletes it with --name in place of --tag-name, and the test expects that to
            // succeed.
            Ok("create-tag", "--tag-name", "Q3", "--data-type", "Bool", "--logical-address", "%Q0.2", "--confirm", "true");
            Ok("delete-tag", "--name", "Q3", "--confirm", "true");
        }

        [Fact]
        public void CreateUserConstantSetsTypeAndValue()
        {
            Table("Limits", "Speed:Int:%MW30");
            var json = Ok("create-user-constant", "--table-name", "Limits", "--constant-name", "MaxSpeed", "--data-type", "DInt", "--value", "100000", "--confirm", "true");

            Assert.Equal("PLC_1/TagTables/Limits/MaxSpeed", json.At("data.result.created.path"));
            // Constants appear in list-tags next to tags, keyed by name, with their value as a
            // string.
            Assert.Equal("100000", Listed("PLC_1/TagTables/Limits")["MaxSpeed"]["value"]);
            // 300 is outside the SInt range of -128 to 127.
            Fails("TIA_CREATE_USER_CONSTANT_INVOCATION_FAILED", "create-user-constant", "--table-name", "Limits", "--constant-name", "Small", "--data-type", "SInt", "--value", "300", "--confirm", "true");
            // Speed is already a tag in this table, so a constant with that name is rejected.
            Fails("TIA_CREATE_USER_CONSTANT_INVOCATION_FAILED", "create-user-constant", "--table-name", "Limits", "--constant-name", "Speed", "--value", "1", "--confirm", "true");
            // --value is required.
            Fails("BRIDGE_REQUIRED_OPTION_MISSING", "create-user-constant", "--table-name", "Limits", "--constant-name", "NoValue", "--confirm", "true");
        }

        [Fact]
        public void UpdateUserConstantRenamesAndRetypes()
        {
            Table("Recipe");
            Ok("create-user-constant", "--table-name", "Recipe", "--constant-name", "Count", "--value", "5", "--confirm", "true");
            // Rename, retype and new value happen in one call; 60000 fits UInt, whose range is 0
            // to 65535. The reported path carries the new name.
            var json = Ok("update-user-constant", "--table-name", "Recipe", "--constant-name", "Count", "--new-name", "Batches", "--data-type", "UInt", "--value", "60000", "--confirm", "true");

            Assert.Equal("PLC_1/TagTables/Recipe/Batches", json.At("data.result.after.path"));
            // 2 is not a Bool value, and the test expects the whole update to be rejected.
            Fails("TIA_UPDATE_USER_CONSTANT_INVOCATION_FAILED", "update-user-constant", "--constant-path", "PLC_1/TagTables/Recipe/Batches", "--new-name", "Runs", "--data-type", "Bool", "--value", "2", "--confirm", "true");
        }

        [Fact]
        public void DeleteUserConstantDeletesTheConstantItNames()
        {
            Table("Consts", "Plain:Bool:%M1.0");
            Ok("create-user-constant", "--table-name", "Consts", "--constant-name", "One", "--value", "1", "--confirm", "true");
            // Plain is a tag, not a constant, so it is refused as a kind mismatch and remains in
            // the table.
            Fails("TIA_OBJECT_KIND_MISMATCH", "delete-user-constant", "--constant-path", "PLC_1/TagTables/Consts/Plain", "--confirm", "true");
            Ok("delete-user-constant", "--constant-path", "PLC_1/TagTables/Consts/One", "--confirm", "true");

            Assert.Equal(new[] { "Plain" }, Listed("PLC_1/TagTables/Consts").Keys);
            // Once deleted, the same constant is not found by table and name.
            Fails("TIA_USER_CONSTANT_NOT_FOUND", "delete-user-constant", "--table-name", "Consts", "--constant-name", "One", "--confirm", "true");
        }

        [Fact]
        public void ExportTagTableXmlWritesTheTableDocument()
        {
            Table("Export", "Motor:Bool:%Q4.0");
            Ok("create-user-constant", "--table-name", "Export", "--constant-name", "Poles", "--value", "4", "--confirm", "true");
            // Without --output-path the document is returned inline under data.result.content.
            var content = (string)Ok("export-tag-table-xml", "--table-name", "Export").At("data.result.content");

            Assert.Contains("Name=\"Motor\" DataTypeName=\"Bool\" LogicalAddress=\"%Q4.0\"", content);
            // Poles was created without --data-type and is exported as Int. Both checks also fix
            // the order of the attributes.
            Assert.Contains("Name=\"Poles\" DataTypeName=\"Int\" Value=\"4\"", content);
        }

        [Fact]
        public void ImportTagTableXmlOverridesTheSameNamedTableOfTheGroup()
        {
            var file = _host.Folder("imported.xml");
            Table("Imported", "Pump:Bool:%Q8.0", "Flow:Int:%IW8");
            // The exported file keeps Pump and Flow; Flow is then deleted from the live table.
            Ok("export-tag-table-xml", "--table-name", "Imported", "--output-path", file);
            Ok("delete-tag", "--table-name", "Imported", "--tag-name", "Flow", "--confirm", "true");
            // Import option None refuses because a table named Imported already exists.
            Fails("TIA_IMPORT_TAG_TABLE_INVOCATION_FAILED", "import-tag-table-xml", "--xml-path", file, "--import-option", "None", "--confirm", "true");

            // The default import replaces that table, so Flow is back, and Pump and Flow appear in
            // file order.
            Assert.Equal("Imported", ((Dictionary<string, object>)((object[])Ok("import-tag-table-xml", "--xml-path", file, "--confirm", "true").At("data.result.tables")).Single())["name"]);
            Assert.Equal(new[] { "Pump", "Flow" }, Listed("PLC_1/TagTables/Imported").Keys);
            Ok("create-tag-table-group", "--group-path", "Elsewhere", "--confirm", "true");
            // Importing the same file into Elsewhere is expected to leave no table at the old path
            // and to put both tags under Elsewhere/Imported.
            Ok("import-tag-table-xml", "--xml-path", file, "--group-path", "Elsewhere", "--confirm", "true");
            Assert.Equal(new object[] { null, 2 }, new object[] { Listed("PLC_1/TagTables/Imported"), Listed("PLC_1/TagTables/Elsewhere/Imported").Count });
        }

        [Fact]
        public void TagTableCsvExportAndImportCarryTheRows()
        {
            var csv = _host.Folder("fan.csv");
            Table("CsvSource", "Fan:Bool:%Q2.0");
            // The comment holds a comma, so the CSV round trip must keep it inside one field.
            Ok("update-tag", "--table-name", "CsvSource", "--tag-name", "Fan", "--comment", "Fan, left", "--confirm", "true");
            Assert.Equal(1, Ok("export-tag-table-csv", "--table-name", "CsvSource", "--output-path", csv).At("data.tagCount"));
            // Fan is deleted from the source, so the target can only get it from the CSV file.
            Ok("delete-tag", "--table-name", "CsvSource", "--tag-name", "Fan", "--confirm", "true");
            Table("CsvTarget", "Old:Bool:%M7.0");

            // Mode clear is expected to remove Old before the rows are added. Single below fails
            // if Old or any other entry survives.
            Ok("import-tag-table-csv", "--table-name", "CsvTarget", "--csv-path", csv, "--import-mode", "clear", "--confirm", "true");
            var fan = Listed("PLC_1/TagTables/CsvTarget").Single().Value;
            Assert.Equal(new object[] { "Fan", "%Q2.0", "Fan, left" }, new[] { fan["name"], fan["logicalAddress"], fan["comment"] });
        }
    }
}
