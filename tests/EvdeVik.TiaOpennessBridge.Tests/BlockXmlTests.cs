/*
 * Exercises the bridge's block-XML template and validation commands through Bridge.Run, without
 * any engineering project. Templates are listed, written to a file, or returned inline in
 * data.content. Validation runs against a file path or inline XML, and the tests check the status,
 * error code and error details. Each instance has its own temp folder, created when a command or
 * test first writes into it and deleted by Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace EvdeVik.TiaOpennessBridge.Tests
{
    public class BlockXmlTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance, and xUnit constructs an instance per test, so tests never share
        /// a folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "blockxml-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Several tests never write anything, so the folder may not exist.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        [Fact]
        public void TemplateListsEveryBundledTemplateAndWritesTheNamedOne()
        {
            var (_, list) = Bridge.Run("template-block-xml");
            var languages = ((object[])list.At("data.templates")).Cast<Dictionary<string, object>>().Select(t => t["programmingLanguage"]);
            // Exactly two bundled templates, listed in the order GRAPH, LAD.
            Assert.Equal(new object[] { "GRAPH", "LAD" }, languages.ToArray());

            var path = Path.Combine(folder, "sub", "lad.xml");
            // The name is given in lowercase and still matches LAD_Block. The "sub" folder is not
            // created by the test, so the command has to create it.
            var (exit, json) = Bridge.Run("template-block-xml", "--template-name", "lad_block", "--output-path", path);

            Assert.Equal(0, exit);
            Assert.Equal("LAD_Block", json.At("data.template.blockName"));
            Assert.Contains("<FlgNet>", File.ReadAllText(path));
            Assert.Equal("BLOCK_XML_TEMPLATE_NOT_FOUND", Bridge.Run("template-block-xml", "--template-name", "STL_Block").Json.At("error.code"));
        }

        [Fact]
        public void ExportedTemplateValidatesAgainstTheDefaultSchema()
        {
            var path = Path.Combine(folder, "LAD_Block.xml");
            // No --schema-version is passed to the validation below, so the V18 reported is the
            // default.
            Bridge.Run("template-block-xml", "--template-name", "LAD_Block", "--output-path", path);

            var (exit, json) = Bridge.Run("validate-block-xml", "--xml-path", path);

            Assert.Equal(0, exit);
            Assert.Equal(true, json.At("data.valid"));
            Assert.Equal("V18", json.At("data.schemaVersion"));
        }

        [Fact]
        public void BrokenElementIsInvalidWithItsLine()
        {
            var xml = (string)Bridge.Run("template-block-xml", "--template-name", "LAD_Block").Json.At("data.content");
            var path = Path.Combine(folder, "broken.xml");
            Directory.CreateDirectory(folder);
            // Renaming one Part element to Prat keeps the document well-formed but breaks the
            // schema.
            File.WriteAllText(path, xml.Replace("<Part Name=\"Coil\"", "<Prat Name=\"Coil\""));
            // FindIndex is zero-based, so 1 is added to compare with the validator's one-based
            // line number.
            var line = File.ReadAllLines(path).ToList().FindIndex(l => l.Contains("<Prat")) + 1;

            var (exit, json) = Bridge.Run("validate-block-xml", "--xml-path", path);

            // An invalid document still exits with 0; the result is reported in the JSON, not
            // through the exit code.
            Assert.Equal(0, exit);
            Assert.Equal("BLOCK_XML_INVALID", json.At("error.code"));
            var error = (Dictionary<string, object>)((object[])json.At("error.details.errors")).Single();
            Assert.Equal(line, error["line"]);
            Assert.Contains("Prat", (string)error["message"]);
        }

        // Nothing counts as valid unless a schema checked it: a namespaced root that no schema declares (only a
        // warning from the validator) and a document that is not well-formed are invalid.
        [Theory]
        [InlineData("<Document xmlns=\"urn:other\"/>", "warning")]
        [InlineData("<Document><SW.Blocks.FB ID=\"0\">", "error")]
        public void InlineXmlNoSchemaAcceptsIsInvalid(string xml, string severity)
        {
            var (_, json) = Bridge.Run("validate-block-xml", "--xml", xml);

            Assert.Equal("invalid", json.At("status"));
            Assert.Equal(false, json.At("error.details.valid"));
            Assert.Equal(severity, ((Dictionary<string, object>)((object[])json.At("error.details.errors"))[0])["severity"]);
        }

        [Theory]
        [InlineData("BLOCK_XML_SCHEMA_UNAVAILABLE", "--xml", "<Document/>", "--schema-version", "V19")]
        [InlineData("BLOCK_XML_FILE_MISSING", "--xml-path", "no-such-block.xml")]
        [InlineData("BLOCK_XML_INPUT_REQUIRED")]
        public void ValidationRefusesWithoutSchemaOrInput(string code, params string[] options)
        {
            var (exit, json) = Bridge.Run(new[] { "validate-block-xml" }.Concat(options).ToArray());

            Assert.Equal(0, exit);
            Assert.Equal(code, json.At("error.code"));
            // Validation never ran in these cases, so valid is absent rather than false.
            Assert.Null(json.At("error.details.valid"));
        }
    }
}
