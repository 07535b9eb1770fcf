// Stand-in for the engineering host's program blocks: block groups, the blocks (OB, FB, FC, global and instance
// DBs) with their number, language, interface and code, and the ProDiag supervisions of ProDiag FBs.
// A block's code is kept as written (Code) plus the operands it uses (Uses), from which compile and cross
// references are computed (SW/Services.cs); external sources (SW/ExternalSources.cs) fill both.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.SW;

namespace Siemens.Engineering.SW.Blocks
{
    /// <summary>
    /// Only seven languages are listed here; the Openness enum has more values, for example F_LAD
    /// and F_FBD for fail-safe blocks.
    /// </summary>
    public enum ProgrammingLanguage
    {
        LAD,
        FBD,
        STL,
        SCL,
        GRAPH,
        DB,
        ProDiag,
    }

    [Serializable]
    public abstract partial class PlcBlockGroup : EngineeringObject
    {
        internal List<PlcBlock> blocks = new List<PlcBlock>();
        internal List<PlcBlockUserGroup> groups = new List<PlcBlockUserGroup>();

        public string Name { get => name; set => SetName(value); }

        public PlcBlockComposition Blocks => new PlcBlockComposition(this, blocks);

        public PlcBlockUserGroupComposition Groups => new PlcBlockUserGroupComposition(this, groups);

        internal IEnumerable<PlcBlock> AllBlocks() => blocks.Concat(groups.SelectMany(group => group.AllBlocks()));
    }

    [Serializable]
    public sealed partial class PlcBlockSystemGroup : PlcBlockGroup
    {
        internal PlcBlockSystemGroup()
        {
            Name = "Program blocks";
            Services.Add(new Compilation(this));
        }
    }

    [Serializable]
    public sealed partial class PlcBlockUserGroup : PlcBlockGroup
    {
    }

    public sealed partial class PlcBlockUserGroupComposition : Composition<PlcBlockUserGroup>
    {
        internal PlcBlockUserGroupComposition(EngineeringObject owner, List<PlcBlockUserGroup> items) : base(owner, items)
        {
        }

        public PlcBlockUserGroup Find(string name) => Items.FirstOrDefault(group => PlcSoftware.SameName(group.Name, name));

        public PlcBlockUserGroup Create(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || Find(name) != null) throw new InvalidOperationException("A block group named '" + name + "' already exists here or the name is empty.");
            var group = new PlcBlockUserGroup { Name = name };
            group.Services.Add(new Compilation(group));
            return Add(group);
        }
    }

    public sealed partial class PlcBlockComposition : Composition<PlcBlock>
    {
        internal PlcBlockComposition(EngineeringObject owner, List<PlcBlock> items) : base(owner, items)
        {
        }

        public PlcBlock Find(string name) => Items.FirstOrDefault(block => PlcSoftware.SameName(block.Name, name));

        public GlobalDB CreateGlobalDB(string name, bool isAutoNumbered, int number) => Insert(new GlobalDB(), name, isAutoNumbered, number);

        public InstanceDB CreateInstanceDB(string name, bool isAutoNumbered, int number, string instanceOfName)
        {
            var fb = Owner.OwningSoftware.AllBlocks().OfType<FB>().FirstOrDefault(block => PlcSoftware.SameName(block.Name, instanceOfName));
            if (fb == null) throw new InvalidOperationException("The function block '" + instanceOfName + "' does not exist.");
            return Insert(new InstanceDB { InstanceOfName = fb.Name }, name, isAutoNumbered, number);
        }

        /// <summary>Names are unique among the software's blocks and types; numbers among its blocks of one kind (DBs share theirs).</summary>
        internal T Insert<T>(T block, string name, bool isAutoNumbered, int number) where T : PlcBlock
        {
            var software = Owner.OwningSoftware;
            software.RefuseTakenBlockName(name);
            var taken = software.AllBlocks().Where(other => other.NumberKind == block.NumberKind).ToDictionary(other => other.Number, other => other.Name);
            if (block is DataBlock) foreach (var to in software.TechnologicalObjectGroup.objects) taken[to.Number] = to.Name;
            if (isAutoNumbered)
            {
                number = block is OB ? 123 : 1;
                while (taken.ContainsKey(number)) number++;
            }
            else if (number < 1 || taken.ContainsKey(number))
            {
                throw new InvalidOperationException("The number " + block.NumberKind + number + " is invalid or already used" + (taken.ContainsKey(number) ? " by '" + taken[number] + "'." : "."));
            }
            block.Name = name;
            block.Number = number;
            block.IsAutoNumbered = isAutoNumbered;
            block.Services.Add(new Compilation(block));
            block.Services.Add(new FingerprintProvider(block));
            block.Services.Add(new PlcBlockProtectionProvider { Block = block });
            return (T)Add(block);
        }
    }

    /// <summary>One declared member of a block's or type's interface (Section: Input, Output, InOut, Static, Temp, Constant, Return).</summary>
    [Serializable]
    public sealed class PlcBlockMember
    {
        internal string Section;
        internal string Name;
        internal string DataTypeName;
        internal string StartValue;
    }

    /// <summary>An operand the block's code uses: the text as written ("Tank".Level), the global name it starts with, Read/Write/Call and where.</summary>
    [Serializable]
    public sealed class PlcCodeUse
    {
        internal string Operand;
        internal string Symbol;
        internal string Access;
        internal string Location;

        /// <summary>The global name an operand starts with: "Tank".Level gives Tank.</summary>
        internal static string SymbolOf(string operand)
        {
            var text = operand.Trim();
            return text.StartsWith("\"") ? text.Substring(1).Split('"')[0] : text.Split('.', '[')[0];
        }
    }

    [Serializable]
    public abstract partial class PlcBlock : EngineeringObject
    {
        internal List<PlcBlockMember> members = new List<PlcBlockMember>();
        internal List<PlcCodeUse> uses = new List<PlcCodeUse>();
        internal string Code;
        private ProgrammingLanguage language;

        public string Name { get => name; set => SetName(value); }

        public int Number { get; internal set; }

        public bool IsAutoNumbered { get; internal set; }

        public bool IsConsistent { get; internal set; }

        public bool IsKnowHowProtected { get; internal set; }

        public ProgrammingLanguage ProgrammingLanguage
        {
            get => this is DataBlock ? ProgrammingLanguage.DB : language;
            set
            {
                if (this is DataBlock || value == ProgrammingLanguage.DB || (value == ProgrammingLanguage.ProDiag && !(this is FB))) throw new NotSupportedException("The language " + value + " is not possible for the " + GetType().Name + " '" + Name + "'.");
                language = value;
                IsConsistent = false;
                Changed();
            }
        }

        /// <summary>The kind a block number belongs to: OB, FB, FC or DB.</summary>
        internal string NumberKind => this is DataBlock ? "DB" : GetType().Name;

        /// <summary>Every operand the block uses, from its code and (ProDiag FBs) its supervisions.</summary>
        internal virtual IEnumerable<PlcCodeUse> AllUses() => uses;

        public void ShowInEditor() => Editors.Show(this);
    }

    [Serializable]
    public abstract partial class CodeBlock : PlcBlock
    {
    }

    [Serializable]
    public abstract partial class DataBlock : PlcBlock
    {
    }

    [Serializable]
    public sealed partial class OB : CodeBlock
    {
    }

    [Serializable]
    public sealed partial class FC : CodeBlock
    {
    }

    [Serializable]
    public sealed partial class FB : CodeBlock
    {
        internal List<PlcSupervision> supervisions = new List<PlcSupervision>();

        /// <summary>The supervisions of a ProDiag FB; other FBs have none (null).</summary>
        public PlcSupervisionComposition Supervisions => ProgrammingLanguage == ProgrammingLanguage.ProDiag ? new PlcSupervisionComposition(this, supervisions) : null;

        internal override IEnumerable<PlcCodeUse> AllUses() => uses.Concat(Supervisions == null ? new PlcCodeUse[0] : supervisions.Select(s =>
            new PlcCodeUse { Operand = s.Operand, Symbol = PlcCodeUse.SymbolOf(s.Operand), Access = "Read", Location = "Supervision " + s.Number }));

        /// <summary>Writes the ProDiag FB's supervisions as &lt;name&gt;.csv into the directory.</summary>
        public void ExportProDIAGInfo(DirectoryInfo directory)
        {
            if (Supervisions == null) throw new InvalidOperationException("'" + Name + "' is not a ProDiag function block.");
            if (!directory.Exists) throw new DirectoryNotFoundException("The directory does not exist: " + directory.FullName);
            var rows = supervisions.Select(s => string.Join(";", s.Number, s.SupervisionType, s.Operand, s.AlarmText));
            File.WriteAllLines(Path.Combine(directory.FullName, Name + ".csv"), new[] { "Number;SupervisionType;Operand;AlarmText" }.Concat(rows));
        }
    }

    [Serializable]
    public sealed partial class GlobalDB : DataBlock
    {
    }

    [Serializable]
    public sealed partial class InstanceDB : DataBlock
    {
        public string InstanceOfName { get; internal set; }
    }

    public enum PlcSupervisionType
    {
        Operand,
        Interlock,
        Action,
        Reaction,
        Position,
        Error,
        Message,
    }

    /// <summary>A ProDiag supervision: which operand it watches, how, and the alarm it raises (numbered per FB).</summary>
    [Serializable]
    public sealed partial class PlcSupervision : EngineeringObject
    {
        public int Number { get; internal set; }

        public PlcSupervisionType SupervisionType { get; internal set; }

        public string Operand { get; internal set; }

        public string AlarmText { get; internal set; }
    }

    public sealed partial class PlcSupervisionComposition : Composition<PlcSupervision>
    {
        internal PlcSupervisionComposition(EngineeringObject owner, List<PlcSupervision> items) : base(owner, items)
        {
        }

        public PlcSupervision Create(string operand, PlcSupervisionType supervisionType, string alarmText)
        {
            if (string.IsNullOrWhiteSpace(operand)) throw new ArgumentException("A supervision needs an operand.");
            var block = (PlcBlock)Owner;
            block.IsConsistent = false;
            return Add(new PlcSupervision { Number = Items.Count == 0 ? 1 : Items.Max(s => s.Number) + 1, SupervisionType = supervisionType, Operand = operand, AlarmText = alarmText });
        }
    }

    /// <summary>Service of every block: its know-how protection (SW/Blocks/BlockEditing.cs).</summary>
    [Serializable]
    public sealed partial class PlcBlockProtectionProvider
    {
    }
}
