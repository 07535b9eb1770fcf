/*
 * Runs six bridge commands against the TIA project that is already open, reaching every project
 * object through reflection-based helpers instead of typed calls. One command is a read-only IP
 * address scan; the others move a device item or create HMI connections, screens, screen items,
 * tag tables and tags. Each command attaches through _runtime.AttachAndGetOpenProject, returns
 * ToFailure on a failed attach, and wraps the remaining work in try/catch so errors come back as a
 * BridgeResult.Failure with a command-specific code rather than as exceptions. The changing
 * commands need confirm=true, and the HMI ones refuse any target whose kind is not unified_hmi.
 * The HMI create commands look an object up by name and reuse it when found (screens and screen
 * items unless replace is set), then pass optional properties to setters that fill shared applied
 * and skipped dictionaries, and only then show in editor and save if asked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EvdeVik.TiaOpennessBridge.Models;

namespace EvdeVik.TiaOpennessBridge.Private.Classic
{
    internal sealed partial class ClassicSingleDllAdapter : IPrivateTiaAdapter
    {
        /// <summary>
        /// Collects every non-blank node address in the project, grouped by address, and reports
        /// each address held more than once. It only reads the project, so it asks for no
        /// confirm=true and never saves.
        /// </summary>
        public BridgeResult DetectIpConflicts(BridgeCommandRequest request)
        {
            ProjectContext projectContext = _runtime.AttachAndGetOpenProject(request);
            // A failed attach returns before the try block, so attach errors never reach the catch
            // below and keep the shape that ToFailure builds.
            if (!projectContext.Ok)
                return projectContext.ToFailure("detect-ip-conflicts");

            try
            {
                // Addresses are the keys and the owning device-item paths are the values.
                // OrdinalIgnoreCase makes addresses that differ only in letter case share one key.
                Dictionary<string, List<string>> addresses = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

                foreach (object device in DynamicEnumerable(projectContext.Project, "Devices"))
                {
                    string deviceName = GetStringProperty(device, "Name");
                    foreach (DeviceItemMatch item in EnumerateDeviceItems(device))
                    {
                        // A null container from SafeGetObject means this device item exposes no
                        // interfaces to read, so the item is skipped and the scan goes on.
                        object netIfContainer = SafeGetObject(() => GetProperty(item.Item, "NetworkInterfaces"));
                        if (netIfContainer == null)
                            continue;

                        foreach (object netIf in SafeEnumerable(netIfContainer))
                        {
                            object nodesContainer = SafeGetObject(() => GetProperty(netIf, "Nodes"));
                            if (nodesContainer == null)
                                continue;

                            foreach (object node in SafeEnumerable(nodesContainer))
                            {
                                // Blank or whitespace-only addresses are ignored, so nodes without
                                // an assigned address never count toward a conflict.
                                string address = SafeGet(() => Convert.ToString(GetProperty(node, "Address")));
                                if (string.IsNullOrWhiteSpace(address))
                                    continue;

                                // The path names the device item, not the interface or node. Two
                                // nodes on the same device item that share an address add the same
                                // path twice, and that address still counts as a conflict because
                                // only the list length is checked.
                                string path = CombinePath(deviceName, "DeviceItems", item.Path);
                                if (!addresses.ContainsKey(address))
                                    addresses[address] = new List<string>();
                                addresses[address].Add(path);
                            }
                        }
                    }
                }

                object[] conflicts = addresses
                    .Where(kvp => kvp.Value.Count > 1)
                    .Select(kvp => new
                    {
                        address = kvp.Key,
                        devices = kvp.Value.ToArray()
                    })
                    .ToArray();

                return BridgeResult.Success(
                    "detect-ip-conflicts",
                    new
                    {
                        capabilityId = "evdevik.tia-openness-bridge.detect-ip-conflicts.v1",
                        adapterId = AdapterId,
                        projectAlreadyOpen = projectContext.ProjectName,
                        conflictCount = conflicts.Length,
                        conflicts = conflicts,
                        method = "Manual traversal of Device.DeviceItems[].NetworkInterfaces[].Nodes[].Address",
                        notes = "Detected IP address conflicts by reading network node addresses through Siemens Openness."
                    },
                    "ok");
            }
            catch (Exception exception)
            {
                // An exception that escapes the Safe helpers throws away every address collected
                // so far and returns one failure with no partial list.
                return BridgeResult.Failure(
                    "detect-ip-conflicts",
                    "TIA_DETECT_IP_CONFLICTS_FAILED",
                    exception.Message,
                    RuntimeDetails(request, exception),
                    "failed");
            }
        }

        /// <summary>
        /// Resolves the source and target engineering objects from their paths and calls the
        /// source's one-argument Move method through reflection, with the target object as the
        /// argument.
        /// </summary>
        public BridgeResult MoveDeviceItem(BridgeCommandRequest request)
        {
            ProjectContext projectContext = _runtime.AttachAndGetOpenProject(request);
            if (!projectContext.Ok)
                return projectContext.ToFailure("move-device-item");

            try
            {
                // Unlike the HMI commands, this one attaches to TIA before it checks confirm=true,
                // so a missing confirmation is reported only after a successful attach.
                if (!Confirmed(request))
                    return ConfirmationRequired("move-device-item", "Moving device items modifies hardware configuration and requires confirm=true.");

                string sourcePath = request.Get("source-path");
                string targetPath = request.Get("target-path");

                // Both paths are checked before either one is resolved, so the missing-option
                // error names the pair together.
                if (string.IsNullOrWhiteSpace(sourcePath) || string.IsNullOrWhiteSpace(targetPath))
                    return MissingOption("move-device-item", "source-path and target-path");

                // The source is resolved first; a bad source path returns its error without the
                // target being looked at.
                ResolvedObject sourceItem = ResolveEngineeringObject(projectContext.Project, sourcePath);
                if (!sourceItem.Ok)
                    return sourceItem.Error;

                ResolvedObject targetItem = ResolveEngineeringObject(projectContext.Project, targetPath);
                if (!targetItem.Ok)
                    return targetItem.Error;

                // The method is chosen by name and parameter count only, from the runtime type's
                // public methods. If several one-argument Move overloads exist, the first one
                // GetMethods lists is taken. A target of a type the parameter does not accept
                // makes Invoke throw an ArgumentException, which the general catch reports.
                MethodInfo moveMethod = sourceItem.Object.GetType().GetMethods()
                    .Where(m => m.Name == "Move")
                    .FirstOrDefault(m => m.GetParameters().Length == 1);

                if (moveMethod == null)
                    return BridgeResult.Failure(
                        "move-device-item",
                        "TIA_MOVE_NOT_SUPPORTED",
                        "DeviceItem.Move() method not found. Move operation may not be supported by this API version or device type.",
                        RuntimeDetails(request, null),
                        "failed");

                // Exceptions raised inside Move arrive wrapped in a TargetInvocationException and
                // are handled by the first catch.
                moveMethod.Invoke(sourceItem.Object, new object[] { targetItem.Object });

                // The save runs only after Move returns. Without save-project the change stays in
                // the open project unsaved.
                if (ParseBool(request.Get("save-project")))
                    InvokeNoArg(projectContext.Project, "Save");

                return BridgeResult.Success(
                    "move-device-item",
                    new
                    {
                        capabilityId = "evdevik.tia-openness-bridge.move-device-item.v1",
                        adapterId = AdapterId,
                        projectAlreadyOpen = projectContext.ProjectName,
                        sourcePathResolved = sourceItem.Path,
                        targetPathResolved = targetItem.Path,
                        method = "DeviceItem.Move(targetLocation)",
                        notes = "Moved device item in hardware configuration using Siemens Openness. Required confirm=true."
                    },
                    "ok");
            }
            catch (TargetInvocationException exception)
            {
                // The inner exception carries the error raised inside the invoked call, so its
                // message and details are reported instead of the reflection wrapper's generic
                // text. The wrapper is used only when it has no inner exception.
                return BridgeResult.Failure(
                    "move-device-item",
                    "TIA_MOVE_DEVICE_ITEM_INVOCATION_FAILED",
                    exception.InnerException != null ? exception.InnerException.Message : exception.Message,
                    RuntimeDetails(request, exception.InnerException ?? exception),
                    "failed");
            }
            catch (Exception exception)
            {
                return BridgeResult.Failure(
                    "move-device-item",
                    "TIA_MOVE_DEVICE_ITEM_FAILED",
                    exception.Message,
                    RuntimeDetails(request, exception),
                    "failed");
            }
        }

        /// <summary>
        /// Checks the name and confirmation before attaching, so a bad request fails without
        /// touching TIA. connection-name falls back to name only when it is absent (null); an empty
        /// connection-name does not fall back and is rejected.
        /// </summary>
        public BridgeResult CreateHmiConnection(BridgeCommandRequest request)
        {
            string connectionName = request.Get("connection-name") ?? request.Get("name");
            if (string.IsNullOrWhiteSpace(connectionName))
                return MissingOption("create-hmi-connection", "connection-name");

            if (!Confirmed(request))
                return ConfirmationRequired("create-hmi-connection", "Creating an HMI/WinCC connection modifies the open TIA project and requires confirm=true.");

            ProjectContext projectContext = _runtime.AttachAndGetOpenProject(request);
            if (!projectContext.Ok)
                return projectContext.ToFailure("create-hmi-connection");

            try
            {
                HmiTargetResult targetResult = ResolveHmiSoftwareTarget(projectContext.Project, request, true);
                if (!targetResult.Ok)
                    return targetResult.Error;

                object hmiSoftware = targetResult.Target.Software;
                // Only Unified HMI targets are changed. Any other kind returns the not-enabled
                // result before anything is created.
                if (targetResult.Target.HmiKind != "unified_hmi")
                    return ClassicHmiDirectMutationNotEnabled("create-hmi-connection", targetResult.Target.HmiKind);

                object connections = GetProperty(hmiSoftware, "Connections");
                // Reuse by name: an existing connection is kept and gets the supplied properties
                // written again; otherwise Create(name) is invoked on the Connections collection.
                // alreadyExists tells the caller which of the two happened.
                object existing = FindByName(SafeEnumerable(connections), connectionName);
                bool alreadyExists = existing != null;
                object connection = existing ?? InvokeCreateByName(connections, connectionName);

                // The setters below fill applied and skipped, and both are returned as they are in
                // the result, so the caller sees which requested properties were written and which
                // were not.
                Dictionary<string, object> applied = new Dictionary<string, object>();
                Dictionary<string, string> skipped = new Dictionary<string, string>();
                // driver is an alias for communication-driver and is read only when the longer
                // option is absent.
                SetOptionalString(connection, "CommunicationDriver", request.Get("communication-driver") ?? request.Get("driver"), applied, skipped);
                SetOptionalBool(connection, "DisabledAtStartup", request.Get("disabled-at-startup"), applied, skipped);
                SetOptionalString(connection, "InitialAddress", request.Get("initial-address"), applied, skipped);
                ApplyNamedDriverProperties(connection, request.Get("driver-properties"), applied, skipped);

                // ShowInEditor and Save run after every property write. If either one throws, the
                // catch reports failure even though the connection already exists in the project.
                if (ParseBool(request.Get("show-in-editor")))
                    InvokeNoArg(connection, "ShowInEditor");
                if (ParseBool(request.Get("save-project")))
                    InvokeNoArg(projectContext.Project, "Save");

                // The reported path joins the device name, HMI, Connections and the Name read back
                // from the object, not the requested name. showInEditor and savedProject read the
                // request options again, so they echo what was asked.
                return BridgeResult.Success(
                    "create-hmi-connection",
                    new
                    {
                        capabilityId = "evdevik.tia-openness-bridge.create-hmi-connection.v1",
                        adapterId = AdapterId,
                        projectAlreadyOpen = projectContext.ProjectName,
                        target = ReadHmiTargetSummary(targetResult.Target),
                        connection = SummarizeHmiConnection(connection, CombinePath(targetResult.Target.DeviceName, "HMI", "Connections", GetStringProperty(connection, "Name")), targetResult.Target.HmiKind),
                        alreadyExists = alreadyExists,
                        applied = applied,
                        skipped = skipped,
                        showInEditor = ParseBool(request.Get("show-in-editor")),
                        savedProject = ParseBool(request.Get("save-project")),
                        method = "Unified HmiSoftware.Connections.Create(name) plus writable connection properties",
                        notes = "Created or reused a real WinCC Unified HMI connection through Siemens TIA Openness."
                    },
                    "ok");
            }
            catch (TargetInvocationException exception)
            {
                return BridgeResult.Failure(
                    "create-hmi-connection",
                    "TIA_HMI_CONNECTION_CREATE_INVOCATION_FAILED",
                    exception.InnerException != null ? exception.InnerException.Message : exception.Message,
                    RuntimeDetails(request, exception.InnerException ?? exception),
                    "failed");
            }
            catch (Exception exception)
            {
                return BridgeResult.Failure(
                    "create-hmi-connection",
                    "TIA_HMI_CONNECTION_CREATE_FAILED",
                    exception.Message,
                    RuntimeDetails(request, exception),
                    "failed");
            }
        }

        /// <summary>
        /// Creates or reuses a screen named screen-name in the screen composition chosen by
        /// folder-path. With replace=true, an existing screen of that name is deleted and created
        /// again.
        /// </summary>
        public BridgeResult CreateHmiScreen(BridgeCommandRequest request)
        {
            string screenName = request.Get("screen-name") ?? request.Get("name");
            if (string.IsNullOrWhiteSpace(screenName))
                return MissingOption("create-hmi-screen", "screen-name");

            if (!Confirmed(request))
                return ConfirmationRequired("create-hmi-screen", "Creating an HMI/WinCC screen modifies the open TIA project and requires confirm=true.");

            ProjectContext projectContext = _runtime.AttachAndGetOpenProject(request);
            if (!projectContext.Ok)
                return projectContext.ToFailure("create-hmi-screen");

            try
            {
                HmiTargetResult targetResult = ResolveHmiSoftwareTarget(projectContext.Project, request, true);
                if (!targetResult.Ok)
                    return targetResult.Error;

                if (targetResult.Target.HmiKind != "unified_hmi")
                    return ClassicHmiDirectMutationNotEnabled("create-hmi-screen", targetResult.Target.HmiKind);

                // folder-path wins over group-path, and an empty string is passed when neither is
                // given. The device-based Screens path is passed along as well.
                string folderPath = request.Get("folder-path") ?? request.Get("group-path") ?? string.Empty;
                HmiCompositionTarget compositionTarget = ResolveHmiScreenImportComposition(targetResult.Target.Software, folderPath, CombinePath(targetResult.Target.DeviceName, "HMI", "Screens"));
                if (!compositionTarget.Ok)
                    return compositionTarget.Error;

                // The name is searched only within the chosen composition, so a same-named screen
                // in another folder is not found and a new one is created here.
                object existing = FindByName(SafeEnumerable(compositionTarget.Composition), screenName);
                // Here the delete depends only on replace. The old screen is therefore gone before
                // Create runs, and if Create then throws, the catch reports failure with the old
                // screen not put back.
                if (existing != null && ParseBool(request.Get("replace")))
                    DeleteEngineeringObject(existing);

                // alreadyExists records the state before any delete, so it stays true for a
                // replaced screen. The replaced field in the result tells reuse apart from
                // replacement: existing without replace gives true/false, existing with replace
                // gives true/true, and a new screen gives false/false.
                bool alreadyExists = existing != null;
                object screen = existing != null && !ParseBool(request.Get("replace"))
                    ? existing
                    : InvokeCreateByName(compositionTarget.Composition, screenName);

                Dictionary<string, object> applied = new Dictionary<string, object>();
                Dictionary<string, string> skipped = new Dictionary<string, string>();
                // Width and Height go through the unsigned-integer setter and Title through the
                // multilingual-text setter. Each one records its outcome in applied or skipped.
                SetOptionalUInt32(screen, "Width", request.Get("width"), applied, skipped);
                SetOptionalUInt32(screen, "Height", request.Get("height"), applied, skipped);
                SetOptionalMultilingualText(screen, "Title", request.Get("title"), applied, skipped);

                if (ParseBool(request.Get("show-in-editor")))
                    InvokeNoArg(screen, "ShowInEditor");
                if (ParseBool(request.Get("save-project")))
                    InvokeNoArg(projectContext.Project, "Save");

                // The reported screen path is the composition path plus the name read back from
                // the screen object.
                return BridgeResult.Success(
                    "create-hmi-screen",
                    new
                    {
                        capabilityId = "evdevik.tia-openness-bridge.create-hmi-screen.v1",
                        adapterId = AdapterId,
                        projectAlreadyOpen = projectContext.ProjectName,
                        target = ReadHmiTargetSummary(targetResult.Target),
                        screen = SummarizeHmiObject(screen, CombinePath(compositionTarget.Path, GetStringProperty(screen, "Name")), "hmi_screen", targetResult.Target.HmiKind),
                        alreadyExists = alreadyExists,
                        replaced = existing != null && ParseBool(request.Get("replace")),
                        applied = applied,
                        skipped = skipped,
                        showInEditor = ParseBool(request.Get("show-in-editor")),
                        savedProject = ParseBool(request.Get("save-project")),
                        method = "Unified HmiSoftware.Screens.Create(name) or ScreenGroups/*/Screens.Create(name)",
                        notes = "Created or reused a real WinCC Unified HMI screen through Siemens TIA Openness."
                    },
                    "ok");
            }
            catch (TargetInvocationException exception)
            {
                return BridgeResult.Failure(
                    "create-hmi-screen",
                    "TIA_HMI_SCREEN_CREATE_INVOCATION_FAILED",
                    exception.InnerException != null ? exception.InnerException.Message : exception.Message,
                    RuntimeDetails(request, exception.InnerException ?? exception),
                    "failed");
            }
            catch (Exception exception)
            {
                return BridgeResult.Failure(
                    "create-hmi-screen",
                    "TIA_HMI_SCREEN_CREATE_FAILED",
                    exception.Message,
                    RuntimeDetails(request, exception),
                    "failed");
            }
        }

        /// <summary>
        /// Adds an item of the named type to an existing screen given by screen-path, and finds the
        /// HMI software from that path rather than from target options. screen-path, item-name,
        /// item-type and confirm=true are checked in that order before attaching, so only the first
        /// missing one is reported.
        /// </summary>
        public BridgeResult CreateHmiScreenItem(BridgeCommandRequest request)
        {
            string screenPath = request.Get("screen-path");
            string itemName = request.Get("item-name") ?? request.Get("name");
            string itemType = request.Get("item-type") ?? request.Get("type");

            if (string.IsNullOrWhiteSpace(screenPath))
                return MissingOption("create-hmi-screen-item", "screen-path");
            if (string.IsNullOrWhiteSpace(itemName))
                return MissingOption("create-hmi-screen-item", "item-name");
            if (string.IsNullOrWhiteSpace(itemType))
                return MissingOption("create-hmi-screen-item", "item-type");
            if (!Confirmed(request))
                return ConfirmationRequired("create-hmi-screen-item", "Creating an HMI/WinCC screen item modifies the open TIA project and requires confirm=true.");

            ProjectContext projectContext = _runtime.AttachAndGetOpenProject(request);
            if (!projectContext.Ok)
                return projectContext.ToFailure("create-hmi-screen-item");

            try
            {
                ResolvedObject screen = ResolveHmiObject(projectContext.Project, screenPath);
                if (!screen.Ok)
                    return screen.Error;
                // The resolved path may name another kind of HMI object, so anything that is not a
                // screen is rejected. The requested path, the resolved kind and the resolved path
                // are echoed back for diagnosis.
                if (screen.Kind != "hmi_screen")
                    return BridgeResult.Failure("create-hmi-screen-item", "TIA_HMI_SCREEN_REQUIRED", "screen-path must resolve to a concrete HMI screen.", new { requestedScreenPath = screenPath, resolvedKind = screen.Kind, resolvedPath = screen.Path }, "failed");

                // The owning HMI software is found again from the resolved screen path, so the
                // Unified-only check applies to the device that holds the screen.
                HmiTargetResult targetResult = ResolveHmiSoftwareTargetForPath(projectContext.Project, screen.Path);
                if (!targetResult.Ok)
                    return targetResult.Error;
                if (targetResult.Target.HmiKind != "unified_hmi")
                    return ClassicHmiDirectMutationNotEnabled("create-hmi-screen-item", targetResult.Target.HmiKind);

                object screenItems = GetProperty(screen.Object, "ScreenItems");
                object existing = FindByName(SafeEnumerable(screenItems), itemName);
                // With replace=true the existing item is deleted first, and its name is then free
                // for the create call below. "existing" is a reference to a deleted object after
                // this, so it is only compared with null later. An item-type that names no screen
                // item type deletes nothing; the create call below then fails on it.
                if (existing != null && ParseBool(request.Get("replace")) && ResolveHmiScreenItemType(itemType) != null)
                    DeleteEngineeringObject(existing);

                bool alreadyExists = existing != null;
                // A new item is made by InvokeHmiScreenItemCreate from the item-type text. A
                // reused item keeps its own type even when item-type names a different one.
                object item = existing != null && !ParseBool(request.Get("replace"))
                    ? existing
                    : InvokeHmiScreenItemCreate(screenItems, itemType, itemName);

                Dictionary<string, object> applied = new Dictionary<string, object>();
                Dictionary<string, string> skipped = new Dictionary<string, string>();
                // Every setter is called whether or not the item type has that property. Which
                // writes took effect is read afterwards from applied and skipped.
                SetOptionalInt32(item, "Left", request.Get("left"), applied, skipped);
                SetOptionalInt32(item, "Top", request.Get("top"), applied, skipped);
                SetOptionalUInt32(item, "Width", request.Get("width"), applied, skipped);
                SetOptionalUInt32(item, "Height", request.Get("height"), applied, skipped);
                SetOptionalBool(item, "Visible", request.Get("visible"), applied, skipped);
                SetOptionalBool(item, "Enabled", request.Get("enabled"), applied, skipped);
                SetOptionalSingle(item, "Opacity", request.Get("opacity"), applied, skipped);
                SetOptionalMultilingualText(item, "Text", request.Get("text"), applied, skipped);
                SetOptionalMultilingualText(item, "AlternateText", request.Get("alternate-text"), applied, skipped);
                SetOptionalString(item, "ProcessValue", request.Get("process-value"), applied, skipped);
                SetOptionalString(item, "OutputFormat", request.Get("output-format"), applied, skipped);
                SetOptionalString(item, "Graphic", request.Get("graphic"), applied, skipped);
                SetOptionalString(item, "AlternateGraphic", request.Get("alternate-graphic"), applied, skipped);
                // The binding value is offered to four candidate property names through
                // SetOptionalStringFirstAvailable. tag, tag-name and hmi-tag are aliases in that
                // priority order.
                SetOptionalStringFirstAvailable(item, new[] { "Tag", "TagName", "ProcessTag", "ProcessValueTag" }, request.Get("tag") ?? request.Get("tag-name") ?? request.Get("hmi-tag"), applied, skipped);

                // The editor opened is the screen's, not the new item's.
                if (ParseBool(request.Get("show-in-editor")))
                    InvokeNoArg(screen.Object, "ShowInEditor");
                if (ParseBool(request.Get("save-project")))
                    InvokeNoArg(projectContext.Project, "Save");

                // The same alias chain is read again, so the binding check uses exactly the value
                // that was offered to the setter above.
                string requestedHmiTag = request.Get("tag") ?? request.Get("tag-name") ?? request.Get("hmi-tag");
                // hmiTagBindingApplied is null when no tag was supplied and is otherwise the
                // negation of hmiTagSkipped. The same pair is passed to
                // ApplyBindingSkippedDowngrade, which takes the finished success result and
                // returns the result that is sent back.
                bool hmiTagSkipped = SuppliedBindingLandedInSkipped(requestedHmiTag, skipped, "Tag", "TagName", "ProcessTag", "ProcessValueTag");
                return ApplyBindingSkippedDowngrade(BridgeResult.Success(
                    "create-hmi-screen-item",
                    new
                    {
                        capabilityId = "evdevik.tia-openness-bridge.create-hmi-screen-item.v1",
                        adapterId = AdapterId,
                        projectAlreadyOpen = projectContext.ProjectName,
                        screenPath = screen.Path,
                        item = SummarizeHmiScreenItem(item, CombinePath(screen.Path, "Items", GetStringProperty(item, "Name"))),
                        alreadyExists = alreadyExists,
                        replaced = existing != null && ParseBool(request.Get("replace")),
                        applied = applied,
                        skipped = skipped,
                        hmiTagBindingApplied = string.IsNullOrWhiteSpace(requestedHmiTag) ? (bool?)null : !hmiTagSkipped,
                        showInEditor = ParseBool(request.Get("show-in-editor")),
                        savedProject = ParseBool(request.Get("save-project")),
                        method = "Unified HmiScreen.ScreenItems.Create<T>(name) with reflected item type",
                        notes = "Created or reused a real WinCC Unified HMI screen item through Siemens TIA Openness. Bindings/events are only reported if writable properties were applied."
                    },
                    "ok"), requestedHmiTag, hmiTagSkipped);
            }
            catch (TargetInvocationException exception)
            {
                return BridgeResult.Failure("create-hmi-screen-item", "TIA_HMI_SCREEN_ITEM_CREATE_INVOCATION_FAILED", exception.InnerException != null ? exception.InnerException.Message : exception.Message, RuntimeDetails(request, exception.InnerException ?? exception), "failed");
            }
            catch (Exception exception)
            {
                return BridgeResult.Failure("create-hmi-screen-item", "TIA_HMI_SCREEN_ITEM_CREATE_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

        /// <summary>
        /// Creates or reuses a tag table by name in the tag-table composition chosen by
        /// folder-path. Unlike screens there is no replace option, and no properties are written.
        /// table-name falls back to tag-table-name and then to name.
        /// </summary>
        public BridgeResult CreateHmiTagTable(BridgeCommandRequest request)
        {
            string tableName = request.Get("table-name") ?? request.Get("tag-table-name") ?? request.Get("name");
            if (string.IsNullOrWhiteSpace(tableName))
                return MissingOption("create-hmi-tag-table", "table-name");
            if (!Confirmed(request))
                return ConfirmationRequired("create-hmi-tag-table", "Creating an HMI/WinCC tag table modifies the open TIA project and requires confirm=true.");

            ProjectContext projectContext = _runtime.AttachAndGetOpenProject(request);
            if (!projectContext.Ok)
                return projectContext.ToFailure("create-hmi-tag-table");

            try
            {
                HmiTargetResult targetResult = ResolveHmiSoftwareTarget(projectContext.Project, request, true);
                if (!targetResult.Ok)
                    return targetResult.Error;
                if (targetResult.Target.HmiKind != "unified_hmi")
                    return ClassicHmiDirectMutationNotEnabled("create-hmi-tag-table", targetResult.Target.HmiKind);

                string folderPath = request.Get("folder-path") ?? request.Get("group-path") ?? string.Empty;
                // The composition limits where the name is searched, so a table with the same name
                // under another group is not treated as existing.
                HmiCompositionTarget compositionTarget = ResolveHmiTagImportComposition(targetResult.Target.Software, folderPath, CombinePath(targetResult.Target.DeviceName, "HMI", "TagTables"));
                if (!compositionTarget.Ok)
                    return compositionTarget.Error;

                object existing = FindByName(SafeEnumerable(compositionTarget.Composition), tableName);
                bool alreadyExists = existing != null;
                object table = existing ?? InvokeCreateByName(compositionTarget.Composition, tableName);

                if (ParseBool(request.Get("show-in-editor")))
                    InvokeNoArg(table, "ShowInEditor");
                if (ParseBool(request.Get("save-project")))
                    InvokeNoArg(projectContext.Project, "Save");

                // The reported table path is the composition path plus the name read back from the
                // table.
                return BridgeResult.Success(
                    "create-hmi-tag-table",
                    new
                    {
                        capabilityId = "evdevik.tia-openness-bridge.create-hmi-tag-table.v1",
                        adapterId = AdapterId,
                        projectAlreadyOpen = projectContext.ProjectName,
                        target = ReadHmiTargetSummary(targetResult.Target),
                        tagTable = SummarizeHmiTagTable(table, CombinePath(compositionTarget.Path, GetStringProperty(table, "Name")), targetResult.Target.HmiKind, true),
                        alreadyExists = alreadyExists,
                        showInEditor = ParseBool(request.Get("show-in-editor")),
                        savedProject = ParseBool(request.Get("save-project")),
                        method = "Unified HmiSoftware.TagTables.Create(name) or TagTableGroups/*/TagTables.Create(name)",
                        notes = "Created or reused a real WinCC Unified HMI tag table through Siemens TIA Openness."
                    },
                    "ok");
            }
            catch (TargetInvocationException exception)
            {
                return BridgeResult.Failure("create-hmi-tag-table", "TIA_HMI_TAG_TABLE_CREATE_INVOCATION_FAILED", exception.InnerException != null ? exception.InnerException.Message : exception.Message, RuntimeDetails(request, exception.InnerException ?? exception), "failed");
            }
            catch (Exception exception)
            {
                return BridgeResult.Failure("create-hmi-tag-table", "TIA_HMI_TAG_TABLE_CREATE_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

        /// <summary>
        /// Adds or reuses a tag inside an existing tag table; the table is never created here.
        /// Unlike the tag-table command, the bare name option means the tag name here, and the
        /// table name comes only from table-name or tag-table-name.
        /// </summary>
        public BridgeResult CreateHmiTag(BridgeCommandRequest request)
        {
            string tableName = request.Get("table-name") ?? request.Get("tag-table-name");
            string tagName = request.Get("tag-name") ?? request.Get("name");
            if (string.IsNullOrWhiteSpace(tableName))
                return MissingOption("create-hmi-tag", "table-name");
            if (string.IsNullOrWhiteSpace(tagName))
                return MissingOption("create-hmi-tag", "tag-name");
            if (!Confirmed(request))
                return ConfirmationRequired("create-hmi-tag", "Creating an HMI/WinCC tag modifies the open TIA project and requires confirm=true.");

            ProjectContext projectContext = _runtime.AttachAndGetOpenProject(request);
            if (!projectContext.Ok)
                return projectContext.ToFailure("create-hmi-tag");

            try
            {
                HmiTargetResult targetResult = ResolveHmiSoftwareTarget(projectContext.Project, request, true);
                if (!targetResult.Ok)
                    return targetResult.Error;
                if (targetResult.Target.HmiKind != "unified_hmi")
                    return ClassicHmiDirectMutationNotEnabled("create-hmi-tag", targetResult.Target.HmiKind);

                string folderPath = request.Get("folder-path") ?? request.Get("group-path") ?? string.Empty;
                // A null return means no table matched the name within the given folder path. The
                // failure echoes both values so the caller can see which lookup came up empty.
                object tagTable = ResolveHmiTagTableForMutation(targetResult.Target.Software, tableName, folderPath);
                if (tagTable == null)
                    return BridgeResult.Failure("create-hmi-tag", "TIA_HMI_TAG_TABLE_NOT_FOUND", "The requested HMI tag table was not found. Create it first or pass the correct group path.", new { tableName = tableName, folderPath = folderPath }, "failed");

                object tags = GetProperty(tagTable, "Tags");
                object existing = FindByName(SafeEnumerable(tags), tagName);
                bool alreadyExists = existing != null;
                // On reuse, the supplied properties are written onto the existing tag, so running
                // the command again with other options updates the tag instead of failing.
                object tag = existing ?? InvokeCreateByName(tags, tagName);

                Dictionary<string, object> applied = new Dictionary<string, object>();
                Dictionary<string, string> skipped = new Dictionary<string, string>();
                // DataType and Connection are written through the plain string setter, while Scope
                // goes through SetOptionalEnumOrString. Options left out are passed on as null to
                // the setters.
                SetOptionalString(tag, "DataType", request.Get("data-type") ?? request.Get("datatype"), applied, skipped);
                SetOptionalString(tag, "Connection", request.Get("connection") ?? request.Get("connection-name"), applied, skipped);
                SetOptionalEnumOrString(tag, "Scope", request.Get("scope"), applied, skipped);
                // plc-tag, plc-tag-path and address are aliases in that priority order. The first
                // non-null one is offered to the candidate properties PlcTag, TagAddress and
                // Address.
                SetOptionalStringFirstAvailable(tag, new[] { "PlcTag", "TagAddress", "Address" }, request.Get("plc-tag") ?? request.Get("plc-tag-path") ?? request.Get("address"), applied, skipped);
                SetOptionalBool(tag, "LinearScaling", request.Get("linear-scaling"), applied, skipped);
                SetOptionalBool(tag, "Persistent", request.Get("persistent"), applied, skipped);
                SetOptionalPlainMultilingualText(tag, "Comment", request.Get("comment"), applied, skipped);

                // The editor opened is the tag table's, not the tag's.
                if (ParseBool(request.Get("show-in-editor")))
                    InvokeNoArg(tagTable, "ShowInEditor");
                if (ParseBool(request.Get("save-project")))
                    InvokeNoArg(projectContext.Project, "Save");

                // Read again with the same alias chain as the setter above, so the link check
                // matches the value that was offered.
                string requestedPlcTag = request.Get("plc-tag") ?? request.Get("plc-tag-path") ?? request.Get("address");
                bool plcLinkSkipped = SuppliedBindingLandedInSkipped(requestedPlcTag, skipped, "PlcTag", "TagAddress", "Address");
                // The tag path joins the device name, HMI, TagTables, the folder path after
                // NormalizeObjectPath, and the table and tag names read back. plcTagLinkApplied
                // follows the same null-or-negation rule as hmiTagBindingApplied in the
                // screen-item command, and the same pair feeds ApplyBindingSkippedDowngrade.
                return ApplyBindingSkippedDowngrade(BridgeResult.Success(
                    "create-hmi-tag",
                    new
                    {
                        capabilityId = "evdevik.tia-openness-bridge.create-hmi-tag.v1",
                        adapterId = AdapterId,
                        projectAlreadyOpen = projectContext.ProjectName,
                        target = ReadHmiTargetSummary(targetResult.Target),
                        tag = SummarizeHmiTag(tag, CombinePath(targetResult.Target.DeviceName, "HMI", "TagTables", NormalizeObjectPath(folderPath), GetStringProperty(tagTable, "Name"), GetStringProperty(tag, "Name")), targetResult.Target.HmiKind),
                        alreadyExists = alreadyExists,
                        applied = applied,
                        skipped = skipped,
                        plcTagLinkApplied = string.IsNullOrWhiteSpace(requestedPlcTag) ? (bool?)null : !plcLinkSkipped,
                        showInEditor = ParseBool(request.Get("show-in-editor")),
                        savedProject = ParseBool(request.Get("save-project")),
                        method = "Unified HmiTagTable.Tags.Create(name) plus writable HMI tag properties",
                        notes = "Created or reused a real WinCC Unified HMI tag through Siemens TIA Openness. PLC tag linkage is reported under applied/skipped because local TIA validates it."
                    },
                    "ok"), requestedPlcTag, plcLinkSkipped);
            }
            catch (TargetInvocationException exception)
            {
                return BridgeResult.Failure("create-hmi-tag", "TIA_HMI_TAG_CREATE_INVOCATION_FAILED", exception.InnerException != null ? exception.InnerException.Message : exception.Message, RuntimeDetails(request, exception.InnerException ?? exception), "failed");
            }
            catch (Exception exception)
            {
                // Exceptions that are not raised through a reflected invocation land here and keep
                // their own message, under the generic create-failed code.
                return BridgeResult.Failure("create-hmi-tag", "TIA_HMI_TAG_CREATE_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }
    }
}
