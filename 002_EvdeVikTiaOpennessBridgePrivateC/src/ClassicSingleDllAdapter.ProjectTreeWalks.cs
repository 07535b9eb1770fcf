/*
 * Walks the project's object trees through reflection and turns each node into an anonymous
 * summary record carrying a name, a composed path and a kind label. The trees covered are device
 * items, watch and force tables, HMI screens, tag tables and connections, PLC blocks, types and
 * tag tables. Alongside these sit small helpers that parse option text, validate required files
 * and shape success or failure payloads. The walkers are lazy iterators built with yield, so
 * nothing is read until a caller enumerates them, and the ToArray calls inside some records force
 * their nested walks at that moment. Every walk is depth-first: the items at one level come before
 * each subgroup's record and that subgroup's contents. HMI reads begin by finding software targets
 * inside device items, then classify each one as classic or unified, and that choice decides which
 * collection names are read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Web.Script.Serialization;
using EvdeVik.TiaOpennessBridge.Models;
using Sharp7;

namespace EvdeVik.TiaOpennessBridge.Private.Classic
{
    internal sealed partial class ClassicSingleDllAdapter : IPrivateTiaAdapter
    {
        /// <summary>
        /// Maps a portal start mode to the action label that gets reported. The comparisons are
        /// ordinal and case-sensitive, so any other value falls through to "already-running",
        /// including null and "Attach-Adopted-Booting-Portal" written with different casing.
        /// </summary>
        private static string DeriveEnsurePortalAction(string mode)
        {
            if (string.Equals(mode, "attach-adopted-booting-portal", StringComparison.Ordinal))
            {
                return "adopted-booting";
            }
            if (string.Equals(mode, "new-with-user-interface", StringComparison.Ordinal))
            {
                return "started-new";
            }
            return "already-running";
        }

        /// <summary>
        /// Lenient truthy parse in which null or blank gives false. Only "true", "1" and "yes" give
        /// true, in any casing, so "TRUE" is true while "on" or "2" are false.
        /// </summary>
        private static bool ParseBool(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            return value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                   value.Equals("1", StringComparison.OrdinalIgnoreCase) ||
                   value.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Opposite default to ParseBool: a missing or blank value means true. Only "false", "0"
        /// and "no" switch it off, in any casing, so a misspelled "flase" still reads as true.
        /// </summary>
        private static bool ParseBoolDefaultTrue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return true;
            }
            return !(value.Equals("false", StringComparison.OrdinalIgnoreCase) ||
                     value.Equals("0", StringComparison.OrdinalIgnoreCase) ||
                     value.Equals("no", StringComparison.OrdinalIgnoreCase));
        }

        private static int ParseInt(string value, int defaultValue)
        {
            int parsed;
            // Zero and negative numbers count as invalid, just as unparsable text does. With a
            // default of 30, the inputs "0", "-5", "abc" and a value above int.MaxValue all give
            // 30, while "12" gives 12.
            if (!int.TryParse(value, out parsed) || parsed <= 0)
            {
                return defaultValue;
            }
            return parsed;
        }

        /// <summary>
        /// Builds a success-shaped project summary by reading each property by name through
        /// reflection. Every value passes through Convert.ToString, so IsModified arrives as text
        /// such as "True" and the times arrive as culture-formatted strings, not typed values.
        /// ProjectType is read directly from the runtime type, so project must not be null.
        /// </summary>
        private static object ProjectSummary(object project)
        {
            return new
            {
                Success = true,
                Name = SafeGet(delegate { return Convert.ToString(GetProperty(project, "Name")); }),
                Path = ProjectPathString(project),
                Version = SafeGet(delegate { return Convert.ToString(GetProperty(project, "Version")); }),
                Author = SafeGet(delegate { return Convert.ToString(GetProperty(project, "Author")); }),
                IsModified = SafeGet(delegate { return Convert.ToString(GetProperty(project, "IsModified")); }),
                CreationTime = SafeGet(delegate { return Convert.ToString(GetProperty(project, "CreationTime")); }),
                LastModified = SafeGet(delegate { return Convert.ToString(GetProperty(project, "LastModified")); }),
                LastModifiedBy = SafeGet(delegate { return Convert.ToString(GetProperty(project, "LastModifiedBy")); }),
                Size = SafeGet(delegate { return Convert.ToString(GetProperty(project, "Size")); }),
                ProjectType = project.GetType().FullName
            };
        }

        /// <summary>
        /// Failure-shaped payload for features that cannot be served. The guidance text is fixed,
        /// and only schema and reason vary between callers.
        /// </summary>
        private static object UnsupportedFeature(string schema, string reason)
        {
            return new
            {
                Schema = schema,
                Success = false,
                Reason = reason,
                Guidance = "The command ran through TiaOpennessBridge.exe and did not mutate the TIA project."
            };
        }

        /// <summary>
        /// A null language gives null instead of a record. Name falls back to the language object's
        /// own string form when the Name read through SafeGet comes back null.
        /// </summary>
        private static object ReadLanguage(object language)
        {
            if (language == null)
            {
                return null;
            }

            return new
            {
                Name = SafeGet(delegate { return Convert.ToString(GetProperty(language, "Name")); }) ?? Convert.ToString(language),
                Culture = SafeGet(delegate { return Convert.ToString(GetProperty(language, "Culture")); }),
                DisplayName = SafeGet(delegate { return Convert.ToString(GetProperty(language, "DisplayName")); }),
                NativeName = SafeGet(delegate { return Convert.ToString(GetProperty(language, "NativeName")); }),
                ObjectType = language.GetType().FullName
            };
        }

        /// <summary>
        /// Accepts only an ExportProjectTexts overload with exactly three parameters typed
        /// FileInfo, CultureInfo and CultureInfo, in that order. The check uses exact type
        /// equality, so an overload with derived or other parameter types is rejected.
        /// </summary>
        private static bool CanCallExportProjectTexts(MethodInfo method)
        {
            if (method.Name != "ExportProjectTexts")
            {
                return false;
            }
            ParameterInfo[] parameters = method.GetParameters();
            return parameters.Length == 3 &&
                   parameters[0].ParameterType == typeof(FileInfo) &&
                   parameters[1].ParameterType == typeof(CultureInfo) &&
                   parameters[2].ParameterType == typeof(CultureInfo);
        }

        /// <summary>
        /// Gives null when the session has no Project, and a ProjectSummary otherwise, so callers
        /// can tell "no project open" apart from a project record.
        /// </summary>
        private static object ReadProjectFromSession(object session)
        {
            object project = SafeGetObject(delegate { return GetProperty(session, "Project"); });
            return project == null ? null : ProjectSummary(project);
        }

        /// <summary>
        /// Assembly.GetTypes throws ReflectionTypeLoadException when some types fail to load. In
        /// that case the types that did load are kept and their null slots are dropped. Any other
        /// exception gives an empty set, so one unreadable assembly does not stop a scan across all
        /// assemblies.
        /// </summary>
        private static IEnumerable<Type> SafeGetTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(delegate(Type type) { return type != null; });
            }
            catch
            {
                return new Type[0];
            }
        }

        /// <summary>
        /// Probes the target's parameterless generic GetService&lt;T&gt;() with each loaded type
        /// whose full name contains the given text. For each type it reports whether a service came
        /// back, plus that service's runtime type or the name of the exception raised.
        /// </summary>
        private object[] DiscoverServiceTypes(object target, string contains)
        {
            // GetMethods returns only public methods. The filter takes the first one named
            // GetService that is an open generic definition with no parameters.
            MethodInfo getService = target.GetType().GetMethods().FirstOrDefault(delegate(MethodInfo method)
            {
                return method.Name == "GetService" && method.IsGenericMethodDefinition && method.GetParameters().Length == 0;
            });

            // When the target has no matching GetService, no assemblies are scanned and the result
            // is an empty array.
            if (getService == null)
            {
                return new object[0];
            }

            // Searches every assembly loaded in the current AppDomain, with a case-insensitive
            // substring match on the full name. Take(50) limits probing to the first 50 matches in
            // enumeration order, so matches after that are never reported. ToArray runs all the
            // probes now rather than when the caller enumerates.
            return AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(SafeGetTypes)
                .Where(delegate(Type type) { return type.FullName != null && type.FullName.IndexOf(contains, StringComparison.OrdinalIgnoreCase) >= 0; })
                .Take(50)
                .Select(delegate(Type type)
                {
                    object service = null;
                    string error = null;
                    try
                    {
                        // MakeGenericMethod throws when the type breaks the method's generic
                        // constraints. Invoke wraps any exception thrown inside GetService in
                        // TargetInvocationException, so such failures are recorded under that
                        // wrapper's name.
                        service = getService.MakeGenericMethod(type).Invoke(target, null);
                    }
                    catch (Exception ex)
                    {
                        // Only the exception's type name is kept. Its message and stack are
                        // dropped from the record.
                        error = ex.GetType().Name;
                    }

                    return new
                    {
                        TypeName = type.FullName,
                        Found = service != null,
                        ObjectType = service == null ? null : service.GetType().FullName,
                        Error = error
                    };
                })
                .ToArray();
        }

        /// <summary>
        /// Path may be an object with a FullName property, such as a FileInfo, or some other value.
        /// When FullName exists its value is used, and otherwise the Path object's own string form
        /// is used. The whole read runs inside a single SafeGet delegate.
        /// </summary>
        private static string ProjectPathString(object project)
        {
            return SafeGet(delegate
            {
                object path = GetProperty(project, "Path");
                PropertyInfo fullName = path.GetType().GetProperty("FullName");
                return fullName == null ? Convert.ToString(path) : Convert.ToString(fullName.GetValue(path, null));
            });
        }

        /// <summary>
        /// Validates in two steps, and both failures carry the caller's error code and the status
        /// "failed". A missing or blank option gives a message that names "--" plus the option. A
        /// value that names no existing file gives the path in the details. File.Exists is false
        /// for directories, so a folder path fails the second check.
        /// </summary>
        private static OptionValue RequireExistingFile(BridgeCommandRequest request, string option, string code)
        {
            string value = request.Get(option);
            if (string.IsNullOrWhiteSpace(value))
            {
                return OptionValue.Fail(BridgeResult.Failure(request.Command, code, "Required file option is missing: --" + option + ".", new { Option = option }, "failed"));
            }
            if (!File.Exists(value))
            {
                return OptionValue.Fail(BridgeResult.Failure(request.Command, code, "Required file does not exist.", new { Option = option, Path = value }, "failed"));
            }
            return OptionValue.Success(value);
        }

        /// <summary>
        /// Checks the extension prefix, ignoring case. ".zap", ".ZAP16" and ".zap15_1" all count as
        /// archives, while a path with no extension gives an empty extension and therefore false.
        /// </summary>
        private static bool IsTiaProjectArchivePath(string path)
        {
            return Path.GetExtension(path).StartsWith(".zap", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the fixed code BRIDGE_REQUIRED_OPTION_MISSING. The stage name fills the command
        /// slot of the failure.
        /// </summary>
        private static BridgeResult MissingOption(string stage, string option)
        {
            return BridgeResult.Failure(stage, "BRIDGE_REQUIRED_OPTION_MISSING", "A required command option is missing: --" + option + ".", new { Option = option }, "failed");
        }

        /// <summary>
        /// Depth-first, pre-order walk of a device's items. A top-level item's path is just its own
        /// name, and each descendant's path extends its parent's path through CombinePath. For
        /// example, item "A" with child "B" yields "A", then the CombinePath of "A" and "B". The
        /// top level is read with DynamicEnumerable, while the nested levels use
        /// SafeDynamicEnumerable.
        /// </summary>
        private IEnumerable<DeviceItemMatch> EnumerateDeviceItems(object device)
        {
            foreach (object item in DynamicEnumerable(device, "DeviceItems"))
            {
                string name = GetStringProperty(item, "Name");
                yield return new DeviceItemMatch(item, name);
                foreach (DeviceItemMatch child in EnumerateDeviceItemChildren(item, name))
                {
                    yield return child;
                }
            }
        }

        /// <summary>
        /// Carries the parent's path down the recursion. Each child is yielded before its own
        /// descendants, so a parent always comes before everything beneath it.
        /// </summary>
        private IEnumerable<DeviceItemMatch> EnumerateDeviceItemChildren(object parent, string parentPath)
        {
            foreach (object child in SafeDynamicEnumerable(parent, "DeviceItems"))
            {
                string path = CombinePath(parentPath, GetStringProperty(child, "Name"));
                yield return new DeviceItemMatch(child, path);
                foreach (DeviceItemMatch childItem in EnumerateDeviceItemChildren(child, path))
                {
                    yield return childItem;
                }
            }
        }

        /// <summary>
        /// In each group, the watch tables directly inside it come first, and then each subgroup is
        /// recursed into. Sibling tables therefore come before any table nested deeper. No record
        /// is emitted for the groups themselves, and includeEntries is passed through unchanged to
        /// SummarizeWatchOrForceTable.
        /// </summary>
        private IEnumerable<object> EnumerateWatchTables(object group, string path, bool includeEntries)
        {
            foreach (object table in SafeDynamicEnumerable(group, "WatchTables"))
            {
                yield return SummarizeWatchOrForceTable(table, CombinePath(path, GetStringProperty(table, "Name")), "watch_table", includeEntries);
            }

            foreach (object child in SafeDynamicEnumerable(group, "Groups"))
            {
                string childPath = CombinePath(path, GetStringProperty(child, "Name"));
                foreach (object table in EnumerateWatchTables(child, childPath, includeEntries))
                {
                    yield return table;
                }
            }
        }

        /// <summary>
        /// Same traversal as EnumerateWatchTables, but it reads ForceTables and labels each record
        /// "force_table". The two must be kept in step if the group layout changes.
        /// </summary>
        private IEnumerable<object> EnumerateForceTables(object group, string path, bool includeEntries)
        {
            foreach (object table in SafeDynamicEnumerable(group, "ForceTables"))
            {
                yield return SummarizeWatchOrForceTable(table, CombinePath(path, GetStringProperty(table, "Name")), "force_table", includeEntries);
            }

            foreach (object child in SafeDynamicEnumerable(group, "Groups"))
            {
                string childPath = CombinePath(path, GetStringProperty(child, "Name"));
                foreach (object table in EnumerateForceTables(child, childPath, includeEntries))
                {
                    yield return table;
                }
            }
        }

        /// <summary>
        /// Emits only the group hierarchy, without any tables. The root gets a record only when
        /// includeRoot is true, and its name is taken from the path through BaseName instead of
        /// from the object itself.
        /// </summary>
        private IEnumerable<object> EnumerateWatchForceGroups(object group, string path, bool includeRoot)
        {
            if (includeRoot)
            {
                yield return new
                {
                    Name = BaseName(path),
                    Path = path,
                    Kind = "watch_force_group",
                    IsRoot = true,
                    ObjectType = group.GetType().Name
                };
            }

            foreach (object child in SafeDynamicEnumerable(group, "Groups"))
            {
                string childPath = CombinePath(path, GetStringProperty(child, "Name"));
                yield return new
                {
                    Name = GetStringProperty(child, "Name"),
                    Path = childPath,
                    Kind = "watch_force_group",
                    IsRoot = false,
                    ObjectType = child.GetType().Name
                };
                // Recurses with includeRoot false because this child's record was just yielded
                // above. Passing true would emit every group twice.
                foreach (object descendant in EnumerateWatchForceGroups(child, childPath, false))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// The layout depends on HmiKind. Classic software is walked from its ScreenFolder tree.
        /// Any other kind has its top-level Screens read first, followed by ScreenGroups, where
        /// each group's record comes before its contents. The classic branch ends the sequence, so
        /// the other collections are never read for classic software.
        /// </summary>
        private IEnumerable<object> EnumerateHmiScreens(object hmiSoftware, string path)
        {
            string hmiKind = HmiKind(hmiSoftware);
            if (hmiKind == "classic_hmi")
            {
                object folder;
                try
                {
                    // C# forbids yield return inside a try block that has a catch, so only the
                    // property read is guarded here. If ScreenFolder cannot be read, the sequence
                    // ends empty.
                    folder = GetProperty(hmiSoftware, "ScreenFolder");
                }
                catch
                {
                    yield break;
                }

                foreach (object screen in EnumerateHmiScreenFolder(folder, path))
                {
                    yield return screen;
                }
                yield break;
            }

            foreach (object screen in SafeDynamicEnumerable(hmiSoftware, "Screens"))
            {
                yield return SummarizeHmiObject(screen, CombinePath(path, GetStringProperty(screen, "Name")), "hmi_screen", hmiKind);
            }

            foreach (object group in SafeDynamicEnumerable(hmiSoftware, "ScreenGroups"))
            {
                string groupPath = CombinePath(path, GetStringProperty(group, "Name"));
                yield return SummarizeHmiObject(group, groupPath, "hmi_screen_group", hmiKind);
                // Nested screen groups go through the shared walker, with "Screens" as the item
                // collection and "ScreenGroups" as the group collection.
                foreach (object screen in EnumerateGenericNestedCollection(group, groupPath, "Screens", "ScreenGroups", "hmi_screen", "hmi_screen_group", hmiKind))
                {
                    yield return screen;
                }
            }
        }

        /// <summary>
        /// Classic screen folder walk. A folder's screens come first, then each subfolder's record
        /// of kind "hmi_screen_folder", followed by that subfolder's contents.
        /// </summary>
        private IEnumerable<object> EnumerateHmiScreenFolder(object folder, string path)
        {
            foreach (object screen in SafeDynamicEnumerable(folder, "Screens"))
            {
                yield return SummarizeHmiObject(screen, CombinePath(path, GetStringProperty(screen, "Name")), "hmi_screen", "classic_hmi");
            }
            foreach (object child in SafeDynamicEnumerable(folder, "Folders"))
            {
                string childPath = CombinePath(path, GetStringProperty(child, "Name"));
                yield return SummarizeHmiObject(child, childPath, "hmi_screen_folder", "classic_hmi");
                foreach (object screen in EnumerateHmiScreenFolder(child, childPath))
                {
                    yield return screen;
                }
            }
        }

        /// <summary>
        /// Same split between classic and other software as EnumerateHmiScreens. In the non-classic
        /// branch, top-level tables come first, optionally with their tags. Next come any tags held
        /// directly on the software, as "hmi_tag" records, and then the table groups. Tables found
        /// inside groups are summarised by the shared walker, so includeTags affects only the
        /// top-level tables here.
        /// </summary>
        private IEnumerable<object> EnumerateHmiTagTables(object hmiSoftware, string path, bool includeTags)
        {
            string hmiKind = HmiKind(hmiSoftware);
            if (hmiKind == "classic_hmi")
            {
                object folder;
                try
                {
                    // Guarded the same way as the ScreenFolder read. A failed TagFolder read gives
                    // an empty sequence.
                    folder = GetProperty(hmiSoftware, "TagFolder");
                }
                catch
                {
                    yield break;
                }

                foreach (object table in EnumerateHmiTagFolder(folder, path, includeTags))
                {
                    yield return table;
                }
                yield break;
            }

            foreach (object table in SafeDynamicEnumerable(hmiSoftware, "TagTables"))
            {
                string tablePath = CombinePath(path, GetStringProperty(table, "Name"));
                yield return new
                {
                    Name = GetStringProperty(table, "Name"),
                    Path = tablePath,
                    Kind = "hmi_tag_table",
                    HmiKind = hmiKind,
                    ObjectType = table.GetType().Name,
                    Tags = includeTags ? EnumerateHmiTags(table, tablePath, hmiKind).ToArray() : new object[0]
                };
            }

            foreach (object tag in SafeDynamicEnumerable(hmiSoftware, "Tags"))
            {
                yield return SummarizeHmiTag(tag, CombinePath(path, GetStringProperty(tag, "Name")), hmiKind);
            }

            foreach (object group in SafeDynamicEnumerable(hmiSoftware, "TagTableGroups"))
            {
                string groupPath = CombinePath(path, GetStringProperty(group, "Name"));
                yield return SummarizeHmiObject(group, groupPath, "hmi_tag_table_group", hmiKind);
                // Groups nest through a property named "Groups" here, whereas screens use
                // "ScreenGroups".
                foreach (object table in EnumerateGenericNestedCollection(group, groupPath, "TagTables", "Groups", "hmi_tag_table", "hmi_tag_table_group", hmiKind))
                {
                    yield return table;
                }
            }
        }

        /// <summary>
        /// Classic tag folder walk. Tables come with IsDefault and optional tags. Subfolders are
        /// labelled "hmi_tag_table_group", the same label as unified groups, so consumers see one
        /// group kind for both layouts.
        /// </summary>
        private IEnumerable<object> EnumerateHmiTagFolder(object folder, string path, bool includeTags)
        {
            foreach (object table in SafeDynamicEnumerable(folder, "TagTables"))
            {
                string tablePath = CombinePath(path, GetStringProperty(table, "Name"));
                yield return new
                {
                    Name = GetStringProperty(table, "Name"),
                    Path = tablePath,
                    Kind = "hmi_tag_table",
                    HmiKind = "classic_hmi",
                    ObjectType = table.GetType().Name,
                    IsDefault = SafeGet(delegate { return Convert.ToString(GetProperty(table, "IsDefault")); }),
                    Tags = includeTags ? EnumerateHmiTags(table, tablePath, "classic_hmi").ToArray() : new object[0]
                };
            }
            foreach (object child in SafeDynamicEnumerable(folder, "Folders"))
            {
                string childPath = CombinePath(path, GetStringProperty(child, "Name"));
                yield return SummarizeHmiObject(child, childPath, "hmi_tag_table_group", "classic_hmi");
                foreach (object table in EnumerateHmiTagFolder(child, childPath, includeTags))
                {
                    yield return table;
                }
            }
        }

        /// <summary>
        /// Tags of a single table, each with a path made of the table path and the tag name.
        /// </summary>
        private IEnumerable<object> EnumerateHmiTags(object table, string tablePath, string hmiKind)
        {
            foreach (object tag in SafeDynamicEnumerable(table, "Tags"))
            {
                yield return SummarizeHmiTag(tag, CombinePath(tablePath, GetStringProperty(tag, "Name")), hmiKind);
            }
        }

        /// <summary>
        /// Connections form a flat list with no group recursion. The HMI kind is worked out once
        /// and stamped on every record.
        /// </summary>
        private IEnumerable<object> EnumerateHmiConnections(object hmiSoftware, string path)
        {
            string hmiKind = HmiKind(hmiSoftware);
            foreach (object connection in SafeDynamicEnumerable(hmiSoftware, "Connections"))
            {
                yield return SummarizeHmiConnection(connection, CombinePath(path, GetStringProperty(connection, "Name")), hmiKind);
            }
        }

        /// <summary>
        /// Shared recursive walk, parameterised by the item and group collection names and their
        /// kind labels. Items at the current level come first, then each subgroup's record, then
        /// that subgroup's contents, all carrying the same hmiKind.
        /// </summary>
        private IEnumerable<object> EnumerateGenericNestedCollection(
            object group,
            string path,
            string itemsProperty,
            string groupsProperty,
            string itemKind,
            string groupKind,
            string hmiKind)
        {
            foreach (object item in SafeDynamicEnumerable(group, itemsProperty))
            {
                yield return SummarizeHmiObject(item, CombinePath(path, GetStringProperty(item, "Name")), itemKind, hmiKind);
            }
            foreach (object child in SafeDynamicEnumerable(group, groupsProperty))
            {
                string childPath = CombinePath(path, GetStringProperty(child, "Name"));
                yield return SummarizeHmiObject(child, childPath, groupKind, hmiKind);
                foreach (object item in EnumerateGenericNestedCollection(child, childPath, itemsProperty, groupsProperty, itemKind, groupKind, hmiKind))
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Common record shape for HMI screens, groups and folders. Width and Height are read
        /// whatever the kind, so for objects without those properties the fields hold whatever
        /// SafeGet gives back.
        /// </summary>
        private static object SummarizeHmiObject(object target, string path, string kind, string hmiKind)
        {
            return new
            {
                Name = GetStringProperty(target, "Name"),
                Path = path,
                Kind = kind,
                HmiKind = hmiKind,
                ObjectType = target.GetType().Name,
                Width = SafeGet(delegate { return Convert.ToString(GetProperty(target, "Width")); }),
                Height = SafeGet(delegate { return Convert.ToString(GetProperty(target, "Height")); })
            };
        }

        /// <summary>
        /// DataTypeName falls back to the DataType property only when the first read gives null.
        /// Comment is converted through ReadPlainMultilingualText inside SafeGet.
        /// </summary>
        private static object SummarizeHmiTag(object tag, string path, string hmiKind)
        {
            return new
            {
                Name = GetStringProperty(tag, "Name"),
                Path = path,
                Kind = "hmi_tag",
                HmiKind = hmiKind,
                ObjectType = tag.GetType().Name,
                DataTypeName = SafeGet(delegate { return Convert.ToString(GetProperty(tag, "DataTypeName")); }) ??
                               SafeGet(delegate { return Convert.ToString(GetProperty(tag, "DataType")); }),
                Address = SafeGet(delegate { return Convert.ToString(GetProperty(tag, "Address")); }),
                Connection = SafeGet(delegate { return Convert.ToString(GetProperty(tag, "Connection")); }),
                AcquisitionMode = SafeGet(delegate { return Convert.ToString(GetProperty(tag, "AcquisitionMode")); }),
                Comment = SafeGet(delegate { return ReadPlainMultilingualText(GetProperty(tag, "Comment")); })
            };
        }

        /// <summary>
        /// Partner, ConnectionType and Driver first try ReadEngineeringAttribute and fall back to a
        /// plain property read when that gives null. The remaining fields are read only as
        /// properties.
        /// </summary>
        private object SummarizeHmiConnection(object connection, string path, string hmiKind)
        {
            return new
            {
                Name = GetStringProperty(connection, "Name"),
                Path = path,
                Kind = "hmi_connection",
                HmiKind = hmiKind,
                ObjectType = connection.GetType().Name,
                Partner = ReadEngineeringAttribute(connection, "Partner") ??
                          SafeGet(delegate { return Convert.ToString(GetProperty(connection, "Partner")); }),
                ConnectionType = ReadEngineeringAttribute(connection, "ConnectionType") ??
                                 SafeGet(delegate { return Convert.ToString(GetProperty(connection, "ConnectionType")); }),
                CommunicationDriver = SafeGet(delegate { return Convert.ToString(GetProperty(connection, "CommunicationDriver")); }),
                InitialAddress = SafeGet(delegate { return Convert.ToString(GetProperty(connection, "InitialAddress")); }),
                DisabledAtStartup = SafeGet(delegate { return Convert.ToString(GetProperty(connection, "DisabledAtStartup")); }),
                Driver = ReadEngineeringAttribute(connection, "Driver") ??
                         SafeGet(delegate { return Convert.ToString(GetProperty(connection, "Driver")); })
            };
        }

        /// <summary>
        /// Same shape as the non-classic tag table records built inline in EnumerateHmiTagTables,
        /// with no IsDefault field. Tags are materialised only when includeTags is true.
        /// </summary>
        private object SummarizeHmiTagTable(object table, string path, string hmiKind, bool includeTags)
        {
            return new
            {
                Name = GetStringProperty(table, "Name"),
                Path = path,
                Kind = "hmi_tag_table",
                HmiKind = hmiKind,
                ObjectType = table.GetType().Name,
                Tags = includeTags ? EnumerateHmiTags(table, path, hmiKind).ToArray() : new object[0]
            };
        }

        /// <summary>
        /// Screen item geometry and state, all as strings. Unlike most summaries here, ObjectType
        /// holds the full type name and not the short name.
        /// </summary>
        private static object SummarizeHmiScreenItem(object item, string path)
        {
            return new
            {
                Name = GetStringProperty(item, "Name"),
                Path = path,
                Kind = "hmi_screen_item",
                ObjectType = item.GetType().FullName,
                Left = SafeGet(delegate { return Convert.ToString(GetProperty(item, "Left")); }),
                Top = SafeGet(delegate { return Convert.ToString(GetProperty(item, "Top")); }),
                Width = SafeGet(delegate { return Convert.ToString(GetProperty(item, "Width")); }),
                Height = SafeGet(delegate { return Convert.ToString(GetProperty(item, "Height")); }),
                Visible = SafeGet(delegate { return Convert.ToString(GetProperty(item, "Visible")); }),
                Enabled = SafeGet(delegate { return Convert.ToString(GetProperty(item, "Enabled")); })
            };
        }

        /// <summary>
        /// Yields the HMI targets of every device, in device order, flattened lazily.
        /// </summary>
        private IEnumerable<HmiSoftwareTarget> EnumerateHmiTargets(object project)
        {
            foreach (object device in DynamicEnumerable(project, "Devices"))
            {
                foreach (HmiSoftwareTarget target in EnumerateHmiTargetsInDevice(device))
                {
                    yield return target;
                }
            }
        }

        /// <summary>
        /// The device name is read once and passed down, so every target found in nested items is
        /// labelled with the owning device's name and not the item's name.
        /// </summary>
        private IEnumerable<HmiSoftwareTarget> EnumerateHmiTargetsInDevice(object device)
        {
            string deviceName = GetStringProperty(device, "Name");
            foreach (object item in DynamicEnumerable(device, "DeviceItems"))
            {
                foreach (HmiSoftwareTarget target in EnumerateHmiTargetsInDeviceItem(deviceName, device, item))
                {
                    yield return target;
                }
            }
        }

        /// <summary>
        /// Finds the software behind a device item. A SoftwareContainer property is preferred, and
        /// TryGetService with the container feature's type name is asked only when that property is
        /// missing or gives null. A target is yielded only when the container's Software passes
        /// IsHmiSoftware. Child items are searched in every case, so HMI software nested below an
        /// item that has its own HMI software is still found.
        /// </summary>
        private IEnumerable<HmiSoftwareTarget> EnumerateHmiTargetsInDeviceItem(string deviceName, object device, object item)
        {
            PropertyInfo softwareContainerProperty = item.GetType().GetProperty("SoftwareContainer");
            object softwareContainer = (softwareContainerProperty == null ? null : softwareContainerProperty.GetValue(item, null))
                ?? TryGetService(item, "Siemens.Engineering.HW.Features.SoftwareContainer");

            if (softwareContainer != null)
            {
                PropertyInfo softwareProperty = softwareContainer.GetType().GetProperty("Software");
                object software = softwareProperty == null ? null : softwareProperty.GetValue(softwareContainer, null);
                if (IsHmiSoftware(software))
                {
                    yield return new HmiSoftwareTarget(deviceName, device, item, software, HmiKind(software));
                }
            }

            foreach (object child in SafeDynamicEnumerable(item, "DeviceItems"))
            {
                foreach (HmiSoftwareTarget target in EnumerateHmiTargetsInDeviceItem(deviceName, device, child))
                {
                    yield return target;
                }
            }
        }

        /// <summary>
        /// Materialises the device's targets and gives null when there are none, so callers can
        /// tell a device without HMI apart from an HMI with empty collections. Each target's
        /// screens, tag tables and connections are collected eagerly under paths built from the
        /// device name, "HMI" and the section name. Tag tables here never include their tags.
        /// </summary>
        private object ReadHmiTreeForDevice(object device)
        {
            HmiSoftwareTarget[] targets = EnumerateHmiTargetsInDevice(device).ToArray();
            if (targets.Length == 0)
            {
                return null;
            }

            return new
            {
                Success = true,
                Targets = targets.Select(delegate(HmiSoftwareTarget target)
                {
                    return new
                    {
                        Summary = ReadHmiTargetSummary(target),
                        Screens = EnumerateHmiScreens(target.Software, CombinePath(target.DeviceName, "HMI", "Screens")).ToArray(),
                        TagTables = EnumerateHmiTagTables(target.Software, CombinePath(target.DeviceName, "HMI", "TagTables"), false).ToArray(),
                        Connections = EnumerateHmiConnections(target.Software, CombinePath(target.DeviceName, "HMI", "Connections")).ToArray()
                    };
                }).ToArray()
            };
        }

        /// <summary>
        /// Null and PLC software are rejected first, so a type that would also match the HMI name
        /// tests is treated as PLC. Otherwise the full type name must contain ".Hmi", "HmiTarget"
        /// or "HmiSoftware", ignoring case.
        /// </summary>
        private static bool IsHmiSoftware(object software)
        {
            if (software == null)
            {
                return false;
            }
            if (IsPlcSoftware(software))
            {
                return false;
            }

            string typeName = software.GetType().FullName ?? string.Empty;
            return typeName.IndexOf(".Hmi", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   typeName.IndexOf("HmiTarget", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   typeName.IndexOf("HmiSoftware", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Any full type name that contains "Unified", in any casing, is treated as unified. Every
        /// other name, including an unrecognised one, is treated as classic. The software argument
        /// must not be null.
        /// </summary>
        private static string HmiKind(object software)
        {
            string typeName = software.GetType().FullName ?? string.Empty;
            return typeName.IndexOf("Unified", StringComparison.OrdinalIgnoreCase) >= 0 ? "unified_hmi" : "classic_hmi";
        }

        private static bool HmiMatches(BridgeCommandRequest request, string deviceName)
        {
            // ?? moves on only past null. An option that is present but blank stops the chain
            // there, and that blank selector then matches every device even if a later option
            // names one.
            string selector = request.Get("device-name") ?? request.Get("hmi-device-name") ?? request.Get("hmi-name");
            // With no selector, every device matches. Otherwise the selector must equal the device
            // name in full, ignoring case, so "hmi" matches "HMI" but not "HMI_1".
            return string.IsNullOrWhiteSpace(selector) ||
                   string.Equals(selector, deviceName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Identity record for one HMI target. The type identifiers of the device and of the device
        /// item are read separately through SafeGet.
        /// </summary>
        private static object ReadHmiTargetSummary(HmiSoftwareTarget target)
        {
            return new
            {
                DeviceName = target.DeviceName,
                DevicePath = CombinePath(target.DeviceName, "HMI"),
                DeviceItemName = GetStringProperty(target.DeviceItem, "Name"),
                HmiName = GetStringProperty(target.Software, "Name"),
                HmiKind = target.HmiKind,
                SoftwareType = target.Software.GetType().FullName,
                DeviceIdentifier = SafeGet(delegate { return Convert.ToString(GetProperty(target.Device, "TypeIdentifier")); }),
                DeviceItemIdentifier = SafeGet(delegate { return Convert.ToString(GetProperty(target.DeviceItem, "TypeIdentifier")); })
            };
        }

        /// <summary>
        /// PLC block tree walk. Blocks at this level come first, then each group's "block_group"
        /// record followed by its contents. This walk reads with DynamicEnumerable and not the Safe
        /// variant.
        /// </summary>
        private IEnumerable<object> EnumerateBlocks(object blockGroup, string path)
        {
            foreach (object block in DynamicEnumerable(blockGroup, "Blocks"))
            {
                yield return SummarizeBlock(block, CombinePath(path, GetStringProperty(block, "Name")));
            }

            foreach (object group in DynamicEnumerable(blockGroup, "Groups"))
            {
                string groupPath = CombinePath(path, GetStringProperty(group, "Name"));
                yield return new
                {
                    Name = GetStringProperty(group, "Name"),
                    Path = groupPath,
                    Kind = "block_group",
                    ObjectType = group.GetType().Name
                };
                foreach (object child in EnumerateBlocks(group, groupPath))
                {
                    yield return child;
                }
            }
        }

        /// <summary>
        /// Same order as EnumerateBlocks, but it yields BlockMatch wrappers that hold the live
        /// block object and its path. No records are yielded for the groups.
        /// </summary>
        private IEnumerable<BlockMatch> EnumerateBlockObjects(object blockGroup, string path)
        {
            foreach (object block in DynamicEnumerable(blockGroup, "Blocks"))
            {
                yield return new BlockMatch(block, CombinePath(path, GetStringProperty(block, "Name")));
            }

            foreach (object group in DynamicEnumerable(blockGroup, "Groups"))
            {
                string groupPath = CombinePath(path, GetStringProperty(group, "Name"));
                foreach (BlockMatch child in EnumerateBlockObjects(group, groupPath))
                {
                    yield return child;
                }
            }
        }

        /// <summary>
        /// ObjectType and ServiceType both come from the same runtime type, as its short name and
        /// its full name. Every other field is a string read through SafeGet.
        /// </summary>
        private static object SummarizeBlock(object block, string path)
        {
            return new
            {
                Name = GetStringProperty(block, "Name"),
                Path = path,
                Kind = "block",
                ObjectType = block.GetType().Name,
                ServiceType = block.GetType().FullName,
                ProgrammingLanguage = SafeGet(delegate { return Convert.ToString(GetProperty(block, "ProgrammingLanguage")); }),
                Number = SafeGet(delegate { return Convert.ToString(GetProperty(block, "Number")); }),
                IsAutoNumbered = SafeGet(delegate { return Convert.ToString(GetProperty(block, "IsAutoNumbered")); }),
                IsConsistent = SafeGet(delegate { return Convert.ToString(GetProperty(block, "IsConsistent")); }),
                IsKnowHowProtected = SafeGet(delegate { return Convert.ToString(GetProperty(block, "IsKnowHowProtected")); })
            };
        }

        /// <summary>
        /// Type library walk. Types at this level come first, each with Namespace and IsConsistent,
        /// then each group's "type_group" record followed by its contents.
        /// </summary>
        private IEnumerable<object> EnumerateTypes(object typeGroup, string path)
        {
            foreach (object type in DynamicEnumerable(typeGroup, "Types"))
            {
                yield return new
                {
                    Name = GetStringProperty(type, "Name"),
                    Path = CombinePath(path, GetStringProperty(type, "Name")),
                    Kind = "type",
                    ObjectType = type.GetType().Name,
                    Namespace = SafeGet(delegate { return Convert.ToString(GetProperty(type, "Namespace")); }),
                    IsConsistent = SafeGet(delegate { return Convert.ToString(GetProperty(type, "IsConsistent")); })
                };
            }

            foreach (object group in DynamicEnumerable(typeGroup, "Groups"))
            {
                string groupPath = CombinePath(path, GetStringProperty(group, "Name"));
                yield return new
                {
                    Name = GetStringProperty(group, "Name"),
                    Path = groupPath,
                    Kind = "type_group",
                    ObjectType = group.GetType().Name
                };
                foreach (object child in EnumerateTypes(group, groupPath))
                {
                    yield return child;
                }
            }
        }

        /// <summary>
        /// PLC tag table walk. Tables come first, with IsDefault and optional tags from
        /// EnumerateTags, then each group's "tag_table_group" record followed by its contents. The
        /// same includeTags value is passed to every level.
        /// </summary>
        private IEnumerable<object> EnumerateTagTables(object tagTableGroup, string path, bool includeTags)
        {
            foreach (object table in DynamicEnumerable(tagTableGroup, "TagTables"))
            {
                string tablePath = CombinePath(path, GetStringProperty(table, "Name"));
                yield return new
                {
                    Name = GetStringProperty(table, "Name"),
                    Path = tablePath,
                    Kind = "tag_table",
                    ObjectType = table.GetType().Name,
                    IsDefault = SafeGet(delegate { return Convert.ToString(GetProperty(table, "IsDefault")); }),
                    Tags = includeTags ? EnumerateTags(table, tablePath).ToArray() : new object[0]
                };
            }

            foreach (object group in DynamicEnumerable(tagTableGroup, "Groups"))
            {
                string groupPath = CombinePath(path, GetStringProperty(group, "Name"));
                yield return new
                {
                    Name = GetStringProperty(group, "Name"),
                    Path = groupPath,
                    Kind = "tag_table_group",
                    ObjectType = group.GetType().Name
                };
                foreach (object child in EnumerateTagTables(group, groupPath, includeTags))
                {
                    yield return child;
                }
            }
        }
    }
}
