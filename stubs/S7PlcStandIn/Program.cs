// Stand-in for an S7 PLC reached over ISO-on-TCP (port 102): a plain loopback server that keeps its own
// I/Q/M/DB memory and answers COTP connect, S7 setup communication, read var, write var and the
// CPU-info read (SZL 0x001C). "--mode silent" accepts TCP and closes without answering, like a port-102
// listener that is not a PLC.
// Usage: S7PlcStandIn [--bind 127.0.0.1] [--port 102] [--mode serve|silent] [--db 1:256,2:64] [--name PLC_1] [--module-type TEXT]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

internal static class Program
{
    private static readonly Dictionary<int, byte[]> Areas = new Dictionary<int, byte[]>();   // 0x81 I, 0x82 Q, 0x83 M
    private static readonly Dictionary<int, byte[]> Blocks = new Dictionary<int, byte[]>();  // DB number -> bytes
    private static readonly object Gate = new object();
    private static string name = "PLC_1", moduleType = "S7 stand-in CPU", serial;

    private static int Main(string[] args)
    {
        var options = new Dictionary<string, string>();
        for (var i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
        string Option(string key, string fallback) => options.TryGetValue(key, out var value) ? value : fallback;
        var port = int.Parse(Option("port", "102"));
        name = Option("name", name);
        moduleType = Option("module-type", moduleType);
        serial = "SI-" + port.ToString("D5");
        foreach (var area in new[] { 0x81, 0x82, 0x83 }) Areas[area] = new byte[1024];
        // Any DB listed with --db can be read and written here without further checks; S7-1200 and
        // S7-1500 CPUs refuse such PUT/GET access unless their configuration permits it and the DB
        // does not use optimized block access.
        foreach (var db in Option("db", "1:256").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = db.Split(':');
            Blocks[int.Parse(parts[0])] = new byte[int.Parse(parts[1])];
        }
        var silent = Option("mode", "serve") == "silent";
        var listener = new TcpListener(IPAddress.Parse(Option("bind", "127.0.0.1")), port);
        listener.Start();
        Console.WriteLine("listening " + listener.LocalEndpoint + (silent ? " silent" : ""));
        while (true)
        {
            var client = listener.AcceptTcpClient();
            if (silent) { client.Close(); continue; }
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    private static void Serve(TcpClient client)
    {
        using (client)
        using (var stream = client.GetStream())
        {
            try
            {
                while (true)
                {
                    var header = Read(stream, 4);
                    var tpdu = Read(stream, (header[2] << 8 | header[3]) - 4);
                    byte[] answer;
                    // The connection request is confirmed whatever destination TSAP it carries, so
                    // any rack, slot or connection type connects; a real S7 CPU refuses a
                    // connection request whose TSAP does not address it.
                    if (tpdu[1] == 0xE0)
                    {
                        // Connection confirm: our reference, the caller's reference, class 0, the CR's parameters echoed.
                        answer = new byte[] { (byte)tpdu[0], 0xD0, tpdu[4], tpdu[5], 0, 1, 0 }.Concat(tpdu.Skip(7)).ToArray();
                    }
                    else if (tpdu[1] == 0xF0)
                    {
                        var reply = Answer(tpdu.Skip(1 + tpdu[0]).ToArray());
                        if (reply == null) return;
                        answer = new byte[] { 0x02, 0xF0, 0x80 }.Concat(reply).ToArray();
                    }
                    else return;
                    var length = answer.Length + 4;
                    var packet = new byte[] { 0x03, 0, (byte)(length >> 8), (byte)length }.Concat(answer).ToArray();
                    stream.Write(packet, 0, packet.Length);
                }
            }
            catch (Exception) { }
        }
    }

    private static byte[] Answer(byte[] pdu)
    {
        if (pdu.Length < 10 || pdu[0] != 0x32) return null;
        var parameters = pdu.Skip(10).Take(pdu[6] << 8 | pdu[7]).ToArray();
        var data = pdu.Skip(10 + parameters.Length).ToArray();
        if (pdu[1] == 0x07) return CpuInfo(pdu, parameters, data);
        if (pdu[1] != 0x01) return null;
        switch (parameters[0])
        {
            case 0xF0:
                var size = Math.Min(parameters[6] << 8 | parameters[7], 480);
                return AckData(pdu, new byte[] { 0xF0, 0, 0, 1, 0, 1, (byte)(size >> 8), (byte)size }, new byte[0]);
            case 0x04:
            case 0x05:
                var results = new List<byte>();
                var offset = 0;
                for (var i = 0; i < parameters[1]; i++)
                {
                    var item = parameters.Skip(2 + i * 12).Take(12).ToArray();
                    lock (Gate)
                    {
                        if (parameters[0] == 0x04) results.AddRange(ReadItem(item, i == parameters[1] - 1));
                        else results.Add(WriteItem(item, data, ref offset));
                    }
                }
                return AckData(pdu, new[] { parameters[0], parameters[1] }, results.ToArray());
            default:
                return AckData(pdu, parameters.Take(2).ToArray(), new byte[0], 0x81, 0x04);
        }
    }

    // Locates the item's bytes in memory; the return code is 0xFF, 0x0A (no such area/DB) or 0x05 (out of range).
    private static byte Locate(byte[] item, out byte[] memory, out int start, out int count)
    {
        var bit = item[3] == 0x01;
        count = bit ? 1 : item[4] << 8 | item[5];
        var address = item[9] << 16 | item[10] << 8 | item[11];
        start = address >> 3;
        memory = item[8] == 0x84 ? (Blocks.TryGetValue(item[6] << 8 | item[7], out var block) ? block : null) : (Areas.TryGetValue(item[8], out var area) ? area : null);
        if (memory == null) return 0x0A;
        if (item[3] != 0x01 && item[3] != 0x02) return 0x06;
        return start + count <= memory.Length ? (byte)0xFF : (byte)0x05;
    }

    private static byte[] ReadItem(byte[] item, bool last)
    {
        var code = Locate(item, out var memory, out var start, out var count);
        if (code != 0xFF) return new byte[] { code, 0, 0, 0 };
        var bit = item[3] == 0x01;
        var value = bit ? new[] { (byte)(memory[start] >> (item[11] & 7) & 1) } : memory.Skip(start).Take(count).ToArray();
        var bits = bit ? 1 : count * 8;
        var result = new byte[] { 0xFF, (byte)(bit ? 0x03 : 0x04), (byte)(bits >> 8), (byte)bits }.Concat(value);
        return (last || value.Length % 2 == 0 ? result : result.Concat(new byte[1])).ToArray();
    }

    private static byte WriteItem(byte[] item, byte[] data, ref int offset)
    {
        var length = data[offset + 2] << 8 | data[offset + 3];
        var bytes = data[offset + 1] == 0x09 ? length : (length + 7) / 8;
        var value = data.Skip(offset + 4).Take(bytes).ToArray();
        offset += 4 + bytes + bytes % 2;
        var code = Locate(item, out var memory, out var start, out var count);
        if (code != 0xFF) return code;
        if (value.Length != count) return 0x07;
        if (item[3] == 0x01)
        {
            var mask = (byte)(1 << (item[11] & 7));
            memory[start] = (byte)((value[0] & 1) != 0 ? memory[start] | mask : memory[start] & ~mask);
        }
        else Array.Copy(value, 0, memory, start, count);
        return 0xFF;
    }

    // User data, CPU functions / read SZL: 0x001C (component identification) from this stand-in's own names.
    private static byte[] CpuInfo(byte[] pdu, byte[] parameters, byte[] data)
    {
        var szl = data.Length >= 8 ? data[4] << 8 | data[5] : 0;
        var response = new byte[] { 0x00, 0x01, 0x12, 0x08, 0x12, 0x84, parameters.Length > 6 ? parameters[6] : (byte)1, 0x01, 0, 0, 0, 0 };
        byte[] body;
        if (parameters.Length < 8 || parameters[5] != 0x44 || szl != 0x001C) body = new byte[] { 0x0A, 0x00, 0x00, 0x00 };
        else
        {
            var records = new[] { (1, name), (2, name), (4, "stand-in, no copyright"), (5, serial), (7, moduleType) }
                .SelectMany(r => new[] { (byte)0, (byte)r.Item1 }.Concat(Encoding.ASCII.GetBytes(r.Item2.PadRight(32, '\0').Substring(0, 32)))).ToArray();
            var list = new byte[] { 0x00, 0x1C, 0x00, 0x00, 0x00, 34, 0x00, 5 }.Concat(records).ToArray();
            body = new byte[] { 0xFF, 0x09, (byte)(list.Length >> 8), (byte)list.Length }.Concat(list).ToArray();
        }
        return new byte[] { 0x32, 0x07, 0, 0, pdu[4], pdu[5], 0, (byte)response.Length, (byte)(body.Length >> 8), (byte)body.Length }
            .Concat(response).Concat(body).ToArray();
    }

    private static byte[] AckData(byte[] job, byte[] parameters, byte[] data, byte errorClass = 0, byte errorCode = 0)
    {
        return new byte[] { 0x32, 0x03, 0, 0, job[4], job[5], (byte)(parameters.Length >> 8), (byte)parameters.Length,
            (byte)(data.Length >> 8), (byte)data.Length, errorClass, errorCode }.Concat(parameters).Concat(data).ToArray();
    }

    private static byte[] Read(System.IO.Stream stream, int count)
    {
        var buffer = new byte[count];
        for (var read = 0; read < count;)
        {
            var n = stream.Read(buffer, read, count - read);
            if (n <= 0) throw new System.IO.EndOfStreamException();
            read += n;
        }
        return buffer;
    }
}
