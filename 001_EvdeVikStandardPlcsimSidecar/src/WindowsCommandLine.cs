namespace EvdeVik.StandardPlcsimSidecar;

// Declared here so the sidecar builds; written by its own issue (S3).
internal static class WindowsCommandLine
{
    public static string[] Parse(string commandLine) => throw new NotImplementedException();
}
