/*
 * Tests the bridge's hardware and network commands end to end against the engineering-host fixture
 * that all tests in the class share. Each test calls Plant to get its own fresh state and project
 * with the devices it needs. It then drives the bridge through the Ok and Fails helpers and checks
 * the JSON through List and Item. The type identifier constants are passed to the bridge as
 * arguments and, in some tests, also compared with values the bridge returns. Failure cases run
 * after the success path in the same state, so they see the objects the earlier calls made.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static EvdeVik.TiaOpennessBridge.Tests.Bridge;

namespace EvdeVik.TiaOpennessBridge.Tests
{
    /// <summary>Hardware and network commands against projects built through the bridge itself.</summary>
    public class HardwareTests : IClassFixture<EngineeringHost>
    {
        /// <summary>
        /// The identifiers take the form "OrderNumber:article/version" or, for GSD devices,
        /// "GSD:file/DAP/entry".
        /// </summary>
        private const string Cpu = "OrderNumber:6ES7 511-1AK02-0AB0/V2.8";
        private const string CpuPnDp = "OrderNumber:SA 516-3PD00-0AB0/V1.0";
        private const string IoHead = "OrderNumber:SA 155-6AU00-0BN0/V1.0";
        private const string Di16 = "OrderNumber:SA 521-1BH00-0AB0/V1.0";
        private const string Di8 = "OrderNumber:SA 131-6BF00-0BA0/V1.0";
        private const string GsdBlock = "GSD:GSDML-V2.41-SAMPLE-IOBLOCK-20240101.XML/DAP/DAP1";
        private readonly EngineeringHost _host;

        public HardwareTests(EngineeringHost host)
        {
            _host = host;
        }

        /// <summary>A fresh portal with a new project holding the devices given as "name=typeIdentifier".</summary>
        private Dictionary<string, string> Plant(params string[] devices)
        {
            // NewState gives a state folder not yet used by any other test, so each plant has its
            // own portal.
            var state = _host.NewState();
            // The project folder is named after the last '/'-separated segment of the state path;
            // a state ending in /state3 gives hw-state3.
            Ok(state, "create-project", "--target-directory", _host.Folder("hw-" + state["ENGINEERING_STANDIN_STATE"].Split('/').Last()), "--project-name", "Hw", "--confirm", "true");
            // Each argument reads "name=typeIdentifier"; none of the identifiers contain '=', so
            // index 1 holds the whole identifier.
            foreach (var device in devices.Select(d => d.Split('=')))
            {
                // Ok asserts exit 0, so a device that fails to add stops the test here, before the
                // command under test runs.
                Ok(state, "add-network-device", "--type-identifier", device[1], "--device-name", device[0], "--confirm", "true");
            }
            return state;
        }

        /// <summary>
        /// Casts the array at the path to maps. A missing path yields null, and Cast then throws
        /// instead of returning an empty array.
        /// </summary>
        private static Dictionary<string, object>[] List(Dictionary<string, object> json, string path)
        {
            return ((object[])json.At(path)).Cast<Dictionary<string, object>>().ToArray();
        }

        private static Dictionary<string, object> Item(Dictionary<string, object> hardwareConfig, string device, params string[] path)
        {
            // Finds the device by name and walks its item tree one name per level. For example,
            // ("PLC_1", "PLC_1", "PROFINET interface_1") goes from the device to its item and then
            // to that item's interface. Single throws on no match or on duplicate names.
            var items = List(List(hardwareConfig, "data.devices").Single(d => (string)d["name"] == device), "deviceItems");
            // With no path names given, the method returns null.
            Dictionary<string, object> item = null;
            foreach (var name in path)
            {
                item = items.Single(i => (string)i["name"] == name);
                // Children are listed after every step, the last one included, so each item on the
                // path must carry a children array.
                items = List(item, "children");
            }
            return item;
        }

        [Fact]
        public void SearchEquipmentCatalogFindsCatalogEntriesFromV18On()
        {
            var state = Plant();
            // The query "DI 16" is expected to match exactly one catalog entry, the Di16 module.
            var json = Ok(state, "search-equipment-catalog", "--query", "DI 16", "--include-descriptions", "true");

            var result = List(json, "data.results").Single();
            Assert.Equal(Di16, result["typeIdentifier"]);
            Assert.Equal("SA 521-1BH00-0AB0", result["articleNumber"]);
            Assert.Equal("Central rack/DI 16x24VDC", result["catalogPath"]);
            // A query that matches nothing gives an empty result list, not an error.
            Assert.Empty(List(Ok(state, "search-equipment-catalog", "--query", "no such thing"), "data.results"));

            var v17 = _host.NewState();
            // A V17 project is created first, so the search call below runs against a real V17
            // session.
            Ok(v17, "create-project", "--tia-version", "V17", "--target-directory", _host.Folder("hw-v17"), "--project-name", "Old", "--confirm", "true");
            Fails("TIA_CATALOG_SEARCH_UNSUPPORTED_VERSION", v17, "search-equipment-catalog", "--query", "CPU", "--tia-version", "V17");
        }

        [Fact]
        public void AddNetworkDeviceTakesOnlyDeviceEntriesOfTheCatalog()
        {
            var state = Plant();

            // --device-item-name renames the device's first item, and the result reports the new
            // name.
            var json = Ok(state, "add-network-device", "--type-identifier", Cpu, "--device-name", "PLC_1", "--device-item-name", "CPU_1", "--confirm", "true");

            Assert.Equal("CPU_1", json.At("data.device.firstDeviceItemName"));
            // An order number absent from the catalog is refused with an explanatory message.
            Assert.Contains("not in the hardware catalog", (string)Fails("TIA_ADD_NETWORK_DEVICE_INVOCATION_FAILED", state, "add-network-device", "--type-identifier", "OrderNumber:6ES7 000-0XX00-0AB0/V1.0", "--device-name", "X", "--confirm", "true").At("error.message"));
            // Di16 is in the catalog but is a module, not a device, so add-network-device refuses
            // it.
            Assert.Contains("is not a device", (string)Fails("TIA_ADD_NETWORK_DEVICE_INVOCATION_FAILED", state, "add-network-device", "--type-identifier", Di16, "--device-name", "X", "--confirm", "true").At("error.message"));
        }

        [Fact]
        public void ReadHardwareConfigShowsTheItemTreeInterfacesAndSubnets()
        {
            var state = Plant("PLC_1=" + Cpu, "IO_1=" + IoHead);
            // Only IO_1 is connected, and --create-subnet-name makes PN_1 as part of the same
            // call.
            Ok(state, "connect-device-to-subnet", "--device-name", "IO_1", "--create-subnet-name", "PN_1", "--confirm", "true");

            var json = Ok(state, "read-hardware-config");

            // Path: device PLC_1, its item PLC_1, then that item's PROFINET interface.
            var face = Item(json, "PLC_1", "PLC_1", "PROFINET interface_1");
            Assert.Equal(new[] { "Port_1", "Port_2" }, List(face, "children").Select(p => p["name"]));
            Assert.Equal("192.168.0.1", List(List(face, "networkInterfaces")[0], "nodes")[0]["address"]);
            var subnet = List(json, "data.subnets").Single();
            Assert.Equal("System:Subnet.Ethernet", subnet["type_identifier"]);
            // PN_1 therefore holds one node, IO_1's, at 192.168.0.2.
            Assert.Equal("192.168.0.2", List(subnet, "nodes").Single()["address"]);
        }

        [Fact]
        public void ListPlugLocationsGivesTheFreePositionsOfTheRack()
        {
            var state = Plant("PLC_1=" + Cpu);
            Ok(state, "plug-rack-module", "--target-path", "PLC_1", "--type-identifier", Di16, "--module-name", "DI_1", "--position-number", "2", "--confirm", "true");

            var json = Ok(state, "list-plug-locations", "--target-path", "PLC_1");

            // Range(3, 29) yields 3 through 31, so the expected list is 0, 3, ..., 31, thirty
            // entries in all. Position 2 is held by DI_1, and position 1 is not listed.
            Assert.Equal(new[] { "0" }.Concat(Enumerable.Range(3, 29).Select(n => n.ToString())), List(json, "data.plugLocations").Select(l => l["positionNumber"]));
            // Plug locations are listed for a device path, not for a device item path such as
            // PLC_1/PLC_1.
            Fails("TIA_PLUG_LOCATIONS_NOT_SUPPORTED", state, "list-plug-locations", "--target-path", "PLC_1/PLC_1");
        }

        [Fact]
        public void PlugRackModulePlugsAModuleThatFitsAFreePosition()
        {
            var state = Plant("PLC_1=" + Cpu);

            var json = Ok(state, "plug-rack-module", "--target-path", "PLC_1", "--type-identifier", Di16, "--module-name", "DI_1", "--position-number", "2", "--confirm", "true");
            Ok(state, "plug-rack-module", "--target-path", "PLC_1", "--type-identifier", Di16, "--module-name", "DI_2", "--position-number", "3", "--confirm", "true");

            Assert.Equal("PLC_1/DI_1", json.At("data.module.path"));
            // The second Di16 module, plugged at position 3, is expected to start at address 2.
            Assert.Equal("2", List(Item(Ok(state, "read-hardware-config"), "PLC_1", "DI_2"), "addresses").Single()["startAddress"]);
            // Position 2 is already taken by DI_1.
            Fails("TIA_PLUG_NOT_POSSIBLE", state, "plug-rack-module", "--target-path", "PLC_1", "--type-identifier", Di16, "--module-name", "DI_3", "--position-number", "2", "--confirm", "true");
            // Position 4 is free, but a Di8 module is not accepted there.
            Fails("TIA_PLUG_NOT_POSSIBLE", state, "plug-rack-module", "--target-path", "PLC_1", "--type-identifier", Di8, "--module-name", "DI_3", "--position-number", "4", "--confirm", "true");
            // Position 32 lies past 31, the last listed location.
            Fails("TIA_PLUG_NOT_POSSIBLE", state, "plug-rack-module", "--target-path", "PLC_1", "--type-identifier", Di16, "--module-name", "DI_3", "--position-number", "32", "--confirm", "true");
        }

        [Fact]
        public void ReadHardwareIdentifierGivesTheItemAndItsSubItems()
        {
            var state = Plant("PLC_1=" + Cpu);

            var json = Ok(state, "read-hardware-identifier", "--device-item-path", "PLC_1/PLC_1");

            // Identifiers come back as strings. The item's identifier and its three sub-items'
            // identifiers are expected in this order.
            Assert.Equal("257", json.At("data.hardwareIdentifier"));
            Assert.Equal(new[] { "258", "259", "260" }, List(json, "data.items").Select(i => i["hardwareIdentifier"]));
            // A path whose last segment names no item gives not-found rather than an empty result.
            Fails("TIA_OBJECT_NOT_FOUND", state, "read-hardware-identifier", "--device-item-path", "PLC_1/Nope");
        }

        [Fact]
        public void ConfigureNetworkDeviceWritesNodeAttributesAndSkipsRefusedOnes()
        {
            var state = Plant("PLC_1=" + CpuPnDp);

            // Without --interface-owner the attributes land on the PROFINET interface, as the
            // read-back below shows.
            Ok(state, "configure-network-device", "--device-name", "PLC_1", "--ip-address", "10.0.0.5", "--subnet-mask", "255.255.0.0", "--pn-device-name", "line-plc", "--confirm", "true");
            // This call aims at the DP interface, which accepts the address "7" but refuses a
            // subnet mask.
            var json = Ok(state, "configure-network-device", "--device-name", "PLC_1", "--interface-owner", "DP interface_1", "--ip-address", "7", "--subnet-mask", "255.0.0.0", "--confirm", "true");

            // One applied and one skipped attribute make the status "partial" while the exit code
            // stays 0.
            Assert.Equal("partial", json["status"]);
            Assert.Equal("7", json.At("data.attributesApplied.Address"));
            Assert.Contains("not supported", (string)json.At("data.attributesSkipped.SubnetMask"));
            // The PROFINET node still holds the first call's values, so the DP call left it
            // untouched.
            var node = List(List(Item(Ok(state, "read-hardware-config"), "PLC_1", "PLC_1", "PROFINET interface_1"), "networkInterfaces")[0], "nodes")[0];
            Assert.Equal(new object[] { "10.0.0.5", "255.255.0.0", "line-plc" }, new[] { node["address"], node["subnet_mask"], node["pn_device_name"] });
            // An address with an octet of 300 is not a failure; it makes the call partial.
            Assert.Equal("partial", Ok(state, "configure-network-device", "--device-name", "PLC_1", "--ip-address", "10.0.0.300", "--confirm", "true")["status"]);
        }

        [Fact]
        public void CreateSubnetAddsANamedSubnetOfACatalogType()
        {
            var state = Plant();

            var json = Ok(state, "create-subnet", "--subnet-name", "DP_1", "--type-identifier", "System:Subnet.Profibus", "--confirm", "true");

            Assert.Equal("System:Subnet.Profibus", json.At("data.subnet.type_identifier"));
            // The name "dp_1" clashes with "DP_1", so subnet names are compared without regard to
            // case.
            Fails("TIA_SUBNET_ALREADY_EXISTS", state, "create-subnet", "--subnet-name", "dp_1", "--type-identifier", "System:Subnet.Ethernet", "--confirm", "true");
            // A device type identifier is not a subnet type, so create-subnet fails.
            Fails("TIA_CREATE_SUBNET_INVOCATION_FAILED", state, "create-subnet", "--subnet-name", "X", "--type-identifier", Cpu, "--confirm", "true");
        }

        [Fact]
        public void ConnectDeviceToSubnetConnectsTheNodeOfAMatchingInterface()
        {
            // CpuPnDp has both a PROFINET and a DP interface, so the DP interface can be chosen by
            // --interface-owner.
            var state = Plant("PLC_1=" + CpuPnDp);
            Ok(state, "create-subnet", "--subnet-name", "DP_1", "--type-identifier", "System:Subnet.Profibus", "--confirm", "true");

            var json = Ok(state, "connect-device-to-subnet", "--device-name", "PLC_1", "--interface-owner", "DP interface_1", "--subnet-name", "DP_1", "--confirm", "true");

            Assert.Equal("Profibus", json.At("data.selectedInterface.interfaceType"));
            // The DP_1 subnet now holds one node, named P1.
            Assert.Equal("P1", List(List(Ok(state, "read-hardware-config"), "data.subnets").Single(), "nodes").Single()["name"]);
            // Without --interface-owner the same Profibus subnet is refused with "cannot be
            // connected".
            Assert.Contains("cannot be connected", (string)Fails("TIA_CONNECT_DEVICE_TO_SUBNET_INVOCATION_FAILED", state, "connect-device-to-subnet", "--device-name", "PLC_1", "--subnet-name", "DP_1", "--confirm", "true").At("error.message"));
            // An unknown subnet name has its own error code.
            Fails("TIA_SUBNET_NOT_FOUND", state, "connect-device-to-subnet", "--device-name", "PLC_1", "--subnet-name", "PN_9", "--confirm", "true");
        }

        [Fact]
        public void CreateIoSystemNeedsTheControllerOnASubnet()
        {
            var state = Plant("PLC_1=" + Cpu, "IO_1=" + IoHead);
            // The controller is not yet on any subnet, so the IO system cannot be created.
            Assert.Contains("not connected to a subnet", (string)Fails("TIA_CREATE_IO_SYSTEM_INVOCATION_FAILED", state, "create-io-system", "--device-name", "PLC_1", "--io-system-name", "IO_A", "--confirm", "true").At("error.message"));
            Ok(state, "connect-device-to-subnet", "--device-name", "PLC_1", "--create-subnet-name", "PN_1", "--confirm", "true");

            Ok(state, "create-io-system", "--device-name", "PLC_1", "--io-system-name", "IO_A", "--confirm", "true");

            // The new IO system is listed under the subnet that the controller sits on.
            Assert.Equal("IO_A", List(List(Ok(state, "read-hardware-config"), "data.subnets").Single(), "io_systems").Single()["name"]);
            // A second IO system for the same controller fails.
            Fails("TIA_CREATE_IO_SYSTEM_INVOCATION_FAILED", state, "create-io-system", "--device-name", "PLC_1", "--io-system-name", "IO_B", "--confirm", "true");
            // IO_1 is an IO head, not a controller, so it has no controller interface to host a
            // system.
            Fails("TIA_IO_CONTROLLER_NOT_FOUND", state, "create-io-system", "--device-name", "IO_1", "--io-system-name", "IO_B", "--confirm", "true");
        }

        [Fact]
        public void ConnectDeviceToIoSystemAssignsAnIoDeviceOnTheSameSubnet()
        {
            // IO_2 is left off PN_1 on purpose, for the "not connected to the subnet" case below.
            var state = Plant("PLC_1=" + Cpu, "IO_1=" + IoHead, "IO_2=" + IoHead);
            Ok(state, "connect-device-to-subnet", "--device-name", "PLC_1", "--create-subnet-name", "PN_1", "--confirm", "true");
            Ok(state, "connect-device-to-subnet", "--device-name", "IO_1", "--subnet-name", "PN_1", "--confirm", "true");
            Ok(state, "create-io-system", "--device-name", "PLC_1", "--io-system-name", "IO_A", "--confirm", "true");

            var json = Ok(state, "connect-device-to-io-system", "--device-name", "IO_1", "--io-system-name", "IO_A", "--confirm", "true");

            // The IO system number is read back as the string "100".
            Assert.Equal("100", json.At("data.ioSystem.number"));
            // A second assignment of the same device is refused.
            Assert.Contains("already assigned", (string)Fails("TIA_CONNECT_DEVICE_TO_IO_SYSTEM_INVOCATION_FAILED", state, "connect-device-to-io-system", "--device-name", "IO_1", "--io-system-name", "IO_A", "--confirm", "true").At("error.message"));
            Assert.Contains("not connected to the subnet", (string)Fails("TIA_CONNECT_DEVICE_TO_IO_SYSTEM_INVOCATION_FAILED", state, "connect-device-to-io-system", "--device-name", "IO_2", "--io-system-name", "IO_A", "--confirm", "true").At("error.message"));
            // PLC_1 is the controller and offers no IO connector to join a system.
            Fails("TIA_IO_CONNECTOR_NOT_FOUND", state, "connect-device-to-io-system", "--device-name", "PLC_1", "--io-system-name", "IO_A", "--confirm", "true");
            // This case gives the IO system not-found code.
            Fails("TIA_IO_SYSTEM_NOT_FOUND", state, "connect-device-to-io-system", "--device-name", "IO_2", "--io-system-name", "IO_Z", "--confirm", "true");
        }

        [Fact]
        public void ConnectPortsLinksTwoFreePortsThatListDevicePortsShows()
        {
            var state = Plant("PLC_1=" + Cpu, "IO_1=" + IoHead);

            // The port "0" of IO_1 is the port the read-back below lists first, which the other
            // side reports as Port_1.
            Ok(state, "connect-ports", "--device-a", "PLC_1", "--port-a", "Port_2", "--device-b", "IO_1", "--port-b", "0", "--confirm", "true");

            // The ports are keyed by device name and kept in list order, so the indexes below pick
            // Port_1 and Port_2.
            var ports = List(Ok(state, "list-device-ports"), "data.devices").ToDictionary(d => (string)d["deviceName"], d => List(d, "ports"));
            // connectedPorts names only the partner port, not the partner device.
            Assert.Equal(new object[] { "Port_2" }, (object[])ports["IO_1"][0]["connectedPorts"]);
            Assert.Equal(new object[] { "Port_1" }, (object[])ports["PLC_1"][1]["connectedPorts"]);
            Assert.Empty((object[])ports["PLC_1"][0]["connectedPorts"]);
            // PLC_1's Port_1 is free but IO_1's Port_1 is already linked, so the request is
            // rejected.
            Assert.Contains("already connected", (string)Fails("TIA_CONNECT_PORTS_REJECTED", state, "connect-ports", "--device-a", "PLC_1", "--port-a", "Port_1", "--device-b", "IO_1", "--port-b", "Port_1", "--confirm", "true").At("error.message"));
            // A link between two ports of IO_1 is rejected with the same code.
            Fails("TIA_CONNECT_PORTS_REJECTED", state, "connect-ports", "--device-a", "IO_1", "--port-a", "Port_2", "--device-b", "IO_1", "--port-b", "Port_1", "--confirm", "true");
        }

        [Fact]
        public void DeleteDeviceItemRemovesAPluggedModuleOnly()
        {
            var state = Plant("PLC_1=" + Cpu);
            Ok(state, "plug-rack-module", "--target-path", "PLC_1", "--type-identifier", Di16, "--module-name", "DI_1", "--position-number", "2", "--confirm", "true");
            // Deletion without --confirm is refused before anything is removed.
            Fails("TIA_DELETE_CONFIRMATION_REQUIRED", state, "delete-device-item", "--device-item-path", "PLC_1/DI_1");

            Ok(state, "delete-device-item", "--device-item-path", "PLC_1/DI_1", "--confirm", "true");

            Fails("TIA_OBJECT_NOT_FOUND", state, "read-hardware-identifier", "--device-item-path", "PLC_1/DI_1");
            // 31 locations: the 30 seen before plus position 2, freed by the deletion.
            Assert.Equal(31, List(Ok(state, "list-plug-locations", "--target-path", "PLC_1"), "data.plugLocations").Length);
            // Built-in items such as an interface cannot be deleted; only plugged modules can.
            Fails("TIA_DELETE_DEVICE_ITEM_INVOCATION_FAILED", state, "delete-device-item", "--device-item-path", "PLC_1/PLC_1/PROFINET interface_1", "--confirm", "true");
            // A bare device path is not a device item.
            Fails("TIA_OBJECT_NOT_DEVICE_ITEM", state, "delete-device-item", "--device-item-path", "PLC_1", "--confirm", "true");
        }

        [Fact]
        public void MoveDeviceItemPlugsTheModuleIntoTheFirstFreePositionOfAFittingDevice()
        {
            var state = Plant("PLC_1=" + Cpu, "PLC_2=" + Cpu, "IO_1=" + IoHead);
            Ok(state, "plug-rack-module", "--target-path", "PLC_1", "--type-identifier", Di16, "--module-name", "DI_1", "--position-number", "5", "--confirm", "true");

            Ok(state, "move-device-item", "--source-path", "PLC_1/DI_1", "--target-path", "PLC_2", "--confirm", "true");

            // DI_1 came from position 5 but lands at position "0" of PLC_2, the first free one
            // there.
            Assert.Equal("0", Item(Ok(state, "read-hardware-config"), "PLC_2", "DI_1")["positionNumber"]);
            // Moving the module onto the IO head is refused as not fitting.
            Assert.Contains("does not fit", (string)Fails("TIA_MOVE_DEVICE_ITEM_INVOCATION_FAILED", state, "move-device-item", "--source-path", "PLC_2/DI_1", "--target-path", "IO_1", "--confirm", "true").At("error.message"));
        }

        [Fact]
        public void AssignIoAddressesPicksTheFirstFreeRangeProjectWide()
        {
            var state = Plant("PLC_1=" + Cpu, "IO_1=" + IoHead);
            Ok(state, "plug-rack-module", "--target-path", "PLC_1", "--type-identifier", Di16, "--module-name", "DI_1", "--position-number", "2", "--confirm", "true");
            Ok(state, "plug-rack-module", "--target-path", "IO_1", "--type-identifier", Di8, "--module-name", "DI_9", "--position-number", "1", "--confirm", "true");

            var json = Ok(state, "assign-io-addresses", "--device-item-path", "IO_1/DI_9", "--confirm", "true");

            var assignment = List(json, "data.assignments").Single();
            // The assignment reports numbers, not strings. The input range moves from 0 to 2, the
            // first free range in the whole project, because PLC_1's DI_1 holds the range below
            // it.
            Assert.Equal(new object[] { "Input", 0, 2 }, new[] { assignment["ioType"], assignment["previousStartAddress"], assignment["startAddress"] });
            // Start address 1 would overlap DI_1, so the call fails and the details name the
            // overlapping item.
            var overlap = Fails("TIA_IO_ADDRESS_OVERLAP", state, "assign-io-addresses", "--device-item-path", "IO_1/DI_9", "--start-address", "1", "--confirm", "true");
            Assert.Equal("PLC_1/DI_1", List(overlap, "error.details.overlaps").Single()["Path"]);
            // The failed call leaves DI_9 at address 2.
            Assert.Equal("2", List(Item(Ok(state, "read-hardware-config"), "IO_1", "DI_9"), "addresses").Single()["startAddress"]);
            // DI_9 has input addresses only, so asking for Output finds nothing.
            Fails("TIA_IO_ADDRESS_NOT_FOUND", state, "assign-io-addresses", "--device-item-path", "IO_1/DI_9", "--io-type", "Output", "--confirm", "true");
        }

        [Fact]
        public void DetectIpConflictsReportsNodesSharingAnAddress()
        {
            var state = Plant("PLC_1=" + Cpu, "IO_1=" + IoHead, "IO_2=" + IoHead);
            // Freshly added devices have distinct addresses, so the count is 0.
            Assert.Equal(0, Ok(state, "detect-ip-conflicts").At("data.conflictCount"));
            // IO_2 is given PLC_1's address to create one conflict.
            Ok(state, "configure-network-device", "--device-name", "IO_2", "--ip-address", "192.168.0.1", "--confirm", "true");

            var json = Ok(state, "detect-ip-conflicts");

            var conflict = List(json, "data.conflicts").Single();
            Assert.Equal("192.168.0.1", conflict["address"]);
            // Conflicting nodes are named by device/DeviceItems/item/interface paths, with PLC_1
            // first.
            Assert.Equal(new object[] { "PLC_1/DeviceItems/PLC_1/PROFINET interface_1", "IO_2/DeviceItems/IO_2/PROFINET interface_1" }, (object[])conflict["devices"]);
        }

        [Fact]
        public void GsdPrmDataReadsAndWritesTheParameterRecords()
        {
            var state = Plant("Block_1=" + GsdBlock, "PLC_1=" + Cpu);

            // Writes the two bytes AB CD at offsets 2 and 3 of record 1.
            Ok(state, "gsd-prm-data", "--operation", "write", "--device-name", "Block_1", "--ds-number", "1", "--byte-offset", "2", "--data-hex", "AB CD", "--confirm", "true");

            var json = Ok(state, "gsd-prm-data", "--device-name", "Block_1", "--ds-number", "1");
            // Bytes 00 01 before the write survive, so record 1 holds four bytes.
            Assert.Equal("0001ABCD", json.At("data.dataHex"));
            Assert.Equal("DAP", json.At("data.gsdType"));
            // Reads one byte at offset 1 of record 2.
            Assert.Equal("0B", Ok(state, "gsd-prm-data", "--device-name", "Block_1", "--ds-number", "2", "--byte-offset", "1", "--length", "1").At("data.dataHex"));
            // Offset 3 plus two bytes reaches offset 5, past the four bytes of record 1.
            Assert.Contains("outside data record 1", (string)Fails("TIA_GSD_PRM_FAILED", state, "gsd-prm-data", "--operation", "write", "--device-name", "Block_1", "--ds-number", "1", "--byte-offset", "3", "--data-hex", "0102", "--confirm", "true").At("error.message"));
            // Record 9 does not exist on the block.
            Fails("TIA_GSD_PRM_FAILED", state, "gsd-prm-data", "--device-name", "Block_1", "--ds-number", "9");
            // PLC_1 is not a GSD device, so it exposes no parameter records.
            Fails("TIA_GSD_ITEM_NOT_EXPOSED", state, "gsd-prm-data", "--device-name", "PLC_1", "--ds-number", "1");
        }
    }
}
