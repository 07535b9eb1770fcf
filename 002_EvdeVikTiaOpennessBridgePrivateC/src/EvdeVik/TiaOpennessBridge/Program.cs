/*
 * Turns one parsed command-line request into a JSON result on standard output and a process exit
 * code. Main fixes the culture, stops the standard handles from being inherited and hands the
 * request to DispatchCommand. DispatchCommand answers a fixed set of local commands directly and
 * routes every listed private command through RunPrivateCommand. That path runs the confirmation
 * preflight, takes a machine-wide named mutex, resolves the engineering runtime and calls
 * DispatchPrivateAdapterCommand, which maps each command name to one adapter method. The batch
 * command reuses that dispatcher and preflight for each sub-operation, inside the same held lock
 * and adapter, and records per-step outcomes in a shared BatchRunState.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using EvdeVik.TiaOpennessBridge.Models;
using EvdeVik.TiaOpennessBridge.Private;
using EvdeVik.TiaOpennessBridge.Private.Classic;
using EvdeVik.TiaOpennessBridge.Public;

namespace EvdeVik.TiaOpennessBridge {
    /// <summary>
    /// Holds only static members: two name sets read by dispatch and batch code, the Win32 imports,
    /// and helpers. Nothing here is instantiated.
    /// </summary>
    internal static class Program {
        /// <summary>
        /// Win32 standard device identifiers passed to GetStdHandle: -10 for input, -11 for output,
        /// -12 for error.
        /// </summary>
        private const Int32 StdInputHandle = -10;
        private const Int32 StdOutputHandle = -11;
        private const Int32 StdErrorHandle = -12;
        /// <summary>
        /// Inherit flag, used as the mask in SetHandleInformation while the new value passed is 0,
        /// which clears just this one flag.
        /// </summary>
        private const UInt32 HandleFlagInherit = 0x00000001;
        /// <summary>
        /// Upper bound on sub-operations in one batch. A request with 201 entries is rejected
        /// before any ledger is started or any op runs.
        /// </summary>
        private const Int32 MaxBatchOperations = 200;

        /// <summary>
        /// Returns the process's current standard handle. MakeStdHandlesNonInheritable treats both
        /// zero and -1 as "no usable handle".
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(Int32 nStdHandle);

        /// <summary>
        /// Changes handle flags. The only caller ignores the Boolean result.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern Boolean SetHandleInformation(IntPtr hObject, UInt32 dwMask, UInt32 dwFlags);

        /// <summary>
        /// Commands that must go through RunPrivateCommand (preflight, lock, runtime resolution,
        /// adapter). A name reaching DispatchCommand's default case that is not in this set exits
        /// with 64. A name in this set with no case in DispatchPrivateAdapterCommand gets the
        /// NotImplemented result. A new private command therefore needs an entry here, a case
        /// there, and a PreflightGuardedCommand case if it must be confirmed.
        /// </summary>
        private static readonly ISet<String> PrivateCommandNames = new HashSet<String>(StringComparer.OrdinalIgnoreCase) {
            "attach",
            "ensure-portal",
            "open-project",
            "create-project",
            "retrieve-project",
            "get-project-status",
            "read-project-languages",
            "read-project-multilingual-texts",
            "read-umac-status",
            "read-multiuser-status",
            "read-teamcenter-status",
            "project-tree",
            "list-devices",
            "list-blocks",
            "list-types",
            "list-tags",
            "list-groups",
            "list-software-units",
            "list-safety-units",
            "create-software-unit",
            "read-hardware-config",
            "list-plug-locations",
            "read-cross-references",
            "analyze-unused-objects",
            "set-block-protection",
            "remove-block-protection",
            "safety-login",
            "safety-logout",
            "export-safety-printout",
            "read-safety-signature",
            "search-equipment-catalog",
            "add-network-device",
            "plug-rack-module",
            "configure-network-device",
            "create-subnet",
            "connect-device-to-subnet",
            "create-io-system",
            "connect-device-to-io-system",
            "delete-device-item",
            "move-device-item",
            "assign-io-addresses",
            "read-hardware-identifier",
            "detect-ip-conflicts",
            "list-online-targets",
            "go-online",
            "go-offline",
            "download-to-device",
            "plc-run",
            "plc-stop",
            "upload-from-device",
            "compare-with-device",
            "read-device-fingerprint",
            "plcsim-status",
            "configure-simulation-support",
            "read-plc-security",
            "configure-plc-security",
            "list-watch-force-tables",
            "create-watch-table",
            "delete-watch-table",
            "export-watch-table-xml",
            "import-watch-table-xml",
            "export-force-table-xml",
            "import-force-table-xml",
            "list-library-master-copies",
            "create-project-master-copy",
            "create-from-master-copy",
            "list-hmi-targets",
            "hmi-tree",
            "list-hmi-screens",
            "list-hmi-tags",
            "list-hmi-connections",
            "export-hmi-xml",
            "import-hmi-xml",
            "create-hmi-connection",
            "create-hmi-tag-table",
            "create-hmi-tag",
            "create-hmi-screen",
            "create-hmi-screen-item",
            "create-hmi-discrete-alarm",
            "create-hmi-analog-alarm",
            "create-hmi-alarm-class",
            "create-hmi-data-log",
            "import-hmi-text-list-xml",
            "import-hmi-graphic-list-xml",
            "create-hmi-vb-script",
            "add-hmi-button-event",
            "create-hmi-dynamization",
            "delete-hmi-screen-item",
            "write-source",
            "import-block-xml",
            "export-block-xml",
            "import-block-sd",
            "export-block-sd",
            "export-tag-table-xml",
            "import-tag-table-xml",
            "export-tag-table-csv",
            "import-tag-table-csv",
            "compile",
            "save",
            "save-project-as",
            "archive-project",
            "close-project",
            "show-in-editor",
            "read-object-attributes",
            "read-object-status",
            "read-prodiag-objects",
            "write-object-attributes",
            "create-global-db",
            "create-instance-db",
            "list-technology-object-types",
            "create-technology-object",
            "read-technology-object-parameters",
            "set-technology-object-parameters",
            "list-device-ports",
            "connect-ports",
            "delete-object",
            "rename-object",
            "copy-plc-object",
            "move-plc-object",
            "create-block-group",
            "create-type-group",
            "create-tag-table-group",
            "create-tag-table",
            "delete-tag-table",
            "create-tag",
            "create-tags",
            "update-tag",
            "delete-tag",
            "create-user-constant",
            "update-user-constant",
            "delete-user-constant",
            "read-opcua-settings",
            "configure-opcua-server",
            "create-opcua-server-interface",
            "create-opcua-user",
            "read-webserver-settings",
            "configure-webserver",
            "create-webserver-user",
            "generate-web-pages-blocks",
            "read-safety-administration",
            "create-safety-runtime-group",
            "gsd-prm-data",
            "batch",
        };

        // A batch's shared defaults may only carry pure DEVICE/GROUP ROUTING. Anything that
        // escalates or acknowledges risk (*-confirm, force, overwrite, replace, import-mode,
        // password...) must stay strictly per-op. Fail-closed: this is an explicit positive
        // allowlist, so any key not listed here is excluded rather than silently inheritable.
        private static readonly ISet<String> AllowedBatchDefaultKeys = new HashSet<String>(StringComparer.OrdinalIgnoreCase) {
            "device-name",
            "hmi-device-name",
            "target-group-path",
            "destination-group-path",
            "folder-path",
        };

        /// <summary>
        /// Mutable accumulator for one RunBatch call. Because it is a struct, RecordBatchResult
        /// takes it by ref. The lists and the ledger are reference types, so each add lands in the
        /// same objects.
        /// </summary>
        private struct BatchRunState {
            /// <summary>
            /// One anonymous record per attempted step (index, command, ok, error, result), in
            /// execution order. Its count is reported as completedOperations.
            /// </summary>
            public List<Object> results;
            /// <summary>
            /// Parallel to results: the BridgeResult of each recorded step, or null when the batch
            /// rejected the step before any result existed. It is scanned after the loop for steps
            /// that are ok but partial.
            /// </summary>
            public List<BridgeResult> subResults;
            /// <summary>
            /// Ledger from OpsLedger.Start. Code here allows it to be null and then skips every
            /// ledger update.
            /// </summary>
            public OpsLedger ledger;
        }

        /// <summary>
        /// Appends the step at the same position in both lists and, when a ledger exists, marks
        /// entry i with the outcome. Callers pass either a preflight or adapter result with a null
        /// error, or a null result with an error text for steps the batch itself refused.
        /// </summary>
        private static void RecordBatchResult(Int32 i, String command, Boolean ok, BridgeResult r, String error, ref BatchRunState state) {
            state.results.Add(new {
                index = i,
                command = command,
                ok = ok,
                error = error,
                result = (Object)r,
            });
            state.subResults.Add(r);
            if (state.ledger != null) {
                state.ledger.MarkOutcome(i, ok);
            }
        }

        /// <summary>
        /// The main thread runs in a single-threaded COM apartment.
        /// </summary>
        [STAThread]
        private static Int32 Main(String[] args) {
            // Decimal values must round-trip with '.' even on a comma-decimal locale.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            // The default culture only applies to threads created later, so the already running
            // main thread is set explicitly.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            // Runs before any dispatch, so no process started later by the bridge receives copies
            // of the stdio handles through inheritance.
            MakeStdHandlesNonInheritable();
            // Parsing sits outside the try, so the catch block can always read request for
            // --report and for the redacted echo.
            var request = CommandLine.Parse(args);
            try {
                return DispatchCommand(request);
            } catch (Exception ex) {
                var fatal = BridgeResult.Failure(
                    "fatal",
                    "BRIDGE_FATAL_EXCEPTION",
                    ex.Message,
                    new {
                        exception = ex.GetType().FullName,
                        echoedRequest = CommandLine.RedactForEcho(request),
                    },
                    "failed");
                // The fatal result also goes to the --report file, so a caller that only reads
                // that file still sees it. A failure to write the file is not reported here.
                var reportPath = request.Get("report");
                if (!String.IsNullOrWhiteSpace(reportPath)) {
                    JsonConsole.TryWriteFile(reportPath, fatal);
                }
                // Stdout always receives the fatal result, whether or not a report path was given.
                JsonConsole.Write(fatal);
                return 1;
            }
        }

        /// <summary>
        /// Clears the inherit flag on stdin, stdout and stderr. Each handle is tried separately, so
        /// one missing or failing handle does not skip the others.
        /// </summary>
        private static void MakeStdHandlesNonInheritable() {
            foreach (var std in new Int32[] { StdInputHandle, StdOutputHandle, StdErrorHandle }) {
                try {
                    var h = GetStdHandle(std);
                    // Zero means no handle is attached and -1 is the invalid-handle value. Both
                    // are skipped rather than passed to SetHandleInformation.
                    if (h != IntPtr.Zero && h != new IntPtr(-1)) {
                        SetHandleInformation(h, HandleFlagInherit, 0);
                    }
                } catch {
                    // Best effort; missing stdio should not become a fatal bridge exception.
                }
            }
        }

        /// <summary>
        /// Local commands that need no engineering session are answered inline, and the switch
        /// compares names exactly. Everything else falls to the default case, which checks
        /// PrivateCommandNames.
        /// </summary>
        private static Int32 DispatchCommand(BridgeCommandRequest request) {
            switch (request.Command) {
                // WriteOk always exits 0, whatever the returned object contains. Failure exit
                // codes come only from the BridgeResult writers.
                case "status":
                    return WriteOk(StatusCommand.Run(request));
                // The whitelist commands go through WriteReportableResult, so their outcome can
                // also be read from a --report file.
                case "register-whitelist":
                    return WriteReportableResult(request, RegisterWhitelistCommand.Run(request));
                case "check-whitelist":
                    return WriteReportableResult(request, CheckWhitelistCommand.Run(request));
                // This command returns a BridgeResult and is written like a private result, but it
                // runs without the mutex and without runtime resolution.
                case "add-openness-group":
                    return WritePrivateResult(AddOpennessGroupCommand.Run(request));
                case "routes":
                    return WriteOk(RoutePlanCommand.Run(request));
                case "commands":
                    return WriteOk(CommandsCommand.Run(request));
                case "validate-block-xml":
                    return WriteOk(ValidateBlockXmlCommand.Run(request));
                case "template-block-xml":
                    return WriteOk(TemplateBlockXmlCommand.Run(request));
                // All three runtime commands share one entry point that receives the full request.
                case "s7-runtime-read":
                case "s7-runtime-probe":
                case "s7-runtime-write":
                    return WriteOk(S7RuntimeCommands.Run(request));
                // Every command in this group shares one entry point that receives the full
                // request, and the result is always written with exit code 0.
                case "plcsim-advanced-status":
                case "plcsim-advanced-list-instances":
                case "plcsim-advanced-get-cycle-time":
                case "plcsim-advanced-set-cycle-time":
                case "plcsim-advanced-register-instance":
                case "plcsim-advanced-session-start":
                case "plcsim-advanced-process-event":
                case "plcsim-advanced-session-hold":
                case "plcsim-advanced-session-stop":
                case "plcsim-advanced-memory-reset":
                case "plcsim-advanced-power-on":
                case "plcsim-advanced-read-tag":
                case "plcsim-advanced-power-off":
                case "plcsim-advanced-write-tag":
                case "plcsim-advanced-read-tags":
                case "plcsim-advanced-read-area":
                case "plcsim-advanced-list-tags":
                case "plcsim-advanced-run":
                case "plcsim-advanced-stop":
                case "plcsim-advanced-write-tags":
                case "plcsim-advanced-write-area":
                case "plcsim-advanced-unregister-instance":
                case "plcsim-advanced-scan-status":
                case "plcsim-advanced-set-operating-mode":
                case "plcsim-advanced-pull-or-plug-event":
                case "plcsim-advanced-run-to-next-sync-point":
                case "plcsim-advanced-start-processing":
                case "plcsim-advanced-retrieve-storage":
                case "plcsim-advanced-archive-storage":
                case "plcsim-advanced-cleanup-storage-path":
                case "plcsim-advanced-rack-or-station-fault-event":
                    return WriteOk(PlcsimAdvancedCommands.Run(request));
                default:
                    // The set lookup ignores case. Names outside it never reach the lock or the
                    // adapter.
                    if (!PrivateCommandNames.Contains(request.Command)) {
                        return WriteUnknownCommand(request);
                    }
                    return WritePrivateResult(RunPrivateCommand(request));
            }
        }

        /// <summary>
        /// Writes any object as JSON and reports success.
        /// </summary>
        private static Int32 WriteOk(Object result) {
            JsonConsole.Write(result);
            return 0;
        }

        /// <summary>
        /// Writes a BridgeResult and maps Ok to exit code 0, anything else to 2. A diagnosis the
        /// command already set is kept. Only a failure that has an error and no diagnosis is
        /// offered to WhitelistDiagnosis.
        /// </summary>
        private static Int32 WritePrivateResult(BridgeResult result) {
            // Failures that the whitelist diagnosis explains but that carry no diagnosis yet
            // get the canonical access hint attached.
            if (!result.Ok && result.Error != null && result.Error.Diagnosis == null &&
                WhitelistDiagnosis.Explains(result.Error.Code, result.Error.Message)) {
                // The hint is attached before writing, so it appears in the JSON on stdout.
                result.Error.Diagnosis = WhitelistDiagnosis.Describe();
            }
            JsonConsole.Write(result);
            return result.Ok ? 0 : 2;
        }

        // Same as WritePrivateResult, but also writes the result to --report <path>, so a caller
        // that cannot capture stdout (for example of an elevated child process) can still read it.
        private static Int32 WriteReportableResult(BridgeCommandRequest request, BridgeResult result) {
            // A missing or blank --report skips the file entirely.
            var reportPath = request.Get("report");
            if (!String.IsNullOrWhiteSpace(reportPath)) {
                // TryWriteFile reports a failure as a non-null error text instead of throwing. The
                // issue added below therefore appears only on stdout, not in the file.
                var reportError = JsonConsole.TryWriteFile(reportPath, result);
                if (reportError != null) {
                    // A failed report write is only a warning: it does not change result.Ok
                    // or the exit code, which still reflect whether the real work succeeded.
                    result.Issues.Add(new BridgeIssue {
                        Id = "whitelist_report_not_written",
                        Severity = "warning",
                        Title = "Result file could not be written",
                        Detail = String.Format("--report {0} could not be written: {1}. The command itself was unaffected (ok={2}).", reportPath, reportError, result.Ok),
                        Action = "Pick a path the running (possibly elevated) process can write, e.g. under %LOCALAPPDATA%\\EvdeVik.",
                    });
                }
            }
            // Stdout receives the result, including any report-write warning.
            JsonConsole.Write(result);
            return result.Ok ? 0 : 2;
        }

        /// <summary>
        /// Exit code 64 marks an unknown command, separate from 2 for a known command that failed.
        /// The payload lists the known command names so the caller can correct the request.
        /// </summary>
        private static Int32 WriteUnknownCommand(BridgeCommandRequest request) {
            JsonConsole.Write(BridgeResult.Failure(
                "argument-parse",
                "BRIDGE_UNKNOWN_COMMAND",
                "Unknown TIA Openness bridge command.",
                new {
                    echoedRequest = CommandLine.RedactForEcho(request),
                    commands = CommandsCommand.CommandNames,
                }));
            return 64;
        }

        /// <summary>
        /// The order matters. The confirmation preflight runs first, so a rejected request neither
        /// waits for the lock nor resolves assemblies. Then come the lock, the adapter id check,
        /// runtime creation, the adapter id match and the dispatch. Every return after the lock is
        /// acquired passes through the finally that releases it.
        /// </summary>
        private static BridgeResult RunPrivateCommand(BridgeCommandRequest request) {
            var preflightFailure = PreflightGuardedCommand(request);
            if (preflightFailure != null) {
                // Runtime fields read "not-selected" because no runtime was resolved. The version
                // field echoes --tia-version or is empty, and verification is false.
                return preflightFailure.WithRuntime(
                    "not-selected",
                    request.Get("tia-version") ?? String.Empty,
                    String.Empty,
                    "not-selected",
                    false,
                    "Command was rejected before Siemens.Engineering adapter resolution; no local TIA project operation was attempted.");
            }

            // The Global\ prefix makes the mutex one name for the whole machine across sessions,
            // so private commands from separate bridge processes run one at a time. It starts
            // unowned, and ownership comes only from WaitOne.
            using (var mutex = new Mutex(false, @"Global\EvdeVik.TiaOpennessBridge.PrivateCommand")) {
                // The default wait is 120000 ms (two minutes). A negative or non-numeric value
                // falls back to it, and 0 means test once without waiting.
                var timeout = ParseInt(request.Get("bridge-lock-timeout-ms"), 120000);
                Boolean lockAcquired;
                try {
                    lockAcquired = mutex.WaitOne(timeout);
                } catch (AbandonedMutexException) {
                    // A previous bridge left the named mutex abandoned. We now own it, so treat
                    // it as acquired and still release it below.
                    lockAcquired = true;
                }
                // This return sits before the try, so ReleaseMutex is never called on a mutex this
                // thread does not own.
                if (!lockAcquired) {
                    return BridgeResult.Failure(
                        "bridge-lock",
                        "TIA_BRIDGE_BUSY",
                        "Another TIA Openness bridge private command is still running. Private TIA operations are serialized to avoid attaching multiple bridge processes to the same TIA Portal UI.",
                        new {
                            timeoutMs = timeout,
                            echoedRequest = CommandLine.RedactForEcho(request),
                        });
                }

                try {
                    // A missing --adapter means "auto", and surrounding spaces are ignored.
                    var adapterId = (request.Get("adapter") ?? "auto").Trim();
                    // An unrecognized adapter id returns NotImplemented before any runtime is
                    // created.
                    if (!IsSupportedAdapterId(adapterId)) {
                        return PrivateCommandContract.NotImplemented(request);
                    }

                    // Create reports its own failure. Both a failed result and a null runtime end
                    // the command here, and the finally still releases the lock.
                    var createResult = ClassicTiaRuntime.Create(request, out var runtime);
                    if (!createResult.Ok || runtime == null) {
                        return createResult;
                    }

                    // With an explicit adapter id, the detected AdapterId must match it ignoring
                    // case, while "auto" accepts whatever was detected. For example, requesting
                    // SplitNet48Adapter when detection yields a different id returns
                    // TIA_ADAPTER_MISMATCH with both ids and the assembly paths.
                    if (!adapterId.Equals("auto", StringComparison.OrdinalIgnoreCase) &&
                        !adapterId.Equals(runtime.AdapterId, StringComparison.OrdinalIgnoreCase)) {
                        return BridgeResult.Failure(
                            "adapter-resolve",
                            "TIA_ADAPTER_MISMATCH",
                            "Requested adapter does not match the layout detected for the resolved Siemens.Engineering assemblies.",
                            new {
                                requested = adapterId,
                                detected = runtime.AdapterId,
                                apiLayout = runtime.ApiLayout,
                                version = runtime.Version,
                                assemblyPaths = runtime.AssemblyPaths,
                            });
                    }

                    // The command runs through a ClassicSingleDllAdapter wrapping the resolved
                    // runtime. The result is then stamped with the runtime's adapter id, version
                    // and layout, and marked verified only when the command succeeded.
                    var commandResult = DispatchPrivateAdapterCommand(new ClassicSingleDllAdapter(runtime), request);
                    return commandResult.WithRuntime(
                        runtime.AdapterId,
                        runtime.Version,
                        runtime.Version,
                        runtime.ApiLayout,
                        commandResult.Ok,
                        commandResult.Ok ? String.Empty : "Command did not complete successfully; do not mark this capability verified-local from this result.");
                } finally {
                    // Runs on every path after acquisition, including an exception thrown by the
                    // adapter, which then reaches Main's fatal handler with the lock already
                    // freed.
                    mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// One-to-one mapping from command name to adapter method, with exact, case-sensitive
        /// matching. It serves both single commands and every batch sub-op, so a case added here is
        /// also available inside batches. Names without a case return NotImplemented.
        /// </summary>
        private static BridgeResult DispatchPrivateAdapterCommand(IPrivateTiaAdapter adapter, BridgeCommandRequest request) {
            switch (request.Command) {
                case "attach":
                    return adapter.Attach(request);
                case "ensure-portal":
                    return adapter.EnsurePortal(request);
                case "open-project":
                    return adapter.OpenProject(request);
                case "create-project":
                    return adapter.CreateProject(request);
                case "retrieve-project":
                    return adapter.RetrieveProject(request);
                case "get-project-status":
                    return adapter.GetProjectStatus(request);
                case "read-project-languages":
                    return adapter.ReadProjectLanguages(request);
                case "read-project-multilingual-texts":
                    return adapter.ReadProjectMultilingualTexts(request);
                case "read-umac-status":
                    return adapter.ReadUmacStatus(request);
                case "read-multiuser-status":
                    return adapter.ReadMultiuserStatus(request);
                case "read-teamcenter-status":
                    return adapter.ReadTeamcenterStatus(request);
                case "project-tree":
                    return adapter.ProjectTree(request);
                case "list-devices":
                    return adapter.ListDevices(request);
                case "list-blocks":
                    return adapter.ListBlocks(request);
                case "list-types":
                    return adapter.ListTypes(request);
                case "list-tags":
                    return adapter.ListTags(request);
                case "list-groups":
                    return adapter.ListGroups(request);
                case "list-software-units":
                    return adapter.ListSoftwareUnits(request);
                case "list-safety-units":
                    return adapter.ListSafetyUnits(request);
                case "create-software-unit":
                    return adapter.CreateSoftwareUnit(request);
                case "read-hardware-config":
                    return adapter.ReadHardwareConfig(request);
                case "list-plug-locations":
                    return adapter.ListPlugLocations(request);
                case "read-cross-references":
                    return adapter.ReadCrossReferences(request);
                case "analyze-unused-objects":
                    return adapter.AnalyzeUnusedObjects(request);
                case "set-block-protection":
                    return adapter.SetBlockProtection(request);
                case "remove-block-protection":
                    return adapter.RemoveBlockProtection(request);
                case "safety-login":
                    return adapter.SafetyLogin(request);
                case "safety-logout":
                    return adapter.SafetyLogout(request);
                case "export-safety-printout":
                    return adapter.ExportSafetyPrintout(request);
                case "read-safety-signature":
                    return adapter.ReadSafetySignature(request);
                case "search-equipment-catalog":
                    return adapter.SearchEquipmentCatalog(request);
                case "add-network-device":
                    return adapter.AddNetworkDevice(request);
                case "plug-rack-module":
                    return adapter.PlugRackModule(request);
                case "configure-network-device":
                    return adapter.ConfigureNetworkDevice(request);
                case "create-subnet":
                    return adapter.CreateSubnet(request);
                case "connect-device-to-subnet":
                    return adapter.ConnectDeviceToSubnet(request);
                case "create-io-system":
                    return adapter.CreateIoSystem(request);
                case "connect-device-to-io-system":
                    return adapter.ConnectDeviceToIoSystem(request);
                case "delete-device-item":
                    return adapter.DeleteDeviceItem(request);
                case "move-device-item":
                    return adapter.MoveDeviceItem(request);
                case "assign-io-addresses":
                    return adapter.AssignIoAddresses(request);
                case "read-hardware-identifier":
                    return adapter.ReadHardwareIdentifier(request);
                case "detect-ip-conflicts":
                    return adapter.DetectIpConflicts(request);
                case "list-online-targets":
                    return adapter.ListOnlineTargets(request);
                case "go-online":
                    return adapter.GoOnline(request);
                case "go-offline":
                    return adapter.GoOffline(request);
                case "download-to-device":
                    return adapter.DownloadToDevice(request);
                case "plc-run":
                    return adapter.PlcRun(request);
                case "plc-stop":
                    return adapter.PlcStop(request);
                case "upload-from-device":
                    return adapter.UploadFromDevice(request);
                case "compare-with-device":
                    return adapter.CompareWithDevice(request);
                case "read-device-fingerprint":
                    return adapter.ReadDeviceFingerprint(request);
                case "plcsim-status":
                    return adapter.PlcSimStatus(request);
                case "configure-simulation-support":
                    return adapter.ConfigureSimulationSupport(request);
                case "read-plc-security":
                    return adapter.ReadPlcSecurity(request);
                case "configure-plc-security":
                    return adapter.ConfigurePlcSecurity(request);
                case "list-watch-force-tables":
                    return adapter.ListWatchForceTables(request);
                case "create-watch-table":
                    return adapter.CreateWatchTable(request);
                case "delete-watch-table":
                    return adapter.DeleteWatchTable(request);
                case "export-watch-table-xml":
                    return adapter.ExportWatchTableXml(request);
                case "import-watch-table-xml":
                    return adapter.ImportWatchTableXml(request);
                case "export-force-table-xml":
                    return adapter.ExportForceTableXml(request);
                case "import-force-table-xml":
                    return adapter.ImportForceTableXml(request);
                case "list-library-master-copies":
                    return adapter.ListLibraryMasterCopies(request);
                case "create-project-master-copy":
                    return adapter.CreateProjectMasterCopy(request);
                case "create-from-master-copy":
                    return adapter.CreateFromMasterCopy(request);
                case "list-hmi-targets":
                    return adapter.ListHmiTargets(request);
                case "hmi-tree":
                    return adapter.HmiTree(request);
                case "list-hmi-screens":
                    return adapter.ListHmiScreens(request);
                case "list-hmi-tags":
                    return adapter.ListHmiTags(request);
                case "list-hmi-connections":
                    return adapter.ListHmiConnections(request);
                case "export-hmi-xml":
                    return adapter.ExportHmiXml(request);
                case "import-hmi-xml":
                    return adapter.ImportHmiXml(request);
                case "create-hmi-connection":
                    return adapter.CreateHmiConnection(request);
                case "create-hmi-tag-table":
                    return adapter.CreateHmiTagTable(request);
                case "create-hmi-tag":
                    return adapter.CreateHmiTag(request);
                case "create-hmi-screen":
                    return adapter.CreateHmiScreen(request);
                case "create-hmi-screen-item":
                    return adapter.CreateHmiScreenItem(request);
                case "create-hmi-discrete-alarm":
                    return adapter.CreateHmiDiscreteAlarm(request);
                case "create-hmi-analog-alarm":
                    return adapter.CreateHmiAnalogAlarm(request);
                case "create-hmi-alarm-class":
                    return adapter.CreateHmiAlarmClass(request);
                case "create-hmi-data-log":
                    return adapter.CreateHmiDataLog(request);
                case "import-hmi-text-list-xml":
                    return adapter.ImportHmiTextListXml(request);
                case "import-hmi-graphic-list-xml":
                    return adapter.ImportHmiGraphicListXml(request);
                case "create-hmi-vb-script":
                    return adapter.CreateHmiVbScript(request);
                case "add-hmi-button-event":
                    return adapter.AddHmiButtonEvent(request);
                case "create-hmi-dynamization":
                    return adapter.CreateHmiDynamization(request);
                case "delete-hmi-screen-item":
                    return adapter.DeleteHmiScreenItem(request);
                case "write-source":
                    return adapter.WriteSource(request);
                case "import-block-xml":
                    return adapter.ImportBlockXml(request);
                case "export-block-xml":
                    return adapter.ExportBlockXml(request);
                case "import-block-sd":
                    return adapter.ImportBlockSd(request);
                case "export-block-sd":
                    return adapter.ExportBlockSd(request);
                case "export-tag-table-xml":
                    return adapter.ExportTagTableXml(request);
                case "import-tag-table-xml":
                    return adapter.ImportTagTableXml(request);
                case "export-tag-table-csv":
                    return adapter.ExportTagTableCsv(request);
                case "import-tag-table-csv":
                    return adapter.ImportTagTableCsv(request);
                case "compile":
                    return adapter.Compile(request);
                case "save":
                    return adapter.Save(request);
                case "save-project-as":
                    return adapter.SaveProjectAs(request);
                case "archive-project":
                    return adapter.ArchiveProject(request);
                case "close-project":
                    return adapter.CloseProject(request);
                case "show-in-editor":
                    return adapter.ShowInEditor(request);
                case "read-object-attributes":
                    return adapter.ReadObjectAttributes(request);
                case "read-object-status":
                    return adapter.ReadObjectStatus(request);
                case "read-prodiag-objects":
                    return adapter.ReadProDiagObjects(request);
                case "write-object-attributes":
                    return adapter.WriteObjectAttributes(request);
                case "create-global-db":
                    return adapter.CreateGlobalDb(request);
                case "create-instance-db":
                    return adapter.CreateInstanceDb(request);
                case "list-technology-object-types":
                    return adapter.ListTechnologyObjects(request);
                case "create-technology-object":
                    return adapter.CreateTechnologyObject(request);
                case "read-technology-object-parameters":
                    return adapter.ReadTechnologyObjectParameters(request);
                case "set-technology-object-parameters":
                    return adapter.SetTechnologyObjectParameters(request);
                case "read-opcua-settings":
                    return adapter.ReadOpcUaSettings(request);
                case "configure-opcua-server":
                    return adapter.ConfigureOpcUaServer(request);
                case "create-opcua-server-interface":
                    return adapter.CreateOpcUaServerInterface(request);
                case "create-opcua-user":
                    return adapter.CreateOpcUaUser(request);
                case "read-webserver-settings":
                    return adapter.ReadWebserverSettings(request);
                case "configure-webserver":
                    return adapter.ConfigureWebserver(request);
                case "create-webserver-user":
                    return adapter.CreateWebserverUser(request);
                case "generate-web-pages-blocks":
                    return adapter.GenerateWebPagesBlocks(request);
                case "read-safety-administration":
                    return adapter.ReadSafetyAdministration(request);
                case "create-safety-runtime-group":
                    return adapter.CreateSafetyRuntimeGroup(request);
                case "gsd-prm-data":
                    return adapter.GsdPrmData(request);
                case "list-device-ports":
                    return adapter.ListDevicePorts(request);
                case "connect-ports":
                    return adapter.ConnectPorts(request);
                case "delete-object":
                    return adapter.DeleteObject(request);
                case "rename-object":
                    return adapter.RenameObject(request);
                case "copy-plc-object":
                    return adapter.CopyPlcObject(request);
                case "move-plc-object":
                    return adapter.MovePlcObject(request);
                case "create-block-group":
                    return adapter.CreateBlockGroup(request);
                case "create-type-group":
                    return adapter.CreateTypeGroup(request);
                case "create-tag-table-group":
                    return adapter.CreateTagTableGroup(request);
                case "create-tag-table":
                    return adapter.CreateTagTable(request);
                case "delete-tag-table":
                    return adapter.DeleteTagTable(request);
                case "create-tag":
                    return adapter.CreateTag(request);
                case "create-tags":
                    return adapter.CreateTags(request);
                case "update-tag":
                    return adapter.UpdateTag(request);
                case "delete-tag":
                    return adapter.DeleteTag(request);
                case "create-user-constant":
                    return adapter.CreateUserConstant(request);
                case "update-user-constant":
                    return adapter.UpdateUserConstant(request);
                case "delete-user-constant":
                    return adapter.DeleteUserConstant(request);
                case "batch":
                    // The batch receives the same adapter, and RunBatch refuses nested batches, so
                    // this case does not recurse.
                    return RunBatch(adapter, request);
                default:
                    return PrivateCommandContract.NotImplemented(request);
            }
        }

        // Builds the pre-written ledger entries for a batch from the raw, not-yet-dispatched sub-op
        // dictionaries: all "pending" up front, so an operation that never starts still reads as
        // pending rather than silently absent.
        private static List<OpsLedgerEntry> BuildLedgerEntries(Object[] ops) {
            // Entries are created at the same positions as ops, so the index i used by
            // RecordBatchResult and the ledger marks addresses the matching entry.
            var entries = new List<OpsLedgerEntry>(ops.Length);
            for (var i = 0; i < ops.Length; i++) {
                // An entry that is not a JSON object, or has no command, keeps the name
                // "(invalid)" and a null target.
                var command = "(invalid)";
                String target = null;
                if (ops[i] is Dictionary<String, Object> op) {
                    if (op.TryGetValue("command", out var rawCommand)) {
                        // Uses the same normalization as the dispatch loop, so ledger names match
                        // the names that are dispatched.
                        command = BatchCommandName.Normalize(rawCommand);
                    }
                    // A target description is derived only when options is a JSON object.
                    if (op.TryGetValue("options", out var rawOptions) && rawOptions is Dictionary<String, Object> opts) {
                        target = OpsLedger.DescribeTarget(opts);
                    }
                }
                entries.Add(new OpsLedgerEntry {
                    Index = i,
                    Command = command,
                    Target = target,
                    Status = "pending",
                });
            }
            return entries;
        }

        // Runs a whole sequence of TIA operations against ONE attached Portal session (one attach
        // for all), instead of a fresh attach/portal/create-project lifecycle per operation. Each
        // sub-operation gets its own clean option set (shared batch defaults + per-op options), is
        // preflight-checked exactly like a standalone call, then dispatched in order.
        private static BridgeResult RunBatch(IPrivateTiaAdapter adapter, BridgeCommandRequest request) {
            // Options arrive as strings from the command line, so the whole JSON array is carried
            // in this single value.
            var operationsJson = request.Get("operations");
            if (String.IsNullOrWhiteSpace(operationsJson)) {
                return BridgeResult.Failure(
                    "batch",
                    "TIA_BATCH_NO_OPERATIONS",
                    "batch requires --operations <JSON array of {command, options}>.",
                    new { echoedRequest = CommandLine.RedactForEcho(request) });
            }

            Object parsed;
            try {
                // JavaScriptSerializer decodes JSON arrays as Object[] and objects as
                // Dictionary<String, Object>, and the type checks below rely on that.
                // MaxJsonLength is raised so a long operations string is not refused for size.
                var serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                parsed = serializer.DeserializeObject(operationsJson);
            } catch (Exception ex) {
                return BridgeResult.Failure("batch", "TIA_BATCH_BAD_JSON", $"operations is not valid JSON: {ex.Message}", new { });
            }

            // Anything other than a non-empty array, such as an object or a bare string, gets the
            // same code as a missing option.
            if (!(parsed is Object[] operations) || operations.Length == 0) {
                return BridgeResult.Failure("batch", "TIA_BATCH_NO_OPERATIONS", "operations must be a non-empty JSON array.", new { });
            }
            // The size check runs before defaults are parsed or the ledger is started.
            if (operations.Length > MaxBatchOperations) {
                return BridgeResult.Failure(
                    "batch",
                    "TIA_BATCH_TOO_MANY_OPERATIONS",
                    $"batch supports at most {MaxBatchOperations} operations; got {operations.Length}.",
                    new { count = operations.Length, max = MaxBatchOperations });
            }

            // Only the text "true", in any case, enables continue-on-error. Otherwise the first
            // failed or rejected step ends the loop.
            var continueOnError = String.Equals(request.Get("continue-on-error"), "true", StringComparison.OrdinalIgnoreCase);
            // The batch-level project-match is resolved once; every sub-op must agree with it.
            var batchProjectMatch = request.Get("project-match");
            // Trimmed, or null when missing or blank. All comparisons below use this form.
            var normalizedBatchProjectMatch = NormalizeProjectMatch(batchProjectMatch);

            // Keys compare ignoring case, so "Device-Name" in batch-defaults still fills
            // device-name for a sub-op.
            var defaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var defaultsJson = request.Get("batch-defaults");
            if (!String.IsNullOrWhiteSpace(defaultsJson)) {
                Object parsedDefaults;
                try {
                    var serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                    parsedDefaults = serializer.DeserializeObject(defaultsJson);
                } catch (Exception ex) {
                    return BridgeResult.Failure("batch", "TIA_BATCH_BAD_DEFAULTS", $"batch-defaults is not valid JSON: {ex.Message}", new { });
                }
                // A valid JSON array or scalar is refused here, because defaults must be a
                // key/value object.
                if (!(parsedDefaults is Dictionary<String, Object> defaultsDict)) {
                    return BridgeResult.Failure("batch", "TIA_BATCH_BAD_DEFAULTS", "batch-defaults must be a JSON object of shared sub-op options.", new { });
                }
                // The first key outside the allowlist fails the whole batch before the ledger
                // starts or any op runs.
                foreach (var kvp in defaultsDict) {
                    if (!AllowedBatchDefaultKeys.Contains(kvp.Key)) {
                        return BridgeResult.Failure(
                            "batch",
                            "TIA_BATCH_DEFAULT_NOT_ALLOWED",
                            $"batch-defaults may only carry shared ROUTING keys ({String.Join(", ", AllowedBatchDefaultKeys)}); '{kvp.Key}' must be set on each sub-op. This is fail-closed: only pure device/group routing is inheritable, so a batch-level default can never blanket-authorize, escalate, or clobber across ops — confirm, every *-confirm secondary acknowledgment, force, password, overwrite, replace, import-mode and any other flag stay strictly per-op.",
                            new { key = kvp.Key, allowed = AllowedBatchDefaultKeys });
                    }
                    // Stored in command-line string form, the same as per-op options.
                    defaults[kvp.Key] = SerializeOptionValue(kvp.Value);
                }
            }

            // Ledger entries for all ops are built as pending before the first op runs.
            // OpsLedger.Start receives the --ops-ledger value, the batch project-match and those
            // entries.
            var state = new BatchRunState {
                results = new List<Object>(),
                subResults = new List<BridgeResult>(),
                ledger = OpsLedger.Start(request.Get("ops-ledger"), batchProjectMatch, BuildLedgerEntries(operations)),
            };
            // Set to false by any failed or rejected step. It decides between TIA_BATCH_PARTIAL
            // and a success result.
            var allOk = true;
            for (var i = 0; i < operations.Length; i++) {
                if (!(operations[i] is Dictionary<String, Object> op) || !op.TryGetValue("command", out var commandName)) {
                    // Recorded with a null command and an error text, and no result object.
                    RecordBatchResult(i, null, false, null, "operation is missing 'command'", ref state);
                    allOk = false;
                    if (continueOnError) { continue; }
                    break;
                }
                var command = BatchCommandName.Normalize(commandName);
                // A nested batch is refused, so the dispatcher below never re-enters RunBatch.
                if (String.Equals(command, "batch", StringComparison.Ordinal)) {
                    RecordBatchResult(i, command, false, null, "nested batch is not allowed", ref state);
                    allOk = false;
                    if (continueOnError) { continue; }
                    break;
                }

                // Each sub-op gets a fresh request, so options never carry over from one op to the
                // next.
                var subRequest = new BridgeCommandRequest { Command = command };
                // Layering order: allowlisted defaults first, then the op's own options, which
                // overwrite a default with the same key. For example, default device-name=PLC_1
                // with op device-name=PLC_2 yields PLC_2.
                foreach (var kvp in defaults) {
                    subRequest.Options[kvp.Key] = kvp.Value;
                }
                if (op.TryGetValue("options", out var subOptionsObj) && subOptionsObj is Dictionary<String, Object> subOptions) {
                    foreach (var kvp in subOptions) {
                        subRequest.Options[kvp.Key] = SerializeOptionValue(kvp.Value);
                    }
                }
                // Checked after merging. Either key would ask for a Portal session other than the
                // one the shared adapter already holds.
                if (subRequest.Options.ContainsKey("pid") || subRequest.Options.ContainsKey("start-new")) {
                    RecordBatchResult(i, command, false, null, "a batch sub-op may not set 'pid'/'start-new'; the batch shares one attached Portal session", ref state);
                    allOk = false;
                    if (continueOnError) { continue; }
                    break;
                }

                // Explicit batch-level adapter/tia-version propagate into a sub-op ONLY when the sub-op
                // didn't set that key itself (and never via the defaults map, which is allowlist-gated).
                foreach (var carry in new[] { "tia-version", "adapter" }) {
                    // A batch value is carried only when it is non-null and only into ops that
                    // left the key unset. It never comes through the defaults map.
                    var batchValue = request.Get(carry);
                    if (batchValue != null && !subRequest.Options.ContainsKey(carry)) {
                        subRequest.Options[carry] = batchValue;
                    }
                }

                // Project selection is fixed for the whole batch, and a sub-op may only repeat the
                // batch value, trimmed and in any case. Example: batch " Line1 " with sub-op
                // "line1" passes, while sub-op "Line2" is rejected. With no batch value, any
                // non-blank sub-op value is rejected because it is compared with an empty string.
                var subProjectMatch = subRequest.Options.TryGetValue("project-match", out var subPm) ? subPm : null;
                var normalizedSubProjectMatch = NormalizeProjectMatch(subProjectMatch);
                if (normalizedSubProjectMatch != null &&
                    !String.Equals(normalizedSubProjectMatch, normalizedBatchProjectMatch ?? String.Empty, StringComparison.OrdinalIgnoreCase)) {
                    RecordBatchResult(i, command, false, null, $"a batch sub-op may not set a project-match ('{subProjectMatch}') different from the batch-level project-match ('{batchProjectMatch}'); a batch shares ONE attached Portal session selected once at batch start — pass a single project-match at the batch level, or use separate calls for different projects", ref state);
                    allOk = false;
                    if (continueOnError) { continue; }
                    break;
                }
                // The op ends up carrying exactly the batch value. The key is removed when the
                // batch has none, so a blank sub-op value never reaches the adapter, and otherwise
                // it is overwritten with the trimmed batch value.
                if (normalizedBatchProjectMatch == null) {
                    subRequest.Options.Remove("project-match");
                } else {
                    subRequest.Options["project-match"] = normalizedBatchProjectMatch;
                }

                // The same confirmation gate as a standalone call, applied to the merged options.
                // Defaults cannot satisfy it, because confirm-style keys are not on the allowlist.
                var preflightFailure = PreflightGuardedCommand(subRequest);
                if (preflightFailure != null) {
                    // The preflight failure is stored as the step's result, with no separate error
                    // text.
                    RecordBatchResult(i, command, false, preflightFailure, null, ref state);
                    allOk = false;
                    if (continueOnError) { continue; }
                    break;
                }

                // Marked only just before the adapter is called, so rejected steps go straight
                // from pending to their outcome.
                state.ledger?.MarkInProgress(i);

                BridgeResult opResult;
                // An exception from one op becomes that op's failure, so later ops, the ledger and
                // the batch result are still handled instead of ending in Main's fatal handler.
                try {
                    opResult = DispatchPrivateAdapterCommand(adapter, subRequest);
                } catch (Exception ex) {
                    opResult = BridgeResult.Failure(
                        command,
                        "TIA_BATCH_OP_EXCEPTION",
                        ex.Message,
                        new { command = command });
                }

                RecordBatchResult(i, command, opResult.Ok, opResult, null, ref state);
                // A failed op stops the loop unless continue-on-error is set. Earlier successful
                // ops are not undone.
                if (!opResult.Ok) {
                    allOk = false;
                    if (!continueOnError) { break; }
                }
            }

            // completedOperations counts recorded steps, failed ones included. Steps after a stop
            // are not recorded, so the count can be lower than totalOperations.
            if (!allOk) {
                return BridgeResult.Failure(
                    "batch",
                    "TIA_BATCH_PARTIAL",
                    "One or more batch operations did not complete; see operations[] for per-step results.",
                    new { totalOperations = operations.Length, completedOperations = state.results.Count, operations = state.results });
            }

            // Reached only when every op succeeded. Positions in subResults equal op indexes,
            // because every op was recorded in order.
            var partialIndexes = new List<Int32>();
            for (var i = 0; i < state.subResults.Count; i++) {
                if (state.subResults[i] != null && state.subResults[i].Ok &&
                    String.Equals(state.subResults[i].Status, "partial", StringComparison.OrdinalIgnoreCase)) {
                    partialIndexes.Add(i);
                }
            }
            // The batch status is "partial" when any op reported ok with status "partial",
            // otherwise "ok". In both cases the batch result is a success.
            var batchResult = BridgeResult.Success("batch", new {
                schema = "evdevik.tia-openness-bridge.batch.v1",
                totalOperations = operations.Length,
                completedOperations = state.results.Count,
                partialOperationIndexes = partialIndexes,
                operations = state.results,
                notes = partialIndexes.Count == 0
                    ? "Ran a sequence of TIA operations against a single attached Portal session (one attach for all)."
                    : "PARTIAL: every operation ran, but the operations at partialOperationIndexes reported partial results (see their own warnings). Do not report the batch as fully completed.",
            }, partialIndexes.Count == 0 ? "ok" : "partial");
            // The warning lists the partial indexes, for example "partial ops: [1, 4]".
            if (partialIndexes.Count > 0) {
                batchResult.Issues.Add(new BridgeIssue {
                    Id = "batch_partial_operations",
                    Severity = "warning",
                    Title = "批次内有部分完成的子操作",
                    Detail = "partial ops: [" + String.Join(", ", partialIndexes) + "]",
                    Action = "逐个查看 operations[i].result 的 skipped/warning 字段。",
                });
            }
            return batchResult;
        }

        // JSON-decoded option values arrive typed (bool, string, numbers). Bridge private commands
        // read everything as strings, so every value is normalized back to its command line form
        // here; collections are re-emitted as JSON for the few options that take them.
        private static String SerializeOptionValue(Object value) {
            // Null maps to an empty string, so the option is present but blank.
            if (value == null) { return String.Empty; }
            // Booleans are written as "true"/"false", the same text the command line uses and
            // ParseBool accepts.
            if (value is bool boolValue) { return boolValue ? "true" : "false"; }
            // Strings are checked before IEnumerable, because a string is itself enumerable and
            // would otherwise be serialized as a quoted JSON string.
            if (value is String text) { return text; }
            // Arrays and JSON objects (dictionaries are enumerable too) are re-serialized. For
            // example, the array [1,2] becomes the text [1,2].
            if (value is System.Collections.IEnumerable) {
                var serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                return serializer.Serialize(value);
            }
            // Numbers use the invariant culture, so 1.5 becomes "1.5" regardless of the machine's
            // locale.
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? String.Empty;
        }

        /// <summary>
        /// Blank and missing values become null; otherwise surrounding spaces are removed, so " A "
        /// becomes "A".
        /// </summary>
        private static String NormalizeProjectMatch(String value) {
            return String.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Accepts "auto" and three named adapter ids, ignoring case. A blank id is rejected.
        /// </summary>
        private static Boolean IsSupportedAdapterId(String adapterId) {
            if (String.IsNullOrWhiteSpace(adapterId)) {
                return false;
            }
            return adapterId.Equals("auto", StringComparison.OrdinalIgnoreCase)
                || adapterId.Equals("ClassicSingleDllAdapter", StringComparison.OrdinalIgnoreCase)
                || adapterId.Equals("ClassicOrPackageAdapter", StringComparison.OrdinalIgnoreCase)
                || adapterId.Equals("SplitNet48Adapter", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Used for the lock timeout. Non-numeric, overflowing or negative input returns the
        /// fallback, so "-5" gives 120000 there while "0" gives 0.
        /// </summary>
        private static Int32 ParseInt(String value, Int32 fallback) {
            return Int32.TryParse(value, out var parsed) && parsed >= 0 ? parsed : fallback;
        }

        /// <summary>
        /// Returns a failure for a risky command whose confirmation flags are missing, or null to
        /// let it proceed. Commands not listed need no confirmation. Matching is exact, and the
        /// same check runs for standalone calls and for each batch sub-op.
        /// </summary>
        private static BridgeResult PreflightGuardedCommand(BridgeCommandRequest request) {
            switch (request.Command) {
                case "go-online":
                    return RequireConfirm(request, "go-online", "Going online can connect to a real PLC or PLCSIM target and requires confirm=true.");
                case "go-offline":
                    return RequireConfirm(request, "go-offline", "Going offline changes the active online connection and requires confirm=true.");
                case "download-to-device":
                    // Commands needing two flags use RequireFlags, so the error names exactly
                    // which flags are missing.
                    return RequireFlags(request, "download-to-device", "TIA_DOWNLOAD_CONFIRMATION_REQUIRED",
                        "Downloading can change a real controller or simulation, so it needs BOTH confirm=true and download-confirm=true.",
                        ("confirm", "authorizes the mutation"),
                        ("download-confirm", "acknowledges that the target may be a real controller"));
                case "configure-simulation-support":
                    return RequireConfirm(request, "configure-simulation-support", "Changing project simulation support requires confirm=true.");
                case "create-watch-table":
                    return RequireConfirm(request, "create-watch-table", "Creating a watch table modifies the open TIA project and requires confirm=true.");
                case "delete-watch-table":
                    return RequireConfirm(request, "delete-watch-table", "Deleting a watch table modifies the open TIA project and requires confirm=true.");
                case "import-watch-table-xml":
                    return RequireConfirm(request, "import-watch-table-xml", "Importing watch table XML modifies the open TIA project and requires confirm=true.");
                case "import-force-table-xml":
                    return RequireFlags(request, "import-force-table-xml", "TIA_FORCE_TABLE_CONFIRMATION_REQUIRED",
                        "Importing force table XML modifies the open TIA project, and force tables can later affect real outputs when activated online, so it needs BOTH confirm=true and force-table-confirm=true.",
                        ("confirm", "authorizes the project mutation"),
                        ("force-table-confirm", "acknowledges the later real-output risk"));
                case "import-tag-table-xml":
                    return RequireConfirm(request, "import-tag-table-xml", "Importing PLC tag table XML modifies the open TIA project and requires confirm=true.");
                case "create-global-db":
                    return RequireConfirm(request, "create-global-db", "Creating a global DB modifies the open TIA project and requires confirm=true.");
                case "write-object-attributes":
                    return RequireConfirm(request, "write-object-attributes", "Writing TIA object attributes modifies the open TIA project and requires confirm=true.");
                case "configure-plc-security":
                    return RequireConfirm(request, "configure-plc-security", "Configuring PLC access or confidential-configuration protection modifies the open TIA project and requires confirm=true.");
                case "create-instance-db":
                    return RequireConfirm(request, "create-instance-db", "Creating an instance DB modifies the open TIA project and requires confirm=true.");
                case "create-technology-object":
                    return RequireConfirm(request, "create-technology-object", "Creating a technology object modifies the open TIA project and requires confirm=true.");
                case "set-technology-object-parameters":
                    return RequireConfirm(request, "set-technology-object-parameters", "Writing technology-object parameters modifies the open TIA project and requires confirm=true.");
                case "connect-ports":
                    return RequireConfirm(request, "connect-ports", "Connecting device ports modifies the open TIA project topology and requires confirm=true.");
                case "create-software-unit":
                    return RequireConfirm(request, "create-software-unit", "Creating a PLC software unit modifies the open TIA project and requires confirm=true.");
                case "copy-plc-object":
                    return RequireConfirm(request, "copy-plc-object", "Copying a PLC object imports a TIA XML document into the open project and requires confirm=true.");
                case "move-plc-object":
                    return RequireConfirm(request, "move-plc-object", "Moving a PLC object imports a TIA XML document into the target group and deletes the source object, so it requires confirm=true.");
                case "set-block-protection":
                    return RequireFlags(request, "set-block-protection", "TIA_PROTECTION_CONFIRMATION_REQUIRED",
                        "Applying know-how protection rewrites block state and the same password is needed to remove it later, so it needs BOTH confirm=true and protection-confirm=true.",
                        ("confirm", "authorizes the project mutation"),
                        ("protection-confirm", "acknowledges that the password is needed to undo it"));
                case "remove-block-protection":
                    return RequireFlags(request, "remove-block-protection", "TIA_PROTECTION_CONFIRMATION_REQUIRED",
                        "Removing know-how protection changes block state and the supplied password must match the protect-time password, so it needs BOTH confirm=true and protection-confirm=true.",
                        ("confirm", "authorizes the project mutation"),
                        ("protection-confirm", "acknowledges the password requirement"));
                case "safety-login":
                    return RequireFlags(request, "safety-login", "TIA_SAFETY_CONFIRMATION_REQUIRED",
                        "Logging into the safety offline program changes TIA session state and unlocks safety mutations, so it needs BOTH confirm=true and safety-confirm=true.",
                        ("confirm", "authorizes the session change"),
                        ("safety-confirm", "acknowledges that safety mutations become possible"));
                case "safety-logout":
                    return RequireFlags(request, "safety-logout", "TIA_SAFETY_CONFIRMATION_REQUIRED",
                        "Logging off the safety offline program changes TIA session state, so it needs BOTH confirm=true and safety-confirm=true.",
                        ("confirm", "authorizes the session change"),
                        ("safety-confirm", "acknowledges the safety-session scope"));
                case "export-safety-printout":
                    return RequireConfirm(request, "export-safety-printout", "Generating a safety printout writes a file via a Windows printer driver and requires confirm=true.");
                default:
                    return null;
            }
        }

        // Like RequireConfirm, but for a destructive closed choice made of more than one
        // simultaneous flag: the message names every missing flag by its real name.
        private static BridgeResult RequireFlags(BridgeCommandRequest request, String stage, String code, String message, params (String flag, String reason)[] flags) {
            // Flags are checked in the order given, and missing keeps that order.
            var missing = flags.Where(flag => !ParseBool(request.Get(flag.flag))).ToArray();
            if (missing.Length == 0) {
                return null;
            }
            // For download-to-device this is "--confirm=true --download-confirm=true". With only
            // confirm set, the message names just --download-confirm but the retry text still
            // lists both.
            var all = "--" + String.Join(" --", flags.Select(flag => $"{flag.flag}=true"));
            return BridgeResult.Failure(stage, code,
                message + " Missing: " + String.Join(", ", missing.Select(flag => $"--{flag.flag} ({flag.reason})")) + $". Pass them all in one call: {all}.",
                new { missing = String.Join(", ", missing.Select(flag => $"{flag.flag}=true")), missingFlags = missing.Select(flag => flag.flag).ToArray(), retry = all });
        }

        /// <summary>
        /// The single-flag case always checks "confirm" and reports TIA_CONFIRMATION_REQUIRED. The
        /// required argument is only the text echoed in the error details.
        /// </summary>
        private static BridgeResult RequireConfirm(BridgeCommandRequest request, String stage, String message, String required = "confirm=true") {
            return RequireFlag(request, "confirm", stage, "TIA_CONFIRMATION_REQUIRED", message, required);
        }

        /// <summary>
        /// Returns null when the flag holds a true value, and a failure otherwise.
        /// </summary>
        private static BridgeResult RequireFlag(BridgeCommandRequest request, String flag, String stage, String code, String message, String required) {
            if (!ParseBool(request.Get(flag))) {
                return BridgeResult.Failure(stage, code, message, new { required = required });
            }
            return null;
        }

        /// <summary>
        /// Only text that Boolean.TryParse reads as true counts, such as "true" or "TRUE". A
        /// missing value, "1" or "yes" all count as false.
        /// </summary>
        private static Boolean ParseBool(String value) {
            return Boolean.TryParse(value, out var parsed) && parsed;
        }
    }
}
