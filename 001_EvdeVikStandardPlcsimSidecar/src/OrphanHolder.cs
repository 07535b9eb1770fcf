namespace EvdeVik.StandardPlcsimSidecar;

/// <summary>A live product holder that no session record can address.</summary>
internal sealed record OrphanHolder(HolderProcessFact Process, string Code, string Message);
