/*
 * Resolves slash-separated object paths inside an open TIA Portal project into ResolvedObject
 * results, summarizes and assesses compile or engineering result objects, and logs into and out of
 * a PLC's safety offline program. All access to project objects goes through reflection helpers
 * such as DynamicEnumerable, GetProperty and GetStringProperty, so the code does not bind at
 * compile time to the Openness API types. ResolveEngineeringObject is the entry point for paths:
 * it tries every interpretation (device, device item, HMI, block, type, tag table, tag, user
 * constant, subnet) and collects the successes. Exactly one success is returned, and several
 * produce an ambiguity failure. All of these resolvers rely on the static path helpers for
 * normalization and case-insensitive comparison.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using EvdeVik.TiaOpennessBridge.Models;

namespace EvdeVik.TiaOpennessBridge.Private.Classic {
    internal sealed partial class ClassicSingleDllAdapter : IPrivateTiaAdapter {
        // ============================================================ helpers

        private ResolvedObject ResolveTagTableObject(object group, string relativePath, string currentPath) {
            // RemoveEmptyEntries makes "a//b" and "/a/" both yield the parts "a" and "b". A path
            // made only of slashes yields zero parts and reaches the empty-path failure.
            var parts = relativePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) {
                return ResolvedObject.Fail(BridgeResult.Failure("resolve-tag-table", "TIA_TAG_TABLE_PATH_EMPTY", "Tag table path is empty."));
            }

            // Only a single remaining segment can name a table directly in this group, so
            // multi-part paths skip straight to the group descent. The returned path uses the
            // table's own Name, so its casing comes from the project and not from the caller.
            if (parts.Length == 1) {
                foreach (var table in DynamicEnumerable(group, "TagTables")) {
                    if (PathEquals(GetStringProperty(table, "Name"), parts[0])) {
                        return ResolvedObject.Success(table, CombinePath(currentPath, GetStringProperty(table, "Name")), "tag_table");
                    }
                }
            }

            // For a multi-part path, the first segment must name a subgroup and the rest is
            // resolved inside it. The recursive result is returned as is, whether it is Ok or
            // failed.
            foreach (var subgroup in DynamicEnumerable(group, "Groups")) {
                var subgroupName = GetStringProperty(subgroup, "Name");
                if (parts.Length > 1 && PathEquals(subgroupName, parts[0])) {
                    return ResolveTagTableObject(subgroup, string.Join("/", parts.Skip(1)), CombinePath(currentPath, subgroupName));
                }
                // Allow the caller to omit intermediate group names for
                // top-level-relative single-part lookups only.
                if (parts.Length == 1) {
                    // A single-part name is searched depth-first through every subgroup, and the
                    // first hit wins. For example, "Motors" is found even when it sits under
                    // Area1/Motors.
                    var nested = ResolveTagTableObject(subgroup, relativePath, CombinePath(currentPath, subgroupName));
                    if (nested.Ok) return nested;
                }
            }

            // The failure detail carries the remainder at this level and the accumulated prefix.
            // After descending into Area1, that could be path "Motors" with currentPath
            // "PLC_1/TagTables/Area1".
            return ResolvedObject.Fail(BridgeResult.Failure("resolve-tag-table", "TIA_TAG_TABLE_NOT_FOUND", "Tag table was not found.", new { path = relativePath, currentPath }));
        }

        /// <summary>
        /// Unlike table lookup, a tag path must name every group. The last two segments are always
        /// the table and the tag, and intermediate groups are never skipped.
        /// </summary>
        private ResolvedObject ResolveTagObject(object group, string relativePath, string currentPath) {
            // Accepted formats: "<TableName>/<TagName>" or nested groups
            // "<Group>/<TableName>/<TagName>".
            var parts = relativePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // A single segment could only be a table, so it cannot identify a tag.
            if (parts.Length < 2) {
                return ResolvedObject.Fail(BridgeResult.Failure("resolve-tag", "TIA_TAG_PATH_INCOMPLETE", "Tag path must include tag table and tag name.", new { path = relativePath, currentPath }));
            }

            // If a table's name matches but the tag is missing, the loop continues to the
            // remaining tables instead of stopping. The tag itself comes from FindTagInTable.
            if (parts.Length == 2) {
                foreach (var table in DynamicEnumerable(group, "TagTables")) {
                    if (PathEquals(GetStringProperty(table, "Name"), parts[0])) {
                        var tag = FindTagInTable(table, parts[1]);
                        if (tag != null) {
                            return ResolvedObject.Success(tag, CombinePath(currentPath, GetStringProperty(table, "Name"), GetStringProperty(tag, "Name")), "tag");
                        }
                    }
                }
            }

            // For "Area1/Drives/Speed", the first segment selects group Area1, and "Drives/Speed"
            // is then resolved there as table plus tag.
            foreach (var subgroup in DynamicEnumerable(group, "Groups")) {
                var subgroupName = GetStringProperty(subgroup, "Name");
                if (parts.Length > 2 && PathEquals(subgroupName, parts[0])) {
                    return ResolveTagObject(subgroup, string.Join("/", parts.Skip(1)), CombinePath(currentPath, subgroupName));
                }
            }

            return ResolvedObject.Fail(BridgeResult.Failure("resolve-tag", "TIA_TAG_NOT_FOUND", "PLC tag was not found.", new { path = relativePath, currentPath }));
        }

        /// <summary>
        /// Same shape as tag resolution, but the lookup uses FindUserConstantInTable and reports
        /// kind "user_constant". A group prefix is likewise required for every level.
        /// </summary>
        private ResolvedObject ResolveUserConstantObject(object group, string relativePath, string currentPath) {
            var parts = relativePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) {
                return ResolvedObject.Fail(BridgeResult.Failure("resolve-user-constant", "TIA_USER_CONSTANT_PATH_INCOMPLETE", "User constant path must include tag table and constant name.", new { path = relativePath, currentPath }));
            }

            if (parts.Length == 2) {
                foreach (var table in DynamicEnumerable(group, "TagTables")) {
                    if (PathEquals(GetStringProperty(table, "Name"), parts[0])) {
                        var constant = FindUserConstantInTable(table, parts[1]);
                        if (constant != null) {
                            return ResolvedObject.Success(
                                constant,
                                CombinePath(currentPath, GetStringProperty(table, "Name"), GetStringProperty(constant, "Name")),
                                "user_constant");
                        }
                    }
                }
            }

            foreach (var subgroup in DynamicEnumerable(group, "Groups")) {
                var subgroupName = GetStringProperty(subgroup, "Name");
                if (parts.Length > 2 && PathEquals(subgroupName, parts[0])) {
                    return ResolveUserConstantObject(subgroup, string.Join("/", parts.Skip(1)), CombinePath(currentPath, subgroupName));
                }
            }

            return ResolvedObject.Fail(BridgeResult.Failure("resolve-user-constant", "TIA_USER_CONSTANT_NOT_FOUND", "PLC user constant was not found.", new { path = relativePath, currentPath }));
        }

        /// <summary>
        /// No interpretation takes precedence. Every resolver that succeeds adds to matches, and
        /// the final count decides between result, ambiguity and not-found.
        /// </summary>
        private ResolvedObject ResolveEngineeringObject(object project, string path) {
            // The normalized string is used for prefix tests, while parts drives the short forms
            // such as a bare name or "<Device>/<Name>".
            var normalized = NormalizeObjectPath(path);
            var parts = normalized.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) {
                return ResolvedObject.Fail(BridgeResult.Failure("resolve-object", "TIA_OBJECT_PATH_EMPTY", "Object path is empty."));
            }

            var matches = new List<ResolvedObject>();

            // Each device is probed independently, so the same short name present in two devices
            // yields two matches.
            foreach (var device in DynamicEnumerable(project, "Devices")) {
                var deviceName = GetStringProperty(device, "Name");
                if (PathEquals(normalized, deviceName)) {
                    matches.Add(ResolvedObject.Success(device, deviceName, "device"));
                }

                // "<Device>/DeviceItems/..." passes the remainder under the explicit bucket.
                // Otherwise "<Device>/<rest>" is tried as a shortcut with the device name as the
                // base path.
                if (PathStartsWith(normalized, CombinePath(deviceName, "DeviceItems"))) {
                    var nested = ResolveDeviceItemObject(device, StripPathSegment(normalized, CombinePath(deviceName, "DeviceItems")), CombinePath(deviceName, "DeviceItems"));
                    if (nested.Ok) matches.Add(nested);
                } else if (parts.Length > 1 && PathEquals(parts[0], deviceName)) {
                    var nested = ResolveDeviceItemObject(device, string.Join("/", parts.Skip(1)), deviceName);
                    if (nested.Ok) matches.Add(nested);
                }

                // The HMI resolver receives the full normalized path for every device and does its
                // own matching.
                var hmi = ResolveHmiObjectInDevice(device, normalized);
                if (hmi.Ok) matches.Add(hmi);

                // PlcSoftware is a service on DeviceItem, not a DeviceItem itself.
                var plc = FindPlcSoftwareInDevice(device);
                // When a device has no PLC software, its blocks, types and tags are not consulted
                // at all.
                if (plc != null) {
                    // A block group is only considered when the path explicitly contains the
                    // "<Device>/Blocks" bucket.
                    if (PathStartsWith(normalized, CombinePath(deviceName, "Blocks"))) {
                        var blockGroup = ResolveBlockGroup(GetProperty(plc, "BlockGroup"), StripKnownPrefix(normalized, deviceName, "Blocks"));
                        if (blockGroup != null) matches.Add(ResolvedObject.Success(blockGroup, normalized, "block_group"));
                    }

                    // Blocks are also tried for a bare name or "<Device>/<Name>". StripKnownPrefix
                    // turns "PLC_1/Main" into "Main" and leaves "Main" unchanged, so a block named
                    // Main in two PLCs becomes ambiguous.
                    if (PathStartsWith(normalized, CombinePath(deviceName, "Blocks")) || parts.Length == 1 || (parts.Length == 2 && PathEquals(parts[0], deviceName))) {
                        var block = ResolveBlockObject(GetProperty(plc, "BlockGroup"), StripKnownPrefix(normalized, deviceName, "Blocks"), CombinePath(deviceName, "Blocks"));
                        if (block.Ok) matches.Add(block);
                    }

                    // Same pattern as blocks: a type group needs the explicit "<Device>/Types"
                    // bucket.
                    if (PathStartsWith(normalized, CombinePath(deviceName, "Types"))) {
                        var typeGroup = ResolveTypeGroup(GetProperty(plc, "TypeGroup"), StripKnownPrefix(normalized, deviceName, "Types"));
                        if (typeGroup != null) matches.Add(ResolvedObject.Success(typeGroup, normalized, "type_group"));
                    }

                    // Types accept the same short forms as blocks, so a name shared by a block and
                    // a type also produces two matches.
                    if (PathStartsWith(normalized, CombinePath(deviceName, "Types")) || parts.Length == 1 || (parts.Length == 2 && PathEquals(parts[0], deviceName))) {
                        var type = ResolveTypeObject(GetProperty(plc, "TypeGroup"), StripKnownPrefix(normalized, deviceName, "Types"), CombinePath(deviceName, "Types"));
                        if (type.Ok) matches.Add(type);
                    }

                    // The same remainder is tried as a group, table, tag and user constant. For
                    // "PLC_1/TagTables/Default/Start", the remainder "Default/Start" matches a tag
                    // Start in table Default, and the other three fail unless such names also
                    // exist.
                    if (PathStartsWith(normalized, CombinePath(deviceName, "TagTables"))) {
                        var tableGroup = ResolveTagTableGroup(GetProperty(plc, "TagTableGroup"), StripKnownPrefix(normalized, deviceName, "TagTables"));
                        if (tableGroup != null) matches.Add(ResolvedObject.Success(tableGroup, normalized, "tag_table_group"));
                        var table = ResolveTagTableObject(GetProperty(plc, "TagTableGroup"), StripKnownPrefix(normalized, deviceName, "TagTables"), CombinePath(deviceName, "TagTables"));
                        if (table.Ok) matches.Add(table);
                        var tag = ResolveTagObject(GetProperty(plc, "TagTableGroup"), StripKnownPrefix(normalized, deviceName, "TagTables"), CombinePath(deviceName, "TagTables"));
                        if (tag.Ok) matches.Add(tag);
                        var constant = ResolveUserConstantObject(GetProperty(plc, "TagTableGroup"), StripKnownPrefix(normalized, deviceName, "TagTables"), CombinePath(deviceName, "TagTables"));
                        if (constant.Ok) matches.Add(constant);
                    } else if (parts.Length == 1) {
                        // Allow focusing on a single tag without its full folder chain.
                        foreach (var match in EnumerateTagsWithPath(GetProperty(plc, "TagTableGroup"), CombinePath(deviceName, "TagTables"))) {
                            if (PathEquals(match.Name, normalized)) {
                                matches.Add(ResolvedObject.Success(match.Tag, match.Path, "tag"));
                            }
                        }
                    }
                }
            }

            // Subnet/network scoped paths.
            if (PathStartsWith(normalized, "Subnets")) {
                var subnetPath = StripPathSegment(normalized, "Subnets");
                var subnet = FindSubnetByName(project, subnetPath);
                if (subnet != null) matches.Add(ResolvedObject.Success(subnet, CombinePath("Subnets", GetStringProperty(subnet, "Name")), "subnet"));
            } else if (parts.Length == 1) {
                var subnet = FindSubnetByName(project, normalized);
                if (subnet != null) matches.Add(ResolvedObject.Success(subnet, CombinePath("Subnets", GetStringProperty(subnet, "Name")), "subnet"));
            }

            // A unique match is returned with the path and kind produced by the resolver that
            // found it.
            if (matches.Count == 1) {
                return matches[0];
            }

            // The ambiguity detail lists each candidate's path and kind, so the caller can retry
            // with one of those deterministic paths.
            if (matches.Count > 1) {
                return ResolvedObject.Fail(BridgeResult.Failure(
                    "resolve-object",
                    "TIA_OBJECT_PATH_AMBIGUOUS",
                    "Object path matched multiple TIA objects. Use a deterministic path from project-tree/list-blocks/list-types/list-tags/list-groups.",
                    new {
                        path = normalized,
                        matches = matches.Select(m => new { m.Path, m.Kind }).ToArray()
                    }));
            }

            return ResolvedObject.Fail(BridgeResult.Failure(
                "resolve-object",
                "TIA_OBJECT_NOT_FOUND",
                "The requested TIA object path was not found.",
                new { path = normalized }));
        }

        /// <summary>
        /// For device PLC_1 and bucket Blocks, "PLC_1/Blocks/Folder/FB1" becomes "Folder/FB1",
        /// "PLC_1/FB1" becomes "FB1", and "FB1" is returned unchanged. The bucket prefix is tested
        /// first, so it is never left behind as a segment.
        /// </summary>
        private static string StripKnownPrefix(string path, string deviceName, string bucket) {
            var p = NormalizeObjectPath(path);
            var prefix = CombinePath(deviceName, bucket);
            if (PathStartsWith(p, prefix)) return p.Substring(prefix.Length).Trim('/');
            if (PathStartsWith(p, deviceName)) return p.Substring(deviceName.Length).Trim('/');
            return p;
        }

        /// <summary>
        /// "Subnets" becomes an empty string and "Subnets/PN_1" becomes "PN_1". A path without the
        /// segment prefix is returned normalized but otherwise unchanged.
        /// </summary>
        private static string StripPathSegment(string path, string segment) {
            var p = NormalizeObjectPath(path);
            var s = NormalizeObjectPath(segment);
            if (PathEquals(p, s)) return string.Empty;
            if (!PathStartsWith(p, s)) return p;
            return p.Substring(s.Length).Trim('/');
        }

        /// <summary>
        /// Whitespace is trimmed before the quotes, so a quoted path pasted with surrounding spaces
        /// still loses its quotes. Backslashes become slashes before the outer slashes are trimmed,
        /// so " \"PLC_1\\Blocks\\\" " becomes "PLC_1/Blocks". Inner double slashes are kept.
        /// </summary>
        private static string NormalizeObjectPath(string path) {
            return path.Trim().Trim('"').Replace('\\', '/').Trim('/');
        }

        /// <summary>
        /// Blank parts are dropped, so CombinePath("", "Blocks") gives "Blocks" without a leading
        /// slash. This lets the root-level resolvers start with an empty currentPath.
        /// </summary>
        private static string CombinePath(params string[] parts) {
            return string.Join("/", parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => NormalizeObjectPath(p)));
        }

        /// <summary>
        /// Both sides are normalized, then compared ordinally ignoring case, so "plc_1\\Main"
        /// equals "PLC_1/Main".
        /// </summary>
        private static bool PathEquals(string a, string b) {
            return string.Equals(NormalizeObjectPath(a), NormalizeObjectPath(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A match requires either equality or a slash right after the prefix. "PLC_10/Blocks"
        /// therefore does not start with "PLC_1", which keeps device names from matching each other
        /// partially.
        /// </summary>
        private static bool PathStartsWith(string path, string prefix) {
            var normalizedPath = NormalizeObjectPath(path);
            var normalizedPrefix = NormalizeObjectPath(prefix);
            return normalizedPath.Equals(normalizedPrefix, StringComparison.OrdinalIgnoreCase) ||
                   normalizedPath.StartsWith(normalizedPrefix + "/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The request is echoed only after CommandLine.RedactForEcho, and only the exception's
        /// type name is included, not its message.
        /// </summary>
        private object RuntimeDetails(BridgeCommandRequest request, Exception ex = null) {
            return new {
                request = CommandLine.RedactForEcho(request),
                adapter = AdapterId,
                apiLayout = ApiLayout,
                version = Version,
                runtime = _runtime.AssemblyPath,
                exception = ex?.GetType().FullName
            };
        }

        /// <summary>
        /// Strings are excluded because a string is itself IEnumerable and would otherwise be
        /// listed char by char. Other collections become one type-and-name entry per element, and
        /// each Name read is guarded by SafeGet.
        /// </summary>
        private static object SummarizeObject(object value) {
            if (value == null) return null;
            var enumerable = value as IEnumerable;
            if (enumerable != null && !(value is string)) {
                var items = new List<object>();
                foreach (var item in enumerable) {
                    items.Add(new {
                        type = item?.GetType().FullName,
                        name = item == null ? null : SafeGet(() => Convert.ToString(GetProperty(item, "Name")))
                    });
                }
                return items;
            }
            return new { type = value.GetType().FullName, value = Convert.ToString(value) };
        }

        /// <summary>
        /// Each property is read through SafeGet, so a result type lacking State or a count still
        /// produces a summary. The counts are reported as strings, not numbers.
        /// </summary>
        private static object SummarizeCompileResult(object value) {
            if (value == null) return null;
            return new {
                type = value.GetType().FullName,
                state = SafeGet(() => Convert.ToString(GetProperty(value, "State"))),
                errorCount = SafeGet(() => Convert.ToString(GetProperty(value, "ErrorCount"))),
                warningCount = SafeGet(() => Convert.ToString(GetProperty(value, "WarningCount"))),
                messages = SummarizeCompileMessages(value)
            };
        }

        /// <summary>
        /// The checks run in order: no object, non-numeric ErrorCount, explicit error, then state.
        /// For example, State "Warning" with ErrorCount "0" is verified, "Success" with ErrorCount
        /// "2" is an explicit error, and "Pending" with 0 fails with an unknown-state reason.
        /// </summary>
        private static EngineeringOperationResultAssessment AssessEngineeringOperationResult(object value) {
            if (value == null) return new EngineeringOperationResultAssessment { FailureReason = "TIA returned no result object." };
            // A missing State becomes an empty string. That string is never one of the verified
            // states, so the result is not verified.
            var state = (SafeGet(() => Convert.ToString(GetProperty(value, "State"))) ?? string.Empty).Trim();
            if (!int.TryParse(SafeGet(() => Convert.ToString(GetProperty(value, "ErrorCount"))), NumberStyles.Integer, CultureInfo.InvariantCulture, out var errorCount)) {
                return new EngineeringOperationResultAssessment { State = state, FailureReason = "TIA did not expose a numeric ErrorCount." };
            }
            if (errorCount > 0 || string.Equals(state, "Error", StringComparison.OrdinalIgnoreCase)) {
                return new EngineeringOperationResultAssessment {
                    ExplicitError = true,
                    State = state,
                    ErrorCount = errorCount,
                    FailureReason = errorCount > 0 ? $"TIA reported {errorCount} error(s)." : "TIA reported result state Error."
                };
            }
            // Information and Warning count as success alongside Success. Only ErrorCount or an
            // "Error" state mark a failure explicitly.
            var verified = string.Equals(state, "Success", StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(state, "Information", StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(state, "Warning", StringComparison.OrdinalIgnoreCase);
            return new EngineeringOperationResultAssessment {
                VerifiedSuccess = verified && errorCount == 0,
                State = state,
                ErrorCount = errorCount,
                FailureReason = verified ? string.Empty : $"TIA returned unknown result state '{state}'."
            };
        }

        /// <summary>
        /// A missing or non-enumerable Messages property, or any exception while collecting, yields
        /// an empty array rather than failing the summary.
        /// </summary>
        private static object[] SummarizeCompileMessages(object compileResult) {
            try {
                var messages = GetProperty(compileResult, "Messages") as IEnumerable;
                if (messages == null) return new object[0];
                var result = new List<object>();
                CollectCompileMessages(messages, result, 0);
                return result.ToArray();
            } catch {
                return new object[0];
            }
        }

        private static void CollectCompileMessages(IEnumerable enumerable, List<object> result, int depth) {
            // The depth check allows levels 0 through 8. The 800 limit is checked only when a call
            // starts, so a long list at one level is still read in full.
            if (depth > 8 || result.Count > 800) return;
            foreach (var message in enumerable) {
                if (message == null) continue;
                var description = SafeGet(() => Convert.ToString(GetProperty(message, "Description")));
                result.Add(new {
                    type = message.GetType().FullName,
                    state = SafeGet(() => Convert.ToString(GetProperty(message, "State"))),
                    path = SafeGet(() => Convert.ToString(GetProperty(message, "Path"))),
                    description = description,
                    message = SafeGet(() => Convert.ToString(GetProperty(message, "Message"))),
                    code = FirstDiagnosticValue(message, "Code", "ErrorCode", "Number", "Id"),
                    severity = FirstDiagnosticValue(message, "Severity", "Level"),
                    properties = PublicPropertyNames(message),
                    depth
                });
                // Reading child Messages is guarded separately, so a message without children, or
                // whose child read throws, still keeps its own entry. Children are recorded one
                // depth level deeper.
                object childCollection = null;
                try { childCollection = GetProperty(message, "Messages"); } catch { }
                if (childCollection is IEnumerable children) {
                    CollectCompileMessages(children, result, depth + 1);
                }
            }
        }

        /// <summary>
        /// Returns the first trimmed, non-blank value among the names, in the order given. If Code
        /// is blank and ErrorCode is "42", the result is "42".
        /// </summary>
        private static string FirstDiagnosticValue(object value, params string[] names) {
            foreach (var name in names) {
                var v = SafeGet(() => Convert.ToString(GetProperty(value, name)))?.Trim();
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
            return null;
        }

        /// <summary>
        /// Indexers are excluded because they cannot be read without arguments. Ordinal sorting
        /// makes the list stable for the same type, and reflection errors give an empty array.
        /// </summary>
        private static string[] PublicPropertyNames(object value) {
            try {
                return value.GetType()
                    .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(property => property.GetIndexParameters().Length == 0)
                    .Select(property => property.Name)
                    .OrderBy(name => name, StringComparer.Ordinal)
                    .ToArray();
            } catch {
                return Array.Empty<string>();
            }
        }

        // ============================================================ safety login

        /// <summary>
        /// Logs into Siemens' safety offline program programmatically through the
        /// public TIA Openness <c>SafetyAdministration</c> service.
        /// </summary>
        public BridgeResult SafetyLogin(BridgeCommandRequest request) {
            // A missing or empty password fails before attaching to TIA, and the detail names the
            // expected flag.
            var password = request.Get("password");
            if (string.IsNullOrEmpty(password)) {
                return BridgeResult.Failure(
                    "safety-login",
                    "TIA_SAFETY_PASSWORD_REQUIRED",
                    "Provide the safety offline program password via --password.",
                    new { flag = "password" });
            }

            // The project must be attached and open before the safety service can be reached, and
            // attach failures are reported under this command's name.
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok) return context.ToFailure("safety-login");

            // RunSafetyAdminCommand supplies the administration object and the PLC whose
            // DeviceName is reported. The lambda's BridgeResult becomes the command result.
            return RunSafetyAdminCommand("safety-login", request, context, (admin, plc) => {
                // The SecureString stays alive for the whole call and is disposed when the using
                // block ends.
                using (var secure = ToSecureString(password)) {
                    // The method is looked up by name and by an exact single SecureString
                    // parameter. If the installed PublicAPI lacks that overload, the command
                    // returns a failure instead of throwing.
                    var loginMethod = admin.GetType().GetMethods().FirstOrDefault(m =>
                        m.Name == "LoginToSafetyOfflineProgram" && m.GetParameters().Length == 1 &&
                        m.GetParameters()[0].ParameterType == typeof(System.Security.SecureString));
                    if (loginMethod == null) {
                        return BridgeResult.Failure(
                            "safety-login",
                            "TIA_SAFETY_LOGIN_METHOD_NOT_FOUND",
                            "SafetyAdministration.LoginToSafetyOfflineProgram(SecureString) was not found on the local PublicAPI.",
                            RuntimeDetails(request));
                    }
                    loginMethod.Invoke(admin, new object[] { secure });
                    // The login state is read back from the service after the call rather than
                    // assumed, and it is reported as a string.
                    var loggedIn = SafeGet(() => Convert.ToString(GetProperty(admin, "IsLoggedOnToSafetyOfflineProgram")));
                    return BridgeResult.Success("safety-login", new {
                        schema = "evdevik.tia-openness-bridge.safety-login.v1",
                        adapter = AdapterId,
                        project = context.ProjectName,
                        plc = plc.DeviceName,
                        loggedIn,
                        method = "PlcSoftware.GetService<SafetyAdministration>().LoginToSafetyOfflineProgram(SecureString password)",
                        note = "Logged into the safety offline program through Siemens TIA Openness. Subsequent safety mutations require this session; call safety-logout when done."
                    });
                }
            });
        }

        /// <summary>
        /// Logout needs no password, only the attached project and the PLC's safety administration
        /// service.
        /// </summary>
        public BridgeResult SafetyLogout(BridgeCommandRequest request) {
            var context = _runtime.AttachAndGetOpenProject(request);
            if (!context.Ok) return context.ToFailure("safety-logout");

            return RunSafetyAdminCommand("safety-logout", request, context, (admin, plc) => {
                // Only the parameterless overload is accepted. A missing method is reported with
                // runtime details instead of an exception.
                var logoffMethod = admin.GetType().GetMethods().FirstOrDefault(m =>
                    m.Name == "LogoffFromSafetyOfflineProgram" && m.GetParameters().Length == 0);
                if (logoffMethod == null) {
                    return BridgeResult.Failure(
                        "safety-logout",
                        "TIA_SAFETY_LOGOUT_METHOD_NOT_FOUND",
                        "SafetyAdministration.LogoffFromSafetyOfflineProgram() was not found on the local PublicAPI.",
                        RuntimeDetails(request));
                }
                logoffMethod.Invoke(admin, new object[0]);
                // As with login, the reported state is read from the service after the call.
                var loggedIn = SafeGet(() => Convert.ToString(GetProperty(admin, "IsLoggedOnToSafetyOfflineProgram")));
                return BridgeResult.Success("safety-logout", new {
                    schema = "evdevik.tia-openness-bridge.safety-logout.v1",
                    adapter = AdapterId,
                    project = context.ProjectName,
                    plc = plc.DeviceName,
                    loggedIn,
                    method = "PlcSoftware.GetService<SafetyAdministration>().LogoffFromSafetyOfflineProgram()",
                    note = "Logged off from the safety offline program through Siemens TIA Openness."
                });
            });
        }
    }
}
