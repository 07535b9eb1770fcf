/*
 * Exposes parts of the TIA Portal Openness object model through reflection only. Lazy iterators
 * walk groups, tags, PLC units and device items and turn them into anonymous summary objects. Four
 * public commands search the hardware catalog, add a device, set network node attributes and
 * create an IO system. Each command follows the same order: attach through _runtime, check
 * confirmation and required options, find the target by name, invoke the Openness member by
 * reflection, optionally show it in the editor and save, then wrap the outcome in a BridgeResult.
 * A TargetInvocationException is unwrapped so that the inner message reaches the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EvdeVik.TiaOpennessBridge.Models;

namespace EvdeVik.TiaOpennessBridge.Private.Classic
{
    internal sealed partial class ClassicSingleDllAdapter : IPrivateTiaAdapter
    {
        /// <summary>
        /// Yields a flat pre-order listing of a group tree: the root record (if requested), then
        /// each child record followed at once by all of that child's descendants. The root's
        /// groupName comes from BaseName(path), while children use their Name property. kind is
        /// copied unchanged onto every record. Example: includeRoot true, path P, child A
        /// containing B yields P (isRoot true), then CombinePath(P, A), then
        /// CombinePath(CombinePath(P, A), B).
        /// </summary>
        private IEnumerable<object> EnumerateGroups(object group, string path, string kind, bool includeRoot)
        {
            if (includeRoot)
            {
                yield return new
                {
                    groupName = BaseName(path),
                    path,
                    kind,
                    objectType = group.GetType().Name,
                    isRoot = true
                };
            }

            foreach (var child in DynamicEnumerable(group, "Groups"))
            {
                var childPath = CombinePath(path, GetStringProperty(child, "Name"));
                yield return new
                {
                    groupName = GetStringProperty(child, "Name"),
                    path = childPath,
                    kind,
                    objectType = child.GetType().Name,
                    isRoot = false
                };

                // Recursion passes includeRoot false because the child's own record was already
                // yielded just above; passing true would emit every nested group twice.
                foreach (var nested in EnumerateGroups(child, childPath, kind, includeRoot: false))
                    yield return nested;
            }
        }

        /// <summary>
        /// Yields all tags first and then all user constants, as two record shapes that share name,
        /// path, kind and dataTypeName. Tag records add logicalAddress and comment, while constant
        /// records add value. Name is read directly, but every other attribute is read inside
        /// SafeGet.
        /// </summary>
        private IEnumerable<object> EnumerateTags(object table, string tablePath)
        {
            foreach (var tag in DynamicEnumerable(table, "Tags"))
            {
                yield return new
                {
                    name = GetStringProperty(tag, "Name"),
                    path = CombinePath(tablePath, GetStringProperty(tag, "Name")),
                    kind = "tag",
                    dataTypeName = SafeGet(() => Convert.ToString(GetProperty(tag, "DataTypeName"))),
                    logicalAddress = SafeGet(() => Convert.ToString(GetProperty(tag, "LogicalAddress"))),
                    comment = SafeGet(() => ReadPlainMultilingualText(GetProperty(tag, "Comment")))
                };
            }

            // User constants are read through SafeDynamicEnumerable, while tags above go through
            // DynamicEnumerable.
            foreach (var constant in SafeDynamicEnumerable(table, "UserConstants"))
            {
                yield return new
                {
                    name = GetStringProperty(constant, "Name"),
                    path = CombinePath(tablePath, GetStringProperty(constant, "Name")),
                    kind = "user_constant",
                    dataTypeName = SafeGet(() => Convert.ToString(GetProperty(constant, "DataTypeName"))),
                    value = SafeGet(() => Convert.ToString(GetProperty(constant, "Value")))
                };
            }
        }

        /// <summary>
        /// Depth-first walk that handles the tag tables of the current group before recursing into
        /// subgroups. Each subgroup's path is extended by its Name. Each TagMatch carries the tag,
        /// its full path, the table path and the table name. Example: group path G, table T, tag X
        /// gives path CombinePath(CombinePath(G, T), X) with table path CombinePath(G, T).
        /// </summary>
        private IEnumerable<TagMatch> EnumerateTagsWithPath(object tagTableGroup, string path)
        {
            foreach (var table in DynamicEnumerable(tagTableGroup, "TagTables"))
            {
                var tablePath = CombinePath(path, GetStringProperty(table, "Name"));
                foreach (var tag in DynamicEnumerable(table, "Tags"))
                {
                    yield return new TagMatch(tag, CombinePath(tablePath, GetStringProperty(tag, "Name")), tablePath, GetStringProperty(table, "Name"));
                }
            }

            foreach (var subgroup in DynamicEnumerable(tagTableGroup, "Groups"))
            {
                foreach (var match in EnumerateTagsWithPath(subgroup, CombinePath(path, GetStringProperty(subgroup, "Name"))))
                    yield return match;
            }
        }

        /// <summary>
        /// Yields one target for each device in project.Devices that holds PLC software, pairing
        /// the device name, the device and the software. Devices without PLC software are skipped
        /// without a record. The walk is lazy, so devices are inspected only as the caller
        /// iterates.
        /// </summary>
        private IEnumerable<PlcSoftwareTarget> EnumeratePlcSoftwares(object project)
        {
            foreach (var device in DynamicEnumerable(project, "Devices"))
            {
                var software = FindPlcSoftwareInDevice(device);
                if (software != null)
                    yield return new PlcSoftwareTarget(GetStringProperty(device, "Name"), device, software);
            }
        }

        /// <summary>
        /// Searches only the project's Devices collection and compares names with PathEquals. The
        /// first match wins. Returns null when nothing matches, and callers treat that as "not
        /// found" or "free to create".
        /// </summary>
        private object FindDeviceByName(object project, string deviceName)
        {
            foreach (var device in DynamicEnumerable(project, "Devices"))
            {
                if (PathEquals(GetStringProperty(device, "Name"), deviceName))
                    return device;
            }

            return null;
        }

        /// <summary>
        /// Checks each top-level device item in order, and the first item whose subtree yields PLC
        /// software wins. Returns null when no item does.
        /// </summary>
        private object FindPlcSoftwareInDevice(object device)
        {
            foreach (var item in DynamicEnumerable(device, "DeviceItems"))
            {
                var software = FindPlcSoftwareInDeviceItem(item);
                if (software != null)
                    return software;
            }

            return null;
        }

        /// <summary>
        /// Depth-first search of a device-item subtree. The item's own software container is
        /// checked first, then its children are searched recursively. Software counts only when
        /// IsPlcSoftware accepts its type name, so other software in a container is passed over and
        /// the search continues into the children.
        /// </summary>
        private object FindPlcSoftwareInDeviceItem(object item)
        {
            // The SoftwareContainer property is read by reflection. When that property is missing
            // or holds null, the null-conditional chain yields null and ?? falls back to
            // requesting the container as a service.
            var container = item.GetType().GetProperty("SoftwareContainer")?.GetValue(item, null)
                ?? TryGetService(item, "Siemens.Engineering.HW.Features.SoftwareContainer");
            if (container != null)
            {
                var software = container.GetType().GetProperty("Software")?.GetValue(container, null);
                if (IsPlcSoftware(software))
                    return software;
            }

            foreach (var child in SafeDynamicEnumerable(item, "DeviceItems"))
            {
                var software = FindPlcSoftwareInDeviceItem(child);
                if (software != null)
                    return software;
            }

            return null;
        }

        /// <summary>
        /// Resolves the service type by its full name, first through _runtime and then by scanning
        /// every assembly loaded in the current AppDomain. It then finds a parameterless generic
        /// GetService method on the target's runtime type, closes it over that type and invokes it.
        /// It returns null when the type cannot be resolved, when no such method exists, or when
        /// closing or invoking throws. Callers therefore cannot tell "no service" apart from a
        /// failed call.
        /// </summary>
        private object TryGetService(object target, string serviceTypeName)
        {
            var type = _runtime.GetEngineeringTypeOrNull(serviceTypeName)
                ?? AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(serviceTypeName, throwOnError: false)).FirstOrDefault(candidate => candidate != null);
            if (type == null)
                return null;

            var method = target.GetType().GetMethods().FirstOrDefault(m => m.Name == "GetService" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);
            if (method == null)
                return null;

            try
            {
                var concrete = method.MakeGenericMethod(type);
                return concrete.Invoke(target, null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries three sources in order and returns the first non-null result: the UnitGroup of the
        /// PlcUnitProvider service, then plcSoftware.UnitGroup, then plcSoftware.PlcUnitGroup. Each
        /// property read goes through SafeGetObject.
        /// </summary>
        private object ResolvePlcUnitGroup(object plcSoftware, string stage)
        {
            var provider = TryGetService(plcSoftware, "Siemens.Engineering.SW.Units.PlcUnitProvider");
            if (provider != null)
            {
                var candidate = SafeGetObject(() => GetProperty(provider, "UnitGroup"));
                if (candidate != null)
                    return candidate;
            }

            return SafeGetObject(() => GetProperty(plcSoftware, "UnitGroup"))
                ?? SafeGetObject(() => GetProperty(plcSoftware, "PlcUnitGroup"));
        }

        /// <summary>
        /// Case-insensitive substring test on the runtime type's full name. A null object gives
        /// false. A null FullName also gives false, because a lifted comparison of null &gt;= 0 is
        /// false.
        /// </summary>
        private static bool IsPlcSoftware(object software)
        {
            return software != null && software.GetType().FullName?.IndexOf("PlcSoftware", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// An absent or whitespace device-name option matches every device. Otherwise the request
        /// matches only on a whole-name, case-insensitive comparison. This differs from
        /// FindDeviceByName, which uses PathEquals.
        /// </summary>
        private static bool DeviceMatches(BridgeCommandRequest request, string deviceName)
        {
            var requested = request.Get("device-name");
            return string.IsNullOrWhiteSpace(requested) || string.Equals(requested, deviceName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// collectionName chooses which collection of the unit group to list. The items are
        /// summarized one at a time as they are yielded, and each summary performs its own full
        /// block, type and tag-table walks.
        /// </summary>
        private IEnumerable<object> EnumeratePlcUnits(object unitGroup, string collectionName, string path, string kind)
        {
            foreach (var item in SafeDynamicEnumerable(unitGroup, collectionName))
            {
                var itemPath = CombinePath(path, GetStringProperty(item, "Name"));
                yield return SummarizePlcUnit(item, itemPath, kind);
            }
        }

        /// <summary>
        /// Builds a detailed record for one PLC unit. The has* flags are true when the matching
        /// group property reads as non-null. The block, type and tag-table walks are forced with
        /// ToArray, so the returned object holds finished arrays rather than lazy iterators that
        /// would read the project later. Tag tables are listed with includeTags false, so only the
        /// tables appear. A missing group gives an empty array rather than null.
        /// </summary>
        private object SummarizePlcUnit(object unit, string unitPath, string kind)
        {
            var name = GetStringProperty(unit, "Name");
            var typeName = unit.GetType().FullName;
            var author = SafeGet(() => Convert.ToString(GetProperty(unit, "Author")));
            var preset = SafeGet(() => Convert.ToString(GetProperty(unit, "NamespacePreset")));
            var hasBlockGroup = SafeGetObject(() => GetProperty(unit, "BlockGroup")) != null;
            var hasTypeGroup = SafeGetObject(() => GetProperty(unit, "TypeGroup")) != null;
            var hasTagTableGroup = SafeGetObject(() => GetProperty(unit, "TagTableGroup")) != null;

            var blockGroup = SafeGetObject(() => GetProperty(unit, "BlockGroup"));
            var blocks = blockGroup == null
                ? new object[0]
                : EnumerateBlocks(blockGroup, CombinePath(unitPath, "Blocks")).ToArray();

            var typeGroup = SafeGetObject(() => GetProperty(unit, "TypeGroup"));
            var types = typeGroup == null
                ? new object[0]
                : EnumerateTypes(typeGroup, CombinePath(unitPath, "Types")).ToArray();

            var tagTableGroup = SafeGetObject(() => GetProperty(unit, "TagTableGroup"));
            var tables = tagTableGroup == null
                ? new object[0]
                : EnumerateTagTables(tagTableGroup, CombinePath(unitPath, "TagTables"), includeTags: false).ToArray();

            // Relations may be absent; in that case the record below carries an empty array.
            var relations = SafeGetObject(() => GetProperty(unit, "Relations"));

            return new
            {
                name,
                path = unitPath,
                kind,
                typeName,
                author,
                namespacePreset = preset,
                hasBlockGroup,
                hasTypeGroup,
                hasTagTableGroup,
                blocks,
                types,
                tagTables = tables,
                relations = relations == null ? new object[0] : EnumeratePlcUnitRelations(relations).ToArray()
            };
        }

        /// <summary>
        /// For each relation, RelatedObject and RelationType are turned into strings through
        /// SafeGet, alongside the relation's full runtime type name.
        /// </summary>
        private IEnumerable<object> EnumeratePlcUnitRelations(object relations)
        {
            foreach (var relation in SafeEnumerable(relations))
            {
                yield return new
                {
                    relatedObject = SafeGet(() => Convert.ToString(GetProperty(relation, "RelatedObject"))),
                    relationType = SafeGet(() => Convert.ToString(GetProperty(relation, "RelationType"))),
                    rawType = relation.GetType().FullName
                };
            }
        }

        /// <summary>
        /// The query is taken from the "query" option or, failing that, from the first positional
        /// argument. A missing query is rejected before any attach to TIA Portal happens.
        /// </summary>
        public BridgeResult SearchEquipmentCatalog(BridgeCommandRequest request)
        {
            var query = request.Get("query") ?? (request.Arguments.Count > 0 ? request.Arguments[0] : null);
            if (string.IsNullOrWhiteSpace(query))
                return MissingOption("search-equipment-catalog", "query");

            var attach = _runtime.AttachRawForAdapter(request);
            if (!attach.Ok)
                return attach.ToFailure("search-equipment-catalog");

            try
            {
                object catalog = null;
                // Any exception while reading HardwareCatalog is treated the same as the property
                // being absent.
                try { catalog = GetProperty(attach.Portal, "HardwareCatalog"); } catch { catalog = null; }
                // With no catalog, the command fails with a version-specific code and guidance
                // text instead of throwing.
                if (catalog == null)
                    return BridgeResult.Failure("search-equipment-catalog", "TIA_CATALOG_SEARCH_UNSUPPORTED_VERSION",
                        $"This TIA Portal version's Openness API has no TiaPortal.HardwareCatalog (the property exists from V18 on; reflection-verified). EvdeVik has a bundled V16/V17 CPU compatibility fallback, but it requires the Rust tool layer to know the exact release. Re-run tia_openness_search_equipment_catalog with tia_version=V16 or V17; it returns CPU identifiers in the form OrderNumber:<article>/V<catalog-module-version>. The /V suffix is not CPU firmware. The bundled fallback is CPU-only; rack modules still require a source-backed exact order number.",
                        new { tiaVersion = Version, reflectionTarget = "TiaPortal.HardwareCatalog is V18+", bundledFallback = "EvdeVik bundled V16/V17 CPU compatibility catalog" }, status: "failed");

                // max-results falls back to 50. include-descriptions is on only for the literal
                // "true" in any letter case, so values such as "1" or "yes" select lean output.
                var maxResults = ParseInt(request.Get("max-results"), 50);
                var includeDescriptions = string.Equals(request.Get("include-descriptions"), "true", StringComparison.OrdinalIgnoreCase);
                var results = new List<object>();
                // The set is created with a case-insensitive comparer and handed to
                // AddCatalogFindMatches, together with the results list that it fills.
                var seenTypeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                AddCatalogFindMatches(catalog, query, results, seenTypeIds, maxResults, includeDescriptions);

                // In lean mode, omittedFields names the dropped fields and detailHint explains how
                // to get them. queryHint is filled only when the search returned zero results.
                return BridgeResult.Success("search-equipment-catalog", new
                {
                    schema = "evdevik.tia-openness-bridge.equipment-catalog-search.v1",
                    adapterId = AdapterId,
                    query,
                    maxResults,
                    detail = includeDescriptions ? "full" : "lean",
                    omittedFields = includeDescriptions ? null : new[] { "description", "catalogPath" },
                    detailHint = includeDescriptions ? null : "Re-run search-equipment-catalog with include-descriptions=true (narrow the query or lower max-results first — descriptions are by far the largest part of this result).",
                    results = results,
                    queryHint = results.Count == 0 ? new { query, shape = QueryShapeHint, isNamespacePrefixed = true, gsdInstallHint = GsdInstallHint } : null,
                    rawTypeName = "TiaPortal.HardwareCatalog.Find(query)",
                    boundary = "Searched the installed TIA Portal hardware catalog through Siemens TIA Openness. Use returned typeIdentifier values for device creation."
                }, status: "ok");
            }
            catch (TargetInvocationException ex)
            {
                // Failures raised inside a reflected call arrive wrapped in
                // TargetInvocationException. The inner exception's message and details are
                // reported when present.
                return BridgeResult.Failure("search-equipment-catalog", "TIA_CATALOG_SEARCH_INVOCATION_FAILED",
                    ex.InnerException?.Message ?? ex.Message, RuntimeDetails(request, ex.InnerException ?? ex), status: "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("search-equipment-catalog", "TIA_CATALOG_SEARCH_FAILED", ex.Message, RuntimeDetails(request, ex), status: "failed");
            }
        }

        /// <summary>
        /// typeIdentifier is read before the try block so that both catch handlers can pass it to
        /// AddNetworkDeviceFailure. Both hyphen and underscore spellings of the option are
        /// accepted.
        /// </summary>
        public BridgeResult AddNetworkDevice(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
                return context.ToFailure("add-network-device");

            var typeIdentifier = request.Get("type-identifier") ?? request.Get("type_identifier");
            try
            {
                // Confirmation is checked before any other option. A request without confirmation
                // therefore gets ConfirmationRequired even if it also lacks required options.
                if (!Confirmed(request))
                    return ConfirmationRequired("add-network-device", "Adding a network device requires confirm=true after catalog search returns an exact typeIdentifier.");

                var deviceName = request.Get("device-name") ?? request.Get("name");
                // When no device item name is given, the new device item gets the device's name.
                var deviceItemName = request.Get("device-item-name") ?? request.Get("device_item_name") ?? deviceName;
                if (string.IsNullOrWhiteSpace(typeIdentifier))
                    return MissingOption("add-network-device", "type-identifier");
                if (string.IsNullOrWhiteSpace(deviceName))
                    return MissingOption("add-network-device", "device-name");
                // An identifier that LooksCreatableTypeIdentifier rejects fails here, before the
                // project's device collection is touched.
                if (!LooksCreatableTypeIdentifier(typeIdentifier))
                    return BridgeResult.Failure("add-network-device", "TIA_TYPE_IDENTIFIER_NOT_CREATABLE",
                        "Use an exact creatable typeIdentifier from search-equipment-catalog before creating a device.",
                        new { typeIdentifier = typeIdentifier }, status: "failed");

                // Duplicate names are rejected up front, using the same PathEquals comparison as
                // FindDeviceByName.
                if (FindDeviceByName(context.Project, deviceName) != null)
                    return BridgeResult.Failure("add-network-device", "TIA_DEVICE_ALREADY_EXISTS",
                        "A device with this name already exists in the open TIA project.", new { deviceName }, status: "failed");

                var devices = GetProperty(context.Project, "Devices");
                // The method is chosen from the runtime type of the Devices collection, and the
                // first method that CanCallCreateWithItem accepts is used.
                var create = devices.GetType().GetMethods().FirstOrDefault(CanCallCreateWithItem);
                if (create == null)
                    return BridgeResult.Failure("add-network-device", "TIA_CREATE_WITH_ITEM_METHOD_NOT_FOUND",
                        "Project.Devices.CreateWithItem(typeIdentifier,deviceName,deviceItemName) was not found.", RuntimeDetails(request, null), status: "failed");

                // Arguments are passed in the order typeIdentifier, deviceName, deviceItemName. An
                // exception thrown by the create call reaches the TargetInvocationException
                // handler below.
                var device = create.Invoke(devices, new object[] { typeIdentifier, deviceName, deviceItemName });
                if (device == null)
                    return AddNetworkDeviceFailure(typeIdentifier, "TIA_CREATE_WITH_ITEM_RETURNED_NULL", "Devices.CreateWithItem returned null.", RuntimeDetails(request, null));

                // The editor view defaults to "Device" when no view option is given.
                if (ParseBool(request.Get("show-in-editor")))
                    ShowObjectInEditor(device, request.Get("view") ?? "Device");

                // Saving happens only when save-project parses as true. The reported "saved" value
                // repeats the same parse rather than confirming that Save completed.
                if (ParseBool(request.Get("save-project")))
                    InvokeNoArg(context.Project, "Save");

                return BridgeResult.Success("add-network-device", new
                {
                    schema = "evdevik.tia-openness-bridge.add-network-device.v1",
                    adapterId = AdapterId,
                    projectName = context.ProjectName,
                    device = new
                    {
                        name = GetStringProperty(device, "Name"),
                        deviceName = GetStringProperty(device, "Name"),
                        typeIdentifier = SafeGet(() => Convert.ToString(GetProperty(device, "TypeIdentifier"))),
                        firstDeviceItemName = FirstDeviceItemName(device)
                    },
                    saved = ParseBool(request.Get("save-project")),
                    rawTypeName = "Project.Devices.CreateWithItem(typeIdentifier,deviceName,deviceItemName)",
                    boundary = "Added a real network device through Siemens TIA Openness CreateWithItem."
                }, status: "ok");
            }
            catch (TargetInvocationException ex)
            {
                return AddNetworkDeviceFailure(typeIdentifier, "TIA_ADD_NETWORK_DEVICE_INVOCATION_FAILED",
                    ex.InnerException?.Message ?? ex.Message, RuntimeDetails(request, ex.InnerException ?? ex));
            }
            catch (Exception ex)
            {
                return AddNetworkDeviceFailure(typeIdentifier, "TIA_ADD_NETWORK_DEVICE_FAILED", ex.Message, RuntimeDetails(request, ex));
            }
        }

        /// <summary>
        /// For identifiers that start with "GSD:" after trimming leading whitespace (any letter
        /// case), the supplied details are replaced by the identifier and GsdInstallHint. Example:
        /// " gsd:abc" takes this branch, and its runtime details are dropped. Every other
        /// identifier, including null, keeps the supplied details.
        /// </summary>
        private static BridgeResult AddNetworkDeviceFailure(string typeIdentifier, string defaultCode, string message, object details)
        {
            if (!string.IsNullOrWhiteSpace(typeIdentifier)
                && typeIdentifier.TrimStart().StartsWith("GSD:", StringComparison.OrdinalIgnoreCase))
            {
                return BridgeResult.Failure("add-network-device", defaultCode, message,
                    new { typeIdentifier, gsdInstallHint = GsdInstallHint }, status: "failed");
            }

            return BridgeResult.Failure("add-network-device", defaultCode, message, details, status: "failed");
        }

        /// <summary>
        /// Sets address-related attributes on the first node of one network interface of an
        /// existing device. Attributes that are not requested are left as they are, and the status
        /// becomes "partial" when any requested attribute ends up in the skipped set.
        /// </summary>
        public BridgeResult ConfigureNetworkDevice(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
                return context.ToFailure("configure-network-device");

            try
            {
                if (!Confirmed(request))
                    return ConfirmationRequired("configure-network-device", "Network configuration changes require confirm=true.");

                // The device name falls back to the generic "name" option, and the device must
                // already exist in the open project.
                var deviceName = request.Get("device-name") ?? request.Get("name");
                if (string.IsNullOrWhiteSpace(deviceName))
                    return MissingOption("configure-network-device", "device-name");

                var device = FindDeviceByName(context.Project, deviceName);
                if (device == null)
                    return BridgeResult.Failure("configure-network-device", "TIA_DEVICE_NOT_FOUND",
                        "The requested device was not found in the open TIA project.", new { deviceName }, status: "failed");

                var interfaceOwner = request.Get("interface-owner") ?? request.Get("interface-owner-name");
                // ethernetOnly is false, so interfaces of any type are candidates. The out list of
                // interfaces is reported both when selection fails and in the success result.
                var selectedInterface = SelectNetworkInterface(device, interfaceOwner, ethernetOnly: false, out var interfaces);
                if (selectedInterface == null)
                    return BridgeResult.Failure("configure-network-device", "TIA_NETWORK_INTERFACE_NOT_FOUND",
                        string.IsNullOrWhiteSpace(interfaceOwner)
                            ? "The device does not expose a NetworkInterface service."
                            : "No network interface in this device is owned by the requested device item.", new
                    {
                        deviceName,
                        interfaceOwner,
                        availableInterfaces = interfaces.Select(i => new { ownerName = i.OwnerName, interfaceType = i.InterfaceType }).ToArray()
                    }, status: "failed");

                // Only the first node of the selected interface is configured, and any further
                // nodes are ignored.
                var node = SafeDynamicEnumerable(selectedInterface.Interface, "Nodes").FirstOrDefault();
                if (node == null)
                    return BridgeResult.Failure("configure-network-device", "TIA_NETWORK_NODE_NOT_FOUND",
                        "The network interface does not expose a node.", new { deviceName, interfaceOwner = selectedInterface.OwnerName }, status: "failed");

                var attributesApplied = new Dictionary<string, string>();
                var attributesSkipped = new Dictionary<string, string>();
                // Each attribute is handed to ApplyAttributeIfProvided with its request value,
                // accepting hyphen or underscore option spellings. The two dictionaries collect
                // the per-attribute outcome that drives the status and boundary text below.
                ApplyAttributeIfProvided(node, "Address", request.Get("ip-address") ?? request.Get("ip_address"), attributesApplied, attributesSkipped);
                ApplyAttributeIfProvided(node, "SubnetMask", request.Get("subnet-mask") ?? request.Get("subnet_mask"), attributesApplied, attributesSkipped);
                ApplyAttributeIfProvided(node, "PnDeviceName", request.Get("pn-device-name") ?? request.Get("pn_device_name"), attributesApplied, attributesSkipped);

                if (ParseBool(request.Get("show-in-editor")))
                    ShowObjectInEditor(device, request.Get("view") ?? "Network");

                if (ParseBool(request.Get("save-project")))
                    InvokeNoArg(context.Project, "Save");

                // The selection label is "interface-owner" when an owner was requested. Otherwise
                // it is "preferred-ethernet" if the chosen interface is Ethernet, or
                // "only-interface-available" if it is not.
                var result = BridgeResult.Success("configure-network-device", new
                {
                    schema = "evdevik.tia-openness-bridge.configure-network-device.v1",
                    adapterId = AdapterId,
                    projectName = context.ProjectName,
                    deviceName,
                    selectedInterface = new
                    {
                        ownerName = selectedInterface.OwnerName,
                        interfaceType = selectedInterface.InterfaceType,
                        selection = string.IsNullOrWhiteSpace(interfaceOwner) ? (selectedInterface.IsEthernet ? "preferred-ethernet" : "only-interface-available") : "interface-owner"
                    },
                    availableInterfaces = interfaces.Select(i => new { ownerName = i.OwnerName, interfaceType = i.InterfaceType }).ToArray(),
                    attributesApplied,
                    attributesSkipped,
                    saved = ParseBool(request.Get("save-project")),
                    rawTypeName = "NetworkInterface node IEngineeringObject.SetAttribute(Address/SubnetMask/PnDeviceName)",
                    boundary = attributesSkipped.Count == 0
                        ? "Configured supported node attributes through Siemens TIA Openness. Subnet/IO-system connection is not enabled in this bridge until the exact local API route is verified."
                        : "PARTIAL: one or more requested attributes were NOT applied (see skipped). Do not report the skipped values as configured."
                }, status: attributesSkipped.Count == 0 ? "ok" : "partial");
                // When anything was skipped, a warning issue is added whose detail joins "key:
                // value" pairs with "; ". Example: skipped {SubnetMask: "x", Address: "y"} gives
                // "SubnetMask: x; Address: y", in the dictionary's enumeration order.
                if (attributesSkipped.Count > 0)
                    result.Issues.Add(new BridgeIssue { Id = "network_attribute_not_applied", Severity = "warning", Title = "部分网络属性未写入", Detail = string.Join("; ", attributesSkipped.Select(kv => kv.Key + ": " + kv.Value)), Action = "确认目标节点类型/该属性在此 Openness 版本是否可写;PROFIBUS 节点无 IP,只读属性需改走组态编辑。" });
                return result;
            }
            catch (TargetInvocationException ex)
            {
                return BridgeResult.Failure("configure-network-device", "TIA_CONFIGURE_NETWORK_DEVICE_INVOCATION_FAILED",
                    ex.InnerException?.Message ?? ex.Message, RuntimeDetails(request, ex.InnerException ?? ex), status: "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("configure-network-device", "TIA_CONFIGURE_NETWORK_DEVICE_FAILED",
                    ex.Message, RuntimeDetails(request, ex), status: "failed");
            }
        }

        /// <summary>
        /// Creates a named IO system on the first IO controller of the controller device's network
        /// interface. The device name is taken from device-name, then controller-device-name, then
        /// name.
        /// </summary>
        public BridgeResult CreateIoSystem(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
                return context.ToFailure("create-io-system");

            try
            {
                if (!Confirmed(request))
                    return ConfirmationRequired("create-io-system", "Creating an IO system requires confirm=true.");

                var deviceName = request.Get("device-name") ?? request.Get("controller-device-name") ?? request.Get("name");
                var ioSystemName = request.Get("io-system-name") ?? request.Get("io_system_name");
                if (string.IsNullOrWhiteSpace(deviceName))
                    return MissingOption("create-io-system", "device-name");
                if (string.IsNullOrWhiteSpace(ioSystemName))
                    return MissingOption("create-io-system", "io-system-name");

                var device = FindDeviceByName(context.Project, deviceName);
                if (device == null)
                    return BridgeResult.Failure("create-io-system", "TIA_DEVICE_NOT_FOUND",
                        "The requested controller device was not found in the open TIA project.", new { deviceName }, status: "failed");

                // Unlike ConfigureNetworkDevice, this uses FindNetworkInterface with no owner or
                // Ethernet filter.
                var networkInterface = FindNetworkInterface(device);
                if (networkInterface == null)
                    return BridgeResult.Failure("create-io-system", "TIA_NETWORK_INTERFACE_NOT_FOUND",
                        "The controller device does not expose a NetworkInterface service.", new { deviceName }, status: "failed");

                // Only the first IO controller is used. A device that is not set up as an IO
                // controller fails here with a hint to configure it as one first.
                var controller = SafeDynamicEnumerable(networkInterface, "IoControllers").FirstOrDefault();
                if (controller == null)
                    return BridgeResult.Failure("create-io-system", "TIA_IO_CONTROLLER_NOT_FOUND",
                        "The network interface does not expose an IO controller. Confirm the device is configured as IO controller first.", new { deviceName }, status: "failed");

                // The controller's create call runs through InvokeCreateIoSystem, and
                // show-in-editor defaults to the "Network" view below.
                var ioSystem = InvokeCreateIoSystem(controller, ioSystemName);
                if (ParseBool(request.Get("show-in-editor")))
                    ShowObjectInEditor(device, request.Get("view") ?? "Network");

                if (ParseBool(request.Get("save-project")))
                    InvokeNoArg(context.Project, "Save");

                return BridgeResult.Success("create-io-system", new
                {
                    schema = "evdevik.tia-openness-bridge.create-io-system.v1",
                    adapterId = AdapterId,
                    projectName = context.ProjectName,
                    deviceName,
                    ioSystem = new
                    {
                        name = GetStringProperty(ioSystem, "Name"),
                        rawTypeName = ioSystem.GetType().FullName
                    },
                    saved = ParseBool(request.Get("save-project")),
                    rawTypeName = "NetworkInterface.IoControllers[0].CreateIoSystem(name)",
                    boundary = "Created a real TIA IO system through Siemens TIA Openness IoController.CreateIoSystem."
                }, status: "ok");
            }
            catch (TargetInvocationException ex)
            {
                return BridgeResult.Failure("create-io-system", "TIA_CREATE_IO_SYSTEM_INVOCATION_FAILED",
                    ex.InnerException?.Message ?? ex.Message, RuntimeDetails(request, ex.InnerException ?? ex), status: "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("create-io-system", "TIA_CREATE_IO_SYSTEM_FAILED", ex.Message, RuntimeDetails(request, ex), status: "failed");
            }
        }
    }
}
