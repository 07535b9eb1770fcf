using System;
using System.Collections.Generic;
using System.Linq;
using EvdeVik.TiaOpennessBridge.Models;

namespace EvdeVik.TiaOpennessBridge {
    /// <summary>
    /// Turns argv into a request: the first token is the command (trimmed, lower-cased), then
    /// "--name value" or "--name=value" options; any other token is an argument. Never throws.
    /// </summary>
    internal static class CommandLine {
        private static readonly String[] SecretFragments = { "password", "secret", "token", "passphrase" };

        public static BridgeCommandRequest Parse(String[] args) {
            var request = new BridgeCommandRequest { Command = String.Empty };
            if (args == null || args.Length == 0) {
                return request;
            }
            request.Command = (args[0] ?? String.Empty).Trim().ToLowerInvariant();
            for (var i = 1; i < args.Length; i++) {
                var token = args[i] ?? String.Empty;
                if (!token.StartsWith("--", StringComparison.Ordinal) || token.Length == 2) {
                    request.Arguments.Add(token);
                    continue;
                }
                var body = token.Substring(2);
                var equals = body.IndexOf('=');
                if (equals >= 0) {
                    request.Options[body.Substring(0, equals).Trim()] = body.Substring(equals + 1);
                } else if (i + 1 < args.Length && !(args[i + 1] ?? String.Empty).StartsWith("--", StringComparison.Ordinal)) {
                    request.Options[body.Trim()] = args[++i] ?? String.Empty;
                } else {
                    // A bare flag carries no value, so Boolean.TryParse never reads it as true.
                    request.Options[body.Trim()] = String.Empty;
                }
            }
            return request;
        }

        // The request as it may be echoed back: password-like option values are masked.
        public static Object RedactForEcho(BridgeCommandRequest request) {
            if (request == null) {
                return null;
            }
            var options = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
            foreach (var option in request.Options) {
                var secret = SecretFragments.Any(fragment => option.Key.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0);
                options[option.Key] = secret ? "***" : option.Value;
            }
            return new {
                command = request.Command,
                options = options,
                arguments = request.Arguments.ToArray(),
            };
        }
    }
}
