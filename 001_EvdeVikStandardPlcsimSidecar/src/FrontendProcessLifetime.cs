namespace EvdeVik.StandardPlcsimSidecar;

internal sealed record FrontendProcessLifetime(FrontendProcessIdentity Identity)
{
    /// <summary>
    /// The front end process that presented the session: its holder pid, only while that process
    /// owns the listener on the session's holder port; null otherwise.
    /// </summary>
    public static FrontendProcessLifetime? FromSession(FrontendSession session) =>
        session.HolderPid > 0
        && WindowsTcpListenerInventory.PortsForProcess(session.HolderPid).Contains(session.HolderPort)
        && WindowsProcessImage.StartedUtc(session.HolderPid) is { } started
            ? new FrontendProcessLifetime(new FrontendProcessIdentity(session.HolderPid, started))
            : null;
}
