/*
 * Every public command gets the open project from _runtime.AttachAndGetOpenProject, resolves a
 * block or a block group, calls an Openness method (some found by reflection), and returns an
 * anonymous summary through BridgeResult.Success. Commands that change the project refuse to run
 * without confirm=true, and they check that only after attaching. Exceptions become failures with
 * command-specific codes; a TargetInvocationException is unwrapped so that the reported message is
 * the inner one. The two imports share ImportedBlocksResult, which runs the optional compile,
 * editor display and save, then builds the summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using EvdeVik.TiaOpennessBridge.Models;

namespace EvdeVik.TiaOpennessBridge.Private.Classic
{
    // Block exchange commands: block XML and SIMATIC SD documents out of and into a PLC program, and external
    // source files generated into blocks. Each result carries the artifact identity (file hashes, block fingerprints).
    internal sealed partial class ClassicSingleDllAdapter
    {
        /// <summary>
        /// Writes one block to a single XML file through ExportEngineeringObject, then reads that
        /// file back for the optional inline content, the network outline and the identity hashes.
        /// The project is only read.
        /// </summary>
        public BridgeResult ExportBlockXml(BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok) { return context.ToFailure("export-block-xml"); }
            // The catches below report a reflected Openness failure (TargetInvocationException)
            // with its inner message under TIA_EXPORT_BLOCK_XML_INVOCATION_FAILED, and anything
            // else under TIA_EXPORT_BLOCK_XML_FAILED.
            try
            {
                // ResolveSourceBlock fails unless the path resolves to an object of kind "block",
                // so a folder or device path never reaches the export.
                var resolved = ResolveSourceBlock(context.Project, request, "export-block-xml");
                if (!resolved.Ok) { return resolved.Error; }
                // Without an output path the document goes to a temp file and its content is
                // returned inline; an existing file at the output path is replaced.
                string outputPath = request.Get("output-path");
                var file = string.IsNullOrWhiteSpace(outputPath)
                    ? new FileInfo(Path.Combine(Path.GetTempPath(), "evdevik-tia-export-block-xml-" + Guid.NewGuid().ToString("N") + ".xml"))
                    : new FileInfo(Path.GetFullPath(outputPath));
                // Create does nothing for a directory that already exists, so both nested new
                // paths and existing folders work.
                if (file.Directory != null) { file.Directory.Create(); }
                if (file.Exists) { file.Delete(); }
                ExportEngineeringObject(resolved.Object, file);
                // Content is inlined when include-content is true, or always when no output path
                // was given, because the caller would otherwise get back only the path of a temp
                // file.
                bool includeContent = ParseBool(request.Get("include-content")) || string.IsNullOrWhiteSpace(outputPath);
                var summary = new
                {
                    schema = "evdevik.tia-openness-bridge.export-block-xml.v1",
                    adapter = AdapterId,
                    apiLayout = ApiLayout,
                    version = Version,
                    project = context.ProjectName,
                    block = SummarizeBlock(resolved.Object, resolved.Path),
                    outputPath = file.FullName,
                    content = includeContent ? File.ReadAllText(file.FullName) : null,
                    networkOutline = BuildNetworkOutline(file.FullName),
                    identity = BuildArtifactIdentity(ComputeFileContentHash(file.FullName), file.FullName, ReadBlockIdentities(new[] { resolved.Object }, new[] { resolved.Path }), FileDigests(file.FullName)),
                    operationEvidence = "PlcBlock.Export(FileInfo, ExportOptions.WithDefaults)",
                    note = "Exported a real PLC block as an XML/SimaticML document through Siemens TIA Openness. No project mutation was performed."
                };
                // The identity in the summary combines the file's content hash, the exported
                // block's identity from ReadBlockIdentities, and the digests of that one file.
                return BridgeResult.Success("export-block-xml", summary, "ok");
            }
            catch (TargetInvocationException ex) { return BridgeResult.Failure("export-block-xml", "TIA_EXPORT_BLOCK_XML_INVOCATION_FAILED", ex.InnerException == null ? ex.Message : ex.InnerException.Message, RuntimeDetails(request, ex.InnerException ?? ex), "failed"); }
            catch (Exception ex) { return BridgeResult.Failure("export-block-xml", "TIA_EXPORT_BLOCK_XML_FAILED", ex.Message, RuntimeDetails(request, ex), "failed"); }
        }

        /// <summary>
        /// Imports one XML document into the Blocks of the group chosen by ResolveBlockGroupTarget
        /// and reports the result through ImportedBlocksResult. The XML file is both the content
        /// hash source and the only file digested.
        /// </summary>
        public BridgeResult ImportBlockXml(BridgeCommandRequest request)
        {
            // The file is checked before attaching, so a wrong xml-path fails without contacting
            // TIA.
            var xmlPath = RequireExistingFile(request, "xml-path", "TIA_BLOCK_XML_FILE_MISSING");
            if (!xmlPath.Ok) { return xmlPath.Error; }
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok) { return context.ToFailure("import-block-xml"); }
            try
            {
                // Confirmation is checked before the target is resolved or anything is imported,
                // so an unconfirmed call leaves the project unchanged.
                if (!Confirmed(request)) { return ConfirmationRequired("import-block-xml", "Importing block XML modifies the open TIA project and requires confirm=true."); }
                var target = ResolveBlockGroupTarget(context.Project, request);
                if (!target.Ok) { return target.Error; }
                // The import option defaults to "Override", which replaces a same-named block.
                string importOption = request.Get("import-option") ?? "Override";
                // The option text is passed on as given to ImportEngineeringObject; the returned
                // object may hold one or several blocks, which ImportedBlocksResult flattens.
                object imported = ImportEngineeringObject(GetProperty(target.Group, "Blocks"), new FileInfo(xmlPath.Value), importOption);
                return ImportedBlocksResult(request, context, "import-block-xml", target, imported, importOption, xmlPath.Value, new[] { xmlPath.Value },
                    "PlcBlockGroup.Blocks.Import(FileInfo, ImportOptions)", "Imported a block XML/SimaticML document into a real PLC block group through Siemens TIA Openness.");
            }
            catch (TargetInvocationException ex) { return BridgeResult.Failure("import-block-xml", "TIA_IMPORT_BLOCK_XML_INVOCATION_FAILED", ex.InnerException == null ? ex.Message : ex.InnerException.Message, RuntimeDetails(request, ex.InnerException ?? ex), "failed"); }
            catch (Exception ex) { return BridgeResult.Failure("import-block-xml", "TIA_IMPORT_BLOCK_XML_FAILED", ex.Message, RuntimeDetails(request, ex), "failed"); }
        }

        /// <summary>
        /// Writes a block as a .s7dcl/.s7res pair into output-directory, using an ExportAsDocuments
        /// method found by reflection. If no such method exists, the result is a
        /// TIA_BLOCK_SD_EXPORT_NOT_AVAILABLE failure rather than an exception. The identity hashes
        /// the .s7dcl file and digests both files.
        /// </summary>
        public BridgeResult ExportBlockSd(BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok) { return context.ToFailure("export-block-sd"); }
            try
            {
                var resolved = ResolveSourceBlock(context.Project, request, "export-block-sd");
                if (!resolved.Ok) { return resolved.Error; }
                // output-dir is accepted as an alias; when neither is given the command fails as a
                // missing option before anything is written.
                string directory = request.Get("output-directory") ?? request.Get("output-dir");
                if (string.IsNullOrWhiteSpace(directory)) { return MissingOption("export-block-sd", "output-directory"); }
                // The base name defaults to the block name: PLC_1/Blocks/Pump gives Pump.s7dcl + Pump.s7res.
                string baseName = request.Get("base-name") ?? GetStringProperty(resolved.Object, "Name");
                // CreateDirectory returns an existing folder unchanged, and unlike the XML export
                // no earlier files of the same base name are deleted first.
                var folder = Directory.CreateDirectory(Path.GetFullPath(directory));
                // The two-parameter form is the documented one; a form with a trailing options
                // enum is accepted as fallback and given that enum's default value.
                var export = resolved.Object.GetType().GetMethods()
                    .Where(m => m.Name == "ExportAsDocuments" && m.GetParameters().Length >= 2 && m.GetParameters()[0].ParameterType == typeof(DirectoryInfo) && m.GetParameters()[1].ParameterType == typeof(string))
                    .OrderBy(m => m.GetParameters().Length)
                    .FirstOrDefault(m => m.GetParameters().Length == 2 || (m.GetParameters().Length == 3 && m.GetParameters()[2].ParameterType.IsEnum));
                // A null here means no overload matched: the first two parameters must be
                // DirectoryInfo and string, with at most one extra enum parameter.
                if (export == null)
                {
                    return BridgeResult.Failure("export-block-sd", "TIA_BLOCK_SD_EXPORT_NOT_AVAILABLE", "PlcBlock.ExportAsDocuments(DirectoryInfo, baseName) was not found on this block; SIMATIC SD documents need a V20 or later PublicAPI.", new { version = Version, objectType = resolved.Object.GetType().FullName }, "failed");
                }
                var arguments = new List<object> { folder, baseName };
                // For an enum type, Activator.CreateInstance yields the value 0, which is the
                // member defined as 0 if there is one.
                if (export.GetParameters().Length == 3) { arguments.Add(Activator.CreateInstance(export.GetParameters()[2].ParameterType)); }
                export.Invoke(resolved.Object, arguments.ToArray());
                // The paths come from the naming rule in SdDocumentPaths, not from the export
                // itself; files[0] is always the .s7dcl path used as the main content for hashing.
                string[] files = SdDocumentPaths(folder.FullName, baseName);
                var summary = new
                {
                    schema = "evdevik.tia-openness-bridge.export-block-sd.v1",
                    adapter = AdapterId,
                    apiLayout = ApiLayout,
                    version = Version,
                    project = context.ProjectName,
                    block = SummarizeBlock(resolved.Object, resolved.Path),
                    outputDirectory = folder.FullName,
                    baseName,
                    identity = BuildArtifactIdentity(ComputeFileContentHash(files[0]), files[0], ReadBlockIdentities(new[] { resolved.Object }, new[] { resolved.Path }), FileDigests(files)),
                    operationEvidence = "PlcBlock.ExportAsDocuments(DirectoryInfo, baseName)",
                    note = "Exported a real PLC block as a SIMATIC SD document pair (.s7dcl + .s7res) through Siemens TIA Openness. No project mutation was performed."
                };
                return BridgeResult.Success("export-block-sd", summary, "ok");
            }
            catch (TargetInvocationException ex) { return BridgeResult.Failure("export-block-sd", "TIA_EXPORT_BLOCK_SD_INVOCATION_FAILED", ex.InnerException == null ? ex.Message : ex.InnerException.Message, RuntimeDetails(request, ex.InnerException ?? ex), "failed"); }
            catch (Exception ex) { return BridgeResult.Failure("export-block-sd", "TIA_EXPORT_BLOCK_SD_FAILED", ex.Message, RuntimeDetails(request, ex), "failed"); }
        }

        /// <summary>
        /// Imports a .s7dcl/.s7res pair into a block group through the three-parameter
        /// ImportFromDocuments found by reflection. The import-option text is parsed into that
        /// method's own enum type.
        /// </summary>
        public BridgeResult ImportBlockSd(BridgeCommandRequest request)
        {
            // The document pair is checked before attaching to TIA, so a missing file fails fast.
            string directory = request.Get("input-directory") ?? request.Get("document-directory");
            string baseName = request.Get("base-name");
            if (string.IsNullOrWhiteSpace(directory)) { return MissingOption("import-block-sd", "input-directory"); }
            if (string.IsNullOrWhiteSpace(baseName)) { return MissingOption("import-block-sd", "base-name"); }
            // Example: input-directory C:\sd with base-name Pump checks C:\sd\Pump.s7dcl and
            // C:\sd\Pump.s7res, and missing lists whichever of the two is absent.
            string[] files = SdDocumentPaths(Path.GetFullPath(directory), baseName);
            string[] missing = files.Where(file => !File.Exists(file)).ToArray();
            if (missing.Length > 0)
            {
                return BridgeResult.Failure("import-block-sd", "TIA_BLOCK_SD_DOCUMENTS_MISSING", "SIMATIC SD import needs the paired .s7dcl and .s7res documents.", new { directory, baseName, missing }, "failed");
            }
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok) { return context.ToFailure("import-block-sd"); }
            try
            {
                if (!Confirmed(request)) { return ConfirmationRequired("import-block-sd", "Importing SIMATIC SD documents modifies the open TIA project and requires confirm=true."); }
                var target = ResolveBlockGroupTarget(context.Project, request);
                if (!target.Ok) { return target.Error; }
                object blocks = GetProperty(target.Group, "Blocks");
                // Only the exact form (DirectoryInfo, string, enum) is accepted here; unlike the
                // export, there is no two-parameter fallback.
                var import = blocks.GetType().GetMethods().FirstOrDefault(m => m.Name == "ImportFromDocuments" && m.GetParameters().Length == 3 && m.GetParameters()[0].ParameterType == typeof(DirectoryInfo) && m.GetParameters()[1].ParameterType == typeof(string) && m.GetParameters()[2].ParameterType.IsEnum);
                if (import == null)
                {
                    return BridgeResult.Failure("import-block-sd", "TIA_BLOCK_SD_IMPORT_NOT_AVAILABLE", "PlcBlockComposition.ImportFromDocuments(DirectoryInfo, baseName, ImportDocumentOptions) was not found; SIMATIC SD documents need a V20 or later PublicAPI.", new { version = Version, compositionType = blocks.GetType().FullName }, "failed");
                }
                string importOption = request.Get("import-option") ?? "Override";
                var optionType = import.GetParameters()[2].ParameterType;
                object option;
                // The parse ignores case, so override matches Override, and a numeric string also
                // parses. An unknown name is rethrown with the enum's valid names and ends up as
                // TIA_IMPORT_BLOCK_SD_FAILED.
                try { option = Enum.Parse(optionType, importOption, ignoreCase: true); }
                catch (ArgumentException) { throw new ArgumentException("Invalid " + optionType.Name + " '" + importOption + "'. Valid values: " + string.Join(", ", Enum.GetNames(optionType))); }
                // The directory is taken back from files[0], so it is the full form of
                // input-directory rather than the raw option text.
                object imported = import.Invoke(blocks, new[] { new DirectoryInfo(Path.GetDirectoryName(files[0])), baseName, option });
                return ImportedBlocksResult(request, context, "import-block-sd", target, imported, importOption, files[0], files,
                    "PlcBlockComposition.ImportFromDocuments(DirectoryInfo, baseName, ImportDocumentOptions)", "Imported a SIMATIC SD document pair into a real PLC block group through Siemens TIA Openness.");
            }
            catch (TargetInvocationException ex) { return BridgeResult.Failure("import-block-sd", "TIA_IMPORT_BLOCK_SD_INVOCATION_FAILED", ex.InnerException == null ? ex.Message : ex.InnerException.Message, RuntimeDetails(request, ex.InnerException ?? ex), "failed"); }
            catch (Exception ex) { return BridgeResult.Failure("import-block-sd", "TIA_IMPORT_BLOCK_SD_FAILED", ex.Message, RuntimeDetails(request, ex), "failed"); }
        }

        /// <summary>
        /// Adds a source file as an external source of one PLC and generates blocks from it.
        /// Because generation hands no blocks back, it takes a fingerprint snapshot of all blocks
        /// before generating, enumerates them again afterwards, and treats changed or new ones as
        /// generated. Compile, editor display and save then apply to that derived list.
        /// </summary>
        public BridgeResult WriteSource(BridgeCommandRequest request)
        {
            var sourcePath = RequireExistingFile(request, "source-path", "TIA_SOURCE_FILE_MISSING");
            if (!sourcePath.Ok) { return sourcePath.Error; }
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok) { return context.ToFailure("write-source"); }
            try
            {
                if (!Confirmed(request)) { return ConfirmationRequired("write-source", "Writing a source file generates blocks in the open TIA project and requires confirm=true."); }
                // The software resolved here receives the source; if resolution fails, its failure
                // is returned unchanged.
                var software = ResolveSinglePlcSoftware(context.Project, request, "write-source");
                if (!software.Ok) { return software.Error; }
                // source-name defaults to the file name, so C:\src\Pump.scl becomes Pump.scl,
                // which is also the name an earlier source must carry to be replaced.
                string sourceName = request.Get("source-name") ?? Path.GetFileName(sourcePath.Value);
                object externalSources = GetProperty(GetProperty(software.Software, "ExternalSourceGroup"), "ExternalSources");
                // A source of the same name is replaced, so writing the same file again regenerates its blocks.
                bool replacedSource = DeleteExistingExternalSource(externalSources, sourceName);
                // Generation returns no block handles: the generated blocks are those that are new
                // or whose fingerprints changed.
                object blockGroup = GetProperty(software.Software, "BlockGroup");
                // Enumeration starts from the PLC's root block group, so blocks anywhere below it
                // take part in the before/after comparison.
                string blocksPath = CombinePath(software.DeviceName, "Blocks");
                // Keys use the block objects' own equality, so a block matches its earlier entry
                // only when the second enumeration yields an object equal to the one seen before.
                var before = EnumerateBlockObjects(blockGroup, blocksPath).ToDictionary(match => match.Object, match => FingerprintText(match.Object));
                // Generation runs between the two enumerations; moving either enumeration across
                // it would break the comparison.
                GenerateExternalSource(software.Software, sourceName, sourcePath.Value, request);
                // A block counts as generated when it is missing from the snapshot or its
                // fingerprint text differs, for example a new FB or an existing FC whose body
                // changed. A block regenerated with an identical fingerprint is not listed.
                var generated = EnumerateBlockObjects(blockGroup, blocksPath).Where(match => !before.TryGetValue(match.Object, out var fingerprint) || fingerprint != FingerprintText(match.Object)).ToList();
                var generatedObjects = generated.Select(match => match.Object).ToList();
                // compileResult stays null unless compile parses true, and SummarizeCompileResult
                // receives that null.
                object compileResult = ParseBool(request.Get("compile")) ? CompileGeneratedObjects(generatedObjects) : null;
                if (ParseBool(request.Get("show-in-editor"))) { ShowObjectsInEditor(generatedObjects); }
                // The save comes last, after generation, compile and editor display.
                if (ParseBool(request.Get("save-project"))) { InvokeNoArg(context.Project, "Save"); }
                var summary = new
                {
                    schema = "evdevik.tia-openness-bridge.write-source.v1",
                    adapter = AdapterId,
                    apiLayout = ApiLayout,
                    version = Version,
                    project = context.ProjectName,
                    deviceName = software.DeviceName,
                    sourceName,
                    sourcePath = Path.GetFullPath(sourcePath.Value),
                    replacedExistingSource = replacedSource,
                    generatedBlocks = generated.Select(match => SummarizeBlock(match.Object, match.Path)).ToArray(),
                    compileResult = SummarizeCompileResult(compileResult),
                    identity = BuildArtifactIdentity(ComputeFileContentHash(sourcePath.Value), sourcePath.Value, ReadBlockIdentities(generatedObjects, generated.Select(match => match.Path)), FileDigests(sourcePath.Value)),
                    showInEditor = ParseBool(request.Get("show-in-editor")),
                    savedProject = ParseBool(request.Get("save-project")),
                    operationEvidence = "PlcSoftware.ExternalSourceGroup.ExternalSources.CreateFromFile(name,path) + PlcExternalSource.GenerateBlocksFromSource(GenerateBlockOption)",
                    note = "Added the source file as a real external source and generated its blocks through Siemens TIA Openness."
                };
                return BridgeResult.Success("write-source", summary, "ok");
            }
            catch (TargetInvocationException ex) { return BridgeResult.Failure("write-source", "TIA_WRITE_SOURCE_INVOCATION_FAILED", ex.InnerException == null ? ex.Message : ex.InnerException.Message, RuntimeDetails(request, ex.InnerException ?? ex), "failed"); }
            catch (Exception ex) { return BridgeResult.Failure("write-source", "TIA_WRITE_SOURCE_FAILED", ex.Message, RuntimeDetails(request, ex), "failed"); }
        }

        /// <summary>The block an export reads: --block-path (or --object-path) must resolve to a PLC block.</summary>
        private ResolvedObject ResolveSourceBlock(object project, BridgeCommandRequest request, string stage)
        {
            // The path is taken from block-path, then object-path, then the first positional
            // argument.
            string blockPath = request.Get("block-path") ?? request.Get("object-path") ?? (request.Arguments.Count > 0 ? request.Arguments[0] : null);
            if (string.IsNullOrWhiteSpace(blockPath)) { return ResolvedObject.Fail(MissingOption(stage, "block-path")); }
            var resolved = ResolveEngineeringObject(project, blockPath);
            // A failed resolution is returned as it is; only a successful resolution of another
            // kind, such as a device item, becomes TIA_SOURCE_BLOCK_REQUIRED.
            if (resolved.Ok && resolved.Kind != "block")
            {
                return ResolvedObject.Fail(BridgeResult.Failure(stage, "TIA_SOURCE_BLOCK_REQUIRED", "The path does not name a PLC block.", new { path = resolved.Path, kind = resolved.Kind }, "failed"));
            }
            return resolved;
        }

        /// <summary>
        /// Always returns two paths in a fixed order, .s7dcl first and .s7res second, and callers
        /// use index 0 as the content file and as the import directory.
        /// </summary>
        private static string[] SdDocumentPaths(string directory, string baseName)
        {
            return new[] { Path.Combine(directory, baseName + ".s7dcl"), Path.Combine(directory, baseName + ".s7res") };
        }

        /// <summary>
        /// Fingerprint items are serialised to JSON so that two fingerprints can be compared with
        /// plain string equality.
        /// </summary>
        private string FingerprintText(object block)
        {
            return new JavaScriptSerializer().Serialize(ProbeObjectFingerprint(block).Items);
        }

        /// <summary>The result of a block import: the imported blocks with their paths, an optional compile, and the documents' identity.</summary>
        private BridgeResult ImportedBlocksResult(BridgeCommandRequest request, ProjectContext context, string stage, GroupTarget target, object imported, string importOption, string contentPath, string[] files, string evidence, string note)
        {
            // Each path is target.Path joined with the block's Name by CombinePath, and it shares
            // its index with blocks, so paths[index] belongs to the same block.
            var blocks = FlattenObjects(imported).ToList();
            var paths = blocks.Select(block => CombinePath(target.Path, GetStringProperty(block, "Name"))).ToList();
            // Compile gets the flattened list, while the editor below receives the raw import
            // result.
            object compileResult = ParseBool(request.Get("compile")) ? CompileGeneratedObjects(blocks) : null;
            if (ParseBool(request.Get("show-in-editor"))) { ShowObjectsInEditor(imported); }
            if (ParseBool(request.Get("save-project"))) { InvokeNoArg(context.Project, "Save"); }
            // networkOutline and the content hash come from contentPath (the XML file, or the
            // .s7dcl document), while FileDigests covers every file in files.
            var summary = new
            {
                schema = "evdevik.tia-openness-bridge." + stage + ".v1",
                adapter = AdapterId,
                apiLayout = ApiLayout,
                version = Version,
                project = context.ProjectName,
                deviceName = target.DeviceName,
                targetGroup = target.Path,
                importOption,
                imported = blocks.Select((block, index) => SummarizeBlock(block, paths[index])).ToArray(),
                compileResult = SummarizeCompileResult(compileResult),
                networkOutline = BuildNetworkOutline(contentPath),
                identity = BuildArtifactIdentity(ComputeFileContentHash(contentPath), contentPath, ReadBlockIdentities(blocks, paths), FileDigests(files)),
                showInEditor = ParseBool(request.Get("show-in-editor")),
                savedProject = ParseBool(request.Get("save-project")),
                operationEvidence = evidence,
                note
            };
            return BridgeResult.Success(stage, summary, "ok");
        }
    }
}
