/*
 * Serves the adapter's listing and reading commands: PLC software and safety units, devices, a
 * per-device project tree, blocks, types, tags, groups, cross references, an unused-object
 * analysis, hardware configuration, project status and project languages. Each command first
 * attaches to the open TIA Portal project through the shared _runtime and returns that context's
 * failure under its own stage name when attaching does not succeed. Most commands then walk the
 * PLC software targets from EnumeratePlcSoftwares, skip those that DeviceMatches rejects, and
 * reach Openness objects by property name through reflection helpers such as GetProperty and
 * DynamicEnumerable. Results are anonymous objects wrapped in BridgeResult.Success with a
 * versioned schema string. Exceptions raised inside each try become BridgeResult.Failure with a
 * command-specific code and RuntimeDetails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EvdeVik.TiaOpennessBridge.Models;

namespace EvdeVik.TiaOpennessBridge.Private.Classic
{
    internal sealed partial class ClassicSingleDllAdapter : IPrivateTiaAdapter
    {
        /// <summary>
        /// Serves both the software-unit and the safety-unit commands. The safety flag picks the
        /// group property, the path segment, the kind label, the schema and the scope texts. The
        /// caller's stage is passed through, so failures carry that caller's command name. A
        /// matching PLC that exposes no unit group does not fail the command; it is listed under
        /// unavailable instead.
        /// </summary>
        private BridgeResult ListPlcUnits(BridgeCommandRequest request, string stage, bool safety)
        {
            // Attaching happens before the try, so a failed attach returns the context's own
            // failure rather than one of the codes below.
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure(stage);
            }

            try
            {
                // devices holds the targets whose units could be read, unavailable holds the
                // targets without a unit group, and unitCount sums the units over all devices.
                var devices = new List<object>();
                var unitCount = 0;
                var unavailable = new List<object>();
                foreach (var target in EnumeratePlcSoftwares(context.Project))
                {
                    if (!DeviceMatches(request, target.DeviceName))
                    {
                        continue;
                    }

                    // A null group is recorded and skipped, so the other PLCs are still read.
                    var unitGroup = ResolvePlcUnitGroup(target.Software, stage);
                    if (unitGroup == null)
                    {
                        unavailable.Add(new
                        {
                            device_name = target.DeviceName,
                            reason = "PlcUnitProvider or UnitGroup was not exposed by this PLC software target on the local PublicAPI."
                        });
                        continue;
                    }

                    // For software units the property read is Units but the path segment is
                    // SoftwareUnits. For example, device PLC_1 gets unit paths rooted at
                    // CombinePath of PLC_1 and SoftwareUnits, while safety units use SafetyUnits
                    // for both the property and the segment.
                    var groupPropertyName = safety ? "SafetyUnits" : "Units";
                    // ToArray materializes the traversal once, so its Length can be added to
                    // unitCount and the same array is stored in the result.
                    var units = EnumeratePlcUnits(
                        unitGroup,
                        groupPropertyName,
                        CombinePath(new[] { target.DeviceName, safety ? "SafetyUnits" : "SoftwareUnits" }),
                        safety ? "safety_unit" : "software_unit").ToArray();
                    unitCount += units.Length;

                    devices.Add(new
                    {
                        device_name = target.DeviceName,
                        software_name = GetStringProperty(target.Software, "Name"),
                        group_type = unitGroup.GetType().FullName,
                        units = units
                    });
                }

                // The not-found failure is returned only when no target passed the device filter.
                // Matching PLCs that all lack a unit group still give a success with an empty
                // devices list and a filled unavailable list.
                if (devices.Count == 0 && unavailable.Count == 0)
                {
                    return BridgeResult.Failure(stage, "TIA_TARGET_PLC_NOT_FOUND", "No PLC software target was found for unit discovery.", new
                    {
                        requested_device = request.Get("device-name"),
                        project_name = context.ProjectName
                    });
                }

                return BridgeResult.Success(stage, new
                {
                    schema = safety
                        ? "evdevik.tia-openness-bridge.safety-units.v1"
                        : "evdevik.tia-openness-bridge.software-units.v1",
                    adapter = AdapterId,
                    api_layout = ApiLayout,
                    version = Version,
                    project_name = context.ProjectName,
                    devices = devices,
                    unavailable = unavailable,
                    units_read = unitCount,
                    api_scope = safety
                        ? "PlcSoftware.GetService<PlcUnitProvider>().UnitGroup.SafetyUnits traversal"
                        : "PlcSoftware.GetService<PlcUnitProvider>().UnitGroup.Units traversal",
                    honest_limit = safety
                        ? "Read PLC safety units through Siemens.Engineering.SW.Units PlcUnitProvider. No project mutation was performed."
                        : "Read PLC software units through Siemens.Engineering.SW.Units PlcUnitProvider. No project mutation was performed."
                });
            }
            catch (TargetInvocationException ex)
            {
                // Methods called through reflection wrap their errors in
                // TargetInvocationException, so the inner exception, when present, supplies the
                // message and details, under a code separate from the generic one below.
                return BridgeResult.Failure(stage, "TIA_LIST_PLC_UNITS_INVOCATION_FAILED", ex.InnerException == null ? ex.Message : ex.InnerException.Message, RuntimeDetails(request, ex.InnerException ?? ex));
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure(stage, "TIA_LIST_PLC_UNITS_FAILED", ex.Message, RuntimeDetails(request, ex));
            }
        }

        /// <summary>
        /// Lists every entry of Project.Devices with no DeviceMatches filter, whether or not it
        /// carries PLC software. The type identifier is read through SafeGet, and the path is the
        /// fixed value device.
        /// </summary>
        public BridgeResult ListDevices(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("list-devices");
            }

            var devices = new List<object>();
            try
            {
                foreach (var device in DynamicEnumerable(context.Project, "Devices"))
                {
                    devices.Add(new
                    {
                        device_name = GetStringProperty(device, "Name"),
                        type_identifier = SafeGet(() => Convert.ToString(GetProperty(device, "TypeIdentifier"))),
                        path = "device"
                    });
                }

                return BridgeResult.Success("list-devices", new
                {
                    schema = "evdevik.tia-openness-bridge.devices.v1",
                    adapter = AdapterId,
                    api_layout = ApiLayout,
                    version = Version,
                    project_name = context.ProjectName,
                    devices = devices
                });
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("list-devices", "TIA_LIST_DEVICES_FAILED", ex.Message, RuntimeDetails(request, ex));
            }
        }

        /// <summary>
        /// Builds one node per device of Project.Devices, with no device filter, using the device
        /// name as the node's path. Blocks, types and tag tables come from the device's PLC
        /// software when FindPlcSoftwareInDevice finds one, and are empty arrays otherwise. HMI
        /// tags are read for every device.
        /// </summary>
        public BridgeResult ProjectTree(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("project-tree");
            }

            try
            {
                var devices = new List<object>();
                foreach (var device in DynamicEnumerable(context.Project, "Devices"))
                {
                    var deviceName = GetStringProperty(device, "Name");
                    // A null result here decides the three PLC arrays below and the
                    // has_plc_software flag.
                    var software = FindPlcSoftwareInDevice(device);

                    devices.Add(new
                    {
                        path = deviceName,
                        device_name = deviceName,
                        type_identifier = SafeGet(() => Convert.ToString(GetProperty(device, "TypeIdentifier"))),
                        kind = "device",
                        has_plc_software = software != null,
                        blocks = software == null ? new object[0] : EnumerateBlocks(GetProperty(software, "BlockGroup"), CombinePath(new[] { deviceName, "Blocks" })).ToArray(),
                        types = software == null ? new object[0] : EnumerateTypes(GetProperty(software, "TypeGroup"), CombinePath(new[] { deviceName, "Types" })).ToArray(),
                        tag_tables = software == null ? new object[0] : EnumerateTagTables(GetProperty(software, "TagTableGroup"), CombinePath(new[] { deviceName, "TagTables" }), false).ToArray(),
                        hmi_tags = ReadHmiTreeForDevice(device)
                    });
                }

                return BridgeResult.Success("project-tree", new
                {
                    schema = "evdevik.tia-openness-bridge.project-tree.v1",
                    adapter = AdapterId,
                    api_layout = ApiLayout,
                    version = Version,
                    project_name = context.ProjectName,
                    devices = devices,
                    api_scope = "Project.Devices plus PlcSoftware BlockGroup/TypeGroup/TagTableGroup recursive traversal",
                    honest_limit = "Returned deterministic TIA object paths for follow-up read/write/compile/show commands."
                });
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("project-tree", "TIA_PROJECT_TREE_FAILED", ex.Message, RuntimeDetails(request, ex));
            }
        }

        /// <summary>
        /// Concatenates blocks from every matching PLC into one flat list. There is no not-found
        /// check, so when no device matches, the result is a success with an empty list.
        /// </summary>
        public BridgeResult ListBlocks(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("list-blocks");
            }

            try
            {
                var blocks = new List<object>();
                foreach (var target in EnumeratePlcSoftwares(context.Project))
                {
                    var deviceName = target.DeviceName;
                    if (!DeviceMatches(request, deviceName))
                    {
                        continue;
                    }

                    // Each block path starts with the device name and Blocks, so blocks of
                    // different PLCs stay distinguishable in the flat list.
                    blocks.AddRange(EnumerateBlocks(GetProperty(target.Software, "BlockGroup"), CombinePath(new[] { deviceName, "Blocks" })));
                }

                return BridgeResult.Success("list-blocks", new
                {
                    schema = "evdevik.tia-openness-bridge.blocks.v1",
                    adapter = AdapterId,
                    project_name = context.ProjectName,
                    blocks = blocks,
                    api_scope = "PlcSoftware.BlockGroup recursive traversal"
                });
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("list-blocks", "TIA_LIST_BLOCKS_FAILED", ex.Message, RuntimeDetails(request, ex));
            }
        }

        /// <summary>
        /// Gathers types from the TypeGroup of every matching PLC into one flat list. As in
        /// ListBlocks, no match gives an empty success rather than a failure.
        /// </summary>
        public BridgeResult ListTypes(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("list-types");
            }

            try
            {
                var types = new List<object>();
                foreach (var target in EnumeratePlcSoftwares(context.Project))
                {
                    var deviceName = target.DeviceName;
                    if (!DeviceMatches(request, deviceName))
                    {
                        continue;
                    }

                    types.AddRange(EnumerateTypes(GetProperty(target.Software, "TypeGroup"), CombinePath(new[] { deviceName, "Types" })));
                }

                return BridgeResult.Success("list-types", new
                {
                    schema = "evdevik.tia-openness-bridge.types.v1",
                    adapter = AdapterId,
                    project_name = context.ProjectName,
                    types = types,
                    api_scope = "PlcSoftware.TypeGroup recursive traversal"
                });
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("list-types", "TIA_LIST_TYPES_FAILED", ex.Message, RuntimeDetails(request, ex));
            }
        }

        /// <summary>
        /// Gathers tag tables from every matching PLC's TagTableGroup into one flat list, passing
        /// true as the third argument. No match gives an empty success.
        /// </summary>
        public BridgeResult ListTags(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("list-tags");
            }

            try
            {
                var tags = new List<object>();
                foreach (var target in EnumeratePlcSoftwares(context.Project))
                {
                    var deviceName = target.DeviceName;
                    if (!DeviceMatches(request, deviceName))
                    {
                        continue;
                    }

                    tags.AddRange(EnumerateTagTables(GetProperty(target.Software, "TagTableGroup"), CombinePath(new[] { deviceName, "TagTables" }), true));
                }

                return BridgeResult.Success("list-tags", new
                {
                    schema = "evdevik.tia-openness-bridge.tags.v1",
                    adapter = AdapterId,
                    project_name = context.ProjectName,
                    tags = tags,
                    api_scope = "PlcSoftware.TagTableGroup recursive traversal"
                });
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("list-tags", "TIA_LIST_TAGS_FAILED", ex.Message, RuntimeDetails(request, ex));
            }
        }

        /// <summary>
        /// Lists the group hierarchy of blocks, types and tag tables for each matching PLC, limited
        /// by the optional scope argument.
        /// </summary>
        public BridgeResult ListGroups(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("list-groups");
            }

            try
            {
                var groups = new List<object>();
                // A missing scope means all. The value is trimmed and lowercased, so " Blocks "
                // becomes blocks.
                var scope = (request.Get("scope") ?? "all").Trim().ToLowerInvariant();
                foreach (var target in EnumeratePlcSoftwares(context.Project))
                {
                    var deviceName = target.DeviceName;
                    if (!DeviceMatches(request, deviceName))
                    {
                        continue;
                    }

                    // Each branch accepts several aliases, and all selects every branch. Any other
                    // value matches no branch, so groups stays empty and the call still succeeds,
                    // echoing that scope.
                    if (scope == "all" || scope == "blocks" || scope == "block" || scope == "program")
                    {
                        // The group kind label tells block, type and tag-table groups apart in the
                        // shared list. The fourth argument is true in all three calls.
                        groups.AddRange(EnumerateGroups(GetProperty(target.Software, "BlockGroup"), CombinePath(new[] { deviceName, "Blocks" }), "block_group", true));
                    }

                    if (scope == "all" || scope == "types" || scope == "type")
                    {
                        groups.AddRange(EnumerateGroups(GetProperty(target.Software, "TypeGroup"), CombinePath(new[] { deviceName, "Types" }), "type_group", true));
                    }

                    if (scope == "all" || scope == "tags" || scope == "tag_tables" || scope == "tag-table")
                    {
                        groups.AddRange(EnumerateGroups(GetProperty(target.Software, "TagTableGroup"), CombinePath(new[] { deviceName, "TagTables" }), "tag_table_group", true));
                    }
                }

                return BridgeResult.Success("list-groups", new
                {
                    schema = "evdevik.tia-openness-bridge.groups.v1",
                    adapter = AdapterId,
                    project_name = context.ProjectName,
                    scope,
                    groups = groups,
                    api_scope = "PlcSoftware BlockGroup/TypeGroup/TagTableGroup recursive group traversal"
                });
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("list-groups", "TIA_LIST_GROUPS_FAILED", ex.Message, RuntimeDetails(request, ex));
            }
        }

        /// <summary>
        /// Reads cross references for each matching PLC using one filter taken from the request.
        /// Unlike the list commands, it fails with TIA_TARGET_PLC_NOT_FOUND when no PLC matches.
        /// </summary>
        public BridgeResult ReadCrossReferences(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("read-cross-references");
            }

            try
            {
                // The filter argument takes precedence over cross-reference-filter. When both are
                // missing, AllObjects is used.
                var rawFilter = request.Get("filter") ?? request.Get("cross-reference-filter") ?? "AllObjects";
                // The resolved filter gives an Ok flag, a ready Error result, the ObjectValue
                // passed to Openness, and a Name echoed in the response.
                var filter = ResolveCrossReferenceFilter(rawFilter);
                if (!filter.Ok)
                {
                    return filter.Error;
                }

                var results = new List<object>();
                foreach (var target in EnumeratePlcSoftwares(context.Project))
                {
                    if (!DeviceMatches(request, target.DeviceName))
                    {
                        continue;
                    }

                    // Adds one entry per matching PLC, built by ReadPlcCrossReferences with the
                    // same filter value.
                    results.Add(ReadPlcCrossReferences(target.DeviceName, target.Software, filter.ObjectValue));
                }

                // An empty results list means no PLC target passed the device filter.
                if (results.Count == 0)
                {
                    return BridgeResult.Failure("read-cross-references", "TIA_TARGET_PLC_NOT_FOUND", "No PLC software target was found for cross-reference reading.", new
                    {
                        requested_device = request.Get("device-name"),
                        project_name = context.ProjectName
                    });
                }

                return BridgeResult.Success("read-cross-references", new
                {
                    schema = "evdevik.tia-openness-bridge.cross-references.v1",
                    adapter = AdapterId,
                    project_name = context.ProjectName,
                    filter = filter.Name,
                    targets = results,
                    api_scope = "PlcSoftware.GetService<CrossReferenceService>().GetCrossReferences(CrossReferenceFilter)",
                    honest_limit = "Read real PLC cross references through Siemens TIA Openness CrossReferenceService."
                });
            }
            catch (TargetInvocationException ex)
            {
                return BridgeResult.Failure("read-cross-references", "TIA_CROSS_REFERENCE_INVOCATION_FAILED", ex.InnerException == null ? ex.Message : ex.InnerException.Message, RuntimeDetails(request, ex.InnerException ?? ex));
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("read-cross-references", "TIA_READ_CROSS_REFERENCES_FAILED", ex.Message, RuntimeDetails(request, ex));
            }
        }

        /// <summary>
        /// Counts unused objects per type for each matching PLC and across all of them, keeping up
        /// to a capped number of sample summaries per type. Targets without the service or method
        /// are reported with available false instead of failing.
        /// </summary>
        public BridgeResult AnalyzeUnusedObjects(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("analyze-unused-objects");
            }

            try
            {
                // The filter is fixed to UnusedObjects. The request cannot change it here.
                var filter = ResolveCrossReferenceFilter("UnusedObjects");
                if (!filter.Ok)
                {
                    return filter.Error;
                }

                // The samples-per-type cap defaults to 5 when the argument is missing or not an
                // integer, and is clamped to 0..50. For example, 80 becomes 50, -3 becomes 0, and
                // abc gives 5.
                var sampleCap = int.TryParse(request.Get("samples-per-type"), out var requestedCap) ? requestedCap : 5;
                if (sampleCap < 0) sampleCap = 0;
                if (sampleCap > 50) sampleCap = 50;

                // Type names are compared ignoring case, so FB and fb share one bucket both per
                // target and globally.
                var globalBuckets = new Dictionary<string, UnusedTypeBucket>(StringComparer.OrdinalIgnoreCase);
                var totalCount = 0;
                var targets = new List<object>();

                foreach (var target in EnumeratePlcSoftwares(context.Project))
                {
                    if (!DeviceMatches(request, target.DeviceName))
                    {
                        continue;
                    }

                    // The service is requested by its full Openness type name. A null service
                    // records an unavailable entry with zero counts.
                    var service = TryGetService(target.Software, "Siemens.Engineering.CrossReference.CrossReferenceService");
                    if (service == null)
                    {
                        targets.Add(new
                        {
                            device_name = target.DeviceName,
                            available = false,
                            reason = "CrossReferenceService is not exposed by this PLC software object on the local PublicAPI.",
                            total_unused = 0,
                            by_type = new object[0]
                        });
                        continue;
                    }

                    // Takes the first public GetCrossReferences overload with exactly one
                    // parameter, which receives the resolved filter value below.
                    var method = service.GetType().GetMethods().FirstOrDefault(m => m.Name == "GetCrossReferences" && m.GetParameters().Length == 1);
                    if (method == null)
                    {
                        targets.Add(new
                        {
                            device_name = target.DeviceName,
                            available = false,
                            reason = "CrossReferenceService.GetCrossReferences(filter) was not found on the local PublicAPI.",
                            total_unused = 0,
                            by_type = new object[0]
                        });
                        continue;
                    }

                    // Errors thrown inside the invoked method arrive wrapped in
                    // TargetInvocationException and are handled by the first catch.
                    var rawSources = method.Invoke(service, new object[] { filter.ObjectValue });

                    var perTargetBuckets = new Dictionary<string, UnusedTypeBucket>(StringComparer.OrdinalIgnoreCase);
                    var perTargetCount = 0;
                    // A null result leaves this target's count at zero, but the target is still
                    // reported as available.
                    if (rawSources != null)
                    {
                        foreach (var source in SafeDynamicEnumerable(rawSources, "Sources"))
                        {
                            perTargetCount++;
                            totalCount++;
                            // Sources whose type name comes back null are grouped under Unknown.
                            var typeName = SafeGet(() => Convert.ToString(GetProperty(source, "TypeName"))) ?? "Unknown";
                            UnusedTypeBucket bucket;
                            if (!perTargetBuckets.TryGetValue(typeName, out bucket))
                            {
                                bucket = new UnusedTypeBucket();
                                perTargetBuckets[typeName] = bucket;
                            }

                            UnusedTypeBucket globalBucket;
                            if (!globalBuckets.TryGetValue(typeName, out globalBucket))
                            {
                                globalBucket = new UnusedTypeBucket();
                                globalBuckets[typeName] = globalBucket;
                            }

                            bucket.Count++;
                            globalBucket.Count++;
                            // The per-target and global sample lists are capped independently, and
                            // the global list fills in enumeration order. For example, with a cap
                            // of 5, device A with 7 FB sources and device B with 4 give A count 7
                            // with 5 samples and B count 4 with 4 samples. The global FB bucket
                            // gets count 11 with all 5 samples from A.
                            if (bucket.Samples.Count < sampleCap)
                            {
                                // Each source is summarized separately for each list it is sampled
                                // into.
                                bucket.Samples.Add(SummarizeUnusedSource(source, target.DeviceName));
                            }
                            if (globalBucket.Samples.Count < sampleCap)
                            {
                                globalBucket.Samples.Add(SummarizeUnusedSource(source, target.DeviceName));
                            }
                        }
                    }

                    // Types are sorted by count descending, then by name ignoring case. For
                    // example, FB 3, DB 3 and FC 1 come out in the order DB, FB, FC.
                    targets.Add(new
                    {
                        device_name = target.DeviceName,
                        available = true,
                        total_unused = perTargetCount,
                        by_type = perTargetBuckets
                            .OrderByDescending(kv => kv.Value.Count)
                            .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                            .Select(kv => new { type_name = kv.Key, count = kv.Value.Count, samples = kv.Value.Samples.ToArray() })
                            .ToArray()
                    });
                }

                // Unavailable targets were also added to targets, so this failure occurs only when
                // no PLC passed the device filter.
                if (targets.Count == 0)
                {
                    return BridgeResult.Failure("analyze-unused-objects", "TIA_TARGET_PLC_NOT_FOUND", "No PLC software target was found for unused-object analysis.", new
                    {
                        requested_device = request.Get("device-name"),
                        project_name = context.ProjectName
                    });
                }

                // The summary repeats the per-target ordering over the global buckets, and its
                // total is the sum of all per-target totals.
                return BridgeResult.Success("analyze-unused-objects", new
                {
                    schema = "evdevik.tia-openness-bridge.unused-objects-analysis.v1",
                    adapter = AdapterId,
                    project_name = context.ProjectName,
                    samples_per_type = sampleCap,
                    targets = targets,
                    summary = new
                    {
                        total_unused = totalCount,
                        by_type = globalBuckets
                            .OrderByDescending(kv => kv.Value.Count)
                            .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                            .Select(kv => new { type_name = kv.Key, count = kv.Value.Count, samples = kv.Value.Samples.ToArray() })
                            .ToArray()
                    },
                    api_scope = "PlcSoftware.GetService<CrossReferenceService>().GetCrossReferences(CrossReferenceFilter.UnusedObjects) + per-type aggregation",
                    honest_limit = "Read-only aggregator over Siemens TIA Openness CrossReferenceService UnusedObjects filter. No project state is modified."
                });
            }
            catch (TargetInvocationException ex)
            {
                return BridgeResult.Failure("analyze-unused-objects", "TIA_CROSS_REFERENCE_INVOCATION_FAILED", ex.InnerException == null ? ex.Message : ex.InnerException.Message, RuntimeDetails(request, ex.InnerException ?? ex));
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("analyze-unused-objects", "TIA_ANALYZE_UNUSED_OBJECTS_FAILED", ex.Message, RuntimeDetails(request, ex));
            }
        }

        /// <summary>
        /// Builds one sample entry from a cross-reference source. The device is taken from the
        /// source's Device property: a string is used as is, and another object gives its Name. A
        /// null device or a null name falls back to the enumerating target's device name.
        /// </summary>
        private static object SummarizeUnusedSource(object source, string deviceName)
        {
            return new
            {
                name = GetStringProperty(source, "Name"),
                type_name = SafeGet(() => Convert.ToString(GetProperty(source, "TypeName"))),
                path = SafeGet(() => Convert.ToString(GetProperty(source, "Path"))),
                device = SafeGet(() => { var device = GetProperty(source, "Device"); return device == null ? null : device as string ?? GetStringProperty(device, "Name"); }) ?? deviceName,
                address = SafeGet(() => Convert.ToString(GetProperty(source, "Address")))
            };
        }

        /// <summary>
        /// Reads every device of the project, with no device filter, through ReadHardwareDevice,
        /// then every subnet through ReadSubnet. Devices are walked with DynamicEnumerable and
        /// subnets with SafeDynamicEnumerable.
        /// </summary>
        public BridgeResult ReadHardwareConfig(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("read-hardware-config");
            }

            try
            {
                var devices = new List<object>();
                foreach (var device in DynamicEnumerable(context.Project, "Devices"))
                {
                    devices.Add(ReadHardwareDevice(device));
                }

                var subnets = new List<object>();
                foreach (var subnet in SafeDynamicEnumerable(context.Project, "Subnets"))
                {
                    subnets.Add(ReadSubnet(subnet));
                }

                return BridgeResult.Success("read-hardware-config", new
                {
                    schema = "evdevik.tia-openness-bridge.hardware-config.v1",
                    adapter = AdapterId,
                    project_name = context.ProjectName,
                    devices = devices,
                    subnets = subnets,
                    api_scope = "Project.Devices / DeviceItems plus NetworkInterface service and Project.Subnets traversal",
                    honest_limit = "Read hardware and network configuration from the open TIA project through Siemens TIA Openness."
                });
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("read-hardware-config", "TIA_READ_HARDWARE_CONFIG_FAILED", ex.Message, RuntimeDetails(request, ex));
            }
        }

        /// <summary>
        /// Returns the project summary together with the process id and mode from the attach
        /// context. Only ProjectSummary runs inside the try.
        /// </summary>
        public BridgeResult GetProjectStatus(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("get-project-status");
            }

            try
            {
                return BridgeResult.Success("get-project-status", new
                {
                    schema = "evdevik.tia-openness-bridge.project-status.v1",
                    adapter = AdapterId,
                    api_layout = ApiLayout,
                    version = Version,
                    project = ProjectSummary(context.Project),
                    pid = context.ProcessId,
                    mode = context.Mode,
                    api_scope = "attached TIA Portal Project metadata",
                    honest_limit = "Read active project metadata through Siemens TIA Openness. No project mutation was performed."
                });
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("get-project-status", "TIA_PROJECT_STATUS_FAILED", ex.Message, RuntimeDetails(request, ex));
            }
        }

        /// <summary>
        /// Reads the project's language settings. When Project.LanguageSettings cannot be read, the
        /// command returns a success carrying an UnsupportedFeature payload rather than a failure.
        /// </summary>
        public BridgeResult ReadProjectLanguages(BridgeCommandRequest request)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("read-project-languages");
            }

            try
            {
                // SafeGetObject wraps the property read, and its null result is what leads to the
                // unsupported-feature branch below.
                var languageSettings = SafeGetObject(() => GetProperty(context.Project, "LanguageSettings"));
                if (languageSettings == null)
                {
                    return BridgeResult.Success("read-project-languages", UnsupportedFeature("evdevik.tia-openness-bridge.project-languages.v1", "Project.LanguageSettings was not available on this local TIA PublicAPI."));
                }

                // Editing and reference languages are single objects, while active and configured
                // languages are collections. Each of them is converted through ReadLanguage.
                return BridgeResult.Success("read-project-languages", new
                {
                    schema = "evdevik.tia-openness-bridge.project-languages.v1",
                    adapter = AdapterId,
                    api_layout = ApiLayout,
                    version = Version,
                    project = ProjectSummary(context.Project),
                    available = true,
                    settings_type = languageSettings.GetType().FullName,
                    editing_language = ReadLanguage(SafeGetObject(() => GetProperty(languageSettings, "EditingLanguage"))),
                    reference_language = ReadLanguage(SafeGetObject(() => GetProperty(languageSettings, "ReferenceLanguage"))),
                    active_languages = SafeDynamicEnumerable(languageSettings, "ActiveLanguages").Select(ReadLanguage).ToArray(),
                    languages = SafeDynamicEnumerable(languageSettings, "Languages").Select(ReadLanguage).ToArray(),
                    api_scope = "Project.LanguageSettings Languages/ActiveLanguages/EditingLanguage/ReferenceLanguage",
                    honest_limit = "Read project language settings through Siemens TIA Openness. No project mutation was performed."
                });
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("read-project-languages", "TIA_PROJECT_LANGUAGES_READ_FAILED", ex.Message, RuntimeDetails(request, ex));
            }
        }
    }
}
