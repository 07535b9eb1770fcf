/*
 * Defines the one result shape every call prints, with success and failure builders, and the
 * shared web-style serializer options (camel-case names, case-insensitive reading).
 */
using System.Text.Json;

namespace EvdeVik.StandardPlcsimSidecar;

internal sealed record EnvelopeError(string Code, string Message, object? Details);

/// <summary>The one JSON object a call prints: ok, command, status, data or error.</summary>
internal sealed record Envelope(bool Ok, string Command, string? Status, object? Data, EnvelopeError? Error)
{
    public static Envelope Success(string command, object? data, string status) =>
        new(true, command, status, data, null);

    /// <summary>
    /// Failure always sets status to "failed" and leaves data null, so outcomes can be told apart
    /// by Ok or status.
    /// </summary>
    public static Envelope Failure(string command, string code, string message, object? details = null) =>
        new(false, command, "failed", null, new EnvelopeError(code, message, details));
}

internal static class JsonOptions
{
    public static readonly JsonSerializerOptions Default = new(JsonSerializerDefaults.Web);
}
