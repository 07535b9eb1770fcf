namespace EvdeVik.StandardPlcsimSidecar;

/// <summary>A process id together with its start time, so a reused id is not taken for the same process.</summary>
internal sealed record FrontendProcessIdentity(int Pid, DateTimeOffset StartedUtc);
