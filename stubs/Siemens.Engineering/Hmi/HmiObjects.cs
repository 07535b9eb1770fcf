// Stand-in for the engineering host's HMI objects: the unified HmiSoftware, screens and their screen items
// (text, button, I/O field, with events), tag tables and tags, connections to PLCs of the project, alarm
// classes, discrete and analog alarms, and data logs. Setters check what they are given against the HMI's
// own objects and the project's network (a tag's connection, an alarm's trigger tag, a connection's partner).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.HmiUnified.UI.Base;
using Siemens.Engineering.HW;

namespace Siemens.Engineering.HmiUnified
{
    [Serializable]
    public sealed partial class HmiSoftware : HmiRuntime
    {
        internal List<HmiDiscreteAlarm> discreteAlarms = new List<HmiDiscreteAlarm>();
        internal List<HmiAnalogAlarm> analogAlarms = new List<HmiAnalogAlarm>();
        internal List<HmiAlarmClass> alarmClasses = new List<HmiAlarmClass>();
        internal List<HmiDataLog> dataLogs = new List<HmiDataLog>();

        /// <summary>New software holds the default tag table and the alarm classes "Alarm" and "Warning".</summary>
        internal HmiSoftware(string name) : base(name)
        {
            foreach (var className in new[] { "Alarm", "Warning" }) alarmClasses.Add(new HmiAlarmClass { Owner = this, Name = className });
        }

        public HmiComposition<HmiScreen> Screens => new HmiComposition<HmiScreen>(this, screens);

        public HmiComposition<HmiTagTable> TagTables => new HmiComposition<HmiTagTable>(this, tagTables);

        public HmiComposition<HmiDiscreteAlarm> DiscreteAlarms => new HmiComposition<HmiDiscreteAlarm>(this, discreteAlarms);

        public HmiComposition<HmiAnalogAlarm> AnalogAlarms => new HmiComposition<HmiAnalogAlarm>(this, analogAlarms);

        public HmiComposition<HmiAlarmClass> AlarmClasses => new HmiComposition<HmiAlarmClass>(this, alarmClasses);

        public HmiComposition<HmiDataLog> DataLogs => new HmiComposition<HmiDataLog>(this, dataLogs);
    }

    [Serializable]
    public sealed partial class HmiScreen : HmiObject
    {
        internal List<HmiScreenItemBase> items = new List<HmiScreenItemBase>();

        public uint Width { get => Get<uint>(); set => Set(value); }

        public uint Height { get => Get<uint>(); set => Set(value); }

        public string Title { get => Get<string>(); set => Set(value); }

        public HmiScreenItemComposition ScreenItems => new HmiScreenItemComposition(this, items);

        internal override IList Children => items;
    }

    public sealed class HmiScreenItemComposition : Composition<HmiScreenItemBase>
    {
        internal HmiScreenItemComposition(EngineeringObject owner, List<HmiScreenItemBase> items) : base(owner, items)
        {
        }

        public T Create<T>(string name) where T : HmiScreenItemBase
        {
            return (T)new HmiComposition<HmiScreenItemBase>(Owner, Items).CreateOf(typeof(T), name);
        }
    }

    [Serializable]
    public sealed partial class HmiTagTable : HmiObject
    {
        internal List<HmiTag> tags = new List<HmiTag>();

        public bool IsDefault => Get<bool>();

        public HmiTagComposition Tags => new HmiTagComposition(this, tags);

        internal override IList Children => tags;
    }

    /// <summary>Tag names are unique in the whole HMI, over all its tag tables.</summary>
    public sealed class HmiTagComposition : HmiComposition<HmiTag>
    {
        internal HmiTagComposition(HmiTagTable owner, List<HmiTag> items) : base(owner, items)
        {
        }

        internal override IEnumerable<HmiObject> NameScope => ((HmiTagTable)Owner).Runtime.AllTags;
    }

    [Serializable]
    public sealed partial class HmiTag : HmiObject
    {
        /// <summary>
        /// Only these twelve names are accepted in this stub; the host's unified HMI also offers
        /// further data types, such as SInt, USInt and LInt, which are rejected here.
        /// </summary>
        private static readonly string[] DataTypes = { "Bool", "Byte", "Word", "Int", "UInt", "DWord", "DInt", "UDInt", "Real", "LReal", "String", "DateTime" };

        internal HmiTag() => values["DataType"] = "Int";

        public string DataType
        {
            get => Get<string>();
            set => Set(DataTypes.FirstOrDefault(type => Same(type, value)) ?? throw new ArgumentException("'" + value + "' is not an HMI data type (" + string.Join(", ", DataTypes) + ")."));
        }

        /// <summary>The connection the tag's value comes through; empty for an internal tag.</summary>
        public string Connection
        {
            get => Get<string>();
            set => Set(string.IsNullOrEmpty(value) || Runtime.connections.Any(connection => Same(connection.Name, value)) ? value : throw new ArgumentException("The HMI '" + Runtime.Name + "' has no connection '" + value + "'."));
        }

        public string PlcTag
        {
            get => Get<string>();
            set => Set(string.IsNullOrEmpty(Connection) ? throw new InvalidOperationException("The HMI tag '" + Name + "' has no connection; a PLC tag is reached through one.") : value);
        }

        public string Comment { get => Get<string>(); set => Set(value); }

        public bool Persistent { get => Get<bool>(); set => Set(value); }

        /// <summary>Bits of an integer data type (0 for the others).</summary>
        internal int Bits => Array.IndexOf(DataTypes, DataType) is int index && index >= 1 && index <= 7 ? (index == 1 ? 8 : index <= 4 ? 16 : 32) : 0;

        internal bool Numeric => Bits > 0 || DataType == "Real" || DataType == "LReal";
    }

    /// <summary>A connection to a device of the project, found by its network address (InitialAddress).</summary>
    [Serializable]
    public sealed partial class HmiConnection : HmiObject
    {
        /// <summary>
        /// Only these three S7 driver names pass in this stub; the host's unified HMI also has
        /// communication drivers for partners other than S7 PLCs.
        /// </summary>
        private static readonly string[] Drivers = { "S7-1500", "S7-1200", "S7-300/400" };

        public string CommunicationDriver
        {
            get => Get<string>();
            set => Set(Drivers.FirstOrDefault(driver => Same(driver, value)) ?? throw new ArgumentException("'" + value + "' is not a communication driver (" + string.Join(", ", Drivers) + ")."));
        }

        public string InitialAddress
        {
            get => Get<string>();
            set => Set(Node(value) != null ? value : throw new ArgumentException("No device of the project has the address '" + value + "'."));
        }

        /// <summary>The device at InitialAddress.</summary>
        public string Partner => Node(InitialAddress) == null ? null : ((DeviceItem)Node(InitialAddress).Owner.Owner).Device.Name;

        public bool DisabledAtStartup { get => Get<bool>(); set => Set(value); }

        /// <summary>The driver's parameters (rack and slot of the partner), once a driver is chosen.</summary>
        public IList<HmiConnectionDriverProperty> DriverProperties => CommunicationDriver == null ? new List<HmiConnectionDriverProperty>() : new[] { "Rack", "Slot" }.Select(name => new HmiConnectionDriverProperty(this, name)).ToList();

        private Node Node(string address) => address == null ? null : OwningProject.Nodes(null).FirstOrDefault(node => node.Address == address);
    }

    public sealed class HmiConnectionDriverProperty
    {
        private readonly HmiConnection connection;

        internal HmiConnectionDriverProperty(HmiConnection connection, string name)
        {
            this.connection = connection;
            Name = name;
        }

        public string Name { get; }

        public string Value
        {
            get => connection.Get<string>("DriverProperties." + Name);
            set => connection.Set(int.TryParse(value, out var number) && number >= 0 && number <= 31 ? value : throw new ArgumentException(Name + " must be a number from 0 to 31."), "DriverProperties." + Name);
        }
    }

    [Serializable]
    public sealed partial class HmiAlarmClass : HmiObject
    {
        public string DisplayName { get => Get<string>(); set => Set(value); }

        public int Priority { get => Get<int>(); set => Set(value >= 0 && value <= 16 ? value : throw new ArgumentException("The priority lies from 0 to 16.")); }

        public bool AcknowledgementMandatory { get => Get<bool>(); set => Set(value); }
    }

    /// <summary>An alarm: its class and trigger tag must exist in the same HMI.</summary>
    [Serializable]
    public abstract partial class HmiAlarmBase : HmiObject
    {
        public string AlarmClassName
        {
            get => Get<string>();
            set => Set(((HmiSoftware)Runtime).alarmClasses.Any(alarmClass => Same(alarmClass.Name, value)) ? value : throw new ArgumentException("The HMI '" + Runtime.Name + "' has no alarm class '" + value + "'."));
        }

        public string TriggerTagName
        {
            get => Get<string>();
            set => Set(Accepts(Runtime.Tag(value)) ? value : throw new ArgumentException("The tag '" + value + "' (" + Runtime.Tag(value).DataType + ") cannot trigger a " + GetType().Name + "."));
        }

        internal abstract bool Accepts(HmiTag trigger);

        public string EventText { get => Get<string>(); set => Set(value); }

        public string InfoText { get => Get<string>(); set => Set(value); }

        public string Origin { get => Get<string>(); set => Set(value); }

        public string AreaName { get => Get<string>(); set => Set(value); }
    }

    /// <summary>Raised by one bit of an integer tag.</summary>
    [Serializable]
    public sealed partial class HmiDiscreteAlarm : HmiAlarmBase
    {
        internal override bool Accepts(HmiTag trigger) => trigger.Bits > 0;

        public int TriggerBitNumber
        {
            get => Get<int>();
            set
            {
                var bits = TriggerTagName == null ? 0 : Runtime.Tag(TriggerTagName).Bits;
                Set(value >= 0 && value < bits ? value : throw new ArgumentException("Bit " + value + " lies outside the trigger tag" + (bits == 0 ? " (none set)." : " (" + bits + " bits).")));
            }
        }
    }

    public enum HmiLimitMode
    {
        Higher,
        Lower,
        Equal,
        Unequal,
    }

    /// <summary>Raised when a numeric tag passes its limit.</summary>
    [Serializable]
    public sealed partial class HmiAnalogAlarm : HmiAlarmBase
    {
        internal override bool Accepts(HmiTag trigger) => trigger.Numeric;

        public HmiLimitMode LimitMode { get => Get<HmiLimitMode>(); set => Set(value); }

        public double Limit { get => Get<double>(); set => Set(value); }
    }

    [Serializable]
    public sealed partial class HmiDataLog : HmiObject
    {
        public string StorageLocation { get => Get<string>(); set => Set(value); }

        public string Path { get => Get<string>(); set => Set(value); }

        public int MaximumNumberOfDataRecords { get => Get<int>(); set => Set(value > 0 ? value : throw new ArgumentException("A data log holds at least one record.")); }
    }
}

namespace Siemens.Engineering.HmiUnified.UI.Base
{
    /// <summary>An item on a screen; Events[name].Handler holds the script run on that event.</summary>
    [Serializable]
    public abstract partial class HmiScreenItemBase : HmiObject
    {
        internal HmiScreenItemBase()
        {
            values["Visible"] = true;
            values["Enabled"] = true;
        }

        public int Left { get => Get<int>(); set => Set(value); }

        public int Top { get => Get<int>(); set => Set(value); }

        public uint Width { get => Get<uint>(); set => Set(value); }

        public uint Height { get => Get<uint>(); set => Set(value); }

        public bool Visible { get => Get<bool>(); set => Set(value); }

        public bool Enabled { get => Get<bool>(); set => Set(value); }

        internal virtual string[] EventNames => new string[0];

        public HmiEventComposition Events => new HmiEventComposition(this);
    }

    public sealed class HmiEventComposition
    {
        private readonly HmiScreenItemBase item;

        internal HmiEventComposition(HmiScreenItemBase item) => this.item = item;

        /// <summary>The event of that name, null when the item has none.</summary>
        public HmiEvent this[string name] => item.EventNames.Where(known => HmiObject.Same(known, name)).Select(known => new HmiEvent(item, known)).FirstOrDefault();
    }

    public sealed class HmiEvent
    {
        private readonly HmiScreenItemBase item;

        internal HmiEvent(HmiScreenItemBase item, string name)
        {
            this.item = item;
            Name = name;
        }

        public string Name { get; }

        public string Handler { get => item.Get<string>("Events." + Name); set => item.Set(value, "Events." + Name); }
    }
}

namespace Siemens.Engineering.HmiUnified.UI.Shapes
{
    [Serializable]
    public sealed partial class HmiText : HmiScreenItemBase
    {
        public string Text { get => Get<string>(); set => Set(value); }
    }
}

namespace Siemens.Engineering.HmiUnified.UI.Widgets
{
    [Serializable]
    public sealed partial class HmiButton : HmiScreenItemBase
    {
        public string Text { get => Get<string>(); set => Set(value); }

        public string Graphic { get => Get<string>(); set => Set(value); }

        internal override string[] EventNames => new[] { "Click", "Press", "Release" };
    }

    /// <summary>Shows and writes the HMI tag ProcessValueTag.</summary>
    [Serializable]
    public sealed partial class HmiIOField : HmiScreenItemBase
    {
        public string ProcessValueTag { get => Get<string>(); set => Set(Runtime.Tag(value).Name); }

        public string OutputFormat { get => Get<string>(); set => Set(value); }

        internal override string[] EventNames => new[] { "Change" };
    }
}
