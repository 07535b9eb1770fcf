/*
 * Drives TIA Portal Openness objects through reflection. It reads and writes GSD parameter record
 * data on a device item, reads and changes PLC access level, access-control configuration and
 * confidential protection, and resolves helper objects such as the Safety administration service
 * and OPC UA provider targets. Each of the three public commands first attaches to the open
 * project via _runtime, then resolves a device or a single PLC. It finds a service on a device
 * item located by a depth-first walk, invokes members by name, and answers with a BridgeResult
 * carrying a fixed schema string. Writes are gated by Confirmed(request) and save the project only
 * when save-project parses true.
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
        /// Handles read and write of one GSD parameter record (ds-number) on a device. device-name
        /// and ds-number are mandatory, and the target is the first device item, in depth-first
        /// order, that exposes the GsdDeviceItem service.
        /// </summary>
        public BridgeResult GsdPrmData(BridgeCommandRequest request)
        {
            // Attaching happens outside the try, so an exception thrown here is not turned into a
            // gsd-prm-data failure by the catches below.
            var ctx = _runtime.AttachAndGetOpenProject(request);
            if (!ctx.Ok) return ctx.ToFailure("gsd-prm-data");

            try
            {
                // An absent operation means read, and " Write " is normalized to "write". Any
                // other value reaches the invalid-operation failure at the end of the try.
                var operation = (request.Get("operation") ?? "read").Trim().ToLowerInvariant();
                var deviceName = request.Get("device-name");
                var deviceItemName = request.Get("device-item-name");
                if (string.IsNullOrWhiteSpace(deviceName)) return MissingOption("gsd-prm-data", "device-name");
                int dsNumber;
                // A present but non-numeric ds-number is reported the same way as a missing one,
                // as MissingOption.
                if (!int.TryParse(request.Get("ds-number"), out dsNumber)) return MissingOption("gsd-prm-data", "ds-number");

                var device = FindDeviceByName(ctx.Project, deviceName);
                if (device == null) return BridgeResult.Failure("gsd-prm-data", "TIA_DEVICE_NOT_FOUND",
                    "device-name did not match any project device.", new { deviceName }, "failed");

                // Find the first device item of the device that exposes GsdDeviceItem.
                object gsd = null, gsdItem = null;
                // When device-item-name is given, items with other names (compared
                // case-insensitively) are skipped. The loop breaks on the first service hit, and
                // because the walk is lazy, no deeper items are visited after that. gsdItem keeps
                // the matching item so its name can be reported.
                foreach (var item in EnumerateDeviceItemsRecursive(device))
                {
                    if (!string.IsNullOrWhiteSpace(deviceItemName) &&
                        !string.Equals(GetStringProperty(item, "Name"), deviceItemName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    gsd = TryGetService(item, GsdDeviceItemType);
                    if (gsd != null) { gsdItem = item; break; }
                }
                if (gsd == null) return BridgeResult.Failure("gsd-prm-data", "TIA_GSD_ITEM_NOT_EXPOSED",
                    "No matching device item exposes GsdDeviceItem — the device is not a GSD/GSDML-based device " +
                    "(note: Openness has NO API to install GSD files; install them in TIA via Options > Manage general station description files first).",
                    new { deviceName, deviceItemName }, "failed");

                if (operation == "read")
                {
                    int byteOffset;
                    // byte-offset falls back to 0 and length to -1 when they are absent or
                    // unparsable. Both values go to GetPrmData unchanged.
                    if (!int.TryParse(request.Get("byte-offset") ?? "0", out byteOffset)) byteOffset = 0;
                    int length;
                    if (!int.TryParse(request.Get("length") ?? "-1", out length)) length = -1;
                    // The lookup requires the exact (int,int,int) signature, so an overload with
                    // other parameter types is not used.
                    var mi = gsd.GetType().GetMethod("GetPrmData", new[] { typeof(int), typeof(int), typeof(int) });
                    if (mi == null) return BridgeResult.Failure("gsd-prm-data", "TIA_GSD_PRM_READ_NOT_FOUND",
                        "GsdDeviceItem.GetPrmData(int,int,int) was not found.", RuntimeDetails(request, null), "failed");

                    var result = mi.Invoke(gsd, new object[] { dsNumber, byteOffset, length });
                    // A result that is null or not a byte sequence becomes an empty array. The
                    // reported length is therefore the count actually returned, not the requested
                    // length.
                    var bytes = (result as IEnumerable<byte>)?.ToArray() ?? new byte[0];
                    // dataHex is uppercase with no separators. For example, bytes 0x0A and 0xFF
                    // give "0A-FF" from BitConverter, which becomes "0AFF".
                    return BridgeResult.Success("gsd-prm-data", new
                    {
                        bridgeSchemaVersion = "evdevik.tia-openness-bridge.gsd-prm-data.v1",
                        adapterId = AdapterId,
                        projectName = ctx.ProjectName,
                        deviceName = deviceName,
                        deviceItemName = gsdItem == null ? null : GetStringProperty(gsdItem, "Name"),
                        operation = operation,
                        dsNumber = dsNumber,
                        byteOffset = byteOffset,
                        length = bytes.Length,
                        dataHex = BitConverter.ToString(bytes).Replace("-", ""),
                        gsdName = SafeGet<string>(() => Convert.ToString(GetProperty(gsd, "GsdName"))),
                        gsdType = SafeGet<string>(() => Convert.ToString(GetProperty(gsd, "GsdType"))),
                        source = "DeviceItem.GetService<GsdDeviceItem>().GetPrmData(dsNumber, byteOffset, length)",
                        warning = "Read the real GSD parameter record data from the project device."
                    }, "ok");
                }

                if (operation == "write")
                {
                    // Confirmation is checked before data-hex is parsed, so an unconfirmed request
                    // fails here even when its data is malformed.
                    if (!Confirmed(request)) return ConfirmationRequired("gsd-prm-data",
                        "Writing GSD parameter data mutates the device configuration and requires confirm=true.");

                    int byteOffset;
                    if (!int.TryParse(request.Get("byte-offset") ?? "0", out byteOffset)) byteOffset = 0;
                    // Spaces and dashes are stripped, so "0A FF", "0A-FF" and "0AFF" all end up as
                    // the same four characters.
                    var hexData = (request.Get("data-hex") ?? string.Empty).Replace(" ", "").Replace("-", "");
                    // This check covers only emptiness and even length. A non-hex pair such as
                    // "ZZ" makes Convert.ToByte throw a FormatException, which the general catch
                    // reports as TIA_GSD_PRM_FAILED.
                    if (hexData.Length == 0 || hexData.Length % 2 != 0)
                        return BridgeResult.Failure("gsd-prm-data", "TIA_GSD_PRM_DATA_INVALID",
                            "data-hex must be a non-empty even-length hex string.", new { hexData }, "failed");
                    // Each pair of characters becomes one byte. For example, "0AFF" gives i=0 →
                    // "0A" → 10 and i=1 → "FF" → 255.
                    var bytes = Enumerable.Range(0, hexData.Length / 2)
                        .Select(i => Convert.ToByte(hexData.Substring(i * 2, 2), 16)).ToArray();

                    // The method is matched by name and parameter count only, and the first such
                    // overload is taken. The byte[] is passed as the third argument.
                    var mi = gsd.GetType().GetMethods().FirstOrDefault(m => m.Name == "SetPrmData" && m.GetParameters().Length == 3);
                    if (mi == null) return BridgeResult.Failure("gsd-prm-data", "TIA_GSD_PRM_WRITE_NOT_FOUND",
                        "GsdDeviceItem.SetPrmData(int,int,IEnumerable<byte>) was not found.", RuntimeDetails(request, null), "failed");
                    mi.Invoke(gsd, new object[] { dsNumber, byteOffset, bytes });

                    // The project is saved only when ParseBool accepts save-project. Otherwise the
                    // change stays unsaved in the open project.
                    if (ParseBool(request.Get("save-project"))) InvokeNoArg(ctx.Project, "Save");
                    return BridgeResult.Success("gsd-prm-data", new
                    {
                        bridgeSchemaVersion = "evdevik.tia-openness-bridge.gsd-prm-data.v1",
                        adapterId = AdapterId,
                        projectName = ctx.ProjectName,
                        deviceName = deviceName,
                        deviceItemName = gsdItem == null ? null : GetStringProperty(gsdItem, "Name"),
                        operation = operation,
                        dsNumber = dsNumber,
                        byteOffset = byteOffset,
                        length = bytes.Length,
                        saveProject = ParseBool(request.Get("save-project")),
                        source = "DeviceItem.GetService<GsdDeviceItem>().SetPrmData(dsNumber, byteOffset, bytes)",
                        warning = "Wrote the GSD parameter record data through Siemens TIA Openness. Compile/download governs runtime effect."
                    }, "ok");
                }

                // Reached for every normalized operation other than read and write, including an
                // empty string.
                return BridgeResult.Failure("gsd-prm-data", "TIA_GSD_PRM_OPERATION_INVALID", "operation must be read or write.", new { operation }, "failed");
            }
            catch (TargetInvocationException error)
            {
                // Reflective calls wrap the real error in a TargetInvocationException, so the
                // inner message and exception are reported when present. This catch must come
                // before the general one to take effect.
                return BridgeResult.Failure("gsd-prm-data", "TIA_GSD_PRM_FAILED",
                    error.InnerException == null ? error.Message : error.InnerException.Message,
                    RuntimeDetails(request, error.InnerException ?? error), "failed");
            }
            catch (Exception error)
            {
                return BridgeResult.Failure("gsd-prm-data", "TIA_GSD_PRM_FAILED", error.Message, RuntimeDetails(request, error), "failed");
            }
        }

        // ---- Safety: resolve the SafetyAdministration service of a PLC software ----
        private object ResolveSafetyAdministration(object software, out object diagnostic)
        {
            // Tries three routes in turn: the generic GetService<T> with the resolved Safety type,
            // then a SafetyAdministration property, then a diagnostic probe. sink records one
            // entry per attempt, and it is returned through diagnostic together with the
            // software's type on every exit path, whether or not a service was found.
            var sink = new List<object>();
            // The provider assembly (Siemens.Simatic.Safety.Openness.dll) is not loaded by default.
            EnsureSafetyOpennessProviderLoaded(sink);
            // The type is first asked of _runtime. Otherwise every loaded assembly is scanned, and
            // an assembly that throws during lookup counts as not containing it.
            var safetyType = _runtime.GetEngineeringTypeOrNull(SafetyAdministrationType)
                             ?? AppDomain.CurrentDomain.GetAssemblies()
                                  .Select(a => { try { return a.GetType(SafetyAdministrationType, false); } catch { return null; } })
                                  .FirstOrDefault(t => t != null);
            sink.Add(new { step = "resolve-type", found = safetyType != null, type = SafetyAdministrationType });

            // Only the open, parameterless generic GetService definition is usable here, because
            // the service type is known only at runtime and has to be closed with
            // MakeGenericMethod.
            var svcMi = software.GetType().GetMethods()
                .FirstOrDefault(m => m.Name == "GetService" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);
            if (safetyType != null && svcMi != null)
            {
                try
                {
                    // A null service is logged and falls through to the property route instead of
                    // being returned. A thrown error is also logged, not rethrown.
                    var svc = svcMi.MakeGenericMethod(safetyType).Invoke(software, null);
                    sink.Add(new { step = "GetService<SafetyAdministration>", invoked = true, returnedNull = svc == null });
                    if (svc != null) { diagnostic = new { softwareType = software.GetType().FullName, attempts = sink }; return svc; }
                }
                catch (Exception ex) { sink.Add(new { step = "GetService<SafetyAdministration>", invoked = true, error = ex.InnerException?.Message ?? ex.Message }); }
            }
            else sink.Add(new { step = "GetService<SafetyAdministration>", invoked = false, reason = svcMi == null ? "no generic GetService() on software" : "type unresolved" });

            try
            {
                // A missing property and a null value both fall through to the probe. Only a
                // non-null value is returned.
                var prop = software.GetType().GetProperty("SafetyAdministration");
                var value = prop?.GetValue(software);
                sink.Add(new { step = "software.SafetyAdministration property", found = prop != null, returnedNull = value == null });
                if (value != null) { diagnostic = new { softwareType = software.GetType().FullName, attempts = sink }; return value; }
            }
            catch (Exception ex) { sink.Add(new { step = "software.SafetyAdministration property", error = ex.InnerException?.Message ?? ex.Message }); }

            // The probe never returns a service, so the method still returns null afterwards. It
            // only records which Siemens.Engineering.Safety.* types produce a service when passed
            // to GetService. Assemblies whose GetTypes throws contribute no types, and at most 60
            // distinct types are tried.
            if (svcMi != null)
            {
                var initialized = new List<object>();
                foreach (var t in AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch { return new Type[0]; } })
                             .Where(t => t.FullName != null && t.FullName.StartsWith("Siemens.Engineering.Safety.", StringComparison.Ordinal) && (t.IsInterface || t.IsClass)).Distinct().Take(60))
                {
                    try { var svc = svcMi.MakeGenericMethod(t).Invoke(software, null); if (svc != null) initialized.Add(new { type = t.FullName, returned = svc.GetType().FullName }); }
                    catch { /* type not exposed as a service */ }
                }
                sink.Add(new { step = "probe GetService<Safety.*>", initialized = initialized });
            }
            // Reached only when every route failed. The caller gets null plus the full attempt
            // log.
            diagnostic = new { softwareType = software.GetType().FullName, attempts = sink };
            return null;
        }

        private void EnsureSafetyOpennessProviderLoaded(List<object> steps)
        {
            // Does nothing more when an assembly named Siemens.Simatic.Safety.Openness is already
            // loaded. Otherwise it gathers candidate directories, loads the provider DLL from the
            // first one that contains it, and logs exactly one step. Errors are logged into steps
            // and never thrown.
            try
            {
                if (AppDomain.CurrentDomain.GetAssemblies().Any(a => string.Equals(a.GetName().Name, "Siemens.Simatic.Safety.Openness", StringComparison.OrdinalIgnoreCase)))
                {
                    steps.Add(new { step = "load-safety-provider", loaded = true });
                    return;
                }
                // Where is the TIA portal bin? Process path or engineering assembly dir (api.Core\..\Bin).
                var candidates = new List<string>();
                // Each running TIA Portal process contributes the folder of its executable.
                // Reading MainModule can throw for some processes, and those processes are simply
                // skipped.
                foreach (var p in System.Diagnostics.Process.GetProcessesByName("Siemens.Automation.Portal"))
                {
                    try { var fn = p.MainModule?.FileName; if (!string.IsNullOrEmpty(fn)) candidates.Add(System.IO.Path.GetDirectoryName(fn)); } catch { }
                }
                var engineering = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.GetName().Name, "Siemens.Engineering", StringComparison.OrdinalIgnoreCase));
                if (engineering != null && !string.IsNullOrEmpty(engineering.Location))
                {
                    // The root is two folders above the directory holding Siemens.Engineering. For
                    // example, Root\A\B\Siemens.Engineering.dll gives Root, and the candidate is
                    // Root\Bin.
                    var root = System.IO.Directory.GetParent(System.IO.Path.GetDirectoryName(engineering.Location))?.Parent?.FullName; // api.Core\..\Bin
                    if (root != null) candidates.Add(System.IO.Path.Combine(root, "Bin"));
                }
                // Distinct removes duplicates when several portal processes share one
                // installation. The process folders are checked before the engineering-derived
                // folder, and the first folder containing the DLL wins.
                foreach (var dir in candidates.Distinct())
                {
                    var dll = System.IO.Path.Combine(dir, "Siemens.Simatic.Safety.Openness.dll");
                    if (System.IO.File.Exists(dll))
                    {
                        System.Reflection.Assembly.LoadFrom(dll);
                        steps.Add(new { step = "load-safety-provider", loaded = true, path = dll });
                        return;
                    }
                }
                // Not finding the DLL is recorded with the searched folders and is not treated as
                // an error. Callers continue and resolve the type from whatever is loaded.
                steps.Add(new { step = "load-safety-provider", loaded = false, reason = "provider dll not found", searched = candidates.Distinct().ToArray() });
            }
            catch (Exception ex) { steps.Add(new { step = "load-safety-provider", error = ex.Message }); }
        }

        /// <summary>
        /// Returns the one PLC software whose device name matches device-name case-insensitively,
        /// or the only PLC in the project when the filter is blank. Zero matches or several matches
        /// return null and set error. For example, two PLCs with no filter give
        /// TIA_PLC_DEVICE_AMBIGUOUS listing both device names.
        /// </summary>
        private PlcSoftwareTarget ResolveSinglePlc(object project, BridgeCommandRequest request, string stage, out BridgeResult error)
        {
            error = null;
            var deviceFilter = request.Get("device-name");
            var plcs = EnumeratePlcSoftwares(project).Where(plc =>
                string.IsNullOrWhiteSpace(deviceFilter) || string.Equals(plc.DeviceName, deviceFilter, StringComparison.OrdinalIgnoreCase)).ToList();
            if (plcs.Count == 1) return plcs[0];
            error = plcs.Count == 0
                ? BridgeResult.Failure(stage, "TIA_PLC_DEVICE_NOT_FOUND", "No PLC device matched device-name in the open project.", new { deviceFilter }, "failed")
                : BridgeResult.Failure(stage, "TIA_PLC_DEVICE_AMBIGUOUS",
                    "Several PLC devices are present — pass device-name to pick one.",
                    new { plcs = plcs.Select(m => m.DeviceName).ToArray() }, "failed");
            return null;
        }

        // target: provider | communication-group | server-interface-group | interface:<Name>
        private object ResolveOpcUaTarget(PlcSoftwareTarget plc, string targetSpec, out string label, out BridgeResult error)
        {
            // Walks provider → CommunicationGroup → ServerInterfaceGroup → named interface and
            // stops at the level that targetSpec names. Keywords are compared case-insensitively.
            // label starts as the raw spec and is normalized only for interface targets.
            label = targetSpec;
            error = null;
            var provider = TryGetService(plc.Software, OpcUaProviderType);
            if (provider == null)
            {
                error = BridgeResult.Failure("configure-opcua-server", "TIA_OPCUA_PROVIDER_NOT_EXPOSED",
                    "This PLC does not expose OpcUaProvider — the CPU model/firmware may not have an OPC UA server, or the TIA version is too old.",
                    new { deviceName = plc.DeviceName }, "failed");
                return null;
            }
            if (string.Equals(targetSpec, "provider", StringComparison.OrdinalIgnoreCase)) return provider;

            // CommunicationGroup is read once here and reused by the deeper levels, so it is read
            // even when the deeper target is requested.
            var commGroup = SafeGetObject(() => GetProperty(provider, "CommunicationGroup"));
            if (string.Equals(targetSpec, "communication-group", StringComparison.OrdinalIgnoreCase))
            {
                if (commGroup != null) return commGroup;
                error = BridgeResult.Failure("configure-opcua-server", "TIA_OPCUA_TARGET_NOT_FOUND", "CommunicationGroup was not readable.", new { target = targetSpec }, "failed");
                return null;
            }

            // Left null when the communication group is missing, so the later branches report
            // not-found instead of dereferencing null.
            var interfaceGroup = commGroup == null ? null : SafeGetObject(() => GetProperty(commGroup, "ServerInterfaceGroup"));
            if (string.Equals(targetSpec, "server-interface-group", StringComparison.OrdinalIgnoreCase))
            {
                if (interfaceGroup != null) return interfaceGroup;
                error = BridgeResult.Failure("configure-opcua-server", "TIA_OPCUA_TARGET_NOT_FOUND", "ServerInterfaceGroup was not readable.", new { target = targetSpec }, "failed");
                return null;
            }

            // interface:<Name> — descend to the named server interface.
            if (targetSpec.StartsWith("interface:", StringComparison.OrdinalIgnoreCase))
            {
                // The name after the prefix is trimmed. For example, "interface: Main " looks for
                // "Main" case-insensitively and reports label "interface:Main".
                var wanted = targetSpec.Substring("interface:".Length).Trim();
                var interfaces = interfaceGroup == null ? null : SafeGetObject(() => GetProperty(interfaceGroup, "ServerInterfaces"));
                var match = interfaces == null ? null : SafeEnumerable(interfaces)
                    .FirstOrDefault(item => string.Equals(GetStringProperty(item, "Name"), wanted, StringComparison.OrdinalIgnoreCase));
                if (match != null) { label = "interface:" + wanted; return match; }
                error = BridgeResult.Failure("configure-opcua-server", "TIA_OPCUA_INTERFACE_NOT_FOUND",
                    "No server interface with that name exists — create it first with create-opcua-server-interface.", new { serverInterface = wanted }, "failed");
                return null;
            }

            // Reached when targetSpec matches no keyword and has no interface: prefix.
            error = BridgeResult.Failure("configure-opcua-server", "TIA_OPCUA_TARGET_INVALID",
                "target must be one of: provider | communication-group | server-interface-group | interface:<Name>.", new { target = targetSpec }, "failed");
            return null;
        }

        /// <summary>
        /// Resolves the ServerInterfaces collection for interface creation. Failures carry the
        /// create-opcua-server-interface stage, and when the result is null, error is set.
        /// </summary>
        private object ResolveOpcUaServerInterfaces(PlcSoftwareTarget plc, out BridgeResult error)
        {
            error = null;
            var provider = TryGetService(plc.Software, OpcUaProviderType);
            if (provider == null)
            {
                error = BridgeResult.Failure("create-opcua-server-interface", "TIA_OPCUA_PROVIDER_NOT_EXPOSED",
                    "This PLC does not expose OpcUaProvider — the CPU model/firmware may not have an OPC UA server, or the TIA version is too old.",
                    new { deviceName = plc.DeviceName }, "failed");
                return null;
            }
            // Reads CommunicationGroup, then ServerInterfaceGroup, then ServerInterfaces. An empty
            // object stands in for any missing link, so the next lookup never receives null, and
            // an unreadable chain ends in null.
            var interfaces = SafeGetObject(() => GetProperty(SafeGetObject(() => GetProperty(SafeGetObject(() => GetProperty(provider, "CommunicationGroup")) ?? new object(), "ServerInterfaceGroup")) ?? new object(), "ServerInterfaces"));
            if (interfaces == null)
            {
                error = BridgeResult.Failure("create-opcua-server-interface", "TIA_OPCUA_INTERFACES_NOT_FOUND",
                    "OpcUaProvider.CommunicationGroup.ServerInterfaceGroup.ServerInterfaces was not readable on this PublicAPI.", new { deviceName = plc.DeviceName }, "failed");
            }
            return interfaces;
        }

        /// <summary>
        /// Returns the first device item, in depth-first order, that exposes the named service, and
        /// passes that service out. When none does, both the item and the service are null.
        /// </summary>
        private object FindDeviceItemWithService(object device, string serviceTypeFullName, out object service)
        {
            service = null;
            foreach (var item in EnumerateDeviceItemsRecursive(device))
            {
                var svc = TryGetService(item, serviceTypeFullName);
                if (svc != null) { service = svc; return item; }
            }
            return null;
        }

        /// <summary>
        /// Pre-order and lazy. Each item is yielded before its descendants, and the node itself is
        /// not yielded. For example, device D with items A and B, where A holds A1, yields A, A1,
        /// B.
        /// </summary>
        private IEnumerable<object> EnumerateDeviceItemsRecursive(object node)
        {
            foreach (var item in DynamicEnumerable(node, "DeviceItems"))
            {
                yield return item;
                foreach (var child in EnumerateDeviceItemsRecursive(item)) yield return child;
            }
        }

        /// <summary>
        /// The search starts at the software's BlockGroup. Null is returned when that group cannot
        /// be read or no block matches.
        /// </summary>
        private object FindPlcBlockByNameRecursive(object software, string blockName)
        {
            var group = SafeGetObject(() => GetProperty(software, "BlockGroup"));
            if (group != null) return FindBlockInGroupRecursive(group, blockName);
            return null;
        }

        /// <summary>
        /// Blocks directly in a group are checked before its subgroups are searched. When names
        /// repeat, the first hit in this order wins, and the name match is case-insensitive.
        /// </summary>
        private object FindBlockInGroupRecursive(object group, string blockName)
        {
            foreach (var block in DynamicEnumerable(group, "Blocks"))
                if (string.Equals(GetStringProperty(block, "Name"), blockName, StringComparison.OrdinalIgnoreCase)) return block;
            foreach (var sub in DynamicEnumerable(group, "Groups"))
            {
                var found = FindBlockInGroupRecursive(sub, blockName);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Adds a string value to each attribute info, read through GetAttribute(string) on the
        /// target. An info with a blank name gets a null value without any call.
        /// </summary>
        private object[] ReadObjectAttributeInfosWithValues(object target)
        {
            return ReadObjectAttributeInfos(target).Select(info =>
            {
                var name = Convert.ToString(GetAnonymousProperty(info, "name"));
                return (object)new
                {
                    name,
                    type = GetAnonymousProperty(info, "type"),
                    accessMode = GetAnonymousProperty(info, "accessMode"),
                    value = string.IsNullOrWhiteSpace(name) ? null : SafeGet<string>(() =>
                    {
                        // GetAttribute is looked up again for every attribute. When the target has
                        // no such method, every value is null.
                        var getAttribute = target.GetType().GetMethod("GetAttribute", new[] { typeof(string) });
                        return getAttribute == null ? null : Convert.ToString(getAttribute.Invoke(target, new object[] { name }));
                    })
                };
            }).ToArray();
        }

        /// <summary>
        /// Reads a named property from any object, here the attribute info objects. The lookup is
        /// case-sensitive, and null is returned when no property by that name exists.
        /// </summary>
        private static object GetAnonymousProperty(object source, string name)
        {
            var pi = source.GetType().GetProperty(name);
            return pi == null ? null : pi.GetValue(source);
        }

        /// <summary>
        /// Read-only, so no confirmation is asked for. The payload is the same snapshot that
        /// ConfigurePlcSecurity reports as before and after.
        /// </summary>
        public BridgeResult ReadPlcSecurity(BridgeCommandRequest request)
        {
            var ctx = _runtime.AttachAndGetOpenProject(request);
            if (!ctx.Ok) return ctx.ToFailure("read-plc-security");
            try
            {
                BridgeResult error;
                var plc = ResolveSinglePlc(ctx.Project, request, "read-plc-security", out error);
                if (plc == null) return error;
                return BridgeResult.Success("read-plc-security", BuildPlcSecuritySnapshot(ctx.ProjectName, plc), "ok");
            }
            catch (TargetInvocationException ex)
            {
                return BridgeResult.Failure("read-plc-security", "TIA_PLC_SECURITY_READ_INVOCATION_FAILED",
                    ex.InnerException == null ? ex.Message : ex.InnerException.Message, RuntimeDetails(request, ex.InnerException ?? ex), "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("read-plc-security", "TIA_PLC_SECURITY_READ_FAILED", ex.Message, RuntimeDetails(request, ex), "failed");
            }
        }

        public BridgeResult ConfigurePlcSecurity(BridgeCommandRequest request)
        {
            var ctx = _runtime.AttachAndGetOpenProject(request);
            if (!ctx.Ok) return ctx.ToFailure("configure-plc-security");
            try
            {
                // Confirmation is checked before any option is validated, so an unconfirmed
                // request fails here whatever else it contains.
                if (!Confirmed(request)) return ConfirmationRequired("configure-plc-security", "Configuring PLC access or confidential-configuration protection requires confirm=true.");
                var accessLevel = request.Get("access-level");
                var accessControl = request.Get("access-control-configuration");
                // Normalized before validation, so "Enabled" or "ENABLED" becomes "enabled". An
                // absent value means keep.
                var confidential = (request.Get("confidential-protection") ?? "keep").Trim().ToLowerInvariant().Replace('_', '-');
                // At least one actual change is required. Keep with both other options blank is
                // refused.
                if (string.IsNullOrWhiteSpace(accessLevel) && string.IsNullOrWhiteSpace(accessControl) && confidential == "keep")
                    return BridgeResult.Failure("configure-plc-security", "TIA_PLC_SECURITY_CHANGE_REQUIRED", "Provide access-level, access-control-configuration, or confidential-protection=enabled|disabled.", null, "failed");
                if (confidential != "keep" && confidential != "enabled" && confidential != "disabled")
                    return BridgeResult.Failure("configure-plc-security", "TIA_PLC_CONFIDENTIAL_PROTECTION_INVALID", "confidential-protection must be keep, enabled, or disabled.", new { confidential }, "failed");
                BridgeResult error;
                var plc = ResolveSinglePlc(ctx.Project, request, "configure-plc-security", out error);
                if (plc == null) return error;
                // Captured before any change and compared with the snapshot taken after the
                // optional save, so the response shows both states.
                var before = BuildPlcSecuritySnapshot(ctx.ProjectName, plc);
                // Changes apply in this order: access control, then access level, then the master
                // secret. If a later provider is missing, the method returns its failure with the
                // earlier changes already made and the project not saved.
                if (!string.IsNullOrWhiteSpace(accessControl))
                {
                    object provider;
                    // Only the service is used here. The returned device item is ignored.
                    FindDeviceItemWithService(plc.Device, PlcAccessControlConfigurationProviderType, out provider);
                    if (provider == null) return ServiceNotExposed("TIA_PLC_ACCESS_CONTROL_NOT_EXPOSED", PlcAccessControlConfigurationProviderType, plc.DeviceName);
                    SetEnumProperty(provider, "PlcAccessControlConfiguration", accessControl, "access-control-configuration");
                }
                if (!string.IsNullOrWhiteSpace(accessLevel))
                {
                    object provider;
                    FindDeviceItemWithService(plc.Device, PlcAccessLevelProviderType, out provider);
                    if (provider == null) return ServiceNotExposed("TIA_PLC_ACCESS_LEVEL_NOT_EXPOSED", PlcAccessLevelProviderType, plc.DeviceName);
                    SetEnumProperty(provider, "PlcProtectionAccessLevel", accessLevel, "access-level");
                }
                // Called only for enabled or disabled. keep never reaches ConfigureMasterSecret.
                if (confidential != "keep") ConfigureMasterSecret(plc, request, confidential);
                if (ParseBool(request.Get("save-project"))) InvokeNoArg(ctx.Project, "Save");
                var after = BuildPlcSecuritySnapshot(ctx.ProjectName, plc);
                return BridgeResult.Success("configure-plc-security", new
                {
                    bridgeSchemaVersion = "evdevik.tia-openness-bridge.configure-plc-security.v1",
                    adapterId = AdapterId,
                    projectName = ctx.ProjectName,
                    deviceName = plc.DeviceName,
                    requested = new { accessLevel, accessControlConfiguration = accessControl, confidentialProtection = confidential },
                    before = before,
                    after = after,
                    saveProject = ParseBool(request.Get("save-project")),
                    source = "DeviceItem.GetService<PlcAccessLevelProvider/PlcAccessControlConfigurationProvider/PlcMasterSecretConfigurator>()",
                    warning = "Applied PLC security configuration through documented Siemens TIA Openness providers. Password values were converted to SecureString and were not returned. Compile the CPU hardware object before download."
                }, "ok");
            }
            catch (TargetInvocationException ex)
            {
                return BridgeResult.Failure("configure-plc-security", "TIA_PLC_SECURITY_CONFIGURE_INVOCATION_FAILED",
                    ex.InnerException == null ? ex.Message : ex.InnerException.Message, RuntimeDetails(request, ex.InnerException ?? ex), "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("configure-plc-security", "TIA_PLC_SECURITY_CONFIGURE_FAILED", ex.Message, RuntimeDetails(request, ex), "failed");
            }
        }

        /// <summary>
        /// Runs three independent depth-first searches, one per provider type. Each provider may
        /// sit on a different device item or be absent, and an absent one leaves its field null.
        /// </summary>
        private object BuildPlcSecuritySnapshot(string projectName, PlcSoftwareTarget plc)
        {
            object accessItem, accessProvider;
            accessItem = FindDeviceItemWithService(plc.Device, PlcAccessLevelProviderType, out accessProvider);
            object controlItem, controlProvider;
            controlItem = FindDeviceItemWithService(plc.Device, PlcAccessControlConfigurationProviderType, out controlProvider);
            object masterItem, masterProvider;
            masterItem = FindDeviceItemWithService(plc.Device, PlcMasterSecretConfiguratorType, out masterProvider);
            return new
            {
                bridgeSchemaVersion = "evdevik.tia-openness-bridge.plc-security.v1",
                adapterId = AdapterId,
                projectName = projectName,
                deviceName = plc.DeviceName,
                accessLevel = ReadProviderProperty(accessProvider, accessItem, "PlcProtectionAccessLevel"),
                accessControlConfiguration = ReadProviderProperty(controlProvider, controlItem, "PlcAccessControlConfiguration"),
                confidentialProtection = ReadProviderProperty(masterProvider, masterItem, "MasterSecretConfiguration"),
                source = "DeviceItem.GetService<PlcAccessLevelProvider/PlcAccessControlConfigurationProvider/PlcMasterSecretConfigurator>()",
                warning = "Read the PLC access and confidential-configuration protection state through documented Siemens TIA Openness providers. A null provider means this CPU/firmware/PublicAPI does not expose that service."
            };
        }

        /// <summary>
        /// Returns null when the provider is absent. Otherwise currentValue is the property
        /// rendered as a string, possibleValues lists enum names only for enum-typed properties,
        /// and writable comes from CanWrite. A provider lacking the property still reports
        /// serviceExposed with a null value and no possible values.
        /// </summary>
        private object ReadProviderProperty(object provider, object item, string propertyName)
        {
            if (provider == null) return null;
            var property = provider.GetType().GetProperty(propertyName);
            return new
            {
                serviceExposed = true,
                deviceItemName = item == null ? null : GetStringProperty(item, "Name"),
                serviceType = provider.GetType().FullName,
                currentValue = property == null ? null : SafeGet<string>(() => Convert.ToString(property.GetValue(provider))),
                possibleValues = property != null && property.PropertyType.IsEnum ? Enum.GetNames(property.PropertyType) : new string[0],
                writable = property != null && property.CanWrite
            };
        }
    }
}
