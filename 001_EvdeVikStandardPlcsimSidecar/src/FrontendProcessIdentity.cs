namespace EvdeVik.StandardPlcsimSidecar;

// Declared here so the sidecar builds; written by its own issue (S4).
internal sealed record FrontendProcessIdentity(int Pid, DateTimeOffset StartedUtc);
