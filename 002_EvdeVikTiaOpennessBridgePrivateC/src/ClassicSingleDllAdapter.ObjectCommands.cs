/*
 * Runs object-level commands against the TIA project that `_runtime` has open: it deletes,
 * renames, copies and moves PLC objects, reads attributes, status and ProDiag data, writes
 * attributes, and lists or creates PLC units. Most commands follow the same sequence. They attach
 * to the project, check confirmation where the project changes, take the object path from a chain
 * of option aliases, and resolve it with `ResolveEngineeringObject`. They then check the requested
 * kind, act through reflection, and wrap an anonymous summary in `BridgeResult.Success`.
 * Exceptions become `BridgeResult.Failure` with a code for each stage, and a
 * `TargetInvocationException` is unwrapped so the message from the reflected API is reported. Copy
 * and move share one routine that passes the object through a temporary XML export file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using Sharp7;
using EvdeVik.TiaOpennessBridge.Models;
using EvdeVik.TiaOpennessBridge.Private;

namespace EvdeVik.TiaOpennessBridge.Private.Classic
{
    internal sealed partial class ClassicSingleDllAdapter : IPrivateTiaAdapter
    {
        /// <summary>
        /// Deletes one resolved project object after confirmation, kind and delete guards all pass.
        /// The attach call sits outside the try, so an exception thrown while attaching is not
        /// turned into a `BridgeResult` by this method.
        /// </summary>
        public BridgeResult DeleteObject(BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok) { return context.ToFailure("delete-object"); }
            try
            {
                // Confirmation is checked before the path is even read, so an unconfirmed request
                // fails with the confirmation result even when no path was given.
                if (!Confirmed(request)) { return DeleteConfirmationRequired("delete-object"); }
                // The first alias that is not null wins, then the first positional argument.
                // Because `??` skips only null, an option given as an empty string stops the chain
                // and is then rejected by the whitespace check below.
                string objectPath = request.Get("object-path") ?? request.Get("block-path") ?? request.Get("tag-path") ?? request.Get("tag-table-path") ?? request.Get("name") ?? (request.Arguments.Count > 0 ? request.Arguments[0] : null);
                if (string.IsNullOrWhiteSpace(objectPath)) { return MissingOption("delete-object", "object-path"); }
                var resolved = ResolveEngineeringObject(context.Project, objectPath);
                if (!resolved.Ok) { return resolved.Error; }
                // `EnsureRequestedKind` returns null when the resolved kind is acceptable and a
                // ready failure result otherwise, so a non-null value is returned unchanged.
                var kindFailure = EnsureRequestedKind(request, resolved);
                if (kindFailure != null) { return kindFailure; }
                // The `force` flag is handed to the delete guard, which decides whether the object
                // may be removed; nothing is deleted when it returns a failure.
                var deleteFailure = EnsureCanDelete(resolved, ParseBool(request.Get("force")));
                if (deleteFailure != null) { return deleteFailure; }
                DeleteEngineeringObject(resolved.Object);
                // Saving happens only after the delete succeeded, so a failed delete never leaves
                // a saved half-state; without `save-project` the change stays unsaved in the open
                // project.
                if (ParseBool(request.Get("save-project"))) { InvokeNoArg(context.Project, "Save"); }
                var summary = new { schema = "evdevik.tia-openness-bridge.delete-object.v1", adapter = AdapterId, project = context.ProjectName, path = resolved.Path, kind = resolved.Kind, savedProject = ParseBool(request.Get("save-project")), operationEvidence = "resolved TIA object Delete()", note = "Deleted the resolved real TIA object through Siemens TIA Openness Delete()." };
                return BridgeResult.Success("delete-object", summary, "ok");
            }
            catch (TargetInvocationException ex) { return BridgeResult.Failure("delete-object", "TIA_DELETE_OBJECT_INVOCATION_FAILED", ex.InnerException == null ? ex.Message : ex.InnerException.Message, RuntimeDetails(request, ex.InnerException ?? ex), "failed"); }
            catch (Exception ex) { return BridgeResult.Failure("delete-object", "TIA_DELETE_OBJECT_FAILED", ex.Message, RuntimeDetails(request, ex), "failed"); }
        }

        /// <summary>
        /// Renames a resolved object by writing its `Name` property, and reports snapshots of the
        /// object before and after the write.
        /// </summary>
        public BridgeResult RenameObject(BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok) { return context.ToFailure("rename-object"); }
            try
            {
                if (!Confirmed(request)) { return ConfirmationRequired("rename-object", "Renaming a TIA object modifies the open project and requires confirm=true."); }
                // This alias chain has no positional-argument fallback, unlike delete, so the
                // object must be named through an option.
                string objectPath = request.Get("object-path") ?? request.Get("block-path") ?? request.Get("type-path") ?? request.Get("tag-table-path") ?? request.Get("tag-path") ?? request.Get("name");
                string newName = request.Get("new-name") ?? request.Get("target-name");
                if (string.IsNullOrWhiteSpace(objectPath)) { return MissingOption("rename-object", "object-path"); }
                if (string.IsNullOrWhiteSpace(newName)) { return MissingOption("rename-object", "new-name"); }
                var resolved = ResolveEngineeringObject(context.Project, objectPath);
                if (!resolved.Ok) { return resolved.Error; }
                var kindFailure = EnsureRequestedKind(request, resolved);
                if (kindFailure != null) { return kindFailure; }
                // The "before" snapshot is taken ahead of the write, because afterwards the same
                // object reports the new name.
                var before = SummarizeNamedObject(resolved.Object, resolved.Path, resolved.Kind);
                SetStringPropertyIfProvided(resolved.Object, "Name", newName);
                // The new path joins the parent of the old path with the name read back from the
                // object, not with `newName`, so the reported path follows whatever name the
                // object actually holds after the set.
                string afterPath = CombinePath(ParentPath(resolved.Path), GetStringProperty(resolved.Object, "Name"));
                // The project is saved only when asked, and only after the rename has been applied
                // without an exception.
                if (ParseBool(request.Get("save-project"))) { InvokeNoArg(context.Project, "Save"); }
                var summary = new { schema = "evdevik.tia-openness-bridge.rename-object.v1", adapter = AdapterId, project = context.ProjectName, before = before, after = SummarizeNamedObject(resolved.Object, afterPath, resolved.Kind), savedProject = ParseBool(request.Get("save-project")), operationEvidence = "TIA engineering object writable Name property", note = "Renamed a resolved real TIA object by setting its Name property." };
                return BridgeResult.Success("rename-object", summary, "ok");
            }
            catch (TargetInvocationException ex) { return BridgeResult.Failure("rename-object", "TIA_RENAME_OBJECT_INVOCATION_FAILED", ex.InnerException == null ? ex.Message : ex.InnerException.Message, RuntimeDetails(request, ex.InnerException ?? ex), "failed"); }
            catch (Exception ex) { return BridgeResult.Failure("rename-object", "TIA_RENAME_OBJECT_FAILED", ex.Message, RuntimeDetails(request, ex), "failed"); }
        }

        /// <summary>
        /// Copy leaves the source object in place (`deleteSource` false).
        /// </summary>
        public BridgeResult CopyPlcObject(BridgeCommandRequest request)
        {
            return CopyOrMovePlcObject(request, "copy-plc-object", false);
        }

        /// <summary>
        /// Move uses the same export/import path as copy and then deletes the source
        /// (`deleteSource` true).
        /// </summary>
        public BridgeResult MovePlcObject(BridgeCommandRequest request)
        {
            return CopyOrMovePlcObject(request, "move-plc-object", true);
        }

        /// <summary>
        /// Exports the resolved PLC object to a temporary XML file and imports that file into the
        /// destination group's composition. For a move it then deletes the source. `stage` names
        /// the command in every result, and `deleteSource` switches between copy and move.
        /// </summary>
        private BridgeResult CopyOrMovePlcObject(BridgeCommandRequest request, string stage, bool deleteSource)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok) { return context.ToFailure(stage); }
            // This is declared outside the try so the finally block can see it. It stays null on
            // every early return that happens before the export file is created, and the cleanup
            // then does nothing.
            FileInfo ownedTempFile = null;
            try
            {
                // The confirmation message depends on the mode, because a move also deletes the
                // source.
                if (!Confirmed(request)) { return ConfirmationRequired(stage, deleteSource ? "Moving a PLC object imports a TIA XML document into the target group and deletes the source object, so it requires confirm=true." : "Copying a PLC object imports a TIA XML document into the target group and requires confirm=true."); }
                // Takes the first alias that is not null, then the first positional argument;
                // `tag-path` is not among the aliases here.
                string objectPath = request.Get("object-path") ?? request.Get("block-path") ?? request.Get("type-path") ?? request.Get("tag-table-path") ?? request.Get("name") ?? (request.Arguments.Count > 0 ? request.Arguments[0] : null);
                if (string.IsNullOrWhiteSpace(objectPath)) { return MissingOption(stage, "object-path"); }
                var resolved = ResolveEngineeringObject(context.Project, objectPath);
                if (!resolved.Ok) { return resolved.Error; }
                var kindFailure = EnsureRequestedKind(request, resolved);
                if (kindFailure != null) { return kindFailure; }
                // For a move the delete guard runs before anything is exported or imported, so a
                // source that may not be deleted fails the command without leaving a copy in the
                // destination.
                if (deleteSource)
                {
                    var deleteFailure = EnsureCanDelete(resolved, ParseBool(request.Get("force")));
                    if (deleteFailure != null) { return deleteFailure; }
                }
                // Resolves the target group for the object's kind and returns its path, its
                // composition and the device name used in the result.
                var destination = ResolvePlcObjectCopyMoveDestination(context.Project, request, resolved.Kind, stage);
                if (!destination.Ok) { return destination.Error; }
                // A move into the group that already holds the object is reported as a successful
                // no-op. A copy into the same group is not short-circuited here; it reaches the
                // name-collision check below and needs `overwrite=true`.
                if (PathEquals(ParentPath(resolved.Path), destination.Path) && deleteSource)
                {
                    return BridgeResult.Success(stage, new { schema = "evdevik.tia-openness-bridge.copy-move-plc-object.v1", adapter = AdapterId, apiLayout = ApiLayout, version = Version, project = context.ProjectName, mode = "move", source = SummarizeNamedObject(resolved.Object, resolved.Path, resolved.Kind), destination = destination.Path, savedProject = false, operationEvidence = "no-op; source object parent already matches target group", note = "No project mutation was performed because the resolved source object is already in the requested TIA group." }, "ok");
                }
                // Looks for an object of the same kind and base name in the destination
                // composition. For example, a source path ending in "Main" collides with an
                // existing "Main" unless `overwrite` is true.
                if (FindObjectInCompositionByKind(destination.Composition, resolved.Kind, BaseName(resolved.Path)) != null && !ParseBool(request.Get("overwrite")))
                {
                    return BridgeResult.Failure(stage, "TIA_DESTINATION_OBJECT_ALREADY_EXISTS", "The destination group already contains an object with the same name. Pass overwrite=true only when replacing that destination object is explicitly intended.", new { source = resolved.Path, kind = resolved.Kind, destination = destination.Path, objectName = BaseName(resolved.Path), requiredOption = "overwrite=true" }, "failed");
                }
                // The temp file name combines the stage with a fresh GUID, so concurrent or
                // repeated runs never share a file, for example "evdevik-tia-move-plc-object-<32
                // hex>.xml".
                var exportFile = new FileInfo(Path.Combine(Path.GetTempPath(), "evdevik-tia-" + stage + "-" + Guid.NewGuid().ToString("N") + ".xml"));
                // Ownership passes to the finally block at once, so the file is removed even if
                // the export itself throws partway through.
                ownedTempFile = exportFile;
                ExportEngineeringObject(resolved.Object, exportFile);
                // The source summary is captured before import and any delete, so it describes the
                // object as it was exported.
                object sourceSummary = SummarizeNamedObject(resolved.Object, resolved.Path, resolved.Kind);
                // When no `import-option` is given, "Override" is used.
                object imported = ImportEngineeringObject(destination.Composition, exportFile, request.Get("import-option") ?? "Override");
                // The source is deleted only after the import returned without an exception. A
                // failed import therefore leaves the source untouched.
                if (deleteSource)
                {
                    DeleteEngineeringObject(resolved.Object);
                }
                // Opens the imported result in the editor when asked. It is passed as returned by
                // the import, which may hold more than one object.
                if (ParseBool(request.Get("show-in-editor"))) { ShowObjectsInEditor(imported); }
                if (ParseBool(request.Get("save-project"))) { InvokeNoArg(context.Project, "Save"); }
                // The result reports what was requested and done: mode, source, destination,
                // imported objects and whether the source was deleted, plus the requested
                // overwrite, show-in-editor and save flags.
                return BridgeResult.Success(stage, new { schema = "evdevik.tia-openness-bridge.copy-move-plc-object.v1", adapter = AdapterId, apiLayout = ApiLayout, version = Version, project = context.ProjectName, mode = deleteSource ? "move" : "copy", source = sourceSummary, deviceName = destination.DeviceName, destination = destination.Path, imported = SummarizeObject(imported), sourceDeleted = deleteSource, overwrite = ParseBool(request.Get("overwrite")), showInEditor = ParseBool(request.Get("show-in-editor")), savedProject = ParseBool(request.Get("save-project")), operationEvidence = deleteSource ? "Export(FileInfo, ExportOptions.WithDefaults) -> target composition Import(FileInfo, ImportOptions.Override) -> source Delete()" : "Export(FileInfo, ExportOptions.WithDefaults) -> target composition Import(FileInfo, ImportOptions.Override)", note = deleteSource ? "Moved a real PLC block/type/tag table through Siemens TIA XML export/import followed by Delete(). This is the mature route used when no direct MoveTo API exists." : "Copied a real PLC block/type/tag table through Siemens TIA XML export/import. This is the mature route used when no direct CopyTo API exists." }, "ok");
            }
            catch (TargetInvocationException ex) { return BridgeResult.Failure(stage, "TIA_COPY_MOVE_OBJECT_INVOCATION_FAILED", ex.InnerException == null ? ex.Message : ex.InnerException.Message, RuntimeDetails(request, ex.InnerException ?? ex), "failed"); }
            catch (Exception ex) { return BridgeResult.Failure(stage, "TIA_COPY_MOVE_OBJECT_FAILED", ex.Message, RuntimeDetails(request, ex), "failed"); }
            finally
            {
                // Cleanup errors are swallowed so that a missing or locked temp file never
                // replaces the command's own result or exception.
                try { if (ownedTempFile != null && ownedTempFile.Exists) { ownedTempFile.Delete(); } } catch { }
            }
        }

        /// <summary>
        /// Reads CLR properties, named attributes, optional attribute infos, an optional
        /// fingerprint and mutation guards from one resolved object. It changes nothing in the
        /// project, so no confirmation is required.
        /// </summary>
        public BridgeResult ReadObjectAttributes(BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok) { return context.ToFailure("read-object-attributes"); }
            try
            {
                // Besides the object aliases, `device-name` is accepted, so a device itself can be
                // the target.
                string objectPath = request.Get("object-path") ?? request.Get("block-path") ?? request.Get("type-path") ?? request.Get("tag-table-path") ?? request.Get("tag-path") ?? request.Get("device-name") ?? (request.Arguments.Count > 0 ? request.Arguments[0] : null);
                if (string.IsNullOrWhiteSpace(objectPath)) { return MissingOption("read-object-attributes", "object-path"); }
                var resolved = ResolveEngineeringObject(context.Project, objectPath);
                if (!resolved.Ok) { return resolved.Error; }
                var kindFailure = EnsureRequestedKind(request, resolved);
                if (kindFailure != null) { return kindFailure; }

                // Both dash and underscore spellings are accepted for these two flags; the dash
                // spelling wins when both are present.
                bool includeAttributeInfos = ParseBool(request.Get("include-attribute-infos") ?? request.Get("include_attribute_infos"));
                bool includeFingerprint = ParseBool(request.Get("include-fingerprint") ?? request.Get("include_fingerprint"));
                // A missing `attributes` option becomes an empty string, so `ParseNameList` always
                // gets a string.
                string[] attributeNames = ParseNameList(request.Get("attributes") ?? string.Empty);
                // When an optional section is not requested, it is still present in the summary:
                // attribute infos as an empty array, fingerprint as null. Consumers see the same
                // fields every time.
                var summary = new {
                    schema = "evdevik.tia-openness-bridge.read-object-attributes.v1",
                    adapter = AdapterId,
                    project = context.ProjectName,
                    path = resolved.Path,
                    kind = resolved.Kind,
                    target = SummarizeNamedObject(resolved.Object, resolved.Path, resolved.Kind),
                    objectType = resolved.Object.GetType().FullName,
                    properties = ReadObjectProperties(resolved.Object, resolved.Kind),
                    attributes = ReadObjectAttributes(resolved.Object, attributeNames),
                    attributeInfos = includeAttributeInfos ? ReadObjectAttributeInfos(resolved.Object) : new object[0],
                    fingerprint = includeFingerprint ? ReadObjectFingerprint(resolved.Object) : null,
                    mutationGuards = ReadObjectMutationGuards(resolved),
                    operationEvidence = "resolved TIA object IEngineeringObject.GetAttribute/GetAttributeInfos plus selected CLR properties",
                    note = "Read metadata from a resolved real TIA object through Siemens TIA Openness. No project mutation was performed."
                };
                return BridgeResult.Success("read-object-attributes", summary, "ok");
            }
            catch (TargetInvocationException ex) { return BridgeResult.Failure("read-object-attributes", "TIA_READ_OBJECT_ATTRIBUTES_INVOCATION_FAILED", ex.InnerException == null ? ex.Message : ex.InnerException.Message, RuntimeDetails(request, ex.InnerException ?? ex), "failed"); }
            catch (Exception ex) { return BridgeResult.Failure("read-object-attributes", "TIA_READ_OBJECT_ATTRIBUTES_FAILED", ex.Message, RuntimeDetails(request, ex), "failed"); }
        }

        /// <summary>
        /// Reads status, protection and fingerprint information plus mutation guards for one
        /// resolved object. Unlike the attribute read, the fingerprint is always included.
        /// </summary>
        public BridgeResult ReadObjectStatus(BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok) { return context.ToFailure("read-object-status"); }
            try
            {
                // The aliases and the positional fallback match those of the attribute read.
                string objectPath = request.Get("object-path") ?? request.Get("block-path") ?? request.Get("type-path") ?? request.Get("tag-table-path") ?? request.Get("tag-path") ?? request.Get("device-name") ?? (request.Arguments.Count > 0 ? request.Arguments[0] : null);
                if (string.IsNullOrWhiteSpace(objectPath)) { return MissingOption("read-object-status", "object-path"); }
                var resolved = ResolveEngineeringObject(context.Project, objectPath);
                if (!resolved.Ok) { return resolved.Error; }
                var kindFailure = EnsureRequestedKind(request, resolved);
                if (kindFailure != null) { return kindFailure; }
                var summary = new {
                    schema = "evdevik.tia-openness-bridge.read-object-status.v1",
                    adapter = AdapterId,
                    project = context.ProjectName,
                    path = resolved.Path,
                    kind = resolved.Kind,
                    target = SummarizeNamedObject(resolved.Object, resolved.Path, resolved.Kind),
                    objectType = resolved.Object.GetType().FullName,
                    status = ReadObjectStatusSummary(resolved),
                    protection = ReadObjectProtectionStatus(resolved.Object),
                    fingerprint = ReadObjectFingerprint(resolved.Object),
                    mutationGuards = ReadObjectMutationGuards(resolved),
                    operationEvidence = "resolved TIA object status/protection/fingerprint probe through Siemens TIA Openness services and attributes",
                    note = "Read object status, protection indicators, fingerprints where exposed, and mutation guards from a resolved real TIA object. No project mutation was performed."
                };
                return BridgeResult.Success("read-object-status", summary, "ok");
            }
            catch (TargetInvocationException ex) { return BridgeResult.Failure("read-object-status", "TIA_READ_OBJECT_STATUS_INVOCATION_FAILED", ex.InnerException == null ? ex.Message : ex.InnerException.Message, RuntimeDetails(request, ex.InnerException ?? ex), "failed"); }
            catch (Exception ex) { return BridgeResult.Failure("read-object-status", "TIA_READ_OBJECT_STATUS_FAILED", ex.Message, RuntimeDetails(request, ex), "failed"); }
        }

        /// <summary>
        /// Collects ProDiag supervision data for one named block, or for every block of every
        /// matching PLC when no path is given, and optionally exports the ProDiag info into
        /// `outputDirectory`.
        /// </summary>
        public BridgeResult ReadProDiagObjects(BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok) { return context.ToFailure("read-prodiag-objects"); }
            try
            {
                // The path is optional; its absence selects the project-wide scan below rather
                // than a missing-option failure.
                string objectPath = request.Get("object-path") ?? request.Get("block-path") ?? (request.Arguments.Count > 0 ? request.Arguments[0] : null);
                // The dash spelling of `include-empty` wins over the underscore spelling when both
                // are set.
                bool includeEmpty = ParseBool(request.Get("include-empty") ?? request.Get("include_empty"));
                // With no directory option, an empty string is passed on to `ReadProDiagBlock`.
                string outputDirectory = request.Get("output-directory") ?? request.Get("export-directory") ?? request.Get("output-dir") ?? string.Empty;
                var items = new List<object>();
                var warnings = new List<object>();

                // A named target must resolve to kind "block", compared without regard to case;
                // any other kind fails before anything is read.
                if (!string.IsNullOrWhiteSpace(objectPath))
                {
                    var resolved = ResolveEngineeringObject(context.Project, objectPath);
                    if (!resolved.Ok) { return resolved.Error; }
                    if (!string.Equals(resolved.Kind, "block", StringComparison.OrdinalIgnoreCase))
                    {
                        return BridgeResult.Failure("read-prodiag-objects", "TIA_PRODIAG_TARGET_NOT_BLOCK", "ProDiag object reading expects a resolved PLC block/FB path.", new { path = resolved.Path, kind = resolved.Kind }, "failed");
                    }
                    // A named block is always added to the list, even when it has no ProDiag
                    // objects. The `includeEmpty` filter below applies only to the scan.
                    items.Add(ReadProDiagBlock(resolved.Object, resolved.Path, outputDirectory, includeEmpty));
                }
                else
                {
                    // Without a path, every PLC software target is scanned. Device filters from
                    // the request are applied through `DeviceMatches`.
                    foreach (var target in EnumeratePlcSoftwares(context.Project))
                    {
                        if (!DeviceMatches(request, target.DeviceName)) { continue; }
                        // Block paths start at the device name joined with "Blocks", so each block
                        // is reported under its device.
                        foreach (var block in EnumerateBlockObjects(GetProperty(target.Software, "BlockGroup"), CombinePath(target.DeviceName, "Blocks")))
                        {
                            object blockSummary = ReadProDiagBlock(block.Object, block.Path, outputDirectory, includeEmpty);
                            // In the scan, a block without ProDiag data is kept only when
                            // `include-empty` is set; otherwise it is listed as a warning, so no
                            // scanned block disappears from the output.
                            if (includeEmpty || HasProDiagObjects(blockSummary))
                            {
                                items.Add(blockSummary);
                            }
                            else
                            {
                                warnings.Add(new { path = block.Path, note = "No ProDiag supervisions or successful ProDiag info export were found for this block." });
                            }
                        }
                    }
                }

                var summary = new {
                    schema = "evdevik.tia-openness-bridge.prodiag-objects.v1",
                    adapter = AdapterId,
                    apiLayout = ApiLayout,
                    version = Version,
                    project = context.ProjectName,
                    blocks = items,
                    warnings = warnings,
                    operationEvidence = "ProDiag-capable FB Supervisions property plus optional ExportProDIAGInfo(DirectoryInfo) CSV export when exposed by the local PublicAPI",
                    note = "Read ProDiag-capable FB supervision metadata through Siemens TIA Openness reflection. No ProDiag object was created, changed, or deleted."
                };
                return BridgeResult.Success("read-prodiag-objects", summary, "ok");
            }
            catch (TargetInvocationException ex) { return BridgeResult.Failure("read-prodiag-objects", "TIA_READ_PRODIAG_OBJECTS_INVOCATION_FAILED", ex.InnerException == null ? ex.Message : ex.InnerException.Message, RuntimeDetails(request, ex.InnerException ?? ex), "failed"); }
            catch (Exception ex) { return BridgeResult.Failure("read-prodiag-objects", "TIA_READ_PRODIAG_OBJECTS_FAILED", ex.Message, RuntimeDetails(request, ex), "failed"); }
        }

        /// <summary>
        /// Writes attributes on one resolved object from name=value assignments and reports the
        /// values before and after, which values were set and which were skipped. With `dry-run` it
        /// only plans the writes.
        /// </summary>
        public BridgeResult WriteObjectAttributes(BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok) { return context.ToFailure("write-object-attributes"); }
            try
            {
                // The confirm check comes before the dry-run flag is read, so even a dry run needs
                // `confirm=true`.
                if (!Confirmed(request)) { return ConfirmationRequired("write-object-attributes", "Writing TIA object attributes requires confirm=true."); }
                string objectPath = request.Get("object-path") ?? request.Get("block-path") ?? request.Get("type-path") ?? request.Get("tag-path") ?? request.Get("tag-table-path") ?? request.Get("device-name") ?? (request.Arguments.Count > 0 ? request.Arguments[0] : null);
                if (string.IsNullOrWhiteSpace(objectPath)) { return MissingOption("write-object-attributes", "object-path"); }
                var resolved = ResolveEngineeringObject(context.Project, objectPath);
                if (!resolved.Ok) { return resolved.Error; }
                var kindFailure = EnsureRequestedKind(request, resolved);
                if (kindFailure != null) { return kindFailure; }
                // `ParseAttributeAssignments` gathers the pairs from the request; the expected
                // option forms are listed in the failure payload below.
                var assignments = ParseAttributeAssignments(request);
                // An empty assignment set fails before any value is read or written.
                if (assignments.Count == 0) { return BridgeResult.Failure("write-object-attributes", "TIA_ATTRIBUTE_ASSIGNMENTS_MISSING", "Provide attributes as name=value pairs through --attributes, --attribute/--value, or --attribute-* options.", new { expected = new[] { "--attributes Name=Value;Other=Value", "--attribute Name --value Value", "--attribute-Name Value" } }, "failed"); }
                bool dryRun = ParseBool(request.Get("dry-run") ?? request.Get("dry_run"));
                // The "before" values are read once per assignment name, in the dictionary's key
                // order, so the before and after arrays line up index for index.
                object[] before = assignments.Keys.Select(name => ReadSingleObjectAttribute(resolved.Object, name)).ToArray();
                // Both result maps ignore case in attribute names, in the same way as other name
                // lookups in this class.
                var setResults = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                var setErrors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (!dryRun)
                {
                    // Each assignment is applied on its own. `ApplyObjectAttribute` records the
                    // outcome per name in `setResults` or `setErrors`, which feed the `set` and
                    // `skipped` lists.
                    foreach (var pair in assignments)
                    {
                        ApplyObjectAttribute(resolved.Object, pair.Key, pair.Value, setResults, setErrors);
                    }
                    // The editor view and the save are skipped entirely in a dry run, so a dry run
                    // never saves the project.
                    if (ParseBool(request.Get("show-in-editor"))) { ShowObjectInEditor(resolved.Object, request.Get("view")); }
                    if (ParseBool(request.Get("save-project"))) { InvokeNoArg(context.Project, "Save"); }
                }
                // "After" values are read even in a dry run. There they come from an object that
                // was not written to, so they show the values the object currently holds.
                object[] after = assignments.Keys.Select(name => ReadSingleObjectAttribute(resolved.Object, name)).ToArray();
                var summary = new {
                    schema = "evdevik.tia-openness-bridge.write-object-attributes.v1",
                    adapter = AdapterId,
                    project = context.ProjectName,
                    path = resolved.Path,
                    kind = resolved.Kind,
                    dryRun = dryRun,
                    requested = assignments.Select(pair => new { name = pair.Key, value = pair.Value }).ToArray(),
                    before = before,
                    set = setResults.Select(pair => new { name = pair.Key, value = pair.Value }).ToArray(),
                    skipped = setErrors.Select(pair => new { name = pair.Key, reason = pair.Value }).ToArray(),
                    after = after,
                    showInEditor = ParseBool(request.Get("show-in-editor")),
                    savedProject = ParseBool(request.Get("save-project")),
                    operationEvidence = "resolved TIA object IEngineeringObject.SetAttribute(name,value)",
                    note = dryRun ? "Resolved a real TIA object and planned attribute writes through Siemens TIA Openness. No project mutation was performed because dry-run=true." : "Applied requested TIA object attribute writes through Siemens TIA Openness SetAttribute where the local PublicAPI accepted them."
                };
                return BridgeResult.Success("write-object-attributes", summary, "ok");
            }
            catch (TargetInvocationException ex) { return BridgeResult.Failure("write-object-attributes", "TIA_WRITE_OBJECT_ATTRIBUTES_INVOCATION_FAILED", ex.InnerException == null ? ex.Message : ex.InnerException.Message, RuntimeDetails(request, ex.InnerException ?? ex), "failed"); }
            catch (Exception ex) { return BridgeResult.Failure("write-object-attributes", "TIA_WRITE_OBJECT_ATTRIBUTES_FAILED", ex.Message, RuntimeDetails(request, ex), "failed"); }
        }

        /// <summary>
        /// Lists units through the shared routine, with the safety flag false.
        /// </summary>
        public BridgeResult ListSoftwareUnits(BridgeCommandRequest request) { return ListPlcUnits(request, "list-software-units", false); }

        /// <summary>
        /// The same listing with the safety flag true, selecting safety units.
        /// </summary>
        public BridgeResult ListSafetyUnits(BridgeCommandRequest request) { return ListPlcUnits(request, "list-safety-units", true); }

        /// <summary>
        /// Creates one PLC software unit by name, through the unit provider's `UnitGroup.Units`
        /// composition found by reflection. Safety units are never created here.
        /// </summary>
        public BridgeResult CreateSoftwareUnit(BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok) { return context.ToFailure("create-software-unit"); }
            try
            {
                if (!Confirmed(request)) { return ConfirmationRequired("create-software-unit", "Creating a PLC software unit modifies the open TIA project and requires confirm=true."); }
                // Accepts `unit-name`, `software-unit-name` or `name`, taking the first that is
                // not null.
                string unitName = request.Get("unit-name") ?? request.Get("software-unit-name") ?? request.Get("name");
                if (string.IsNullOrWhiteSpace(unitName)) { return MissingOption("create-software-unit", "unit-name"); }
                // The request must settle on a single PLC software target; otherwise the
                // resolver's failure is returned as is.
                var software = ResolveSinglePlcSoftware(context.Project, request, "create-software-unit");
                if (!software.Ok) { return software.Error; }
                // A null unit group means the PLC target does not expose the unit provider, and
                // the command fails with the API it needed.
                object unitGroup = ResolvePlcUnitGroup(software.Software, "create-software-unit");
                if (unitGroup == null)
                {
                    return BridgeResult.Failure("create-software-unit", "TIA_PLC_UNIT_PROVIDER_NOT_AVAILABLE", "PlcUnitProvider or UnitGroup was not exposed by this PLC software target on the local PublicAPI.", new { deviceName = software.DeviceName, requiredPublicApi = "PlcSoftware.GetService<PlcUnitProvider>().UnitGroup.Units.Create(name)" }, "failed");
                }
                // Reads `Units` through `SafeGetObject`, so a missing property is reported as the
                // failure below.
                object units = SafeGetObject(() => GetProperty(unitGroup, "Units"));
                if (units == null)
                {
                    return BridgeResult.Failure("create-software-unit", "TIA_SOFTWARE_UNIT_COMPOSITION_NOT_AVAILABLE", "UnitGroup.Units was not exposed by this PLC software target; safety unit mutation is intentionally not attempted.", new { deviceName = software.DeviceName, unitGroupType = unitGroup.GetType().FullName }, "failed");
                }
                // The duplicate check runs before creation, so an existing unit of the same name
                // fails the command instead of calling `Create`.
                if (FindByName(SafeEnumerable(units), unitName) != null)
                {
                    return BridgeResult.Failure("create-software-unit", "TIA_SOFTWARE_UNIT_ALREADY_EXISTS", "A PLC software unit with this name already exists in the target PLC.", new { deviceName = software.DeviceName, unitName = unitName }, "failed");
                }
                // Takes the first public method on the composition's runtime type that
                // `CanCallCreateNamedObject` accepts.
                MethodInfo create = units.GetType().GetMethods().FirstOrDefault(CanCallCreateNamedObject);
                if (create == null)
                {
                    return BridgeResult.Failure("create-software-unit", "TIA_CREATE_SOFTWARE_UNIT_METHOD_NOT_FOUND", "PlcUnitComposition.Create(string) was not found on UnitGroup.Units for this local TIA API object.", RuntimeDetails(request, null), "failed");
                }
                // The unit name is passed as the only argument. An exception thrown inside the
                // invoked method arrives as a `TargetInvocationException` and is unwrapped by the
                // first catch.
                object created = create.Invoke(units, new object[] { unitName });
                if (created == null)
                {
                    return BridgeResult.Failure("create-software-unit", "TIA_CREATE_SOFTWARE_UNIT_RETURNED_NULL", "PlcUnitComposition.Create returned null.", RuntimeDetails(request, null), "failed");
                }
                // The editor is opened and the project saved only after a non-null unit was
                // created.
                if (ParseBool(request.Get("show-in-editor"))) { ShowObjectInEditor(created, request.Get("view")); }
                if (ParseBool(request.Get("save-project"))) { InvokeNoArg(context.Project, "Save"); }
                // The created unit's path joins the device name, "SoftwareUnits" and the name read
                // back from the new object, and is summarized with the kind "software_unit".
                var summary = new
                {
                    schema = "evdevik.tia-openness-bridge.create-software-unit.v1",
                    adapter = AdapterId,
                    apiLayout = ApiLayout,
                    version = Version,
                    project = context.ProjectName,
                    deviceName = software.DeviceName,
                    created = SummarizePlcUnit(created, CombinePath(software.DeviceName, "SoftwareUnits", GetStringProperty(created, "Name")), "software_unit"),
                    requested = new { unitName = unitName },
                    showInEditor = ParseBool(request.Get("show-in-editor")),
                    savedProject = ParseBool(request.Get("save-project")),
                    operationEvidence = "PlcSoftware.GetService<PlcUnitProvider>().UnitGroup.Units.Create(name)",
                    note = "Created a real PLC software unit through Siemens TIA Openness PlcUnitComposition.Create(string). Safety unit creation and unit relation mutation are intentionally not enabled by this command."
                };
                return BridgeResult.Success("create-software-unit", summary, "ok");
            }
            catch (TargetInvocationException ex) { return BridgeResult.Failure("create-software-unit", "TIA_CREATE_SOFTWARE_UNIT_INVOCATION_FAILED", ex.InnerException == null ? ex.Message : ex.InnerException.Message, RuntimeDetails(request, ex.InnerException ?? ex), "failed"); }
            catch (Exception ex) { return BridgeResult.Failure("create-software-unit", "TIA_CREATE_SOFTWARE_UNIT_FAILED", ex.Message, RuntimeDetails(request, ex), "failed"); }
        }
    }
}
