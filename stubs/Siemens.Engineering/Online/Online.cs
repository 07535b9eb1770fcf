// Stand-in for the engineering host's online access to a CPU: the OnlineProvider of a CPU device item (go online or
// offline through its connection), and the services on it that read the device back: compare with the project and
// upload the device's program into the project. The device itself is a DownloadTarget kept in the state folder
// (Online/Download.cs); a device item's Fingerprint is the fingerprint of what its device holds.
using System;
using System.Collections.Generic;
using System.Linq;
using Siemens.Engineering.Connection;
using Siemens.Engineering.Download;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.Online;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;

namespace Siemens.Engineering.HW
{
    public sealed partial class DeviceItem
    {
        internal ConnectionConfiguration connection;

        /// <summary>Called for every created device item: a CPU gets its connection, online and download providers and protection settings.</summary>
        internal void EquipOnline()
        {
            if (Kind != "CPU" || connection != null) return;
            connection = Own(new ConnectionConfiguration());
            Services.Add(Own(new OnlineProvider()));
            Services.Add(Own(new DownloadProvider()));
            Services.Add(Own(new PlcAccessLevelProvider()));
            Services.Add(Own(new PlcAccessControlConfigurationProvider()));
            Services.Add(Own(new PlcMasterSecretConfigurator()));
            if (Device.GetService<Compiler.ICompilable>() == null) Device.Services.Add(new HardwareCompilation(Device));
        }

        /// <summary>The fingerprint of what the device last reached through this CPU's connection holds (null when it holds nothing).</summary>
        public string Fingerprint => connection?.TargetKey == null ? null : DownloadTarget.Load(connection.TargetKey).Fingerprint;

        internal PlcSoftware PlcSoftware => (PlcSoftware)GetService<SoftwareContainer>().Software;
    }
}

namespace Siemens.Engineering.Online
{
    public enum OnlineState
    {
        Offline,
        Online,
    }

    public delegate void OnlineConfigurationDelegate(OnlineConfiguration configuration);

    /// <summary>A question the host asks while it opens a connection.</summary>
    public abstract class OnlineConfiguration
    {
        public string Message { get; internal set; }
    }

    [Serializable]
    public sealed class OnlineProvider : EngineeringObject
    {
        internal OnlineProvider()
        {
            Services.Add(Own(new CompareService()));
            Services.Add(Own(new SoftwareUpdateService()));
        }

        internal DeviceItem Cpu => (DeviceItem)Owner;

        public ConnectionConfiguration Configuration => Cpu.connection;

        /// <summary>Online while the device behind the connection counts this portal among its connections.</summary>
        public OnlineState State => Configuration.TargetKey != null && DownloadTarget.Load(Configuration.TargetKey).OnlineFrom.Contains(Portal) ? OnlineState.Online : OnlineState.Offline;

        private int Portal => OwningProject.Session.ProcessId;

        public OnlineState GoOnline() => Connect(Configuration.TargetKey ?? throw new InvalidOperationException("No connection is configured for '" + Cpu.Name + "': apply a configuration or go online through an address."));

        public OnlineState GoOnline(ConfigurationAddress address) => Connect(address.Key);

        public void GoOffline()
        {
            if (Configuration.TargetKey == null) return;
            var target = DownloadTarget.Load(Configuration.TargetKey);
            target.OnlineFrom.Remove(Portal);
            target.Save();
        }

        private OnlineState Connect(string key)
        {
            Configuration.Legitimate(key);
            Configuration.Use(key);
            var target = DownloadTarget.Load(key);
            if (!target.OnlineFrom.Contains(Portal)) target.OnlineFrom.Add(Portal);
            target.Save();
            return State;
        }

        /// <summary>The device of the open connection; the services on this provider need one.</summary>
        internal DownloadTarget Connected()
        {
            if (State != OnlineState.Online) throw new InvalidOperationException("'" + Cpu.Name + "' is not online: go online first.");
            return DownloadTarget.Load(Configuration.TargetKey);
        }
    }

    public enum CompareResultState
    {
        Identical,
        Different,
    }

    public enum CompareStatus
    {
        OfflineOnly,
        OnlineOnly,
        Different,
    }

    public sealed class CompareResult
    {
        public CompareResultState State { get; internal set; }

        public IList<CompareDifference> Differences { get; internal set; }
    }

    public sealed class CompareDifference
    {
        public string Path { get; internal set; }

        public CompareStatus Status { get; internal set; }
    }

    /// <summary>Compares the CPU's project program and hardware with what its online device holds.</summary>
    [Serializable]
    public sealed class CompareService : EngineeringObject
    {
        public CompareResult Compare()
        {
            var provider = (OnlineProvider)Owner;
            var target = provider.Connected();
            var differences = new List<CompareDifference>();
            var device = provider.Cpu.Device;
            if (target.Hardware != DownloadTarget.HardwareOf(device)) differences.Add(new CompareDifference { Path = device.Name, Status = target.Hardware == null ? CompareStatus.OfflineOnly : CompareStatus.Different });
            var offline = provider.Cpu.PlcSoftware.BlockGroup.AllBlocks().ToDictionary(DownloadTarget.PathOf, DownloadTarget.Signature, StringComparer.OrdinalIgnoreCase);
            var online = target.Blocks.Select((block, i) => new { Path = target.Groups[i] + block.Name, Signature = DownloadTarget.Signature(block) }).ToList();
            foreach (var block in online)
            {
                if (!offline.TryGetValue(block.Path, out var signature)) differences.Add(new CompareDifference { Path = "Program blocks/" + block.Path, Status = CompareStatus.OnlineOnly });
                else if (signature != block.Signature) differences.Add(new CompareDifference { Path = "Program blocks/" + block.Path, Status = CompareStatus.Different });
            }
            differences.AddRange(offline.Keys.Where(path => online.All(block => !string.Equals(block.Path, path, StringComparison.OrdinalIgnoreCase))).Select(path => new CompareDifference { Path = "Program blocks/" + path, Status = CompareStatus.OfflineOnly }));
            return new CompareResult { State = differences.Count == 0 ? CompareResultState.Identical : CompareResultState.Different, Differences = differences };
        }
    }

    public enum UploadConfiguration
    {
        Software,
    }

    /// <summary>Uploads the online device's program into the project: the project's program blocks become the device's.</summary>
    [Serializable]
    public sealed class SoftwareUpdateService : EngineeringObject
    {
        public void Upload(UploadConfiguration configuration)
        {
            var provider = (OnlineProvider)Owner;
            var target = provider.Connected();
            if (target.Blocks.Count == 0) throw new InvalidOperationException("The device at " + target.Key + " holds no program to upload.");
            var root = provider.Cpu.PlcSoftware.BlockGroup;
            foreach (var block in root.AllBlocks().ToList()) ((PlcBlockGroup)block.Owner).blocks.Remove(block);
            for (var i = 0; i < target.Blocks.Count; i++)
            {
                PlcBlockGroup group = root;
                foreach (var name in target.Groups[i].Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)) group = group.Groups.Find(name) ?? group.Groups.Create(name);
                group.Blocks.Add(target.Blocks[i]);
            }
        }
    }
}

namespace Siemens.Engineering.Online.Configurations
{
    public enum TlsVerificationConfigurationSelection
    {
        NotTrusted,
        Trusted,
    }

    /// <summary>Asked before a connection opens: whether the device's certificate is trusted.</summary>
    public sealed class TlsVerificationConfiguration : OnlineConfiguration
    {
        public TlsVerificationConfigurationSelection CurrentSelection { get; set; }
    }
}
