// Stand-in for the engineering host's own storage: where the stand-in keeps its portals, their open
// projects and project files between processes (each bridge call is a new process).
//
// State folder: $ENGINEERING_STANDIN_STATE, default <temp>/engineering-standin. It holds
//   portals/<pid>.portal   the portal process record (written by Siemens.Automation.Portal.exe)
//   portals/<pid>.ready    written once the portal has booted
//   portals/<pid>.session  the portal's open project with its unsaved changes (this serializer)
// Project files (<dir>/<name>/<name>.ap<NN>) and archives (.zap<NN>) are written by the same serializer.
//
// Persistence is generic: every [Serializable] type of this assembly is a known type, and every field of
// such a type is written, so a new area needs no change here. Extension recipe for a new area:
//   1. Put the area's types in new files, with the real type full names, each class
//      `[Serializable] public sealed partial class X : EngineeringObject`. Grow an existing class by a new
//      `partial` part in the area's file (for example `partial class Project` adding a field and a property).
//   2. State lives in fields or auto-properties (all persisted, including private ones); mark a field that
//      must not persist [NonSerialized]. Keep to strings, numbers, enums, DateTime, List<>, Dictionary<,>
//      and EngineeringObjects (no FileInfo/CultureInfo fields: keep their text).
//   3. A child collection is a List<T> field in the owner plus a view class deriving from Composition<T>
//      that a property returns (`new XComposition(this, list)`); create children through Composition.Add.
//   4. Every member that changes the model calls Changed() afterwards: the project becomes modified and
//      the portal session is written to the state folder. Read-only members write nothing.
//   5. A service reached through GetService<T>() is an object added to the owner's Services list.
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Xml;

namespace Siemens.Engineering
{
    internal static class StandInStore
    {
        public const string StateVariable = "ENGINEERING_STANDIN_STATE";

        private static readonly Type[] KnownTypes = typeof(StandInStore).Assembly.GetTypes()
            .Where(t => t.IsSerializable && !t.ContainsGenericParameters && !typeof(Delegate).IsAssignableFrom(t) && !t.IsDefined(typeof(CompilerGeneratedAttribute), false))
            .ToArray();

        public static string StateFolder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable(StateVariable);
                return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "engineering-standin") : folder;
            }
        }

        public static string PortalsFolder => Path.Combine(StateFolder, "portals");

        /// <summary>The installation this copy belongs to: <root>\PublicAPI\V18\Siemens.Engineering.dll, <root>\Bin.</summary>
        public static string ApiFolder => Path.GetDirectoryName(typeof(StandInStore).Assembly.Location);

        public static string InstallRoot => Path.GetFullPath(Path.Combine(ApiFolder, "..", ".."));

        /// <summary>The host version this copy stands for, named by the folder the installation put it in.</summary>
        public static string Version
        {
            get
            {
                var name = Path.GetFileName(ApiFolder);
                if (!Regex.IsMatch(name, @"^V\d+$")) throw new InvalidOperationException("Siemens.Engineering.dll is not inside an installation layout (<root>\\PublicAPI\\V<nn>): " + ApiFolder);
                return name;
            }
        }

        public static int Major => int.Parse(Version.Substring(1));

        public static string ProjectExtension => ".ap" + Major;

        public static string ArchiveExtension => ".zap" + Major;

        public static void Write(string path, object graph)
        {
            var temp = path + ".tmp";
            using (var writer = XmlWriter.Create(temp, new XmlWriterSettings { Indent = true }))
            {
                Serializer(graph.GetType()).WriteObject(writer, graph);
            }
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }

        public static T Read<T>(string path)
        {
            using (var reader = XmlReader.Create(path))
            {
                return (T)Serializer(typeof(T)).ReadObject(reader);
            }
        }

        public static T Clone<T>(T graph)
        {
            using (var stream = new MemoryStream())
            {
                Serializer(typeof(T)).WriteObject(stream, graph);
                stream.Position = 0;
                return (T)Serializer(typeof(T)).ReadObject(stream);
            }
        }

        private static DataContractSerializer Serializer(Type root)
        {
            return new DataContractSerializer(root, KnownTypes, int.MaxValue, false, true, null);
        }
    }
}
