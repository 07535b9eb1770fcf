// Stand-in for the engineering host's projects: ProjectComposition (create, open, retrieve) and Project
// (metadata, save, save as, archive, close, text export). A project file is the serialized model
// (<dir>/<name>/<name>.ap<NN>); the open project with its unsaved changes lives in the portal session.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Siemens.Engineering
{
    public enum ProjectArchivationMode
    {
        None,
        Compressed,
        DiscardRestorableData,
        DiscardRestorableDataAndCompressed,
    }

    public enum ProjectOpenMode
    {
        Primary,
        Secondary,
    }

    public sealed class UmacCredentials
    {
    }

    public delegate void UmacDelegate(UmacCredentials credentials);

    public sealed partial class ProjectComposition : IEnumerable<Project>
    {
        private readonly PortalSession session;

        internal ProjectComposition(PortalSession session)
        {
            this.session = session;
        }

        public IEnumerator<Project> GetEnumerator() => session.Projects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public Project Create(DirectoryInfo targetDirectory, string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new ArgumentException("Invalid project name '" + name + "'.");
            RefuseSecondProject();
            var folder = Path.Combine(targetDirectory.FullName, name);
            if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any()) throw new IOException("The project folder already exists and is not empty: " + folder);
            Directory.CreateDirectory(folder);
            var now = DateTime.Now;
            var project = new Project
            {
                Name = name,
                FilePath = Path.Combine(folder, name + StandInStore.ProjectExtension),
                CreationTime = now,
                LastModified = now,
                Author = Environment.UserName,
                LastModifiedBy = Environment.UserName,
                LanguageSettings = LanguageSettings.ForNewProject(),
            };
            project.LanguageSettings.Owner = project;
            project.WriteFile(project.FilePath);
            return Add(project);
        }

        public Project Open(FileInfo path) => OpenFile(path, false, ProjectOpenMode.Primary);

        public Project OpenWithUpgrade(FileInfo path) => OpenFile(path, true, ProjectOpenMode.Primary);

        public Project Retrieve(FileInfo sourcePath, DirectoryInfo targetDirectory) => Unpack(sourcePath, targetDirectory, false, ProjectOpenMode.Primary);

        /// <summary>
        /// The credentials delegate is never called here, in this overload or the one for the
        /// upgrade route. The host calls it to get credentials when the archived project is
        /// protected.
        /// </summary>
        public Project Retrieve(FileInfo sourcePath, DirectoryInfo targetDirectory, UmacDelegate umacDelegate, ProjectOpenMode openMode) => Unpack(sourcePath, targetDirectory, false, openMode);

        public Project RetrieveWithUpgrade(FileInfo sourcePath, DirectoryInfo targetDirectory) => Unpack(sourcePath, targetDirectory, true, ProjectOpenMode.Primary);

        public Project RetrieveWithUpgrade(FileInfo sourcePath, DirectoryInfo targetDirectory, UmacDelegate umacDelegate, ProjectOpenMode openMode) => Unpack(sourcePath, targetDirectory, true, openMode);

        private Project Unpack(FileInfo archive, DirectoryInfo target, bool upgrade, ProjectOpenMode openMode)
        {
            RefuseSecondProject();
            FileVersion(archive, ".zap", upgrade);
            if (target.Exists && target.EnumerateFileSystemInfos().Any()) throw new IOException("The target directory is not empty: " + target.FullName);
            ZipFile.ExtractToDirectory(archive.FullName, target.FullName);
            var file = target.GetFiles("*.ap*", SearchOption.AllDirectories).FirstOrDefault(f => Regex.IsMatch(f.Extension, @"^\.ap\d+$"));
            if (file == null) throw new InvalidDataException("The archive holds no project file: " + archive.FullName);
            return OpenFile(file, upgrade, openMode);
        }

        private Project OpenFile(FileInfo path, bool upgrade, ProjectOpenMode openMode)
        {
            if (!path.Exists) throw new FileNotFoundException("The project file does not exist.", path.FullName);
            RefuseSecondProject();
            var version = FileVersion(path, ".ap", upgrade);
            var project = StandInStore.Read<Project>(path.FullName);
            project.FilePath = path.FullName;
            project.OpenMode = openMode;
            if (version < StandInStore.Major)
            {
                // The upgrade writes a project file of this version beside the old one and opens that.
                project.FilePath = Path.Combine(path.DirectoryName, Path.GetFileNameWithoutExtension(path.Name) + StandInStore.ProjectExtension);
                project.WriteFile(project.FilePath);
            }
            return Add(project);
        }

        /// <summary>The version a project file or archive was written by; an older one needs the upgrade route.</summary>
        private static int FileVersion(FileInfo file, string prefix, bool upgrade)
        {
            var match = Regex.Match(file.Extension, "^" + Regex.Escape(prefix) + @"(\d+)$", RegexOptions.IgnoreCase);
            if (!match.Success) throw new InvalidDataException("'" + file.Name + "' is not a " + prefix + "<nn> file.");
            var version = int.Parse(match.Groups[1].Value);
            if (version > StandInStore.Major) throw new InvalidDataException("'" + file.Name + "' was written by the newer version V" + version + " and cannot be opened by " + StandInStore.Version + ".");
            if (version < StandInStore.Major && !upgrade) throw new InvalidDataException("'" + file.Name + "' was written by V" + version + "; it must be upgraded to " + StandInStore.Version + " (open or retrieve with upgrade).");
            return version;
        }

        private void RefuseSecondProject()
        {
            if (session.Projects.Count > 0) throw new InvalidOperationException("The project '" + session.Projects[0].Name + "' is already open in this portal instance.");
        }

        private Project Add(Project project)
        {
            project.IsModified = false;
            project.Session = session;
            session.Projects.Add(project);
            session.Persist();
            return project;
        }
    }

    [Serializable]
    public sealed partial class Project : EngineeringObject
    {
        [NonSerialized] internal PortalSession Session;
        internal string FilePath;
        internal ProjectOpenMode OpenMode;

        public string Name { get; internal set; }

        public FileInfo Path => new FileInfo(FilePath);

        public bool IsModified { get; internal set; }

        public DateTime CreationTime { get; internal set; }

        public DateTime LastModified { get; internal set; }

        public string Author { get; internal set; }

        public string LastModifiedBy { get; internal set; }

        /// <summary>Bytes the project's folder takes on disk.</summary>
        public long Size => new DirectoryInfo(System.IO.Path.GetDirectoryName(FilePath)).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);

        public LanguageSettings LanguageSettings { get; internal set; }

        public void Save()
        {
            IsModified = false;
            LastModified = DateTime.Now;
            LastModifiedBy = Environment.UserName;
            WriteFile(FilePath);
            Session?.Persist();
        }

        /// <summary>Writes a copy named after the target folder; this project stays the open one.</summary>
        public void SaveAs(DirectoryInfo targetDirectory)
        {
            if (targetDirectory.Exists && targetDirectory.EnumerateFileSystemInfos().Any()) throw new IOException("The target directory is not empty: " + targetDirectory.FullName);
            targetDirectory.Create();
            var copy = StandInStore.Clone(this);
            copy.Name = targetDirectory.Name;
            copy.FilePath = System.IO.Path.Combine(targetDirectory.FullName, targetDirectory.Name + StandInStore.ProjectExtension);
            copy.IsModified = false;
            copy.LastModified = DateTime.Now;
            copy.LastModifiedBy = Environment.UserName;
            copy.WriteFile(copy.FilePath);
        }

        /// <summary>Archives the saved project folder: a .zap<NN> file when compressed, else a folder copy.</summary>
        public void Archive(DirectoryInfo targetDirectory, string targetName, ProjectArchivationMode archivationMode)
        {
            if (!targetDirectory.Exists) throw new DirectoryNotFoundException("The archive directory does not exist: " + targetDirectory.FullName);
            var source = System.IO.Path.GetDirectoryName(FilePath);
            // DiscardRestorableData only matters here for its compressed variant, and the whole
            // folder is archived. The host leaves restorable data out of the archive in that mode.
            var compressed = archivationMode == ProjectArchivationMode.Compressed || archivationMode == ProjectArchivationMode.DiscardRestorableDataAndCompressed;
            var target = System.IO.Path.Combine(targetDirectory.FullName, targetName + (compressed ? StandInStore.ArchiveExtension : string.Empty));
            if (File.Exists(target) || Directory.Exists(target)) throw new IOException("The archive already exists: " + target);
            if (compressed)
            {
                ZipFile.CreateFromDirectory(source, target, CompressionLevel.Optimal, true);
                return;
            }
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var copy = System.IO.Path.Combine(target, file.Substring(source.Length).TrimStart(System.IO.Path.DirectorySeparatorChar));
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
        }

        /// <summary>Closes the project; unsaved changes are dropped.</summary>
        public void Close()
        {
            Session.Projects.Remove(this);
            Session.Persist();
            Session = null;
        }

        /// <summary>Writes the project's texts as a sheet: one row per named object, source and target language columns.</summary>
        public void ExportProjectTexts(FileInfo path, CultureInfo sourceLanguage, CultureInfo targetLanguage)
        {
            foreach (var culture in new[] { sourceLanguage, targetLanguage })
            {
                if (!LanguageSettings.Languages.Any(language => language.Culture.Name == culture.Name)) throw new ArgumentException("'" + culture.Name + "' is not a project language.");
            }
            // This stub writes tab-separated plain text whatever the file's extension, and leaves
            // the target column empty unless both languages match. The host writes an Excel
            // workbook holding the stored translations.
            var sheet = new StringBuilder("Object\t" + sourceLanguage.Name + "\t" + targetLanguage.Name + "\n");
            foreach (var text in Texts())
            {
                sheet.Append(text.Key).Append('\t').Append(text.Value).Append('\t').Append(sourceLanguage.Name == targetLanguage.Name ? text.Value : string.Empty).Append('\n');
            }
            File.WriteAllText(path.FullName, sheet.ToString());
        }

        /// <summary>The named objects of the project by path, found through the model's own Name properties.</summary>
        private IEnumerable<KeyValuePair<string, string>> Texts()
        {
            var pending = new Stack<KeyValuePair<string, object>>();
            pending.Push(new KeyValuePair<string, object>(Name, this));
            while (pending.Count > 0)
            {
                var next = pending.Pop();
                var name = next.Value.GetType().GetProperty("Name")?.GetValue(next.Value, null) as string;
                if (name != null) yield return new KeyValuePair<string, string>(next.Key, name);
                foreach (var property in next.Value.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0 && IsComposition(p.PropertyType)).Reverse())
                {
                    foreach (var child in ((IEnumerable)property.GetValue(next.Value, null)).Cast<EngineeringObject>().Reverse())
                    {
                        pending.Push(new KeyValuePair<string, object>(next.Key + "/" + child.GetType().GetProperty("Name")?.GetValue(child, null), child));
                    }
                }
            }
        }

        private static bool IsComposition(Type type)
        {
            for (; type != null; type = type.BaseType)
            {
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Composition<>)) return true;
            }
            return false;
        }

        internal void WriteFile(string file)
        {
            StandInStore.Write(file, this);
        }
    }
}
