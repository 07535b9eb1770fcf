// Stand-in for the engineering host's network model: network interfaces with their nodes, IO controllers,
// IO connectors and ports, the project's subnets and IO systems, and the GSD data of GSD-described items.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;

namespace Siemens.Engineering
{
    public sealed partial class Project
    {
        internal List<Subnet> subnets = new List<Subnet>();

        public SubnetComposition Subnets => new SubnetComposition(this, subnets);

        /// <summary>Every node of the project's devices, and of `building` (a device not added yet).</summary>
        internal IEnumerable<Node> Nodes(Device building) => devices.Concat(new[] { building }).Where(device => device != null).Distinct().SelectMany(device => device.AllItems).SelectMany(item => item.NetworkInterfaces).SelectMany(face => face.nodes);
    }
}

namespace Siemens.Engineering.HW
{
    public enum NetType
    {
        Ethernet,
        Profibus,
    }

    public sealed partial class SubnetComposition : Composition<Subnet>
    {
        internal SubnetComposition(EngineeringObject owner, List<Subnet> items) : base(owner, items)
        {
        }

        public Subnet Create(string typeIdentifier, string name)
        {
            var entry = HardwareCatalog.Entry(typeIdentifier);
            if (entry.Kind != "Subnet") throw new ArgumentException("'" + typeIdentifier + "' is not a subnet type.");
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A subnet needs a name.");
            if (Find(name) != null) throw new InvalidOperationException("A subnet named '" + name + "' already exists.");
            return Add(new Subnet { Name = name, TypeIdentifier = entry.TypeIdentifier, NetType = (NetType)Enum.Parse(typeof(NetType), entry.Field("net")) });
        }

        public Subnet Find(string name) => Items.FirstOrDefault(subnet => string.Equals(subnet.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    [Serializable]
    public sealed partial class Subnet : EngineeringObject
    {
        internal List<IoSystem> ioSystems = new List<IoSystem>();

        private string name;

        // Writable as on the host; a rename is kept with the project.
        public string Name { get => name; set { name = value; Changed(); } }

        public string TypeIdentifier { get; internal set; }

        public NetType NetType { get; internal set; }

        /// <summary>The nodes connected to this subnet.</summary>
        public NodeComposition Nodes => new NodeComposition(this, OwningProject.Nodes(null).Where(node => node.ConnectedSubnet == this).ToList());

        public IoSystemComposition IoSystems => new IoSystemComposition(this, ioSystems);
    }

    [Serializable]
    public sealed partial class Node : EngineeringObject
    {
        private NetType netType;
        private string address;
        private string subnetMask;
        private string pnDeviceName;

        internal Node(NetworkInterface owner, NetType type)
        {
            Owner = owner;
            netType = type;
            var device = ((DeviceItem)owner.Owner).Device;
            var taken = new HashSet<string>(device.OwningProject.Nodes(device).Where(node => node.netType == type).Select(node => node.address));
            var free = type == NetType.Ethernet ? Enumerable.Range(1, 254).Select(n => "192.168.0." + n) : Enumerable.Range(2, 125).Select(n => n.ToString());
            address = free.First(candidate => !taken.Contains(candidate));
            Name = (type == NetType.Ethernet ? "E" : "P") + 1;
            if (type != NetType.Ethernet) return;
            subnetMask = "255.255.255.0";
            pnDeviceName = Regex.Replace(device.Name.ToLowerInvariant(), "[^a-z0-9.]+", "-").Trim('-', '.');
        }

        public string Name { get; private set; }

        public string Address => address;

        public string SubnetMask => subnetMask;

        public string PnDeviceName => pnDeviceName;

        public Subnet ConnectedSubnet { get; private set; }

        /// <summary>
        /// Only Address, SubnetMask and PnDeviceName can be set here. Every other name, including
        /// attributes that the host's node does have (such as RouterUsed), throws
        /// NotSupportedException, where the host throws EngineeringNotSupportedException for an
        /// attribute it does not support.
        /// </summary>
        public override void SetAttribute(string name, object value)
        {
            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            switch (name)
            {
                case "Address":
                    var valid = netType == NetType.Ethernet ? Octets(text) != null : int.TryParse(text, out var station) && station >= 1 && station <= 126;
                    if (!valid) throw new ArgumentException("'" + text + "' is not a valid " + (netType == NetType.Ethernet ? "IP address." : "PROFIBUS address (1-126)."));
                    address = text;
                    break;
                case "SubnetMask":
                    EthernetOnly(name);
                    var mask = Octets(text);
                    var bits = mask == null ? 0u : mask.Aggregate(0u, (sum, octet) => sum << 8 | octet);
                    if (bits == 0 || (~bits & (~bits + 1)) != 0) throw new ArgumentException("'" + text + "' is not a valid subnet mask.");
                    subnetMask = text;
                    break;
                case "PnDeviceName":
                    EthernetOnly(name);
                    if (!Regex.IsMatch(text, "^[a-z0-9]([a-z0-9.-]{0,238}[a-z0-9])?$")) throw new ArgumentException("'" + text + "' is not a valid PROFINET device name (lower-case letters, digits, '-' and '.').");
                    pnDeviceName = text;
                    break;
                default:
                    throw new NotSupportedException("The attribute '" + name + "' is not supported by a network node.");
            }
            Changed();
        }

        public void ConnectToSubnet(Subnet subnet)
        {
            if (subnet.NetType != netType) throw new InvalidOperationException("The " + netType + " node cannot be connected to the " + subnet.NetType + " subnet '" + subnet.Name + "'.");
            if (ConnectedSubnet != null && ConnectedSubnet != subnet) throw new InvalidOperationException("The node is already connected to the subnet '" + ConnectedSubnet.Name + "'.");
            ConnectedSubnet = subnet;
            Changed();
        }

        public Subnet CreateAndConnectToSubnet(string name)
        {
            var subnet = OwningProject.Subnets.Create("System:Subnet." + netType, name);
            ConnectToSubnet(subnet);
            return subnet;
        }

        private void EthernetOnly(string name)
        {
            if (netType != NetType.Ethernet) throw new NotSupportedException("The attribute '" + name + "' is not supported by a " + netType + " node.");
        }

        private static byte[] Octets(string text)
        {
            var parts = (text ?? string.Empty).Split('.');
            return parts.Length == 4 && parts.All(part => byte.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out _)) ? parts.Select(byte.Parse).ToArray() : null;
        }
    }

    public sealed class NodeComposition : Composition<Node>
    {
        internal NodeComposition(EngineeringObject owner, List<Node> items) : base(owner, items)
        {
        }
    }

    [Serializable]
    public sealed partial class IoSystem : EngineeringObject
    {
        private string name;

        // Writable as on the host; a rename is kept with the project.
        public string Name { get => name; set { name = value; Changed(); } }

        public int Number { get; internal set; }
    }

    public sealed class IoSystemComposition : Composition<IoSystem>
    {
        internal IoSystemComposition(EngineeringObject owner, List<IoSystem> items) : base(owner, items)
        {
        }
    }

    [Serializable]
    public sealed partial class IoController : EngineeringObject
    {
        public IoSystem IoSystem { get; private set; }

        /// <summary>Creates the controller's IO system on the subnet its interface is connected to.</summary>
        public IoSystem CreateIoSystem(string name)
        {
            var subnet = ((NetworkInterface)Owner).nodes[0].ConnectedSubnet;
            if (subnet == null) throw new InvalidOperationException("The interface of the IO controller is not connected to a subnet.");
            if (IoSystem != null) throw new InvalidOperationException("The IO controller already has the IO system '" + IoSystem.Name + "'.");
            var systems = OwningProject.subnets.SelectMany(other => other.ioSystems).ToList();
            if (systems.Any(system => string.Equals(system.Name, name, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("An IO system named '" + name + "' already exists.");
            // Every IO system gets a number from 100 up here, counted over all subnets and
            // PROFIBUS ones included, while the host numbers DP master systems from 1 and only
            // PROFINET IO systems from 100.
            IoSystem = new IoSystem { Name = name, Number = 100 + systems.Count };
            return subnet.IoSystems.Add(IoSystem);
        }
    }

    public sealed class IoControllerComposition : Composition<IoController>
    {
        internal IoControllerComposition(EngineeringObject owner, List<IoController> items) : base(owner, items)
        {
        }
    }

    [Serializable]
    public sealed partial class IoConnector : EngineeringObject
    {
        public IoSystem ConnectedToIoSystem { get; private set; }

        public void ConnectToIoSystem(IoSystem ioSystem)
        {
            var subnet = (Subnet)ioSystem.Owner;
            if (((NetworkInterface)Owner).nodes[0].ConnectedSubnet != subnet) throw new InvalidOperationException("The interface is not connected to the subnet '" + subnet.Name + "' of the IO system '" + ioSystem.Name + "'.");
            if (ConnectedToIoSystem != null) throw new InvalidOperationException("The IO device is already assigned to the IO system '" + ConnectedToIoSystem.Name + "'.");
            ConnectedToIoSystem = ioSystem;
            Changed();
        }
    }

    public sealed class IoConnectorComposition : Composition<IoConnector>
    {
        internal IoConnectorComposition(EngineeringObject owner, List<IoConnector> items) : base(owner, items)
        {
        }
    }
}

namespace Siemens.Engineering.HW.Features
{
    /// <summary>The network interface service of an interface device item.</summary>
    [Serializable]
    public sealed partial class NetworkInterface : EngineeringObject
    {
        internal List<Node> nodes = new List<Node>();
        private List<IoController> ioControllers = new List<IoController>();
        private List<IoConnector> ioConnectors = new List<IoConnector>();

        internal NetworkInterface(DeviceItem owner, NetType type, string ioRole)
        {
            Owner = owner;
            InterfaceType = type;
            nodes.Add(new Node(this, type));
            if (ioRole == "controller") ioControllers.Add(new IoController { Owner = this });
            if (ioRole == "device") ioConnectors.Add(new IoConnector { Owner = this });
        }

        public NetType InterfaceType { get; private set; }

        public NodeComposition Nodes => new NodeComposition(this, nodes);

        public IoControllerComposition IoControllers => new IoControllerComposition(this, ioControllers);

        public IoConnectorComposition IoConnectors => new IoConnectorComposition(this, ioConnectors);

        /// <summary>The ports of the interface: the port services of its device item's children.</summary>
        public NetworkPortComposition Ports => new NetworkPortComposition(this, ((DeviceItem)Owner).items.SelectMany(item => item.Services.OfType<NetworkPort>()).ToList());
    }

    [Serializable]
    public sealed partial class NetworkPort : EngineeringObject
    {
        private List<NetworkPort> partners = new List<NetworkPort>();

        public string Name => ((DeviceItem)Owner).Name;

        public NetworkPortComposition ConnectedPorts => new NetworkPortComposition(this, partners.ToList());

        /// <summary>Connects the two ports (a port has at most one partner, on another interface).</summary>
        public void ConnectToPort(NetworkPort port)
        {
            if (port.Owner.Owner == Owner.Owner) throw new InvalidOperationException("A port cannot be connected to a port of its own interface.");
            var busy = new[] { this, port }.FirstOrDefault(end => end.partners.Count > 0);
            if (busy != null) throw new InvalidOperationException("The port '" + busy.Path + "' is already connected to '" + busy.partners[0].Path + "'.");
            partners.Add(port);
            port.partners.Add(this);
            Changed();
        }

        private string Path => ((DeviceItem)Owner).Device.Name + "/" + ((DeviceItem)Owner.Owner).Name + "/" + Name;

        internal void Disconnect()
        {
            foreach (var partner in partners) partner.partners.Remove(this);
            partners.Clear();
        }
    }

    public sealed class NetworkPortComposition : Composition<NetworkPort>
    {
        internal NetworkPortComposition(EngineeringObject owner, List<NetworkPort> items) : base(owner, items)
        {
        }
    }

    /// <summary>The GSD data of a device item described by a GSD file: its parameter data records.</summary>
    [Serializable]
    public sealed partial class GsdDeviceItem : EngineeringObject
    {
        private Dictionary<int, byte[]> records = new Dictionary<int, byte[]>();

        internal GsdDeviceItem(DeviceItem owner, string gsdName, string gsdType, IEnumerable<string> records)
        {
            Owner = owner;
            GsdName = gsdName;
            GsdType = gsdType;
            foreach (var record in records.Select(text => text.Split(':')))
            {
                this.records[int.Parse(record[0])] = Enumerable.Range(0, record[1].Length / 2).Select(i => Convert.ToByte(record[1].Substring(i * 2, 2), 16)).ToArray();
            }
        }

        public string GsdName { get; private set; }

        public string GsdType { get; private set; }

        /// <summary>Bytes of data record `dsNumber` from `byteOffset`; a negative length reads to the record's end.</summary>
        public byte[] GetPrmData(int dsNumber, int byteOffset, int length)
        {
            var record = Record(dsNumber, byteOffset, length < 0 ? 0 : length);
            return record.Skip(byteOffset).Take(length < 0 ? record.Length : length).ToArray();
        }

        public void SetPrmData(int dsNumber, int byteOffset, byte[] data)
        {
            Array.Copy(data, 0, Record(dsNumber, byteOffset, data.Length), byteOffset, data.Length);
            Changed();
        }

        private byte[] Record(int dsNumber, int byteOffset, int length)
        {
            if (!records.TryGetValue(dsNumber, out var record)) throw new ArgumentException("The GSD item '" + ((DeviceItem)Owner).Name + "' has no parameter data record " + dsNumber + " (records: " + string.Join(", ", records.Keys) + ").");
            if (byteOffset < 0 || byteOffset + length > record.Length) throw new ArgumentException("Bytes " + byteOffset + " to " + (byteOffset + length - 1) + " lie outside data record " + dsNumber + " (" + record.Length + " bytes).");
            return record;
        }
    }
}
