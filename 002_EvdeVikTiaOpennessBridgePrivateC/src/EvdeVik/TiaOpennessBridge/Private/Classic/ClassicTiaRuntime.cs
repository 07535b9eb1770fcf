/*
 * Reads the Openness registration under HKLM to find installed versions, loads the chosen
 * version's Siemens.Engineering assemblies with Assembly.LoadFrom, then drives the API purely
 * through reflection: it lists portal processes, attaches to one or starts one. Create must
 * succeed first, because every later call needs the loaded assemblies and Version. The attach
 * methods share _cachedAttach: the first successful attach or start fills it, and later calls
 * reuse it, except when --start-new replaces it. Open projects are always read fresh from the
 * cached portal, so each call sees the project that is open at that moment.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using EvdeVik.TiaOpennessBridge.Models;
using Microsoft.Win32;

namespace EvdeVik.TiaOpennessBridge.Private.Classic
{
    /// <summary>
    /// Resolves and loads the Siemens.Engineering API for --tia-version the way the installation
    /// registers it, picks the adapter layout and attaches to a portal. One attach per process: a
    /// batch reuses it, and each call re-reads the open project from the attached portal.
    /// </summary>
    internal sealed class ClassicTiaRuntime
    {
        /// <summary>
        /// Every installed version registers its API under Openness\{nn.0}\PublicAPI\{assembly
        /// version}: one value "Siemens.Engineering" (classic single dll), or several
        /// "Siemens.Engineering.*" values (split assemblies). Whitelist entries sit beside it.
        /// </summary>
        public const string OpennessKey = @"SOFTWARE\Siemens\Automation\Openness";

        /// <summary>
        /// One registered version. Version is the normalized form such as "V18", and RegistryKey is
        /// the raw subkey name. ApiFound is true only when every listed assembly path exists on
        /// disk.
        /// </summary>
        public sealed class InstalledVersion
        {
            public string Version { get; set; }
            public string RegistryKey { get; set; }
            public string ApiVersion { get; set; }
            public string AdapterId { get; set; }
            public string ApiLayout { get; set; }
            public string[] AssemblyPaths { get; set; }
            public bool ApiFound { get; set; }
        }

        /// <summary>
        /// Filled in AssemblyPaths order. The first entry becomes EngineeringAssembly, and type
        /// lookups search the entries in this order.
        /// </summary>
        private readonly List<Assembly> _loadedAssemblies = new List<Assembly>();
        // The process-scoped attach: one GetProcesses()+Attach() for every command of this process.
        private ProjectContext _cachedAttach;

        public string AdapterId { get; private set; }
        public string ApiLayout { get; private set; }
        public string Version { get; private set; }
        public string AssemblyPath { get; private set; }
        /// <summary>
        /// Empty until Create copies in the matched installation's paths.
        /// </summary>
        public string[] AssemblyPaths { get; private set; } = new string[0];
        public Assembly EngineeringAssembly { get; private set; }
        public IEnumerable<Assembly> LoadedAssemblies => _loadedAssemblies;

        /// <summary>The installed versions with their registered API assemblies, oldest first.</summary>
        public static List<InstalledVersion> FindInstalledVersions()
        {
            var found = new List<InstalledVersion>();
            // OpenSubKey returns null when the Openness key is missing. The null-conditional and
            // the empty-array fallback then give an empty list, and openness is never dereferenced
            // inside the loop.
            using (var openness = Registry.LocalMachine.OpenSubKey(OpennessKey))
            {
                foreach (var versionKey in openness?.GetSubKeyNames() ?? new string[0])
                {
                    using (var publicApi = openness.OpenSubKey(versionKey + @"\PublicAPI"))
                    {
                        // The newest API assembly version registered for the host version wins.
                        var apiVersion = publicApi?.GetSubKeyNames().OrderByDescending(ParseVersion).FirstOrDefault();
                        using (var api = apiVersion == null ? null : publicApi.OpenSubKey(apiVersion))
                        {
                            var names = api?.GetValueNames() ?? new string[0];
                            // If a value named exactly Siemens.Engineering exists, only that value
                            // is taken, even if dotted values sit beside it. Otherwise every
                            // "Siemens.Engineering.*" value is taken, sorted by value name, and
                            // the first of those later becomes AssemblyPath.
                            var single = names.Contains("Siemens.Engineering", StringComparer.OrdinalIgnoreCase);
                            var paths = names.Where(name => single ? name.Equals("Siemens.Engineering", StringComparison.OrdinalIgnoreCase) : name.StartsWith("Siemens.Engineering.", StringComparison.OrdinalIgnoreCase))
                                .OrderBy(name => name).Select(name => Convert.ToString(api.GetValue(name))).ToArray();
                            if (paths.Length == 0)
                            {
                                // A version with no matching values is left out entirely, so it
                                // can never be selected.
                                continue;
                            }
                            found.Add(new InstalledVersion
                            {
                                Version = NormalizeVersion(versionKey),
                                RegistryKey = versionKey,
                                ApiVersion = apiVersion,
                                AdapterId = single ? "ClassicSingleDllAdapter" : "SplitNet48Adapter",
                                ApiLayout = single ? "classic-single-dll" : "split-net48",
                                AssemblyPaths = paths,
                                ApiFound = paths.All(File.Exists),
                            });
                        }
                    }
                }
            }
            // Sorted by the parsed registry key, so keys "17.0", "18.0" and "19.0" come out in
            // that order and LastOrDefault gives 19.0. Keys that do not parse count as 0.0 and
            // sort first.
            return found.OrderBy(version => ParseVersion(version.RegistryKey)).ToList();
        }

        /// <summary>The installation for --tia-version (newest when absent), or null when it is not installed.</summary>
        public static InstalledVersion FindInstalledVersion(string requested)
        {
            // Rescans the registry on every call; Create therefore reads it twice.
            var installed = FindInstalledVersions();
            // A blank request takes the newest. Otherwise both sides are normalized before
            // comparing, so a request of "18" or "v18.0" matches Version "V18".
            return string.IsNullOrWhiteSpace(requested)
                ? installed.LastOrDefault()
                : installed.FirstOrDefault(version => string.Equals(version.Version, NormalizeVersion(requested), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>"V18", "v18", "18" and "18.0" all give "V18"; "19.1" gives "V19.1".</summary>
        public static string NormalizeVersion(string text)
        {
            // TrimStart removes every leading V or v, not just one.
            var trimmed = (text ?? string.Empty).Trim().TrimStart('V', 'v');
            var parsed = ParseVersion(trimmed);
            // Major 0 means the text did not parse (or was zero). The trimmed original is then
            // returned as it is, with no "V" added.
            if (parsed.Major == 0)
            {
                return (text ?? string.Empty).Trim();
            }
            // Only Major and a non-zero Minor are kept: "18.0.2" gives "V18", and "19.1" gives
            // "V19.1".
            return "V" + parsed.Major + (parsed.Minor > 0 ? "." + parsed.Minor : string.Empty);
        }

        private static Version ParseVersion(string text)
        {
            // A bare major such as "18" gets ".0" appended because Version.TryParse needs at least
            // two components. Text that still does not parse becomes 0.0.
            return System.Version.TryParse(text.Contains(".") ? text : text + ".0", out var version) ? version : new Version(0, 0);
        }

        /// <summary>
        /// Checks run in order: not installed, then assemblies missing on disk, then load failure.
        /// On any failure the result has Ok false and runtime stays null, so callers must test the
        /// out value before use.
        /// </summary>
        public static BridgeResult Create(BridgeCommandRequest request, out ClassicTiaRuntime runtime)
        {
            runtime = null;
            var requested = request.Get("tia-version");
            var installed = FindInstalledVersions();
            var match = FindInstalledVersion(requested);
            if (match == null)
            {
                return BridgeResult.Failure("runtime-resolve", "TIA_VERSION_NOT_INSTALLED",
                    string.IsNullOrWhiteSpace(requested)
                        ? "No installed version with a registered Siemens.Engineering API was found in the registry."
                        : "Version " + requested + " with a registered Siemens.Engineering API was not found in the registry.",
                    new { requested, installed = installed.Select(version => version.Version).ToArray(), registryKey = @"HKLM\" + OpennessKey });
            }
            if (!match.ApiFound)
            {
                return BridgeResult.Failure("runtime-resolve", "TIA_ENGINEERING_API_NOT_FOUND",
                    "The registry names Siemens.Engineering assemblies that do not exist on disk.",
                    new { version = match.Version, assemblyPaths = match.AssemblyPaths });
            }

            // The instance is assigned to runtime only after every assembly has loaded. A load
            // that throws part-way therefore never hands out a half-filled runtime.
            var created = new ClassicTiaRuntime
            {
                AdapterId = match.AdapterId,
                ApiLayout = match.ApiLayout,
                Version = match.Version,
                AssemblyPaths = match.AssemblyPaths,
                AssemblyPath = match.AssemblyPaths[0],
            };
            try
            {
                foreach (var path in match.AssemblyPaths)
                {
                    created._loadedAssemblies.Add(Assembly.LoadFrom(path));
                }
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("runtime-resolve", "TIA_ENGINEERING_API_LOAD_FAILED", ex.Message,
                    new { version = match.Version, assemblyPaths = match.AssemblyPaths, exception = ex.GetType().FullName });
            }
            // EngineeringAssembly is the assembly from the first path: the single dll, or the
            // first of the sorted split assemblies.
            created.EngineeringAssembly = created._loadedAssemblies[0];
            runtime = created;
            return BridgeResult.Success("runtime-resolve", new { version = match.Version, adapterId = match.AdapterId, apiLayout = match.ApiLayout, assemblyPaths = match.AssemblyPaths });
        }

        public Type GetEngineeringType(string fullName, bool throwOnError)
        {
            // With throwOnError false this behaves exactly like GetEngineeringTypeOrNull.
            var type = GetEngineeringTypeOrNull(fullName);
            if (type == null && throwOnError)
            {
                throw new TypeLoadException("Type " + fullName + " was not found in " + string.Join(";", AssemblyPaths) + ".");
            }
            return type;
        }

        public Type GetEngineeringTypeOrNull(string fullName)
        {
            // The first loaded assembly that defines the name wins. GetType with false returns
            // null for a missing name instead of throwing.
            return _loadedAssemblies.Select(assembly => assembly.GetType(fullName, false)).FirstOrDefault(type => type != null);
        }

        /// <summary>Attaches (once per process) and hands back the open project that project-match selects.</summary>
        public ProjectContext AttachAndGetOpenProject(BridgeCommandRequest request)
        {
            // Null means attached: either the cached attach was reused or a new one was just made.
            var failure = AttachExisting(request);
            if (failure != null)
            {
                return ProjectContext.Failed(failure);
            }
            var match = request.Get("project-match");
            var projects = OpenProjects();
            // project-match is tested against both the project name and the full path of the
            // project file; a project without a Path can match only by name.
            var project = projects.FirstOrDefault(candidate => ProjectMatches(Property(candidate, "Name") as string, (Property(candidate, "Path") as FileInfo)?.FullName, match));
            if (project == null)
            {
                // The code tells apart an empty portal from a portal whose projects all fail
                // project-match.
                return ProjectContext.Failed(BridgeResult.Failure("attach",
                    projects.Count == 0 ? "TIA_NO_OPEN_PROJECT" : "TIA_PROJECT_MATCH_NOT_FOUND",
                    projects.Count == 0
                        ? "The attached portal has no open project. Open or create one first (open-project, create-project, retrieve-project)."
                        : "The project open in the attached portal does not match project-match.",
                    new { processId = _cachedAttach.ProcessId, projectMatch = match, openProjects = projects.Select(candidate => Property(candidate, "Name")).ToArray() }));
            }
            // A new context is built for the caller; the cached attach itself keeps Project null
            // and is never tied to one project.
            return ProjectContext.Attached(_cachedAttach.Portal, _cachedAttach.ProcessId, _cachedAttach.Mode, project, Property(project, "Name") as string);
        }

        /// <summary>Attaches without requiring a project; Project is the open one, or null.</summary>
        public ProjectContext AttachRawForAdapter(BridgeCommandRequest request)
        {
            var failure = AttachExisting(request);
            if (failure != null)
            {
                return ProjectContext.Failed(failure);
            }
            // No project-match filtering here: the first open project is taken, or null when there
            // is none.
            var project = OpenProjects().FirstOrDefault();
            return ProjectContext.Attached(_cachedAttach.Portal, _cachedAttach.ProcessId, _cachedAttach.Mode, project, project == null ? null : Property(project, "Name") as string);
        }

        public BridgeResult AttachToPortal(BridgeCommandRequest request)
        {
            var failure = AttachExisting(request);
            if (failure != null)
            {
                return failure;
            }
            var projects = OpenProjects();
            // projectPath is the path of the first open project, or null when there is none or it
            // has no Path.
            return BridgeResult.Success("attach", new
            {
                processId = _cachedAttach.ProcessId,
                mode = _cachedAttach.Mode,
                projectPath = projects.Select(project => (Property(project, "Path") as FileInfo)?.FullName).FirstOrDefault(),
                openProjects = projects.Select(project => Property(project, "Name")).ToArray(),
                route = "TiaPortal.GetProcesses+Attach",
            });
        }

        /// <summary>
        /// Attaches to a running same-version portal or starts one (new TiaPortal(WithUserInterface)).
        /// honourStartNew: --start-new true skips the attach and starts a fresh portal (open, create
        /// and retrieve; a portal holds one project). adoptBootingPortal: a listed portal that is not
        /// attachable yet is waited for, and one that never becomes attachable refuses a second start.
        /// </summary>
        public BridgeResult StartOrAttachPortal(BridgeCommandRequest request, out object portal, out int processId, out string portalMode, bool honourStartNew, bool adoptBootingPortal)
        {
            // The out values are reset first, so every failure return leaves them at 0 or null.
            portal = null;
            processId = 0;
            portalMode = null;
            // Only the exact value "true", in any case, counts. A bare --start-new is stored as ""
            // and does not trigger a new start.
            var startNew = honourStartNew && string.Equals(request.Get("start-new"), "true", StringComparison.OrdinalIgnoreCase);
            // With startNew, a fresh portal is started on every call and replaces _cachedAttach.
            // Without it, a cached attach skips the whole block.
            if (_cachedAttach == null || startNew)
            {
                try
                {
                    var processes = PortalProcesses();
                    var pid = request.Get("pid");
                    // OrderBy on a bool puts false first, so processes with no project open come
                    // ahead; candidates[0] therefore prefers an idle portal.
                    var candidates = processes.Where(process => pid == null || ProcessIdOf(process).ToString() == pid.Trim())
                        .OrderBy(process => ProjectPathOf(process) != null).ToList();
                    // An explicit pid that matches no process is reported as an error and never
                    // leads to starting a new portal.
                    if (pid != null && candidates.Count == 0)
                    {
                        return PidNotFound(pid, processes);
                    }
                    // A portal is started when startNew is set, even if candidates exist, or when
                    // no same-version process is running.
                    if (startNew || candidates.Count == 0)
                    {
                        var portalType = GetEngineeringType("Siemens.Engineering.TiaPortal", true);
                        // The portal is built through its constructor with the TiaPortalMode value
                        // WithUserInterface, parsed by name from the loaded enum type.
                        var started = Activator.CreateInstance(portalType, Enum.Parse(GetEngineeringType("Siemens.Engineering.TiaPortalMode", true), "WithUserInterface"));
                        // The new portal's pid is read through GetCurrentProcess and its Id
                        // property.
                        var startedId = ProcessIdOf(portalType.GetMethod("GetCurrentProcess").Invoke(started, null));
                        _cachedAttach = ProjectContext.Attached(started, startedId, "new-with-user-interface", null, null);
                    }
                    else
                    {
                        // adoptBootingPortal is passed through, so a candidate that is still
                        // booting may be waited for rather than answered with a second start.
                        var failure = AttachTo(candidates[0], adoptBootingPortal);
                        if (failure != null)
                        {
                            return failure;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This covers the type lookups, the constructor and the reflection calls
                    // alike, all reported under stage "portal-start" with processId 0.
                    return AttachFailure("portal-start", ex, 0);
                }
            }
            // The out values come from the cache whether the portal was just attached, just
            // started or reused.
            portal = _cachedAttach.Portal;
            processId = _cachedAttach.ProcessId;
            portalMode = _cachedAttach.Mode;
            return BridgeResult.Success("portal", new { processId, mode = portalMode });
        }

        /// <summary>Attaches to the portal pid / project-match select, once per process. Null means attached.</summary>
        private BridgeResult AttachExisting(BridgeCommandRequest request)
        {
            // Once attached, later requests' pid and project-match no longer affect which portal
            // is used; project-match still filters the project in AttachAndGetOpenProject.
            if (_cachedAttach != null)
            {
                return null;
            }
            try
            {
                var processes = PortalProcesses();
                var pid = request.Get("pid");
                var match = request.Get("project-match");
                var candidates = processes.Where(process => pid == null || ProcessIdOf(process).ToString() == pid.Trim()).ToList();
                if (pid != null && candidates.Count == 0)
                {
                    return PidNotFound(pid, processes);
                }
                if (candidates.Count == 0)
                {
                    return BridgeResult.Failure("attach", "TIA_PORTAL_NOT_RUNNING",
                        "No running " + Version + " portal was found to attach to. Start one with ensure-portal, open-project or create-project.",
                        new { version = Version });
                }
                // The name is passed as null, so only each process's ProjectPath is matched. A
                // blank project-match passes every candidate, including ones with no project open.
                var matching = candidates.Where(process => ProjectMatches(null, ProjectPathOf(process), match)).ToList();
                if (matching.Count == 0)
                {
                    return BridgeResult.Failure("attach", "TIA_PROJECT_MATCH_NOT_FOUND", "No running portal has a project open that matches project-match.",
                        new { projectMatch = match, processes = candidates.Select(Describe).ToArray() });
                }
                // With several portals the one holding a project is meant; more than one stays ambiguous.
                var withProject = matching.Where(process => ProjectPathOf(process) != null).ToList();
                // Two portals with a blank match, only one holding a project: matching is 2 and
                // withProject is 1, so that one is attached. With both or neither holding a
                // project, the result is TIA_PORTAL_AMBIGUOUS.
                if (matching.Count > 1 && withProject.Count != 1)
                {
                    return BridgeResult.Failure("attach", "TIA_PORTAL_AMBIGUOUS", "Several portal processes could be meant. Pass --pid or --project-match.",
                        new { processes = matching.Select(Describe).ToArray() });
                }
                // One match is taken as it is; otherwise the single process with a project.
                return AttachTo(matching.Count == 1 ? matching[0] : withProject[0], false);
            }
            catch (Exception ex)
            {
                return AttachFailure("attach", ex, 0);
            }
        }

        private BridgeResult AttachTo(object process, bool adoptBootingPortal)
        {
            var processId = ProcessIdOf(process);
            // The deadline and the 250 ms sleep allow roughly 240 attempts before giving up.
            var deadline = DateTime.UtcNow.AddSeconds(60);
            var waited = false;
            while (true)
            {
                try
                {
                    // The parameterless Attach is called by reflection, so failures from the API
                    // arrive wrapped in TargetInvocationException.
                    var portal = process.GetType().GetMethod("Attach", Type.EmptyTypes).Invoke(process, null);
                    // waited is true only after at least one failed attempt, which marks the
                    // portal as adopted while it was booting.
                    _cachedAttach = ProjectContext.Attached(portal, processId, waited ? "attach-adopted-booting-portal" : "attach-existing", null, null);
                    return null;
                }
                catch (TargetInvocationException ex) when (adoptBootingPortal && !IsAccessDenied(ex.InnerException) && DateTime.UtcNow < deadline)
                {
                    // The first filter lets the loop retry only for a booting portal that has not
                    // refused access and only before the deadline. Once the deadline passes, that
                    // filter fails and the next catch takes the exception.
                    waited = true;
                    Thread.Sleep(250);
                }
                catch (TargetInvocationException ex) when (adoptBootingPortal && !IsAccessDenied(ex.InnerException))
                {
                    return BridgeResult.Failure("portal-start", "TIA_PORTAL_VISIBLE_BUT_UNATTACHABLE",
                        "A same-version portal is running but could not be attached; no second portal is started. Close it or wait until it has finished starting.",
                        new { processId, reason = ex.InnerException?.Message });
                }
                catch (Exception ex)
                {
                    // Everything else ends here: access denied, any failure when
                    // adoptBootingPortal is false, and exceptions that are not reflection
                    // wrappers.
                    return AttachFailure("attach", ex, processId);
                }
            }
        }

        private static BridgeResult AttachFailure(string stage, Exception ex, int processId)
        {
            // The reflection wrapper is stripped so that the reported message and exception type
            // are the API's own.
            var inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
            // Access-denied failures get WhitelistDiagnosis.AccessDeniedCode; all others get
            // TIA_ATTACH_FAILED.
            return BridgeResult.Failure(stage, IsAccessDenied(inner) ? WhitelistDiagnosis.AccessDeniedCode : "TIA_ATTACH_FAILED", inner.Message,
                new { processId, exception = inner.GetType().FullName });
        }

        private static bool IsAccessDenied(Exception ex)
        {
            // The type is compared by its simple name because it lives in the dynamically loaded
            // assembly and cannot be referenced at compile time. A message that
            // WhitelistDiagnosis.Explains accepts also counts as denied.
            return ex != null && (ex.GetType().Name == "EngineeringSecurityException" || WhitelistDiagnosis.Explains(null, ex.Message));
        }

        private BridgeResult PidNotFound(string pid, List<object> processes)
        {
            return BridgeResult.Failure("attach", "TIA_PORTAL_PID_NOT_FOUND", "No running " + Version + " portal has the requested pid.",
                new { pid, processes = processes.Select(Describe).ToArray() });
        }

        private List<object> PortalProcesses()
        {
            // GetProcesses is static, hence the null target. When the TiaPortal type is missing,
            // GetEngineeringType throws, and the callers' catch blocks turn that into a failure
            // result.
            var processes = GetEngineeringType("Siemens.Engineering.TiaPortal", true).GetMethod("GetProcesses", Type.EmptyTypes).Invoke(null, null);
            return ((IEnumerable)processes).Cast<object>().ToList();
        }

        private List<object> OpenProjects()
        {
            // Precondition: _cachedAttach must already be set; callers invoke this only after
            // AttachExisting has returned null.
            return ((IEnumerable)Property(_cachedAttach.Portal, "Projects")).Cast<object>().ToList();
        }

        private static object Describe(object process)
        {
            return new { id = ProcessIdOf(process), projectPath = ProjectPathOf(process) };
        }

        private static int ProcessIdOf(object process)
        {
            // Convert.ToInt32 turns the reflected Id value into an int.
            return Convert.ToInt32(Property(process, "Id"));
        }

        private static string ProjectPathOf(object process)
        {
            // A process with no project open, or a ProjectPath that is not a FileInfo, gives null.
            return (Property(process, "ProjectPath") as FileInfo)?.FullName;
        }

        /// <summary>A blank match takes any project; otherwise the name or path must contain it, ignoring case.</summary>
        private static bool ProjectMatches(string name, string path, string match)
        {
            if (string.IsNullOrWhiteSpace(match))
            {
                return true;
            }
            // The match is trimmed before comparing, so " line2 " matches a project named
            // "Line2_Main".
            match = match.Trim();
            return (name ?? string.Empty).IndexOf(match, StringComparison.OrdinalIgnoreCase) >= 0
                || (path ?? string.Empty).IndexOf(match, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static object Property(object target, string name)
        {
            // A property that does not exist gives null instead of throwing.
            return target.GetType().GetProperty(name)?.GetValue(target, null);
        }
    }
}
