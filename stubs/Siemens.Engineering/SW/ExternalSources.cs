// Stand-in for the engineering host's external source files: a source file added to the PLC software and the
// blocks and PLC data types generated from it. The generator reads the structured-text source format:
// TYPE, DATA_BLOCK, FUNCTION_BLOCK, FUNCTION and ORGANIZATION_BLOCK units with their declaration sections
// (VAR_INPUT ... END_VAR, STRUCT ... END_STRUCT) and, after BEGIN, the code; a DATA_BLOCK naming an FB
// ("FB name" on its own line) is that FB's instance DB.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Types;

namespace Siemens.Engineering.SW.ExternalSources
{
    [Serializable]
    public sealed partial class PlcExternalSourceSystemGroup : EngineeringObject
    {
        internal List<PlcExternalSource> sources = new List<PlcExternalSource>();

        public string Name => "External source files";

        public PlcExternalSourceComposition ExternalSources => new PlcExternalSourceComposition(this, sources);
    }

    public sealed partial class PlcExternalSourceComposition : Composition<PlcExternalSource>
    {
        private static readonly string[] Extensions = { ".scl", ".db", ".udt", ".awl", ".stl" };

        internal PlcExternalSourceComposition(EngineeringObject owner, List<PlcExternalSource> items) : base(owner, items)
        {
        }

        public PlcExternalSource Find(string name) => Items.FirstOrDefault(source => PlcSoftware.SameName(source.Name, name));

        /// <summary>Adds the file's text as a source of that name (the project keeps its own copy).</summary>
        public PlcExternalSource CreateFromFile(string name, string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("The source file does not exist.", path);
            if (!Extensions.Contains(Path.GetExtension(path).ToLowerInvariant())) throw new NotSupportedException("'" + Path.GetFileName(path) + "' is not a source file (" + string.Join(", ", Extensions) + ").");
            if (string.IsNullOrWhiteSpace(name) || Find(name) != null) throw new InvalidOperationException("An external source named '" + name + "' already exists or the name is empty.");
            return Add(new PlcExternalSource { Name = name, Text = File.ReadAllText(path) });
        }
    }

    [Serializable]
    public sealed partial class PlcExternalSource : EngineeringObject
    {
        internal string Text;

        public string Name { get; internal set; }

        public void Delete()
        {
            var group = (PlcExternalSourceSystemGroup)Owner;
            group.sources.Remove(this);
            group.Changed();
        }

        /// <summary>
        /// Creates the source's types and blocks in the root groups; a block or type of the same name and kind is
        /// replaced (keeping its number). The whole source is read before anything changes.
        /// </summary>
        public void GenerateBlocksFromSource()
        {
            var software = OwningSoftware;
            var units = SourceUnit.Parse(Text).OrderBy(unit => Array.IndexOf(SourceUnit.Order, unit.Kind)).ToList();
            foreach (var unit in units)
            {
                var existing = software.FindSymbol(unit.Name);
                if (existing != null && existing.GetType() != unit.ModelType(software, units)) throw new InvalidOperationException("'" + unit.Name + "' already exists as a " + existing.GetType().Name + ".");
            }
            foreach (var unit in units) unit.Generate(software);
            Changed();
        }
    }

    /// <summary>One TYPE or block of a source text.</summary>
    internal sealed class SourceUnit
    {
        internal static readonly string[] Order = { "TYPE", "FUNCTION_BLOCK", "FUNCTION", "ORGANIZATION_BLOCK", "DATA_BLOCK" };

        private static readonly Regex Unit = new Regex(@"^[ \t]*(TYPE|DATA_BLOCK|FUNCTION_BLOCK|FUNCTION|ORGANIZATION_BLOCK)[ \t]+(""[^""\r\n]+""|\w+)([^\r\n]*)(.*?)^[ \t]*END_\1\b[ \t]*;?", RegexOptions.Multiline | RegexOptions.Singleline | RegexOptions.IgnoreCase);
        private static readonly Regex Section = new Regex(@"^(VAR_INPUT|VAR_OUTPUT|VAR_IN_OUT|VAR_TEMP|VAR_STAT|VAR\s+CONSTANT|VAR|STRUCT)\b", RegexOptions.IgnoreCase);
        private static readonly Regex Member = new Regex(@"^(""[^""]+""|\w+)\s*(\{[^}]*\})?\s*:\s*([^:;]+?)\s*(:=\s*([^;]+?))?\s*;?$");
        private static readonly Regex Operand = new Regex(@"(=>\s*)?""([^""]+)""((?:\s*\.\s*(?:""[^""]+""|\w+)|\s*\[[^\]]*\])*)\s*(\(|:=)?");
        private static readonly Regex Noise = new Regex(@"//[^\n]*|\(\*.*?\*\)|/\*.*?\*/|'(?:[^']|'')*'", RegexOptions.Singleline);

        internal string Kind;
        internal string Name;
        internal string InstanceOf;
        internal List<PlcBlockMember> Members = new List<PlcBlockMember>();
        internal string Code = string.Empty;
        internal List<PlcCodeUse> Uses = new List<PlcCodeUse>();

        internal static List<SourceUnit> Parse(string text)
        {
            var clean = Noise.Replace(text, match => Regex.Replace(match.Value, @"[^\n]", " "));
            var units = new List<SourceUnit>();
            var rest = Unit.Replace(clean, match =>
            {
                units.Add(Read(match, text));
                return string.Empty;
            });
            var stray = rest.Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.Length > 0);
            if (stray != null) throw new InvalidDataException("The source has text outside a block or an unterminated block: '" + stray + "'.");
            if (units.Count == 0) throw new InvalidDataException("The source holds no block or type.");
            var twice = units.GroupBy(unit => unit.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(group => group.Count() > 1);
            if (twice != null) throw new InvalidDataException("The source defines '" + twice.Key + "' twice.");
            return units;
        }

        /// <summary>Reads a unit from the text with comments and strings blanked; its code is kept from the original text (same positions).</summary>
        private static SourceUnit Read(Match match, string original)
        {
            var unit = new SourceUnit { Kind = match.Groups[1].Value.ToUpperInvariant(), Name = match.Groups[2].Value.Trim('"') };
            var body = match.Groups[4].Value;
            var begin = Regex.Match(body, @"^[ \t]*BEGIN[ \t\r]*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            var declarations = begin.Success ? body.Substring(0, begin.Index) : body;
            if (unit.Kind == "FUNCTION")
            {
                var returns = Regex.Match(match.Groups[3].Value, @"^\s*:\s*(\S+)");
                unit.Members.Add(new PlcBlockMember { Section = "Return", Name = "Ret_Val", DataTypeName = returns.Success ? returns.Groups[1].Value : "Void" });
            }
            string section = null;
            var depth = 0;
            foreach (var line in declarations.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                var opens = Section.Match(line);
                if (section == null && opens.Success)
                {
                    section = SectionName(opens.Value);
                    continue;
                }
                if (section == null)
                {
                    // Outside a declaration section, only a DATA_BLOCK's quoted FB name is kept,
                    // so block attributes, TITLE and VERSION lines have no effect in this stub,
                    // while TIA Portal applies them to the generated block.
                    if (unit.Kind == "DATA_BLOCK" && line.StartsWith("\"")) unit.InstanceOf = line.Trim('"', ' ', ';');
                    continue;
                }
                if (Regex.IsMatch(line, @"^END_(VAR|STRUCT)\b", RegexOptions.IgnoreCase))
                {
                    if (depth == 0) section = null;
                    else depth--;
                    continue;
                }
                var member = Member.Match(line);
                if (!member.Success) throw new InvalidDataException("'" + unit.Name + "': cannot read the declaration '" + line + "'.");
                // The brace attributes of a member (group 2) are dropped in this stub, whereas TIA
                // Portal keeps them as attributes of that member.
                if (depth == 0) unit.Members.Add(new PlcBlockMember { Section = section, Name = member.Groups[1].Value.Trim('"'), DataTypeName = member.Groups[3].Value, StartValue = member.Groups[5].Success ? member.Groups[5].Value : null });
                if (member.Groups[3].Value.Equals("Struct", StringComparison.OrdinalIgnoreCase)) depth++;
            }
            if (section != null) throw new InvalidDataException("'" + unit.Name + "': a declaration section is not closed.");
            // A DATA_BLOCK's part after BEGIN is dropped here, so its value assignments are lost;
            // TIA Portal takes them as the data block's values.
            if (unit.Kind == "DATA_BLOCK" || unit.Kind == "TYPE" || !begin.Success) return unit;
            var start = begin.Index + begin.Length + 1;
            var code = start < body.Length ? body.Substring(start) : string.Empty;
            unit.Code = original.Substring(match.Groups[4].Index + start, code.Length);
            foreach (Match use in Operand.Matches(code))
            {
                var access = use.Groups[4].Value == "(" ? "Call" : use.Groups[4].Value == ":=" || use.Groups[1].Success ? "Write" : "Read";
                var line = code.Substring(0, use.Index).Count(c => c == '\n') + 1;
                unit.Uses.Add(new PlcCodeUse { Operand = ("\"" + use.Groups[2].Value + "\"" + use.Groups[3].Value).Trim(), Symbol = use.Groups[2].Value, Access = access, Location = "Line " + line });
            }
            return unit;
        }

        private static string SectionName(string keyword)
        {
            switch (Regex.Replace(keyword.ToUpperInvariant(), @"\s+", " "))
            {
                case "VAR_INPUT": return "Input";
                case "VAR_OUTPUT": return "Output";
                case "VAR_IN_OUT": return "InOut";
                case "VAR_TEMP": return "Temp";
                case "VAR CONSTANT": return "Constant";
                default: return "Static";
            }
        }

        /// <summary>The model class this unit becomes; a DATA_BLOCK naming an FB (of the software or this source) is an instance DB.</summary>
        internal Type ModelType(PlcSoftware software, List<SourceUnit> all)
        {
            switch (Kind)
            {
                case "TYPE": return typeof(PlcType);
                case "FUNCTION_BLOCK": return typeof(FB);
                case "FUNCTION": return typeof(FC);
                case "ORGANIZATION_BLOCK": return typeof(OB);
            }
            if (InstanceOf == null) return typeof(GlobalDB);
            if (software.FindSymbol(InstanceOf) is FB || all.Any(unit => unit.Kind == "FUNCTION_BLOCK" && PlcSoftware.SameName(unit.Name, InstanceOf))) return typeof(InstanceDB);
            throw new InvalidDataException("The data block '" + Name + "' names '" + InstanceOf + "', which is no function block.");
        }

        internal void Generate(PlcSoftware software)
        {
            if (Kind == "TYPE")
            {
                var type = software.AllTypes().FirstOrDefault(t => PlcSoftware.SameName(t.Name, Name)) ?? software.TypeGroup.Types.Insert(Name);
                type.members = Members;
                type.IsConsistent = false;
                return;
            }
            var block = software.AllBlocks().FirstOrDefault(b => PlcSoftware.SameName(b.Name, Name));
            if (block == null)
            {
                var blocks = software.BlockGroup.Blocks;
                switch (Kind)
                {
                    case "FUNCTION_BLOCK": block = blocks.Insert(new FB(), Name, true, 0); break;
                    case "FUNCTION": block = blocks.Insert(new FC(), Name, true, 0); break;
                    case "ORGANIZATION_BLOCK": block = blocks.Insert(new OB(), Name, true, 0); break;
                    default:
                        block = InstanceOf == null ? (PlcBlock)blocks.CreateGlobalDB(Name, true, 0) : blocks.CreateInstanceDB(Name, true, 0, InstanceOf);
                        break;
                }
            }
            if (block is InstanceDB instance) instance.InstanceOfName = software.AllBlocks().OfType<FB>().First(fb => PlcSoftware.SameName(fb.Name, InstanceOf)).Name;
            // Every generated code block becomes SCL in this stub, even from a .awl or .stl file,
            // whereas TIA Portal generates STL blocks from STL sources.
            if (block is CodeBlock code && code.ProgrammingLanguage != ProgrammingLanguage.SCL) code.ProgrammingLanguage = ProgrammingLanguage.SCL;
            block.members = Members;
            block.Code = Code;
            block.uses = Uses;
            block.IsConsistent = false;
        }
    }
}
