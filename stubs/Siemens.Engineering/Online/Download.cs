// Stand-in for the engineering host's download to a CPU, and for the devices it downloads to. A device is a
// DownloadTarget kept in the state folder as targets/<PG/PC interface>_<address>.target: the hardware text and
// the program blocks last downloaded to it, whether it runs, and which portals are online with it. A download asks
// its pre- and post-download questions through the caller's DownloadConfigurationDelegates and refuses when an
// answer does not allow it; it then copies the project's hardware and program blocks into the device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Siemens.Engineering.Connection;
using Siemens.Engineering.Download.Configurations;
using Siemens.Engineering.HW;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;

namespace Siemens.Engineering.Download
{
    [Flags]
    public enum DownloadOptions
    {
        None = 0,
        Hardware = 1,
        Software = 2,
        SoftwareOnlyChanges = 4,
    }

    public delegate void DownloadConfigurationDelegate(DownloadConfiguration downloadConfiguration);

    public enum DownloadResultState
    {
        Success,
        Information,
        Warning,
        Error,
    }

    public sealed class DownloadResult
    {
        public DownloadResultState State { get; internal set; }

        public int ErrorCount { get; internal set; }

        public int WarningCount { get; internal set; }

        public IList<DownloadResultMessage> Messages { get; internal set; }
    }

    public sealed class DownloadResultMessage
    {
        public DownloadResultState State { get; internal set; }

        public string Message { get; internal set; }
    }

    [Serializable]
    public sealed class DownloadProvider : EngineeringObject
    {
        private DeviceItem Cpu => (DeviceItem)Owner;

        public ConnectionConfiguration Configuration => Cpu.connection;

        public DownloadResult Download(IConfiguration configuration, DownloadConfigurationDelegate preDownloadConfigurationDelegate, DownloadConfigurationDelegate postDownloadConfigurationDelegate, DownloadOptions downloadOptions)
        {
            var key = ConnectionConfiguration.KeyOf(configuration);
            Configuration.Legitimate(key);
            var device = Cpu.Device;
            var errors = HardwareCompilation.Errors(device).ToList();
            if (errors.Count > 0) throw new InvalidOperationException("The hardware configuration of '" + device.Name + "' is not consistent: " + string.Join(" ", errors));
            var software = (downloadOptions & (DownloadOptions.Software | DownloadOptions.SoftwareOnlyChanges)) != 0;
            var blocks = Cpu.PlcSoftware.BlockGroup.AllBlocks().ToList();
            var uncompiled = blocks.Where(block => !block.IsConsistent).Select(block => block.Name).ToList();
            if (software && uncompiled.Count > 0) throw new InvalidOperationException("The blocks " + string.Join(", ", uncompiled) + " are not compiled; compile the software before the download.");
            if (key.StartsWith("PLCSIM/", StringComparison.Ordinal) && !OwningProject.IsSimulationDuringBlockCompilationEnabled) throw new InvalidOperationException("The project does not support simulation during block compilation, so its blocks cannot run in PLCSIM.");
            var target = DownloadTarget.Load(key);
            var online = target.Blocks.Select((block, i) => new { Path = target.Groups[i] + block.Name, Block = block }).ToList();
            var reinitialized = blocks.OfType<DataBlock>().Where(db => online.Any(old => string.Equals(old.Path, DownloadTarget.PathOf(db), StringComparison.OrdinalIgnoreCase) && DownloadTarget.Interface(old.Block) != DownloadTarget.Interface(db))).Select(db => db.Name).ToList();
            var questions = new List<DownloadConfiguration>();
            if (target.Running) questions.Add(new StopModules { Message = "The device at " + key + " is in RUN." });
            if (software && reinitialized.Count > 0) questions.Add(new DataBlockReinitialization { Message = "The interfaces of " + string.Join(", ", reinitialized) + " changed; their actual values are reinitialized." });
            if (software) questions.Add(new ConsistentBlocksDownload { Message = "The program is downloaded consistently." });
            foreach (var question in questions) preDownloadConfigurationDelegate?.Invoke(question);
            var refused = questions.FirstOrDefault(question => !question.Allows);
            if (refused != null) throw new InvalidOperationException(refused.GetType().Name + ": " + refused.Message + " The answer does not allow the download, so nothing was downloaded.");
            var messages = new List<DownloadResultMessage>();
            if ((downloadOptions & DownloadOptions.Hardware) != 0)
            {
                target.Hardware = DownloadTarget.HardwareOf(device);
                messages.Add(new DownloadResultMessage { Message = "Hardware configuration of '" + device.Name + "' downloaded." });
            }
            if (software)
            {
                var changed = blocks.Where(block => online.All(old => !string.Equals(old.Path, DownloadTarget.PathOf(block), StringComparison.OrdinalIgnoreCase) || DownloadTarget.Signature(old.Block) != DownloadTarget.Signature(block)));
                messages.AddRange(changed.Select(block => new DownloadResultMessage { Message = "Block '" + DownloadTarget.PathOf(block) + "' downloaded." }));
                messages.AddRange(online.Where(old => blocks.All(block => !string.Equals(old.Path, DownloadTarget.PathOf(block), StringComparison.OrdinalIgnoreCase))).Select(old => new DownloadResultMessage { Message = "Block '" + old.Path + "' deleted from the device." }));
                target.Blocks = blocks.Select(DownloadTarget.Copy).ToList();
                target.Groups = blocks.Select(block => DownloadTarget.PathOf(block).Substring(0, DownloadTarget.PathOf(block).Length - block.Name.Length)).ToList();
            }
            var start = new StartModules { Message = "Start the device at " + key + " after the download?" };
            postDownloadConfigurationDelegate?.Invoke(start);
            target.Running = start.Allows;
            target.Save();
            Configuration.Use(key);
            // This stub always returns Success with ErrorCount and WarningCount left at zero and
            // every message in the default state, and it reports problems only by throwing. This
            // differs from TIA Portal Openness, whose download result can carry Warning or Error
            // states with their counts.
            return new DownloadResult { State = DownloadResultState.Success, Messages = messages };
        }
    }

    /// <summary>A device the host downloads to, kept in the state folder under its connection key.</summary>
    [Serializable]
    internal sealed class DownloadTarget
    {
        internal string Key;
        internal string Hardware;
        internal List<PlcBlock> Blocks = new List<PlcBlock>();
        internal List<string> Groups = new List<string>();
        internal bool Running;
        internal List<int> OnlineFrom = new List<int>();

        private static string FileOf(string key) => Path.Combine(StandInStore.StateFolder, "targets", string.Concat(key.Select(c => char.IsLetterOrDigit(c) || c == '.' ? c : '_')) + ".target");

        internal static DownloadTarget Load(string key) => File.Exists(FileOf(key)) ? StandInStore.Read<DownloadTarget>(FileOf(key)) : new DownloadTarget { Key = key };

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FileOf(Key)));
            StandInStore.Write(FileOf(Key), this);
        }

        internal string Fingerprint => Hardware == null && Blocks.Count == 0 ? null : Hash(Hardware + "\n" + string.Join("\n", Blocks.Select((block, i) => Groups[i] + block.Name + " " + Signature(block))));

        /// <summary>The device's hardware as downloaded: each item with its type, position and addresses.</summary>
        internal static string HardwareOf(Device device) => string.Join("\n", device.AllItems.Select(item => item.Name + "|" + item.TypeIdentifier + "|" + item.PositionNumber + "|"
            + string.Join(",", item.addresses.Select(address => address.IoType + "" + address.StartAddress)) + "|" + string.Join(",", item.NetworkInterfaces.SelectMany(face => face.nodes).Select(node => node.Address))));

        /// <summary>The block's path below "Program blocks": its user groups and its name.</summary>
        internal static string PathOf(PlcBlock block)
        {
            var path = block.Name;
            for (var group = block.Owner as PlcBlockUserGroup; group != null; group = group.Owner as PlcBlockUserGroup) path = group.Name + "/" + path;
            return path;
        }

        internal static string Signature(PlcBlock block) => block.GetType().Name + ":" + string.Join(",", block.GetService<FingerprintProvider>().GetFingerprints().OrderBy(print => print.Id).Select(print => print.Value));

        internal static string Interface(PlcBlock block) => block.GetService<FingerprintProvider>().GetFingerprints().First(print => print.Id == FingerprintId.Interface).Value;

        /// <summary>A detached copy of a block (its group is not copied with it).</summary>
        internal static PlcBlock Copy(PlcBlock block)
        {
            var owner = block.Owner;
            block.Owner = null;
            try
            {
                return StandInStore.Clone(block);
            }
            finally
            {
                block.Owner = owner;
            }
        }

        private static string Hash(string text)
        {
            using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }
    }
}

namespace Siemens.Engineering.Download.Configurations
{
    /// <summary>A question a download asks; Allows tells whether the caller's answer lets the download go on.</summary>
    public abstract class DownloadConfiguration
    {
        public string Message { get; internal set; }

        internal abstract bool Allows { get; }
    }

    public enum StopModulesSelections
    {
        NoAction,
        StopAll,
    }

    public sealed class StopModules : DownloadConfiguration
    {
        public StopModulesSelections CurrentSelection { get; set; }

        internal override bool Allows => CurrentSelection == StopModulesSelections.StopAll;
    }

    public enum DataBlockReinitializationSelections
    {
        NoAction,
        StopPlcAndReinitialize,
    }

    public sealed class DataBlockReinitialization : DownloadConfiguration
    {
        public DataBlockReinitializationSelections CurrentSelection { get; set; }

        internal override bool Allows => CurrentSelection == DataBlockReinitializationSelections.StopPlcAndReinitialize;
    }

    public enum ConsistentBlocksDownloadSelections
    {
        NoAction,
        ConsistentDownload,
    }

    public sealed class ConsistentBlocksDownload : DownloadConfiguration
    {
        public ConsistentBlocksDownloadSelections CurrentSelection { get; set; }

        internal override bool Allows => CurrentSelection == ConsistentBlocksDownloadSelections.ConsistentDownload;
    }

    public enum StartModulesSelections
    {
        NoAction,
        StartModule,
    }

    /// <summary>Asked after the download: Allows here means the device is started.</summary>
    public sealed class StartModules : DownloadConfiguration
    {
        public StartModulesSelections CurrentSelection { get; set; }

        internal override bool Allows => CurrentSelection == StartModulesSelections.StartModule;
    }
}
