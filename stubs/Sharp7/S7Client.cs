// Replacement for the Sharp7 S7 client library (the package registry does not serve it): only the
// members the bridge calls, speaking ISO-on-TCP (RFC 1006 TPKT + COTP) and S7 communication itself.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Sharp7
{
    /// <summary>
    /// The error codes here are this stub's own small numbers; Sharp7 gives its errors other
    /// numeric values, so a code from this client should be matched by its constant name rather
    /// than by its number.
    /// </summary>
    public static class S7Consts
    {
        public const int S7AreaPE = 0x81, S7AreaPA = 0x82, S7AreaMK = 0x83, S7AreaDB = 0x84;
        public const int S7WLBit = 0x01, S7WLByte = 0x02;

        public const int errTCPConnectionFailed = 0x01, errTCPDataReceive = 0x02, errIsoConnect = 0x03, errIsoNegotiatingPDU = 0x04,
            errCliNotConnected = 0x05, errCliSizeOverPDU = 0x06, errCliAddressOutOfRange = 0x07, errCliItemNotAvailable = 0x08,
            errCliInvalidDataType = 0x09, errCliFunctionRefused = 0x0A, errCliInvalidPlcAnswer = 0x0B;
    }

    public class S7Client
    {
        public const ushort CONNTYPE_PG = 0x01, CONNTYPE_OP = 0x02, CONNTYPE_BASIC = 0x03;

        public struct S7CpuInfo
        {
            public string ModuleTypeName, SerialNumber, ASName, Copyright, ModuleName;
        }

        private const int Port = 102, ConnectTimeout = 3000, ReceiveTimeout = 2000;
        private TcpClient tcp;
        private NetworkStream stream;
        private ushort connectionType = CONNTYPE_PG;
        private ushort pduReference;

        public int PduSizeNegotiated { get; private set; }
        public bool Connected => tcp != null && tcp.Connected && PduSizeNegotiated > 0;

        public void SetConnectionType(ushort type) => connectionType = type;

        /// <summary>TCP connect, then COTP connection request (confirm 0xD0), then S7 setup communication (ack data).</summary>
        public int ConnectTo(string address, int rack, int slot)
        {
            Disconnect();
            tcp = new TcpClient { NoDelay = true, ReceiveTimeout = ReceiveTimeout, SendTimeout = ReceiveTimeout };
            try
            {
                var pending = tcp.BeginConnect(address, Port, null, null);
                if (!pending.AsyncWaitHandle.WaitOne(ConnectTimeout)) return Fail(S7Consts.errTCPConnectionFailed);
                tcp.EndConnect(pending);
                stream = tcp.GetStream();
            }
            catch (Exception) { return Fail(S7Consts.errTCPConnectionFailed); }
            // COTP CR: class 0, TPDU size 1024, source TSAP 0x0100, destination TSAP = connection type / rack*32+slot.
            var request = new byte[] { 0x03, 0, 0, 22, 17, 0xE0, 0, 0, 0, 1, 0, 0xC0, 1, 0x0A, 0xC1, 2, 1, 0, 0xC2, 2, (byte)connectionType, (byte)(rack * 0x20 + slot) };
            var confirm = Send(request) ? ReceiveTpkt() : null;
            if (confirm == null || confirm.Length < 6 || confirm[5] != 0xD0) return Fail(S7Consts.errIsoConnect);
            var setup = Exchange(Job(new byte[] { 0xF0, 0, 0, 1, 0, 1, 0x01, 0xE0 }, new byte[0]));
            if (setup == null || setup.Length < 20 || setup[1] != 0x03 || setup[10] != 0 || setup[11] != 0 || setup[12] != 0xF0) return Fail(S7Consts.errIsoNegotiatingPDU);
            PduSizeNegotiated = setup[18] << 8 | setup[19];
            return 0;
        }

        public void Disconnect()
        {
            tcp?.Close();
            tcp = null;
            stream = null;
            PduSizeNegotiated = 0;
        }

        public int ReadArea(int area, int dbNumber, int start, int amount, int wordLen, byte[] buffer)
        {
            if (!Connected) return S7Consts.errCliNotConnected;
            // Sharp7 splits a read larger than one PDU into several requests, but this stub
            // refuses it with errCliSizeOverPDU; at a negotiated PDU of 480 bytes, at most 480 -
            // 18 = 462 bytes can be read per call.
            if (amount + 18 > PduSizeNegotiated) return S7Consts.errCliSizeOverPDU;
            var reply = Exchange(Job(Concat(new byte[] { 0x04, 1 }, Item(area, dbNumber, start, amount, wordLen)), new byte[0]));
            var error = ItemError(reply, 0x04);
            if (error != 0) return error;
            Array.Copy(reply, 18, buffer, 0, Math.Min(amount, reply.Length - 18));
            return 0;
        }

        public int WriteArea(int area, int dbNumber, int start, int amount, int wordLen, byte[] buffer)
        {
            if (!Connected) return S7Consts.errCliNotConnected;
            // Sharp7 also sends an oversize write in several chunks, while this stub returns
            // errCliSizeOverPDU once amount exceeds the PDU size minus 28, which is 452 bytes at a
            // 480-byte PDU.
            if (amount + 28 > PduSizeNegotiated) return S7Consts.errCliSizeOverPDU;
            var bits = wordLen == S7Consts.S7WLBit ? amount : amount * 8;
            var data = Concat(new byte[] { 0, (byte)(wordLen == S7Consts.S7WLBit ? 0x03 : 0x04), (byte)(bits >> 8), (byte)bits }, Slice(buffer, 0, amount));
            return ItemError(Exchange(Job(Concat(new byte[] { 0x05, 1 }, Item(area, dbNumber, start, amount, wordLen)), data)), 0x05);
        }

        /// <summary>Reads the component identification list (SZL 0x001C) through a CPU-functions user-data request.</summary>
        public int GetCpuInfo(ref S7CpuInfo info)
        {
            if (!Connected) return S7Consts.errCliNotConnected;
            var reference = ++pduReference;
            var request = new byte[] { 0x32, 0x07, 0, 0, (byte)(reference >> 8), (byte)reference, 0, 8, 0, 8,
                0x00, 0x01, 0x12, 0x04, 0x11, 0x44, 0x01, 0x00, 0xFF, 0x09, 0x00, 0x04, 0x00, 0x1C, 0x00, 0x00 };
            var reply = Exchange(request);
            if (reply == null) return S7Consts.errTCPDataReceive;
            var parameters = reply.Length >= 10 ? reply[6] << 8 | reply[7] : 0;
            var data = 10 + parameters;
            if (reply[1] != 0x07 || parameters < 12 || reply.Length < data + 12 || reply[10 + 10] != 0 || reply[10 + 11] != 0) return S7Consts.errCliInvalidPlcAnswer;
            if (reply[data] != 0xFF) return S7Consts.errCliItemNotAvailable;
            int recordLength = reply[data + 8] << 8 | reply[data + 9], count = reply[data + 10] << 8 | reply[data + 11];
            for (var i = 0; i < count && recordLength >= 2; i++)
            {
                var at = data + 12 + i * recordLength;
                if (at + recordLength > reply.Length) return S7Consts.errCliInvalidPlcAnswer;
                var text = Encoding.ASCII.GetString(reply, at + 2, recordLength - 2).TrimEnd('\0', ' ');
                switch (reply[at] << 8 | reply[at + 1])
                {
                    case 1: info.ASName = text; break;
                    case 2: info.ModuleName = text; break;
                    case 4: info.Copyright = text; break;
                    case 5: info.SerialNumber = text; break;
                    case 7: info.ModuleTypeName = text; break;
                }
            }
            return 0;
        }

        public string ErrorText(int error)
        {
            switch (error)
            {
                case 0: return "OK";
                case S7Consts.errTCPConnectionFailed: return "TCP : Connection failed";
                case S7Consts.errTCPDataReceive: return "TCP : Data receive error";
                case S7Consts.errIsoConnect: return "ISO : Connection error (no COTP connection confirm)";
                case S7Consts.errIsoNegotiatingPDU: return "ISO : Error negotiating the PDU (no setup communication ack)";
                case S7Consts.errCliNotConnected: return "CLI : Client not connected";
                case S7Consts.errCliSizeOverPDU: return "CPU : Data size exceeds the PDU";
                case S7Consts.errCliAddressOutOfRange: return "CPU : Address out of range";
                case S7Consts.errCliItemNotAvailable: return "CPU : Item not available";
                case S7Consts.errCliInvalidDataType: return "CPU : Invalid data type or size";
                case S7Consts.errCliFunctionRefused: return "CPU : Function refused by the CPU";
                case S7Consts.errCliInvalidPlcAnswer: return "CLI : Invalid PLC answer";
                default: return "CLI : Unknown error (0x" + error.ToString("X") + ")";
            }
        }

        private int Fail(int error)
        {
            Disconnect();
            return error;
        }

        // Variable specification: syntax id 0x10, transport size, count, DB, area, 24-bit bit address.
        private static byte[] Item(int area, int dbNumber, int start, int amount, int wordLen)
        {
            var address = wordLen == S7Consts.S7WLBit ? start : start * 8;
            return new byte[] { 0x12, 0x0A, 0x10, (byte)wordLen, (byte)(amount >> 8), (byte)amount, (byte)(dbNumber >> 8), (byte)dbNumber,
                (byte)area, (byte)(address >> 16), (byte)(address >> 8), (byte)address };
        }

        private byte[] Job(byte[] parameters, byte[] data)
        {
            var reference = ++pduReference;
            var header = new byte[] { 0x32, 0x01, 0, 0, (byte)(reference >> 8), (byte)reference,
                (byte)(parameters.Length >> 8), (byte)parameters.Length, (byte)(data.Length >> 8), (byte)data.Length };
            return Concat(Concat(header, parameters), data);
        }

        // Ack data: header (12 bytes, error class/code at 10/11), function echo, then one return code per item.
        private static int ItemError(byte[] reply, byte function)
        {
            if (reply == null) return S7Consts.errTCPDataReceive;
            if (reply.Length < 15 || reply[1] != 0x03 || reply[12] != function) return S7Consts.errCliInvalidPlcAnswer;
            if (reply[10] != 0 || reply[11] != 0) return S7Consts.errCliFunctionRefused;
            switch (reply[14])
            {
                case 0xFF: return 0;
                case 0x05: return S7Consts.errCliAddressOutOfRange;
                case 0x0A: return S7Consts.errCliItemNotAvailable;
                case 0x06: case 0x07: return S7Consts.errCliInvalidDataType;
                default: return S7Consts.errCliFunctionRefused;
            }
        }

        // Sends one S7 PDU in a COTP data TPDU and returns the S7 PDU of the answer (null on a transport fault).
        private byte[] Exchange(byte[] pdu)
        {
            var length = 7 + pdu.Length;
            if (!Send(Concat(new byte[] { 0x03, 0, (byte)(length >> 8), (byte)length, 0x02, 0xF0, 0x80 }, pdu))) return null;
            var answer = ReceiveTpkt();
            return answer == null || answer.Length < 7 || answer[5] != 0xF0 ? null : Slice(answer, 5 + answer[4], answer.Length - 5 - answer[4]);
        }

        private bool Send(byte[] packet)
        {
            try
            {
                stream.Write(packet, 0, packet.Length);
                return true;
            }
            catch (Exception) { return false; }
        }

        private byte[] ReceiveTpkt()
        {
            try
            {
                var header = ReadExactly(4);
                if (header == null || header[0] != 0x03) return null;
                var rest = ReadExactly((header[2] << 8 | header[3]) - 4);
                return rest == null ? null : Concat(header, rest);
            }
            catch (IOException) { return null; }
            catch (ObjectDisposedException) { return null; }
        }

        private byte[] ReadExactly(int count)
        {
            if (count < 0) return null;
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n <= 0) return null;
                read += n;
            }
            return buffer;
        }

        private static byte[] Slice(byte[] source, int offset, int count)
        {
            var result = new byte[count];
            Array.Copy(source, offset, result, 0, count);
            return result;
        }

        private static byte[] Concat(byte[] first, byte[] second)
        {
            var result = new byte[first.Length + second.Length];
            first.CopyTo(result, 0);
            second.CopyTo(result, first.Length);
            return result;
        }
    }
}
