// Stand-in for the engineering host's HMI software: the software an HMI device item (catalog kind HMI) carries,
// either a classic HmiTarget (screens and tag tables in its system folders) or the unified HmiSoftware (with
// alarms, alarm classes and data logs), the compositions that create and import its objects, and the XML
// documents those objects export. The objects themselves are in Hmi/HmiObjects.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.HmiUnified;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;

namespace Siemens.Engineering.HW
{
    public sealed partial class DeviceItem
    {
        /// <summary>Called for every created device item: an HMI (catalog kind HMI) gets a SoftwareContainer holding its
        /// HMI software named after the item, unified when its catalog entry says hmi=Unified, else classic.</summary>
        internal void EquipHmi()
        {
            if (Kind != "HMI" || GetService<SoftwareContainer>() != null) return;
            var unified = HardwareCatalog.Entry(TypeIdentifier).Field("hmi") == "Unified";
            Services.Add(Own(new SoftwareContainer(unified ? new HmiSoftware(Name) : (Software)new HmiTarget(Name))));
        }
    }
}

namespace Siemens.Engineering.Hmi
{
    /// <summary>What both kinds of HMI software hold: screens, tag tables (a default one from the start) and connections.</summary>
    [Serializable]
    public abstract partial class HmiRuntime : Software
    {
        internal List<HmiScreen> screens = new List<HmiScreen>();
        internal List<HmiTagTable> tagTables = new List<HmiTagTable>();
        internal List<HmiConnection> connections = new List<HmiConnection>();

        internal HmiRuntime(string name)
        {
            Name = name;
            var table = new HmiTagTable { Owner = this, Name = "Default tag table" };
            table.values["IsDefault"] = true;
            tagTables.Add(table);
        }

        public HmiComposition<HmiConnection> Connections => new HmiComposition<HmiConnection>(this, connections);

        internal IEnumerable<HmiTag> AllTags => tagTables.SelectMany(table => table.tags);

        internal HmiTag Tag(string name) => AllTags.FirstOrDefault(tag => HmiObject.Same(tag.Name, name)) ?? throw new ArgumentException("The HMI '" + Name + "' has no tag '" + name + "'.");
    }

    [Serializable]
    public sealed partial class HmiTarget : HmiRuntime
    {
        internal HmiTarget(string name) : base(name)
        {
        }

        public ScreenSystemFolder ScreenFolder => new ScreenSystemFolder(this);

        public TagSystemFolder TagFolder => new TagSystemFolder(this);
    }

    public sealed class ScreenSystemFolder
    {
        private readonly HmiTarget target;

        internal ScreenSystemFolder(HmiTarget target) => this.target = target;

        public HmiComposition<HmiScreen> Screens => new HmiComposition<HmiScreen>(target, target.screens);
    }

    public sealed class TagSystemFolder
    {
        private readonly HmiTarget target;

        internal TagSystemFolder(HmiTarget target) => this.target = target;

        public HmiComposition<HmiTagTable> TagTables => new HmiComposition<HmiTagTable>(target, target.tagTables);
    }

    /// <summary>An HMI object: its attributes are kept by name (the XML document's AttributeList), children per type.</summary>
    [Serializable]
    public abstract partial class HmiObject : EngineeringObject
    {
        internal Dictionary<string, object> values = new Dictionary<string, object>();

        public string Name { get => Get<string>(); internal set => Set(value); }

        internal virtual IList Children => null;

        internal HmiRuntime Runtime
        {
            get
            {
                var current = Owner;
                while (current != null && !(current is HmiRuntime)) current = current.Owner;
                return (HmiRuntime)current;
            }
        }

        internal T Get<T>([CallerMemberName] string name = null) => values.TryGetValue(name, out var value) ? (T)value : default(T);

        internal void Set(object value, [CallerMemberName] string name = null)
        {
            values[name] = value;
            Changed();
        }

        internal static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        public void ShowInEditor() => Editors.Show(this);

        public void Delete()
        {
            var owner = Owner;
            foreach (var field in owner.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) (field.GetValue(owner) as IList)?.Remove(this);
            owner.Changed();
        }

        /// <summary>Writes the object's document: &lt;Document&gt;&lt;Hmi.Screen.Screen&gt; with its AttributeList and ObjectList.</summary>
        public void Export(FileInfo path, ExportOptions options)
        {
            new XDocument(new XElement("Document", ToXml())).Save(path.FullName);
        }

        internal static string XmlName(Type type)
        {
            return type == typeof(HmiScreen) ? "Hmi.Screen.Screen" : type == typeof(HmiTagTable) ? "Hmi.Tag.TagTable" : type == typeof(HmiTag) ? "Hmi.Tag.Tag"
                : type == typeof(HmiConnection) ? "Hmi.Connection" : type.FullName.Substring("Siemens.Engineering.".Length);
        }

        private XElement ToXml()
        {
            return new XElement(XmlName(GetType()),
                new XElement("AttributeList", values.Select(pair => new XElement(pair.Key, Convert.ToString(pair.Value, CultureInfo.InvariantCulture)))),
                Children == null ? null : new XElement("ObjectList", Children.Cast<HmiObject>().Select(child => child.ToXml())));
        }

        /// <summary>Takes the attributes of an imported document through the object's own setters (so they are checked as when set one by one), then its children.</summary>
        internal void ReadXml(XElement element)
        {
            foreach (var attribute in element.Element("AttributeList")?.Elements() ?? Enumerable.Empty<XElement>())
            {
                var name = attribute.Name.LocalName;
                var property = GetType().GetProperty(name);
                var type = property?.PropertyType;
                var value = type == null ? attribute.Value : type.IsEnum ? Enum.Parse(type, attribute.Value) : Convert.ChangeType(attribute.Value, type, CultureInfo.InvariantCulture);
                var setter = property?.GetSetMethod(true);
                if (setter == null)
                {
                    values[name] = value;
                    continue;
                }
                try
                {
                    setter.Invoke(this, new[] { value });
                }
                catch (TargetInvocationException exception)
                {
                    throw exception.InnerException;
                }
            }
            foreach (var child in element.Element("ObjectList")?.Elements() ?? Enumerable.Empty<XElement>())
            {
                var type = typeof(HmiObject).Assembly.GetTypes().FirstOrDefault(candidate => typeof(HmiObject).IsAssignableFrom(candidate) && !candidate.IsAbstract && XmlName(candidate) == child.Name.LocalName);
                if (type == null || Children == null) throw new InvalidOperationException("'" + child.Name.LocalName + "' cannot be part of " + XmlName(GetType()) + ".");
                var created = (HmiObject)Activator.CreateInstance(type, true);
                created.Owner = this;
                Children.Add(created);
                created.ReadXml(child);
            }
        }
    }

    /// <summary>A named child list of HMI software or of an HMI object: Create(name) and Import(document).</summary>
    public class HmiComposition<T> : Composition<T> where T : HmiObject
    {
        internal HmiComposition(EngineeringObject owner, List<T> items) : base(owner, items)
        {
        }

        /// <summary>The objects whose names a new one must not repeat.</summary>
        internal virtual IEnumerable<HmiObject> NameScope => Items;

        public T Create(string name) => CreateOf(typeof(T), name);

        /// <summary>Creates an object of `type` (T or a kind of it) named `name`.</summary>
        internal T CreateOf(Type type, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A name is required.");
            if (NameScope.Any(item => HmiObject.Same(item.Name, name))) throw new InvalidOperationException("An object named '" + name + "' already exists.");
            var created = (T)Activator.CreateInstance(type, true);
            created.Owner = Owner;
            created.Name = name;
            return Add(created);
        }

        /// <summary>Imports the object of an exported document; an object of the same name is replaced only with Override.</summary>
        public IList<T> Import(FileInfo path, ImportOptions options)
        {
            var element = XDocument.Load(path.FullName).Root?.Elements().FirstOrDefault() ?? throw new InvalidOperationException("'" + path.Name + "' holds no object.");
            if (element.Name.LocalName != HmiObject.XmlName(typeof(T))) throw new InvalidOperationException("'" + path.Name + "' holds a " + element.Name.LocalName + ", not a " + HmiObject.XmlName(typeof(T)) + ".");
            var name = (string)element.Element("AttributeList")?.Element("Name");
            if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("The " + element.Name.LocalName + " in '" + path.Name + "' has no name.");
            var existing = Items.FirstOrDefault(item => HmiObject.Same(item.Name, name));
            if (existing != null && options != ImportOptions.Override) throw new InvalidOperationException("An object named '" + name + "' already exists.");
            var created = (T)Activator.CreateInstance(typeof(T), true);
            Add(created);
            try
            {
                created.ReadXml(element);
            }
            catch
            {
                created.Delete();
                throw;
            }
            existing?.Delete();
            return new List<T> { created };
        }
    }
}
