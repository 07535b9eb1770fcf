/*
 * Reaches a late-bound engineering object model purely through reflection, finding types and
 * members by their names rather than through compile-time references. Types are resolved through
 * the runtime first and then by scanning the loaded assemblies. Methods are picked by name plus
 * parameter shape (the CanCall predicates) and then invoked, and collections are walked through
 * property-name enumerators that drop null items. Results are shaped into anonymous objects for
 * network interfaces, cross references, catalog matches and watch/force tables. The attribute and
 * filter helpers return or record failures as values, while the export, import, compile, parse and
 * editor helpers throw exceptions that name the missing member or the valid choices.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EvdeVik.TiaOpennessBridge.Models;
using EvdeVik.TiaOpennessBridge.Private;

namespace EvdeVik.TiaOpennessBridge.Private.Classic
{
    internal sealed partial class ClassicSingleDllAdapter : IPrivateTiaAdapter
    {
        /// <summary>
        /// The full interface list is handed back through all, so the caller can report the
        /// alternatives. A non-blank ownerName decides alone: if no interface matches it by
        /// PathEquals, the result is null even when an Ethernet interface exists. Otherwise the
        /// first Ethernet interface wins, then the first interface of any kind unless ethernetOnly
        /// is set. Example: [A non-Ethernet, B Ethernet] with no owner gives B. [A] alone gives A,
        /// or null with ethernetOnly.
        /// </summary>
        private NetworkInterfaceHandle SelectNetworkInterface(object target, string ownerName, bool ethernetOnly, out List<NetworkInterfaceHandle> all)
        {
            all = EnumerateNetworkInterfaces(target);
            if (!string.IsNullOrWhiteSpace(ownerName))
                return all.FirstOrDefault(candidate => PathEquals(candidate.OwnerName, ownerName));
            var ethernet = all.FirstOrDefault(candidate => candidate.IsEthernet);
            if (ethernet != null) return ethernet;
            return ethernetOnly ? null : all.FirstOrDefault();
        }

        /// <summary>
        /// Depth-first search. The node's own service is tried before its DeviceItems children, in
        /// order, and the first hit anywhere in the subtree is returned. A node without DeviceItems
        /// contributes no children, because SafeDynamicEnumerable yields nothing when the property
        /// lookup throws.
        /// </summary>
        private object FindNetworkInterface(object target)
        {
            var service = TryGetService(target, "Siemens.Engineering.HW.Features.NetworkInterface");
            if (service != null) return service;
            foreach (var child in SafeDynamicEnumerable(target, "DeviceItems"))
            {
                var found = FindNetworkInterface(child);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// The public GetAttribute(string) on the concrete type is tried first. If the concrete
        /// type does not expose it publicly, for example through an explicit interface
        /// implementation, the interface's method is invoked instead. Every exception collapses to
        /// null. A null attribute value becomes an empty string through Convert.ToString, so null
        /// here means the lookup failed and not that the value was empty.
        /// </summary>
        private string ReadEngineeringAttribute(object target, string attributeName)
        {
            try
            {
                var method = target.GetType().GetMethod("GetAttribute", new[] { typeof(string) });
                if (method != null) return Convert.ToString(method.Invoke(target, new object[] { attributeName }));
                var engineeringObjectType = FindRuntimeType("Siemens.Engineering.IEngineeringObject");
                if (engineeringObjectType != null && engineeringObjectType.IsInstanceOfType(target))
                {
                    method = engineeringObjectType.GetMethod("GetAttribute", new[] { typeof(string) });
                    if (method != null) return Convert.ToString(method.Invoke(target, new object[] { attributeName }));
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A blank or whitespace value counts as not provided and leaves both dictionaries
        /// untouched. Otherwise the attribute name lands in exactly one of applied or skipped.
        /// Indexer assignment means a repeated attribute name overwrites its earlier entry in that
        /// dictionary.
        /// </summary>
        private void ApplyAttributeIfProvided(
            object target,
            string attributeName,
            string value,
            IDictionary<string, string> applied,
            IDictionary<string, string> skipped)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            try
            {
                // Any two-parameter SetAttribute whose first parameter is a string matches. The
                // value is always passed as a string, so a second parameter of another type makes
                // Invoke throw, and that failure is recorded in skipped.
                var method = target.GetType().GetMethods().FirstOrDefault(m =>
                    m.Name == "SetAttribute" &&
                    m.GetParameters().Length == 2 &&
                    m.GetParameters()[0].ParameterType == typeof(string));
                // The receiver stays the target even when the method comes from the interface,
                // because an interface MethodInfo can be invoked on any instance that implements
                // it.
                object receiver = target;
                if (method == null)
                {
                    var engineeringObjectType = FindRuntimeType("Siemens.Engineering.IEngineeringObject");
                    if (engineeringObjectType != null && engineeringObjectType.IsInstanceOfType(target))
                    {
                        method = engineeringObjectType.GetMethods().FirstOrDefault(m =>
                            m.Name == "SetAttribute" &&
                            m.GetParameters().Length == 2 &&
                            m.GetParameters()[0].ParameterType == typeof(string));
                    }
                }
                if (method == null)
                {
                    skipped[attributeName] = "SetAttribute method not found on the resolved node.";
                    return;
                }
                method.Invoke(receiver, new object[] { attributeName, value });
                applied[attributeName] = value;
            }
            catch (TargetInvocationException error)
            {
                // Invoke wraps the callee's exception, so the inner message is recorded to surface
                // the engineering API's own error text rather than the reflection wrapper's.
                skipped[attributeName] = error.InnerException?.Message ?? error.Message;
            }
            catch (Exception error)
            {
                skipped[attributeName] = error.Message;
            }
        }

        /// <summary>
        /// Falls back to scanning every loaded assembly in load order and returns the first match,
        /// or null. An assembly that is not yet loaded is never searched.
        /// </summary>
        private Type FindRuntimeType(string typeName)
        {
            var type = _runtime.GetEngineeringTypeOrNull(typeName);
            return type ?? AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetType(typeName, throwOnError: false))
                .FirstOrDefault(t => t != null);
        }

        private OptionValue ResolveCrossReferenceFilter(string filterName)
        {
            // Repeats the two-step lookup of FindRuntimeType. When the enum type is absent
            // entirely, this is reported as a version boundary that carries the runtime version,
            // rather than as a parse failure.
            var filterType = _runtime.GetEngineeringTypeOrNull("Siemens.Engineering.CrossReference.CrossReferenceFilter") ??
                             AppDomain.CurrentDomain.GetAssemblies()
                                 .Select(a => a.GetType("Siemens.Engineering.CrossReference.CrossReferenceFilter", throwOnError: false))
                                 .FirstOrDefault(t => t != null);
            if (filterType == null)
            {
                return OptionValue.Fail(BridgeResult.Failure(
                    "read-cross-references",
                    "TIA_CROSS_REFERENCES_REQUIRE_V18",
                    "Cross-reference reading via Openness (CrossReferenceService/CrossReferenceFilter) was introduced in TIA Portal V18; the resolved portal is " + _runtime.Version + ". On V16/V17 use the TIA GUI cross-reference view (right-click the tag/block > Cross-references) — this is a version boundary, not an installation problem.",
                    new { boundary = "openness-v18-plus", version = _runtime.Version },
                    "failed"));
            }

            // Example: "with-references" normalizes to "ObjectsWithReferences", which Enum.Parse
            // accepts case-insensitively. The success value carries both the enum value and that
            // canonical name.
            var normalized = NormalizeCrossReferenceFilterName(filterName);
            try
            {
                return OptionValue.SuccessObject(Enum.Parse(filterType, normalized, ignoreCase: true), normalized);
            }
            catch
            {
                return OptionValue.Fail(BridgeResult.Failure(
                    "read-cross-references",
                    "TIA_UNSUPPORTED_CROSS_REFERENCE_FILTER",
                    "Unsupported cross-reference filter. Use AllObjects, ObjectsWithReferences, ObjectsWithoutReferences, or UnusedObjects.",
                    new { filterName },
                    "failed"));
            }
        }

        /// <summary>
        /// Trims the input, strips hyphens and underscores and lowercases it, then maps short or
        /// long aliases onto the canonical names. Example: " Unused_Objects " becomes
        /// "unusedobjects" and then "UnusedObjects". Unmatched input is returned exactly as given,
        /// untrimmed, and Enum.Parse decides on it. A null filterName throws on Trim, outside the
        /// caller's try.
        /// </summary>
        private static string NormalizeCrossReferenceFilterName(string filterName)
        {
            var normalized = filterName.Trim().Replace("-", string.Empty).Replace("_", string.Empty).ToLowerInvariant();
            if (normalized == "all" || normalized == "allobjects") return "AllObjects";
            if (normalized == "withreferences" || normalized == "objectswithreferences") return "ObjectsWithReferences";
            if (normalized == "withoutreferences" || normalized == "objectswithoutreferences") return "ObjectsWithoutReferences";
            if (normalized == "unused" || normalized == "unusedobjects") return "UnusedObjects";
            return filterName;
        }

        /// <summary>
        /// A missing service or missing method returns a warnings object with empty sources instead
        /// of throwing. That shape (device, warnings, sources) differs from the success shape
        /// (device, count, sources). Exceptions thrown by GetCrossReferences itself propagate
        /// wrapped by Invoke.
        /// </summary>
        private object ReadPlcCrossReferences(string deviceName, object plcSoftware, object filter)
        {
            var service = TryGetService(plcSoftware, "Siemens.Engineering.CrossReference.CrossReferenceService");
            if (service == null)
                return new { device = deviceName, warnings = new[] { "CrossReferenceService is not exposed by this PLC software object." }, sources = new object[0] };

            // Only the name and a single parameter are checked, and the filter object is passed
            // through unchanged.
            var method = service.GetType().GetMethods().FirstOrDefault(m =>
                m.Name == "GetCrossReferences" &&
                m.GetParameters().Length == 1);
            if (method == null)
                return new { device = deviceName, warnings = new[] { "CrossReferenceService.GetCrossReferences(filter) method was not found." }, sources = new object[0] };

            var operationResult = method.Invoke(service, new[] { filter });
            // A null operation result yields zero sources rather than an error.
            var sources = operationResult == null
                ? new object[0]
                : SafeDynamicEnumerable(operationResult, "Sources").Select(ReadCrossReferenceSource).ToArray();
            return new { device = deviceName, count = sources.Length, sources };
        }

        /// <summary>
        /// Recurses through Children, so nested sources keep their tree shape. References are
        /// shaped by ReadCrossReferenceTarget. Scalar fields are read one by one through
        /// GetProperty, which throws MissingMemberException for an absent property. Collections
        /// come from SafeDynamicEnumerable, which yields nothing when the property is missing.
        /// </summary>
        private object ReadCrossReferenceSource(object source)
        {
            return new
            {
                name = GetStringProperty(source, "Name"),
                typeName = SafeGet(() => Convert.ToString(GetProperty(source, "TypeName"))),
                path = SafeGet(() => Convert.ToString(GetProperty(source, "Path"))),
                device = SafeGet(() => Convert.ToString(GetProperty(source, "Device"))),
                address = SafeGet(() => Convert.ToString(GetProperty(source, "Address"))),
                references = SafeDynamicEnumerable(source, "References")
                    .Select(ReadCrossReferenceTarget)
                    .ToArray(),
                children = SafeDynamicEnumerable(source, "Children")
                    .Select(ReadCrossReferenceSource)
                    .ToArray()
            };
        }

        /// <summary>
        /// Shapes one reference and flattens its Locations into eight string fields each. Unlike
        /// ReadCrossReferenceSource, this does not recurse.
        /// </summary>
        private object ReadCrossReferenceTarget(object reference)
        {
            return new
            {
                name = GetStringProperty(reference, "Name"),
                typeName = SafeGet(() => Convert.ToString(GetProperty(reference, "TypeName"))),
                path = SafeGet(() => Convert.ToString(GetProperty(reference, "Path"))),
                device = SafeGet(() => Convert.ToString(GetProperty(reference, "Device"))),
                address = SafeGet(() => Convert.ToString(GetProperty(reference, "Address"))),
                locations = SafeDynamicEnumerable(reference, "Locations")
                    .Select(location => new
                    {
                        name = GetStringProperty(location, "Name"),
                        typeName = SafeGet(() => Convert.ToString(GetProperty(location, "TypeName"))),
                        address = SafeGet(() => Convert.ToString(GetProperty(location, "Address"))),
                        access = SafeGet(() => Convert.ToString(GetProperty(location, "Access"))),
                        referenceType = SafeGet(() => Convert.ToString(GetProperty(location, "ReferenceType"))),
                        referenceLocation = SafeGet(() => Convert.ToString(GetProperty(location, "ReferenceLocation"))),
                        referencedAs = SafeGet(() => Convert.ToString(GetProperty(location, "ReferencedAs"))),
                        referencedAsName = SafeGet(() => Convert.ToString(GetProperty(location, "ReferencedAsName")))
                    })
                    .ToArray()
            };
        }

        /// <summary>
        /// Appends into results and seen owned by the caller, so several queries can share one
        /// deduplication set and one overall maxResults cap. A missing Find(string) method, or a
        /// result that is not IEnumerable, returns silently with nothing added.
        /// </summary>
        private void AddCatalogFindMatches(object catalog, string query, IList<object> results, ISet<string> seen, int maxResults, bool includeDescriptions)
        {
            var method = catalog.GetType().GetMethods().FirstOrDefault(m =>
                m.Name == "Find" &&
                m.GetParameters().Length == 1 &&
                m.GetParameters()[0].ParameterType == typeof(string));
            if (method == null) return;

            var matches = method.Invoke(catalog, new object[] { query }) as IEnumerable;
            if (matches == null) return;

            foreach (var entry in matches)
            {
                // A null entry ends the walk over the remaining matches instead of skipping just
                // that entry.
                if (entry == null) break;
                // The cap is checked before deduplication, so duplicates never use up room. If
                // results are already full on entry, nothing is added.
                if (results.Count >= maxResults) return;
                var typeIdentifier = SafeGet(() => Convert.ToString(GetProperty(entry, "TypeIdentifier"))) ?? string.Empty;
                var typeName = SafeGet(() => Convert.ToString(GetProperty(entry, "TypeName"))) ?? GetStringProperty(entry, "Name");
                var articleNumber = SafeGet(() => Convert.ToString(GetProperty(entry, "ArticleNumber"))) ??
                                    SafeGet(() => Convert.ToString(GetProperty(entry, "OrderNumber")));
                var version = SafeGet(() => Convert.ToString(GetProperty(entry, "Version")));
                // string.Join turns null parts into empty text. Example: identifier "X", name "N",
                // no article number and version "V" give the key "X|N||V". Two entries with that
                // key collapse to the first.
                var key = string.Join("|", new[] { typeIdentifier, typeName, articleNumber, version });
                if (!seen.Add(key)) continue;

                // The two shapes differ only by catalogPath and description. Those extra
                // properties are read only when descriptions are requested.
                if (includeDescriptions)
                {
                    results.Add(new
                    {
                        typeName,
                        articleNumber,
                        version,
                        typeIdentifier,
                        catalogPath = SafeGet(() => Convert.ToString(GetProperty(entry, "CatalogPath"))),
                        description = SafeGet(() => Convert.ToString(GetProperty(entry, "Description"))),
                        creatableHeuristic = LooksCreatableTypeIdentifier(typeIdentifier)
                    });
                }
                else
                {
                    results.Add(new
                    {
                        typeName,
                        articleNumber,
                        version,
                        typeIdentifier,
                        creatableHeuristic = LooksCreatableTypeIdentifier(typeIdentifier)
                    });
                }
            }
        }

        /// <summary>
        /// path and kind are labels supplied by the caller and echoed back unchanged. type is the
        /// short CLR type name of the table object. Entries are enumerated only when includeEntries
        /// is set, and otherwise an empty array stands in.
        /// </summary>
        private object SummarizeWatchOrForceTable(object table, string path, string kind, bool includeEntries)
        {
            return new
            {
                name = GetStringProperty(table, "Name"),
                path,
                kind,
                type = table.GetType().Name,
                isConsistent = SafeGet(() => Convert.ToString(GetProperty(table, "IsConsistent"))),
                entries = includeEntries
                    ? SafeDynamicEnumerable(table, "Entries")
                        .Select(entry => new
                        {
                            name = SafeGet(() => Convert.ToString(GetProperty(entry, "Name"))),
                            address = SafeGet(() => Convert.ToString(GetProperty(entry, "Address"))),
                            displayFormat = SafeGet(() => Convert.ToString(GetProperty(entry, "DisplayFormat"))),
                            monitorTrigger = SafeGet(() => Convert.ToString(GetProperty(entry, "MonitorTrigger"))),
                            modifyIntention = SafeGet(() => Convert.ToString(GetProperty(entry, "ModifyIntention"))),
                            modifyValue = SafeGet(() => Convert.ToString(GetProperty(entry, "ModifyValue"))),
                            forceIntention = SafeGet(() => Convert.ToString(GetProperty(entry, "ForceIntention"))),
                            forceValue = SafeGet(() => Convert.ToString(GetProperty(entry, "ForceValue")))
                        })
                        .ToArray()
                    : new object[0]
            };
        }

        /// <summary>
        /// A blank outputPath produces a unique temp file whose GUID uses the "N" format (32 hex
        /// digits, no hyphens). A relative path is resolved against the current directory. The
        /// directory is created and any existing file is deleted, so the export always writes to a
        /// path with no prior file.
        /// </summary>
        private FileInfo ExportTableToFile(object table, string outputPath)
        {
            var fileInfo = string.IsNullOrWhiteSpace(outputPath)
                ? new FileInfo(Path.Combine(Path.GetTempPath(), "evdevik-tia-watch-force-" + Guid.NewGuid().ToString("N") + ".xml"))
                : new FileInfo(Path.GetFullPath(outputPath));
            if (fileInfo.Directory != null) fileInfo.Directory.Create();
            if (fileInfo.Exists) fileInfo.Delete();
            ExportEngineeringObject(table, fileInfo);
            // FileInfo caches its state, so Refresh makes Exists and Length reflect the file the
            // export just wrote.
            fileInfo.Refresh();
            return fileInfo;
        }

        private void ExportEngineeringObject(object target, FileInfo fileInfo)
        {
            // The ExportOptions value is parsed before the method lookup, so an unresolvable
            // options type fails before a missing Export method is reported.
            var exportOptions = Enum.Parse(_runtime.GetEngineeringType("Siemens.Engineering.ExportOptions", true), "WithDefaults", ignoreCase: true);
            // CanCallExport matches the enum parameter by simple name only, so the overload is
            // accepted whichever assembly defines ExportOptions.
            var method = target.GetType().GetMethods()
                .Where(m => m.Name == "Export")
                .FirstOrDefault(m => CanCallExport(m));
            if (method == null) throw new MissingMethodException(target.GetType().FullName, "Export(FileInfo, ExportOptions)");
            method.Invoke(target, new[] { fileInfo, exportOptions });
        }

        private object ImportEngineeringObject(object composition, FileInfo fileInfo, string importOption)
        {
            // importOption is parsed case-insensitively, and an unknown name throws from
            // Enum.Parse before any Import method is looked up. The return value is whatever
            // Import returns.
            var importOptions = Enum.Parse(_runtime.GetEngineeringType("Siemens.Engineering.ImportOptions", true), importOption, ignoreCase: true);
            var method = composition.GetType().GetMethods()
                .Where(m => m.Name == "Import")
                .FirstOrDefault(m => CanCallImport(m));
            if (method == null) throw new MissingMethodException(composition.GetType().FullName, "Import(FileInfo, ImportOptions)");
            return method.Invoke(composition, new[] { fileInfo, importOptions });
        }

        private static bool CanCallExport(MethodInfo method)
        {
            var parameters = method.GetParameters();
            return parameters.Length == 2 &&
                   parameters[0].ParameterType == typeof(FileInfo) &&
                   parameters[1].ParameterType.IsEnum &&
                   parameters[1].ParameterType.Name == "ExportOptions";
        }

        private static bool CanCallImport(MethodInfo method)
        {
            var parameters = method.GetParameters();
            return parameters.Length == 2 &&
                   parameters[0].ParameterType == typeof(FileInfo) &&
                   parameters[1].ParameterType.IsEnum &&
                   parameters[1].ParameterType.Name == "ImportOptions";
        }

        /// <summary>
        /// Unlike the export and import predicates, this one also checks the method name, so it can
        /// filter an unfiltered list of methods.
        /// </summary>
        private static bool CanCallArchive(MethodInfo method)
        {
            var parameters = method.GetParameters();
            return method.Name == "Archive" &&
                   parameters.Length == 3 &&
                   parameters[0].ParameterType == typeof(DirectoryInfo) &&
                   parameters[1].ParameterType == typeof(string) &&
                   parameters[2].ParameterType.IsEnum &&
                   parameters[2].ParameterType.Name == "ProjectArchivationMode";
        }

        /// <summary>
        /// Any parse failure is rethrown as an ArgumentException that lists every enum name, so the
        /// caller sees the valid choices.
        /// </summary>
        private static object ParseArchiveMode(Type modeType, string modeName)
        {
            try
            {
                return Enum.Parse(modeType, modeName, ignoreCase: true);
            }
            catch
            {
                var valid = string.Join(", ", Enum.GetNames(modeType));
                throw new ArgumentException("Invalid ProjectArchivationMode '" + modeName + "'. Valid values: " + valid);
            }
        }

        private static object ParseProjectOpenMode(Type modeType, string modeName)
        {
            try
            {
                return Enum.Parse(modeType, modeName, ignoreCase: true);
            }
            catch
            {
                var valid = string.Join(", ", Enum.GetNames(modeType));
                throw new ArgumentException("Invalid ProjectOpenMode '" + modeName + "'. Valid values: " + valid);
            }
        }

        /// <summary>
        /// Any overload taking two strings qualifies. BuildCreateFromFileArgs ignores the method
        /// and always passes the name first and the path second, so it relies on that parameter
        /// order.
        /// </summary>
        private static bool CanCallCreateFromFile(MethodInfo method)
        {
            var parameters = method.GetParameters();
            return parameters.Length == 2 &&
                   parameters[0].ParameterType == typeof(string) &&
                   parameters[1].ParameterType == typeof(string);
        }

        private static object[] BuildCreateFromFileArgs(MethodInfo method, string sourceName, string sourcePath)
        {
            return new object[] { sourceName, sourcePath };
        }

        /// <summary>
        /// Returns true only when a match was found and its Delete was invoked. False means nothing
        /// was changed.
        /// </summary>
        private static bool DeleteExistingExternalSource(object externalSources, string sourceName)
        {
            var existing = InvokeFind(externalSources, sourceName);
            if (existing == null) return false;
            InvokeNoArg(existing, "Delete");
            return true;
        }

        /// <summary>
        /// Accepts a parameterless overload, or exactly one enum parameter named
        /// GenerateBlockOption.
        /// </summary>
        private static bool CanCallGenerateBlocksFromSource(MethodInfo method)
        {
            var parameters = method.GetParameters();
            if (parameters.Length == 0) return true;
            if (parameters.Length == 1 && parameters[0].ParameterType.IsEnum && parameters[0].ParameterType.Name == "GenerateBlockOption") return true;
            return false;
        }

        /// <summary>
        /// "generate-option" takes precedence over "overwrite", and the default is "Overwrite".
        /// "true"/"1" map to Overwrite and "false"/"0" map to None. Example: overwrite=false with
        /// no generate-option yields None. A name that does not parse falls back to the first value
        /// in Enum.GetValues order, which is the lowest underlying value. The request must not be
        /// null.
        /// </summary>
        private static object[] BuildGenerateArgs(MethodInfo generate, BridgeCommandRequest request)
        {
            var parameters = generate.GetParameters();
            if (parameters.Length == 0) return new object[0];
            var enumType = parameters[0].ParameterType;
            var requested = request.Get("generate-option") ?? request.Get("overwrite") ?? "Overwrite";
            if (requested.Equals("true", StringComparison.OrdinalIgnoreCase) || requested.Equals("1", StringComparison.OrdinalIgnoreCase)) requested = "Overwrite";
            if (requested.Equals("false", StringComparison.OrdinalIgnoreCase) || requested.Equals("0", StringComparison.OrdinalIgnoreCase)) requested = "None";
            object value;
            try
            {
                value = Enum.Parse(enumType, requested, ignoreCase: true);
            }
            catch
            {
                value = Enum.GetValues(enumType).GetValue(0);
            }
            return new object[] { value };
        }

        /// <summary>
        /// Compiles each flattened item in order and returns only the last compile result, or null
        /// when there are no items. An exception from one item stops the remaining compiles.
        /// </summary>
        private static object CompileGeneratedObjects(object generated)
        {
            object last = null;
            foreach (var item in FlattenObjects(generated))
            {
                last = CompileObject(item);
            }
            return last;
        }

        private static void ShowObjectsInEditor(object generated)
        {
            foreach (var item in FlattenObjects(generated))
            {
                InvokeNoArg(item, "ShowInEditor");
            }
        }

        /// <summary>
        /// Flattens exactly one level. Strings are excluded because a string is itself IEnumerable
        /// of chars. Null items are dropped, and a null value yields nothing.
        /// </summary>
        private static IEnumerable<object> FlattenObjects(object value)
        {
            if (value == null) yield break;
            var enumerable = value as IEnumerable;
            if (enumerable != null && !(value is string))
            {
                foreach (var item in enumerable)
                {
                    if (item != null) yield return item;
                }
                yield break;
            }
            yield return value;
        }

        private static object CompilePlcSoftware(object plcSoftware)
        {
            return CompileObject(plcSoftware);
        }

        /// <summary>
        /// Tries three routes in order. The first is a public parameterless Compile on the concrete
        /// type. The second closes a parameterless generic GetService&lt;T&gt;() over the resolved
        /// ICompilable type and calls Compile on the returned service. If neither works, an
        /// exception is thrown with diagnostics. Exceptions thrown by Compile itself propagate
        /// wrapped by Invoke.
        /// </summary>
        private static object CompileObject(object target)
        {
            var directCompile = target.GetType().GetMethod("Compile", Type.EmptyTypes);
            if (directCompile != null)
            {
                return directCompile.Invoke(target, null);
            }

            var compilableInterface = ResolveCompilableInterface(target);

            var getServiceGeneric = target.GetType()
                .GetMethods()
                .FirstOrDefault(m => m.Name == "GetService"
                    && m.IsGenericMethodDefinition
                    && m.GetParameters().Length == 0);
            object compilable = null;
            if (compilableInterface != null && getServiceGeneric != null)
            {
                compilable = getServiceGeneric.MakeGenericMethod(compilableInterface).Invoke(target, null);
                if (compilable != null)
                {
                    // The service's concrete type is checked first, and the interface method is
                    // the fallback for an implementation that is not public on that type.
                    var compilableCompile = compilable.GetType().GetMethod("Compile", Type.EmptyTypes)
                        ?? compilableInterface.GetMethod("Compile", Type.EmptyTypes);
                    if (compilableCompile != null)
                    {
                        return compilableCompile.Invoke(compilable, null);
                    }
                }
            }

            // Surface every loaded Siemens.Engineering assembly so the failure
            // tells exactly why the route did not resolve.
            var loaded = AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetName().Name ?? string.Empty)
                .Where(name => name.StartsWith("Siemens.Engineering", StringComparison.OrdinalIgnoreCase))
                .OrderBy(name => name)
                .ToArray();

            // The trailing hint is chosen by whether the interface was resolved and whether the
            // service returned null. genericGetServiceFound separately records whether a generic
            // GetService<T>() existed at all.
            throw new InvalidOperationException(
                "Compile route failed. targetType=" + target.GetType().FullName +
                "; targetAssembly=" + target.GetType().Assembly.GetName().Name + "; " +
                "genericGetServiceFound=" + (getServiceGeneric != null) + "; " +
                "icompilableResolvedFrom=" + (compilableInterface == null ? "not-found" : compilableInterface.Assembly.GetName().Name) + "; " +
                "serviceReturned=" + (compilable == null ? "null" : compilable.GetType().FullName) + "; " +
                "loadedSiemensAssemblies=[" + string.Join(", ", loaded) + "]. " +
                (compilableInterface == null
                    ? "Siemens.Engineering.Compiler.ICompilable was not found in any loaded PublicAPI assembly — verify the split assemblies (Base + Step7) are both loaded."
                    : (compilable == null
                        ? "GetService<ICompilable>() returned null: this object does not expose the compile service; compile its owning PlcSoftware or block group instead."
                        : "An ICompilable service was found but it has no parameterless Compile() method.")));
        }

        /// <summary>
        /// The target's own assembly is preferred, because same-named types from different
        /// assemblies are distinct types and GetService needs the matching one. The scan over other
        /// assemblies swallows errors per assembly, so a single failing assembly does not stop it.
        /// </summary>
        private static Type ResolveCompilableInterface(object target)
        {
            var targetAssembly = target.GetType().Assembly;
            var fromTargetAssembly = targetAssembly.GetType("Siemens.Engineering.Compiler.ICompilable", throwOnError: false);
            if (fromTargetAssembly != null) return fromTargetAssembly;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type candidate = null;
                try { candidate = assembly.GetType("Siemens.Engineering.Compiler.ICompilable", throwOnError: false); }
                catch { }
                if (candidate != null) return candidate;
            }
            return null;
        }

        /// <summary>
        /// A non-blank viewName goes to the first enum overload, and an invalid name throws from
        /// Enum.Parse with no fallback. A blank viewName, or no enum overload, falls through to the
        /// parameterless call. After that, the first enum overload is tried with the enum's first
        /// value, and an enum with no members ends in MissingMethodException.
        /// </summary>
        private static void ShowObjectInEditor(object target, string viewName)
        {
            if (!string.IsNullOrWhiteSpace(viewName))
            {
                var overloads = target.GetType().GetMethods()
                    .Where(m => m.Name == "ShowInEditor" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsEnum)
                    .ToArray();
                if (overloads.Length > 0)
                {
                    var enumType = overloads[0].GetParameters()[0].ParameterType;
                    var item = Enum.Parse(enumType, viewName, ignoreCase: true);
                    overloads[0].Invoke(target, new[] { item });
                    return;
                }
            }

            var noArg = target.GetType().GetMethod("ShowInEditor", Type.EmptyTypes);
            if (noArg != null)
            {
                noArg.Invoke(target, null);
                return;
            }

            var firstEnum = target.GetType().GetMethods()
                .FirstOrDefault(m => m.Name == "ShowInEditor" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsEnum);
            if (firstEnum != null)
            {
                var enumType = firstEnum.GetParameters()[0].ParameterType;
                var values = Enum.GetValues(enumType);
                var value = values.Length > 0 ? values.GetValue(0) : null;
                if (value != null)
                {
                    firstEnum.Invoke(target, new[] { value });
                    return;
                }
            }

            throw new MissingMethodException(target.GetType().FullName, "ShowInEditor");
        }

        /// <summary>
        /// Iterator code runs lazily, so a missing property throws MissingMemberException on the
        /// first MoveNext rather than at the call. A property value that is not IEnumerable,
        /// including null, yields nothing.
        /// </summary>
        private static IEnumerable<object> DynamicEnumerable(object target, string propertyName)
        {
            var property = GetProperty(target, propertyName);
            var enumerable = property as IEnumerable;
            if (enumerable == null) yield break;
            foreach (var item in enumerable)
            {
                if (item != null) yield return item;
            }
        }

        /// <summary>
        /// A null or non-enumerable target yields nothing. A string target would yield its
        /// characters.
        /// </summary>
        private static IEnumerable<object> SafeEnumerable(object target)
        {
            var enumerable = target as IEnumerable;
            if (enumerable == null) yield break;
            foreach (var item in enumerable)
            {
                if (item != null) yield return item;
            }
        }

        /// <summary>
        /// Only the property lookup is guarded, so exceptions raised while enumerating the
        /// collection still propagate. The value is fetched before the loop because C# forbids
        /// yield return inside a try that has a catch clause.
        /// </summary>
        private static IEnumerable<object> SafeDynamicEnumerable(object target, string propertyName)
        {
            object value;
            try
            {
                value = GetProperty(target, propertyName);
            }
            catch
            {
                yield break;
            }
            var enumerable = value as IEnumerable;
            if (enumerable == null) yield break;
            foreach (var item in enumerable)
            {
                if (item != null) yield return item;
            }
        }

        /// <summary>
        /// Type.GetProperty(string) searches public instance and static properties and throws
        /// AmbiguousMatchException when the name matches more than one. An absent property raises
        /// MissingMemberException rather than returning null.
        /// </summary>
        private static object GetProperty(object target, string name)
        {
            var property = target.GetType().GetProperty(name);
            if (property == null) throw new MissingMemberException(target.GetType().FullName, name);
            return property.GetValue(target, null);
        }
    }
}
