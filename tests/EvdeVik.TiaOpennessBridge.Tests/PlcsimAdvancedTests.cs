/*
 * Drives the bridge's plcsim-advanced commands against a runtime whose state lives in a per-test
 * temporary folder. xUnit makes a new instance for every test, so each test gets a fresh folder,
 * which Dispose deletes. Sim adds the command prefix and the API path and defaults the instance to
 * PLC_1. It runs the bridge with the state folder as both SIMULATION_RUNTIME_STATE and TMPDIR and
 * requires exit 0, so refusals are checked from the JSON. PoweredOn registers and powers on PLC_1,
 * then writes the tag and hardware files that later commands read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace EvdeVik.TiaOpennessBridge.Tests
{
    /// <summary>plcsim-advanced-* (sessions included) against the simulation runtime stand-in, each test in its own state folder.</summary>
    public class PlcsimAdvancedTests : IDisposable
    {
        /// <summary>
        /// The runtime API DLL is expected next to the test assembly and is passed to every call
        /// through --plcsim-advanced-path.
        /// </summary>
        private static readonly string Api = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Siemens.Simatic.Simulation.Runtime.Api.x64.dll");
        /// <summary>
        /// A GUID without dashes makes the folder name unique for each test instance.
        /// </summary>
        private readonly string state = Path.Combine(Path.GetTempPath(), "plcsimadv-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Deletes recursively, because the runtime and sessions leave files beneath the
            // folder.
            if (Directory.Exists(state)) Directory.Delete(state, true);
        }

        private Dictionary<string, object> Sim(string command, params string[] options)
        {
            var args = new[] { "plcsim-advanced-" + command, "--plcsim-advanced-path", Api }.Concat(options);
            // PLC_1 is added only when the caller names no instance by name or by id.
            if (!options.Contains("--instance-name") && !options.Contains("--instance-id")) args = args.Concat(new[] { "--instance-name", "PLC_1" });
            // Only these two variables are passed, and TMPDIR also points into the state folder,
            // so temporary files end up where Dispose removes them.
            var (exit, json) = Bridge.RunWith(new Dictionary<string, string> { ["SIMULATION_RUNTIME_STATE"] = state, ["TMPDIR"] = state }, args.ToArray());
            // Exit 0 is required even when the JSON then carries error.code, as the refusal tests
            // show.
            Assert.Equal(0, exit);
            return json;
        }

        /// <summary>
        /// Reads one key from the item at a zero-based position in a JSON array.
        /// </summary>
        private static object Field(object items, int index, string key) => ((Dictionary<string, object>)((object[])items)[index])[key];

        // PLC_1 registered and powered on, with a downloaded program holding these tags.
        private void PoweredOn()
        {
            Sim("register-instance", "--confirm", "true");
            Sim("power-on", "--confirm", "true");
            Directory.CreateDirectory(Path.Combine(state, "storage", "PLC_1"));
            // Each line is name;area;offset;type. Speed, for example, sits at offset 2 of area M
            // as an Int, which the list and area tests read back.
            File.WriteAllText(Path.Combine(state, "storage", "PLC_1", "tags.txt"), "Speed;M;2;Int\nMotor_On;Q;0.1;Bool\n\"Data\".Big;DB1;0;LReal\n");
            // Provides hardware identifier 257, which the pull-or-plug test uses.
            File.WriteAllText(Path.Combine(state, "storage", "PLC_1", "hardware.txt"), "257;16\n");
        }

        [Fact]
        public void StatusReadsTheRuntimeFromThePathAndFailsWithoutOne()
        {
            var json = Sim("status");
            Assert.Equal(true, json.At("data.isRuntimeManagerAvailable"));
            Assert.Equal(Api, json.At("data.apiPath"));
            Assert.Contains("CPU1516", (object[])json.At("data.cpuTypes"));

            // Bridge.Run passes no path to the API, so status fails with
            // PLCSIM_ADVANCED_API_NOT_FOUND.
            var (_, missing) = Bridge.Run("plcsim-advanced-status");
            Assert.Equal("PLCSIM_ADVANCED_API_NOT_FOUND", missing.At("error.code"));
        }

        [Fact]
        public void RegisterInstanceNeedsConfirmAndRefusesATakenName()
        {
            // Without --confirm the registration is refused. The CPU type is matched regardless of
            // case, so cpu1511 is reported as CPU1511.
            Assert.Equal("PLCSIM_ADVANCED_CONFIRMATION_REQUIRED", Sim("register-instance", "--cpu-type", "CPU1511").At("error.code"));
            var json = Sim("register-instance", "--cpu-type", "cpu1511", "--confirm", "true");
            Assert.Equal("CPU1511", json.At("data.cpuType"));
            Assert.Equal("Off", json.At("data.operatingState"));

            // Registering the same name again is refused by the runtime, and its error code and
            // name are passed through as the message.
            var again = Sim("register-instance", "--confirm", "true");
            Assert.Equal("PLCSIM_ADVANCED_RUNTIME_REFUSED", again.At("error.code"));
            Assert.Equal("Error Code: -5, AlreadyExists", again.At("error.message"));
        }

        [Fact]
        public void ListInstancesAndUnregisterInstance()
        {
            Sim("register-instance", "--confirm", "true");
            Sim("register-instance", "--instance-name", "PLC_2", "--confirm", "true");
            var names = ((object[])Sim("list-instances").At("data.instances")).Select(i => ((Dictionary<string, object>)i)["name"]);
            Assert.Equal(new object[] { "PLC_1", "PLC_2" }, names);

            // Removing by id leaves one of the two registered instances.
            Assert.Equal(true, Sim("unregister-instance", "--instance-id", "1", "--confirm", "true").At("data.unregistered"));
            Assert.Single((object[])Sim("list-instances").At("data.instances"));
        }

        [Fact]
        public void OperatingStateCommandsMoveTheInstance()
        {
            PoweredOn();
            Assert.Equal("Run", Sim("run", "--confirm", "true").At("data.operatingState"));
            Assert.Equal("Run", Sim("scan-status").At("data.operatingState"));
        }

        [Fact]
        public void RuntimeRefusalIsReportedWithItsErrorCode()
        {
            Sim("register-instance", "--confirm", "true");
            Sim("power-on", "--confirm", "true");
            // Without the storage files that PoweredOn writes, going to run is refused with the
            // runtime's -52 IsEmpty error.
            var json = Sim("run", "--confirm", "true");
            Assert.Equal("PLCSIM_ADVANCED_RUNTIME_REFUSED", json.At("error.code"));
            Assert.Equal("Error Code: -52, IsEmpty", json.At("error.message"));
        }

        [Fact]
        public void MissingInstanceIsAnInvalidArgument()
        {
            // Bridge.Run is called directly so that Sim's default instance name is not added, and
            // a call naming no instance is rejected.
            var (_, json) = Bridge.Run("plcsim-advanced-power-on", "--plcsim-advanced-path", Api, "--confirm", "true");
            Assert.Equal("PLCSIM_ADVANCED_INVALID_ARGUMENT", json.At("error.code"));
        }

        [Fact]
        public void SetOperatingModeAndCycleTime()
        {
            PoweredOn();
            // The mode is matched regardless of case, so singlestep comes back as SingleStep.
            Assert.Equal("SingleStep", Sim("set-operating-mode", "--mode", "singlestep", "--confirm", "true").At("data.operatingMode"));
            Assert.Equal(100.0, Convert.ToDouble(Sim("get-cycle-time").At("data.cycleTimeMs")));
            Sim("set-cycle-time", "--cycle-time-ms", "2.5", "--confirm", "true");
            Assert.Equal(2.5, Convert.ToDouble(Sim("get-cycle-time").At("data.cycleTimeMs")));
        }

        [Fact]
        public void WriteTagThenReadTagAndMemoryResetClearsIt()
        {
            PoweredOn();
            // The primitive name is matched regardless of case (int16 and Int16).
            Assert.Equal(-1234, Sim("write-tag", "--tag", "Speed", "--primitive", "int16", "--value", "-1234", "--confirm", "true").At("data.value"));
            Assert.Equal(-1234, Sim("read-tag", "--tag", "Speed", "--primitive", "Int16").At("data.value"));
            Sim("write-tag", "--tag", "Motor_On", "--primitive", "bool", "--value", "true", "--confirm", "true");
            Assert.Equal(true, Sim("read-tag", "--tag", "Motor_On", "--primitive", "bool").At("data.value"));

            // A memory reset leaves the CPU in Stop and clears values, so Speed reads 0
            // afterwards.
            Assert.Equal("Stop", Sim("memory-reset", "--confirm", "true").At("data.operatingState"));
            Assert.Equal(0, Sim("read-tag", "--tag", "Speed", "--primitive", "Int16").At("data.value"));
        }

        [Fact]
        public void BatchesReportEachItemAndFailedIndexes()
        {
            PoweredOn();
            // The first item is written and the unknown tag Nope fails. The result is partial,
            // with zero-based failed index 1.
            var written = Sim("write-tags", "--confirm", "true", "--items", "[{\"tag\":\"\\\"Data\\\".Big\",\"primitive\":\"double\",\"value\":3.25},{\"tag\":\"Nope\",\"value\":1}]");
            Assert.Equal("partial", written.At("status"));
            Assert.Equal(new object[] { 1 }, (object[])written.At("error.details.failedIndexes"));

            var read = Sim("read-tags", "--items", "[{\"tag\":\"\\\"Data\\\".Big\",\"primitive\":\"double\"},{\"tag\":\"Speed\",\"primitive\":\"int16\"}]");
            Assert.Equal(true, read.At("ok"));
            Assert.Equal(new object[0], (object[])read.At("data.failedIndexes"));
            // The fractional value comes back as a decimal, 3.25m.
            Assert.Equal(3.25m, Field(read.At("data.items"), 0, "value"));
        }

        [Fact]
        public void BatchIsRefusedWholeBeforeTheFirstWrite()
        {
            PoweredOn();
            // 40000 is above the Int16 maximum of 32767, so the whole batch is refused. Speed
            // still reads 0, which shows that the valid first item (7) was not written either.
            var json = Sim("write-tags", "--confirm", "true", "--items", "[{\"tag\":\"Speed\",\"primitive\":\"int16\",\"value\":7},{\"tag\":\"Speed\",\"primitive\":\"int16\",\"value\":40000}]");
            Assert.Equal("PLCSIM_ADVANCED_INVALID_ARGUMENT", json.At("error.code"));
            Assert.Equal(0, Sim("read-tag", "--tag", "Speed", "--primitive", "int16").At("data.value"));

            // A batch of 129 items is refused as a whole.
            var tooMany = "[" + string.Join(",", Enumerable.Repeat("{\"tag\":\"Speed\"}", 129)) + "]";
            Assert.Equal("PLCSIM_ADVANCED_INVALID_ARGUMENT", Sim("read-tags", "--items", tooMany).At("error.code"));
        }

        [Fact]
        public void ListTagsShowsTheProgramsTags()
        {
            PoweredOn();
            var tags = Sim("list-tags").At("data.tags");
            Assert.Equal("Speed", Field(tags, 0, "name"));
            // Area M from tags.txt is reported as Marker and Int as Int16.
            Assert.Equal("Marker", Field(tags, 0, "area"));
            Assert.Equal(2, Field(tags, 0, "offset"));
            Assert.Equal("Int16", Field(tags, 0, "primitiveDataType"));
        }

        [Fact]
        public void WriteAreaThenReadAreaRouteAbsoluteAndSymbolicItems()
        {
            PoweredOn();
            // Writes are name=value pairs split by commas and run in order. MB0=255 sets all bits
            // of byte 0, then M0.1=false clears bit 1, so MB0 reads 253.
            Assert.Equal(true, Sim("write-area", "--confirm", "true", "--items", "MB0=255,M0.1=false,QD4:REAL=1.5,Speed=-7").At("ok"));
            var items = Sim("read-area", "--items", "MB0;QD4:REAL;MW2:INT;Speed").At("data.items");
            // Reads are split by semicolons. MW2:INT reads -7 because Speed lives at M offset 2,
            // so the absolute and symbolic reads see the same value.
            Assert.Equal(new object[] { 253, 1.5m, -7, -7 }, Enumerable.Range(0, 4).Select(i => Field(items, i, "value")).ToArray());
            // A plain tag name goes through the symbolic channel, unlike the absolute addresses
            // before it.
            Assert.Equal("symbolic", Field(items, 3, "channel"));
        }

        [Fact]
        public void UnroutableAreaItemsFailAloneOnReadAndRefuseTheWholeWrite()
        {
            PoweredOn();
            // On read, each item fails on its own. MB0 succeeds while DB1.DBW0 and Nope fail at
            // indexes 1 and 2.
            Assert.Equal(new object[] { 1, 2 }, (object[])Sim("read-area", "--items", "MB0,DB1.DBW0,Nope").At("error.details.failedIndexes"));
            // On write, one unroutable item refuses the whole batch. MB1 still reads 0 afterwards,
            // so MB1=9 was never written.
            Assert.Equal("PLCSIM_ADVANCED_INVALID_ARGUMENT", Sim("write-area", "--confirm", "true", "--items", "MB1=9,DB1.DBW0=3").At("error.code"));
            Assert.Equal(0, Field(Sim("read-area", "--items", "MB1").At("data.items"), 0, "value"));
        }

        [Fact]
        public void SessionStartHoldsTheInstanceUntilSessionStop()
        {
            // A session registers the instance and leaves it in Stop. A second start reports
            // already-running instead of starting another.
            var started = Sim("session-start", "--cpu-type", "CPU1515", "--confirm", "true");
            Assert.Equal("started", started.At("status"));
            Assert.Equal("Stop", started.At("data.instance.operatingState"));
            Assert.Equal("already-running", Sim("session-start", "--confirm", "true").At("status"));
            Assert.Equal("CPU1515", Sim("scan-status").At("data.cpuType"));

            var stopped = Sim("session-stop", "--confirm", "true");
            // Stopping is acknowledged by the session daemon, powers the instance off and
            // unregisters it, so the list is empty and a second stop finds no session.
            Assert.Equal(true, stopped.At("data.daemonAcknowledged"));
            Assert.Equal("Off", stopped.At("data.instance.operatingState"));
            Assert.Empty((object[])Sim("list-instances").At("data.instances"));
            Assert.Equal("PLCSIM_ADVANCED_SESSION_NOT_FOUND", Sim("session-stop", "--confirm", "true").At("error.code"));
        }

        [Fact]
        public void SessionDaemonReleasesTheInstanceOnExpiryAndReportsARefusedRegistration()
        {
            // 0.01 minutes is 0.6 seconds. The loop polls up to 50 times at 200 ms, about 10
            // seconds, waiting for the daemon to release the instance.
            Sim("session-start", "--expiry-minutes", "0.01", "--confirm", "true");
            for (var i = 0; i < 50 && ((object[])Sim("list-instances").At("data.instances")).Length > 0; i++) System.Threading.Thread.Sleep(200);
            Assert.Empty((object[])Sim("list-instances").At("data.instances"));

            // Registering PLC_1 first makes the session's own registration fail, and the runtime's
            // AlreadyExists message surfaces as PLCSIM_ADVANCED_SESSION_FAILED.
            Sim("register-instance", "--confirm", "true");
            var json = Sim("session-start", "--confirm", "true");
            Assert.Equal("PLCSIM_ADVANCED_SESSION_FAILED", json.At("error.code"));
            Assert.Equal("Error Code: -5, AlreadyExists", json.At("error.message"));
        }

        [Fact]
        public void PassThroughCommandsMakeTheRuntimeCallTheyName()
        {
            PoweredOn();
            Sim("run", "--confirm", "true");
            // The pull event targets hardware identifier 257 from hardware.txt after the CPU is
            // put into run. data.call names the runtime method that was invoked.
            var json = Sim("pull-or-plug-event", "--hardware-identifier", "257", "--event-type", "pull", "--confirm", "true");
            Assert.Equal(true, json.At("ok"));
            Assert.Equal("PullOrPlugEvent", json.At("data.call"));
        }
    }
}
