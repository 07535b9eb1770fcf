/*
 * Carries out bridge commands that create named WinCC Unified HMI objects or import HMI list XML,
 * and reads network and online-connection data as plain summaries. RunHmiUnifiedNamedCreate and
 * RunHmiUnifiedListImport follow the same order: check options, require confirmation, attach to
 * the open project, resolve the HMI software, reject non-Unified targets, look up a composition by
 * property name, act on it, then optionally show in the editor and save. The named-create path
 * hands the reused or new object to an Apply* delegate, which fills shared applied and skipped
 * maps that end up in the success envelope. The network readers walk TIA objects through
 * reflective property reads and build nested anonymous objects from them. The two public
 * list-import commands return a fixed failure and do no work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using EvdeVik.TiaOpennessBridge.Models;

namespace EvdeVik.TiaOpennessBridge.Private.Classic
{
    internal sealed partial class ClassicSingleDllAdapter : IPrivateTiaAdapter
    {
        // Unified WinCC list import is reported explicitly instead of routed
        // through the Classic GraphicLists.Import(FileInfo, ImportOptions)
        // entry point.
        public BridgeResult ImportHmiTextListXml(BridgeCommandRequest request)
        {
            // The request is not read and no project is attached, so this command has no effect on
            // TIA. The error code is shared with the graphic-list command, so a client can match
            // both with one check.
            return BridgeResult.Failure("import-hmi-text-list-xml", "TIA_HMI_UNIFIED_LIST_IMPORT_NOT_IMPLEMENTED", "WinCC Unified text-list import is not implemented in this bridge: Unified exposes HmiSoftware.HmiTextLists with Import(DirectoryInfo, name), not the Classic TextLists.Import(FileInfo, ImportOptions) this bridge drives. Edit text lists in the TIA GUI, or use tia_openness_create_hmi_text_list for object-level creation. This is a bridge implementation boundary, not a problem with your TIA/WinCC Unified installation.", new { reason = "unified-list-import-not-wired", unified_surface = "HmiSoftware.HmiTextLists.Import(DirectoryInfo, string)" }, "failed");
        }

        /// <summary>
        /// Graphic-list counterpart of the text-list command: same error code and same reason
        /// value, with its own stage name and Unified surface in the details.
        /// </summary>
        public BridgeResult ImportHmiGraphicListXml(BridgeCommandRequest request)
        {
            return BridgeResult.Failure("import-hmi-graphic-list-xml", "TIA_HMI_UNIFIED_LIST_IMPORT_NOT_IMPLEMENTED", "WinCC Unified graphic-list import is not implemented in this bridge: Unified exposes HmiSoftware.HmiGraphicLists with Import(DirectoryInfo, name), not the Classic GraphicLists.Import(FileInfo, ImportOptions) this bridge drives. Edit graphic lists in the TIA GUI, or use tia_openness_create_hmi_graphic_list for object-level creation. This is a bridge implementation boundary, not a problem with your TIA/WinCC Unified installation.", new { reason = "unified-list-import-not-wired", unified_surface = "HmiSoftware.HmiGraphicLists.Import(DirectoryInfo, string)" }, "failed");
        }

        // Shared structure for the Unified-family Create* envelopes that take a
        // single named child object: validate the name option, require
        // confirmation, resolve the Unified HmiSoftware target, locate the
        // matching composition child, reuse-or-create by name, apply
        // caller-provided properties, optionally ShowInEditor or Save the
        // project. Each caller supplies the composition property name, the name
        // option alias list, the route/truth strings, and an applyProperties
        // delegate that handles type-specific setter probing.
        private BridgeResult RunHmiUnifiedNamedCreate(BridgeCommandRequest request, string stage, string compositionProperty, string[] nameOptionAliases, string primaryNameOption, string confirmMessage, string route, string truth, Action<object, BridgeCommandRequest, IDictionary<string, object>, IDictionary<string, string>> applyProperties)
        {
            // Aliases are tried in array order and the first non-blank value wins, so the array
            // order sets priority. Example: with aliases {"name", "alarm-name"}, a blank "name"
            // and "alarm-name" = "A1", childName becomes "A1".
            string childName = null;
            foreach (string alias in nameOptionAliases)
            {
                string candidate = request.Get(alias);
                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    childName = candidate;
                    break;
                }
            }
            // When no alias has a value, the missing option is reported under primaryNameOption,
            // not under whichever alias was tried last. This runs before the confirmation check,
            // so a request without a name fails even when it is unconfirmed.
            if (string.IsNullOrWhiteSpace(childName))
            {
                return MissingOption(stage, primaryNameOption);
            }
            // Confirmation is checked before attaching to TIA, so an unconfirmed request never
            // opens or changes the project.
            if (!Confirmed(request))
            {
                return ConfirmationRequired(stage, confirmMessage);
            }
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            // A failed attach is turned into a failure tagged with this stage, so the caller sees
            // which command could not reach the project.
            if (!context.Ok) return context.ToFailure(stage);
            try
            {
                HmiTargetResult target = ResolveHmiSoftwareTarget(context.Project, request, true);
                // When target resolution fails, the error it already built is returned unchanged,
                // keeping its own code and details.
                if (!target.Ok) return target.Error;
                // Classic HMI software can resolve successfully too. Only the "unified_hmi" kind
                // goes on to be changed, and every other kind gets the not-enabled failure.
                if (target.Target.HmiKind != "unified_hmi")
                {
                    return ClassicHmiDirectMutationNotEnabled(stage, target.Target.HmiKind);
                }
                // The composition is read by reflection from the property name the caller passed.
                // A null result, whether the property is absent or the read failed, ends with
                // COMPOSITION_NOT_AVAILABLE, which reports the software's runtime type.
                object composition = SafeGetObject(delegate { return GetProperty(target.Target.Software, compositionProperty); });
                if (composition == null)
                {
                    return BridgeResult.Failure(stage, "TIA_HMI_UNIFIED_COMPOSITION_NOT_AVAILABLE", "The Unified HmiSoftware does not expose a " + compositionProperty + " composition on this local TIA PublicAPI.", new { composition_property = compositionProperty, software_type = target.Target.Software.GetType().FullName }, "failed");
                }
                // Reuse-or-create: when a child with the same name already exists it is used as
                // is, so repeating the command does not add a duplicate. reused_existing in the
                // envelope tells the caller which path ran.
                object existing = FindByName(SafeEnumerable(composition), childName);
                object managed = existing ?? InvokeCreateByName(composition, childName);
                // These two maps are shared with the applyProperties delegate. It records the
                // properties it set and the ones it could not set, with a reason, and the maps are
                // returned unchanged as applied_properties and skipped_properties.
                Dictionary<string, object> applied = new Dictionary<string, object>();
                Dictionary<string, string> skipped = new Dictionary<string, string>();
                // Properties are applied to reused objects as well, so running the command again
                // overwrites any values the new request supplies.
                applyProperties(managed, request, applied, skipped);
                // ShowInEditor runs only after the properties are set, and the project Save comes
                // after that, so the saved state includes every change made above.
                if (ParseBool(request.Get("show-in-editor")))
                {
                    InvokeNoArg(managed, "ShowInEditor");
                }
                if (ParseBool(request.Get("save-project")))
                {
                    InvokeNoArg(context.Project, "Save");
                }
                // schema_version is derived from stage. For example, stage
                // "create-hmi-alarm-class" gives
                // "evdevik.tia-openness-bridge.create-hmi-alarm-class.v1".
                return BridgeResult.Success(stage, new
                {
                    schema_version = "evdevik.tia-openness-bridge." + stage + ".v1",
                    adapter = AdapterId,
                    project_name = context.ProjectName,
                    hmi = ReadHmiTargetSummary(target.Target),
                    created = SummarizeObject(managed),
                    coordinate = CombinePath(target.Target.DeviceName, "HMI", compositionProperty, GetStringProperty(managed, "Name")),
                    reused_existing = existing != null,
                    applied_properties = applied,
                    skipped_properties = skipped,
                    visible_in_editor = ParseBool(request.Get("show-in-editor")),
                    saved_project = ParseBool(request.Get("save-project")),
                    route = route,
                    hmi_runtime_behavior_guarantee = truth
                }, "ok");
            }
            catch (TargetInvocationException invocationException)
            {
                // Reflective calls wrap exceptions thrown inside TIA in TargetInvocationException.
                // The inner message is preferred so the client sees the TIA error instead of the
                // wrapper. This catch has to come before the general one, because the general one
                // would otherwise catch these first.
                return BridgeResult.Failure(stage, "TIA_HMI_UNIFIED_CREATE_INVOCATION_FAILED", invocationException.InnerException?.Message ?? invocationException.Message, RuntimeDetails(request, invocationException.InnerException ?? invocationException), "failed");
            }
            catch (Exception exception)
            {
                // Any other failure, including one raised before reflection, is reported with the
                // generic create code and the runtime details.
                return BridgeResult.Failure(stage, "TIA_HMI_UNIFIED_CREATE_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

        // Shared shape for the Unified Import(FileInfo, ImportOptions) envelopes.
        private BridgeResult RunHmiUnifiedListImport(BridgeCommandRequest request, string stage, string compositionProperty, string confirmMessage, string route, string truth)
        {
            // The XML file must exist before confirmation is checked, so a bad path is reported
            // first and the failure result is returned directly.
            OptionValue xmlPath = RequireExistingFile(request, "xml-path", "TIA_HMI_LIST_XML_FILE_MISSING");
            if (!xmlPath.Ok) return xmlPath;
            if (!Confirmed(request))
            {
                return ConfirmationRequired(stage, confirmMessage);
            }
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok) return context.ToFailure(stage);
            try
            {
                HmiTargetResult target = ResolveHmiSoftwareTarget(context.Project, request, true);
                if (!target.Ok) return target.Error;
                if (target.Target.HmiKind != "unified_hmi")
                {
                    return ClassicHmiDirectMutationNotEnabled(stage, target.Target.HmiKind);
                }
                object composition = SafeGetObject(delegate { return GetProperty(target.Target.Software, compositionProperty); });
                if (composition == null)
                {
                    return BridgeResult.Failure(stage, "TIA_HMI_UNIFIED_COMPOSITION_NOT_AVAILABLE", "The Unified HmiSoftware does not expose a " + compositionProperty + " composition on this local TIA PublicAPI.", new { composition_property = compositionProperty, software_type = target.Target.Software.GetType().FullName }, "failed");
                }
                FileInfo importFile = new FileInfo(xmlPath.Value);
                // The ImportOptions enum type is loaded from the engineering assembly at runtime,
                // and the option name is matched without regard to case. When "import-option" is
                // absent, "Override" is used. A name that matches no enum member makes Enum.Parse
                // throw, and that ends in the generic IMPORT_FAILED catch.
                object options = Enum.Parse(_runtime.GetEngineeringType("Siemens.Engineering.ImportOptions", true), request.Get("import-option") ?? "Override", true);
                // Picks the first public method named Import that CanCallImport accepts, in the
                // order reflection returns them. Overloads that CanCallImport rejects are skipped.
                MethodInfo importMethod = composition.GetType().GetMethods().Where(delegate(MethodInfo m)
                {
                    return m.Name == "Import";
                }).FirstOrDefault(delegate(MethodInfo m)
                {
                    return CanCallImport(m);
                });
                if (importMethod == null)
                {
                    return BridgeResult.Failure(stage, "TIA_HMI_UNIFIED_IMPORT_METHOD_NOT_FOUND", "The Unified HmiSoftware " + compositionProperty + " composition does not expose Import(FileInfo, ImportOptions).", new { composition_property = compositionProperty, composition_type = composition.GetType().FullName }, "failed");
                }
                // Arguments are passed as FileInfo, then options. The returned object is used both
                // to show the result in the editor and for the imported summary.
                object result = importMethod.Invoke(composition, new object[] { importFile, options });
                if (ParseBool(request.Get("show-in-editor")))
                {
                    ShowObjectsInEditor(result);
                }
                if (ParseBool(request.Get("save-project")))
                {
                    InvokeNoArg(context.Project, "Save");
                }
                // The coordinate stops at the composition, because one import can bring in more
                // than one object.
                return BridgeResult.Success(stage, new
                {
                    schema_version = "evdevik.tia-openness-bridge." + stage + ".v1",
                    adapter = AdapterId,
                    project_name = context.ProjectName,
                    hmi = ReadHmiTargetSummary(target.Target),
                    coordinate = CombinePath(target.Target.DeviceName, "HMI", compositionProperty),
                    source_xml_path = importFile.FullName,
                    imported = SummarizeObject(result),
                    visible_in_editor = ParseBool(request.Get("show-in-editor")),
                    saved_project = ParseBool(request.Get("save-project")),
                    route = route,
                    hmi_runtime_behavior_guarantee = truth
                }, "ok");
            }
            catch (TargetInvocationException invocationException)
            {
                // Import failures use their own codes, separate from the create path, while
                // keeping the same rule of unwrapping the inner exception.
                return BridgeResult.Failure(stage, "TIA_HMI_UNIFIED_IMPORT_INVOCATION_FAILED", invocationException.InnerException?.Message ?? invocationException.Message, RuntimeDetails(request, invocationException.InnerException ?? invocationException), "failed");
            }
            catch (Exception exception)
            {
                return BridgeResult.Failure(stage, "TIA_HMI_UNIFIED_IMPORT_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

        // HmiDiscreteAlarm: bit-based alarm triggered by bit <trigger-bit> of
        // <trigger-tag>.
        private static void ApplyHmiDiscreteAlarmProperties(object alarm, BridgeCommandRequest request, IDictionary<string, object> applied, IDictionary<string, string> skipped)
        {
            // With ??, the second alias is read only when the first lookup returns null. When both
            // "alarm-class" and "alarm-class-name" are given, "alarm-class" wins.
            SetOptionalString(alarm, "AlarmClassName", request.Get("alarm-class") ?? request.Get("alarm-class-name"), applied, skipped);
            SetOptionalString(alarm, "TriggerTagName", request.Get("trigger-tag") ?? request.Get("trigger-tag-name"), applied, skipped);
            // The bit number is passed as text like the other values, and any conversion to the
            // property's type is left to SetOptionalString.
            SetOptionalString(alarm, "TriggerBitNumber", request.Get("trigger-bit") ?? request.Get("trigger-bit-number"), applied, skipped);
            SetOptionalString(alarm, "TriggerMode", request.Get("trigger-mode"), applied, skipped);
            SetOptionalString(alarm, "InfoText", request.Get("info-text"), applied, skipped);
            // When the plain InfoText setter was skipped, switch to plain
            // multilingual text.
            if (!applied.ContainsKey("InfoText") && skipped.ContainsKey("InfoText") && request.Get("info-text") != null)
            {
                // The skipped entry is removed before the retry, so InfoText is not listed as both
                // skipped and applied. If the multilingual setter also fails, it can add InfoText
                // to skipped again.
                skipped.Remove("InfoText");
                SetOptionalPlainMultilingualText(alarm, "InfoText", request.Get("info-text"), applied, skipped);
            }
            // EventText goes straight to the multilingual setter with no plain-string attempt
            // first. "text" is used only when "event-text" is absent.
            SetOptionalMultilingualText(alarm, "EventText", request.Get("event-text") ?? request.Get("text"), applied, skipped);
            SetOptionalString(alarm, "Origin", request.Get("origin"), applied, skipped);
            SetOptionalString(alarm, "AreaName", request.Get("area-name"), applied, skipped);
            SetOptionalString(alarm, "GroupID", request.Get("group-id"), applied, skipped);
        }

        // HmiAnalogAlarm: limit-based alarm on <trigger-tag> with either a
        // literal <limit> or a <limit-tag>.
        private static void ApplyHmiAnalogAlarmProperties(object alarm, BridgeCommandRequest request, IDictionary<string, object> applied, IDictionary<string, string> skipped)
        {
            // Same shape as the discrete alarm, except that the trigger-bit field is replaced by
            // the limit, limit-mode, hysteresis and delay fields.
            SetOptionalString(alarm, "AlarmClassName", request.Get("alarm-class") ?? request.Get("alarm-class-name"), applied, skipped);
            SetOptionalString(alarm, "TriggerTagName", request.Get("trigger-tag") ?? request.Get("trigger-tag-name"), applied, skipped);
            SetOptionalString(alarm, "LimitMode", request.Get("limit-mode"), applied, skipped);
            // A literal limit and a limit tag are each sent to their own property. Nothing here
            // picks one over the other, so a request may set both.
            SetOptionalString(alarm, "Limit", request.Get("limit"), applied, skipped);
            SetOptionalString(alarm, "LimitTagName", request.Get("limit-tag") ?? request.Get("limit-tag-name"), applied, skipped);
            SetOptionalString(alarm, "Hysteresis", request.Get("hysteresis"), applied, skipped);
            SetOptionalString(alarm, "HysteresisMode", request.Get("hysteresis-mode"), applied, skipped);
            SetOptionalString(alarm, "DelayInSeconds", request.Get("delay-seconds"), applied, skipped);
            SetOptionalString(alarm, "InfoText", request.Get("info-text"), applied, skipped);
            // When the plain InfoText setter was skipped, switch to plain
            // multilingual text.
            if (!applied.ContainsKey("InfoText") && skipped.ContainsKey("InfoText") && request.Get("info-text") != null)
            {
                // Same InfoText fallback as in the discrete alarm: retry through the plain
                // multilingual setter only when the string setter was skipped and a value was
                // given.
                skipped.Remove("InfoText");
                SetOptionalPlainMultilingualText(alarm, "InfoText", request.Get("info-text"), applied, skipped);
            }
            SetOptionalMultilingualText(alarm, "EventText", request.Get("event-text") ?? request.Get("text"), applied, skipped);
            SetOptionalString(alarm, "Origin", request.Get("origin"), applied, skipped);
            SetOptionalString(alarm, "AreaName", request.Get("area-name"), applied, skipped);
            SetOptionalString(alarm, "GroupID", request.Get("group-id"), applied, skipped);
        }

        // HmiAlarmClass: the Unified alarm-class config object. Holds display
        // name, priority, acknowledgement flag, audit flag and state colors.
        private static void ApplyHmiAlarmClassProperties(object alarmClass, BridgeCommandRequest request, IDictionary<string, object> applied, IDictionary<string, string> skipped)
        {
            // DisplayName is multilingual, so it uses the multilingual setter instead of a plain
            // string assignment.
            SetOptionalMultilingualText(alarmClass, "DisplayName", request.Get("display-name"), applied, skipped);
            SetOptionalString(alarmClass, "Priority", request.Get("priority"), applied, skipped);
            // The acknowledgement flag goes through the bool setter. "ack-required" is a shorter
            // alias, read only when "acknowledgement-mandatory" is absent.
            SetOptionalBool(alarmClass, "AcknowledgementMandatory", request.Get("acknowledgement-mandatory") ?? request.Get("ack-required"), applied, skipped);
            SetOptionalBool(alarmClass, "LogOperationsAsAuditTrail", request.Get("log-as-audit-trail"), applied, skipped);
            SetOptionalString(alarmClass, "AlarmClassID", request.Get("alarm-class-id"), applied, skipped);
            // Colors are passed on as the raw request strings, and any parsing is left to
            // SetOptionalString.
            SetOptionalString(alarmClass, "ColorBackgroundIncomingNotAcknowledged", request.Get("color-background-incoming-not-acknowledged"), applied, skipped);
            SetOptionalString(alarmClass, "ColorTextIncomingNotAcknowledged", request.Get("color-text-incoming-not-acknowledged"), applied, skipped);
            SetOptionalString(alarmClass, "ColorBackgroundOutgoingNotAcknowledged", request.Get("color-background-outgoing-not-acknowledged"), applied, skipped);
            SetOptionalString(alarmClass, "ColorTextOutgoingNotAcknowledged", request.Get("color-text-outgoing-not-acknowledged"), applied, skipped);
        }

        // HmiDataLog: WinCC Unified data-log object. Holds storage location,
        // path, file name, max-records cap and format.
        private static void ApplyHmiDataLogProperties(object dataLog, BridgeCommandRequest request, IDictionary<string, object> applied, IDictionary<string, string> skipped)
        {
            SetOptionalString(dataLog, "StorageLocation", request.Get("storage-location"), applied, skipped);
            // "path" takes priority over "storage-path", and "data-log-file-name" over
            // "file-name", because each fallback is read only when the first lookup is null.
            SetOptionalString(dataLog, "Path", request.Get("path") ?? request.Get("storage-path"), applied, skipped);
            SetOptionalString(dataLog, "DataLogName", request.Get("data-log-file-name") ?? request.Get("file-name"), applied, skipped);
            // The record cap is passed as text, like every other non-bool field of the data log.
            SetOptionalString(dataLog, "MaximumNumberOfDataRecords", request.Get("max-records") ?? request.Get("max-data-records"), applied, skipped);
            SetOptionalString(dataLog, "LoggingMethod", request.Get("logging-method"), applied, skipped);
            SetOptionalString(dataLog, "RestartBehavior", request.Get("restart-behavior"), applied, skipped);
            SetOptionalBool(dataLog, "EnableRawData", request.Get("enable-raw-data"), applied, skipped);
            SetOptionalString(dataLog, "Format", request.Get("format"), applied, skipped);
        }

        /// <summary>
        /// Iterator that yields at most one entry, for the single interface FindNetworkInterface
        /// returns, and yields nothing when that is null. It runs only when the caller enumerates
        /// it.
        /// </summary>
        private IEnumerable<object> ReadNetworkInterfaces(object item)
        {
            object networkInterface = FindNetworkInterface(item);
            if (networkInterface != null)
            {
                yield return new
                {
                    name = SafeGet(delegate { return Convert.ToString(GetProperty(networkInterface, "Name")); }),
                    nodes = SafeDynamicEnumerable(networkInterface, "Nodes").Select(delegate(object node)
                    {
                        // One entry per node. connected_subnet reads the node's ConnectedSubnet
                        // and then that subnet's Name, with both steps inside a single SafeGet
                        // call.
                        return new
                        {
                            name = GetStringProperty(node, "Name"),
                            address = ReadEngineeringAttribute(node, "Address"),
                            subnet_mask = ReadEngineeringAttribute(node, "SubnetMask"),
                            pn_device_name = ReadEngineeringAttribute(node, "PnDeviceName"),
                            connected_subnet = SafeGet(delegate { return Convert.ToString(GetProperty(GetProperty(node, "ConnectedSubnet"), "Name")); })
                        };
                    }).ToArray()
                };
            }
        }

        /// <summary>
        /// Builds one subnet summary. type_identifier prefers the TypeIdentifier engineering
        /// attribute and uses the NetType property only when the attribute read yields null.
        /// </summary>
        private object ReadSubnet(object subnet)
        {
            // All reads are dynamic so the adapter compiles against multiple
            // TIA Portal flavors.
            return new
            {
                name = GetStringProperty(subnet, "Name"),
                type_identifier = ReadEngineeringAttribute(subnet, "TypeIdentifier") ?? SafeGet(delegate { return Convert.ToString(GetProperty(subnet, "NetType")); }),
                nodes = SafeDynamicEnumerable(subnet, "Nodes").Select(delegate(object node) { return new { name = GetStringProperty(node, "Name"), address = ReadEngineeringAttribute(node, "Address") }; }).ToArray(),
                io_systems = SafeDynamicEnumerable(subnet, "IoSystems").Select(delegate(object io) { return new { name = GetStringProperty(io, "Name") }; }).ToArray()
            };
        }

        /// <summary>
        /// state is read inside SafeGet. The Configuration object is passed straight to the nested
        /// configuration reader.
        /// </summary>
        private object ReadOnlineProviderSummary(object provider)
        {
            // The configuration tree (Modes, PcInterfaces, TargetInterfaces,
            // Addresses, Subnets, Gateways) is read via dynamic member access
            // so the same code compiles without typed casts.
            return new
            {
                state = SafeGet(delegate { return Convert.ToString(GetProperty(provider, "State")); }),
                configuration = ReadConnectionConfigurationSummary(GetProperty(provider, "Configuration"))
            };
        }

        /// <summary>
        /// Mirrors the configuration tree level by level. Every level is turned into an array with
        /// ToArray, so the whole tree is read when this method runs, not later when the result is
        /// serialized.
        /// </summary>
        private object ReadConnectionConfigurationSummary(object configuration)
        {
            return new
            {
                is_configured = SafeGet(delegate { return Convert.ToString(GetProperty(configuration, "IsConfigured")); }),
                enable_legacy_communication = SafeGet(delegate { return Convert.ToString(GetProperty(configuration, "EnableLegacyCommunication")); }),
                modes = SafeDynamicEnumerable(configuration, "Modes").Select(delegate(object mode)
                {
                    return new
                    {
                        name = GetStringProperty(mode, "Name"),
                        pc_interfaces = SafeDynamicEnumerable(mode, "PcInterfaces").Select(delegate(object pc)
                        {
                            return new
                            {
                                name = GetStringProperty(pc, "Name"),
                                number = SafeGet(delegate { return Convert.ToString(GetProperty(pc, "Number")); }),
                                is_plcsim = GetStringProperty(pc, "Name").IndexOf("PLCSIM", StringComparison.OrdinalIgnoreCase) >= 0,
                                target_interfaces = SafeDynamicEnumerable(pc, "TargetInterfaces").Select(delegate(object target)
                                {
                                    return new
                                    {
                                        name = GetStringProperty(target, "Name"),
                                        addresses = SafeDynamicEnumerable(target, "Addresses").Select(delegate(object address)
                                        {
                                            return new { name = GetStringProperty(address, "Name"), address = SafeGet(delegate { return Convert.ToString(GetProperty(address, "Address")); }) };
                                        }).ToArray()
                                    };
                                }).ToArray(),
                                addresses = SafeDynamicEnumerable(pc, "Addresses").Select(delegate(object address)
                                {
                                    return new { name = GetStringProperty(address, "Name"), address = SafeGet(delegate { return Convert.ToString(GetProperty(address, "Address")); }) };
                                }).ToArray(),
                                subnets = SafeDynamicEnumerable(pc, "Subnets").Select(delegate(object subnet)
                                {
                                    return new
                                    {
                                        name = GetStringProperty(subnet, "Name"),
                                        addresses = SafeDynamicEnumerable(subnet, "Addresses").Select(delegate(object address) { return new { name = GetStringProperty(address, "Name"), address = SafeGet(delegate { return Convert.ToString(GetProperty(address, "Address")); }) }; }).ToArray(),
                                        gateways = SafeDynamicEnumerable(subnet, "Gateways").Select(delegate(object gateway)
                                        {
                                            return new { name = GetStringProperty(gateway, "Name"), addresses = SafeDynamicEnumerable(gateway, "Addresses").Select(delegate(object address) { return new { name = GetStringProperty(address, "Name"), address = SafeGet(delegate { return Convert.ToString(GetProperty(address, "Address")); }) }; }).ToArray() };
                                        }).ToArray()
                                    };
                                }).ToArray()
                            };
                        }).ToArray()
                    };
                }).ToArray()
            };
        }

        /// <summary>
        /// Lazy iterator: the configuration is walked only as the caller enumerates, and it yields
        /// one summary for every PC interface across all modes.
        /// </summary>
        private IEnumerable<ConnectionInterfaceSummary> EnumerateConnectionInterfaces(object configuration)
        {
            // Flatten the Modes / PcInterfaces tree into connection-interface
            // summaries, one per PC interface.
            foreach (object mode in SafeDynamicEnumerable(configuration, "Modes")) {
                foreach (object pc in SafeDynamicEnumerable(mode, "PcInterfaces")) {
                    string pcName = GetStringProperty(pc, "Name");
                    // The mode name is read again for each PC interface, inside the inner loop.
                    string modeName = GetStringProperty(mode, "Name");
                    string number = SafeGet(delegate { return Convert.ToString(GetProperty(pc, "Number")); });
                    // Same name rule as is_plcsim in the configuration summary, so both views
                    // classify an interface the same way.
                    bool onPlcsim = pcName.IndexOf("PLCSIM", StringComparison.OrdinalIgnoreCase) >= 0;
                    // details keep only target-interface names, a lighter shape than the full
                    // configuration summary.
                    var details = new { mode = modeName, name = pcName, number = number, target_interfaces = SafeDynamicEnumerable(pc, "TargetInterfaces").Select(delegate(object target) { return new { name = GetStringProperty(target, "Name") }; }).ToArray() };
                    // A null interface number is replaced with an empty string, so
                    // ConnectionInterfaceSummary never gets a null number.
                    yield return new ConnectionInterfaceSummary(modeName, pcName, number ?? string.Empty, onPlcsim, details);
                }
            }
        }
    }
}
