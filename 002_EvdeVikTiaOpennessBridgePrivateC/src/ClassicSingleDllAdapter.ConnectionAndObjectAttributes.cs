/*
 * Resolves an online connection target and reads or writes engineering-object data, finding every
 * member by reflection at runtime instead of through compile-time types. Connection resolution
 * walks the configuration graph from mode to PC interface to a target interface or address, with a
 * fallback for renamed PLCSIM interfaces. `ApplyConnectionConfiguration` then hands the chosen
 * target to a reflected `ApplyConfiguration` overload. The rest builds anonymous report objects:
 * ProDiag supervisions and CSV export, hardware device trees, property and attribute snapshots,
 * attribute infos, fingerprint, status and protection probes. Attribute writes parse request
 * options into a name-to-text map, then apply each entry through `SetAttribute` with type
 * conversion. Most lookup and invocation failures come back as structured result objects, not
 * exceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EvdeVik.TiaOpennessBridge.Models;
using NewS7Client = Sharp7.S7Client;

namespace EvdeVik.TiaOpennessBridge.Private.Classic
{
    internal sealed partial class ClassicSingleDllAdapter : IPrivateTiaAdapter
    {
        /// <summary>
        /// Resolves in a fixed order: mode, then PC interface, then the target. For the target, an
        /// explicit address wins over a target-interface name, and a lone target interface is used
        /// when neither is given. Each miss returns `ConnectionSelection.Fail` with its own error
        /// code and the available names. The last argument to `Success` is true only when the
        /// resolved PC interface name contains "PLCSIM", case-insensitively.
        /// </summary>
        private ConnectionSelection ResolveConnectionSelection(object configuration, BridgeCommandRequest request)
        {
            // Each option has aliases, and the first non-null one wins. The mode defaults to
            // "PN/IE" and the interface number to "1".
            var modeName = request.Get("mode") ?? request.Get("connection-mode") ?? "PN/IE";
            var interfaceName = request.Get("pc-interface") ?? request.Get("interface-name");
            var interfaceNumber = request.Get("interface-number") ?? request.Get("pc-interface-number") ?? "1";
            var targetInterfaceName = request.Get("target-interface") ?? request.Get("target-interface-name");
            var targetAddressName = request.Get("target-address") ?? request.Get("address-name") ?? request.Get("ip-address");

            // The mode is looked up by name on the configuration's Modes collection. The failure
            // details list every mode name so the caller can retry with a valid one.
            var mode = InvokeFind(GetProperty(configuration, "Modes"), modeName);
            if (mode == null)
            {
                return ConnectionSelection.Fail(BridgeResult.Failure(request.Command, "TIA_CONNECTION_MODE_NOT_FOUND", "Requested connection mode was not found.", new
                {
                    mode = modeName,
                    available = SafeDynamicEnumerable(configuration, "Modes").Select(m => GetStringProperty(m, "Name")).ToArray()
                }, "failed"));
            }

            // Without a pc-interface option the call still succeeds, but with a null target and a
            // false PLCSIM flag. Any later steps therefore get nothing to apply.
            if (string.IsNullOrWhiteSpace(interfaceName))
            {
                return ConnectionSelection.Success(null, new
                {
                    mode = modeName,
                    lastUsed = false,
                    reason = "pc-interface not provided"
                }, false);
            }

            var interfaces = GetProperty(mode, "PcInterfaces");
            // The parsed number is passed with the name to the find on PcInterfaces, so "1"
            // selects the interface numbered 1.
            int pcInterfaceNumber = 1;
            int.TryParse(interfaceNumber, out pcInterfaceNumber);
            var pcInterface = InvokeFind(interfaces, interfaceName, pcInterfaceNumber);
            var usedPlcsimFallback = false;
            // The fallback runs only when the exact lookup failed and the requested name itself
            // contains "PLCSIM". Candidates are PLCSIM-named interfaces whose Number is blank or
            // equals the requested number. For example, a request for interface 1 when "PLCSIM" #1
            // and "PLCSIM Virtual" #1 both exist ends in TIA_PLCSIM_INTERFACE_AMBIGUOUS.
            if (pcInterface == null && interfaceName.IndexOf("PLCSIM", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var plcsimCandidates = SafeEnumerable(interfaces)
                    .Where(candidate => GetStringProperty(candidate, "Name").IndexOf("PLCSIM", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Where(candidate =>
                    {
                        // A blank or unreadable Number does not exclude a candidate, so unnumbered
                        // interfaces match any requested number.
                        var number = SafeGet(() => Convert.ToString(GetProperty(candidate, "Number")));
                        return string.IsNullOrWhiteSpace(number) || number == Convert.ToString(pcInterfaceNumber);
                    })
                    .ToArray();
                if (plcsimCandidates.Length > 1)
                {
                    return ConnectionSelection.Fail(BridgeResult.Failure(request.Command, "TIA_PLCSIM_INTERFACE_AMBIGUOUS", "The requested PLCSIM interface name changed, but more than one PLCSIM-marked interface is available. Re-run list-online-targets and select one exact interface.", new
                    {
                        mode = modeName,
                        name = interfaceName,
                        number = pcInterfaceNumber,
                        available = plcsimCandidates.Select(candidate => GetStringProperty(candidate, "Name")).ToArray()
                    }, "failed"));
                }

                // Exactly one candidate is adopted and flagged. Zero candidates leave pcInterface
                // null and fall through to TIA_PC_INTERFACE_NOT_FOUND.
                if (plcsimCandidates.Length == 1)
                {
                    pcInterface = plcsimCandidates[0];
                    usedPlcsimFallback = true;
                }
            }
            if (pcInterface == null)
            {
                return ConnectionSelection.Fail(BridgeResult.Failure(request.Command, "TIA_PC_INTERFACE_NOT_FOUND", "Requested PC interface was not found.", new
                {
                    mode = modeName,
                    name = interfaceName,
                    number = pcInterfaceNumber,
                    available = SafeEnumerable(interfaces).Select(candidate => GetStringProperty(candidate, "Name")).ToArray()
                }, "failed"));
            }

            // After a fallback this name can differ from the requested one. Both are reported, and
            // the actual name is the one that drives the PLCSIM flag.
            var actualPcInterfaceName = GetStringProperty(pcInterface, "Name");
            object selected = null;
            var selectionKind = string.Empty;
            if (!string.IsNullOrWhiteSpace(targetAddressName))
            {
                // The address is searched across the interface, its target interfaces, subnets and
                // gateways, not just the direct address list.
                selected = FindConfigurationAddress(pcInterface, targetAddressName);
                selectionKind = "address";
                if (selected == null)
                {
                    return ConnectionSelection.Fail(BridgeResult.Failure(request.Command, "TIA_CONNECTION_ADDRESS_NOT_FOUND", "Requested connection address was not found on the selected PC interface/subnet/gateway.", new
                    {
                        mode = modeName,
                        pcInterface = interfaceName,
                        interfaceNumber = pcInterfaceNumber,
                        targetAddress = targetAddressName
                    }, "failed"));
                }
            }
            else if (!string.IsNullOrWhiteSpace(targetInterfaceName))
            {
                selected = InvokeFind(GetProperty(pcInterface, "TargetInterfaces"), targetInterfaceName);
                selectionKind = "target-interface";
                if (selected == null)
                {
                    return ConnectionSelection.Fail(BridgeResult.Failure(request.Command, "TIA_TARGET_INTERFACE_NOT_FOUND", "Requested target interface was not found on the selected PC interface.", new
                    {
                        mode = modeName,
                        pcInterface = interfaceName,
                        interfaceNumber = pcInterfaceNumber,
                        targetInterface = targetInterfaceName
                    }, "failed"));
                }
            }
            else
            {
                // With no explicit target, zero or one target interface is accepted. Several are
                // rejected because picking one would be arbitrary.
                var targets = SafeDynamicEnumerable(pcInterface, "TargetInterfaces").ToArray();
                if (targets.Length > 1)
                {
                    return ConnectionSelection.Fail(BridgeResult.Failure(request.Command, "TIA_CONNECTION_TARGET_AMBIGUOUS", "The selected PC interface exposes multiple target interfaces. Pass target-interface or target-address from list-online-targets.", new
                    {
                        mode = modeName,
                        pcInterface = interfaceName,
                        interfaceNumber = pcInterfaceNumber,
                        available = targets.Select(target => GetStringProperty(target, "Name")).ToArray()
                    }, "failed"));
                }

                // With zero target interfaces, `SingleOrDefault` yields null and the check below
                // reports TIA_CONNECTION_TARGET_NOT_FOUND. The address and target-interface
                // branches have already returned on null.
                selected = targets.SingleOrDefault();
                selectionKind = "only-target-interface";
            }

            if (selected == null)
            {
                return ConnectionSelection.Fail(BridgeResult.Failure(request.Command, "TIA_CONNECTION_TARGET_NOT_FOUND", "No target interface/address was available for the selected PC interface.", new
                {
                    mode = modeName,
                    pcInterface = interfaceName,
                    interfaceNumber = pcInterfaceNumber
                }, "failed"));
            }

            // The selected object's own Name and Address are echoed alongside the requested names,
            // so callers can confirm what was actually chosen.
            return ConnectionSelection.Success(selected, new
            {
                mode = modeName,
                pcInterface = interfaceName,
                actualPcInterface = actualPcInterfaceName,
                interfaceNumber = pcInterfaceNumber,
                usedPlcsimFallback = usedPlcsimFallback,
                selectedBy = selectionKind,
                selectedTarget = SafeGet(() => Convert.ToString(GetProperty(selected, "Name"))),
                selectedAddress = SafeGet(() => Convert.ToString(GetProperty(selected, "Address")))
            }, actualPcInterfaceName.IndexOf("PLCSIM", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Picks the first public `ApplyConfiguration` overload with a single parameter whose type
        /// accepts the target, in `GetMethods` order. If none matches, it throws
        /// `MissingMethodException` naming the target's type. The target must be non-null, because
        /// a null target matches no overload and then fails while building the exception message.
        /// </summary>
        private static void ApplyConnectionConfiguration(object configuration, object target)
        {
            var method = configuration.GetType().GetMethods()
                .FirstOrDefault(m => m.Name == "ApplyConfiguration" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsInstanceOfType(target));
            if (method == null)
            {
                throw new MissingMethodException(configuration.GetType().FullName, "ApplyConfiguration(" + target.GetType().Name + ")");
            }

            method.Invoke(configuration, new[] { target });
        }

        /// <summary>
        /// Depth-first search that returns the first case-insensitive match on Name or Address.
        /// Order: the interface's direct Addresses, then each target interface's Addresses, then
        /// each subnet's Addresses followed by that subnet's gateways' Addresses. Returns null when
        /// nothing matches.
        /// </summary>
        private static object FindConfigurationAddress(object pcInterface, string addressName)
        {
            foreach (var directAddress in SafeDynamicEnumerable(pcInterface, "Addresses"))
            {
                if (NameOrAddressMatches(directAddress, addressName))
                {
                    return directAddress;
                }
            }

            foreach (var target in SafeDynamicEnumerable(pcInterface, "TargetInterfaces"))
            {
                foreach (var address in SafeDynamicEnumerable(target, "Addresses"))
                {
                    if (NameOrAddressMatches(address, addressName))
                    {
                        return address;
                    }
                }
            }

            foreach (var subnet in SafeDynamicEnumerable(pcInterface, "Subnets"))
            {
                foreach (var address in SafeDynamicEnumerable(subnet, "Addresses"))
                {
                    if (NameOrAddressMatches(address, addressName))
                    {
                        return address;
                    }
                }

                foreach (var gateway in SafeDynamicEnumerable(subnet, "Gateways"))
                {
                    foreach (var address in SafeDynamicEnumerable(gateway, "Addresses"))
                    {
                        if (NameOrAddressMatches(address, addressName))
                        {
                            return address;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// A match on either the display name or the stringified Address value counts, both
        /// compared ignoring case.
        /// </summary>
        private static bool NameOrAddressMatches(object target, string expected)
        {
            return string.Equals(GetStringProperty(target, "Name"), expected, StringComparison.OrdinalIgnoreCase)
                || string.Equals(SafeGet(() => Convert.ToString(GetProperty(target, "Address"))), expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Combines live supervisions with an export attempt. hasProDiagInfo is true when at least
        /// one supervision was read or the export produced a result. supervisions.available is true
        /// whenever the collection exists, even if it is empty.
        /// </summary>
        private object ReadProDiagBlock(object block, string path, string exportDirectory, bool includeEmpty)
        {
            var supervisions = new object[0];
            var hasSupervisions = false;
            string supervisionsError = null;
            try
            {
                var supervisionCollection = SafeGetObject(() => GetProperty(block, "Supervisions"));
                if (supervisionCollection != null)
                {
                    hasSupervisions = true;
                    // If enumeration throws, only the message is kept. The count then reports zero
                    // and the export still runs.
                    supervisions = SafeEnumerable(supervisionCollection)
                        .Select((item, index) => ReadProDiagSupervision(item, index))
                        .ToArray();
                }
            }
            catch (Exception ex)
            {
                supervisionsError = ex.Message;
            }

            var export = TryExportProDiagInfo(block, path, exportDirectory);
            // The export result is an anonymous object, so its exported flag is read back by
            // reflection and compared as text. A bool formats as "True", and results without the
            // member count as not exported.
            var exportSucceeded = string.Equals(SafeGet(() => Convert.ToString(GetProperty(export, "exported"))), "True", StringComparison.OrdinalIgnoreCase);
            var hasProDiagInfo = supervisions.Length > 0 || exportSucceeded;
            return new
            {
                block = SummarizeBlock(block, path),
                hasProDiagInfo = hasProDiagInfo,
                includedByDefault = includeEmpty,
                supervisions = new
                {
                    available = hasSupervisions,
                    count = supervisions.Length,
                    items = supervisions,
                    error = supervisionsError
                },
                export = export
            };
        }

        /// <summary>
        /// Each fixed name is tried both as a CLR property and as an engineering attribute.
        /// Properties keep only non-null values, and attributes keep only rows whose ok flag is
        /// true, so absent names simply drop out.
        /// </summary>
        private object ReadProDiagSupervision(object supervision, int index)
        {
            var usefulNames = new[]
            {
                "Name", "Number", "Text", "Comment", "State", "Status", "Type", "SupervisionType",
                "MonitoringType", "Operand", "Address", "Tag", "Variable", "AlarmText", "MessageText",
                "DisplayClass", "Acknowledgement", "DelayTime", "Priority"
            };
            return new
            {
                index = index,
                clrType = supervision.GetType().FullName,
                properties = usefulNames
                    .Select(name => new { name, value = SafeGet(() => Convert.ToString(GetProperty(supervision, name))) })
                    .Where(item => item.value != null)
                    .ToArray(),
                attributes = usefulNames
                    .Select(name => ReadSingleObjectAttribute(supervision, name))
                    .Where(IsOkAttribute)
                    .ToArray()
            };
        }

        /// <summary>
        /// Returns one of three shapes: supported=false when the block has no
        /// `ExportProDIAGInfo(DirectoryInfo)`, attempted without export when no directory is given,
        /// or the export outcome.
        /// </summary>
        private object TryExportProDiagInfo(object block, string path, string exportDirectory)
        {
            var method = block.GetType().GetMethods().FirstOrDefault(CanCallExportProDiagInfo);
            if (method == null)
            {
                return new
                {
                    supported = false,
                    reason = "ExportProDIAGInfo(DirectoryInfo) was not exposed by this block on the local PublicAPI."
                };
            }

            if (string.IsNullOrWhiteSpace(exportDirectory))
            {
                return new
                {
                    attempted = true,
                    exported = false,
                    reason = "Provide output-directory to export ProDiag info."
                };
            }

            try
            {
                // Each block exports into its own subdirectory named from the sanitized base name
                // of its path. `Create` does nothing if the directory already exists.
                var directory = new DirectoryInfo(Path.Combine(exportDirectory, SanitizeFileStem(BaseName(path))));
                directory.Create();
                // Snapshotting the files before the call lets the result list only files that are
                // new. A file that already existed and was rewritten is not reported.
                var before = directory.Exists ? directory.GetFiles("*", SearchOption.TopDirectoryOnly).Select(file => file.FullName).ToArray() : new string[0];
                method.Invoke(block, new object[] { directory });
                var after = directory.GetFiles("*", SearchOption.TopDirectoryOnly).Select(file => file.FullName).ToArray();
                return new
                {
                    attempted = true,
                    exported = true,
                    directory = directory.FullName,
                    files = after.Except(before, StringComparer.OrdinalIgnoreCase).DefaultIfEmpty(string.Empty).Where(file => !string.IsNullOrWhiteSpace(file)).ToArray(),
                    method = "FB.ExportProDIAGInfo(DirectoryInfo)",
                    format = "csv"
                };
            }
            catch (TargetInvocationException ex)
            {
                return new
                {
                    attempted = true,
                    exported = false,
                    error = ex.InnerException?.Message ?? ex.Message
                };
            }
            catch (Exception ex)
            {
                return new
                {
                    attempted = true,
                    exported = false,
                    error = ex.Message
                };
            }
        }

        /// <summary>
        /// Requires an exact `DirectoryInfo` parameter, not a base type, matching the single
        /// argument passed at invocation.
        /// </summary>
        private static bool CanCallExportProDiagInfo(MethodInfo method)
        {
            var parameters = method.GetParameters();
            return method.Name == "ExportProDIAGInfo" && parameters.Length == 1 && parameters[0].ParameterType == typeof(DirectoryInfo);
        }

        /// <summary>
        /// False when the report lacks hasProDiagInfo or it does not parse as a boolean.
        /// </summary>
        private static bool HasProDiagObjects(object report)
        {
            bool value;
            // Works on reports from `ReadProDiagBlock`, whose bool flag formats as "True" or
            // "False" and parses back here.
            return bool.TryParse(SafeGet(() => Convert.ToString(GetProperty(report, "hasProDiagInfo"))), out value) && value;
        }

        /// <summary>
        /// Recognises rows from `ReadSingleObjectAttribute`, where ok is a bool that stringifies to
        /// "True".
        /// </summary>
        private static bool IsOkAttribute(object value)
        {
            return string.Equals(SafeGet(() => Convert.ToString(GetProperty(value, "ok"))), "True", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Replaces invalid file-name characters and '/' with '_', then trims '_' and spaces from
        /// both ends. On Windows, a normalized "Main:FB" becomes "Main_FB". If nothing is left, for
        /// example "&lt;&gt;" becoming "__" and then "", the stem falls back to "prodiag".
        /// </summary>
        private static string SanitizeFileStem(string value)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var cleaned = new string(NormalizeObjectPath(value).Select(ch => invalid.Contains(ch) || ch == '/' ? '_' : ch).ToArray()).Trim('_', ' ');
            return string.IsNullOrWhiteSpace(cleaned) ? "prodiag" : cleaned;
        }

        /// <summary>
        /// path repeats the device Name. Device items are read recursively through
        /// `ReadDeviceItem`.
        /// </summary>
        private object ReadHardwareDevice(object device)
        {
            return new
            {
                name = GetStringProperty(device, "Name"),
                path = GetStringProperty(device, "Name"),
                typeIdentifier = SafeGet(() => Convert.ToString(GetProperty(device, "TypeIdentifier"))),
                deviceItems = SafeDynamicEnumerable(device, "DeviceItems").Select(ReadDeviceItem).ToArray()
            };
        }

        /// <summary>
        /// Recurses into nested DeviceItems, so the output depth follows the hardware tree. Each
        /// level also carries its IO addresses and network interfaces.
        /// </summary>
        private object ReadDeviceItem(object item)
        {
            return new
            {
                name = GetStringProperty(item, "Name"),
                typeIdentifier = SafeGet(() => Convert.ToString(GetProperty(item, "TypeIdentifier"))),
                positionNumber = SafeGet(() => Convert.ToString(GetProperty(item, "PositionNumber"))),
                deviceItemUsage = ReadEngineeringAttribute(item, "DeviceItemUsage"),
                addresses = SafeDynamicEnumerable(item, "Addresses").Select(ReadIoAddress).ToArray(),
                networkInterfaces = ReadNetworkInterfaces(item).ToArray(),
                children = SafeDynamicEnumerable(item, "DeviceItems").Select(ReadDeviceItem).ToArray()
            };
        }

        /// <summary>
        /// Every field is stringified and may be null when the property cannot be read.
        /// </summary>
        private object ReadIoAddress(object address)
        {
            return new
            {
                ioType = SafeGet(() => Convert.ToString(GetProperty(address, "IoType"))),
                startAddress = SafeGet(() => Convert.ToString(GetProperty(address, "StartAddress"))),
                length = SafeGet(() => Convert.ToString(GetProperty(address, "Length")))
            };
        }

        /// <summary>
        /// Only candidates that yield a non-null value are stored. Kind and ClrType are always
        /// added last. Keys compare case-insensitively.
        /// </summary>
        private object ReadObjectProperties(object target, string kind)
        {
            var candidates = new[]
            {
                "Name", "Number", "ProgrammingLanguage", "IsConsistent", "IsKnowHowProtected",
                "IsDefault", "DataTypeName", "LogicalAddress", "Comment", "Value",
                "ExternalAccessible", "ExternalVisible", "ExternalWritable", "Namespace",
                "TypeIdentifier", "PositionNumber", "Classification"
            };
            var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in candidates)
            {
                var value = SafeGet(() => StringifyEngineeringValue(GetProperty(target, name)));
                if (value != null)
                {
                    properties[name] = value;
                }
            }

            properties["Kind"] = kind;
            properties["ClrType"] = target.GetType().FullName;
            return properties;
        }

        private object[] ReadObjectAttributes(object target, string[] requestedAttributes)
        {
            // An empty request falls back to default names for the object. Names repeated with
            // different casing are read once.
            var names = requestedAttributes.Length > 0 ? requestedAttributes : DefaultAttributeNamesFor(target);
            var rows = new List<object>();
            foreach (var name in names.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                rows.Add(ReadSingleObjectAttribute(target, name));
            }
            return rows.ToArray();
        }

        /// <summary>
        /// Returns the raw attribute value, or null on any failure. A null result therefore does
        /// not separate a missing method, a thrown error and a genuinely null attribute.
        /// </summary>
        private object ReadCurrentAttributeValue(object target, string name)
        {
            try
            {
                // A public `GetAttribute(string)` on the runtime type is tried first. If the type
                // only implements `IEngineeringObject` explicitly, that method is not public on
                // the class, so the interface's method is used instead.
                MethodInfo method = target.GetType().GetMethod("GetAttribute", new[] { typeof(string) });
                if (method == null)
                {
                    var engineeringObjectType = FindRuntimeType("Siemens.Engineering.IEngineeringObject");
                    if (engineeringObjectType != null && engineeringObjectType.IsInstanceOfType(target))
                    {
                        method = engineeringObjectType.GetMethod("GetAttribute", new[] { typeof(string) });
                    }
                }

                return method == null ? null : method.Invoke(target, new object[] { name });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Always returns a row and never throws. ok=false rows carry an error text. ok=true rows
        /// carry the stringified value and its CLR type name, both empty when the attribute value
        /// is null.
        /// </summary>
        private object ReadSingleObjectAttribute(object target, string name)
        {
            try
            {
                MethodInfo method = target.GetType().GetMethod("GetAttribute", new[] { typeof(string) });
                if (method == null)
                {
                    var engineeringObjectType = FindRuntimeType("Siemens.Engineering.IEngineeringObject");
                    if (engineeringObjectType != null && engineeringObjectType.IsInstanceOfType(target))
                    {
                        method = engineeringObjectType.GetMethod("GetAttribute", new[] { typeof(string) });
                    }
                }

                if (method == null)
                {
                    return new
                    {
                        name = name,
                        ok = false,
                        error = "GetAttribute method not available on this resolved object."
                    };
                }

                var value = method.Invoke(target, new object[] { name });
                var text = value == null ? string.Empty : StringifyEngineeringValue(value);
                return new
                {
                    name = name,
                    ok = true,
                    value = text,
                    type = value == null ? string.Empty : value.GetType().FullName
                };
            }
            catch (TargetInvocationException ex)
            {
                return new { name = name, ok = false, error = ex.InnerException?.Message ?? ex.Message };
            }
            catch (Exception ex)
            {
                return new { name = name, ok = false, error = ex.Message };
            }
        }

        /// <summary>
        /// Merges three sources, and later ones override earlier ones under case-insensitive names:
        /// the encoded list, the single attribute/name plus value pair, then every
        /// "attribute-&lt;name&gt;" option. For example, attributes="Comment=a;Author=b" with
        /// attribute-Comment=c yields Comment=c and Author=b.
        /// </summary>
        private Dictionary<string, string> ParseAttributeAssignments(BridgeCommandRequest request)
        {
            var assignments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            AddAttributeAssignments(assignments, request.Get("attributes") ?? request.Get("attribute-assignments") ?? request.Get("attribute_assignments"));

            var attributeName = request.Get("attribute") ?? request.Get("name");
            var attributeValue = request.Get("value");
            // value only has to be present, so an empty string is a valid assignment.
            if (!string.IsNullOrWhiteSpace(attributeName) && attributeValue != null)
            {
                assignments[attributeName.Trim()] = attributeValue;
            }

            foreach (var option in request.Options)
            {
                // attribute-assignments is the encoded list's alias, read above, not an attribute.
                if (option.Key.StartsWith("attribute-", StringComparison.OrdinalIgnoreCase) && option.Key.Length > "attribute-".Length
                    && !option.Key.Equals("attribute-assignments", StringComparison.OrdinalIgnoreCase))
                {
                    assignments[option.Key.Substring("attribute-".Length).Trim()] = option.Value;
                }
            }

            // Keys were already trimmed where they were inserted, so this rebuild only drops blank
            // names and turns null values into empty strings.
            return assignments.Where(pair => !string.IsNullOrWhiteSpace(pair.Key)).ToDictionary(pair => pair.Key.Trim(), pair => pair.Value ?? string.Empty, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Splits on ';', '\n' and '\r' and splits each part at its first '='. The value is kept
        /// untrimmed and may itself contain '=': "Comment= a=b" gives Comment -&gt; " a=b". Parts
        /// with no '=' or a leading '=' are ignored.
        /// </summary>
        private static void AddAttributeAssignments(IDictionary<string, string> assignments, string encoded)
        {
            if (string.IsNullOrWhiteSpace(encoded))
            {
                return;
            }

            foreach (var part in encoded.Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var separator = part.IndexOf('=');
                if (separator <= 0)
                {
                    continue;
                }

                var name = part.Substring(0, separator).Trim();
                if (name.Length > 0)
                {
                    assignments[name] = part.Substring(separator + 1);
                }
            }
        }

        /// <summary>
        /// Records each outcome in applied or skipped instead of throwing. The attribute's current
        /// value decides how the text is converted before `SetAttribute` is invoked.
        /// </summary>
        private void ApplyObjectAttribute(object target, string attributeName, string value, IDictionary<string, object> applied, IDictionary<string, string> skipped)
        {
            try
            {
                var setAttribute = FindSetAttributeMethod(target);
                if (setAttribute == null)
                {
                    skipped[attributeName] = "SetAttribute method not found on this resolved object.";
                    return;
                }

                var current = ReadCurrentAttributeValue(target, attributeName);
                // The type is recognised by a name suffix, so no compile-time reference to the
                // multilingual text type is needed. Such attributes go through the multilingual
                // helper instead of `SetAttribute`.
                if (current != null && (current.GetType().FullName?.EndsWith(".MultilingualText", StringComparison.Ordinal) ?? false))
                {
                    var appliedValues = new Dictionary<string, object>();
                    var skippedValues = new Dictionary<string, string>();
                    // The helper reports into local maps. Only this attribute's entry is copied
                    // out, with a generic reason when it left none.
                    SetOptionalPlainMultilingualText(target, attributeName, value, appliedValues, skippedValues);
                    if (appliedValues.ContainsKey(attributeName))
                    {
                        applied[attributeName] = value ?? string.Empty;
                    }
                    else
                    {
                        string reason;
                        skipped[attributeName] = skippedValues.TryGetValue(attributeName, out reason) ? reason : "MultilingualText write failed.";
                    }
                    return;
                }

                // With no current value, the text is converted to `SetAttribute`'s second
                // parameter type. Otherwise it is converted to the current value's runtime type,
                // so an Int32 attribute gets the text converted toward Int32.
                var converted = current == null ? ConvertForAttribute(setAttribute.GetParameters()[1].ParameterType, value) : ConvertForProperty(current.GetType(), value);
                setAttribute.Invoke(target, new[] { attributeName, converted });
                // applied stores the converted value, not the original text.
                applied[attributeName] = converted ?? string.Empty;
            }
            catch (TargetInvocationException ex)
            {
                skipped[attributeName] = ex.InnerException?.Message ?? ex.Message;
            }
            catch (Exception ex)
            {
                skipped[attributeName] = ex.Message;
            }
        }

        /// <summary>
        /// Prefers a public `SetAttribute(string, X)` on the runtime type. It falls back to the
        /// `IEngineeringObject` interface's method only when the target implements that interface,
        /// and otherwise returns null.
        /// </summary>
        private MethodInfo FindSetAttributeMethod(object target)
        {
            var direct = target.GetType().GetMethods().FirstOrDefault(m => m.Name == "SetAttribute" && m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType == typeof(string));
            if (direct != null)
            {
                return direct;
            }

            var engineeringObjectType = FindRuntimeType("Siemens.Engineering.IEngineeringObject");
            if (engineeringObjectType == null || !engineeringObjectType.IsInstanceOfType(target))
            {
                return null;
            }

            return engineeringObjectType.GetMethods().FirstOrDefault(m => m.Name == "SetAttribute" && m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType == typeof(string));
        }

        /// <summary>
        /// Nullable&lt;T&gt; is unwrapped first, so int? converts like int. Parameters of type
        /// object or string receive the raw text unchanged.
        /// </summary>
        private static object ConvertForAttribute(Type targetType, string value)
        {
            var nonNullableType = Nullable.GetUnderlyingType(targetType) ?? targetType;
            if (nonNullableType == typeof(object) || nonNullableType == typeof(string))
            {
                return value;
            }
            return ConvertForProperty(nonNullableType, value);
        }

        /// <summary>
        /// Returns an empty array when the method is missing or anything throws. type falls back to
        /// DataType when Type reads null.
        /// </summary>
        private object[] ReadObjectAttributeInfos(object target)
        {
            try
            {
                var method = target.GetType().GetMethod("GetAttributeInfos", Type.EmptyTypes);
                if (method == null)
                {
                    var engineeringObjectType = FindRuntimeType("Siemens.Engineering.IEngineeringObject");
                    if (engineeringObjectType != null && engineeringObjectType.IsInstanceOfType(target))
                    {
                        method = engineeringObjectType.GetMethod("GetAttributeInfos", Type.EmptyTypes);
                    }
                }

                if (method == null)
                {
                    return new object[0];
                }

                return SafeEnumerable(method.Invoke(target, new object[0])).Select(info => new
                {
                    name = SafeGet(() => Convert.ToString(GetProperty(info, "Name"))),
                    type = SafeGet(() => Convert.ToString(GetProperty(info, "Type"))) ?? SafeGet(() => Convert.ToString(GetProperty(info, "DataType"))),
                    accessMode = SafeGet(() => Convert.ToString(GetProperty(info, "AccessMode"))),
                    readOnly = SafeGet(() => Convert.ToString(GetProperty(info, "ReadOnly"))),
                    writable = SafeGet(() => Convert.ToString(GetProperty(info, "Writable")))
                }).ToArray();
            }
            catch
            {
                return new object[0];
            }
        }

        /// <summary>
        /// A supported probe wins. After that an error is preferred over a plain reason, giving
        /// three result shapes.
        /// </summary>
        private object ReadObjectFingerprint(object target)
        {
            var probe = ProbeObjectFingerprint(target);
            if (probe.Supported)
            {
                return new
                {
                    supported = true,
                    items = probe.Items
                };
            }

            if (probe.Error != null)
            {
                return new
                {
                    supported = false,
                    error = probe.Error
                };
            }

            return new
            {
                supported = false,
                reason = probe.Reason
            };
        }

        /// <summary>
        /// Unlike the ProDiag reader, attribute rows are not filtered here. Failed lookups appear
        /// with ok=false and their error.
        /// </summary>
        private object ReadObjectStatusSummary(ResolvedObject resolved)
        {
            var target = resolved.Object;
            var candidateNames = new[]
            {
                "IsConsistent", "IsDefault", "IsKnowHowProtected", "IsWriteProtectedInAS",
                "IsAccessible", "IsAvailable", "State", "Status", "ProgrammingLanguage", "Number", "BlockType", "TypeIdentifier"
            };
            return new
            {
                kind = resolved.Kind,
                properties = candidateNames.Select(name => new { name = name, value = SafeGet(() => Convert.ToString(GetProperty(target, name))) })
                    .Where(item => item.value != null)
                    .ToArray(),
                attributes = candidateNames.Select(name => ReadSingleObjectAttribute(target, name)).ToArray()
            };
        }

        /// <summary>
        /// Read-only probe. Each protection flag tries the CLR property first and the engineering
        /// attribute second. The service lookup only affects providerType and the message text.
        /// </summary>
        private object ReadObjectProtectionStatus(object target)
        {
            var provider = TryGetService(target, "Siemens.Engineering.SW.Blocks.PlcBlockProtectionProvider");
            return new
            {
                providerAvailable = provider != null,
                providerType = provider == null ? null : provider.GetType().FullName,
                knowHowProtected = SafeGet(() => Convert.ToString(GetProperty(target, "IsKnowHowProtected"))) ?? ReadEngineeringAttribute(target, "IsKnowHowProtected"),
                writeProtectedInAs = SafeGet(() => Convert.ToString(GetProperty(target, "IsWriteProtectedInAS"))) ?? ReadEngineeringAttribute(target, "IsWriteProtectedInAS"),
                message = provider == null
                    ? "Protection provider was not exposed by this object on the local PublicAPI; this is a read-only status probe and does not protect/unprotect blocks."
                    : "Protection provider is exposed. Protect/unprotect is intentionally not implemented by this command."
            };
        }
    }
}
