/*
 * Defines the small carrier types that the partial adapter passes between its steps, plus two
 * static fields shared by every adapter instance. Most carriers follow one result pattern: a
 * static Success factory sets Ok to true and fills the payload, and a Fail factory stores a
 * BridgeResult error, so callers test Ok before reading anything else. Private setters mean the
 * factories and constructors are the only way to fill these values from outside each type.
 * Payloads are typed as object, so the live engineering objects they hold are reached by
 * reflection elsewhere in the adapter rather than through compile-time types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using EvdeVik.TiaOpennessBridge.Models;

namespace EvdeVik.TiaOpennessBridge.Private.Classic
{
    internal sealed partial class ClassicSingleDllAdapter : IPrivateTiaAdapter
    {
        /// <summary>
        /// Lock object for the trace list below; both are static, so one gate and one list serve
        /// every adapter instance in the process.
        /// </summary>
        private static readonly object DownloadConfigurationTraceGate = new object();
        /// <summary>
        /// List&lt;T&gt; is not thread-safe, so reads and writes of this shared trace list need to
        /// happen while holding DownloadConfigurationTraceGate.
        /// </summary>
        private static readonly List<object> DownloadConfigurationTrace = new List<object>();

    /// <summary>
    /// Mutable probe result with public fields set one by one by the caller.
    /// </summary>
    private sealed class FingerprintProbe
    {
        public bool Supported;
        public string Reason;
        public string Error;
        public string PrimaryValue;
        /// <summary>
        /// Starts as a zero-length array, so code can enumerate Items without a null check unless
        /// something assigns null later.
        /// </summary>
        public object[] Items = new object[0];
    }

    private sealed class BlockIdentityReading
    {
        public string Name;
        public string Path;
        /// <summary>
        /// Defaults to a new non-null object rather than null, so a reading built without a
        /// fingerprint still has a value to serialize or compare.
        /// </summary>
        public object Fingerprint = new object();
    }

    /// <summary>
    /// Unlike the other target types it has no Ok flag; whether resolution worked has to be read
    /// from To and Error themselves.
    /// </summary>
    private sealed class ResolvedTechnologyObject
    {
        /// <summary>
        /// Empty rather than null by default, so string operations on DeviceName do not need a null
        /// guard.
        /// </summary>
        public string DeviceName = string.Empty;
        public object To;
        public BridgeResult Error;
    }

    /// <summary>
    /// Immutable pair: both values are fixed in the constructor and exposed through get-only
    /// properties.
    /// </summary>
    private sealed class BlockProtectionOutcome
    {
        public string Outcome { get; }
        public object Detail { get; }

        public BlockProtectionOutcome(string outcome, object detail)
        {
            Outcome = outcome;
            Detail = detail;
        }
    }

    /// <summary>
    /// Outcome of a compile step; Success keeps a summary object, Fail keeps the error.
    /// </summary>
    private sealed class PreDownloadCompileResult
    {
        public bool Ok { get; private set; }
        public BridgeResult Error { get; private set; }
        public object Summary { get; private set; }

        public static PreDownloadCompileResult Success(object summary) => new PreDownloadCompileResult { Ok = true, Summary = summary };
        /// <summary>
        /// Fail never assigns Ok, so it keeps its default of false; only Success sets it to true.
        /// </summary>
        public static PreDownloadCompileResult Fail(BridgeResult error) => new PreDownloadCompileResult { Error = error };
    }

    /// <summary>
    /// Immutable bundle of a device name, the device object and its software object, set once in
    /// the constructor.
    /// </summary>
    private sealed class PlcSoftwareTarget
    {
        public string DeviceName { get; private set; }
        public object Device { get; private set; }
        public object Software { get; private set; }

        public PlcSoftwareTarget(string deviceName, object device, object software)
        {
            DeviceName = deviceName;
            Device = device;
            Software = software;
        }
    }

    /// <summary>
    /// Wraps a PlcSoftwareTarget with the usual Ok/Error pattern.
    /// </summary>
    private sealed class PlcSoftwareTargetResult
    {
        public bool Ok { get; private set; }
        public PlcSoftwareTarget Target { get; private set; }
        public BridgeResult Error { get; private set; }
        /// <summary>
        /// Pass-through to Target; yields an empty string when Target is null, as after Fail,
        /// instead of throwing.
        /// </summary>
        public string DeviceName => Target == null ? string.Empty : Target.DeviceName;
        /// <summary>
        /// Same pass-through as DeviceName, but yields null when there is no Target.
        /// </summary>
        public object Software => Target == null ? null : Target.Software;

        public static PlcSoftwareTargetResult Success(PlcSoftwareTarget target) => new PlcSoftwareTargetResult { Ok = true, Target = target };
        public static PlcSoftwareTargetResult Fail(BridgeResult error) => new PlcSoftwareTargetResult { Ok = false, Error = error };
    }

    /// <summary>
    /// Pairs a found device item with the path string under which it was located.
    /// </summary>
    private sealed class DeviceItemMatch
    {
        public object Item { get; private set; }
        public string Path { get; private set; }

        public DeviceItemMatch(object item, string path)
        {
            Item = item;
            Path = path;
        }
    }

    private sealed class OnlineDeviceItemTarget
    {
        public bool Ok { get; private set; }
        /// <summary>
        /// String fields default to empty, so a failed result still reports an empty DeviceName and
        /// Path instead of null.
        /// </summary>
        public string DeviceName { get; private set; } = string.Empty;
        public object Object { get; private set; }
        public string Path { get; private set; } = string.Empty;
        public BridgeResult Error { get; private set; }

        public static OnlineDeviceItemTarget Success(string deviceName, object target, string path) =>
            new OnlineDeviceItemTarget { Ok = true, DeviceName = deviceName, Object = target, Path = path };
        public static OnlineDeviceItemTarget Fail(BridgeResult error) => new OnlineDeviceItemTarget { Ok = false, Error = error };
    }

    /// <summary>
    /// Same shape as OnlineDeviceItemTarget, but the payload is a group object rather than a device
    /// item.
    /// </summary>
    private sealed class WatchForceGroupTarget
    {
        public bool Ok { get; private set; }
        public string DeviceName { get; private set; } = string.Empty;
        public object Group { get; private set; }
        public string Path { get; private set; } = string.Empty;
        public BridgeResult Error { get; private set; }

        public static WatchForceGroupTarget Success(string deviceName, object group, string path) =>
            new WatchForceGroupTarget { Ok = true, DeviceName = deviceName, Group = group, Path = path };
        public static WatchForceGroupTarget Fail(BridgeResult error) => new WatchForceGroupTarget { Ok = false, Error = error };
    }

    private sealed class ConnectionSelection
    {
        public bool Ok { get; private set; }
        public object ConfigurationObject { get; private set; }
        public object Summary { get; private set; }
        public bool IsPlcSim { get; private set; }
        public BridgeResult Error { get; private set; }

        /// <summary>
        /// isPlcSim is optional and defaults to false, so callers mention it only for the simulated
        /// case.
        /// </summary>
        public static ConnectionSelection Success(object target, object summary, bool isPlcSim = false) =>
            new ConnectionSelection { Ok = true, ConfigurationObject = target, Summary = summary, IsPlcSim = isPlcSim };
        public static ConnectionSelection Fail(BridgeResult error) => new ConnectionSelection { Ok = false, Error = error };
    }

    /// <summary>
    /// Immutable description of a chosen connection: mode, PC interface, interface number,
    /// simulation flag and a free-form summary object.
    /// </summary>
    private sealed class ConnectionInterfaceSummary
    {
        public string Mode { get; private set; }
        public string PcInterface { get; private set; }
        public string InterfaceNumber { get; private set; }
        public bool IsPlcSim { get; private set; }
        public object Summary { get; private set; }

        public ConnectionInterfaceSummary(string mode, string pcInterface, string interfaceNumber, bool isPlcSim, object summary)
        {
            Mode = mode;
            PcInterface = pcInterface;
            InterfaceNumber = interfaceNumber;
            IsPlcSim = isPlcSim;
            Summary = summary;
        }
    }

    /// <summary>
    /// Pairs an object with a reflected PropertyInfo, so a caller can reach that property on Target
    /// through reflection.
    /// </summary>
    private sealed class SimulationSettingsTarget
    {
        public bool Ok { get; private set; }
        public string Route { get; private set; } = string.Empty;
        public object Target { get; private set; }
        public PropertyInfo Property { get; private set; }
        public string DeviceName { get; private set; } = string.Empty;
        public BridgeResult Error { get; private set; }

        /// <summary>
        /// deviceName defaults to an empty string, matching the field default for results that have
        /// no device.
        /// </summary>
        public static SimulationSettingsTarget Success(object target, PropertyInfo property, string route, string deviceName = "") =>
            new SimulationSettingsTarget { Ok = true, Target = target, Property = property, Route = route, DeviceName = deviceName };
        public static SimulationSettingsTarget Fail(BridgeResult error) => new SimulationSettingsTarget { Ok = false, Error = error };
    }

    /// <summary>
    /// Immutable bundle for an HMI target: device, the device item it came from, its software
    /// object and a kind string.
    /// </summary>
    private sealed class HmiSoftwareTarget
    {
        public string DeviceName { get; private set; }
        public object Device { get; private set; }
        public object DeviceItem { get; private set; }
        public object Software { get; private set; }
        public string HmiKind { get; private set; }

        public HmiSoftwareTarget(string deviceName, object device, object deviceItem, object software, string hmiKind)
        {
            DeviceName = deviceName;
            Device = device;
            DeviceItem = deviceItem;
            Software = software;
            HmiKind = hmiKind;
        }
    }

    /// <summary>
    /// Ok/Error wrapper around an HmiSoftwareTarget; on Fail, Target stays null.
    /// </summary>
    private sealed class HmiTargetResult
    {
        public bool Ok { get; private set; }
        public HmiSoftwareTarget Target { get; private set; }
        public BridgeResult Error { get; private set; }

        public static HmiTargetResult Success(HmiSoftwareTarget target) => new HmiTargetResult { Ok = true, Target = target };
        public static HmiTargetResult Fail(BridgeResult error) => new HmiTargetResult { Ok = false, Error = error };
    }

    /// <summary>
    /// General lookup result carrying the found object with its path and a kind label; both strings
    /// default to empty.
    /// </summary>
    private sealed class ResolvedObject
    {
        public bool Ok { get; private set; }
        public string Path { get; private set; } = string.Empty;
        public string Kind { get; private set; } = string.Empty;
        public object Object { get; private set; }
        public BridgeResult Error { get; private set; }

        public static ResolvedObject Success(object target, string path, string kind) =>
            new ResolvedObject { Ok = true, Object = target, Path = path, Kind = kind };
        public static ResolvedObject Fail(BridgeResult error) => new ResolvedObject { Ok = false, Error = error };
    }

    /// <summary>
    /// Import destination holding both the PLC software object and the group inside it, plus device
    /// name and path.
    /// </summary>
    private sealed class ImportTarget
    {
        public bool Ok { get; private set; }
        public string DeviceName { get; private set; } = string.Empty;
        public object PlcSoftware { get; private set; }
        public object Group { get; private set; }
        public string Path { get; private set; } = string.Empty;
        public BridgeResult Error { get; private set; }

        public static ImportTarget Success(string deviceName, object plcSoftware, object group, string path) =>
            new ImportTarget { Ok = true, DeviceName = deviceName, PlcSoftware = plcSoftware, Group = group, Path = path };
        public static ImportTarget Fail(BridgeResult error) => new ImportTarget { Ok = false, Error = error };
    }

    /// <summary>
    /// Resolved HMI composition with its path; Path defaults to empty on failure.
    /// </summary>
    private sealed class HmiCompositionTarget
    {
        public bool Ok { get; private set; }
        public string Path { get; private set; } = string.Empty;
        public object Composition { get; private set; }
        public BridgeResult Error { get; private set; }

        public static HmiCompositionTarget Success(object composition, string path) =>
            new HmiCompositionTarget { Ok = true, Composition = composition, Path = path };
        public static HmiCompositionTarget Fail(BridgeResult error) => new HmiCompositionTarget { Ok = false, Error = error };
    }

    /// <summary>
    /// Like HmiCompositionTarget but also records a Kind string for the composition.
    /// </summary>
    private sealed class HmiImportTarget
    {
        public bool Ok { get; private set; }
        public string Path { get; private set; } = string.Empty;
        public string Kind { get; private set; } = string.Empty;
        public object Composition { get; private set; }
        public BridgeResult Error { get; private set; }

        public static HmiImportTarget Success(object composition, string path, string kind) =>
            new HmiImportTarget { Ok = true, Composition = composition, Path = path, Kind = kind };
        public static HmiImportTarget Fail(BridgeResult error) => new HmiImportTarget { Ok = false, Error = error };
    }

    /// <summary>
    /// Same fields as GroupTarget; kept as a separate type so tag-group and general group lookups
    /// cannot be mixed up by the compiler.
    /// </summary>
    private sealed class TagGroupTarget
    {
        public bool Ok { get; private set; }
        public string DeviceName { get; private set; } = string.Empty;
        public object Group { get; private set; }
        public string Path { get; private set; } = string.Empty;
        public BridgeResult Error { get; private set; }

        public static TagGroupTarget Success(string deviceName, object group, string path) =>
            new TagGroupTarget { Ok = true, DeviceName = deviceName, Group = group, Path = path };
        public static TagGroupTarget Fail(BridgeResult error) => new TagGroupTarget { Ok = false, Error = error };
    }

    private sealed class GroupTarget
    {
        public bool Ok { get; private set; }
        public string DeviceName { get; private set; } = string.Empty;
        public object Group { get; private set; }
        public string Path { get; private set; } = string.Empty;
        public BridgeResult Error { get; private set; }

        public static GroupTarget Success(string deviceName, object group, string path) =>
            new GroupTarget { Ok = true, DeviceName = deviceName, Group = group, Path = path };
        public static GroupTarget Fail(BridgeResult error) => new GroupTarget { Ok = false, Error = error };
    }

    /// <summary>
    /// Import destination described by a composition object plus device name, path and kind; all
    /// strings default to empty.
    /// </summary>
    private sealed class ObjectImportTarget
    {
        public bool Ok { get; private set; }
        public string DeviceName { get; private set; } = string.Empty;
        public string Path { get; private set; } = string.Empty;
        public string Kind { get; private set; } = string.Empty;
        public object Composition { get; private set; }
        public BridgeResult Error { get; private set; }

        public static ObjectImportTarget Success(string deviceName, object composition, string path, string kind) =>
            new ObjectImportTarget { Ok = true, DeviceName = deviceName, Composition = composition, Path = path, Kind = kind };
        public static ObjectImportTarget Fail(BridgeResult error) => new ObjectImportTarget { Ok = false, Error = error };
    }

    /// <summary>
    /// Target composition for creating a master copy, with its path and kind.
    /// </summary>
    private sealed class MasterCopyCreateTarget
    {
        public bool Ok { get; private set; }
        public string Path { get; private set; } = string.Empty;
        public string Kind { get; private set; } = string.Empty;
        public object Composition { get; private set; }
        public BridgeResult Error { get; private set; }

        public static MasterCopyCreateTarget Success(object composition, string path, string kind) =>
            new MasterCopyCreateTarget { Ok = true, Composition = composition, Path = path, Kind = kind };
        public static MasterCopyCreateTarget Fail(BridgeResult error) => new MasterCopyCreateTarget { Ok = false, Error = error };
    }

    /// <summary>
    /// A tag found during a search, with the path of the tag and of the table that holds it.
    /// </summary>
    private sealed class TagMatch
    {
        public object Tag { get; private set; }
        public string Path { get; private set; }
        public string TablePath { get; private set; }
        public string TableName { get; private set; }

        /// <summary>
        /// Not stored: each read calls the adapter's GetStringProperty on Tag with the property
        /// name "Name", so it reflects the tag's current value.
        /// </summary>
        public string Name => ClassicSingleDllAdapter.GetStringProperty(Tag, "Name");

        public TagMatch(object tag, string path, string tablePath, string tableName)
        {
            Tag = tag;
            Path = path;
            TablePath = tablePath;
            TableName = tableName;
        }
    }

    /// <summary>
    /// A block found during a search, stored as an untyped object with the path where it was found.
    /// </summary>
    private sealed class BlockMatch
    {
        public object Object { get; private set; }
        public string Path { get; private set; }

        public BlockMatch(object block, string path)
        {
            Object = block;
            Path = path;
        }
    }

    /// <summary>
    /// Option parse result with two success shapes: Success fills only the string Value, while
    /// SuccessObject fills ObjectValue and Name; the fields not filled stay null.
    /// </summary>
    private sealed class OptionValue
    {
        public bool Ok { get; private set; }
        public string Value { get; private set; }
        public object ObjectValue { get; private set; }
        public string Name { get; private set; }
        public BridgeResult Error { get; private set; }

        public static OptionValue Success(string value) => new OptionValue { Ok = true, Value = value };
        public static OptionValue SuccessObject(object value, string name) => new OptionValue { Ok = true, ObjectValue = value, Name = name };
        public static OptionValue Fail(BridgeResult error) => new OptionValue { Ok = false, Error = error };
        /// <summary>
        /// Converts to the stored Error, so passing an OptionValue where a BridgeResult is expected
        /// yields the failure, or null after either success factory.
        /// </summary>
        public static implicit operator BridgeResult(OptionValue value) => value.Error;
    }

        /// <summary>
        /// Readonly struct, so a copy cannot be changed after construction; both values come from
        /// the constructor.
        /// </summary>
        private readonly struct NetworkSourceSummary
        {
            public NetworkSourceSummary(string firstElement, int? elementCount)
            {
                FirstElement = firstElement;
                ElementCount = elementCount;
            }

            public string FirstElement { get; }
            /// <summary>
            /// Nullable, so a missing element count stays distinct from a count of zero.
            /// </summary>
            public int? ElementCount { get; }
        }

        /// <summary>
        /// Accumulator for one group: Count is a running tally and Samples collects example
        /// objects.
        /// </summary>
        private sealed class UnusedTypeBucket
        {
            public int Count;
            /// <summary>
            /// The readonly modifier fixes only the list reference; items can still be added and
            /// removed.
            /// </summary>
            public readonly List<object> Samples = new List<object>();
        }

        /// <summary>
        /// Settable assessment fields; the string fields start empty rather than null.
        /// </summary>
        private sealed class EngineeringOperationResultAssessment
        {
            public string State { get; set; } = string.Empty;
            public string FailureReason { get; set; } = string.Empty;
            public bool VerifiedSuccess { get; set; }
            public bool ExplicitError { get; set; }
            /// <summary>
            /// Nullable so that "no count available" is not confused with zero errors.
            /// </summary>
            public int? ErrorCount { get; set; }
        }

        /// <summary>
        /// Input for one tag to create; DataType starts as "Bool" when the caller gives none, and
        /// the other strings start empty.
        /// </summary>
        private sealed class CreateTagItem
        {
            public string Name { get; set; } = string.Empty;
            public string DataType { get; set; } = "Bool";
            public string LogicalAddress { get; set; } = string.Empty;
            public string Comment { get; set; } = string.Empty;
        }

        /// <summary>
        /// Internal rather than private, so it is visible across the assembly; it holds an
        /// interface object with its owner and the owner's name.
        /// </summary>
        internal sealed class NetworkInterfaceHandle
        {
            public object Interface;
            public object Owner;
            public string OwnerName = string.Empty;
            /// <summary>
            /// Computed on each read by a case-insensitive comparison, so "ethernet" and "ETHERNET"
            /// both count; with the default empty InterfaceType it is false.
            /// </summary>
            public bool IsEthernet => InterfaceType.Equals("Ethernet", StringComparison.OrdinalIgnoreCase);
            public string InterfaceType = string.Empty;
        }
    }
}
