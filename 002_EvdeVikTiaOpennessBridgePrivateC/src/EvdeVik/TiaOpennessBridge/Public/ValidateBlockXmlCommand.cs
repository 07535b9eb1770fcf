/*
 * Builds a schema set from two embedded XSDs: a shared block document schema and one per schema
 * version. It then reads the block XML through a validating reader. Validation events and a parse
 * failure all go into one error list, and that list alone decides between the valid and invalid
 * results. A missing schema resource returns before any input is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using EvdeVik.TiaOpennessBridge.Models;

namespace EvdeVik.TiaOpennessBridge.Public {
    /// <summary>
    /// Validates block XML (--xml-path or inline --xml) against the block document schema bundled in this exe for
    /// --schema-version (default V18). A version without its bundled schema fails closed: nothing is reported
    /// valid without validation, and an element no schema declares counts as an error.
    /// </summary>
    internal static class ValidateBlockXmlCommand {
        private const String Stage = "validate-block-xml";
        private const String SchemaPrefix = "BlockXml.Schema.";

        public static BridgeResult Run(BridgeCommandRequest request) {
            // Normalised to upper case, so v18 and V18 choose the same resource.
            var version = (request.Get("schema-version") ?? "V18").Trim().ToUpperInvariant();
            var path = request.Get("xml-path");
            var xml = request.Get("xml");
            // When both inputs are given, the file path wins; the inline XML is then ignored.
            if (String.IsNullOrWhiteSpace(path) && String.IsNullOrWhiteSpace(xml)) {
                return BridgeResult.Failure(Stage, "BLOCK_XML_INPUT_REQUIRED", "Give the block XML with --xml-path <file> or inline with --xml <content>.");
            }
            if (!String.IsNullOrWhiteSpace(path) && !File.Exists(path)) {
                return BridgeResult.Failure(Stage, "BLOCK_XML_FILE_MISSING", "The block XML file does not exist: " + path, new { xmlPath = path });
            }
            var schemas = new XmlSchemaSet();
            // Both schemas must be present; if either is missing, the failure lists the versions
            // that are available.
            foreach (var name in new[] { "BlockXml.BlockDocument.xsd", SchemaPrefix + version + ".xsd" }) {
                using (var stream = typeof(ValidateBlockXmlCommand).Assembly.GetManifestResourceStream(name)) {
                    if (stream == null) {
                        return BridgeResult.Failure(Stage, "BLOCK_XML_SCHEMA_UNAVAILABLE", "No bundled block XML schema for schema-version '" + version + "'; nothing was validated.",
                            new { schemaVersion = version, missingSchema = name, supportedVersions = SupportedVersions() });
                    }
                    // A null namespace makes the set take the target namespace from the schema
                    // itself.
                    schemas.Add(null, XmlReader.Create(stream));
                }
            }
            var errors = new List<Object>();
            var settings = new XmlReaderSettings { ValidationType = ValidationType.Schema, Schemas = schemas };
            // Warnings go into the same list with severity "warning", so any warning makes the
            // result invalid.
            settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
            settings.ValidationEventHandler += (sender, e) => errors.Add(Error(e.Exception.LineNumber, e.Exception.LinePosition, e.Severity.ToString().ToLowerInvariant(), e.Message));
            try {
                using (var reader = String.IsNullOrWhiteSpace(path) ? XmlReader.Create(new StringReader(xml), settings) : XmlReader.Create(path, settings)) {
                    // Reading to the end is what drives validation; the handler fires during Read.
                    while (reader.Read()) {
                    }
                }
            } catch (XmlException ex) {
                // Malformed XML stops reading, but events already collected stay in the list
                // alongside this error.
                errors.Add(Error(ex.LineNumber, ex.LinePosition, "error", ex.Message));
            }
            var data = new { valid = errors.Count == 0, schemaVersion = version, xmlPath = path, errorCount = errors.Count, errors = errors };
            return errors.Count == 0
                ? BridgeResult.Success(Stage, data, "valid")
                : BridgeResult.Failure(Stage, "BLOCK_XML_INVALID", "The block XML does not match the " + version + " block document schema.", data, "invalid");
        }

        private static Object Error(Int32 line, Int32 position, String severity, String message) {
            return new { line = line, position = position, severity = severity, message = message };
        }

        private static String[] SupportedVersions() {
            return typeof(ValidateBlockXmlCommand).Assembly.GetManifestResourceNames()
                .Where(name => name.StartsWith(SchemaPrefix, StringComparison.Ordinal))
                .Select(name => name.Substring(SchemaPrefix.Length, name.Length - SchemaPrefix.Length - ".xsd".Length))
                .OrderBy(name => name, StringComparer.Ordinal).ToArray();
        }
    }
}
