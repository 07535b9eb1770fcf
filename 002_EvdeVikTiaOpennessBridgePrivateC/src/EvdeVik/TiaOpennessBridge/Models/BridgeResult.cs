/*
 * Defines the result envelope and the parsed request that every command passes around. Success and
 * Failure build a result with Ok, Status and Stage set; Failure puts the code, message and details
 * into a new BridgeError and leaves Data null. WithRuntime fills in Runtime on the same instance
 * and returns it, so it can be chained onto either factory. BridgeCommandRequest holds the
 * lower-cased command, case-insensitive options and positional arguments.
 */
using System;
using System.Collections.Generic;

namespace EvdeVik.TiaOpennessBridge.Models
{
    /// <summary>
    /// The one result shape every command writes: ok, status, the stage that produced it, the
    /// command's data or its error, warnings in issues, and the runtime stamp added by Program.
    /// </summary>
    internal sealed class BridgeResult
    {
        public bool Ok { get; set; }
        public string Status { get; set; }
        public string Stage { get; set; }
        public object Data { get; set; }
        public BridgeError Error { get; set; }
        /// <summary>
        /// Issues is get-only and starts empty, so it is never null; warnings are added to the list
        /// rather than assigned.
        /// </summary>
        public List<BridgeIssue> Issues { get; } = new List<BridgeIssue>();
        public BridgeRuntimeInfo Runtime { get; set; }

        /// <summary>
        /// Status defaults to "ok", but a caller may pass another status while Ok stays true.
        /// </summary>
        public static BridgeResult Success(string stage, object data, string status = "ok")
        {
            return new BridgeResult { Ok = true, Status = status, Stage = stage, Data = data };
        }

        public static BridgeResult Failure(string stage, string code, string message, object details = null, string status = "failed")
        {
            return new BridgeResult
            {
                Ok = false,
                Status = status,
                Stage = stage,
                Error = new BridgeError { Code = code, Message = message, Details = details },
            };
        }

        /// <summary>
        /// Mutates this instance, overwriting any earlier Runtime, and returns the same object
        /// rather than a copy.
        /// </summary>
        public BridgeResult WithRuntime(string adapterId, string requestedVersion, string resolvedVersion, string apiLayout, bool evidenceEligible, string note)
        {
            Runtime = new BridgeRuntimeInfo
            {
                AdapterId = adapterId,
                RequestedVersion = requestedVersion,
                ResolvedVersion = resolvedVersion,
                ApiLayout = apiLayout,
                EvidenceEligible = evidenceEligible,
                Note = note,
            };
            return this;
        }
    }

    internal sealed class BridgeError
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public object Details { get; set; }
        public object Diagnosis { get; set; }
    }

    internal sealed class BridgeRuntimeInfo
    {
        public string AdapterId { get; set; }
        public string RequestedVersion { get; set; }
        public string ResolvedVersion { get; set; }
        public string ApiLayout { get; set; }
        public bool EvidenceEligible { get; set; }
        public string Note { get; set; }
    }

    internal sealed class BridgeIssue
    {
        public string Id { get; set; }
        public string Severity { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public string Action { get; set; }
    }

    internal sealed class BridgeCommandRequest
    {
        public string Command { get; set; }
        /// <summary>
        /// Keys compare ignoring case, so "--TIA-Version" and "--tia-version" fill the same entry,
        /// and the later token wins.
        /// </summary>
        public Dictionary<string, string> Options { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<string> Arguments { get; } = new List<string>();

        /// <summary>The option's value, or null when the option was not given.</summary>
        public string Get(string name)
        {
            // A null name gives null instead of the exception Dictionary throws for a null key. An
            // option given as a bare flag is stored as an empty string, so it returns "" rather
            // than null.
            return name != null && Options.TryGetValue(name, out var value) ? value : null;
        }
    }
}
