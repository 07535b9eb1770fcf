using System;

namespace EvdeVik.TiaOpennessBridge.Private
{
    /// <summary>
    /// Recognises a failure that comes from Openness access control (the caller is not in the
    /// "Siemens TIA Openness" group, or this exe is not on the version's whitelist) and describes
    /// the way out with the bridge's own public commands.
    /// </summary>
    internal static class WhitelistDiagnosis
    {
        public const string AccessDeniedCode = "TIA_OPENNESS_ACCESS_DENIED";

        private static readonly string[] MessageFragments =
        {
            "whitelist",
            "Siemens TIA Openness",
            "EngineeringSecurityException",
            "not authorized",
        };

        public static bool Explains(string code, string message)
        {
            if (string.Equals(code, AccessDeniedCode, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.IsNullOrEmpty(message))
            {
                return false;
            }
            foreach (var fragment in MessageFragments)
            {
                if (message.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        public static object Describe()
        {
            return new
            {
                reason = "TIA Portal refused the Openness attach: the calling user must be in the local group \"Siemens TIA Openness\" and this exe must be registered in the version's Openness whitelist.",
                actions = new[]
                {
                    "check-whitelist --tia-version <ver> (read-only: is this exe's hash registered?)",
                    "register-whitelist --tia-version <ver> (elevated)",
                    "add-openness-group --user <DOMAIN\\user> (elevated; sign out and in afterwards)",
                },
            };
        }
    }
}
