/*
 * Maps slash-separated object paths and request arguments onto live TIA Openness objects for HMI,
 * online and watch/force commands. A path under "<device>/HMI" is checked against that device,
 * split by its first segment (Screens, TagTables or Connections) and handed to a resolver for that
 * area. Each resolver picks a root based on HmiKind: for "classic_hmi" it is the ScreenFolder or
 * TagFolder object, otherwise the HMI software object itself. The recursive folder walkers then
 * match names one segment at a time. Every lookup returns a Success or Fail wrapper carrying a
 * BridgeResult error code instead of throwing, so callers check Ok before using the object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using EvdeVik.TiaOpennessBridge.Models;

namespace EvdeVik.TiaOpennessBridge.Private.Classic
{
    internal sealed partial class ClassicSingleDllAdapter : IPrivateTiaAdapter
    {
        /// <summary>
        /// Only the first HMI target the device yields is searched. For example,
        /// "HMI_1/HMI/Screens/Main" passes the prefix check for device "HMI_1", leaves
        /// "Screens/Main" as the relative part, and goes to the screen resolver. If an area
        /// resolver fails, its specific error is dropped and the generic TIA_HMI_OBJECT_NOT_FOUND
        /// failure below is returned instead.
        /// </summary>
        private ResolvedObject ResolveHmiObjectInDevice(object device, string normalizedPath)
        {
            var deviceName = GetStringProperty(device, "Name");
            var hmiPrefix = CombinePath(deviceName, "HMI");
            if (!PathStartsWith(normalizedPath, hmiPrefix))
            {
                return ResolvedObject.Fail(BridgeResult.Failure("resolve-hmi-object", "TIA_HMI_PATH_NOT_FOR_DEVICE", "HMI path does not target this device.", new { path = normalizedPath, device = deviceName }, "failed"));
            }

            // The targets are materialized to get a count, but only element 0 is used afterwards.
            var targets = EnumerateHmiTargetsInDevice(device).ToArray();
            if (targets.Length == 0)
            {
                return ResolvedObject.Fail(BridgeResult.Failure("resolve-hmi-object", "TIA_HMI_TARGET_NOT_FOUND", "Device has no HMI target.", new { path = normalizedPath, device = deviceName }, "failed"));
            }
            var target = targets[0];

            // A path that is exactly the prefix addresses the HMI software object itself, reported
            // with kind "hmi_target".
            if (PathEquals(normalizedPath, hmiPrefix))
            {
                return ResolvedObject.Success(target.Software, hmiPrefix, "hmi_target");
            }

            // Cutting by the prefix length assumes PathStartsWith matched the same number of
            // characters; Trim('/') removes the separator. For example,
            // "HMI_1/HMI/TagTables/Default" becomes "TagTables/Default".
            var relative = normalizedPath.Substring(hmiPrefix.Length).Trim('/');
            if (PathStartsWith(relative, "Screens"))
            {
                // The reported base path is rebuilt from the device name, so results carry
                // "<device>/HMI/Screens" whatever form the input had.
                var found = ResolveHmiScreenObject(target.Software, StripPathSegment(relative, "Screens"), CombinePath(deviceName, "HMI", "Screens"));
                if (found.Ok)
                {
                    return found;
                }
            }
            if (PathStartsWith(relative, "TagTables"))
            {
                var found = ResolveHmiTagObject(target.Software, StripPathSegment(relative, "TagTables"), CombinePath(deviceName, "HMI", "TagTables"));
                if (found.Ok)
                {
                    return found;
                }
            }
            if (PathStartsWith(relative, "Connections"))
            {
                var found = ResolveHmiConnectionObject(target.Software, StripPathSegment(relative, "Connections"), CombinePath(deviceName, "HMI", "Connections"));
                if (found.Ok)
                {
                    return found;
                }
            }
            return ResolvedObject.Fail(BridgeResult.Failure("resolve-hmi-object", "TIA_HMI_OBJECT_NOT_FOUND", "HMI object path was not found under the device HMI root.", new { path = normalizedPath, device = deviceName }, "failed"));
        }

        /// <summary>
        /// Resolves the part of a path below Screens into a screen, screen item, screen folder or
        /// screen group. kind decides the root and the group property to walk. relativePath may be
        /// empty, which means the screens root itself.
        /// </summary>
        private ResolvedObject ResolveHmiScreenObject(object hmiSoftware, string relativePath, string currentPath)
        {
            var kind = HmiKind(hmiSoftware);
            var parts = relativePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // "<screen>/Items/<item>" is the screen item path create-hmi-screen-item reports.
            if (parts.Length > 2 && PathEquals(parts[parts.Length - 2], "Items"))
            {
                // This branch needs at least three segments. For "Area/Main/Items/Button_1" the
                // screen path "Area/Main" is resolved recursively, then "Button_1" is looked up in
                // that screen's ScreenItems. The item is searched only when the recursion yields
                // kind "hmi_screen". Otherwise control falls through and the whole path is walked
                // as folders, where "Items" would be treated as a group name.
                var screen = ResolveHmiScreenObject(hmiSoftware, string.Join("/", parts.Take(parts.Length - 2)), currentPath);
                var item = screen.Ok && screen.Kind == "hmi_screen" ? FindByName(SafeDynamicEnumerable(screen.Object, "ScreenItems"), parts[parts.Length - 1]) : null;
                // The result path takes the item's Name property from the object, not the request
                // text.
                if (item != null) return ResolvedObject.Success(item, CombinePath(screen.Path, "Items", GetStringProperty(item, "Name")), "hmi_screen_item");
            }
            // Both root forms are labelled "hmi_screen_group", including the classic ScreenFolder.
            if (parts.Length == 0)
            {
                var rootForEmpty = kind == "classic_hmi" ? SafeGetObject(() => GetProperty(hmiSoftware, "ScreenFolder")) : hmiSoftware;
                return rootForEmpty == null ? ResolvedObject.Fail(BridgeResult.Failure("resolve-hmi-screen", "TIA_HMI_SCREEN_ROOT_NOT_FOUND", "HMI screen root was not found.")) : ResolvedObject.Success(rootForEmpty, currentPath, "hmi_screen_group");
            }

            // Classic targets walk the "Folders" property and label groups "hmi_screen_folder".
            // Other kinds walk "ScreenGroups" and label them "hmi_screen_group".
            if (kind == "classic_hmi")
            {
                var folder = SafeGetObject(() => GetProperty(hmiSoftware, "ScreenFolder"));
                return folder == null ? ResolvedObject.Fail(BridgeResult.Failure("resolve-hmi-screen", "TIA_HMI_SCREEN_ROOT_NOT_FOUND", "HMI ScreenFolder was not found.")) : ResolveHmiFolderObject(folder, parts, currentPath, "Screens", "Folders", "hmi_screen", "hmi_screen_folder");
            }

            return ResolveHmiFolderObject(hmiSoftware, parts, currentPath, "Screens", "ScreenGroups", "hmi_screen", "hmi_screen_group");
        }

        /// <summary>
        /// Resolves the part of a path below TagTables into a tag table, tag or group. Both HMI
        /// kinds share ResolveHmiTagFolderObject. That method searches both "Folders" and
        /// "TagTableGroups", so no kind-specific group property is needed here, unlike the screen
        /// resolver.
        /// </summary>
        private ResolvedObject ResolveHmiTagObject(object hmiSoftware, string relativePath, string currentPath)
        {
            var kind = HmiKind(hmiSoftware);
            var parts = relativePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                var rootForEmpty = kind == "classic_hmi" ? SafeGetObject(() => GetProperty(hmiSoftware, "TagFolder")) : hmiSoftware;
                return rootForEmpty == null ? ResolvedObject.Fail(BridgeResult.Failure("resolve-hmi-tag", "TIA_HMI_TAG_ROOT_NOT_FOUND", "HMI tag root was not found.")) : ResolvedObject.Success(rootForEmpty, currentPath, "hmi_tag_table_group");
            }

            if (kind == "classic_hmi")
            {
                var folder = SafeGetObject(() => GetProperty(hmiSoftware, "TagFolder"));
                return folder == null ? ResolvedObject.Fail(BridgeResult.Failure("resolve-hmi-tag", "TIA_HMI_TAG_ROOT_NOT_FOUND", "HMI TagFolder was not found.")) : ResolveHmiTagFolderObject(folder, parts, currentPath);
            }

            return ResolveHmiTagFolderObject(hmiSoftware, parts, currentPath);
        }

        /// <summary>
        /// Connections form a flat list. An empty remainder returns the software object as the
        /// group, one segment is matched by Name, and any deeper path fails.
        /// </summary>
        private ResolvedObject ResolveHmiConnectionObject(object hmiSoftware, string relativePath, string currentPath)
        {
            var parts = relativePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return ResolvedObject.Success(hmiSoftware, currentPath, "hmi_connection_group");
            }
            if (parts.Length == 1)
            {
                foreach (var item in SafeDynamicEnumerable(hmiSoftware, "Connections"))
                {
                    if (PathEquals(GetStringProperty(item, "Name"), parts[0]))
                    {
                        return ResolvedObject.Success(item, CombinePath(currentPath, GetStringProperty(item, "Name")), "hmi_connection");
                    }
                }
            }
            return ResolvedObject.Fail(BridgeResult.Failure("resolve-hmi-connection", "TIA_HMI_CONNECTION_NOT_FOUND", "HMI connection was not found.", new { relativePath, currentPath }, "failed"));
        }

        /// <summary>
        /// Walks a screen hierarchy given as segments. With one segment, direct items are searched
        /// first, then direct groups, then every group's subtree depth-first, and the first hit in
        /// enumeration order wins. Items therefore shadow a group with the same name. With several
        /// segments, for example ["Area","Main"], the first group named "Area" is entered with
        /// ["Main"], and its result is returned even when it fails; later groups of the same name
        /// are not tried. Callers never pass an empty array.
        /// </summary>
        private ResolvedObject ResolveHmiFolderObject(object root, string[] parts, string currentPath, string itemsProperty, string groupsProperty, string itemKind, string groupKind)
        {
            if (parts.Length == 1)
            {
                foreach (var item in SafeDynamicEnumerable(root, itemsProperty))
                {
                    if (PathEquals(GetStringProperty(item, "Name"), parts[0]))
                    {
                        return ResolvedObject.Success(item, CombinePath(currentPath, GetStringProperty(item, "Name")), itemKind);
                    }
                }
                foreach (var group in SafeDynamicEnumerable(root, groupsProperty))
                {
                    if (PathEquals(GetStringProperty(group, "Name"), parts[0]))
                    {
                        return ResolvedObject.Success(group, CombinePath(currentPath, GetStringProperty(group, "Name")), groupKind);
                    }
                }
            }

            // This single loop serves both cases: descending along a multi-segment path, and the
            // depth-first search for a single name that was not found at this level.
            foreach (var group in SafeDynamicEnumerable(root, groupsProperty))
            {
                var name = GetStringProperty(group, "Name");
                if (parts.Length > 1 && PathEquals(name, parts[0]))
                {
                    return ResolveHmiFolderObject(group, parts.Skip(1).ToArray(), CombinePath(currentPath, name), itemsProperty, groupsProperty, itemKind, groupKind);
                }
                if (parts.Length == 1)
                {
                    var nested = ResolveHmiFolderObject(group, parts, CombinePath(currentPath, name), itemsProperty, groupsProperty, itemKind, groupKind);
                    if (nested.Ok)
                    {
                        return nested;
                    }
                }
            }
            // relativePath in the error is the remaining segments at this depth, not the caller's
            // full path.
            return ResolvedObject.Fail(BridgeResult.Failure("resolve-hmi-folder", "TIA_HMI_OBJECT_NOT_FOUND", "HMI screen/folder object was not found.", new { relativePath = string.Join("/", parts), currentPath }, "failed"));
        }

        /// <summary>
        /// Tag variant of the folder walk. For a single segment the search order is tag tables,
        /// then tags directly on the root, then groups from "Folders" followed by "TagTableGroups".
        /// For two segments such as "Default/Motor_Speed", a table named "Default" at this level is
        /// checked for tag "Motor_Speed" before any group named "Default" is entered.
        /// </summary>
        private ResolvedObject ResolveHmiTagFolderObject(object root, string[] parts, string currentPath)
        {
            if (parts.Length == 1)
            {
                foreach (var table in SafeDynamicEnumerable(root, "TagTables"))
                {
                    if (PathEquals(GetStringProperty(table, "Name"), parts[0]))
                    {
                        return ResolvedObject.Success(table, CombinePath(currentPath, GetStringProperty(table, "Name")), "hmi_tag_table");
                    }
                }
                foreach (var tag in SafeDynamicEnumerable(root, "Tags"))
                {
                    if (PathEquals(GetStringProperty(tag, "Name"), parts[0]))
                    {
                        return ResolvedObject.Success(tag, CombinePath(currentPath, GetStringProperty(tag, "Name")), "hmi_tag");
                    }
                }
                foreach (var group in SafeDynamicEnumerable(root, "Folders").Concat(SafeDynamicEnumerable(root, "TagTableGroups")))
                {
                    if (PathEquals(GetStringProperty(group, "Name"), parts[0]))
                    {
                        return ResolvedObject.Success(group, CombinePath(currentPath, GetStringProperty(group, "Name")), "hmi_tag_table_group");
                    }
                }
            }
            if (parts.Length == 2)
            {
                foreach (var table in SafeDynamicEnumerable(root, "TagTables"))
                {
                    if (PathEquals(GetStringProperty(table, "Name"), parts[0]))
                    {
                        foreach (var tag in SafeDynamicEnumerable(table, "Tags"))
                        {
                            if (PathEquals(GetStringProperty(tag, "Name"), parts[1]))
                            {
                                // The result path joins the table and tag names taken from the
                                // objects, e.g. ".../TagTables/Default/Motor_Speed".
                                return ResolvedObject.Success(tag, CombinePath(currentPath, GetStringProperty(table, "Name"), GetStringProperty(tag, "Name")), "hmi_tag");
                            }
                        }
                    }
                }
            }
            // The same group search as ResolveHmiFolderObject: the first group matching the first
            // segment decides a multi-segment path, and a single name is searched depth-first.
            foreach (var group in SafeDynamicEnumerable(root, "Folders").Concat(SafeDynamicEnumerable(root, "TagTableGroups")))
            {
                var name = GetStringProperty(group, "Name");
                if (parts.Length > 1 && PathEquals(name, parts[0]))
                {
                    return ResolveHmiTagFolderObject(group, parts.Skip(1).ToArray(), CombinePath(currentPath, name));
                }
                if (parts.Length == 1)
                {
                    var nested = ResolveHmiTagFolderObject(group, parts, CombinePath(currentPath, name));
                    if (nested.Ok)
                    {
                        return nested;
                    }
                }
            }
            return ResolvedObject.Fail(BridgeResult.Failure("resolve-hmi-tag-folder", "TIA_HMI_TAG_OBJECT_NOT_FOUND", "HMI tag/table/folder object was not found.", new { relativePath = string.Join("/", parts), currentPath }, "failed"));
        }

        /// <summary>
        /// Chooses the composition that an XML import writes into, plus its reported base path and
        /// a source label. kind is trimmed, lower-cased and has underscores replaced, so
        /// "Tag_Table" becomes "tag-table". Any kind that is not a tag or connection spelling,
        /// including an absent one, is treated as a screen import. Without a device name, the first
        /// HMI target in the project is used.
        /// </summary>
        private HmiImportTarget ResolveHmiImportTarget(object project, BridgeCommandRequest request)
        {
            var kind = (request.Get("kind") ?? request.Get("target-kind") ?? "screen").Trim().ToLowerInvariant().Replace("_", "-");
            var deviceName = request.Get("device-name") ?? request.Get("hmi-device-name");
            var target = string.IsNullOrWhiteSpace(deviceName)
                ? EnumerateHmiTargets(project).FirstOrDefault()
                : EnumerateHmiTargets(project).FirstOrDefault(item => string.Equals(item.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase));
            if (target == null)
            {
                return HmiImportTarget.Fail(BridgeResult.Failure("resolve-hmi-import-target", "TIA_HMI_TARGET_NOT_FOUND", "The requested HMI target was not found.", new { deviceName }, "failed"));
            }

            // The first present key wins: target-path, then folder-path, then group-path. The
            // empty default selects the area root.
            var targetPath = request.Get("target-path") ?? request.Get("folder-path") ?? request.Get("group-path") ?? string.Empty;
            object composition;
            string basePath;
            string source;
            // All four tag spellings import into tag tables. The group path decides which
            // TagTables composition is used.
            if (kind == "tag" || kind == "tags" || kind == "tag-table" || kind == "tag-table-group")
            {
                var resolved = ResolveHmiTagImportComposition(target.Software, targetPath, CombinePath(target.DeviceName, "HMI", "TagTables"));
                if (!resolved.Ok)
                {
                    return HmiImportTarget.Fail(resolved.Error);
                }
                composition = resolved.Composition;
                basePath = resolved.Path;
                source = "hmi_tag_tables";
            }
            else if (kind == "connection" || kind == "connections")
            {
                // Connections have no folders, so targetPath is ignored here.
                composition = SafeGetObject(() => GetProperty(target.Software, "Connections"));
                if (composition == null)
                {
                    return HmiImportTarget.Fail(BridgeResult.Failure("resolve-hmi-import-target", "TIA_HMI_CONNECTIONS_NOT_FOUND", "HMI target does not expose a Connections composition.", new { deviceName = target.DeviceName }, "failed"));
                }
                basePath = CombinePath(target.DeviceName, "HMI", "Connections");
                source = "hmi_connections";
            }
            else
            {
                var resolved = ResolveHmiScreenImportComposition(target.Software, targetPath, CombinePath(target.DeviceName, "HMI", "Screens"));
                if (!resolved.Ok)
                {
                    return HmiImportTarget.Fail(resolved.Error);
                }
                composition = resolved.Composition;
                basePath = resolved.Path;
                source = "hmi_screens";
            }

            return HmiImportTarget.Success(composition, basePath, source);
        }

        /// <summary>
        /// Finds an HMI target by device name, compared case-insensitively, or takes the first
        /// target. With requireUnified, any kind other than "unified_hmi" is rejected with the
        /// classic-HMI failure, even when a target was found.
        /// </summary>
        private HmiTargetResult ResolveHmiSoftwareTarget(object project, BridgeCommandRequest request, bool requireUnified)
        {
            var deviceName = request.Get("device-name") ?? request.Get("hmi-device-name");
            var target = string.IsNullOrWhiteSpace(deviceName)
                ? EnumerateHmiTargets(project).FirstOrDefault()
                : EnumerateHmiTargets(project).FirstOrDefault(item => string.Equals(item.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase));
            if (target == null)
            {
                return HmiTargetResult.Fail(BridgeResult.Failure(
                    "resolve-hmi-target",
                    "TIA_HMI_TARGET_NOT_FOUND",
                    "The requested HMI/WinCC target was not found. Add or open a TIA project containing an HMI device first.",
                    new { deviceName },
                    "failed"));
            }
            if (requireUnified && target.HmiKind != "unified_hmi")
            {
                return HmiTargetResult.Fail(ClassicHmiDirectMutationNotEnabled("resolve-hmi-target", target.HmiKind));
            }
            return HmiTargetResult.Success(target);
        }

        /// <summary>
        /// Returns the first target in enumeration order whose "&lt;device&gt;/HMI" prefix matches
        /// the normalized path.
        /// </summary>
        private HmiTargetResult ResolveHmiSoftwareTargetForPath(object project, string objectPath)
        {
            var normalized = NormalizeObjectPath(objectPath);
            foreach (var target in EnumerateHmiTargets(project))
            {
                if (PathStartsWith(normalized, CombinePath(target.DeviceName, "HMI")))
                {
                    return HmiTargetResult.Success(target);
                }
            }
            return HmiTargetResult.Fail(BridgeResult.Failure("resolve-hmi-target", "TIA_HMI_TARGET_NOT_FOUND_FOR_PATH", "No HMI target matched the requested object path.", new { objectPath = normalized }, "failed"));
        }

        /// <summary>
        /// A shared failure whose detail names the export-hmi-xml/import-hmi-xml route, used when
        /// direct edits are refused for a non-unified target.
        /// </summary>
        private static BridgeResult ClassicHmiDirectMutationNotEnabled(string stage, string hmiKind)
        {
            return BridgeResult.Failure(
                stage,
                "TIA_CLASSIC_HMI_DIRECT_MUTATION_NOT_ENABLED",
                "Direct HMI creation/editing is enabled only for WinCC Unified HmiSoftware. Classic HMI targets must use the verified XML export/import route.",
                new { hmiKind, route = "export-hmi-xml/import-hmi-xml" },
                "failed");
        }

        /// <summary>
        /// For classic targets the folder walk runs even when targetPath is empty, because
        /// ResolveHmiFolderForComposition returns the ScreenFolder itself in that case. For other
        /// kinds an empty path uses the software's own Screens. The reported path appends the
        /// normalized target path, so "Area/Sub" yields "&lt;rootPath&gt;/Area/Sub".
        /// </summary>
        private HmiCompositionTarget ResolveHmiScreenImportComposition(object hmiSoftware, string targetPath, string rootPath)
        {
            if (HmiKind(hmiSoftware) == "classic_hmi")
            {
                var screenFolder = SafeGetObject(() => GetProperty(hmiSoftware, "ScreenFolder"));
                if (screenFolder == null)
                {
                    return HmiCompositionTarget.Fail(BridgeResult.Failure("resolve-hmi-import-target", "TIA_HMI_SCREEN_ROOT_NOT_FOUND", "HMI ScreenFolder was not found."));
                }
                var folder = ResolveHmiFolderForComposition(screenFolder, targetPath, "Folders");
                if (folder == null)
                {
                    return HmiCompositionTarget.Fail(BridgeResult.Failure("resolve-hmi-import-target", "TIA_HMI_SCREEN_FOLDER_NOT_FOUND", "Requested HMI screen folder was not found.", new { targetPath }));
                }
                return HmiCompositionTarget.Success(GetProperty(folder, "Screens"), string.IsNullOrWhiteSpace(targetPath) ? rootPath : CombinePath(rootPath, NormalizeObjectPath(targetPath)));
            }

            if (string.IsNullOrWhiteSpace(targetPath))
            {
                return HmiCompositionTarget.Success(GetProperty(hmiSoftware, "Screens"), rootPath);
            }
            var group = ResolveHmiFolderForComposition(hmiSoftware, targetPath, "ScreenGroups");
            if (group == null)
            {
                return HmiCompositionTarget.Fail(BridgeResult.Failure("resolve-hmi-import-target", "TIA_HMI_SCREEN_GROUP_NOT_FOUND", "Requested HMI screen group was not found.", new { targetPath }));
            }
            return HmiCompositionTarget.Success(GetProperty(group, "Screens"), CombinePath(rootPath, NormalizeObjectPath(targetPath)));
        }

        /// <summary>
        /// Mirrors the screen version using TagFolder, "Folders" and "TagTableGroups". The returned
        /// composition is always a TagTables collection.
        /// </summary>
        private HmiCompositionTarget ResolveHmiTagImportComposition(object hmiSoftware, string targetPath, string rootPath)
        {
            if (HmiKind(hmiSoftware) == "classic_hmi")
            {
                var tagFolder = SafeGetObject(() => GetProperty(hmiSoftware, "TagFolder"));
                if (tagFolder == null)
                {
                    return HmiCompositionTarget.Fail(BridgeResult.Failure("resolve-hmi-import-target", "TIA_HMI_TAG_ROOT_NOT_FOUND", "HMI TagFolder was not found."));
                }
                var folder = ResolveHmiFolderForComposition(tagFolder, targetPath, "Folders");
                if (folder == null)
                {
                    return HmiCompositionTarget.Fail(BridgeResult.Failure("resolve-hmi-import-target", "TIA_HMI_TAG_FOLDER_NOT_FOUND", "Requested HMI tag folder was not found.", new { targetPath }));
                }
                return HmiCompositionTarget.Success(GetProperty(folder, "TagTables"), string.IsNullOrWhiteSpace(targetPath) ? rootPath : CombinePath(rootPath, NormalizeObjectPath(targetPath)));
            }

            if (string.IsNullOrWhiteSpace(targetPath))
            {
                return HmiCompositionTarget.Success(GetProperty(hmiSoftware, "TagTables"), rootPath);
            }
            var group = ResolveHmiFolderForComposition(hmiSoftware, targetPath, "TagTableGroups");
            if (group == null)
            {
                return HmiCompositionTarget.Fail(BridgeResult.Failure("resolve-hmi-import-target", "TIA_HMI_TAG_GROUP_NOT_FOUND", "Requested HMI tag group was not found.", new { targetPath }));
            }
            return HmiCompositionTarget.Success(GetProperty(group, "TagTables"), CombinePath(rootPath, NormalizeObjectPath(targetPath)));
        }

        /// <summary>
        /// Follows the path strictly one level at a time, taking the first group whose Name matches
        /// each segment. It has no depth-first fallback, unlike ResolveHmiFolderObject. Any missing
        /// segment returns null, and an empty or all-separator path returns root unchanged.
        /// </summary>
        private static object ResolveHmiFolderForComposition(object root, string path, string groupsProperty)
        {
            var parts = NormalizeObjectPath(path).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var current = root;
            foreach (var part in parts)
            {
                object next = null;
                foreach (var group in SafeDynamicEnumerable(current, groupsProperty))
                {
                    if (PathEquals(GetStringProperty(group, "Name"), part))
                    {
                        next = group;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                current = next;
            }
            return current;
        }

        /// <summary>
        /// Collects every device item that passes all the supplied filters and exposes the named
        /// provider, and succeeds only when exactly one item remains. Each filter applies only when
        /// its request value is non-blank, so a request with no filters matches every providing
        /// item in the project.
        /// </summary>
        private OnlineDeviceItemTarget ResolveOnlineDeviceItem(object project, BridgeCommandRequest request, string requiredProviderTypeName)
        {
            var deviceItemPath = request.Get("device-item-path") ?? request.Get("object-path");
            var deviceName = request.Get("device-name");
            var itemName = request.Get("device-item-name");
            var matches = new List<OnlineDeviceItemTarget>();
            foreach (var device in DynamicEnumerable(project, "Devices"))
            {
                var currentDeviceName = GetStringProperty(device, "Name");
                if (!string.IsNullOrWhiteSpace(deviceName) && !PathEquals(currentDeviceName, deviceName))
                {
                    continue;
                }
                foreach (var match in EnumerateDeviceItems(device))
                {
                    // The path has the form "<device>/DeviceItems/<item path>". The
                    // device-item-path filter accepts either this full form or the bare item path.
                    var path = CombinePath(currentDeviceName, "DeviceItems", match.Path);
                    if (!string.IsNullOrWhiteSpace(deviceItemPath) && !PathEquals(path, deviceItemPath) && !PathEquals(match.Path, deviceItemPath))
                    {
                        continue;
                    }
                    if (!string.IsNullOrWhiteSpace(itemName) && !PathEquals(GetStringProperty(match.Item, "Name"), itemName))
                    {
                        continue;
                    }
                    // The provider type name is looked up under both the Online and the Download
                    // namespace prefixes, and finding either one qualifies the item.
                    if (TryGetService(match.Item, "Siemens.Engineering.Online." + requiredProviderTypeName) != null ||
                        TryGetService(match.Item, "Siemens.Engineering.Download." + requiredProviderTypeName) != null)
                    {
                        matches.Add(OnlineDeviceItemTarget.Success(currentDeviceName, match.Item, path));
                    }
                }
            }

            if (matches.Count == 1)
            {
                return matches[0];
            }
            // Ambiguity is reported with every candidate's device, path and name, so the caller
            // can retry with one exact path.
            if (matches.Count > 1)
            {
                return OnlineDeviceItemTarget.Fail(BridgeResult.Failure(request.Command, "TIA_ONLINE_DEVICE_ITEM_AMBIGUOUS", "More than one device item matches the online/download request. Use list-online-targets and pass one exact device-item-path.", new
                {
                    deviceName,
                    deviceItemName = itemName,
                    deviceItemPath,
                    requiredProvider = requiredProviderTypeName,
                    candidates = matches.Select(match => new { match.DeviceName, path = match.Path, name = GetStringProperty(match.Object, "Name") }).ToArray()
                }));
            }
            return OnlineDeviceItemTarget.Fail(BridgeResult.Failure(request.Command, "TIA_ONLINE_DEVICE_ITEM_NOT_FOUND", "No matching device item exposes the required online/download provider. Use list-online-targets first and pass a deterministic device-item-path.", new { deviceName, deviceItemName = itemName, deviceItemPath, requiredProvider = requiredProviderTypeName }));
        }

        /// <summary>
        /// Finds a watch/force table group under a PLC chosen by case-insensitive device name, or
        /// the first PLC software. The group path comes from the first present of group-path,
        /// target-group-path and folder-path. StripKnownPrefix is given the device name and
        /// "WatchForceTables", so it can remove that prefix before the walk from the software's
        /// WatchAndForceTableGroup. The reported path is rebuilt from the device name and the
        /// relative path.
        /// </summary>
        private WatchForceGroupTarget ResolveWatchForceGroupTarget(object project, BridgeCommandRequest request)
        {
            var deviceName = request.Get("device-name");
            var targetPath = request.Get("group-path") ?? request.Get("target-group-path") ?? request.Get("folder-path") ?? string.Empty;
            var target = string.IsNullOrWhiteSpace(deviceName)
                ? EnumeratePlcSoftwares(project).FirstOrDefault()
                : EnumeratePlcSoftwares(project).FirstOrDefault(p => string.Equals(p.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase));
            if (target == null)
            {
                return WatchForceGroupTarget.Fail(BridgeResult.Failure(request.Command, "TIA_TARGET_PLC_NOT_FOUND", "The requested PLC software target was not found.", new { deviceName }, "failed"));
            }
            var group = GetProperty(target.Software, "WatchAndForceTableGroup");
            var relativePath = StripKnownPrefix(targetPath, target.DeviceName, "WatchForceTables");
            var resolvedGroup = ResolveWatchForceGroup(group, relativePath);
            if (resolvedGroup == null)
            {
                return WatchForceGroupTarget.Fail(BridgeResult.Failure(request.Command, "TIA_WATCH_FORCE_GROUP_NOT_FOUND", "The requested watch/force table group path was not found.", new { deviceName = target.DeviceName, targetPath }, "failed"));
            }
            // An empty targetPath reports the bare "<device>/WatchForceTables" root. Otherwise the
            // normalized relative path is appended.
            return WatchForceGroupTarget.Success(target.DeviceName, resolvedGroup, string.IsNullOrWhiteSpace(targetPath) ? CombinePath(target.DeviceName, "WatchForceTables") : CombinePath(target.DeviceName, "WatchForceTables", NormalizeObjectPath(relativePath)));
        }

        /// <summary>
        /// A thin wrapper: it passes the "watch_table" label, the "WatchTables" collection property
        /// and the "table-name" request key to the shared table resolver.
        /// </summary>
        private OnlineDeviceItemTarget ResolveWatchTable(object project, BridgeCommandRequest request)
        {
            return ResolveWatchForceTable(project, request, "watch_table", "WatchTables", "table-name");
        }

        /// <summary>
        /// Same as ResolveWatchTable but for force tables, with the "force_table" label and the
        /// "ForceTables" collection.
        /// </summary>
        private OnlineDeviceItemTarget ResolveForceTable(object project, BridgeCommandRequest request)
        {
            return ResolveWatchForceTable(project, request, "force_table", "ForceTables", "table-name");
        }
    }
}
