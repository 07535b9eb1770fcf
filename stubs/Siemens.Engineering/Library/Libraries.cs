// Stand-in for the engineering host's libraries: the project library, global libraries opened from their files
// (<name>.al<NN>, the serialized library), master-copy folders and master copies. A master copy holds a copy of
// the object it was made from (a device, module, subnet, block, PLC data type, tag table, tag or user constant) without its
// links to objects outside it; CreateFrom(MasterCopy) puts a further copy into the target composition, giving it
// a free name (PLC_1 -> PLC_2, Main -> Main_1) and a free number where those are taken.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Xml;
using Siemens.Engineering.HW;
using Siemens.Engineering.Library;
using Siemens.Engineering.Library.MasterCopies;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;

namespace Siemens.Engineering
{
    /// <summary>
    /// Open reads a library file only when its .al&lt;NN&gt; number equals StandInStore.Major, or
    /// is lower and the file is opened with upgrade; it then deserializes the file through
    /// StandInStore. A master copy is made by clearing, for the time of a StandInStore.Clone, the
    /// fields that point outside the source, and restoring them afterwards. Every CreateFrom clones
    /// the held content again and picks a free name with FreeName; blocks also get a free number,
    /// and a module is plugged as a new item of its type.
    /// </summary>
    public enum OpenMode
    {
        ReadOnly,
        ReadWrite,
    }

    public sealed partial class Project
    {
        private ProjectLibrary projectLibrary;

        public ProjectLibrary ProjectLibrary => projectLibrary ?? (projectLibrary = Own(new ProjectLibrary()));
    }

    public sealed partial class TiaPortal
    {
        public GlobalLibraryComposition GlobalLibraries => new GlobalLibraryComposition();
    }
}

namespace Siemens.Engineering.Library
{
    [Serializable]
    public abstract partial class Library : EngineeringObject
    {
        internal Library()
        {
            MasterCopyFolder = Own(new MasterCopySystemFolder());
        }

        public string Name { get; internal set; }

        public MasterCopySystemFolder MasterCopyFolder { get; private set; }

        public abstract bool IsReadOnly { get; }

        public abstract bool IsModified { get; }
    }

    [Serializable]
    public sealed partial class ProjectLibrary : Library
    {
        internal ProjectLibrary()
        {
            Name = "Project library";
        }

        public override bool IsReadOnly => false;

        public override bool IsModified => OwningProject.IsModified;
    }

    [Serializable]
    public sealed partial class GlobalLibrary : Library
    {
        [NonSerialized] internal string FilePath;
        [NonSerialized] internal bool ReadOnly;

        public FileInfo Path => new FileInfo(FilePath);

        public override bool IsReadOnly => ReadOnly;

        public override bool IsModified => false;
    }

    /// <summary>Opens global library files of this version; an older one only with upgrade, a newer one not at all.</summary>
    public sealed class GlobalLibraryComposition
    {
        internal GlobalLibraryComposition()
        {
        }

        public GlobalLibrary Open(FileInfo path, OpenMode openMode) => OpenFile(path, false, openMode);

        public GlobalLibrary OpenWithUpgrade(FileInfo path) => OpenFile(path, true, OpenMode.ReadOnly);

        private static GlobalLibrary OpenFile(FileInfo path, bool upgrade, OpenMode openMode)
        {
            var match = Regex.Match(path.Extension, @"^\.al(\d+)$", RegexOptions.IgnoreCase);
            if (!match.Success) throw new InvalidDataException("'" + path.Name + "' is not a global library file (.al<nn>).");
            var version = int.Parse(match.Groups[1].Value);
            if (version > StandInStore.Major) throw new InvalidDataException("'" + path.Name + "' was written by the newer version V" + version + " and cannot be opened by " + StandInStore.Version + ".");
            if (version < StandInStore.Major && !upgrade) throw new InvalidDataException("'" + path.Name + "' was written by V" + version + "; it must be opened with upgrade.");
            GlobalLibrary library;
            try
            {
                library = StandInStore.Read<GlobalLibrary>(path.FullName);
            }
            catch (Exception error) when (error is SerializationException || error is XmlException)
            {
                throw new InvalidDataException("'" + path.Name + "' holds no global library.");
            }
            library.FilePath = path.FullName;
            library.ReadOnly = openMode == OpenMode.ReadOnly;
            return library;
        }
    }
}

namespace Siemens.Engineering.Library.MasterCopies
{
    /// <summary>What a master copy can be made from.</summary>
    public interface IMasterCopySource
    {
    }

    [Serializable]
    public abstract partial class MasterCopyFolder : EngineeringObject
    {
        internal List<MasterCopy> masterCopies = new List<MasterCopy>();
        internal List<MasterCopyUserFolder> folders = new List<MasterCopyUserFolder>();

        public string Name { get; internal set; }

        public MasterCopyComposition MasterCopies => new MasterCopyComposition(this, masterCopies);

        public MasterCopyUserFolderComposition Folders => new MasterCopyUserFolderComposition(this, folders);
    }

    [Serializable]
    public sealed partial class MasterCopySystemFolder : MasterCopyFolder
    {
        internal MasterCopySystemFolder()
        {
            Name = "Master copies";
        }
    }

    [Serializable]
    public sealed partial class MasterCopyUserFolder : MasterCopyFolder
    {
    }

    public sealed class MasterCopyUserFolderComposition : Composition<MasterCopyUserFolder>
    {
        internal MasterCopyUserFolderComposition(EngineeringObject owner, List<MasterCopyUserFolder> items) : base(owner, items)
        {
        }

        public MasterCopyUserFolder Create(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || Items.Any(folder => PlcSoftware.SameName(folder.Name, name))) throw new InvalidOperationException("A master copy folder named '" + name + "' already exists here or the name is empty.");
            return Add(new MasterCopyUserFolder { Name = name });
        }
    }

    public sealed class MasterCopyComposition : Composition<MasterCopy>
    {
        internal MasterCopyComposition(EngineeringObject owner, List<MasterCopy> items) : base(owner, items)
        {
        }

        /// <summary>A master copy of the object, named after it (made free in this folder).</summary>
        public MasterCopy Create(IMasterCopySource masterCopySource)
        {
            if (Owner.OwningProject == null) throw new InvalidOperationException("Master copies are created in the project library; this library is read from its file.");
            var source = (EngineeringObject)masterCopySource;
            if (source is DeviceItem item && item.BuiltIn) throw new InvalidOperationException("The device item '" + item.Name + "' is part of its device; make the master copy of the device.");
            var name = MasterCopyContent.FreeName(EngineeringObject.NameOf(source), taken => Items.Any(copy => PlcSoftware.SameName(copy.Name, taken)));
            return Add(new MasterCopy { name = name, Content = MasterCopyContent.Copy(source), LastModified = DateTime.Now, Comment = string.Empty });
        }
    }

    [Serializable]
    public sealed partial class MasterCopy : EngineeringObject
    {
        internal string name;
        internal EngineeringObject Content;

        public string Name
        {
            get => name;
            set
            {
                if (string.IsNullOrWhiteSpace(value) || ((MasterCopyFolder)Owner).masterCopies.Any(other => other != this && PlcSoftware.SameName(other.Name, value))) throw new InvalidOperationException("A master copy named '" + value + "' already exists in this folder or the name is empty.");
                name = value;
                LastModified = DateTime.Now;
                Changed();
            }
        }

        public string Comment { get; internal set; }

        public DateTime LastModified { get; internal set; }

        /// <summary>One description per object the master copy holds that could be a master copy itself.</summary>
        public IList<MasterCopyContentDescription> ContentDescriptions => MasterCopyContent.Walk(Content).Select(content => new MasterCopyContentDescription(content)).ToList();

        /// <summary>A new copy of the content for CreateFrom, when it is a T.</summary>
        internal T Take<T>() where T : EngineeringObject
        {
            if (!(Content is T)) throw new InvalidOperationException("The master copy '" + Name + "' holds a " + Content.GetType().Name + ", which cannot be created here (a " + typeof(T).Name + " is expected).");
            return MasterCopyContent.Copy((T)Content);
        }
    }

    public sealed class MasterCopyContentDescription
    {
        internal MasterCopyContentDescription(EngineeringObject content)
        {
            Name = EngineeringObject.NameOf(content);
            Classification = content.GetType().Name;
            TypeIdentifier = content.GetType().GetProperty("TypeIdentifier")?.GetValue(content, null) as string;
        }

        public string Name { get; }

        public string Classification { get; }

        public string TypeIdentifier { get; }
    }

    /// <summary>Copies of an object and everything it holds, without links to objects outside it (its owner, a subnet, a partner port).</summary>
    internal static class MasterCopyContent
    {
        internal static T Copy<T>(T source) where T : EngineeringObject
        {
            var restore = new List<Action>();
            try
            {
                Detach(source, source, new HashSet<object>(), restore);
                return StandInStore.Clone(source);
            }
            finally
            {
                foreach (var undo in restore) undo();
            }
        }

        /// <summary>Unlinks, for the time of the copy, what the object's fields and lists hold from outside it.</summary>
        private static void Detach(object item, EngineeringObject root, HashSet<object> seen, List<Action> restore)
        {
            if (item == null || item is string || !seen.Add(item)) return;
            if (item is IEnumerable children)
            {
                foreach (var child in children.Cast<object>().ToList()) Detach(child, root, seen, restore);
                return;
            }
            if (item.GetType().Namespace?.StartsWith("Siemens.Engineering") != true) return;
            foreach (var field in Fields(item.GetType()))
            {
                var value = field.GetValue(item);
                object kept = value;
                if (value is EngineeringObject linked && !Inside(linked, root)) kept = null;
                if (value is IList links && links.OfType<EngineeringObject>().Any(link => !Inside(link, root)))
                {
                    var inside = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var link in links.Cast<object>().Where(link => !(link is EngineeringObject other) || Inside(other, root))) inside.Add(link);
                    kept = inside;
                }
                if (kept != value)
                {
                    field.SetValue(item, kept);
                    restore.Add(() => field.SetValue(item, value));
                }
                Detach(kept, root, seen, restore);
            }
        }

        private static bool Inside(EngineeringObject item, EngineeringObject root)
        {
            while (item != null && item != root) item = item.Owner;
            return item != null;
        }

        /// <summary>The objects inside `root` (itself first) that could be master copies themselves.</summary>
        internal static IEnumerable<EngineeringObject> Walk(EngineeringObject root)
        {
            var seen = new HashSet<object>();
            var pending = new Stack<object>(new object[] { root });
            while (pending.Count > 0)
            {
                var next = pending.Pop();
                if (next == null || !seen.Add(next)) continue;
                if (next is IMasterCopySource found) yield return (EngineeringObject)found;
                foreach (var child in Children(next).Reverse()) pending.Push(child);
            }
        }

        /// <summary>Makes `name` free: a trailing number counts up (PLC_1 -> PLC_2), else _1, _2, ... is appended.</summary>
        internal static string FreeName(string name, Func<string, bool> taken)
        {
            if (!taken(name)) return name;
            var match = Regex.Match(name, @"^(.*?)(\d+)$");
            var stem = match.Success ? match.Groups[1].Value : name + "_";
            var number = match.Success ? int.Parse(match.Groups[2].Value) : 0;
            while (taken(stem + ++number))
            {
            }
            return stem + number;
        }

        private static IEnumerable<object> Children(object item)
        {
            if (item is string) return new object[0];
            if (item is IEnumerable list) return list.Cast<object>().Where(child => child != null);
            if (item.GetType().Namespace?.StartsWith("Siemens.Engineering") != true) return new object[0];
            return Fields(item.GetType()).Where(field => field.Name != "Owner").Select(field => field.GetValue(item)).Where(value => value != null);
        }

        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (; type != null && type != typeof(object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) yield return field;
            }
        }
    }
}

namespace Siemens.Engineering.SW
{
    public sealed partial class PlcSoftware
    {
        internal bool BlockNameTaken(string name) => AllBlocks().Any(block => SameName(block.Name, name)) || AllTypes().Any(type => SameName(type.Name, name));
    }
}

namespace Siemens.Engineering.HW
{
    public sealed partial class Device : IMasterCopySource
    {
    }

    public sealed partial class DeviceItem : IMasterCopySource
    {
    }

    public sealed partial class Subnet : IMasterCopySource
    {
    }

    public sealed partial class DeviceComposition
    {
        public Device CreateFrom(MasterCopy masterCopy)
        {
            var device = masterCopy.Take<Device>();
            device.Name = MasterCopyContent.FreeName(device.Name, name => Items.Any(other => PlcSoftware.SameName(other.Name, name)));
            return Add(device);
        }
    }

    public sealed partial class SubnetComposition
    {
        /// <summary>The copy connects no nodes and holds no IO systems: their devices are not part of it.</summary>
        public Subnet CreateFrom(MasterCopy masterCopy)
        {
            var subnet = masterCopy.Take<Subnet>();
            subnet.ioSystems.Clear();
            subnet.Name = MasterCopyContent.FreeName(subnet.Name, name => Find(name) != null);
            return Add(subnet);
        }
    }

    public sealed partial class DeviceItemComposition
    {
        /// <summary>A module's master copy is plugged, as a new module of its type, into the first free plug location of this item's device.</summary>
        public DeviceItem CreateFrom(MasterCopy masterCopy)
        {
            var module = masterCopy.Take<DeviceItem>();
            var device = Owner as Device ?? ((DeviceItem)Owner).Device;
            var name = MasterCopyContent.FreeName(module.Name, taken => device.AllItems.Any(item => PlcSoftware.SameName(item.Name, taken)));
            var free = device.GetPlugLocations().Select(location => location.PositionNumber).ToList();
            if (free.Count == 0) throw new InvalidOperationException("The device '" + device.Name + "' has no free plug location.");
            return device.PlugNew(module.TypeIdentifier, name, free[0]);
        }
    }
}

namespace Siemens.Engineering.SW.Blocks
{
    public abstract partial class PlcBlock : IMasterCopySource
    {
    }

    public sealed partial class PlcBlockComposition
    {
        public PlcBlock CreateFrom(MasterCopy masterCopy)
        {
            var block = masterCopy.Take<PlcBlock>();
            var software = Owner.OwningSoftware;
            block.Name = MasterCopyContent.FreeName(block.Name, software.BlockNameTaken);
            var numbers = software.AllBlocks().Where(other => other.NumberKind == block.NumberKind).Select(other => other.Number).ToList();
            if (numbers.Contains(block.Number))
            {
                for (block.Number = block is OB ? 123 : 1; numbers.Contains(block.Number); block.Number++)
                {
                }
            }
            return Add(block);
        }
    }
}

namespace Siemens.Engineering.SW.Types
{
    public sealed partial class PlcType : IMasterCopySource
    {
    }

    public sealed partial class PlcTypeComposition
    {
        public PlcType CreateFrom(MasterCopy masterCopy)
        {
            var type = masterCopy.Take<PlcType>();
            type.Name = MasterCopyContent.FreeName(type.Name, Owner.OwningSoftware.BlockNameTaken);
            return Add(type);
        }
    }
}

namespace Siemens.Engineering.SW.Tags
{
    public sealed partial class PlcTagTable : IMasterCopySource
    {
    }

    public sealed partial class PlcTag : IMasterCopySource
    {
    }

    public sealed partial class PlcUserConstant : IMasterCopySource
    {
        internal void TakeFreeName(PlcSoftware software) => name = MasterCopyContent.FreeName(name, taken => TagRules.Taken(software, taken, null));
    }

    public sealed partial class PlcTagTableComposition
    {
        /// <summary>The copy is a plain tag table; its tags and constants get free names among the program's symbols.</summary>
        public PlcTagTable CreateFrom(MasterCopy masterCopy)
        {
            var table = masterCopy.Take<PlcTagTable>();
            var software = Owner.OwningSoftware;
            table.Name = MasterCopyContent.FreeName(table.Name, name => software.AllTagTables().Any(other => PlcSoftware.SameName(other.Name, name)));
            table.IsDefault = false;
            foreach (var tag in table.tags) tag.Name = MasterCopyContent.FreeName(tag.Name, name => TagRules.Taken(software, name, null));
            foreach (var constant in table.constants) constant.TakeFreeName(software);
            return Add(table);
        }
    }

    public sealed partial class PlcTagComposition
    {
        public PlcTag CreateFrom(MasterCopy masterCopy)
        {
            var tag = masterCopy.Take<PlcTag>();
            tag.Name = MasterCopyContent.FreeName(tag.Name, name => TagRules.Taken(Owner.OwningSoftware, name, null));
            return Add(tag);
        }
    }

    public sealed partial class PlcUserConstantComposition
    {
        public PlcUserConstant CreateFrom(MasterCopy masterCopy)
        {
            var constant = masterCopy.Take<PlcUserConstant>();
            constant.TakeFreeName(Owner.OwningSoftware);
            return Add(constant);
        }
    }
}
