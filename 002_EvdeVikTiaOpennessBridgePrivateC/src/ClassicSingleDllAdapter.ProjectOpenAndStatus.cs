/*
 * Project-level commands for the adapter, each returning a BridgeResult that carries the command
 * name, a schema-versioned payload and an "ok" or "failed" status. The four read commands first
 * call _runtime.AttachAndGetOpenProject and return its failure at once when the context is not Ok.
 * They then use reflection to check whether project text export, UMAC, multiuser or Teamcenter
 * support is present. Open, create and retrieve first validate their options and require
 * confirmation, then call _runtime.StartOrAttachPortal. After that they look up a
 * ProjectComposition method by name and exact parameter types and invoke it. Reflection failures
 * are unwrapped so the reported message comes from the inner exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EvdeVik.TiaOpennessBridge.Models;

namespace EvdeVik.TiaOpennessBridge.Private.Classic
{
    internal sealed partial class ClassicSingleDllAdapter : IPrivateTiaAdapter
    {
        /// <summary>
        /// Works as a probe or as an exporter. When no output path is given it only reports that
        /// the export method exists. When a path is given it invokes the method and writes the
        /// file.
        /// </summary>
        public BridgeResult ReadProjectMultilingualTexts(BridgeCommandRequest request)
        {
            // The context supplies the Portal and Project objects that the rest of this method
            // uses through reflection.
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("read-project-multilingual-texts");
            }

            try
            {
                // Takes the first public method the CanCallExportProjectTexts predicate accepts.
                // GetMethods does not guarantee any order, so if several overloads pass the
                // predicate, which one is chosen is not fixed.
                MethodInfo method = context.Project.GetType().GetMethods().FirstOrDefault(CanCallExportProjectTexts);
                if (method == null)
                {
                    // A missing method is returned as Success with an unsupported-feature payload,
                    // not as Failure, so callers see status "ok" and read availability from the
                    // payload.
                    return BridgeResult.Success("read-project-multilingual-texts", UnsupportedFeature(
                        "evdevik.tia-openness-bridge.project-multilingual-texts.v1",
                        "Project.ExportProjectTexts(FileInfo,CultureInfo,CultureInfo) was not available on this local TIA PublicAPI."), "ok");
                }

                FileInfo export = null;
                // "output-path" takes precedence over "xlsx-path". If both are absent or blank,
                // export stays null and nothing is written. exportPerformed is then false.
                string xlsxPath = request.Get("output-path") ?? request.Get("xlsx-path");
                if (!string.IsNullOrWhiteSpace(xlsxPath))
                {
                    export = new FileInfo(xlsxPath);
                    // Directory.Create builds the whole missing parent chain and does nothing when
                    // the folder already exists. A relative path with no directory part still
                    // resolves against the current directory.
                    if (export.Directory != null)
                    {
                        export.Directory.Create();
                    }

                    // Source culture falls back from "source-culture" to "source-language" to
                    // "en-US". Target falls back to the source culture's name. For example,
                    // source-language=de-DE with no target option exports de-DE to de-DE. An
                    // unknown culture name throws CultureNotFoundException, which the general
                    // catch reports as TIA_PROJECT_TEXT_EXPORT_FAILED.
                    var sourceCulture = System.Globalization.CultureInfo.GetCultureInfo(request.Get("source-culture") ?? request.Get("source-language") ?? "en-US");
                    var targetCulture = System.Globalization.CultureInfo.GetCultureInfo(request.Get("target-culture") ?? request.Get("target-language") ?? sourceCulture.Name);
                    // Arguments are passed in FileInfo, source culture, target culture order,
                    // matching the three-parameter signature the payload's sourceApi names.
                    // Exceptions thrown by the invoked method arrive wrapped in
                    // TargetInvocationException.
                    method.Invoke(context.Project, new object[] { export, sourceCulture, targetCulture });
                }

                return BridgeResult.Success("read-project-multilingual-texts", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.project-multilingual-texts.v1",
                    adapterId = AdapterId,
                    apiLayout = ApiLayout,
                    version = Version,
                    project = ProjectSummary(context.Project),
                    exportMethodAvailable = true,
                    exportMethod = method.ToString(),
                    exportPerformed = export != null,
                    outputPath = export == null ? null : export.FullName,
                    sourceApi = "Project.ExportProjectTexts(FileInfo,CultureInfo,CultureInfo)",
                    message = export == null
                        ? "Verified that Project.ExportProjectTexts is available. No export or project mutation was performed."
                        : "Exported project texts through Siemens TIA Openness Project.ExportProjectTexts. No project mutation was performed."
                }, "ok");
            }
            catch (TargetInvocationException ex)
            {
                // The inner exception, when present, supplies both the message and the runtime
                // details, because the wrapper's own message only says that an invocation target
                // threw.
                return BridgeResult.Failure("read-project-multilingual-texts", "TIA_PROJECT_TEXT_EXPORT_INVOCATION_FAILED",
                    ex.InnerException == null ? ex.Message : ex.InnerException.Message, RuntimeDetails(request, ex.InnerException ?? ex), "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("read-project-multilingual-texts", "TIA_PROJECT_TEXT_EXPORT_FAILED", ex.Message,
                    RuntimeDetails(request, ex), "failed");
            }
        }

        /// <summary>
        /// Only inspects method signatures and type names; nothing is invoked and no credentials
        /// are requested, so the open project is left untouched.
        /// </summary>
        public BridgeResult ReadUmacStatus(BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("read-umac-status");
            }

            try
            {
                // Projects is read from the portal rather than the project, because the Open and
                // Retrieve overloads live on the composition object.
                object projects = GetProperty(context.Portal, "Projects");
                // Filters by method name, then keeps only overloads whose ToString signature text
                // contains "Umac" (case-insensitive). Plain Open(FileInfo) is therefore excluded,
                // and only overloads that mention a UMAC type in their parameters remain.
                string[] open = projects.GetType().GetMethods()
                    .Where(method => method.Name == "Open" || method.Name == "OpenWithUpgrade")
                    .Select(method => method.ToString())
                    .Where(signature => signature.IndexOf("Umac", StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToArray();
                string[] retrieve = projects.GetType().GetMethods()
                    .Where(method => method.Name == "Retrieve" || method.Name == "RetrieveWithUpgrade")
                    .Select(method => method.ToString())
                    .Where(signature => signature.IndexOf("Umac", StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToArray();

                // Each lookup yields null when the type is not in the loaded runtime; the payload
                // then reports null instead of a type name.
                Type credentialsType = FindRuntimeType("Siemens.Engineering.UmacCredentials");
                Type delegateType = FindRuntimeType("Siemens.Engineering.UmacDelegate");
                // The credentials type alone does not count as availability. For example,
                // credentials type found, no delegate type and no matching overloads gives
                // umacApiAvailable=false.
                bool available = delegateType != null || open.Length > 0 || retrieve.Length > 0;
                return BridgeResult.Success("read-umac-status", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.umac-status.v1",
                    adapterId = AdapterId,
                    apiLayout = ApiLayout,
                    version = Version,
                    project = ProjectSummary(context.Project),
                    umacApiAvailable = available,
                    credentialsType = credentialsType == null ? null : credentialsType.FullName,
                    delegateType = delegateType == null ? null : delegateType.FullName,
                    projectCompositionUmacOverloads = open,
                    projectCompositionRetrieveUmacOverloads = retrieve,
                    sourceApi = "ProjectComposition Open/Retrieve overload inspection for UMAC delegate support",
                    message = "Inspected local Siemens.Engineering UMAC API surface. No credentials were requested and no project mutation was performed."
                }, "ok");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("read-umac-status", "TIA_UMAC_STATUS_READ_FAILED", ex.Message,
                    RuntimeDetails(request, ex), "failed");
            }
        }

        /// <summary>
        /// Reports multiuser support from two independent sources, the portal's LocalSessions and
        /// the type names in loaded assemblies. Either one being non-empty marks the API as
        /// available.
        /// </summary>
        public BridgeResult ReadMultiuserStatus(BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("read-multiuser-status");
            }

            try
            {
                // Each session becomes a snapshot of its runtime type, its project and three
                // properties converted to strings. Every property read is wrapped in SafeGet
                // individually, so each field is fetched on its own.
                var localSessions = SafeDynamicEnumerable(context.Portal, "LocalSessions").Select(session => new
                {
                    runtimeType = session.GetType().FullName,
                    project = ReadProjectFromSession(session),
                    isPrimary = SafeGet(() => Convert.ToString(GetProperty(session, "IsPrimary"))),
                    name = SafeGet(() => Convert.ToString(GetProperty(session, "Name"))),
                    path = SafeGet(() => Convert.ToString(GetProperty(session, "Path")))
                }).ToArray();
                // Types are sorted by name before Take(50), so the first 50 names in sort order
                // are kept. multiuserTypeCount is the length after the cap, never more than 50. A
                // null Namespace is treated as empty so the IndexOf call cannot throw.
                string[] multiuserTypes = _runtime.LoadedAssemblies
                    .SelectMany(assembly => assembly.GetTypes())
                    .Where(type => (type.Namespace ?? string.Empty).IndexOf("Multiuser", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(type => type.FullName)
                    .OrderBy(name => name)
                    .Take(50)
                    .ToArray();

                return BridgeResult.Success("read-multiuser-status", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.multiuser-status.v1",
                    adapterId = AdapterId,
                    apiLayout = ApiLayout,
                    version = Version,
                    project = ProjectSummary(context.Project),
                    multiuserApiAvailable = localSessions.Length > 0 || multiuserTypes.Length > 0,
                    localSessions,
                    multiuserTypeCount = multiuserTypes.Length,
                    multiuserTypes,
                    sourceApi = "TiaPortal.LocalSessions and Siemens.Engineering.Multiuser type discovery",
                    message = "Read local multiuser session/API availability through Siemens TIA Openness reflection. No project mutation was performed."
                }, "ok");
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Assembly.GetTypes throws ReflectionTypeLoadException when any type in an
                // assembly cannot load. That case gets its own error code, separate from other
                // read failures.
                return BridgeResult.Failure("read-multiuser-status", "TIA_MULTIUSER_TYPE_LOAD_FAILED", ex.Message,
                    RuntimeDetails(request, ex), "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("read-multiuser-status", "TIA_MULTIUSER_STATUS_READ_FAILED", ex.Message,
                    RuntimeDetails(request, ex), "failed");
            }
        }

        /// <summary>
        /// Reports Teamcenter availability from three sources. These are loaded assembly names,
        /// type names across the whole AppDomain, and service types discovered from the project.
        /// Any non-empty list sets teamcenterApiAvailable.
        /// </summary>
        public BridgeResult ReadTeamcenterStatus(BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("read-teamcenter-status");
            }

            try
            {
                // Matches on the assembly's simple name only. Version, culture and key are not
                // compared, but the full name is what gets reported.
                string[] assemblies = AppDomain.CurrentDomain.GetAssemblies()
                    .Where(assembly => (assembly.GetName().Name ?? string.Empty).IndexOf("Teamcenter", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(assembly => assembly.FullName)
                    .ToArray();
                // Scans every assembly in the AppDomain, not just _runtime.LoadedAssemblies, and
                // reads types through SafeGetTypes. Types with a null FullName are skipped before
                // the substring test. As with multiuser types, the sorted list is capped at 50
                // entries.
                string[] types = AppDomain.CurrentDomain.GetAssemblies()
                    .SelectMany(SafeGetTypes)
                    .Where(type => type.FullName != null && type.FullName.IndexOf("Teamcenter", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(type => type.FullName)
                    .OrderBy(name => name)
                    .Take(50)
                    .ToArray();
                object[] services = DiscoverServiceTypes(context.Project, "Teamcenter");

                return BridgeResult.Success("read-teamcenter-status", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.teamcenter-status.v1",
                    adapterId = AdapterId,
                    apiLayout = ApiLayout,
                    version = Version,
                    project = ProjectSummary(context.Project),
                    teamcenterApiAvailable = assemblies.Length > 0 || types.Length > 0 || services.Length > 0,
                    teamcenterAssemblies = assemblies,
                    teamcenterTypes = types,
                    teamcenterServices = services,
                    sourceApi = "Teamcenter gateway assembly/type/service discovery",
                    message = "Inspected local Teamcenter-related Openness API availability. No Teamcenter operation and no project mutation was performed."
                }, "ok");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("read-teamcenter-status", "TIA_TEAMCENTER_STATUS_READ_FAILED", ex.Message,
                    RuntimeDetails(request, ex), "failed");
            }
        }

        /// <summary>
        /// Needs only a running portal, not an open project. An unsuccessful attach result is
        /// returned unchanged, and a successful one has its Data nested as the portal field.
        /// </summary>
        public BridgeResult Attach(BridgeCommandRequest request)
        {
            BridgeResult attached = _runtime.AttachToPortal(request);
            if (!attached.Ok)
            {
                return attached;
            }

            return BridgeResult.Success("attach", new
            {
                schemaVersion = "evdevik.tia-openness-bridge.attach.v1",
                adapterId = AdapterId,
                apiLayout = ApiLayout,
                version = Version,
                portal = attached.Data,
                message = "Attached to a running TIA Portal process through local Siemens.Engineering.dll. No project was modified."
            }, "ok");
        }

        /// <summary>
        /// Checks run in this order: a path is present, the file exists, then confirmation, and
        /// only after that is a portal started or attached. A bad path is therefore reported even
        /// when confirm is missing, and no portal is touched before all checks pass.
        /// </summary>
        public BridgeResult OpenProject(BridgeCommandRequest request)
        {
            // The named "project-path" option wins. Otherwise the first positional argument is
            // used, and with no arguments the path is null.
            string projectPath = request.Get("project-path") ?? (request.Arguments.Count > 0 ? request.Arguments[0] : null);
            if (string.IsNullOrWhiteSpace(projectPath))
            {
                return MissingOption("open-project", "project-path");
            }
            if (!File.Exists(projectPath))
            {
                return BridgeResult.Failure("open-project", "TIA_PROJECT_FILE_NOT_FOUND",
                    "The requested TIA project file does not exist.", new { path = projectPath }, "failed");
            }
            if (!Confirmed(request))
            {
                return ConfirmationRequired("open-project", "Opening a TIA project changes the visible TIA Portal session state and requires confirm=true.");
            }

            // Both a failed result and an "ok" result with a null portal are returned as-is, so a
            // portal is guaranteed non-null below.
            BridgeResult portalResult = _runtime.StartOrAttachPortal(request, out object portal, out int processId, out string portalMode, true, false);
            if (!portalResult.Ok || portal == null)
            {
                return portalResult;
            }

            try
            {
                object projects = GetProperty(portal, "Projects");
                FileInfo projectFile = new FileInfo(projectPath);
                // Upgrade is selected either by the "upgrade" option or by invoking the command as
                // "open-with-upgrade". For example, command open-with-upgrade with no option picks
                // OpenWithUpgrade.
                bool upgrade = ParseBool(request.Get("upgrade")) || request.Command.Equals("open-with-upgrade", StringComparison.OrdinalIgnoreCase);
                string openMethodName = upgrade ? "OpenWithUpgrade" : "Open";
                // Requires exactly one parameter of type FileInfo. Overloads with extra
                // parameters, such as UMAC ones, are ignored, so a composition that only offers
                // those yields TIA_PROJECT_OPEN_METHOD_NOT_FOUND.
                MethodInfo openMethod = projects.GetType().GetMethods().FirstOrDefault(m =>
                    m.Name == openMethodName && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(FileInfo));
                if (openMethod == null)
                {
                    return BridgeResult.Failure("open-project", "TIA_PROJECT_OPEN_METHOD_NOT_FOUND",
                        "The expected ProjectComposition open method was not found.", new
                        {
                            method = openMethodName,
                            compositionType = projects.GetType().FullName
                        }, "failed");
                }

                // The returned object is the opened project. A null return is reported as its own
                // failure, not passed on to ProjectSummary.
                object project = openMethod.Invoke(projects, new object[] { projectFile });
                if (project == null)
                {
                    return BridgeResult.Failure("open-project", "TIA_PROJECT_OPEN_RETURNED_NULL",
                        "ProjectComposition.Open returned null.", new { path = projectPath }, "failed");
                }

                return BridgeResult.Success("open-project", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.open-project.v1",
                    adapterId = AdapterId,
                    apiLayout = ApiLayout,
                    version = Version,
                    project = ProjectSummary(project),
                    projectPath = projectFile.FullName,
                    portalProcessId = processId,
                    portalMode,
                    sourceApi = "TiaPortal.Projects.Open(FileInfo)",
                    message = "Project was opened through Siemens TIA Openness ProjectComposition.Open/OpenWithUpgrade."
                }, "ok");
            }
            catch (TargetInvocationException ex)
            {
                // The invoked method's own error is surfaced via InnerException; the outer
                // reflection wrapper is only used when there is no inner exception.
                return BridgeResult.Failure("open-project", "TIA_PROJECT_OPEN_INVOCATION_FAILED",
                    ex.InnerException == null ? ex.Message : ex.InnerException.Message, RuntimeDetails(request, ex.InnerException ?? ex), "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("open-project", "TIA_PROJECT_OPEN_FAILED", ex.Message,
                    RuntimeDetails(request, ex), "failed");
            }
        }

        /// <summary>
        /// Validation order is target directory, project name, then confirmation. The directory is
        /// created and a portal obtained only after all three pass.
        /// </summary>
        public BridgeResult CreateProject(BridgeCommandRequest request)
        {
            // "target-directory" takes precedence over "target-dir", and "project-name" over
            // "name".
            string targetDirectory = request.Get("target-directory") ?? request.Get("target-dir");
            string projectName = request.Get("project-name") ?? request.Get("name");
            if (string.IsNullOrWhiteSpace(targetDirectory))
            {
                return MissingOption("create-project", "target-directory");
            }
            if (string.IsNullOrWhiteSpace(projectName))
            {
                return MissingOption("create-project", "project-name");
            }
            if (!Confirmed(request))
            {
                return ConfirmationRequired("create-project", "Creating a TIA project requires confirm=true.");
            }

            // The target directory is created before the portal step, so it exists even if portal
            // start or Create later fails. CreateDirectory succeeds silently when the folder
            // already exists.
            try { Directory.CreateDirectory(targetDirectory); }
            catch (Exception ex) { return BridgeResult.Failure("create-project", "TIA_PROJECT_CREATE_FAILED", ex.Message, RuntimeDetails(request, ex), "failed"); }
            BridgeResult portalResult = _runtime.StartOrAttachPortal(request, out object portal, out int processId, out string portalMode, true, false);
            if (!portalResult.Ok || portal == null)
            {
                return portalResult;
            }

            try
            {
                object projects = GetProperty(portal, "Projects");
                // Matches exactly Create(DirectoryInfo, string) by parameter order and type, so
                // overloads with a different arity or order are not considered.
                MethodInfo createMethod = projects.GetType().GetMethods().FirstOrDefault(m =>
                    m.Name == "Create" && m.GetParameters().Length == 2
                    && m.GetParameters()[0].ParameterType == typeof(DirectoryInfo)
                    && m.GetParameters()[1].ParameterType == typeof(string));
                if (createMethod == null)
                {
                    return BridgeResult.Failure("create-project", "TIA_PROJECT_CREATE_METHOD_NOT_FOUND",
                        "The expected ProjectComposition.Create(DirectoryInfo,string) method was not found.", new
                        {
                            compositionType = projects.GetType().FullName
                        }, "failed");
                }

                // The project is created inside targetDirectory under projectName. Folder layout
                // and naming are left to the invoked API.
                object project = createMethod.Invoke(projects, new object[] { new DirectoryInfo(targetDirectory), projectName });
                if (project == null)
                {
                    return BridgeResult.Failure("create-project", "TIA_PROJECT_CREATE_RETURNED_NULL",
                        "ProjectComposition.Create returned null.", new { targetDirectory, projectName }, "failed");
                }

                return BridgeResult.Success("create-project", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.create-project.v1",
                    adapterId = AdapterId,
                    apiLayout = ApiLayout,
                    version = Version,
                    project = ProjectSummary(project),
                    targetDirectory = new DirectoryInfo(targetDirectory).FullName,
                    projectName,
                    portalProcessId = processId,
                    portalMode,
                    sourceApi = "TiaPortal.Projects.Create(DirectoryInfo,string)",
                    message = "Project was created through Siemens TIA Openness ProjectComposition.Create. No PLC device is added by this command."
                }, "ok");
            }
            catch (TargetInvocationException ex)
            {
                // The message comes from the inner exception when present, so the text check below
                // inspects the API's own wording.
                string message = ex.InnerException == null ? ex.Message : ex.InnerException.Message;
                // Recognises an occupied portal by a case-insensitive substring match on the
                // message. For example, "Project is Already Open" maps to
                // TIA_PROJECT_ALREADY_OPEN_IN_PORTAL with guidance appended. Any other wording
                // falls through to the generic invocation failure.
                if (message.IndexOf("already open", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return BridgeResult.Failure("create-project", "TIA_PROJECT_ALREADY_OPEN_IN_PORTAL",
                        message + " — the attached TIA Portal already has a project open (a Portal instance holds exactly one). Either close it first (close-project, optionally save-project), or request a fresh Portal instance: bridge CLI flag --start-new true (model-facing tool parameter: open_new_portal_if_needed=true).",
                        RuntimeDetails(request, ex.InnerException ?? ex), "failed");
                }

                return BridgeResult.Failure("create-project", "TIA_PROJECT_CREATE_INVOCATION_FAILED", message,
                    RuntimeDetails(request, ex.InnerException ?? ex), "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("create-project", "TIA_PROJECT_CREATE_FAILED", ex.Message,
                    RuntimeDetails(request, ex), "failed");
            }
        }

        /// <summary>
        /// Validation order is archive path, target directory, file existence, archive extension,
        /// then confirmation. All of these run before the directory is created or a portal is
        /// obtained.
        /// </summary>
        public BridgeResult RetrieveProject(BridgeCommandRequest request)
        {
            // Three named aliases are tried in order before falling back to the first positional
            // argument.
            string archivePath = request.Get("archive-path") ?? request.Get("source-path") ?? request.Get("project-archive")
                ?? (request.Arguments.Count > 0 ? request.Arguments[0] : null);
            string targetDirectory = request.Get("target-directory") ?? request.Get("target-dir") ?? request.Get("destination-directory");
            if (string.IsNullOrWhiteSpace(archivePath))
            {
                return MissingOption("retrieve-project", "archive-path");
            }
            if (string.IsNullOrWhiteSpace(targetDirectory))
            {
                return MissingOption("retrieve-project", "target-directory");
            }
            if (!File.Exists(archivePath))
            {
                return BridgeResult.Failure("retrieve-project", "TIA_PROJECT_ARCHIVE_NOT_FOUND",
                    "The requested TIA project archive file does not exist.", new { archivePath }, "failed");
            }
            // IsTiaProjectArchivePath gates the extension. The failure text tells callers the
            // extension must start with .zap.
            if (!IsTiaProjectArchivePath(archivePath))
            {
                return BridgeResult.Failure("retrieve-project", "TIA_PROJECT_ARCHIVE_EXTENSION_UNSUPPORTED",
                    "Retrieve expects a compressed TIA Portal project archive file whose extension starts with .zap.", new { archivePath }, "failed");
            }
            if (!Confirmed(request))
            {
                return ConfirmationRequired("retrieve-project", "Retrieving a TIA project opens/restores an archived project in TIA Portal and requires confirm=true.");
            }

            // As in CreateProject, the destination directory is created before the portal step and
            // stays in place if later steps fail.
            try { Directory.CreateDirectory(targetDirectory); }
            catch (Exception ex) { return BridgeResult.Failure("retrieve-project", "TIA_PROJECT_RETRIEVE_FAILED", ex.Message, RuntimeDetails(request, ex), "failed"); }
            BridgeResult portalResult = _runtime.StartOrAttachPortal(request, out object portal, out int processId, out string portalMode, true, false);
            if (!portalResult.Ok || portal == null)
            {
                return portalResult;
            }

            try
            {
                object projects = GetProperty(portal, "Projects");
                // Upgrade is chosen by the "upgrade" option or by the "retrieve-with-upgrade"
                // command name, and it picks the method name used by both lookups below.
                bool upgrade = ParseBool(request.Get("upgrade")) || request.Command.Equals("retrieve-with-upgrade", StringComparison.OrdinalIgnoreCase);
                string methodName = upgrade ? "RetrieveWithUpgrade" : "Retrieve";
                string openModeText = request.Get("project-open-mode") ?? request.Get("open-mode");
                // Two-parameter overload, (FileInfo, DirectoryInfo) exactly. It is looked up
                // always, even when an open mode is requested.
                MethodInfo retrieveMethod = projects.GetType().GetMethods().FirstOrDefault(m =>
                {
                    ParameterInfo[] parameters = m.GetParameters();
                    return m.Name == methodName && parameters.Length == 2
                        && parameters[0].ParameterType == typeof(FileInfo)
                        && parameters[1].ParameterType == typeof(DirectoryInfo);
                });

                MethodInfo openModeMethod = null;
                object openMode = null;
                // The four-parameter lookup happens only when an open mode was requested
                // ("project-open-mode" first, then "open-mode").
                if (!string.IsNullOrWhiteSpace(openModeText))
                {
                    // Requires FileInfo and DirectoryInfo first and an enum named ProjectOpenMode
                    // fourth. The third parameter's type is not checked; it receives null at
                    // invocation.
                    openModeMethod = projects.GetType().GetMethods().FirstOrDefault(m =>
                    {
                        ParameterInfo[] parameters = m.GetParameters();
                        return m.Name == methodName && parameters.Length == 4
                            && parameters[0].ParameterType == typeof(FileInfo)
                            && parameters[1].ParameterType == typeof(DirectoryInfo)
                            && parameters[3].ParameterType.IsEnum
                            && parameters[3].ParameterType.Name == "ProjectOpenMode";
                    });
                    // A requested open mode that the local API cannot accept fails outright, with
                    // no fallback to the two-parameter overload.
                    if (openModeMethod == null)
                    {
                        return BridgeResult.Failure("retrieve-project", "TIA_PROJECT_RETRIEVE_OPEN_MODE_METHOD_NOT_FOUND",
                            "The local ProjectComposition retrieve method with ProjectOpenMode was not found.", new
                            {
                                method = methodName,
                                compositionType = projects.GetType().FullName,
                                openMode = openModeText
                            }, "failed");
                    }

                    // The enum type is taken from the matched method's own parameter, so the
                    // parsed value belongs to the same loaded assembly as the method being
                    // invoked.
                    openMode = ParseProjectOpenMode(openModeMethod.GetParameters()[3].ParameterType, openModeText);
                }

                // Checked after the open-mode lookup, so the two-parameter overload must exist
                // even when the four-parameter one will be used. For example, with only the
                // four-parameter overload present, the command fails with
                // TIA_PROJECT_RETRIEVE_METHOD_NOT_FOUND.
                if (retrieveMethod == null)
                {
                    return BridgeResult.Failure("retrieve-project", "TIA_PROJECT_RETRIEVE_METHOD_NOT_FOUND",
                        "The expected ProjectComposition retrieve method was not found.", new
                        {
                            method = methodName,
                            compositionType = projects.GetType().FullName
                        }, "failed");
                }

                FileInfo archiveFile = new FileInfo(archivePath);
                DirectoryInfo targetDirectoryInfo = new DirectoryInfo(targetDirectory);
                // With an open mode, the four-parameter overload is invoked with null in the third
                // slot and the parsed enum in the fourth. Otherwise the two-parameter overload is
                // used.
                object project = openModeMethod == null
                    ? retrieveMethod.Invoke(projects, new object[] { archiveFile, targetDirectoryInfo })
                    : openModeMethod.Invoke(projects, new object[] { archiveFile, targetDirectoryInfo, null, openMode });
                if (project == null)
                {
                    return BridgeResult.Failure("retrieve-project", "TIA_PROJECT_RETRIEVE_RETURNED_NULL",
                        "ProjectComposition.Retrieve returned null.", new { archivePath, targetDirectory }, "failed");
                }

                // The reported API string reflects both choices, the overload (two or four
                // parameters) and upgrade, giving four possible values.
                string sourceApi;
                if (openModeMethod == null)
                {
                    sourceApi = upgrade
                        ? "TiaPortal.Projects.RetrieveWithUpgrade(FileInfo,DirectoryInfo)"
                        : "TiaPortal.Projects.Retrieve(FileInfo,DirectoryInfo)";
                }
                else
                {
                    sourceApi = upgrade
                        ? "TiaPortal.Projects.RetrieveWithUpgrade(FileInfo,DirectoryInfo,UmacDelegate,ProjectOpenMode)"
                        : "TiaPortal.Projects.Retrieve(FileInfo,DirectoryInfo,UmacDelegate,ProjectOpenMode)";
                }

                return BridgeResult.Success("retrieve-project", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.retrieve-project.v1",
                    adapterId = AdapterId,
                    apiLayout = ApiLayout,
                    version = Version,
                    project = ProjectSummary(project),
                    archivePath = archiveFile.FullName,
                    targetDirectory = targetDirectoryInfo.FullName,
                    upgrade,
                    projectOpenMode = openMode == null ? null : Convert.ToString(openMode),
                    portalProcessId = processId,
                    portalMode,
                    sourceApi,
                    message = "Archived TIA project was retrieved through Siemens TIA Openness ProjectComposition.Retrieve/RetrieveWithUpgrade."
                }, "ok");
            }
            catch (TargetInvocationException ex)
            {
                // Reports the inner exception's message and details when present, so the invoked
                // retrieve method's error is what the caller sees.
                return BridgeResult.Failure("retrieve-project", "TIA_PROJECT_RETRIEVE_INVOCATION_FAILED",
                    ex.InnerException == null ? ex.Message : ex.InnerException.Message, RuntimeDetails(request, ex.InnerException ?? ex), "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("retrieve-project", "TIA_PROJECT_RETRIEVE_FAILED", ex.Message,
                    RuntimeDetails(request, ex), "failed");
            }
        }

        /// <summary>
        /// Searches every device in the project for the normalized path and requires exactly one
        /// hit. No hit gives TIA_HMI_OBJECT_NOT_FOUND. Several hits give
        /// TIA_HMI_OBJECT_PATH_AMBIGUOUS, listing each match's Path and Kind so the caller can
        /// choose a precise path.
        /// </summary>
        private ResolvedObject ResolveHmiObject(object project, string path)
        {
            string normalized = NormalizeObjectPath(path);
            var matches = new List<ResolvedObject>();
            // All devices are searched, not just the first one that matches, because ambiguity
            // across devices can only be detected after the full scan.
            foreach (object device in DynamicEnumerable(project, "Devices"))
            {
                ResolvedObject found = ResolveHmiObjectInDevice(device, normalized);
                // Per-device results that are not Ok are dropped, so a device-level lookup failure
                // only counts as "not in this device".
                if (found.Ok)
                {
                    matches.Add(found);
                }
            }

            // A single match is returned as-is, carrying the Path and Kind resolved inside its
            // device.
            if (matches.Count == 1)
            {
                return matches[0];
            }
            if (matches.Count > 1)
            {
                return ResolvedObject.Fail(BridgeResult.Failure("resolve-hmi-object", "TIA_HMI_OBJECT_PATH_AMBIGUOUS",
                    "HMI object path matched multiple objects. Use a deterministic path from hmi-tree/list-hmi-*.", new
                    {
                        path = normalized,
                        matches = matches.Select(match => new { match.Path, match.Kind }).ToArray()
                    }, "failed"));
            }

            return ResolvedObject.Fail(BridgeResult.Failure("resolve-hmi-object", "TIA_HMI_OBJECT_NOT_FOUND",
                "The requested HMI object path was not found.", new { path = normalized }, "failed"));
        }
    }
}
