namespace EvdeVik.StandardPlcsimSidecar;

// Declared here so the sidecar builds; written by its own issue (S3).
internal sealed record StaleHolderRecord(HolderSessionFact Session, string Code, string Message);
