/*
 * Decodes MessagePack bytes into plain .NET objects and then picks a list of aircraft maps out of
 * the decoded tree. Read starts ReadValue at offset zero. ReadValue switches on the tag byte and
 * recurses through ReadArray and ReadMap, all sharing one index passed by ref that each reader
 * moves past what it consumed. Integers come back as long, except uint64, which comes back as
 * ulong, and both float widths come back as double. ExtractAircraftList and CastAircraftList shape
 * the result for NavigraphRealTrafficAircraft.TryFromMap, and BytesToHex renders extension
 * payloads as hex.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Navigraph
{
    /// <summary>
    /// Minimal managed MessagePack reader with no third-party dependency and no reflection.
    /// Everything lands as `object` (long/ulong/double/string/bool/null/byte[]/List&lt;object&gt;/
    /// Dictionary&lt;string,object&gt;), so callers can read aircraft entries through the same
    /// loose dictionary models used for JSON payloads.
    /// </summary>
    public static class NavigraphMessagePackReader
    {
        /// <summary>Decodes a full MessagePack value from the start of `data`. Returns null for nil.</summary>
        public static object Read(byte[] data)
        {
            // Only the first value is decoded; any bytes after it are ignored.
            int idx = 0;
            return ReadValue(data, ref idx);
        }

        /// <summary>
        /// Decodes one MessagePack value starting at `idx`; `idx` advances past the value on return.
        /// Throws NotSupportedException on an unknown tag.
        /// </summary>
        public static object ReadValue(byte[] data, ref int idx)
        {
            // Only the tag byte is bounds-checked here; payload lengths are checked in ReadBin,
            // ReadExt, ReadArray and ReadMap.
            if (idx >= data.Length) throw new IndexOutOfRangeException("past end");
            byte tag = data[idx++];

            // These checks must run before the ranged ones below. 0x05 gives 5, and 0xff becomes
            // (sbyte)-1.
            if (tag <= 0x7f) return (long)tag;                              // positive fixint
            if (tag >= 0xe0) return (long)(sbyte)tag;                       // negative fixint
            if (tag == 0xc0) return null;                                   // nil
            if (tag == 0xc2) return false;
            if (tag == 0xc3) return true;

            // The low bits of these tags carry the length: 0xa3 is a 3-byte string, 0x92 a
            // two-element array, 0x81 a one-pair map.
            if (tag >= 0xa0 && tag <= 0xbf) return ReadString(data, ref idx, tag - 0xa0); // fixstr
            if (tag >= 0x90 && tag <= 0x9f) return ReadArray(data, ref idx, tag - 0x90);  // fixarray
            if (tag >= 0x80 && tag <= 0x8f) return ReadMap(data, ref idx, tag - 0x80);    // fixmap

            switch (tag)
            {
                case 0xc4: // bin8
                {
                    int len = data[idx++];
                    return ReadBin(data, ref idx, len);
                }
                case 0xc5: // bin16
                {
                    int len = ReadBE16(data, ref idx);
                    return ReadBin(data, ref idx, len);
                }
                case 0xc6: // bin32
                {
                    int len = ReadBE32(data, ref idx);
                    return ReadBin(data, ref idx, len);
                }
                case 0xc7: // ext8
                {
                    // Ext layout is length first, then a signed type byte, then the payload.
                    int len = data[idx++];
                    sbyte type = (sbyte)data[idx++];
                    return ReadExt(data, ref idx, len, type);
                }
                case 0xc8: // ext16
                {
                    int len = ReadBE16(data, ref idx);
                    sbyte type = (sbyte)data[idx++];
                    return ReadExt(data, ref idx, len, type);
                }
                case 0xc9: // ext32
                {
                    int len = ReadBE32(data, ref idx);
                    sbyte type = (sbyte)data[idx++];
                    return ReadExt(data, ref idx, len, type);
                }
                case 0xca: // float32
                    // float32 is widened so every floating value reaches callers as double.
                    return (double)ReadBEFloat32(data, ref idx);
                case 0xcb: // float64
                    return ReadBEFloat64(data, ref idx);
                case 0xcc: // uint8
                    return (long)data[idx++];
                case 0xcd: // uint16
                    return (long)ReadBE16(data, ref idx);
                case 0xce: // uint32
                    // Going through uint keeps 0xFFFFFFFF as 4294967295 instead of -1.
                    return (long)(uint)ReadBE32(data, ref idx);
                case 0xcf: // uint64
                    // The boxed value here is ulong, not long, so readers of numbers must accept
                    // ulong too.
                    return ReadBE64(data, ref idx);
                case 0xd0: // int8
                    return (long)(sbyte)data[idx++];
                case 0xd1: // int16
                    // The short cast restores the sign: 0xFFFE reads as 65534 and becomes -2.
                    return (long)(short)ReadBE16(data, ref idx);
                case 0xd2: // int32
                    return (long)ReadBE32(data, ref idx);
                case 0xd3: // int64
                    return (long)ReadBE64(data, ref idx);
                case 0xd4: // fixext 1
                {
                    sbyte type = (sbyte)data[idx++];
                    return ReadExt(data, ref idx, 1, type);
                }
                case 0xd5: // fixext 2
                {
                    sbyte type = (sbyte)data[idx++];
                    return ReadExt(data, ref idx, 2, type);
                }
                case 0xd6: // fixext 4
                {
                    sbyte type = (sbyte)data[idx++];
                    return ReadExt(data, ref idx, 4, type);
                }
                case 0xd7: // fixext 8
                {
                    sbyte type = (sbyte)data[idx++];
                    return ReadExt(data, ref idx, 8, type);
                }
                case 0xd8: // fixext 16
                {
                    sbyte type = (sbyte)data[idx++];
                    return ReadExt(data, ref idx, 16, type);
                }
                case 0xd9: // str8
                    // The length argument data[idx++] is evaluated before ReadString runs, so the
                    // string starts after the length byte.
                    return ReadString(data, ref idx, data[idx++]);
                case 0xda: // str16
                {
                    int len = ReadBE16(data, ref idx);
                    return ReadString(data, ref idx, len);
                }
                case 0xdb: // str32
                {
                    int len = ReadBE32(data, ref idx);
                    return ReadString(data, ref idx, len);
                }
                case 0xdc: // array16
                {
                    int count = ReadBE16(data, ref idx);
                    return ReadArray(data, ref idx, count);
                }
                case 0xdd: // array32
                {
                    int count = ReadBE32(data, ref idx);
                    return ReadArray(data, ref idx, count);
                }
                case 0xde: // map16
                {
                    int count = ReadBE16(data, ref idx);
                    return ReadMap(data, ref idx, count);
                }
                case 0xdf: // map32
                {
                    int count = ReadBE32(data, ref idx);
                    return ReadMap(data, ref idx, count);
                }
            }

            // idx - 1 points back at the tag byte, which has already been consumed.
            throw new NotSupportedException(string.Format("unknown messagepack tag 0x{0:X2} at byte {1}", tag, idx - 1));
        }

        public static string ReadString(byte[] data, ref int idx, int len)
        {
            // A zero length leaves idx untouched, which is correct because there is no payload to
            // skip.
            if (len <= 0) return string.Empty;
            string s = Encoding.UTF8.GetString(data, idx, len);
            idx += len;
            return s;
        }

        public static byte[] ReadBin(byte[] data, ref int idx, int len)
        {
            EnsureAvailable(data, idx, len);
            byte[] bytes = new byte[len];
            Buffer.BlockCopy(data, idx, bytes, 0, len);
            idx += len;
            return bytes;
        }

        public static object ReadExt(byte[] data, ref int idx, int len, sbyte typeCode)
        {
            EnsureAvailable(data, idx, len);
            byte[] bytes = new byte[len];
            Buffer.BlockCopy(data, idx, bytes, 0, len);
            idx += len;
            // Extension values are returned as a tagged hex string.
            return string.Format("msgpack:ext:{0}:{1}", typeCode, BytesToHex(bytes, 32));
        }

        public static List<object> ReadArray(byte[] data, ref int idx, int count)
        {
            // Every element occupies at least one byte.
            EnsureAvailable(data, idx, count);
            // EnsureAvailable has already thrown for negative counts, which array32 can produce
            // above 0x7FFFFFFF, and for counts above the remaining bytes, so this capacity stays
            // bounded by the input size.
            var list = new List<object>(count);
            for (int i = 0; i < count; i++) list.Add(ReadValue(data, ref idx));
            return list;
        }

        public static Dictionary<string, object> ReadMap(byte[] data, ref int idx, int count)
        {
            // Non-string map keys are rendered through their ToString() so the reader never throws on them.
            // Every key and value occupies at least one byte.
            if (count < 0 || count > (data.Length - idx) / 2) throw new IndexOutOfRangeException("past end");
            // The check above allows at most half the remaining bytes as pairs: 10 bytes left
            // permits at most 5.
            var map = new Dictionary<string, object>(count);
            for (int i = 0; i < count; i++)
            {
                object key = ReadValue(data, ref idx);
                object val = ReadValue(data, ref idx);
                string keyStr = key?.ToString() ?? "(null-key)";
                // Duplicate keys keep the last value. Key 7 becomes "7", a nil key becomes
                // "(null-key)", and a key that renders the same as an earlier one overwrites it.
                map[keyStr] = val;
            }
            return map;
        }

        private static void EnsureAvailable(byte[] data, int idx, int len)
        {
            // Comparing against data.Length - idx avoids an int overflow that idx + len could hit.
            if (len < 0 || len > data.Length - idx) throw new IndexOutOfRangeException("past end");
        }

        // --- fixed-width big-endian primitives ---

        public static int ReadBE16(byte[] data, ref int idx)
        {
            int v = (data[idx] << 8) | data[idx + 1];
            idx += 2;
            return v;
        }

        public static int ReadBE32(byte[] data, ref int idx)
        {
            // A first byte of 0x80 or higher yields a negative int, so 0x80000000 reads as
            // int.MinValue; callers cast where unsigned is meant.
            int v = (data[idx] << 24) | (data[idx + 1] << 16) | (data[idx + 2] << 8) | data[idx + 3];
            idx += 4;
            return v;
        }

        public static ulong ReadBE64(byte[] data, ref int idx)
        {
            ulong v = ((ulong)data[idx] << 56) | ((ulong)data[idx + 1] << 48) | ((ulong)data[idx + 2] << 40) |
                      ((ulong)data[idx + 3] << 32) | ((ulong)data[idx + 4] << 24) | ((ulong)data[idx + 5] << 16) |
                      ((ulong)data[idx + 6] << 8) | data[idx + 7];
            idx += 8;
            return v;
        }

        public static float ReadBEFloat32(byte[] data, ref int idx)
        {
            // Reverse the big-endian bytes into little-endian order for BitConverter.
            byte[] le = { data[idx + 3], data[idx + 2], data[idx + 1], data[idx] };
            // BitConverter reads bytes in machine order, and the array was reversed for that.
            idx += 4;
            return BitConverter.ToSingle(le, 0);
        }

        public static double ReadBEFloat64(byte[] data, ref int idx)
        {
            byte[] le = new byte[8];
            // Same reversal for 8 bytes: le[0] takes data[idx + 7].
            for (int i = 0; i < 8; i++) le[i] = data[idx + 7 - i];
            idx += 8;
            return BitConverter.ToDouble(le, 0);
        }

        /// <summary>
        /// Given a decoded top-level value, returns the `List&lt;object&gt;` of
        /// `Dictionary&lt;string,object&gt;` aircraft entries, or null if the shape
        /// doesn't match. For a top-level map, `foundUnderKey` names the key the
        /// aircraft array was found under.
        /// </summary>
        public static List<Dictionary<string, object>> ExtractAircraftList(object decoded, out string foundUnderKey)
        {
            // Stays null when the top-level value is itself an array.
            foundUnderKey = null;
            if (decoded is List<object> topArray)
                return CastAircraftList(topArray);
            if (decoded is Dictionary<string, object> topMap)
            {
                // Known keys are tried in this order first, so "aircraft" wins over "data" when
                // both hold lists.
                foreach (string candidateKey in new[] { "aircraft", "positions", "data", "items", "results" })
                {
                    if (topMap.TryGetValue(candidateKey, out object inner) && inner is List<object> innerList)
                    {
                        foundUnderKey = candidateKey;
                        return CastAircraftList(innerList);
                    }
                }
                // Otherwise the first list-valued entry the dictionary enumerates is used.
                foreach (var kv in topMap)
                {
                    if (kv.Value is List<object> vList)
                    {
                        foundUnderKey = kv.Key;
                        return CastAircraftList(vList);
                    }
                }
            }
            // Scalars, null, and maps holding no list at all yield null.
            return null;
        }

        public static List<Dictionary<string, object>> CastAircraftList(List<object> list)
        {
            var result = new List<Dictionary<string, object>>(list.Count);
            foreach (object entry in list)
            {
                if (entry is Dictionary<string, object> entryMap)
                    result.Add(entryMap);
                else
                    // A non-map entry (e.g. a bare array or scalar) is wrapped so callers
                    // iterating with TryFromMap don't have to null-check the list itself.
                    result.Add(new Dictionary<string, object> { { "(non-map entry)", entry?.ToString() ?? "null" } });
            }
            // The output has one entry per input entry, in input order.
            return result;
        }

        /// <summary>
        /// Hex dump of at most `max` bytes, for log lines only.
        /// </summary>
        public static string BytesToHex(byte[] data, int max)
        {
            // Null and empty input both give "(empty)".
            if (data == null || data.Length == 0) return "(empty)";
            int take = Math.Min(max, data.Length);
            var sb = new StringBuilder(take * 3);
            for (int i = 0; i < take; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(data[i].ToString("X2"));
            }
            // A 40-byte input with max 32 prints 32 hex pairs followed by "…".
            if (data.Length > take) sb.Append("…");
            return sb.ToString();
        }
    }
}
