/*
 * Runs the bridge's S7 runtime commands over TCP against two separate PLC processes started once
 * per test class. S7PlcStandIns starts one serving PLC and one silent one, each on its own random
 * loopback address. It also picks a third address where nothing listens, and it kills both
 * processes when the class finishes. The tests probe all three addresses, then write and read
 * memory on the serving PLC. Each test uses its own addresses, so tests that share the PLC do not
 * overwrite each other's values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace EvdeVik.TiaOpennessBridge.Tests
{
    /// <summary>
    /// Two S7 PLC stand-ins on port 102 of random loopback addresses (so parallel runs never collide):
    /// one serving, one that accepts TCP and closes without answering.
    /// </summary>
    public sealed class S7PlcStandIns : IDisposable
    {
        private static readonly Random Pick = new Random();
        /// <summary>
        /// Plc and Silent are the addresses of the two started processes; Nothing is an address
        /// with no process started on it.
        /// </summary>
        public readonly string Plc, Silent, Nothing;
        private readonly Process plc, silent;

        public S7PlcStandIns()
        {
            (plc, Plc) = Start("--db 1:64");
            (silent, Silent) = Start("--mode silent");
            // Nothing is only an address, which gives the probe a target where TCP connect fails.
            Nothing = RandomLoopback();
        }

        /// <summary>
        /// The second octet is drawn from 1 to 254, so addresses never fall in 127.0.x.x; the last
        /// octet is 1 to 254.
        /// </summary>
        private static string RandomLoopback() => $"127.{Pick.Next(1, 255)}.{Pick.Next(0, 256)}.{Pick.Next(1, 255)}";

        private static (Process, string) Start(string options)
        {
            // Tries up to four times, picking a new address each time; the fourth failure throws
            // with the process's standard error.
            for (var attempt = 0; ; attempt++)
            {
                var ip = RandomLoopback();
                var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "S7PlcStandIn.exe");
                var arguments = $"--bind {ip} {options}";
                // On Windows the executable runs directly; elsewhere it runs under mono with its
                // path quoted as the first argument.
                var onWindows = Path.DirectorySeparatorChar == '\\';
                var process = Process.Start(new ProcessStartInfo(onWindows ? exe : "mono", onWindows ? arguments : $"\"{exe}\" {arguments}")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                });
                // The first output line must start with "listening"; an early exit yields null,
                // which is treated as an empty line and counts as a failed attempt.
                if ((process.StandardOutput.ReadLine() ?? "").StartsWith("listening")) return (process, ip);
                // The failed process is waited out before its standard error is read or another
                // address is tried.
                process.WaitForExit();
                if (attempt == 3) throw new InvalidOperationException("S7 stand-in did not start: " + process.StandardError.ReadToEnd());
            }
        }

        public void Dispose()
        {
            // Only the two started processes are killed; Nothing has none.
            foreach (var process in new[] { plc, silent })
            {
                process.Kill();
                process.WaitForExit();
            }
        }
    }

    public class S7RuntimeTests : IClassFixture<S7PlcStandIns>
    {
        private readonly S7PlcStandIns plcs;

        public S7RuntimeTests(S7PlcStandIns plcs)
        {
            this.plcs = plcs;
        }

        /// <summary>
        /// Pulls the "value" of each entry in data.items, in request order.
        /// </summary>
        private static object[] Values(Dictionary<string, object> json) => Array.ConvertAll((object[])json.At("data.items"), item => ((Dictionary<string, object>)item)["value"]);

        [Fact]
        public void ProbeNeedsTheWholeHandshakeNotJustTcp()
        {
            var (exit, alive) = Bridge.Run("s7-runtime-probe", "--ip", plcs.Plc, "--connection-type", "op");
            var silent = Bridge.Run("s7-runtime-probe", "--ip", plcs.Silent).Json;
            var nothing = Bridge.Run("s7-runtime-probe", "--ip", plcs.Nothing).Json;

            // The probe needs the full handshake, not just a TCP connection. Silent accepts TCP,
            // so tcpConnect is true, but it fails at the COTP connect stage. Nothing already fails
            // at tcp-connect.
            Assert.Equal(0, exit);
            Assert.Equal(true, alive.At("data.alive"));
            Assert.Equal("S7 stand-in CPU", alive.At("data.cpuInfo.moduleTypeName"));
            Assert.Equal("S7_NOT_ALIVE", silent.At("error.code"));
            Assert.Equal(true, silent.At("error.details.handshake.tcpConnect"));
            Assert.Equal("cotp-connect", silent.At("error.details.failedStage"));
            Assert.Equal("tcp-connect", nothing.At("error.details.failedStage"));
        }

        [Fact]
        public void WrittenValuesReadBackTyped()
        {
            // Writes a 16-bit INT to marker word 2, a REAL to output double word 4 and byte 0 of
            // data block 1.
            var write = Bridge.Run("s7-runtime-write", "--ip", plcs.Plc, "--confirm", "true", "--items", "MW2:INT=-1234,QD4:REAL=273.15,DB1.DBB0=195").Json;
            var read = Bridge.Run("s7-runtime-read", "--ip", plcs.Plc, "--items", "MW2:INT;QD4:REAL;DB1.DBB0;MB2").Json;

            Assert.Equal(3, write.At("data.written"));
            // MB2 is the high byte of MW2. -1234 is 0xFB2E as a 16-bit value, and its high byte
            // 0xFB is 251. The REAL is compared as the decimal 273.15.
            Assert.Equal(new object[] { -1234, 273.15m, 195, 251 }, Values(read));
        }

        [Fact]
        public void BitWriteMovesOnlyThatBit()
        {
            // Items apply in order. 165 is 10100101; setting bit 1 gives 10100111 (167), and
            // clearing bit 0 gives 10100110 (166).
            Bridge.Run("s7-runtime-write", "--ip", plcs.Plc, "--confirm", "true", "--items", "IB20=165,I20.1=true,I20.0=false");
            var read = Bridge.Run("s7-runtime-read", "--ip", plcs.Plc, "--items", "IB20").Json;

            Assert.Equal(new object[] { 166 }, Values(read));
        }

        [Fact]
        public void UnconfirmedOrMalformedWritesSendNothing()
        {
            var unconfirmed = Bridge.Run("s7-runtime-write", "--ip", plcs.Plc, "--items", "MB30=1").Json;
            // MW31:REAL is rejected, and the valid MB30=1 before it is not sent either, so the
            // whole list is validated before anything is written.
            var malformed = Bridge.Run("s7-runtime-write", "--ip", plcs.Plc, "--confirm", "true", "--items", "MB30=1,MW31:REAL=2").Json;
            var read = Bridge.Run("s7-runtime-read", "--ip", plcs.Plc, "--items", "MB30").Json;

            Assert.Equal("S7_CONFIRMATION_REQUIRED", unconfirmed.At("error.code"));
            Assert.Equal("S7_ADDRESS_INVALID", malformed.At("error.code"));
            // MB30 still reads 0, proving that neither the unconfirmed write nor the malformed
            // write reached the PLC.
            Assert.Equal(new object[] { 0 }, Values(read));
        }

        [Fact]
        public void FailureAfterALandedItemIsAPartialMutation()
        {
            // MB40 lands, DB9.DBB0 fails (the PLC was started with only "--db 1:64"), and MB41 is
            // never tried, giving notAttempted 1.
            var write = Bridge.Run("s7-runtime-write", "--ip", plcs.Plc, "--confirm", "true", "--items", "MB40=7,DB9.DBB0=1,MB41=8").Json;
            var read = Bridge.Run("s7-runtime-read", "--ip", plcs.Plc, "--items", "MB40,MB41,DB1.DBB64").Json;

            Assert.Equal("S7_WRITE_FAILED", write.At("error.code"));
            Assert.Equal(true, write.At("error.details.partialMutation"));
            Assert.Equal(1, write.At("error.details.notAttempted"));
            // Of MB40, MB41 and DB1.DBB64, only index 2 (DB1.DBB64) is reported as failed.
            Assert.Equal(new object[] { 2 }, (object[])read.At("error.details.failedIndexes"));
        }
    }
}
