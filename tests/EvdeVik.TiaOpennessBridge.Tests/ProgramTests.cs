/*
 * Checks how the bridge handles the command line before any portal work. It echoes unknown
 * commands with their options and arguments, lists its command contract, and refuses guarded
 * commands whose confirmation flags are missing or not exactly "true". These tests call Bridge.Run
 * without a state dictionary.
 */
using System.Collections.Generic;
using Xunit;

namespace EvdeVik.TiaOpennessBridge.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void UnknownCommandExits64AndEchoesBothOptionFormsWithSecretsMasked()
        {
            // The command is padded and mixed-case, and options come in both the "--name value"
            // and the "--name=value" form.
            var (exit, json) = Bridge.Run("  No-Such-Command ", "--tia-version", "V18", "--password=hunter2", "positional");

            Assert.Equal(64, exit);
            Assert.Equal("BRIDGE_UNKNOWN_COMMAND", json.At("error.code"));
            // The echoed command is trimmed and lower-cased.
            Assert.Equal("no-such-command", json.At("error.details.echoedRequest.command"));
            Assert.Equal("V18", json.At("error.details.echoedRequest.options.tia-version"));
            // The password value is echoed masked as "***", never as given.
            Assert.Equal("***", json.At("error.details.echoedRequest.options.password"));
            Assert.Equal(new object[] { "positional" }, (object[])json.At("error.details.echoedRequest.arguments"));
            Assert.Contains("commands", (object[])json.At("error.details.commands"));
        }

        [Fact]
        public void CommandsPrintsTheContractIncludingUndescribedPlcsimCommands()
        {
            var (exit, json) = Bridge.Run("commands");

            Assert.Equal(0, exit);
            var names = (object[])json.At("data.commands");
            Assert.Contains("download-to-device", names);
            Assert.Contains("plcsim-advanced-memory-reset", names);
            // The contract is expected to list more than 100 capabilities.
            Assert.True(((object[])json.At("data.capabilities")).Length > 100);
        }

        [Fact]
        public void SingleFlagGuardRefusesWithoutConfirm()
        {
            // "yes" does not count as confirmation; only "true" does.
            var (exit, json) = Bridge.Run("go-online", "--confirm", "yes");

            Assert.Equal(2, exit);
            Assert.Equal("TIA_CONFIRMATION_REQUIRED", json.At("error.code"));
            Assert.Equal("confirm=true", json.At("error.details.required"));
            // The adapter id is still "not-selected", so the guard refuses before any adapter is
            // chosen.
            Assert.Equal("not-selected", json.At("runtime.adapterId"));
        }

        [Fact]
        public void DoubleFlagGuardNamesOnlyTheMissingFlag()
        {
            // download-to-device needs both confirm and download-confirm; only the one that is
            // missing is reported.
            var (exit, json) = Bridge.Run("download-to-device", "--confirm", "true");

            Assert.Equal(2, exit);
            Assert.Equal("TIA_DOWNLOAD_CONFIRMATION_REQUIRED", json.At("error.code"));
            Assert.Equal("download-confirm=true", json.At("error.details.missing"));
            Assert.Equal(new object[] { "download-confirm" }, (object[])json.At("error.details.missingFlags"));
        }
    }
}
