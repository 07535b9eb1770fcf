/*
 * Sends one command per call to a PLCSIM frontend holder listening on the loopback interface, and
 * returns the holder's parsed reply. Each public method builds a FrontendHolderRequest from the
 * session's holder token and a fixed command string, then passes it to SendAsync. SendAsync opens
 * a new TCP connection, writes one JSON line, reads one JSON line and closes the connection. Any
 * failure comes back as a response with Ok set to false instead of an exception.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace EvdeVik.StandardPlcsimSidecar;

/// <summary>
/// Only the process-value methods below fill Area, ByteOffset, ByteCount and ValueHex. Every other
/// command sends their defaults.
/// </summary>
internal sealed record FrontendHolderRequest(
    string Token,
    string Command,
    string? Area = null,
    uint ByteOffset = 0,
    uint ByteCount = 0,
    string? ValueHex = null);

internal sealed record FrontendHolderResponse(
    bool Ok,
    string? Error = null,
    FrontendInstanceSnapshot? Instance = null,
    FrontendProcessValueSnapshot? ProcessValue = null,
    string? ErrorCode = null);

internal sealed record FrontendInstanceSnapshot(
    string Id,
    string Name,
    string Family,
    string StationName,
    bool Powered,
    bool RunDisabled,
    bool StopDisabled,
    string RunStopClass,
    string CardText);

internal sealed record FrontendProcessValueSnapshot(
    string Area,
    uint ByteOffset,
    uint ByteCount,
    string ValueHex,
    string? PreviousValueHex,
    string[] Addresses,
    string[] DisplayValues,
    string Adapter,
    string Truth);

internal static class FrontendHolderClient
{
    public static Task<FrontendHolderResponse> StatusAsync(FrontendSession session)
        => SendAsync(session, new FrontendHolderRequest(session.HolderToken, "status"));

    public static Task<FrontendHolderResponse> PowerOnAsync(FrontendSession session)
        => SendAsync(session, new FrontendHolderRequest(session.HolderToken, "power-on"));

    public static Task<FrontendHolderResponse> RunAsync(FrontendSession session)
        => SendAsync(session, new FrontendHolderRequest(session.HolderToken, "run"));

    public static Task<FrontendHolderResponse> ReleaseAsync(FrontendSession session)
        => SendAsync(session, new FrontendHolderRequest(session.HolderToken, "release"));

    /// <summary>
    /// The command sent is "stop". Release itself is the separate "release" command in
    /// ReleaseAsync.
    /// </summary>
    public static Task<FrontendHolderResponse> PrepareLegacyReleaseAsync(FrontendSession session)
        => SendAsync(session, new FrontendHolderRequest(session.HolderToken, "stop"));

    public static Task<FrontendHolderResponse> ReadProcessValueAsync(FrontendSession session, string area, uint byteOffset, uint byteCount)
        => SendAsync(session, new FrontendHolderRequest(session.HolderToken, "read-process-value", area, byteOffset, byteCount));

    /// <summary>
    /// ByteCount stays 0 here, so only ValueHex carries the length of the write.
    /// </summary>
    public static Task<FrontendHolderResponse> SetProcessValueAsync(FrontendSession session, string area, uint byteOffset, string valueHex)
        => SendAsync(session, new FrontendHolderRequest(session.HolderToken, "set-process-value", area, byteOffset, ValueHex: valueHex));

    private static async Task<FrontendHolderResponse> SendAsync(FrontendSession session, FrontendHolderRequest request)
    {
        try
        {
            using var client = new TcpClient();
            // This 20-second budget applies to the connect and to reading the reply. The write
            // call does not take the token.
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await client.ConnectAsync(IPAddress.Loopback, session.HolderPort, cancellation.Token);
            await using var stream = client.GetStream();
            // AutoFlush pushes the request out before the read below starts waiting. leaveOpen
            // leaves closing the stream to its own using.
            using var writer = new StreamWriter(stream, leaveOpen: true) { AutoFlush = true };
            using var reader = new StreamReader(stream, leaveOpen: true);
            await writer.WriteLineAsync(JsonSerializer.Serialize(request, JsonOptions.Default));
            var responseLine = await reader.ReadLineAsync(cancellation.Token);
            // A missing or blank line means the holder closed without answering. A JSON null
            // deserializes to null and gets its own error.
            return string.IsNullOrWhiteSpace(responseLine)
                ? new FrontendHolderResponse(false, "The PLCSIM frontend holder closed without a response.")
                : JsonSerializer.Deserialize<FrontendHolderResponse>(responseLine, JsonOptions.Default)
                    ?? new FrontendHolderResponse(false, "The PLCSIM frontend holder returned an empty response.");
        }
        catch (Exception exception)
        {
            // Timeouts, refused connections and malformed JSON all end up here, so callers check
            // Ok rather than catching exceptions.
            return new FrontendHolderResponse(false, exception.Message);
        }
    }
}
