/*
 * Turns a runtime refusal during trigger-fault into an explanatory failure envelope. It finds the
 * Siemens SimulationRuntimeException in the exception chain, pulls the numeric code and error name
 * out of its message, and maps the name to advice for the requested kind and hardware identifier.
 * When no such exception is present it returns null, so the caller falls back to its generic
 * failure.
 */
using System.Text.RegularExpressions;

namespace EvdeVik.StandardPlcsimSidecar;

internal static partial class OfficialRuntimeFault
{
    /// <summary>
    /// A message such as "Error Code: -52, IsEmpty" yields "-52" in group 1 and "IsEmpty" in group
    /// 2. The code may be negative, and spaces around the comma are optional.
    /// </summary>
    [GeneratedRegex("Error Code:\\s*(-?\\d+)\\s*,\\s*(\\w+)", RegexOptions.CultureInvariant)]
    private static partial Regex ErrorCodePattern();

    /// <summary>
    /// When the message does not match the pattern, the error name becomes "Unknown" and the raw
    /// code is null, so Explain uses its default wording.
    /// </summary>
    public static Envelope? Describe(Exception exception, string kind, ushort hardwareIdentifier)
    {
        var runtime = Unwrap(exception);
        if (runtime is null)
        {
            return null;
        }

        var match = ErrorCodePattern().Match(runtime.Message);
        var code = match.Success ? match.Groups[2].Value : "Unknown";
        var raw = match.Success ? match.Groups[1].Value : null;
        return Envelope.Failure(
            "trigger-fault",
            "SIDECAR_FAULT_REJECTED",
            Explain(code, kind, hardwareIdentifier),
            new
            {
                InjectionRoute = "official-runtime",
                Kind = kind,
                HardwareIdentifier = hardwareIdentifier,
                RuntimeError = code,
                RuntimeErrorCode = raw,
                Runtime = runtime.Message,
                Note = "The official Siemens simulation runtime received the call and refused it. Nothing was injected."
            });
    }

    /// <summary>
    /// Walks the InnerException chain and returns the first exception whose full type name matches.
    /// Matching by name avoids needing a compile-time reference to the Siemens type.
    /// </summary>
    private static Exception? Unwrap(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current.GetType().FullName == "Siemens.Simatic.Simulation.Runtime.SimulationRuntimeException")
            {
                return current;
            }
        }

        return null;
    }

    /// <summary>
    /// Known runtime error names map to targeted advice. Any other name falls to the default arm,
    /// which quotes the kind and the name, for example "refused the 'pull' event with Unknown".
    /// </summary>
    private static string Explain(string code, string kind, ushort hardwareIdentifier) => code switch
    {
        "DoesNotExist" => $"The simulated CPU has no hardware identifier {hardwareIdentifier}. A fault can only be injected into a " +
            "module that the loaded hardware configuration actually contains, so this needs a project downloaded into the simulation first. Take the value from the module's TIA properties > 'Hardware identifier'.",
        "InvalidOperatingState" => $"The CPU's operating state does not allow a '{kind}' event right now. Put the CPU in RUN and retry.",
        "InstanceNotRunning" => "The simulation instance is registered but not running. Start it before injecting a fault.",
        "NotSupported" or "NotImplemented" => $"This simulated CPU does not support the '{kind}' event.",
        "WrongArgument" or "IndexOutOfRange" => $"The runtime rejected an argument of the '{kind}' event. Check the hardware identifier and, for a diagnostic, the channel numbers against the module's real configuration.",
        "AlreadyExists" or "WarningAlreadyExists" => "The module or station is already in that state - a pulled module cannot be pulled again. Trigger the opposite event first.",
        "ConnectionError" or "InterfaceRemoved" => "The connection to the simulation runtime was lost while injecting the fault. The session needs to be restarted before retrying.",
        "Timeout" => "The simulation runtime did not answer the fault injection in time.",
        _ => $"The official Siemens simulation runtime refused the '{kind}' event with {code}.",
    };
}
