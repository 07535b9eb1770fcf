// Stand-in for the engineering host's PLC tag-table editing: writable tag properties and comments, user
// constants, deleting tags/constants/tables, and a tag table's XML export and import (the stand-in's own
// document: a TagTable element with Tag and UserConstant children). The tables themselves are in SW/TypesAndTags.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Siemens.Engineering.SW.Tags
{
    public sealed partial class PlcTagTable
    {
        internal List<PlcUserConstant> constants = new List<PlcUserConstant>();

        public PlcUserConstantComposition UserConstants => new PlcUserConstantComposition(this, constants);

        public void Delete()
        {
            if (IsDefault) throw new InvalidOperationException("The default tag table cannot be deleted.");
            var group = (PlcTagTableGroup)Owner;
            group.tables.Remove(this);
            group.Changed();
        }

        /// <summary>WithDefaults writes every attribute; None leaves out the external flags that keep their default (true).</summary>
        public void Export(FileInfo path, ExportOptions options)
        {
            if (File.Exists(path.FullName)) throw new IOException("The file '" + path.FullName + "' already exists.");
            var all = options == ExportOptions.WithDefaults;
            new XDocument(new XElement("TagTable", new XAttribute("Name", Name),
                tags.Select(tag => new XElement("Tag", new XAttribute("Name", tag.Name), new XAttribute("DataTypeName", tag.DataTypeName), new XAttribute("LogicalAddress", tag.LogicalAddress),
                    all || !tag.ExternalAccessible ? new XAttribute("ExternalAccessible", tag.ExternalAccessible) : null,
                    all || !tag.ExternalVisible ? new XAttribute("ExternalVisible", tag.ExternalVisible) : null,
                    all || !tag.ExternalWritable ? new XAttribute("ExternalWritable", tag.ExternalWritable) : null,
                    tag.Comment.items.Where(item => item.Text.Length > 0).Select(item => new XElement("Comment", new XAttribute("Culture", item.Language.Culture.Name), item.Text)))),
                constants.Select(constant => new XElement("UserConstant", new XAttribute("Name", constant.Name), new XAttribute("DataTypeName", constant.DataTypeName), new XAttribute("Value", constant.Value))))).Save(path.FullName);
        }
    }

    public sealed partial class PlcTagTableComposition
    {
        /// <summary>
        /// Reads a document Export wrote. A table of the same name is replaced (Override) or refused (None); one in
        /// another group is deleted and the table made in this one. Names must stay unique in the software; the whole
        /// document is checked before anything changes.
        /// </summary>
        public IList<PlcTagTable> Import(FileInfo path, ImportOptions options)
        {
            var root = XDocument.Load(path.FullName).Root;
            var name = (string)root.Attribute("Name");
            if (root.Name != "TagTable" || string.IsNullOrWhiteSpace(name)) throw new InvalidDataException("'" + path.Name + "' is not a tag table document.");
            var software = Owner.OwningSoftware;
            var existing = software.AllTagTables().FirstOrDefault(table => PlcSoftware.SameName(table.Name, name));
            if (existing != null && options != ImportOptions.Override) throw new InvalidOperationException("A tag table named '" + name + "' already exists" + (Items.Contains(existing) ? "." : " in another group."));
            var table = existing != null && Items.Contains(existing) ? existing : new PlcTagTable { Name = name };
            var tags = root.Elements("Tag").Select(element => new PlcTag
            {
                Owner = table,
                Name = Required(element, "Name"),
                DataTypeName = Required(element, "DataTypeName"),
                LogicalAddress = (string)element.Attribute("LogicalAddress"),
                ExternalAccessible = (bool?)element.Attribute("ExternalAccessible") ?? true,
                ExternalVisible = (bool?)element.Attribute("ExternalVisible") ?? true,
                ExternalWritable = (bool?)element.Attribute("ExternalWritable") ?? true,
                comments = element.Elements("Comment").ToDictionary(comment => (string)comment.Attribute("Culture"), comment => comment.Value),
            }).ToList();
            var constants = root.Elements("UserConstant").Select(element => new PlcUserConstant(Required(element, "Name"), Required(element, "DataTypeName"), Required(element, "Value")) { Owner = table }).ToList();
            var names = tags.Select(tag => tag.Name).Concat(constants.Select(constant => constant.Name)).ToList();
            var twice = names.GroupBy(n => n, StringComparer.OrdinalIgnoreCase).FirstOrDefault(group => group.Count() > 1);
            if (twice != null) throw new InvalidDataException("The document names '" + twice.Key + "' twice.");
            var taken = names.FirstOrDefault(n => TagRules.Taken(software, n, existing ?? table));
            if (taken != null) throw new InvalidOperationException("The name '" + taken + "' is already used in another tag table.");
            table.tags = tags;
            table.constants = constants;
            if (table != existing)
            {
                existing?.Delete();
                Insert(table);
            }
            foreach (var tag in tags)
            {
                foreach (var item in tag.Comment.items) item.Text = tag.comments.TryGetValue(item.Language.Culture.Name, out var text) ? text : string.Empty;
            }
            table.Changed();
            return new List<PlcTagTable> { table };
        }

        private static string Required(XElement element, string attribute)
        {
            var value = (string)element.Attribute(attribute);
            if (string.IsNullOrWhiteSpace(value)) throw new InvalidDataException("A " + element.Name + " element lacks its " + attribute + ".");
            return value;
        }
    }

    public sealed partial class PlcTag
    {
        private string dataTypeName;
        private string logicalAddress = string.Empty;
        private bool externalAccessible;
        private bool externalVisible;
        private bool externalWritable;
        private MultilingualText comment;
        [NonSerialized] internal Dictionary<string, string> comments;

        public string DataTypeName
        {
            get => dataTypeName;
            set
            {
                if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A tag needs a data type.");
                dataTypeName = value.Trim();
                Changed();
            }
        }

        /// <summary>Stored as %I0.0, %QW4, %MD20: an area (I, Q, M) with a bit, or a size (B, W, D) and a byte; empty when none.</summary>
        public string LogicalAddress
        {
            get => logicalAddress;
            set
            {
                logicalAddress = TagRules.CanonicalAddress(value);
                Changed();
            }
        }

        public bool ExternalAccessible { get => externalAccessible; set { externalAccessible = value; Changed(); } }

        public bool ExternalVisible { get => externalVisible; set { externalVisible = value; Changed(); } }

        public bool ExternalWritable { get => externalWritable; set { externalWritable = value; Changed(); } }

        public MultilingualText Comment => comment ?? (comment = new MultilingualText(this));

        public void Delete()
        {
            var table = (PlcTagTable)Owner;
            table.tags.Remove(this);
            table.Changed();
        }
    }

    public sealed partial class PlcUserConstantComposition : Composition<PlcUserConstant>
    {
        internal PlcUserConstantComposition(EngineeringObject owner, List<PlcUserConstant> items) : base(owner, items)
        {
        }

        public PlcUserConstant Find(string name) => Items.FirstOrDefault(constant => PlcSoftware.SameName(constant.Name, name));

        /// <summary>A new constant is an Int of value 0; its name is unique among the software's tags and constants.</summary>
        public PlcUserConstant Create(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Contains("\"")) throw new ArgumentException("Invalid user constant name '" + name + "'.");
            if (TagRules.Taken(Owner.OwningSoftware, name, null)) throw new InvalidOperationException("A tag or user constant named '" + name + "' already exists.");
            return Add(new PlcUserConstant(name, "Int", "0"));
        }
    }

    [Serializable]
    public sealed partial class PlcUserConstant : EngineeringObject
    {
        private string name;
        private string dataTypeName;
        private string value;

        internal PlcUserConstant(string name, string dataTypeName, string value)
        {
            this.name = name;
            this.dataTypeName = dataTypeName;
            this.value = TagRules.CheckValue(dataTypeName, value);
        }

        public string Name
        {
            get => name;
            set
            {
                if (string.IsNullOrWhiteSpace(value) || value.Contains("\"")) throw new ArgumentException("Invalid user constant name '" + value + "'.");
                if (!PlcSoftware.SameName(value, name) && TagRules.Taken(OwningSoftware, value, null)) throw new InvalidOperationException("A tag or user constant named '" + value + "' already exists.");
                name = value;
                Changed();
            }
        }

        /// <summary>Changing the type keeps the value; the value is checked when it is written.</summary>
        public string DataTypeName
        {
            get => dataTypeName;
            set
            {
                if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A user constant needs a data type.");
                dataTypeName = value.Trim();
                Changed();
            }
        }

        public string Value
        {
            get => value;
            set
            {
                this.value = TagRules.CheckValue(dataTypeName, value);
                Changed();
            }
        }

        public void Delete()
        {
            var table = (PlcTagTable)Owner;
            table.constants.Remove(this);
            table.Changed();
        }
    }

    /// <summary>The rules tag tables share: symbol names, addresses, constant values.</summary>
    internal static class TagRules
    {
        private static readonly Regex Address = new Regex(@"^%?([IQM])([BWD]?)(\d+)(?:\.([0-7]))?$", RegexOptions.IgnoreCase);

        private static readonly Dictionary<string, Tuple<decimal, decimal>> Ranges = new Dictionary<string, Tuple<decimal, decimal>>(StringComparer.OrdinalIgnoreCase)
        {
            ["SInt"] = Tuple.Create(-128m, 127m), ["Int"] = Tuple.Create(-32768m, 32767m), ["DInt"] = Tuple.Create((decimal)int.MinValue, (decimal)int.MaxValue),
            ["LInt"] = Tuple.Create((decimal)long.MinValue, (decimal)long.MaxValue), ["USInt"] = Tuple.Create(0m, 255m), ["UInt"] = Tuple.Create(0m, 65535m),
            ["UDInt"] = Tuple.Create(0m, (decimal)uint.MaxValue), ["ULInt"] = Tuple.Create(0m, (decimal)ulong.MaxValue),
        };

        /// <summary>Tags and user constants share one name space in the PLC software; except is a table whose symbols are being replaced.</summary>
        internal static bool Taken(PlcSoftware software, string name, PlcTagTable except)
        {
            var tables = software.AllTagTables().Where(table => table != except);
            return tables.Any(table => table.tags.Any(tag => PlcSoftware.SameName(tag.Name, name)) || table.constants.Any(constant => PlcSoftware.SameName(constant.Name, name)));
        }

        internal static string CanonicalAddress(string address)
        {
            if (string.IsNullOrWhiteSpace(address)) return string.Empty;
            var match = Address.Match(address.Trim());
            if (!match.Success || (match.Groups[2].Length > 0) == match.Groups[4].Success) throw new ArgumentException("'" + address + "' is not a PLC tag address (for example %I0.0, %QW4, %MD20).");
            return "%" + match.Value.TrimStart('%').ToUpperInvariant();
        }

        /// <summary>Integers must lie in their type's range, Bool is TRUE or FALSE, Real/LReal a number; other types take any text.</summary>
        internal static string CheckValue(string dataType, string value)
        {
            var text = (value ?? string.Empty).Trim();
            var fits = text.Length > 0;
            if (Ranges.TryGetValue(dataType, out var range)) fits = decimal.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) && number >= range.Item1 && number <= range.Item2;
            else if (dataType.Equals("Bool", StringComparison.OrdinalIgnoreCase)) fits = text.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || text.Equals("FALSE", StringComparison.OrdinalIgnoreCase);
            else if (dataType.Equals("Real", StringComparison.OrdinalIgnoreCase) || dataType.Equals("LReal", StringComparison.OrdinalIgnoreCase)) fits = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
            if (!fits) throw new ArgumentException("'" + value + "' is not a value of data type " + dataType + ".");
            return text;
        }
    }
}
