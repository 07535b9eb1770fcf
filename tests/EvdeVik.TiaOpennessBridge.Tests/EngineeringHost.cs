using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace EvdeVik.TiaOpennessBridge.Tests
{
    /// <summary>
    /// The engineering-host stand-in installed the way stubs/setup-engineering-host.sh installs it (V17 and
    /// V18, with the safety option package in Bin), but into a temporary folder of its own: install layout,
    /// Mono registry, local groups. Each test takes a fresh state folder from it, so its portals and projects
    /// are its own.
    /// </summary>
    public sealed class EngineeringHost : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "engineering-host-" + Guid.NewGuid().ToString("N"));
        private int _states;

        public EngineeringHost()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            var configuration = Path.GetFileName(Path.GetDirectoryName(baseDir));
            var repo = new DirectoryInfo(baseDir);
            while (!File.Exists(Path.Combine(repo.FullName, "EvdeVik.sln"))) repo = repo.Parent;
            var built = Path.Combine(repo.FullName, "stubs", "Siemens.Engineering", "bin", configuration, "net48");
            var registry = "";
            foreach (var n in new[] { 17, 18 })
            {
                var install = Path.Combine(Root, "Portal V" + n);
                Directory.CreateDirectory(Path.Combine(install, "PublicAPI", "V" + n));
                Directory.CreateDirectory(Path.Combine(install, "Bin"));
                File.Copy(Path.Combine(built, "Siemens.Engineering.dll"), Path.Combine(install, "PublicAPI", "V" + n, "Siemens.Engineering.dll"));
                File.Copy(Path.Combine(built, "Siemens.Automation.Portal.exe"), Path.Combine(install, "Bin", "Siemens.Automation.Portal.exe"));
                File.Copy(Path.Combine(repo.FullName, "stubs", "Siemens.Simatic.Safety.Openness", "bin", configuration, "net48", "Siemens.Simatic.Safety.Openness.dll"), Path.Combine(install, "Bin", "Siemens.Simatic.Safety.Openness.dll"));
                registry += $"Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\\Siemens\\Automation\\Openness\\{n}.0\\PublicAPI\\{n}.0.0.0\").SetValue(\"Siemens.Engineering\", @\"{install}/PublicAPI/V{n}/Siemens.Engineering.dll\");";
            }
            File.WriteAllText(Path.Combine(Root, "registry.cs"), registry);
            var info = new ProcessStartInfo("csharp", "\"" + Path.Combine(Root, "registry.cs") + "\"") { UseShellExecute = false };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry");
            using (var csharp = Process.Start(info)) csharp.WaitForExit();
            Directory.CreateDirectory(Path.Combine(Root, "groups"));
            File.WriteAllText(Path.Combine(Root, "groups", "Siemens TIA Openness"), "OTHER\\someone\n" + Environment.UserName + "\n");
        }

        /// <summary>The environment of a bridge call against this installation with a fresh state folder.</summary>
        public Dictionary<string, string> NewState()
        {
            return new Dictionary<string, string>
            {
                ["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry"),
                ["LOCALGROUPS_DIR"] = Path.Combine(Root, "groups"),
                ["ENGINEERING_STANDIN_STATE"] = Path.Combine(Root, "state" + Interlocked.Increment(ref _states)),
            };
        }

        public string Folder(string name)
        {
            return Path.Combine(Root, name);
        }

        /// <summary>Runs a C# script file against the installed V18 API in a bridge call's state, as an Openness client script would; it prints "done" at its end.</summary>
        public void RunScript(Dictionary<string, string> state, string script)
        {
            var info = new ProcessStartInfo("csharp", "-r:\"" + Folder("Portal V18/PublicAPI/V18/Siemens.Engineering.dll") + "\" \"" + script + "\"")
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
                Xunit.Assert.True(output.Contains("done"), output);
            }
        }

        public void Dispose()
        {
            // A portal placeholder ends once its record is gone.
            foreach (var record in Directory.GetFiles(Root, "*.portal", SearchOption.AllDirectories))
            {
                try { Process.GetProcessById(int.Parse(Path.GetFileNameWithoutExtension(record))).Kill(); } catch (ArgumentException) { }
            }
            Directory.Delete(Root, true);
        }
    }
}
