/*
 * Finds engineering objects inside project compositions by reflection, opens the library that
 * master copies are read from, resolves where CreateFrom(MasterCopy) should build its result, and
 * writes optional property values while recording each outcome. Most lookups first try a public
 * Find(string) method on the composition and fall back to a name scan over an enumerable property.
 * The setters share two dictionaries: applied maps a key to the written value and skipped maps a
 * key to a reason, and both are filled through TrySetProperty. Callers can then use
 * SuppliedBindingLandedInSkipped and ApplyBindingSkippedDowngrade to turn a binding that was not
 * written into a partial result with a warning. Multilingual text is either written raw into every
 * item or wrapped as HMI rich text into the first item, and StripHmiRichText undoes that wrapping
 * for a single plain paragraph.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Xml;
using EvdeVik.TiaOpennessBridge.Models;
using EvdeVik.TiaOpennessBridge.Public;

namespace EvdeVik.TiaOpennessBridge.Private.Classic {
    internal sealed partial class ClassicSingleDllAdapter : IPrivateTiaAdapter {
        /// <summary>
        /// Returns the Find(string) result when the composition has such a method and it returns
        /// non-null; otherwise it falls back to whatever FindByName returns when scanning the
        /// Blocks enumeration.
        /// </summary>
        private static object FindBlockInComposition(object blockComposition, string blockName) {
            // Only a public method named Find with exactly one parameter of type string qualifies,
            // so overloads taking other parameter types are ignored and the scan below is used
            // instead.
            MethodInfo find = blockComposition.GetType().GetMethods().FirstOrDefault(m => m.Name == "Find" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(string));
            if (find != null) {
                // There is no try/catch, so an exception thrown inside Find reaches the caller
                // wrapped in a TargetInvocationException.
                object found = find.Invoke(blockComposition, new object[] { blockName });
                if (found != null) return found;
            }
            return FindByName(SafeDynamicEnumerable(blockComposition, "Blocks"), blockName);
        }

        private static object FindObjectInCompositionByKind(object composition, string kind, string name) {
            MethodInfo find = composition.GetType().GetMethods().FirstOrDefault(m => m.Name == "Find" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(string));
            if (find != null) {
                object found = find.Invoke(composition, new object[] { name });
                if (found != null) return found;
            }

            // The kind picks the fallback collection: "block" scans Blocks, "type" scans Types and
            // "tag_table" scans TagTables. Any other kind, null included, gives an empty name, so
            // the method returns null once Find has missed. For example, kind "tag" can only
            // succeed through Find.
            string propertyName = kind == "block" ? "Blocks" : kind == "type" ? "Types" : kind == "tag_table" ? "TagTables" : string.Empty;
            if (!string.IsNullOrWhiteSpace(propertyName)) {
                return FindByName(SafeDynamicEnumerable(composition, propertyName), name);
            }

            return null;
        }

        private static object FindTagInTable(object table, string tagName) {
            // Reading Tags is not guarded, so a table without that property throws here instead of
            // returning null.
            object tags = GetProperty(table, "Tags");
            MethodInfo find = tags.GetType().GetMethods().FirstOrDefault(m => m.Name == "Find" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(string));
            if (find != null) {
                object found = find.Invoke(tags, new object[] { tagName });
                if (found != null) return found;
            }

            // The fallback goes through DynamicEnumerable, not the SafeDynamicEnumerable used by
            // the other lookups in this file.
            return FindByName(DynamicEnumerable(table, "Tags"), tagName);
        }

        private static object FindUserConstantInTable(object table, string constantName) {
            object constants;
            // Any failure to read UserConstants is treated as not found. A table type without user
            // constants therefore yields null rather than an error.
            try {
                constants = GetProperty(table, "UserConstants");
            } catch {
                return null;
            }

            MethodInfo find = constants.GetType().GetMethods().FirstOrDefault(m => m.Name == "Find" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(string));
            if (find != null) {
                object found = find.Invoke(constants, new object[] { constantName });
                if (found != null) return found;
            }

            return FindByName(SafeDynamicEnumerable(table, "UserConstants"), constantName);
        }

        private static object FindSubnetByName(object project, string subnetName) {
            // Unlike UserConstants, a failure to read Subnets is not caught and propagates to the
            // caller.
            object subnets = GetProperty(project, "Subnets");
            MethodInfo find = subnets.GetType().GetMethods().FirstOrDefault(m => m.Name == "Find" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(string));
            if (find != null) {
                object found = find.Invoke(subnets, new object[] { subnetName });
                if (found != null) return found;
            }

            return FindByName(SafeDynamicEnumerable(project, "Subnets"), subnetName);
        }

        /// <summary>
        /// Has no Find shortcut: it walks every subnet and each of its IoSystems in enumeration
        /// order, compares names with PathEquals, and returns the first match. It returns null when
        /// no subnet holds a matching IO system.
        /// </summary>
        private static object FindIoSystemByName(object project, string ioSystemName) {
            foreach (object subnet in SafeDynamicEnumerable(project, "Subnets")) {
                foreach (object ioSystem in SafeDynamicEnumerable(subnet, "IoSystems")) {
                    if (PathEquals(GetStringProperty(ioSystem, "Name"), ioSystemName)) return ioSystem;
                }
            }
            return null;
        }

        /// <summary>
        /// A blank groupPath searches the TagTables directly under the HMI software. Otherwise the
        /// group is first resolved through the TagTableGroups hierarchy. Only that one container is
        /// scanned, so a table in a subgroup is not found unless its group path is given.
        /// </summary>
        private object ResolveHmiTagTableForMutation(object hmiSoftware, string tableName, string groupPath) {
            object container = string.IsNullOrWhiteSpace(groupPath) ? hmiSoftware : ResolveHmiFolderForComposition(hmiSoftware, groupPath, "TagTableGroups");
            if (container == null) return null;
            return FindByName(SafeDynamicEnumerable(container, "TagTables"), tableName);
        }

        /// <summary>
        /// With neither global-library-path nor library-path set, it returns the project library
        /// with scope "project" and openedLibrary false. A path switches scope to "global" and
        /// opens that file. openedLibrary is true only when the Open call returned a library, so
        /// the caller can tell that this call opened it.
        /// </summary>
        private object ResolveLibraryForMasterCopyRead(object project, object portal, BridgeCommandRequest request, out string scope, out bool openedLibrary) {
            openedLibrary = false;
            // global-library-path takes precedence over library-path when both are supplied.
            string globalPath = request.Get("global-library-path") ?? request.Get("library-path");
            scope = string.IsNullOrWhiteSpace(globalPath) ? "project" : "global";

            if (string.IsNullOrWhiteSpace(globalPath)) {
                return GetProperty(project, "ProjectLibrary");
            }

            object globalLibraries = GetProperty(portal, "GlobalLibraries");
            FileInfo file = new FileInfo(globalPath);
            // A missing file returns null with scope already set to "global" and openedLibrary
            // still false.
            if (!file.Exists) return null;

            // With upgrade set, OpenWithUpgrade(FileInfo) is called and any open-mode or mode
            // option is ignored. Example: upgrade true with open-mode ReadWrite still takes the
            // upgrade path with no mode argument.
            bool upgrade = ParseBool(request.Get("upgrade"));
            string openModeName = request.Get("open-mode") ?? request.Get("mode") ?? "ReadOnly";
            string methodName = upgrade ? "OpenWithUpgrade" : "Open";
            MethodInfo method = null;
            object[] arguments = null;

            if (upgrade) {
                method = globalLibraries.GetType().GetMethods().FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(FileInfo));
                arguments = new object[] { file };
            } else {
                // The overload is chosen by shape through CanCallOpenGlobalLibrary. The OpenMode
                // enum type is then taken from the chosen method's second parameter, so it is
                // parsed without a compile-time reference to it.
                method = globalLibraries.GetType().GetMethods().FirstOrDefault(m => m.Name == methodName && CanCallOpenGlobalLibrary(m));
                if (method != null) {
                    Type openModeType = method.GetParameters()[1].ParameterType;
                    object parsedOpenMode = ParseOpenMode(openModeType, openModeName);
                    arguments = new object[] { file, parsedOpenMode };
                }
            }

            // Reached when no suitable Open or OpenWithUpgrade overload exists on the
            // GlobalLibraries object.
            if (method == null || arguments == null) throw new MissingMethodException(globalLibraries.GetType().FullName, methodName + "(FileInfo, OpenMode)");
            // Exceptions raised by the library call arrive wrapped in TargetInvocationException
            // and are not caught here.
            object library = method.Invoke(globalLibraries, arguments);
            openedLibrary = library != null;
            return library;
        }

        /// <summary>
        /// Accepts exactly (FileInfo, enum) where the enum's simple type name is "OpenMode". The
        /// enum's namespace is not checked.
        /// </summary>
        private static bool CanCallOpenGlobalLibrary(MethodInfo method) {
            ParameterInfo[] parameters = method.GetParameters();
            return parameters.Length == 2 &&
                   parameters[0].ParameterType == typeof(FileInfo) &&
                   parameters[1].ParameterType.IsEnum &&
                   parameters[1].ParameterType.Name == "OpenMode";
        }

        /// <summary>
        /// Parses case-insensitively, so "readonly" yields ReadOnly. Enum.Parse also accepts a
        /// numeric string such as "1". Text that does not parse falls back to ReadOnly, and that
        /// second Parse throws if the enum has no member of that name.
        /// </summary>
        private static object ParseOpenMode(Type openModeType, string openModeName) {
            try {
                return Enum.Parse(openModeType, openModeName, true);
            } catch {
                return Enum.Parse(openModeType, "ReadOnly", true);
            }
        }

        /// <summary>
        /// Depth-first and lazy through yield. A folder's own master copies come before the
        /// contents of its subfolders. Example: a root holding copy A and folder F with copy B
        /// yields A under currentPath, then B under CombinePath(currentPath, "F"). Reflection
        /// errors surface while the caller enumerates, not when this method is called.
        /// </summary>
        private static IEnumerable<object> EnumerateMasterCopyFolder(object folder, string currentPath) {
            foreach (object masterCopy in SafeDynamicEnumerable(folder, "MasterCopies")) {
                yield return ReadMasterCopy(masterCopy, currentPath);
            }

            foreach (object child in SafeDynamicEnumerable(folder, "Folders")) {
                string childPath = CombinePath(currentPath, GetStringProperty(child, "Name"));
                foreach (object item in EnumerateMasterCopyFolder(child, childPath)) {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Builds an anonymous record with snake_case member names. Name and Type are read
        /// directly. Comment, LastModified and the other optional values go through SafeGet, so one
        /// unreadable property does not fail the whole record.
        /// </summary>
        private static object ReadMasterCopy(object masterCopy, string parentPath) {
            return new {
                name = GetStringProperty(masterCopy, "Name"),
                path = CombinePath(parentPath, GetStringProperty(masterCopy, "Name")),
                type = masterCopy.GetType().FullName,
                comment = SafeGet(() => Convert.ToString(GetProperty(masterCopy, "Comment"))),
                last_modified = SafeGet(() => Convert.ToString(GetProperty(masterCopy, "LastModified"))),
                content_descriptions = ReadMasterCopyContentDescriptions(masterCopy)
            };
        }

        private static object[] ReadMasterCopyContentDescriptions(object masterCopy) {
            try {
                // ToArray runs the lazy Select inside the try. Without it, errors raised while
                // reading descriptions would escape the catch and surface later during
                // serialization.
                return SafeDynamicEnumerable(masterCopy, "ContentDescriptions")
                    .Select(description => (object)new {
                        name = GetStringProperty(description, "Name"),
                        type = description.GetType().FullName,
                        classification = SafeGet(() => Convert.ToString(GetProperty(description, "Classification"))),
                        type_identifier = SafeGet(() => Convert.ToString(GetProperty(description, "TypeIdentifier")))
                    })
                    .ToArray();
            } catch {
                // Any failure yields an empty array, so a master copy without readable content
                // descriptions is still listed.
                return new object[0];
            }
        }

        /// <summary>
        /// Every value except name and type is converted to a string. Example: IsReadOnly true
        /// becomes the text "True", not a boolean.
        /// </summary>
        private static object LibrarySummary(object library) {
            return new {
                name = GetStringProperty(library, "Name"),
                path = SafeGet(() => Convert.ToString(GetProperty(library, "Path"))),
                type = library.GetType().FullName,
                is_read_only = SafeGet(() => Convert.ToString(GetProperty(library, "IsReadOnly"))),
                is_modified = SafeGet(() => Convert.ToString(GetProperty(library, "IsModified")))
            };
        }

        /// <summary>
        /// Walks the folder path one segment at a time below root and returns root itself for an
        /// empty path. Example: "/A//B/" gives the segments A and B. With createMissing set, a
        /// missing segment is created through InvokeCreateByName on that level's Folders
        /// composition. Otherwise the first missing segment returns null. Unlike ResolveMasterCopy,
        /// a leading library name is not stripped.
        /// </summary>
        private static object ResolveMasterCopyFolder(object root, string folderPath, bool createMissing) {
            string normalized = NormalizeObjectPath(folderPath).Trim('/');
            string[] segments = normalized.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            object current = root;
            foreach (string segment in segments) {
                // Folders is read for every segment, even when nothing is created, because
                // InvokeCreateByName needs the composition rather than its enumeration.
                object folders = GetProperty(current, "Folders");
                object next = FindByName(SafeDynamicEnumerable(current, "Folders"), segment);
                if (next == null && createMissing) next = InvokeCreateByName(folders, segment);
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        /// <summary>
        /// Resolves a master copy by path. A leading "ProjectLibrary" or "GlobalLibrary" segment is
        /// dropped, every segment but the last is a folder, and the last is matched among
        /// MasterCopies. Example: "ProjectLibrary/Motors/Pump" enters folder Motors and returns
        /// copy Pump. A path made only of "ProjectLibrary" leaves no segments and returns null.
        /// </summary>
        private static object ResolveMasterCopy(object root, string masterCopyPath) {
            string normalized = NormalizeObjectPath(masterCopyPath).Trim('/');
            string[] segments = normalized.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0) return null;
            if (segments.Length > 0 && (PathEquals(segments[0], "ProjectLibrary") || PathEquals(segments[0], "GlobalLibrary"))) {
                segments = segments.Skip(1).ToArray();
            }
            if (segments.Length == 0) return null;

            object current = root;
            for (int i = 0; i < segments.Length - 1; i++) {
                object folder = FindByName(SafeDynamicEnumerable(current, "Folders"), segments[i]);
                if (folder == null) return null;
                current = folder;
            }

            string leaf = segments[segments.Length - 1];
            return FindByName(SafeDynamicEnumerable(current, "MasterCopies"), leaf);
        }

        private static object InvokeMasterCopiesCreate(object masterCopies, object source) {
            // Matches a Create method with one parameter whose type the runtime source object is
            // an instance of. Any assignable overload qualifies, and the first one in GetMethods
            // order is used.
            MethodInfo create = masterCopies.GetType().GetMethods().FirstOrDefault(m => {
                ParameterInfo[] ps = m.GetParameters();
                return m.Name == "Create" && ps.Length == 1 && ps[0].ParameterType.IsInstanceOfType(source);
            });
            if (create == null) throw new MissingMethodException(masterCopies.GetType().FullName, "Create(IMasterCopySource)");
            object result = create.Invoke(masterCopies, new object[] { source });
            // A null result is turned into an exception, so callers always get a created master
            // copy or an exception.
            if (result == null) throw new InvalidOperationException("MasterCopies.Create returned null.");
            return result;
        }

        /// <summary>
        /// Expects the canonical kind produced by CanonicalMasterCopyTargetKind. Each case returns
        /// the composition that CreateFrom will be called on, plus a path label and the kind.
        /// Device and subnet targets use the project-level collections with fixed labels. The other
        /// kinds resolve a parent from request options and return the Fail result of that resolver
        /// unchanged.
        /// </summary>
        private MasterCopyCreateTarget ResolveCreateFromMasterCopyTarget(object project, BridgeCommandRequest request, string targetKind) {
            switch (targetKind) {
                case "device":
                    return MasterCopyCreateTarget.Success(GetProperty(project, "Devices"), "Devices", "device");
                case "subnet":
                    return MasterCopyCreateTarget.Success(GetProperty(project, "Subnets"), "Subnets", "subnet");
                case "device_item": {
                    // Option precedence is target-device-item-path, then target-parent-path, then
                    // object-path. Only the first name appears in the missing-option error.
                    string path = request.Get("target-device-item-path") ?? request.Get("target-parent-path") ?? request.Get("object-path");
                    if (string.IsNullOrWhiteSpace(path)) return MasterCopyCreateTarget.Fail(MissingOption("create-from-master-copy", "target-device-item-path"));
                    ResolvedObject resolved = ResolveEngineeringObject(project, path);
                    if (!resolved.Ok) return MasterCopyCreateTarget.Fail(resolved.Error);
                    // The path may resolve to any engineering object. Only a device item has the
                    // DeviceItems composition used below, so every other kind is reported as a
                    // mismatch.
                    if (resolved.Kind != "device_item") return MasterCopyCreateTarget.Fail(BridgeResult.Failure("create-from-master-copy", "TIA_OBJECT_KIND_MISMATCH", "Target parent is not a device item.", new { path = resolved.Path, kind = resolved.Kind }, "failed"));
                    return MasterCopyCreateTarget.Success(GetProperty(resolved.Object, "DeviceItems"), resolved.Path, "device_item");
                }
                case "block": {
                    ImportTarget blockTarget = ResolveBlockImportTarget(project, request);
                    if (!blockTarget.Ok) return MasterCopyCreateTarget.Fail(blockTarget.Error);
                    return MasterCopyCreateTarget.Success(GetProperty(blockTarget.Group, "Blocks"), blockTarget.Path, "block");
                }
                case "type": {
                    GroupTarget typeTarget = ResolveTypeGroupTarget(project, request);
                    if (!typeTarget.Ok) return MasterCopyCreateTarget.Fail(typeTarget.Error);
                    return MasterCopyCreateTarget.Success(GetProperty(typeTarget.Group, "Types"), typeTarget.Path, "type");
                }
                case "tag_table": {
                    TagGroupTarget tagTableTarget = ResolveTagTableGroupTarget(project, request);
                    if (!tagTableTarget.Ok) return MasterCopyCreateTarget.Fail(tagTableTarget.Error);
                    return MasterCopyCreateTarget.Success(GetProperty(tagTableTarget.Group, "TagTables"), tagTableTarget.Path, "tag_table");
                }
                case "tag": {
                    ResolvedObject tableTarget = ResolveTagTableTarget(project, request);
                    if (!tableTarget.Ok) return MasterCopyCreateTarget.Fail(tableTarget.Error);
                    return MasterCopyCreateTarget.Success(GetProperty(tableTarget.Object, "Tags"), tableTarget.Path, "tag");
                }
                case "user_constant": {
                    // Tags and user constants share the same tag-table resolution and differ only
                    // in the composition read from the table.
                    ResolvedObject tableTarget = ResolveTagTableTarget(project, request);
                    if (!tableTarget.Ok) return MasterCopyCreateTarget.Fail(tableTarget.Error);
                    return MasterCopyCreateTarget.Success(GetProperty(tableTarget.Object, "UserConstants"), tableTarget.Path, "user_constant");
                }
                default:
                    // Also reached for a null kind, since a switch on a null string goes to
                    // default.
                    return MasterCopyCreateTarget.Fail(BridgeResult.Failure("create-from-master-copy", "TIA_MASTER_COPY_TARGET_KIND_UNSUPPORTED", "Unsupported target-kind for CreateFrom(MasterCopy).", new { target_kind = targetKind, supported_values = new[] { "device", "device_item", "subnet", "block", "type", "tag_table", "tag", "user_constant" } }, "failed"));
            }
        }

        /// <summary>
        /// Trims, turns hyphens into underscores and lowercases before mapping aliases. Example:
        /// "PLC-Tag-Table" becomes "plc_tag_table" and then "tag_table", while "Device-Item"
        /// becomes "device_item" directly. Unknown values are returned normalized, so the target
        /// switch reports them as unsupported. Blank input returns null.
        /// </summary>
        private static string CanonicalMasterCopyTargetKind(string value) {
            if (string.IsNullOrWhiteSpace(value)) return null;
            string normalized = value.Trim().Replace('-', '_').ToLowerInvariant();
            if (normalized == "datatype" || normalized == "data_type" || normalized == "plc_type") return "type";
            if (normalized == "tagtable" || normalized == "plc_tag_table") return "tag_table";
            if (normalized == "plc_tag") return "tag";
            if (normalized == "plc_block") return "block";
            if (normalized == "deviceitem") return "device_item";
            if (normalized == "userconstant" || normalized == "plc_user_constant") return "user_constant";
            return normalized;
        }

        private static object InvokeCreateFromMasterCopy(object composition, object masterCopy) {
            // Same shape matching as InvokeMasterCopiesCreate: the first one-parameter CreateFrom
            // whose parameter type accepts the runtime master copy is used.
            MethodInfo method = composition.GetType().GetMethods().FirstOrDefault(m => {
                ParameterInfo[] ps = m.GetParameters();
                return m.Name == "CreateFrom" && ps.Length == 1 && ps[0].ParameterType.IsInstanceOfType(masterCopy);
            });
            if (method == null) throw new MissingMethodException(composition.GetType().FullName, "CreateFrom(MasterCopy)");
            object result = method.Invoke(composition, new object[] { masterCopy });
            if (result == null) throw new InvalidOperationException("CreateFrom(MasterCopy) returned null.");
            return result;
        }

        /// <summary>
        /// Null means the option was not supplied, and nothing is recorded in either dictionary. An
        /// empty string is written as given.
        /// </summary>
        private static void SetOptionalString(object target, string propertyName, string value, IDictionary<string, object> applied, IDictionary<string, string> skipped) {
            if (value == null) return;
            TrySetProperty(target, propertyName, value, applied, skipped);
        }

        /// <summary>
        /// Candidates are tried in order, and only the first public writable one is attempted. A
        /// failure while writing it is recorded under that property's own name. When no candidate
        /// is writable, the reason is stored under the joined key, for example "A|B".
        /// </summary>
        private static void SetOptionalStringFirstAvailable(object target, string[] propertyNames, string value, IDictionary<string, object> applied, IDictionary<string, string> skipped) {
            if (value == null) return;
            foreach (string propertyName in propertyNames) {
                PropertyInfo candidate = target.GetType().GetProperty(propertyName);
                if (candidate == null || !candidate.CanWrite) continue;
                TrySetProperty(target, propertyName, value, applied, skipped);
                return;
            }
            skipped[string.Join("|", propertyNames)] = "No writable candidate property found.";
        }

        /// <summary>
        /// Checks both key forms that SetOptionalStringFirstAvailable can produce: the joined key
        /// when no candidate was writable, and a single name when the write itself failed.
        /// candidateNames must be passed in the same order for the joined key to match. A blank
        /// supplied value never counts as skipped.
        /// </summary>
        private static bool SuppliedBindingLandedInSkipped(string suppliedValue, IDictionary<string, string> skipped, params string[] candidateNames) {
            if (string.IsNullOrWhiteSpace(suppliedValue)) return false;
            if (skipped.ContainsKey(string.Join("|", candidateNames))) return true;
            foreach (string name in candidateNames) {
                if (skipped.ContainsKey(name)) return true;
            }
            return false;
        }

        private static BridgeResult ApplyBindingSkippedDowngrade(BridgeResult result, string suppliedValue, bool bindingSkipped) {
            // Changes the given result in place. Any status other than "partial" is replaced with
            // "partial" and one warning issue is added. A result that is already partial is
            // returned untouched, so the warning is not added twice.
            if (!bindingSkipped || result.Status == "partial") return result;
            result.Status = "partial";
            result.Issues.Add(new BridgeIssue {
                Id = "hmi_binding_not_applied",
                Severity = "warning",
                Title = "PLC tag binding not applied",
                Detail = "A binding value ('" + suppliedValue + "') was supplied but no writable candidate property accepted it on this target, so the object was created UNBOUND. See skipped{} for the reason.",
                Action = "Verify the target and TIA version support the binding property, or bind via the verified HMI XML export/import route."
            });
            return result;
        }

        private static void SetOptionalBool(object target, string propertyName, string value, IDictionary<string, object> applied, IDictionary<string, string> skipped) {
            if (value == null) return;
            // The text is converted by ParseBool before the write, and applied records that
            // converted value.
            TrySetProperty(target, propertyName, ParseBool(value), applied, skipped);
        }

        private static void SetOptionalUInt32(object target, string propertyName, string value, IDictionary<string, object> applied, IDictionary<string, string> skipped) {
            if (value == null) return;
            uint parsed;
            // Text that InvariantConvert rejects is recorded in skipped with the offending value,
            // and no write is attempted. The Int32 and Single setters below follow the same rule.
            if (!InvariantConvert.TryParseUInt32(value, out parsed)) {
                skipped[propertyName] = "Invalid UInt32 value: " + value;
                return;
            }
            TrySetProperty(target, propertyName, parsed, applied, skipped);
        }

        private static void SetOptionalInt32(object target, string propertyName, string value, IDictionary<string, object> applied, IDictionary<string, string> skipped) {
            if (value == null) return;
            int parsed;
            if (!InvariantConvert.TryParseInt32(value, out parsed)) {
                skipped[propertyName] = "Invalid Int32 value: " + value;
                return;
            }
            TrySetProperty(target, propertyName, parsed, applied, skipped);
        }

        private static void SetOptionalSingle(object target, string propertyName, string value, IDictionary<string, object> applied, IDictionary<string, string> skipped) {
            if (value == null) return;
            float parsed;
            if (!InvariantConvert.TryParseSingle(value, out parsed)) {
                skipped[propertyName] = "Invalid Single value: " + value;
                return;
            }
            TrySetProperty(target, propertyName, parsed, applied, skipped);
        }

        private static void SetOptionalEnumOrString(object target, string propertyName, string value, IDictionary<string, object> applied, IDictionary<string, string> skipped) {
            if (value == null) return;
            // The string is handed to TrySetProperty unchanged, exactly as in SetOptionalString.
            TrySetProperty(target, propertyName, value, applied, skipped);
        }

        private static string StringifyEngineeringValue(object value) {
            if (value == null) return null;
            Type valueType = value.GetType();
            // Any type whose full name ends in ".MultilingualText" is read as plain text.
            // Everything else is formatted by InvariantConvert.ToText.
            if (valueType.FullName != null && valueType.FullName.EndsWith(".MultilingualText", StringComparison.Ordinal)) {
                return ReadPlainMultilingualText(value);
            }
            return InvariantConvert.ToText(value);
        }

        /// <summary>
        /// A string input is returned as is. Otherwise the first item with non-empty Text is
        /// returned with any single-paragraph rich-text wrapper removed. Any reflection failure, or
        /// no non-empty item, gives an empty string.
        /// </summary>
        private static string ReadPlainMultilingualText(object value) {
            if (value == null) return string.Empty;
            string text = value as string;
            if (text != null) return text;

            try {
                foreach (object item in SafeEnumerable(GetProperty(value, "Items"))) {
                    string itemText = Convert.ToString(GetProperty(item, "Text"));
                    if (!string.IsNullOrEmpty(itemText)) return StripHmiRichText(itemText);
                }
                return string.Empty;
            } catch {
                return string.Empty;
            }
        }

        /// <summary>
        /// A writable string property is set directly. Otherwise the same raw, unwrapped value is
        /// written to the Text of every item of the existing MultilingualText, so all its languages
        /// end up equal. The items are buffered into a list so the empty check and the write loop
        /// see the same items.
        /// </summary>
        private static void SetOptionalPlainMultilingualText(object target, string propertyName, string value, IDictionary<string, object> applied, IDictionary<string, string> skipped) {
            if (value == null) return;
            PropertyInfo property = target.GetType().GetProperty(propertyName);
            if (property == null) {
                skipped[propertyName] = "Property not found.";
                return;
            }

            try {
                if (property.CanWrite && property.PropertyType == typeof(string)) {
                    property.SetValue(target, value, null);
                    applied[propertyName] = value;
                    return;
                }

                object current = property.GetValue(target, null);
                if (current == null) {
                    skipped[propertyName] = "MultilingualText value is null.";
                    return;
                }

                List<object> items = SafeEnumerable(GetProperty(current, "Items")).ToList();
                if (items.Count == 0) {
                    skipped[propertyName] = "MultilingualText has no Items.";
                    return;
                }
                foreach (object item in items) {
                    SetProperty(item, "Text", value);
                }
                applied[propertyName] = value;
            } catch (TargetInvocationException exception) {
                // Reflection wraps setter exceptions, so the inner message is stored as the reason
                // when one exists.
                skipped[propertyName] = exception.InnerException?.Message ?? exception.Message;
            } catch (Exception exception) {
                skipped[propertyName] = exception.Message;
            }
        }

        /// <summary>
        /// Differs from SetOptionalPlainMultilingualText: only the first item is changed and its
        /// Text receives the value wrapped as HMI rich text. applied records the unwrapped value.
        /// </summary>
        private static void SetOptionalMultilingualText(object target, string propertyName, string value, IDictionary<string, object> applied, IDictionary<string, string> skipped) {
            if (value == null) return;
            PropertyInfo property = target.GetType().GetProperty(propertyName);
            if (property == null) {
                skipped[propertyName] = "Property not found.";
                return;
            }

            try {
                if (property.CanWrite && property.PropertyType == typeof(string)) {
                    property.SetValue(target, value, null);
                    applied[propertyName] = value;
                    return;
                }

                object current = property.GetValue(target, null);
                if (current == null) {
                    skipped[propertyName] = "MultilingualText value is null.";
                    return;
                }

                object firstItem = SafeEnumerable(GetProperty(current, "Items")).FirstOrDefault();
                if (firstItem == null) {
                    skipped[propertyName] = "MultilingualText has no Items.";
                    return;
                }

                SetProperty(firstItem, "Text", WrapHmiRichText(value));
                applied[propertyName] = value;
            } catch (TargetInvocationException exception) {
                skipped[propertyName] = exception.InnerException?.Message ?? exception.Message;
            } catch (Exception exception) {
                skipped[propertyName] = exception.Message;
            }
        }

        /// <summary>
        /// Text that already starts with "&lt;body" (ignoring leading whitespace and case) is
        /// treated as markup and passed through. Otherwise it is escaped and wrapped. Example:
        /// "a&lt;b" becomes "&lt;body&gt;&lt;p&gt;a&amp;lt;b&lt;/p&gt;&lt;/body&gt;", which
        /// StripHmiRichText turns back into "a&lt;b".
        /// </summary>
        private static string WrapHmiRichText(string text) {
            if (text.TrimStart().StartsWith("<body", StringComparison.OrdinalIgnoreCase)) return text;
            return "<body><p>" + EscapeXmlText(text) + "</p></body>";
        }

        /// <summary>
        /// When the trimmed text is not exactly one &lt;body&gt;&lt;p&gt; wrapper, the original
        /// untrimmed text is returned. The prefix and suffix checks ignore case.
        /// </summary>
        private static string StripHmiRichText(string text) {
            string trimmed = text.Trim();
            if (!trimmed.StartsWith("<body><p>", StringComparison.OrdinalIgnoreCase) ||
                !trimmed.EndsWith("</p></body>", StringComparison.OrdinalIgnoreCase)) {
                return text;
            }

            // Only a single plain paragraph is unwrapped: "<body><p>a &amp; b</p></body>" becomes
            // "a & b". If the inner part still holds a '<' (more paragraphs or markup), the
            // original text is returned unchanged so nothing is lost.
            string inner = trimmed.Substring("<body><p>".Length, trimmed.Length - "<body><p>".Length - "</p></body>".Length);
            if (inner.IndexOf('<') >= 0) return text;
            // "&amp;" is replaced last so that "&amp;lt;" becomes "&lt;" and not "<", which keeps
            // this the inverse of EscapeXmlText.
            return inner.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&amp;", "&");
        }

        /// <summary>
        /// Only &amp;, &lt; and &gt; are replaced, which is enough for XML element content. Quotes
        /// are left as they are.
        /// </summary>
        private static string EscapeXmlText(string text) {
            // "&" is escaped first so the "&" written by the later replacements is not escaped
            // twice. Example: "a<b" becomes "a&lt;b", not "a&amp;lt;b".
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>
        /// key, when given, replaces propertyName as the dictionary key. A call writes to applied
        /// or to skipped, never both. An entry left under the same key in the other dictionary by
        /// an earlier call is not removed.
        /// </summary>
        private static void TrySetProperty(object target, string propertyName, object value, IDictionary<string, object> applied, IDictionary<string, string> skipped, string key = null) {
            try {
                SetProperty(target, propertyName, value);
                applied[key ?? propertyName] = value;
            } catch (TargetInvocationException exception) {
                skipped[key ?? propertyName] = exception.InnerException?.Message ?? exception.Message;
            } catch (Exception exception) {
                skipped[key ?? propertyName] = exception.Message;
            }
        }

        /// <summary>
        /// Expects "name=value" pairs separated by semicolons, and a blank string does nothing.
        /// Example: "A=1; B = x" sets A to "1" and B to "x" after trimming. A value may itself
        /// contain '=', since only the first one splits the pair, so "K=a=b" sets K to "a=b".
        /// Values are always written as strings.
        /// </summary>
        private static void ApplyNamedDriverProperties(object connection, string encoded, IDictionary<string, object> applied, IDictionary<string, string> skipped) {
            if (string.IsNullOrWhiteSpace(encoded)) return;
            object properties;
            try {
                properties = GetProperty(connection, "DriverProperties");
            } catch (Exception exception) {
                // If DriverProperties cannot be read, a single skipped entry is recorded and no
                // pair is processed.
                skipped["DriverProperties"] = exception.Message;
                return;
            }

            string[] pairs = encoded.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string pair in pairs) {
                int equals = pair.IndexOf('=');
                // IndexOf gives -1 when there is no '=' and 0 when the name is empty, and both
                // cases are rejected.
                if (equals <= 0) {
                    skipped["DriverProperties:" + pair] = "Expected name=value.";
                    continue;
                }
                string name = pair.Substring(0, equals).Trim();
                string value = pair.Substring(equals + 1).Trim();
                // Names are matched with PathEquals, and only the first match is set. Each item is
                // stored in applied/skipped under the key "DriverProperties:<name>", so every
                // pair keeps its own outcome.
                object item = SafeEnumerable(properties).FirstOrDefault(candidate => PathEquals(GetStringProperty(candidate, "Name"), name));
                if (item == null) {
                    skipped["DriverProperties:" + name] = "Driver property not found.";
                    continue;
                }
                TrySetProperty(item, "Value", value, applied, skipped, "DriverProperties:" + name);
            }
        }

        /// <summary>
        /// Returns null for a blank path, a missing file, or any failure while loading or building
        /// the outline, so callers only need a null check.
        /// </summary>
        internal static object BuildNetworkOutline(string xmlPath) {
            if (string.IsNullOrWhiteSpace(xmlPath)) return null;

            try {
                if (!File.Exists(xmlPath)) return null;

                // With XmlResolver set to null, XmlDocument does not resolve external resources
                // such as DTDs referenced by the file.
                XmlDocument doc = new XmlDocument { XmlResolver = null };
                doc.Load(xmlPath);

                return BuildNetworkOutlineFromDocument(doc);
            } catch {
                return null;
            }
        }
    }
}
