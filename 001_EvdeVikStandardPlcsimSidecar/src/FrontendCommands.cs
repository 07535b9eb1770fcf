namespace EvdeVik.StandardPlcsimSidecar;

/// <summary>
/// Routes commands for a version and family whose session the desktop front end presents (a record in
/// the frontend-sessions store): lifecycle and process-value reads go to its holder, output reads and
/// process-value writes to the VPLC host in its process tree. Null when there is no record or the
/// command is not one of these, so the other routes decide.
/// </summary>
internal static class FrontendCommands
{
    public static async Task<int?> TryDispatchAsync(CommandRequest request)
    {
        var version = SessionIdentity.NormalizeVersion(request.Get("tia-version"));
        var frontend = FrontendSessionStore.Load(SessionIdentity.BuildKey(version, SessionIdentity.NormalizeFamily(request.Get("family"))));
        if (frontend is null
            || request.Command is not ("status" or "power-on" or "run" or "release" or "read-process-value" or "read-output" or "set-process-value"))
        {
            return null;
        }

        if (!request.Confirmed && request.Command is "power-on" or "run" or "release" or "set-process-value")
        {
            return OfficialRuntimeCommands.Write(Envelope.Failure(request.Command, "SIDECAR_CONFIRMATION_REQUIRED", $"{request.Command} changes the simulator the desktop front end holds; pass confirm=true."));
        }

        var offset = OfficialRuntimeCommands.ParseUInt(request.Get("byte-offset"), "byte-offset");
        var count = OfficialRuntimeCommands.ParseUInt(request.Get("byte-count"), "byte-count");
        var value = OfficialRuntimeCommands.ParseHex(request.Get("value-hex"));
        var area = request.Get("area")?.Trim().ToLowerInvariant() ?? string.Empty;
        var invalid = request.Command switch
        {
            "read-output" or "read-process-value" => offset.Error ?? count.Error,
            "set-process-value" => value.Error ?? offset.Error,
            _ => null
        };
        if (invalid is not null)
        {
            return OfficialRuntimeCommands.Write(invalid);
        }

        try
        {
            return Reply(request.Command, frontend, request.Command switch
            {
                "status" => await FrontendHolderClient.StatusAsync(frontend),
                "power-on" => await FrontendHolderClient.PowerOnAsync(frontend),
                "run" => await FrontendHolderClient.RunAsync(frontend),
                // The CPU is stopped first; a refused stop is reported and nothing is released.
                "release" => await FrontendHolderClient.PrepareLegacyReleaseAsync(frontend) is { Ok: false } refused
                    ? refused
                    : await FrontendHolderClient.ReleaseAsync(frontend),
                "read-process-value" => await FrontendHolderClient.ReadProcessValueAsync(frontend, area, offset.Value, count.Value),
                "read-output" => new FrontendHolderResponse(true, ProcessValue: await FrontendVplcBackend.ReadOutputAsync(frontend, offset.Value, count.Value)),
                // V21 inputs go bit by bit (the main route, see WriteInputBytesViaBitsAsync); every other write is checked per area.
                _ => new FrontendHolderResponse(true, ProcessValue: area == "input" && version == "V21"
                    ? await FrontendVplcBackend.WriteInputBytesViaBitsAsync(frontend, offset.Value, value.Value!)
                    : await FrontendVplcBackend.WriteAsync(frontend, area, offset.Value, Convert.ToHexString(value.Value!)))
            });
        }
        catch (FrontendVplcBackendException exception)
        {
            return OfficialRuntimeCommands.Write(Envelope.Failure(request.Command, exception.Code, exception.Message, new { frontend.Key }));
        }
    }

    /// <summary>The holder's answer as one envelope; the session's token is never printed.</summary>
    private static int Reply(string command, FrontendSession frontend, FrontendHolderResponse response) =>
        OfficialRuntimeCommands.Write(response.Ok
            ? Envelope.Success(command, new { frontend.Key, response.Instance, response.ProcessValue }, "ok")
            : Envelope.Failure(command, response.ErrorCode ?? "SIDECAR_FRONTEND_HOLDER_FAILED", response.Error ?? "The PLCSIM frontend holder refused the request.", new { frontend.Key }));
}
