/*
 * Each command gets the open project from _runtime.AttachAndGetOpenProject, resolves its target by
 * path or name, and calls an Openness member that is mostly found and invoked by reflection. Every
 * command that changes the project first requires confirm=true, and it saves only when
 * save-project parses true, after the change. Failures become BridgeResult failures with a
 * command-specific code, using the inner message of a TargetInvocationException where that is
 * caught separately. AssignIoAddresses builds a project-wide occupancy list and plans every start
 * address before it writes any.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EvdeVik.TiaOpennessBridge.Models;

namespace EvdeVik.TiaOpennessBridge.Private.Classic
{
    // Hardware and network commands: plug locations and modules, hardware identifiers, subnets, IO systems,
    // device item deletion and I/O address assignment.
    internal sealed partial class ClassicSingleDllAdapter
    {
        /// <summary>
        /// Read-only: resolves target-path (aliases device-item-path and device-name) and lists the
        /// plug locations the object reports, with their count.
        /// </summary>
        public BridgeResult ListPlugLocations(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
                return context.ToFailure("list-plug-locations");

            try
            {
                var targetPath = request.Get("target-path") ?? request.Get("device-item-path") ?? request.Get("device-name");
                if (string.IsNullOrWhiteSpace(targetPath))
                    return MissingOption("list-plug-locations", "target-path");
                var target = ResolveEngineeringObject(context.Project, targetPath);
                if (!target.Ok)
                    return target.Error;
                var locations = ReadPlugLocations(target.Object);
                // Null and empty differ here: null means there is no parameterless
                // GetPlugLocations, while an empty array is still a success with count 0.
                if (locations == null)
                    return BridgeResult.Failure("list-plug-locations", "TIA_PLUG_LOCATIONS_NOT_SUPPORTED",
                        "The resolved object has no HardwareObject.GetPlugLocations().", new { targetPath = target.Path, kind = target.Kind }, status: "failed");

                return BridgeResult.Success("list-plug-locations", new
                {
                    schema = "evdevik.tia-openness-bridge.plug-locations.v1",
                    adapterId = AdapterId,
                    projectName = context.ProjectName,
                    targetPath = target.Path,
                    targetKind = target.Kind,
                    count = locations.Length,
                    plugLocations = locations,
                    rawTypeName = "HardwareObject.GetPlugLocations()",
                    boundary = "Listed the free plug locations of the resolved hardware object. No project mutation was performed."
                }, status: "ok");
            }
            catch (TargetInvocationException ex)
            {
                return BridgeResult.Failure("list-plug-locations", "TIA_LIST_PLUG_LOCATIONS_INVOCATION_FAILED",
                    ex.InnerException?.Message ?? ex.Message, RuntimeDetails(request, ex.InnerException ?? ex), status: "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("list-plug-locations", "TIA_LIST_PLUG_LOCATIONS_FAILED", ex.Message, RuntimeDetails(request, ex), status: "failed");
            }
        }

        /// <summary>
        /// Plugs a new module into the resolved hardware object. It first checks all four inputs,
        /// then asks CanPlugNew, and only then calls PlugNew, reporting the new module with its
        /// addresses.
        /// </summary>
        public BridgeResult PlugRackModule(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
                return context.ToFailure("plug-rack-module");

            try
            {
                if (!Confirmed(request))
                    return ConfirmationRequired("plug-rack-module", "Plugging a module changes the hardware configuration and requires confirm=true after list-plug-locations.");

                var targetPath = request.Get("target-path") ?? request.Get("device-item-path") ?? request.Get("device-name");
                var typeIdentifier = request.Get("type-identifier") ?? request.Get("type_identifier");
                var moduleName = request.Get("module-name") ?? request.Get("name");
                if (string.IsNullOrWhiteSpace(targetPath))
                    return MissingOption("plug-rack-module", "target-path");
                if (string.IsNullOrWhiteSpace(typeIdentifier))
                    return MissingOption("plug-rack-module", "type-identifier");
                if (string.IsNullOrWhiteSpace(moduleName))
                    return MissingOption("plug-rack-module", "module-name");
                int positionNumber;
                // A position-number that TryParseInt32 rejects is reported as missing, just like
                // an absent one.
                if (!InvariantConvert.TryParseInt32(request.Get("position-number"), out positionNumber))
                    return MissingOption("plug-rack-module", "position-number");
                // This check runs before the target is resolved, so a rejected identifier never
                // reaches CanPlugNew.
                if (!LooksCreatableTypeIdentifier(typeIdentifier))
                    return BridgeResult.Failure("plug-rack-module", "TIA_TYPE_IDENTIFIER_NOT_CREATABLE",
                        "Use an exact creatable typeIdentifier from search-equipment-catalog before plugging a module.", new { typeIdentifier }, status: "failed");

                var target = ResolveEngineeringObject(context.Project, targetPath);
                if (!target.Ok)
                    return target.Error;
                // Both methods are looked up with the exact (string, string, int) signature; an
                // object that offers only other overloads counts as lacking them.
                var signature = new[] { typeof(string), typeof(string), typeof(int) };
                var canPlug = target.Object.GetType().GetMethod("CanPlugNew", signature);
                var plug = target.Object.GetType().GetMethod("PlugNew", signature);
                if (canPlug == null || plug == null)
                    return BridgeResult.Failure("plug-rack-module", "TIA_PLUG_NEW_METHOD_NOT_FOUND",
                        "HardwareObject.CanPlugNew/PlugNew(typeIdentifier,name,positionNumber) was not found on the resolved object.", new { targetPath = target.Path, kind = target.Kind }, status: "failed");

                // The same argument array goes to CanPlugNew and then to PlugNew, so the check and
                // the plug see identical values.
                var arguments = new object[] { typeIdentifier, moduleName, positionNumber };
                // CanPlugNew is asked first, so a refused position leaves the project unchanged and the
                // caller gets the free plug locations to choose from.
                if (!(bool)canPlug.Invoke(target.Object, arguments))
                    return BridgeResult.Failure("plug-rack-module", "TIA_PLUG_NOT_POSSIBLE",
                        "CanPlugNew refused this module at this position. Pick a free position from list-plug-locations and a module that fits the rack.",
                        new { targetPath = target.Path, typeIdentifier, moduleName, positionNumber, availablePlugLocations = ReadPlugLocations(target.Object) }, status: "failed");

                // The reported module path is the target path joined with the new module's Name.
                var module = plug.Invoke(target.Object, arguments);
                if (ParseBool(request.Get("save-project")))
                    InvokeNoArg(context.Project, "Save");

                return BridgeResult.Success("plug-rack-module", new
                {
                    schema = "evdevik.tia-openness-bridge.plug-rack-module.v1",
                    adapterId = AdapterId,
                    projectName = context.ProjectName,
                    targetPath = target.Path,
                    module = new
                    {
                        name = GetStringProperty(module, "Name"),
                        path = CombinePath(target.Path, GetStringProperty(module, "Name")),
                        typeIdentifier = GetStringProperty(module, "TypeIdentifier"),
                        positionNumber = GetStringProperty(module, "PositionNumber"),
                        addresses = SafeDynamicEnumerable(module, "Addresses").Select(ReadIoAddress).ToArray()
                    },
                    saved = ParseBool(request.Get("save-project")),
                    rawTypeName = "HardwareObject.CanPlugNew(typeIdentifier,name,positionNumber) then PlugNew(typeIdentifier,name,positionNumber)",
                    boundary = "Plugged a real module through Siemens TIA Openness PlugNew."
                }, status: "ok");
            }
            catch (TargetInvocationException ex)
            {
                return BridgeResult.Failure("plug-rack-module", "TIA_PLUG_RACK_MODULE_INVOCATION_FAILED",
                    ex.InnerException?.Message ?? ex.Message, RuntimeDetails(request, ex.InnerException ?? ex), status: "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("plug-rack-module", "TIA_PLUG_RACK_MODULE_FAILED", ex.Message, RuntimeDetails(request, ex), status: "failed");
            }
        }

        /// <summary>Null when the object has no GetPlugLocations().</summary>
        private static object[] ReadPlugLocations(object target)
        {
            // Only a parameterless GetPlugLocations is accepted, and each location is reduced to
            // its PositionNumber and Label as strings.
            var method = target.GetType().GetMethod("GetPlugLocations", Type.EmptyTypes);
            if (method == null)
                return null;
            return SafeEnumerable(method.Invoke(target, null)).Select(location => new
            {
                positionNumber = GetStringProperty(location, "PositionNumber"),
                label = GetStringProperty(location, "Label")
            }).ToArray();
        }

        /// <summary>
        /// Read-only: reports the HardwareIdentifier attribute of the resolved object and of each
        /// device item below it that has one.
        /// </summary>
        public BridgeResult ReadHardwareIdentifier(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
                return context.ToFailure("read-hardware-identifier");

            try
            {
                var path = request.Get("device-item-path") ?? request.Get("object-path") ?? request.Get("path");
                if (string.IsNullOrWhiteSpace(path))
                    return MissingOption("read-hardware-identifier", "device-item-path");
                var target = ResolveEngineeringObject(context.Project, path);
                if (!target.Ok)
                    return target.Error;

                // The object's own identifier comes first, then those of the items it holds, so a module
                // path also gives the identifiers of its interfaces and ports.
                var identifier = ReadEngineeringAttribute(target.Object, "HardwareIdentifier");
                // Children without the attribute are dropped, so items lists only entries that
                // carry an identifier.
                var items = EnumerateDeviceItemChildren(target.Object, target.Path)
                    .Select(match => new { path = match.Path, name = GetStringProperty(match.Item, "Name"), hardwareIdentifier = ReadEngineeringAttribute(match.Item, "HardwareIdentifier") })
                    .Where(item => item.hardwareIdentifier != null)
                    .ToArray();
                // The command fails only when neither the object nor any child has an identifier;
                // an object without one but with two identified children succeeds, reporting a
                // null hardwareIdentifier and two items.
                if (identifier == null && items.Length == 0)
                    return BridgeResult.Failure("read-hardware-identifier", "TIA_HARDWARE_IDENTIFIER_NOT_AVAILABLE",
                        "The resolved object exposes no HardwareIdentifier attribute. Use a device or device-item path from read-hardware-config.", new { path = target.Path, kind = target.Kind }, status: "failed");

                return BridgeResult.Success("read-hardware-identifier", new
                {
                    schema = "evdevik.tia-openness-bridge.hardware-identifier.v1",
                    adapterId = AdapterId,
                    projectName = context.ProjectName,
                    path = target.Path,
                    kind = target.Kind,
                    name = GetStringProperty(target.Object, "Name"),
                    typeIdentifier = GetStringProperty(target.Object, "TypeIdentifier"),
                    hardwareIdentifier = identifier,
                    items,
                    rawTypeName = "IEngineeringObject.GetAttribute(\"HardwareIdentifier\")",
                    boundary = "Read hardware identifiers of the resolved object without modifying the project."
                }, status: "ok");
            }
            catch (Exception ex)
            {
                // This command has no separate TargetInvocationException catch, so a reflected
                // failure reports the outer exception's message.
                return BridgeResult.Failure("read-hardware-identifier", "TIA_READ_HARDWARE_IDENTIFIER_FAILED", ex.Message, RuntimeDetails(request, ex), status: "failed");
            }
        }

        /// <summary>
        /// Creates one named subnet in Project.Subnets, using the first method that
        /// CanCallCreateSubnet accepts. Subnet names stay unique because the name is looked up
        /// before anything is created.
        /// </summary>
        public BridgeResult CreateSubnet(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
                return context.ToFailure("create-subnet");

            try
            {
                if (!Confirmed(request))
                    return ConfirmationRequired("create-subnet", "Creating a subnet requires confirm=true.");

                var subnetName = request.Get("subnet-name") ?? request.Get("name");
                var typeIdentifier = request.Get("type-identifier") ?? request.Get("subnet-type");
                if (string.IsNullOrWhiteSpace(subnetName))
                    return MissingOption("create-subnet", "subnet-name");
                if (string.IsNullOrWhiteSpace(typeIdentifier))
                    return MissingOption("create-subnet", "type-identifier");
                // Because the duplicate check comes before Create, a repeated call with the same
                // name fails with TIA_SUBNET_ALREADY_EXISTS instead of adding a second subnet.
                if (FindSubnetByName(context.Project, subnetName) != null)
                    return BridgeResult.Failure("create-subnet", "TIA_SUBNET_ALREADY_EXISTS",
                        "A subnet with this name already exists in the open TIA project.", new { subnetName }, status: "failed");

                var subnets = GetProperty(context.Project, "Subnets");
                var create = subnets.GetType().GetMethods().FirstOrDefault(CanCallCreateSubnet);
                if (create == null)
                    return BridgeResult.Failure("create-subnet", "TIA_CREATE_SUBNET_METHOD_NOT_FOUND",
                        "Project.Subnets.Create(typeIdentifier,name) was not found.", RuntimeDetails(request, null), status: "failed");

                // The arguments are passed as typeIdentifier first and name second.
                var subnet = create.Invoke(subnets, new object[] { typeIdentifier, subnetName });
                if (ParseBool(request.Get("save-project")))
                    InvokeNoArg(context.Project, "Save");

                return BridgeResult.Success("create-subnet", new
                {
                    schema = "evdevik.tia-openness-bridge.create-subnet.v1",
                    adapterId = AdapterId,
                    projectName = context.ProjectName,
                    subnet = ReadSubnet(subnet),
                    saved = ParseBool(request.Get("save-project")),
                    rawTypeName = "Project.Subnets.Create(typeIdentifier,name)",
                    boundary = "Created a real subnet through Siemens TIA Openness SubnetComposition.Create."
                }, status: "ok");
            }
            catch (TargetInvocationException ex)
            {
                return BridgeResult.Failure("create-subnet", "TIA_CREATE_SUBNET_INVOCATION_FAILED",
                    ex.InnerException?.Message ?? ex.Message, RuntimeDetails(request, ex.InnerException ?? ex), status: "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("create-subnet", "TIA_CREATE_SUBNET_FAILED", ex.Message, RuntimeDetails(request, ex), status: "failed");
            }
        }

        /// <summary>
        /// Connects the first node of one of a device's network interfaces either to an existing
        /// subnet (subnet-name) or to a new subnet created through that node (create-subnet-name).
        /// When both are given, subnet-name wins.
        /// </summary>
        public BridgeResult ConnectDeviceToSubnet(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
                return context.ToFailure("connect-device-to-subnet");

            try
            {
                if (!Confirmed(request))
                    return ConfirmationRequired("connect-device-to-subnet", "Connecting a device to a subnet requires confirm=true.");

                var deviceName = request.Get("device-name") ?? request.Get("name");
                var subnetName = request.Get("subnet-name");
                var createSubnetName = request.Get("create-subnet-name");
                if (string.IsNullOrWhiteSpace(deviceName))
                    return MissingOption("connect-device-to-subnet", "device-name");
                if (string.IsNullOrWhiteSpace(subnetName) && string.IsNullOrWhiteSpace(createSubnetName))
                    return MissingOption("connect-device-to-subnet", "subnet-name or create-subnet-name");

                var device = FindDeviceByName(context.Project, deviceName);
                if (device == null)
                    return BridgeResult.Failure("connect-device-to-subnet", "TIA_DEVICE_NOT_FOUND",
                        "The requested device was not found in the open TIA project.", new { deviceName }, status: "failed");

                var interfaceOwner = request.Get("interface-owner") ?? request.Get("interface-owner-name");
                // SelectNetworkInterface chooses by interface-owner and also returns every
                // candidate in interfaces, which the failure below lists. ethernetOnly is false
                // here and true in ConnectDeviceToIoSystem.
                var selectedInterface = SelectNetworkInterface(device, interfaceOwner, ethernetOnly: false, out var interfaces);
                // Only the interface's first node is used; no interface, or an interface without
                // nodes, both end as TIA_NETWORK_NODE_NOT_FOUND.
                var node = selectedInterface == null ? null : SafeDynamicEnumerable(selectedInterface.Interface, "Nodes").FirstOrDefault();
                if (node == null)
                    return BridgeResult.Failure("connect-device-to-subnet", "TIA_NETWORK_NODE_NOT_FOUND",
                        "No network interface node of the device matches the request.", new
                        {
                            deviceName,
                            interfaceOwner,
                            availableInterfaces = interfaces.Select(i => new { ownerName = i.OwnerName, interfaceType = i.InterfaceType }).ToArray()
                        }, status: "failed");

                // An existing subnet named by subnet-name wins; create-subnet-name makes a new one through
                // the node itself.
                object subnet;
                // created is true exactly when subnet-name is blank, and the earlier check
                // guarantees that create-subnet-name was given in that case.
                var created = string.IsNullOrWhiteSpace(subnetName);
                if (!created)
                {
                    subnet = FindSubnetByName(context.Project, subnetName);
                    if (subnet == null)
                        return BridgeResult.Failure("connect-device-to-subnet", "TIA_SUBNET_NOT_FOUND",
                            "The requested subnet was not found. Create it with create-subnet or pass create-subnet-name.",
                            new { subnetName, availableSubnets = SafeDynamicEnumerable(context.Project, "Subnets").Select(s => GetStringProperty(s, "Name")).ToArray() }, status: "failed");
                    InvokeConnectToSubnet(node, subnet);
                }
                else
                {
                    // Creation is refused for an existing name, so create-subnet-name never
                    // quietly joins an existing subnet.
                    if (FindSubnetByName(context.Project, createSubnetName) != null)
                        return BridgeResult.Failure("connect-device-to-subnet", "TIA_SUBNET_ALREADY_EXISTS",
                            "A subnet with this name already exists; pass it as subnet-name to connect to it.", new { createSubnetName }, status: "failed");
                    subnet = InvokeCreateAndConnectToSubnet(node, createSubnetName);
                }

                // The device opens in the view given by view, or Network when none is given.
                if (ParseBool(request.Get("show-in-editor")))
                    ShowObjectInEditor(device, request.Get("view") ?? "Network");
                if (ParseBool(request.Get("save-project")))
                    InvokeNoArg(context.Project, "Save");

                // selectedInterface cannot be null here, because a null interface left node null
                // and returned earlier. If the create call returned null, the reported name falls
                // back to create-subnet-name.
                return BridgeResult.Success("connect-device-to-subnet", new
                {
                    schema = "evdevik.tia-openness-bridge.connect-device-to-subnet.v1",
                    adapterId = AdapterId,
                    projectName = context.ProjectName,
                    deviceName,
                    selectedInterface = new { ownerName = selectedInterface.OwnerName, interfaceType = selectedInterface.InterfaceType },
                    node = new { name = GetStringProperty(node, "Name"), address = ReadEngineeringAttribute(node, "Address") },
                    subnet = new { name = subnet == null ? createSubnetName : GetStringProperty(subnet, "Name"), created },
                    saved = ParseBool(request.Get("save-project")),
                    rawTypeName = created ? "Node.CreateAndConnectToSubnet(name)" : "NetworkInterface.Nodes[0].ConnectToSubnet(Subnet)",
                    boundary = "Connected the device's network node to the subnet through Siemens TIA Openness."
                }, status: "ok");
            }
            catch (TargetInvocationException ex)
            {
                return BridgeResult.Failure("connect-device-to-subnet", "TIA_CONNECT_DEVICE_TO_SUBNET_INVOCATION_FAILED",
                    ex.InnerException?.Message ?? ex.Message, RuntimeDetails(request, ex.InnerException ?? ex), status: "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("connect-device-to-subnet", "TIA_CONNECT_DEVICE_TO_SUBNET_FAILED", ex.Message, RuntimeDetails(request, ex), status: "failed");
            }
        }

        /// <summary>
        /// Assigns a device to a named, existing IO system through the first IO connector of its
        /// selected Ethernet interface; this command creates no IO system.
        /// </summary>
        public BridgeResult ConnectDeviceToIoSystem(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
                return context.ToFailure("connect-device-to-io-system");

            try
            {
                if (!Confirmed(request))
                    return ConfirmationRequired("connect-device-to-io-system", "Assigning an IO device to an IO system requires confirm=true.");

                var deviceName = request.Get("device-name") ?? request.Get("name");
                var ioSystemName = request.Get("io-system-name") ?? request.Get("io_system_name");
                if (string.IsNullOrWhiteSpace(deviceName))
                    return MissingOption("connect-device-to-io-system", "device-name");
                if (string.IsNullOrWhiteSpace(ioSystemName))
                    return MissingOption("connect-device-to-io-system", "io-system-name");

                var device = FindDeviceByName(context.Project, deviceName);
                if (device == null)
                    return BridgeResult.Failure("connect-device-to-io-system", "TIA_DEVICE_NOT_FOUND",
                        "The requested IO device was not found in the open TIA project.", new { deviceName }, status: "failed");
                var ioSystem = FindIoSystemByName(context.Project, ioSystemName);
                if (ioSystem == null)
                    return BridgeResult.Failure("connect-device-to-io-system", "TIA_IO_SYSTEM_NOT_FOUND",
                        "The requested IO system was not found on any subnet. Create it with create-io-system first.", new { ioSystemName }, status: "failed");

                var interfaceOwner = request.Get("interface-owner") ?? request.Get("interface-owner-name");
                // The candidate list is discarded here, so this command's failure reports only the
                // device name and interface owner.
                var selectedInterface = SelectNetworkInterface(device, interfaceOwner, ethernetOnly: true, out _);
                // Only the first IO connector is used, and a device whose interface has none is
                // refused with TIA_IO_CONNECTOR_NOT_FOUND.
                var connector = selectedInterface == null ? null : SafeDynamicEnumerable(selectedInterface.Interface, "IoConnectors").FirstOrDefault();
                if (connector == null)
                    return BridgeResult.Failure("connect-device-to-io-system", "TIA_IO_CONNECTOR_NOT_FOUND",
                        "The device's network interface exposes no IO connector; only IO devices are assigned to an IO system.", new { deviceName, interfaceOwner }, status: "failed");

                InvokeConnectToIoSystem(connector, ioSystem);
                if (ParseBool(request.Get("show-in-editor")))
                    ShowObjectInEditor(device, request.Get("view") ?? "Network");
                if (ParseBool(request.Get("save-project")))
                    InvokeNoArg(context.Project, "Save");

                return BridgeResult.Success("connect-device-to-io-system", new
                {
                    schema = "evdevik.tia-openness-bridge.connect-device-to-io-system.v1",
                    adapterId = AdapterId,
                    projectName = context.ProjectName,
                    deviceName,
                    interfaceOwner = selectedInterface.OwnerName,
                    ioSystem = new { name = GetStringProperty(ioSystem, "Name"), number = GetStringProperty(ioSystem, "Number") },
                    saved = ParseBool(request.Get("save-project")),
                    rawTypeName = "NetworkInterface.IoConnectors[0].ConnectToIoSystem(IoSystem)",
                    boundary = "Assigned the IO device to the IO system through Siemens TIA Openness IoConnector.ConnectToIoSystem."
                }, status: "ok");
            }
            catch (TargetInvocationException ex)
            {
                return BridgeResult.Failure("connect-device-to-io-system", "TIA_CONNECT_DEVICE_TO_IO_SYSTEM_INVOCATION_FAILED",
                    ex.InnerException?.Message ?? ex.Message, RuntimeDetails(request, ex.InnerException ?? ex), status: "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("connect-device-to-io-system", "TIA_CONNECT_DEVICE_TO_IO_SYSTEM_FAILED", ex.Message, RuntimeDetails(request, ex), status: "failed");
            }
        }

        /// <summary>
        /// Deletes one hardware device item, reading its name and type identifier before the delete
        /// so that the result can still report them.
        /// </summary>
        public BridgeResult DeleteDeviceItem(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
                return context.ToFailure("delete-device-item");

            try
            {
                if (!Confirmed(request))
                    return DeleteConfirmationRequired("delete-device-item");

                var path = request.Get("device-item-path") ?? request.Get("item-path") ?? request.Get("path");
                if (string.IsNullOrWhiteSpace(path))
                    return MissingOption("delete-device-item", "device-item-path");
                var target = ResolveEngineeringObject(context.Project, path);
                if (!target.Ok)
                    return target.Error;
                // Only kind device_item is accepted, so a device, block or other resolved path is
                // refused rather than deleted.
                if (target.Kind != "device_item")
                    return BridgeResult.Failure("delete-device-item", "TIA_OBJECT_NOT_DEVICE_ITEM",
                        "The path does not name a hardware device item.", new { path = target.Path, kind = target.Kind }, status: "failed");

                var name = GetStringProperty(target.Object, "Name");
                var typeIdentifier = GetStringProperty(target.Object, "TypeIdentifier");
                DeleteEngineeringObject(target.Object);
                if (ParseBool(request.Get("save-project")))
                    InvokeNoArg(context.Project, "Save");

                return BridgeResult.Success("delete-device-item", new
                {
                    schema = "evdevik.tia-openness-bridge.delete-device-item.v1",
                    adapterId = AdapterId,
                    projectName = context.ProjectName,
                    deleted = new { path = target.Path, name, typeIdentifier },
                    saved = ParseBool(request.Get("save-project")),
                    rawTypeName = "DeviceItem.Delete()",
                    boundary = "Deleted the device item from the hardware configuration through Siemens TIA Openness."
                }, status: "ok");
            }
            catch (TargetInvocationException ex)
            {
                return BridgeResult.Failure("delete-device-item", "TIA_DELETE_DEVICE_ITEM_INVOCATION_FAILED",
                    ex.InnerException?.Message ?? ex.Message, RuntimeDetails(request, ex.InnerException ?? ex), status: "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("delete-device-item", "TIA_DELETE_DEVICE_ITEM_FAILED", ex.Message, RuntimeDetails(request, ex), status: "failed");
            }
        }

        /// <summary>
        /// Sets new start addresses for the I/O addresses of one device item, either at
        /// start-address or at the lowest gap found by first fit. Each address is checked against
        /// every other address of the same IoType in the project, and nothing is written unless
        /// every selected address fits.
        /// </summary>
        public BridgeResult AssignIoAddresses(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
                return context.ToFailure("assign-io-addresses");

            try
            {
                if (!Confirmed(request))
                    return ConfirmationRequired("assign-io-addresses", "Changing I/O start addresses requires confirm=true.");

                var path = request.Get("device-item-path") ?? request.Get("item-path") ?? request.Get("path");
                if (string.IsNullOrWhiteSpace(path))
                    return MissingOption("assign-io-addresses", "device-item-path");
                // io-type is optional and case-insensitive, and it limits which of the object's
                // addresses change; when blank, all of them change.
                var ioType = request.Get("io-type");
                if (!string.IsNullOrWhiteSpace(ioType) && !ioType.Equals("Input", StringComparison.OrdinalIgnoreCase) && !ioType.Equals("Output", StringComparison.OrdinalIgnoreCase))
                    return BridgeResult.Failure("assign-io-addresses", "TIA_IO_TYPE_INVALID", "io-type must be Input or Output.", new { ioType }, status: "failed");
                // -1 marks auto mode. With an explicit start, every selected address is tried at
                // that same start, so a second address of one IoType collides with the first one
                // planned there, while an Input and an Output can share it.
                int explicitStart = -1;
                var startText = request.Get("start-address");
                if (!string.IsNullOrWhiteSpace(startText) && (!InvariantConvert.TryParseInt32(startText, out explicitStart) || explicitStart < 0))
                    return BridgeResult.Failure("assign-io-addresses", "TIA_START_ADDRESS_INVALID", "start-address must be a non-negative integer.", new { startAddress = startText }, status: "failed");

                var target = ResolveEngineeringObject(context.Project, path);
                if (!target.Ok)
                    return target.Error;
                // Each address's IoType is compared case-insensitively with io-type.
                var addresses = SafeDynamicEnumerable(target.Object, "Addresses")
                    .Where(a => string.IsNullOrWhiteSpace(ioType) || GetStringProperty(a, "IoType").Equals(ioType, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (addresses.Count == 0)
                    return BridgeResult.Failure("assign-io-addresses", "TIA_IO_ADDRESS_NOT_FOUND",
                        "The resolved object has no I/O addresses of the requested type.", new { path = target.Path, ioType }, status: "failed");

                // Occupancy per IoType over every other address of the project; the addresses being
                // assigned join it one by one, so they never overlap each other either.
                var occupied = new List<IoRange>();
                // addresses.Contains uses the objects' own equality to leave out the addresses
                // being reassigned, so their current positions do not block their new ones.
                foreach (var device in DynamicEnumerable(context.Project, "Devices"))
                {
                    foreach (var match in EnumerateDeviceItems(device))
                    {
                        occupied.AddRange(SafeDynamicEnumerable(match.Item, "Addresses").Where(a => !addresses.Contains(a))
                            .Select(a => new IoRange(a, CombinePath(GetStringProperty(device, "Name"), match.Path))));
                    }
                }

                var plan = new List<object>();
                var starts = new List<int>();
                foreach (var address in addresses)
                {
                    var range = new IoRange(address, target.Path);
                    // sameType is rebuilt for each address, so it includes ranges planned earlier
                    // in this loop, sorted by start.
                    var sameType = occupied.Where(o => o.IoType == range.IoType).OrderBy(o => o.Start).ToList();
                    var start = explicitStart;
                    if (start < 0)
                    {
                        // First fit over the sorted ranges: for length 4 with used ranges (start
                        // 0, length 2) and (start 8, length 8), start moves to 2, and since 2+4 <=
                        // 8 it stays at 2. Math.Max keeps start from moving back when an earlier
                        // range reaches past a later one.
                        start = 0;
                        foreach (var used in sameType)
                        {
                            if (start + range.Length <= used.Start) break;
                            start = Math.Max(start, used.Start + used.Length);
                        }
                    }

                    // Half-open test of [start, start+length) against each [o.Start,
                    // o.Start+o.Length): touching ranges do not overlap, so start 2 length 4 fits
                    // next to start 6.
                    var overlaps = sameType.Where(o => start < o.Start + o.Length && o.Start < start + range.Length).ToArray();
                    if (overlaps.Length > 0)
                        return BridgeResult.Failure("assign-io-addresses", "TIA_IO_ADDRESS_OVERLAP",
                            "The requested start address overlaps addresses already in use; nothing was changed.",
                            new { path = target.Path, ioType = range.IoType, startAddress = start, length = range.Length, overlaps = overlaps.Select(o => new { o.Path, startAddress = o.Start, length = o.Length }).ToArray() }, status: "failed");
                    // previousStartAddress is read from the address before any write, so the plan
                    // shows both the old and the new value.
                    plan.Add(new { ioType = range.IoType, length = range.Length, previousStartAddress = range.Start, startAddress = start });
                    starts.Add(start);
                    // Adding the planned range to occupied keeps later addresses of the same type
                    // from landing on it.
                    occupied.Add(new IoRange(range.IoType, start, range.Length, target.Path));
                }

                // Written only after every address found a place, so a refusal leaves all of them as they were.
                for (var i = 0; i < addresses.Count; i++)
                {
                    // Index i pairs each address with the start planned for it in the loop above.
                    addresses[i].GetType().GetProperty("StartAddress").SetValue(addresses[i], starts[i], null);
                }
                if (ParseBool(request.Get("save-project")))
                    InvokeNoArg(context.Project, "Save");

                return BridgeResult.Success("assign-io-addresses", new
                {
                    schema = "evdevik.tia-openness-bridge.assign-io-addresses.v1",
                    adapterId = AdapterId,
                    projectName = context.ProjectName,
                    path = target.Path,
                    mode = explicitStart < 0 ? "auto-first-fit" : "explicit",
                    assignments = plan,
                    saved = ParseBool(request.Get("save-project")),
                    rawTypeName = "DeviceItem.Addresses[].StartAddress",
                    boundary = "Assigned I/O start addresses after a project-wide occupancy scan per I/O type; compile stays the authoritative overlap check."
                }, status: "ok");
            }
            catch (TargetInvocationException ex)
            {
                return BridgeResult.Failure("assign-io-addresses", "TIA_ASSIGN_IO_ADDRESSES_INVOCATION_FAILED",
                    ex.InnerException?.Message ?? ex.Message, RuntimeDetails(request, ex.InnerException ?? ex), status: "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("assign-io-addresses", "TIA_ASSIGN_IO_ADDRESSES_FAILED", ex.Message, RuntimeDetails(request, ex), status: "failed");
            }
        }

        /// <summary>An occupied address range: IoType, start and length as the address reports them.</summary>
        private sealed class IoRange
        {
            /// <summary>
            /// The I/O type text used to group ranges, and only ranges with equal text are
            /// compared.
            /// </summary>
            public readonly string IoType;
            public readonly int Start;
            /// <summary>
            /// Length is in the same units as Start, so Start + Length is the first position after
            /// the range.
            /// </summary>
            public readonly int Length;
            /// <summary>
            /// The path reported when this range appears in an overlap failure.
            /// </summary>
            public readonly string Path;

            /// <summary>
            /// Used for planned ranges that do not yet exist on any address object.
            /// </summary>
            public IoRange(string ioType, int start, int length, string path)
            {
                IoType = ioType;
                Start = start;
                Length = length;
                Path = path;
            }

            /// <summary>
            /// Reads IoType, StartAddress and Length from a live address object, and
            /// Convert.ToInt32 accepts whatever numeric type those properties return.
            /// </summary>
            public IoRange(object address, string path)
                : this(GetStringProperty(address, "IoType"), Convert.ToInt32(GetProperty(address, "StartAddress")), Convert.ToInt32(GetProperty(address, "Length")), path)
            {
            }
        }
    }
}
