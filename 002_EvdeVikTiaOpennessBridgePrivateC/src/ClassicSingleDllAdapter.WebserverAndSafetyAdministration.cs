/*
 * Implements six bridge commands that read or change a PLC's webserver and safety administration
 * in the open TIA project through reflection. Each command first attaches to the open project via
 * _runtime and returns that context's failure if it is not Ok. It then resolves the target PLC
 * with ResolveSinglePlc and finds a feature object, either a device-item service for webserver
 * commands or the SafetyAdministration for safety commands. Openness members are looked up at run
 * time by name and parameter count. The four mutating commands require confirm=true before
 * touching the project and save it only when save-project is set, and exceptions inside their try
 * blocks come back as BridgeResult failures.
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
        /// Read-only, so unlike the other webserver commands it needs no confirmation. It reports
        /// which device item hosts user management and which hosts user-defined pages, with the
        /// host's web-related attributes and the existing webserver users.
        /// </summary>
        public BridgeResult ReadWebserverSettings(BridgeCommandRequest request)
        {
            // Attaching happens before the try block, so a failed attach is reported through the
            // context's own failure, tagged with this command name.
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("read-webserver-settings");
            }

            try
            {
                // ResolveSinglePlc signals failure by returning null and handing back a ready-made
                // BridgeResult through the out parameter, which is returned unchanged.
                var target = ResolveSinglePlc(context.Project, request, "read-webserver-settings", out var failure);
                if (target == null)
                {
                    return failure;
                }

                object managementObject;
                // The full WebserverUserManagement service is tried first;
                // FindDeviceItemWithService returns the hosting device item and writes the service
                // object, if any, to the out parameter.
                var hostItem = FindDeviceItemWithService(target.Device, WebserverUserManagementType, out managementObject);
                // The simple variant is searched only when the full service was not found, so a
                // CPU exposing both reports the full one. The second call overwrites
                // managementObject, which is why hasWebserverUserManagement is true for either
                // variant.
                var simpleHostItem = managementObject != null
                    ? null
                    : FindDeviceItemWithService(target.Device, SimpleWebserverUserManagementType, out managementObject);
                // Keeps the host from the full-service search when it found one, otherwise falls
                // back to the simple-service host, which may also be null.
                hostItem = hostItem ?? simpleHostItem;
                object userDefinedPagesObject;
                // User-defined pages are looked up independently, so their host device item can
                // differ from the user-management host.
                var pagesHostItem = FindDeviceItemWithService(target.Device, WebserverUserDefinedPagesType, out userDefinedPagesObject);

                // Attribute readback from the device item that exposes the webserver, limited to
                // attribute names containing "web".
                var webAttributes = hostItem == null
                    ? null
                    : ReadObjectAttributeInfosWithValues(hostItem)
                        .Where(entry => (Convert.ToString(GetAnonymousProperty(entry, "name")) ?? string.Empty).IndexOf("web", StringComparison.OrdinalIgnoreCase) >= 0)
                        .ToArray();

                // webserverAttributes is null when no host item was found. In that case the
                // attribute readback and the users list are skipped rather than failing the whole
                // read.
                return BridgeResult.Success(
                    "read-webserver-settings",
                    new
                    {
                        schemaVersion = "evdevik.tia-openness-bridge.read-webserver-settings.v1",
                        bridgeMode = AdapterId,
                        openedProject = context.ProjectName,
                        plcDevice = target.DeviceName,
                        webserverHostDeviceItem = hostItem == null ? null : GetStringProperty(hostItem, "Name"),
                        webserverAttributes = webAttributes,
                        hasWebserverUserManagement = managementObject != null,
                        webserverUsers = managementObject == null
                            ? new object[0]
                            : (SafeEnumerable(SafeGetObject(() => GetProperty(managementObject, "WebserverUsers")))
                                .Select(user => new
                                {
                                    name = GetStringProperty(user, "Name"),
                                    attributes = ReadObjectAttributeInfosWithValues(user)
                                })
                                .ToArray()),
                        hasUserDefinedWebPages = userDefinedPagesObject != null,
                        webPagesDeviceItem = pagesHostItem == null ? null : GetStringProperty(pagesHostItem, "Name"),
                        opennessApi = "DeviceItem.GetService<WebserverUserManagement|SimpleWebserverUserManagement|WebserverUserDefinedPages>()",
                        note = "Read the real webserver feature objects from the open TIA project. webserverAttributes lists the CPU device item's real web-related attribute names for configure-webserver."
                    },
                    "ok");
            }
            catch (Exception ex)
            {
                // Any failure after attaching, including one raised while the users or attributes
                // are enumerated inside the result, is reported as TIA_WEBSERVER_READ_FAILED with
                // runtime details.
                return BridgeResult.Failure("read-webserver-settings", "TIA_WEBSERVER_READ_FAILED", ex.Message, RuntimeDetails(request, ex), "failed");
            }
        }

        /// <summary>
        /// Writes name=value attribute assignments onto the device item that hosts the webserver
        /// user-management feature, then reads each requested attribute back. The names to use are
        /// the ones read-webserver-settings lists.
        /// </summary>
        public BridgeResult ConfigureWebserver(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("configure-webserver");
            }

            try
            {
                // Confirmation is checked inside the try block and before the PLC is resolved, so
                // an unconfirmed request touches nothing in the project.
                if (!Confirmed(request))
                {
                    return ConfirmationRequired("configure-webserver", "Configuring the CPU webserver requires confirm=true.");
                }

                var target = ResolveSinglePlc(context.Project, request, "configure-webserver", out var failure);
                if (target == null)
                {
                    return failure;
                }

                object managementObject;
                // The ?? runs the simple-variant search only when the full-variant search found no
                // host item; whichever item is found becomes the write target for every
                // assignment.
                var hostItem = FindDeviceItemWithService(target.Device, WebserverUserManagementType, out managementObject)
                    ?? FindDeviceItemWithService(target.Device, SimpleWebserverUserManagementType, out managementObject);
                if (hostItem == null)
                {
                    return BridgeResult.Failure(
                        "configure-webserver",
                        "TIA_WEBSERVER_NOT_EXPOSED",
                        "No device item of this CPU exposes a webserver user-management feature — this CPU model/firmware may not have a webserver.",
                        new { plcDevice = target.DeviceName },
                        "failed");
                }

                // attributes: name=value pairs — names are the attribute names read back by
                // read-webserver-settings (webserverAttributes). Every write is followed by a
                // readback.
                var assignments = ParseAttributeAssignments(request);
                // An empty assignment set fails before any write, so a call without --attributes
                // never reaches the save step.
                if (assignments.Count == 0)
                {
                    return BridgeResult.Failure(
                        "configure-webserver",
                        "TIA_ATTRIBUTE_ASSIGNMENTS_MISSING",
                        "Provide attributes as name=value pairs via --attributes. Discover the real names first with read-webserver-settings (webserverAttributes).",
                        new { webserverHostDeviceItem = GetStringProperty(hostItem, "Name") },
                        "failed");
                }

                // Both dictionaries compare keys case-insensitively, so assignments differing only
                // in letter case share one entry. ApplyObjectAttribute fills them, and the result
                // reports applied as `before` and skipped as `converted` with a value type string.
                var applied = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                var skipped = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Assignments are applied in enumeration order on the same host item, and an
                // exception from any write leaves earlier writes in place in the open project.
                foreach (var assignment in assignments)
                {
                    ApplyObjectAttribute(hostItem, assignment.Key, assignment.Value, applied, skipped);
                }

                // The project is saved only after every assignment has been attempted; without
                // save-project the changes stay unsaved in the open TIA session.
                if (ParseBool(request.Get("save-project")))
                {
                    InvokeNoArg(context.Project, "Save");
                }

                // The readback walks the requested names, not the `applied` keys, so each requested
                // attribute gets one readback entry.
                var after = assignments.Keys
                    .Select(name => ReadSingleObjectAttribute(hostItem, name))
                    .ToArray();
                // projectSaved reads the save-project option again, so it reflects the same flag
                // that decided the save above.
                return BridgeResult.Success(
                    "configure-webserver",
                    new
                    {
                        schemaVersion = "evdevik.tia-openness-bridge.configure-webserver.v1",
                        bridgeMode = AdapterId,
                        openedProject = context.ProjectName,
                        plcDevice = target.DeviceName,
                        webserverHostDeviceItem = GetStringProperty(hostItem, "Name"),
                        before = applied.Select(pair => new { attributeName = pair.Key, value = pair.Value }).ToArray(),
                        converted = skipped.Select(pair => new { attributeName = pair.Key, valueType = pair.Value }).ToArray(),
                        after = after,
                        projectSaved = ParseBool(request.Get("save-project")),
                        opennessApi = "webserver host DeviceItem IEngineeringObject.SetAttribute(name,value) with readback",
                        note = "Applied webserver attribute writes on the CPU device item that exposes the webserver feature; `after` is the real readback."
                    },
                    "ok");
            }
            catch (TargetInvocationException ex)
            {
                // Attribute writes made through reflection surface as TargetInvocationException,
                // so the inner exception's message and details are reported when present instead
                // of the generic wrapper text.
                return BridgeResult.Failure("configure-webserver", "TIA_WEBSERVER_CONFIGURE_FAILED", ex.InnerException?.Message ?? ex.Message, RuntimeDetails(request, ex.InnerException ?? ex), "failed");
            }
            catch (Exception ex)
            {
                // Non-reflection failures, such as errors in parsing or readback, land here with
                // the same error code.
                return BridgeResult.Failure("configure-webserver", "TIA_WEBSERVER_CONFIGURE_FAILED", ex.Message, RuntimeDetails(request, ex), "failed");
            }
        }

        /// <summary>
        /// Adds one webserver user with a name, a password and a permissions set to the full
        /// WebserverUserManagement of the target PLC.
        /// </summary>
        public BridgeResult CreateWebserverUser(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("create-webserver-user");
            }

            try
            {
                if (!Confirmed(request))
                {
                    return ConfirmationRequired("create-webserver-user", "Creating a webserver user requires confirm=true.");
                }

                // user-name takes precedence, and name is accepted as an alternative option key.
                var userName = request.Get("user-name") ?? request.Get("name");
                var password = request.Get("password");
                var permissions = request.Get("permissions");
                // The three required options are checked in this order, so a request missing
                // several reports only the first missing one, before any PLC lookup.
                if (string.IsNullOrWhiteSpace(userName))
                {
                    return MissingOption("create-webserver-user", "user-name");
                }
                if (string.IsNullOrWhiteSpace(password))
                {
                    return MissingOption("create-webserver-user", "password");
                }
                if (string.IsNullOrWhiteSpace(permissions))
                {
                    return MissingOption("create-webserver-user", "permissions");
                }

                var target = ResolveSinglePlc(context.Project, request, "create-webserver-user", out var failure);
                if (target == null)
                {
                    return failure;
                }

                object managementObject;
                // Only the full WebserverUserManagement service is searched here; the simple
                // variant used by ConfigureWebserver is not accepted for creating users.
                var hostItem = FindDeviceItemWithService(target.Device, WebserverUserManagementType, out managementObject);
                if (managementObject == null)
                {
                    return BridgeResult.Failure(
                        "create-webserver-user",
                        "TIA_WEBSERVER_NOT_EXPOSED",
                        "No device item of this CPU exposes WebserverUserManagement — this CPU model/firmware may not have the full webserver user management (S7-1200 uses the simple variant).",
                        new { plcDevice = target.DeviceName },
                        "failed");
                }

                // WebserverUsers is the composition whose Create method is invoked below, so an
                // unreadable value stops the command before anything is created.
                var users = SafeGetObject(() => GetProperty(managementObject, "WebserverUsers"));
                if (users == null)
                {
                    return BridgeResult.Failure("create-webserver-user", "TIA_WEBSERVER_USERS_NOT_FOUND", "WebserverUserManagement.WebserverUsers was not readable.", RuntimeDetails(request, null), "failed");
                }

                // Real permissions enum type from the loaded API; permissions argument is a
                // comma/semicolon list of its value names.
                var permissionsType = FindRuntimeType("Siemens.Engineering.HW.WebserverUserPermissions");
                if (permissionsType == null)
                {
                    return BridgeResult.Failure("create-webserver-user", "TIA_WEBSERVER_PERMISSIONS_TYPE_NOT_FOUND", "WebserverUserPermissions enum was not found in Siemens.Engineering.", RuntimeDetails(request, null), "failed");
                }
                object permissionsValue;
                try
                {
                    // Semicolons are turned into commas because Enum.Parse accepts a
                    // comma-separated list of names and combines them into one value, ignoring
                    // case here; "a;b" is parsed as "a,b". An unknown name makes Enum.Parse throw.
                    permissionsValue = Enum.Parse(permissionsType, permissions.Replace(';', ','), true);
                }
                catch (Exception parseEx)
                {
                    // The failure message appends every valid enum name from Enum.GetNames so the
                    // caller can correct the permissions list without looking up the type.
                    return BridgeResult.Failure(
                        "create-webserver-user",
                        "TIA_WEBSERVER_PERMISSIONS_INVALID",
                        parseEx.Message + " — permissions is a comma list of the real enum values: " + string.Join(", ", Enum.GetNames(permissionsType)),
                        new { permissions },
                        "failed");
                }

                // WebserverUserComposition.Create(string, WebserverUserPermissions, SecureString).
                // The SecureString is disposed right after the call; the password is never echoed.
                var createMethod = users.GetType().GetMethods()
                    .FirstOrDefault(m => m.Name == "Create" && m.GetParameters().Length == 3);
                if (createMethod == null)
                {
                    return BridgeResult.Failure("create-webserver-user", "TIA_WEBSERVER_USER_CREATE_NOT_FOUND", "WebserverUserComposition.Create(string, WebserverUserPermissions, SecureString) was not found.", new { composition = users.GetType().FullName }, "failed");
                }
                object created;
                // The using block disposes the secure password even when Invoke throws, and the
                // response echoes no field derived from the password.
                using (var secure = ToSecureString(password))
                {
                    created = createMethod.Invoke(users, new object[] { userName, permissionsValue, secure });
                }

                // The save happens only after Create returned without an exception; an exception
                // skips it and leaves the new user, if any, unsaved.
                if (ParseBool(request.Get("save-project")))
                {
                    InvokeNoArg(context.Project, "Save");
                }

                // userName falls back to the requested name when Create returned null, otherwise
                // it is the Name read back from the created user object.
                return BridgeResult.Success(
                    "create-webserver-user",
                    new
                    {
                        schemaVersion = "evdevik.tia-openness-bridge.create-webserver-user.v1",
                        bridgeMode = AdapterId,
                        openedProject = context.ProjectName,
                        plcDevice = target.DeviceName,
                        webserverHostDeviceItem = hostItem == null ? null : GetStringProperty(hostItem, "Name"),
                        userName = created == null ? userName : GetStringProperty(created, "Name"),
                        permissions = Convert.ToString(permissionsValue),
                        projectSaved = ParseBool(request.Get("save-project")),
                        opennessApi = "DeviceItem.GetService<WebserverUserManagement>().WebserverUsers.Create(name, permissions, SecureString)",
                        note = "Created a real CPU webserver user through Siemens TIA Openness. The password is write-only and never echoed."
                    },
                    "ok");
            }
            catch (TargetInvocationException ex)
            {
                // Exceptions thrown inside Create arrive wrapped in TargetInvocationException;
                // reporting the inner one exposes the Openness error message.
                return BridgeResult.Failure("create-webserver-user", "TIA_WEBSERVER_USER_CREATE_FAILED", ex.InnerException?.Message ?? ex.Message, RuntimeDetails(request, ex.InnerException ?? ex), "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("create-webserver-user", "TIA_WEBSERVER_USER_CREATE_FAILED", ex.Message, RuntimeDetails(request, ex), "failed");
            }
        }

        /// <summary>
        /// Generates the user-defined web page data blocks from an HTML directory and a default
        /// page via the pages service's GenerateBlocks, optionally overwriting existing blocks.
        /// </summary>
        public BridgeResult GenerateWebPagesBlocks(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("generate-web-pages-blocks");
            }

            try
            {
                if (!Confirmed(request))
                {
                    return ConfirmationRequired("generate-web-pages-blocks", "Generating user-defined web page DBs mutates the project and requires confirm=true.");
                }

                // html-directory takes precedence over html-dir, and application-name defaults to
                // "WebApp" when absent.
                var htmlDirectory = request.Get("html-directory") ?? request.Get("html-dir");
                var defaultPage = request.Get("default-page");
                var applicationName = request.Get("application-name") ?? "WebApp";
                if (string.IsNullOrWhiteSpace(htmlDirectory))
                {
                    return MissingOption("generate-web-pages-blocks", "html-directory");
                }
                if (string.IsNullOrWhiteSpace(defaultPage))
                {
                    return MissingOption("generate-web-pages-blocks", "default-page");
                }
                // File-system checks run before ResolveSinglePlc, so a bad path fails without
                // searching the project for the PLC.
                if (!Directory.Exists(htmlDirectory))
                {
                    return BridgeResult.Failure("generate-web-pages-blocks", "TIA_WEB_HTML_DIRECTORY_NOT_FOUND", "html-directory does not exist on disk.", new { htmlDirectory }, "failed");
                }
                // A rooted default page is used as given, otherwise it is joined to the directory;
                // with html-directory "C:\web" and default-page "index.html" the file checked and
                // passed on is "C:\web\index.html".
                var defaultPageFile = Path.IsPathRooted(defaultPage) ? defaultPage : Path.Combine(htmlDirectory, defaultPage);
                if (!File.Exists(defaultPageFile))
                {
                    return BridgeResult.Failure("generate-web-pages-blocks", "TIA_WEB_DEFAULT_PAGE_NOT_FOUND", "default-page does not exist inside html-directory.", new { defaultPageFile }, "failed");
                }

                var target = ResolveSinglePlc(context.Project, request, "generate-web-pages-blocks", out var failure);
                if (target == null)
                {
                    return failure;
                }

                object pagesObject;
                // The pages service is required here; the returned host item is used only for the
                // name reported in the response.
                var hostItem = FindDeviceItemWithService(target.Device, WebserverUserDefinedPagesType, out pagesObject);
                if (pagesObject == null)
                {
                    return BridgeResult.Failure(
                        "generate-web-pages-blocks",
                        "TIA_WEB_PAGES_NOT_EXPOSED",
                        "No device item of this CPU exposes WebserverUserDefinedPages — this CPU model/firmware may not support user-defined web pages.",
                        new { plcDevice = target.DeviceName },
                        "failed");
                }

                // Real WebDBGenerateOptions enum from the loaded API.
                var optionsType = FindRuntimeType("Siemens.Engineering.HW.Features.WebDBGenerateOptions");
                if (optionsType == null)
                {
                    return BridgeResult.Failure("generate-web-pages-blocks", "TIA_WEB_OPTIONS_TYPE_NOT_FOUND", "WebDBGenerateOptions enum was not found.", RuntimeDetails(request, null), "failed");
                }
                // When override is absent, "true" is parsed, so the default is Override; only an
                // override value that ParseBool does not treat as true selects None.
                var generateOptions = Enum.Parse(optionsType, ParseBool(request.Get("override") ?? "true") ? "Override" : "None", true);

                // GenerateBlocks is matched by name and four parameters, and the argument order
                // below follows that signature.
                var generateMethod = pagesObject.GetType().GetMethods()
                    .FirstOrDefault(m => m.Name == "GenerateBlocks" && m.GetParameters().Length == 4);
                if (generateMethod == null)
                {
                    return BridgeResult.Failure("generate-web-pages-blocks", "TIA_WEB_GENERATE_NOT_FOUND", "WebserverUserDefinedPages.GenerateBlocks(DirectoryInfo, FileInfo, string, WebDBGenerateOptions) was not found.", new { feature = pagesObject.GetType().FullName }, "failed");
                }
                // Any return value from GenerateBlocks is discarded; success is judged only by the
                // call not throwing.
                generateMethod.Invoke(pagesObject, new object[] { new DirectoryInfo(htmlDirectory), new FileInfo(defaultPageFile), applicationName, generateOptions });

                if (ParseBool(request.Get("save-project")))
                {
                    InvokeNoArg(context.Project, "Save");
                }

                // The response turns both paths into absolute full names through DirectoryInfo and
                // FileInfo, so relative inputs are reported resolved against the process's current
                // directory.
                return BridgeResult.Success(
                    "generate-web-pages-blocks",
                    new
                    {
                        schemaVersion = "evdevik.tia-openness-bridge.generate-web-pages-blocks.v1",
                        bridgeMode = AdapterId,
                        openedProject = context.ProjectName,
                        plcDevice = target.DeviceName,
                        webPagesDeviceItem = hostItem == null ? null : GetStringProperty(hostItem, "Name"),
                        htmlDirectory = new DirectoryInfo(htmlDirectory).FullName,
                        defaultPage = new FileInfo(defaultPageFile).FullName,
                        applicationName,
                        options = Convert.ToString(generateOptions),
                        projectSaved = ParseBool(request.Get("save-project")),
                        opennessApi = "DeviceItem.GetService<WebserverUserDefinedPages>().GenerateBlocks(dir, defaultPage, appName, options)",
                        note = "Generated the user-defined web page data blocks (Web DBs) through Siemens TIA Openness from the given HTML directory. Compile the PLC to verify the generated blocks."
                    },
                    "ok");
            }
            catch (TargetInvocationException ex)
            {
                // A failure inside GenerateBlocks, such as an HTML content problem reported by
                // Openness, comes back unwrapped from the reflection exception.
                return BridgeResult.Failure("generate-web-pages-blocks", "TIA_WEB_GENERATE_FAILED", ex.InnerException?.Message ?? ex.Message, RuntimeDetails(request, ex.InnerException ?? ex), "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("generate-web-pages-blocks", "TIA_WEB_GENERATE_FAILED", ex.Message, RuntimeDetails(request, ex), "failed");
            }
        }

        /// <summary>
        /// Read-only: reports the SafetyAdministration state of the target PLC, the attributes of
        /// its Settings and the properties of each F-runtime group.
        /// </summary>
        public BridgeResult ReadSafetyAdministration(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("read-safety-administration");
            }

            try
            {
                var target = ResolveSinglePlc(context.Project, request, "read-safety-administration", out var failure);
                if (target == null)
                {
                    return failure;
                }

                // ResolveSafetyAdministration returns null on failure and fills safetyDiagnostic
                // either way; the diagnostic is only passed to the caller in the failure result.
                var administration = ResolveSafetyAdministration(target.Software, out var safetyDiagnostic);
                if (administration == null)
                {
                    return BridgeResult.Failure(
                        "read-safety-administration",
                        "TIA_SAFETY_ADMINISTRATION_UNAVAILABLE",
                        "Openness did not return a SafetyAdministration service for this PLC. This API needs all of: a fail-safe (F-)CPU, the STEP 7 Safety option, the Safety Openness option, and an existing safety program on the CPU. When those are present this command reads the administration; if they are and it still does not resolve, open the CPU's Safety Administration editor once in TIA to initialize the safety program, then retry. The `diagnostic` field lists each resolution step for this attempt.",
                        new { plcDevice = target.DeviceName, diagnostic = safetyDiagnostic },
                        "failed");
                }

                // Settings and RuntimeGroups are read independently, so one being unreadable does
                // not stop the other from being reported.
                var settings = SafeGetObject(() => GetProperty(administration, "Settings"));
                var runtimeGroups = SafeGetObject(() => GetProperty(administration, "RuntimeGroups"));
                // A null Settings gives settingsAttributes null, and a null RuntimeGroups gives an
                // empty runtimeGroups array rather than a failure.
                return BridgeResult.Success(
                    "read-safety-administration",
                    new
                    {
                        schemaVersion = "evdevik.tia-openness-bridge.read-safety-administration.v1",
                        bridgeMode = AdapterId,
                        openedProject = context.ProjectName,
                        plcDevice = target.DeviceName,
                        isLoggedOnToSafetyOfflineProgram = SafeGet(() => Convert.ToString(GetProperty(administration, "IsLoggedOnToSafetyOfflineProgram"))),
                        isSafetyOfflineProgramPasswordSet = SafeGet(() => Convert.ToString(GetProperty(administration, "IsSafetyOfflineProgramPasswordSet"))),
                        administrationAttributes = ReadObjectAttributeInfosWithValues(administration),
                        settingsAttributes = settings == null ? null : ReadObjectAttributeInfosWithValues(settings),
                        runtimeGroups = runtimeGroups == null
                            ? new object[0]
                            : (SafeEnumerable(runtimeGroups)
                                .Select(group => new
                                {
                                    name = GetStringProperty(group, "Name"),
                                    mainSafetyBlockName = SafeGet(() => Convert.ToString(GetProperty(group, "MainSafetyBlockName"))),
                                    preProcessingName = SafeGet(() => Convert.ToString(GetProperty(group, "PreProcessingName"))),
                                    postProcessingName = SafeGet(() => Convert.ToString(GetProperty(group, "PostProcessingName"))),
                                    maximumCycleTime = SafeGet(() => Convert.ToString(GetProperty(group, "MaximumCycleTime"))),
                                    warnCycleTime = SafeGet(() => Convert.ToString(GetProperty(group, "WarnCycleTime")))
                                })
                                .ToArray()),
                        opennessApi = "PlcSoftware.GetService<SafetyAdministration>() (+ Settings, RuntimeGroups)",
                        note = "Read the real Safety administration state from the open TIA project. Attribute names listed are the real GetAttributeInfos names."
                    },
                    "ok");
            }
            catch (Exception ex)
            {
                // Failures while building the result, including attribute enumeration of the
                // administration or its settings, are reported as TIA_SAFETY_ADMIN_READ_FAILED.
                return BridgeResult.Failure("read-safety-administration", "TIA_SAFETY_ADMIN_READ_FAILED", ex.Message, RuntimeDetails(request, ex), "failed");
            }
        }

        /// <summary>
        /// Creates one F-runtime group in the safety program, optionally bound to a main safety
        /// block and a pre-processing block found by name in the PLC software.
        /// </summary>
        public BridgeResult CreateSafetyRuntimeGroup(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("create-safety-runtime-group");
            }

            try
            {
                if (!Confirmed(request))
                {
                    return ConfirmationRequired("create-safety-runtime-group", "Creating an F-runtime group mutates the safety program and requires confirm=true.");
                }

                // group-name takes precedence over name, and it is the only required option; the
                // two block names are optional.
                var groupName = request.Get("group-name") ?? request.Get("name");
                if (string.IsNullOrWhiteSpace(groupName))
                {
                    return MissingOption("create-safety-runtime-group", "group-name");
                }

                var target = ResolveSinglePlc(context.Project, request, "create-safety-runtime-group", out var failure);
                if (target == null)
                {
                    return failure;
                }

                var administration = ResolveSafetyAdministration(target.Software, out var safetyDiagnostic);
                if (administration == null)
                {
                    return BridgeResult.Failure(
                        "create-safety-runtime-group",
                        "TIA_SAFETY_ADMINISTRATION_UNAVAILABLE",
                        "Openness did not return a SafetyAdministration service for this PLC. This API needs all of: a fail-safe (F-)CPU, the STEP 7 Safety option, the Safety Openness option, and an existing safety program on the CPU. When those are present this command creates the F-runtime group; if they are and it still does not resolve, open the CPU's Safety Administration editor once in TIA to initialize the safety program, then retry. The `diagnostic` field lists each resolution step for this attempt.",
                        new { plcDevice = target.DeviceName, diagnostic = safetyDiagnostic },
                        "failed");
                }

                // RuntimeGroups is the composition whose Create overloads are invoked below.
                var runtimeGroups = SafeGetObject(() => GetProperty(administration, "RuntimeGroups"));
                if (runtimeGroups == null)
                {
                    return BridgeResult.Failure("create-safety-runtime-group", "TIA_SAFETY_RUNTIME_GROUPS_NOT_FOUND", "SafetyAdministration.RuntimeGroups was not readable.", RuntimeDetails(request, null), "failed");
                }

                var mainBlockName = request.Get("main-safety-block");
                var preBlockName = request.Get("pre-processing-block");
                object mainBlock = null;
                object preBlock = null;
                // Each named block must exist before any group is created, so a misspelled block
                // fails the command with nothing changed.
                if (!string.IsNullOrWhiteSpace(mainBlockName))
                {
                    mainBlock = FindPlcBlockByNameRecursive(target.Software, mainBlockName);
                    if (mainBlock == null)
                    {
                        return BridgeResult.Failure("create-safety-runtime-group", "TIA_SAFETY_MAIN_BLOCK_NOT_FOUND", "main-safety-block was not found among the PLC program blocks.", new { mainSafetyBlock = mainBlockName }, "failed");
                    }
                }
                // A pre-processing block is resolved whenever it is named, but it is passed to
                // Create only when a main block is also given; with no main block the
                // one-parameter overload is used.
                if (!string.IsNullOrWhiteSpace(preBlockName))
                {
                    preBlock = FindPlcBlockByNameRecursive(target.Software, preBlockName);
                    if (preBlock == null)
                    {
                        return BridgeResult.Failure("create-safety-runtime-group", "TIA_SAFETY_PRE_BLOCK_NOT_FOUND", "pre-processing-block was not found among the PLC program blocks.", new { preProcessingBlock = preBlockName }, "failed");
                    }
                }

                // Real RuntimeGroupComposition.Create overloads (1, 2 and 3 params).
                var createMethods = runtimeGroups.GetType().GetMethods().Where(m => m.Name == "Create").ToList();
                object created;
                // Both blocks select the three-parameter overload with arguments in the order
                // name, main block, pre-processing block.
                if (preBlock != null && mainBlock != null)
                {
                    var method = createMethods.FirstOrDefault(m => m.GetParameters().Length == 3);
                    if (method == null)
                    {
                        return BridgeResult.Failure("create-safety-runtime-group", "TIA_SAFETY_GROUP_CREATE_NOT_FOUND", "RuntimeGroupComposition.Create(string, PlcBlock, PlcBlock) was not found.", RuntimeDetails(request, null), "failed");
                    }
                    created = method.Invoke(runtimeGroups, new object[] { groupName, mainBlock, preBlock });
                }
                else if (mainBlock != null)
                {
                    // Only a main block selects the two-parameter overload.
                    var method = createMethods.FirstOrDefault(m => m.GetParameters().Length == 2);
                    if (method == null)
                    {
                        return BridgeResult.Failure("create-safety-runtime-group", "TIA_SAFETY_GROUP_CREATE_NOT_FOUND", "RuntimeGroupComposition.Create(string, PlcBlock) was not found.", RuntimeDetails(request, null), "failed");
                    }
                    created = method.Invoke(runtimeGroups, new object[] { groupName, mainBlock });
                }
                else
                {
                    // No main block selects the name-only overload.
                    var method = createMethods.FirstOrDefault(m => m.GetParameters().Length == 1);
                    if (method == null)
                    {
                        return BridgeResult.Failure("create-safety-runtime-group", "TIA_SAFETY_GROUP_CREATE_NOT_FOUND", "RuntimeGroupComposition.Create(string) was not found.", RuntimeDetails(request, null), "failed");
                    }
                    created = method.Invoke(runtimeGroups, new object[] { groupName });
                }

                // A null result fails before the save step, so the project is not saved for it.
                if (created == null)
                {
                    return BridgeResult.Failure("create-safety-runtime-group", "TIA_SAFETY_GROUP_CREATE_RETURNED_NULL", "Create returned null.", RuntimeDetails(request, null), "failed");
                }

                if (ParseBool(request.Get("save-project")))
                {
                    InvokeNoArg(context.Project, "Save");
                }

                // The main and pre-processing names are read back from the created group, so they
                // show what Openness stored rather than the requested names.
                return BridgeResult.Success(
                    "create-safety-runtime-group",
                    new
                    {
                        schemaVersion = "evdevik.tia-openness-bridge.create-safety-runtime-group.v1",
                        bridgeMode = AdapterId,
                        openedProject = context.ProjectName,
                        plcDevice = target.DeviceName,
                        createdRuntimeGroup = GetStringProperty(created, "Name"),
                        mainSafetyBlockName = SafeGet(() => Convert.ToString(GetProperty(created, "MainSafetyBlockName"))),
                        preProcessingName = SafeGet(() => Convert.ToString(GetProperty(created, "PreProcessingName"))),
                        attributes = ReadObjectAttributeInfosWithValues(created),
                        projectSaved = ParseBool(request.Get("save-project")),
                        opennessApi = "SafetyAdministration.RuntimeGroups.Create(name[, mainSafetyBlock[, preProcessingBlock]])",
                        note = "Created a real F-runtime group through Siemens TIA Openness; `attributes` is the real readback. Safety compile still governs validity."
                    },
                    "ok");
            }
            catch (TargetInvocationException ex)
            {
                // Create errors from Openness, such as a duplicate group name, come back wrapped
                // by reflection and are reported with their inner message.
                return BridgeResult.Failure("create-safety-runtime-group", "TIA_SAFETY_GROUP_CREATE_FAILED", ex.InnerException?.Message ?? ex.Message, RuntimeDetails(request, ex.InnerException ?? ex), "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("create-safety-runtime-group", "TIA_SAFETY_GROUP_CREATE_FAILED", ex.Message, RuntimeDetails(request, ex), "failed");
            }
        }
    }
}
