/*
 * Runs bridge commands against the open TIA Portal project by calling the Openness API through
 * reflection, and builds identity evidence for the artifacts it touches. Each command method first
 * attaches through the shared runtime. It then works on the project and returns either a
 * BridgeResult success payload or a coded failure, and exceptions raised inside the command body
 * become failures instead of propagating. The identity helpers pair a SHA-256 hash of a file's raw
 * bytes with fingerprints read through the FingerprintProvider service. Download read-back
 * re-reads block fingerprints from the project, up to a fixed block cap. The technology-object
 * commands list, create and read parameters; creation needs confirm=true and searches a version
 * ladder when no version is given or the given one is rejected.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.XPath;
using EvdeVik.TiaOpennessBridge.Models;

namespace EvdeVik.TiaOpennessBridge.Private.Classic
{
    internal sealed partial class ClassicSingleDllAdapter : IPrivateTiaAdapter
    {
        /// <summary>
        /// Every command attaches through this runtime, and ApiLayout, AdapterId and Version below
        /// read straight from it, so each result reports the runtime's identity.
        /// </summary>
        private readonly ClassicTiaRuntime _runtime;
        /// <summary>
        /// Upper bound on the blocks fingerprinted in a download read-back. BuildDownloadReadBack
        /// fetches one block beyond this so it can tell that the cap was hit.
        /// </summary>
        private const int IdentityReadBackBlockCap = 200;
        private const string OpcUaProviderType = "Siemens.Engineering.SW.OpcUa.OpcUaProvider";
        private const string OpcUaUserManagementType = "Siemens.Engineering.HW.Features.OpcUaUserManagement";
        private const string WebserverUserManagementType = "Siemens.Engineering.HW.Features.WebserverUserManagement";
        private const string SimpleWebserverUserManagementType = "Siemens.Engineering.HW.Features.SimpleWebserverUserManagement";
        private const string WebserverUserDefinedPagesType = "Siemens.Engineering.HW.Features.WebserverUserDefinedPages";
        private const string SafetyAdministrationType = "Siemens.Engineering.Safety.SafetyAdministration";
        private const string GsdDeviceItemType = "Siemens.Engineering.HW.Features.GsdDeviceItem";
        private const string PlcAccessLevelProviderType = "Siemens.Engineering.HW.Features.PlcAccessLevelProvider";
        private const string PlcAccessControlConfigurationProviderType = "Siemens.Engineering.HW.Features.PlcAccessControlConfigurationProvider";
        private const string PlcMasterSecretConfiguratorType = "Siemens.Engineering.HW.Features.PlcMasterSecretConfigurator";
        private const string GsdInstallHint = "No catalog entry matched. If this is a 3rd-party or distributed PROFINET/PROFIBUS device, it likely needs its GSD/GSDML installed manually in TIA first (Options > Manage general station description files (GSD)), then re-run search-equipment-catalog. The bridge cannot install GSD files: TIA Openness exposes no programmatic GSD/GSDML install API (verified absent in V18 and the in-repo V21 split assemblies; V20 not re-checked).";
        private const string QueryShapeHint = "Search with the BARE article number (e.g. '6ES7 511-1AK02-0AB0') or a family term (e.g. 'CPU 1511') — WITHOUT the 'OrderNumber:' prefix and WITHOUT a '/Vx.y' firmware suffix, and never a project device name. Pick the returned typeIdentifier verbatim for add-network-device.";
        private const int NetworkOutlineMaxNetworks = 300;
        private const int NetworkOutlineMaxTitle = 120;
        private const int NetworkOutlineMaxFirstElement = 96;
        private const string NetworkOutlineIdNote = "index is the 1-based network position (TIA's \"Network N\") and is the only handle to name or diff a network by. id is the SimaticML per-document serial: it is re-allocated on every export and changes when an earlier network changes, so never match networks across two exports by id.";

        /// <summary>
        /// These flags are static, so each one holds a single value shared by every adapter
        /// instance in the process, not one value per request.
        /// </summary>
        private static bool _startAfterDownload;
        private static bool _downloadTargetsPlcSim;
        private static bool _allowPlcSimMemoryReset;

        public ClassicSingleDllAdapter(ClassicTiaRuntime runtime)
        {
            _runtime = runtime;
        }

        public string ApiLayout => _runtime.ApiLayout;
        public string AdapterId => _runtime.AdapterId;
        public string Version => _runtime.Version;

        /// <summary>
        /// Content identity for an artifact: the lowercase-hex SHA-256 of the file's exact bytes on
        /// disk — no decompression, no canonicalization, no text-encoding conversion. Returns null
        /// when the file is missing or cannot be read.
        /// </summary>
        internal static string ComputeFileContentHash(string path)
        {
            // A blank path returns null before the file system is touched, matching the null
            // returned for a missing file.
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                // This check only shortcuts the common missing-file case. A file that disappears
                // or is locked between this check and the open still ends in the catch and yields
                // null.
                if (!File.Exists(path)) return null;
                using (var stream = File.OpenRead(path))
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    var hash = sha.ComputeHash(stream);
                    // The 32-byte digest becomes "sha256:" followed by 64 lowercase hex
                    // characters, so the algorithm is named inside the string itself.
                    return "sha256:" + ToLowerHex(hash);
                }
            }
            catch (Exception) { return null; }
        }

        // .NET Framework 4.8 has no static Convert.ToHexString (added in .NET 5), hence the manual
        // lowercase loop. Kept lowercase + 2-digit because that is the canonical sha256sum shape.
        internal static string ToLowerHex(byte[] bytes)
        {
            // Each byte gives exactly two characters, so the capacity is exact. An empty array
            // returns an empty string, and byte 0x0A becomes "0a" while 0xFF becomes "ff".
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        /// <summary>
        /// Returns one of three outcomes: Supported with Items and PrimaryValue, Reason when the
        /// service or its method is absent, or Error when anything throws. FingerprintIdentity
        /// checks them in that order.
        /// </summary>
        private FingerprintProbe ProbeObjectFingerprint(object target)
        {
            try
            {
                var provider = TryGetService(target, "Siemens.Engineering.SW.FingerprintProvider");
                if (provider == null)
                {
                    return new FingerprintProbe
                    {
                        Reason = "FingerprintProvider service was not exposed by this object on the local PublicAPI."
                    };
                }

                // Only the parameterless overload is accepted. A provider that exposes
                // GetFingerprints only with parameters is reported as not found.
                var getFingerprints = provider.GetType().GetMethod("GetFingerprints", Type.EmptyTypes);
                if (getFingerprints == null)
                {
                    return new FingerprintProbe
                    {
                        Reason = "FingerprintProvider.GetFingerprints was not found on the local PublicAPI."
                    };
                }

                var rawFingerprints = getFingerprints.Invoke(provider, Array.Empty<object>());
                var items = new List<string>();
                // The Select adds to items as a side effect, so ToArray must run before items is
                // read for PrimaryValue. Without it, items would still be empty at that point.
                var fingerprints = SafeEnumerable(rawFingerprints)
                    .Select(item =>
                    {
                        // Reads the item's Value property. When that yields null, it falls back to
                        // the item's own string form, so every row carries some value text.
                        var value = SafeGet(() => Convert.ToString(GetProperty(item, "Value"))) ?? Convert.ToString(item);
                        items.Add(value);
                        return (object)new
                        {
                            type = item.GetType().FullName,
                            name = SafeGet(() => Convert.ToString(GetProperty(item, "Name"))),
                            value
                        };
                    })
                    .ToArray();

                // PrimaryValue is the first non-blank value. For example, values "", "abc", "def"
                // give "abc", and an empty or all-blank result gives null while Supported stays
                // true.
                return new FingerprintProbe
                {
                    Supported = true,
                    Items = fingerprints,
                    PrimaryValue = items.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
                };
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown by the reflected GetFingerprints call, is
                // reported through Error and never through Reason.
                return new FingerprintProbe { Error = ex.Message };
            }
        }

        /// <summary>
        /// Maps a probe to a JSON-ready object. Every shape carries supported and value, so a
        /// reader can test those two without knowing which case occurred.
        /// </summary>
        private object FingerprintIdentity(object target)
        {
            if (target == null)
            {
                return new
                {
                    supported = false,
                    value = (string)null,
                    reason = "No TIA object was available to fingerprint."
                };
            }

            var probe = ProbeObjectFingerprint(target);
            if (probe.Supported)
            {
                return new
                {
                    supported = true,
                    value = probe.PrimaryValue,
                    items = probe.Items
                };
            }

            // Error is checked before Reason. A probe carries only one of them, because each
            // return path in ProbeObjectFingerprint sets a single field.
            if (probe.Error != null)
            {
                return new
                {
                    supported = false,
                    value = (string)null,
                    error = probe.Error
                };
            }

            return new
            {
                supported = false,
                value = (string)null,
                reason = probe.Reason
            };
        }

        // Flatten a value into an object list: a string stays one item, a collection is expanded
        // without its null items, anything else becomes a single item.
        private static List<object> AsObjectList(object value)
        {
            var list = new List<object>();
            if (value == null) return list;
            // The string test must come before the IEnumerable test: a string enumerates as chars,
            // so "abc" would otherwise become three items. Similarly, object[]{1, null, 2} becomes
            // [1, 2].
            if (value is string)
            {
                list.Add(value);
                return list;
            }
            if (value is IEnumerable enumerable)
            {
                foreach (var item in enumerable)
                {
                    if (item != null) list.Add(item);
                }
                return list;
            }
            list.Add(value);
            return list;
        }

        // Per-entry fingerprint: primary value only.
        private object CompactFingerprintIdentity(object target)
        {
            if (target == null) return new { supported = false, value = (string)null };
            var probe = ProbeObjectFingerprint(target);
            // Keeps only supported and value, dropping items, error and reason, so per-block rows
            // in read-backs stay small.
            return probe.Supported ? new { supported = true, value = probe.PrimaryValue } : new { supported = false, value = (string)null };
        }

        // Fingerprint each enumerated block while staying positionally aligned with `paths`, so a
        // per-row path lines up with its block even when null entries were skipped.
        private List<BlockIdentityReading> ReadBlockIdentities(IEnumerable<object> objects, IEnumerable<string> paths = null)
        {
            var readings = new List<BlockIdentityReading>();
            if (objects == null) return readings;

            // The paths are materialized once, so indexed lookups are cheap and a lazy source is
            // not enumerated again for each block.
            var pathList = paths == null ? null : paths.ToList();
            var index = 0;
            foreach (var item in objects)
            {
                // The index advances for null objects too. For example, objects [A, null, B] with
                // paths [p0, p1, p2] give A→p0 and B→p2. A path list shorter than the objects
                // leaves the later rows with a null Path.
                if (item == null) { index++; continue; }
                readings.Add(new BlockIdentityReading
                {
                    Name = SafeGet(() => Convert.ToString(GetProperty(item, "Name"))),
                    Path = pathList != null && index < pathList.Count ? pathList[index] : null,
                    Fingerprint = FingerprintIdentity(item)
                });
                index++;
            }

            return readings;
        }

        /// <summary>
        /// blocks must be non-null because it is projected with Select. files may be null and is
        /// emitted as given.
        /// </summary>
        private static object BuildArtifactIdentity(string contentHash, string contentPath, List<BlockIdentityReading> blocks, object[] files = null, bool blocksTruncated = false)
        {
            return new
            {
                contentHash,
                contentPath,
                contentHashKind = "sha256-raw-file-bytes",
                files,
                blocks = blocks.Select(block => (object)new
                {
                    name = block.Name,
                    path = block.Path,
                    fingerprint = block.Fingerprint
                }).ToArray(),
                blocksTruncated,
                fingerprint = blocks.Count == 1 ? blocks[0].Fingerprint : null,
                timestamp = IdentityTimestamp()
            };
        }

        private static object[] FileDigests(params string[] paths)
        {
            // Blank paths are dropped. Each remaining path gets its file name, raw-byte hash and
            // existence, so a missing file shows contentHash null and exists false.
            return paths
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(path => (object)new
                {
                    path,
                    fileName = SafeFileName(path),
                    contentHash = ComputeFileContentHash(path),
                    exists = SafeFileExists(path)
                })
                .ToArray();
        }

        private static string SafeFileName(string path)
        {
            // On .NET Framework, Path.GetFileName throws ArgumentException for a path with invalid
            // characters. That case maps to null, so one bad path does not break the whole digest
            // list.
            try { return string.IsNullOrWhiteSpace(path) ? null : Path.GetFileName(path); }
            catch (ArgumentException) { return null; }
        }

        private static bool SafeFileExists(string path)
        {
            try { return !string.IsNullOrWhiteSpace(path) && File.Exists(path); }
            catch (Exception) { return false; }
        }

        internal static string IdentityTimestamp()
        {
            // Local time with seconds precision and a numeric offset, ending like
            // "T14:05:09+02:00". The invariant culture keeps the digits and separators fixed
            // across machine locales.
            return DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
        }

        // Every fingerprint here describes blocks as stored in the local TIA project and never
        // claims they reflect what the device is running.
        private object BuildDownloadReadBack(object project, string deviceName)
        {
            try
            {
                // Picks the first PLC software whose device name equals deviceName, ignoring case.
                // A null or unmatched name gives the failure shape below.
                var target = EnumeratePlcSoftwares(project)
                    .FirstOrDefault(item => string.Equals(item.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase));
                if (target == null)
                {
                    // Both failure shapes use the same keys as the success shape (boundary,
                    // supported, blocks, blocksTruncated, softwareFingerprint, timestamp), so a
                    // consumer can read them without branching first.
                    return new
                    {
                        boundary = "plc-software",
                        supported = false,
                        error = "The downloaded device could not be matched to a PLC software container, so no fingerprint read-back was taken.",
                        blocks = Array.Empty<object>(),
                        blocksTruncated = false,
                        softwareFingerprint = (object)null,
                        timestamp = IdentityTimestamp()
                    };
                }

                var blockGroup = GetProperty(target.Software, "BlockGroup");
                // Cap the walk so it stays bounded for a large project.
                var found = EnumerateBlockObjects(blockGroup, string.Empty).Take(IdentityReadBackBlockCap + 1).ToList();
                // Fetching one block past the cap detects truncation without walking the whole
                // tree. If 201 blocks are found, truncated is true and the list is trimmed to 200;
                // exactly 200 means not truncated.
                var truncated = found.Count > IdentityReadBackBlockCap;
                if (truncated) found = found.Take(IdentityReadBackBlockCap).ToList();

                // Each block row uses the compact fingerprint (supported plus value), keeping a
                // read-back of up to 200 blocks small.
                var blocks = found.Select(match => (object)new
                {
                    name = SafeGet(() => Convert.ToString(GetProperty(match.Object, "Name"))),
                    fingerprint = CompactFingerprintIdentity(match.Object)
                }).ToArray();

                return new
                {
                    boundary = "plc-software",
                    supported = true,
                    deviceName = target.DeviceName,
                    softwareFingerprint = CompactFingerprintIdentity(target.Software),
                    blocks,
                    blocksTruncated = truncated,
                    blockCap = IdentityReadBackBlockCap,
                    note = "Fingerprints were re-read from the TIA project right after the download, on the same attach. They describe the project's blocks, not a read-out of controller memory.",
                    timestamp = IdentityTimestamp()
                };
            }
            catch (Exception ex)
            {
                return new
                {
                    boundary = "plc-software",
                    supported = false,
                    error = ex.Message,
                    blocks = Array.Empty<object>(),
                    blocksTruncated = false,
                    softwareFingerprint = (object)null,
                    timestamp = IdentityTimestamp()
                };
            }
        }

        public BridgeResult ListTechnologyObjects(BridgeCommandRequest request)
        {
            // Attach runs before the try, and an attach failure is returned under this command's
            // name through ToFailure.
            var attach = _runtime.AttachAndGetOpenProject(request);
            if (!attach.Ok) return attach.ToFailure("list-technology-object-types");
            try
            {
                var deviceName = request.Get("device-name");
                var objects = new List<object>();
                foreach (var plc in EnumeratePlcSoftwares(attach.Project))
                {
                    // A blank device-name keeps every PLC. Otherwise only PLCs whose device name
                    // matches exactly, ignoring case, are listed.
                    if (!string.IsNullOrWhiteSpace(deviceName) && !string.Equals(plc.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase)) continue;
                    var group = SafeGetObject(() => GetProperty(plc.Software, "TechnologicalObjectGroup"));
                    var technologyObjects = new List<object>();
                    // A PLC whose TechnologicalObjectGroup cannot be read still appears, with an
                    // empty technologyObjects list.
                    if (group != null)
                    {
                        foreach (var to in EnumerateTechnologyObjects(group))
                        {
                            // Values other than the name are converted to strings, so a missing or
                            // failing property shows up as null instead of aborting the listing.
                            technologyObjects.Add(new
                            {
                                name = GetStringProperty(to, "Name"),
                                ofSystemLibElement = SafeGet(() => Convert.ToString(GetProperty(to, "OfSystemLibElement"))),
                                ofSystemLibVersion = SafeGet(() => Convert.ToString(GetProperty(to, "OfSystemLibVersion"))),
                                number = SafeGet(() => Convert.ToString(GetProperty(to, "Number")))
                            });
                        }
                    }
                    objects.Add(new { deviceName = plc.DeviceName, technologyObjects });
                }
                return BridgeResult.Success("list-technology-object-types", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.list-technology-object-types.v1",
                    adapterBoundary = AdapterId,
                    apiLayout = ApiLayout,
                    bridgeVersion = Version,
                    projectName = attach.ProjectName,
                    deviceTechnologyObjects = objects,
                    note = "Existing technology objects with their real ofSystemLibElement + ofSystemLibVersion. The version is per-TIA-release and has no enumeration API — reuse a listed version when creating a new TO of the same type; if none exists, read the version from the tia-portal skill's verified table for the attached TIA version.",
                    evidenceClass = "Read the real technology objects and their system-library element/version from the open TIA project."
                });
            }
            catch (Exception ex)
            {
                // Any exception while enumerating becomes a coded failure that carries the runtime
                // details.
                return BridgeResult.Failure("list-technology-object-types", "TIA_LIST_TECHNOLOGY_OBJECTS_FAILED", ex.Message, RuntimeDetails(request, ex), "failed");
            }
        }

        public BridgeResult CreateTechnologyObject(BridgeCommandRequest request)
        {
            var attach = _runtime.AttachAndGetOpenProject(request);
            if (!attach.Ok) return attach.ToFailure("create-technology-object");
            try
            {
                // The confirmation gate runs before any option is read, so an unconfirmed request
                // fails even when required options are also missing.
                if (!Confirmed(request)) return ConfirmationRequired("create-technology-object", "Creating a technology object modifies the open TIA project and requires confirm=true.");

                // Each option has an alias, and ?? falls back only on null. An empty object-name
                // therefore does not fall back to name; the blank check below rejects it instead.
                var objectName = request.Get("object-name") ?? request.Get("name");
                var toType = request.Get("to-type") ?? request.Get("of-system-lib-element");
                var toVersion = request.Get("to-version") ?? request.Get("of-system-lib-version");
                if (string.IsNullOrWhiteSpace(objectName)) return MissingOption("create-technology-object", "object-name");
                if (string.IsNullOrWhiteSpace(toType)) return MissingOption("create-technology-object", "to-type");
                // In this declaration the name resolves to the System.Version type;
                // requestedVersion stays null when to-version is omitted or empty.
                Version requestedVersion = null;
                if (!string.IsNullOrWhiteSpace(toVersion))
                {
                    // The qualification is needed because, inside this class, a bare Version in an
                    // expression binds to the string property. TryParse needs at least
                    // major.minor: "9.0" parses, while "9" or "v9" is rejected.
                    if (!System.Version.TryParse(toVersion, out var parsed))
                    {
                        return BridgeResult.Failure("create-technology-object", "TIA_TO_VERSION_INVALID", "to-version must be a real system-library version like '9.0' (motion, V20) or '3.0' (PID_Compact, V20) — or omit it entirely to let the bridge auto-resolve the newest version the attached TIA accepts.", new { suppliedVersion = toVersion }, "failed");
                    }
                    requestedVersion = parsed;
                }
                // toVersion omitted/empty: the version is resolved at Create time by walking the
                // version ladder below.

                var deviceName = request.Get("device-name");
                // With a blank device-name, the first PLC software in enumeration order becomes
                // the target.
                var plc = string.IsNullOrWhiteSpace(deviceName)
                    ? EnumeratePlcSoftwares(attach.Project).FirstOrDefault()
                    : EnumeratePlcSoftwares(attach.Project).FirstOrDefault(p => string.Equals(p.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase));
                if (plc == null) return BridgeResult.Failure("create-technology-object", "TIA_TARGET_PLC_NOT_FOUND", "The requested PLC software target was not found.", new { deviceName }, "failed");
                var group = SafeGetObject(() => GetProperty(plc.Software, "TechnologicalObjectGroup"));
                if (group == null) return BridgeResult.Failure("create-technology-object", "TIA_TO_GROUP_NOT_FOUND", "PlcSoftware.TechnologicalObjectGroup was not available on the target PLC.", new { deviceName = plc.DeviceName }, "failed");
                var composition = SafeGetObject(() => GetProperty(group, "TechnologicalObjects"));
                if (composition == null) return BridgeResult.Failure("create-technology-object", "TIA_TO_COMPOSITION_NOT_FOUND", "TechnologicalObjectGroup.TechnologicalObjects was not available.", new { deviceName = plc.DeviceName }, "failed");

                // Reject a duplicate name before calling Create.
                foreach (var existing in EnumerateTechnologyObjects(group))
                {
                    // The name comparison ignores case, so an existing "Axis1" blocks a request
                    // for "axis1".
                    if (string.Equals(GetStringProperty(existing, "Name"), objectName, StringComparison.OrdinalIgnoreCase))
                    {
                        return BridgeResult.Failure("create-technology-object", "TIA_TO_ALREADY_EXISTS", "A technology object with the requested name already exists on this PLC.", new { objectName, deviceName = plc.DeviceName }, "failed");
                    }
                }

                // Locate TechnologicalInstanceDBComposition.Create(string, string, Version).
                var method = composition.GetType().GetMethods().FirstOrDefault(m =>
                    m.Name == "Create"
                    && m.GetParameters().Length == 3
                    && m.GetParameters()[0].ParameterType == typeof(string)
                    && m.GetParameters()[1].ParameterType == typeof(string)
                    && m.GetParameters()[2].ParameterType == typeof(Version));
                if (method == null)
                {
                    // The failure lists every Create, CreateFrom and Import overload found on the
                    // composition, so the available signatures can be seen in the result.
                    return BridgeResult.Failure("create-technology-object", "TIA_TO_CREATE_METHOD_NOT_FOUND",
                        "TechnologicalInstanceDBComposition.Create(string,string,Version) was not found in this Openness PublicAPI. Available methods: " + string.Join(", ", composition.GetType().GetMethods().Where(m => m.Name == "Create" || m.Name == "CreateFrom" || m.Name == "Import").Select(DescribeMethod)),
                        RuntimeDetails(request, null), "failed");
                }
                // An explicit version is tried first; if it fails (or none was given), the version
                // ladder is walked. A type-level rejection ends the attempt, as does the same error
                // repeating on consecutive rungs.
                object to = null;
                string createError = null;
                // typedAttempts counts only ladder calls, not the explicit attempt. A type-level
                // rejection of an explicit version is therefore reported with 0 attempts.
                var typedAttempts = 0;
                if (requestedVersion != null)
                {
                    try
                    {
                        // An exception other than TargetInvocationException from this call is not
                        // caught here and reaches the outer catch blocks.
                        to = method.Invoke(composition, new object[] { objectName, toType, requestedVersion });
                    }
                    catch (TargetInvocationException ex)
                    {
                        // Reflection wraps the callee's exception, so the inner message is the TIA
                        // text that IsTypeLevelToRejection classifies.
                        createError = ex.InnerException?.Message ?? ex.Message;
                    }
                }
                // createError is null when no version was supplied or the explicit call raised
                // nothing. In those cases the ladder below decides the outcome.
                if (to == null && IsTypeLevelToRejection(createError))
                {
                    // Explicit request, wrong to-type: the same failure the ladder below reports,
                    // without probing other versions.
                    return TechnologyObjectTypeGateFailure(createError, objectName, toType, toVersion, typedAttempts, plc.DeviceName);
                }
                if (to == null)
                {
                    string lastError = null;
                    var repeatedErrorStreak = 0;
                    string gateError = null;
                    foreach (var candidate in TechnologyObjectVersionLadder())
                    {
                        // Skips the rung equal to the explicit version, because that version has
                        // already been tried.
                        if (requestedVersion != null && candidate.Equals(requestedVersion)) continue;
                        typedAttempts++;
                        try
                        {
                            // A null return without an exception does not end the loop, and the
                            // next rung is tried.
                            to = method.Invoke(composition, new object[] { objectName, toType, candidate });
                            if (to != null)
                            {
                                break;
                            }
                        }
                        catch (TargetInvocationException ex)
                        {
                            var error = ex.InnerException?.Message ?? ex.Message;
                            if (IsTypeLevelToRejection(error))
                            {
                                // Wrong to-type: every remaining rung re-asks the same type,
                                // so the attempt ends here.
                                gateError = error;
                                break;
                            }
                            // The streak counts consecutive repeats. For errors E, E, E the streak
                            // goes 0, 1, 2, so three identical messages in a row stop the ladder
                            // and are treated as a gate error.
                            if (error == lastError)
                            {
                                repeatedErrorStreak++;
                                if (repeatedErrorStreak >= 2)
                                {
                                    gateError = error;
                                    break;
                                }
                            }
                            else
                            {
                                // A different message resets the streak, so errors that alternate
                                // between rungs never stop the ladder early.
                                repeatedErrorStreak = 0;
                            }
                            lastError = error;
                        }
                    }
                    // A gate error comes from a type-level rejection or the triple repeat. It uses
                    // the same failure builder as a rejected explicit version.
                    if (to == null && gateError != null)
                    {
                        return TechnologyObjectTypeGateFailure(gateError, objectName, toType, toVersion, typedAttempts, plc.DeviceName);
                    }
                    if (to == null)
                    {
                        // The message prefers the explicit attempt's error over the ladder's last
                        // error, then a generic text when both are null.
                        return BridgeResult.Failure("create-technology-object", "TIA_TO_CREATE_REJECTED",
                            (createError ?? lastError ?? "Create was rejected for every probed version.") + " — no version of this to-type was accepted by the attached TIA for this CPU. Check the to-type spelling (exact system-library element, e.g. TO_SpeedAxis / PID_Compact / PID_Temp) and the CPU family/firmware — TO availability is firmware-gated, so an older-firmware CPU may need to be re-added with a newer firmware type-identifier. list-technology-object-types shows the versions of TOs that already exist in the project.",
                            new { objectName, toType, toVersion, typedAttemptsBeforeUntyped = typedAttempts, suppliedText = createError, lastError, deviceName = plc.DeviceName }, "failed");
                    }
                }
                if (to == null) return BridgeResult.Failure("create-technology-object", "TIA_TO_CREATE_RETURNED_NULL", "Create returned null.", RuntimeDetails(request, null), "failed");

                // Parameters are applied only after creation. Names in both result dictionaries
                // match case-insensitively, and ApplyTechnologyObjectParameters fills them.
                var parameterRequests = ParseTechnologyObjectParameterAssignments(request);
                var appliedParameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                var skippedParameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (parameterRequests.Count > 0) ApplyTechnologyObjectParameters(to, parameterRequests, appliedParameters, skippedParameters);

                object compile = null;
                // Compile and save are both opt-in. Save runs last, so the saved project includes
                // the created object and any parameters set on it.
                if (ParseBool(request.Get("compile"))) compile = CompileObject(to);
                if (ParseBool(request.Get("save-project"))) InvokeNoArg(attach.Project, "Save");

                return BridgeResult.Success("create-technology-object", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.create-technology-object.v1",
                    adapterBoundary = AdapterId,
                    apiLayout = ApiLayout,
                    bridgeVersion = Version,
                    projectName = attach.ProjectName,
                    deviceName = plc.DeviceName,
                    technologyObject = new { name = GetStringProperty(to, "Name"), ofSystemLibElement = SafeGet(() => Convert.ToString(GetProperty(to, "OfSystemLibElement"))), ofSystemLibVersion = SafeGet(() => Convert.ToString(GetProperty(to, "OfSystemLibVersion"))), number = SafeGet(() => Convert.ToString(GetProperty(to, "Number"))) },
                    request = new { objectName, toType, toVersion },
                    createVersionResolution = requestedVersion != null && createError == null ? "explicit" : "auto-probed",
                    typedAttemptsBeforeUntyped = typedAttempts,
                    suppliedText = createError,
                    parametersApplied = appliedParameters,
                    parametersSkipped = skippedParameters,
                    compileResponse = SummarizeCompileResult(compile),
                    projectSaved = ParseBool(request.Get("save-project")),
                    createCall = "PlcSoftware.TechnologicalObjectGroup.TechnologicalObjects.Create(name, ofSystemLibElement, Version)",
                    note = "Created a real technology object through Siemens TIA Openness" + (parameterRequests.Count > 0 ? " and applied the requested TechnologicalParameter values (see parametersApplied/parametersSkipped)." : ". No parameters were set.") + " Online auto-tuning is never performed offline."
                });
            }
            catch (TargetInvocationException ex)
            {
                // This catch must stay above the general one, because C# rejects a specific catch
                // placed after a catch for Exception. It also unwraps the inner exception for the
                // message.
                return BridgeResult.Failure("create-technology-object", "TIA_TO_CREATE_INVOCATION_FAILED", ex.InnerException?.Message ?? ex.Message, RuntimeDetails(request, ex.InnerException ?? ex), "failed");
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("create-technology-object", "TIA_TO_CREATE_FAILED", ex.Message, RuntimeDetails(request, ex), "failed");
            }
        }

        public BridgeResult ReadTechnologyObjectParameters(BridgeCommandRequest request)
        {
            var attach = _runtime.AttachAndGetOpenProject(request);
            if (!attach.Ok) return attach.ToFailure("read-technology-object-parameters");
            try
            {
                // ResolveTechnologyObject returns either a ready failure result or the object
                // together with its device name.
                var resolved = ResolveTechnologyObject(attach.Project, request, "read-technology-object-parameters");
                if (resolved.Error != null) return resolved.Error;
                var to = resolved.To;
                var nameFilter = request.Get("name-contains");
                var rows = new List<object>();
                var unreadable = 0;
                foreach (var parameter in SafeDynamicEnumerable(to, "Parameters"))
                {
                    var name = GetStringProperty(parameter, "Name");
                    // Case-insensitive substring filter: name-contains=gain keeps a parameter
                    // named Gain. A blank filter keeps every parameter.
                    if (!string.IsNullOrWhiteSpace(nameFilter) && name.IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    object value = null; string valueType = null;
                    // A Value read that throws is counted as unreadable, but the row is still
                    // listed with a null value and type. The count covers only rows that passed
                    // the filter.
                    try { value = GetProperty(parameter, "Value"); valueType = value?.GetType().FullName; }
                    catch { unreadable++; }
                    // The invariant culture makes 0.5 render as "0.5" whatever the machine's
                    // locale.
                    rows.Add(new { name, value = value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture), valueType });
                }
                return BridgeResult.Success("read-technology-object-parameters", new
                {
                    schemaVersion = "evdevik.tia-openness-bridge.read-technology-object-parameters.v1",
                    adapterBoundary = AdapterId,
                    apiLayout = ApiLayout,
                    bridgeVersion = Version,
                    projectName = attach.ProjectName,
                    deviceName = resolved.DeviceName,
                    technologyObject = GetStringProperty(to, "Name"),
                    nameContains = nameFilter,
                    parameterCount = rows.Count,
                    unreadableParameters = unreadable,
                    parameters = rows,
                    evidenceClass = "Read the real TechnologicalParameter names/values from the open TIA project."
                });
            }
            catch (Exception ex)
            {
                return BridgeResult.Failure("read-technology-object-parameters", "TIA_TO_READ_PARAMETERS_FAILED", ex.Message, RuntimeDetails(request, ex), "failed");
            }
        }
    }
}
