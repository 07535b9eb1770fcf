/*
 * Serves block XML templates embedded as manifest resources under BlockXml.Template. The resource
 * names are trimmed to bare template names and sorted ordinally. With no template-name, every
 * template is read and described; otherwise one is matched, then returned inline or written to a
 * file. Describe parses each template's XML, so the list and the single result report the same
 * block fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using EvdeVik.TiaOpennessBridge.Models;

namespace EvdeVik.TiaOpennessBridge.Public {
    /// <summary>
    /// The block XML templates bundled in this exe: without --template-name the list of them; with it the named
    /// template, inline or written to --output-path. Each template passes validate-block-xml.
    /// </summary>
    internal static class TemplateBlockXmlCommand {
        private const String Stage = "template-block-xml";
        private const String Prefix = "BlockXml.Template.";

        public static BridgeResult Run(BridgeCommandRequest request) {
            var assembly = typeof(TemplateBlockXmlCommand).Assembly;
            // Removes the prefix and the four-character extension; for example,
            // BlockXml.Template.Foo.xml becomes Foo.
            var names = assembly.GetManifestResourceNames().Where(name => name.StartsWith(Prefix, StringComparison.Ordinal))
                .Select(name => name.Substring(Prefix.Length, name.Length - Prefix.Length - ".xml".Length)).OrderBy(name => name, StringComparer.Ordinal).ToArray();
            var wanted = request.Get("template-name");
            if (String.IsNullOrWhiteSpace(wanted)) {
                return BridgeResult.Success(Stage, new { templates = names.Select(name => Describe(name, Read(name))).ToArray() });
            }
            // Matching trims the request and ignores case, so the canonical resource name found
            // here is what gets read and reported.
            var match = names.FirstOrDefault(name => String.Equals(name, wanted.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match == null) {
                // The error echoes the value as given, untrimmed, along with every available name.
                return BridgeResult.Failure(Stage, "BLOCK_XML_TEMPLATE_NOT_FOUND", "No block XML template named '" + wanted + "'.", new { templateName = wanted, templates = names });
            }
            var content = Read(match);
            var outputPath = request.Get("output-path");
            if (String.IsNullOrWhiteSpace(outputPath)) {
                return BridgeResult.Success(Stage, new { template = Describe(match, content), content = content });
            }
            try {
                var full = Path.GetFullPath(outputPath);
                // Creates any missing parent folders, so a fresh output path works.
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                // UTF8Encoding(false) writes no byte-order mark.
                File.WriteAllText(full, content, new UTF8Encoding(false));
                return BridgeResult.Success(Stage, new { template = Describe(match, content), outputPath = full, bytes = new FileInfo(full).Length });
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException) {
                return BridgeResult.Failure(Stage, "BLOCK_XML_TEMPLATE_WRITE_FAILED", ex.Message, new { templateName = match, outputPath = outputPath });
            }
        }

        private static String Read(String name) {
            using (var reader = new StreamReader(typeof(TemplateBlockXmlCommand).Assembly.GetManifestResourceStream(Prefix + name + ".xml"))) {
                return reader.ReadToEnd();
            }
        }

        // Block name, type and language as the template itself states them.
        private static Object Describe(String name, String content) {
            // Uses LocalName, so the block is found whatever namespace it carries; it is the first
            // root child whose name starts with SW.Blocks.
            var block = XDocument.Parse(content).Root.Elements().First(element => element.Name.LocalName.StartsWith("SW.Blocks.", StringComparison.Ordinal));
            var attributes = block.Element("AttributeList");
            return new {
                name = name,
                blockType = block.Name.LocalName,
                blockName = (String)attributes.Element("Name"),
                programmingLanguage = (String)attributes.Element("ProgrammingLanguage"),
            };
        }
    }
}
