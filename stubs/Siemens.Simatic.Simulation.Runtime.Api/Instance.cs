// Stand-in for the simulation runtime API: a registered instance, its I/Q/M areas and its tags.
// State folder: $SIMULATION_RUNTIME_STATE, else <temp>/SimulationRuntimeStandIn. It holds
// instances/<name>.txt (key=value registration record) and, per instance, a storage folder
// (default storage/<name>) with the memory (I.bin, Q.bin, M.bin, DB<n>.bin, big-endian like the
// CPU), the downloaded program's tag table tags.txt, one tag a line: Name;I|Q|M|DB<n>;Byte[.Bit];DataType,
// and its hardware configuration hardware.txt, one module a line: HardwareIdentifier;Channels.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Siemens.Simatic.Simulation.Runtime
{
    /// <summary>
    /// Keeps each instance as a key=value record file and a storage folder. The record is reread on
    /// every property get and rewritten on every Update, so instances built from the same name in
    /// any process stay in step. I/Q/M areas and tag reads and writes go to per-memory .bin files,
    /// at the offsets tags.txt gives. Events and sync-point calls only change counters and lists
    /// kept in the record.
    /// </summary>
    internal static class Store
    {
        public static string Root
        {
            get
            {
                var configured = Environment.GetEnvironmentVariable("SIMULATION_RUNTIME_STATE");
                return string.IsNullOrWhiteSpace(configured) ? Path.Combine(Path.GetTempPath(), "SimulationRuntimeStandIn") : configured;
            }
        }

        public static SimulationRuntimeException Fail(ERuntimeErrorCode code) => new SimulationRuntimeException(code);

        private static string RecordPath(string name) => Path.Combine(Directory.CreateDirectory(Path.Combine(Root, "instances")).FullName, name + ".txt");

        public static IEnumerable<string> Names() =>
            Directory.CreateDirectory(Path.Combine(Root, "instances")).GetFiles("*.txt").Select(file => Path.GetFileNameWithoutExtension(file.Name));

        public static Dictionary<string, string> Load(string name)
        {
            var path = string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ? null : RecordPath(name);
            return path != null && File.Exists(path)
                ? File.ReadAllLines(path).Select(line => line.Split(new[] { '=' }, 2)).ToDictionary(pair => pair[0], pair => pair[1])
                : null;
        }

        public static void Save(string name, Dictionary<string, string> record) =>
            File.WriteAllLines(RecordPath(name), record.Select(pair => pair.Key + "=" + pair.Value));

        public static void Delete(string name) => File.Delete(RecordPath(name));

        public static Instance Register(ECPUType cpuType, string name, string storagePath)
        {
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw Fail(ERuntimeErrorCode.WrongArgument);
            }
            if (Load(name) != null)
            {
                throw Fail(ERuntimeErrorCode.AlreadyExists);
            }
            Save(name, new Dictionary<string, string>
            {
                ["ID"] = (Names().Select(other => new Instance(other).ID).DefaultIfEmpty(0).Max() + 1).ToString(CultureInfo.InvariantCulture),
                ["CPUType"] = cpuType.ToString(),
                ["OperatingState"] = EOperatingState.Off.ToString(),
                ["OperatingMode"] = EOperatingMode.Default.ToString(),
                ["CycleTime"] = "100",
                ["StoragePath"] = Path.GetFullPath(storagePath ?? Path.Combine(Root, "storage", name)),
            });
            return new Instance(name);
        }
    }

    internal sealed class Instance : IInstance
    {
        public const uint AreaBytes = 32768;
        private STagInfo[] tagInfos = new STagInfo[0];

        public Instance(string name)
        {
            Name = name;
        }

        private sealed class Tag
        {
            public STagInfo Info;
            public string Memory;
        }

        public string Name { get; }

        private Dictionary<string, string> Record => Store.Load(Name) ?? throw Store.Fail(ERuntimeErrorCode.DoesNotExist);

        private void Update(string key, object value)
        {
            var record = Record;
            record[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
            Store.Save(Name, record);
        }

        public int ID => int.Parse(Record["ID"], CultureInfo.InvariantCulture);
        public ECPUType CPUType => (ECPUType)Enum.Parse(typeof(ECPUType), Record["CPUType"]);
        public EOperatingState OperatingState => (EOperatingState)Enum.Parse(typeof(EOperatingState), Record["OperatingState"]);
        public EOperatingMode OperatingMode
        {
            get => (EOperatingMode)Enum.Parse(typeof(EOperatingMode), Record["OperatingMode"]);
            set => Update("OperatingMode", value);
        }
        public string StoragePath => Record["StoragePath"];
        public IIOArea InputArea => new Area(this, "I");
        public IIOArea OutputArea => new Area(this, "Q");
        public IIOArea MarkerArea => new Area(this, "M");
        public STagInfo[] TagInfos => tagInfos;

        // One IPv4 address per interface, kept in the record; an interface is set in order.
        public string[] ControllerIP => Listed("ControllerIP").ToArray();

        public void SetIPSuite(uint interfaceId, string ipAddress)
        {
            var addresses = Listed("ControllerIP");
            if (!System.Net.IPAddress.TryParse(ipAddress, out var parsed) || parsed.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                throw Store.Fail(ERuntimeErrorCode.WrongArgument);
            }
            if (interfaceId > addresses.Count)
            {
                throw Store.Fail(ERuntimeErrorCode.IndexOutOfRange);
            }
            if (interfaceId == addresses.Count)
            {
                addresses.Add(ipAddress);
            }
            addresses[(int)interfaceId] = ipAddress;
            Update("ControllerIP", string.Join(",", addresses));
        }

        internal void RequireOn()
        {
            if (OperatingState == EOperatingState.Off)
            {
                throw Store.Fail(ERuntimeErrorCode.InstanceNotRunning);
            }
        }

        public void PowerOn()
        {
            if (OperatingState == EOperatingState.Off)
            {
                Update("OperatingState", EOperatingState.Stop);
            }
        }

        public void PowerOff() => Update("OperatingState", EOperatingState.Off);

        public void Run()
        {
            RequireOn();
            if (!File.Exists(Path.Combine(StoragePath, "tags.txt")))
            {
                throw Store.Fail(ERuntimeErrorCode.IsEmpty);
            }
            // In this stub only the recorded state changes and no user program executes, so
            // inputs, outputs and markers change only through explicit writes. This is unlike the
            // real runtime, where RUN executes the downloaded program cyclically.
            Update("OperatingState", EOperatingState.Run);
        }

        public void Stop()
        {
            RequireOn();
            Update("OperatingState", EOperatingState.Stop);
        }

        public void MemoryReset()
        {
            RequireOn();
            if (Directory.Exists(StoragePath))
            {
                foreach (var file in Directory.GetFiles(StoragePath, "*.bin"))
                {
                    File.Delete(file);
                }
            }
            Update("OperatingState", EOperatingState.Stop);
        }

        public void UnregisterInstance()
        {
            if (OperatingState != EOperatingState.Off)
            {
                throw Store.Fail(ERuntimeErrorCode.InvalidOperatingState);
            }
            Store.Delete(Name);
        }

        public double GetCycleTime() => double.Parse(Record["CycleTime"], CultureInfo.InvariantCulture);

        public void SetCycleTime(double milliseconds) =>
            Update("CycleTime", milliseconds > 0 ? milliseconds : throw Store.Fail(ERuntimeErrorCode.WrongArgument));

        // The downloaded program's tags; S7 data types map to the primitive the Read*/Write* calls use.
        private IEnumerable<Tag> Program()
        {
            var path = Path.Combine(StoragePath, "tags.txt");
            var lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
            foreach (var fields in lines.Where(line => line.Trim().Length > 0).Select(line => line.Split(';')))
            {
                var address = fields[2].Split('.');
                var dataType = (EDataType)Enum.Parse(typeof(EDataType), fields[3].Trim(), true);
                var primitive = PrimitiveOf(dataType);
                yield return new Tag
                {
                    Memory = fields[1].Trim().ToUpperInvariant(),
                    Info = new STagInfo
                    {
                        Name = fields[0].Trim(),
                        Area = fields[1].Trim().ToUpperInvariant() switch { "I" => EArea.Input, "Q" => EArea.Output, "M" => EArea.Marker, _ => EArea.DataBlock },
                        Offset = uint.Parse(address[0], CultureInfo.InvariantCulture),
                        Bit = address.Length > 1 ? byte.Parse(address[1], CultureInfo.InvariantCulture) : (byte)0,
                        DataType = dataType,
                        PrimitiveDataType = primitive,
                        Size = (ushort)SizeOf(primitive),
                    },
                };
            }
        }

        private static EPrimitiveDataType PrimitiveOf(EDataType type) => type switch
        {
            EDataType.Bool => EPrimitiveDataType.Bool,
            EDataType.SInt => EPrimitiveDataType.Int8,
            EDataType.Byte or EDataType.USInt => EPrimitiveDataType.UInt8,
            EDataType.Char => EPrimitiveDataType.Char,
            EDataType.Int => EPrimitiveDataType.Int16,
            EDataType.Word or EDataType.UInt => EPrimitiveDataType.UInt16,
            EDataType.WChar => EPrimitiveDataType.WChar,
            EDataType.DInt => EPrimitiveDataType.Int32,
            EDataType.DWord or EDataType.UDInt => EPrimitiveDataType.UInt32,
            EDataType.Real => EPrimitiveDataType.Float,
            EDataType.LInt => EPrimitiveDataType.Int64,
            EDataType.LWord or EDataType.ULInt => EPrimitiveDataType.UInt64,
            EDataType.LReal => EPrimitiveDataType.Double,
            _ => EPrimitiveDataType.Unspecific,
        };

        private static int SizeOf(EPrimitiveDataType type) => type switch
        {
            EPrimitiveDataType.Int16 or EPrimitiveDataType.UInt16 or EPrimitiveDataType.WChar => 2,
            EPrimitiveDataType.Int32 or EPrimitiveDataType.UInt32 or EPrimitiveDataType.Float => 4,
            EPrimitiveDataType.Int64 or EPrimitiveDataType.UInt64 or EPrimitiveDataType.Double => 8,
            _ => 1,
        };

        private static ETagListDetails DetailOf(EArea area) => area switch
        {
            EArea.Input or EArea.Output => ETagListDetails.IO,
            EArea.Marker => ETagListDetails.M,
            _ => ETagListDetails.DB,
        };

        /// <summary>
        /// The isHMIVisibleOnly argument is ignored in this stub, unlike the real library, where
        /// true limits the list to HMI-visible tags. The list is rebuilt from tags.txt, filtered
        /// only by area.
        /// </summary>
        public void UpdateTagList(ETagListDetails details, bool isHMIVisibleOnly) =>
            tagInfos = Program().Where(tag => (details & DetailOf(tag.Info.Area)) != 0).Select(tag => tag.Info).ToArray();

        private Tag Resolve(string name, EPrimitiveDataType type)
        {
            RequireOn();
            var tag = Program().FirstOrDefault(candidate => candidate.Info.Name == name) ?? throw Store.Fail(ERuntimeErrorCode.DoesNotExist);
            return tag.Info.PrimitiveDataType == type ? tag : throw Store.Fail(ERuntimeErrorCode.TypeMismatch);
        }

        internal byte[] ReadMemory(string memory, uint offset, int count)
        {
            var path = Path.Combine(StoragePath, memory + ".bin");
            var stored = File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
            return Enumerable.Range((int)offset, count).Select(index => index < stored.Length ? stored[index] : (byte)0).ToArray();
        }

        internal void WriteMemory(string memory, uint offset, byte[] data)
        {
            var path = Path.Combine(Directory.CreateDirectory(StoragePath).FullName, memory + ".bin");
            var stored = File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
            if (stored.Length < offset + data.Length)
            {
                Array.Resize(ref stored, (int)offset + data.Length);
            }
            data.CopyTo(stored, (int)offset);
            File.WriteAllBytes(path, stored);
        }

        internal void WriteBit(string memory, uint offset, byte bit, bool value)
        {
            var current = ReadMemory(memory, offset, 1)[0];
            WriteMemory(memory, offset, new[] { (byte)(value ? current | (1 << bit) : current & ~(1 << bit)) });
        }

        private ulong ReadRaw(string name, EPrimitiveDataType type)
        {
            var tag = Resolve(name, type);
            var bytes = ReadMemory(tag.Memory, tag.Info.Offset, tag.Info.Size);
            return type == EPrimitiveDataType.Bool
                ? (ulong)((bytes[0] >> tag.Info.Bit) & 1)
                : bytes.Aggregate(0UL, (value, next) => (value << 8) | next);
        }

        private void WriteRaw(string name, EPrimitiveDataType type, ulong value)
        {
            var tag = Resolve(name, type);
            if (type == EPrimitiveDataType.Bool)
            {
                WriteBit(tag.Memory, tag.Info.Offset, tag.Info.Bit, value != 0);
                return;
            }
            var size = tag.Info.Size;
            WriteMemory(tag.Memory, tag.Info.Offset, Enumerable.Range(0, size).Select(index => (byte)(value >> (8 * (size - 1 - index)))).ToArray());
        }

        public bool ReadBool(string tag) => ReadRaw(tag, EPrimitiveDataType.Bool) != 0;
        public sbyte ReadInt8(string tag) => (sbyte)ReadRaw(tag, EPrimitiveDataType.Int8);
        public byte ReadUInt8(string tag) => (byte)ReadRaw(tag, EPrimitiveDataType.UInt8);
        public short ReadInt16(string tag) => (short)ReadRaw(tag, EPrimitiveDataType.Int16);
        public ushort ReadUInt16(string tag) => (ushort)ReadRaw(tag, EPrimitiveDataType.UInt16);
        public int ReadInt32(string tag) => (int)ReadRaw(tag, EPrimitiveDataType.Int32);
        public uint ReadUInt32(string tag) => (uint)ReadRaw(tag, EPrimitiveDataType.UInt32);
        public long ReadInt64(string tag) => (long)ReadRaw(tag, EPrimitiveDataType.Int64);
        public ulong ReadUInt64(string tag) => ReadRaw(tag, EPrimitiveDataType.UInt64);
        public float ReadFloat(string tag) => BitConverter.ToSingle(BitConverter.GetBytes((uint)ReadRaw(tag, EPrimitiveDataType.Float)), 0);
        public double ReadDouble(string tag) => BitConverter.Int64BitsToDouble((long)ReadRaw(tag, EPrimitiveDataType.Double));
        public char ReadChar(string tag) => (char)ReadRaw(tag, EPrimitiveDataType.Char);
        public char ReadWChar(string tag) => (char)ReadRaw(tag, EPrimitiveDataType.WChar);

        public void WriteBool(string tag, bool value) => WriteRaw(tag, EPrimitiveDataType.Bool, value ? 1UL : 0UL);
        public void WriteInt8(string tag, sbyte value) => WriteRaw(tag, EPrimitiveDataType.Int8, (ulong)value);
        public void WriteUInt8(string tag, byte value) => WriteRaw(tag, EPrimitiveDataType.UInt8, value);
        public void WriteInt16(string tag, short value) => WriteRaw(tag, EPrimitiveDataType.Int16, (ulong)value);
        public void WriteUInt16(string tag, ushort value) => WriteRaw(tag, EPrimitiveDataType.UInt16, value);
        public void WriteInt32(string tag, int value) => WriteRaw(tag, EPrimitiveDataType.Int32, (ulong)value);
        public void WriteUInt32(string tag, uint value) => WriteRaw(tag, EPrimitiveDataType.UInt32, value);
        public void WriteInt64(string tag, long value) => WriteRaw(tag, EPrimitiveDataType.Int64, (ulong)value);
        public void WriteUInt64(string tag, ulong value) => WriteRaw(tag, EPrimitiveDataType.UInt64, value);
        public void WriteFloat(string tag, float value) => WriteRaw(tag, EPrimitiveDataType.Float, BitConverter.ToUInt32(BitConverter.GetBytes(value), 0));
        public void WriteDouble(string tag, double value) => WriteRaw(tag, EPrimitiveDataType.Double, (ulong)BitConverter.DoubleToInt64Bits(value));
        public void WriteChar(string tag, char value) => WriteRaw(tag, EPrimitiveDataType.Char, value <= 0xFF ? value : throw Store.Fail(ERuntimeErrorCode.WrongArgument));
        public void WriteWChar(string tag, char value) => WriteRaw(tag, EPrimitiveDataType.WChar, value);

        // Events reach only modules of the downloaded hardware configuration, in RUN.
        private int Channels(ushort hardwareIdentifier)
        {
            RequireOn();
            if (OperatingState != EOperatingState.Run)
            {
                throw Store.Fail(ERuntimeErrorCode.InvalidOperatingState);
            }
            var path = Path.Combine(StoragePath, "hardware.txt");
            var module = (File.Exists(path) ? File.ReadAllLines(path) : new string[0]).Select(line => line.Split(';'))
                .FirstOrDefault(fields => fields[0].Trim() == hardwareIdentifier.ToString(CultureInfo.InvariantCulture));
            return module == null ? throw Store.Fail(ERuntimeErrorCode.DoesNotExist) : module.Length > 1 ? int.Parse(module[1], CultureInfo.InvariantCulture) : 0;
        }

        private List<string> Listed(string key) =>
            (Record.TryGetValue(key, out var value) ? value : string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

        // Pulled modules and faulted racks/stations are kept in the record; an event that would set
        // what is already set (pull a pulled module) is refused.
        private void Toggle(string key, ushort hardwareIdentifier, bool set)
        {
            var listed = Listed(key);
            var id = hardwareIdentifier.ToString(CultureInfo.InvariantCulture);
            if (listed.Contains(id) == set)
            {
                throw Store.Fail(ERuntimeErrorCode.AlreadyExists);
            }
            if (set)
            {
                listed.Add(id);
            }
            else
            {
                listed.Remove(id);
            }
            Update(key, string.Join(",", listed));
        }

        public void ProcessEvent(ushort hardwareIdentifier, ushort channel)
        {
            if (channel >= Channels(hardwareIdentifier))
            {
                throw Store.Fail(ERuntimeErrorCode.IndexOutOfRange);
            }
            if (Listed("Pulled").Contains(hardwareIdentifier.ToString(CultureInfo.InvariantCulture)))
            {
                throw Store.Fail(ERuntimeErrorCode.DoesNotExist);
            }
            // In this stub a process event only raises a counter in the record. The real runtime
            // passes it to the CPU as a hardware interrupt for the user program to handle.
            Update("ProcessEvents", (Record.TryGetValue("ProcessEvents", out var count) ? int.Parse(count, CultureInfo.InvariantCulture) : 0) + 1);
        }

        public void PullOrPlugEvent(ushort hardwareIdentifier, EPullOrPlugEventType eventType)
        {
            Channels(hardwareIdentifier);
            // In this stub the pull or plug is only recorded in the Pulled list. The real runtime
            // also signals it to the CPU program as a pull/plug interrupt.
            Toggle("Pulled", hardwareIdentifier, eventType == EPullOrPlugEventType.Pull);
        }

        public void RackOrStationFaultEvent(ushort hardwareIdentifier, ERackOrStationFaultType eventType)
        {
            Channels(hardwareIdentifier);
            Toggle("Faulted", hardwareIdentifier, eventType == ERackOrStationFaultType.Fault);
        }

        // The synchronized modes hold the CPU at sync points; both calls advance the simulated time
        // (ms) and return it: one cycle, or the given span in the timespan-synchronized mode.
        public double RunToNextSyncPoint() => Advance(OperatingMode != EOperatingMode.Default, GetCycleTime());

        public double StartProcessing(double milliseconds) =>
            Advance(OperatingMode == EOperatingMode.TimespanSynchronized, milliseconds > 0 ? milliseconds : throw Store.Fail(ERuntimeErrorCode.WrongArgument));

        private double Advance(bool allowed, double milliseconds)
        {
            RequireOn();
            if (!allowed || OperatingState != EOperatingState.Run)
            {
                throw Store.Fail(ERuntimeErrorCode.InvalidOperatingState);
            }
            // No program cycle runs in this stub. The simulated time is only a running sum kept in
            // the record, and each call adds the cycle time or the given span to it.
            var time = (Record.TryGetValue("SimulationTime", out var value) ? double.Parse(value, CultureInfo.InvariantCulture) : 0) + milliseconds;
            Update("SimulationTime", time);
            return time;
        }

        public void ArchiveStorage(string fileName)
        {
            Directory.CreateDirectory(StoragePath);
            File.Delete(fileName);
            ZipFile.CreateFromDirectory(StoragePath, fileName);
        }

        public void RetrieveStorage(string fileName)
        {
            if (!File.Exists(fileName))
            {
                throw Store.Fail(ERuntimeErrorCode.DoesNotExist);
            }
            CleanupStoragePath();
            ZipFile.ExtractToDirectory(fileName, StoragePath);
        }

        public void CleanupStoragePath()
        {
            if (OperatingState != EOperatingState.Off)
            {
                throw Store.Fail(ERuntimeErrorCode.InvalidOperatingState);
            }
            if (Directory.Exists(StoragePath))
            {
                Directory.Delete(StoragePath, true);
            }
        }
    }

    internal sealed class Area : IIOArea
    {
        private readonly Instance owner;
        private readonly string memory;

        public Area(Instance owner, string memory)
        {
            this.owner = owner;
            this.memory = memory;
        }

        public uint AreaSize => Instance.AreaBytes;

        private void Check(uint offset, long count, byte bit)
        {
            owner.RequireOn();
            if (bit > 7 || offset + count > AreaSize)
            {
                throw Store.Fail(ERuntimeErrorCode.IndexOutOfRange);
            }
        }

        public bool ReadBit(uint offset, byte bit)
        {
            Check(offset, 1, bit);
            return ((owner.ReadMemory(memory, offset, 1)[0] >> bit) & 1) != 0;
        }

        public byte[] ReadBytes(uint offset, uint count)
        {
            Check(offset, count, 0);
            return owner.ReadMemory(memory, offset, (int)count);
        }

        public void WriteBit(uint offset, byte bit, bool value)
        {
            Check(offset, 1, bit);
            owner.WriteBit(memory, offset, bit, value);
        }

        public void WriteBytes(uint offset, byte[] data)
        {
            Check(offset, data.Length, 0);
            owner.WriteMemory(memory, offset, data);
        }
    }
}
