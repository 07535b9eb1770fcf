// Stand-in for the engineering host's hardware model: the project's devices, their device items (built from
// the stand-in's hardware catalog, HardwareCatalog.txt), plug locations, I/O addresses and hardware identifiers.
using System;
using System.Collections.Generic;
using System.Linq;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Extensions;
using Siemens.Engineering.HW.Features;

namespace Siemens.Engineering
{
    public sealed partial class Project
    {
        internal List<Device> devices = new List<Device>();

        public DeviceComposition Devices => new DeviceComposition(this, devices);
    }
}

namespace Siemens.Engineering.HW
{
    public sealed partial class DeviceComposition : Composition<Device>
    {
        internal DeviceComposition(EngineeringObject owner, List<Device> items) : base(owner, items)
        {
        }

        /// <summary>Creates a device from a catalog entry of a station (CPU, HMI, IO device head) holding its item.</summary>
        public Device CreateWithItem(string typeIdentifier, string name, string deviceItemName)
        {
            if (Items.Any(device => string.Equals(device.Name, name, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("A device named '" + name + "' already exists.");
            var entry = HardwareCatalog.Entry(typeIdentifier);
            if (entry.Kind == "Module" || entry.Kind == "Subnet") throw new InvalidOperationException("'" + typeIdentifier + "' is not a device: a module is plugged into a device with PlugNew.");
            var created = new Device { Owner = Owner, Name = name, TypeIdentifier = typeIdentifier };
            created.Build(created, entry, deviceItemName, entry.Number("at"), true);
            return Add(created);
        }
    }

    [Serializable]
    public sealed partial class Device : EngineeringObject
    {
        internal List<DeviceItem> items = new List<DeviceItem>();
        private int lastHardwareIdentifier = 256;

        private string name;

        // Writable as on the host; a rename is kept with the project.
        public string Name { get => name; set { name = value; Changed(); } }

        public string TypeIdentifier { get; internal set; }

        public DeviceItemComposition DeviceItems => new DeviceItemComposition(this, items);

        /// <summary>Every device item of the device, parents before their children.</summary>
        internal IEnumerable<DeviceItem> AllItems => DeviceItem.Walk(items);

        private IEnumerable<int> Slots
        {
            get
            {
                var slots = HardwareCatalog.Entry(TypeIdentifier).Field("slots");
                if (slots == null) return new int[0];
                var bounds = slots.Split('-').Select(int.Parse).ToArray();
                return Enumerable.Range(bounds[0], bounds[1] - bounds[0] + 1);
            }
        }

        /// <summary>The free plug locations of the device's rack.</summary>
        public IList<PlugLocation> GetPlugLocations()
        {
            return Slots.Where(slot => items.All(item => item.PositionNumber != slot)).Select(slot => new PlugLocation(slot)).ToList();
        }

        /// <summary>
        /// Modules are plugged into the device itself in this stub, which has no rack device item,
        /// unlike the host, where CanPlugNew, PlugNew and GetPlugLocations are also offered by
        /// device items such as the rack, and modules are plugged into that rack item.
        /// </summary>
        public bool CanPlugNew(string typeIdentifier, string name, int positionNumber) => PlugRefusal(typeIdentifier, name, positionNumber, null) == null;

        public DeviceItem PlugNew(string typeIdentifier, string name, int positionNumber)
        {
            var refusal = PlugRefusal(typeIdentifier, name, positionNumber, null);
            if (refusal != null) throw new InvalidOperationException(refusal);
            var item = Build(this, HardwareCatalog.Entry(typeIdentifier), name, positionNumber, false);
            Changed();
            return item;
        }

        /// <summary>Why a module cannot go to this position (null when it can); `moving` is an item plugged elsewhere.</summary>
        internal string PlugRefusal(string typeIdentifier, string name, int positionNumber, DeviceItem moving)
        {
            var entry = HardwareCatalog.Lookup(typeIdentifier);
            if (entry == null) return "The type identifier '" + typeIdentifier + "' is not in the hardware catalog.";
            if (entry.Kind != "Module") return "'" + entry.TypeName + "' is not a module that can be plugged.";
            var family = HardwareCatalog.Entry(TypeIdentifier).Field("family");
            if (entry.Field("family") != family) return "'" + entry.TypeName + "' (" + entry.Field("family") + ") does not fit the rack of '" + Name + "' (" + family + ").";
            if (!Slots.Contains(positionNumber)) return "The device '" + Name + "' has no plug location " + positionNumber + ".";
            var occupant = items.FirstOrDefault(item => item.PositionNumber == positionNumber);
            if (occupant != null) return "Plug location " + positionNumber + " of '" + Name + "' is occupied by '" + occupant.Name + "'.";
            if (string.IsNullOrWhiteSpace(name)) return "A module needs a name.";
            if (AllItems.Any(item => item != moving && string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase))) return "The device '" + Name + "' already holds an item named '" + name + "'.";
            return null;
        }

        internal int NextHardwareIdentifier() => ++lastHardwareIdentifier;

        public void ShowInEditor() => Editors.Show(this);

        /// <summary>Makes a device item of the entry under `parent` (this device or one of its items): its network
        /// interfaces with their ports, its I/O addresses (first free per I/O type in the device) and its GSD data.</summary>
        internal DeviceItem Build(EngineeringObject parent, CatalogEntry entry, string name, int positionNumber, bool builtIn)
        {
            var item = new DeviceItem { Owner = parent, Name = name, TypeIdentifier = entry.TypeIdentifier, PositionNumber = positionNumber, Kind = entry.Kind, BuiltIn = builtIn, HardwareIdentifier = NextHardwareIdentifier() };
            var siblings = parent is Device device ? device.items : ((DeviceItem)parent).items;
            siblings.Insert(siblings.Count(sibling => sibling.PositionNumber <= positionNumber), item);
            foreach (var area in entry.List("io"))
            {
                var ioType = area[0] == 'I' ? AddressIoType.Input : AddressIoType.Output;
                var length = int.Parse(area.Substring(1));
                item.addresses.Add(new Address { Owner = item, IoType = ioType, Length = length, startAddress = FirstFreeAddress(ioType, length) });
            }
            var gsd = entry.Field("gsd");
            if (gsd != null) item.Services.Add(new GsdDeviceItem(item, entry.Field("family"), gsd, entry.List("prm")));
            var interfaces = entry.List("net").Select(text => text.Split('/')).ToList();
            foreach (var spec in interfaces)
            {
                var type = (NetType)Enum.Parse(typeof(NetType), spec[0]);
                var label = (type == NetType.Ethernet ? "PROFINET interface_" : "DP interface_") + (interfaces.TakeWhile(other => other != spec).Count(other => other[0] == spec[0]) + 1);
                var owner = new DeviceItem { Owner = item, Name = label, TypeIdentifier = entry.TypeIdentifier, PositionNumber = item.items.Count + 1, Kind = "Interface", BuiltIn = true, HardwareIdentifier = NextHardwareIdentifier() };
                item.items.Add(owner);
                owner.Services.Add(new NetworkInterface(owner, type, spec[2]));
                for (var port = 1; port <= int.Parse(spec[1]); port++)
                {
                    var portItem = new DeviceItem { Owner = owner, Name = "Port_" + port, TypeIdentifier = entry.TypeIdentifier, PositionNumber = port, Kind = "Port", BuiltIn = true, HardwareIdentifier = NextHardwareIdentifier() };
                    portItem.Services.Add(new NetworkPort { Owner = portItem });
                    owner.items.Add(portItem);
                }
            }
            foreach (var created in DeviceItem.Walk(new List<DeviceItem> { item }))
            {
                created.EquipSoftware();
                created.EquipOnline();
                created.EquipFeatures();
                created.EquipHmi();
            }
            return item;
        }

        private int FirstFreeAddress(AddressIoType ioType, int length)
        {
            var start = 0;
            foreach (var used in AllItems.SelectMany(item => item.addresses).Where(address => address.IoType == ioType).OrderBy(address => address.StartAddress))
            {
                if (start + length <= used.StartAddress) break;
                start = Math.Max(start, used.StartAddress + used.Length);
            }
            return start;
        }
    }

    [Serializable]
    public sealed partial class DeviceItem : EngineeringObject
    {
        internal List<DeviceItem> items = new List<DeviceItem>();
        internal List<Address> addresses = new List<Address>();

        /// <summary>The catalog kind: CPU, HMI, Head, Module, Interface or Port.</summary>
        internal string Kind;

        /// <summary>Built with its device or module (a CPU, an interface, a port); only plugged modules can be deleted or moved.</summary>
        internal bool BuiltIn;

        private string name;

        // Writable as on the host; a rename is kept with the project.
        public string Name { get => name; set { name = value; Changed(); } }

        public string TypeIdentifier { get; internal set; }

        public int PositionNumber { get; internal set; }

        public int HardwareIdentifier { get; internal set; }

        public DeviceItemComposition DeviceItems => new DeviceItemComposition(this, items);

        public AddressComposition Addresses => new AddressComposition(this, addresses);

        public IList<NetworkInterface> NetworkInterfaces => Services.OfType<NetworkInterface>().ToList();

        internal Device Device => Owner as Device ?? ((DeviceItem)Owner).Device;

        internal static IEnumerable<DeviceItem> Walk(IEnumerable<DeviceItem> items) => items.SelectMany(item => new[] { item }.Concat(Walk(item.items)));

        public void Delete()
        {
            if (BuiltIn) throw new InvalidOperationException("The device item '" + Name + "' is part of its device and cannot be deleted.");
            foreach (var port in Walk(new[] { this }).SelectMany(item => item.Services.OfType<NetworkPort>()).ToList()) port.Disconnect();
            var device = Device;
            device.items.Remove(this);
            device.Changed();
        }

        /// <summary>Moves a plugged module to the first free plug location of another device that takes it.</summary>
        public void Move(EngineeringObject target)
        {
            if (BuiltIn) throw new InvalidOperationException("The device item '" + Name + "' is part of its device and cannot be moved.");
            var device = target as Device ?? throw new InvalidOperationException("A device item is moved into a device; the target has no plug locations.");
            if (device == Device) throw new InvalidOperationException("'" + Name + "' is already plugged in '" + device.Name + "'.");
            var free = device.GetPlugLocations().Select(location => location.PositionNumber).ToList();
            if (free.Count == 0) throw new InvalidOperationException("The device '" + device.Name + "' has no free plug location.");
            var refusal = device.PlugRefusal(TypeIdentifier, Name, free[0], this);
            if (refusal != null) throw new InvalidOperationException(refusal);
            var source = Device;
            source.items.Remove(this);
            Owner = device;
            PositionNumber = free[0];
            device.items.Insert(device.items.Count(item => item.PositionNumber <= PositionNumber), this);
            foreach (var item in Walk(new[] { this })) item.HardwareIdentifier = device.NextHardwareIdentifier();
            device.Changed();
        }
    }

    public sealed partial class DeviceItemComposition : Composition<DeviceItem>
    {
        internal DeviceItemComposition(EngineeringObject owner, List<DeviceItem> items) : base(owner, items)
        {
        }
    }

    public enum AddressIoType
    {
        Input,
        Output,
    }

    /// <summary>An I/O address area of a device item; Length is in bytes.</summary>
    [Serializable]
    public sealed partial class Address : EngineeringObject
    {
        internal int startAddress;

        public AddressIoType IoType { get; internal set; }

        public int Length { get; internal set; }

        public int StartAddress
        {
            get => startAddress;
            set
            {
                if (value < 0) throw new ArgumentException("A start address cannot be negative.");
                startAddress = value;
                Changed();
            }
        }
    }

    public sealed class AddressComposition : Composition<Address>
    {
        internal AddressComposition(EngineeringObject owner, List<Address> items) : base(owner, items)
        {
        }
    }
}

namespace Siemens.Engineering.HW.Extensions
{
    public sealed class PlugLocation
    {
        internal PlugLocation(int positionNumber)
        {
            PositionNumber = positionNumber;
        }

        public int PositionNumber { get; }

        public string Label => PositionNumber.ToString();
    }
}
