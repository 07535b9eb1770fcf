namespace EvdeVik.StandardPlcsimSidecar;

// Declared here so the sidecar builds; written by its own issue (S3).
internal static class HolderCommandLine
{
    public static HolderLaunch Parse(string[] arguments) => throw new NotImplementedException();
}
