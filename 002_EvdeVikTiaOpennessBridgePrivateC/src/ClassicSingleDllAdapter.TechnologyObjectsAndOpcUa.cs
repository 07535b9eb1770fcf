/*
 * Implements the adapter commands that write technology-object parameters and that read or change
 * OPC UA server settings, server interfaces and users in the TIA project attached through
 * _runtime. Each public command runs in the same order: attach and get the open project, require
 * confirm=true for writes, resolve the target PLC or object, apply changes one at a time while
 * sorting each into applied or skipped, optionally compile or save, then return a versioned
 * success payload. Openness objects are held as plain object and reached by member name through
 * reflection and helpers such as GetProperty, so a missing member becomes a skipped entry or a
 * specific failure code. Exceptions are caught per command and returned as failures tagged with
 * that command's stage name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using EvdeVik.TiaOpennessBridge.Models;

namespace EvdeVik.TiaOpennessBridge.Private.Classic
{
    internal sealed partial class ClassicSingleDllAdapter : IPrivateTiaAdapter
    {
        /// <summary>
        /// Writes name=value pairs onto one technology object's parameters. A parameter that TIA
        /// rejects does not fail the command: it lands in parametersSkipped with its reason, and
        /// the result is still a success even when every assignment was skipped, with the note text
        /// chosen by applied.Count.
        /// </summary>
        public BridgeResult SetTechnologyObjectParameters(BridgeCommandRequest request)
        {
            // Attaching happens outside the try, so an attach problem is reported through the
            // context's own failure and not as TIA_TO_SET_PARAMETERS_FAILED.
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("set-technology-object-parameters");
            }

            try
            {
                // Confirmation is checked before any lookup, so without confirm=true no project
                // object is resolved or touched.
                if (!Confirmed(request))
                {
                    return ConfirmationRequired("set-technology-object-parameters",
                        "Writing technology-object parameters modifies the open TIA project and requires confirm=true.");
                }

                // resolved carries either the object and its device name or a ready-made failure,
                // never both.
                ResolvedTechnologyObject resolved = ResolveTechnologyObject(context.Project, request, "set-technology-object-parameters");
                if (resolved.Error != null)
                {
                    return resolved.Error;
                }
                object target = resolved.To;

                // An empty result covers a missing option as well as a string in which no entry
                // had a usable name before '='.
                Dictionary<string, string> assignments = ParseTechnologyObjectParameterAssignments(request);
                if (assignments.Count == 0)
                {
                    return BridgeResult.Failure("set-technology-object-parameters", "TIA_TO_PARAMETER_ASSIGNMENTS_MISSING",
                        "Provide parameters as name=value pairs through --parameters (semicolon-separated), e.g. --parameters \"Actor.InverseDirection=true;DynamicDefaults.Velocity=50.0\".",
                        new { usage = new[] { "--parameters Name=Value;Other=Value" } }, "failed");
                }

                // Both maps ignore case, so an assignment key is reported once even if TIA
                // normalizes its spelling.
                var applied = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                var skipped = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                ApplyTechnologyObjectParameters(target, assignments, applied, skipped);

                // compileResult stays null unless compile parses as true, and
                // SummarizeCompileResult is then handed null.
                object compileResult = null;
                if (ParseBool(request.Get("compile")))
                {
                    compileResult = CompileObject(target);
                }
                // Save runs after the parameter writes and the optional compile, so the saved
                // project contains both.
                if (ParseBool(request.Get("save-project")))
                {
                    InvokeNoArg(context.Project, "Save");
                }

                // saved echoes the requested flag; it is not read back from the project.
                return BridgeResult.Success("set-technology-object-parameters", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.set-technology-object-parameters.v1",
                    adapter = AdapterId,
                    apiLayout = ApiLayout,
                    opennessVersion = Version,
                    projectName = context.ProjectName,
                    deviceName = resolved.DeviceName,
                    technologyObject = GetStringProperty(target, "Name"),
                    parametersApplied = applied,
                    parametersSkipped = skipped,
                    compileResult = SummarizeCompileResult(compileResult),
                    saved = ParseBool(request.Get("save-project")),
                    writeMethod = "TechnologicalInstanceDB.Parameters.Find(name).Value = converted value",
                    note = applied.Count > 0
                        ? "Wrote real TechnologicalParameter values through Siemens TIA Openness (see parametersApplied; rejected ones are in parametersSkipped with TIA's reason)."
                        : "No parameter was applied — every assignment was rejected; see parametersSkipped for TIA's reasons.",
                }, "ok");
            }
            catch (Exception exception)
            {
                // Any exception thrown after attach, including one from compile or save, ends here
                // with its message; writes already made before it are not undone here.
                return BridgeResult.Failure("set-technology-object-parameters", "TIA_TO_SET_PARAMETERS_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

        /// <summary>
        /// Walks every PLC software in the project, optionally limited to the one whose device name
        /// matches device-name ignoring case, and returns the first technology object whose Name
        /// matches ignoring case. Example: two PLCs each hold "Axis1" and no device-name is given,
        /// so the one enumerated first wins and its device name is returned.
        /// </summary>
        private ResolvedTechnologyObject ResolveTechnologyObject(object project, BridgeCommandRequest request, string stage)
        {
            var resolved = new ResolvedTechnologyObject();
            // object-name takes precedence; name is only used when object-name is absent.
            string objectName = request.Get("object-name") ?? request.Get("name");
            if (string.IsNullOrWhiteSpace(objectName))
            {
                resolved.Error = MissingOption(stage, "object-name");
                return resolved;
            }
            string deviceName = request.Get("device-name");
            foreach (PlcSoftwareTarget plc in EnumeratePlcSoftwares(project))
            {
                if (!string.IsNullOrWhiteSpace(deviceName) && !string.Equals(plc.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // A PLC whose TechnologicalObjectGroup cannot be read yields null and is skipped
                // instead of stopping the search.
                object group = SafeGetObject(() => GetProperty(plc.Software, "TechnologicalObjectGroup"));
                if (group == null)
                {
                    continue;
                }
                foreach (object instance in EnumerateTechnologyObjects(group))
                {
                    if (string.Equals(GetStringProperty(instance, "Name"), objectName, StringComparison.OrdinalIgnoreCase))
                    {
                        resolved.To = instance;
                        resolved.DeviceName = plc.DeviceName;
                        return resolved;
                    }
                }
            }
            // Reached when no PLC matched the filter or none held the name; the details echo
            // deviceName, which may be null when no filter was given.
            resolved.Error = BridgeResult.Failure(stage, "TIA_TO_NOT_FOUND",
                "No technology object with that name was found. Use list-technology-object-types to see the existing ones.",
                new { objectName, deviceName }, "failed");
            return resolved;
        }

        /// <summary>
        /// Turns the raw option into a case-insensitive name-to-text map. Example: "A=1;B =
        /// x=y;=3;C;D=" gives A→"1", B→"x=y" (split only at the first '='), D→"" , while "=3" and
        /// "C" are dropped; a later duplicate such as "a=2" would overwrite A.
        /// </summary>
        private static Dictionary<string, string> ParseTechnologyObjectParameterAssignments(BridgeCommandRequest request)
        {
            var assignments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string raw = request.Get("parameters") ?? request.Get("parameter-assignments");
            if (string.IsNullOrWhiteSpace(raw))
            {
                return assignments;
            }
            // Newlines count as separators too, so pairs may be given one per line.
            foreach (string entry in raw.Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int separatorIndex = entry.IndexOf('=');
                // Covers both a missing '=' (index -1) and a pair that starts with '=' (index 0).
                if (separatorIndex <= 0)
                {
                    continue;
                }
                string name = entry.Substring(0, separatorIndex).Trim();
                // A name made only of spaces, as in " =5", trims to empty and is dropped.
                if (name.Length == 0)
                {
                    continue;
                }
                assignments[name] = entry.Substring(separatorIndex + 1).Trim();
            }
            return assignments;
        }

        /// <summary>
        /// Looks up the Find(string) method of the object's Parameters composition once, then for
        /// each assignment finds the parameter, checks that Value is writable, reads the current
        /// value to pick a target type, converts the text and sets it. Every assignment ends in
        /// exactly one of applied or skipped, and one failure never stops the remaining writes.
        /// </summary>
        private void ApplyTechnologyObjectParameters(
            object to,
            IReadOnlyDictionary<string, string> assignments,
            IDictionary<string, object> applied,
            IDictionary<string, string> skipped)
        {
            object parametersComposition = SafeGetObject(() => GetProperty(to, "Parameters"));
            // Only an overload named Find with exactly one string parameter qualifies; other Find
            // overloads are ignored.
            MethodInfo findMethod = parametersComposition != null
                ? parametersComposition.GetType().GetMethods().FirstOrDefault(m => m.Name == "Find" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(string))
                : null;
            // Without the composition or its Find method nothing is written, and every assignment
            // is skipped with the same reason.
            if (parametersComposition == null || findMethod == null)
            {
                foreach (var pair in assignments)
                {
                    skipped[pair.Key] = "TechnologicalInstanceDB.Parameters composition (or its Find method) was not available.";
                }
                return;
            }
            foreach (var pair in assignments)
            {
                try
                {
                    // The key is passed as the user typed it; whether the lookup ignores case is
                    // up to the Openness Find.
                    object parameter = findMethod.Invoke(parametersComposition, new object[] { pair.Key });
                    if (parameter == null)
                    {
                        skipped[pair.Key] = "Parameter not found (Parameters.Find returned null). Use read-technology-object-parameters to see the real names.";
                        continue;
                    }
                    PropertyInfo valueProperty = parameter.GetType().GetProperty("Value");
                    if (valueProperty == null || !valueProperty.CanWrite)
                    {
                        skipped[pair.Key] = "TechnologicalParameter.Value property not writable on this Openness API.";
                        continue;
                    }
                    // The getter runs in its own guard so a failing read leaves null, which makes
                    // the conversion fall back to guessing the type from the text.
                    object currentValue = null;
                    try { currentValue = valueProperty.GetValue(parameter, null); } catch { }
                    object converted = ConvertTechnologyObjectParameterValue(currentValue, pair.Value);
                    valueProperty.SetValue(parameter, converted, null);
                    // The stored value is the converted one, so the result shows the typed value
                    // that was written; null is recorded as an empty string.
                    applied[pair.Key] = converted ?? string.Empty;
                }
                catch (TargetInvocationException ex)
                {
                    skipped[pair.Key] = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                }
                catch (Exception ex)
                {
                    skipped[pair.Key] = ex.Message;
                }
            }
        }

        /// <summary>
        /// The runtime type of the current value picks the parser, and a parse failure throws to
        /// the caller. Examples: current 50.0 (double) with "50.5" gives 50.5; current 3 (int) with
        /// "3.5" throws FormatException and the pair is skipped; current false with "TRUE" gives
        /// true. Numbers use the invariant culture, so the decimal mark is '.'.
        /// </summary>
        private static object ConvertTechnologyObjectParameterValue(object current, string text)
        {
            Type type = current != null ? current.GetType() : null;
            if (type == typeof(bool))
            {
                // bool.Parse ignores case but accepts only the words true and false, so "1"
                // throws.
                return bool.Parse(text);
            }
            if (type != null && type.IsEnum)
            {
                // Enum member names match ignoring case, and a numeric string is also accepted by
                // Enum.Parse.
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(int))
            {
                return int.Parse(text, CultureInfo.InvariantCulture);
            }
            if (type == typeof(uint))
            {
                return uint.Parse(text, CultureInfo.InvariantCulture);
            }
            if (type == typeof(short))
            {
                return short.Parse(text, CultureInfo.InvariantCulture);
            }
            if (type == typeof(ushort))
            {
                return ushort.Parse(text, CultureInfo.InvariantCulture);
            }
            if (type == typeof(long))
            {
                return long.Parse(text, CultureInfo.InvariantCulture);
            }
            if (type == typeof(double))
            {
                return double.Parse(text, CultureInfo.InvariantCulture);
            }
            if (type == typeof(float))
            {
                return float.Parse(text, CultureInfo.InvariantCulture);
            }
            if (type == typeof(string))
            {
                return text;
            }

            // Reached when the current value is null or of a type not listed above, such as byte
            // or decimal: the text is tried as bool, then long, then double, and otherwise kept as
            // a string. Example: "true" gives a bool, "42" a long, "4.2" a double, "fast" the
            // string itself; the setter then decides whether that type is accepted.
            bool boolValue;
            if (bool.TryParse(text, out boolValue))
            {
                return boolValue;
            }
            long longValue;
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out longValue))
            {
                return longValue;
            }
            double doubleValue;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out doubleValue))
            {
                return doubleValue;
            }
            return text;
        }

        /// <summary>
        /// Reads the group's TechnologicalObjects collection through SafeDynamicEnumerable.
        /// </summary>
        private IEnumerable<object> EnumerateTechnologyObjects(object group)
        {
            return SafeDynamicEnumerable(group, "TechnologicalObjects");
        }

        /// <summary>
        /// Formats a signature for messages. Example: a method Find with one string parameter named
        /// name gives "Find(String name)".
        /// </summary>
        private static string DescribeMethod(MethodInfo m)
        {
            return m.Name + "(" + string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name)) + ")";
        }

        // 12.3, 12.2, …, 12.0, 11.3, … down to 1.0.
        private static IEnumerable<System.Version> TechnologyObjectVersionLadder()
        {
            // Four minors per major across twelve majors gives 48 versions, newest first; the
            // iterator is lazy, so a consumer that stops at the first accepted version builds no
            // more.
            for (int major = 12; major >= 1; major--)
            {
                for (int minor = 3; minor >= 0; minor--)
                {
                    yield return new System.Version(major, minor);
                }
            }
        }

        /// <summary>
        /// A null or empty message is never treated as a type-level rejection; otherwise the phrase
        /// is matched anywhere in the message, ignoring case.
        /// </summary>
        private static bool IsTypeLevelToRejection(string message)
        {
            // The type itself is rejected; probing other versions will never produce a different answer.
            return !string.IsNullOrEmpty(message)
                && message.IndexOf("cannot be created by Openness", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Wraps TIA's rejection text in a fixed failure code for a technology-object type the CPU
        /// cannot host; the details echo the requested version and how many versions were tried so
        /// the caller can see that probing stopped.
        /// </summary>
        private static BridgeResult TechnologyObjectTypeGateFailure(
            string rejection, string name, string ofSystemLibElement, string requestedVersion, int probedAttempts, string deviceName)
        {
            return BridgeResult.Failure(
                "create-technology-object",
                "TIA_TO_TYPE_NOT_CREATABLE_ON_CPU",
                rejection + " — TIA rejected the technology-object TYPE itself (not a version pick), which is a CPU-firmware gate: "
                    + "a too-old CPU firmware cannot host this TO type (for example a very old motion-CPU firmware may reject "
                    + "TO_PositioningAxis/TO_SpeedAxis that a newer firmware of the same CPU accepts). Retrying versions cannot succeed. "
                    + "Fix: add or use a CPU at a firmware that supports this TO (add_network_device with a newer-firmware order number, "
                    + "or upgrade the device firmware in the CPU properties) and create the TO on that device, or choose a technology "
                    + "object this CPU firmware supports.",
                new { name, ofSystemLibElement, requestedVersion, probedAttempts, deviceName }, "failed");
        }

        /// <summary>
        /// Read-only, so no confirmation is asked. It follows provider → CommunicationGroup →
        /// ServerInterfaceGroup → ServerInterfaces, taking each step only when the previous one is
        /// non-null, so a missing level gives null attribute lists and an empty interface array
        /// instead of an error.
        /// </summary>
        public BridgeResult ReadOpcUaSettings(BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("read-opcua-settings");
            }

            try
            {
                // On a null PLC, failure already holds the reason to return.
                PlcSoftwareTarget plc = ResolveSinglePlc(context.Project, request, "read-opcua-settings", out BridgeResult failure);
                if (plc == null)
                {
                    return failure;
                }

                // The provider is requested as a service of the PLC software, while user
                // management is looked up on the device items below.
                object provider = TryGetService(plc.Software, OpcUaProviderType);
                object commGroup = provider != null ? SafeGetObject(() => GetProperty(provider, "CommunicationGroup")) : null;
                object interfaceGroup = commGroup != null ? SafeGetObject(() => GetProperty(commGroup, "ServerInterfaceGroup")) : null;
                object serverInterfaces = interfaceGroup != null ? SafeGetObject(() => GetProperty(interfaceGroup, "ServerInterfaces")) : null;
                object userManagement;
                // hostItem is the device item that exposes the service; userManagement is set
                // through the out parameter and may be null even when the read otherwise succeeds.
                object hostItem = FindDeviceItemWithService(plc.Device, OpcUaUserManagementType, out userManagement);

                // Each attribute dump comes from GetAttributeInfos, which gives the names
                // configure-opcua-server accepts.
                return BridgeResult.Success("read-opcua-settings", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.read-opcua-settings.v1",
                    adapter = AdapterId,
                    projectName = context.ProjectName,
                    deviceName = plc.DeviceName,
                    opcUaProviderExposed = provider != null,
                    providerAttributes = provider != null ? ReadObjectAttributeInfosWithValues(provider) : null,
                    communicationGroupAttributes = commGroup != null ? ReadObjectAttributeInfosWithValues(commGroup) : null,
                    serverInterfaceGroupAttributes = interfaceGroup != null ? ReadObjectAttributeInfosWithValues(interfaceGroup) : null,
                    serverInterfaces = serverInterfaces != null
                        ? SafeEnumerable(serverInterfaces).Select(item => new { name = GetStringProperty(item, "Name"), attributes = ReadObjectAttributeInfosWithValues(item) }).ToArray()
                        : new object[0],
                    opcUaUserManagement = hostItem != null ? GetStringProperty(hostItem, "Name") : null,
                    opcUaUsers = userManagement != null
                        ? SafeEnumerable(SafeGetObject(() => GetProperty(userManagement, "OpcUaUsers"))).Select(user => new { userName = SafeGet(() => System.Convert.ToString(GetProperty(user, "UserName"))), attributes = ReadObjectAttributeInfosWithValues(user) }).ToArray()
                        : new object[0],
                    readMethod = "PlcSoftware.GetService<OpcUaProvider>() + DeviceItem.GetService<OpcUaUserManagement>() (real attributes via GetAttributeInfos)",
                    note = "Read the real OPC UA provider/server-interface/user objects from the open TIA project. Attribute names listed here are the exact names configure-opcua-server accepts.",
                }, "ok");
            }
            catch (Exception exception)
            {
                return BridgeResult.Failure("read-opcua-settings", "TIA_OPCUA_READ_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

        /// <summary>
        /// Applies name=value attribute writes to one OPC UA object chosen by the target option,
        /// which defaults to "provider". Each attribute is written on its own, so one rejected
        /// attribute only adds a skipped entry, and attributesAfter reports the object's state as
        /// read back after all writes.
        /// </summary>
        public BridgeResult ConfigureOpcUaServer(BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("configure-opcua-server");
            }

            try
            {
                if (!Confirmed(request))
                {
                    return ConfirmationRequired("configure-opcua-server", "Configuring the OPC UA server requires confirm=true.");
                }

                PlcSoftwareTarget plc = ResolveSinglePlc(context.Project, request, "configure-opcua-server", out BridgeResult failure);
                if (plc == null)
                {
                    return failure;
                }

                // When no object matches, targetFailure holds the reason; targetLabel names the
                // object in the result.
                object target = ResolveOpcUaTarget(plc, request.Get("target") ?? "provider", out string targetLabel, out BridgeResult targetFailure);
                if (target == null)
                {
                    return targetFailure;
                }

                // Attribute pairs come from ParseAttributeAssignments, separate from the
                // technology-object parser; with none given the command fails before writing
                // anything.
                Dictionary<string, string> assignments = ParseAttributeAssignments(request);
                if (assignments.Count == 0)
                {
                    return BridgeResult.Failure("configure-opcua-server", "TIA_ATTRIBUTE_ASSIGNMENTS_MISSING", "Provide attributes as name=value pairs via --attributes Name=Value;Other=Value. Discover the real writable names first with read-opcua-settings (GetAttributeInfos).", new { target = targetLabel }, "failed");
                }

                var applied = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                var skipped = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Writes happen in the dictionary's enumeration order, and each call records its
                // own outcome in applied or skipped.
                foreach (KeyValuePair<string, string> pair in assignments)
                {
                    ApplyObjectAttribute(target, pair.Key, pair.Value, applied, skipped);
                }

                if (ParseBool(request.Get("save-project")))
                {
                    InvokeNoArg(context.Project, "Save");
                }

                return BridgeResult.Success("configure-opcua-server", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.configure-opcua-server.v1",
                    adapter = AdapterId,
                    projectName = context.ProjectName,
                    deviceName = plc.DeviceName,
                    target = targetLabel,
                    attributesApplied = applied.Select(pair => new { name = pair.Key, value = pair.Value }).ToArray(),
                    attributesSkipped = skipped.Select(pair => new { name = pair.Key, reason = pair.Value }).ToArray(),
                    attributesAfter = ReadObjectAttributeInfosWithValues(target),
                    saved = ParseBool(request.Get("save-project")),
                    writeMethod = "OpcUa target IEngineeringObject.SetAttribute(name,value) with readback",
                    note = "Applied OPC UA attribute writes through Siemens TIA Openness SetAttribute where the local PublicAPI accepted them; `after` is the real readback.",
                }, "ok");
            }
            catch (TargetInvocationException exception)
            {
                return BridgeResult.Failure("configure-opcua-server", "TIA_OPCUA_CONFIGURE_INVOCATION_FAILED", exception.InnerException != null ? exception.InnerException.Message : exception.Message, RuntimeDetails(request, exception.InnerException ?? exception), "failed");
            }
            catch (Exception exception)
            {
                return BridgeResult.Failure("configure-opcua-server", "TIA_OPCUA_CONFIGURE_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

        /// <summary>
        /// Creates a named server interface under the PLC's OPC UA provider and then applies
        /// optional attributes to it. The name is checked before the PLC is resolved. Once Create
        /// returns, later attribute failures only add skipped entries, and the new interface stays
        /// in the project.
        /// </summary>
        public BridgeResult CreateOpcUaServerInterface(BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("create-opcua-server-interface");
            }

            try
            {
                if (!Confirmed(request))
                {
                    return ConfirmationRequired("create-opcua-server-interface", "Creating an OPC UA server interface requires confirm=true.");
                }

                // interface-name takes precedence over the generic name option.
                string interfaceName = request.Get("interface-name") ?? request.Get("name");
                if (string.IsNullOrWhiteSpace(interfaceName))
                {
                    return MissingOption("create-opcua-server-interface", "interface-name");
                }

                PlcSoftwareTarget plc = ResolveSinglePlc(context.Project, request, "create-opcua-server-interface", out BridgeResult failure);
                if (plc == null)
                {
                    return failure;
                }

                // When the interface composition cannot be reached, resolveFailure holds the
                // reason.
                object interfaces = ResolveOpcUaServerInterfaces(plc, out BridgeResult resolveFailure);
                if (interfaces == null)
                {
                    return resolveFailure;
                }

                // Only an overload taking exactly one string is accepted here.
                MethodInfo createMethod = interfaces.GetType().GetMethod("Create", new[] { typeof(string) });
                if (createMethod == null)
                {
                    return BridgeResult.Failure("create-opcua-server-interface", "TIA_OPCUA_INTERFACE_CREATE_NOT_FOUND", "ServerInterfaceComposition.Create(string) was not found in this Openness PublicAPI.", new { type = interfaces.GetType().FullName }, "failed");
                }

                object created = createMethod.Invoke(interfaces, new object[] { interfaceName });
                if (created == null)
                {
                    return BridgeResult.Failure("create-opcua-server-interface", "TIA_OPCUA_INTERFACE_CREATE_RETURNED_NULL", "Create returned null.", RuntimeDetails(request, null), "failed");
                }

                var applied = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                var skipped = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Unlike configure-opcua-server, an empty assignment set is allowed; the interface
                // is then created with its default attributes.
                Dictionary<string, string> assignments = ParseAttributeAssignments(request);
                foreach (KeyValuePair<string, string> pair in assignments)
                {
                    ApplyObjectAttribute(created, pair.Key, pair.Value, applied, skipped);
                }

                // Save happens after creation and attribute writes, so both are persisted
                // together.
                if (ParseBool(request.Get("save-project")))
                {
                    InvokeNoArg(context.Project, "Save");
                }

                return BridgeResult.Success("create-opcua-server-interface", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.create-opcua-server-interface.v1",
                    adapter = AdapterId,
                    projectName = context.ProjectName,
                    deviceName = plc.DeviceName,
                    interfaceName = GetStringProperty(created, "Name"),
                    attributes = ReadObjectAttributeInfosWithValues(created),
                    attributesApplied = applied.Select(pair => new { name = pair.Key, value = pair.Value }).ToArray(),
                    attributesSkipped = skipped.Select(pair => new { name = pair.Key, reason = pair.Value }).ToArray(),
                    saved = ParseBool(request.Get("save-project")),
                    writeMethod = "OpcUaProvider.CommunicationGroup.ServerInterfaceGroup.ServerInterfaces.Create(name)",
                    note = "Created a real OPC UA server interface through Siemens TIA Openness; `attributes` is the real readback.",
                }, "ok");
            }
            catch (TargetInvocationException exception)
            {
                return BridgeResult.Failure("create-opcua-server-interface", "TIA_OPCUA_INTERFACE_CREATE_FAILED", exception.InnerException != null ? exception.InnerException.Message : exception.Message, RuntimeDetails(request, exception.InnerException ?? exception), "failed");
            }
            catch (Exception exception)
            {
                return BridgeResult.Failure("create-opcua-server-interface", "TIA_OPCUA_INTERFACE_CREATE_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

        /// <summary>
        /// Creates an OPC UA user with a password on the device item that exposes
        /// OpcUaUserManagement. The user name is checked before the password, so a request missing
        /// both reports user-name first. The password is only passed on to Create and is not placed
        /// in the result.
        /// </summary>
        public BridgeResult CreateOpcUaUser(BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("create-opcua-user");
            }

            try
            {
                if (!Confirmed(request))
                {
                    return ConfirmationRequired("create-opcua-user", "Creating an OPC UA user requires confirm=true.");
                }

                string userName = request.Get("user-name") ?? request.Get("name");
                string password = request.Get("password");
                if (string.IsNullOrWhiteSpace(userName))
                {
                    return MissingOption("create-opcua-user", "user-name");
                }
                if (string.IsNullOrWhiteSpace(password))
                {
                    return MissingOption("create-opcua-user", "password");
                }

                PlcSoftwareTarget plc = ResolveSinglePlc(context.Project, request, "create-opcua-user", out BridgeResult failure);
                if (plc == null)
                {
                    return failure;
                }

                object management;
                // The search runs over the CPU's device items; management comes back through the
                // out parameter and hostItem names where it was found.
                object hostItem = FindDeviceItemWithService(plc.Device, OpcUaUserManagementType, out management);
                if (management == null)
                {
                    return BridgeResult.Failure("create-opcua-user", "TIA_OPCUA_USER_MANAGEMENT_NOT_EXPOSED", "No device item of this CPU exposes OpcUaUserManagement on the local PublicAPI — the CPU model/firmware may not support OPC UA users, or the feature requires a newer TIA version.", new { deviceName = plc.DeviceName }, "failed");
                }

                object users = SafeGetObject(() => GetProperty(management, "OpcUaUsers"));
                if (users == null)
                {
                    return BridgeResult.Failure("create-opcua-user", "TIA_OPCUA_USERS_NOT_FOUND", "OpcUaUserManagement.OpcUaUsers was not readable.", RuntimeDetails(request, null), "failed");
                }

                // Create is picked by name and parameter count only; the argument types are not
                // checked, so the call below relies on the first two-argument Create taking a name
                // and a SecureString.
                MethodInfo createMethod = users.GetType().GetMethods().FirstOrDefault(m => m.Name == "Create" && m.GetParameters().Length == 2);
                if (createMethod == null)
                {
                    return BridgeResult.Failure("create-opcua-user", "TIA_OPCUA_USER_CREATE_NOT_FOUND", "OpcUaUserComposition.Create(string, SecureString) was not found.", new { type = users.GetType().FullName }, "failed");
                }

                object created;
                // The SecureString is disposed as soon as Invoke returns, whether it succeeds or
                // throws.
                using (SecureString secure = ToSecureString(password))
                {
                    created = createMethod.Invoke(users, new object[] { userName, secure });
                }

                // Save runs only after the user was created; a failed Create throws before
                // reaching it.
                if (ParseBool(request.Get("save-project")))
                {
                    InvokeNoArg(context.Project, "Save");
                }

                return BridgeResult.Success("create-opcua-user", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.create-opcua-user.v1",
                    adapter = AdapterId,
                    projectName = context.ProjectName,
                    deviceName = plc.DeviceName,
                    opcUaUserManagement = hostItem != null ? GetStringProperty(hostItem, "Name") : null,
                    userName = created != null ? (SafeGet(() => System.Convert.ToString(GetProperty(created, "UserName"))) ?? userName) : userName,
                    saved = ParseBool(request.Get("save-project")),
                    writeMethod = "DeviceItem.GetService<OpcUaUserManagement>().OpcUaUsers.Create(name, SecureString)",
                    note = "Created a real OPC UA user through Siemens TIA Openness. The password is write-only (SecureString) and never echoed.",
                }, "ok");
            }
            catch (TargetInvocationException exception)
            {
                return BridgeResult.Failure("create-opcua-user", "TIA_OPCUA_USER_CREATE_FAILED", exception.InnerException != null ? exception.InnerException.Message : exception.Message, RuntimeDetails(request, exception.InnerException ?? exception), "failed");
            }
            catch (Exception exception)
            {
                return BridgeResult.Failure("create-opcua-user", "TIA_OPCUA_USER_CREATE_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }
    }
}
