// Stand-in for the engineering host's editing of program blocks, PLC data types, tag tables, tags and their
// groups: writable names (unique in the software for blocks and types, tag tables, tags; among sibling groups
// for groups), Delete() of blocks, types and their groups, and know-how protection of blocks.
using System;
using System.Linq;
using System.Security;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;

namespace Siemens.Engineering
{
    public abstract partial class EngineeringObject
    {
        /// <summary>Names a block or type: free among the software's blocks and types once the object is in a program.</summary>
        internal void RenameSymbol(ref string field, string value) => Rename(ref field, value, software => software.RefuseTakenBlockName(value));

        /// <summary>Names an object; a change of name is checked once the object is in a program (a copy being made is not).</summary>
        internal void Rename(ref string field, string value, Action<PlcSoftware> check)
        {
            var software = Owner == null ? null : OwningSoftware;
            if (software != null && !PlcSoftware.SameName(field, value)) check(software);
            field = value;
            Changed();
        }

        /// <summary>Names a user group: unique among its sibling groups; system groups keep their names.</summary>
        internal void RenameGroup<T>(ref string field, string value, System.Collections.Generic.IEnumerable<T> siblings) where T : EngineeringObject => Rename(ref field, value, software =>
        {
            if (siblings == null) throw new NotSupportedException("The system group '" + NameOf(this) + "' cannot be renamed.");
            if (string.IsNullOrWhiteSpace(value) || siblings.Any(group => group != this && PlcSoftware.SameName(NameOf(group), value))) throw new InvalidOperationException("A group named '" + value + "' already exists here or the name is empty.");
        });
    }
}

namespace Siemens.Engineering.SW.Blocks
{
    public abstract partial class PlcBlockGroup
    {
        private string name;

        private void SetName(string value) => RenameGroup(ref name, value, (Owner as PlcBlockGroup)?.groups);
    }

    public sealed partial class PlcBlockUserGroup
    {
        /// <summary>Deletes the group with its blocks and subgroups.</summary>
        public void Delete()
        {
            var parent = (PlcBlockGroup)Owner;
            parent.groups.Remove(this);
            parent.Changed();
        }
    }

    public abstract partial class PlcBlock
    {
        private string name;

        /// <summary>A function block's instance DBs follow its new name.</summary>
        private void SetName(string value) => Rename(ref name, value, software =>
        {
            software.RefuseTakenBlockName(value);
            foreach (var instance in software.AllBlocks().OfType<InstanceDB>().Where(db => this is FB && PlcSoftware.SameName(db.InstanceOfName, name))) instance.InstanceOfName = value;
        });

        /// <summary>Removes the block from its group; a block an import already replaced is gone already.</summary>
        public void Delete()
        {
            var group = Owner as PlcBlockGroup;
            if (group == null || !group.blocks.Remove(this)) return;
            Owner = null;
            group.Changed();
        }
    }

    /// <summary>Know-how protection: the block keeps a hash of the password it was protected with.</summary>
    public sealed partial class PlcBlockProtectionProvider
    {
        private const string Salt = "know-how";
        internal PlcBlock Block;
        private string passwordHash;

        public void Protect(SecureString password)
        {
            if (Block.IsKnowHowProtected) throw new InvalidOperationException("The block '" + Block.Name + "' is already know-how protected.");
            passwordHash = Secret.Hash(password, Salt);
            Block.IsKnowHowProtected = true;
            Block.Changed();
        }

        public void Unprotect(SecureString password)
        {
            if (!Block.IsKnowHowProtected) throw new InvalidOperationException("The block '" + Block.Name + "' is not know-how protected.");
            if (Secret.Hash(password, Salt) != passwordHash) throw new UnauthorizedAccessException("The password does not match the know-how protection of '" + Block.Name + "'.");
            passwordHash = null;
            Block.IsKnowHowProtected = false;
            Block.Changed();
        }

    }
}

namespace Siemens.Engineering.SW.Types
{
    public abstract partial class PlcTypeGroup
    {
        private string name;

        private void SetName(string value) => RenameGroup(ref name, value, (Owner as PlcTypeGroup)?.groups);
    }

    public sealed partial class PlcTypeUserGroup
    {
        public void Delete()
        {
            var parent = (PlcTypeGroup)Owner;
            parent.groups.Remove(this);
            parent.Changed();
        }
    }

    public sealed partial class PlcType
    {
        private string name;

        private void SetName(string value) => RenameSymbol(ref name, value);

        public void Delete()
        {
            var group = Owner as PlcTypeGroup;
            if (group == null || !group.types.Remove(this)) return;
            Owner = null;
            group.Changed();
        }
    }
}

namespace Siemens.Engineering.SW.Tags
{
    public abstract partial class PlcTagTableGroup
    {
        private string name;

        private void SetName(string value) => RenameGroup(ref name, value, (Owner as PlcTagTableGroup)?.groups);
    }

    public sealed partial class PlcTagTable
    {
        private string name;

        private void SetName(string value) => Rename(ref name, value, software =>
        {
            if (string.IsNullOrWhiteSpace(value) || software.AllTagTables().Any(table => PlcSoftware.SameName(table.Name, value))) throw new InvalidOperationException("A tag table named '" + value + "' already exists or the name is empty.");
        });
    }

    public sealed partial class PlcTag
    {
        private string name;

        /// <summary>
        /// The setter is not public (update-tag refuses a rename); a name set anyway is checked and kept. A tag still
        /// being read into its table (not in its list yet) is not checked against itself.
        /// </summary>
        private void SetName(string value) => Rename(ref name, value, software =>
        {
            if (!((PlcTagTable)Owner).tags.Contains(this)) return;
            if (string.IsNullOrWhiteSpace(value) || value.Contains("\"")) throw new ArgumentException("Invalid tag name '" + value + "'.");
            if (TagRules.Taken(software, value, null)) throw new InvalidOperationException("A tag or user constant named '" + value + "' already exists.");
        });
    }
}
