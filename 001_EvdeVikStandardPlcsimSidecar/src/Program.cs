using System.Text.Json;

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
            if (HolderCommands.IsHolder(request.Command))
            {
                return await HolderCommands.RunAsync(request);
            }

            if (HolderCommands.Maintain(request) is { } maintained)
            {
                return Write(maintained);
            }

            if (await FrontendCommands.TryDispatchAsync(request) is { } frontend)
            {
                return frontend;
            }

            var resolution = InstallationCatalog.Resolve(request.Get("tia-version"), request.Get("install-bin"));
            return await OfficialRuntimeCommands.TryDispatchAsync(request, resolution)
                ?? Write(resolution.Ok
                    ? Envelope.Failure(request.Command, "SIDECAR_UNKNOWN_COMMAND", $"No route handles command '{request.Command}' for this version and family.")
                    : Envelope.Failure(request.Command, resolution.Code, resolution.Message, resolution.Details));
        }
        catch (Exception ex)
        {
            return Write(Envelope.Failure(request.Command, "SIDECAR_UNEXPECTED_ERROR", ex.Message));
        }
    }

    private static int Write(Envelope envelope)
    {
        Console.WriteLine(JsonSerializer.Serialize(envelope, JsonOptions.Default));
        return envelope.Ok ? 0 : 2;
    }
}
