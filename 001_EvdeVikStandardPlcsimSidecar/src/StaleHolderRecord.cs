namespace EvdeVik.StandardPlcsimSidecar;

/// <summary>A session record whose named holder is gone or is now another holder.</summary>
internal sealed record StaleHolderRecord(HolderSessionFact Session, string Code, string Message);
