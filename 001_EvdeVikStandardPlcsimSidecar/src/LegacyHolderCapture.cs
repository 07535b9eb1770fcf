/*
 * Result of a legacy holder capture: Success carries the process identity with an empty reason,
 * and Failure carries only a reason.
 */
using Grpc.Net.Client;
using Siemens.Simatic.PlcSim;

namespace EvdeVik.StandardPlcsimSidecar;

internal sealed record LegacyHolderCapture(
    bool Ok,
    FrontendProcessIdentity? Identity,
    string Reason)
{
    public static LegacyHolderCapture Success(FrontendProcessIdentity identity) =>
        new(true, identity, string.Empty);

    public static LegacyHolderCapture Failure(string reason) => new(false, null, reason);
}
