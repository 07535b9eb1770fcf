// Stand-in for the engineering host's portal API: TiaPortal, its processes and the Openness access check.
// A portal is a running Siemens.Automation.Portal.exe placeholder process; its open project lives in the
// state folder (portals/<pid>.session), so every process that attaches sees the same project.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Siemens.Engineering
{
    public enum TiaPortalMode
    {
        WithoutUserInterface,
        WithUserInterface,
    }

    public sealed partial class TiaPortal
    {
        private readonly TiaPortalProcess process;
        internal readonly PortalSession Session;

        /// <summary>Starts a new portal process of this installation and waits until it has booted.</summary>
        public TiaPortal(TiaPortalMode mode)
        {
            OpennessAccess.Demand();
            process = TiaPortalProcess.Start(mode);
            Session = PortalSession.Load(process.Id);
        }

        internal TiaPortal(TiaPortalProcess attached)
        {
            OpennessAccess.Demand();
            process = attached;
            Session = PortalSession.Load(process.Id);
        }

        /// <summary>The running portal processes of this installation's version.</summary>
        public static IList<TiaPortalProcess> GetProcesses()
        {
            return TiaPortalProcess.Running();
        }

        public TiaPortalProcess GetCurrentProcess() => process;

        public ProjectComposition Projects => new ProjectComposition(Session);
    }

    public sealed partial class TiaPortalProcess
    {
        private TiaPortalProcess(int id, TiaPortalMode mode)
        {
            Id = id;
            Mode = mode;
        }

        public int Id { get; }

        public TiaPortalMode Mode { get; }

        /// <summary>The project open in this portal, or null.</summary>
        public FileInfo ProjectPath
        {
            get
            {
                var project = PortalSession.Load(Id).Projects.FirstOrDefault();
                return project == null ? null : new FileInfo(project.FilePath);
            }
        }

        private string Record => Path.Combine(StandInStore.PortalsFolder, Id + ".portal");

        public TiaPortal Attach()
        {
            if (!File.Exists(Path.ChangeExtension(Record, ".ready")))
            {
                throw new InvalidOperationException("The portal process " + Id + " is still starting and cannot be attached yet.");
            }
            return new TiaPortal(this);
        }

        /// <summary>Ends this portal process; its open project is closed without saving.</summary>
        public void Dispose()
        {
            foreach (var extension in new[] { ".session", ".ready", ".portal" })
            {
                File.Delete(Path.ChangeExtension(Record, extension));
            }
            try
            {
                using (var os = Process.GetProcessById(Id))
                {
                    os.Kill();
                }
            }
            catch (ArgumentException)
            {
                // Already gone.
            }
        }

        internal static List<TiaPortalProcess> Running()
        {
            var found = new List<TiaPortalProcess>();
            if (!Directory.Exists(StandInStore.PortalsFolder)) return found;
            foreach (var record in Directory.GetFiles(StandInStore.PortalsFolder, "*.portal"))
            {
                var process = new TiaPortalProcess(int.Parse(Path.GetFileNameWithoutExtension(record)), TiaPortalMode.WithUserInterface);
                if (!IsAlive(process.Id))
                {
                    // The process ended without being disposed: forget it, as the host would.
                    process.Dispose();
                    continue;
                }
                var fields = File.ReadAllLines(record).Select(line => line.Split(new[] { '=' }, 2)).Where(pair => pair.Length == 2).ToDictionary(pair => pair[0], pair => pair[1]);
                if (fields["version"] == StandInStore.Version)
                {
                    found.Add(new TiaPortalProcess(process.Id, (TiaPortalMode)Enum.Parse(typeof(TiaPortalMode), fields["mode"])));
                }
            }
            return found.OrderBy(process => process.Id).ToList();
        }

        internal static TiaPortalProcess Start(TiaPortalMode mode)
        {
            var exe = Path.Combine(StandInStore.InstallRoot, "Bin", "Siemens.Automation.Portal.exe");
            var arguments = "--state \"" + StandInStore.StateFolder + "\" --version " + StandInStore.Version + " --mode " + mode + " --boot-ms 0";
            var onMono = Type.GetType("Mono.Runtime") != null;
            // Mono names a process after its runtime image, so the portal runs on a copy of the runtime named
            // Siemens.Automation.Portal: the process list shows it under the host's process name.
            var host = Path.Combine(StandInStore.StateFolder, "Siemens.Automation.Portal");
            if (onMono && !File.Exists(host))
            {
                var copy = Directory.CreateDirectory(StandInStore.StateFolder).FullName + "/Siemens.Automation.Portal." + Process.GetCurrentProcess().Id;
                File.Copy(Process.GetCurrentProcess().MainModule.FileName, copy, true);
                try { File.Move(copy, host); } catch (IOException) { File.Delete(copy); }
            }
            // The portal's standard streams are its own, so a caller reading this process's output is not held open by it.
            var info = new ProcessStartInfo(onMono ? host : exe, onMono ? "\"" + exe + "\" " + arguments : arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var os = Process.Start(info))
            {
                var ready = Path.Combine(StandInStore.PortalsFolder, os.Id + ".ready");
                var deadline = DateTime.UtcNow.AddSeconds(60);
                while (!File.Exists(ready))
                {
                    if (os.HasExited || DateTime.UtcNow > deadline) throw new InvalidOperationException("The portal process did not start: " + exe);
                    Thread.Sleep(50);
                }
                return new TiaPortalProcess(os.Id, mode);
            }
        }

        private static bool IsAlive(int id)
        {
            try
            {
                using (var os = Process.GetProcessById(id))
                {
                    return !os.HasExited;
                }
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }

    /// <summary>What a portal process holds between calls: its open project, with unsaved changes.</summary>
    [Serializable]
    internal sealed class PortalSession
    {
        internal int ProcessId;
        internal List<Project> Projects = new List<Project>();

        internal static PortalSession Load(int processId)
        {
            var file = FileOf(processId);
            var session = File.Exists(file) ? StandInStore.Read<PortalSession>(file) : new PortalSession { ProcessId = processId };
            foreach (var project in session.Projects) project.Session = session;
            return session;
        }

        internal void Persist()
        {
            StandInStore.Write(FileOf(ProcessId), this);
        }

        private static string FileOf(int processId) => Path.Combine(StandInStore.PortalsFolder, processId + ".session");
    }

    public class EngineeringSecurityException : Exception
    {
        public EngineeringSecurityException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The host lets only members of the local group "Siemens TIA Openness" use its API. Local groups are
    /// kept by the local-group store shared with stubs/net: $LOCALGROUPS_DIR (default /var/lib/localgroups),
    /// one file per group named after it, one member per line ("user" or "DOMAIN\user").
    /// </summary>
    internal static class OpennessAccess
    {
        public const string GroupName = "Siemens TIA Openness";

        public static void Demand()
        {
            var store = Environment.GetEnvironmentVariable("LOCALGROUPS_DIR");
            var group = Path.Combine(string.IsNullOrEmpty(store) ? "/var/lib/localgroups" : store, GroupName);
            var user = Environment.UserName;
            var member = File.Exists(group) && File.ReadAllLines(group).Select(line => line.Trim())
                .Any(line => line.Equals(user, StringComparison.OrdinalIgnoreCase) || line.EndsWith("\\" + user, StringComparison.OrdinalIgnoreCase));
            if (!member)
            {
                throw new EngineeringSecurityException("Access denied: the user '" + user + "' is not a member of the local group '" + GroupName + "'.");
            }
        }
    }
}
