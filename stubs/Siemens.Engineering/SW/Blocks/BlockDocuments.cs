// Stand-in for the engineering host's block exchange: the XML document of a block or PLC data type
// (Export/Import: Document, Engineering stamp, SW.Blocks.<kind> or SW.Types.PlcStruct with its AttributeList
// and, for code blocks, an ObjectList of SW.Blocks.CompileUnit networks) and, from V20 on, the SIMATIC SD
// document pair of a block (ExportAsDocuments/ImportFromDocuments): <base>.s7dcl holds its declaration and
// code in the source format the external sources use, <base>.s7res its number, language and networks.
// Imported networks are kept as written; the operands they use are read from them for compile and cross references.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Types;

namespace Siemens.Engineering.SW.Blocks
{
    public enum ImportDocumentOptions
    {
        None,
        Override,
    }

    public abstract partial class PlcBlock
    {
        private static readonly string[] Kinds = { "FB", "FC", "OB", "GlobalDB", "InstanceDB" };
        private static readonly Regex Global = new Regex(@"""([^""]+)""((?:\.(?:""[^""]+""|\w+))*)");

        /// <summary>Code taken from a document is its networks' XML; code from a source is text.</summary>
        private bool HasNetworks => Code != null && Code.StartsWith("<");

        /// <summary>
        /// The options argument is ignored here, whereas in Openness ExportOptions.WithDefaults and
        /// ExportOptions.WithReadOnly add default-valued and read-only attributes to the exported
        /// document.
        /// </summary>
        public void Export(FileInfo path, ExportOptions options)
        {
            if (File.Exists(path.FullName)) throw new IOException("The file '" + path.FullName + "' already exists.");
            var attributes = BlockDocument.Attributes(Name, members);
            if (this is InstanceDB instance) attributes.Add(new XElement("InstanceOfName", instance.InstanceOfName));
            attributes.Add(new XElement("Number", Number), new XElement("ProgrammingLanguage", ProgrammingLanguage));
            BlockDocument.Save(path, new XElement("SW.Blocks." + GetType().Name, new XAttribute("ID", 0), attributes, Networks()));
        }

        /// <summary>Writes &lt;baseName&gt;.s7dcl and &lt;baseName&gt;.s7res into the directory (SIMATIC SD, V20 and later).</summary>
        public void ExportAsDocuments(DirectoryInfo directory, string baseName)
        {
            BlockDocument.RequireDocuments();
            if (!directory.Exists) throw new DirectoryNotFoundException("The directory does not exist: " + directory.FullName);
            if (string.IsNullOrWhiteSpace(baseName) || baseName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new ArgumentException("Invalid document base name '" + baseName + "'.");
            File.WriteAllText(Path.Combine(directory.FullName, baseName + ".s7dcl"), Source());
            new XDocument(new XElement("Resources", new XAttribute("Number", Number), new XAttribute("ProgrammingLanguage", ProgrammingLanguage),
                HasNetworks ? XElement.Parse("<ObjectList>" + Code + "</ObjectList>") : null)).Save(Path.Combine(directory.FullName, baseName + ".s7res"));
        }

        /// <summary>The networks of the document: as imported, or one SCL network made from source code.</summary>
        private XElement Networks()
        {
            if (HasNetworks) return XElement.Parse("<ObjectList>" + Code + "</ObjectList>");
            if (string.IsNullOrEmpty(Code)) return null;
            var text = new XElement("StructuredText");
            var lines = Code.Replace("\r", string.Empty).TrimEnd('\n').Split('\n');
            for (var index = 0; index < lines.Length; index++)
            {
                if (index > 0) text.Add(new XElement("NewLine"));
                var line = lines[index].TrimStart();
                if (lines[index].Length > line.Length) text.Add(new XElement("Blank", new XAttribute("Num", lines[index].Length - line.Length)));
                var at = 0;
                foreach (Match operand in Global.Matches(line))
                {
                    if (operand.Index > at) text.Add(new XElement("Token", new XAttribute("Text", line.Substring(at, operand.Index - at))));
                    var components = new[] { operand.Groups[1].Value }.Concat(operand.Groups[2].Value.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries));
                    text.Add(new XElement("Access", new XAttribute("Scope", "GlobalVariable"), new XElement("Symbol", components.Select(c => new XElement("Component", new XAttribute("Name", c.Trim('"')))))));
                    at = operand.Index + operand.Length;
                }
                if (at < line.Length) text.Add(new XElement("Token", new XAttribute("Text", line.Substring(at))));
            }
            return new XElement("ObjectList", new XElement("SW.Blocks.CompileUnit", new XAttribute("ID", 1), new XAttribute("CompositionName", "CompileUnits"),
                new XElement("AttributeList", new XElement("NetworkSource", text), new XElement("ProgrammingLanguage", "SCL"))));
        }

        /// <summary>The block in the source format: declaration sections, then its code after BEGIN.</summary>
        private string Source()
        {
            var kind = this is FB ? "FUNCTION_BLOCK" : this is FC ? "FUNCTION" : this is OB ? "ORGANIZATION_BLOCK" : "DATA_BLOCK";
            var text = new StringBuilder(kind + " \"" + Name + "\"" + (this is FC ? " : " + (members.FirstOrDefault(m => m.Section == "Return")?.DataTypeName ?? "Void") : string.Empty) + "\n");
            if (this is InstanceDB instance) text.Append("\"" + instance.InstanceOfName + "\"\n");
            foreach (var section in members.Where(m => m.Section != "Return").GroupBy(m => m.Section))
            {
                text.Append("   " + BlockDocument.Keyword(section.Key) + "\n");
                foreach (var member in section) text.Append("      " + (Regex.IsMatch(member.Name, @"^\w+$") ? member.Name : "\"" + member.Name + "\"") + " : " + member.DataTypeName + (member.StartValue == null ? string.Empty : " := " + member.StartValue) + ";\n");
                text.Append("   END_VAR\n");
            }
            text.Append("BEGIN\n");
            if (!HasNetworks && !string.IsNullOrEmpty(Code)) text.Append(Code.EndsWith("\n") ? Code : Code + "\n");
            return text.Append("END_" + kind + "\n").ToString();
        }

        /// <summary>A new block of a kind (FB, FC, OB, GlobalDB, InstanceDB) with its interface, language and code.</summary>
        internal static PlcBlock Create(string kind, string instanceOf, string language, List<PlcBlockMember> interfaceMembers, XElement networks, string code, List<PlcCodeUse> codeUses)
        {
            if (!Kinds.Contains(kind)) throw new InvalidDataException("'" + kind + "' is no block kind.");
            var block = kind == "FB" ? new FB() : kind == "FC" ? new FC() : kind == "OB" ? new OB() : kind == "GlobalDB" ? (PlcBlock)new GlobalDB() : new InstanceDB { InstanceOfName = instanceOf };
            if (!Enum.TryParse(language, out ProgrammingLanguage parsed) || (parsed == ProgrammingLanguage.DB) != block is DataBlock || (parsed == ProgrammingLanguage.ProDiag && !(block is FB))) throw new InvalidDataException("The language '" + language + "' is not possible for a " + kind + ".");
            block.language = parsed;
            block.members = interfaceMembers;
            block.Code = networks != null && networks.HasElements ? string.Concat(networks.Nodes()) : code;
            block.uses = networks != null && networks.HasElements ? BlockDocument.Uses(networks) : codeUses ?? new List<PlcCodeUse>();
            return block;
        }
    }

    public sealed partial class PlcBlockComposition
    {
        /// <summary>Imports a block document; Override replaces a block of the same name and kind wherever it is in the software.</summary>
        public IList<PlcBlock> Import(FileInfo path, ImportOptions options)
        {
            var element = BlockDocument.Load(path, "SW.Blocks.");
            var attributes = element.Element("AttributeList");
            var block = PlcBlock.Create(element.Name.LocalName.Substring("SW.Blocks.".Length), (string)attributes.Element("InstanceOfName"), BlockDocument.Text(attributes, "ProgrammingLanguage"),
                BlockDocument.Members(attributes), element.Element("ObjectList"), null, null);
            return new List<PlcBlock> { Place(block, BlockDocument.Text(attributes, "Name"), (int?)attributes.Element("Number") ?? 0, options == ImportOptions.Override) };
        }

        /// <summary>Imports the SIMATIC SD pair &lt;baseName&gt;.s7dcl + &lt;baseName&gt;.s7res (V20 and later).</summary>
        public IList<PlcBlock> ImportFromDocuments(DirectoryInfo directory, string baseName, ImportDocumentOptions options)
        {
            BlockDocument.RequireDocuments();
            var files = new[] { ".s7dcl", ".s7res" }.Select(extension => Path.Combine(directory.FullName, baseName + extension)).ToArray();
            var missing = files.FirstOrDefault(file => !File.Exists(file));
            if (missing != null) throw new FileNotFoundException("The document pair is incomplete: '" + missing + "' does not exist.", missing);
            var units = SourceUnit.Parse(File.ReadAllText(files[0]));
            if (units.Count != 1 || units[0].Kind == "TYPE") throw new InvalidDataException("'" + Path.GetFileName(files[0]) + "' must declare exactly one block.");
            var unit = units[0];
            var resources = XDocument.Load(files[1]).Root;
            var kind = unit.Kind == "FUNCTION_BLOCK" ? "FB" : unit.Kind == "FUNCTION" ? "FC" : unit.Kind == "ORGANIZATION_BLOCK" ? "OB" : unit.InstanceOf == null ? "GlobalDB" : "InstanceDB";
            var language = (string)resources.Attribute("ProgrammingLanguage") ?? (unit.Kind == "DATA_BLOCK" ? "DB" : "SCL");
            var block = PlcBlock.Create(kind, unit.InstanceOf, language, unit.Members, resources.Element("ObjectList"), unit.Code, unit.Uses);
            return new List<PlcBlock> { Place(block, unit.Name, (int?)resources.Attribute("Number") ?? 0, options == ImportDocumentOptions.Override) };
        }

        /// <summary>
        /// Adds an imported block under its name and number; without a number, or with one another block holds,
        /// it takes the next free one. A block of that name is refused, or with replace taken out of the software
        /// (it must be of the same kind); everything is checked before anything changes.
        /// </summary>
        private PlcBlock Place(PlcBlock block, string name, int number, bool replace)
        {
            var software = Owner.OwningSoftware;
            if (block is InstanceDB instance && !software.AllBlocks().OfType<FB>().Any(fb => PlcSoftware.SameName(fb.Name, instance.InstanceOfName))) throw new InvalidOperationException("The function block '" + instance.InstanceOfName + "' does not exist.");
            var existing = software.AllBlocks().FirstOrDefault(other => PlcSoftware.SameName(other.Name, name));
            if (existing != null && (!replace || existing.GetType() != block.GetType())) throw new InvalidOperationException("'" + name + "' already exists as a " + existing.GetType().Name + (replace ? "." : "; import with Override to replace it."));
            number = number == 0 && existing != null ? existing.Number : number;
            if (software.AllBlocks().Any(other => other != existing && other.NumberKind == block.NumberKind && other.Number == number)) number = 0;
            existing?.Delete();
            return Insert(block, name, number == 0, number);
        }
    }

    /// <summary>Reading and writing the parts of block and type documents.</summary>
    internal static class BlockDocument
    {
        private static readonly string[] Sections = { "Input", "Output", "InOut", "Static", "Temp", "Constant", "Return" };

        internal static void RequireDocuments()
        {
            if (StandInStore.Major < 20) throw new EngineeringNotSupportedException("SIMATIC SD documents need V20 or later; this engineering host is " + StandInStore.Version + ".");
        }

        internal static string Keyword(string section)
        {
            switch (section)
            {
                case "Input": return "VAR_INPUT";
                case "Output": return "VAR_OUTPUT";
                case "InOut": return "VAR_IN_OUT";
                case "Temp": return "VAR_TEMP";
                case "Constant": return "VAR CONSTANT";
                default: return "VAR";
            }
        }

        internal static XElement Attributes(string name, List<PlcBlockMember> members)
        {
            var sections = Sections.Select(section => members.Where(member => member.Section == section).ToList()).Where(list => list.Count > 0).ToList();
            // The Interface and Sections elements are written here with no XML namespace, whereas
            // real block documents declare an interface namespace on Sections.
            return new XElement("AttributeList",
                sections.Count == 0 ? null : new XElement("Interface", new XElement("Sections", sections.Select(list => new XElement("Section", new XAttribute("Name", list[0].Section),
                    list.Select(member => new XElement("Member", new XAttribute("Name", member.Name), new XAttribute("Datatype", member.DataTypeName), member.StartValue == null ? null : new XElement("StartValue", member.StartValue))))))),
                new XElement("Name", name));
        }

        internal static void Save(FileInfo path, XElement element)
        {
            // The document here holds only the Engineering element and the object, whereas real
            // exports also carry a DocumentInfo element.
            new XDocument(new XElement("Document", new XElement("Engineering", new XAttribute("version", StandInStore.Version)), element)).Save(path.FullName);
        }

        /// <summary>The document's object element of the expected kind (SW.Blocks.* or SW.Types.*).</summary>
        internal static XElement Load(FileInfo path, string prefix)
        {
            var root = XDocument.Load(path.FullName).Root;
            var element = root.Name == "Document" ? root.Elements().FirstOrDefault(e => e.Name.LocalName.StartsWith(prefix)) : null;
            if (element?.Element("AttributeList") == null) throw new InvalidDataException("'" + path.Name + "' is no " + (prefix == "SW.Blocks." ? "block" : "PLC data type") + " document.");
            return element;
        }

        internal static string Text(XElement attributes, string name)
        {
            var value = (string)attributes.Element(name);
            if (string.IsNullOrWhiteSpace(value)) throw new InvalidDataException("The document lacks its " + name + ".");
            return value.Trim();
        }

        internal static List<PlcBlockMember> Members(XElement attributes)
        {
            // Element names are matched without a namespace. A document whose Sections carry the
            // namespace that real exports give them therefore yields no members here.
            return attributes.Elements("Interface").Elements("Sections").Elements("Section").SelectMany(section => section.Elements("Member").Select(member => new PlcBlockMember
            {
                Section = (string)section.Attribute("Name"),
                Name = (string)member.Attribute("Name") ?? throw new InvalidDataException("A Member lacks its Name."),
                DataTypeName = (string)member.Attribute("Datatype") ?? throw new InvalidDataException("The member '" + (string)member.Attribute("Name") + "' lacks its Datatype."),
                StartValue = (string)member.Element("StartValue"),
            })).ToList();
        }

        /// <summary>
        /// The global operands the networks use: SCL networks are read as code text; in graphical networks an
        /// operand wired to a coil is written, other operands are read, and calls of functions are calls.
        /// </summary>
        internal static List<PlcCodeUse> Uses(XElement networks)
        {
            var uses = new List<PlcCodeUse>();
            var number = 0;
            // CompileUnit, NetworkSource, StructuredText and the graphical parts are looked up by
            // unqualified names. In real exports the network contents sit in their own namespaces,
            // so those contents would yield no uses here.
            foreach (var source in networks.Elements("SW.Blocks.CompileUnit").Select(unit => unit.Element("AttributeList")?.Element("NetworkSource")))
            {
                var location = "Network " + ++number;
                var text = source?.Element("StructuredText");
                if (text != null)
                {
                    var code = string.Concat(text.Elements().Select(Piece));
                    foreach (var use in SourceUnit.Parse("FUNCTION_BLOCK \"Network\"\nBEGIN\n" + code + "\nEND_FUNCTION_BLOCK\n")[0].Uses)
                    {
                        use.Location = location + " " + use.Location;
                        uses.Add(use);
                    }
                    continue;
                }
                if (source == null) continue;
                var coils = source.Descendants("Part").Where(part => ((string)part.Attribute("Name")).EndsWith("Coil")).Select(part => (string)part.Attribute("UId")).ToList();
                var written = source.Descendants("Wire").Where(wire => wire.Elements("NameCon").Any(con => (string)con.Attribute("Name") == "operand" && coils.Contains((string)con.Attribute("UId"))))
                    .SelectMany(wire => wire.Elements("IdentCon").Select(con => (string)con.Attribute("UId"))).ToList();
                foreach (var access in source.Descendants("Access").Where(access => (string)access.Attribute("Scope") == "GlobalVariable"))
                {
                    var components = access.Elements("Symbol").Elements("Component").Select(component => (string)component.Attribute("Name")).ToList();
                    uses.Add(new PlcCodeUse { Operand = "\"" + components[0] + "\"" + string.Concat(components.Skip(1).Select(c => "." + c)), Symbol = components[0], Access = written.Contains((string)access.Attribute("UId")) ? "Write" : "Read", Location = location });
                }
                foreach (var call in source.Descendants("CallInfo").Where(call => (string)call.Attribute("BlockType") != "FB"))
                {
                    uses.Add(new PlcCodeUse { Operand = "\"" + (string)call.Attribute("Name") + "\"", Symbol = (string)call.Attribute("Name"), Access = "Call", Location = location });
                }
            }
            return uses;
        }

        private static string Piece(XElement piece)
        {
            var count = (int?)piece.Attribute("Num") ?? 1;
            var components = piece.Elements("Symbol").Elements("Component").Select(component => (string)component.Attribute("Name")).ToList();
            switch (piece.Name.LocalName)
            {
                case "Token": return (string)piece.Attribute("Text");
                case "Blank": return new string(' ', count);
                case "NewLine": return new string('\n', count);
                case "Access" when components.Count > 0:
                    return (string)piece.Attribute("Scope") == "GlobalVariable" ? "\"" + components[0] + "\"" + string.Concat(components.Skip(1).Select(c => "." + c)) : "#" + string.Join(".", components);
                default: return (string)piece.Element("Constant")?.Element("ConstantValue") ?? string.Empty;
            }
        }
    }
}

namespace Siemens.Engineering.SW.Types
{
    public sealed partial class PlcType
    {
        /// <summary>
        /// As in the block export, options is ignored here, unlike Openness, where WithDefaults and
        /// WithReadOnly change what is written.
        /// </summary>
        public void Export(FileInfo path, ExportOptions options)
        {
            if (File.Exists(path.FullName)) throw new IOException("The file '" + path.FullName + "' already exists.");
            Blocks.BlockDocument.Save(path, new XElement("SW.Types.PlcStruct", new XAttribute("ID", 0), Blocks.BlockDocument.Attributes(Name, members)));
        }
    }

    public sealed partial class PlcTypeComposition
    {
        /// <summary>Imports a PLC data type document; Override replaces a type of the same name wherever it is in the software.</summary>
        public IList<PlcType> Import(FileInfo path, ImportOptions options)
        {
            var attributes = Blocks.BlockDocument.Load(path, "SW.Types.").Element("AttributeList");
            var name = Blocks.BlockDocument.Text(attributes, "Name");
            var members = Blocks.BlockDocument.Members(attributes);
            var existing = Owner.OwningSoftware.AllTypes().FirstOrDefault(type => PlcSoftware.SameName(type.Name, name));
            if (existing != null && options != ImportOptions.Override) throw new InvalidOperationException("The PLC data type '" + name + "' already exists; import with Override to replace it.");
            existing?.Delete();
            var created = Insert(name);
            created.members = members;
            created.Changed();
            return new List<PlcType> { created };
        }
    }
}
