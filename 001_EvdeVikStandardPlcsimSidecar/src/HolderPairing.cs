namespace EvdeVik.StandardPlcsimSidecar;

// Declared here so the sidecar builds; written by its own issue (S3).
internal sealed record HolderPairing(HolderSessionFact Session, HolderProcessFact Process);
