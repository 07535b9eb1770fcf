// Stand-in for the engineering host's watch and force tables of PLC software: the table group (new software
// holds one force table, "Force table"), watch and force tables with their entries, and their XML documents
// (Export/Import). An entry names a PLC symbol ("Motor_On", "Tank".Level) or an address (%MW10); a symbol
// entry takes the tag's address, and a table is consistent while every symbol it names exists.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.WatchAndForceTables;

namespace Siemens.Engineering.SW
{
    public sealed partial class PlcSoftware
    {
        private PlcWatchAndForceTableSystemGroup watchAndForceTableGroup;

        public PlcWatchAndForceTableSystemGroup WatchAndForceTableGroup => watchAndForceTableGroup ?? (watchAndForceTableGroup = Own(new PlcWatchAndForceTableSystemGroup()));
    }
}

namespace Siemens.Engineering.SW.WatchAndForceTables
{
    [Serializable]
    public abstract partial class PlcWatchAndForceTableGroup : EngineeringObject
    {
        internal List<PlcWatchTable> watchTables = new List<PlcWatchTable>();
        internal List<PlcForceTable> forceTables = new List<PlcForceTable>();
        internal List<PlcWatchAndForceTableUserGroup> groups = new List<PlcWatchAndForceTableUserGroup>();

        public string Name { get; internal set; }

        public PlcWatchTableComposition WatchTables => new PlcWatchTableComposition(this, watchTables);

        public PlcForceTableComposition ForceTables => new PlcForceTableComposition(this, forceTables);

        public PlcWatchAndForceTableUserGroupComposition Groups => new PlcWatchAndForceTableUserGroupComposition(this, groups);

        internal IEnumerable<PlcWatchAndForceTable> AllTables() => watchTables.Cast<PlcWatchAndForceTable>().Concat(forceTables).Concat(groups.SelectMany(group => group.AllTables()));
    }

    [Serializable]
    public sealed partial class PlcWatchAndForceTableSystemGroup : PlcWatchAndForceTableGroup
    {
        internal PlcWatchAndForceTableSystemGroup()
        {
            Name = "Watch and force tables";
            forceTables.Add(Own(new PlcForceTable { Name = "Force table" }));
        }
    }

    [Serializable]
    public sealed partial class PlcWatchAndForceTableUserGroup : PlcWatchAndForceTableGroup
    {
    }

    /// <summary>
    /// This stub adds neither Create nor Find, unlike the real composition, which creates and finds
    /// user groups of watch and force tables by name.
    /// </summary>
    public sealed class PlcWatchAndForceTableUserGroupComposition : Composition<PlcWatchAndForceTableUserGroup>
    {
        internal PlcWatchAndForceTableUserGroupComposition(EngineeringObject owner, List<PlcWatchAndForceTableUserGroup> items) : base(owner, items)
        {
        }
    }

    /// <summary>Watch and force tables share one name space in a PLC program.</summary>
    public abstract class PlcWatchAndForceTableComposition<T> : Composition<T> where T : PlcWatchAndForceTable, new()
    {
        internal PlcWatchAndForceTableComposition(EngineeringObject owner, List<T> items) : base(owner, items)
        {
        }

        private PlcWatchAndForceTableSystemGroup Root => Owner.OwningSoftware.WatchAndForceTableGroup;

        internal T Insert(T table, T replaced)
        {
            if (string.IsNullOrWhiteSpace(table.Name)) throw new ArgumentException("A watch or force table needs a name.");
            var taken = Root.AllTables().FirstOrDefault(other => other != replaced && PlcSoftware.SameName(other.Name, table.Name));
            if (taken != null) throw new InvalidOperationException("A " + taken.Kind + " named '" + taken.Name + "' already exists.");
            if (replaced != null) Items.Remove(replaced);
            return Add(table);
        }

        /// <summary>Reads a table document written by Export; Override replaces a table of the same name here, None refuses it.</summary>
        public IList<T> Import(FileInfo path, ImportOptions importOptions)
        {
            if (!path.Exists) throw new FileNotFoundException("The import file does not exist.", path.FullName);
            var element = XDocument.Load(path.FullName).Root?.Elements().FirstOrDefault(e => e.Name.LocalName.StartsWith("SW.WatchAndForceTables."));
            var expected = "SW.WatchAndForceTables." + typeof(T).Name;
            if (element == null || element.Name.LocalName != expected) throw new InvalidDataException("The document holds no " + expected + ": " + path.Name);
            var table = new T { Name = (string)element.Element("AttributeList")?.Element("Name") };
            var existing = Items.FirstOrDefault(other => PlcSoftware.SameName(other.Name, table.Name));
            if (existing != null && importOptions != ImportOptions.Override) throw new InvalidOperationException("The " + table.Kind + " '" + existing.Name + "' already exists; import with Override to replace it.");
            foreach (var row in element.Element("ObjectList")?.Elements() ?? new XElement[0])
            {
                var entry = table.NewEntry();
                if (row.Name.LocalName != "SW.WatchAndForceTables." + entry.GetType().Name) throw new InvalidDataException("A " + typeof(T).Name + " holds no " + row.Name.LocalName + ".");
                foreach (var attribute in row.Element("AttributeList")?.Elements() ?? new XElement[0])
                {
                    var property = entry.GetType().GetProperty(attribute.Name.LocalName);
                    if (property == null || !property.CanWrite) throw new InvalidDataException("Unknown attribute '" + attribute.Name.LocalName + "' of " + entry.GetType().Name + ".");
                    property.SetValue(entry, Convert.ChangeType(attribute.Value, property.PropertyType), null);
                }
                entry.Owner = table;
                table.entries.Add(entry);
            }
            if (existing == null && table is PlcForceTable && Root.AllTables().OfType<PlcForceTable>().FirstOrDefault() is PlcForceTable only) throw new InvalidOperationException("A PLC has one force table, '" + only.Name + "'; import a document of that name with Override.");
            table.Owner = Owner;
            table.Check();
            return new List<T> { Insert(table, existing) };
        }
    }

    public sealed class PlcWatchTableComposition : PlcWatchAndForceTableComposition<PlcWatchTable>
    {
        internal PlcWatchTableComposition(EngineeringObject owner, List<PlcWatchTable> items) : base(owner, items)
        {
        }

        public PlcWatchTable Create(string name) => Insert(new PlcWatchTable { Name = name }, null);
    }

    /// <summary>A PLC has one force table: an import replaces it (same name, Override).</summary>
    public sealed class PlcForceTableComposition : PlcWatchAndForceTableComposition<PlcForceTable>
    {
        internal PlcForceTableComposition(EngineeringObject owner, List<PlcForceTable> items) : base(owner, items)
        {
        }
    }

    [Serializable]
    public abstract partial class PlcWatchAndForceTable : EngineeringObject
    {
        internal List<PlcWatchAndForceTableEntry> entries = new List<PlcWatchAndForceTableEntry>();

        public string Name { get; internal set; }

        /// <summary>True while every symbol its entries name exists in the PLC program.</summary>
        public bool IsConsistent => entries.All(entry => entry.Symbol == null || OwningSoftware?.FindSymbol(entry.Symbol) != null);

        internal abstract string Kind { get; }

        internal abstract PlcWatchAndForceTableEntry NewEntry();

        internal virtual void Check()
        {
        }

        public void ShowInEditor() => Editors.Show(this);

        /// <summary>Writes the table and its entries; WithDefaults writes empty attributes too, None leaves them out.</summary>
        public void Export(FileInfo path, ExportOptions exportOptions)
        {
            if (path.Exists) throw new IOException("The export file already exists: " + path.FullName);
            var rows = entries.Select((entry, index) => new XElement("SW.WatchAndForceTables." + entry.GetType().Name, new XAttribute("ID", index + 1),
                new XElement("AttributeList", entry.GetType().GetProperties().Where(p => p.CanWrite).OrderBy(p => p.DeclaringType == entry.GetType()).Select(p => new XElement(p.Name, Convert.ToString(p.GetValue(entry, null))))
                    .Where(attribute => exportOptions == ExportOptions.WithDefaults || attribute.Value.Length > 0))));
            new XDocument(new XElement("Document", new XElement("Engineering", new XAttribute("version", StandInStore.Version)),
                new XElement("SW.WatchAndForceTables." + GetType().Name, new XAttribute("ID", 0), new XElement("AttributeList", new XElement("Name", Name)), new XElement("ObjectList", rows)))).Save(path.FullName);
        }
    }

    [Serializable]
    public sealed partial class PlcWatchTable : PlcWatchAndForceTable
    {
        public PlcWatchTableEntryComposition Entries => new PlcWatchTableEntryComposition(this, entries.Cast<PlcWatchTableEntry>().ToList());

        internal override string Kind => "watch table";

        internal override PlcWatchAndForceTableEntry NewEntry() => new PlcWatchTableEntry();

        public void Delete()
        {
            var group = (PlcWatchAndForceTableGroup)Owner;
            group.watchTables.Remove(this);
            group.Changed();
        }
    }

    [Serializable]
    public sealed partial class PlcForceTable : PlcWatchAndForceTable
    {
        public PlcForceTableEntryComposition Entries => new PlcForceTableEntryComposition(this, entries.Cast<PlcForceTableEntry>().ToList());

        internal override string Kind => "force table";

        internal override PlcWatchAndForceTableEntry NewEntry() => new PlcForceTableEntry();

        /// <summary>Only inputs and outputs (process image or peripheral) can be forced.</summary>
        internal override void Check()
        {
            var wrong = entries.FirstOrDefault(entry => entry.Address != null && !Regex.IsMatch(entry.Address, @"^%[IQ]", RegexOptions.IgnoreCase));
            if (wrong != null) throw new InvalidOperationException("Only inputs and outputs can be forced, not " + (string.IsNullOrEmpty(wrong.Name) ? wrong.Address : wrong.Name + " (" + wrong.Address + ")") + ".");
        }
    }

    /// <summary>A row of a table: a symbol (Name) or an address, how it is shown and monitored.</summary>
    [Serializable]
    public abstract partial class PlcWatchAndForceTableEntry : EngineeringObject
    {
        private string address;

        public string Name { get; set; }

        /// <summary>The address written in the row, else the address of the PLC tag the row names.</summary>
        public string Address
        {
            get => string.IsNullOrEmpty(address) ? Tag?.LogicalAddress : address;
            set => address = value;
        }

        public string DisplayFormat { get; set; }

        public string MonitorTrigger { get; set; }

        /// <summary>The global name the row's Name starts with, or null for an address row.</summary>
        internal string Symbol => string.IsNullOrWhiteSpace(Name) ? null : PlcCodeUse.SymbolOf(Name);

        internal PlcTag Tag => Symbol == null ? null : OwningSoftware?.AllTags().FirstOrDefault(tag => PlcSoftware.SameName(tag.Name, Symbol));
    }

    [Serializable]
    public sealed partial class PlcWatchTableEntry : PlcWatchAndForceTableEntry
    {
        public bool ModifyIntention { get; set; }

        public string ModifyValue { get; set; }
    }

    [Serializable]
    public sealed partial class PlcForceTableEntry : PlcWatchAndForceTableEntry
    {
        public bool ForceIntention { get; set; }

        public string ForceValue { get; set; }
    }

    public sealed class PlcWatchTableEntryComposition : Composition<PlcWatchTableEntry>
    {
        internal PlcWatchTableEntryComposition(EngineeringObject owner, List<PlcWatchTableEntry> items) : base(owner, items)
        {
        }
    }

    public sealed class PlcForceTableEntryComposition : Composition<PlcForceTableEntry>
    {
        internal PlcForceTableEntryComposition(EngineeringObject owner, List<PlcForceTableEntry> items) : base(owner, items)
        {
        }
    }
}
