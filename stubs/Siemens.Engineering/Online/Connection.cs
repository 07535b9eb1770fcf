// Stand-in for the engineering host's connection configuration of a CPU: the modes (PN/IE, PROFIBUS) of the
// CPU's interfaces, the PG/PC interfaces of this machine (its network adapters plus the simulator's "PLCSIM"),
// the CPU's interfaces as target interfaces with their node addresses, the applied or last used connection,
// and the certificate check (OnlineLegitimation) made before a connection to a device is opened.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.Online;
using Siemens.Engineering.Online.Configurations;

namespace Siemens.Engineering.Connection
{
    /// <summary>What a connection is opened to: a target interface (its first address) or one address.</summary>
    public interface IConfiguration
    {
    }

    public abstract class ConfigurationObject
    {
        public string Name { get; internal set; }
    }

    public class ConfigurationComposition<T> : IEnumerable<T> where T : ConfigurationObject
    {
        internal readonly List<T> Items;

        internal ConfigurationComposition(IEnumerable<T> items)
        {
            Items = items.ToList();
        }

        public T Find(string name) => Items.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));

        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ConfigurationPcInterfaceComposition : ConfigurationComposition<ConfigurationPcInterface>
    {
        internal ConfigurationPcInterfaceComposition(IEnumerable<ConfigurationPcInterface> items) : base(items)
        {
        }

        public ConfigurationPcInterface Find(string name, int number) => Items.FirstOrDefault(item => item.Number == number && string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public sealed class ConfigurationMode : ConfigurationObject
    {
        public ConfigurationPcInterfaceComposition PcInterfaces { get; internal set; }
    }

    public sealed class ConfigurationPcInterface : ConfigurationObject
    {
        public int Number { get; internal set; }

        public ConfigurationComposition<ConfigurationTargetInterface> TargetInterfaces { get; internal set; }
    }

    public sealed class ConfigurationTargetInterface : ConfigurationObject, IConfiguration
    {
        public ConfigurationComposition<ConfigurationAddress> Addresses { get; internal set; }
    }

    public sealed class ConfigurationAddress : ConfigurationObject, IConfiguration
    {
        /// <summary>Where the device behind this address is: "&lt;PG/PC interface&gt;/&lt;address&gt;".</summary>
        internal string Key;
    }

    /// <summary>The connection settings of one CPU, shared by its online and download providers.</summary>
    [Serializable]
    public sealed class ConnectionConfiguration : EngineeringObject
    {
        /// <summary>The applied or last used connection ("&lt;PG/PC interface&gt;/&lt;address&gt;"), null before any.</summary>
        internal string TargetKey;
        private List<string> trusted = new List<string>();

        [field: NonSerialized]
        public event OnlineConfigurationDelegate OnlineLegitimation;

        public bool IsConfigured => TargetKey != null;

        public ConfigurationComposition<ConfigurationMode> Modes
        {
            get
            {
                var interfaces = DeviceItem.Walk(((DeviceItem)Owner).items).Where(item => item.GetService<NetworkInterface>() != null).ToList();
                var pcNames = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Select(adapter => adapter.Name).Concat(new[] { "PLCSIM" }).ToList();
                return new ConfigurationComposition<ConfigurationMode>(new[] { NetType.Ethernet, NetType.Profibus }
                    .Where(type => interfaces.Any(item => item.GetService<NetworkInterface>().InterfaceType == type))
                    .Select(type => new ConfigurationMode
                    {
                        Name = type == NetType.Ethernet ? "PN/IE" : "PROFIBUS",
                        PcInterfaces = new ConfigurationPcInterfaceComposition((type == NetType.Ethernet ? pcNames : pcNames.Skip(pcNames.Count - 1)).Select(pc => new ConfigurationPcInterface
                        {
                            Name = pc,
                            Number = 1,
                            TargetInterfaces = new ConfigurationComposition<ConfigurationTargetInterface>(interfaces.Where(item => item.GetService<NetworkInterface>().InterfaceType == type).Select(item => new ConfigurationTargetInterface
                            {
                                Name = item.Name,
                                Addresses = new ConfigurationComposition<ConfigurationAddress>(item.GetService<NetworkInterface>().nodes.Select(node => new ConfigurationAddress { Name = node.Address, Key = pc + "/" + node.Address })),
                            })),
                        })),
                    }));
            }
        }

        public void ApplyConfiguration(ConfigurationTargetInterface targetInterface) => ApplyConfiguration(targetInterface.Addresses.First());

        public void ApplyConfiguration(ConfigurationAddress address)
        {
            TargetKey = address.Key;
            Changed();
        }

        internal static string KeyOf(IConfiguration target) => target is ConfigurationTargetInterface face ? face.Addresses.First().Key : ((ConfigurationAddress)target).Key;

        /// <summary>Before a connection opens, the device's certificate must be trusted: once per connection, through OnlineLegitimation.</summary>
        internal void Legitimate(string key)
        {
            if (trusted.Contains(key)) return;
            var check = new TlsVerificationConfiguration { Message = "The device at " + key + " presents a certificate that is not trusted yet." };
            OnlineLegitimation?.Invoke(check);
            if (check.CurrentSelection != TlsVerificationConfigurationSelection.Trusted) throw new InvalidOperationException("The certificate of the device at " + key + " was not trusted, so no connection was opened.");
            trusted.Add(key);
        }

        /// <summary>Remembers the connection a device was reached through; the project itself does not change.</summary>
        internal void Use(string key)
        {
            TargetKey = key;
            OwningProject?.Session?.Persist();
        }
    }
}
