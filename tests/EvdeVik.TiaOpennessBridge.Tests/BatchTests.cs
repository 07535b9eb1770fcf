/*
 * Exercises the bridge's batch command by running it through PortalAndProjectTests.Run with
 * "batch" placed before the test's options. Most tests pass a null state and get a fresh one from
 * the shared EngineeringHost fixture. Tests that need a project create it on a state first and
 * then pass that same state to the batch, so its operations find the project. The assertions cover
 * refusals before anything runs, per-operation refusals reported as TIA_BATCH_PARTIAL, a
 * successful three-step batch with its ledger file, and whether the batch stops after a failing
 * operation.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace EvdeVik.TiaOpennessBridge.Tests
{
    public class BatchTests : IClassFixture<EngineeringHost>
    {
        /// <summary>
        /// Fixture shared by every test in the class; it supplies fresh state dictionaries, folders
        /// and the root directory where the ledger file is placed.
        /// </summary>
        private readonly EngineeringHost _host;

        public BatchTests(EngineeringHost host)
        {
            _host = host;
        }

        /// <summary>
        /// Runs the bridge with "batch" followed by the given arguments; a null state is replaced
        /// by a fresh one from the host.
        /// </summary>
        private (int ExitCode, Dictionary<string, object> Json) Batch(Dictionary<string, string> state, params string[] args)
        {
            return PortalAndProjectTests.Run(state ?? _host.NewState(), new[] { "batch" }.Concat(args).ToArray());
        }

        /// <summary>
        /// Each case is refused before any operation runs: no --operations option, an empty array,
        /// JSON cut off mid-object, and a batch-defaults object that sets confirm.
        /// </summary>
        [Theory]
        [InlineData("TIA_BATCH_NO_OPERATIONS")]
        [InlineData("TIA_BATCH_NO_OPERATIONS", "--operations", "[]")]
        [InlineData("TIA_BATCH_BAD_JSON", "--operations", "[{\"command\":")]
        [InlineData("TIA_BATCH_DEFAULT_NOT_ALLOWED", "--operations", "[{\"command\":\"list-devices\"}]", "--batch-defaults", "{\"confirm\":true}")]
        public void ABatchThatCannotStartIsRefusedWhole(string code, params string[] args)
        {
            var (exit, json) = Batch(null, args);

            Assert.Equal(2, exit);
            Assert.Equal(code, json.At("error.code"));
        }

        [Fact]
        public void MoreThan200OperationsAreRefused()
        {
            // 201 copies of one operation, one more than the limit in the test's name; the error
            // details must report the count as 201.
            var operations = "[" + string.Join(",", Enumerable.Repeat("{\"command\":\"list-devices\"}", 201)) + "]";

            var (exit, json) = Batch(null, "--operations", operations);

            Assert.Equal(2, exit);
            Assert.Equal("TIA_BATCH_TOO_MANY_OPERATIONS", json.At("error.code"));
            Assert.Equal(201, json.At("error.details.count"));
        }

        /// <summary>
        /// Each case pairs one operation with a fragment of the per-row error: a nested batch, a
        /// pid option, and a project-match that differs from the batch's.
        /// </summary>
        [Theory]
        [InlineData("{\"command\":\"batch\"}", "nested batch")]
        [InlineData("{\"command\":\"list-devices\",\"options\":{\"pid\":42}}", "'pid'/'start-new'")]
        [InlineData("{\"command\":\"list-devices\",\"options\":{\"project-match\":\"Other\"}}", "different from the batch-level project-match")]
        public void AnOperationThatWouldLeaveTheSharedSessionIsRefused(string operation, string reason)
        {
            // The batch-level --project-match Plant gives the third case something to differ from.
            var (exit, json) = Batch(null, "--operations", "[" + operation + "]", "--project-match", "Plant");

            Assert.Equal(2, exit);
            Assert.Equal("TIA_BATCH_PARTIAL", json.At("error.code"));
            // Exactly one row is expected because one operation was sent, and its result is null
            // because the operation was refused rather than run.
            var row = (Dictionary<string, object>)((object[])json.At("error.details.operations")).Single();
            Assert.Contains(reason, (string)row["error"]);
            Assert.Null(row["result"]);
        }

        [Fact]
        public void ABatchRunsItsOperationsOnOneAttachAndKeepsTheLedger()
        {
            var state = _host.NewState();
            PortalAndProjectTests.Run(state, "create-project", "--target-directory", _host.Folder("batch"), "--project-name", "Batched", "--confirm", "true");
            var ledger = Path.Combine(_host.Root, "ledger.json");

            // The operations run in order: add a PLC, list devices, save; the result indexes below
            // follow that order.
            var (exit, json) = Batch(state, "--ops-ledger", ledger, "--operations",
                "[{\"command\":\"add-network-device\",\"options\":{\"type-identifier\":\"OrderNumber:6ES7 511-1AK02-0AB0/V2.8\",\"device-name\":\"PLC_B\",\"confirm\":true}}," +
                "{\"command\":\"list-devices\"},{\"command\":\"save\",\"options\":{\"confirm\":true}}]");

            Assert.Equal(0, exit);
            var results = ((object[])json.At("data.operations")).Cast<Dictionary<string, object>>().Select(row => (Dictionary<string, object>)row["result"]).ToArray();
            // results[1] is the list-devices result, which must hold exactly one device, the PLC_B
            // just added.
            Assert.Equal("PLC_B", ((object[])results[1].At("data.devices")).Cast<Dictionary<string, object>>().Single()["device_name"]);
            Assert.Equal("False", results[2].At("data.project.IsModified"));
            // The ledger file written by --ops-ledger holds one entry per operation, and each of
            // the three must have status "ok".
            var entries = (object[])((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(ledger))).At("operations");
            Assert.Equal(new object[] { "ok", "ok", "ok" }, entries.Select(entry => ((Dictionary<string, object>)entry)["status"]));
        }

        [Theory]
        [InlineData("true", 2)]
        [InlineData("false", 1)]
        public void AFailedOperationStopsTheBatchUnlessContinueOnError(string continueOnError, int completed)
        {
            var state = _host.NewState();
            PortalAndProjectTests.Run(state, "create-project", "--target-directory", _host.Folder("batch-" + continueOnError), "--project-name", "Partial", "--confirm", "true");

            // The first operation is a save with no options, which the test expects to fail.
            // completedOperations counts the failed save as well: 1 when the batch stops after it,
            // and 2 when get-project-status also runs.
            var (exit, json) = Batch(state, "--continue-on-error", continueOnError, "--operations", "[{\"command\":\"save\"},{\"command\":\"get-project-status\"}]");

            Assert.Equal(2, exit);
            Assert.Equal("TIA_BATCH_PARTIAL", json.At("error.code"));
            Assert.Equal(completed, json.At("error.details.completedOperations"));
        }
    }
}
