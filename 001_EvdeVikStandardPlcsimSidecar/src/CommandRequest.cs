/*
 * Parses arguments into a lower-cased command word and a key=value option map, with lookup and
 * confirmation helpers.
 */
namespace EvdeVik.StandardPlcsimSidecar;

/// <summary>The command word followed by key=value options (keys compared case-insensitively).</summary>
internal sealed record CommandRequest(string Command, IReadOnlyDictionary<string, string> Options)
{
    public bool Confirmed => bool.TryParse(Get("confirm"), out var confirmed) && confirmed;

    public static CommandRequest Parse(IReadOnlyList<string> args)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var arg in args.Skip(1))
        {
            var parts = arg.Split('=', 2);
            // Only the first '=' splits, so "a=b=c" keeps "b=c"; a bare key maps to an empty
            // string and a repeated key keeps its last value.
            options[parts[0].Trim()] = parts.Length > 1 ? parts[1] : string.Empty;
        }

        return new CommandRequest(args.Count > 0 ? args[0].Trim().ToLowerInvariant() : string.Empty, options);
    }

    public string? Get(string name) => Options.TryGetValue(name, out var value) ? value : null;
}
