/*
 * Tag table, tag and user constant commands on the open project, each run through RunTagCommand,
 * which attaches once, runs a body lambda and turns thrown exceptions into failures with a
 * command-specific code. Every command that changes the project checks confirm=true before
 * resolving anything, then resolves its group, table, tag or constant through shared resolvers and
 * reaches the host's compositions and properties by reflection. Successful bodies return through
 * TagResult, which saves the project first when save-project=true, so a save only follows a change
 * that went through. Export and import move a tag table through XML files; the import checks its
 * input file before attaching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using EvdeVik.TiaOpennessBridge.Models;

namespace EvdeVik.TiaOpennessBridge.Private.Classic
{
    // PLC tag tables, tags and user constants: create/delete tables, create/update/delete tags and user
    // constants, and a tag table's XML export and import.
    internal sealed partial class ClassicSingleDllAdapter
    {
        /// <summary>
        /// Creates the table in the group the group options resolve. The returned path is built
        /// from the Name the host reports back, not from the requested name.
        /// </summary>
        public BridgeResult CreateTagTable(BridgeCommandRequest request)
        {
            return RunTagCommand(request, "TIA_CREATE_TAG_TABLE", context =>
            {
                if (!Confirmed(request))
                    return ConfirmationRequired("create-tag-table", "Creating a tag table modifies the open TIA project and requires confirm=true.");
                var tableName = request.Get("table-name") ?? request.Get("name");
                if (string.IsNullOrWhiteSpace(tableName))
                    return MissingOption("create-tag-table", "table-name");
                var group = ResolveTagTableGroupTarget(context.Project, request);
                if (!group.Ok)
                    return group.Error;
                var table = InvokeCreateByName(GetProperty(group.Group, "TagTables"), tableName);
                return TagResult(request, context, "PlcTagTableGroup.TagTables.Create(name)", new { deviceName = group.DeviceName, table = SummarizeNamedObject(table, CombinePath(group.Path, GetStringProperty(table, "Name")), "tag_table") });
            });
        }

        /// <summary>
        /// The target resolves through the tag-table options, and EnsureCanDelete may refuse it
        /// before anything is removed.
        /// </summary>
        public BridgeResult DeleteTagTable(BridgeCommandRequest request)
        {
            return RunTagCommand(request, "TIA_DELETE_TAG_TABLE", context =>
            {
                if (!Confirmed(request))
                    return DeleteConfirmationRequired("delete-tag-table");
                var target = ResolveTagTableTarget(context.Project, request);
                if (!target.Ok)
                    return target.Error;
                // The same guard as delete-object: the default tag table is never deleted.
                var refused = EnsureCanDelete(target, false);
                if (refused != null)
                    return refused;
                // The deletion happens before TagResult, so save-project=true saves the project
                // without the table.
                DeleteEngineeringObject(target.Object);
                return TagResult(request, context, "PlcTagTable.Delete()", new { path = target.Path });
            });
        }

        /// <summary>
        /// Defaults are data type Bool, an empty address and an empty comment; only tag-name is
        /// required.
        /// </summary>
        public BridgeResult CreateTag(BridgeCommandRequest request)
        {
            return RunTagCommand(request, "TIA_CREATE_TAG", context =>
            {
                if (!Confirmed(request))
                    return ConfirmationRequired("create-tag", "Creating a PLC tag modifies the open TIA project and requires confirm=true.");
                // Only tag-name names the tag: "name" is the table resolver's alias for table-name.
                var item = new CreateTagItem { Name = request.Get("tag-name"), DataType = request.Get("data-type") ?? request.Get("data-type-name") ?? "Bool", LogicalAddress = request.Get("logical-address") ?? request.Get("address") ?? string.Empty, Comment = request.Get("comment") ?? string.Empty };
                // The name check runs before the table is resolved, so a missing tag-name is
                // reported even when the table options are also wrong.
                if (string.IsNullOrWhiteSpace(item.Name))
                    return MissingOption("create-tag", "tag-name");
                var table = ResolveTagTableTarget(context.Project, request);
                if (!table.Ok)
                    return table.Error;
                var tags = GetProperty(table.Object, "Tags");
                // Null means no Create overload fitted, and the failure below is returned before
                // any tag exists.
                var create = ResolveCreateTagMethod(tags);
                if (create == null)
                    return BridgeResult.Failure("create-tag", "TIA_TAG_CREATE_METHOD_NOT_FOUND", "Tags.Create(name,dataType,logicalAddress) was not found on the resolved tag table.", RuntimeDetails(request, null), "failed");
                return TagResult(request, context, "PlcTagTable.Tags.Create(name,dataType,logicalAddress)", new { tablePath = table.Path, created = CreateTagFromItem(tags, create, item, table.Path) });
            });
        }

        public BridgeResult CreateTags(BridgeCommandRequest request)
        {
            return RunTagCommand(request, "TIA_CREATE_TAGS", context =>
            {
                if (!Confirmed(request))
                    return ConfirmationRequired("create-tags", "Creating PLC tags modifies the open TIA project and requires confirm=true.");
                var json = request.Get("tags-json");
                if (string.IsNullOrWhiteSpace(json))
                    return MissingOption("create-tags", "tags-json");
                // reason keeps its default when the JSON parses but yields null or an empty list,
                // e.g. "[]" or "null". A parse error replaces it with the parser's message.
                List<CreateTagItem> items = null;
                string reason = "not a non-empty array";
                try
                {
                    items = new JavaScriptSerializer().Deserialize<List<CreateTagItem>>(json);
                }
                catch (Exception exception)
                {
                    reason = exception.Message;
                }
                if (items == null || items.Count == 0)
                    return BridgeResult.Failure("create-tags", "TIA_TAGS_JSON_INVALID", "tags-json must be a non-empty JSON array of {name, dataType, logicalAddress, comment} objects. No project change was made.", new { reason }, "failed");
                // The table is resolved only after the JSON passed, so malformed input fails
                // without any table lookup.
                var table = ResolveTagTableTarget(context.Project, request);
                if (!table.Ok)
                    return table.Error;
                var tags = GetProperty(table.Object, "Tags");
                var create = ResolveCreateTagMethod(tags);
                if (create == null)
                    return BridgeResult.Failure("create-tags", "TIA_TAG_CREATE_METHOD_NOT_FOUND", "Tags.Create(name,dataType,logicalAddress) was not found on the resolved tag table. No project change was made.", RuntimeDetails(request, null), "failed");
                // One attach for the whole list; a failing item is reported and the rest are still created.
                var created = new List<object>();
                var failed = new List<object>();
                for (var index = 0; index < items.Count; index++)
                {
                    try
                    {
                        // Each item has its own try. Tags created before a failing item stay in
                        // the table, since nothing is rolled back.
                        created.Add(CreateTagFromItem(tags, create, items[index], table.Path));
                    }
                    catch (Exception exception)
                    {
                        // A host refusal arrives wrapped in TargetInvocationException. Its inner
                        // message is reported if present, else the exception's own message,
                        // together with the item's index in the list.
                        failed.Add(new { index, name = items[index].Name, reason = (exception as TargetInvocationException)?.InnerException?.Message ?? exception.Message });
                    }
                }
                // When every item fails, TagResult is never reached, so save-project is not acted
                // on.
                if (created.Count == 0)
                    return BridgeResult.Failure("create-tags", "TIA_CREATE_TAGS_FAILED", "No tag of tags-json could be created.", new { tablePath = table.Path, failed }, "failed");
                var result = TagResult(request, context, "PlcTagTable.Tags.Create(name,dataType,logicalAddress) per item", new { tablePath = table.Path, createdCount = created.Count, failedCount = failed.Count, created, failed });
                // The status is overwritten after TagResult, which has already saved if asked. For
                // example, 3 items with 1 failure give createdCount 2, failedCount 1 and status
                // "partial".
                result.Status = failed.Count > 0 ? "partial" : "ok";
                return result;
            });
        }

        /// <summary>
        /// Updates one tag found through the tag resolver, returning summaries from before and
        /// after the writes.
        /// </summary>
        public BridgeResult UpdateTag(BridgeCommandRequest request)
        {
            return RunTagCommand(request, "TIA_UPDATE_TAG", context =>
            {
                if (!Confirmed(request))
                    return ConfirmationRequired("update-tag", "Updating a PLC tag modifies the open TIA project and requires confirm=true.");
                var target = ResolveTagTarget(context.Project, request);
                if (!target.Ok)
                    return target.Error;
                var newName = request.Get("new-name");
                // Name is written only where this engineering API exposes a public setter for it.
                if (newName != null && target.Object.GetType().GetProperty("Name")?.GetSetMethod() == null)
                    return BridgeResult.Failure("update-tag", "TIA_TAG_RENAME_NOT_SUPPORTED", "This engineering API exposes PlcTag.Name read-only; the tag was not changed.", new { path = target.Path, newName }, "failed");
                // before is captured ahead of any setter, so it shows the tag exactly as resolved.
                var before = SummarizeTag(target.Object, target.Path);
                SetStringPropertyIfProvided(target.Object, "Name", newName);
                // The address goes first: the host refuses a malformed one before anything else is written.
                SetStringPropertyIfProvided(target.Object, "LogicalAddress", request.Get("logical-address") ?? request.Get("address"));
                // The setters run one after another with no rollback. If a later one throws, the
                // earlier writes stay in the project and RunTagCommand reports the failure.
                SetStringPropertyIfProvided(target.Object, "DataTypeName", request.Get("data-type") ?? request.Get("data-type-name"));
                SetBoolPropertyIfProvided(target.Object, "ExternalAccessible", request.Get("external-accessible"));
                SetBoolPropertyIfProvided(target.Object, "ExternalVisible", request.Get("external-visible"));
                SetBoolPropertyIfProvided(target.Object, "ExternalWritable", request.Get("external-writable"));
                var applied = new Dictionary<string, object>();
                var skipped = new Dictionary<string, string>();
                // The comment goes through the multilingual-text helper, and skipped is returned
                // in the result to show what that write could not apply.
                SetOptionalPlainMultilingualText(target.Object, "Comment", request.Get("comment"), applied, skipped);
                // after is summarized under the parent path joined with the current Name, so a
                // rename to Tag2 shows the path ending in Tag2.
                var after = SummarizeTag(target.Object, CombinePath(ParentPath(target.Path), GetStringProperty(target.Object, "Name")));
                return TagResult(request, context, "PlcTag DataTypeName/LogicalAddress/External*/Comment", new { before, after, skipped });
            });
        }

        public BridgeResult DeleteTag(BridgeCommandRequest request)
        {
            return RunTagCommand(request, "TIA_DELETE_TAG", context =>
            {
                if (!Confirmed(request))
                    return DeleteConfirmationRequired("delete-tag");
                // Nothing is written when the tag cannot be resolved, because the resolver's error
                // is returned first.
                var target = ResolveTagTarget(context.Project, request);
                if (!target.Ok)
                    return target.Error;
                // The summary is taken before Delete so the result can describe the removed tag.
                var deleted = SummarizeTag(target.Object, target.Path);
                DeleteEngineeringObject(target.Object);
                return TagResult(request, context, "PlcTag.Delete()", new { deleted });
            });
        }

        public BridgeResult CreateUserConstant(BridgeCommandRequest request)
        {
            return RunTagCommand(request, "TIA_CREATE_USER_CONSTANT", context =>
            {
                if (!Confirmed(request))
                    return ConfirmationRequired("create-user-constant", "Creating a user constant modifies the open TIA project and requires confirm=true.");
                // Both constant-name and value are required, unlike the data type, which is set
                // only when given.
                var name = request.Get("constant-name");
                if (string.IsNullOrWhiteSpace(name))
                    return MissingOption("create-user-constant", "constant-name");
                var value = request.Get("value");
                if (string.IsNullOrWhiteSpace(value))
                    return MissingOption("create-user-constant", "value");
                var table = ResolveTagTableTarget(context.Project, request);
                if (!table.Ok)
                    return table.Error;
                // The constant is created by name only, and its data type and value are written
                // afterwards. A value the host rejects therefore leaves a constant with just its
                // name in the table.
                var constant = InvokeCreateByName(GetProperty(table.Object, "UserConstants"), name);
                SetStringPropertyIfProvided(constant, "DataTypeName", request.Get("data-type") ?? request.Get("data-type-name"));
                SetStringPropertyIfProvided(constant, "Value", value);
                return TagResult(request, context, "PlcTagTable.UserConstants.Create(name) + DataTypeName/Value", new { created = SummarizeUserConstant(constant, CombinePath(table.Path, GetStringProperty(constant, "Name"))) });
            });
        }

        public BridgeResult UpdateUserConstant(BridgeCommandRequest request)
        {
            return RunTagCommand(request, "TIA_UPDATE_USER_CONSTANT", context =>
            {
                if (!Confirmed(request))
                    return ConfirmationRequired("update-user-constant", "Updating a user constant modifies the open TIA project and requires confirm=true.");
                var target = ResolveUserConstantTarget(context.Project, request);
                if (!target.Ok)
                    return target.Error;
                var before = SummarizeUserConstant(target.Object, target.Path);
                // Unlike UpdateTag, no check for a public Name setter is made before a rename is
                // written.
                SetStringPropertyIfProvided(target.Object, "Name", request.Get("new-name"));
                SetStringPropertyIfProvided(target.Object, "DataTypeName", request.Get("data-type") ?? request.Get("data-type-name"));
                SetStringPropertyIfProvided(target.Object, "Value", request.Get("value"));
                // The path is rebuilt from the parent path and the Name read back, so a rename
                // shows up in after.
                var after = SummarizeUserConstant(target.Object, CombinePath(ParentPath(target.Path), GetStringProperty(target.Object, "Name")));
                return TagResult(request, context, "PlcUserConstant Name/DataTypeName/Value", new { before, after });
            });
        }

        public BridgeResult DeleteUserConstant(BridgeCommandRequest request)
        {
            return RunTagCommand(request, "TIA_DELETE_USER_CONSTANT", context =>
            {
                if (!Confirmed(request))
                    return DeleteConfirmationRequired("delete-user-constant");
                var target = ResolveUserConstantTarget(context.Project, request);
                if (!target.Ok)
                    return target.Error;
                // The constant is summarized before Delete so the result describes what was
                // removed.
                var deleted = SummarizeUserConstant(target.Object, target.Path);
                DeleteEngineeringObject(target.Object);
                return TagResult(request, context, "PlcUserConstant.Delete()", new { deleted });
            });
        }

        public BridgeResult ExportTagTableXml(BridgeCommandRequest request)
        {
            return RunTagCommand(request, "TIA_EXPORT_TAG_TABLE", context =>
            {
                // Export runs without confirm, but save-project=true still saves the project
                // through TagResult.
                var target = ResolveTagTableTarget(context.Project, request);
                if (!target.Ok)
                    return target.Error;
                // Without output-path the file goes to the temp folder and its content is returned inline.
                var file = ExportTableToFile(target.Object, request.Get("output-path"));
                // A missing output-path forces the content to be included whatever include-content
                // says, and the content is read only if the exported file exists.
                var includeContent = ParseBool(request.Get("include-content")) || string.IsNullOrWhiteSpace(request.Get("output-path"));
                return TagResult(request, context, "PlcTagTable.Export(FileInfo, ExportOptions.WithDefaults)", new { path = target.Path, outputPath = file.FullName, content = includeContent && File.Exists(file.FullName) ? File.ReadAllText(file.FullName) : null });
            });
        }

        public BridgeResult ImportTagTableXml(BridgeCommandRequest request)
        {
            // The XML file is checked before attaching, so a missing file fails without reaching
            // the host.
            var xmlPath = RequireExistingFile(request, "xml-path", "TIA_TAG_TABLE_XML_FILE_MISSING");
            if (!xmlPath.Ok)
                return xmlPath;
            return RunTagCommand(request, "TIA_IMPORT_TAG_TABLE", context =>
            {
                if (!Confirmed(request))
                    return ConfirmationRequired("import-tag-table-xml", "Importing tag table XML modifies the open TIA project and requires confirm=true.");
                var group = ResolveTagTableGroupTarget(context.Project, request);
                if (!group.Ok)
                    return group.Error;
                // The import option defaults to "Override", which replaces a same-named table of the group.
                var imported = ImportEngineeringObject(GetProperty(group.Group, "TagTables"), new FileInfo(xmlPath.Value), request.Get("import-option") ?? "Override");
                // SummarizeObject receives whatever the import returned, which may cover more than
                // one table.
                return TagResult(request, context, "PlcTagTableComposition.Import(FileInfo, ImportOptions.Override)", new { deviceName = group.DeviceName, containerPath = group.Path, tables = SummarizeObject(imported) });
            });
        }

        /// <summary>Attach, run, and turn exceptions into code_INVOCATION_FAILED (what the host threw) or code_FAILED.</summary>
        private BridgeResult RunTagCommand(BridgeCommandRequest request, string code, Func<ProjectContext, BridgeResult> body)
        {
            var context = _runtime.AttachAndGetOpenProject(request);
            // Errors use request.Command as the command name, so every failure from these bodies
            // is labelled with the incoming command.
            if (!context.Ok)
                return context.ToFailure(request.Command);
            try
            {
                // The body's result is returned as is, including failures the body built itself,
                // such as a missing confirmation.
                return body(context);
            }
            catch (TargetInvocationException exception)
            {
                // The code gets a suffix: TIA_CREATE_TAG becomes TIA_CREATE_TAG_INVOCATION_FAILED
                // for a host exception and TIA_CREATE_TAG_FAILED for any other.
                var inner = exception.InnerException ?? exception;
                return BridgeResult.Failure(request.Command, code + "_INVOCATION_FAILED", inner.Message, RuntimeDetails(request, inner), "failed");
            }
            catch (Exception exception)
            {
                return BridgeResult.Failure(request.Command, code + "_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

        /// <summary>The common envelope; saves the project first when save-project=true.</summary>
        private BridgeResult TagResult(BridgeCommandRequest request, ProjectContext context, string urn, object data)
        {
            // The save runs before the envelope is built. If Save throws, RunTagCommand reports a
            // failure even though the change itself was already made.
            var saved = ParseBool(request.Get("save-project"));
            if (saved)
                InvokeNoArg(context.Project, "Save");
            // schemaVersion is built from the command, e.g. create-tag gives
            // evdevik.tia-openness-bridge.create-tag.v1. urn names the API call for the reader.
            return BridgeResult.Success(request.Command, new { schemaVersion = "evdevik.tia-openness-bridge." + request.Command + ".v1", adapter = AdapterId, project = context.ProjectName, result = data, savedProject = saved, urn }, "ok");
        }

        /// <summary>Creates one tag, re-applies its address when the two-argument Create was used, and sets its comment.</summary>
        private object CreateTagFromItem(object tags, MethodInfo create, CreateTagItem item, string tablePath)
        {
            // BuildCreateTagArgs fits the item's name, type and address to the parameters of the
            // chosen Create overload.
            var tag = create.Invoke(tags, BuildCreateTagArgs(create, item.Name, item.DataType, item.LogicalAddress));
            if (tag == null)
                throw new InvalidOperationException("Tags.Create returned null.");
            // The address the tag ends up with is returned and compared below; a mismatch is
            // reported rather than thrown.
            var address = EnsureTagLogicalAddress(tag, item.LogicalAddress);
            var applied = new Dictionary<string, object>();
            var skipped = new Dictionary<string, string>();
            // A blank comment skips the write entirely, leaving skipped empty.
            if (!string.IsNullOrWhiteSpace(item.Comment))
                SetOptionalPlainMultilingualText(tag, "Comment", item.Comment, applied, skipped);
            // addressApplied compares the normalized strings case-insensitively, so a requested
            // "i0.0" matches a host value of "%I0.0".
            return new
            {
                tag = SummarizeTag(tag, CombinePath(tablePath, GetStringProperty(tag, "Name"))),
                // The host may write the address in its own form (%I0.0 for I0.0); only the '%' is ignored here.
                addressApplied = string.Equals(NormalizePlcAddress(address), NormalizePlcAddress(item.LogicalAddress), StringComparison.OrdinalIgnoreCase),
                skipped
            };
        }

        /// <summary>By constant-path (or object-path), else constant-name in the table the tag-table options resolve.</summary>
        private ResolvedObject ResolveUserConstantTarget(object project, BridgeCommandRequest request)
        {
            // A path takes precedence; constant-name and the table options are then ignored.
            var constantPath = request.Get("constant-path") ?? request.Get("object-path");
            if (!string.IsNullOrWhiteSpace(constantPath))
            {
                var resolved = ResolveEngineeringObject(project, constantPath);
                // A failed resolution passes through unchanged. A success of another kind, such as
                // a tag, becomes TIA_OBJECT_KIND_MISMATCH.
                if (!resolved.Ok || resolved.Kind == "user_constant")
                    return resolved;
                return ResolvedObject.Fail(BridgeResult.Failure(request.Command, "TIA_OBJECT_KIND_MISMATCH", "Resolved object is not a PLC user constant.", new { object_path = resolved.Path, kind = resolved.Kind }, "failed"));
            }
            var name = request.Get("constant-name");
            if (string.IsNullOrWhiteSpace(name))
                return ResolvedObject.Fail(MissingOption(request.Command, "constant-name"));
            var table = ResolveTagTableTarget(project, request);
            if (!table.Ok)
                return table;
            var constant = FindUserConstantInTable(table.Object, name);
            // A missing constant is reported under the command name resolve-user-constant, with
            // the table path that was searched.
            if (constant == null)
                return ResolvedObject.Fail(BridgeResult.Failure("resolve-user-constant", "TIA_USER_CONSTANT_NOT_FOUND", "PLC user constant was not found.", new { constant_name = name, table_path = table.Path }, "failed"));
            // The path is rebuilt from the table path and the Name the host reports, and the kind
            // is fixed as user_constant.
            return ResolvedObject.Success(constant, CombinePath(table.Path, GetStringProperty(constant, "Name")), "user_constant");
        }
    }
}
