namespace EvdeVik.StandardPlcsimSidecar;

// Declared here so the sidecar builds; written by its own issue (S4).
internal static class VplcBitWritePolicy
{
    public static bool ResultsAllSuccess(string[] results) => throw new NotImplementedException();
}
