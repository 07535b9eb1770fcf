/*
 * Runs the adapter's online commands: going online and offline, downloading to a device, reporting
 * PLCSIM routes, and reading or switching the simulation-during-block-compilation setting. Each
 * public command attaches to the open project and, for commands that change state, checks confirm
 * flags before touching a device. It then resolves a device item and finds provider services by
 * full type name through reflection, and returns a BridgeResult with a schema-tagged payload.
 * GoOnline and DownloadToDevice share connection selection, and for a PLCSIM selection they attach
 * a legitimation handler to the configuration's OnlineLegitimation event and detach it in a
 * finally block. DownloadToDevice also sets three per-call flags and clears a shared trace before
 * invoking Download with two static handlers bound as download-configuration delegates.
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
    internal sealed partial class ClassicSingleDllAdapter : IPrivateTiaAdapter
    {
        /// <summary>
        /// Goes online in this order: attach, confirm, resolve the device item, get its online
        /// provider, resolve a connection selection, optionally apply it, hook PLCSIM legitimation,
        /// then call GoOnline. Provider state is read before and after the call so the payload
        /// shows the transition. Exceptions raised inside reflective calls arrive wrapped in
        /// TargetInvocationException and are unwrapped to report the provider's own message.
        /// </summary>
        public BridgeResult GoOnline(BridgeCommandRequest request)
        {
            // This call sits outside the try, so anything it throws is not turned into a go-online
            // failure here. A non-Ok context is converted to the command's failure result.
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("go-online");
            }

            try
            {
                // No device state is read or changed until confirm=true passes. The project attach
                // above still happens first.
                if (!Confirmed(request))
                {
                    return ConfirmationRequired("go-online", "Going online can connect to a real PLC or PLCSIM target and requires confirm=true.");
                }

                // The provider name is passed to the shared resolver, which DownloadToDevice calls
                // the same way with "DownloadProvider". A failed resolution already carries its
                // own BridgeResult.
                OnlineDeviceItemTarget target = ResolveOnlineDeviceItem(context.Project, request, "OnlineProvider");
                if (!target.Ok)
                {
                    return target.Error;
                }

                // The service is requested by its full type name and held as plain object, so
                // every later access to it goes through reflection helpers.
                object provider = TryGetService(target.Object, "Siemens.Engineering.Online.OnlineProvider");
                if (provider == null)
                {
                    return BridgeResult.Failure(
                        "go-online",
                        "TIA_ONLINE_PROVIDER_NOT_FOUND",
                        "The resolved device item does not expose OnlineProvider.",
                        new { targetPath = target.Path },
                        "failed");
                }

                // Stays null unless the configuration is actually applied below, so the payload's
                // selectedConnection is null whenever apply-configuration is not true.
                object selectedConnectionSummary = null;
                object configuration = GetProperty(provider, "Configuration");
                // The selection can be Ok with a null ConfigurationObject. In that case the
                // parameterless GoOnline is used further down.
                ConnectionSelection selection = ResolveConnectionSelection(configuration, request);
                if (!selection.Ok)
                {
                    return selection.Error;
                }

                // Applying needs both a selected configuration object and
                // apply-configuration=true. Without the flag the selection is only used if it is
                // an address object passed straight to GoOnline.
                if (selection.ConfigurationObject != null && ParseBool(request.Get("apply-configuration")))
                {
                    ApplyConnectionConfiguration(configuration, selection.ConfigurationObject);
                    selectedConnectionSummary = selection.Summary;
                }

                // The handler is attached only for PLCSIM selections. Attach returns null on any
                // failure, and DetachOnlineLegitimation ignores null, so going online continues
                // without the handler in that case.
                Delegate plcSimLegitimationDelegate = selection.IsPlcSim
                    ? AttachPlcSimOnlineLegitimation(
                        configuration,
                        provider.GetType().Assembly)
                    : null;

                // Before and after values are read through SafeGet, so they appear as strings in
                // the payload next to the GoOnline result.
                string before = SafeGet(() => Convert.ToString(GetProperty(provider, "State")));
                object result;
                try
                {
                    // Picks the overload. An object whose type name ends with
                    // ".ConfigurationAddress", with apply-configuration off, is passed to
                    // GoOnline(address). With apply-configuration=true the configuration was
                    // already applied, so the parameterless GoOnline runs. A non-address selection
                    // without the flag also falls to GoOnline() and is not used.
                    if (selection.ConfigurationObject != null &&
                        (selection.ConfigurationObject.GetType().FullName?.EndsWith(".ConfigurationAddress", StringComparison.Ordinal) ?? false) &&
                        !ParseBool(request.Get("apply-configuration")))
                    {
                        // The overload is matched by name, a single parameter, and a parameter
                        // type that accepts the selected object. No specific parameter type name
                        // is required.
                        MethodInfo configuredGoOnline = provider.GetType().GetMethods().FirstOrDefault(m =>
                            m.Name == "GoOnline" &&
                            m.GetParameters().Length == 1 &&
                            m.GetParameters()[0].ParameterType.IsInstanceOfType(selection.ConfigurationObject));
                        if (configuredGoOnline == null)
                        {
                            // Thrown inside the try so the finally still detaches the handler. It
                            // is then reported by the general catch as TIA_GO_ONLINE_FAILED.
                            throw new MissingMethodException(provider.GetType().FullName, "GoOnline(ConfigurationAddress)");
                        }

                        result = configuredGoOnline.Invoke(provider, new object[] { selection.ConfigurationObject });
                    }
                    else
                    {
                        // Only this branch captures a return value. Either branch's result is
                        // converted to a string in the payload.
                        result = InvokeNoArgWithResult(provider, "GoOnline");
                    }
                }
                finally
                {
                    // Runs whether GoOnline succeeds or throws, so the legitimation handler never
                    // stays subscribed on the configuration after this command.
                    DetachOnlineLegitimation(configuration, plcSimLegitimationDelegate);
                }

                string after = SafeGet(() => Convert.ToString(GetProperty(provider, "State")));
                // plcSimLegitimationTrusted reports selection.IsPlcSim. It is not derived from
                // whether a handler was actually returned by AttachPlcSimOnlineLegitimation.
                return BridgeResult.Success(
                    "go-online",
                    new
                    {
                        schema = "evdevik.tia-openness-bridge.go-online.v1",
                        adapterId = AdapterId,
                        projectName = context.ProjectName,
                        device = new
                        {
                            name = target.DeviceName,
                            path = target.Path,
                            itemName = GetStringProperty(target.Object, "Name")
                        },
                        stateBefore = before,
                        result = Convert.ToString(result),
                        stateAfter = after,
                        selectedConnection = selectedConnectionSummary,
                        plcSimLegitimationTrusted = selection.IsPlcSim,
                        mutationBoundary = "OnlineProvider.GoOnline(), OnlineProvider.GoOnline(ConfigurationAddress), or optional ConnectionConfiguration.ApplyConfiguration",
                        provenance = "Requested Siemens TIA Openness OnlineProvider.GoOnline on the resolved device item."
                    },
                    "ok");
            }
            catch (TargetInvocationException invocation)
            {
                // Reflective Invoke wraps the callee's exception. The inner one carries the
                // provider's message, and the wrapper itself is the fallback when there is no
                // inner exception.
                Exception inner = invocation.InnerException ?? invocation;
                return BridgeResult.Failure(
                    "go-online",
                    "TIA_GO_ONLINE_INVOCATION_FAILED",
                    inner.Message,
                    RuntimeDetails(request, inner),
                    "failed");
            }
            catch (Exception exception)
            {
                // Catches everything else, including exceptions from helpers outside reflective
                // invocation and the MissingMethodException above.
                return BridgeResult.Failure(
                    "go-online",
                    "TIA_GO_ONLINE_FAILED",
                    exception.Message,
                    RuntimeDetails(request, exception),
                    "failed");
            }
        }

        /// <summary>
        /// Goes offline with the same attach, confirm, resolve and provider steps as GoOnline, but
        /// without connection selection or legitimation handlers. The provider's State is recorded
        /// before and after the parameterless GoOffline call.
        /// </summary>
        public BridgeResult GoOffline(BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("go-offline");
            }

            try
            {
                // As in GoOnline, the project attach precedes this check, and nothing on the
                // device is touched until confirm=true.
                if (!Confirmed(request))
                {
                    return ConfirmationRequired("go-offline", "Going offline changes the active online connection and requires confirm=true.");
                }

                OnlineDeviceItemTarget target = ResolveOnlineDeviceItem(context.Project, request, "OnlineProvider");
                if (!target.Ok)
                {
                    return target.Error;
                }

                object provider = TryGetService(target.Object, "Siemens.Engineering.Online.OnlineProvider");
                if (provider == null)
                {
                    return BridgeResult.Failure(
                        "go-offline",
                        "TIA_ONLINE_PROVIDER_NOT_FOUND",
                        "The resolved device item does not expose OnlineProvider.",
                        new { targetPath = target.Path },
                        "failed");
                }

                string before = SafeGet(() => Convert.ToString(GetProperty(provider, "State")));
                // Uses the no-result helper, so the payload has no result field, unlike go-online.
                InvokeNoArg(provider, "GoOffline");
                string after = SafeGet(() => Convert.ToString(GetProperty(provider, "State")));
                return BridgeResult.Success(
                    "go-offline",
                    new
                    {
                        schema = "evdevik.tia-openness-bridge.go-offline.v1",
                        adapterId = AdapterId,
                        projectName = context.ProjectName,
                        device = new
                        {
                            name = target.DeviceName,
                            path = target.Path,
                            itemName = GetStringProperty(target.Object, "Name")
                        },
                        stateBefore = before,
                        stateAfter = after,
                        mutationBoundary = "OnlineProvider.GoOffline()",
                        provenance = "Requested Siemens TIA Openness OnlineProvider.GoOffline on the resolved device item."
                    },
                    "ok");
            }
            catch (TargetInvocationException invocation)
            {
                // Unwraps the reflective wrapper so the failure message is the provider's own,
                // falling back to the wrapper when no inner exception is set.
                Exception inner = invocation.InnerException ?? invocation;
                return BridgeResult.Failure(
                    "go-offline",
                    "TIA_GO_OFFLINE_INVOCATION_FAILED",
                    inner.Message,
                    RuntimeDetails(request, inner),
                    "failed");
            }
            catch (Exception exception)
            {
                return BridgeResult.Failure(
                    "go-offline",
                    "TIA_GO_OFFLINE_FAILED",
                    exception.Message,
                    RuntimeDetails(request, exception),
                    "failed");
            }
        }

        /// <summary>
        /// Downloads to a device behind two confirm flags, several PLCSIM-only restrictions, a
        /// compile step and bound download-configuration delegates. Every validating return happens
        /// before any provider method is invoked. Per-call flags and the legitimation handler are
        /// cleared in a finally block, and the DownloadResult is assessed before success is
        /// claimed. Reinitialization and hardware-configuration errors from the provider are mapped
        /// to dedicated failure codes.
        /// </summary>
        public BridgeResult DownloadToDevice(BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("download-to-device");
            }

            try
            {
                if (!Confirmed(request))
                {
                    return ConfirmationRequired("download-to-device", "Downloading can change a PLC or PLCSIM target and requires confirm=true.");
                }

                // A second flag on top of confirm=true. Both must be true, for example
                // confirm=true with download-confirm absent still fails here.
                if (!ParseBool(request.Get("download-confirm")))
                {
                    return BridgeResult.Failure(
                        "download-to-device",
                        "TIA_DOWNLOAD_CONFIRMATION_REQUIRED",
                        "Download requires download-confirm=true in addition to confirm=true because it can affect a real controller or simulation.",
                        new { requiredFlags = "confirm=true, download-confirm=true" },
                        "failed");
                }

                // Resolves through the same helper as GoOnline but asks for the download provider.
                OnlineDeviceItemTarget target = ResolveOnlineDeviceItem(context.Project, request, "DownloadProvider");
                if (!target.Ok)
                {
                    return target.Error;
                }

                object provider = TryGetService(target.Object, "Siemens.Engineering.Download.DownloadProvider");
                if (provider == null)
                {
                    return BridgeResult.Failure(
                        "download-to-device",
                        "TIA_DOWNLOAD_PROVIDER_NOT_FOUND",
                        "The resolved device item does not expose DownloadProvider.",
                        new { targetPath = target.Path },
                        "failed");
                }

                // The connection configuration comes from the download provider. This same object
                // later receives the legitimation handler and feeds the five-argument fallback.
                object configuration = GetProperty(provider, "Configuration");
                ConnectionSelection selection = ResolveConnectionSelection(configuration, request);
                if (!selection.Ok)
                {
                    return selection.Error;
                }

                // Unlike GoOnline, a download needs a concrete target configuration object. An Ok
                // selection with no object is rejected here.
                if (selection.ConfigurationObject == null)
                {
                    return BridgeResult.Failure(
                        "download-to-device",
                        "TIA_DOWNLOAD_TARGET_CONFIGURATION_REQUIRED",
                        "A download target configuration is required. Pass mode, pc-interface, interface-number, and optionally target-interface or target-address from list-online-targets.",
                        new { targetPath = target.Path },
                        "failed");
                }

                // Both flags are read before any compile, so a rejected combination never triggers
                // a compile.
                bool startAfterDownload = ParseBool(request.Get("start-after-download"));
                bool allowPlcSimMemoryReset = ParseBool(request.Get("allow-plcsim-memory-reset"));
                // start-after-download is honoured only when the selection is PLCSIM. For example,
                // start-after-download=true with a non-PLCSIM interface returns this failure and
                // downloads nothing.
                if (startAfterDownload && !selection.IsPlcSim)
                {
                    return BridgeResult.Failure(
                        "download-to-device",
                        "TIA_START_AFTER_DOWNLOAD_REQUIRES_PLCSIM",
                        "start-after-download=true is restricted to a PC interface that TIA identifies as PLCSIM. It is never applied to a real controller connection.",
                        new
                        {
                            selectedConnection = selection.Summary,
                            requiredPrecondition = "Select a PLCSIM pc-interface returned by list-online-targets."
                        },
                        "failed");
                }

                // The memory-reset permission is limited to PLCSIM in the same way, so a real
                // controller selection can never carry it into the download.
                if (allowPlcSimMemoryReset && !selection.IsPlcSim)
                {
                    return BridgeResult.Failure(
                        "download-to-device",
                        "TIA_PLCSIM_MEMORY_RESET_REQUIRES_PLCSIM",
                        "allow-plcsim-memory-reset=true is restricted to a PC interface that TIA identifies as PLCSIM. It is never applied to a real controller connection.",
                        new
                        {
                            selectedConnection = selection.Summary,
                            requiredPrecondition = "Select a PLCSIM pc-interface returned by list-online-targets."
                        },
                        "failed");
                }

                // download-options takes precedence, and scope is read only when download-options
                // is absent. The parsed object is passed unchanged as the last Download argument.
                object downloadOptions = ParseDownloadOptions(request.Get("download-options") ?? request.Get("scope"));
                // The device is compiled within this call before anything is sent. A failed
                // compile returns its own result before any delegate is bound or handler attached.
                PreDownloadCompileResult preCompile = CompileBeforeDownload(
                    context.Project,
                    context.ProjectName,
                    target.DeviceName,
                    downloadOptions);
                if (!preCompile.Ok)
                {
                    return preCompile.Error;
                }
                // Binds the static handlers to the engineering assembly's delegate type by method
                // name. Both must bind, otherwise the command fails before any download starts.
                Delegate preDownloadDelegate = CreateDownloadConfigurationDelegate(
                    provider.GetType().Assembly,
                    "HandlePreDownloadConfiguration");
                Delegate postDownloadDelegate = CreateDownloadConfigurationDelegate(
                    provider.GetType().Assembly,
                    "HandlePostDownloadConfiguration");
                if (preDownloadDelegate == null || postDownloadDelegate == null)
                {
                    return BridgeResult.Failure(
                        "download-to-device",
                        "TIA_DOWNLOAD_CONFIGURATION_DELEGATE_BIND_FAILED",
                        "The Siemens DownloadConfigurationDelegate could not be bound, so download interaction steps cannot be answered safely.",
                        new
                        {
                            engineeringAssembly = provider.GetType().Assembly.FullName,
                            preDelegateBound = preDownloadDelegate != null,
                            postDelegateBound = postDownloadDelegate != null,
                            expectedType = "Siemens.Engineering.Download.DownloadConfigurationDelegate"
                        },
                        "failed");
                }
                // Attached only after every validating return above. Its removal is handled by the
                // finally around the Download call.
                Delegate plcSimLegitimationDelegate = selection.IsPlcSim
                    ? AttachPlcSimOnlineLegitimation(
                        configuration,
                        provider.GetType().Assembly)
                    : null;
                // The preferred overload takes four arguments whose first parameter accepts the
                // selected configuration object. If none matches, the five-argument form is tried
                // inside the try below.
                MethodInfo download = provider.GetType().GetMethods()
                    .Where(m => m.Name == "Download")
                    .FirstOrDefault(m =>
                        m.GetParameters().Length == 4 &&
                        m.GetParameters()[0].ParameterType.IsInstanceOfType(selection.ConfigurationObject));

                // Describes the four-argument call. It is replaced only after the fallback call
                // succeeds, and the text goes into the payload as mutationBoundary.
                string downloadMethod = "DownloadProvider.Download(targetConfiguration, preDelegate, postDelegate, DownloadOptions)";
                // These three fields hold this call's choices while Download runs. The finally
                // below resets all three to false, so no later call inherits them.
                _startAfterDownload = startAfterDownload;
                _downloadTargetsPlcSim = selection.IsPlcSim;
                _allowPlcSimMemoryReset = allowPlcSimMemoryReset;
                // The trace is cleared under the shared gate so the snapshot taken afterwards
                // holds only entries recorded during this download.
                lock (DownloadConfigurationTraceGate)
                {
                    DownloadConfigurationTrace.Clear();
                }
                object result;
                try
                {
                    if (download != null)
                    {
                        result = download.Invoke(
                            provider,
                            new[]
                            {
                                selection.ConfigurationObject,
                                preDownloadDelegate,
                                postDownloadDelegate,
                                downloadOptions
                            });
                    }
                    else
                    {
                        // The fallback needs the configuration's current "Configuration" value as
                        // its first argument. If it cannot be read it is null, no five-argument
                        // overload matches, and the method-not-found failure is returned.
                        object configured = SafeGetObject(() => GetProperty(configuration, "Configuration"));
                        download = provider.GetType().GetMethods()
                            .Where(m => m.Name == "Download")
                            .FirstOrDefault(m =>
                                m.GetParameters().Length == 5 &&
                                configured != null &&
                                m.GetParameters()[0].ParameterType.IsInstanceOfType(configured) &&
                                m.GetParameters()[1].ParameterType.IsInstanceOfType(selection.ConfigurationObject));
                        if (download == null)
                        {
                            // Returning from inside the try still runs the finally, so the flags
                            // are reset and the handler is detached on this path too.
                            return BridgeResult.Failure(
                                "download-to-device",
                                "TIA_DOWNLOAD_METHOD_NOT_FOUND",
                                "No compatible DownloadProvider.Download overload was found for the selected connection object.",
                                RuntimeDetails(request, null),
                                "failed");
                        }

                        // The five-argument form passes the current configuration first and the
                        // selected address second, followed by the same delegates and options.
                        result = download.Invoke(
                            provider,
                            new[]
                            {
                                configured,
                                selection.ConfigurationObject,
                                preDownloadDelegate,
                                postDownloadDelegate,
                                downloadOptions
                            });
                        downloadMethod = "DownloadProvider.Download(currentConfiguration, selectedAddress, preDelegate, postDelegate, DownloadOptions)";
                    }
                }
                finally
                {
                    // Resetting before detaching returns all three flags to their defaults even
                    // when Download throws.
                    _startAfterDownload = false;
                    _downloadTargetsPlcSim = false;
                    _allowPlcSimMemoryReset = false;
                    DetachOnlineLegitimation(configuration, plcSimLegitimationDelegate);
                }

                // The DownloadResult is assessed rather than trusted, so a call that returns
                // without throwing can still end as a failure below.
                EngineeringOperationResultAssessment resultAssessment = AssessEngineeringOperationResult(result);
                // Read-back defaults to on: a missing key is treated as "true". For example
                // identity-read-back=false skips it, and any unverified result skips it
                // regardless.
                bool identityReadBack = ParseBool(request.Get("identity-read-back") ?? "true");
                object readBack = resultAssessment.VerifiedSuccess && identityReadBack
                    ? BuildDownloadReadBack(context.Project, target.DeviceName)
                    : null;
                // The payload is built before the success check so that failures also carry the
                // compile summary, delegate trace, options and selected connection.
                object resultPayload = new
                {
                    schema = "evdevik.tia-openness-bridge.download-to-device.v1",
                    adapterId = AdapterId,
                    projectName = context.ProjectName,
                    device = new
                    {
                        name = target.DeviceName,
                        path = target.Path,
                        itemName = GetStringProperty(target.Object, "Name")
                    },
                    selectedConnection = selection.Summary,
                    preDownloadCompile = preCompile.Summary,
                    downloadResult = SummarizeCompileResult(result),
                    readBack,
                    downloadOptions = Convert.ToString(downloadOptions),
                    startAfterDownload,
                    allowPlcSimMemoryReset,
                    plcSimLegitimationTrusted = selection.IsPlcSim,
                    downloadConfigurationTrace = SnapshotDownloadConfigurationTrace(),
                    mutationBoundary = downloadMethod,
                    provenance = "Compiled the resolved target in this bridge call, then invoked Siemens TIA Openness DownloadProvider.Download and evaluated its DownloadResult."
                };

                // Splits failures in two. An explicit error in the result gives
                // TIA_DOWNLOAD_ERRORS with the assessed reason, and anything merely unproven gets
                // TIA_DOWNLOAD_RESULT_UNVERIFIABLE with a prefixed message.
                if (!resultAssessment.VerifiedSuccess)
                {
                    return BridgeResult.Failure(
                        "download-to-device",
                        resultAssessment.ExplicitError
                            ? "TIA_DOWNLOAD_ERRORS"
                            : "TIA_DOWNLOAD_RESULT_UNVERIFIABLE",
                        resultAssessment.ExplicitError
                            ? resultAssessment.FailureReason
                            : "Download success cannot be proven. " + resultAssessment.FailureReason,
                        resultPayload,
                        "failed");
                }

                return BridgeResult.Success("download-to-device", resultPayload, "ok");
            }
            catch (TargetInvocationException invocation)
            {
                // The wrapped exception's inner message is what the substring checks below
                // inspect.
                Exception inner = invocation.InnerException ?? invocation;
                string innerMessage = inner.Message;
                // Maps a reinitialization demand to its own code only when the request did not
                // allow the PLCSIM memory reset. With the flag true, the same message falls
                // through to the later checks.
                if (!ParseBool(request.Get("allow-plcsim-memory-reset")) &&
                    innerMessage.IndexOf("DataBlockReinitialization", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return BridgeResult.Failure(
                        "download-to-device",
                        "TIA_DOWNLOAD_DATABLOCK_REINITIALIZATION_REQUIRED",
                        "TIA requires instance/data-block memory reinitialization for this download. For a verified disposable PLCSIM target only, retry once with allow-plcsim-memory-reset=true; that flag is rejected for real-controller interfaces. For a real controller, stop and obtain an explicit operator-approved download/reinitialization decision instead of retrying automatically.",
                        RuntimeDetails(request, inner),
                        "failed");
                }

                // The English phrase is matched case-insensitively. The second phrase is compared
                // ordinally, since case does not apply to it.
                if (innerMessage.IndexOf("hardware configuration", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    innerMessage.IndexOf("硬件配置", StringComparison.Ordinal) >= 0)
                {
                    return BridgeResult.Failure(
                        "download-to-device",
                        "TIA_DOWNLOAD_HARDWARE_CONFIG_COMPILE_FAILED",
                        innerMessage + " — this is the HARDWARE configuration, not the program. `compile --device-name <device>` only compiles the PLC software object, so a clean result there does not cover it. Compile the device itself (`compile --target-path <device-name>`, which reports targetKind=device) and read the error rows. A frequent cause on S7-1500 is CPU protection: access level NoAccess or a confidential-configuration password that is required but not configured — inspect with read-plc-security and fix with configure-plc-security.",
                        new
                        {
                            runtime = RuntimeDetails(request, inner),
                            downloadConfigurationTrace = SnapshotDownloadConfigurationTrace()
                        },
                        "failed");
                }

                // All other provider exceptions keep their message and include the delegate trace
                // recorded up to the failure.
                return BridgeResult.Failure(
                    "download-to-device",
                    "TIA_DOWNLOAD_INVOCATION_FAILED",
                    innerMessage,
                    new
                    {
                        runtime = RuntimeDetails(request, inner),
                        downloadConfigurationTrace = SnapshotDownloadConfigurationTrace()
                    },
                    "failed");
            }
            catch (Exception exception)
            {
                // Non-reflective failures, for example from compile, parsing or payload building,
                // are reported without the download trace.
                return BridgeResult.Failure(
                    "download-to-device",
                    "TIA_DOWNLOAD_FAILED",
                    exception.Message,
                    RuntimeDetails(request, exception),
                    "failed");
            }
        }


        /// <summary>
        /// Read-only report that needs no confirmation. For each matching device it lists the
        /// device items whose connection configuration exposes PLCSIM interfaces, then adds the
        /// simulation-during-block-compilation setting. A failure to resolve that setting is
        /// reported inside the payload rather than failing the command.
        /// </summary>
        public BridgeResult PlcSimStatus(BridgeCommandRequest request)
        {
            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("plcsim-status");
            }

            try
            {
                var routes = new List<object>();
                // Devices filtered out by DeviceMatches are skipped entirely, so none of their
                // device items are inspected.
                foreach (object device in DynamicEnumerable(context.Project, "Devices"))
                {
                    string deviceName = GetStringProperty(device, "Name");
                    if (!DeviceMatches(request, deviceName))
                    {
                        continue;
                    }

                    foreach (DeviceItemMatch match in EnumerateDeviceItems(device))
                    {
                        object onlineProvider = TryGetService(match.Item, "Siemens.Engineering.Online.OnlineProvider");
                        object downloadProvider = TryGetService(match.Item, "Siemens.Engineering.Download.DownloadProvider");
                        // The online provider is preferred. The download provider is used only
                        // when no online provider exists, and then onlineState is null.
                        object provider = onlineProvider ?? downloadProvider;
                        if (provider == null)
                        {
                            continue;
                        }

                        // A configuration that cannot be read counts as having no routes, so that
                        // item is skipped rather than aborting the scan.
                        object configuration = SafeGetObject(() => GetProperty(provider, "Configuration"));
                        object[] simulationRoutes = configuration == null
                            ? new object[0]
                            : EnumerateConnectionInterfaces(configuration)
                                .Where(i => i.IsPlcSim)
                                .Select(i => i.Summary)
                                .ToArray();
                        // Items without any PLCSIM interface are left out, so routes holds only
                        // simulation-capable items.
                        if (simulationRoutes.Length == 0)
                        {
                            continue;
                        }

                        routes.Add(new
                        {
                            device = deviceName,
                            path = CombinePath(deviceName, "DeviceItems", match.Path),
                            itemName = GetStringProperty(match.Item, "Name"),
                            onlineState = onlineProvider == null ? null :
                                SafeGet(() => Convert.ToString(GetProperty(onlineProvider, "State"))),
                            routes = simulationRoutes
                        });
                    }
                }

                // Resolves without requiring write access, since this command only reads the
                // value.
                SimulationSettingsTarget simulationSetting = ResolveSimulationSettingsTarget(
                    context.Project,
                    request,
                    false,
                    "plcsim-status");
                // Null when resolution failed, which lets the top-level
                // simulationDuringBlockCompilation be null instead of false.
                bool? simulationEnabled = simulationSetting.Ok
                    ? (bool?)Convert.ToBoolean(simulationSetting.Property.GetValue(simulationSetting.Target))
                    : null;
                // Both branches have the same field names, and the failure branch adds the error
                // code and message from the resolver's BridgeResult.
                object simulationSettingSummary = simulationSetting.Ok
                    ? (object)new
                    {
                        enabled = simulationEnabled,
                        route = simulationSetting.Route,
                        deviceName = simulationSetting.DeviceName
                    }
                    : new
                    {
                        enabled = (bool?)null,
                        route = (string)null,
                        deviceName = (string)null,
                        errorCode = simulationSetting.Error?.Error?.Code,
                        errorMessage = simulationSetting.Error?.Error?.Message
                    };

                // hasPlcSimRoutes is true when at least one device item contributed a PLCSIM
                // interface.
                return BridgeResult.Success(
                    "plcsim-status",
                    new
                    {
                        schema = "evdevik.tia-openness-bridge.plcsim-status.v1",
                        adapterId = AdapterId,
                        projectName = context.ProjectName,
                        simulationDuringBlockCompilation = simulationEnabled,
                        simulationSetting = simulationSettingSummary,
                        routes,
                        hasPlcSimRoutes = routes.Count > 0,
                        matching = "OnlineProvider/DownloadProvider.ConnectionConfiguration modes filtered for PC interface name PLCSIM",
                        zeroVisibilityBoundary = "This command detects PLCSIM routes exposed through TIA Openness connection configuration. It does not start a PLCSIM Advanced instance.",
                        provenance = "Read PLCSIM-capable connection paths from the open TIA project through Siemens TIA Openness."
                    },
                    "ok");
            }
            catch (Exception exception)
            {
                return BridgeResult.Failure("plcsim-status", "TIA_PLCSIM_STATUS_FAILED", exception.Message, RuntimeDetails(request, exception), "failed");
            }
        }

        /// <summary>
        /// Sets the simulation-during-block-compilation flag and confirms it by reading it back.
        /// Unlike the other commands here, confirm=true is checked before attaching to the project,
        /// so an unconfirmed request touches nothing.
        /// </summary>
        public BridgeResult ConfigureSimulationSupport(BridgeCommandRequest request)
        {
            if (!Confirmed(request))
            {
                return ConfirmationRequired("configure-simulation-support", "Changing project simulation support requires confirm=true.");
            }

            ProjectContext context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok)
            {
                return context.ToFailure("configure-simulation-support");
            }

            try
            {
                string requested = request.Get("enabled");
                // A missing or blank value means enable. Any other value goes through ParseBool,
                // so enabled=false is needed to switch the setting off.
                bool enabled = string.IsNullOrWhiteSpace(requested) || ParseBool(requested);
                // Requires write access, so a read-only candidate is passed over in favour of the
                // next one in the resolver's order.
                SimulationSettingsTarget target = ResolveSimulationSettingsTarget(
                    context.Project,
                    request,
                    true,
                    "configure-simulation-support");
                if (!target.Ok)
                {
                    return target.Error;
                }
                object settings = target.Target;
                PropertyInfo property = target.Property;
                string route = target.Route;
                string deviceName = target.DeviceName;

                // Read, write, read again. The before value goes into both the success and
                // mismatch payloads.
                bool before = Convert.ToBoolean(property.GetValue(settings));
                property.SetValue(settings, enabled);
                bool after = Convert.ToBoolean(property.GetValue(settings));
                // The write has already happened when a mismatch is detected. The failure reports
                // before, requested and read-back values so the caller can see the current state.
                if (after != enabled)
                {
                    return BridgeResult.Failure(
                        "configure-simulation-support",
                        "TIA_SIMULATION_SETTING_READBACK_MISMATCH",
                        "TIA accepted the property write call, but readback did not match the requested value.",
                        new { projectName = context.ProjectName, deviceName, route, before, requested = enabled, readBack = after },
                        "failed");
                }

                return BridgeResult.Success(
                    "configure-simulation-support",
                    new
                    {
                        schema = "evdevik.tia-openness-bridge.configure-simulation-support.v1",
                        adapterId = AdapterId,
                        projectName = context.ProjectName,
                        deviceName,
                        before,
                        after,
                        route,
                        mutationBoundary = "Changed the real TIA simulation-during-block-compilation setting and verified it by immediate readback. The project is not saved unless the caller invokes save-project."
                    },
                    "ok");
            }
            catch (TargetInvocationException exception)
            {
                // Property access through PropertyInfo can throw TargetInvocationException, so the
                // setter's own exception is unwrapped here.
                Exception inner = exception.InnerException ?? exception;
                return BridgeResult.Failure(
                    "configure-simulation-support",
                    "TIA_SIMULATION_SETTING_INVOCATION_FAILED",
                    inner.Message,
                    RuntimeDetails(request, inner),
                    "failed");
            }
            catch (Exception exception)
            {
                return BridgeResult.Failure(
                    "configure-simulation-support",
                    "TIA_SIMULATION_SETTING_FAILED",
                    exception.Message,
                    RuntimeDetails(request, exception),
                    "failed");
            }
        }

        /// <summary>
        /// Finds where the setting lives, trying three candidates in order: a property on the
        /// project, the same property on a project-level settings service, then the service on a
        /// single resolved PLC software. A candidate qualifies only if the property is readable
        /// and, when requireWrite is true, writable. The first two return an empty device name,
        /// while the third carries the PLC's device name.
        /// </summary>
        private SimulationSettingsTarget ResolveSimulationSettingsTarget(
            object project,
            BridgeCommandRequest request,
            bool requireWrite,
            string stage)
        {
            PropertyInfo projectProperty = project.GetType().GetProperty(
                "IsSimulationDuringBlockCompilationEnabled",
                BindingFlags.Public | BindingFlags.Instance);
            // A project property that is readable but not writable fails this test when
            // requireWrite is true, and resolution continues with the service.
            if (projectProperty != null && projectProperty.CanRead && (!requireWrite || projectProperty.CanWrite))
            {
                return SimulationSettingsTarget.Success(
                    project,
                    projectProperty,
                    "Project.IsSimulationDuringBlockCompilationEnabled",
                    "");
            }

            // Null when the project does not offer the service, and then the null-conditional
            // below leaves the property null as well.
            object projectProvider = TryGetService(project, "Siemens.Engineering.SW.PlcSimulationSettingsProvider");
            PropertyInfo projectProviderProperty = projectProvider?.GetType().GetProperty(
                "IsSimulationDuringBlockCompilationEnabled",
                BindingFlags.Public | BindingFlags.Instance);
            if (projectProvider != null && projectProviderProperty != null &&
                projectProviderProperty.CanRead && (!requireWrite || projectProviderProperty.CanWrite))
            {
                return SimulationSettingsTarget.Success(
                    projectProvider,
                    projectProviderProperty,
                    "Project.GetService<PlcSimulationSettingsProvider>().IsSimulationDuringBlockCompilationEnabled",
                    "");
            }

            // Only reached when neither project-level candidate qualifies. The stage name is
            // passed so errors from PLC selection use the caller's command name.
            PlcSoftwareTargetResult targetResult = ResolveSinglePlcSoftware(project, request, stage);
            if (!targetResult.Ok || targetResult.Target == null)
            {
                return SimulationSettingsTarget.Fail(targetResult.Error);
            }
            PlcSoftwareTarget target = targetResult.Target;

            object softwareProvider = TryGetService(
                target.Software,
                "Siemens.Engineering.SW.PlcSimulationSettingsProvider");
            // Fails with details about whether the project service was present, which shows which
            // of the three candidates were tried.
            if (softwareProvider == null)
            {
                return SimulationSettingsTarget.Fail(BridgeResult.Failure(
                    stage,
                    "TIA_SIMULATION_SETTINGS_PROVIDER_NOT_FOUND",
                    "Neither the project setting, project service, nor selected PLC software exposes the simulation-during-block-compilation setting.",
                    new
                    {
                        deviceName = target.DeviceName,
                        requiresWrite = requireWrite,
                        projectType = project.GetType().FullName,
                        projectServicePresent = projectProvider != null,
                        projectServiceType = projectProvider?.GetType().FullName
                    },
                    "failed"));
            }

            PropertyInfo softwareProperty = softwareProvider.GetType().GetProperty(
                "IsSimulationDuringBlockCompilationEnabled",
                BindingFlags.Public | BindingFlags.Instance);
            // Checks the same readable and writable rules as the first two candidates, but a
            // failure here ends resolution because no further candidate remains.
            if (softwareProperty == null || !softwareProperty.CanRead || (requireWrite && !softwareProperty.CanWrite))
            {
                return SimulationSettingsTarget.Fail(BridgeResult.Failure(
                    stage,
                    requireWrite ? "TIA_SIMULATION_SETTING_NOT_WRITABLE" : "TIA_SIMULATION_SETTING_NOT_READABLE",
                    requireWrite
                        ? "The resolved simulation setting is not readable and writable on this TIA version."
                        : "The resolved simulation setting is not readable on this TIA version.",
                    new { deviceName = target.DeviceName, requiresWrite = requireWrite },
                    "failed"));
            }

            return SimulationSettingsTarget.Success(
                softwareProvider,
                softwareProperty,
                "PlcSoftware.GetService<PlcSimulationSettingsProvider>().IsSimulationDuringBlockCompilationEnabled",
                target.DeviceName);
        }

        /// <summary>
        /// Builds a delegate of the engineering assembly's DownloadConfigurationDelegate type that
        /// points at a static non-public handler of this class named by handlerName. It returns
        /// null when the type or method is missing or when CreateDelegate throws, for example on an
        /// incompatible signature. DownloadToDevice treats null as a bind failure.
        /// </summary>
        private static Delegate CreateDownloadConfigurationDelegate(Assembly engineeringAssembly, string handlerName)
        {
            try
            {
                Type delegateType = engineeringAssembly.GetType(
                    "Siemens.Engineering.Download.DownloadConfigurationDelegate");
                MethodInfo method = typeof(ClassicSingleDllAdapter).GetMethod(
                    handlerName,
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (delegateType == null || method == null)
                {
                    return null;
                }

                return Delegate.CreateDelegate(delegateType, method);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Subscribes HandlePlcSimOnlineConfiguration to the configuration's OnlineLegitimation
        /// event. The named delegate type from the engineering assembly is preferred, with the
        /// event's own handler type as fallback. The created delegate is returned because removal
        /// needs that same instance, and null is returned when anything is missing or throws.
        /// </summary>
        private static Delegate AttachPlcSimOnlineLegitimation(
            object configuration,
            Assembly engineeringAssembly)
        {
            try
            {
                EventInfo legitimationEvent = configuration.GetType().GetEvent("OnlineLegitimation");
                Type handlerType =
                    engineeringAssembly.GetType("Siemens.Engineering.Online.OnlineConfigurationDelegate") ??
                    legitimationEvent?.EventHandlerType;
                MethodInfo method = typeof(ClassicSingleDllAdapter).GetMethod(
                    "HandlePlcSimOnlineConfiguration",
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (legitimationEvent == null || handlerType == null || method == null)
                {
                    return null;
                }

                Delegate handler = Delegate.CreateDelegate(handlerType, method);
                legitimationEvent.AddEventHandler(configuration, handler);
                return handler;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// No-op for a null callback. Exceptions are swallowed so that calling it from a finally
        /// block cannot replace an exception already propagating.
        /// </summary>
        private static void DetachOnlineLegitimation(object configuration, Delegate callback)
        {
            if (callback == null) return;
            try
            {
                configuration.GetType().GetEvent("OnlineLegitimation")?.RemoveEventHandler(configuration, callback);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Acts only on objects whose type name is TlsVerificationConfiguration and ignores every
        /// other configuration passed to it. It sets the writable enum property CurrentSelection to
        /// the member named "Trusted", matched case-insensitively, and leaves it unchanged when no
        /// such member exists. Exceptions are swallowed, so nothing propagates back into the
        /// engineering call that raised the event.
        /// </summary>
        private static void HandlePlcSimOnlineConfiguration(object configuration)
        {
            if (configuration == null ||
                configuration.GetType().Name != "TlsVerificationConfiguration")
            {
                return;
            }
            try
            {
                PropertyInfo selection = configuration.GetType().GetProperty("CurrentSelection");
                if (selection == null || !selection.CanWrite || !selection.PropertyType.IsEnum)
                {
                    return;
                }
                string trusted = Enum.GetNames(selection.PropertyType).FirstOrDefault(
                    name => string.Equals(name, "Trusted", StringComparison.OrdinalIgnoreCase));
                if (trusted != null)
                {
                    selection.SetValue(configuration, Enum.Parse(selection.PropertyType, trusted));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Bound as the pre-download delegate. It differs from the post-download handler only in
        /// the false flag passed to the shared resolver.
        /// </summary>
        private static void HandlePreDownloadConfiguration(object configuration)
        {
            ResolveDownloadConfiguration(configuration, false);
        }

        /// <summary>
        /// Bound as the post-download delegate, passing true to the same resolver the pre-download
        /// handler uses.
        /// </summary>
        private static void HandlePostDownloadConfiguration(object configuration)
        {
            ResolveDownloadConfiguration(configuration, true);
        }


    }
}
