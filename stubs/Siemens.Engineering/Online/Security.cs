// Stand-in for the engineering host's CPU protection settings (access level, access control, protection of the
// confidential configuration data), the compile of a device's hardware configuration that checks them, and the
// project's "simulation during block compilation" setting that a download to PLCSIM needs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;

namespace Siemens.Engineering
{
    public sealed partial class Project
    {
        private bool simulationDuringBlockCompilation;

        public bool IsSimulationDuringBlockCompilationEnabled
        {
            get => simulationDuringBlockCompilation;
            set
            {
                simulationDuringBlockCompilation = value;
                Changed();
            }
        }
    }
}

namespace Siemens.Engineering.HW.Features
{
    public enum PlcProtectionAccessLevel
    {
        FullAccess,
        ReadAccess,
        HMIAccess,
        NoAccess,
    }

    [Serializable]
    public sealed class PlcAccessLevelProvider : EngineeringObject
    {
        private PlcProtectionAccessLevel level;

        public PlcProtectionAccessLevel PlcProtectionAccessLevel
        {
            get => level;
            set
            {
                level = value;
                Changed();
            }
        }
    }

    public enum PlcAccessControlConfiguration
    {
        AccessLevels,
        UserManagementAndAccessControl,
    }

    [Serializable]
    public sealed class PlcAccessControlConfigurationProvider : EngineeringObject
    {
        private PlcAccessControlConfiguration configuration;

        public PlcAccessControlConfiguration PlcAccessControlConfiguration
        {
            get => configuration;
            set
            {
                configuration = value;
                Changed();
            }
        }
    }

    public enum MasterSecretConfiguration
    {
        NotConfigured,
        None,
        WithPassword,
    }

    /// <summary>Protection of the CPU's confidential configuration data: not configured on a new CPU, then off (None) or with a password.</summary>
    [Serializable]
    public sealed class PlcMasterSecretConfigurator : EngineeringObject
    {
        private string passwordHash;

        public MasterSecretConfiguration MasterSecretConfiguration { get; private set; }

        public void Protect(SecureString password)
        {
            passwordHash = Hash(password);
            MasterSecretConfiguration = MasterSecretConfiguration.WithPassword;
            Changed();
        }

        public void Unprotect()
        {
            if (MasterSecretConfiguration == MasterSecretConfiguration.WithPassword) throw new InvalidOperationException("The confidential configuration data are protected with a password; give it to remove the protection.");
            MasterSecretConfiguration = MasterSecretConfiguration.None;
            Changed();
        }

        public void Unprotect(SecureString password)
        {
            if (MasterSecretConfiguration == MasterSecretConfiguration.WithPassword && Hash(password) != passwordHash) throw new UnauthorizedAccessException("The password of the confidential configuration data is not correct.");
            passwordHash = null;
            MasterSecretConfiguration = MasterSecretConfiguration.None;
            Changed();
        }

        private static string Hash(SecureString password)
        {
            var pointer = Marshal.SecureStringToGlobalAllocUnicode(password);
            try
            {
                using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(Marshal.PtrToStringUni(pointer))));
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }
}

namespace Siemens.Engineering.HW
{
    /// <summary>Compiles a device: the protection settings of its CPUs, then their PLC software.</summary>
    [Serializable]
    internal sealed class HardwareCompilation : ICompilable
    {
        private readonly Device device;

        internal HardwareCompilation(Device device)
        {
            this.device = device;
        }

        internal static IEnumerable<string> Errors(Device device)
        {
            foreach (var cpu in device.AllItems.Where(item => item.connection != null))
            {
                var level = cpu.GetService<PlcAccessLevelProvider>().PlcProtectionAccessLevel;
                if (level != PlcProtectionAccessLevel.FullAccess) yield return cpu.Name + ": the access level " + level + " needs a password for full access, and none is configured.";
                if (cpu.GetService<PlcMasterSecretConfigurator>().MasterSecretConfiguration == MasterSecretConfiguration.NotConfigured) yield return cpu.Name + ": the protection of the confidential PLC configuration data is not configured (set a password or switch it off).";
            }
        }

        public CompilerResult Compile()
        {
            var messages = Errors(device).Select(text => new CompilerResultMessage { Path = device.Name, State = CompilerResultState.Error, Description = text, ErrorCount = 1, Messages = new List<CompilerResultMessage>() }).ToList();
            foreach (var cpu in device.AllItems.Where(item => item.connection != null)) messages.AddRange(cpu.PlcSoftware.GetService<ICompilable>().Compile().Messages);
            var errors = messages.Sum(message => message.ErrorCount);
            return new CompilerResult { State = errors > 0 ? CompilerResultState.Error : CompilerResultState.Success, ErrorCount = errors, Messages = messages };
        }
    }
}
