namespace EvdeVik.StandardPlcsimSidecar;

/// <summary>A session record that names no holder PID, so holder evidence cannot decide it.</summary>
internal sealed record UnverifiableHolderRecord(HolderSessionFact Session, string Message);
