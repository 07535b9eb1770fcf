// Stand-in for the engineering host's safety program of a fail-safe CPU (catalog feature `safety`): its
// administration (offline program password and log-on, F-runtime groups) and its safety unit. The model is kept
// here, with the project; its services are handed out only by the safety option package, the assembly
// Siemens.Simatic.Safety.Openness.dll in the installation's Bin folder (stubs/Siemens.Simatic.Safety.Openness),
// once a caller has loaded it: GetService asks every loaded option package for a service the object lacks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using Siemens.Engineering.Safety;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;
using Siemens.Engineering.SW.Units;

[assembly: InternalsVisibleTo("Siemens.Simatic.Safety.Openness")]

namespace Siemens.Engineering
{
    /// <summary>An option package: a loaded assembly that adds services to model objects.</summary>
    internal interface IOptionPackage
    {
        object GetService(EngineeringObject owner, Type serviceType);
    }

    public abstract partial class EngineeringObject
    {
        private static readonly Dictionary<Assembly, IOptionPackage[]> optionPackages = new Dictionary<Assembly, IOptionPackage[]>();

        /// <summary>The service of that type an option package loaded into this process adds to this object, or null.</summary>
        internal object OptionService(Type serviceType)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!optionPackages.TryGetValue(assembly, out var packages))
                {
                    packages = assembly.IsDynamic || assembly.GetReferencedAssemblies().All(reference => reference.Name != "Siemens.Engineering") ? new IOptionPackage[0]
                        : assembly.GetTypes().Where(type => typeof(IOptionPackage).IsAssignableFrom(type) && !type.IsAbstract).Select(type => (IOptionPackage)Activator.CreateInstance(type, true)).ToArray();
                    optionPackages[assembly] = packages;
                }
                var service = packages.Select(package => package.GetService(this, serviceType)).FirstOrDefault(found => found != null);
                if (service != null) return service;
            }
            return null;
        }
    }
}

namespace Siemens.Engineering.SW
{
    public sealed partial class PlcSoftware
    {
        /// <summary>The safety program of a fail-safe CPU's software (null for a standard CPU).</summary>
        internal SafetyAdministration Safety;

        internal void EquipSafety()
        {
            Safety = Own(new SafetyAdministration());
            var unitGroup = GetService<PlcUnitProvider>().UnitGroup;
            var unit = unitGroup.Own(new PlcSafetyUnit { Name = "Safety unit", Author = Environment.UserName });
            unit.BlockGroup = unit.Own(new PlcBlockSystemGroup());
            unit.TypeGroup = unit.Own(new PlcTypeSystemGroup());
            unit.TagTableGroup = unit.Own(new PlcTagTableSystemGroup());
            unitGroup.safetyUnits.Add(unit);
        }
    }
}

namespace Siemens.Engineering.SW.Units
{
    public sealed partial class PlcUnitSystemGroup
    {
        internal List<PlcSafetyUnit> safetyUnits = new List<PlcSafetyUnit>();

        public PlcSafetyUnitComposition SafetyUnits => new PlcSafetyUnitComposition(this, safetyUnits);
    }

    public sealed class PlcSafetyUnitComposition : Composition<PlcSafetyUnit>
    {
        internal PlcSafetyUnitComposition(EngineeringObject owner, List<PlcSafetyUnit> items) : base(owner, items)
        {
        }
    }

    /// <summary>The unit a fail-safe CPU's software keeps its safety program in.</summary>
    [Serializable]
    public sealed partial class PlcSafetyUnit : EngineeringObject
    {
        public string Name { get; internal set; }

        public string Author { get; internal set; }

        public PlcBlockSystemGroup BlockGroup { get; internal set; }

        public PlcTypeSystemGroup TypeGroup { get; internal set; }

        public PlcTagTableSystemGroup TagTableGroup { get; internal set; }
    }
}

namespace Siemens.Engineering.Safety
{
    /// <summary>
    /// The safety program's administration. The first log-on sets the offline program password; from then on a log-on
    /// needs that password, and changing the safety program needs a log-on.
    /// </summary>
    [Serializable]
    public sealed partial class SafetyAdministration : EngineeringObject
    {
        internal List<RuntimeGroup> groups = new List<RuntimeGroup>();
        internal string passwordHash;

        public bool IsLoggedOnToSafetyOfflineProgram { get; private set; }

        public bool IsSafetyOfflineProgramPasswordSet => passwordHash != null;

        public RuntimeGroupComposition RuntimeGroups => new RuntimeGroupComposition(this, groups);

        internal PlcSoftware Software => (PlcSoftware)Owner;

        public void LoginToSafetyOfflineProgram(SecureString password)
        {
            var hash = Secret.Hash(password, "safety");
            if (passwordHash != null && passwordHash != hash) throw new UnauthorizedAccessException("The password of the safety offline program is wrong.");
            passwordHash = hash;
            IsLoggedOnToSafetyOfflineProgram = true;
            Changed();
        }

        public void LogoffFromSafetyOfflineProgram()
        {
            if (!IsLoggedOnToSafetyOfflineProgram) throw new InvalidOperationException("Nobody is logged on to the safety offline program.");
            IsLoggedOnToSafetyOfflineProgram = false;
            Changed();
        }

        internal void RefuseChange()
        {
            if (passwordHash != null && !IsLoggedOnToSafetyOfflineProgram) throw new UnauthorizedAccessException("The safety program is protected by its offline program password: log on first.");
        }
    }

    public sealed class RuntimeGroupComposition : Composition<RuntimeGroup>
    {
        internal RuntimeGroupComposition(EngineeringObject owner, List<RuntimeGroup> items) : base(owner, items)
        {
        }

        public RuntimeGroup Create(string name) => Create(name, null, null);

        public RuntimeGroup Create(string name, PlcBlock mainSafetyBlock) => Create(name, mainSafetyBlock, null);

        /// <summary>The main safety block is an FB or FC of the CPU's program used by no other group; pre-processing is an FC.</summary>
        public RuntimeGroup Create(string name, PlcBlock mainSafetyBlock, PlcBlock preProcessingBlock)
        {
            var administration = (SafetyAdministration)Owner;
            administration.RefuseChange();
            if (string.IsNullOrWhiteSpace(name) || Items.Any(group => PlcSoftware.SameName(group.Name, name))) throw new InvalidOperationException("An F-runtime group named '" + name + "' already exists or the name is empty.");
            if (mainSafetyBlock != null)
            {
                if (mainSafetyBlock.OwningSoftware != administration.Software || !(mainSafetyBlock is FB || mainSafetyBlock is FC)) throw new ArgumentException("The main safety block must be an FB or FC of this CPU's program; '" + mainSafetyBlock.Name + "' is a " + mainSafetyBlock.GetType().Name + ".");
                var user = Items.FirstOrDefault(group => PlcSoftware.SameName(group.MainSafetyBlockName, mainSafetyBlock.Name));
                if (user != null) throw new InvalidOperationException("'" + mainSafetyBlock.Name + "' is already the main safety block of '" + user.Name + "'.");
            }
            if (preProcessingBlock != null && !(preProcessingBlock is FC && preProcessingBlock.OwningSoftware == administration.Software)) throw new ArgumentException("The pre-processing block must be an FC of this CPU's program; '" + preProcessingBlock.Name + "' is not.");
            return Add(new RuntimeGroup { Name = name, MainSafetyBlockName = mainSafetyBlock?.Name, PreProcessingName = preProcessingBlock?.Name });
        }
    }

    /// <summary>An F-runtime group; its cycle times are in milliseconds (warning time at most the maximum).</summary>
    [Serializable]
    public sealed partial class RuntimeGroup : EngineeringObject
    {
        private int maximumCycleTime = 200;
        private int warnCycleTime = 100;

        public string Name { get; internal set; }

        public string MainSafetyBlockName { get; internal set; }

        public string PreProcessingName { get; internal set; }

        public string PostProcessingName { get; internal set; }

        public int MaximumCycleTime
        {
            get => maximumCycleTime;
            set => maximumCycleTime = CycleTime(value, warnCycleTime, value);
        }

        public int WarnCycleTime
        {
            get => warnCycleTime;
            set => warnCycleTime = CycleTime(value, value, maximumCycleTime);
        }

        private int CycleTime(int value, int warn, int maximum)
        {
            ((SafetyAdministration)Owner).RefuseChange();
            if (warn < 1 || warn > maximum) throw new ArgumentException("The warning cycle time (" + warn + " ms) must lie between 1 ms and the maximum cycle time (" + maximum + " ms).");
            return value;
        }
    }
}
