namespace EvdeVik.StandardPlcsimSidecar;

internal static class VplcBitWritePolicy
{
    /// <summary>A bit write counts as applied only when there is a result and every one is Success or Ok.</summary>
    public static bool ResultsAllSuccess(string[] results) =>
        results.Length > 0 && results.All(result => result.Equals("Success", StringComparison.OrdinalIgnoreCase) || result.Equals("Ok", StringComparison.OrdinalIgnoreCase));
}
