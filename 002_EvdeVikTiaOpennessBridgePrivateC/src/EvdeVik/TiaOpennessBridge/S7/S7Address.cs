using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace EvdeVik.TiaOpennessBridge.S7 {
    /// <summary>
    /// The one absolute S7 address grammar and value encoder that every channel shares (s7-runtime-*
    /// and plcsim-advanced-*-area), so all accept identical addresses and assignments:
    /// M0.1, I1.7, Q4.0 (bit, also MX0.1), MB10/IW2/QD4 (byte/word/dword), DB1.DBX2.3, DB1.DBB0,
    /// DB1.DBW2, DB1.DBD4; an optional leading '%'; an optional ":TYPE" suffix of the same width
    /// (BOOL; BYTE USINT SINT; WORD UINT INT; DWORD UDINT DINT REAL). Values are big-endian.
    /// </summary>
    internal sealed class S7Address {
        private static readonly Regex Grammar = new Regex(
            @"^%?(?:(?<area>[IQM])(?:X?(?<byte>\d{1,5})\.(?<bit>[0-7])|(?<width>[BWD])(?<byte>\d{1,5}))|(?<area>DB)(?<db>\d{1,5})\.DB(?:X(?<byte>\d{1,5})\.(?<bit>[0-7])|(?<width>[BWD])(?<byte>\d{1,5})))(?::(?<type>[A-Z]+))?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly String[][] TypesByWidth = {
            new[] { "BOOL" }, new[] { "BYTE", "USINT", "SINT" }, new[] { "WORD", "UINT", "INT" }, null, new[] { "DWORD", "UDINT", "DINT", "REAL" },
        };

        public String Text { get; private set; }      // canonical form, e.g. DB1.DBD4:REAL
        public String Area { get; private set; }      // I, Q, M or DB
        public Int32 DbNumber { get; private set; }   // 0 unless Area is DB
        public Int32 ByteOffset { get; private set; }
        public Int32 BitOffset { get; private set; }  // -1 unless IsBit
        public Boolean IsBit => BitOffset >= 0;
        public Int32 Size { get; private set; }       // bytes moved: 1 for a bit, 1/2/4 otherwise
        public String Type { get; private set; }
        public Int32 BitAddress => ByteOffset * 8 + Math.Max(BitOffset, 0); // S7 bit-granular start

        public static Boolean TryParse(String text, out S7Address address, out String error) {
            address = null;
            var match = Grammar.Match((text ?? String.Empty).Trim());
            if (!match.Success) {
                error = $"'{text}' is not an absolute S7 address (e.g. M0.1, MB10, IW2, QD4, DB1.DBX2.3, DB1.DBW4:INT, MD8:REAL).";
                return false;
            }
            var area = match.Groups["area"].Value.ToUpperInvariant();
            var db = match.Groups["db"].Success ? Int32.Parse(match.Groups["db"].Value) : 0;
            var offset = Int32.Parse(match.Groups["byte"].Value);
            var isBit = match.Groups["bit"].Success;
            var size = isBit ? 1 : " BW D".IndexOf(Char.ToUpperInvariant(match.Groups["width"].Value[0]));
            var allowed = TypesByWidth[isBit ? 0 : size];
            var type = match.Groups["type"].Success ? match.Groups["type"].Value.ToUpperInvariant() : allowed[0];
            if (area == "DB" && db == 0 || offset > 65535 || db > 65535) {
                error = $"'{text}' is out of range (DB number 1..65535, byte offset 0..65535).";
                return false;
            }
            if (!allowed.Contains(type)) {
                error = $"'{text}': type {type} does not fit this address; use one of {String.Join(", ", allowed)}.";
                return false;
            }
            var location = area == "DB"
                ? $"DB{db}.DB{(isBit ? "X" : match.Groups["width"].Value.ToUpperInvariant())}{offset}"
                : $"{area}{(isBit ? "" : match.Groups["width"].Value.ToUpperInvariant())}{offset}";
            address = new S7Address {
                Area = area, DbNumber = db, ByteOffset = offset, BitOffset = isBit ? Int32.Parse(match.Groups["bit"].Value) : -1,
                Size = size, Type = type, Text = location + (isBit ? "." + match.Groups["bit"].Value : "") + (type == allowed[0] ? "" : ":" + type),
            };
            error = null;
            return true;
        }

        /// <summary>Parses "ADDRESS=VALUE" and encodes the value, so a batch is checked whole before the first write.</summary>
        public static Boolean TryParseAssignment(String text, out S7Address address, out Byte[] data, out String error) {
            data = null;
            var equals = (text ?? String.Empty).IndexOf('=');
            if (equals <= 0) {
                address = null;
                error = $"'{text}' is not an ADDRESS=VALUE assignment.";
                return false;
            }
            return TryParse(text.Substring(0, equals), out address, out error) && address.TryEncode(text.Substring(equals + 1), out data, out error);
        }

        /// <summary>Items of a list option: separated by ',' or ';', blanks dropped.</summary>
        public static String[] SplitItems(String list) {
            return (list ?? String.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(item => item.Trim()).Where(item => item.Length > 0).ToArray();
        }

        /// <summary>The value as the big-endian bytes to write (one byte 0/1 for a bit).</summary>
        public Boolean TryEncode(String value, out Byte[] data, out String error) {
            data = null;
            error = null;
            var text = (value ?? String.Empty).Trim();
            var integer = NumberStyles.AllowLeadingSign;
            switch (Type) {
                case "BOOL":
                    if (text == "1" || text == "0") { data = new[] { (Byte)(text == "1" ? 1 : 0) }; }
                    else if (Boolean.TryParse(text, out var flag)) { data = new[] { (Byte)(flag ? 1 : 0) }; }
                    break;
                case "REAL":
                    if (Single.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var real) && !Single.IsInfinity(real)) { data = BigEndian(BitConverter.GetBytes(real)); }
                    break;
                default:
                    var (min, max) = Range();
                    if (Int64.TryParse(text, integer, CultureInfo.InvariantCulture, out var number) && number >= min && number <= max) {
                        data = BigEndian(BitConverter.GetBytes(number)).Skip(8 - Size).ToArray();
                    }
                    break;
            }
            if (data == null) {
                error = $"'{value}' is not a {Type} value for {Text}" + (Type == "BOOL" || Type == "REAL" ? "." : $" ({Range().min}..{Range().max}).");
            }
            return data != null;
        }

        /// <summary>The value held in Size big-endian bytes at data[0] (for a bit: bit 0 of that byte).</summary>
        public Object Decode(Byte[] data) {
            if (IsBit) {
                return (data[0] & 1) != 0;
            }
            Int64 raw = 0;
            for (var i = 0; i < Size; i++) {
                raw = (raw << 8) | data[i];
            }
            switch (Type) {
                case "SINT": return (Int32)(SByte)raw;
                case "INT": return (Int32)(Int16)raw;
                case "DINT": return (Int32)raw;
                case "REAL": return Double.Parse(BitConverter.ToSingle(BitConverter.GetBytes((Int32)raw), 0).ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                default: return raw;
            }
        }

        private (Int64 min, Int64 max) Range() {
            var bits = Size * 8;
            return Type == "SINT" || Type == "INT" || Type == "DINT" ? (-(1L << (bits - 1)), (1L << (bits - 1)) - 1) : (0L, (1L << bits) - 1);
        }

        private static Byte[] BigEndian(Byte[] bytes) {
            if (BitConverter.IsLittleEndian) {
                Array.Reverse(bytes);
            }
            return bytes;
        }
    }
}
