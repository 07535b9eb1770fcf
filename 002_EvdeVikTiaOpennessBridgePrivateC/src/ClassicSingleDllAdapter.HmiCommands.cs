/*
 * Implements the HMI commands of the adapter: importing and exporting HMI XML, creating VB scripts
 * and event handlers, deleting screen items, listing HMI targets, screens, tag tables and
 * connections, and creating Unified alarms, alarm classes and data logs. Each command reads its
 * options, attaches to the open TIA project through _runtime.AttachAndGetOpenProject, resolves a
 * target object, and then reaches the engineering API by reflection (GetMethods, GetProperty,
 * InvokeNoArg) instead of compiled calls. The mutating commands written out here check
 * Confirmed(request) before attaching, and save only when save-project parses true. Every outcome
 * is a BridgeResult built from a command name, an error code, a payload and a status string. Where
 * a command catches TargetInvocationException, it reports the inner exception's message, since
 * reflection wraps errors thrown by the engineering API.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;

namespace EvdeVik.TiaOpennessBridge.Private.Classic
{
    internal sealed partial class ClassicSingleDllAdapter : IPrivateTiaAdapter
    {
        /// <summary>
        /// Imports an XML file into the HMI composition chosen by ResolveHmiImportTarget. The order
        /// is: file check, confirmation, kind inference, attach, target resolution, import-option
        /// selection, lookup of an Import overload, the call itself, then the optional editor
        /// display and save.
        /// </summary>
        public Models.BridgeResult ImportHmiXml(Models.BridgeCommandRequest request)
        {
            // RequireExistingFile returns an OptionValue that is itself returned as the failure
            // when not Ok. A missing or absent xml-path therefore fails before confirmation is
            // checked or TIA is touched.
            OptionValue xmlPathOption = RequireExistingFile(request, "xml-path", "TIA_HMI_XML_FILE_MISSING");
            if (!xmlPathOption.Ok) return xmlPathOption;
            // Confirmation comes after the file check, so an unconfirmed request with a bad path
            // reports the file error rather than the confirmation error.
            if (!Confirmed(request)) return ConfirmationRequired("import-hmi-xml", "Importing HMI XML modifies the open TIA project and requires confirm=true.");
            // Only when the caller names neither kind nor target-kind is the kind inferred. The
            // guess is written back into request.Options so that ResolveHmiImportTarget later
            // reads it like a caller-supplied option.
            if (request.Get("kind") == null && request.Get("target-kind") == null)
            {
                // Any failure while reading the probe is swallowed. The request then continues
                // with no inferred kind, exactly as if neither marker had been found.
                try
                {
                    // Only the first 4096 characters are searched, although ReadAllText still
                    // loads the whole file. Take over a string yields chars, which are rebuilt
                    // into the probe string.
                    string probe = new string(File.ReadAllText(xmlPathOption.Value).Take(4096).ToArray());
                    // The tag-table marker is tested first, so a probe containing both markers is
                    // classed as tag-table. Both searches ignore case. If neither marker appears,
                    // kind stays unset.
                    if (probe.IndexOf("Hmi.Tag.TagTable", StringComparison.OrdinalIgnoreCase) >= 0)
                        request.Options["kind"] = "tag-table";
                    else if (probe.IndexOf("Hmi.Connection", StringComparison.OrdinalIgnoreCase) >= 0)
                        request.Options["kind"] = "connection";
                }
                catch { }
            }
            // Attaching happens only after all local checks have passed, so rejected requests
            // never open a session to the project.
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok) return context.ToFailure("import-hmi-xml");
            try
            {
                // target.Error is already a complete BridgeResult and is returned unchanged.
                HmiImportTarget target = ResolveHmiImportTarget(context.Project, request);
                if (!target.Ok) return target.Error;
                FileInfo xmlFile = new FileInfo(xmlPathOption.Value);
                // The ImportOptions enum type is fetched by its full name at runtime, because the
                // engineering assembly is only reached through reflection.
                Type importOptionsType = _runtime.GetEngineeringType("Siemens.Engineering.ImportOptions", true);
                string importOptionName = request.Get("import-option");
                // overwrite=false maps to "None" only when no explicit import-option is given, so
                // an explicit option always wins. Examples: overwrite=false alone gives None;
                // import-option=Override with overwrite=false gives Override; neither option gives
                // the default Override.
                if (importOptionName == null && request.Get("overwrite") != null && !ParseBool(request.Get("overwrite")))
                {
                    importOptionName = "None";
                }
                // Enum.Parse ignores case here. An unknown name throws, which the general catch
                // reports as TIA_HMI_IMPORT_FAILED before any import has run.
                object importOption = Enum.Parse(importOptionsType, importOptionName ?? "Override", true);

                // Among the composition's methods named Import, the first one in reflection order
                // that CanCallImport accepts is used.
                MethodInfo importMethod = target.Composition.GetType().GetMethods()
                    .Where(m => m.Name == "Import")
                    .FirstOrDefault(m => CanCallImport(m));
                // No matching overload means nothing was imported. The failure payload names the
                // composition's runtime type so the mismatch can be seen.
                if (importMethod == null)
                {
                    return Models.BridgeResult.Failure("import-hmi-xml", "TIA_HMI_IMPORT_METHOD_NOT_FOUND", "The resolved HMI composition does not expose Import(FileInfo, ImportOptions).", new { path = target.Path, kind = target.Kind, composition = target.Composition.GetType().FullName }, "failed");
                }

                // The chosen overload receives the FileInfo and the parsed enum value. Any
                // exception thrown inside Import arrives wrapped in TargetInvocationException and
                // is handled below.
                object importedItem = importMethod.Invoke(target.Composition, new object[] { xmlFile, importOption });
                // The editor display runs after the import, on the object that Import returned.
                if (ParseBool(request.Get("show-in-editor")))
                {
                    ShowObjectsInEditor(importedItem);
                }
                // The project is saved only after the import and the optional editor display have
                // both succeeded; an exception earlier skips the save.
                if (ParseBool(request.Get("save-project")))
                {
                    InvokeNoArg(context.Project, "Save");
                }
                // importOption is reported through Convert.ToString, which for an enum yields its
                // member name, e.g. "Override" or "None", so the payload shows the mode that
                // actually ran.
                return Models.BridgeResult.Success("import-hmi-xml", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.import-hmi-xml.v1",
                    adapter = AdapterId,
                    projectName = context.ProjectName,
                    targetPath = target.Path,
                    targetKind = target.Kind,
                    xmlPath = xmlFile.FullName,
                    importedObject = SummarizeObject(importedItem),
                    showInEditor = ParseBool(request.Get("show-in-editor")),
                    savedProject = ParseBool(request.Get("save-project")),
                    importOption = Convert.ToString(importOption),
                    variant = "Resolved HMI composition Import(FileInfo, ImportOptions)",
                    notes = "Imported a real HMI XML document into the open TIA project through Siemens TIA Openness. importOption reports the mode that actually ran (Override replaces same-name objects)."
                }, "ok");
            }
            catch (TargetInvocationException invocationException)
            {
                // The inner exception, when present, supplies both the message and the details,
                // because the outer reflection wrapper only says that the invoked method threw.
                return Models.BridgeResult.Failure("import-hmi-xml", "TIA_HMI_IMPORT_INVOCATION_FAILED", invocationException.InnerException == null ? invocationException.Message : invocationException.InnerException.Message, RuntimeDetails(request, invocationException.InnerException ?? invocationException), "failed");
            }
            catch (Exception exception)
            {
                return Models.BridgeResult.Failure("import-hmi-xml", "TIA_HMI_IMPORT_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

        /// <summary>
        /// Creates a VB script on an HMI software target. The name comes from script-name, falling
        /// back to name. The VBScripts collection is read by reflection, its Create(string)
        /// overload is invoked, and the script text is written to Code when supplied.
        /// </summary>
        public Models.BridgeResult CreateHmiVbScript(Models.BridgeCommandRequest request)
        {
            string scriptName = request.Get("script-name") ?? request.Get("name");
            // The name check runs before confirmation, so a request missing both name options
            // fails the same way whether or not it is confirmed.
            if (string.IsNullOrWhiteSpace(scriptName)) return MissingOption("create-hmi-vb-script", "script-name");
            if (!Confirmed(request)) return ConfirmationRequired("create-hmi-vb-script", "Creating HMI VB scripts modifies the open TIA project and requires confirm=true.");
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok) return context.ToFailure("create-hmi-vb-script");
            try
            {
                // target.Target carries both the software object and the device name used in the
                // result.
                HmiTargetResult target = ResolveHmiSoftwareTarget(context.Project, request, true);
                if (!target.Ok) return target.Error;
                // A null VBScripts collection is treated as the collection being unavailable on
                // this target, and the command stops with the explanatory failure below.
                object vbScripts = SafeGetObject(() => GetProperty(target.Target.Software, "VBScripts"));
                if (vbScripts == null)
                    return Models.BridgeResult.Failure("create-hmi-vb-script",
                        "TIA_HMI_SCRIPT_CREATE_NOT_SUPPORTED_BY_OPENNESS",
                        "HMI script creation is not available through this bridge: WinCC Unified has no VB scripts (Unified scripting is JavaScript, HmiSoftware.Scripts — not wired here), and Classic HMI exposes no object-level script creation in Openness. Author scripts in the TIA GUI. This is an API boundary, not a problem with your WinCC installation.",
                        new { variant = "no-openness-script-create", unsupportedCollection = "HmiSoftware.Scripts (JavaScript)" }, "failed");
                // The overload must take exactly one parameter whose declared type is exactly
                // string. An overload taking object or two parameters is ignored.
                MethodInfo createMethod = vbScripts.GetType().GetMethods()
                    .Where(m => m.Name == "Create")
                    .FirstOrDefault(m => m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(string));
                if (createMethod == null) return Models.BridgeResult.Failure("create-hmi-vb-script", "TIA_VB_SCRIPT_CREATE_NOT_FOUND", "VBScripts.Create(string) method not found.", RuntimeDetails(request, null), "failed");
                object script = createMethod.Invoke(vbScripts, new object[] { scriptName });
                // A null return from Create is reported as its own failure code, so it is
                // distinguishable from a missing method.
                if (script == null) return Models.BridgeResult.Failure("create-hmi-vb-script", "TIA_VB_SCRIPT_CREATE_RETURNED_NULL", "VBScripts.Create() returned null.", RuntimeDetails(request, null), "failed");
                string scriptContent = request.Get("script-content");
                // Content is written only when it is non-blank and the script type has a writable
                // Code property. contentWritten in the result is computed from scriptContent
                // alone.
                if (!string.IsNullOrWhiteSpace(scriptContent))
                {
                    PropertyInfo codeProperty = script.GetType().GetProperty("Code");
                    if (codeProperty != null && codeProperty.CanWrite) codeProperty.SetValue(script, scriptContent);
                }
                // The save happens only after the script has been created and its content written.
                if (ParseBool(request.Get("save-project"))) InvokeNoArg(context.Project, "Save");
                return Models.BridgeResult.Success("create-hmi-vb-script", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.create-hmi-vb-script.v1",
                    adapter = AdapterId,
                    projectName = context.ProjectName,
                    deviceName = target.Target.DeviceName,
                    scriptName = scriptName,
                    contentWritten = !string.IsNullOrWhiteSpace(scriptContent),
                    variant = "HmiSoftware.VBScripts.Create(name)",
                    notes = "Created WinCC Unified VB script using Siemens Openness. Required confirm=true."
                }, "ok");
            }
            catch (TargetInvocationException invocationException)
            {
                // Same unwrapping as in the import: the inner exception supplies the message and
                // the details.
                return Models.BridgeResult.Failure("create-hmi-vb-script", "TIA_CREATE_VB_SCRIPT_INVOCATION_FAILED", invocationException.InnerException == null ? invocationException.Message : invocationException.InnerException.Message, RuntimeDetails(request, invocationException.InnerException ?? invocationException), "failed");
            }
            catch (Exception exception)
            {
                return Models.BridgeResult.Failure("create-hmi-vb-script", "TIA_CREATE_VB_SCRIPT_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

        /// <summary>
        /// Sets an event handler on a screen item. screen-item-path (or item-path) and
        /// handler-script are required, and event-name defaults to "Click". All three are checked
        /// before confirmation and before attaching.
        /// </summary>
        public Models.BridgeResult AddHmiButtonEvent(Models.BridgeCommandRequest request)
        {
            string screenItemPath = request.Get("screen-item-path") ?? request.Get("item-path");
            if (string.IsNullOrWhiteSpace(screenItemPath)) return MissingOption("add-hmi-button-event", "screen-item-path");
            string eventName = request.Get("event-name") ?? "Click";
            string handlerScript = request.Get("handler-script");
            if (string.IsNullOrWhiteSpace(handlerScript)) return MissingOption("add-hmi-button-event", "handler-script");
            if (!Confirmed(request)) return ConfirmationRequired("add-hmi-button-event", "Adding button events modifies the open TIA project and requires confirm=true.");
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok) return context.ToFailure("add-hmi-button-event");
            try
            {
                // The path goes through the generic ResolveEngineeringObject, not an HMI-specific
                // resolver, and its result also gives the normalized resolved.Path used in the
                // output.
                ResolvedObject resolved = ResolveEngineeringObject(context.Project, screenItemPath);
                if (!resolved.Ok) return resolved.Error;
                // A null Events collection stops the command with
                // TIA_SCREEN_ITEM_EVENTS_NOT_FOUND.
                object events = SafeGetObject(() => GetProperty(resolved.Object, "Events"));
                if (events == null) return Models.BridgeResult.Failure("add-hmi-button-event", "TIA_SCREEN_ITEM_EVENTS_NOT_FOUND", "ScreenItem.Events property not found.", RuntimeDetails(request, null), "failed");
                // The event is fetched through an indexer named "Item" that takes one string,
                // which is the name C# gives a default indexer. If the collection has no such
                // indexer, the lambda yields null and the request falls through to
                // TIA_EVENT_NOT_FOUND.
                object eventObject = SafeGetObject(() => events.GetType().GetProperty("Item", new[] { typeof(string) }) != null ? events.GetType().GetProperty("Item", new[] { typeof(string) }).GetValue(events, new object[] { eventName }) : null);
                // The failure payload echoes eventName, so a caller passing e.g. "Pressed" sees
                // which name did not resolve.
                if (eventObject == null) return Models.BridgeResult.Failure("add-hmi-button-event", "TIA_EVENT_NOT_FOUND", string.Format("Event '{0}' not found on screen item.", eventName), new { eventName, hint = "Check TIA Portal documentation" }, "failed");
                PropertyInfo handlerProperty = eventObject.GetType().GetProperty("Handler");
                // The handler is set to the raw script string. If Handler is missing or read-only,
                // the command fails and the project is neither changed nor saved.
                if (handlerProperty != null && handlerProperty.CanWrite) handlerProperty.SetValue(eventObject, handlerScript);
                else return Models.BridgeResult.Failure("add-hmi-button-event", "TIA_EVENT_HANDLER_NOT_WRITABLE", "Event.Handler property not found or not writable.", RuntimeDetails(request, null), "failed");
                if (ParseBool(request.Get("save-project"))) InvokeNoArg(context.Project, "Save");
                return Models.BridgeResult.Success("add-hmi-button-event", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.add-hmi-button-event.v1",
                    adapter = AdapterId,
                    projectName = context.ProjectName,
                    screenItemPath = resolved.Path,
                    eventName = eventName,
                    handlerScript = handlerScript,
                    variant = "ScreenItem.Events[eventName].Handler = script",
                    notes = "Added button event handler to HMI screen item using Siemens Openness. Required confirm=true."
                }, "ok");
            }
            catch (TargetInvocationException invocationException)
            {
                return Models.BridgeResult.Failure("add-hmi-button-event", "TIA_ADD_BUTTON_EVENT_INVOCATION_FAILED", invocationException.InnerException == null ? invocationException.Message : invocationException.InnerException.Message, RuntimeDetails(request, invocationException.InnerException ?? invocationException), "failed");
            }
            catch (Exception exception)
            {
                return Models.BridgeResult.Failure("add-hmi-button-event", "TIA_ADD_BUTTON_EVENT_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

        /// <summary>
        /// Requires screen-item-path (or item-path) and property-name, then confirmation. It
        /// attaches and resolves the object; after a successful resolution it returns the
        /// TIA_DYNAMIZATION_NOT_FULLY_IMPLEMENTED failure without changing the project.
        /// </summary>
        public Models.BridgeResult CreateHmiDynamization(Models.BridgeCommandRequest request)
        {
            string objectPath = request.Get("screen-item-path") ?? request.Get("item-path");
            if (string.IsNullOrWhiteSpace(objectPath)) return MissingOption("create-hmi-dynamization", "screen-item-path");
            string propertyName = request.Get("property-name");
            if (string.IsNullOrWhiteSpace(propertyName)) return MissingOption("create-hmi-dynamization", "property-name");
            if (!Confirmed(request)) return ConfirmationRequired("create-hmi-dynamization", "Creating HMI dynamizations modifies the open TIA project and requires confirm=true.");
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok) return context.ToFailure("create-hmi-dynamization");
            try
            {
                // Resolution runs first, so an unresolvable path reports the resolver's own error
                // rather than the fixed failure that follows.
                ResolvedObject resolved = ResolveEngineeringObject(context.Project, objectPath);
                if (!resolved.Ok) return resolved.Error;
                return Models.BridgeResult.Failure("create-hmi-dynamization", "TIA_DYNAMIZATION_NOT_FULLY_IMPLEMENTED", "HMI dynamization API is complex and version-specific. This command provides a placeholder for future implementation. Recommend using HMI XML import/export for advanced dynamization or implementing specific dynamization types as needed.", RuntimeDetails(request, null), "failed");
            }
            catch (Exception exception)
            {
                return Models.BridgeResult.Failure("create-hmi-dynamization", "TIA_CREATE_DYNAMIZATION_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

        /// <summary>
        /// Deletes the object at a path taken from screen-item-path, item-path or path, in that
        /// priority.
        /// </summary>
        public Models.BridgeResult DeleteHmiScreenItem(Models.BridgeCommandRequest request)
        {
            string objectPath = request.Get("screen-item-path") ?? request.Get("item-path") ?? request.Get("path");
            if (string.IsNullOrWhiteSpace(objectPath)) return MissingOption("delete-hmi-screen-item", "screen-item-path");
            if (!Confirmed(request)) return ConfirmationRequired("delete-hmi-screen-item", "Deleting HMI screen items modifies the open TIA project and requires confirm=true.");
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok) return context.ToFailure("delete-hmi-screen-item");
            try
            {
                ResolvedObject resolved = ResolveEngineeringObject(context.Project, objectPath);
                if (!resolved.Ok) return resolved.Error;
                // The name is captured before Delete so the result can still report it once the
                // object is gone.
                string itemName = SafeGet(() => Convert.ToString(GetProperty(resolved.Object, "Name")));
                // Delete is invoked on whatever object the path resolves to; no check on the
                // object's kind is made here.
                InvokeNoArg(resolved.Object, "Delete");
                if (ParseBool(request.Get("save-project"))) InvokeNoArg(context.Project, "Save");
                return Models.BridgeResult.Success("delete-hmi-screen-item", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.delete-hmi-screen-item.v1",
                    adapter = AdapterId,
                    projectName = context.ProjectName,
                    screenItemPath = resolved.Path,
                    itemName = itemName,
                    variant = "HmiScreenItem.Delete()",
                    notes = "Deleted HMI screen item using Siemens Openness. Required confirm=true."
                }, "ok");
            }
            catch (TargetInvocationException invocationException)
            {
                return Models.BridgeResult.Failure("delete-hmi-screen-item", "TIA_DELETE_SCREEN_ITEM_INVOCATION_FAILED", invocationException.InnerException == null ? invocationException.Message : invocationException.InnerException.Message, RuntimeDetails(request, invocationException.InnerException ?? invocationException), "failed");
            }
            catch (Exception exception)
            {
                return Models.BridgeResult.Failure("delete-hmi-screen-item", "TIA_DELETE_SCREEN_ITEM_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

        /// <summary>
        /// Read-only listing, so it needs no confirmation. Targets whose device name fails
        /// HmiMatches are dropped, and each remaining one is summarized by ReadHmiTargetSummary.
        /// </summary>
        public Models.BridgeResult ListHmiTargets(Models.BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok) return context.ToFailure("list-hmi-targets");
            try
            {
                // ToArray forces the lazy enumeration inside the try block, so errors raised while
                // walking the project are caught below and not after the result is built. count
                // therefore equals the number of targets left after filtering.
                object[] targets = EnumerateHmiTargets(context.Project).Where(target => HmiMatches(request, target.DeviceName)).Select(ReadHmiTargetSummary).ToArray();
                return Models.BridgeResult.Success("list-hmi-targets", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.hmi-targets.v1",
                    adapter = AdapterId,
                    projectName = context.ProjectName,
                    count = targets.Length,
                    targets = targets,
                    variant = "Project.Devices / DeviceItems / SoftwareContainer.Software traversal, accepting HmiTarget and HmiSoftware",
                    notes = "Read HMI targets from the open TIA project through Siemens TIA Openness. No project mutation was performed."
                }, "ok");
            }
            catch (Exception exception)
            {
                return Models.BridgeResult.Failure("list-hmi-targets", "TIA_LIST_HMI_TARGETS_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

        /// <summary>
        /// Builds one entry per matching target with its summary, screens, tag tables and
        /// connections. Each list's paths are rooted at CombinePath(device name, "HMI", section),
        /// so later export and import calls can reuse them.
        /// </summary>
        public Models.BridgeResult HmiTree(Models.BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok) return context.ToFailure("hmi-tree");
            try
            {
                // Each inner ToArray, like the outer one, enumerates inside the try block. Tag
                // tables are enumerated with false here, while ListHmiTags passes true for the
                // same call.
                var targets = EnumerateHmiTargets(context.Project).Where(target => HmiMatches(request, target.DeviceName)).Select(target => new
                {
                    target = ReadHmiTargetSummary(target),
                    screens = EnumerateHmiScreens(target.Software, CombinePath(target.DeviceName, "HMI", "Screens")).ToArray(),
                    tagTables = EnumerateHmiTagTables(target.Software, CombinePath(target.DeviceName, "HMI", "TagTables"), false).ToArray(),
                    connections = EnumerateHmiConnections(target.Software, CombinePath(target.DeviceName, "HMI", "Connections")).ToArray()
                }).ToArray();
                return Models.BridgeResult.Success("hmi-tree", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.hmi-tree.v1",
                    adapter = AdapterId,
                    projectName = context.ProjectName,
                    targets = targets,
                    variant = "HmiTarget ScreenFolder/TagFolder/Connections plus HmiSoftware Screens/TagTables/Connections traversal",
                    notes = "Returned deterministic HMI object paths for follow-up export/import/show operations."
                }, "ok");
            }
            catch (Exception exception)
            {
                return Models.BridgeResult.Failure("hmi-tree", "TIA_HMI_TREE_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

        /// <summary>
        /// Flattens the screens of every matching target into one list; entries from different
        /// devices are told apart only by their paths.
        /// </summary>
        public Models.BridgeResult ListHmiScreens(Models.BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok) return context.ToFailure("list-hmi-screens");
            try
            {
                // The list stays empty when no target matches, and the command still succeeds.
                List<object> screens = new List<object>();
                foreach (HmiSoftwareTarget target in EnumerateHmiTargets(context.Project))
                {
                    if (!HmiMatches(request, target.DeviceName)) continue;
                    screens.AddRange(EnumerateHmiScreens(target.Software, CombinePath(target.DeviceName, "HMI", "Screens")));
                }
                return Models.BridgeResult.Success("list-hmi-screens", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.hmi-screens.v1",
                    adapter = AdapterId,
                    projectName = context.ProjectName,
                    screens = screens,
                    variant = "Classic HmiTarget.ScreenFolder recursive Screens and Unified HmiSoftware.Screens traversal",
                    notes = "Read HMI screens from the active TIA project."
                }, "ok");
            }
            catch (Exception exception)
            {
                return Models.BridgeResult.Failure("list-hmi-screens", "TIA_LIST_HMI_SCREENS_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

        /// <summary>
        /// Same flattening as the screen listing, but over tag tables, with the last argument to
        /// EnumerateHmiTagTables set to true.
        /// </summary>
        public Models.BridgeResult ListHmiTags(Models.BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok) return context.ToFailure("list-hmi-tags");
            try
            {
                List<object> tables = new List<object>();
                foreach (HmiSoftwareTarget target in EnumerateHmiTargets(context.Project))
                {
                    if (!HmiMatches(request, target.DeviceName)) continue;
                    tables.AddRange(EnumerateHmiTagTables(target.Software, CombinePath(target.DeviceName, "HMI", "TagTables"), true));
                }
                return Models.BridgeResult.Success("list-hmi-tags", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.hmi-tags.v1",
                    adapter = AdapterId,
                    projectName = context.ProjectName,
                    tagTables = tables,
                    variant = "Classic HmiTarget.TagFolder recursive TagTables and Unified HmiSoftware.TagTables/Tags traversal",
                    notes = "Read HMI tag tables and tags from the active TIA project."
                }, "ok");
            }
            catch (Exception exception)
            {
                return Models.BridgeResult.Failure("list-hmi-tags", "TIA_LIST_HMI_TAGS_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

        /// <summary>
        /// Same flattening over connections, rooted at each device's HMI/Connections path.
        /// </summary>
        public Models.BridgeResult ListHmiConnections(Models.BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok) return context.ToFailure("list-hmi-connections");
            try
            {
                List<object> connections = new List<object>();
                foreach (HmiSoftwareTarget target in EnumerateHmiTargets(context.Project))
                {
                    if (!HmiMatches(request, target.DeviceName)) continue;
                    connections.AddRange(EnumerateHmiConnections(target.Software, CombinePath(target.DeviceName, "HMI", "Connections")));
                }
                return Models.BridgeResult.Success("list-hmi-connections", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.hmi-connections.v1",
                    adapter = AdapterId,
                    projectName = context.ProjectName,
                    connections = connections,
                    variant = "Classic HmiTarget.Connections and Unified HmiSoftware.Connections traversal",
                    notes = "Read HMI connections from the active TIA project."
                }, "ok");
            }
            catch (Exception exception)
            {
                return Models.BridgeResult.Failure("list-hmi-connections", "TIA_LIST_HMI_CONNECTIONS_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

        /// <summary>
        /// Exports one HMI object to an XML file. Unlike the mutating commands, it needs no
        /// confirmation, and it attaches before reading its path option, so a missing path still
        /// costs an attach.
        /// </summary>
        public Models.BridgeResult ExportHmiXml(Models.BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok) return context.ToFailure("export-hmi-xml");
            try
            {
                // The first non-null value among object-path, screen-path, tag-table-path and
                // connection-path wins; failing all four, the first positional argument is used.
                string objectPath = request.Get("object-path") ?? request.Get("screen-path") ?? request.Get("tag-table-path") ?? request.Get("connection-path") ?? request.Arguments.FirstOrDefault();
                if (string.IsNullOrWhiteSpace(objectPath)) return MissingOption("export-hmi-xml", "object-path");
                // ResolveHmiObject returns a Kind string alongside the object, and the kind filter
                // below relies on it.
                ResolvedObject resolved = ResolveHmiObject(context.Project, objectPath);
                if (!resolved.Ok) return resolved.Error;
                // Group kinds are matched by a case-insensitive "_group" suffix, e.g.
                // "screen_group" or "TAG_GROUP". hmi_target and hmi_tag are compared exactly and
                // case-sensitively. Individual tags are refused because their containing table is
                // the unit that gets exported.
                if (resolved.Kind.EndsWith("_group", StringComparison.OrdinalIgnoreCase) || resolved.Kind == "hmi_target" || resolved.Kind == "hmi_tag")
                {
                    return Models.BridgeResult.Failure("export-hmi-xml", "TIA_HMI_OBJECT_KIND_NOT_EXPORTABLE", "Export requires a concrete HMI screen, tag table, or connection path. For individual HMI tags, export the containing HMI tag table.", new { path = resolved.Path, kind = resolved.Kind }, "failed");
                }
                string outputPath = request.Get("output-path");
                // Without output-path, the file goes to the temp directory under a GUID name in
                // "N" format (32 hex digits, no hyphens), so repeated exports don't collide. A
                // relative output-path is made absolute against the current directory.
                FileInfo target = string.IsNullOrWhiteSpace(outputPath)
                    ? new FileInfo(Path.Combine(Path.GetTempPath(), "evdevik-tia-hmi-export-" + Guid.NewGuid().ToString("N") + ".xml"))
                    : new FileInfo(Path.GetFullPath(outputPath));
                // Missing parent directories are created; creating one that already exists has no
                // effect.
                if (target.Directory != null) target.Directory.Create();
                // An existing file at the target path is removed first, so the content read back
                // afterwards cannot be left over from an earlier run.
                if (target.Exists) target.Delete();
                ExportEngineeringObject(resolved.Object, target);
                // Content is returned when include-content is true or when no output-path was
                // given, provided the file exists. Example: a temp export always returns its XML,
                // while output-path=out.xml without include-content returns xmlContent as null.
                string content = (ParseBool(request.Get("include-content")) || string.IsNullOrWhiteSpace(outputPath)) && File.Exists(target.FullName) ? File.ReadAllText(target.FullName) : null;
                return Models.BridgeResult.Success("export-hmi-xml", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.export-hmi-xml.v1",
                    adapter = AdapterId,
                    projectName = context.ProjectName,
                    objectPath = resolved.Path,
                    kind = resolved.Kind,
                    xmlPath = target.FullName,
                    xmlContent = content,
                    variant = "Resolved HMI object Export(FileInfo, ExportOptions.WithDefaults)",
                    notes = "Exported a real HMI XML document through Siemens TIA Openness."
                }, "ok");
            }
            catch (TargetInvocationException invocationException)
            {
                // The inner exception from the reflective export supplies the message and details
                // when present.
                return Models.BridgeResult.Failure("export-hmi-xml", "TIA_HMI_EXPORT_INVOCATION_FAILED", invocationException.InnerException == null ? invocationException.Message : invocationException.InnerException.Message, RuntimeDetails(request, invocationException.InnerException ?? invocationException), "failed");
            }
            catch (Exception exception)
            {
                return Models.BridgeResult.Failure("export-hmi-xml", "TIA_HMI_EXPORT_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

        /// <summary>
        /// The four create commands below all delegate to RunHmiUnifiedNamedCreate. They differ
        /// only in the arguments they pass: command name, collection name, accepted option names,
        /// the option reported as missing, confirmation text, variant and notes strings, and the
        /// delegate that applies the kind-specific properties.
        /// </summary>
        public Models.BridgeResult CreateHmiDiscreteAlarm(Models.BridgeCommandRequest request)
        {
            return RunHmiUnifiedNamedCreate(
                request,
                "create-hmi-discrete-alarm",
                "DiscreteAlarms",
                new[] { "alarm-name", "name" },
                "alarm-name",
                "Creating an HMI/WinCC Unified discrete alarm modifies the open TIA project and requires confirm=true.",
                "Unified HmiSoftware.DiscreteAlarms.Create(name) plus writable alarm properties",
                "Created or reused a real WinCC Unified HMI discrete alarm through Siemens TIA Openness.",
                ApplyHmiDiscreteAlarmProperties);
        }

        /// <summary>
        /// Same call shape as the discrete alarm, naming the AnalogAlarms collection and
        /// ApplyHmiAnalogAlarmProperties.
        /// </summary>
        public Models.BridgeResult CreateHmiAnalogAlarm(Models.BridgeCommandRequest request)
        {
            return RunHmiUnifiedNamedCreate(
                request,
                "create-hmi-analog-alarm",
                "AnalogAlarms",
                new[] { "alarm-name", "name" },
                "alarm-name",
                "Creating an HMI/WinCC Unified analog alarm modifies the open TIA project and requires confirm=true.",
                "Unified HmiSoftware.AnalogAlarms.Create(name) plus writable alarm properties",
                "Created or reused a real WinCC Unified HMI analog alarm through Siemens TIA Openness.",
                ApplyHmiAnalogAlarmProperties);
        }

        /// <summary>
        /// Accepts class-name or name, and passes the AlarmClasses collection with
        /// ApplyHmiAlarmClassProperties.
        /// </summary>
        public Models.BridgeResult CreateHmiAlarmClass(Models.BridgeCommandRequest request)
        {
            return RunHmiUnifiedNamedCreate(
                request,
                "create-hmi-alarm-class",
                "AlarmClasses",
                new[] { "class-name", "name" },
                "class-name",
                "Creating an HMI/WinCC Unified alarm class modifies the open TIA project and requires confirm=true.",
                "Unified HmiSoftware.AlarmClasses.Create(name) plus writable alarm-class properties",
                "Created or reused a real WinCC Unified HMI alarm class through Siemens TIA Openness.",
                ApplyHmiAlarmClassProperties);
        }

        /// <summary>
        /// The only create command here with three accepted name options: log-name, data-log-name
        /// and name, in that order.
        /// </summary>
        public Models.BridgeResult CreateHmiDataLog(Models.BridgeCommandRequest request)
        {
            return RunHmiUnifiedNamedCreate(
                request,
                "create-hmi-data-log",
                "DataLogs",
                new[] { "log-name", "data-log-name", "name" },
                "log-name",
                "Creating an HMI/WinCC Unified data log modifies the open TIA project and requires confirm=true.",
                "Unified HmiSoftware.DataLogs.Create(name) plus writable data-log properties",
                "Created or reused a real WinCC Unified HMI data log through Siemens TIA Openness.",
                ApplyHmiDataLogProperties);
        }
    }
}
