/*
 * Runs project lifecycle commands and PLC tag-table CSV transfer against the TIA project that the
 * runtime attaches to, calling every Openness member through reflection. Each public command first
 * asks _runtime for the open project and returns its failure unchanged. It then checks options
 * and, for commands that change anything, confirm=true, makes the reflected call and wraps a
 * contract-versioned payload in BridgeResult. Where a TargetInvocationException is caught, it is
 * unwrapped so the callee's own message is reported. CompileBeforeDownload is a gate that compiles
 * the one matching PLC and refuses download unless the compile is proven clean. CSV export formats
 * rows through EscapeCsv; import rebuilds quoted multi-line records, parses them with ParseCsvLine
 * and validates every row before any tag is deleted or created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using EvdeVik.TiaOpennessBridge.Models;

namespace EvdeVik.TiaOpennessBridge.Private.Classic
{
    internal sealed partial class ClassicSingleDllAdapter : IPrivateTiaAdapter
    {
        /// <summary>
        /// Attaching happens before the confirmation check, so a missing portal or project is
        /// reported even when confirm is absent. Only after both does option validation start, and
        /// no file-system change happens until every check has passed.
        /// </summary>
        public BridgeResult SaveProjectAs(BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
                return context.ToFailure("save-project-as");

            try
            {
                if (!Confirmed(request))
                    return ConfirmationRequired("save-project-as", "Saving a TIA project copy requires confirm=true.");

                // The alias is used only when the primary option is null. An empty or blank
                // target-directory is not null, so it blocks the target-dir fallback and is then
                // rejected by the whitespace check below.
                string targetDirectory = request.Get("target-directory") ?? request.Get("target-dir");
                string targetName = request.Get("target-name") ?? request.Get("name");

                if (string.IsNullOrWhiteSpace(targetDirectory))
                    return MissingOption("save-project-as", "target-directory");
                if (string.IsNullOrWhiteSpace(targetName))
                    return MissingOption("save-project-as", "target-name");

                // A rooted directory is required so the copy's location does not depend on the
                // bridge process's current directory.
                if (!Path.IsPathRooted(targetDirectory))
                    return BridgeResult.Failure("save-project-as", "TIA_TARGET_DIRECTORY_NOT_ABSOLUTE", "Target directory must be an absolute path.", new { targetDirectory }, "failed");

                // Only the parent directory must already exist. The targetName folder beneath it
                // is left for SaveAs to create.
                if (!Directory.Exists(targetDirectory))
                    return BridgeResult.Failure("save-project-as", "TIA_TARGET_DIRECTORY_NOT_FOUND", "Target directory does not exist.", new { targetDirectory }, "failed");

                // For example, targetDirectory D:\Work and targetName Copy1 give D:\Work\Copy1,
                // which SaveAs receives as a DirectoryInfo.
                string target = Path.Combine(targetDirectory, targetName);

                // The lookup matches the exact single-parameter signature, so an overload with
                // other parameter types is never chosen. If the loaded assembly has no such
                // overload, a structured failure is returned instead of a null-reference
                // exception.
                MethodInfo saveAs = context.Project.GetType().GetMethod("SaveAs", new[] { typeof(DirectoryInfo) });
                if (saveAs == null)
                    return BridgeResult.Failure("save-project-as", "TIA_SAVE_AS_METHOD_NOT_FOUND", "Project.SaveAs(DirectoryInfo) was not found.", RuntimeDetails(request, null), "failed");

                // Any exception thrown inside SaveAs arrives wrapped in TargetInvocationException
                // and is handled by the first catch below.
                saveAs.Invoke(context.Project, new object[] { new DirectoryInfo(target) });

                // 投影实证不能只凭字符串拼接推断目标产物存在；这里回读文件系统。
                // 注意:TIA SaveAs 之后 Openness 会话仍绑定着原工程。
                string projectFile = Directory.Exists(target)
                    ? Directory.GetFiles(target, "*.ap??", SearchOption.AllDirectories).FirstOrDefault()
                    : null;

                // targetProjectFile is null when the target folder is missing or holds no file
                // matching the pattern; FirstOrDefault takes whichever match the search lists
                // first. sourceProject summarises the project the session is still bound to, not
                // the copy.
                return BridgeResult.Success("save-project-as", new
                {
                    contractVersion = "evdevik.tia-openness-bridge.save-project-as.v1",
                    adapterId = AdapterId,
                    sourceProject = ProjectSummary(context.Project),
                    targetDirectory = new DirectoryInfo(targetDirectory).FullName,
                    targetName,
                    targetPath = new DirectoryInfo(target).FullName,
                    targetProjectFile = projectFile,
                    invocationPath = "Project.SaveAs(DirectoryInfo)",
                    note = "Created a TIA project copy through Siemens TIA Openness Project.SaveAs. This command does not rebind the session to the copied project."
                }, "ok");
            }
            catch (TargetInvocationException exception)
            {
                // The inner exception carries SaveAs's own error text. It is preferred over
                // reflection's generic wrapper for both the message and the runtime details.
                return BridgeResult.Failure("save-project-as", "TIA_SAVE_AS_INVOCATION_FAILED", exception.InnerException?.Message ?? exception.Message, RuntimeDetails(request, exception.InnerException ?? exception), "failed");
            }
            catch (Exception exception)
            {
                // Catches failures raised outside the reflected call itself, such as one raised
                // while building the DirectoryInfo paths or reading the project summary.
                return BridgeResult.Failure("save-project-as", "TIA_SAVE_AS_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

        /// <summary>
        /// Follows the same order as SaveProjectAs: attach, then confirm, then validate the
        /// directory and name. Here archive-directory falls back to target-directory, and
        /// archive-name falls back to name.
        /// </summary>
        public BridgeResult ArchiveProject(BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
                return context.ToFailure("archive-project");

            try
            {
                if (!Confirmed(request))
                    return ConfirmationRequired("archive-project", "Archiving a TIA project requires confirm=true.");

                string archiveDirectory = request.Get("archive-directory") ?? request.Get("target-directory");
                string archiveName = request.Get("archive-name") ?? request.Get("name");
                if (string.IsNullOrWhiteSpace(archiveDirectory))
                    return MissingOption("archive-project", "archive-directory");
                if (string.IsNullOrWhiteSpace(archiveName))
                    return MissingOption("archive-project", "archive-name");
                if (!Path.IsPathRooted(archiveDirectory))
                    return BridgeResult.Failure("archive-project", "TIA_ARCHIVE_DIRECTORY_NOT_ABSOLUTE", "Archive directory must be an absolute path.", new { archiveDirectory }, "failed");
                if (!Directory.Exists(archiveDirectory))
                    return BridgeResult.Failure("archive-project", "TIA_ARCHIVE_DIRECTORY_NOT_FOUND", "Archive directory does not exist.", new { archiveDirectory }, "failed");

                // The optional save runs before the Archive method is looked up. If no matching
                // Archive method is found afterwards, the project has already been saved when the
                // failure is returned.
                if (ParseBool(request.Get("save-before-archive")))
                    InvokeNoArg(context.Project, "Save");

                // CanCallArchive decides which public method qualifies. The code below relies on
                // the chosen method taking the directory, the name and the mode enum as its first
                // three parameters.
                MethodInfo archive = context.Project.GetType().GetMethods()
                    .FirstOrDefault(CanCallArchive);
                if (archive == null)
                    return BridgeResult.Failure("archive-project", "TIA_ARCHIVE_METHOD_NOT_FOUND", "Project.Archive(DirectoryInfo,string,ProjectArchivationMode) was not found.", RuntimeDetails(request, null), "failed");

                // The mode enum type is known only through reflection, so ParseArchiveMode
                // converts the text using the method's third parameter type. When neither mode nor
                // archive-mode is given, "Compressed" is used.
                object mode = ParseArchiveMode(archive.GetParameters()[2].ParameterType, request.Get("mode") ?? request.Get("archive-mode") ?? "Compressed");
                // The argument order must match the parameter order checked by CanCallArchive:
                // directory, archive name, mode.
                archive.Invoke(context.Project, new object[] { new DirectoryInfo(archiveDirectory), archiveName, mode });

                return BridgeResult.Success("archive-project", new
                {
                    contractVersion = "evdevik.tia-openness-bridge.archive-project.v1",
                    adapterId = AdapterId,
                    sourceProject = ProjectSummary(context.Project),
                    archiveDirectory = new DirectoryInfo(archiveDirectory).FullName,
                    archiveName,
                    mode = Convert.ToString(mode),
                    savedBeforeArchive = ParseBool(request.Get("save-before-archive")),
                    invocationPath = "Project.Archive(DirectoryInfo,string,ProjectArchivationMode)",
                    note = "Archived the active TIA project through Siemens TIA Openness Project.Archive."
                }, "ok");
            }
            catch (TargetInvocationException exception)
            {
                // Unwraps the reflected Archive or Save failure so its own message is reported.
                return BridgeResult.Failure("archive-project", "TIA_ARCHIVE_INVOCATION_FAILED", exception.InnerException?.Message ?? exception.Message, RuntimeDetails(request, exception.InnerException ?? exception), "failed");
            }
            catch (Exception exception)
            {
                return BridgeResult.Failure("archive-project", "TIA_ARCHIVE_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }


        /// <summary>
        /// Refuses to lose edits silently. A modified project is closed only when the caller
        /// explicitly chooses to save it or to discard the changes, and the portal process is ended
        /// only on request.
        /// </summary>
        public BridgeResult CloseProject(BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
                return context.ToFailure("close-project");

            try
            {
                if (!Confirmed(request))
                    return ConfirmationRequired("close-project", "Closing a TIA project requires confirm=true.");

                // The summary is taken before Close so the receipt can still describe the project
                // after it has been closed.
                object before = ProjectSummary(context.Project);
                bool saveBeforeClose = ParseBool(request.Get("save-before-close"));
                bool discardUnsavedChanges = ParseBool(request.Get("discard-unsaved-changes"));
                bool closePortal = ParseBool(request.Get("close-portal"));
                // If GetProperty yields null, Convert.ToBoolean returns false, so a project whose
                // IsModified cannot be read is treated as unmodified and closes without needing
                // either flag.
                bool isModified = Convert.ToBoolean(GetProperty(context.Project, "IsModified"));

                // Example: isModified=true with both flags false returns this failure and makes no
                // change. With save-before-close true, the project is saved; if both flags are
                // true, saving wins because the discard flag only lifts this guard.
                if (isModified && !saveBeforeClose && !discardUnsavedChanges)
                    return BridgeResult.Failure(
                        "close-project",
                        "TIA_CLOSE_UNSAVED_DISCARD_CONFIRMATION_REQUIRED",
                        "The active TIA project has unsaved changes. Save them with the bridge CLI flag --save-before-close true, or discard them with --discard-unsaved-changes true (model-facing tool parameters: save_before_close / discard_unsaved_changes).",
                        new { sourceProject = before, isModified, saveBeforeClose, discardUnsavedChanges, suppressionOption = "discard-unsaved-changes=true" },
                        "failed");

                if (saveBeforeClose)
                {
                    InvokeNoArg(context.Project, "Save");
                }

                // Without a prior Save, Close drops any unsaved changes; the guard above has
                // already made sure the caller asked for that.
                InvokeNoArg(context.Project, "Close");

                // The inner call returns the portal's current process object and the outer call
                // disposes it. A null process throws InvalidOperationException, which the general
                // catch reports as TIA_CLOSE_PROJECT_FAILED even though the project is already
                // closed at that point.
                if (closePortal)
                {
                    InvokeNoArgWithResult(InvokeNoArgWithResult(context.Portal, "GetCurrentProcess") ?? throw new InvalidOperationException("TiaPortal.GetCurrentProcess() returned null after the project closed."), "Dispose");
                }

                // The note text is chosen in priority order: portal closed, then saved, then
                // modified and discarded, then plain close of an unmodified project.
                return BridgeResult.Success("close-project", new
                {
                    contractVersion = "evdevik.tia-openness-bridge.close-project.v1",
                    adapterId = AdapterId,
                    closedProject = before,
                    wasModified = isModified,
                    savedBeforeClose = saveBeforeClose,
                    discardedUnsavedChanges = discardUnsavedChanges,
                    portalClosed = closePortal,
                    tiaPortalProcessId = context.ProcessId,
                    invocationPath = closePortal ? "Project.Close() -> TiaPortal.GetCurrentProcess().Dispose()" : "Project.Close()",
                    note = closePortal
                        ? "Closed the active TIA project and then closed its exact Portal process through the Siemens-documented TiaPortal.GetCurrentProcess().Dispose() route."
                        : saveBeforeClose
                            ? "Saved and closed the active TIA project through Siemens TIA Openness."
                            : isModified
                                ? "Closed the active TIA project and explicitly discarded its unsaved changes."
                                : "Closed the unmodified active TIA project through Siemens TIA Openness Project.Close."
                }, "ok");
            }
            catch (TargetInvocationException exception)
            {
                return BridgeResult.Failure("close-project", "TIA_CLOSE_PROJECT_INVOCATION_FAILED", exception.InnerException?.Message ?? exception.Message, RuntimeDetails(request, exception.InnerException ?? exception), "failed");
            }
            catch (Exception exception)
            {
                return BridgeResult.Failure("close-project", "TIA_CLOSE_PROJECT_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

        /// <summary>
        /// Read-only navigation, so no confirmation is required. The target path is taken from
        /// object-path, then block-path, then device-name, then the first positional argument, and
        /// the first non-null value wins.
        /// </summary>
        public BridgeResult ShowInEditor(BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
                return context.ToFailure("show-in-editor");

            try
            {
                string requestedPath = request.Get("object-path")
                    ?? request.Get("block-path")
                    ?? request.Get("device-name")
                    ?? (request.Arguments.Count > 0 ? request.Arguments[0] : null);
                if (string.IsNullOrWhiteSpace(requestedPath))
                    return MissingOption("show-in-editor", "object-path");

                // A failed resolution already carries a complete BridgeResult, which is returned
                // unchanged.
                ResolvedObject resolved = ResolveEngineeringObject(context.Project, requestedPath);
                if (!resolved.Ok)
                    return resolved.Error;

                // The view option is passed through as given and may be null when the request
                // omits it.
                ShowObjectInEditor(resolved.Object, request.Get("view"));

                return BridgeResult.Success("show-in-editor", new
                {
                    contractVersion = "evdevik.tia-openness-bridge.show-in-editor.v1",
                    adapterId = AdapterId,
                    projectName = context.ProjectName,
                    objectPath = resolved.Path,
                    objectKind = resolved.Kind,
                    invocationPath = "IEngineeringObject.ShowInEditor or Device.ShowInEditor(View)",
                    note = "Requested the visible TIA Portal editor to navigate to the resolved object."
                }, "ok");
            }
            catch (TargetInvocationException exception)
            {
                return BridgeResult.Failure("show-in-editor", "TIA_SHOW_IN_EDITOR_INVOCATION_FAILED", exception.InnerException?.Message ?? exception.Message, RuntimeDetails(request, exception.InnerException ?? exception), "failed");
            }
            catch (Exception exception)
            {
                return BridgeResult.Failure("show-in-editor", "TIA_SHOW_IN_EDITOR_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }


        // 工业诚信:下载前强制编译为不可跳过的前置门。
        // 无论模型/上层是否请求编译,下载选项里有硬件/软件时,只要 compile 不能被验证成功,
        // download 就不得启动。
        private PreDownloadCompileResult CompileBeforeDownload(
            object project,
            string projectName,
            string deviceName,
            object options)
        {
            // The options value is turned into text and split on commas. For a flags enum,
            // ToString gives names such as "Hardware, Software", which become the entries Hardware
            // and Software after trimming; a null value yields no names.
            string[] requestedOptions = (Convert.ToString(options) ?? string.Empty)
                .Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(name => name.Trim())
                .ToArray();

            bool hardwareRequested = requestedOptions.Any(name => string.Equals(name, "Hardware", StringComparison.OrdinalIgnoreCase));
            // SoftwareOnlyChanges counts as a software request just as Software does, and all name
            // comparisons ignore case.
            bool softwareRequested = requestedOptions.Any(name => string.Equals(name, "Software", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "SoftwareOnlyChanges", StringComparison.OrdinalIgnoreCase));

            // Options that name neither hardware nor software are refused, because nothing the
            // compile gate could check would be downloaded.
            if (!hardwareRequested && !softwareRequested)
            {
                return PreDownloadCompileResult.Fail(BridgeResult.Failure(
                    "download-to-device",
                    "TIA_DOWNLOAD_OPTIONS_EMPTY",
                    "The selected DownloadOptions do not include hardware or software, so no meaningful download can be verified.",
                    new
                    {
                        projectName,
                        deviceName,
                        options = Convert.ToString(options)
                    },
                    "failed"));
            }

            // PLC software targets are matched to the download device by name, ignoring case.
            // Exactly one match is required: zero gives TIA_DOWNLOAD_PLC_NOT_FOUND and two or more
            // give TIA_DOWNLOAD_PLC_AMBIGUOUS.
            PlcSoftwareTarget[] candidates = EnumeratePlcSoftwares(project)
                .Where(plc => string.Equals(plc.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase))
                .ToArray();

            if (candidates.Length != 1)
            {
                return PreDownloadCompileResult.Fail(BridgeResult.Failure(
                    "download-to-device",
                    candidates.Length == 0 ? "TIA_DOWNLOAD_PLC_NOT_FOUND" : "TIA_DOWNLOAD_PLC_AMBIGUOUS",
                    "The resolved download device must map to exactly one PLC software target before download.",
                    new
                    {
                        projectName,
                        deviceName,
                        candidateCount = candidates.Length
                    },
                    "failed"));
            }

            // When hardware is requested, the whole device object is compiled; otherwise only the
            // PLC software is compiled. compileTargetKind records which of the two was used.
            object compilableTarget = hardwareRequested ? candidates[0].Device : candidates[0].Software;
            string compileTargetKind = hardwareRequested ? "device" : "plc_software";
            object compileResult = CompileObject(compilableTarget);
            // The assessment separates a compile that reported errors (ExplicitError) from one
            // whose success simply cannot be shown. Both outcomes block the download but produce
            // different error codes.
            EngineeringOperationResultAssessment assessment = AssessEngineeringOperationResult(compileResult);
            // The same compile summary is attached to the failure result and to the success
            // result, so the caller sees the evidence either way.
            var verifiedCompile = new
            {
                targetKind = compileTargetKind,
                deviceName,
                requestedDownloadOptions = Convert.ToString(options),
                result = SummarizeCompileResult(compileResult)
            };

            // Anything short of a verified success stops here, including a compile result that
            // cannot be read. The download is only allowed to proceed on a proven clean compile.
            if (!assessment.VerifiedSuccess)
            {
                return PreDownloadCompileResult.Fail(BridgeResult.Failure(
                    "download-to-device",
                    assessment.ExplicitError ? "TIA_PRE_DOWNLOAD_COMPILE_ERRORS" : "TIA_PRE_DOWNLOAD_COMPILE_UNVERIFIABLE",
                    assessment.ExplicitError
                        ? "Download was not started because the pre-download compile failed. " + assessment.FailureReason
                        : "Download was not started because a clean pre-download compile cannot be proven. " + assessment.FailureReason,
                    new
                    {
                        projectName,
                        verifiedCompile
                    },
                    "failed"));
            }

            // The success value carries the verified compile summary so the download command can
            // include it in its own receipt.
            return PreDownloadCompileResult.Success(verifiedCompile);
        }




        /// <summary>
        /// Exports a TIA Portal PLC tag table to CSV format.
        /// </summary>
        public BridgeResult ExportTagTableCsv(BridgeCommandRequest request)
        {
            // Export only reads the project, so no confirmation is requested. The table to read is
            // chosen by ResolveTagTableTarget from the request options.
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
                return context.ToFailure("export-tag-table-csv");

            try
            {
                ResolvedObject target = ResolveTagTableTarget(context.Project, request);
                if (!target.Ok)
                    return target.Error;

                string outputPath = request.Get("output-path");
                if (string.IsNullOrWhiteSpace(outputPath))
                    return MissingOption("export-tag-table-csv", "output-path");

                // Path.GetFullPath resolves a relative output path against the process's current
                // directory. Missing parent directories are created before writing.
                FileInfo outputFile = new FileInfo(Path.GetFullPath(outputPath));
                if (outputFile.Directory != null && !outputFile.Directory.Exists)
                    outputFile.Directory.Create();

                object tagTable = target.Object;
                // The rows are collected into an array before the StreamWriter opens, so an
                // exception while reading tags ends the command before an existing output file is
                // truncated. Name is read directly, while every other column goes through SafeGet.
                var rows = DynamicEnumerable(tagTable, "Tags").Select(tag => new
                {
                    Name = GetStringProperty(tag, "Name"),
                    DataTypeName = SafeGet(() => Convert.ToString(GetProperty(tag, "DataTypeName"))),
                    LogicalAddress = SafeGet(() => Convert.ToString(GetProperty(tag, "LogicalAddress"))),
                    Comment = SafeGet(() => ReadPlainMultilingualText(GetProperty(tag, "Comment"))),
                    ExternalAccessible = SafeGet(() => Convert.ToString(GetProperty(tag, "ExternalAccessible"))),
                    ExternalVisible = SafeGet(() => Convert.ToString(GetProperty(tag, "ExternalVisible"))),
                    ExternalWritable = SafeGet(() => Convert.ToString(GetProperty(tag, "ExternalWritable")))
                }).ToArray();

                // The separator may be more than one character. Only the text "UTF8" (in any case)
                // selects Encoding.UTF8, which makes StreamWriter write a byte order mark; any
                // other value, including "utf-8", selects Encoding.Default.
                string separator = request.Get("separator") ?? ",";
                string encodingName = request.Get("encoding") ?? "UTF8";
                Encoding encoding = encodingName.Equals("UTF8", StringComparison.OrdinalIgnoreCase) ? Encoding.UTF8 : Encoding.Default;

                // The second argument is false, so an existing file at the path is overwritten
                // rather than appended to.
                using (StreamWriter writer = new StreamWriter(outputFile.FullName, false, encoding))
                {
                    // Write header
                    writer.WriteLine("Name" + separator + "DataType" + separator + "Address" + separator + "Comment" + separator + "ExternalAccessible" + separator + "ExternalVisible" + separator + "ExternalWritable");

                    foreach (var row in rows)
                    {
                        // Fields are written in the same order as the header. Each one is escaped,
                        // and a null or empty value becomes an empty field.
                        writer.WriteLine(
                            EscapeCsv(row.Name, separator) + separator +
                            EscapeCsv(row.DataTypeName, separator) + separator +
                            EscapeCsv(row.LogicalAddress, separator) + separator +
                            EscapeCsv(row.Comment, separator) + separator +
                            EscapeCsv(row.ExternalAccessible, separator) + separator +
                            EscapeCsv(row.ExternalVisible, separator) + separator +
                            EscapeCsv(row.ExternalWritable, separator)
                        );
                    }
                }

                // tagCount equals the number of rows written below the header.
                return BridgeResult.Success("export-tag-table-csv", new
                {
                    contractVersion = "evdevik.tia-openness-bridge.export-tag-table-csv.v1",
                    adapterId = AdapterId,
                    projectName = context.ProjectName,
                    objectPath = target.Path,
                    outputPath = outputFile.FullName,
                    tagCount = rows.Length,
                    separator,
                    encoding = encodingName,
                    formatPath = "Manual CSV generation from PlcTagTable.Tags enumeration",
                    note = "Exported PLC tag table to CSV by reading tag properties through Siemens Openness and formatting manually."
                }, "ok");
            }
            catch (Exception exception)
            {
                // This command has a single catch, so a reflected-call failure is reported with
                // the TargetInvocationException's own message rather than the inner one.
                return BridgeResult.Failure("export-tag-table-csv", "TIA_TAG_TABLE_CSV_EXPORT_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

        /// <summary>
        /// Imports PLC tags from a TIA Portal CSV table export. Creates new tags for each row.
        /// </summary>
        public BridgeResult ImportTagTableCsv(BridgeCommandRequest request)
        {
            // Validate everything that needs no project BEFORE attaching / changing anything
            OptionValue csvOption = RequireExistingFile(request, "csv-path", "TIA_CSV_FILE_MISSING");
            // When the file check fails, the option value itself is returned as the command's
            // result.
            if (!csvOption.Ok)
                return csvOption;

            // This operation writes to the open TIA project and is reachable through public tool contracts,
            // so an explicit confirmation is required before any project state is read or attached.
            if (!Confirmed(request))
                return ConfirmationRequired("import-tag-table-csv", "Importing CSV tag table modifies the open TIA project and requires confirm=true.");

            // The project is attached only after the file and confirmation checks pass, so
            // rejected requests never touch the portal.
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
                return context.ToFailure("import-tag-table-csv");

            try
            {
                ResolvedObject target = ResolveTagTableTarget(context.Project, request);
                if (!target.Ok)
                    return target.Error;

                string separator = request.Get("separator") ?? ",";
                string encodingName = request.Get("encoding") ?? "UTF8";
                // The same "UTF8"-or-Default rule as export is applied when reading.
                // File.ReadAllLines still honours a byte order mark when it finds one.
                Encoding encoding = encodingName.Equals("UTF8", StringComparison.OrdinalIgnoreCase) ? Encoding.UTF8 : Encoding.Default;
                // "clear" (in any case) deletes every existing tag before creating new ones. Any
                // other value, including the default "append", only adds tags.
                string importMode = request.Get("import-mode") ?? "append";

                object tagTable = target.Object;
                // The Tags collection is fetched once and used both to find the Create method and
                // as the target of every Create call.
                object tags = GetProperty(tagTable, "Tags");

                // Validate the ENTIRE CSV before touching the table: a bad file must never destroy an existing table.
                // A physical line that ends inside quotes (odd quote count so far) continues on the next one.
                var records = new List<string>();
                foreach (string physical in File.ReadAllLines(csvOption.Value, encoding))
                {
                    // The quote count covers the whole record gathered so far. For example, the
                    // line A,Bool,"first has one quote, so the next line second",x is joined to it
                    // with "\n", and the two quotes then make the count even again. An escaped ""
                    // pair adds two quotes and leaves the parity unchanged.
                    if (records.Count > 0 && records[records.Count - 1].Count(ch => ch == '"') % 2 == 1)
                        records[records.Count - 1] += "\n" + physical;
                    else
                        records.Add(physical);
                }
                string[] lines = records.ToArray();
                // Only a file with no lines at all fails here. A file holding a single blank line
                // has one record and passes this check.
                if (lines.Length == 0)
                    return BridgeResult.Failure("import-tag-table-csv", "TIA_CSV_EMPTY", "CSV file is empty.", new { csvPath = csvOption.Value }, "failed");

                // Columns are found by header name, so their order does not matter, and a missing
                // column gets index -1. DataType/DataTypeName and Address/LogicalAddress are both
                // accepted, so a file written by ExportTagTableCsv can be read back with the same
                // separator.
                string[] headerCols = lines[0].Split(new[] { separator }, StringSplitOptions.None);
                int nameIdx = Array.FindIndex(headerCols, h => h.Trim().Equals("Name", StringComparison.OrdinalIgnoreCase));
                int dataTypeIdx = Array.FindIndex(headerCols, h => h.Trim().Equals("DataType", StringComparison.OrdinalIgnoreCase) || h.Trim().Equals("DataTypeName", StringComparison.OrdinalIgnoreCase));
                int addressIdx = Array.FindIndex(headerCols, h => h.Trim().Equals("Address", StringComparison.OrdinalIgnoreCase) || h.Trim().Equals("LogicalAddress", StringComparison.OrdinalIgnoreCase));
                int commentIdx = Array.FindIndex(headerCols, h => h.Trim().Equals("Comment", StringComparison.OrdinalIgnoreCase));
                int externalAccessibleIdx = Array.FindIndex(headerCols, h => h.Trim().Equals("ExternalAccessible", StringComparison.OrdinalIgnoreCase));
                int externalVisibleIdx = Array.FindIndex(headerCols, h => h.Trim().Equals("ExternalVisible", StringComparison.OrdinalIgnoreCase));
                int externalWritableIdx = Array.FindIndex(headerCols, h => h.Trim().Equals("ExternalWritable", StringComparison.OrdinalIgnoreCase));

                // Only Name and DataType are required. Address, Comment and the three External
                // columns are optional and are used only when present.
                if (nameIdx < 0 || dataTypeIdx < 0)
                    return BridgeResult.Failure("import-tag-table-csv", "TIA_CSV_INVALID_HEADER", "CSV header must contain 'Name' and 'DataType' columns. No project change was made.", new { header = string.Join(separator, headerCols) }, "failed");

                // Parse & validate every row BEFORE any destructive call (header-only / all-blank CSV refused too)
                var accepted = new List<(int Row, string Name, string DataType, string[] Cols)>();
                // This one list collects rows rejected during validation and rows that fail during
                // creation, so the receipt reports both kinds together.
                var skippedRows = new List<object>();
                // Row numbers are 1-based record numbers, counting the header as row 1. The
                // first data record is reported as row 2.
                for (int i = 1; i < lines.Length; i++)
                {
                    // Each entry is one record, a quoted field's line breaks kept inside it.
                    // Whitespace around the whole line is trimmed before parsing.
                    string line = lines[i].Trim();
                    // Blank records are skipped without an entry in skippedRows, so they never
                    // make the import partial.
                    if (string.IsNullOrEmpty(line)) continue;
                    string[] lineCols = ParseCsvLine(line, separator);
                    // The row must reach both required columns. With nameIdx 0 and dataTypeIdx 1,
                    // a record with the single field Motor1 has one column and is skipped as too
                    // few columns.
                    if (lineCols.Length <= Math.Max(nameIdx, dataTypeIdx))
                    {
                        skippedRows.Add(new { row = i + 1, reason = "too few columns" });
                        continue;
                    }
                    string name = lineCols[nameIdx].Trim();
                    string dataType = lineCols[dataTypeIdx].Trim();
                    // Both required values are checked after trimming, so a cell holding only
                    // spaces counts as empty.
                    if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(dataType))
                    {
                        skippedRows.Add(new { row = i + 1, reason = "empty Name or DataType" });
                        continue;
                    }
                    // The full column array is kept so the optional Address, Comment and External
                    // cells can be read during creation.
                    accepted.Add((i + 1, name, dataType, lineCols));
                }

                // Returns before any deletion when no row survived validation, for example a
                // header-only file or one whose data rows all lack Name or DataType.
                if (accepted.Count == 0)
                    return BridgeResult.Failure("import-tag-table-csv", "TIA_CSV_NO_USABLE_ROWS", "The CSV parsed but contained no usable tag rows. No project change was made.", new { csvPath = csvOption.Value, skippedRows }, "failed");

                // The Create method is resolved before the clear step, so a tag table without a
                // usable Create method is never emptied.
                MethodInfo createMethod = ResolveCreateTagMethod(tags);
                if (createMethod == null)
                    return BridgeResult.Failure("import-tag-table-csv", "TIA_TAG_CREATE_METHOD_NOT_FOUND", "Tags.Create(name,dataType,logicalAddress) was not found on the resolved tag table. No project change was made.", RuntimeDetails(request, null), "failed");

                int clearedCount = 0;
                if (importMode.Equals("clear", StringComparison.OrdinalIgnoreCase))
                {
                    // ToList takes a snapshot so tags can be deleted without changing the
                    // collection being enumerated. Delete runs outside the per-row try, so an
                    // exception here ends the command through the outer catch.
                    foreach (object tagToDelete in DynamicEnumerable(tagTable, "Tags").ToList())
                    {
                        InvokeNoArg(tagToDelete, "Delete");
                        clearedCount++;
                    }
                }

                int createdCount = 0;
                int commentsSet = 0;
                foreach (var row in accepted)
                {
                    try
                    {
                        // A missing Address column, or a row too short to reach it, gives an empty
                        // address.
                        string logicalAddress = addressIdx >= 0 && addressIdx < row.Cols.Length ? row.Cols[addressIdx].Trim() : string.Empty;
                        // BuildCreateTagArgs builds the argument array to fit the resolved Create
                        // method's parameters.
                        object createdTag = createMethod.Invoke(tags, BuildCreateTagArgs(createMethod, row.Name, row.DataType, logicalAddress));
                        if (createdTag == null)
                        {
                            skippedRows.Add(new { row = row.Row, name = row.Name, reason = "Tags.Create returned null" });
                            continue;
                        }

                        // A non-blank address is passed to EnsureTagLogicalAddress after creation
                        // as well as to Create.
                        if (!string.IsNullOrWhiteSpace(logicalAddress))
                            EnsureTagLogicalAddress(createdTag, logicalAddress);

                        // Comment / External* columns are optional: applied only when present in the CSV.
                        if (commentIdx >= 0 && commentIdx < row.Cols.Length && !string.IsNullOrWhiteSpace(row.Cols[commentIdx]))
                        {
                            var commentApi = new Dictionary<string, object>();
                            var commentSetter = new Dictionary<string, string>();
                            // commentsSet goes up only when the helper has recorded a Comment
                            // entry in commentApi, not merely because the cell was non-blank.
                            SetOptionalPlainMultilingualText(createdTag, "Comment", row.Cols[commentIdx].Trim(), commentApi, commentSetter);
                            if (commentApi.ContainsKey("Comment")) commentsSet++;
                        }
                        // A blank or missing cell leaves the property as Create set it; the same
                        // rule applies to ExternalVisible and ExternalWritable below.
                        if (externalAccessibleIdx >= 0 && externalAccessibleIdx < row.Cols.Length && !string.IsNullOrWhiteSpace(row.Cols[externalAccessibleIdx]))
                            SetBoolPropertyIfProvided(createdTag, "ExternalAccessible", row.Cols[externalAccessibleIdx].Trim());
                        if (externalVisibleIdx >= 0 && externalVisibleIdx < row.Cols.Length && !string.IsNullOrWhiteSpace(row.Cols[externalVisibleIdx]))
                            SetBoolPropertyIfProvided(createdTag, "ExternalVisible", row.Cols[externalVisibleIdx].Trim());
                        if (externalWritableIdx >= 0 && externalWritableIdx < row.Cols.Length && !string.IsNullOrWhiteSpace(row.Cols[externalWritableIdx]))
                            SetBoolPropertyIfProvided(createdTag, "ExternalWritable", row.Cols[externalWritableIdx].Trim());

                        // A row is counted only after every update succeeds. If a Comment or
                        // External update throws after Create succeeded, the row goes into
                        // skippedRows and is not counted, but the created tag stays in the table.
                        createdCount++;
                    }
                    catch (TargetInvocationException exception)
                    {
                        // A failure in one row is recorded with its row number and name, and the
                        // loop moves on to the next row.
                        skippedRows.Add(new { row = row.Row, name = row.Name, reason = exception.InnerException?.Message ?? exception.Message });
                    }
                    catch (Exception exception)
                    {
                        skippedRows.Add(new { row = row.Row, name = row.Name, reason = exception.Message });
                    }
                }

                // The save runs after all rows are processed, whether or not some were skipped.
                if (ParseBool(request.Get("save-project")))
                    InvokeNoArg(context.Project, "Save");

                // Any skipped row makes the result partial, including rows rejected during
                // validation such as one with an empty Name.
                bool partialImport = skippedRows.Count > 0;
                BridgeResult result = BridgeResult.Success("import-tag-table-csv", new
                {
                    contractVersion = "evdevik.tia-openness-bridge.import-tag-table-csv.v1",
                    adapterId = AdapterId,
                    projectName = context.ProjectName,
                    targetTagTablePath = target.Path,
                    csvPath = csvOption.Value,
                    importMode,
                    clearedCount,
                    createdCount,
                    skippedCount = skippedRows.Count,
                    skippedRows,
                    commentsApplied = commentsSet,
                    formatPath = "Manual CSV parsing (validate-first) + PlcTagTable.Tags.Create + Comment/External* columns; clear happens only after the CSV proves usable",
                    note = partialImport
                        ? "PARTIAL import: some rows failed (see skippedRows). clearedCount tags were deleted before the import; the table now holds exactly the created rows."
                        : "Imported PLC tags from CSV using Siemens Openness Tags.Create() API. Required confirm=true."
                }, partialImport ? "partial" : "ok");

                // 成功但有跳行:把跳过的行号与原因抬为结构化问题项,模型/人工一眼可见(而非埋在长回执里)
                if (partialImport)
                {
                    // The skip count is also raised as a warning issue, so callers see it without
                    // having to read the payload.
                    result.Issues.Add(new BridgeIssue
                    {
                        Id = "csv_rows_skipped",
                        Severity = "warning",
                        Title = "部分 CSV 行未导入",
                        Detail = string.Format("created={0}, skipped={1}, clearedBeforeImport={2}", createdCount, skippedRows.Count, clearedCount),
                        Action = "查看 skippedRows 的行号与原因;clear 模式下旧表已删除,表内现状=本次成功行。"
                    });
                }
                return result;
            }
            catch (Exception exception)
            {
                return BridgeResult.Failure("import-tag-table-csv", "TIA_TAG_TABLE_CSV_IMPORT_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }


        /// <summary>
        /// A field is quoted when it contains the separator, a quote, CR or LF, and inner quotes
        /// are doubled. For example, say "hi", ok with a comma separator becomes "say ""hi"", ok".
        /// Null and empty values both become an empty field.
        /// </summary>
        private string EscapeCsv(string value, string separator)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            if (value.Contains(separator) || value.Contains("\"") || value.Contains("\n") || value.Contains("\r"))
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }

        /// <summary>
        /// Splits one record by walking it character by character and tracking whether the position
        /// is inside quotes; the separator may have several characters. For example, "a,b",c gives
        /// the two fields a,b and c. The result always has at least one field: an empty line gives
        /// one empty field, and a trailing separator gives a trailing empty field.
        /// </summary>
        private string[] ParseCsvLine(string line, string separator)
        {
            var result = new List<string>();
            var currentValue = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '\"')
                {
                    // A doubled quote counts as a literal quote only inside a quoted field;
                    // anywhere else a quote just switches the quoted state.
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '\"')
                    {
                        currentValue.Append('\"');
                        i++; // skip escaped quote
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                }
                else if (!inQuotes && i + separator.Length <= line.Length && line.Substring(i, separator.Length) == separator)
                {
                    // A separator ends the current field only outside quotes; inside quotes it is
                    // kept as part of the text.
                    result.Add(currentValue.ToString());
                    currentValue.Clear();
                    // The loop's own i++ moves past the last separator character, so only Length -
                    // 1 is added here.
                    i += separator.Length - 1; // skip separator chars
                }
                else
                {
                    currentValue.Append(c);
                }
            }
            // The last field is added after the loop because no separator follows it.
            result.Add(currentValue.ToString());
            return result.ToArray();
        }

        /// <summary>
        /// Sets a property only when a public property with exactly that name exists and can be
        /// written. Any exception from the lookup or the assignment is caught and ignored.
        /// </summary>
        private void SafeSet(object target, string propertyName, string value)
        {
            try
            {
                PropertyInfo prop = target.GetType().GetProperty(propertyName);
                if (prop != null && prop.CanWrite)
                    prop.SetValue(target, value);
            }
            catch { /* Silently skip if property cannot be set */ }
        }

        /// <summary>
        /// Confirmation is checked before any runtime call, because starting the portal may launch
        /// a new process. No project is opened, created or modified by this command.
        /// </summary>
        public BridgeResult EnsurePortal(BridgeCommandRequest request)
        {
            if (!Confirmed(request))
                return ConfirmationRequired("ensure-portal", "Ensuring a TIA Portal is running may start a new TIA Portal process and requires confirm=true.");

            BridgeResult started = _runtime.StartOrAttachPortal(request, out object portal, out var processId, out var portalAction, false, true);
            // When the start-or-attach step fails or yields no portal object, the runtime's own
            // result is returned as is.
            if (!started.Ok || portal == null)
                return started;

            // portalActionEffect is derived from the action the runtime reported, and
            // tiaPortalProcessId is the process id from that same call.
            return BridgeResult.Success("ensure-portal", new
            {
                contractVersion = "evdevik.tia-openness-bridge.ensure-portal.v1",
                adapterId = AdapterId,
                apiLayout = ApiLayout,
                version = Version,
                tiaPortalProcessId = processId,
                portalAction,
                portalActionEffect = DeriveEnsurePortalAction(portalAction),
                gatingPath = "TiaPortal.GetProcesses+Attach, adopting a same-version Portal still booting, or new TiaPortal(WithUserInterface) only when no same-version Portal is visible at all",
                note = "A TIA Portal process is now attached (or was just started) through local Siemens.Engineering.dll. No project was opened, created, or modified."
            }, "ok");
        }
    }
}
