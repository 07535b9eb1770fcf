/*
 * Adds commands that export and import PLC force tables, create global and instance data blocks,
 * and create nested block, type and tag-table groups in an open TIA project, calling Openness
 * members through reflection. Each public command attaches to the open project first, checks its
 * options and confirmation flags, resolves a target group or object, and then invokes the Openness
 * call. It can then show the result in the editor or save the project, and it returns a
 * BridgeResult whose payload carries a schema id. The DB commands try a direct composition create
 * method first. If that is missing or rejected, they write an external source file, generate
 * blocks from it, delete the source and look the new block up by name in the root block group.
 * Exceptions raised inside invoked members arrive wrapped in TargetInvocationException, and each
 * command reports the inner message instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using EvdeVik.TiaOpennessBridge.Models;

namespace EvdeVik.TiaOpennessBridge.Private.Classic
{
    internal sealed partial class ClassicSingleDllAdapter : IPrivateTiaAdapter
    {
        /// <summary>
        /// Read-only command: unlike the other commands here it asks for no confirm flag, because
        /// it only writes a file from an existing force table.
        /// </summary>
        public BridgeResult ExportForceTableXml(BridgeCommandRequest request)
        {
            // Attaching runs outside the try block, so attach failures are reported through
            // ToFailure with this command's stage name and never reach the catch clauses below.
            var project = _runtime.AttachAndGetOpenProject(request);
            if (!project.Ok)
            {
                return project.ToFailure("export-force-table-xml");
            }

            try
            {
                // The resolved target carries the table object, its device name and its logical
                // path; when resolution fails, its prepared Error result is returned unchanged.
                var target = ResolveForceTable(project.Project, request);
                if (!target.Ok)
                {
                    return target.Error;
                }

                // The raw output-path option, which may be null, is handed to ExportTableToFile;
                // the FileInfo it returns is the only record of where the XML went.
                var outputPath = ExportTableToFile(target.Object, request.Get("output-path"));
                // XML text goes into the payload when include-content is true or when no
                // output-path was given, so a caller that chose no file still gets the document
                // inline. Example: output-path absent and include-content absent gives
                // includeContent true; output-path set and include-content absent gives false.
                var includeContent = ParseBool(request.Get("include-content")) || string.IsNullOrWhiteSpace(request.Get("output-path"));
                // The file is read back only if it exists after the export; otherwise xml is null
                // even when content was requested.
                return BridgeResult.Success("export-force-table-xml", new
                {
                    schema = "evdevik.tia-openness-bridge.export-force-table-xml.v1",
                    adapter = AdapterId,
                    project = project.ProjectName,
                    device = target.DeviceName,
                    logicalPath = target.Path,
                    xmlPath = outputPath.FullName,
                    xml = includeContent && outputPath.Exists
                        ? File.ReadAllText(outputPath.FullName)
                        : null,
                    apiMethod = "PlcForceTable.Export(FileInfo, ExportOptions.WithDefaults)",
                    note = "Exported a real TIA force table XML/SimaticML document. No online force action was executed."
                }, "ok");
            }
            catch (TargetInvocationException exception)
            {
                // Reflection wraps exceptions thrown by invoked Openness members, so the inner
                // exception's message and details are reported when present. This clause has to
                // stay ahead of catch (Exception), which would otherwise catch it first.
                return BridgeResult.Failure(
                    "export-force-table-xml",
                    "TIA_EXPORT_FORCE_TABLE_INVOCATION_FAILED",
                    exception.InnerException == null ? exception.Message : exception.InnerException.Message,
                    RuntimeDetails(request, exception.InnerException ?? exception),
                    "failed");
            }
            catch (Exception exception)
            {
                return BridgeResult.Failure("export-force-table-xml", "TIA_EXPORT_FORCE_TABLE_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

        public BridgeResult ImportForceTableXml(BridgeCommandRequest request)
        {
            // The file check runs before attaching, so a missing XML file fails without touching
            // TIA. The result it returns is both the failure to send back and, on success, the
            // holder of the path in Value.
            var xmlPath = RequireExistingFile(request, "xml-path", "TIA_FORCE_TABLE_XML_FILE_MISSING");
            if (!xmlPath.Ok)
            {
                return xmlPath;
            }

            var project = _runtime.AttachAndGetOpenProject(request);
            if (!project.Ok)
            {
                return project.ToFailure("import-force-table-xml");
            }

            try
            {
                // Two separate gates are needed, confirm and force-table-confirm; either one
                // missing returns before any project change.
                if (!Confirmed(request))
                {
                    return ConfirmationRequired("import-force-table-xml", "Importing force table XML modifies the open TIA project and requires confirm=true.");
                }
                if (!ParseBool(request.Get("force-table-confirm")))
                {
                    return BridgeResult.Failure(
                        "import-force-table-xml",
                        "TIA_FORCE_TABLE_CONFIRMATION_REQUIRED",
                        "Force table import requires force-table-confirm=true because force tables can later affect real outputs when activated online.",
                        new { required = "confirm=true, force-table-confirm=true" },
                        "failed");
                }

                // The import target is a watch/force table group, not a table, and the XML is
                // imported into that group's ForceTables collection.
                var target = ResolveWatchForceGroupTarget(project.Project, request);
                if (!target.Ok)
                {
                    return target.Error;
                }

                var collection = GetProperty(target.Group, "ForceTables");
                // When import-option is absent, "Override" is passed, so the default replaces an
                // existing table of the same name rather than failing.
                var imported = ImportEngineeringObject(collection, new FileInfo(xmlPath.Value), request.Get("import-option") ?? "Override");
                // Showing in the editor and saving are both optional and run only after a
                // successful import. Save persists the whole project, not just the imported table.
                if (ParseBool(request.Get("show-in-editor")))
                {
                    ShowObjectsInEditor(imported);
                }
                if (ParseBool(request.Get("save-project")))
                {
                    InvokeNoArg(project.Project, "Save");
                }

                // savedProject echoes the request flag; a failing Save would have thrown into the
                // catch clauses, so reaching here with the flag set means Save returned.
                return BridgeResult.Success("import-force-table-xml", new
                {
                    schema = "evdevik.tia-openness-bridge.import-force-table-xml.v1",
                    adapter = AdapterId,
                    project = project.ProjectName,
                    device = target.DeviceName,
                    logicalPath = target.Path,
                    imported = SummarizeObject(imported),
                    savedProject = ParseBool(request.Get("save-project")),
                    apiMethod = "PlcForceTableComposition.Import(FileInfo, ImportOptions.Override)",
                    note = "Imported a real TIA force table XML/SimaticML document. No online force action was executed by this command."
                }, "ok");
            }
            catch (TargetInvocationException exception)
            {
                return BridgeResult.Failure(
                    "import-force-table-xml",
                    "TIA_IMPORT_FORCE_TABLE_INVOCATION_FAILED",
                    exception.InnerException == null ? exception.Message : exception.InnerException.Message,
                    RuntimeDetails(request, exception.InnerException ?? exception),
                    "failed");
            }
            catch (Exception exception)
            {
                return BridgeResult.Failure("import-force-table-xml", "TIA_IMPORT_FORCE_TABLE_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

        /// <summary>
        /// Creates a global DB in a resolved block group. It uses CreateGlobalDB when the
        /// composition type exposes it, and otherwise uses the external-source fallback, which
        /// supports only auto-numbering and only the PLC root block group.
        /// </summary>
        public BridgeResult CreateGlobalDb(BridgeCommandRequest request)
        {
            var project = _runtime.AttachAndGetOpenProject(request);
            if (!project.Ok)
            {
                return project.ToFailure("create-global-db");
            }

            try
            {
                if (!Confirmed(request))
                {
                    return ConfirmationRequired("create-global-db", "Creating a global DB modifies the open TIA project and requires confirm=true.");
                }

                // db-name takes precedence; name is used only when db-name is absent.
                var dbName = request.Get("db-name") ?? request.Get("name");
                if (string.IsNullOrWhiteSpace(dbName))
                {
                    return MissingOption("create-global-db", "db-name");
                }

                var target = ResolveBlockGroupTarget(project.Project, request);
                if (!target.Ok)
                {
                    return target.Error;
                }

                // The duplicate check runs by name in the target group's Blocks composition before
                // anything is created, so an existing block fails with TIA_BLOCK_ALREADY_EXISTS
                // instead of a TIA error.
                var collection = GetProperty(target.Group, "Blocks");
                if (FindBlockInComposition(collection, dbName) != null)
                {
                    return BridgeResult.Failure(
                        "create-global-db",
                        "TIA_BLOCK_ALREADY_EXISTS",
                        "A PLC block with the requested DB name already exists in the target block group.",
                        new { dbName = dbName, path = target.Path },
                        "failed");
                }

                // Auto-numbering applies when auto-number is true, when db-number is missing or
                // blank, or when db-number is exactly the text "0". Example: db-number "5" with no
                // auto-number gives a fixed number 5; db-number "0" gives auto-numbering. Any
                // other spelling takes the fixed-number path.
                var autoNumber = ParseBool(request.Get("auto-number")) || string.IsNullOrWhiteSpace(request.Get("db-number")) || request.Get("db-number") == "0";
                var number = ParseInt(request.Get("db-number"), 0);
                // The direct route exists only if some public method on the composition's runtime
                // type passes CanCallCreateGlobalDb; a null here switches to the external-source
                // fallback.
                var createMethod = collection.GetType().GetMethods().FirstOrDefault(CanCallCreateGlobalDb);

                object created;
                string creationMethod;
                string sourcePath = null;
                bool? cleanup = null;
                string cleanupError = null;
                object compileResult = null;
                if (createMethod != null)
                {
                    // Arguments are name, auto flag and number. When auto-numbering, 1 is passed
                    // as the number, and the requested number is passed only for fixed numbering.
                    created = createMethod.Invoke(collection, new object[] { dbName, autoNumber, autoNumber ? 1 : number });
                    if (created == null)
                    {
                        return BridgeResult.Failure("create-global-db", "TIA_CREATE_GLOBAL_DB_RETURNED_NULL", "CreateGlobalDB returned null.", RuntimeDetails(request, null), "failed");
                    }
                    creationMethod = "PlcBlockComposition.CreateGlobalDB(name,isAutoNumbered,number)";
                    // The direct route compiles with CompileObject, while the fallback uses
                    // CompileGeneratedObjectsWithResult; both results go into compileResult for
                    // the payload.
                    if (ParseBool(request.Get("compile")))
                    {
                        compileResult = CompileObject(created);
                    }
                }
                else
                {
                    // The fallback cannot set a DB number, so a fixed-number request fails here
                    // rather than quietly receiving an automatic one.
                    if (!autoNumber)
                    {
                        return BridgeResult.Failure(
                            "create-global-db",
                            "TIA_CREATE_GLOBAL_DB_FIXED_NUMBER_NOT_SUPPORTED_BY_FALLBACK",
                            "This local V18 PublicAPI does not expose PlcBlockComposition.CreateGlobalDB, and the verified ExternalSource DATA_BLOCK fallback does not claim fixed DB-number assignment. Use auto-number=true or provide/import a real TIA XML/SimaticML DB document.",
                            new { requestedNumber = number, availableMethods = DescribeCreateMethods(collection), fallback = "ExternalSource DATA_BLOCK + GenerateBlocksFromSource" },
                            "failed");
                    }

                    // The generated DB lands in the PLC root block group, so any nested target
                    // path is rejected before a source file is written.
                    if (!IsRootPlcGroupPath(target.Path, target.DeviceName, "Blocks"))
                    {
                        return BridgeResult.Failure(
                            "create-global-db",
                            "TIA_CREATE_GLOBAL_DB_DIRECT_API_NOT_AVAILABLE_FOR_GROUP",
                            "This local V18 PublicAPI does not expose PlcBlockComposition.CreateGlobalDB. The verified fallback is ExternalSource DATA_BLOCK generation, which creates the DB in the PLC root block group and cannot honestly target a nested block group.",
                            new { path = target.Path, availableMethods = DescribeCreateMethods(collection), fallback = "ExternalSource DATA_BLOCK + GenerateBlocksFromSource" },
                            "failed");
                    }

                    // The PLC software is matched to the target's device name without regard to
                    // case.
                    var plc = EnumeratePlcSoftwares(project.Project).FirstOrDefault(item => string.Equals(item.DeviceName, target.DeviceName, StringComparison.OrdinalIgnoreCase));
                    if (plc == null)
                    {
                        return BridgeResult.Failure("create-global-db", "TIA_TARGET_PLC_NOT_FOUND", "The requested PLC software target was not found.", new { device = target.DeviceName }, "failed");
                    }

                    // The DB source text comes from source-text, then db-source-text; both may be
                    // absent, and the writer then gets null.
                    sourcePath = WriteGlobalDbExternalSourceFile(dbName, request.Get("source-text") ?? request.Get("db-source-text"));
                    // The external-source name combines a prefix, the sanitised DB name and the
                    // current UTC time in milliseconds to keep repeated runs distinct. Example:
                    // dbName "Motor" at millisecond 123 gives "EvdeVik_Motor_DB_Source_123".
                    var groupName = "EvdeVik_" + SanitizeFileName(dbName) + "_DB_Source_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
                    var source = GenerateExternalSource(plc.Software, groupName, sourcePath, request);
                    // Deleting the source is best effort: a failure sets cleanup false and records
                    // the message, but the command continues because the DB may already exist.
                    // cleanup stays null on the direct route, so null in the payload means no
                    // fallback ran.
                    try
                    {
                        InvokeNoArg(source, "Delete");
                        cleanup = true;
                    }
                    catch (Exception cleanupException)
                    {
                        cleanup = false;
                        cleanupError = cleanupException.Message;
                    }

                    // The generated block is located by name in the same root Blocks collection,
                    // not from the generation call's result; if the name is absent, the command
                    // fails even though generation returned.
                    created = FindBlockInComposition(collection, dbName);
                    if (created == null)
                    {
                        return BridgeResult.Failure(
                            "create-global-db",
                            "TIA_CREATE_GLOBAL_DB_FALLBACK_BLOCK_NOT_FOUND",
                            "ExternalSource DATA_BLOCK generation completed, but the generated global DB could not be found in the PLC root block group.",
                            new { dbName = dbName, path = target.Path, sourcePath = sourcePath, fallback = "ExternalSource DATA_BLOCK + GenerateBlocksFromSource" },
                            "failed");
                    }

                    creationMethod = "PlcSoftware.ExternalSourceGroup.ExternalSources.CreateFromFile(DATA_BLOCK .db) + PlcExternalSource.GenerateBlocksFromSource(GenerateBlockOption)";
                    if (ParseBool(request.Get("compile")))
                    {
                        compileResult = CompileGeneratedObjectsWithResult(created);
                    }
                }

                // Editor display and saving run after either creation route and only when their
                // flags are true.
                if (ParseBool(request.Get("show-in-editor")))
                {
                    ShowObjectsInEditor(created);
                }
                if (ParseBool(request.Get("save-project")))
                {
                    InvokeNoArg(project.Project, "Save");
                }

                // fallbackSourcePath, fallbackCleanupDeleted and fallbackCleanupError stay null
                // when the direct route was used, which tells a caller which route ran.
                return BridgeResult.Success("create-global-db", new
                {
                    schema = "evdevik.tia-openness-bridge.create-global-db.v1",
                    adapter = AdapterId,
                    apiLayout = ApiLayout,
                    version = Version,
                    project = project.ProjectName,
                    device = target.DeviceName,
                    logicalPath = target.Path,
                    created = SummarizeCreatedGlobalDb(created, target.Path),
                    fallbackSourcePath = sourcePath,
                    fallbackCleanupDeleted = cleanup,
                    fallbackCleanupError = cleanupError,
                    requestedDb = new { name = dbName, requestedNumber = number, autoNumber = autoNumber },
                    compileResult = SummarizeCompileResult(compileResult),
                    shownInEditor = ParseBool(request.Get("show-in-editor")),
                    savedProject = ParseBool(request.Get("save-project")),
                    apiMethod = creationMethod,
                    note = "Created a real global DB block through Siemens TIA Openness."
                }, "ok");
            }
            catch (TargetInvocationException exception)
            {
                return BridgeResult.Failure(
                    "create-global-db",
                    "TIA_CREATE_GLOBAL_DB_INVOCATION_FAILED",
                    exception.InnerException == null ? exception.Message : exception.InnerException.Message,
                    RuntimeDetails(request, exception.InnerException ?? exception),
                    "failed");
            }
            catch (Exception exception)
            {
                return BridgeResult.Failure("create-global-db", "TIA_CREATE_GLOBAL_DB_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

        /// <summary>
        /// Creates an instance DB for a user-defined FB in the same block group. If TIA reports the
        /// FB inconsistent, it first compiles the owning PLC. It then tries CreateInstanceDB and
        /// falls back to an external source under the same auto-number and root-group limits as the
        /// global DB command.
        /// </summary>
        public BridgeResult CreateInstanceDb(BridgeCommandRequest request)
        {
            var project = _runtime.AttachAndGetOpenProject(request);
            if (!project.Ok)
            {
                return project.ToFailure("create-instance-db");
            }

            try
            {
                if (!Confirmed(request))
                {
                    return ConfirmationRequired("create-instance-db", "Creating an instance DB modifies the open TIA project and requires confirm=true.");
                }

                var dbName = request.Get("db-name") ?? request.Get("name");
                // The FB name is taken from fb-name, then instance-of, then instance-of-name, in
                // that order.
                var fbName = request.Get("fb-name") ?? request.Get("instance-of") ?? request.Get("instance-of-name");
                if (string.IsNullOrWhiteSpace(dbName))
                {
                    return MissingOption("create-instance-db", "db-name");
                }
                if (string.IsNullOrWhiteSpace(fbName))
                {
                    return MissingOption("create-instance-db", "fb-name");
                }
                // Names recognised by LooksLikeSystemFbName are rejected before any target lookup,
                // since only FBs found in the block group can be instantiated here.
                if (LooksLikeSystemFbName(fbName))
                {
                    return BridgeResult.Failure(
                        "create-instance-db",
                        "TIA_SYSTEM_FB_INSTANCE_DB_NOT_SUPPORTED",
                        "CreateInstanceDB resolves user-defined FBs in the project block group. System/library FB instance DBs such as TON/TOF/CTU are managed by TIA and are not exposed by this route.",
                        new { fbName = fbName, availableMethods = "CreateInstanceDB user-defined FB only" },
                        "failed");
                }

                var target = ResolveBlockGroupTarget(project.Project, request);
                if (!target.Ok)
                {
                    return target.Error;
                }

                var collection = GetProperty(target.Group, "Blocks");
                // As with global DBs, a name clash in the target group fails before the FB is
                // looked up or compiled.
                if (FindBlockInComposition(collection, dbName) != null)
                {
                    return BridgeResult.Failure(
                        "create-instance-db",
                        "TIA_BLOCK_ALREADY_EXISTS",
                        "A PLC block with the requested instance DB name already exists in the target block group.",
                        new { dbName = dbName, path = target.Path },
                        "failed");
                }

                // The FB must be in the same target group's Blocks composition; an FB in another
                // group or library is reported as not found.
                var fbBlock = FindBlockInComposition(collection, fbName);
                if (fbBlock == null)
                {
                    return BridgeResult.Failure(
                        "create-instance-db",
                        "TIA_INSTANCE_FB_NOT_FOUND",
                        "The requested user-defined FB was not found in the target block group. CreateInstanceDB does not instantiate library/system FBs.",
                        new { fbName = fbName, path = target.Path },
                        "failed");
                }

                // If TIA marks the FB inconsistent/uncompiled, compile its owning PLC first as a bounded prerequisite.
                string consistencyBeforeCompile = SafeGet(() => Convert.ToString(GetProperty(fbBlock, "IsConsistent")));
                // IsConsistent is read as text through SafeGet, so only the string False in any
                // case counts as inconsistent. A null or unreadable value lets creation go ahead
                // without the prerequisite compile.
                object prerequisiteCompileOutcome = null;
                string prerequisiteCompileStrategy = null;
                // Starting the after-compile value equal to the before value means the recheck
                // further down still sees False when no compile ran.
                string consistencyAfterCompile = consistencyBeforeCompile;
                // Here an absent compile option means true, so the prerequisite compile runs
                // unless compile is given and parses as false. The later compile of the created DB
                // runs only when compile is explicitly true.
                bool compileFbBeforeInstanceDb = request.Get("compile") == null || ParseBool(request.Get("compile"));
                if (string.Equals(consistencyBeforeCompile, "False", StringComparison.OrdinalIgnoreCase))
                {
                    if (compileFbBeforeInstanceDb)
                    {
                        try
                        {
                            var plc = EnumeratePlcSoftwares(project.Project)
                                .FirstOrDefault(item => string.Equals(item.DeviceName, target.DeviceName, StringComparison.OrdinalIgnoreCase));
                            if (plc == null)
                            {
                                return BridgeResult.Failure(
                                    "create-instance-db",
                                    "TIA_TARGET_PLC_NOT_FOUND",
                                    "The PLC software owning FB '" + fbName + "' was not found.",
                                    new { fbName = fbName, device = target.DeviceName, path = target.Path },
                                    "failed");
                            }

                            prerequisiteCompileStrategy = "compile owning PLC software, verify target FB consistency, then CreateInstanceDB";
                            // The whole owning PLC software is compiled, not the FB alone, so
                            // errors in other blocks can appear in this outcome.
                            prerequisiteCompileOutcome = CompilePlcSoftware(plc.Software);
                            // A null compiler result fails the command, because without it the
                            // FB's consistency cannot be shown.
                            if (prerequisiteCompileOutcome == null)
                            {
                                return BridgeResult.Failure(
                                    "create-instance-db",
                                    "TIA_INSTANCE_FB_COMPILE_RESULT_MISSING",
                                    "TIA returned no compiler result while preparing FB '" + fbName + "' for its instance DB, so consistency cannot be proven.",
                                    new { fbName = fbName, path = target.Path, strategy = prerequisiteCompileStrategy },
                                    "failed");
                            }

                            // Failure here needs both an unverified compile and an FB that still
                            // reads False. A compile with errors elsewhere that leaves this FB
                            // consistent lets creation continue, and the outcome is still
                            // reported.
                            var prerequisiteAssessment = AssessEngineeringOperationResult(prerequisiteCompileOutcome);
                            consistencyAfterCompile = SafeGet(() => Convert.ToString(GetProperty(fbBlock, "IsConsistent")));
                            if (!prerequisiteAssessment.VerifiedSuccess && string.Equals(consistencyAfterCompile, "False", StringComparison.OrdinalIgnoreCase))
                            {
                                return BridgeResult.Failure(
                                    "create-instance-db",
                                    "TIA_INSTANCE_FB_COMPILE_ERRORS",
                                    "FB '" + fbName + "' remains inconsistent after compiling its owning PLC: " + prerequisiteAssessment.FailureReason + ". Fix the FB or its already-landed dependencies; changing the instance-DB flag will not repair it.",
                                    new { fbName = fbName, path = target.Path, compileResult = SummarizeCompileResult(prerequisiteCompileOutcome), consistencyAfterCompile = consistencyAfterCompile, strategy = prerequisiteCompileStrategy },
                                    "failed");
                            }
                        }
                        catch (Exception compileException)
                        {
                            // This catch covers the PLC lookup, the compile and the consistency
                            // read, and reports the first inner exception's message when there is
                            // one.
                            return BridgeResult.Failure(
                                "create-instance-db",
                                "TIA_INSTANCE_FB_COMPILE_FAILED",
                                "Compiling the PLC software that owns FB '" + fbName + "' failed: " + (compileException.InnerException == null ? compileException.Message : compileException.InnerException.Message) + ". Fix the FB or its already-landed dependencies and retry from this instance-DB step.",
                                new { fbName = fbName, path = target.Path, strategy = prerequisiteCompileStrategy },
                                "failed");
                        }
                    }

                    // Revalidate after compile. If TIA still says the target FB is inconsistent, fail instead of creating the instance DB.
                    if (string.Equals(consistencyAfterCompile, "False", StringComparison.OrdinalIgnoreCase))
                    {
                        // When compile was disabled, the value after compile is still the original
                        // False, so an inconsistent FB always fails here. When compile ran, this
                        // catches an FB that still reads False after a verified compile.
                        var guidance = compileFbBeforeInstanceDb
                            ? "FB '" + fbName + "' remained inconsistent after its owning PLC was compiled. The FB interface/body or its already-landed dependencies are incomplete; fix that block and retry from this instance-DB step."
                            : "FB '" + fbName + "' is inconsistent and compile=false explicitly disabled the automatic compile. Omit compile or fix/compile the FB before creating its instance DB.";
                        return BridgeResult.Failure(
                            "create-instance-db",
                            "TIA_INSTANCE_FB_INCONSISTENT",
                            guidance,
                            new { fbName = fbName, path = target.Path, consistencyAfterCompile = consistencyAfterCompile, compileWasRequested = compileFbBeforeInstanceDb, strategy = prerequisiteCompileStrategy ?? "consistent FB -> CreateInstanceDB" },
                            "failed");
                    }
                }

                // Same auto-numbering rule as for global DBs: auto-number true, a blank db-number
                // or the exact text "0".
                var autoNumber = ParseBool(request.Get("auto-number")) || string.IsNullOrWhiteSpace(request.Get("db-number")) || request.Get("db-number") == "0";
                var number = ParseInt(request.Get("db-number"), 0);
                // A null here skips the direct call, leaves created null and goes straight to the
                // fallback.
                var createMethod = collection.GetType().GetMethods().FirstOrDefault(CanCallCreateInstanceDb);
                object created = null;
                string directCreateError = null;
                string sourcePath = null;
                bool? cleanup = null;
                string cleanupError = null;
                if (createMethod != null)
                {
                    // Only TargetInvocationException from the direct call is caught; its message
                    // is kept for the payload and the fallback is tried. Other exceptions
                    // propagate to the outer catch clauses.
                    try
                    {
                        // Arguments are name, auto flag, number (1 when auto-numbering) and the FB
                        // name the DB instantiates.
                        created = createMethod.Invoke(collection, new object[] { dbName, autoNumber, autoNumber ? 1 : number, fbName });
                    }
                    catch (TargetInvocationException directException)
                    {
                        directCreateError = directException.InnerException == null ? directException.Message : directException.InnerException.Message;
                        created = null;
                    }
                }

                string creationMethod;
                if (created != null)
                {
                    creationMethod = "PlcBlockComposition.CreateInstanceDB(name,isAutoNumbered,number,instanceOfName)";
                }
                else
                {
                    // As for global DBs, a fixed-number request fails here rather than silently
                    // getting the fallback's automatic number.
                    if (!autoNumber)
                    {
                        return BridgeResult.Failure(
                            "create-instance-db",
                            "TIA_CREATE_INSTANCE_DB_FIXED_NUMBER_NOT_SUPPORTED_BY_FALLBACK",
                            "The direct CreateInstanceDB route was unavailable or rejected, and the ExternalSource fallback cannot assign the requested fixed DB number. Use auto-number=true or a free db-number.",
                            new { requestedNumber = number, directCreateError = directCreateError, directMethodFound = createMethod != null, fallback = "ExternalSource DATA_BLOCK <FB> + GenerateBlocksFromSource" },
                            "failed");
                    }

                    // Fall back to ExternalSources under the PLC software, which only targets the PLC root block group.
                    if (!IsRootPlcGroupPath(target.Path, target.DeviceName, "Blocks"))
                    {
                        return BridgeResult.Failure(
                            "create-instance-db",
                            "TIA_CREATE_INSTANCE_DB_DIRECT_API_NOT_AVAILABLE_FOR_GROUP",
                            "The direct CreateInstanceDB route was unavailable or rejected, and the ExternalSource fallback creates the DB in the PLC root block group, not a nested group.",
                            new { path = target.Path, directCreateError = directCreateError, directMethodFound = createMethod != null, fallback = "ExternalSource DATA_BLOCK <FB> + GenerateBlocksFromSource" },
                            "failed");
                    }

                    var plc = EnumeratePlcSoftwares(project.Project).FirstOrDefault(item => string.Equals(item.DeviceName, target.DeviceName, StringComparison.OrdinalIgnoreCase));
                    if (plc == null)
                    {
                        return BridgeResult.Failure("create-instance-db", "TIA_TARGET_PLC_NOT_FOUND", "The requested PLC software target was not found.", new { device = target.DeviceName }, "failed");
                    }

                    // The instance DB source is built from the DB and FB names alone; unlike the
                    // global DB fallback, no caller-supplied source text is used.
                    sourcePath = WriteInstanceDbExternalSourceFile(dbName, fbName);
                    // Same naming scheme as the global fallback with an InstDB marker. Example:
                    // dbName "Conv1" at millisecond 123 gives "EvdeVik_Conv1_InstDB_Source_123".
                    var groupName = "EvdeVik_" + SanitizeFileName(dbName) + "_InstDB_Source_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
                    var source = GenerateExternalSource(plc.Software, groupName, sourcePath, request);
                    // Source deletion is again best effort; its outcome is reported in the payload
                    // and does not stop the command.
                    try
                    {
                        InvokeNoArg(source, "Delete");
                        cleanup = true;
                    }
                    catch (Exception cleanupException)
                    {
                        cleanup = false;
                        cleanupError = cleanupException.Message;
                    }

                    // The generated DB is looked up by name in the target collection, which the
                    // root-group check above makes the PLC root block group.
                    created = FindBlockInComposition(collection, dbName);
                    if (created == null)
                    {
                        return BridgeResult.Failure(
                            "create-instance-db",
                            "TIA_CREATE_INSTANCE_DB_FALLBACK_BLOCK_NOT_FOUND",
                            "ExternalSource instance-DB generation completed, but the generated instance DB was not found in the PLC root block group.",
                            new { dbName = dbName, fbName = fbName, sourcePath = sourcePath, directCreateError = directCreateError, fallback = "ExternalSource DATA_BLOCK <FB> + GenerateBlocksFromSource" },
                            "failed");
                    }

                    creationMethod = "PlcSoftware.ExternalSourceGroup.ExternalSources.CreateFromFile(DATA_BLOCK <FB> .db) + PlcExternalSource.GenerateBlocksFromSource(GenerateBlockOption)";
                }

                // Compiling the created DB needs compile explicitly true, and its result is
                // discarded; the payload's compiled field echoes the flag, not an outcome.
                if (ParseBool(request.Get("compile")))
                {
                    CompileObject(created);
                }
                if (ParseBool(request.Get("show-in-editor")))
                {
                    // Unlike the other commands, this passes the optional view option to
                    // ShowObjectInEditor for a single object.
                    ShowObjectInEditor(created, request.Get("view"));
                }
                if (ParseBool(request.Get("save-project")))
                {
                    InvokeNoArg(project.Project, "Save");
                }

                // The block summary path is the target group path joined with the created block's
                // actual Name as read back from TIA.
                return BridgeResult.Success("create-instance-db", new
                {
                    schema = "evdevik.tia-openness-bridge.create-instance-db.v1",
                    adapter = AdapterId,
                    apiLayout = ApiLayout,
                    version = Version,
                    project = project.ProjectName,
                    device = target.DeviceName,
                    logicalPath = target.Path,
                    created = SummarizeBlock(created, CombinePath(target.Path, GetStringProperty(created, "Name"))),
                    requestedDb = new { name = dbName, instanceOfName = fbName, requestedNumber = number, autoNumber = autoNumber },
                    compiled = ParseBool(request.Get("compile")),
                    prerequisiteCompileAttempted = compileFbBeforeInstanceDb,
                    prerequisiteCompileResult = SummarizeCompileResult(prerequisiteCompileOutcome),
                    prerequisiteCompileStrategy = prerequisiteCompileStrategy,
                    consistency = new { beforeCompile = consistencyBeforeCompile, afterCompile = consistencyAfterCompile },
                    shownInEditor = ParseBool(request.Get("show-in-editor")),
                    savedProject = ParseBool(request.Get("save-project")),
                    fallbackSourcePath = sourcePath,
                    fallbackCleanupDeleted = cleanup,
                    fallbackCleanupError = cleanupError,
                    directCreateError = directCreateError,
                    apiMethod = creationMethod,
                    note = "Created a real instance DB for a user-defined FB through Siemens TIA Openness (direct CreateInstanceDB, or the verified ExternalSource DATA_BLOCK fallback when the direct route is restricted)."
                }, "ok");
            }
            catch (TargetInvocationException exception)
            {
                return BridgeResult.Failure(
                    "create-instance-db",
                    "TIA_CREATE_INSTANCE_DB_INVOCATION_FAILED",
                    exception.InnerException == null ? exception.Message : exception.InnerException.Message,
                    RuntimeDetails(request, exception.InnerException ?? exception),
                    "failed");
            }
            catch (Exception exception)
            {
                return BridgeResult.Failure("create-instance-db", "TIA_CREATE_INSTANCE_DB_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

        public BridgeResult CreateBlockGroup(BridgeCommandRequest request)
        {
            // The three group commands differ only in stage name, logical bucket, result kind and
            // which root group property of the PLC software the walk starts from.
            return CreatePlcGroup(request, "create-block-group", "Blocks", "block_group", plc => GetProperty(plc.Software, "BlockGroup"));
        }

        public BridgeResult CreateTypeGroup(BridgeCommandRequest request)
        {
            return CreatePlcGroup(request, "create-type-group", "Types", "type_group", plc => GetProperty(plc.Software, "TypeGroup"));
        }

        public BridgeResult CreateTagTableGroup(BridgeCommandRequest request)
        {
            return CreatePlcGroup(request, "create-tag-table-group", "TagTables", "tag_table_group", plc => GetProperty(plc.Software, "TagTableGroup"));
        }

        /// <summary>
        /// Walks a slash-separated path below the root group selected by rootSelector, reusing each
        /// existing child group and creating missing ones, so repeated calls with the same path
        /// create nothing new.
        /// </summary>
        private BridgeResult CreatePlcGroup(BridgeCommandRequest request, string stage, string bucket, string kind, Func<PlcSoftwareTarget, object> rootSelector)
        {
            var project = _runtime.AttachAndGetOpenProject(request);
            if (!project.Ok)
            {
                return project.ToFailure(stage);
            }

            try
            {
                if (!Confirmed(request))
                {
                    return ConfirmationRequired(stage, "Creating a TIA group modifies the open project and requires confirm=true.");
                }

                // The path option is taken from group-path, then folder-path, then path.
                var relativePath = request.Get("group-path") ?? request.Get("folder-path") ?? request.Get("path");
                if (string.IsNullOrWhiteSpace(relativePath))
                {
                    return MissingOption(stage, "group-path");
                }

                // Empty segments are dropped after normalisation, so a path that normalises to
                // only separators yields no segments and fails as a missing group-path.
                var segments = NormalizeObjectPath(relativePath)
                    .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (segments.Length == 0)
                {
                    return MissingOption(stage, "group-path");
                }

                // Without device-name, the first PLC software enumerated is used; with it, the
                // match ignores case.
                var deviceName = request.Get("device-name");
                var plc = string.IsNullOrWhiteSpace(deviceName)
                    ? EnumeratePlcSoftwares(project.Project).FirstOrDefault()
                    : EnumeratePlcSoftwares(project.Project).FirstOrDefault(p => string.Equals(p.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase));
                if (plc == null)
                {
                    return BridgeResult.Failure(stage, "TIA_TARGET_PLC_NOT_FOUND", "The requested PLC software target was not found.", new { device = deviceName }, "failed");
                }

                // current starts at the root group, and logical starts as device/bucket, for
                // example "PLC_1/Blocks".
                var current = rootSelector(plc);
                var logical = CombinePath(plc.DeviceName, bucket);
                var created = new List<object>();
                // Example: path "A/B" where A already exists reuses A, creates B, leaves one entry
                // in created and ends with logical "PLC_1/Blocks/A/B". Groups created in earlier
                // iterations stay in the project if a later segment fails.
                foreach (var segment in segments)
                {
                    // A segment is matched by FindByName against the current group's Groups. The
                    // logical path then uses the existing group's own Name rather than the segment
                    // text.
                    var existing = FindByName(DynamicEnumerable(current, "Groups"), segment);
                    if (existing != null)
                    {
                        current = existing;
                        logical = CombinePath(logical, GetStringProperty(existing, "Name"));
                        continue;
                    }

                    var groups = GetProperty(current, "Groups");
                    // Groups.Create is looked up on each iteration as a public method taking
                    // exactly one string parameter; a missing method or a null result stops the
                    // walk with a failure.
                    var create = groups.GetType().GetMethods().FirstOrDefault(m => m.Name == "Create" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(string));
                    if (create == null)
                    {
                        return BridgeResult.Failure(stage, "TIA_GROUP_CREATE_METHOD_NOT_FOUND", "Groups.Create(string) was not found on the resolved group collection.", RuntimeDetails(request, null), "failed");
                    }

                    var createdObject = create.Invoke(groups, new object[] { segment });
                    if (createdObject == null)
                    {
                        return BridgeResult.Failure(stage, "TIA_GROUP_CREATE_RETURNED_NULL", "Groups.Create returned null.", RuntimeDetails(request, null), "failed");
                    }
                    current = createdObject;
                    logical = CombinePath(logical, GetStringProperty(createdObject, "Name"));
                    // Only newly created groups are summarised, so alreadyExisted in the payload
                    // is true exactly when every segment was found.
                    created.Add(SummarizeNamedObject(createdObject, logical, kind));
                }

                // Saving runs after the whole path exists and only when save-project is true.
                if (ParseBool(request.Get("save-project")))
                {
                    InvokeNoArg(project.Project, "Save");
                }

                return BridgeResult.Success(stage, new
                {
                    schema = "evdevik.tia-openness-bridge.create-group.v1",
                    adapter = AdapterId,
                    project = project.ProjectName,
                    device = plc.DeviceName,
                    logicalPath = logical,
                    groupKind = kind,
                    createdGroups = created,
                    alreadyExisted = created.Count == 0,
                    savedProject = ParseBool(request.Get("save-project")),
                    apiMethod = bucket + " Groups.Create(name) recursive path creation",
                    note = "Created missing real TIA group objects through Siemens TIA Openness Groups.Create(name)."
                }, "ok");
            }
            catch (TargetInvocationException exception)
            {
                // Invocation failures from Groups.Create or Save are reported with the inner
                // exception's message, as in the other commands.
                return BridgeResult.Failure(
                    stage,
                    "TIA_CREATE_GROUP_INVOCATION_FAILED",
                    exception.InnerException == null ? exception.Message : exception.InnerException.Message,
                    RuntimeDetails(request, exception.InnerException ?? exception),
                    "failed");
            }
            catch (Exception exception)
            {
                return BridgeResult.Failure(stage, "TIA_CREATE_GROUP_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

    }
}
