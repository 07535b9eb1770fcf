/*
 * Routes each call through a fixed order: the holder subcommand, then the holder maintenance
 * commands, then front-end sessions, then the official runtime route for a resolved install.
 */
namespace EvdeVik.StandardPlcsimSidecar;

internal static class Program
{
    /// <summary>
    /// Writes one envelope per call; the install folder is given by install-bin and probed before
    /// every known location.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        var request = CommandRequest.Parse(args);
        try
        {
            // The holder prints its Ready line rather than an envelope, so it is handled before
            // anything else.
            if (HolderCommands.IsHolder(request.Command))
            {
                return await OfficialRuntimeHolder.HoldAsync(request);
            }

            if (HolderCommands.Maintain(request) is { } maintained)
            {
                return OfficialRuntimeCommands.Write(maintained);
            }

            if (await FrontendCommands.TryDispatchAsync(request) is { } frontend)
            {
                return frontend;
            }

            var resolution = InstallationCatalog.Resolve(request.Get("tia-version"), request.Get("install-bin"));
            // When no route takes the command, a failed install resolution is reported instead of
            // an unknown command.
            return await OfficialRuntimeCommands.TryDispatchAsync(request, resolution)
                ?? OfficialRuntimeCommands.Write(resolution.Ok
                    ? Envelope.Failure(request.Command, "SIDECAR_UNKNOWN_COMMAND", $"No route handles command '{request.Command}' for this version and family.")
                    : Envelope.Failure(request.Command, resolution.Code, resolution.Message, resolution.Details));
        }
        catch (Exception ex)
        {
            // Any exception escaping a route still yields one failure envelope.
            return OfficialRuntimeCommands.Write(Envelope.Failure(request.Command, "SIDECAR_UNEXPECTED_ERROR", ex.Message));
        }
    }
}
