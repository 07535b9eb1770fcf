/*
 * Runs s7-runtime-probe, s7-runtime-read and s7-runtime-write against one CPU. The IP, rack and
 * slot, the connection type, the write confirmation and every item are all checked before a
 * connection opens. After that, the single ConnectTo result code decides which handshake stages
 * passed. A probe ends with CPU info. A read or write passes the parsed items to Read or Write,
 * and both move each item through Transfer. The stage is the request's command name, so any
 * command other than probe or write is handled as a read. The finally block disconnects the client
 * on every path after it is created.
 */
using System;
using System.Collections.Generic;
using System.Net;
using EvdeVik.TiaOpennessBridge.Models;
using EvdeVik.TiaOpennessBridge.S7;
using Sharp7;

namespace EvdeVik.TiaOpennessBridge.Public {
    /// <summary>
    /// s7-runtime-probe / -read / -write against an S7 CPU over ISO-on-TCP (port 102) through Sharp7.
    /// Every call is handshake-gated: TCP connect, COTP connect confirm (0xD0) and the S7 setup
    /// communication ack (ROSCTR 0x03) must all succeed; an accepted TCP connection alone is not liveness.
    /// </summary>
    internal static class S7RuntimeCommands {
        /// <summary>
        /// Keys are matched case-insensitively, and the chosen constant is handed to
        /// SetConnectionType before connecting.
        /// </summary>
        private static readonly Dictionary<String, UInt16> ConnectionTypes = new Dictionary<String, UInt16>(StringComparer.OrdinalIgnoreCase) {
            { "pg", S7Client.CONNTYPE_PG }, { "op", S7Client.CONNTYPE_OP }, { "basic", S7Client.CONNTYPE_BASIC },
        };

        /// <summary>
        /// S7Address uppercases its area, so these uppercase keys match every address it produces.
        /// </summary>
        private static readonly Dictionary<String, Int32> AreaCodes = new Dictionary<String, Int32> {
            { "I", S7Consts.S7AreaPE }, { "Q", S7Consts.S7AreaPA }, { "M", S7Consts.S7AreaMK }, { "DB", S7Consts.S7AreaDB },
        };

        public static BridgeResult Run(BridgeCommandRequest request) {
            var stage = request.Command;
            var ip = request.Get("ip");
            // IPv6 is refused, and a missing ip becomes an empty string, which fails the parse.
            if (!IPAddress.TryParse(ip ?? String.Empty, out var parsedIp) || parsedIp.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) {
                return BridgeResult.Failure(stage, "S7_IP_REQUIRED", "--ip must be the IPv4 address of the S7 CPU.", new { ip });
            }
            // Missing rack or slot defaults to 0 and 1; a non-numeric or out-of-range value in
            // either gives the same single error.
            if (!Int32.TryParse(request.Get("rack") ?? "0", out var rack) || !Int32.TryParse(request.Get("slot") ?? "1", out var slot) || rack < 0 || rack > 7 || slot < 0 || slot > 31) {
                return BridgeResult.Failure(stage, "S7_RACK_SLOT_INVALID", "--rack must be 0..7 and --slot 0..31 (S7-1200/1500 normally 0/1).", new { rack = request.Get("rack"), slot = request.Get("slot") });
            }
            var typeName = (request.Get("connection-type") ?? "pg").Trim().ToLowerInvariant();
            if (!ConnectionTypes.TryGetValue(typeName, out var connectionType)) {
                return BridgeResult.Failure(stage, "S7_CONNECTION_TYPE_INVALID", "--connection-type must be pg, op or basic.", new { connectionType = typeName });
            }
            var target = new { ip, port = 102, rack, slot, connectionType = typeName };
            var writing = stage == "s7-runtime-write";
            // Only a value that Boolean.TryParse reads as true (for example "true" or "True")
            // passes; a missing value or "yes" refuses. This is checked before items are parsed.
            if (writing && !(Boolean.TryParse(request.Get("confirm"), out var confirmed) && confirmed)) {
                return BridgeResult.Failure(stage, "S7_CONFIRMATION_REQUIRED", "Writing PLC memory can move real outputs and requires confirm=true.", new { required = "confirm=true" });
            }
            // For reads, data stays null; for writes, it holds the already encoded bytes.
            var items = new List<(S7Address address, Byte[] data)>();
            if (stage != "s7-runtime-probe") {
                var texts = S7Address.SplitItems(request.Get("items"));
                if (texts.Length == 0) {
                    return BridgeResult.Failure(stage, "S7_ITEMS_REQUIRED", writing ? "--items needs ADDRESS=VALUE assignments, e.g. MW52:INT=777,M0.1=true." : "--items needs absolute addresses, e.g. MW52:INT,M0.1,DB1.DBD4:REAL.");
                }
                // Every item is parsed (and encoded) before the connection opens, so a malformed item moves nothing.
                var errors = new List<Object>();
                for (var i = 0; i < texts.Length; i++) {
                    S7Address address;
                    Byte[] data = null;
                    String error;
                    // A write item must be ADDRESS=VALUE with a value that encodes for its type; a
                    // read item is only an address.
                    if (writing ? S7Address.TryParseAssignment(texts[i], out address, out data, out error) : S7Address.TryParse(texts[i], out address, out error)) {
                        items.Add((address, data));
                    } else {
                        errors.Add(new { index = i, item = texts[i], error });
                    }
                }
                if (errors.Count > 0) {
                    return BridgeResult.Failure(stage, "S7_ADDRESS_INVALID", "Item(s) not accepted; nothing was sent to the PLC.", new { errors });
                }
            }
            var client = new S7Client();
            client.SetConnectionType(connectionType);
            try {
                var code = client.ConnectTo(ip, rack, slot);
                // All three flags come from one code. errTCPConnectionFailed clears all of them,
                // and errIsoConnect keeps only tcpConnect. Any other nonzero code keeps TCP and
                // COTP and fails setup. For example, errIsoConnect gives failedStage cotp-connect.
                var handshake = new {
                    tcpConnect = code != S7Consts.errTCPConnectionFailed,
                    cotpConnectConfirm = code != S7Consts.errTCPConnectionFailed && code != S7Consts.errIsoConnect,
                    setupCommunicationAck = code == 0,
                };
                if (code != 0) {
                    var failedStage = !handshake.tcpConnect ? "tcp-connect" : !handshake.cotpConnectConfirm ? "cotp-connect" : "setup-communication";
                    return BridgeResult.Failure(stage, stage == "s7-runtime-probe" ? "S7_NOT_ALIVE" : "S7_CONNECT_FAILED",
                        $"No S7 answer from {ip}:102 at {failedStage}: {client.ErrorText(code)}.", new { target, alive = false, failedStage, handshake });
                }
                if (stage == "s7-runtime-probe") {
                    var info = new S7Client.S7CpuInfo();
                    // A failed CPU info call does not fail the probe: cpuInfo is null and
                    // cpuInfoError carries the text.
                    var infoCode = client.GetCpuInfo(ref info);
                    return BridgeResult.Success(stage, new {
                        target, alive = true, handshake, pduLength = client.PduSizeNegotiated,
                        cpuInfo = infoCode != 0 ? null : new { moduleTypeName = info.ModuleTypeName, serialNumber = info.SerialNumber, asName = info.ASName, moduleName = info.ModuleName, copyright = info.Copyright },
                        cpuInfoError = infoCode != 0 ? client.ErrorText(infoCode) : null,
                    });
                }
                return writing ? Write(client, stage, target, items) : Read(client, stage, target, items);
            } finally {
                // Also runs after a failed ConnectTo and after every return inside the try.
                client.Disconnect();
            }
        }

        /// <summary>
        /// Every item is attempted even after a failure, so one bad item does not hide the others;
        /// each gets a fresh buffer of its Size.
        /// </summary>
        private static BridgeResult Read(S7Client client, String stage, Object target, List<(S7Address address, Byte[] data)> items) {
            var results = new List<Object>();
            var failedIndexes = new List<Int32>();
            foreach (var (address, _) in items) {
                var buffer = new Byte[address.Size];
                var code = Transfer(client, address, buffer, false);
                if (code != 0) {
                    // results.Count before the add is this item's index, so failedIndexes point
                    // into items.
                    failedIndexes.Add(results.Count);
                }
                results.Add(new { address = address.Text, type = address.Type, ok = code == 0, value = code == 0 ? address.Decode(buffer) : null, error = code == 0 ? null : client.ErrorText(code) });
            }
            return failedIndexes.Count == 0
                ? BridgeResult.Success(stage, new { target, items = results, failedIndexes })
                : BridgeResult.Failure(stage, "S7_READ_FAILED", $"{failedIndexes.Count} of {items.Count} item(s) could not be read.", new { target, items = results, failedIndexes });
        }

        // S7 writes are not transactional: items go in order and the first failure stops the rest.
        private static BridgeResult Write(S7Client client, String stage, Object target, List<(S7Address address, Byte[] data)> items) {
            var results = new List<Object>();
            foreach (var (address, data) in items) {
                var code = Transfer(client, address, data, true);
                // The value reported is decoded from the bytes being sent, not read back from the
                // PLC.
                results.Add(new { address = address.Text, type = address.Type, value = address.Decode(data), ok = code == 0, error = code == 0 ? null : client.ErrorText(code) });
                if (code != 0) {
                    // The index of the failing item equals the number written before it. With
                    // three items and the second refused: written 1, notAttempted 1,
                    // partialMutation true.
                    var written = results.Count - 1;
                    return BridgeResult.Failure(stage, "S7_WRITE_FAILED", $"Item {written} ({address.Text}) was refused: {client.ErrorText(code)}." + (written > 0 ? $" The {written} item(s) before it were already written." : " Nothing was written."),
                        new { target, items = results, failedIndex = written, written, notAttempted = items.Count - written - 1, partialMutation = written > 0 });
                }
            }
            return BridgeResult.Success(stage, new { target, items = results, written = items.Count, partialMutation = false });
        }

        // A bit moves alone: WordLen bit at the byte*8+bit address; anything else as bytes at the byte offset.
        private static Int32 Transfer(S7Client client, S7Address address, Byte[] buffer, Boolean write) {
            var area = AreaCodes[address.Area];
            // For example, M0.1 starts at bit 1 with size 1 and bit WordLen, while MW52 starts at
            // byte 52 and moves 2 bytes.
            var start = address.IsBit ? address.BitAddress : address.ByteOffset;
            var wordLen = address.IsBit ? S7Consts.S7WLBit : S7Consts.S7WLByte;
            return write
                ? client.WriteArea(area, address.DbNumber, start, address.Size, wordLen, buffer)
                : client.ReadArea(area, address.DbNumber, start, address.Size, wordLen, buffer);
        }
    }
}
