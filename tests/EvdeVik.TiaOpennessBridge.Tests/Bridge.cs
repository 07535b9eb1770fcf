using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace EvdeVik.TiaOpennessBridge.Tests
{
    /// <summary>Runs the built bridge exe the way a caller does (under mono off Windows) and reads its JSON.</summary>
    internal static class Bridge
    {
        public static readonly string ExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EvdeVik.TiaOpennessBridge.exe");

        public static (int ExitCode, Dictionary<string, object> Json) Run(params string[] args)
        {
            return RunWith(null, args);
        }

        public static (int ExitCode, Dictionary<string, object> Json) RunWith(IDictionary<string, string> environment, params string[] args)
        {
            var onWindows = Path.DirectorySeparatorChar == '\\';
            var quoted = string.Join(" ", args.Select(Quote));
            var info = new ProcessStartInfo(onWindows ? ExePath : "mono", onWindows ? quoted : Quote(ExePath) + " " + quoted)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            if (environment != null)
            {
                foreach (var pair in environment) info.EnvironmentVariables[pair.Key] = pair.Value;
            }
            using (var process = Process.Start(info))
            {
                var stdout = process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                var json = (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(stdout);
                return (process.ExitCode, json);
            }
        }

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
            var result = new System.Text.StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in arg)
            {
                if (c == '\\') { backslashes++; continue; }
                result.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
                backslashes = 0;
            }
            return result.Append('\\', backslashes * 2).Append('"').ToString();
        }
    }
}
