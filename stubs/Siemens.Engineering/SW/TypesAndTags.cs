// Stand-in for the engineering host's PLC data types and PLC tags: type groups and types (made from external
// sources), tag-table groups, tag tables and their tags.
using System;
using System.Collections.Generic;
using System.Linq;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;

namespace Siemens.Engineering.SW.Types
{
    [Serializable]
    public abstract partial class PlcTypeGroup : EngineeringObject
    {
        internal List<PlcType> types = new List<PlcType>();
        internal List<PlcTypeUserGroup> groups = new List<PlcTypeUserGroup>();

        public string Name { get => name; set => SetName(value); }

        public PlcTypeComposition Types => new PlcTypeComposition(this, types);

        public PlcTypeUserGroupComposition Groups => new PlcTypeUserGroupComposition(this, groups);

        internal IEnumerable<PlcType> AllTypes() => types.Concat(groups.SelectMany(group => group.AllTypes()));
    }

    [Serializable]
    public sealed partial class PlcTypeSystemGroup : PlcTypeGroup
    {
        internal PlcTypeSystemGroup()
        {
            Name = "PLC data types";
        }
    }

    [Serializable]
    public sealed partial class PlcTypeUserGroup : PlcTypeGroup
    {
    }

    public sealed partial class PlcTypeUserGroupComposition : Composition<PlcTypeUserGroup>
    {
        internal PlcTypeUserGroupComposition(EngineeringObject owner, List<PlcTypeUserGroup> items) : base(owner, items)
        {
        }

        public PlcTypeUserGroup Find(string name) => Items.FirstOrDefault(group => PlcSoftware.SameName(group.Name, name));

        public PlcTypeUserGroup Create(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || Find(name) != null) throw new InvalidOperationException("A type group named '" + name + "' already exists here or the name is empty.");
            return Add(new PlcTypeUserGroup { Name = name });
        }
    }

    public sealed partial class PlcTypeComposition : Composition<PlcType>
    {
        internal PlcTypeComposition(EngineeringObject owner, List<PlcType> items) : base(owner, items)
        {
        }

        public PlcType Find(string name) => Items.FirstOrDefault(type => PlcSoftware.SameName(type.Name, name));

        internal PlcType Insert(string name)
        {
            Owner.OwningSoftware.RefuseTakenBlockName(name);
            var type = new PlcType { Name = name };
            type.Services.Add(new Compilation(type));
            type.Services.Add(new FingerprintProvider(type));
            return Add(type);
        }
    }

    /// <summary>A PLC data type (UDT): its members are declared like a block interface.</summary>
    [Serializable]
    public sealed partial class PlcType : EngineeringObject
    {
        internal List<PlcBlockMember> members = new List<PlcBlockMember>();

        public string Name { get => name; set => SetName(value); }

        public bool IsConsistent { get; internal set; }

        public bool IsKnowHowProtected { get; internal set; }

        public void ShowInEditor() => Editors.Show(this);
    }
}

namespace Siemens.Engineering.SW.Tags
{
    [Serializable]
    public abstract partial class PlcTagTableGroup : EngineeringObject
    {
        internal List<PlcTagTable> tables = new List<PlcTagTable>();
        internal List<PlcTagTableUserGroup> groups = new List<PlcTagTableUserGroup>();

        public string Name { get => name; set => SetName(value); }

        public PlcTagTableComposition TagTables => new PlcTagTableComposition(this, tables);

        public PlcTagTableUserGroupComposition Groups => new PlcTagTableUserGroupComposition(this, groups);

        internal IEnumerable<PlcTagTable> AllTables() => tables.Concat(groups.SelectMany(group => group.AllTables()));
    }

    [Serializable]
    public sealed partial class PlcTagTableSystemGroup : PlcTagTableGroup
    {
        internal PlcTagTableSystemGroup()
        {
            Name = "PLC tags";
        }
    }

    [Serializable]
    public sealed partial class PlcTagTableUserGroup : PlcTagTableGroup
    {
    }

    public sealed partial class PlcTagTableUserGroupComposition : Composition<PlcTagTableUserGroup>
    {
        internal PlcTagTableUserGroupComposition(EngineeringObject owner, List<PlcTagTableUserGroup> items) : base(owner, items)
        {
        }

        public PlcTagTableUserGroup Find(string name) => Items.FirstOrDefault(group => PlcSoftware.SameName(group.Name, name));

        public PlcTagTableUserGroup Create(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || Find(name) != null) throw new InvalidOperationException("A tag table group named '" + name + "' already exists here or the name is empty.");
            return Add(new PlcTagTableUserGroup { Name = name });
        }
    }

    public sealed partial class PlcTagTableComposition : Composition<PlcTagTable>
    {
        internal PlcTagTableComposition(EngineeringObject owner, List<PlcTagTable> items) : base(owner, items)
        {
        }

        public PlcTagTable Find(string name) => Items.FirstOrDefault(table => PlcSoftware.SameName(table.Name, name));

        /// <summary>Tag table names are unique within the PLC software.</summary>
        public PlcTagTable Create(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || Owner.OwningSoftware.AllTagTables().Any(table => PlcSoftware.SameName(table.Name, name))) throw new InvalidOperationException("A tag table named '" + name + "' already exists or the name is empty.");
            return Insert(new PlcTagTable { Name = name });
        }

        internal PlcTagTable Insert(PlcTagTable table) => Add(table);
    }

    [Serializable]
    public sealed partial class PlcTagTable : EngineeringObject
    {
        internal List<PlcTag> tags = new List<PlcTag>();

        public string Name { get => name; set => SetName(value); }

        public bool IsDefault { get; internal set; }

        public PlcTagComposition Tags => new PlcTagComposition(this, tags);

        public void ShowInEditor() => Editors.Show(this);
    }

    public sealed partial class PlcTagComposition : Composition<PlcTag>
    {
        internal PlcTagComposition(EngineeringObject owner, List<PlcTag> items) : base(owner, items)
        {
        }

        public PlcTag Find(string name) => Items.FirstOrDefault(tag => PlcSoftware.SameName(tag.Name, name));

        /// <summary>Tag names are unique among all tag tables of the PLC software.</summary>
        public PlcTag Create(string name, string dataTypeName, string logicalAddress)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Contains("\"") || string.IsNullOrWhiteSpace(dataTypeName)) throw new ArgumentException("A tag needs a name and a data type.");
            if (TagRules.Taken(Owner.OwningSoftware, name, null)) throw new InvalidOperationException("A tag or user constant named '" + name + "' already exists.");
            return Add(new PlcTag { Name = name, DataTypeName = dataTypeName, LogicalAddress = logicalAddress, ExternalAccessible = true, ExternalVisible = true, ExternalWritable = true });
        }
    }

    [Serializable]
    public sealed partial class PlcTag : EngineeringObject
    {
        public string Name { get => name; internal set => SetName(value); }
    }
}
