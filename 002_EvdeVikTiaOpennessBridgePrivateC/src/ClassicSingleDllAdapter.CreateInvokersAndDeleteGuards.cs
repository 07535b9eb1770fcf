/*
 * Reflection helpers that find and call engineering API methods at run time. Predicates match
 * Create-style signatures by exact parameter types. Invokers look up a method by name and
 * parameter shape, call it, and raise an exception when the method is missing or returns null.
 * Delete guards turn a resolved object's kind and properties into either a BridgeResult failure or
 * null. The external-source helpers first write a data-block source file under the temp folder,
 * and only then can GenerateExternalSource import that file and generate blocks from it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using EvdeVik.TiaOpennessBridge.Models;

namespace EvdeVik.TiaOpennessBridge.Private.Classic
{
    internal sealed partial class ClassicSingleDllAdapter : IPrivateTiaAdapter
    {
        /// <summary>
        /// Reports which changes the object would allow, without changing anything. The delete
        /// guard runs with force off, so any kind that needs force (HMI, device, hardware, group)
        /// reports hasProtectionGuard true along with that failure's code and message. canRename
        /// needs a public writable Name property, and hasAttributeSetter comes from
        /// HasSetAttribute.
        /// </summary>
        private object ReadObjectMutationGuards(ResolvedObject resolved)
        {
            var deleteGuard = EnsureCanDelete(resolved, force: false);
            var target = resolved.Object;
            var nameProperty = target.GetType().GetProperty("Name");
            return new
            {
                hasProtectionGuard = deleteGuard != null,
                protectionError = deleteGuard?.Error?.Code,
                protectionMessage = deleteGuard?.Error?.Message,
                canRename = nameProperty != null && nameProperty.CanWrite,
                hasAttributeSetter = HasSetAttribute(target),
            };
        }

        /// <summary>
        /// Returns true when the object's own public methods include a two-parameter SetAttribute
        /// whose first parameter is a string. Otherwise it falls back to the runtime
        /// IEngineeringObject interface, which counts only if that type is found, the target
        /// implements it, and the interface declares the same shape.
        /// </summary>
        private bool HasSetAttribute(object target)
        {
            if (target.GetType().GetMethods().Any(m =>
                m.Name == "SetAttribute" &&
                m.GetParameters().Length == 2 &&
                m.GetParameters()[0].ParameterType == typeof(string)))
            {
                return true;
            }

            // FindRuntimeType can return null when no loaded assembly defines the interface; the
            // && chain then yields false instead of throwing.
            var engineeringObjectType = FindRuntimeType("Siemens.Engineering.IEngineeringObject");
            return engineeringObjectType != null
                && engineeringObjectType.IsInstanceOfType(target)
                && engineeringObjectType.GetMethods().Any(m =>
                    m.Name == "SetAttribute" &&
                    m.GetParameters().Length == 2 &&
                    m.GetParameters()[0].ParameterType == typeof(string));
        }

        /// <summary>
        /// Splits a free-form list on commas, semicolons and line breaks, trims each entry and
        /// drops blanks, so "A; B,,C" gives ["A","B","C"]. Null, empty or whitespace input gives an
        /// empty array rather than null.
        /// </summary>
        private static string[] ParseNameList(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return new string[0];
            }

            // RemoveEmptyEntries only drops zero-length pieces, so a piece such as " " survives
            // the split; the Trim and the Length filter are what remove it.
            return value
                .Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Trim())
                .Where(item => item.Length > 0)
                .ToArray();
        }

        /// <summary>
        /// Filters a fixed candidate list of attribute names. A name is kept when the target's type
        /// has a public property with that name. If the type has a public GetAttribute(string)
        /// method, every candidate is kept regardless of properties.
        /// </summary>
        private static string[] DefaultAttributeNamesFor(object target)
        {
            return new[]
            {
                "Name",
                "Number",
                "ProgrammingLanguage",
                "IsConsistent",
                "IsKnowHowProtected",
                "DataTypeName",
                "LogicalAddress",
                "Comment",
                "Value",
                "Address",
                "SubnetMask",
                "PnDeviceName",
                "TypeIdentifier"
            }.Where(name => target.GetType().GetProperty(name) != null || target.GetType().GetMethod("GetAttribute", new[] { typeof(string) }) != null).ToArray();
        }

        /// <summary>
        /// Accepts only a method named Create with exactly two string parameters; overloads with
        /// other parameter types or extra parameters are rejected.
        /// </summary>
        private static bool CanCallCreateSubnet(MethodInfo method)
        {
            var parameters = method.GetParameters();
            return method.Name == "Create"
                && parameters.Length == 2
                && parameters[0].ParameterType == typeof(string)
                && parameters[1].ParameterType == typeof(string);
        }

        /// <summary>
        /// Treats a name as a system function block when, after normalizing, it is in the fixed set
        /// or starts with IEC_. For example, a quoted, space-padded "ton" normalizes to TON and
        /// matches, while MyTimer does not.
        /// </summary>
        private static bool LooksLikeSystemFbName(string name)
        {
            // Outer whitespace is trimmed before the quotes, so quotes sitting inside leading
            // spaces are still removed; a null name throws here.
            var normalized = name.Trim().Trim('"').ToUpperInvariant();
            var systemFbNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "TON", "TOF", "TP", "TONR", "CTU", "CTD", "CTUD",
                "IEC_TIMER", "IEC_COUNTER", "IEC_TON", "IEC_TOF", "IEC_TP",
            };
            // Every set entry that begins with IEC_ is also caught by the prefix test, so the set
            // only decides for the short names such as TON or CTUD.
            return systemFbNames.Contains(normalized) || normalized.StartsWith("IEC_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Exact-type match for CreateGlobalDB(string, bool, int); a signature with a different
        /// numeric type or an extra parameter is not accepted.
        /// </summary>
        private static bool CanCallCreateGlobalDb(MethodInfo method)
        {
            var parameters = method.GetParameters();
            return method.Name == "CreateGlobalDB"
                && parameters.Length == 3
                && parameters[0].ParameterType == typeof(string)
                && parameters[1].ParameterType == typeof(bool)
                && parameters[2].ParameterType == typeof(int);
        }

        /// <summary>
        /// Same exact-type matching for CreateInstanceDB(string, bool, int, string), which is the
        /// global-DB shape plus a trailing string.
        /// </summary>
        private static bool CanCallCreateInstanceDb(MethodInfo method)
        {
            var parameters = method.GetParameters();
            return method.Name == "CreateInstanceDB"
                && parameters.Length == 4
                && parameters[0].ParameterType == typeof(string)
                && parameters[1].ParameterType == typeof(bool)
                && parameters[2].ParameterType == typeof(int)
                && parameters[3].ParameterType == typeof(string);
        }

        /// <summary>
        /// Matches any Create(string), including a generic method definition, unlike the lookup in
        /// InvokeCreateByName, which excludes generic definitions.
        /// </summary>
        private static bool CanCallCreateNamedObject(MethodInfo method)
        {
            var parameters = method.GetParameters();
            return method.Name == "Create"
                && parameters.Length == 1
                && parameters[0].ParameterType == typeof(string);
        }

        /// <summary>
        /// Finds the first public ConnectToSubnet whose single parameter type accepts the actual
        /// subnet object, so an instance of a derived type still matches. Throws
        /// MissingMethodException when no method qualifies.
        /// </summary>
        private static void InvokeConnectToSubnet(object node, object subnet)
        {
            var method = node.GetType().GetMethods()
                .FirstOrDefault(m =>
                {
                    var parameters = m.GetParameters();
                    return m.Name == "ConnectToSubnet"
                        && parameters.Length == 1
                        && parameters[0].ParameterType.IsInstanceOfType(subnet);
                });
            if (method == null)
            {
                throw new MissingMethodException(node.GetType().FullName, "ConnectToSubnet(Subnet)");
            }

            // Exceptions thrown inside the called method arrive wrapped in
            // TargetInvocationException, as with every MethodInfo.Invoke in these helpers.
            method.Invoke(node, new object[] { subnet });
        }

        /// <summary>
        /// Looks up CreateAndConnectToSubnet(string) by exact parameter type and returns whatever
        /// it returns, which may be null. Unlike InvokeCreateIoSystem and InvokeCreateByName, it
        /// has no null check on the result.
        /// </summary>
        private static object InvokeCreateAndConnectToSubnet(object node, string subnetName)
        {
            var method = node.GetType().GetMethods()
                .FirstOrDefault(m =>
                {
                    var parameters = m.GetParameters();
                    return m.Name == "CreateAndConnectToSubnet"
                        && parameters.Length == 1
                        && parameters[0].ParameterType == typeof(string);
                });
            if (method == null)
            {
                throw new MissingMethodException(node.GetType().FullName, "CreateAndConnectToSubnet(string)");
            }

            return method.Invoke(node, new object[] { subnetName });
        }

        /// <summary>
        /// Creates an IO system on the controller through CreateIoSystem(string). The result is
        /// null-checked, so it can be passed straight to InvokeConnectToIoSystem.
        /// </summary>
        private static object InvokeCreateIoSystem(object ioController, string ioSystemName)
        {
            var method = ioController.GetType().GetMethods()
                .FirstOrDefault(m =>
                {
                    var parameters = m.GetParameters();
                    return m.Name == "CreateIoSystem"
                        && parameters.Length == 1
                        && parameters[0].ParameterType == typeof(string);
                });
            if (method == null)
            {
                throw new MissingMethodException(ioController.GetType().FullName, "CreateIoSystem(string)");
            }

            var result = method.Invoke(ioController, new object[] { ioSystemName });
            if (result == null)
            {
                throw new InvalidOperationException("CreateIoSystem(string) returned null.");
            }
            return result;
        }

        /// <summary>
        /// Mirrors InvokeConnectToSubnet: the parameter is matched by IsInstanceOfType against the
        /// actual IO system object, and a missing overload becomes MissingMethodException.
        /// </summary>
        private static void InvokeConnectToIoSystem(object ioConnector, object ioSystem)
        {
            var method = ioConnector.GetType().GetMethods()
                .FirstOrDefault(m =>
                {
                    var parameters = m.GetParameters();
                    return m.Name == "ConnectToIoSystem"
                        && parameters.Length == 1
                        && parameters[0].ParameterType.IsInstanceOfType(ioSystem);
                });
            if (method == null)
            {
                throw new MissingMethodException(ioConnector.GetType().FullName, "ConnectToIoSystem(IoSystem)");
            }

            method.Invoke(ioConnector, new object[] { ioSystem });
        }

        /// <summary>
        /// Accepts only CreateWithItem with exactly three string parameters.
        /// </summary>
        private static bool CanCallCreateWithItem(MethodInfo method)
        {
            var parameters = method.GetParameters();
            return method.Name == "CreateWithItem"
                && parameters.Length == 3
                && parameters[0].ParameterType == typeof(string)
                && parameters[1].ParameterType == typeof(string)
                && parameters[2].ParameterType == typeof(string);
        }

        /// <summary>
        /// Accepts a type identifier that starts with one of the listed prefixes (ignoring case) or
        /// that contains a colon after its first character. "OrderNumber:X" passes, while ":X" and
        /// "X" do not.
        /// </summary>
        private static bool LooksCreatableTypeIdentifier(string typeIdentifier)
        {
            var normalized = typeIdentifier.Trim();
            // Any string starting with one of these prefixes also has a colon at a position above
            // zero, so the final test alone already decides every case.
            return normalized.StartsWith("OrderNumber:", StringComparison.OrdinalIgnoreCase) ||
                   normalized.StartsWith("System:", StringComparison.OrdinalIgnoreCase) ||
                   normalized.StartsWith("GSD:", StringComparison.OrdinalIgnoreCase) ||
                   normalized.IndexOf(':') > 0;
        }

        /// <summary>
        /// Calls the parameterless public Delete on the object and ignores overloads with
        /// parameters. No kind or force check happens here, so EnsureCanDelete has to be consulted
        /// before reaching this call.
        /// </summary>
        private static void DeleteEngineeringObject(object target)
        {
            var method = target.GetType().GetMethod("Delete", Type.EmptyTypes);
            if (method == null)
            {
                throw new MissingMethodException(target.GetType().FullName, "Delete");
            }
            method.Invoke(target, null);
        }

        /// <summary>
        /// Invokes the non-generic Create(string) on a composition. Generic definitions are skipped
        /// because invoking one without MakeGenericMethod throws.
        /// </summary>
        private static object InvokeCreateByName(object composition, string name)
        {
            var method = composition.GetType().GetMethods()
                .FirstOrDefault(m =>
                {
                    var parameters = m.GetParameters();
                    return m.Name == "Create"
                        && !m.IsGenericMethodDefinition
                        && parameters.Length == 1
                        && parameters[0].ParameterType == typeof(string);
                });
            if (method == null)
            {
                throw new MissingMethodException(composition.GetType().FullName, "Create(string)");
            }
            // A null result becomes InvalidOperationException, so a returned value is always a
            // created object.
            var result = method.Invoke(composition, new object[] { name });
            if (result == null)
            {
                throw new InvalidOperationException("Create(string) returned null.");
            }
            return result;
        }

        /// <summary>
        /// Creates an HMI screen item: it closes the composition's generic Create&lt;T&gt;(string)
        /// over the type chosen by ResolveHmiScreenItemType, then invokes it with the item name.
        /// </summary>
        private object InvokeHmiScreenItemCreate(object screenItems, string itemType, string name)
        {
            var resolvedType = ResolveHmiScreenItemType(itemType);
            if (resolvedType == null)
            {
                // The message names the engineering assembly, or, when that FullName is null, all
                // loaded assemblies joined by semicolons, showing where the type was searched for.
                throw new MissingMemberException(_runtime.EngineeringAssembly.FullName ?? string.Join(";", _runtime.LoadedAssemblies.Select(a => a.FullName)), "HMI screen item type " + itemType);
            }

            var method = screenItems.GetType().GetMethods()
                .FirstOrDefault(m =>
                {
                    var parameters = m.GetParameters();
                    return m.Name == "Create"
                        && m.IsGenericMethodDefinition
                        && parameters.Length == 1
                        && parameters[0].ParameterType == typeof(string);
                });
            if (method == null)
            {
                throw new MissingMethodException(screenItems.GetType().FullName, "Create<T>(string)");
            }

            // MakeGenericMethod throws ArgumentException if the resolved type does not satisfy the
            // constraints on T.
            var result = method.MakeGenericMethod(resolvedType).Invoke(screenItems, new object[] { name });
            if (result == null)
            {
                throw new InvalidOperationException("ScreenItems.Create<T>(string) returned null.");
            }
            return result;
        }

        /// <summary>
        /// Maps an alias or a full type name to a Type. Input containing a dot is used as a full
        /// name after trimming. Otherwise dashes and underscores are removed, the lowercased result
        /// is looked up among the aliases, and the trimmed input is the fallback. For example,
        /// "IO_Field" becomes "iofield" and resolves to the HmiIOField name.
        /// </summary>
        private Type ResolveHmiScreenItemType(string itemType)
        {
            var normalized = itemType
                .Trim()
                .Replace("-", string.Empty)
                .Replace("_", string.Empty)
                .ToLowerInvariant();
            var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "text", "Siemens.Engineering.HmiUnified.UI.Shapes.HmiText" },
                { "hmitext", "Siemens.Engineering.HmiUnified.UI.Shapes.HmiText" },
                { "button", "Siemens.Engineering.HmiUnified.UI.Widgets.HmiButton" },
                { "hmibutton", "Siemens.Engineering.HmiUnified.UI.Widgets.HmiButton" },
                { "iofield", "Siemens.Engineering.HmiUnified.UI.Widgets.HmiIOField" },
                { "hmiiofield", "Siemens.Engineering.HmiUnified.UI.Widgets.HmiIOField" }
            };

            var typeName = itemType.IndexOf(".", StringComparison.Ordinal) >= 0
                ? itemType.Trim()
                : (aliases.ContainsKey(normalized) ? aliases[normalized] : itemType.Trim());
            // The runtime's own lookup runs first. Only when it finds nothing is every assembly in
            // the current AppDomain tried, and null is returned if none defines the name.
            var type = _runtime.GetEngineeringTypeOrNull(typeName);
            if (type == null)
            {
                type = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(assembly => assembly.GetType(typeName, false))
                    .FirstOrDefault(resolved => resolved != null);
            }
            return type;
        }

        /// <summary>
        /// Accepts Create(string, string) or Create(string, string, string) and no other shapes.
        /// </summary>
        private static bool CanCallCreateTag(MethodInfo method)
        {
            var parameters = method.GetParameters();
            return method.Name == "Create"
                && (parameters.Length == 3 || parameters.Length == 2)
                && parameters[0].ParameterType == typeof(string)
                && parameters[1].ParameterType == typeof(string)
                && (parameters.Length == 2 || parameters[2].ParameterType == typeof(string));
        }

        /// <summary>
        /// Fits the argument array to the chosen overload. The two-parameter form leaves out
        /// logicalAddress, which EnsureTagLogicalAddress can set afterwards.
        /// </summary>
        private static object[] BuildCreateTagArgs(MethodInfo method, string name, string dataType, string logicalAddress)
        {
            if (method.GetParameters().Length == 2)
            {
                return new object[] { name, dataType };
            }
            return new object[] { name, dataType, logicalAddress };
        }

        /// <summary>
        /// Sorts matching overloads by parameter count, descending, so the three-string form wins
        /// when both exist. Returns null if neither exists.
        /// </summary>
        private static MethodInfo ResolveCreateTagMethod(object tags)
        {
            return tags.GetType().GetMethods()
                .Where(CanCallCreateTag)
                .OrderByDescending(method => method.GetParameters().Length)
                .FirstOrDefault();
        }

        /// <summary>
        /// When an address is requested and differs ordinally from the tag's current
        /// LogicalAddress, tries to write it. An error from the write is caught, so the returned
        /// value, not the request, is the address actually in effect.
        /// </summary>
        private string EnsureTagLogicalAddress(object tag, string requestedAddress)
        {
            if (!string.IsNullOrWhiteSpace(requestedAddress))
            {
                var currentAddress = GetStringProperty(tag, "LogicalAddress");
                if (!string.Equals(currentAddress, requestedAddress, StringComparison.Ordinal))
                {
                    try
                    {
                        SetStringPropertyIfProvided(tag, "LogicalAddress", requestedAddress);
                    }
                    catch
                    {
                    }
                }
            }

            // Reads the property again instead of returning requestedAddress, so the result
            // reflects the tag after any write attempt, including when no address was requested.
            return GetStringProperty(tag, "LogicalAddress");
        }

        /// <summary>
        /// Trims whitespace and any leading percent signs, and null becomes empty; for example, "
        /// %Q1 " gives "Q1".
        /// </summary>
        private static string NormalizePlcAddress(string address)
        {
            return (address ?? string.Empty).Trim().TrimStart('%');
        }

        /// <summary>
        /// A null value means the field was not provided and leaves the object untouched. Any
        /// non-null value, even an empty one, needs a public writable property, or
        /// MissingMemberException is thrown.
        /// </summary>
        private static void SetStringPropertyIfProvided(object target, string propertyName, string value)
        {
            if (value == null)
            {
                return;
            }

            var property = target.GetType().GetProperty(propertyName);
            if (property == null || !property.CanWrite)
            {
                throw new MissingMemberException(target.GetType().FullName, propertyName);
            }

            property.SetValue(target, value, null);
        }

        /// <summary>
        /// Same contract as SetStringPropertyIfProvided, except the text is converted by ParseBool
        /// before it is assigned.
        /// </summary>
        private static void SetBoolPropertyIfProvided(object target, string propertyName, string value)
        {
            if (value == null)
            {
                return;
            }

            var property = target.GetType().GetProperty(propertyName);
            if (property == null || !property.CanWrite)
            {
                throw new MissingMemberException(target.GetType().FullName, propertyName);
            }

            property.SetValue(target, ParseBool(value), null);
        }

        /// <summary>
        /// Both sides go through NormalizeObjectPath before PathEquals compares them, so formatting
        /// differences those helpers remove do not prevent a match with deviceName combined with
        /// bucket.
        /// </summary>
        private static bool IsRootPlcGroupPath(string path, string deviceName, string bucket)
        {
            return PathEquals(NormalizeObjectPath(path), NormalizeObjectPath(CombinePath(deviceName, bucket)));
        }

        /// <summary>
        /// Lists every public method whose name starts with Create (any case) or is exactly Import.
        /// Each entry holds the method's signature text and its parameters' names and full type
        /// names, describing what a composition can create.
        /// </summary>
        private static object[] DescribeCreateMethods(object composition)
        {
            return composition.GetType().GetMethods()
                .Where(method => method.Name.StartsWith("Create", StringComparison.OrdinalIgnoreCase) || method.Name == "Import")
                .Select(method => new
                {
                    name = method.Name,
                    signature = method.ToString(),
                    parameters = method.GetParameters().Select(parameter => new
                    {
                        name = parameter.Name,
                        type = parameter.ParameterType.FullName
                    }).ToArray()
                })
                .ToArray();
        }

        /// <summary>
        /// Writes the given source text to a .db file in a fixed folder under the temp path and
        /// returns the full path. When the text is blank, a minimal generated data-block source is
        /// written instead.
        /// </summary>
        private static string WriteGlobalDbExternalSourceFile(string dbName, string sourceText)
        {
            var directory = Path.Combine(Path.GetTempPath(), "evdevik-tia-openness");
            // CreateDirectory leaves an existing folder as it is, so calling it on every write is
            // fine.
            Directory.CreateDirectory(directory);
            // The file name joins the sanitized DB name and the current Unix time in milliseconds,
            // formatted invariantly, so repeated writes for one DB normally get distinct files.
            var fileName = SanitizeFileName(dbName) + "-" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture) + ".db";
            var path = Path.Combine(directory, fileName);
            File.WriteAllText(path, string.IsNullOrWhiteSpace(sourceText) ? BuildGlobalDbSource(dbName) : sourceText, System.Text.Encoding.UTF8);
            return path;
        }

        /// <summary>
        /// Emits a minimal global data block with optimized access on and one Int member named
        /// Value. The name is quoted with embedded double quotes doubled, so My"DB becomes
        /// "My""DB".
        /// </summary>
        private static string BuildGlobalDbSource(string dbName)
        {
            return "DATA_BLOCK \"" + dbName.Replace("\"", "\"\"") + "\"" + Environment.NewLine +
                   "{ S7_Optimized_Access := 'TRUE' }" + Environment.NewLine +
                   "VERSION : 0.1" + Environment.NewLine +
                   "NON_RETAIN" + Environment.NewLine +
                   "VAR" + Environment.NewLine +
                   "    Value : Int;" + Environment.NewLine +
                   "END_VAR" + Environment.NewLine +
                   "BEGIN" + Environment.NewLine +
                   "END_DATA_BLOCK" + Environment.NewLine;
        }

        /// <summary>
        /// Uses the same folder and naming as the global variant, adding -inst- so instance and
        /// global sources for one DB name get different files; it takes no caller-supplied text.
        /// </summary>
        private static string WriteInstanceDbExternalSourceFile(string dbName, string fbName)
        {
            var directory = Path.Combine(Path.GetTempPath(), "evdevik-tia-openness");
            Directory.CreateDirectory(directory);
            var fileName = SanitizeFileName(dbName) + "-inst-" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture) + ".db";
            var path = Path.Combine(directory, fileName);
            File.WriteAllText(path, BuildInstanceDbSource(dbName, fbName), System.Text.Encoding.UTF8);
            return path;
        }

        /// <summary>
        /// An instance DB source names the DB and then, on its own line, the function block it
        /// instantiates. Both names are quoted with embedded quotes doubled, and there is no
        /// variable section.
        /// </summary>
        private static string BuildInstanceDbSource(string dbName, string fbName)
        {
            return "DATA_BLOCK \"" + dbName.Replace("\"", "\"\"") + "\"" + Environment.NewLine +
                   "\"" + fbName.Replace("\"", "\"\"") + "\"" + Environment.NewLine +
                   "BEGIN" + Environment.NewLine +
                   "END_DATA_BLOCK" + Environment.NewLine;
        }

        /// <summary>
        /// Replaces every character that is invalid in file names with an underscore, then trims. A
        /// result that ends up blank becomes GlobalDB, so "A/B" gives "A_B" and "  " gives
        /// "GlobalDB".
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var chars = name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray();
            var value = new string(chars).Trim();
            return string.IsNullOrWhiteSpace(value) ? "GlobalDB" : value;
        }

        /// <summary>
        /// Imports a source file into the PLC's external sources and generates blocks from it.
        /// CreateFromFile is chosen from overloads with the most parameters first, while
        /// GenerateBlocksFromSource is chosen with the fewest first, each filtered by its CanCall
        /// predicate. The created external source is returned, not the generated blocks.
        /// </summary>
        private object GenerateExternalSource(
            object plcSoftware,
            string sourceName,
            string sourcePath,
            BridgeCommandRequest request)
        {
            var externalSourceGroup = GetProperty(plcSoftware, "ExternalSourceGroup");
            var externalSources = GetProperty(externalSourceGroup, "ExternalSources");
            var createFromFile = externalSources.GetType().GetMethods()
                .Where(m => m.Name == "CreateFromFile")
                .OrderByDescending(m => m.GetParameters().Length)
                .FirstOrDefault(m => CanCallCreateFromFile(m));
            if (createFromFile == null)
            {
                throw new MissingMethodException(externalSources.GetType().FullName, "CreateFromFile(name,path)");
            }

            // BuildCreateFromFileArgs shapes the arguments to whichever overload won, and a null
            // source is rejected before its methods are looked up.
            var source = createFromFile.Invoke(externalSources, BuildCreateFromFileArgs(createFromFile, sourceName, sourcePath));
            if (source == null)
            {
                throw new InvalidOperationException("CreateFromFile returned null.");
            }

            var generate = source.GetType().GetMethods()
                .Where(m => m.Name == "GenerateBlocksFromSource")
                .OrderBy(m => m.GetParameters().Length)
                .FirstOrDefault(m => CanCallGenerateBlocksFromSource(m));
            if (generate == null)
            {
                throw new MissingMethodException(source.GetType().FullName, "GenerateBlocksFromSource(GenerateBlockOption)");
            }

            generate.Invoke(source, BuildGenerateArgs(generate, request));
            return source;
        }

        /// <summary>
        /// Compiles each object that FlattenObjects yields, in order, and returns only the last
        /// compile result. Earlier results are discarded, and null is returned when nothing is
        /// yielded.
        /// </summary>
        private static object CompileGeneratedObjectsWithResult(object generated)
        {
            object lastCompileResult = null;
            foreach (var item in FlattenObjects(generated))
            {
                lastCompileResult = CompileObject(item);
            }
            return lastCompileResult;
        }

        /// <summary>
        /// Returns a single summary when exactly one object is flattened from db, otherwise an
        /// array of summaries (empty when there are none). Each path is targetPath combined with
        /// that object's Name.
        /// </summary>
        private static object SummarizeCreatedGlobalDb(
            object db,
            string targetPath)
        {
            var items = FlattenObjects(db).ToArray();
            if (items.Length == 1)
            {
                return SummarizeBlock(items[0], CombinePath(targetPath, GetStringProperty(items[0], "Name")));
            }

            return items.Select(item => SummarizeBlock(item, CombinePath(targetPath, GetStringProperty(item, "Name")))).ToArray();
        }

        /// <summary>
        /// Confirmation comes only from the request's confirm entry, as interpreted by ParseBool.
        /// </summary>
        private static bool Confirmed(BridgeCommandRequest request)
        {
            return ParseBool(request.Get("confirm"));
        }

        /// <summary>
        /// Builds the failure for a delete attempted without confirmation; its details show the
        /// exact parameter to add.
        /// </summary>
        private static BridgeResult DeleteConfirmationRequired(string stage)
        {
            return BridgeResult.Failure(
                stage,
                "TIA_DELETE_CONFIRMATION_REQUIRED",
                "Deletion requires confirm=true. Resolve the object path first and pass confirm=true only after the requested target is unambiguous.",
                new { confirm = "confirm=true" });
        }

        /// <summary>
        /// General form of the same failure, with a message chosen by the caller and its own error
        /// code.
        /// </summary>
        private static BridgeResult ConfirmationRequired(string stage, string message)
        {
            return BridgeResult.Failure(
                stage,
                "TIA_CONFIRMATION_REQUIRED",
                message,
                new { confirm = "confirm=true" });
        }

        /// <summary>
        /// Returns null (no objection) when no kind was requested, when it is auto, or when its
        /// canonical form equals the resolved kind. Otherwise it returns a mismatch failure
        /// carrying both kinds and the resolved path. kind is read first, and object-kind only when
        /// kind is null.
        /// </summary>
        private static BridgeResult EnsureRequestedKind(BridgeCommandRequest request, ResolvedObject resolved)
        {
            var requested = request.Get("kind") ?? request.Get("object-kind");
            if (string.IsNullOrWhiteSpace(requested) || requested.Equals("auto", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var canonical = CanonicalKind(requested);
            // The comparison is ordinal and case-sensitive; for example, a requested "Tag-Table"
            // canonicalizes to tag_table and matches a resolved kind of exactly tag_table.
            if (canonical == resolved.Kind)
            {
                return null;
            }

            return BridgeResult.Failure(
                request.Command,
                "TIA_OBJECT_KIND_MISMATCH",
                "Resolved object kind does not match the requested delete kind.",
                new { requested = requested, resolvedKind = resolved.Kind, resolvedPath = resolved.Path });
        }

        /// <summary>
        /// Lowercases the value and turns dashes into underscores, then folds known synonyms to one
        /// name. Unknown kinds pass through in normalized form, so "Device-Item" becomes
        /// device_item.
        /// </summary>
        private static string CanonicalKind(string value)
        {
            var normalized = value.Trim().Replace("-", "_").ToLowerInvariant();
            if (normalized == "datatype" || normalized == "data_type" || normalized == "type")
            {
                return "type";
            }
            if (normalized == "tagtable" || normalized == "tag_table")
            {
                return "tag_table";
            }
            if (normalized == "plc_tag" || normalized == "tag")
            {
                return "tag";
            }
            if (normalized == "plc_block" || normalized == "block")
            {
                return "block";
            }
            if (normalized == "userconstant" || normalized == "user_constant" || normalized == "plc_user_constant")
            {
                return "user_constant";
            }
            return normalized;
        }

        /// <summary>
        /// Checks delete rules in a fixed order and returns the first failure, or null when
        /// deletion may proceed. force lifts the HMI, device, hardware, protected-block and group
        /// checks, but not the default tag table check.
        /// </summary>
        private static BridgeResult EnsureCanDelete(ResolvedObject resolved, bool force)
        {
            // Kind tests here are ordinal, except the hmi_ prefix and _group suffix tests, which
            // ignore case.
            if (resolved.Kind.StartsWith("hmi_", StringComparison.OrdinalIgnoreCase) && !force)
            {
                return BridgeResult.Failure(
                    "delete-object",
                    "TIA_HMI_DELETE_REQUIRES_FORCE",
                    "HMI deletion can remove screens, tag tables, connections, or folders. Pass force=true only when the user explicitly requested deleting this HMI object.",
                    new { path = resolved.Path, kind = resolved.Kind });
            }

            if (resolved.Kind == "device" && !force)
            {
                return BridgeResult.Failure(
                    "delete-object",
                    "TIA_DEVICE_DELETE_REQUIRES_FORCE",
                    "Device deletion is high blast radius. Pass force=true only when the user explicitly requested deleting the device.",
                    new { path = resolved.Path, kind = resolved.Kind });
            }

            if ((resolved.Kind == "device_item" || resolved.Kind == "subnet") && !force)
            {
                return BridgeResult.Failure(
                    "delete-object",
                    "TIA_HARDWARE_DELETE_REQUIRES_FORCE",
                    "Hardware object deletion can break device/network configuration. Pass force=true only when the user explicitly requested deleting this hardware object.",
                    new { path = resolved.Path, kind = resolved.Kind });
            }

            // This check ignores force, so the default table is refused even when deletion is
            // forced.
            if (resolved.Kind == "tag_table" && IsDefaultTagTable(resolved.Object))
            {
                return BridgeResult.Failure(
                    "delete-object",
                    "TIA_DEFAULT_TAG_TABLE_PROTECTED",
                    "The default TIA tag table cannot be deleted.",
                    new { path = resolved.Path });
            }

            if (resolved.Kind == "block" && LooksProtectedBlock(resolved.Object, force))
            {
                // Number is read only to fill the failure details; the protection decision was
                // already made by LooksProtectedBlock.
                var blockNumber = SafeGet(() => Convert.ToString(GetProperty(resolved.Object, "Number")));
                return BridgeResult.Failure(
                    "delete-object",
                    "TIA_PROTECTED_BLOCK_DELETE_REQUIRES_FORCE",
                    "This block looks like a default/system entry. Pass force=true only when the user explicitly requested deleting it.",
                    new { path = resolved.Path, name = GetStringProperty(resolved.Object, "Name"), number = blockNumber });
            }

            // Because checks run in order, an HMI kind ending in _group reports the HMI code
            // rather than the group code.
            if (resolved.Kind.EndsWith("_group", StringComparison.OrdinalIgnoreCase) && !force)
            {
                return BridgeResult.Failure(
                    "delete-object",
                    "TIA_GROUP_DELETE_REQUIRES_FORCE",
                    "Group deletion can delete multiple child objects. Pass force=true only when the user explicitly requested deleting the group.",
                    new { path = resolved.Path, kind = resolved.Kind });
            }

            return null;
        }

        /// <summary>
        /// A block counts as protected when its Name is Main or OB1 (any case), or when its type is
        /// named OB (or its full name ends in .OB) and its Number reads as "1". force
        /// short-circuits the check to false.
        /// </summary>
        private static bool LooksProtectedBlock(object block, bool force)
        {
            if (force)
            {
                return false;
            }

            var name = GetStringProperty(block, "Name");
            // A missing Number becomes an empty string, which never equals "1".
            var number = SafeGet(() => Convert.ToString(GetProperty(block, "Number"))) ?? String.Empty;
            var typeName = block.GetType().Name;
            var fullName = block.GetType().FullName ?? String.Empty;
            var looksOb = typeName.Equals("OB", StringComparison.OrdinalIgnoreCase)
                || fullName.EndsWith(".OB", StringComparison.OrdinalIgnoreCase);
            return name.Equals("Main", StringComparison.OrdinalIgnoreCase)
                || name.Equals("OB1", StringComparison.OrdinalIgnoreCase)
                || (looksOb && number == "1");
        }

        /// <summary>
        /// IsDefault is read as text and compared to "true" ignoring case, so a boolean true,
        /// rendered by Convert.ToString as True, matches and a null value does not.
        /// </summary>
        private static bool IsDefaultTagTable(object table)
        {
            var value = SafeGet(() => Convert.ToString(GetProperty(table, "IsDefault")));
            return value != null && value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the first item whose Name matches under PathEquals, or null if none does; later
        /// items with the same name are never reached.
        /// </summary>
        private static object FindByName(IEnumerable<object> items, string name)
        {
            foreach (var item in items)
            {
                if (PathEquals(GetStringProperty(item, "Name"), name))
                {
                    return item;
                }
            }
            return null;
        }
    }
}
