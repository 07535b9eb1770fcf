using EvdeVik.TiaOpennessBridge.Models;

namespace EvdeVik.TiaOpennessBridge.Private
{
    /// <summary>The answer for a command that is in the contract but has no implementation here.</summary>
    internal static class PrivateCommandContract
    {
        public static BridgeResult NotImplemented(BridgeCommandRequest request)
        {
            return BridgeResult.Failure(
                "contract",
                "BRIDGE_COMMAND_NOT_IMPLEMENTED",
                "The command '" + request.Command + "' is part of the bridge contract but is not implemented for the selected adapter.",
                new { command = request.Command, echoedRequest = CommandLine.RedactForEcho(request) },
                "not-implemented");
        }
    }

    /// <summary>A batch operation's command name, in the same form CommandLine gives a command.</summary>
    internal static class BatchCommandName
    {
        public static string Normalize(object raw)
        {
            return (System.Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty).Trim().ToLowerInvariant();
        }
    }
}
