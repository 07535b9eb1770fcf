/*
 * Normalizes the version and family text a caller gives, so different spellings build the same
 * session key.
 */
using System.Text.RegularExpressions;

namespace EvdeVik.StandardPlcsimSidecar;

internal static partial class SessionIdentity
{
    [GeneratedRegex(@"^V?(\d+)(?:[._](\d+))?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex VersionPattern();

    /// <summary>"S7-1500", "1500" and "s7_1200 G2" become s7-1500 and s7-1200-g2; anything else is kept lower-case.</summary>
    public static string NormalizeFamily(string? value)
    {
        var text = (value ?? string.Empty).Trim().ToLowerInvariant();
        // Only letters and digits are compared: "S7-1200 G2" becomes "s71200g2" and so s7-1200-g2.
        return new string(text.Where(char.IsLetterOrDigit).ToArray()) switch
        {
            "s71500" or "1500" => "s7-1500",
            "s71200" or "1200" => "s7-1200",
            "s71200g2" or "1200g2" => "s7-1200-g2",
            _ => text,
        };
    }

    /// <summary>V15 to V21 ("18", "v18", "V18.0"), and V15.1 ("V15_1"); null for anything else.</summary>
    public static string? NormalizeVersion(string? value)
    {
        var match = VersionPattern().Match((value ?? string.Empty).Trim());
        // A major below 15 or above 21 gives null, whatever follows.
        if (!match.Success || !int.TryParse(match.Groups[1].Value, out var major) || major is < 15 or > 21)
        {
            return null;
        }

        // The minor part decides: "V18.0" gives V18, "V15_1" gives V15.1, "V16.1" gives null.
        return match.Groups[2].Value switch
        {
            "" or "0" => "V" + major,
            "1" when major == 15 => "V15.1",
            _ => null,
        };
    }

    /// <summary>
    /// A null version leaves the key starting with the underscore, as in "_s7-1500".
    /// </summary>
    public static string BuildKey(string? version, string family) => $"{version}_{family}";
}
