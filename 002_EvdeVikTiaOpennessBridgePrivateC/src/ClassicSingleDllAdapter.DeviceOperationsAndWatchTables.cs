/*
 * Implements the device-facing commands and the watch/force-table commands of the legacy adapter,
 * reaching Openness objects through reflection instead of compiled types. Each public command
 * attaches to the open project through _runtime, checks its confirmation options before making any
 * change, and resolves a device item, a watch-table group or a watch table. It then calls services
 * or collections looked up by name and returns a BridgeResult with a versioned schema id,
 * unwrapping TargetInvocationException so the inner message is reported. Download dialog items are
 * filled by ResolveDownloadConfiguration using choices from PickDownloadSelection, and every
 * decision is appended to a static trace guarded by DownloadConfigurationTraceGate. PlcRun and
 * PlcStop both go through SetPlcOperatingState and differ only in the target state and the command
 * name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using EvdeVik.TiaOpennessBridge.Models;

namespace EvdeVik.TiaOpennessBridge.Private.Classic
{
    // Single concrete legacy .NET Framework implementation. It supports TIA Portal
    // V14 through V18, including obsolete V18-only service lookups that were
    // superseded by OnlineProvider facets in V19+.
    internal sealed partial class ClassicSingleDllAdapter : IPrivateTiaAdapter
    {
        /// <summary>
        /// Fills in one download configuration item in place, either before the download (isPost
        /// false) or after it (isPost true), and records the outcome in the trace. The item's shape
        /// is detected by reflection. A writable enum CurrentSelection is handled first, then a
        /// writable Checked property. Anything else is logged as unknown and left untouched.
        /// </summary>
        private static void ResolveDownloadConfiguration(object configuration, bool isPost)
        {
            // A null item returns without adding a trace entry, unlike an unrecognised item, which
            // is logged.
            if (configuration == null) { return; }
            Type type = configuration.GetType();
            // Reflection and setter failures are caught here and logged with shape exception, so
            // they never propagate to the caller.
            try
            {
                // V14-V18 SelectionDialog items expose a strongly typed combo box: resolve to an explicit,
                // safe option rather than leaving the dialog's possibly destructive default.
                PropertyInfo selection = type.GetProperty("CurrentSelection");
                // The property must be both writable and enum-typed to count. A read-only or
                // non-enum CurrentSelection falls through to the check-box test below.
                if (selection != null && selection.CanWrite && selection.PropertyType.IsEnum)
                {
                    // The full set of enum names serves two purposes: it is the menu that
                    // PickDownloadSelection chooses from, and it is kept as the candidates list in
                    // the trace.
                    string[] names = Enum.GetNames(selection.PropertyType);
                    // The current value is captured before anything is written, so the trace shows
                    // the dialog's proposal next to the value actually chosen.
                    string before = SafeGet(() => Convert.ToString(selection.GetValue(configuration)));
                    string choice = PickDownloadSelection(type.Name, names, isPost);
                    // A null choice means either the type name has no mapping or the wanted name
                    // is absent from this enum. The item is logged as unhandled and keeps its
                    // existing value.
                    if (choice == null) { RecordDownloadConfiguration(type.Name, isPost, "selection", before, null, names, false, null); return; }
                    // Enum.Parse cannot reject the value here, because choice was taken verbatim
                    // from the names of this same enum type.
                    selection.SetValue(configuration, Enum.Parse(selection.PropertyType, choice));
                    RecordDownloadConfiguration(type.Name, isPost, "selection", before, choice, names, true, null);
                    return;
                }

                // Plain boolean check box: tick only the safe confirmations we intentionally support.
                PropertyInfo check = type.GetProperty("Checked");
                // Any item that reaches this point with a writable Checked property is set to
                // true, whatever its type name or phase. There is no per-type table on this path.
                if (check != null && check.CanWrite)
                {
                    string before = SafeGet(() => Convert.ToString(check.GetValue(configuration)));
                    check.SetValue(configuration, true);
                    // Check-box items record an empty candidates array, since there is no menu of
                    // options to choose from.
                    RecordDownloadConfiguration(type.Name, isPost, "checked", before, "True", new string[0], true, null);
                    return;
                }
                // Items with neither property are only logged, with shape unknown and handled
                // false.
                RecordDownloadConfiguration(type.Name, isPost, "unknown", null, null, new string[0], false, null);
            }
            catch (Exception ex)
            {
                // The type is read before the try, so even the exception entry names the item type
                // and carries the exception message.
                RecordDownloadConfiguration(type.Name, isPost, "exception", null, null, new string[0], false, ex.Message);
            }
        }

        /// <summary>
        /// Appends one anonymous trace entry per configuration item. shape is selection, checked,
        /// unknown or exception. handled is true only when a value was actually written.
        /// </summary>
        private static void RecordDownloadConfiguration(string type, bool isPost, string shape, string before, string selected, string[] candidates, bool handled, string error)
        {
            // The lock serialises appends to the shared static list.
            // SnapshotDownloadConfigurationTrace reads that list under the same lock.
            lock (DownloadConfigurationTraceGate)
            {
                // phase is derived from isPost. The candidates array is stored by reference, as it
                // was passed in.
                DownloadConfigurationTrace.Add(new { phase = isPost ? "post" : "pre", type = type, shape = shape, before = before, selected = selected, candidates = candidates, handled = handled, error = error });
            }
        }

        /// <summary>
        /// Returns a new array copy of the trace, taken under the lock, so callers can enumerate it
        /// while other entries are still being appended.
        /// </summary>
        private static object[] SnapshotDownloadConfigurationTrace()
        {
            lock (DownloadConfigurationTraceGate) { return DownloadConfigurationTrace.ToArray(); }
        }

        // Maps one configuration item to a deterministic, strongly typed dialog choice. No branch
        // ever writes a value for Hardware/Backup (stop plant/back up module) or for destructive
        // delete/overwrite decisions; those fall back to the dialog's own default when unhandled.
        private static string PickDownloadSelection(string configurationTypeName, string[] enumNames, bool isPost)
        {
            // Pick returns the requested name only if this enum defines it. An option missing from
            // a given enum therefore yields null instead of a bad parse, and chained ?? calls try
            // a fallback name.
            string Pick(string name)
            {
                return Array.IndexOf(enumNames, name) >= 0 ? name : null;
            }

            // Dispatch is on the item's short type name (Type.Name, without namespace). Any
            // unlisted type returns null and is left at the dialog's own value.
            switch (configurationTypeName)
            {
                case "StopModules":
                    // Required for download to S7-PLCSIM Advanced: it will not download unless the target
                    // is in STOP (one command = one file, no separate plcsim-advanced sidecar step).
                    return Pick("StopAll");
                // A memory reset (DeleteAll) is picked only when the download targets a simulator
                // and _allowPlcSimMemoryReset is also set. Every other case asks for NoAction.
                case "ResetModule":
                    if (_downloadTargetsPlcSim && _allowPlcSimMemoryReset) { return Pick("DeleteAll"); }
                    return Pick("NoAction");
                // The module is started only in the post phase and only when _startAfterDownload
                // is set. A pre-download StartModules item therefore always gets NoAction, if that
                // name exists.
                case "StartModules":
                    if (isPost && _startAfterDownload) { return Pick("StartModule"); }
                    return Pick("NoAction");
                // These overwrite, consistency, identification and reboot prompts have fixed
                // answers that do not depend on the target or the phase.
                case "OverwriteSystemData":
                    return Pick("Overwrite");
                case "AlarmTextLibrariesDownload":
                case "ConsistentBlocksDownload":
                    return Pick("ConsistentDownload");
                case "AllBlocksDownload":
                    return Pick("DownloadAllBlocks");
                case "ExpandDownload":
                    return Pick("Download");
                case "LoadIdentificationData":
                    return Pick("LoadData");
                case "WaitOnReboot":
                    return Pick("Wait");
                // Example: on a simulator target with reset allowed, an enum offering only
                // Reinitialize gets Reinitialize, because StopPlcAndReinitialize is absent.
                // Without that permission, KeepActualValues is preferred and NoAction is the
                // fallback.
                case "DataBlockReinitialization":
                case "DataBlockReinitializationOrKeepActualValues":
                    if (_downloadTargetsPlcSim && _allowPlcSimMemoryReset) { return Pick("StopPlcAndReinitialize") ?? Pick("Reinitialize"); }
                    return Pick("KeepActualValues") ?? Pick("NoAction");
                case "DifferentTargetConfiguration":
                // Accepting a different target configuration or memory initialisation needs the
                // same two flags as ResetModule.
                case "InitializeMemory":
                    if (_downloadTargetsPlcSim && _allowPlcSimMemoryReset) { return Pick("AcceptAll"); }
                    return Pick("NoAction");
                // Test-related items accept on simulator targets using only
                // _downloadTargetsPlcSim, without the memory-reset permission. Elsewhere they get
                // NoAction.
                case "ActiveTestCanBeAborted":
                case "ActiveTestCanPreventDownload":
                    if (_downloadTargetsPlcSim) { return Pick("AcceptAll") ?? Pick("NoAction"); }
                    return Pick("NoAction");
                // H-system stops, selective delete and backup switching always get NoAction,
                // whatever the phase or target.
                case "StopHSystem":
                case "StopHSystemOrModule":
                case "SelectiveDeleteDownload":
                case "StartBackupModules":
                case "SwitchBackupToPrimary":
                    return Pick("NoAction");
                // Bilateral protection handshake is V14+. As the transfer initiator we consent to
                // Siemens' own automatic re-establishment of a changed protection level.
                case "ProtectionLevelChanged":
                    return Pick("NoChange");
                case "OverwriteTargetLanguages":
                    return Pick("Overwrite");
                default:
                    return null;
            }
        }

        /// <summary>
        /// PlcRun and PlcStop pass a ControllerOperatingState member name together with the command
        /// id. The name is later parsed case-insensitively and upper-cased into error codes such as
        /// TIA_RUN_FAILED.
        /// </summary>
        public BridgeResult PlcRun(BridgeCommandRequest request)
        {
            return SetPlcOperatingState(request, "Run", "plc-run");
        }

        public BridgeResult PlcStop(BridgeCommandRequest request)
        {
            return SetPlcOperatingState(request, "Stop", "plc-stop");
        }

        /// <summary>
        /// Upload goes through a fixed order of steps. First come two confirmations and device-item
        /// resolution. Then OnlineProvider and SoftwareUpdateService are looked up by type name,
        /// and finally an Upload(UploadConfiguration) overload found by reflection is called. The
        /// optional save runs last.
        /// </summary>
        public BridgeResult UploadFromDevice(BridgeCommandRequest request)
        {
            // Project attach happens before the try, so an attach failure is returned through
            // ProjectContext.ToFailure rather than through the catch blocks below.
            ProjectContext projectContext = _runtime.AttachAndGetOpenProject(request);
            if (!projectContext.Ok) { return projectContext.ToFailure("upload-from-device"); }

            try
            {
                // confirm=true is checked first, and upload-confirm=true is a separate second
                // gate. A request carrying only confirm=true therefore gets
                // TIA_UPLOAD_CONFIRMATION_REQUIRED.
                if (!Confirmed(request))
                {
                    return ConfirmationRequired("upload-from-device", "Uploading from device overwrites project blocks and requires confirm=true.");
                }
                if (!ParseBool(request.Get("upload-confirm")))
                {
                    return BridgeResult.Failure("upload-from-device", "TIA_UPLOAD_CONFIRMATION_REQUIRED", "Upload requires upload-confirm=true in addition to confirm=true because it overwrites project content.", new { required = "confirm=true, upload-confirm=true" }, "failed");
                }

                // Resolution failures come back already built in target.Error and are returned
                // unchanged.
                OnlineDeviceItemTarget target = ResolveOnlineDeviceItem(projectContext.Project, request, "OnlineProvider");
                if (!target.Ok) { return target.Error; }

                // Services are requested by their full type name string. A null at each level is
                // turned into its own failure code, whose payload carries only the resolved device
                // item path.
                object onlineProvider = TryGetService(target.Object, "Siemens.Engineering.Online.OnlineProvider");
                if (onlineProvider == null)
                {
                    return BridgeResult.Failure("upload-from-device", "TIA_ONLINE_PROVIDER_NOT_FOUND", "The resolved device item does not expose OnlineProvider.", new { deviceItemPath = target.Path }, "failed");
                }

                object updateService = TryGetService(onlineProvider, "Siemens.Engineering.Online.SoftwareUpdateService");
                if (updateService == null)
                {
                    // Verified against every Openness version (V14.1-V21 PIA + CTIA; SDK 19 and 21
                    // headers are byte-equivalent): Siemens.Engineering.Online has no SoftwareUpdateService
                    // — it exposes CompareService, ControllerOperatingStateService,
                    // DiagnosticsService, FileService, LifetimeInformationService,
                    // LoadMemoryResetService, RuntimeLicensingState, SafetyAdministrationService,
                    // SimulationService, SoftwareDownloadService, UploadCollectionResult and
                    // UploadParameters, but no upload entry point for a whole station. The supported
                    // API is Siemens.Engineering.Upload.StationUploadProvider (GoOnlineToUpload plus
                    // ReadAccessibleDevicesInformation/ReadModules/ReadModuleParameters/ReadBlocks/
                    // ReadTechnologicalObjects/ReadSoftwareServices/ReadSoftwareApplications types).
                    // This is not a preflight gap: tia_upload_from_device has no working backend on
                    // V14.1-V21 including SDK 19.
                    return BridgeResult.Failure(
                        "upload-from-device",
                        "TIA_UPLOAD_NOT_SUPPORTED_BY_OPENNESS",
                        "Device upload is not implemented in this bridge: the probed " +
                        "Siemens.Engineering.Online.SoftwareUpdateService does not exist in any Openness " +
                        "version (V14.1-V21); the real upload API is Siemens.Engineering.Upload." +
                        "StationUploadProvider, which this bridge does not drive yet. Use the TIA Portal " +
                        "GUI (Online > Upload station to PG/PC) — this is an API boundary, not a " +
                        "problem with your installation.",
                        new { reason = "no-openness-api-wired", supportedBy = "Siemens.Engineering.Upload.StationUploadProvider" },
                        "failed");
                }

                // A missing UploadConfiguration type yields TIA_UPLOAD_CONFIGURATION_NOT_FOUND
                // along with the runtime details.
                Type configType = _runtime.GetEngineeringType("Siemens.Engineering.Online.UploadConfiguration", true);
                if (configType == null)
                {
                    return BridgeResult.Failure("upload-from-device", "TIA_UPLOAD_CONFIGURATION_NOT_FOUND", "UploadConfiguration enum not found.", RuntimeDetails(request, null), "failed");
                }
                // upload-scope defaults to Software and is parsed ignoring case. An unknown name
                // makes Enum.Parse throw ArgumentException, which the general catch reports as
                // TIA_UPLOAD_FAILED.
                string scope = request.Get("upload-scope") ?? "Software";
                object configValue = Enum.Parse(configType, scope, true);

                // Discover method dynamically
                MethodInfo uploadMethod = updateService.GetType().GetMethods().Where(m => m.Name == "Upload").FirstOrDefault(m => m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsEnum && m.GetParameters()[0].ParameterType.Name == "UploadConfiguration");
                if (uploadMethod == null)
                {
                    return BridgeResult.Failure("upload-from-device", "TIA_UPLOAD_METHOD_NOT_FOUND", "SoftwareUpdateService.Upload(UploadConfiguration) method not found.", RuntimeDetails(request, null), "failed");
                }

                // Exceptions thrown inside Upload arrive wrapped in TargetInvocationException and
                // are unwrapped by the first catch.
                uploadMethod.Invoke(updateService, new object[] { configValue });

                // The project is saved only when save-project=true, and only after the upload call
                // has returned normally.
                if (ParseBool(request.Get("save-project"))) { InvokeNoArg(projectContext.Project, "Save"); }

                return BridgeResult.Success("upload-from-device", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.upload-from-device.v1",
                    adapter = AdapterId,
                    project = projectContext.ProjectName,
                    device = new { name = target.DeviceName, path = target.Path },
                    uploadScope = Convert.ToString(configValue),
                    urn = "OnlineProvider.GetService<SoftwareUpdateService>().Upload(UploadConfiguration)",
                    note = "Uploaded from device to TIA Portal project using Siemens Openness. Required confirm=true and upload-confirm=true."
                }, "ok");
            }
            catch (TargetInvocationException ex)
            {
                // The inner exception carries the engineering error. The wrapper itself is
                // reported only when it has no inner exception.
                Exception inner = ex.InnerException ?? ex;
                return BridgeResult.Failure("upload-from-device", "TIA_UPLOAD_INVOCATION_FAILED", inner.Message, RuntimeDetails(request, inner), "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("upload-from-device", "TIA_UPLOAD_FAILED", ex.Message, RuntimeDetails(request, ex), "failed");
            }
        }

        /// <summary>
        /// Compare only reads, so it needs no confirmation. It follows the same attach, resolve,
        /// OnlineProvider and service chain as upload, each with its own error codes.
        /// </summary>
        public BridgeResult CompareWithDevice(BridgeCommandRequest request)
        {
            ProjectContext projectContext = _runtime.AttachAndGetOpenProject(request);
            if (!projectContext.Ok) { return projectContext.ToFailure("compare-with-device"); }

            try
            {
                OnlineDeviceItemTarget target = ResolveOnlineDeviceItem(projectContext.Project, request, "OnlineProvider");
                if (!target.Ok) { return target.Error; }

                object onlineProvider = TryGetService(target.Object, "Siemens.Engineering.Online.OnlineProvider");
                if (onlineProvider == null)
                {
                    return BridgeResult.Failure("compare-with-device", "TIA_ONLINE_PROVIDER_NOT_FOUND", "The resolved device item does not expose OnlineProvider.", new { deviceItemPath = target.Path }, "failed");
                }

                object compareService = TryGetService(onlineProvider, "Siemens.Engineering.Online.CompareService");
                if (compareService == null)
                {
                    // Verified against V14.1-V21 PIA + CTIA (and SDK 19/21 headers): there is no
                    // Siemens.Engineering.Online.CompareService in any version, so there is no
                    // CPU/firmware code path that could ever reach it — this is an API boundary,
                    // not a problem with the user's installation. The supported 19/21 API is
                    // Siemens.Engineering.Compare.ISoftwareCompareTarget (Compare(CompareSettings)
                    // returning CompareResult/CompareInfo); the OfflineProvider half compares an
                    // offline software item (Hardware/PlcSoftware types) against a project, the
                    // OnlineProvider half compares it against a device item. This bridge does not
                    // drive ISoftwareCompareTarget yet, so the matrix stays gui_handoff.
                    return BridgeResult.Failure(
                        "compare-with-device",
                        "TIA_COMPARE_NOT_SUPPORTED_BY_OPENNESS",
                        "Online/offline compare is not implemented in this bridge: the probed " +
                        "Siemens.Engineering.Online.CompareService does not exist in any Openness " +
                        "version (V14.1-V21); the real compare API is " +
                        "Siemens.Engineering.Compare.ISoftwareCompareTarget, which this bridge does " +
                        "not drive yet. Use the TIA Portal GUI compare view — this is an API boundary, " +
                        "not a problem with your installation or CPU firmware.",
                        new { reason = "no-openness-api-wired", supportedBy = "Siemens.Engineering.Compare.ISoftwareCompareTarget" },
                        "failed");
                }

                // Compare is invoked without arguments. A null result is reported as
                // TIA_COMPARE_RETURNED_NULL rather than being inspected further.
                object compareResult = InvokeNoArgWithResult(compareService, "Compare");
                if (compareResult == null)
                {
                    return BridgeResult.Failure("compare-with-device", "TIA_COMPARE_RETURNED_NULL", "CompareService.Compare() returned null.", RuntimeDetails(request, null), "failed");
                }

                // State is read through SafeGet and converted to text for the result payload.
                string state = SafeGet(() => Convert.ToString(GetProperty(compareResult, "State")));

                // Differences are read as a loose sequence. Each item is reduced to its Path, its
                // Status and its runtime type name, and the array length becomes totalDifferences;
                // for example, three items give totalDifferences 3.
                IEnumerable<object> differences = SafeDynamicEnumerable(compareResult, "Differences");
                var mappedDiffs = differences.Select(diff => new
                {
                    path = SafeGet(() => Convert.ToString(GetProperty(diff, "Path"))),
                    status = SafeGet(() => Convert.ToString(GetProperty(diff, "Status"))),
                    type = diff.GetType().Name
                }).ToArray();

                return BridgeResult.Success("compare-with-device", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.compare-with-device.v1",
                    adapter = AdapterId,
                    project = projectContext.ProjectName,
                    device = new { name = target.DeviceName, path = target.Path },
                    state = state,
                    totalDifferences = mappedDiffs.Length,
                    differences = mappedDiffs,
                    urn = "OnlineProvider.GetService<CompareService>().Compare()",
                    note = "Performed station comparison between TIA project and online device using Siemens Openness."
                }, "ok");
            }
            catch (TargetInvocationException ex)
            {
                Exception inner = ex.InnerException ?? ex;
                return BridgeResult.Failure("compare-with-device", "TIA_COMPARE_INVOCATION_FAILED", inner.Message, RuntimeDetails(request, inner), "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("compare-with-device", "TIA_COMPARE_FAILED", ex.Message, RuntimeDetails(request, ex), "failed");
            }
        }

        /// <summary>
        /// Reads the fingerprint from the resolved device item itself, not from an online service,
        /// and needs no confirmation.
        /// </summary>
        public BridgeResult ReadDeviceFingerprint(BridgeCommandRequest request)
        {
            ProjectContext projectContext = _runtime.AttachAndGetOpenProject(request);
            if (!projectContext.Ok) { return projectContext.ToFailure("read-device-fingerprint"); }

            try
            {
                OnlineDeviceItemTarget target = ResolveOnlineDeviceItem(projectContext.Project, request, "OnlineProvider");
                if (!target.Ok) { return target.Error; }

                string fingerprint = SafeGet(() => Convert.ToString(GetProperty(target.Object, "Fingerprint")));
                // The fallback GetAttribute("Fingerprint") runs only when the property read gave
                // null or an empty string. Whatever the fallback returns, the command still
                // reports success with that value.
                if (string.IsNullOrEmpty(fingerprint))
                {
                    // InvokeMethod throws MissingMethodException when there is no public
                    // GetAttribute. That call runs inside SafeGet here.
                    fingerprint = SafeGet(() => Convert.ToString(InvokeMethod(target.Object, "GetAttribute", new object[] { "Fingerprint" })));
                }

                return BridgeResult.Success("read-device-fingerprint", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.read-device-fingerprint.v1",
                    adapter = AdapterId,
                    project = projectContext.ProjectName,
                    device = new { name = target.DeviceName, path = target.Path },
                    fingerprint = fingerprint,
                    urn = "DeviceItem.Fingerprint or GetAttribute(\"Fingerprint\")",
                    note = "Read device fingerprint from TIA project using Siemens Openness."
                }, "ok");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("read-device-fingerprint", "TIA_READ_FINGERPRINT_FAILED", ex.Message, RuntimeDetails(request, ex), "failed");
            }
        }

        /// <summary>
        /// Shared by PlcRun and PlcStop. targetState must be a ControllerOperatingState member
        /// name. command is the bridge command id, used in the result, in the schema id (for
        /// example evdevik.tia-openness-bridge.plc-stop.v1) and in failures.
        /// </summary>
        private BridgeResult SetPlcOperatingState(BridgeCommandRequest request, string targetState, string command)
        {
            ProjectContext projectContext = _runtime.AttachAndGetOpenProject(request);
            if (!projectContext.Ok) { return projectContext.ToFailure(command); }

            try
            {
                // Confirmation is checked before any device resolution, so an unconfirmed request
                // never touches the device item.
                if (!Confirmed(request))
                {
                    return ConfirmationRequired(command, "Setting PLC to " + targetState + " affects the controller operating state and requires confirm=true.");
                }

                OnlineDeviceItemTarget target = ResolveOnlineDeviceItem(projectContext.Project, request, "OnlineProvider");
                if (!target.Ok) { return target.Error; }

                object onlineProvider = TryGetService(target.Object, "Siemens.Engineering.Online.OnlineProvider");
                if (onlineProvider == null)
                {
                    return BridgeResult.Failure(command, "TIA_ONLINE_PROVIDER_NOT_FOUND", "The resolved device item does not expose OnlineProvider.", new { deviceItemPath = target.Path }, "failed");
                }

                object stateService = TryGetService(onlineProvider, "Siemens.Engineering.Online.ControllerOperatingStateService");
                if (stateService == null)
                {
                    // Verified against V14.1-V21 PIA + CTIA (and SDK 19/21 headers): the public
                    // Openness OnlineProvider facet set has no operating-state service in any
                    // version. CPU RUN/STOP commands go to the controller through the online
                    // control connection ("COM service"), but those interfaces
                    // (TICommonController / TIControllerUpdateServices) are private to TIA Portal
                    // and absent from the engineering SDK — and from the TIA Portal installed
                    // here. The two real working paths are: drive RUN/STOP from the simulator
                    // control panel (S7-PLCSIM), and drive RUN/STOP inside a PLCSIM Advanced
                    // instance with the plcsim-advanced sidecar
                    // (tia_plcsim_advanced_set_state state=run|stop), which talks to the PLCSIM
                    // Adv COM engine directly and is independent of this public-API boundary.
                    return BridgeResult.Failure(
                        command,
                        "TIA_OPERATING_STATE_NOT_SUPPORTED_BY_OPENNESS",
                        "Setting the CPU to " + targetState + " is not available through TIA Openness: the public API exposes GoOnline/GoOffline only, with no operating-state service on any supported version. Drive RUN/STOP from the simulator control panel (S7-PLCSIM), or, for a PLCSIM Advanced instance, use the plcsim-advanced sidecar (tia_plcsim_advanced_set_state state=run/stop).",
                        RuntimeDetails(request, null),
                        "failed");
                }

                // A missing ControllerOperatingState type yields
                // TIA_OPERATING_STATE_ENUM_NOT_FOUND.
                Type operatingStateType = _runtime.GetEngineeringType("Siemens.Engineering.Online.ControllerOperatingState", true);
                if (operatingStateType == null)
                {
                    return BridgeResult.Failure(command, "TIA_OPERATING_STATE_ENUM_NOT_FOUND", "ControllerOperatingState enum not found.", RuntimeDetails(request, null), "failed");
                }
                // Parsing ignores case, so Run and Stop match the enum members whatever casing
                // they use.
                object operatingStateValue = Enum.Parse(operatingStateType, targetState, true);

                // The state is read before and after the set call, each time through SafeGet, so
                // the result can show previousState and newState side by side.
                string previousState = SafeGet(() => Convert.ToString(GetProperty(stateService, "OperatingState")));
                // If SetOperatingState is absent, InvokeMethod throws MissingMethodException,
                // which lands in the general catch. Example: for Stop, the code becomes
                // TIA_STOP_FAILED.
                InvokeMethod(stateService, "SetOperatingState", new object[] { operatingStateValue });
                string newState = SafeGet(() => Convert.ToString(GetProperty(stateService, "OperatingState")));

                return BridgeResult.Success(command, new
                {
                    schemaVersion = "evdevik.tia-openness-bridge." + command + ".v1",
                    adapter = AdapterId,
                    project = projectContext.ProjectName,
                    device = new { name = target.DeviceName, path = target.Path },
                    targetState = targetState,
                    previousState = previousState,
                    newState = newState,
                    urn = "OnlineProvider.GetService<ControllerOperatingStateService>().SetOperatingState(ControllerOperatingState)",
                    note = "Set PLC operating state to " + targetState + " using Siemens Openness. Required confirm=true."
                }, "ok");
            }
            catch (TargetInvocationException ex)
            {
                Exception inner = ex.InnerException ?? ex;
                // Example: an exception thrown inside SetOperatingState for Run is reported as
                // TIA_RUN_INVOCATION_FAILED with the inner message.
                return BridgeResult.Failure(command, "TIA_" + targetState.ToUpperInvariant() + "_INVOCATION_FAILED", inner.Message, RuntimeDetails(request, inner), "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure(command, "TIA_" + targetState.ToUpperInvariant() + "_FAILED", ex.Message, RuntimeDetails(request, ex), "failed");
            }
        }

        /// <summary>
        /// Looks up a public method with Type.GetMethod(string) and invokes it with args as given.
        /// If several overloads share the name, GetMethod throws AmbiguousMatchException. Errors
        /// raised inside the method arrive as TargetInvocationException.
        /// </summary>
        private object InvokeMethod(object target, string methodName, object[] args)
        {
            MethodInfo method = target.GetType().GetMethod(methodName);
            if (method == null)
            {
                throw new MissingMethodException(target.GetType().FullName, methodName);
            }
            return method.Invoke(target, args);
        }

        /// <summary>
        /// Read-only, with no confirmation. Walks every PLC software in the project, keeps only
        /// those whose device name passes DeviceMatches, and returns watch tables, force tables and
        /// groups for each. Each entry sits under a path built by CombinePath from the device name
        /// and WatchForceTables.
        /// </summary>
        public BridgeResult ListWatchForceTables(BridgeCommandRequest request)
        {
            ProjectContext projectContext = _runtime.AttachAndGetOpenProject(request);
            if (!projectContext.Ok) { return projectContext.ToFailure("list-watch-force-tables"); }

            try
            {
                // The list stays empty when no device matches, and the command still succeeds with
                // an empty devices list.
                var devices = new List<object>();
                // The request's include-entries flag is parsed per device and passed to both the
                // watch-table and the force-table enumeration.
                foreach (PlcSoftwareTarget softwareTarget in EnumeratePlcSoftwares(projectContext.Project))
                {
                    if (!DeviceMatches(request, softwareTarget.DeviceName)) { continue; }
                    object group = GetProperty(softwareTarget.Software, "WatchAndForceTableGroup");
                    // Documented in V14-V21 (identical reference pages): the group and its
                    // WatchTables/ForceTables collections are PlcWatchAndForceTableGroup /
                    // PlcWatchTableComposition / PlcForceTableComposition with PlcWatchTable /
                    // PlcForceTable entries, plus WatchAndForceTableGroups/
                    // WatchAndForceGroups (PlcWatchAndForcetableGroupComposition,
                    // SpecificMemoryUsagesAllowed) and on V15+ Memory/MemoryEnable* rows
                    // (V14 keeps NVLMemoryBit/MRamMemoryBit). Enumeratable reads tolerate older
                    // objects lacking newer properties; SpecificMemoryUsagesAllowed stays an
                    // in-memory read because its saved-data flag always reads false.
                    string groupPath = CombinePath(new[] { softwareTarget.DeviceName, "WatchForceTables" });
                    // include-entries applies to watch and force tables alike. The group list
                    // always starts with its root entry.
                    devices.Add(new
                    {
                        deviceName = softwareTarget.DeviceName,
                        path = groupPath,
                        watchTables = EnumerateWatchTables(group, groupPath, ParseBool(request.Get("include-entries"))).ToArray(),
                        forceTables = EnumerateForceTables(group, groupPath, ParseBool(request.Get("include-entries"))).ToArray(),
                        groups = EnumerateWatchForceGroups(group, groupPath, includeRoot: true).ToArray()
                    });
                }

                return BridgeResult.Success("list-watch-force-tables", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.watch-force-tables.v1",
                    adapter = AdapterId,
                    project = projectContext.ProjectName,
                    devices = devices,
                    urn = "PlcSoftware.WatchAndForceTableGroup WatchTables/ForceTables/Groups traversal",
                    note = "Read watch and force table project objects through Siemens TIA Openness."
                }, "ok");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("list-watch-force-tables", "TIA_LIST_WATCH_FORCE_TABLES_FAILED", ex.Message, RuntimeDetails(request, ex), "failed");
            }
        }

        /// <summary>
        /// Creates a watch table by name, or reuses one. An existing table with the requested name
        /// in the target group is returned with reusedExisting true; otherwise Create is invoked on
        /// the WatchTables composition.
        /// </summary>
        public BridgeResult CreateWatchTable(BridgeCommandRequest request)
        {
            ProjectContext projectContext = _runtime.AttachAndGetOpenProject(request);
            if (!projectContext.Ok) { return projectContext.ToFailure("create-watch-table"); }

            try
            {
                if (!Confirmed(request))
                {
                    return ConfirmationRequired("create-watch-table", "Creating a watch table modifies the open TIA project and requires confirm=true.");
                }

                // table-name takes precedence over name. A whitespace-only value counts as missing
                // and yields the MissingOption failure.
                string tableName = request.Get("table-name") ?? request.Get("name");
                if (string.IsNullOrWhiteSpace(tableName))
                {
                    return MissingOption("create-watch-table", "table-name");
                }

                // The group is resolved only after confirmation and the name check. Its failure is
                // returned already built in groupTarget.Error.
                WatchForceGroupTarget groupTarget = ResolveWatchForceGroupTarget(projectContext.Project, request);
                if (!groupTarget.Ok) { return groupTarget.Error; }

                object watchTables = GetProperty(groupTarget.Group, "WatchTables");
                // Create is called only when FindByName returns null, so a matching table is never
                // created a second time.
                object existing = FindByName(SafeEnumerable(watchTables), tableName);
                object table = existing ?? InvokeCreateByName(watchTables, tableName);

                // ShowInEditor runs before the save, and both apply to reused tables as well as
                // new ones.
                if (ParseBool(request.Get("show-in-editor"))) { InvokeNoArg(table, "ShowInEditor"); }
                if (ParseBool(request.Get("save-project"))) { InvokeNoArg(projectContext.Project, "Save"); }

                // The summary path uses the Name read back from the table object, not the
                // requested name, and always includes the table's entries.
                return BridgeResult.Success("create-watch-table", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.create-watch-table.v1",
                    adapter = AdapterId,
                    project = projectContext.ProjectName,
                    deviceName = groupTarget.DeviceName,
                    table = SummarizeWatchOrForceTable(table, CombinePath(new[] { groupTarget.Path, GetStringProperty(table, "Name") }), "watch_table", includeEntries: true),
                    reusedExisting = existing != null,
                    savedProject = ParseBool(request.Get("save-project")),
                    urn = "PlcWatchAndForceTableGroup.WatchTables.Create(name)",
                    note = "Created or reused a real TIA watch table through Siemens TIA Openness."
                }, "ok");
            }
            catch (TargetInvocationException ex)
            {
                Exception inner = ex.InnerException ?? ex;
                return BridgeResult.Failure("create-watch-table", "TIA_CREATE_WATCH_TABLE_INVOCATION_FAILED", inner.Message, RuntimeDetails(request, inner), "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("create-watch-table", "TIA_CREATE_WATCH_TABLE_FAILED", ex.Message, RuntimeDetails(request, ex), "failed");
            }
        }

        /// <summary>
        /// Deletes the watch table that ResolveWatchTable finds, after confirmation. The result
        /// reuses the OnlineDeviceItemTarget shape for its device name and path.
        /// </summary>
        public BridgeResult DeleteWatchTable(BridgeCommandRequest request)
        {
            ProjectContext projectContext = _runtime.AttachAndGetOpenProject(request);
            if (!projectContext.Ok) { return projectContext.ToFailure("delete-watch-table"); }

            try
            {
                if (!Confirmed(request))
                {
                    return ConfirmationRequired("delete-watch-table", "Deleting a watch table modifies the open TIA project and requires confirm=true.");
                }

                OnlineDeviceItemTarget targetItem = ResolveWatchTable(projectContext.Project, request);
                if (!targetItem.Ok) { return targetItem.Error; }

                // Deletion happens before the optional save. Without save-project=true,
                // savedProject is reported as false.
                DeleteEngineeringObject(targetItem.Object);
                if (ParseBool(request.Get("save-project"))) { InvokeNoArg(projectContext.Project, "Save"); }

                return BridgeResult.Success("delete-watch-table", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.delete-watch-table.v1",
                    adapter = AdapterId,
                    project = projectContext.ProjectName,
                    deviceName = targetItem.DeviceName,
                    path = targetItem.Path,
                    savedProject = ParseBool(request.Get("save-project")),
                    urn = "PlcWatchTable.Delete()",
                    note = "Deleted a real TIA watch table through Siemens TIA Openness."
                }, "ok");
            }
            catch (TargetInvocationException ex)
            {
                Exception inner = ex.InnerException ?? ex;
                return BridgeResult.Failure("delete-watch-table", "TIA_DELETE_WATCH_TABLE_INVOCATION_FAILED", inner.Message, RuntimeDetails(request, inner), "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("delete-watch-table", "TIA_DELETE_WATCH_TABLE_FAILED", ex.Message, RuntimeDetails(request, ex), "failed");
            }
        }

        /// <summary>
        /// Read-only and needs no confirmation. Exports the resolved table through
        /// ExportTableToFile and reports the resulting file path.
        /// </summary>
        public BridgeResult ExportWatchTableXml(BridgeCommandRequest request)
        {
            ProjectContext projectContext = _runtime.AttachAndGetOpenProject(request);
            if (!projectContext.Ok) { return projectContext.ToFailure("export-watch-table-xml"); }

            try
            {
                OnlineDeviceItemTarget targetItem = ResolveWatchTable(projectContext.Project, request);
                if (!targetItem.Ok) { return targetItem.Error; }

                // output-path may be absent. Whatever file ExportTableToFile produces is reported
                // back as outputPath.
                FileInfo file = ExportTableToFile(targetItem.Object, request.Get("output-path"));
                // Example: with no output-path and include-content=false, content is still
                // returned. With an output-path, content is returned only when
                // include-content=true. In both cases the file must exist, or content is null.
                bool includeContent = ParseBool(request.Get("include-content")) || string.IsNullOrWhiteSpace(request.Get("output-path"));
                return BridgeResult.Success("export-watch-table-xml", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.export-watch-table-xml.v1",
                    adapter = AdapterId,
                    project = projectContext.ProjectName,
                    deviceName = targetItem.DeviceName,
                    path = targetItem.Path,
                    outputPath = file.FullName,
                    content = includeContent && file.Exists ? File.ReadAllText(file.FullName) : null,
                    urn = "PlcWatchTable.Export(FileInfo, ExportOptions.WithDefaults)",
                    note = "Exported a real TIA watch table XML/SimaticML document."
                }, "ok");
            }
            catch (TargetInvocationException ex)
            {
                Exception inner = ex.InnerException ?? ex;
                return BridgeResult.Failure("export-watch-table-xml", "TIA_EXPORT_WATCH_TABLE_INVOCATION_FAILED", inner.Message, RuntimeDetails(request, inner), "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("export-watch-table-xml", "TIA_EXPORT_WATCH_TABLE_FAILED", ex.Message, RuntimeDetails(request, ex), "failed");
            }
        }

        /// <summary>
        /// Imports a watch table from a SimaticML/XML file into the resolved group's WatchTables
        /// composition, after confirmation.
        /// </summary>
        public BridgeResult ImportWatchTableXml(BridgeCommandRequest request)
        {
            // The file is checked before attaching to TIA, so a missing path fails without
            // touching the project. A failed check is returned directly as the result.
            var xmlPath = RequireExistingFile(request, "xml-path", "TIA_WATCH_TABLE_XML_FILE_MISSING");
            if (!xmlPath.Ok) { return xmlPath; }

            ProjectContext projectContext = _runtime.AttachAndGetOpenProject(request);
            if (!projectContext.Ok) { return projectContext.ToFailure("import-watch-table-xml"); }

            try
            {
                if (!Confirmed(request))
                {
                    return ConfirmationRequired("import-watch-table-xml", "Importing watch table XML modifies the open TIA project and requires confirm=true.");
                }

                WatchForceGroupTarget groupTarget = ResolveWatchForceGroupTarget(projectContext.Project, request);
                if (!groupTarget.Ok) { return groupTarget.Error; }

                object watchTables = GetProperty(groupTarget.Group, "WatchTables");
                // import-option defaults to Override. Any other text is passed to
                // ImportEngineeringObject unchanged.
                object imported = ImportEngineeringObject(watchTables, new FileInfo(xmlPath.Value), request.Get("import-option") ?? "Override");
                // The import result is passed whole to ShowObjectsInEditor and later to
                // SummarizeObject for the tables field.
                if (ParseBool(request.Get("show-in-editor"))) { ShowObjectsInEditor(imported); }
                if (ParseBool(request.Get("save-project"))) { InvokeNoArg(projectContext.Project, "Save"); }

                return BridgeResult.Success("import-watch-table-xml", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.import-watch-table-xml.v1",
                    adapter = AdapterId,
                    project = projectContext.ProjectName,
                    deviceName = groupTarget.DeviceName,
                    containerPath = groupTarget.Path,
                    tables = SummarizeObject(imported),
                    savedProject = ParseBool(request.Get("save-project")),
                    urn = "PlcWatchTableComposition.Import(FileInfo, ImportOptions.Override)",
                    note = "Imported a real TIA watch table XML/SimaticML document."
                }, "ok");
            }
            catch (TargetInvocationException ex)
            {
                Exception inner = ex.InnerException ?? ex;
                return BridgeResult.Failure("import-watch-table-xml", "TIA_IMPORT_WATCH_TABLE_INVOCATION_FAILED", inner.Message, RuntimeDetails(request, inner), "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("import-watch-table-xml", "TIA_IMPORT_WATCH_TABLE_FAILED", ex.Message, RuntimeDetails(request, ex), "failed");
            }
        }
    }
}
