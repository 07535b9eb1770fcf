// Stand-in for the engineering host's PLC software: the SoftwareContainer service a CPU device item carries,
// the PlcSoftware behind it with its block, type, tag-table and external-source groups, and its software units.
// Blocks are in SW/Blocks.cs, types and tags in SW/TypesAndTags.cs, external sources in SW/ExternalSources.cs,
// compile, cross references, fingerprints and attributes in SW/Services.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.CrossReference;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;
using Siemens.Engineering.SW.Units;

namespace Siemens.Engineering.HW
{
    public sealed partial class DeviceItem
    {
        /// <summary>Called for every created device item: a CPU (catalog kind CPU) gets a SoftwareContainer holding its PlcSoftware, named after the item.</summary>
        internal void EquipSoftware()
        {
            if (Kind == "CPU" && GetService<SoftwareContainer>() == null)
            {
                Services.Add(Own(new SoftwareContainer(Own(new PlcSoftware(Name)))));
            }
        }
    }

    /// <summary>What a software container holds: PLC software here, other kinds (HMI) derive from it too.</summary>
    [Serializable]
    public abstract partial class Software : EngineeringObject
    {
        public string Name { get; internal set; }
    }
}

namespace Siemens.Engineering.HW.Features
{
    [Serializable]
    public sealed partial class SoftwareContainer : EngineeringObject
    {
        internal SoftwareContainer(Software software)
        {
            Software = software;
            software.Owner = this;
        }

        public Software Software { get; private set; }
    }
}

namespace Siemens.Engineering.SW
{
    /// <summary>
    /// A CPU's program. New software holds what the host creates with a CPU: the organization block "Main" (OB1)
    /// and the "Default tag table". Symbols (blocks, types, tags) are global to the software, its units included.
    /// </summary>
    [Serializable]
    public sealed partial class PlcSoftware : Software, IPlcScope
    {
        internal PlcSoftware(string name)
        {
            Name = name;
            BlockGroup = Own(new PlcBlockSystemGroup());
            TypeGroup = Own(new PlcTypeSystemGroup());
            TagTableGroup = Own(new PlcTagTableSystemGroup());
            ExternalSourceGroup = Own(new PlcExternalSourceSystemGroup());
            Services.Add(Own(new PlcUnitProvider()));
            Services.Add(new CrossReferenceService(this));
            Services.Add(new Compilation(this));
            BlockGroup.Blocks.Insert(new OB { ProgrammingLanguage = ProgrammingLanguage.LAD }, "Main", false, 1);
            TagTableGroup.TagTables.Insert(new PlcTagTable { Name = "Default tag table", IsDefault = true });
        }

        public PlcBlockSystemGroup BlockGroup { get; private set; }

        public PlcTypeSystemGroup TypeGroup { get; private set; }

        public PlcTagTableSystemGroup TagTableGroup { get; private set; }

        public PlcExternalSourceSystemGroup ExternalSourceGroup { get; private set; }

        /// <summary>The software and its units: each holds a block, a type and a tag-table root group.</summary>
        internal IEnumerable<IPlcScope> Scopes() => new IPlcScope[] { this }.Concat(GetService<PlcUnitProvider>().UnitGroup.Units);

        internal IEnumerable<PlcBlock> AllBlocks() => Scopes().SelectMany(scope => scope.BlockGroup.AllBlocks());

        internal IEnumerable<PlcType> AllTypes() => Scopes().SelectMany(scope => scope.TypeGroup.AllTypes());

        internal IEnumerable<PlcTagTable> AllTagTables() => Scopes().SelectMany(scope => scope.TagTableGroup.AllTables());

        internal IEnumerable<PlcTag> AllTags() => AllTagTables().SelectMany(table => table.tags);

        /// <summary>The global symbol a quoted name in code or a data type names: a block, a PLC data type or a tag.</summary>
        internal EngineeringObject FindSymbol(string name)
        {
            return (EngineeringObject)AllBlocks().FirstOrDefault(block => SameName(block.Name, name))
                ?? (EngineeringObject)AllTypes().FirstOrDefault(type => SameName(type.Name, name))
                ?? AllTags().FirstOrDefault(tag => SameName(tag.Name, name));
        }

        /// <summary>Blocks and PLC data types share one name space in a PLC program.</summary>
        internal void RefuseTakenBlockName(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Contains("\"")) throw new ArgumentException("Invalid name '" + name + "'.");
            var taken = AllBlocks().Where(block => SameName(block.Name, name)).Select(block => block.GetType().Name)
                .Concat(AllTypes().Where(type => SameName(type.Name, name)).Select(type => "PLC data type")).FirstOrDefault();
            if (taken != null) throw new InvalidOperationException("The name '" + name + "' is already used by a " + taken + ".");
        }

        internal static bool SameName(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        internal Device Device
        {
            get
            {
                var current = (EngineeringObject)this;
                while (current != null && !(current is Device)) current = current.Owner;
                return (Device)current;
            }
        }
    }
}

namespace Siemens.Engineering.SW.Units
{
    /// <summary>What holds program blocks, PLC data types and PLC tags: the PLC software and each software unit.</summary>
    internal interface IPlcScope
    {
        PlcBlockSystemGroup BlockGroup { get; }

        PlcTypeSystemGroup TypeGroup { get; }

        PlcTagTableSystemGroup TagTableGroup { get; }
    }

    /// <summary>Service of a PlcSoftware: its software units.</summary>
    [Serializable]
    public sealed partial class PlcUnitProvider : EngineeringObject
    {
        internal PlcUnitProvider()
        {
            UnitGroup = Own(new PlcUnitSystemGroup());
        }

        public PlcUnitSystemGroup UnitGroup { get; private set; }
    }

    [Serializable]
    public sealed partial class PlcUnitSystemGroup : EngineeringObject
    {
        internal List<PlcUnit> units = new List<PlcUnit>();

        public string Name => "Software units";

        public PlcUnitComposition Units => new PlcUnitComposition(this, units);
    }

    public sealed partial class PlcUnitComposition : Composition<PlcUnit>
    {
        internal PlcUnitComposition(EngineeringObject owner, List<PlcUnit> items) : base(owner, items)
        {
        }

        public PlcUnit Find(string name) => Items.FirstOrDefault(unit => PlcSoftware.SameName(unit.Name, name));

        /// <summary>A software unit with its own program blocks, PLC data types and PLC tags.</summary>
        public PlcUnit Create(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Contains("\"")) throw new ArgumentException("Invalid software unit name '" + name + "'.");
            if (Find(name) != null) throw new InvalidOperationException("A software unit named '" + name + "' already exists.");
            var unit = new PlcUnit { Name = name, Author = Environment.UserName };
            unit.BlockGroup = unit.Own(new PlcBlockSystemGroup());
            unit.TypeGroup = unit.Own(new PlcTypeSystemGroup());
            unit.TagTableGroup = unit.Own(new PlcTagTableSystemGroup());
            return Add(unit);
        }
    }

    [Serializable]
    public sealed partial class PlcUnit : EngineeringObject, IPlcScope
    {
        public string Name { get; internal set; }

        public string Author { get; internal set; }

        public PlcBlockSystemGroup BlockGroup { get; internal set; }

        public PlcTypeSystemGroup TypeGroup { get; internal set; }

        public PlcTagTableSystemGroup TagTableGroup { get; internal set; }
    }
}
