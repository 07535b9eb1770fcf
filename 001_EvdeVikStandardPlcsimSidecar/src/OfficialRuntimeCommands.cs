/*
 * Routes commands for the official Siemens simulation runtime. TryDispatchAsync checks whether a
 * request belongs to this route, loads the session record keyed by normalized version and family,
 * and passes it to the matching handler. Each handler validates its arguments, connects through
 * OfficialRuntimeHolder and prints one JSON envelope through Write. StartAsync launches a holder
 * process and saves a SimulationSession whose PID and UTC start time let TryGetOwnedRuntimeProcess
 * later confirm that the process is still this program's own holder. Start, stop and describe use
 * that check to tell a live session from a stale record.
 */
using System.Text.Json;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.Net;
using System.Net.Sockets;

namespace EvdeVik.StandardPlcsimSidecar;

/// <summary>
/// Declares no fields. State carried between commands lives in the SessionStore record and in the
/// holder process that record names.
/// </summary>
internal static class OfficialRuntimeCommands
{
    /// <summary>
    /// With a session, the answer is whether that record was created by the official route. Without
    /// one, the route policy decides from the normalized version and family, from whether the
    /// resolved bin folder supports the holder (a null Bin counts as unsupported), and from the
    /// process bitness.
    /// </summary>
    public static bool ShouldHandle(CommandRequest request, InstallResolution resolution, SimulationSession? session = null)
    {
        if (session is not null)
        {
            return OfficialRuntimeHolder.IsOfficial(session);
        }

        var version = InstallationCatalog.NormalizeVersion(request.Get("tia-version"));
        var family = SessionIdentity.NormalizeFamily(request.Get("family"));
        return OfficialRuntimeRoutePolicy.ShouldUseOfficialRuntime(
            version,
            family,
            resolution.Bin is not null && OfficialRuntimeHolder.IsSupported(resolution.Bin),
            Environment.Is64BitProcess);
    }

    /// <summary>
    /// Returns null so the caller can fall back to another route, and otherwise returns the exit
    /// code of the handled command. Null comes back for a non-official family, a missing version or
    /// bin folder, a policy refusal, or an unrecognised command name. For example, family "s7-1500"
    /// with a tia-version and a resolved bin folder, sent with command "status", reaches Status.
    /// </summary>
    public static async Task<int?> TryDispatchAsync(CommandRequest request, InstallResolution resolution)
    {
        var family = SessionIdentity.NormalizeFamily(request.Get("family"));
        var version = InstallationCatalog.NormalizeVersion(request.Get("tia-version"));
        if (!IsOfficialFamily(family) || version is null || resolution.Bin is null)
        {
            return null;
        }

        // The record is loaded before ShouldHandle runs, so an existing session chooses the route
        // by its own kind rather than by the current policy.
        var existing = SessionStore.Load(SessionIdentity.BuildKey(version, family));
        if (!ShouldHandle(request, resolution, existing))
        {
            return null;
        }

        // start and status work without a record. stop without a record writes a success envelope
        // marked "not-running" instead of a failure. Every other command needs a record and
        // otherwise fails with SIDECAR_SESSION_NOT_FOUND.
        return request.Command switch
        {
            "start" => await StartAsync(request, resolution),
            "status" => Status(request, resolution),
            "stop" => existing is null
                ? Write(Envelope.Success("stop", new
                {
                    Version = version,
                    Family = family,
                    Managed = false,
                    Reason = "no-session",
                    Note = $"No {version} {family} session record exists, so stop had nothing to address. If a simulator instance still looks occupied, run holder-doctor: a holder whose record was lost stays alive and is only reachable through holder-reclaim.",
                    Caveat = "Only the session record was inspected. The absence of a record does not prove that no simulator process is running."
                }, "not-running"))
                : await StopAsync(request, existing),
            "run" => existing is null ? MissingSession("run", version, family) : Run(request, existing),
            "read-output" => existing is null ? MissingSession("read-output", version, family) : ReadOutput(request, existing),
            "read-process-value" => existing is null ? MissingSession("read-process-value", version, family) : ReadProcessValue(request, existing),
            "set-ip" => existing is null ? MissingSession("set-ip", version, family) : SetIp(request, existing),
            "set-process-value" => existing is null ? MissingSession("set-process-value", version, family) : SetProcessValue(request, existing),
            "trigger-fault" => existing is null ? MissingSession("trigger-fault", version, family) : TriggerFault(request, existing),
            _ => null
        };
    }

    /// <summary>
    /// Requires confirm=true, an official family and a non-blank instance name, checked in that
    /// order. A live session for the same key is reported and nothing is launched. A dead record is
    /// deleted, and then a new holder is started and recorded.
    /// </summary>
    public static async Task<int> StartAsync(CommandRequest request, InstallResolution resolution)
    {
        if (!request.Confirmed)
        {
            return Write(Envelope.Failure("start", "SIDECAR_CONFIRMATION_REQUIRED", "Starting a registered virtual CPU changes local simulator state; pass confirm=true."));
        }

        var family = SessionIdentity.NormalizeFamily(request.Get("family"));
        if (!IsOfficialFamily(family))
        {
            return Write(Envelope.Failure("start", "SIDECAR_OFFICIAL_FAMILY_UNSUPPORTED", "The official runtime registration route is verified for S7-1500 and V21 S7-1200 G2 only."));
        }

        var instanceName = request.Get("instance-name")?.Trim();
        if (string.IsNullOrWhiteSpace(instanceName))
        {
            return Write(Envelope.Failure("start", "SIDECAR_INSTANCE_NAME_REQUIRED", "instance-name is required and must match the TIA CPU device name, for example PLC_1."));
        }

        var version = InstallationCatalog.NormalizeVersion(request.Get("tia-version"));
        var key = SessionIdentity.BuildKey(version, family);
        var existing = SessionStore.Load(key);
        // Repeated starts are idempotent. The same instance name (compared case-insensitively, so
        // "plc_1" matches "PLC_1") returns "already-running", and a different name returns
        // SIDECAR_INSTANCE_CONFLICT. In both cases no second holder is launched.
        if (existing is not null && OfficialRuntimeHolder.IsOfficial(existing))
        {
            try
            {
                // Describe connects to the runtime and may throw. The catch then decides between a
                // holder that is still ours and a record whose process is gone.
                var runningSummary = Describe(existing);
                if (!string.Equals(existing.OfficialInstanceName, instanceName, StringComparison.OrdinalIgnoreCase))
                {
                    return Write(Envelope.Failure(
                        "start",
                        "SIDECAR_INSTANCE_CONFLICT",
                        $"A managed {version} {family} simulator is already registered for CPU '{existing.OfficialInstanceName}'. Stop that managed session before starting CPU '{instanceName}'.",
                        new { ExistingInstanceName = existing.OfficialInstanceName, RequestedInstanceName = instanceName, CanonicalSession = existing, Runtime = runningSummary }));
                }

                return Write(Envelope.Success("start", runningSummary, "already-running"));
            }
            catch (Exception describeError)
            {
                // The record counts as live only if its PID, executable path and start time all
                // match. Otherwise execution falls through to the delete below.
                if (TryGetOwnedRuntimeProcess(existing, out var process))
                {
                    using (process)
                    {
                        // The holder already reached Ready after an earlier start. Follow-up
                        // describe/connect calls can fail transiently and must not make callers
                        // retry start and schedule another automatic browser selection.
                        var readySummary = DescribePreviouslyReadySession(existing, describeError);
                        // The conflict check is repeated here because the first check was skipped
                        // when Describe threw.
                        if (!string.Equals(existing.OfficialInstanceName, instanceName, StringComparison.OrdinalIgnoreCase))
                        {
                            return Write(Envelope.Failure(
                                "start",
                                "SIDECAR_INSTANCE_CONFLICT",
                                $"A managed {version} {family} simulator is already registered for CPU '{existing.OfficialInstanceName}'. Stop that managed session before starting CPU '{instanceName}'.",
                                new { ExistingInstanceName = existing.OfficialInstanceName, RequestedInstanceName = instanceName, CanonicalSession = existing, Runtime = readySummary }));
                        }

                        return Write(Envelope.Success("start", readySummary, "already-running"));
                    }
                }

                // Reached only when the recorded holder is gone or is not this program's. Deleting
                // the record lets the code below start a fresh holder under the same key.
                SessionStore.Delete(key);
            }
        }

        var storageDirectory = request.Get("storage-directory");
        if (string.IsNullOrWhiteSpace(storageDirectory))
        {
            // The default is <Documents>\PLCSIM\EvdeVik\<key>\<instanceName>, so each version,
            // family and CPU name gets its own folder. SpecialFolderOption.Create makes Documents
            // if it is missing.
            storageDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create),
                "PLCSIM",
                "EvdeVik",
                key,
                instanceName);
        }

        // Points the installation at the 64-bit VPLC host executable inside the resolved bin
        // folder; the two trailing values are passed as null.
        var installation = new SimulationInstallation(
            version,
            resolution.Bin,
            Path.Combine(resolution.Bin, "Siemens.Simatic.PlcSim.VplcHost64.exe"),
            null,
            null);
        // The storage path is made absolute before it is handed to the holder and recorded, so
        // later commands resolve the same folder whatever their working directory.
        var (hostProcess, ready) = await OfficialRuntimeHolder.StartAsync(installation, family, instanceName, Path.GetFullPath(storageDirectory));
        // The holder PID is stored twice, once as the host PID and once as the official runtime
        // PID. DateTimeOffset.UtcNow is taken after the holder has already started, which is why
        // TryGetOwnedRuntimeProcess allows a process start up to two minutes before this time.
        var session = new SimulationSession(
            key,
            version,
            family,
            resolution.Bin,
            Path.GetFullPath(storageDirectory),
            "official-runtime",
            0,
            hostProcess.Id,
            DateTimeOffset.UtcNow,
            instanceName,
            hostProcess.Id);
        // The record is saved before the describe step. If the follow-up Describe throws, the
        // session stays recorded and DescribeStartedSession falls back to the holder's Ready data.
        SessionStore.Save(session);
        return Write(Envelope.Success("start", DescribeStartedSession(session, ready), "started"));
    }

    /// <summary>
    /// Writes a success envelope in every branch shown. With no record, or a record from another
    /// route, it reports Online false and whether the runtime API is available. With a record whose
    /// runtime cannot be attached, it reports "stale" and keeps the record.
    /// </summary>
    public static int Status(CommandRequest request, InstallResolution resolution)
    {
        var version = InstallationCatalog.NormalizeVersion(request.Get("tia-version"));
        var family = SessionIdentity.NormalizeFamily(request.Get("family"));
        var session = SessionStore.Load(SessionIdentity.BuildKey(version, family));
        if (session is null || !OfficialRuntimeHolder.IsOfficial(session))
        {
            return Write(Envelope.Success("status", new
            {
                SchemaVersion = "evdevik.standard-plcsim.status.v2",
                Version = version,
                Family = family,
                Managed = true,
                CanConnectToRuntime = OfficialRuntimeHolder.IsAvailable(resolution.Bin),
                Online = false,
                SessionRecorded = false,
                Note = "The Siemens runtime API installation was inspected, but no EvdeVik-managed official runtime session is recorded."
            }, "ok"));
        }

        try
        {
            // Unlike start and stop, a failed attach here never deletes the record; it only
            // reports the session as stale, with the exception message as Reason.
            return Write(Envelope.Success("status", Describe(session), "ok"));
        }
        catch (Exception ex)
        {
            return Write(Envelope.Success("status", new
            {
                SchemaVersion = "evdevik.standard-plcsim.status.v2",
                Session = session,
                Managed = true,
                CanConnectToRuntime = false,
                StaleSession = true,
                Online = false,
                Reason = ex.Message,
                Note = "The session record exists, but the official runtime instance could not be attached. No online or download success was inferred."
            }, "stale"));
        }
    }

    /// <summary>
    /// Requires confirm=true. If the recorded PID no longer belongs to this program's holder, only
    /// the record is removed and the other process is left alone. Otherwise the holder is asked to
    /// stop, given 10 seconds, killed with its process tree if it is still running, and then the
    /// record is deleted.
    /// </summary>
    public static async Task<int> StopAsync(CommandRequest request, SimulationSession session)
    {
        if (!request.Confirmed)
        {
            return Write(Envelope.Failure("stop", "SIDECAR_CONFIRMATION_REQUIRED", "Stopping and unregistering a virtual CPU changes simulator state; pass confirm=true."));
        }

        if (!TryGetOwnedRuntimeProcess(session, out var process))
        {
            SessionStore.Delete(session.Key);
            return Write(Envelope.Success("stop", new
            {
                Session = session,
                Managed = false,
                StaleSession = true,
                Note = "Removed a stale session record without touching the unrelated process currently using its recorded PID."
            }, "stale"));
        }

        using (process)
        {
            // Asking the holder to stop first lets it power off and unregister the instance
            // itself. Killing it is only the fallback after the grace period.
            OfficialRuntimeHolder.RequestStop(session);
            var exited = await WaitForExitAsync(process, TimeSpan.FromSeconds(10));
            if (!exited)
            {
                TryKill(process);
            }

            // The record is deleted whether the holder exited or was killed, so a later start will
            // not find this session.
            SessionStore.Delete(session.Key);
            return Write(Envelope.Success("stop", new
            {
                Session = session,
                StopRequestSent = true,
                HolderExited = exited,
                Graceful = exited,
                Note = exited
                    ? "The holder powered off and unregistered the Siemens runtime instance, then exited."
                    : "The owned holder did not exit within the grace period and was terminated; the runtime manager will release its process-owned registration."
            }, "ok"));
        }
    }

    /// <summary>
    /// Requires confirm=true. On success it reports the state returned by client.Run rather than
    /// reading it again.
    /// </summary>
    public static int Run(CommandRequest request, SimulationSession session)
    {
        if (!request.Confirmed)
        {
            return Write(Envelope.Failure("run", "SIDECAR_CONFIRMATION_REQUIRED", "Putting the virtual CPU into RUN changes simulator state; pass confirm=true."));
        }

        try
        {
            var client = OfficialRuntimeHolder.Connect(session);
            var state = client.Run();
            return Write(Envelope.Success("run", Describe(session, client, state), "mode-changed"));
        }
        catch (Exception ex)
        {
            // Runtime calls can arrive wrapped in TargetInvocationException, so the inner error is
            // matched. A message containing "IsEmpty" or "-52" is reported as an empty CPU that
            // needs a download first, and anything else becomes SIDECAR_OFFICIAL_RUN_FAILED.
            var error = Unwrap(ex);
            return error.Message.Contains("IsEmpty", StringComparison.OrdinalIgnoreCase)
                || error.Message.Contains("-52", StringComparison.OrdinalIgnoreCase)
                ? Write(Envelope.Failure(
                    "run",
                    "SIDECAR_CPU_NOT_RUNNABLE",
                    "The simulated CPU is empty. Compile and download a valid TIA CPU configuration/program before requesting RUN.",
                    new { Session = session, Runtime = error.Message }))
                : Write(Envelope.Failure("run", "SIDECAR_OFFICIAL_RUN_FAILED", error.Message, new { Session = session }));
        }
    }

    /// <summary>
    /// byte-offset and byte-count must parse as uint, and an offset error is reported before a
    /// count error. The count must be between 1 and 4096: "0" or "4097" gives
    /// SIDECAR_OUTPUT_RANGE_INVALID, while a missing or negative value gives
    /// SIDECAR_NUMBER_INVALID.
    /// </summary>
    public static int ReadOutput(CommandRequest request, SimulationSession session)
    {
        var offsetResult = ParseUInt(request.Get("byte-offset"), "byte-offset");
        var countResult = ParseUInt(request.Get("byte-count"), "byte-count");
        if (offsetResult.Error is not null) return Write(offsetResult.Error);
        if (countResult.Error is not null) return Write(countResult.Error);
        if (countResult.Value is 0 or > 4096)
        {
            return Write(Envelope.Failure("read-output", "SIDECAR_OUTPUT_RANGE_INVALID", "byte-count must be between 1 and 4096."));
        }

        try
        {
            var client = OfficialRuntimeHolder.Connect(session);
            // The envelope reports bytes.Length, the length the runtime actually returned, rather
            // than the requested count, plus the same bytes as Base64 and as hex.
            var bytes = client.ReadOutput(offsetResult.Value, countResult.Value);
            return Write(Envelope.Success("read-output", new
            {
                Session = session,
                InstanceName = client.InstanceName,
                State = client.State,
                ByteOffset = offsetResult.Value,
                ByteCount = bytes.Length,
                BytesBase64 = Convert.ToBase64String(bytes),
                BytesHex = Convert.ToHexString(bytes),
                Note = "Read output bytes through the registered Siemens simulation runtime IInstance.OutputArea."
            }, "ok"));
        }
        catch (Exception ex)
        {
            return Write(Envelope.Failure("read-output", "SIDECAR_OFFICIAL_READ_FAILED", Unwrap(ex).Message, new { Session = session }));
        }
    }

    /// <summary>
    /// Uses the same offset and count rules as ReadOutput. The area is trimmed and lower-cased and
    /// must be a long name or its letter, so "Q" becomes "q", which reads outputs and is echoed as
    /// "output". A missing area fails with SIDECAR_AREA_INVALID.
    /// </summary>
    public static int ReadProcessValue(CommandRequest request, SimulationSession session)
    {
        var offsetResult = ParseUInt(request.Get("byte-offset"), "byte-offset");
        var countResult = ParseUInt(request.Get("byte-count"), "byte-count");
        if (offsetResult.Error is not null) return Write(offsetResult.Error);
        if (countResult.Error is not null) return Write(countResult.Error);
        if (countResult.Value is 0 or > 4096)
        {
            return Write(Envelope.Failure("read-process-value", "SIDECAR_PROCESS_RANGE_INVALID", "byte-count must be between 1 and 4096."));
        }

        var area = request.Get("area")?.Trim().ToLowerInvariant();
        if (area is not ("input" or "i" or "output" or "q" or "memory" or "m"))
        {
            return Write(Envelope.Failure("read-process-value", "SIDECAR_AREA_INVALID", "area must be input, output, or memory for the official runtime route."));
        }

        try
        {
            var client = OfficialRuntimeHolder.Connect(session);
            // Because the area was already restricted to the three kinds, the default arm handles
            // only "memory" and "m".
            var bytes = area switch
            {
                "input" or "i" => client.ReadInput(offsetResult.Value, countResult.Value),
                "output" or "q" => client.ReadOutput(offsetResult.Value, countResult.Value),
                _ => client.ReadMemory(offsetResult.Value, countResult.Value)
            };

            return Write(Envelope.Success("read-process-value", new
            {
                Session = session,
                InstanceName = client.InstanceName,
                State = client.State,
                Area = area switch { "i" => "input", "q" => "output", "m" => "memory", _ => area },
                ByteOffset = offsetResult.Value,
                ByteCount = bytes.Length,
                BytesBase64 = Convert.ToBase64String(bytes),
                BytesHex = Convert.ToHexString(bytes),
                Note = "Read process-image bytes through the registered Siemens simulation runtime IIOArea."
            }, "ok"));
        }
        catch (Exception ex)
        {
            return Write(Envelope.Failure("read-process-value", "SIDECAR_OFFICIAL_READ_FAILED", Unwrap(ex).Message, new { Session = session }));
        }
    }

    /// <summary>
    /// Requires confirm=true. Only IPv4 passes: a missing value makes TryParse return false, and an
    /// IPv6 literal fails the AddressFamily check. The parsed address's canonical text is what gets
    /// sent and echoed, and ReportedInterfaceIps reads back what the instance then reports.
    /// </summary>
    public static int SetIp(CommandRequest request, SimulationSession session)
    {
        if (!request.Confirmed)
        {
            return Write(Envelope.Failure("set-ip", "SIDECAR_CONFIRMATION_REQUIRED", "Changing the simulated CPU IP changes local simulator state; pass confirm=true."));
        }

        if (!IPAddress.TryParse(request.Get("ip"), out var address) || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            return Write(Envelope.Failure("set-ip", "SIDECAR_IP_INVALID", "ip must be a concrete IPv4 address."));
        }

        try
        {
            var client = OfficialRuntimeHolder.Connect(session);
            client.SetIp(address.ToString());
            return Write(Envelope.Success("set-ip", new
            {
                Session = session,
                InstanceName = client.InstanceName,
                Ip = address.ToString(),
                ReportedInterfaceIps = client.ControllerIp,
                Note = "SetIPSuite was called on the registered Siemens simulation runtime instance."
            }, "ok"));
        }
        catch (Exception ex)
        {
            return Write(Envelope.Failure("set-ip", "SIDECAR_OFFICIAL_SET_IP_FAILED", Unwrap(ex).Message, new { Session = session }));
        }
    }

    /// <summary>
    /// Order of checks: confirmation, then value-hex and byte-offset, then data-block areas with
    /// their own code, then the general area check, then the empty input image guard, and finally
    /// the write.
    /// </summary>
    public static int SetProcessValue(CommandRequest request, SimulationSession session)
    {
        if (!request.Confirmed)
        {
            return Write(Envelope.Failure("set-process-value", "SIDECAR_CONFIRMATION_REQUIRED", "Writing simulator process values changes local simulation state; pass confirm=true."));
        }

        // Both values are parsed before either is checked, so when both are bad the hex error is
        // the one reported.
        var valueResult = ParseHex(request.Get("value-hex"));
        var offsetResult = ParseUInt(request.Get("byte-offset"), "byte-offset");
        if (valueResult.Error is not null) return Write(valueResult.Error);
        if (offsetResult.Error is not null) return Write(offsetResult.Error);

        var area = request.Get("area")?.Trim().ToLowerInvariant();
        // Data-block names are matched before the general area check, so "db" gets a specific
        // unsupported message instead of SIDECAR_AREA_INVALID.
        if (area is "datablock" or "data-block" or "db")
        {
            return Write(Envelope.Failure(
                "set-process-value",
                "SIDECAR_OFFICIAL_DB_WRITE_UNSUPPORTED",
                "The official runtime route currently verifies I/Q/M process-image writes only; DB writes require a downloaded symbolic tag and are not guessed from absolute offsets."));
        }

        if (area is not ("input" or "i" or "output" or "q" or "memory" or "m"))
        {
            return Write(Envelope.Failure("set-process-value", "SIDECAR_AREA_INVALID", "area must be input, output, or memory for the official runtime route."));
        }

        try
        {
            var client = OfficialRuntimeHolder.Connect(session);
            // The V18 32-bit vplc runtime can host a registered instance whose input
            // image was never sized: it reports InputArea.Size == 0 both before and
            // after a successful hardware download on this host. Writing there faults
            // with -52 IsEmpty even though the CPU itself runs and its outputs are
            // readable. Detect that loudly instead of offering input injection as if
            // it worked — the gap is this runtime's, not the bridge's.
            if (area is "input" or "i" && client.InputAreaSize == 0)
            {
                return Write(Envelope.Failure(
                    "set-process-value",
                    "SIDECAR_OFFICIAL_INPUT_AREA_EMPTY",
                    "The V18 32-bit vplc runtime reports an empty input process image (InputArea size 0), " +
                    "so a peripheral input write has no address to land on — this happens even after a " +
                    "successful hardware download on this host. The CPU still runs and its outputs are " +
                    "readable; only the input stimulus channel is unavailable. Use PLCSIM Advanced " +
                    "(symbolic I/O) or a V20+ official runtime for input stimulation, or verify behaviour " +
                    "through DB members instead of inputs."));
            }

            // valueResult.Value is non-null here, because ParseHex returns a null Value only
            // together with an Error, and that Error already returned. BytesWritten is whatever
            // count the client reports.
            var written = area switch
            {
                "input" or "i" => client.WriteInput(offsetResult.Value, valueResult.Value!),
                "output" or "q" => client.WriteOutput(offsetResult.Value, valueResult.Value!),
                _ => client.WriteMemory(offsetResult.Value, valueResult.Value!)
            };

            // Area echoes the lower-cased text as given, for example "q", whereas
            // read-process-value maps letters to long names.
            return Write(Envelope.Success("set-process-value", new
            {
                Session = session,
                InstanceName = client.InstanceName,
                Area = area,
                ByteOffset = offsetResult.Value,
                BytesWritten = written,
                BytesHex = Convert.ToHexString(valueResult.Value!),
                Note = "Wrote process-image bytes through the registered Siemens simulation runtime IIOArea."
            }, "ok"));
        }
        catch (Exception ex)
        {
            return Write(Envelope.Failure("set-process-value", "SIDECAR_OFFICIAL_WRITE_FAILED", Unwrap(ex).Message, new { Session = session }));
        }
    }

    /// <summary>
    /// Requires confirm=true and a kind of pull, plug, fault or return, trimmed and
    /// case-insensitive. The hardware identifier must parse as ushort, so "65536" or "-1" fails.
    /// </summary>
    public static int TriggerFault(CommandRequest request, SimulationSession session)
    {
        if (!request.Confirmed)
        {
            return Write(Envelope.Failure("trigger-fault", "SIDECAR_CONFIRMATION_REQUIRED", "Injecting a hardware event changes simulator state; pass confirm=true."));
        }

        var kind = request.Get("kind")?.Trim().ToLowerInvariant();
        if (kind is not ("pull" or "plug" or "fault" or "return"))
        {
            return Write(Envelope.Failure("trigger-fault", "SIDECAR_FAULT_KIND_INVALID", "kind must be pull, plug, fault or return."));
        }

        if (!ushort.TryParse(request.Get("hardware-identifier"), out var hardwareIdentifier))
        {
            return Write(Envelope.Failure("hardware-identifier", "SIDECAR_NUMBER_INVALID", "hardware-identifier must be an integer from 0 to 65535."));
        }

        try
        {
            OfficialRuntimeHolder.Connect(session).TriggerFault(kind, hardwareIdentifier);
            return Write(Envelope.Success("trigger-fault", new { Session = session, InjectionRoute = "official-runtime", Kind = kind, HardwareIdentifier = hardwareIdentifier }, "ok"));
        }
        catch (Exception ex)
        {
            // OfficialRuntimeFault.Describe builds a detailed refusal envelope when a runtime
            // exception appears anywhere in the chain. When it returns null, the generic
            // SIDECAR_FAULT_FAILED envelope is used instead.
            return Write(OfficialRuntimeFault.Describe(ex, kind, hardwareIdentifier)
                ?? Envelope.Failure("trigger-fault", "SIDECAR_FAULT_FAILED", Unwrap(ex).Message, new { Session = session }));
        }
    }

    /// <summary>
    /// Connects only when no client is passed in, so Run can reuse its open client and pass the
    /// state it got back. Connection errors propagate to the caller. CanConnectToRuntime is always
    /// true here, because the object is built only after a connection exists.
    /// </summary>
    private static object Describe(
        SimulationSession session,
        OfficialRuntimeClient? client = null,
        string? state = null)
    {
        client ??= OfficialRuntimeHolder.Connect(session);
        return new
        {
            SchemaVersion = "evdevik.standard-plcsim.session.v2",
            Session = session,
            Managed = true,
            OwnedRuntimeProcessAlive = IsOwnedRuntimeProcessAlive(session),
            CanConnectToRuntime = true,
            RuntimeApiPath = OfficialRuntimeHolder.RuntimeApiPath(session.Bin),
            InstanceName = client.InstanceName,
            State = state ?? client.State,
            ControllerIps = client.ControllerIp,
            Note = "Attached to a process-held Siemens simulation runtime IInstance registered for TIA Softbus discovery. This is not a download or program-correctness verdict."
        };
    }

    /// <summary>
    /// Runs the supplied describe function, or Describe by default. If it throws anything, a
    /// summary built from the holder's Ready data is returned instead, so a successful start is
    /// never reported as a failure.
    /// </summary>
    internal static object DescribeStartedSession(
        SimulationSession session,
        OfficialRuntimeReady ready,
        Func<object>? describe = null)
    {
        try
        {
            return (describe ?? (() => Describe(session)))();
        }
        catch (Exception ex)
        {
            return DescribeReadyFallback(session, ready, ex);
        }
    }

    /// <summary>
    /// Rebuilds a Ready record from the session for a holder that reached Ready on an earlier
    /// start. The instance name comes from the record (empty if absent) and the PID is the official
    /// runtime PID, or else the host PID. The remaining fields are null or empty, so the summary
    /// carries no state or IP details.
    /// </summary>
    private static object DescribePreviouslyReadySession(SimulationSession session, Exception describeError)
    {
        return DescribeReadyFallback(
            session,
            new OfficialRuntimeReady(
                true,
                session.OfficialInstanceName ?? string.Empty,
                session.OfficialRuntimePid ?? session.HostPid,
                null,
                Array.Empty<string>(),
                null,
                null),
            describeError);
    }

    /// <summary>
    /// Marks the process as alive and connectable without checking again; callers reach this only
    /// after startup or an ownership check succeeded. The instance name falls back to the record
    /// when the Ready name is blank. SummaryOnly flags the shortened form, and SummaryReason
    /// carries the unwrapped error message.
    /// </summary>
    private static object DescribeReadyFallback(SimulationSession session, OfficialRuntimeReady ready, Exception describeError)
    {
        var error = Unwrap(describeError);
        return new
        {
            SchemaVersion = "evdevik.standard-plcsim.session.v2",
            Session = session,
            Managed = true,
            OwnedRuntimeProcessAlive = true,
            CanConnectToRuntime = true,
            RuntimeApiPath = OfficialRuntimeHolder.RuntimeApiPath(session.Bin),
            InstanceName = string.IsNullOrWhiteSpace(ready.InstanceName) ? session.OfficialInstanceName : ready.InstanceName,
            State = ready.OperatingState,
            ControllerIps = ready.ControllerIp,
            PowerOnResult = ready.PowerOnResult,
            PowerOnSucceeded = ready.Ok,
            SummaryOnly = true,
            SummaryReason = error.Message,
            Note = "The official runtime holder reached Ready and the managed session was recorded. A follow-up Describe call failed transiently, so startup remains successful and no private VPLC fallback was attempted."
        };
    }

    private static bool IsOwnedRuntimeProcessAlive(SimulationSession session)
    {
        if (!TryGetOwnedRuntimeProcess(session, out var process))
        {
            return false;
        }

        using (process)
        {
            // When TryGetOwnedRuntimeProcess returns true, it has set process to a non-null
            // object.
            return !process!.HasExited;
        }
    }

    /// <summary>
    /// A process counts as owned when the recorded PID (the official one, else the host one)
    /// resolves to a running process running this same executable, compared by full path
    /// case-insensitively. Its start time must also fall from two minutes before to five seconds
    /// after the recorded StartedUtc. With a recorded time T, a start at T-30s passes and a start
    /// at T+10s is rejected. On false, process is null and any opened handle has been disposed.
    /// </summary>
    private static bool TryGetOwnedRuntimeProcess(SimulationSession session, out Process? process)
    {
        process = null;
        Process? candidate = null;
        try
        {
            // A process that is gone throws ArgumentException. Access to another user's process
            // can throw Win32Exception. Both mean "not owned", and a candidate already opened is
            // disposed.
            candidate = Process.GetProcessById(session.OfficialRuntimePid ?? session.HostPid);
            // The expected path is this process's own executable, so only a holder launched from
            // the same executable as this program qualifies.
            var expectedPath = Environment.ProcessPath;
            var actualPath = candidate.MainModule?.FileName;
            if (candidate.HasExited
                || string.IsNullOrWhiteSpace(expectedPath)
                || string.IsNullOrWhiteSpace(actualPath)
                || !string.Equals(
                    Path.GetFullPath(actualPath),
                    Path.GetFullPath(expectedPath),
                    StringComparison.OrdinalIgnoreCase))
            {
                candidate.Dispose();
                return false;
            }

            // The window is asymmetric because StartedUtc is captured after the holder launch has
            // been awaited, so the real start comes earlier, by up to the startup time.
            var actualStart = candidate.StartTime.ToUniversalTime();
            var recordedStart = session.StartedUtc.UtcDateTime;
            if (actualStart < recordedStart - TimeSpan.FromMinutes(2) || actualStart > recordedStart + TimeSpan.FromSeconds(5))
            {
                candidate.Dispose();
                return false;
            }

            process = candidate;
            return true;
        }
        catch (ArgumentException)
        {
            candidate?.Dispose();
            return false;
        }
        catch (InvalidOperationException)
        {
            // This catch is reached when the process exits between the lookup and the HasExited,
            // MainModule or StartTime reads. That case is treated as not owned.
            candidate?.Dispose();
            return false;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            candidate?.Dispose();
            return false;
        }
    }

    /// <summary>
    /// Returns true when the process exits, and false when the timeout cancels the wait. An
    /// InvalidOperationException from the wait is also treated as exited.
    /// </summary>
    private static async Task<bool> WaitForExitAsync(Process process, TimeSpan timeout)
    {
        try
        {
            using var cancellation = new CancellationTokenSource(timeout);
            await process.WaitForExitAsync(cancellation.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return true;
        }
    }

    /// <summary>
    /// Kills the whole process tree. Any exception, such as the process exiting between the
    /// HasExited check and Kill, is swallowed so that stop still deletes the record.
    /// </summary>
    private static void TryKill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
            // The owned-session check above normally makes this narrow race benign.
        }
    }

    /// <summary>
    /// Null, empty, negative or non-numeric text fails. The name serves both as the failure stage
    /// and in the message, for example "byte-offset must be a non-negative integer.".
    /// </summary>
    internal static (uint Value, Envelope? Error) ParseUInt(string? value, string name)
    {
        return uint.TryParse(value, out var result)
            ? (result, null)
            : (0, Envelope.Failure(name, "SIDECAR_NUMBER_INVALID", $"{name} must be a non-negative integer."));
    }

    /// <summary>
    /// Spaces and dashes are removed first, so "0A-FF" and "0a ff" both decode to the two bytes
    /// 0x0A, 0xFF. Empty or odd-length input such as "0A1" is rejected before decoding, and non-hex
    /// characters are caught as a FormatException. Failures always name set-process-value as the
    /// stage.
    /// </summary>
    internal static (byte[]? Value, Envelope? Error) ParseHex(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return (null, Envelope.Failure("set-process-value", "SIDECAR_HEX_REQUIRED", "value-hex is required."));
        }

        var normalized = value.Replace(" ", string.Empty).Replace("-", string.Empty).Trim();
        if (normalized.Length == 0 || normalized.Length % 2 != 0)
        {
            return (null, Envelope.Failure("set-process-value", "SIDECAR_HEX_INVALID", "value-hex must contain an even number of hexadecimal characters."));
        }

        try
        {
            return (Convert.FromHexString(normalized), null);
        }
        catch (FormatException)
        {
            return (null, Envelope.Failure("set-process-value", "SIDECAR_HEX_INVALID", "value-hex must contain only hexadecimal characters."));
        }
    }

    /// <summary>
    /// Removes only one TargetInvocationException layer and returns the exception unchanged when
    /// there is no inner exception.
    /// </summary>
    private static Exception Unwrap(Exception ex)
        => ex is TargetInvocationException { InnerException: not null } inner ? inner.InnerException : ex;

    /// <summary>
    /// Expects the family already normalized by SessionIdentity.NormalizeFamily; other spellings do
    /// not match.
    /// </summary>
    private static bool IsOfficialFamily(string family)
        => family is "s7-1500" or "s7-1200-g2";

    private static int MissingSession(string stage, string version, string family)
        => Write(Envelope.Failure(stage, "SIDECAR_SESSION_NOT_FOUND", "No active EvdeVik-managed standard PLCSIM session was found. Start one first.", new { Version = version, Family = family }));

    /// <summary>
    /// Prints the envelope as a single JSON line on standard output and returns 0 when it is Ok and
    /// 2 otherwise; every handler's exit code comes from here.
    /// </summary>
    internal static int Write(Envelope envelope)
    {
        Console.WriteLine(JsonSerializer.Serialize(envelope, JsonOptions.Default));
        return envelope.Ok ? 0 : 2;
    }
}
