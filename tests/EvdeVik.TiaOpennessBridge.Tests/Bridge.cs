/*
 * Runs the bridge executable as a child process and reads its standard output as one JSON object.
 * On Windows the executable is started directly; elsewhere it is started through mono, with the
 * executable path as mono's first argument. The arguments are quoted by Windows command-line
 * rules, and any extra environment variables are set on top of the inherited ones. Ok and Fails
 * make a call through PortalAndProjectTests.Run and assert on the exit code. At then reads values
 * out of the parsed result by dotted path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace EvdeVik.TiaOpennessBridge.Tests
{
    /// <summary>Runs the built bridge exe the way a caller does (under mono off Windows) and reads its JSON.</summary>
    internal static class Bridge
    {
        /// <summary>
        /// The executable is expected in the test assembly's base directory.
        /// </summary>
        public static readonly string ExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EvdeVik.TiaOpennessBridge.exe");

        public static (int ExitCode, Dictionary<string, object> Json) Run(params string[] args)
        {
            return RunWith(null, args);
        }

        public static (int ExitCode, Dictionary<string, object> Json) RunWith(IDictionary<string, string> environment, params string[] args)
        {
            // Windows is detected by its '\' path separator.
            var onWindows = Path.DirectorySeparatorChar == '\\';
            var quoted = string.Join(" ", args.Select(Quote));
            // Off Windows, mono takes the quoted executable path first, so both branches pass the
            // same quoted argument string.
            var info = new ProcessStartInfo(onWindows ? ExePath : "mono", onWindows ? quoted : Quote(ExePath) + " " + quoted)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            if (environment != null)
            {
                // Each given variable replaces an inherited one of the same name.
                foreach (var pair in environment) info.EnvironmentVariables[pair.Key] = pair.Value;
            }
            using (var process = Process.Start(info))
            {
                var stdout = process.StandardOutput.ReadToEnd();
                // Standard error is drained and dropped; only standard output is parsed.
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                // The cast needs a top-level JSON object. Nested objects arrive as
                // Dictionary<string, object> and arrays as object[]. The raised MaxJsonLength
                // admits large payloads such as exported XML.
                var json = (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(stdout);
                return (process.ExitCode, json);
            }
        }

        /// <summary>A bridge call (V18 unless the arguments name a version) in a state that must answer exit 0.</summary>
        public static Dictionary<string, object> Ok(Dictionary<string, string> state, params string[] args)
        {
            var (exit, json) = PortalAndProjectTests.Run(state, args);
            // At returns null when no error is present, so the message then ends in an empty
            // value.
            Assert.True(exit == 0, args[0] + ": " + json.At("error.message"));
            return json;
        }

        /// <summary>A bridge call in a state that must fail with exit 2 and the error code.</summary>
        public static Dictionary<string, object> Fails(string code, Dictionary<string, string> state, params string[] args)
        {
            var (exit, json) = PortalAndProjectTests.Run(state, args);
            Assert.Equal(2, exit);
            Assert.Equal(code, json.At("error.code"));
            return json;
        }

        /// <summary>
        /// Splits the path on '.', for example "error.details.overlaps". It yields null as soon as
        /// a step is not a map or lacks the key.
        /// </summary>
        public static object At(this Dictionary<string, object> json, string path)
        {
            object current = json;
            foreach (var part in path.Split('.'))
            {
                current = current is Dictionary<string, object> map && map.TryGetValue(part, out var next) ? next : null;
            }
            return current;
        }

        // Windows command-line quoting: backslashes are doubled only where a quote follows them.
        private static string Quote(string arg)
        {
            // For example, a\"b becomes "a\\\"b": a backslash before a quote is doubled, and one
            // more escapes the quote.
            var result = new System.Text.StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in arg)
            {
                if (c == '\\') { backslashes++; continue; }
                result.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so that the closing quote stays a delimiter:
            // C:\dir\ becomes "C:\dir\\".
            return result.Append('\\', backslashes * 2).Append('"').ToString();
        }
    }
}
