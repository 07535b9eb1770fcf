using System.Diagnostics;
using Siemens.Simatic.PlcSim.VplcApi;

namespace EvdeVik.StandardPlcsimSidecar;

/// <summary>A frontend-cockpit VPLC failure so precise that an agent has one correct move.</summary>
internal sealed class FrontendVplcBackendException(string code, string message)
    : Exception(message)
{
    /// <summary>Stable code, retained in v_sidecar_error JSON.</summary>
    public string Code { get; } = code;
}

/// <summary>
/// Backend-method continuation of the frontend lifecycle. A
/// frontend-owned instance has an open editor but NO session file and NO
/// listener: this backend supplies the live endpoint from the authenticated
/// frontend process tree (port capture is only safe there) and then
/// runs the exact v_backend_* protocol.
/// </summary>
internal static class FrontendVplcBackend
{
    /// <summary>
    /// Only executables with one of these file names, compared case-insensitively, are taken as
    /// runtime hosts in the frontend tree.
    /// </summary>
    private static readonly string[] HostNames =
        ["Siemens.Simatic.PlcSim.VplcHost.exe", "Siemens.Simatic.PlcSim.VplcHost64.exe"];

    /// <summary>
    /// Carries the host pid and port next to the session so failures can name and probe the host
    /// that was actually bound.
    /// </summary>
    private sealed record VplcConnection(VplcSession Session, int HostPid, int Port);

    /// <summary>Reads the VPLC output image through a frontend-owned runtime.</summary>
    /// <param name="frontend">The presented frontend session.</param>
    /// <param name="byteOffset">Output byte offset.</param>
    /// <param name="byteCount">Byte count.</param>
    /// <returns>The live snapshot.</returns>
    public static async Task<FrontendProcessValueSnapshot> ReadOutputAsync(
        FrontendSession frontend,
        uint byteOffset,
        uint byteCount)
    {
        // Every call opens its own session and disposes it in finally, so no connection outlives a
        // single read or write.
        var (session, hostPid, port) = await ConnectAsync(frontend);
        try
        {
            byte[] data;
            try
            {
                // Any exception from the read is turned into a host-terminated or call-failed
                // error by checking whether the host process still exists.
                data = await session.ReadOutputAsync(byteOffset, byteCount, CancellationToken.None);
            }
            catch (Exception exception)
            {
                throw DescribeHostLoss(hostPid, port, exception, $"reading {byteCount} output byte(s) from QB{byteOffset}");
            }
            return new FrontendProcessValueSnapshot(
                "output",
                byteOffset,
                (uint)data.Length,
                Convert.ToHexString(data),
                null,
                BuildAddresses("QB", byteOffset, data.Length),
                [Convert.ToHexString(data)],
                "siemens-standard-plcsim-vplc-grpc",
                "Read the output process image directly from the VPLC runtime owned by the EvdeVik frontend session. The VPLC host PID and listening port were resolved only from the authenticated frontend process tree.");
        }
        finally
        {
            await session.DisposeAsync();
        }
    }

    /// <summary>True only for areas the frontend route can write by absolute address.</summary>
    /// <param name="area">Normalised lower-case area.</param>
    /// <returns>True only for 'input'.</returns>
    /// <remarks>
    /// Machine truth (2026-08-02, on ALL FOUR shipped families, S7-1500
    /// and S7-1200): the VPLC gRPC server's SetProcessValue handler routes a
    /// request to the absolute-address (peripheral) writer ONLY for the INPUT
    /// image (runtime area 0x01). Memory (0x04) and output (0x02) requests go
    /// to handlers that assume a symbolic tag name and dereference name -1, so
    /// the host process is terminated with an unhandled exception and the
    /// instance must be restarted. Frontend-owned instances never persist a
    /// Named-Pipe endpoint, so this gRPC route is the only reachable bare-write
    /// route for them; on persisted instances the same absent routing exists in
    /// the legacy pipe protocol too (opcode 0x01/0x09 = memory, only
    /// 0x02/0x0a = input; opcode 0x09 was machine-proven to terminate the host
    /// on PLCSim 36.19.8.1).
    /// </remarks>
    public static bool SupportsBareWrite(string area) =>
        area.Trim().Equals("input", StringComparison.OrdinalIgnoreCase);

    /// <summary>Rejects a bare area the VPLC host cannot serve BEFORE any request is sent.</summary>
    /// <param name="area">Normalised lower-case area.</param>
    /// <exception cref="FrontendVplcBackendException">Always when not supported.</exception>
    private static void RejectUnsupportedBareArea(string area)
    {
        if (SupportsBareWrite(area))
        {
            return;
        }
        throw new FrontendVplcBackendException(
            "SIDECAR_VPLC_BARE_AREA_UNSUPPORTED",
            "The frontend-owned VPLC gRPC runtime cannot write area '" + area + "' by absolute address. Its SetProcessValue handler only accepts an absolute address for the peripheral INPUT image (area=input); every other area is routed to its symbolic tag writer, which requires a tag name and terminates the VPLC host process when it is missing. EvdeVik refused the call locally, so the simulator is untouched and still running. Write area=input to stimulate the program, then read area=output to observe what the program produced. To change a memory bit or an output directly, use the V21 SIM-table route or PLCSIM Advanced instead of this frontend route. The per-area truth for THIS release is in tia_plcsim_plan's capabilities block - read it (or call the plan again) and pick an area it lists, instead of trying the remaining ones one by one. No request was sent to the VPLC runtime.");
    }

    /// <summary>Writes bytes into a frontend-owned VPLC runtime by direct call.</summary>
    /// <param name="frontend">The presented frontend session.</param>
    /// <param name="area">input, output or memory.</param>
    /// <param name="byteOffset">Byte offset.</param>
    /// <param name="valueHex">Even-length hex payload.</param>
    /// <returns>The echoed snapshot after backend results.</returns>
    public static async Task<FrontendProcessValueSnapshot> WriteAsync(
        FrontendSession frontend,
        string area,
        uint byteOffset,
        string valueHex)
    {
        // Parsing first means a malformed or odd-length hex string fails before the area check or
        // any connection; an empty string yields zero bytes and a zero-bit write.
        var requested = Convert.FromHexString(valueHex);
        var normalizedArea = area.Trim().ToLowerInvariant();
        if (normalizedArea is not ("input" or "output" or "memory"))
        {
            throw new FrontendVplcBackendException(
                "SIDECAR_AREA_INVALID",
                "area must be input, output, or memory.");
        }
        // Must run before ConnectAsync so an unsupported area is refused without opening a session
        // or sending anything to the host.
        RejectUnsupportedBareArea(normalizedArea);
        var (session, hostPid, port) = await ConnectAsync(frontend);
        try
        {
            // The write always targets RuntimeArea.Input whatever the caller named, which holds
            // only because RejectUnsupportedBareArea has already refused every other area.
            string[] results;
            try
            {
                results = await session.SetProcessValueAsync(
                    RuntimeArea.Input,
                    0,
                    DataBlockSection.Inline,
                    byteOffset,
                    false,
                    0,
                    (uint)requested.Length * 8,
                    true,
                    requested,
                    CancellationToken.None);
            }
            catch (Exception exception)
            {
                throw DescribeHostLoss(hostPid, port, exception, $"writing {requested.Length} byte(s) to IB{byteOffset}");
            }

            // An empty result array counts as a rejection, not a success, so a write is reported
            // as applied only when every returned code is Success or Ok.
            if (results.Length == 0 || results.Any(result => !IsSuccess(result)))
            {
                // The extra guidance is appended only when some result mentions AddressOutOfRange;
                // any other rejection carries just the joined codes.
                var hint = results.Any(result => result.Contains("AddressOutOfRange", StringComparison.OrdinalIgnoreCase))
                    ? " AddressOutOfRange means the address is not part of the CPU configured peripheral input image. Machine-proven InputArea gaps on the 32-bit vplc host: V18 S7-1500 (module IO), V19 S7-1200 and V20 S7-1200 (ProbeM matrix 2026-08-02) - the input process image can stay EMPTY even after a successful hardware download; the CPU runs and its outputs are readable, only the input side is empty. Alternatives: use PLCSIM Advanced (symbolic I/O), or the V20+ official runtime / V20 S7-1500 and Advanced S7-1500/G2 routes which are proven input-writable, or verify behaviour through DB members instead. If the project genuinely has no DI module or was never downloaded, fix that first."
                    : string.Empty;
                throw new FrontendVplcBackendException(
                    "SIDECAR_VPLC_WRITE_REJECTED",
                    "The frontend-owned VPLC rejected the process-value write: "
                    + string.Join(", ", results.DefaultIfEmpty("no result"))
                    + "."
                    + hint);
            }
            return new FrontendProcessValueSnapshot(
                normalizedArea,
                byteOffset,
                (uint)requested.Length,
                Convert.ToHexString(requested),
                null,
                BuildAddresses("IB", byteOffset, requested.Length),
                results,
                "siemens-standard-plcsim-vplc-grpc",
                "Submitted byte-aligned peripheral INPUT data to the VPLC runtime owned by the EvdeVik frontend session, using the only absolute-address form its SetProcessValue handler accepts. Backend result codes are returned here; independent output change remains the behavior verdict.");
        }
        finally
        {
            await session.DisposeAsync();
        }
    }

    /// <summary>
    /// Writes arbitrary input bytes through the V21 MAIN route: one
    /// SetInputBit call per bit. The frontend UI's SIM-table Modify does NOT
    /// apply a 0x00 byte on the V21 template (machine truth 2026-08-02,
    /// full-byte matrix), so the frontend route - which documents
    /// no SIM-interface/UI equivalence promise - uses the deterministic main
    /// route instead. Proven on PLCSim 2602 / 36.19.9.1 / S7-1500 6ES7512-1CK00.
    /// </summary>
    /// <param name="frontend">The presented frontend session.</param>
    /// <param name="byteOffset">Input byte offset.</param>
    /// <param name="value">Payload bytes written bit by bit.</param>
    /// <returns>The echoed snapshot after backend results.</returns>
    public static async Task<FrontendProcessValueSnapshot> WriteInputBytesViaBitsAsync(
        FrontendSession frontend,
        uint byteOffset,
        byte[] value)
    {
        var (session, hostPid, port) = await ConnectAsync(frontend);
        try
        {
            // Counts accepted single-bit calls, so a completed write of N bytes reports N*8; a
            // rejection aborts the remaining bits and earlier bits stay written.
            var bitCalls = 0;
            for (var byteIndex = 0; byteIndex < value.Length; byteIndex++)
            {
                for (var bit = 0; bit < 8; bit++)
                {
                    // Extracts bit `bit` of the current byte as 0 or 1; for example 0x05 gives 1,
                    // 0, 1 for bits 0, 1 and 2, then 0 for bits 3 to 7.
                    var on = (byte)((value[byteIndex] & (1 << bit)) != 0 ? 1 : 0);
                    string[] results;
                    try
                    {
                        // Each call writes a one-bit length at bit offset `bit` of byte
                        // byteOffset+byteIndex, so zero bits are written explicitly rather than
                        // left unchanged.
                        results = await session.SetProcessValueAsync(
                            RuntimeArea.Input,
                            0,
                            DataBlockSection.Inline,
                            (uint)(byteOffset + byteIndex),
                            true,
                            (uint)bit,
                            1,
                            true,
                            [on],
                            CancellationToken.None);
                    }
                    catch (Exception exception)
                    {
                        throw DescribeHostLoss(
                            hostPid,
                            port,
                            exception,
                            $"writing bit {bit} of IB{byteOffset + (uint)byteIndex}");
                    }
                    bitCalls++;
                    if (!VplcBitWritePolicy.ResultsAllSuccess(results))
                    {
                        throw new FrontendVplcBackendException(
                            "SIDECAR_VPLC_WRITE_REJECTED",
                            $"SetInputBit main-route write for IB{byteOffset + (uint)byteIndex} bit {bit} returned: {string.Join(", ", results)}.");
                    }
                }
            }
            return new FrontendProcessValueSnapshot(
                "input",
                byteOffset,
                (uint)value.Length,
                Convert.ToHexString(value),
                null,
                BuildAddresses("IB", byteOffset, value.Length),
                [$"Success (SetInputBit x{bitCalls})"],
                "siemens-standard-plcsim-vplc-grpc",
                "Wrote the requested input bytes as per-bit SetInputBit calls (0 and 1 states), the deterministic main route on V21 S7-1500 where the frontend UI does not apply a SIM-table Modify of 0x00; machine-proven 2026-08-02 (ProbeM_V21, 1512C).");
        }
        finally
        {
            await session.DisposeAsync();
        }
    }

    private static FrontendVplcBackendException DescribeHostLoss(
        int hostPid, int port, Exception exception, string attempted)
    {
        // Called after a transport failure to tell whether the host died or only the call failed,
        // which changes the error code the caller acts on.
        var (exited, exitCode) = ProbeHost(hostPid);
        if (exited)
        {
            return new FrontendVplcBackendException(
                "SIDECAR_VPLC_HOST_TERMINATED",
                $"The VPLC runtime host (pid {hostPid}, port {port}) terminated while {attempted}"
                + (exitCode is { } code ? $"; process exit code {code}" : string.Empty)
                + ". The simulator instance is gone and must be restarted before any further read or write. "
                + "Underlying transport error: " + exception.Message);
        }
        return new FrontendVplcBackendException(
            "SIDECAR_VPLC_CALL_FAILED",
            $"The VPLC runtime host (pid {hostPid}, port {port}) is still running but the call failed while {attempted}: {exception.Message}");
    }

    /// <param name="pid">Captured frontend-tree host process identifier.</param>
    private static (bool Exited, int? ExitCode) ProbeHost(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            if (!process.HasExited)
            {
                return (false, null);
            }
            try
            {
                return (true, process.ExitCode);
            }
            catch
            {
                return (true, null);
            }
        }
        catch (ArgumentException)
        {
            return (true, null);
        }
        catch (InvalidOperationException)
        {
            return (true, null);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return (false, null);
        }
    }

    /// <summary>Connects to the frontend-owned runtime through the v_backend_*-equivalent route.</summary>
    /// <param name="frontend">Frontend session.</param>
    /// <returns>The connected session and the host identity/port it bound.</returns>
    private static async Task<VplcConnection> ConnectAsync(FrontendSession frontend)
    {
        var lifetime = FrontendProcessLifetime.FromSession(frontend)
            ?? throw new FrontendVplcBackendException(
                "SIDECAR_FRONTEND_OWNERSHIP_MISSING",
                "The frontend session has no authenticated process identity.");
        var capture = FrontendProcessTree.Capture(lifetime);
        if (!capture.Ok || capture.Snapshot is null)
        {
            throw new FrontendVplcBackendException(
                "SIDECAR_FRONTEND_TREE_UNAVAILABLE",
                capture.Error ?? "The authenticated frontend process tree could not be captured.");
        }
        // Kept so that, when every candidate endpoint fails, the final error carries the last
        // connection failure instead of the generic not-found text.
        Exception? lastError = null;
        // Let the executable identity choose the host, newest first, and let the
        // trusted-endpoint connection reject any other listener in the tree.
        var hosts = capture.Snapshot.Nodes
            .Where(node => HostNames.Contains(Path.GetFileName(node.ExecutablePath), StringComparer.OrdinalIgnoreCase))
            .OrderByDescending(node => node.StartedUtc)
            .ToArray();
        // Hosts are tried newest first and every listening port of each host is tried, so the
        // first endpoint accepted by ConnectTrustedEndpointAsync wins.
        foreach (var host in hosts)
        {
            foreach (var port in WindowsTcpListenerInventory.PortsForProcess(host.Pid))
            {
                try
                {
                    var session = await VplcSession.ConnectTrustedEndpointAsync(
                        frontend.TiaVersion,
                        frontend.Family,
                        frontend.InstallBin,
                        frontend.StorageDirectory,
                        host.Pid,
                        host.StartedUtc,
                        port,
                        CancellationToken.None);
                    // The host pid and port are returned with the session so later failures can
                    // probe that exact host.
                    return new VplcConnection(session, host.Pid, port);
                }
                catch (Exception exception)
                {
                    lastError = exception;
                }
            }
        }
        throw new FrontendVplcBackendException(
            "SIDECAR_FRONTEND_VPLC_ENDPOINT_NOT_FOUND",
            lastError is null
                ? "No listening VPLC runtime was found inside the authenticated frontend process tree."
                : "The frontend-owned VPLC endpoint did not accept a runtime connection: " + lastError.Message);
    }

    private static bool IsSuccess(string result) =>
        result.Equals("Success", StringComparison.OrdinalIgnoreCase)
        || result.Equals("Ok", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The checked addition throws on uint overflow instead of wrapping; for example QB10 with 3
    /// bytes gives QB10, QB11, QB12.
    /// </summary>
    private static string[] BuildAddresses(string prefix, uint byteOffset, int count) =>
        Enumerable.Range(0, count).Select(index => prefix + checked(byteOffset + (uint)index)).ToArray();
}
