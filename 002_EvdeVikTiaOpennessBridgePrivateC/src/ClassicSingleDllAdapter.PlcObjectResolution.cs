/*
 * Resolves the device, group, path and name options of a bridge command into objects of an open
 * project. The objects it finds are PLC software targets, Program Blocks, type and tag table
 * groups, watch/force tables, tag tables, tags, blocks, PLC data types and device items. Most
 * resolvers pick a PLC from EnumeratePlcSoftwares and then descend from a root group. They split a
 * slash path into segments and match each one against the Name property with PathEquals. The
 * project objects are read only by property name through GetProperty, GetStringProperty and the
 * two dynamic enumeration helpers. Each result comes back wrapped with Ok, the object, a display
 * path built by CombinePath and, on failure, a BridgeResult error code.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using EvdeVik.TiaOpennessBridge.Models;
using ModelCommandRequest = EvdeVik.TiaOpennessBridge.Models.BridgeCommandRequest;
using System.IO.Ports;

namespace EvdeVik.TiaOpennessBridge.Private.Classic
{
    internal sealed partial class ClassicSingleDllAdapter : IPrivateTiaAdapter
    {
        /// <summary>
        /// Finds a watch or force table across the PLCs that DeviceMatches accepts for the request.
        /// compositionName is the name of the table collection on each group, so one method serves
        /// both table kinds. The first PLC where either the path lookup or the name lookup succeeds
        /// decides the result. If every PLC misses, the caller gets one combined not-found failure.
        /// </summary>
        private OnlineDeviceItemTarget ResolveWatchForceTable(
            object project,
            ModelCommandRequest request,
            string kind,
            string compositionName,
            string nameOption)
        {
            // The first non-null option wins, in this order: table-path, object-path,
            // watch-table-path, force-table-path. An empty string still stops the chain, and the
            // IsNullOrWhiteSpace check below then treats it as absent.
            string tablePath = request.Get("table-path") ?? request.Get("object-path")
                ?? request.Get("watch-table-path") ?? request.Get("force-table-path");
            // The caller-specific nameOption is consulted before the generic table and name
            // options. This lets each command keep its own spelling of the name argument.
            string tableName = request.Get(nameOption) ?? request.Get("table") ?? request.Get("name");
            foreach (PlcSoftwareTarget plc in EnumeratePlcSoftwares(project))
            {
                if (!DeviceMatches(request, plc.DeviceName))
                    continue;
                // The table group is the root for both lookups below. A null group simply yields
                // no candidates for the searches.
                object tableGroup = GetProperty(plc.Software, "WatchAndForceTableGroup");
                if (!string.IsNullOrWhiteSpace(tablePath))
                {
                    // The path is first reduced by StripKnownPrefix with the device name and
                    // WatchForceTables. The result is then resolved relative to the table group,
                    // while the display path is rebuilt with that prefix.
                    string normalizedPath = StripKnownPrefix(tablePath, plc.DeviceName, "WatchForceTables");
                    ResolvedObject resolved = ResolveWatchForceTableInGroup(
                        tableGroup,
                        normalizedPath,
                        CombinePath(plc.DeviceName, "WatchForceTables"),
                        compositionName,
                        kind);
                    // A path that does not resolve on this PLC is not final: control falls through
                    // to the name search and then to the next PLC.
                    if (resolved.Ok)
                        return OnlineDeviceItemTarget.Success(plc.DeviceName, resolved.Object, resolved.Path);
                }
                // The name search ignores folder structure and visits every nested group. A bare
                // table name can therefore match a table in any subgroup.
                if (!string.IsNullOrWhiteSpace(tableName))
                {
                    ResolvedObject resolved = FindWatchForceTableByName(
                        tableGroup,
                        tableName,
                        CombinePath(plc.DeviceName, "WatchForceTables"),
                        compositionName,
                        kind);
                    if (resolved.Ok)
                        return OnlineDeviceItemTarget.Success(plc.DeviceName, resolved.Object, resolved.Path);
                }
            }
            // This is reached only after all PLCs were tried, so the echoed path and name are the
            // ones that failed everywhere.
            return OnlineDeviceItemTarget.Fail(BridgeResult.Failure(
                request.Command,
                "TIA_WATCH_FORCE_TABLE_NOT_FOUND",
                "The requested watch/force table was not found. Use list-watch-force-tables first and pass table-path.",
                new { table_path = tablePath, table_name = tableName, kind },
                "failed"));
        }

        /// <summary>
        /// Walks the group hierarchy one segment at a time and returns the group the whole path
        /// names, or null. An empty or all-slash path splits into no segments and returns root
        /// itself.
        /// </summary>
        private object ResolveWatchForceGroup(object root, string path)
        {
            string[] parts = NormalizeObjectPath(path).Split(
                new[] { '/' },
                StringSplitOptions.RemoveEmptyEntries);
            object current = root;
            foreach (string part in parts)
            {
                object next = null;
                // Only the first subgroup whose name matches the segment is followed. Later
                // siblings with an equal name are never examined.
                foreach (object group in SafeDynamicEnumerable(current, "Groups"))
                {
                    if (PathEquals(GetStringProperty(group, "Name"), part))
                    {
                        next = group;
                        break;
                    }
                }
                // One missing segment makes the whole walk return null rather than a partial
                // group.
                if (next == null)
                    return null;
                current = next;
            }
            return current;
        }

        /// <summary>
        /// Resolves a relative table path inside a group and accumulates the display path in
        /// currentPath while it descends. A single-segment path is treated as a name searched in
        /// this group and all nested groups. A multi-segment path is followed strictly through
        /// named subgroups.
        /// </summary>
        private ResolvedObject ResolveWatchForceTableInGroup(
            object group,
            string relativePath,
            string currentPath,
            string compositionName,
            string kind)
        {
            string[] parts = NormalizeObjectPath(relativePath).Split(
                new[] { '/' },
                StringSplitOptions.RemoveEmptyEntries);
            // The path normalizes to no segments, for example an empty or slash-only path, so
            // there is nothing to look up.
            if (parts.Length == 0)
            {
                return ResolvedObject.Fail(BridgeResult.Failure(
                    "resolve-watch-force-table",
                    "TIA_WATCH_FORCE_TABLE_PATH_EMPTY",
                    "Watch/force table path is empty.",
                    new { current_path = currentPath, kind },
                    "failed"));
            }
            // For a bare name, tables directly in this group are checked before any subgroup. A
            // table here therefore wins over a same-named table deeper down.
            if (parts.Length == 1)
            {
                foreach (object table in SafeDynamicEnumerable(group, compositionName))
                {
                    if (PathEquals(GetStringProperty(table, "Name"), parts[0]))
                    {
                        return ResolvedObject.Success(
                            table,
                            CombinePath(currentPath, GetStringProperty(table, "Name")),
                            kind);
                    }
                }
            }
            // When no direct table matched, or the path has several segments, the subgroups are
            // scanned in collection order.
            foreach (object child in SafeDynamicEnumerable(group, "Groups"))
            {
                string childName = GetStringProperty(child, "Name");
                // With several segments, the first child whose name matches the leading segment
                // decides the outcome. Its result is returned even on failure, so no other sibling
                // is tried. For example, with the path Line1/Pumps, the rest of the path is
                // resolved inside Line1 as Pumps.
                if (parts.Length > 1 && PathEquals(childName, parts[0]))
                {
                    return ResolveWatchForceTableInGroup(
                        child,
                        string.Join("/", parts.Skip(1)),
                        CombinePath(currentPath, childName),
                        compositionName,
                        kind);
                }
                // With one segment, every child is searched depth first with the same name. The
                // first successful nested match is returned, and failures from individual children
                // are discarded.
                if (parts.Length == 1)
                {
                    ResolvedObject nested = ResolveWatchForceTableInGroup(
                        child,
                        relativePath,
                        CombinePath(currentPath, childName),
                        compositionName,
                        kind);
                    if (nested.Ok)
                        return nested;
                }
            }
            // The failure echoes the relative path at this level and the display path reached, so
            // the caller can see where the search stopped.
            return ResolvedObject.Fail(BridgeResult.Failure(
                "resolve-watch-force-table",
                "TIA_WATCH_FORCE_TABLE_NOT_FOUND",
                "Watch/force table was not found.",
                new { table_path = relativePath, current_path = currentPath, kind },
                "failed"));
        }

        /// <summary>
        /// Searches for a table by name in this group, then in each subgroup recursively. Tables of
        /// a group are always checked before its children, which gives a depth-first, pre-order
        /// search. The returned path reflects the nesting where the table was found.
        /// </summary>
        private ResolvedObject FindWatchForceTableByName(
            object group,
            string tableName,
            string currentPath,
            string compositionName,
            string kind)
        {
            foreach (object table in SafeDynamicEnumerable(group, compositionName))
            {
                if (PathEquals(GetStringProperty(table, "Name"), tableName))
                {
                    return ResolvedObject.Success(
                        table,
                        CombinePath(currentPath, GetStringProperty(table, "Name")),
                        kind);
                }
            }
            // Each child extends the display path with its own name before recursing. A table
            // found two levels down therefore carries both group names in its path.
            foreach (object child in SafeDynamicEnumerable(group, "Groups"))
            {
                string childName = GetStringProperty(child, "Name");
                ResolvedObject nested = FindWatchForceTableByName(
                    child,
                    tableName,
                    CombinePath(currentPath, childName),
                    compositionName,
                    kind);
                if (nested.Ok)
                    return nested;
            }
            return ResolvedObject.Fail(BridgeResult.Failure(
                "resolve-watch-force-table",
                "TIA_WATCH_FORCE_TABLE_NOT_FOUND",
                "Watch/force table was not found.",
                new { table_name = tableName, current_path = currentPath, kind },
                "failed"));
        }

        /// <summary>
        /// Picks the PLC and Program Blocks group into which blocks are imported. It returns the
        /// PLC software, the group object and a display path ending in Blocks plus the normalized
        /// group path.
        /// </summary>
        private ImportTarget ResolveBlockImportTarget(object project, ModelCommandRequest request)
        {
            string deviceName = request.Get("device-name");
            // A missing group option becomes an empty string, which ResolveBlockGroup treats as
            // the root block group.
            string groupPath = request.Get("target-group-path") ?? request.Get("group-path") ?? string.Empty;
            // Without a device name, the first PLC in enumeration order is used. With a name, the
            // comparison ignores case, so plc_1 selects a device named PLC_1.
            PlcSoftwareTarget plc = string.IsNullOrWhiteSpace(deviceName)
                ? EnumeratePlcSoftwares(project).FirstOrDefault()
                : EnumeratePlcSoftwares(project).FirstOrDefault(p =>
                    string.Equals(p.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase));
            object group;
            if (plc == null)
            {
                // The PLCs are enumerated again only to list their names in the error. This lets
                // the caller retry with a valid device_name.
                string[] availableDevices = EnumeratePlcSoftwares(project)
                    .Select(p => p.DeviceName)
                    .ToArray();
                return ImportTarget.Fail(BridgeResult.Failure(
                    "resolve-import-target",
                    "TIA_TARGET_PLC_NOT_FOUND",
                    "The requested PLC software target was not found. PLC devices in this project: ["
                        + string.Join(", ", availableDevices)
                        + "] — pass one of these as device_name (tia_openness_list_devices shows the full detail).",
                    new { device_name = deviceName, available_devices = availableDevices },
                    "failed"));
            }
            // For example, a group path that splits into A and B finds group A among the root's
            // Groups, then B inside A. If B is missing, the method returns null and the
            // group-not-found failure follows.
            group = ResolveBlockGroup(GetProperty(plc.Software, "BlockGroup"), groupPath);
            if (group == null)
            {
                return ImportTarget.Fail(BridgeResult.Failure(
                    "resolve-import-target",
                    "TIA_BLOCK_GROUP_NOT_FOUND",
                    "The requested Program Blocks group was not found.",
                    new { device_name = plc.DeviceName, group_path = groupPath },
                    "failed"));
            }
            // With no group path, the display path stops at the Blocks bucket. Otherwise it
            // appends the normalized group path so it matches the group actually resolved.
            string targetPath = string.IsNullOrWhiteSpace(groupPath)
                ? CombinePath(plc.DeviceName, "Blocks")
                : CombinePath(plc.DeviceName, "Blocks", NormalizeObjectPath(groupPath));
            return ImportTarget.Success(plc.DeviceName, plc.Software, group, targetPath);
        }

        /// <summary>
        /// Resolves the PLC and tag table group used as a destination for tag tables. The group
        /// options are tried in this order: target-group-path, destination-group-path, folder-path,
        /// group-path. Unlike ResolvePlcGroupTarget, it does not read parent-path.
        /// </summary>
        private TagGroupTarget ResolveTagTableGroupTarget(
            object project,
            ModelCommandRequest request)
        {
            string deviceName = request.Get("device-name");
            string groupPath = request.Get("target-group-path")
                ?? request.Get("destination-group-path")
                ?? request.Get("folder-path")
                ?? request.Get("group-path")
                ?? string.Empty;
            // The PLC is selected as in ResolveBlockImportTarget. The not-found error here,
            // however, does not list the available devices.
            PlcSoftwareTarget plc = string.IsNullOrWhiteSpace(deviceName)
                ? EnumeratePlcSoftwares(project).FirstOrDefault()
                : EnumeratePlcSoftwares(project).FirstOrDefault(p =>
                    string.Equals(p.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase));
            if (plc == null)
            {
                return TagGroupTarget.Fail(BridgeResult.Failure(
                    "resolve-tag-group",
                    "TIA_TARGET_PLC_NOT_FOUND",
                    "The requested PLC software target was not found.",
                    new { device_name = deviceName },
                    "failed"));
            }
            // The walk starts from the software's TagTableGroup, and an empty path returns that
            // root group.
            object group = ResolveTagTableGroup(GetProperty(plc.Software, "TagTableGroup"), groupPath);
            if (group == null)
            {
                return TagGroupTarget.Fail(BridgeResult.Failure(
                    "resolve-tag-group",
                    "TIA_TAG_TABLE_GROUP_NOT_FOUND",
                    "The requested tag table group was not found.",
                    new { device_name = plc.DeviceName, group_path = groupPath },
                    "failed"));
            }
            string targetPath = string.IsNullOrWhiteSpace(groupPath)
                ? CombinePath(plc.DeviceName, "TagTables")
                : CombinePath(plc.DeviceName, "TagTables", NormalizeObjectPath(groupPath));
            return TagGroupTarget.Success(plc.DeviceName, group, targetPath);
        }

        /// <summary>
        /// Binds ResolvePlcGroupTarget to the block hierarchy: the BlockGroup root, the
        /// ResolveBlockGroup walk and the Blocks display bucket.
        /// </summary>
        private GroupTarget ResolveBlockGroupTarget(
            object project,
            ModelCommandRequest request)
        {
            return ResolvePlcGroupTarget(
                project,
                request,
                "Blocks",
                plc => GetProperty(plc.Software, "BlockGroup"),
                ResolveBlockGroup,
                "TIA_BLOCK_GROUP_NOT_FOUND");
        }

        /// <summary>
        /// Binds ResolvePlcGroupTarget to the PLC data type hierarchy: the TypeGroup root, the
        /// ResolveTypeGroup walk and the Types display bucket.
        /// </summary>
        private GroupTarget ResolveTypeGroupTarget(
            object project,
            ModelCommandRequest request)
        {
            return ResolvePlcGroupTarget(
                project,
                request,
                "Types",
                plc => GetProperty(plc.Software, "TypeGroup"),
                ResolveTypeGroup,
                "TIA_TYPE_GROUP_NOT_FOUND");
        }

        /// <summary>
        /// Maps the source kind of a copy or move to the destination collection. A block goes to
        /// the group's Blocks, a type to Types and a tag table to TagTables, each resolved from the
        /// request's device and group options. Any group resolution failure is passed through
        /// unchanged.
        /// </summary>
        private ObjectImportTarget ResolvePlcObjectCopyMoveDestination(
            object project,
            ModelCommandRequest request,
            string sourceKind,
            string stage)
        {
            switch (sourceKind)
            {
                case "block":
                {
                    GroupTarget groupTarget = ResolveBlockGroupTarget(project, request);
                    // The collection, not the group itself, is handed on, because the caller
                    // imports into the returned composition.
                    return groupTarget.Ok
                        ? ObjectImportTarget.Success(
                            groupTarget.DeviceName,
                            GetProperty(groupTarget.Group, "Blocks"),
                            groupTarget.Path,
                            "block")
                        : ObjectImportTarget.Fail(groupTarget.Error);
                }
                case "type":
                {
                    GroupTarget groupTarget = ResolveTypeGroupTarget(project, request);
                    return groupTarget.Ok
                        ? ObjectImportTarget.Success(
                            groupTarget.DeviceName,
                            GetProperty(groupTarget.Group, "Types"),
                            groupTarget.Path,
                            "type")
                        : ObjectImportTarget.Fail(groupTarget.Error);
                }
                case "tag_table":
                {
                    // Tag tables use ResolveTagTableGroupTarget, so their group options differ
                    // slightly from those of blocks and types.
                    TagGroupTarget groupTarget = ResolveTagTableGroupTarget(project, request);
                    return groupTarget.Ok
                        ? ObjectImportTarget.Success(
                            groupTarget.DeviceName,
                            GetProperty(groupTarget.Group, "TagTables"),
                            groupTarget.Path,
                            "tag_table")
                        : ObjectImportTarget.Fail(groupTarget.Error);
                }
                // Unknown kinds fail under the caller's stage. The error lists the three accepted
                // kind strings so the request can be corrected.
                default:
                    return ObjectImportTarget.Fail(BridgeResult.Failure(
                        stage,
                        "TIA_COPY_MOVE_OBJECT_KIND_UNSUPPORTED",
                        "Only PLC blocks, PLC data types, and PLC tag tables are supported by this XML export/import copy/move route. Groups, individual tags, and user constants are intentionally not claimed here.",
                        new
                        {
                            source_kind = sourceKind,
                            supported = new[] { "block", "type", "tag_table" },
                            uses = "Export(FileInfo, ExportOptions.WithDefaults) + composition.Import(FileInfo, ImportOptions.Override)",
                        },
                        "failed"));
            }
        }

        /// <summary>
        /// Shared group resolver for blocks and types. rootSelector picks the root group from the
        /// chosen PLC software, and resolver walks groupPath below it. bucket names the hierarchy
        /// in the display path and in the error, and notFoundCode distinguishes block failures from
        /// type failures.
        /// </summary>
        private GroupTarget ResolvePlcGroupTarget(
            object project,
            ModelCommandRequest request,
            string bucket,
            Func<PlcSoftwareTarget, object> rootSelector,
            Func<object, string, object> resolver,
            string notFoundCode)
        {
            string deviceName = request.Get("device-name");
            // The first non-null option wins, in this order: target-group-path,
            // destination-group-path, parent-path, folder-path, group-path. If none is given, the
            // empty string selects the root group.
            string groupPath = request.Get("target-group-path")
                ?? request.Get("destination-group-path")
                ?? request.Get("parent-path")
                ?? request.Get("folder-path")
                ?? request.Get("group-path")
                ?? string.Empty;
            PlcSoftwareTarget plc = string.IsNullOrWhiteSpace(deviceName)
                ? EnumeratePlcSoftwares(project).FirstOrDefault()
                : EnumeratePlcSoftwares(project).FirstOrDefault(p =>
                    string.Equals(p.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase));
            if (plc == null)
            {
                return GroupTarget.Fail(BridgeResult.Failure(
                    request.Command,
                    "TIA_TARGET_PLC_NOT_FOUND",
                    "The requested PLC software target was not found.",
                    new { device_name = deviceName },
                    "failed"));
            }
            // The root is read from the chosen PLC before the walk starts. For example, for types
            // with the path Common, the resolver looks for a group named Common directly under
            // TypeGroup.
            object group = resolver(rootSelector(plc), groupPath);
            if (group == null)
            {
                return GroupTarget.Fail(BridgeResult.Failure(
                    request.Command,
                    notFoundCode,
                    "The requested group path was not found.",
                    new { device_name = plc.DeviceName, group_path = groupPath, kind = bucket },
                    "failed"));
            }
            // The display path mirrors the walk: device, bucket and, if given, the normalized
            // group path.
            string targetPath = string.IsNullOrWhiteSpace(groupPath)
                ? CombinePath(plc.DeviceName, bucket)
                : CombinePath(plc.DeviceName, bucket, NormalizeObjectPath(groupPath));
            return GroupTarget.Success(plc.DeviceName, group, targetPath);
        }

        /// <summary>
        /// Returns exactly one PLC software target for operations that change software units. It
        /// refuses to guess when several PLCs exist and no device name was given.
        /// </summary>
        private PlcSoftwareTargetResult ResolveSinglePlcSoftware(
            object project,
            ModelCommandRequest request,
            string stage)
        {
            string deviceName = request.Get("device-name");
            // Without a device name, every PLC passes the filter. With a name, only PLCs whose
            // name matches while ignoring case pass.
            PlcSoftwareTarget[] targets = EnumeratePlcSoftwares(project)
                .Where(plc => string.IsNullOrWhiteSpace(deviceName)
                    || string.Equals(plc.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (targets.Length == 0)
            {
                return PlcSoftwareTargetResult.Fail(BridgeResult.Failure(
                    stage,
                    "TIA_TARGET_PLC_NOT_FOUND",
                    "The requested PLC software target was not found.",
                    new { device_name = deviceName },
                    "failed"));
            }
            // Ambiguity is reported only when no name was given. For example, a project with two
            // PLCs and no device-name fails here. If a name matches several PLCs, the first of
            // them is used.
            if (targets.Length > 1 && string.IsNullOrWhiteSpace(deviceName))
            {
                return PlcSoftwareTargetResult.Fail(BridgeResult.Failure(
                    stage,
                    "TIA_TARGET_PLC_AMBIGUOUS",
                    "Multiple PLC software targets exist. Provide device-name before mutating software units.",
                    new { available_targets = targets.Select(plc => plc.DeviceName).ToArray() },
                    "failed"));
            }
            return PlcSoftwareTargetResult.Success(targets[0]);
        }

        /// <summary>
        /// Finds a tag table either by a full object path or by name inside a resolved tag table
        /// group. When no name is given, it falls back to a default-table rule. nameIsTable decides
        /// whether the generic name option may name the table.
        /// </summary>
        private ResolvedObject ResolveTagTableTarget(
            object project,
            ModelCommandRequest request,
            bool nameIsTable = true)
        {
            // The first non-null option wins, in this order: tag-table-path, table-path,
            // object-path.
            string tablePath = request.Get("tag-table-path")
                ?? request.Get("table-path")
                ?? request.Get("object-path");
            if (!string.IsNullOrWhiteSpace(tablePath))
            {
                // A path is resolved project-wide by ResolveEngineeringObject, and any failure
                // from it is returned as is.
                ResolvedObject tableFromPath = ResolveEngineeringObject(project, tablePath);
                if (!tableFromPath.Ok)
                    return tableFromPath;
                // A path that resolves to some other kind, such as a block, is rejected rather
                // than used as a tag table.
                if (tableFromPath.Kind != "tag_table")
                {
                    return ResolvedObject.Fail(BridgeResult.Failure(
                        request.Command,
                        "TIA_OBJECT_KIND_MISMATCH",
                        "Resolved object is not a tag table.",
                        new { object_path = tableFromPath.Path, kind = tableFromPath.Kind },
                        "failed"));
                }
                return tableFromPath;
            }
            // The generic name option is used only when nameIsTable is true. When a caller uses
            // name for a tag, it does not also select the table.
            string tableName = request.Get("table-name") ?? request.Get("tag-table") ?? (nameIsTable ? request.Get("name") : null);
            // The group comes from device-name and the group options. Without them, it is the root
            // tag table group of the first PLC.
            TagGroupTarget groupTarget = ResolveTagTableGroupTarget(project, request);
            if (!groupTarget.Ok)
                return ResolvedObject.Fail(groupTarget.Error);
            if (string.IsNullOrWhiteSpace(tableName))
            {
                // No table-name was given: take the table identified as the default one,
                // or the only table when the group holds exactly one. The collection is
                // iterated once and the first candidate is kept for the single-table case.
                object explicitDefault = null;
                object firstCandidate = null;
                int userTableCount = 0;
                // Example: for tables A, B and C where B is the default, the loop stops at B with
                // a count of 2 and returns B. A group holding only X returns X. Two non-default
                // tables, or an empty group, fail with the count seen.
                foreach (object table in DynamicEnumerable(groupTarget.Group, "TagTables"))
                {
                    userTableCount++;
                    if (firstCandidate == null)
                        firstCandidate = table;
                    if (IsDefaultTagTable(table))
                    {
                        explicitDefault = table;
                        break;
                    }
                }
                // Once a default is found, the break leaves userTableCount partial, but the count
                // is then irrelevant because the default wins.
                object resolved = explicitDefault
                    ?? (userTableCount == 1 ? firstCandidate : null);
                if (resolved != null)
                    return ResolvedObject.Success(
                        resolved,
                        CombinePath(groupTarget.Path, GetStringProperty(resolved, "Name")),
                        "tag_table");
                // No table is identifiable as the default: require an explicit table-name.
                return ResolvedObject.Fail(BridgeResult.Failure(
                    request.Command,
                    "TIA_TAG_TABLE_AMBIGUOUS",
                    "No default tag table was identifiable and multiple tag tables exist — pass table-name to pick one.",
                    new { group_path = groupTarget.Path, candidate_count = userTableCount },
                    "failed"));
            }
            // Name lookup checks only tables directly in the resolved group, not its subgroups.
            // The first table with a matching name is returned.
            foreach (object table in DynamicEnumerable(groupTarget.Group, "TagTables"))
            {
                if (PathEquals(GetStringProperty(table, "Name"), tableName))
                    return ResolvedObject.Success(table, CombinePath(groupTarget.Path, GetStringProperty(table, "Name")), "tag_table");
            }
            return ResolvedObject.Fail(BridgeResult.Failure(
                "resolve-tag-table",
                "TIA_TAG_TABLE_NOT_FOUND",
                "Tag table was not found.",
                new { table_name = tableName, group_path = groupTarget.Path },
                "failed"));
        }

        /// <summary>
        /// Finds a PLC tag either by a full object path or by name inside a tag table chosen from
        /// the same request.
        /// </summary>
        private ResolvedObject ResolveTagTarget(object project, ModelCommandRequest request)
        {
            // tag-path takes precedence over object-path, and either one bypasses the table lookup
            // entirely.
            string tagPath = request.Get("tag-path") ?? request.Get("object-path");
            if (!string.IsNullOrWhiteSpace(tagPath))
            {
                ResolvedObject tagFromPath = ResolveEngineeringObject(project, tagPath);
                if (!tagFromPath.Ok)
                    return tagFromPath;
                // A path that resolves to a non-tag, such as a tag table, fails with a kind
                // mismatch instead of being returned.
                if (tagFromPath.Kind != "tag")
                {
                    return ResolvedObject.Fail(BridgeResult.Failure(
                        request.Command,
                        "TIA_OBJECT_KIND_MISMATCH",
                        "Resolved object is not a PLC tag.",
                        new { object_path = tagFromPath.Path, kind = tagFromPath.Kind },
                        "failed"));
                }
                return tagFromPath;
            }
            // Example: with no tag-name and name set to Start, the tag is Start and nameIsTable is
            // false below, so Start is not also taken as a table name.
            string tagName = request.Get("tag-name") ?? request.Get("name");
            // Without any tag name, the failure reports tag-name as the missing option.
            if (string.IsNullOrWhiteSpace(tagName))
                return ResolvedObject.Fail(MissingOption(request.Command, "tag-name"));
            // Table resolution reads the same request, so table-path, table-name or the
            // default-table rule decide which table is searched; a name that named the tag
            // names no table.
            ResolvedObject table = ResolveTagTableTarget(project, request, request.Get("tag-name") != null);
            if (!table.Ok)
                return table;
            // A null result from FindTagInTable means the table holds no tag with that name.
            object tag = FindTagInTable(table.Object, tagName);
            if (tag == null)
            {
                return ResolvedObject.Fail(BridgeResult.Failure(
                    "resolve-tag",
                    "TIA_TAG_NOT_FOUND",
                    "PLC tag was not found.",
                    new { tag_name = tagName, table_path = table.Path },
                    "failed"));
            }
            // The tag's display path is the table path plus the tag's own Name property.
            return ResolvedObject.Success(tag, CombinePath(table.Path, GetStringProperty(tag, "Name")), "tag");
        }

        /// <summary>
        /// Walks Program Blocks subgroups by name and returns the group the path names, or null. An
        /// empty path returns the starting group.
        /// </summary>
        private object ResolveBlockGroup(object group, string path)
        {
            string[] parts = NormalizeObjectPath(path).Split(
                new[] { '/' },
                StringSplitOptions.RemoveEmptyEntries);
            object current = group;
            foreach (string part in parts)
            {
                object next = null;
                foreach (object candidate in DynamicEnumerable(current, "Groups"))
                {
                    if (PathEquals(GetStringProperty(candidate, "Name"), part))
                    {
                        next = candidate;
                        break;
                    }
                }
                // One unmatched segment ends the walk with null, and the caller turns that into a
                // group-not-found failure.
                if (next == null)
                    return null;
                current = next;
            }
            return current;
        }

        /// <summary>
        /// Walks the PLC data type subgroups with the same segment-by-segment matching as the block
        /// walk. An empty path returns the root type group.
        /// </summary>
        private object ResolveTypeGroup(object group, string path)
        {
            string[] parts = NormalizeObjectPath(path).Split(
                new[] { '/' },
                StringSplitOptions.RemoveEmptyEntries);
            object current = group;
            foreach (string part in parts)
            {
                object next = null;
                foreach (object candidate in DynamicEnumerable(current, "Groups"))
                {
                    if (PathEquals(GetStringProperty(candidate, "Name"), part))
                    {
                        next = candidate;
                        break;
                    }
                }
                if (next == null)
                    return null;
                current = next;
            }
            return current;
        }

        /// <summary>
        /// Walks tag table subgroups with the same segment-by-segment matching. An empty path
        /// returns the root tag table group.
        /// </summary>
        private object ResolveTagTableGroup(object group, string path)
        {
            string[] parts = NormalizeObjectPath(path).Split(
                new[] { '/' },
                StringSplitOptions.RemoveEmptyEntries);
            object current = group;
            foreach (string part in parts)
            {
                object next = null;
                foreach (object candidate in DynamicEnumerable(current, "Groups"))
                {
                    if (PathEquals(GetStringProperty(candidate, "Name"), part))
                    {
                        next = candidate;
                        break;
                    }
                }
                if (next == null)
                    return null;
                current = next;
            }
            return current;
        }

        /// <summary>
        /// Resolves a device item path below a device. The first segment must name a direct entry
        /// of the device's DeviceItems, and deeper segments are handed to ResolveDeviceItemChild.
        /// Unlike the block and type resolvers, a single name is not searched in deeper levels.
        /// </summary>
        private ResolvedObject ResolveDeviceItemObject(
            object device,
            string relativePath,
            string currentPath)
        {
            // The path is split as given, without NormalizeObjectPath, and empty segments from
            // repeated slashes are dropped.
            string[] parts = relativePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return ResolvedObject.Fail(BridgeResult.Failure(
                    "resolve-device-item",
                    "TIA_DEVICE_ITEM_PATH_EMPTY",
                    "Device item path is empty.",
                    new { current_path = currentPath },
                    "failed"));
            }
            // The first item with a matching name is followed. If the rest of the path fails under
            // it, no same-named sibling is tried.
            foreach (object item in DynamicEnumerable(device, "DeviceItems"))
            {
                string candidateName = GetStringProperty(item, "Name");
                if (PathEquals(candidateName, parts[0]))
                {
                    // A one-segment path ends here with the direct item. Longer paths continue
                    // with the remainder joined back with slashes.
                    if (parts.Length == 1)
                        return ResolvedObject.Success(item, CombinePath(currentPath, candidateName), "device_item");
                    return ResolveDeviceItemChild(
                        item,
                        string.Join("/", parts.Skip(1)),
                        CombinePath(currentPath, candidateName));
                }
            }
            return ResolvedObject.Fail(BridgeResult.Failure(
                "resolve-device-item",
                "TIA_DEVICE_ITEM_NOT_FOUND",
                "Device item was not found.",
                new { item_path = relativePath, current_path = currentPath },
                "failed"));
        }

        /// <summary>
        /// Continues a device item path one level at a time through each item's own DeviceItems,
        /// extending currentPath at every level.
        /// </summary>
        private ResolvedObject ResolveDeviceItemChild(
            object item,
            string relativePath,
            string currentPath)
        {
            string[] parts = relativePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // An empty remainder means the current item is the target. Callers in this file always
            // pass at least one segment.
            if (parts.Length == 0)
                return ResolvedObject.Success(item, currentPath, "device_item");
            foreach (object child in DynamicEnumerable(item, "DeviceItems"))
            {
                string candidateName = GetStringProperty(child, "Name");
                if (PathEquals(candidateName, parts[0]))
                {
                    if (parts.Length == 1)
                        return ResolvedObject.Success(child, CombinePath(currentPath, candidateName), "device_item");
                    return ResolveDeviceItemChild(
                        child,
                        string.Join("/", parts.Skip(1)),
                        CombinePath(currentPath, candidateName));
                }
            }
            return ResolvedObject.Fail(BridgeResult.Failure(
                "resolve-device-item",
                "TIA_DEVICE_ITEM_NOT_FOUND",
                "Nested device item was not found.",
                new { item_path = relativePath, current_path = currentPath },
                "failed"));
        }

        /// <summary>
        /// Resolves a block path inside a block group. A single segment is a block name searched in
        /// this group first and then in every nested group depth first. Several segments must
        /// follow named subgroups exactly down to the last one.
        /// </summary>
        private ResolvedObject ResolveBlockObject(
            object group,
            string relativePath,
            string currentPath)
        {
            string[] parts = relativePath.Split(
                new[] { '/' },
                StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return ResolvedObject.Fail(BridgeResult.Failure(
                    "resolve-block",
                    "TIA_BLOCK_PATH_EMPTY",
                    "Block path is empty.",
                    null,
                    "failed"));
            }
            // Blocks directly in this group take precedence over same-named blocks in subgroups.
            if (parts.Length == 1)
            {
                foreach (object block in DynamicEnumerable(group, "Blocks"))
                {
                    if (PathEquals(GetStringProperty(block, "Name"), parts[0]))
                    {
                        return ResolvedObject.Success(
                            block,
                            CombinePath(currentPath, GetStringProperty(block, "Name")),
                            "block");
                    }
                }
            }
            foreach (object child in DynamicEnumerable(group, "Groups"))
            {
                string candidateName = GetStringProperty(child, "Name");
                // With several segments, the first child whose name matches the leading segment
                // decides the result. Any failure from that child is returned without trying
                // siblings.
                if (parts.Length > 1 && PathEquals(candidateName, parts[0]))
                {
                    return ResolveBlockObject(
                        child,
                        string.Join("/", parts.Skip(1)),
                        CombinePath(currentPath, candidateName));
                }
                // With one segment, each child is searched in turn, and the first successful
                // nested match is returned.
                if (parts.Length == 1)
                {
                    ResolvedObject nested = ResolveBlockObject(
                        child,
                        relativePath,
                        CombinePath(currentPath, candidateName));
                    if (nested.Ok)
                        return nested;
                }
            }
            return ResolvedObject.Fail(BridgeResult.Failure(
                "resolve-block",
                "TIA_BLOCK_NOT_FOUND",
                "Block was not found.",
                new { block_path = relativePath, current_path = currentPath },
                "failed"));
        }

        /// <summary>
        /// Resolves a PLC data type path with the same rules as ResolveBlockObject, reading the
        /// Types collection instead of Blocks and reporting type-specific failure codes.
        /// </summary>
        private ResolvedObject ResolveTypeObject(
            object group,
            string relativePath,
            string currentPath)
        {
            string[] parts = relativePath.Split(
                new[] { '/' },
                StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return ResolvedObject.Fail(BridgeResult.Failure(
                    "resolve-type",
                    "TIA_TYPE_PATH_EMPTY",
                    "Type path is empty.",
                    null,
                    "failed"));
            }
            if (parts.Length == 1)
            {
                // Types directly in this group are matched before any subgroup is searched.
                foreach (object type in DynamicEnumerable(group, "Types"))
                {
                    if (PathEquals(GetStringProperty(type, "Name"), parts[0]))
                    {
                        return ResolvedObject.Success(
                            type,
                            CombinePath(currentPath, GetStringProperty(type, "Name")),
                            "type");
                    }
                }
            }
            foreach (object child in DynamicEnumerable(group, "Groups"))
            {
                string candidateName = GetStringProperty(child, "Name");
                // A multi-segment path follows only the first subgroup whose name matches the
                // leading segment. The remainder is resolved inside that subgroup.
                if (parts.Length > 1 && PathEquals(candidateName, parts[0]))
                {
                    return ResolveTypeObject(
                        child,
                        string.Join("/", parts.Skip(1)),
                        CombinePath(currentPath, candidateName));
                }
                if (parts.Length == 1)
                {
                    ResolvedObject nested = ResolveTypeObject(
                        child,
                        relativePath,
                        CombinePath(currentPath, candidateName));
                    if (nested.Ok)
                        return nested;
                }
            }
            return ResolvedObject.Fail(BridgeResult.Failure(
                "resolve-type",
                "TIA_TYPE_NOT_FOUND",
                "PLC data type was not found.",
                new { type_path = relativePath, current_path = currentPath },
                "failed"));
        }
    }
}
