// Stand-in for the engineering host's hardware model: the project's devices and their device items.
using System;
using System.Collections.Generic;
using System.Linq;
using Siemens.Engineering.HW;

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

        /// <summary>Creates a device holding one device item of the given type.</summary>
        public Device CreateWithItem(string typeIdentifier, string name, string deviceItemName)
        {
            if (Items.Any(device => string.Equals(device.Name, name, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("A device named '" + name + "' already exists.");
            var device = new Device { Name = name, TypeIdentifier = typeIdentifier };
            var item = new DeviceItem { Owner = device, Name = deviceItemName, TypeIdentifier = typeIdentifier };
            device.items.Add(item);
            item.EquipSoftware();
            return Add(device);
        }
    }

    [Serializable]
    public sealed partial class Device : EngineeringObject
    {
        internal List<DeviceItem> items = new List<DeviceItem>();

        public string Name { get; internal set; }

        public string TypeIdentifier { get; internal set; }

        public DeviceItemComposition DeviceItems => new DeviceItemComposition(this, items);
    }

    [Serializable]
    public sealed partial class DeviceItem : EngineeringObject
    {
        internal List<DeviceItem> items = new List<DeviceItem>();

        public string Name { get; internal set; }

        public string TypeIdentifier { get; internal set; }

        public DeviceItemComposition DeviceItems => new DeviceItemComposition(this, items);
    }

    public sealed partial class DeviceItemComposition : Composition<DeviceItem>
    {
        internal DeviceItemComposition(EngineeringObject owner, List<DeviceItem> items) : base(owner, items)
        {
        }
    }
}
