namespace EvdeVik.StandardPlcsimSidecar;

// Declared here so the sidecar builds; written by its own issue (S4).
internal sealed record FrontendProcessLifetime(FrontendProcessIdentity Identity)
{
    public static FrontendProcessLifetime? FromSession(FrontendSession session) => throw new NotImplementedException();
}
