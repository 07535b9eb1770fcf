/*
 * Exposes S7-PLCSIM Advanced runtime operations as bridge commands. Run refuses mutating commands
 * without confirm=true, locates and loads the API assembly, dispatches through Execute, and maps
 * thrown exceptions to error codes. Every runtime type and member is reached only through the
 * reflective helpers Call, Get, Set and ParseEnum, with type names built from one fixed namespace
 * prefix. Tag and area batches check and convert every item before the first access, so a bad
 * write batch is refused as a whole, and per-item runtime errors are reported through
 * failedIndexes. Sessions spawn a detached copy of the entry program running session-hold;
 * session-start, session-hold and session-stop coordinate only through a JSON record and a stop
 * file in a shared temp folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using EvdeVik.TiaOpennessBridge.Models;
using EvdeVik.TiaOpennessBridge.Private;
using EvdeVik.TiaOpennessBridge.S7;

namespace EvdeVik.TiaOpennessBridge.Public {
    /// <summary>
    /// S7-PLCSIM Advanced instance control through its simulation runtime API, loaded by reflection
    /// from --plcsim-advanced-path or the registered install path, so the bridge builds without it.
    /// Each command is the runtime call its name says (power-on is IInstance.PowerOn()).
    /// </summary>
    internal static class PlcsimAdvancedCommands {
        /// <summary>
        /// Matched by exact file name when a folder is searched, and quoted in the not-found
        /// message.
        /// </summary>
        private const String ApiFileName = "Siemens.Simatic.Simulation.Runtime.Api.x64.dll";
        /// <summary>
        /// Prefix for every runtime type looked up by name; Run also uses it to recognise
        /// SimulationRuntimeException by full name.
        /// </summary>
        private const String RuntimeNamespace = "Siemens.Simatic.Simulation.Runtime.";
        /// <summary>
        /// The Path value under this key supplies the install folder when no option is given;
        /// Registry.GetValue returns null when the key or value is missing.
        /// </summary>
        private const String RegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Siemens\Shared Tools\PLCSIMADV_SimRT";
        /// <summary>
        /// One bound shared by read-tags/write-tags and read-area/write-area; 129 items are refused
        /// before any runtime access.
        /// </summary>
        private const Int32 MaxBatchItems = 128;
        /// <summary>
        /// Each name pairs with the instance's Read&lt;name&gt; and Write&lt;name&gt; methods, so
        /// the spelling must match those method names exactly.
        /// </summary>
        private static readonly String[] Primitives = { "Bool", "Int8", "UInt8", "Int16", "UInt16", "Int32", "UInt32", "Int64", "UInt64", "Float", "Double", "Char", "WChar" };

        // Commands that change the runtime or an instance. They check confirm=true here, because the
        // private preflight never sees public commands.
        private static readonly HashSet<String> Mutating = new HashSet<String>(StringComparer.Ordinal) {
            "register-instance", "unregister-instance", "power-on", "power-off", "run", "stop", "set-operating-mode",
            "set-cycle-time", "memory-reset", "write-tag", "write-tags", "write-area", "session-start", "session-stop",
            "process-event", "pull-or-plug-event", "rack-or-station-fault-event", "run-to-next-sync-point", "start-processing",
            "retrieve-storage", "cleanup-storage-path",
        };

        public static BridgeResult Run(BridgeCommandRequest request) {
            var command = request.Command;
            // Command names arrive prefixed, e.g. "plcsim-advanced-power-on" becomes "power-on",
            // the key used by Mutating and Execute.
            var name = command.Substring("plcsim-advanced-".Length);
            // Only a value that Boolean.TryParse reads as true passes (either case of "true"); a
            // missing value, "yes" or "1" is refused before the API is even loaded.
            if (Mutating.Contains(name) && !(Boolean.TryParse(request.Get("confirm"), out var confirmed) && confirmed)) {
                return BridgeResult.Failure(command, "PLCSIM_ADVANCED_CONFIRMATION_REQUIRED", "This command changes the simulation runtime and requires confirm=true.", new { required = "confirm=true" });
            }
            try {
                var apiPath = ResolveApiPath(request.Get("plcsim-advanced-path"));
                if (apiPath == null) {
                    return BridgeResult.Failure(command, "PLCSIM_ADVANCED_API_NOT_FOUND", "The simulation runtime API " + ApiFileName + " was not found; install S7-PLCSIM Advanced or pass --plcsim-advanced-path.", new { option = request.Get("plcsim-advanced-path"), registryValue = RegistryKey + @"\Path" });
                }
                // The assembly is loaded on each command call from the resolved path; all later
                // type lookups go through this Assembly object.
                var api = Assembly.LoadFrom(apiPath);
                var data = Execute(name, request, api);
                // Execute returns its own BridgeResult for refusals, partial batches and session
                // outcomes, and these pass through unchanged; any other object becomes success
                // data.
                return data as BridgeResult ?? BridgeResult.Success(command, data);
            } catch (Exception ex) {
                // Reflection wraps runtime exceptions in TargetInvocationException; unwrapping
                // makes the code and message those of the runtime's own error.
                var error = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                // The runtime exception is compared by full type name because the type is only
                // known through the loaded assembly; parse failures such as --instance-id abc
                // (FormatException) map to INVALID_ARGUMENT.
                var code = error.GetType().FullName == RuntimeNamespace + "SimulationRuntimeException" ? "PLCSIM_ADVANCED_RUNTIME_REFUSED"
                    : error is ArgumentException || error is FormatException || error is OverflowException ? "PLCSIM_ADVANCED_INVALID_ARGUMENT"
                    : "PLCSIM_ADVANCED_FAILED";
                return BridgeResult.Failure(command, code, error.Message, new { exception = error.GetType().FullName, echoedRequest = CommandLine.RedactForEcho(request) });
            }
        }

        // The option names a file or a folder; a folder (as the registry value is) is searched for the
        // API file, the last one by path winning so the newest API version folder is used.
        private static String ResolveApiPath(String option) {
            // An explicit option wins over the registry; Convert.ToString of a missing (null)
            // registry value yields an empty string, which counts as not found.
            var root = String.IsNullOrWhiteSpace(option) ? Convert.ToString(Registry.GetValue(RegistryKey, "Path", null)) : option;
            if (String.IsNullOrWhiteSpace(root)) {
                return null;
            }
            // An existing file is used as-is, whatever its name.
            if (File.Exists(root)) {
                return Path.GetFullPath(root);
            }
            // A folder without any matching file, or a path that is neither file nor folder,
            // yields null and so API_NOT_FOUND.
            return Directory.Exists(root)
                ? Directory.GetFiles(root, ApiFileName, SearchOption.AllDirectories).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).LastOrDefault()
                : null;
        }

        private static Object Execute(String name, BridgeCommandRequest request, Assembly api) {
            // Resolved with throwOnError, so an assembly lacking this type throws and Run reports
            // PLCSIM_ADVANCED_FAILED; passing this Type to Get and Call selects static members.
            var manager = api.GetType(RuntimeNamespace + "SimulationRuntimeManager", true);
            // These commands need no existing instance interface; every other name falls through
            // to the instance lookup below.
            switch (name) {
                case "status":
                    return new {
                        apiPath = api.Location,
                        isRuntimeManagerAvailable = Get(manager, "IsRuntimeManagerAvailable"),
                        version = Convert.ToString(Get(manager, "Version"), CultureInfo.InvariantCulture),
                        registeredInstances = Instances(manager),
                        cpuTypes = Enum.GetNames(api.GetType(RuntimeNamespace + "ECPUType", true)),
                    };
                case "list-instances":
                    return new { instances = Instances(manager) };
                case "register-instance":
                    return Describe(Register(request, api, manager));
                case "session-start":
                    return SessionStart(request, api);
                case "session-hold":
                    return SessionHold(request, api, manager);
                case "session-stop":
                    return SessionStop(request, manager);
            }

            // When both are given, --instance-name wins; an id such as "3" is parsed as Int32, so
            // Call picks the CreateInterface overload taking Int32 rather than String.
            var id = request.Get("instance-id");
            if (String.IsNullOrWhiteSpace(request.Get("instance-name")) && String.IsNullOrWhiteSpace(id)) {
                throw new ArgumentException("--instance-name or --instance-id is required.");
            }
            var instance = String.IsNullOrWhiteSpace(request.Get("instance-name"))
                ? Call(manager, "CreateInterface", Int32.Parse(id, CultureInfo.InvariantCulture))
                : Call(manager, "CreateInterface", request.Get("instance-name"));
            switch (name) {
                case "unregister-instance":
                    // Described before unregistering so the response still shows the instance's
                    // id, name and state as they were.
                    var described = Describe(instance);
                    Call(instance, "UnregisterInstance");
                    return new { instance = described, unregistered = true };
                case "power-on":
                case "power-off":
                case "run":
                case "stop":
                case "memory-reset":
                    // MethodName maps the command to the runtime method, e.g. "memory-reset" to
                    // MemoryReset and "power-off" to PowerOff.
                    Call(instance, MethodName(name));
                    return Describe(instance);
                case "scan-status":
                    return Describe(instance);
                case "set-operating-mode":
                    // The mode name is matched case-insensitively against EOperatingMode, then
                    // assigned through the OperatingMode property.
                    Set(instance, "OperatingMode", ParseEnum(api, "EOperatingMode", Required(request, "mode")));
                    return Describe(instance);
                case "set-cycle-time":
                    // Parsed with the invariant culture, so "10.5" means 10.5 ms; the response
                    // reads the value back from GetCycleTime.
                    Call(instance, "SetCycleTime", Double.Parse(Required(request, "cycle-time-ms"), CultureInfo.InvariantCulture));
                    return new { instanceName = Get(instance, "Name"), cycleTimeMs = Call(instance, "GetCycleTime") };
                case "get-cycle-time":
                    return new { instanceName = Get(instance, "Name"), cycleTimeMs = Call(instance, "GetCycleTime") };
                case "read-tag":
                case "write-tag":
                    // A read passes no value; Item defaults a missing primitive to Int32 and uses
                    // index 0 in its error messages.
                    var item = Item(instance, Required(request, "tag"), request.Get("primitive"), name == "write-tag" ? Required(request, "value") : null, name == "write-tag", 0);
                    return new { instanceName = Get(instance, "Name"), tag = item.Tag, primitive = item.Primitive, value = Access(instance, item) };
                case "read-tags":
                case "write-tags":
                    return Batch(request, api, instance, name == "write-tags");
                case "read-area":
                case "write-area":
                    return AreaBatch(request, api, instance, name == "write-area");
                case "list-tags":
                    // The tag list is refreshed before TagInfos is read, the details level being
                    // the ETagListDetails member named by this string.
                    Call(instance, "UpdateTagList", ParseEnum(api, "ETagListDetails", "IOMCTDB"), false);
                    return new {
                        instanceName = Get(instance, "Name"),
                        tags = ((Array)Get(instance, "TagInfos")).Cast<Object>().Select(tag => new {
                            name = Get(tag, "Name"),
                            area = Convert.ToString(Get(tag, "Area")),
                            offset = Get(tag, "Offset"),
                            bit = Get(tag, "Bit"),
                            dataType = Convert.ToString(Get(tag, "DataType")),
                            primitiveDataType = Convert.ToString(Get(tag, "PrimitiveDataType")),
                            size = Get(tag, "Size"),
                        }).ToArray(),
                    };
                case "process-event":
                    // Channel defaults to "0"; Call converts these option strings to the parameter
                    // types of ProcessEvent.
                    return Invoke(instance, name, Required(request, "hardware-identifier"), request.Get("channel") ?? "0");
                case "pull-or-plug-event":
                case "rack-or-station-fault-event":
                    return Invoke(instance, name, Required(request, "hardware-identifier"), Required(request, "event-type"));
                case "run-to-next-sync-point":
                case "cleanup-storage-path":
                    // Maps to RunToNextSyncPoint and CleanupStoragePath, called with no arguments.
                    return Invoke(instance, name);
                case "start-processing":
                    return Invoke(instance, name, Required(request, "milliseconds"));
                case "archive-storage":
                case "retrieve-storage":
                    // A relative file is made absolute against this process's current directory
                    // before the runtime receives it.
                    return Invoke(instance, name, Path.GetFullPath(Required(request, "file")));
                default:
                    // Reached only after an instance interface was created, so a name not handled
                    // here still needs --instance-name or --instance-id first.
                    return PrivateCommandContract.NotImplemented(request);
            }
        }

        private static Object Register(BridgeCommandRequest request, Assembly api, Type manager) {
            // Without --cpu-type the one-argument RegisterInstance overload is used; with it, the
            // CPU type is parsed case-insensitively as ECPUType and the two-argument overload is
            // used.
            var instanceName = Required(request, "instance-name");
            var cpuType = request.Get("cpu-type");
            return String.IsNullOrWhiteSpace(cpuType)
                ? Call(manager, "RegisterInstance", instanceName)
                : Call(manager, "RegisterInstance", ParseEnum(api, "ECPUType", cpuType), instanceName);
        }

        // The one runtime call the command names, its options converted to the call's parameters.
        private static Object Invoke(Object instance, String name, params Object[] args) {
            // For a void runtime method MethodInfo.Invoke returns null, so result is null in the
            // response.
            var result = Call(instance, MethodName(name), args);
            return new { instance = Describe(instance), call = MethodName(name), result = result };
        }

        // Session daemons keep a record <instance>.json and are stopped through <instance>.stop, both in
        // a folder under the temp path: plain files work the same under Mono, where named kernel
        // objects are private to each process.
        private static String SessionFile(String instanceName, String extension) {
            // CreateDirectory is called each time so the folder exists before any read or write;
            // the instance name becomes the file name unchanged.
            return Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "evdevik-plcsim-advanced-sessions")).FullName, instanceName + extension);
        }

        private static Dictionary<String, Object> ReadSession(String instanceName) {
            var path = SessionFile(instanceName, ".json");
            // No record file yields null, which callers treat as no session; the pid comes back as
            // a JSON number and is converted in IsAlive.
            return File.Exists(path) ? new JavaScriptSerializer().Deserialize<Dictionary<String, Object>>(File.ReadAllText(path)) : null;
        }

        // Written aside and moved into place, so a reader never sees half a record.
        private static void WriteSession(String instanceName, Object record) {
            var path = SessionFile(instanceName, ".json");
            File.WriteAllText(path + ".tmp", JsonConsole.Serialize(record));
            // File.Move fails when the destination exists, so the old record is deleted first;
            // File.Delete does nothing if there is no file.
            File.Delete(path);
            File.Move(path + ".tmp", path);
        }

        /// <summary>
        /// GetProcessById throws ArgumentException when no process has that id, which counts as not
        /// alive.
        /// </summary>
        private static Boolean IsAlive(Object pid) {
            try {
                return !Process.GetProcessById(Convert.ToInt32(pid, CultureInfo.InvariantCulture)).HasExited;
            } catch (ArgumentException) {
                return false;
            }
        }

        private static Object SessionStart(BridgeCommandRequest request, Assembly api) {
            var instanceName = Required(request, "instance-name");
            // Defaults to 60 minutes; parsing here makes a bad value fail before anything is
            // spawned.
            var minutes = Double.Parse(request.Get("expiry-minutes") ?? "60", CultureInfo.InvariantCulture);
            var existing = ReadSession(instanceName);
            // A live daemon's record is returned as "already-running" instead of starting a second
            // holder for the same instance.
            if (existing != null && IsAlive(existing["pid"])) {
                return BridgeResult.Success(request.Command, existing, "already-running");
            }
            // Leftovers of a dead daemon are cleared so the wait below cannot read the stale
            // record and the new daemon does not find a stop file at once.
            File.Delete(SessionFile(instanceName, ".json"));
            File.Delete(SessionFile(instanceName, ".stop"));
            // The daemon runs the same entry program with the hold command and the already
            // resolved API path, so it loads the same assembly; session-hold is not in Mutating
            // and needs no confirm.
            var args = new List<String> { "plcsim-advanced-session-hold", "--instance-name", instanceName, "--plcsim-advanced-path", api.Location, "--expiry-minutes", minutes.ToString(CultureInfo.InvariantCulture) };
            if (!String.IsNullOrWhiteSpace(request.Get("cpu-type"))) {
                args.AddRange(new[] { "--cpu-type", request.Get("cpu-type") });
            }
            var daemon = StartDetached(args);
            var clock = Stopwatch.StartNew();
            // Polls every 100 ms for up to 30 s: a failed record is removed and reported, any
            // other record means started, and a daemon exit without a record ends the wait early.
            while (clock.ElapsedMilliseconds < 30000) {
                var record = ReadSession(instanceName);
                if (record != null && "failed".Equals(record["state"])) {
                    File.Delete(SessionFile(instanceName, ".json"));
                    return BridgeResult.Failure(request.Command, "PLCSIM_ADVANCED_SESSION_FAILED", Convert.ToString(record["error"]), record);
                }
                if (record != null) {
                    return BridgeResult.Success(request.Command, record, "started");
                }
                if (daemon.HasExited) {
                    break;
                }
                Thread.Sleep(100);
            }
            return BridgeResult.Failure(request.Command, "PLCSIM_ADVANCED_SESSION_NOT_STARTED", "The session daemon did not report the instance as held.", new { pid = daemon.Id, exited = daemon.HasExited });
        }

        // Off Windows the bridge runs under mono and a child would inherit the caller's stdout pipe,
        // so a caller reading this command's output to its end would wait for the daemon; sh points
        // the daemon's stdio at /dev/null and execs it (same pid). On Windows Program has already
        // made the std handles non-inheritable.
        private static Process StartDetached(IEnumerable<String> args) {
            // The entry assembly is the bridge program itself, started again as the daemon.
            var exe = Assembly.GetEntryAssembly().Location;
            // Wraps an argument in double quotes and backslash-escapes inner quotes, e.g. a"b
            // becomes "a\"b".
            Func<String, String> quote = arg => "\"" + arg.Replace("\"", "\\\"") + "\"";
            var arguments = String.Join(" ", args.Select(quote));
            // A backslash directory separator is taken to mean Windows, where the bridge
            // executable is started directly.
            var info = Path.DirectorySeparatorChar == '\\'
                ? new ProcessStartInfo(exe, arguments)
                : new ProcessStartInfo("/bin/sh", "-c \"exec \\\"$0\\\" \\\"$@\\\" </dev/null >/dev/null 2>&1\" " + quote(Process.GetCurrentProcess().MainModule.FileName) + " " + quote(exe) + " " + arguments);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            return Process.Start(info);
        }

        // The daemon: registers and powers on the instance, records itself, then waits for the stop
        // file or expiry. On stop it acknowledges by deleting the stop file and leaves power-off and
        // unregistration to session-stop; on expiry nobody else is there, so it does both itself.
        private static Object SessionHold(BridgeCommandRequest request, Assembly api, Type manager) {
            var instanceName = Required(request, "instance-name");
            // The expiry is counted from the moment the daemon starts, not from session-start.
            var expires = DateTime.UtcNow.AddMinutes(Double.Parse(request.Get("expiry-minutes") ?? "60", CultureInfo.InvariantCulture));
            var pid = Process.GetCurrentProcess().Id;
            Object instance;
            try {
                instance = Register(request, api, manager);
                Call(instance, "PowerOn");
            } catch (Exception ex) {
                // The failed record lets the waiting session-start report the error; rethrowing
                // makes the daemon's own result a failure too.
                WriteSession(instanceName, new { pid = pid, instanceName = instanceName, state = "failed", error = (ex is TargetInvocationException ? ex.InnerException : ex).Message });
                throw;
            }
            // Written only after PowerOn succeeded; this record is what session-start returns as
            // "started".
            WriteSession(instanceName, new { pid = pid, instanceName = instanceName, state = "holding", apiPath = api.Location, expiresUtc = expires.ToString("o"), instance = Describe(instance) });
            var stop = SessionFile(instanceName, ".stop");
            // Checked every 200 ms, so a stop request is seen within about that time.
            while (!File.Exists(stop) && DateTime.UtcNow < expires) {
                Thread.Sleep(200);
            }
            if (File.Exists(stop)) {
                // Deleting the stop file is the acknowledgement session-stop waits for.
                File.Delete(stop);
                return new { instanceName = instanceName, ended = "stopped" };
            }
            // On expiry the record goes first, then the instance is powered off and unregistered.
            File.Delete(SessionFile(instanceName, ".json"));
            Call(instance, "PowerOff");
            Call(instance, "UnregisterInstance");
            return new { instanceName = instanceName, ended = "expired" };
        }

        private static Object SessionStop(BridgeCommandRequest request, Type manager) {
            var instanceName = Required(request, "instance-name");
            var record = ReadSession(instanceName);
            // Without a record there is nothing to stop, and the runtime is not touched.
            if (record == null) {
                return BridgeResult.Failure(request.Command, "PLCSIM_ADVANCED_SESSION_NOT_FOUND", "No session daemon holds instance '" + instanceName + "'.", new { instanceName = instanceName });
            }
            var stop = SessionFile(instanceName, ".stop");
            File.WriteAllText(stop, "stop");
            var clock = Stopwatch.StartNew();
            // Waits up to 15 s, ending early once the daemon deletes the stop file or its process
            // is gone.
            while (File.Exists(stop) && IsAlive(record["pid"]) && clock.ElapsedMilliseconds < 15000) {
                Thread.Sleep(100);
            }
            // False after a timeout or a daemon that ended without deleting the stop file; cleanup
            // continues either way.
            var acknowledged = !File.Exists(stop);
            File.Delete(stop);
            File.Delete(SessionFile(instanceName, ".json"));
            // The instance is looked up by name and powered off and unregistered here whether or
            // not the daemon acknowledged.
            var instance = Call(manager, "CreateInterface", instanceName);
            Call(instance, "PowerOff");
            var described = Describe(instance);
            Call(instance, "UnregisterInstance");
            return new { instanceName = instanceName, pid = record["pid"], daemonAcknowledged = acknowledged, instance = described, unregistered = true };
        }

        /// <summary>
        /// A checked tag access: Value holds the converted write value and stays null for reads.
        /// </summary>
        private sealed class TagItem {
            public Int32 Index;
            public String Tag;
            public String Primitive;
            public Object Value;
            public Boolean Write;
        }

        // Checks one item and converts its value to the Write* parameter type, so a batch is
        // refused as a whole before its first write.
        private static TagItem Item(Object instance, String tag, String primitive, String value, Boolean write, Int32 index) {
            // A missing primitive defaults to Int32; otherwise the trimmed name is matched
            // case-insensitively and the canonical spelling kept, e.g. " uint16 " becomes
            // "UInt16"; an unknown name yields null.
            var canonical = String.IsNullOrWhiteSpace(primitive) ? "Int32" : Primitives.FirstOrDefault(candidate => candidate.Equals(primitive.Trim(), StringComparison.OrdinalIgnoreCase));
            if (String.IsNullOrWhiteSpace(tag) || canonical == null) {
                throw new ArgumentException(String.Format("Item {0}: a tag and a primitive of {1} are required.", index, String.Join(", ", Primitives)));
            }
            var item = new TagItem { Index = index, Tag = tag, Primitive = canonical, Write = write };
            if (write) {
                // The target type is the second parameter of the instance's Write<primitive>
                // method; a missing value throws InvalidCastException for a value-type parameter,
                // which becomes the ArgumentException below.
                var type = instance.GetType().GetMethod("Write" + canonical).GetParameters()[1].ParameterType;
                try {
                    item.Value = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                } catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is InvalidCastException || ex is ArgumentNullException) {
                    throw new ArgumentException(String.Format("Item {0} ({1}): '{2}' is not a {3} value. {4}", index, tag, value, canonical, ex.Message));
                }
            }
            return item;
        }

        private static Object Access(Object instance, TagItem item) {
            if (!item.Write) {
                // Reads return the runtime's value as it comes back from Read<primitive>.
                return Call(instance, "Read" + item.Primitive, item.Tag);
            }
            Call(instance, "Write" + item.Primitive, item.Tag, item.Value);
            // A write echoes the converted value that was sent.
            return item.Value;
        }

        // --items is a JSON array of {tag, primitive, value}; each item gets its own result and the
        // failed ones are listed in failedIndexes.
        private static Object Batch(BridgeCommandRequest request, Assembly api, Object instance, Boolean write) {
            // A JSON array deserializes to Object[]; an object or scalar fails the cast and is
            // refused like an empty or oversized array.
            var raw = new JavaScriptSerializer().DeserializeObject(Required(request, "items")) as Object[];
            if (raw == null || raw.Length < 1 || raw.Length > MaxBatchItems) {
                throw new ArgumentException("--items must be a JSON array of 1 to " + MaxBatchItems + " {tag, primitive, value} objects.");
            }
            var items = raw.Select((entry, index) => {
                // A non-object entry becomes an empty map, so it fails in Item with its own index,
                // e.g. [5] fails as item 0.
                var map = entry as Dictionary<String, Object> ?? new Dictionary<String, Object>();
                Func<String, String> field = key => map.TryGetValue(key, out var found) ? Convert.ToString(found, CultureInfo.InvariantCulture) : null;
                // ToList forces every item through Item before the tag list refresh and any
                // access.
                return Item(instance, field("tag"), field("primitive"), field("value"), write, index);
            }).ToList();
            Call(instance, "UpdateTagList", ParseEnum(api, "ETagListDetails", "IOMCTDB"), false);
            var results = items.Select(item => {
                try {
                    return new { index = item.Index, tag = item.Tag, primitive = item.Primitive, ok = true, value = Access(instance, item), error = (String)null };
                } catch (TargetInvocationException ex) {
                    return new { index = item.Index, tag = item.Tag, primitive = item.Primitive, ok = false, value = (Object)null, error = ex.InnerException.Message };
                }
            }).ToList();
            var failedIndexes = results.Where(result => !result.ok).Select(result => result.index).ToArray();
            var data = new { instanceName = Get(instance, "Name"), count = results.Count, items = results, failedIndexes = failedIndexes };
            // Any failed item turns the result into a failure with status "partial"; writes that
            // succeeded stay written.
            return failedIndexes.Length == 0
                ? (Object)data
                : BridgeResult.Failure(request.Command, "PLCSIM_ADVANCED_BATCH_ITEMS_FAILED", failedIndexes.Length + " of " + results.Count + " items failed; see failedIndexes.", data, "partial");
        }

        /// <summary>
        /// A planned area item: Error marks one that is skipped, Access is the deferred read or
        /// write, and Channel says which path it takes.
        /// </summary>
        private sealed class AreaItem {
            public Int32 Index;
            public String Item;
            public String Channel;
            public String Error;
            public Func<Object> Access;
        }

        // --items (',' or ';' separated): absolute I/Q/M addresses in the grammar the s7-runtime
        // commands share go through the instance's process-image areas; any other item is a symbolic
        // tag, read or written with the primitive its STagInfo gives. A write-area item that cannot be
        // parsed, routed or encoded refuses the whole batch before the first write.
        private static Object AreaBatch(BridgeCommandRequest request, Assembly api, Object instance, Boolean write) {
            // S7Address.SplitItems splits the option into item texts.
            var texts = S7Address.SplitItems(Required(request, "items"));
            if (texts.Length < 1 || texts.Length > MaxBatchItems) {
                throw new ArgumentException("--items takes 1 to " + MaxBatchItems + " items.");
            }
            Call(instance, "UpdateTagList", ParseEnum(api, "ETagListDetails", "IOMCTDB"), false);
            // The tag infos are read once and shared by every symbolic item in the batch.
            var tags = ((Array)Get(instance, "TagInfos")).Cast<Object>().ToArray();
            // Planning every item first means a write batch throws before any Access runs.
            var items = texts.Select((text, index) => PlanAreaItem(instance, tags, text, index, write)).ToList();
            var results = items.Select(item => {
                Object value = null;
                // A planned error on a read item is reported for that item while the others still
                // run.
                var error = item.Error;
                if (error == null) {
                    try {
                        value = item.Access();
                    } catch (TargetInvocationException ex) {
                        error = ex.InnerException.Message;
                    }
                }
                return new { index = item.Index, item = item.Item, channel = item.Channel, ok = error == null, value = value, error = error };
            }).ToList();
            var failedIndexes = results.Where(result => !result.ok).Select(result => result.index).ToArray();
            var data = new { instanceName = Get(instance, "Name"), count = results.Count, items = results, failedIndexes = failedIndexes };
            return failedIndexes.Length == 0
                ? (Object)data
                : BridgeResult.Failure(request.Command, "PLCSIM_ADVANCED_BATCH_ITEMS_FAILED", failedIndexes.Length + " of " + results.Count + " items failed; see failedIndexes.", data, "partial");
        }

        private static AreaItem PlanAreaItem(Object instance, Object[] tags, String text, Int32 index, Boolean write) {
            // A write splits at the first '=': "MW10=42" gives target "MW10" and value "42"; a
            // read uses the whole text, and "=5" fails since the target would be empty.
            var equals = text.IndexOf('=');
            var target = (write && equals > 0 ? text.Substring(0, equals) : text).Trim();
            var value = write && equals > 0 ? text.Substring(equals + 1).Trim() : null;
            var item = new AreaItem { Index = index, Item = text, Channel = "process-image" };
            if (write && equals <= 0) {
                item.Error = "not an ADDRESS=VALUE assignment.";
            } else if (S7Address.TryParse(target, out var address, out _)) {
                Byte[] data = null;
                if (address.Area == "DB") {
                    item.Error = "absolute DB addresses have no process-image area in the runtime API; use the symbolic tag name or the s7-runtime commands.";
                } else if (!write || address.TryEncode(value, out data, out item.Error)) {
                    var area = Get(instance, address.Area == "I" ? "InputArea" : address.Area == "Q" ? "OutputArea" : "MarkerArea");
                    item.Access = !write
                        ? (address.IsBit ? () => Call(area, "ReadBit", address.ByteOffset, address.BitOffset) : (Func<Object>)(() => address.Decode((Byte[])Call(area, "ReadBytes", address.ByteOffset, address.Size))))
                        : () => {
                            // A bit write moves that one bit only, never its byte.
                            if (address.IsBit) {
                                // The encoded bit is true exactly when its first byte is nonzero.
                                Call(area, "WriteBit", address.ByteOffset, address.BitOffset, data[0] != 0);
                            } else {
                                Call(area, "WriteBytes", address.ByteOffset, data);
                            }
                            // The written bytes are decoded back so the response echoes the value
                            // sent.
                            return address.Decode(data);
                        };
                }
            } else {
                item.Channel = "symbolic";
                // Tag names must match exactly, with case.
                var tag = tags.FirstOrDefault(info => (String)Get(info, "Name") == target);
                // The tag's primitive type must equal a listed name exactly; any other type is
                // reported as not scalar.
                var primitive = tag == null ? null : Primitives.FirstOrDefault(candidate => candidate == Convert.ToString(Get(tag, "PrimitiveDataType")));
                if (tag == null) {
                    item.Error = "'" + target + "' is neither an absolute I/Q/M address nor a tag in the instance's tag list.";
                } else if (primitive == null) {
                    item.Error = "tag '" + target + "' is a " + Convert.ToString(Get(tag, "PrimitiveDataType")) + ", not a scalar.";
                } else {
                    // Item converts a write value to the Write<primitive> parameter type and may
                    // throw ArgumentException itself.
                    var tagItem = Item(instance, target, primitive, value, write, index);
                    item.Access = () => Access(instance, tagItem);
                }
            }
            // Any planning error in a write batch refuses the batch; read errors are carried into
            // the results instead.
            if (write && item.Error != null) {
                throw new ArgumentException(String.Format("Item {0} ({1}): {2}", index, text, item.Error));
            }
            return item;
        }

        private static Object[] Instances(Type manager) {
            // Each registered instance is reduced to its id and name.
            return ((Array)Get(manager, "RegisteredInstanceInfo")).Cast<Object>()
                .Select(info => (Object)new { id = Get(info, "ID"), name = Get(info, "Name") }).ToArray();
        }

        /// <summary>
        /// Enum-valued properties are turned into their names.
        /// </summary>
        private static Object Describe(Object instance) {
            return new {
                id = Get(instance, "ID"),
                name = Get(instance, "Name"),
                cpuType = Convert.ToString(Get(instance, "CPUType")),
                operatingState = Convert.ToString(Get(instance, "OperatingState")),
                operatingMode = Convert.ToString(Get(instance, "OperatingMode")),
            };
        }

        private static String Required(BridgeCommandRequest request, String option) {
            var value = request.Get(option);
            // A whitespace-only value counts as missing.
            return String.IsNullOrWhiteSpace(value) ? throw new ArgumentException("--" + option + " is required.") : value;
        }

        private static String MethodName(String command) {
            // Each dash-separated part gets its first letter upper-cased, e.g.
            // "rack-or-station-fault-event" becomes RackOrStationFaultEvent.
            return String.Concat(command.Split('-').Select(part => Char.ToUpperInvariant(part[0]) + part.Substring(1)));
        }

        private static Object ParseEnum(Assembly api, String type, String value) {
            // The value is trimmed and matched case-insensitively, and an unknown type or name
            // throws.
            return Enum.Parse(api.GetType(RuntimeNamespace + type, true), value.Trim(), true);
        }

        // Static members when target is a Type, instance members otherwise. An overload is chosen by
        // the argument types; a single candidate gets its arguments (such as option strings) converted
        // to its parameter types, enums by name.
        private static Object Call(Object target, String method, params Object[] args) {
            var type = target as Type ?? target.GetType();
            var flags = BindingFlags.Public | (target is Type ? BindingFlags.Static : BindingFlags.Instance);
            // Candidates are filtered by name and argument count only.
            var candidates = type.GetMethods(flags).Where(m => m.Name == method && m.GetParameters().Length == args.Length).ToArray();
            // The first candidate whose parameters all accept the arguments as given wins; a null
            // argument never fits; otherwise a lone candidate is taken with conversion and several
            // candidates throw MissingMethodException.
            var found = candidates.FirstOrDefault(m => m.GetParameters().Select((p, i) => p.ParameterType.IsInstanceOfType(args[i])).All(fits => fits))
                ?? (candidates.Length == 1 ? candidates[0] : throw new MissingMethodException(type.FullName, method));
            // Arguments that already fit pass through; a string like "250" becomes Int32 via
            // ChangeType, and an enum parameter parses its name case-insensitively.
            var converted = found.GetParameters().Select((p, i) => p.ParameterType.IsInstanceOfType(args[i]) ? args[i]
                : p.ParameterType.IsEnum ? Enum.Parse(p.ParameterType, Convert.ToString(args[i], CultureInfo.InvariantCulture), true)
                : Convert.ChangeType(args[i], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
            // A static method is invoked with a null target.
            return found.Invoke(target is Type ? null : target, converted);
        }

        private static Object Get(Object target, String member) {
            var type = target as Type ?? target.GetType();
            var flags = BindingFlags.Public | (target is Type ? BindingFlags.Static : BindingFlags.Instance);
            var instance = target is Type ? null : target;
            // A public property is looked up before a field of the same name; when neither exists
            // MissingMemberException surfaces as PLCSIM_ADVANCED_FAILED.
            var property = type.GetProperty(member, flags);
            if (property != null) {
                return property.GetValue(instance, null);
            }
            return (type.GetField(member, flags) ?? throw new MissingMemberException(type.FullName, member)).GetValue(instance);
        }

        /// <summary>
        /// Only public instance properties are set; the value must already have the property's
        /// type, as ParseEnum supplies.
        /// </summary>
        private static void Set(Object target, String member, Object value) {
            (target.GetType().GetProperty(member) ?? throw new MissingMemberException(target.GetType().FullName, member)).SetValue(target, value, null);
        }
    }
}
