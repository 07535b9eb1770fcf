namespace EvdeVik.StandardPlcsimSidecar;

/// <summary>A session record and the live holder it addresses.</summary>
internal sealed record HolderPairing(HolderSessionFact Session, HolderProcessFact Process);
