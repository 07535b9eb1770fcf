// Stand-in for the simulation runtime API (Siemens.Simatic.Simulation.Runtime.Api.x64.dll): the
// public types and members the bridge and the sidecar reach by reflection, nothing else. Instances
// live in a state folder (see Store) so that every process sees the same runtime.
using System;
using System.Linq;

namespace Siemens.Simatic.Simulation.Runtime
{
    /// <summary>
    /// Enumerations, error codes, records and interfaces of the runtime API, plus a manager whose
    /// static members register, list and open instances. In this stub each manager call works
    /// through Store on the shared state folder and the records in it, and no runtime manager
    /// process is contacted.
    /// </summary>
    public enum ECPUType { Unspecified, CPU1500_Unspecified, CPU1511, CPU1513, CPU1515, CPU1516, CPU1517, CPU1518 }

    public enum EOperatingState { Off, Stop, Run }

    public enum EOperatingMode { Default, SingleStep, TimespanSynchronized }

    public enum EPullOrPlugEventType { Pull, Plug }

    public enum ERackOrStationFaultType { Fault, Return }

    public enum EArea { InvalidArea, Input, Output, Marker, DataBlock }

    public enum EPrimitiveDataType { Unspecific, Bool, Int8, UInt8, Int16, UInt16, Int32, UInt32, Int64, UInt64, Float, Double, Char, WChar }

    public enum EDataType { Unknown, Bool, Byte, SInt, USInt, Char, Word, Int, UInt, WChar, DWord, DInt, UDInt, Real, LWord, LInt, ULInt, LReal }

    [Flags]
    public enum ETagListDetails { None = 0, IO = 1, M = 2, CT = 4, DB = 8, IOM = 3, IOMCTDB = 15 }

    public enum ERuntimeErrorCode
    {
        OK = 0, WrongArgument = -2, DoesNotExist = -4, AlreadyExists = -5, IndexOutOfRange = -6,
        InvalidOperatingState = -7, InstanceNotRunning = -8, TypeMismatch = -9, IsEmpty = -52,
    }

    public class SimulationRuntimeException : Exception
    {
        public SimulationRuntimeException(ERuntimeErrorCode code) : base("Error Code: " + (int)code + ", " + code)
        {
            RuntimeErrorCode = code;
        }

        public ERuntimeErrorCode RuntimeErrorCode { get; }
    }

    public struct SInstanceInfo
    {
        public int ID;
        public string Name;
    }

    public struct STagInfo
    {
        public string Name;
        public EArea Area;
        public uint Offset;
        public byte Bit;
        public EDataType DataType;
        public EPrimitiveDataType PrimitiveDataType;
        public ushort Size;
    }

    public interface IIOArea
    {
        uint AreaSize { get; }
        bool ReadBit(uint offset, byte bit);
        byte[] ReadBytes(uint offset, uint count);
        void WriteBit(uint offset, byte bit, bool value);
        void WriteBytes(uint offset, byte[] data);
    }

    public interface IInstance
    {
        int ID { get; }
        string Name { get; }
        ECPUType CPUType { get; }
        EOperatingState OperatingState { get; }
        EOperatingMode OperatingMode { get; set; }
        string StoragePath { get; }
        IIOArea InputArea { get; }
        IIOArea OutputArea { get; }
        IIOArea MarkerArea { get; }
        STagInfo[] TagInfos { get; }
        string[] ControllerIP { get; }
        void SetIPSuite(uint interfaceId, string ipAddress);
        void PowerOn();
        void PowerOff();
        void Run();
        void Stop();
        void MemoryReset();
        void UnregisterInstance();
        double GetCycleTime();
        void SetCycleTime(double milliseconds);
        void UpdateTagList(ETagListDetails details, bool isHMIVisibleOnly);
        bool ReadBool(string tag);
        sbyte ReadInt8(string tag);
        byte ReadUInt8(string tag);
        short ReadInt16(string tag);
        ushort ReadUInt16(string tag);
        int ReadInt32(string tag);
        uint ReadUInt32(string tag);
        long ReadInt64(string tag);
        ulong ReadUInt64(string tag);
        float ReadFloat(string tag);
        double ReadDouble(string tag);
        char ReadChar(string tag);
        char ReadWChar(string tag);
        void WriteBool(string tag, bool value);
        void WriteInt8(string tag, sbyte value);
        void WriteUInt8(string tag, byte value);
        void WriteInt16(string tag, short value);
        void WriteUInt16(string tag, ushort value);
        void WriteInt32(string tag, int value);
        void WriteUInt32(string tag, uint value);
        void WriteInt64(string tag, long value);
        void WriteUInt64(string tag, ulong value);
        void WriteFloat(string tag, float value);
        void WriteDouble(string tag, double value);
        void WriteChar(string tag, char value);
        void WriteWChar(string tag, char value);
        void ProcessEvent(ushort hardwareIdentifier, ushort channel);
        void PullOrPlugEvent(ushort hardwareIdentifier, EPullOrPlugEventType eventType);
        void RackOrStationFaultEvent(ushort hardwareIdentifier, ERackOrStationFaultType eventType);
        double RunToNextSyncPoint();
        double StartProcessing(double milliseconds);
        void ArchiveStorage(string fileName);
        void RetrieveStorage(string fileName);
        void CleanupStoragePath();
    }

    public static class SimulationRuntimeManager
    {
        /// <summary>
        /// Here "available" only means the state folder exists or could be created. The real
        /// manager instead reports whether its runtime manager service can be reached.
        /// </summary>
        public static bool IsRuntimeManagerAvailable => System.IO.Directory.CreateDirectory(Store.Root).Exists;

        public static string Version => typeof(SimulationRuntimeManager).Assembly.GetName().Version.ToString(2);

        public static SInstanceInfo[] RegisteredInstanceInfo =>
            Store.Names().Select(name => new SInstanceInfo { ID = new Instance(name).ID, Name = name }).OrderBy(info => info.ID).ToArray();

        public static IInstance RegisterInstance(string instanceName) => RegisterInstance(ECPUType.CPU1500_Unspecified, instanceName);

        public static IInstance RegisterInstance(ECPUType cpuType, string instanceName) => Store.Register(cpuType, instanceName, null);

        public static IInstance RegisterInstance(string instanceName, string storagePath) => Store.Register(ECPUType.CPU1500_Unspecified, instanceName, storagePath);

        public static IInstance CreateInterface(string instanceName) => Store.Load(instanceName) != null ? new Instance(instanceName) : throw Store.Fail(ERuntimeErrorCode.DoesNotExist);

        public static IInstance CreateInterface(int instanceID) =>
            RegisteredInstanceInfo.Where(info => info.ID == instanceID).Select(info => new Instance(info.Name)).FirstOrDefault() ?? throw Store.Fail(ERuntimeErrorCode.DoesNotExist);
    }
}
