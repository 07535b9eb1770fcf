/*
 * Serializes results to JSON and sends them either to standard output or to a file. Serialize
 * builds a fresh JavaScriptSerializer on every call and registers the camelCase converter, and
 * both Write and TryWriteFile go through it. Write encodes the text itself and appends a newline.
 * TryWriteFile turns any failure into a message instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using EvdeVik.TiaOpennessBridge.Models;
using EvdeVik.TiaOpennessBridge.Private;

namespace EvdeVik.TiaOpennessBridge {
    /// <summary>
    /// Writes results as JSON (JavaScriptSerializer, UTF-8 without BOM). The bridge's own model
    /// classes come out with camelCase names; anonymous objects and dictionaries keep theirs.
    /// </summary>
    internal static class JsonConsole {
        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        public static String Serialize(Object value) {
            // MaxJsonLength at Int32.MaxValue lifts the serializer's default size limit, so large
            // command data is not rejected. RecursionLimit caps how deeply object graphs are
            // nested.
            var serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue, RecursionLimit = 256 };
            serializer.RegisterConverters(new JavaScriptConverter[] { new CamelCaseModelConverter() });
            return serializer.Serialize(value);
        }

        public static void Write(Object value) {
            // The bytes are written straight to the raw stream, so the output is always UTF-8
            // without a BOM, whatever Console.OutputEncoding is set to.
            var bytes = Utf8NoBom.GetBytes(Serialize(value) + Environment.NewLine);
            // The stream is left open: disposing it would close the process's stdout.
            var stdout = Console.OpenStandardOutput();
            stdout.Write(bytes, 0, bytes.Length);
            stdout.Flush();
        }

        // Returns null when the file was written, otherwise the reason it was not.
        public static String TryWriteFile(String path, Object value) {
            try {
                // Relative paths are resolved against the current directory. Any exception along
                // the way comes back as its message: an invalid path, a failed directory creation,
                // a serialization error or a write error.
                var full = Path.GetFullPath(path);
                var directory = Path.GetDirectoryName(full);
                // GetDirectoryName gives null for a root path, and then there is no directory to
                // create.
                if (!String.IsNullOrEmpty(directory)) {
                    Directory.CreateDirectory(directory);
                }
                // Unlike Write, no newline is appended to the file.
                File.WriteAllText(full, Serialize(value), Utf8NoBom);
                return null;
            } catch (Exception ex) {
                return ex.Message;
            }
        }

        /// <summary>
        /// Applies only to the listed types. Because the serializer calls the converter again for
        /// nested values, a BridgeError inside a BridgeResult is also camelCased.
        /// </summary>
        private sealed class CamelCaseModelConverter : JavaScriptConverter {
            public override IEnumerable<Type> SupportedTypes => new[] {
                typeof(BridgeResult), typeof(BridgeError), typeof(BridgeRuntimeInfo), typeof(BridgeIssue),
                typeof(CapabilityDescriptor), typeof(OpsLedgerEntry),
            };

            public override IDictionary<String, Object> Serialize(Object obj, JavaScriptSerializer serializer) {
                var result = new Dictionary<String, Object>();
                foreach (var property in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)) {
                    // Only the first letter is lowered: "EvidenceEligible" becomes
                    // "evidenceEligible" and "AdapterId" becomes "adapterId". Properties whose
                    // value is null are still emitted, with a null value.
                    var name = Char.ToLowerInvariant(property.Name[0]) + property.Name.Substring(1);
                    result[name] = property.GetValue(obj, null);
                }
                return result;
            }

            public override Object Deserialize(IDictionary<String, Object> dictionary, Type type, JavaScriptSerializer serializer) {
                // The converter works one way only; reading JSON back into these types throws.
                throw new NotSupportedException();
            }
        }
    }
}
