/*
 * Adds reflection-driven TIA Openness commands to the adapter for PLC master-secret protection,
 * network port topology, block know-how protection, compilation and saving. Each public command
 * attaches to the open project through _runtime, checks its options, and returns a BridgeResult
 * Success or Failure rather than letting exceptions escape. Members of TIA objects are looked up
 * by name at run time, so a missing service or method becomes a failure code or exception and not
 * a compile-time error. Passwords are turned into read-only SecureString values that the calling
 * method disposes once the protect or unprotect call returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using EvdeVik.TiaOpennessBridge.Models;
using Sharp7;

namespace EvdeVik.TiaOpennessBridge.Private.Classic
{
    internal sealed partial class ClassicSingleDllAdapter : IPrivateTiaAdapter
    {
        // Writes a string onto a writable enum property of a provider, ignoring case.
        private void SetEnumProperty(object provider, string propertyName, string requested, string optionName)
        {
            // The property is fetched by name from the runtime type, so it may be declared on the
            // concrete provider rather than on any interface it is reached through.
            PropertyInfo property = provider.GetType().GetProperty(propertyName);
            // Any one of the three conditions rejects the request before parsing, so a non-enum or
            // read-only property never gets to Enum.Parse.
            if (property == null || !property.CanWrite || !property.PropertyType.IsEnum)
            {
                throw new InvalidOperationException(provider.GetType().FullName + "." + propertyName +
                                                    " is not a writable enum property.");
            }

            try
            {
                // Input is trimmed and parsed with ignoreCase true, so " withpassword " sets the
                // member named WithPassword.
                property.SetValue(provider, Enum.Parse(property.PropertyType, requested.Trim(), true));
            }
            catch (ArgumentException)
            {
                // An unknown name is reported as an ArgumentException tied to the caller's option
                // name, and the message lists every member name of the enum so the user can pick a
                // valid one.
                throw new ArgumentException(optionName + " must be one of: " +
                                            string.Join(", ", Enum.GetNames(property.PropertyType)) + ".",
                                            optionName);
            }
        }

        /// <summary>
        /// Any requestedState other than "disabled" takes the enable path. Each branch first reads
        /// the current mode and returns early when it already matches the request, so repeating a
        /// command does nothing.
        /// </summary>
        private void ConfigureMasterSecret(PlcSoftwareTarget plc, BridgeCommandRequest request, string requestedState)
        {
            // Resolve the configurator across the device's device items, not just the software.
            object configurator;
            // The out parameter carries the service object; a null value here means no device item
            // offered the configurator type.
            FindDeviceItemWithService(plc.Device, PlcMasterSecretConfiguratorType, out configurator);
            if (configurator == null)
            {
                throw new NotSupportedException(PlcMasterSecretConfiguratorType + " is not exposed by PLC '" +
                                                plc.DeviceName + "'.");
            }

            // An enum value converts to its member name, so mode holds text such as "None" or
            // "WithPassword"; a missing property or a null value leaves mode as the empty string.
            string mode = Convert.ToString(
                configurator.GetType().GetProperty("MasterSecretConfiguration")?.GetValue(configurator)) ?? string.Empty;

            // Disable path: a "None" mode returns at once; a "WithPassword" mode needs
            // current-password; any other mode unprotects with no arguments, or with a
            // SecureString when a current password is given.
            if (requestedState == "disabled")
            {
                if (mode.Equals("None", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // The current password is optional here and only becomes required when the
                // configurator reports WithPassword.
                string current = request.Get("current-password");
                // Example: mode "WithPassword" with no current-password fails here; mode ""
                // (unreadable) with no current-password falls through to the zero-argument
                // Unprotect below.
                if (mode.Equals("WithPassword", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(current))
                {
                    throw new InvalidOperationException(
                        "current-password is required to disable confidential configuration protection that is " +
                        "already protected with a password.");
                }

                // With no password to pass, the zero-argument Unprotect overload is selected,
                // because InvokeMasterSecret matches overloads by argument count.
                if (string.IsNullOrEmpty(current))
                {
                    InvokeMasterSecret(configurator, "Unprotect");
                    return;
                }

                // The using block disposes the SecureString as soon as the one-argument Unprotect
                // returns or throws.
                using (SecureString secure = ToSecureString(current))
                {
                    InvokeMasterSecret(configurator, "Unprotect", secure);
                }

                return;
            }

            // Enable path: an existing WithPassword mode is left untouched, so a different
            // password in the request is not applied.
            if (mode.Equals("WithPassword", StringComparison.OrdinalIgnoreCase))
            {
                return; // already protected
            }

            // In enable mode the new password comes from the "password" option, not from
            // "current-password".
            string password = request.Get("password");
            if (string.IsNullOrEmpty(password))
            {
                throw new InvalidOperationException(
                    "password is required when confidential-protection=enabled.");
            }

            // The single SecureString argument makes InvokeMasterSecret pick the one-parameter
            // Protect overload.
            using (SecureString secure = ToSecureString(password))
            {
                InvokeMasterSecret(configurator, "Protect", secure);
            }
        }

        /// <summary>
        /// Chooses the first public method whose name matches and whose parameter count equals the
        /// argument count; parameter types are not compared, so when overloads share a count,
        /// whichever GetMethods returns first is called.
        /// </summary>
        private static void InvokeMasterSecret(object provider, string methodName, params object[] arguments)
        {
            // GetMethods returns public instance and static methods, including inherited ones, so
            // a match may come from a base type.
            MethodInfo method = provider.GetType().GetMethods()
                .FirstOrDefault(candidate => candidate.Name == methodName &&
                                             candidate.GetParameters().Length == arguments.Length);
            if (method == null)
            {
                throw new MissingMethodException(provider.GetType().FullName,
                                                 methodName + "(" + arguments.Length + " args)");
            }

            // MethodInfo.Invoke wraps anything the target throws in a TargetInvocationException,
            // which the caller's handlers have to unwrap.
            method.Invoke(provider, arguments);
        }

        /// <summary>
        /// Builds the standard failure payload for a missing PLC security service; the command name
        /// is fixed to "configure-plc-security" whatever the caller is, and the adapter's Version
        /// goes into the details.
        /// </summary>
        private BridgeResult ServiceNotExposed(string code, string serviceType, string deviceName)
        {
            return BridgeResult.Failure(
                "configure-plc-security",
                code,
                "PLC '" + deviceName + "' does not expose " + serviceType +
                " in this TIA PublicAPI/CPU firmware.",
                new { deviceName, requestedFeature = serviceType, api = Version },
                "failed");
        }

        // -------------------------------------------------------------------
        // HW network topology: NetworkInterface ports and port-to-port links.
        // -------------------------------------------------------------------

        public BridgeResult ListDevicePorts(BridgeCommandRequest request)
        {
            // The project is attached before anything else; if that fails, its own failure is
            // returned under this command name.
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("list-device-ports");
            }

            try
            {
                // An optional device-name filter, compared case-insensitively; blank or missing
                // lists every device.
                string deviceFilter = request.Get("device-name");
                List<object> devices = new List<object>();
                // Devices are taken from the project's "Devices" collection through reflection, so
                // only top-level devices are walked here.
                foreach (object deviceObject in DynamicEnumerable(context.Project, "Devices"))
                {
                    string name = GetStringProperty(deviceObject, "Name");
                    if (!string.IsNullOrWhiteSpace(deviceFilter) &&
                        !string.Equals(name, deviceFilter, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Devices with no network interface are left out of the result entirely
                    // instead of being listed with zero ports.
                    object networkInterface = FindNetworkInterface(deviceObject);
                    if (networkInterface == null)
                    {
                        continue;
                    }

                    List<object> ports = new List<object>();
                    // The index counts ports in the order the Ports collection yields them, the
                    // same way ResolvePort numbers them, so a portIndex shown here can be passed
                    // back as port-a or port-b.
                    int index = 0;
                    foreach (object port in SafeDynamicEnumerable(networkInterface, "Ports"))
                    {
                        List<string> connected = new List<string>();
                        // Each existing link is reported by the peer port's name only; peers whose
                        // name resolves to empty are dropped from connectedPorts.
                        foreach (object other in SafeDynamicEnumerable(port, "ConnectedPorts"))
                        {
                            string otherName = PortName(other);
                            if (!string.IsNullOrEmpty(otherName))
                            {
                                connected.Add(otherName);
                            }
                        }

                        // Example: a device whose ports are "Port_1" linked to "Port_3" and an
                        // unlinked "Port_2" yields {0, Port_1, [Port_3]} and {1, Port_2, []}.
                        ports.Add(new
                        {
                            portIndex = index,
                            name = PortName(port),
                            connectedPorts = connected.ToArray()
                        });
                        index++;
                    }

                    // The ports list is added even when empty, so a device with an interface but
                    // no ports still shows up.
                    devices.Add(new { deviceName = name, ports });
                }

                // A device-name filter that matches nothing still returns Success with an empty
                // devices array.
                return BridgeResult.Success(
                    "list-device-ports",
                    new
                    {
                        schema = "evdevik.tia-openness-bridge.list-device-ports.v1",
                        adapter = AdapterId,
                        apiLayout = ApiLayout,
                        api = Version,
                        projectName = context.ProjectName,
                        devices,
                        reading = "Read the real network-interface ports (and existing topology " +
                                  "connections) from the open TIA project."
                    },
                    status: "ok");
            }
            catch (Exception exception)
            {
                // Any exception during enumeration turns into a single failure; partial device
                // data gathered before it is discarded.
                return BridgeResult.Failure("list-device-ports", "TIA_LIST_DEVICE_PORTS_FAILED", exception.Message,
                    RuntimeDetails(request, exception), "failed");
            }
        }

        /// <summary>
        /// Links one port on device-a to one port on device-b. Checks run in a fixed order
        /// (confirmation, options, devices, interfaces, ports, method), and each can stop the
        /// command with its own failure code before the project is modified.
        /// </summary>
        public BridgeResult ConnectPorts(BridgeCommandRequest request)
        {
            // Attaching comes before the confirmation check, so an unconfirmed request still needs
            // a reachable open project.
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("connect-ports");
            }

            try
            {
                // The confirmation gate sits ahead of all option checks, so a request missing both
                // confirm and device-b reports the confirmation first.
                if (!Confirmed(request))
                {
                    return ConfirmationRequired("connect-ports",
                        "Connecting device ports modifies the open TIA project topology and requires confirm=true.");
                }

                // device-name stands in for device-a when device-a is not given; device-b has no
                // such fallback.
                string deviceA = request.Get("device-a") ?? request.Get("device-name");
                string deviceB = request.Get("device-b");
                if (string.IsNullOrWhiteSpace(deviceA))
                {
                    return MissingOption("connect-ports", "device-a");
                }

                if (string.IsNullOrWhiteSpace(deviceB))
                {
                    return MissingOption("connect-ports", "device-b");
                }

                // Devices are resolved before interfaces and ports so each failure names exactly
                // which side is missing.
                object deviceObjectA = FindDeviceByName(context.Project, deviceA);
                if (deviceObjectA == null)
                {
                    return BridgeResult.Failure("connect-ports", "TIA_DEVICE_NOT_FOUND",
                        "device-a was not found.", new { deviceA }, "failed");
                }

                object deviceObjectB = FindDeviceByName(context.Project, deviceB);
                if (deviceObjectB == null)
                {
                    return BridgeResult.Failure("connect-ports", "TIA_DEVICE_NOT_FOUND",
                        "device-b was not found.", new { deviceB }, "failed");
                }

                object networkInterfaceA = FindNetworkInterface(deviceObjectA);
                if (networkInterfaceA == null)
                {
                    return BridgeResult.Failure("connect-ports", "TIA_NETWORK_INTERFACE_NOT_FOUND",
                        "device-a does not expose a NetworkInterface service.",
                        new { deviceA }, "failed");
                }

                object networkInterfaceB = FindNetworkInterface(deviceObjectB);
                if (networkInterfaceB == null)
                {
                    return BridgeResult.Failure("connect-ports", "TIA_NETWORK_INTERFACE_NOT_FOUND",
                        "device-b does not expose a NetworkInterface service.",
                        new { deviceB }, "failed");
                }

                string[] portsA;
                string[] portsB;
                // ResolvePort fills portsA with "index:name" entries even when it returns null, so
                // the failure can list valid choices for the user.
                object portA = ResolvePort(networkInterfaceA, request.Get("port-a"), out portsA);
                if (portA == null)
                {
                    return BridgeResult.Failure("connect-ports", "TIA_PORT_NOT_FOUND",
                        "port-a was not found on device-a. Use list-device-ports to see the exact port names.",
                        new { deviceA, portRequested = request.Get("port-a"), availablePorts = portsA },
                        "failed");
                }

                object portB = ResolvePort(networkInterfaceB, request.Get("port-b"), out portsB);
                if (portB == null)
                {
                    return BridgeResult.Failure("connect-ports", "TIA_PORT_NOT_FOUND",
                        "port-b was not found on device-b. Use list-device-ports to see the exact port names.",
                        new { deviceB, portRequested = request.Get("port-b"), availablePorts = portsB },
                        "failed");
                }

                // ConnectToPort is looked up on portA's runtime type by name and a single
                // parameter; portB is passed as that argument, so the link is created from A's
                // side.
                MethodInfo connectTo = portA.GetType().GetMethods()
                    .FirstOrDefault(method => method.Name == "ConnectToPort" &&
                                              method.GetParameters().Length == 1);
                if (connectTo == null)
                {
                    return BridgeResult.Failure("connect-ports", "TIA_CONNECT_TO_PORT_METHOD_NOT_FOUND",
                        "NetworkPort.ConnectToPort(NetworkPort) was not found in this Openness PublicAPI.",
                        RuntimeDetails(request, null), "failed");
                }

                // This inner catch separates a rejection by TIA from the link call itself
                // (incompatible media, already linked) from TargetInvocationExceptions raised
                // elsewhere, which fall to the outer handler with a different code.
                try
                {
                    connectTo.Invoke(portA, new object[] { portB });
                }
                catch (TargetInvocationException exception)
                {
                    return BridgeResult.Failure("connect-ports", "TIA_CONNECT_PORTS_REJECTED",
                        (exception.InnerException?.Message ?? exception.Message) +
                        " — check the two ports are compatible (same medium) and not already connected " +
                        "(see list-device-ports).",
                        new
                        {
                            deviceA,
                            portA = GetStringProperty(portA, "Name"),
                            deviceB,
                            portB = GetStringProperty(portB, "Name")
                        },
                        "failed");
                }

                // The editor is opened on device-a only after the link succeeds; when no view
                // option is given, "Topology" is used.
                if (ParseBool(request.Get("show-in-editor")))
                {
                    ShowObjectInEditor(deviceObjectA, request.Get("view") ?? "Topology");
                }

                // Saving is opt-in and happens after the link and the optional editor call, so a
                // failed save leaves the link in the unsaved project and the outer handler reports
                // it.
                if (ParseBool(request.Get("save-project")))
                {
                    InvokeNoArg(context.Project, "Save");
                }

                // savedProject re-reads the save-project option, so it reports what was requested
                // rather than checking the save itself.
                return BridgeResult.Success(
                    "connect-ports",
                    new
                    {
                        schema = "evdevik.tia-openness-bridge.connect-ports.v1",
                        adapter = AdapterId,
                        apiLayout = ApiLayout,
                        api = Version,
                        projectName = context.ProjectName,
                        connected = new { deviceA, portA = GetStringProperty(portA, "Name"), deviceB, portB = GetStringProperty(portB, "Name") },
                        savedProject = ParseBool(request.Get("save-project")),
                        topologyApi = "NetworkInterface.Ports[portA].ConnectToPort(NetworkInterface.Ports[portB])",
                        effect = "Created a real port-to-port topology connection through Siemens TIA Openness."
                    },
                    status: "ok");
            }
            catch (TargetInvocationException exception)
            {
                // Unwraps the reflection wrapper so the message and details carry TIA's own
                // exception instead of the generic invocation error.
                return BridgeResult.Failure("connect-ports", "TIA_CONNECT_PORTS_INVOCATION_FAILED",
                    exception.InnerException?.Message ?? exception.Message,
                    RuntimeDetails(request, exception.InnerException ?? exception), "failed");
            }
            catch (Exception exception)
            {
                // Every other exception, including option or lookup errors, is reported under a
                // general failure code with runtime details.
                return BridgeResult.Failure("connect-ports", "TIA_CONNECT_PORTS_FAILED", exception.Message,
                    RuntimeDetails(request, exception), "failed");
            }
        }

        /// <summary>
        /// Prefers the reflected Name property and falls back to the engineering attribute "Name";
        /// when both are empty or null, an empty string comes back, never null.
        /// </summary>
        private string PortName(object port)
        {
            string name = GetStringProperty(port, "Name");
            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }

            // The attribute read is reached only when the plain property is missing or empty.
            string typedName = ReadEngineeringAttribute(port, "Name");
            return typedName ?? string.Empty;
        }

        /// <summary>
        /// Finds a port by reference: blank means the first port, an in-range integer means that
        /// position, and anything else is a case-insensitive name match; null when nothing matches
        /// or the interface has no ports.
        /// </summary>
        private object ResolvePort(object networkInterface, string portRef, out string[] availablePorts)
        {
            List<object> ports = SafeDynamicEnumerable(networkInterface, "Ports").ToList();
            // The list is taken once into memory so the index labels, the numeric lookup and the
            // name search all see the same order, e.g. ["0:Port_1", "1:Port_2"].
            availablePorts = ports.Select((p, i) => i + ":" + PortName(p)).ToArray();

            // A missing port option is allowed and picks the first port, which is null when the
            // interface has none.
            if (string.IsNullOrWhiteSpace(portRef))
            {
                return ports.FirstOrDefault();
            }

            int numericIndex;
            // Numeric parsing wins over names: "1" picks index 1 even if some port is named "1";
            // "5" on a two-port interface is out of range and falls through to the name search.
            if (int.TryParse(portRef, out numericIndex) && numericIndex >= 0 && numericIndex < ports.Count)
            {
                return ports[numericIndex];
            }

            // Names are compared with OrdinalIgnoreCase, so "port_2" matches "Port_2"; with no
            // match the result is null.
            return ports.FirstOrDefault(p => string.Equals(PortName(p), portRef, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Thin entry point that runs the shared routine in protect mode.
        /// </summary>
        public BridgeResult SetBlockProtection(BridgeCommandRequest request)
        {
            return RunBlockProtectionCommand(request, protect: true);
        }

        /// <summary>
        /// Thin entry point that runs the shared routine in unprotect mode, which needs the same
        /// password used to protect.
        /// </summary>
        public BridgeResult RemoveBlockProtection(BridgeCommandRequest request)
        {
            return RunBlockProtectionCommand(request, protect: false);
        }

        /// <summary>
        /// Protects or unprotects one block (block-path or object-path) or every block under a
        /// group in each matching PLC. Options are checked before the project is attached, and
        /// per-block failures are counted instead of failing the whole command.
        /// </summary>
        private BridgeResult RunBlockProtectionCommand(BridgeCommandRequest request, bool protect)
        {
            string command = protect ? "set-block-protection" : "remove-block-protection";
            // The password check comes first, so a request missing it fails without touching the
            // TIA runtime.
            string passwordRaw = request.Get("password");
            if (string.IsNullOrEmpty(passwordRaw))
            {
                return BridgeResult.Failure(command, "TIA_PROTECTION_PASSWORD_REQUIRED",
                    "A know-how password is required. Provide --password (the same string is used for " +
                    "protect and unprotect).",
                    new { missingOption = "password" }, "failed");
            }

            // object-path is an alias used only when block-path is absent; the single-block path
            // wins over group-path when both are given.
            string targetPath = request.Get("block-path") ?? request.Get("object-path");
            string groupPath = request.Get("group-path");
            string deviceFilter = request.Get("device-name");
            // Both flags default to true by passing the literal "true" to ParseBool when the
            // option is absent, so nested groups are walked and blocks already in the target state
            // are skipped unless told otherwise.
            bool includeNested = ParseBool(request.Get("include-nested") ?? "true");
            bool skipAlreadyInState = ParseBool(request.Get("skip-already-in-state") ?? "true");

            // At least one target must be given; when both are present, only the block path is
            // used below.
            if (string.IsNullOrWhiteSpace(targetPath) && string.IsNullOrWhiteSpace(groupPath))
            {
                return BridgeResult.Failure(command, "TIA_PROTECTION_TARGET_REQUIRED",
                    "Provide either --block-path for a single block or --group-path for a folder-recursive operation.",
                    new { missingOption = "block-path OR group-path" }, "failed");
            }

            // Attached only after every option check passed, so invalid requests never reach the
            // project.
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure(command);
            }

            try
            {
                // One SecureString is shared by every block call and disposed when the using block
                // exits, after all protect or unprotect calls have returned.
                using (SecureString secure = ToSecureString(passwordRaw))
                {
                    List<object> outcomes = new List<object>();
                    int total = 0;
                    int changed = 0;
                    int skipped = 0;
                    int failed = 0;

                    // Single-block mode: one resolved object, so targetCount is 1 and outcomes
                    // holds just that block's detail.
                    if (!string.IsNullOrWhiteSpace(targetPath))
                    {
                        ResolvedObject resolved = ResolveEngineeringObject(context.Project, targetPath);
                        if (!resolved.Ok)
                        {
                            return BridgeResult.Failure(command, "TIA_BLOCK_NOT_FOUND",
                                "The requested block was not found in the open project.",
                                new { targetPath, projectName = context.ProjectName }, "failed");
                        }

                        // The outcome string is "changed", "skipped" or "failed", and the counters
                        // below key on exactly those values.
                        BlockProtectionOutcome outcome = ApplyProtectionToBlock(resolved.Object, resolved.Path, secure, protect, skipAlreadyInState);
                        outcomes.Add(outcome.Detail);
                        total = 1;
                        if (outcome.Outcome == "changed") { changed++; }
                        else if (outcome.Outcome == "skipped") { skipped++; }
                        else if (outcome.Outcome == "failed") { failed++; }
                    }
                    else
                    {
                        // Group path is PLC-scoped: enumerate every matching PlcSoftware target.
                        List<object> groupResults = new List<object>();
                        // Set as soon as a PLC passes the device filter, even if it then has no
                        // BlockGroup, so such a PLC counts as matched but adds no group entry.
                        bool matchedAnyTarget = false;
                        foreach (PlcSoftwareTarget plc in EnumeratePlcSoftwares(context.Project))
                        {
                            if (!string.IsNullOrWhiteSpace(deviceFilter) &&
                                !PathEquals(plc.DeviceName, deviceFilter))
                            {
                                continue;
                            }

                            // With no device-name every PLC software target is processed, so one
                            // group-path is applied across all PLCs in the project.
                            matchedAnyTarget = true;
                            // The root block group; PLCs without one are skipped silently.
                            object blockGroup = GetProperty(plc.Software, "BlockGroup");
                            if (blockGroup == null)
                            {
                                continue;
                            }

                            // "/" selects the root BlockGroup itself; other paths are resolved
                            // under it, and a miss is recorded per device instead of aborting the
                            // batch.
                            object groupObject = string.IsNullOrWhiteSpace(groupPath) ||
                                                 string.Equals(groupPath, "/", StringComparison.Ordinal)
                                ? blockGroup
                                : ResolveBlockGroup(blockGroup, groupPath);
                            if (groupObject == null)
                            {
                                groupResults.Add(new
                                {
                                    deviceName = plc.DeviceName,
                                    groupFound = false,
                                    reason = "TIA_BLOCK_GROUP_NOT_FOUND",
                                    groupPath
                                });
                                continue;
                            }

                            // The base path is the device name plus "Blocks", plus the normalized
                            // group path when one is given, and it prefixes every block path in
                            // the outcomes.
                            string baseGroupPath = string.IsNullOrWhiteSpace(groupPath) ||
                                                   string.Equals(groupPath, "/", StringComparison.Ordinal)
                                ? CombinePath(plc.DeviceName, "Blocks")
                                : CombinePath(plc.DeviceName, "Blocks", NormalizeObjectPath(groupPath));

                            // Nested mode walks subgroups recursively; otherwise only the group's
                            // direct Blocks are taken, each paired with its name under the base
                            // path.
                            IEnumerable<BlockMatch> blocks = includeNested
                                ? EnumerateBlockObjects(groupObject, baseGroupPath)
                                : DynamicEnumerable(groupObject, "Blocks")
                                    .Select(b => new BlockMatch(b, CombinePath(baseGroupPath, GetStringProperty(b, "Name"))));

                            int deviceChanged = 0;
                            int deviceSkipped = 0;
                            int deviceFailed = 0;
                            List<object> deviceOutcomes = new List<object>();
                            // Per-device and overall counters rise together. Example: three
                            // blocks, one already protected, skip on and protect requested gives
                            // changedCount 2 and skippedCount 1 for that device and in the totals.
                            foreach (BlockMatch match in blocks)
                            {
                                total++;
                                BlockProtectionOutcome outcome = ApplyProtectionToBlock(
                                    match.Object, match.Path, secure, protect, skipAlreadyInState);
                                deviceOutcomes.Add(outcome.Detail);
                                if (outcome.Outcome == "changed") { deviceChanged++; changed++; }
                                else if (outcome.Outcome == "skipped") { deviceSkipped++; skipped++; }
                                else if (outcome.Outcome == "failed") { deviceFailed++; failed++; }
                            }

                            // Each matched PLC with a found group adds one entry holding its own
                            // counts and per-block details.
                            groupResults.Add(new
                            {
                                deviceName = plc.DeviceName,
                                groupFound = true,
                                groupPath = groupPath ?? "/",
                                includeNested,
                                changedCount = deviceChanged,
                                skippedCount = deviceSkipped,
                                failedCount = deviceFailed,
                                outcomes = deviceOutcomes.ToArray()
                            });
                        }

                        // Fails only when the device filter matched no PLC at all; groups that
                        // were not found still come back as Success with groupFound false entries.
                        if (!matchedAnyTarget)
                        {
                            return BridgeResult.Failure(command, "TIA_TARGET_PLC_NOT_FOUND",
                                "No PLC software target matched the request for batch protection.",
                                new { deviceName = deviceFilter, projectName = context.ProjectName }, "failed");
                        }

                        // In group mode the targets array holds one object wrapping the per-device
                        // group results, not the block details directly.
                        outcomes.Add(new { groups = groupResults.ToArray() });
                    }

                    // Success is returned even when failedCount is above zero; callers must read
                    // the counts and per-block outcomes to find blocks that were not changed.
                    return BridgeResult.Success(
                        command,
                        new
                        {
                            schema = "evdevik.tia-openness-bridge.block-protection.v1",
                            adapter = AdapterId,
                            projectName = context.ProjectName,
                            operation = protect ? "protect" : "unprotect",
                            targetCount = total,
                            changedCount = changed,
                            skippedCount = skipped,
                            failedCount = failed,
                            targets = outcomes.ToArray(),
                            api = protect ? "PlcBlock.GetService<PlcBlockProtectionProvider>().Protect(SecureString password)"
                                         : "PlcBlock.GetService<PlcBlockProtectionProvider>().Unprotect(SecureString password)",
                            effect = protect
                                ? "Applied Siemens TIA Openness know-how Protect to one or more PLC blocks. Each block keeps its IsKnowHowProtected=true state until Unprotect is called with the same password."
                                : "Removed Siemens TIA Openness know-how protection from one or more PLC blocks. Provided password must match the protect-time password."
                        },
                        status: "ok");
                }
            }
            catch (TargetInvocationException exception)
            {
                return BridgeResult.Failure(command, "TIA_PROTECTION_INVOCATION_FAILED",
                    exception.InnerException?.Message ?? exception.Message,
                    RuntimeDetails(request, exception.InnerException ?? exception), "failed");
            }
            catch (Exception exception)
            {
                return BridgeResult.Failure(command, "TIA_PROTECTION_FAILED",
                    exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

        /// <summary>
        /// Reads IsKnowHowProtected, may skip the block, then calls Protect or Unprotect on its
        /// PlcBlockProtectionProvider, mapping each problem to a "failed" outcome with a reason
        /// instead of throwing.
        /// </summary>
        private BlockProtectionOutcome ApplyProtectionToBlock(object block, string path, SecureString password, bool protect, bool skipAlreadyInState)
        {
            string name = GetStringProperty(block, "Name");
            bool current = false;
            // When the state reads as empty or not a boolean, current stays false, so such a block
            // is treated as unprotected.
            string currentValue = SafeGet(() => Convert.ToString(GetProperty(block, "IsKnowHowProtected")));
            if (!string.IsNullOrEmpty(currentValue) && bool.TryParse(currentValue, out bool parsed))
            {
                current = parsed;
            }

            // Example: skip on, unprotect requested and a block whose state could not be read
            // counts as already-unprotected and is skipped without calling the provider.
            if (skipAlreadyInState)
            {
                if (protect && current)
                {
                    return new BlockProtectionOutcome("skipped", new { name, path, reason = "already-protected" });
                }

                if (!protect && !current)
                {
                    return new BlockProtectionOutcome("skipped", new { name, path, reason = "already-unprotected" });
                }
            }

            // The provider is requested by full type name, and a null result becomes a
            // "provider-missing" failure for this block only.
            object provider = TryGetService(block, "Siemens.Engineering.SW.Blocks.PlcBlockProtectionProvider");
            if (provider == null)
            {
                return new BlockProtectionOutcome("failed", new
                {
                    name,
                    path,
                    reason = "provider-missing",
                    message = "PlcBlockProtectionProvider service was not exposed by this block on the local PublicAPI."
                });
            }

            string methodName = protect ? "Protect" : "Unprotect";
            // Unlike InvokeMasterSecret, this lookup demands exactly one SecureString parameter,
            // so an overload of the same name with another parameter type is never picked.
            MethodInfo method = provider.GetType().GetMethods()
                .FirstOrDefault(m => m.Name == methodName &&
                                     m.GetParameters().Length == 1 &&
                                     m.GetParameters()[0].ParameterType == typeof(SecureString));
            if (method == null)
            {
                return new BlockProtectionOutcome("failed", new
                {
                    name,
                    path,
                    reason = "method-missing",
                    message = methodName + "(SecureString) was not found on PlcBlockProtectionProvider on the local PublicAPI."
                });
            }

            // TargetInvocationException is unwrapped to TIA's own message; any other exception
            // keeps its own message under reason "failed".
            try
            {
                method.Invoke(provider, new object[] { password });
            }
            catch (TargetInvocationException invocation)
            {
                return new BlockProtectionOutcome("failed", new
                {
                    name,
                    path,
                    reason = "invocation-failed",
                    message = invocation.InnerException?.Message ?? invocation.Message
                });
            }
            catch (Exception exception)
            {
                return new BlockProtectionOutcome("failed", new
                {
                    name,
                    path,
                    reason = "failed",
                    message = exception.Message
                });
            }

            // The state is re-read after the call and reported as raw text, so the outcome shows
            // what TIA reports now; "changed" only means the call returned without throwing.
            string after = SafeGet(() => Convert.ToString(GetProperty(block, "IsKnowHowProtected")));
            return new BlockProtectionOutcome("changed", new
            {
                name,
                path,
                operation = protect ? "protected" : "unprotected",
                isKnowHowProtectedAfter = after
            });
        }

        /// <summary>
        /// Copies each character into a new SecureString and marks it read-only; the caller owns
        /// it, and each caller in this class wraps it in a using block. A null value is not
        /// accepted, so callers check for empty first.
        /// </summary>
        private static SecureString ToSecureString(string value)
        {
            SecureString secure = new SecureString();
            foreach (char c in value)
            {
                secure.AppendChar(c);
            }

            // Read-only stops later appends or edits while the same instance is passed to several
            // TIA calls.
            secure.MakeReadOnly();
            return secure;
        }

        /// <summary>
        /// Compiles one resolved object from block-path or target-path, or else a single PLC
        /// software chosen from the request, and reports Success only when the result assessment
        /// proves a clean compile.
        /// </summary>
        public BridgeResult Compile(BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok) return context.ToFailure("compile");

            try
            {
                // target-path is an alias used only when block-path is absent.
                string target = request.Get("block-path") ?? request.Get("target-path");
                object compilable;
                string kind;
                string path = null;
                if (!string.IsNullOrWhiteSpace(target))
                {
                    ResolvedObject resolved = ResolveEngineeringObject(context.Project, target);
                    if (!resolved.Ok) return resolved.Error;
                    compilable = resolved.Object;
                    kind = resolved.Kind;
                    path = resolved.Path;
                }
                else
                {
                    // Without a target, the request must narrow down to one PLC software; both a
                    // failed lookup and a null target return the resolver's error.
                    PlcSoftwareTargetResult targetResult = ResolveSinglePlcSoftware(context.Project, request, "compile");
                    if (!targetResult.Ok || targetResult.Target == null) return targetResult.Error;
                    compilable = targetResult.Target.Software;
                    kind = "plc_software";
                    path = targetResult.Target.DeviceName;
                }

                // A null compiler result is a failure in itself, since nothing would show the
                // compile was clean.
                object result = CompileObject(compilable);
                if (result == null)
                {
                    return BridgeResult.Failure(
                        "compile",
                        "TIA_COMPILE_RESULT_MISSING",
                        "TIA returned no compiler result object, so a clean compile cannot be proven.",
                        new { projectName = context.ProjectName, path, kind },
                        "failed");
                }

                object compileSummary = SummarizeCompileResult(result);
                // Block identities with fingerprints are read only for kinds "block" and "type";
                // other kinds leave the array empty and are reported with the "whole-plc-software"
                // scope.
                object[] blocksAfter = (kind == "block" || kind == "type") ? ReadBlockIdentities(new[] { compilable }, new[] { path }).Select(block => (object)new {
                    name = block.Name,
                    path = block.Path,
                    fingerprint = block.Fingerprint
                }).ToArray() : new object[0];
                object data = new
                {
                    schema = "evdevik.tia-openness-bridge.compile.v1",
                    adapter = AdapterId,
                    projectName = context.ProjectName,
                    path,
                    kind,
                    compileResult = compileSummary,
                    modifiedObjects = blocksAfter,
                    modifiedObjectScope = blocksAfter.Length == 0 ? "whole-plc-software" : "resolved-target",
                    engineeringApi = "target.GetService<ICompilable>().Compile() or Compile() reflection fallback"
                };
                // The assessment decides the outcome: an explicit error returns TIA_COMPILE_ERRORS
                // with its reason, and a result that can't be verified returns
                // TIA_COMPILE_RESULT_UNVERIFIABLE.
                EngineeringOperationResultAssessment assessment = AssessEngineeringOperationResult(result);
                if (!assessment.VerifiedSuccess)
                {
                    // The full data payload goes with the failure too, so the compile summary
                    // stays visible when errors are reported.
                    return BridgeResult.Failure(
                        "compile",
                        assessment.ExplicitError ? "TIA_COMPILE_ERRORS" : "TIA_COMPILE_RESULT_UNVERIFIABLE",
                        assessment.ExplicitError
                            ? assessment.FailureReason
                            : "A clean compile cannot be proven. " + assessment.FailureReason,
                        data,
                        "failed");
                }

                return BridgeResult.Success("compile", data, status: "ok");
            }
            catch (TargetInvocationException exception)
            {
                return BridgeResult.Failure("compile", "TIA_COMPILE_INVOCATION_FAILED",
                    exception.InnerException?.Message ?? exception.Message, RuntimeDetails(request, exception.InnerException ?? exception), "failed");
            }
            catch (Exception exception)
            {
                return BridgeResult.Failure("compile", "TIA_COMPILE_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

        /// <summary>
        /// Saves the attached project after an explicit confirmation.
        /// </summary>
        public BridgeResult Save(BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok) return context.ToFailure("save");

            try
            {
                // Checked after attaching and before any reflection on the project.
                if (!Confirmed(request)) return ConfirmationRequired("save", "Saving a TIA project requires confirm=true.");
                // Type.EmptyTypes asks for the parameterless Save overload only.
                MethodInfo saveMethod = context.Project.GetType().GetMethod("Save", Type.EmptyTypes);
                saveMethod?.Invoke(context.Project, null);
                return BridgeResult.Success("save", new
                {
                    schema = "evdevik.tia-openness-bridge.save.v1",
                    adapter = AdapterId,
                    project = ProjectSummary(context.Project),
                    api = "Project.Save()",
                    effect = "Project.Save was invoked through TIA Openness."
                }, status: "ok");
            }
            catch (TargetInvocationException exception)
            {
                return BridgeResult.Failure("save", "TIA_SAVE_INVOCATION_FAILED", exception.InnerException?.Message ?? exception.Message, RuntimeDetails(request, exception.InnerException ?? exception), "failed");
            }
            catch (Exception exception)
            {
                return BridgeResult.Failure("save", "TIA_SAVE_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

    }
}
