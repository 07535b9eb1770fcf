// Stand-in for the engineering host's object services reached from PLC software: attributes of any engineering
// object (GetAttribute/GetAttributeInfos), showing an object in its editor, compiling (ICompilable),
// fingerprints and cross references. Every result is computed from the model's current state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;

namespace Siemens.Engineering
{
    public class EngineeringNotSupportedException : Exception
    {
        public EngineeringNotSupportedException(string message) : base(message)
        {
        }
    }

    public enum EngineeringAttributeAccessMode
    {
        None,
        Read,
        Write,
        ReadWrite,
    }

    public sealed class EngineeringAttributeInfo
    {
        public string Name { get; internal set; }

        public EngineeringAttributeAccessMode AccessMode { get; internal set; }
    }

    public abstract partial class EngineeringObject
    {
        /// <summary>The object's attributes are its public properties of simple types (text, numbers, flags, enums, times).</summary>
        public object GetAttribute(string name)
        {
            var property = AttributeProperties().FirstOrDefault(p => p.Name == name);
            if (property == null) throw new EngineeringNotSupportedException("The attribute '" + name + "' is not supported by " + GetType().Name + ".");
            return property.GetValue(this, null);
        }

        public IList<EngineeringAttributeInfo> GetAttributeInfos()
        {
            return AttributeProperties().Select(p => new EngineeringAttributeInfo
            {
                Name = p.Name,
                AccessMode = p.GetSetMethod() == null ? EngineeringAttributeAccessMode.Read : EngineeringAttributeAccessMode.ReadWrite,
            }).ToList();
        }

        private IEnumerable<PropertyInfo> AttributeProperties()
        {
            return GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0 && (p.PropertyType.IsPrimitive || p.PropertyType.IsEnum || p.PropertyType == typeof(string) || p.PropertyType == typeof(DateTime)));
        }

        internal T Own<T>(T child) where T : EngineeringObject
        {
            child.Owner = this;
            return child;
        }

        internal PlcSoftware OwningSoftware
        {
            get
            {
                var current = this;
                while (current != null && !(current is PlcSoftware)) current = current.Owner;
                return (PlcSoftware)current;
            }
        }

        internal static string NameOf(object item) => item.GetType().GetProperty("Name")?.GetValue(item, null) as string;

        /// <summary>The names from the PLC software down to this object: PLC_1/Program blocks/Motors/Motor.</summary>
        internal string ObjectPath
        {
            get
            {
                var names = new List<string>();
                for (var current = this; current != null; current = current is PlcSoftware ? null : current.Owner)
                {
                    if (NameOf(current) != null) names.Insert(0, NameOf(current));
                }
                return string.Join("/", names);
            }
        }
    }

    /// <summary>The editors a portal shows, kept in portals/&lt;pid&gt;.editors; a portal without user interface shows none.</summary>
    internal static class Editors
    {
        /// <summary>
        /// Unlike the host, which opens the object in an editor of the portal's user interface,
        /// this stub only adds a line holding the object's type name and path to the portal's
        /// .editors file, and skips the line if the file already has it.
        /// </summary>
        internal static void Show(EngineeringObject target)
        {
            var project = target.OwningProject;
            var portal = project?.Session == null ? null : TiaPortalProcess.Running().FirstOrDefault(process => process.Id == project.Session.ProcessId);
            if (portal == null) throw new InvalidOperationException("The object is not part of a project open in a portal.");
            if (portal.Mode == TiaPortalMode.WithoutUserInterface) throw new InvalidOperationException("The portal " + portal.Id + " runs without a user interface; no editor can be shown.");
            var file = Path.Combine(StandInStore.PortalsFolder, portal.Id + ".editors");
            var entry = target.GetType().Name + " " + target.ObjectPath;
            if (!File.Exists(file) || !File.ReadAllLines(file).Contains(entry)) File.AppendAllText(file, entry + "\n");
        }
    }
}

namespace Siemens.Engineering.Compiler
{
    public interface ICompilable
    {
        CompilerResult Compile();
    }

    public enum CompilerResultState
    {
        Success,
        Information,
        Warning,
        Error,
    }

    public sealed class CompilerResult
    {
        public CompilerResultState State { get; internal set; }

        public int ErrorCount { get; internal set; }

        public int WarningCount { get; internal set; }

        public IList<CompilerResultMessage> Messages { get; internal set; }
    }

    public sealed class CompilerResultMessage
    {
        public string Path { get; internal set; }

        public CompilerResultState State { get; internal set; }

        public string Description { get; internal set; }

        public int ErrorCount { get; internal set; }

        public int WarningCount { get; internal set; }

        public IList<CompilerResultMessage> Messages { get; internal set; }
    }

    /// <summary>
    /// The compile service of PLC software, block groups, blocks and types. It checks what the host's compiler
    /// checks across objects: every global operand, called block, instance FB and quoted data type must exist and
    /// fit its use. Objects without errors become consistent.
    /// </summary>
    [Serializable]
    internal sealed class Compilation : ICompilable
    {
        private static readonly Regex Quoted = new Regex("\"([^\"]+)\"");
        private readonly EngineeringObject target;

        internal Compilation(EngineeringObject target)
        {
            this.target = target;
        }

        public CompilerResult Compile()
        {
            var software = target.OwningSoftware;
            var objects = target is PlcSoftware ? software.AllTypes().Cast<EngineeringObject>().Concat(software.AllBlocks()).Concat(software.AllTagTables())
                : target is PlcBlockGroup group ? group.AllBlocks() : new[] { target };
            var messages = objects.ToList().Select(item => Check(software, item)).ToList();
            var errors = messages.Sum(message => message.ErrorCount);
            target.Changed();
            var state = errors > 0 ? CompilerResultState.Error : CompilerResultState.Success;
            // This stub never reports warnings or information: WarningCount stays 0, every
            // description says "0 warning(s)", and the state is only Success or Error. The host's
            // compiler also reports warnings.
            return new CompilerResult
            {
                State = state,
                ErrorCount = errors,
                Messages = new List<CompilerResultMessage> { Message(EngineeringObject.NameOf(target), errors, messages) },
            };
        }

        private static CompilerResultMessage Message(string path, int errors, IList<CompilerResultMessage> children)
        {
            return new CompilerResultMessage
            {
                Path = path,
                State = errors > 0 ? CompilerResultState.Error : CompilerResultState.Success,
                Description = errors + " error(s), 0 warning(s)",
                ErrorCount = errors,
                Messages = children,
            };
        }

        private static CompilerResultMessage Check(PlcSoftware software, EngineeringObject item)
        {
            var errors = Errors(software, item).Select(text => new CompilerResultMessage { Path = EngineeringObject.NameOf(item), State = CompilerResultState.Error, Description = text, ErrorCount = 1, Messages = new List<CompilerResultMessage>() }).ToList();
            if (item is PlcBlock block) block.IsConsistent = errors.Count == 0;
            if (item is PlcType type) type.IsConsistent = errors.Count == 0;
            return Message(item is PlcBlock numbered ? numbered.Name + " (" + numbered.NumberKind + numbered.Number + ")" : EngineeringObject.NameOf(item), errors.Count, errors);
        }

        private static IEnumerable<string> Errors(PlcSoftware software, EngineeringObject item)
        {
            var members = item is PlcBlock block ? block.members : item is PlcType type ? type.members : new List<PlcBlockMember>();
            foreach (var member in members)
            {
                foreach (Match quoted in Quoted.Matches(member.DataTypeName))
                {
                    var found = software.FindSymbol(quoted.Groups[1].Value);
                    if (!(found is PlcType || found is FB) || found == item) yield return "Member '" + member.Name + "': the data type \"" + quoted.Groups[1].Value + "\" is not defined.";
                }
            }
            if (item is InstanceDB instance && !(software.FindSymbol(instance.InstanceOfName) is FB)) yield return "The function block \"" + instance.InstanceOfName + "\" of this instance DB does not exist.";
            foreach (var use in (item as PlcBlock)?.AllUses() ?? new PlcCodeUse[0])
            {
                var found = software.FindSymbol(use.Symbol);
                if (found == null) yield return use.Location + ": \"" + use.Symbol + "\" is not defined.";
                else if (use.Access == "Call" && found is FB) yield return use.Location + ": the function block \"" + use.Symbol + "\" is called without an instance.";
                else if (use.Access == "Call" && !(found is FC || found is InstanceDB)) yield return use.Location + ": \"" + use.Symbol + "\" cannot be called.";
                else if (use.Access != "Call" && found is CodeBlock) yield return use.Location + ": the code block \"" + use.Symbol + "\" is no operand.";
            }
            foreach (var tag in (item as PlcTagTable)?.tags ?? new List<PlcTag>())
            {
                var quoted = Quoted.Match(tag.DataTypeName);
                if (quoted.Success && !(software.FindSymbol(quoted.Groups[1].Value) is PlcType)) yield return "Tag '" + tag.Name + "': the data type \"" + quoted.Groups[1].Value + "\" is not defined.";
            }
        }
    }
}

namespace Siemens.Engineering.SW
{
    public enum FingerprintId
    {
        Interface,
        Code,
        Properties,
    }

    public sealed class Fingerprint
    {
        public FingerprintId Id { get; internal set; }

        public string Name => Id.ToString();

        public string Value { get; internal set; }
    }

    /// <summary>Fingerprints of a block or type: hashes of its interface, code and properties, so any change shows.</summary>
    [Serializable]
    public sealed partial class FingerprintProvider
    {
        private readonly EngineeringObject target;

        internal FingerprintProvider(EngineeringObject target)
        {
            this.target = target;
        }

        public IList<Fingerprint> GetFingerprints()
        {
            var block = target as PlcBlock;
            var members = block?.members ?? ((PlcType)target).members;
            var parts = new Dictionary<FingerprintId, string>
            {
                [FingerprintId.Interface] = string.Join("\n", members.Select(m => m.Section + " " + m.Name + " : " + m.DataTypeName + " := " + m.StartValue)),
                [FingerprintId.Properties] = EngineeringObject.NameOf(target) + (block == null ? string.Empty : "|" + block.NumberKind + block.Number + "|" + block.ProgrammingLanguage),
            };
            if (block != null) parts[FingerprintId.Code] = block.Code + "\n" + string.Join("\n", block.AllUses().Select(use => use.Location + " " + use.Access + " " + use.Operand));
            using (var sha = SHA256.Create())
            {
                return parts.Select(part => new Fingerprint { Id = part.Key, Value = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(part.Value)).Select(b => b.ToString("x2"))) }).ToList();
            }
        }
    }
}

namespace Siemens.Engineering.CrossReference
{
    public enum CrossReferenceFilter
    {
        AllObjects,
        ObjectsWithReferences,
        ObjectsWithoutReferences,
        UnusedObjects,
    }

    public sealed class CrossReferenceResult
    {
        public IList<SourceObject> Sources { get; internal set; }
    }

    /// <summary>A referenced object of the PLC (block, PLC data type, tag) and who references it.</summary>
    public sealed class SourceObject
    {
        public string Name { get; internal set; }

        public string TypeName { get; internal set; }

        public string Path { get; internal set; }

        public string Device { get; internal set; }

        public string Address { get; internal set; }

        public IList<ReferenceObject> References { get; internal set; }
    }

    /// <summary>An object that uses the source, with every place it does so.</summary>
    public sealed class ReferenceObject
    {
        public string Name { get; internal set; }

        public string TypeName { get; internal set; }

        public string Path { get; internal set; }

        public string Device { get; internal set; }

        public string Address { get; internal set; }

        public IList<Location> Locations { get; internal set; }
    }

    public sealed class Location
    {
        public string Name { get; internal set; }

        public string Access { get; internal set; }

        public string ReferencedAs { get; internal set; }
    }

    /// <summary>
    /// Service of a PlcSoftware. Sources are its blocks, PLC data types and tags; references come from block code
    /// (Read/Write/Call), interfaces and type members (Type), instance DBs (Instance) and tag data types.
    /// Unused objects are objects nothing references, organization blocks excepted (the system starts those).
    /// </summary>
    [Serializable]
    public sealed partial class CrossReferenceService
    {
        private static readonly Regex Quoted = new Regex("\"([^\"]+)\"");
        private readonly PlcSoftware software;

        internal CrossReferenceService(PlcSoftware software)
        {
            this.software = software;
        }

        public CrossReferenceResult GetCrossReferences(CrossReferenceFilter filter)
        {
            var blocks = software.AllBlocks().ToList();
            var objects = software.AllTypes().Cast<EngineeringObject>().Concat(blocks).Concat(software.AllTags()).ToList();
            var uses = new List<Tuple<EngineeringObject, string, Location>>();
            foreach (var item in objects)
            {
                var members = item is PlcBlock block ? block.members : item is PlcType type ? type.members : new List<PlcBlockMember>();
                foreach (var member in members)
                {
                    foreach (Match quoted in Quoted.Matches(member.DataTypeName)) uses.Add(Tuple.Create(item, quoted.Groups[1].Value, new Location { Name = "Interface " + member.Name, Access = "Type", ReferencedAs = member.DataTypeName }));
                }
                if (item is InstanceDB instance) uses.Add(Tuple.Create(item, instance.InstanceOfName, new Location { Name = "Instance", Access = "Instance", ReferencedAs = "\"" + instance.InstanceOfName + "\"" }));
                if (item is PlcTag tag && Quoted.IsMatch(tag.DataTypeName)) uses.Add(Tuple.Create(item, Quoted.Match(tag.DataTypeName).Groups[1].Value, new Location { Name = "Data type", Access = "Type", ReferencedAs = tag.DataTypeName }));
                foreach (var use in (item as PlcBlock)?.AllUses() ?? new PlcCodeUse[0]) uses.Add(Tuple.Create(item, use.Symbol, new Location { Name = use.Location, Access = use.Access, ReferencedAs = use.Operand }));
            }
            var resolved = uses.Select(use => new { From = use.Item1, To = software.FindSymbol(use.Item2), At = use.Item3 }).Where(use => use.To != null).ToList();
            var sources = objects.Select(item => new { Item = item, Source = Describe<SourceObject>(item) }).ToList();
            foreach (var source in sources)
            {
                source.Source.References = resolved.Where(use => use.To == source.Item).GroupBy(use => use.From).Select(group =>
                {
                    var reference = Describe<ReferenceObject>(group.Key);
                    reference.Locations = group.Select(use => use.At).ToList();
                    return reference;
                }).ToList();
            }
            return new CrossReferenceResult
            {
                Sources = sources.Where(source => filter == CrossReferenceFilter.AllObjects
                    || (filter == CrossReferenceFilter.ObjectsWithReferences) == (source.Source.References.Count > 0)
                    && (filter != CrossReferenceFilter.UnusedObjects || !(source.Item is OB))).Select(source => source.Source).ToList(),
            };
        }

        private T Describe<T>(EngineeringObject item) where T : new()
        {
            var block = item as PlcBlock;
            var values = new Dictionary<string, string>
            {
                ["Name"] = EngineeringObject.NameOf(item),
                ["TypeName"] = block is GlobalDB ? "DB" : block is InstanceDB ? "Instance DB" : block != null ? block.NumberKind : item is PlcType ? "PLC data type" : "Tag",
                ["Path"] = item.Owner.ObjectPath,
                ["Device"] = software.Device?.Name,
                ["Address"] = block != null ? "%" + block.NumberKind + block.Number : (item as PlcTag)?.LogicalAddress,
            };
            var described = new T();
            foreach (var value in values) typeof(T).GetProperty(value.Key).SetValue(described, value.Value, null);
            return described;
        }
    }
}
