// Stand-in for SQL Server used by the example and the tests: decodes the TYPE_INFO and values of
// RPC parameters, table-valued parameters included.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
    internal class TdsReader
    {
        private readonly byte[] m_data;
        private int m_position;

        public TdsReader(byte[] data, int position)
        {
            m_data = data;
            m_position = position;
        }

        public bool End => m_position >= m_data.Length;

        public byte Byte() => m_data[m_position++];

        public byte[] Bytes(int count)
        {
            var result = new byte[count];
            Buffer.BlockCopy(m_data, m_position, result, 0, count);
            m_position += count;
            return result;
        }

        public int PeekUShort() => BitConverter.ToUInt16(m_data, m_position);

        public int UShort() => BitConverter.ToUInt16(Bytes(2), 0);

        public int Int() => BitConverter.ToInt32(Bytes(4), 0);

        public string String(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

        /// <summary>
        /// A PLP value: total length (8), then chunks of length (4) and data, ended by a zero
        /// length; eight 0xFF bytes are NULL.
        /// </summary>
        public byte[] Plp()
        {
            if (BitConverter.ToUInt64(Bytes(8), 0) == ulong.MaxValue)
                return null;
            var data = new MemoryStream();
            int chunk;
            while ((chunk = Int()) > 0)
                data.Write(Bytes(chunk), 0, chunk);
            return data.ToArray();
        }
    }

    internal class TypeInfo
    {
        private byte m_type;
        private int m_length;
        private byte m_scale;
        private List<TypeInfo> m_columns;

        public static TypeInfo Read(TdsReader rd)
        {
            var info = new TypeInfo { m_type = rd.Byte() };
            switch (info.m_type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24:
                    info.m_length = rd.Byte();
                    break;
                case 0x2A:
                    info.m_scale = rd.Byte();
                    break;
                case 0x6A: case 0x6C:
                    info.m_length = rd.Byte();
                    rd.Byte();
                    info.m_scale = rd.Byte();
                    break;
                case 0xE7: case 0xA7: case 0xEF: case 0xAF:
                    info.m_length = rd.UShort();
                    rd.Bytes(5);
                    break;
                case 0xA5: case 0xAD:
                    info.m_length = rd.UShort();
                    break;
                case 0x63: case 0x23:
                    rd.Int();
                    rd.Bytes(5);
                    break;
                case 0xF3:
                    for (int i = 0; i < 3; i++)
                        rd.String(rd.Byte());
                    int count = rd.UShort();
                    info.m_columns = new List<TypeInfo>();
                    for (int i = 0; count != 0xFFFF && i < count; i++)
                    {
                        rd.Int();
                        rd.UShort();
                        info.m_columns.Add(Read(rd));
                        rd.String(rd.Byte());
                    }
                    while (rd.Byte() != 0x00)
                        SkipOrderToken(rd);
                    break;
                case 0x30: info.m_length = 1; break;
                case 0x32: info.m_length = 1; break;
                case 0x34: info.m_length = 2; break;
                case 0x38: info.m_length = 4; break;
                case 0x3B: info.m_length = 4; break;
                case 0x3D: case 0x3E: case 0x7F: info.m_length = 8; break;
                default:
                    throw new SqlError(50000, $"Parameter type 0x{info.m_type:X2} is not supported by the stand-in.");
            }
            return info;
        }

        private static void SkipOrderToken(TdsReader rd)
        {
            int count = rd.UShort();
            for (int i = 0; i < count; i++)
                rd.Bytes(3);
        }

        /// <summary>
        /// The value as .NET gives it: long, double, decimal, bool, DateTime, Guid, string, byte[],
        /// a DataTable for a table-valued parameter, or DBNull.
        /// </summary>
        public object ReadValue(TdsReader rd)
        {
            switch (m_type)
            {
                case 0x30: case 0x34: case 0x38: case 0x7F:
                    return Integer(rd.Bytes(m_length));
                case 0x32:
                    return rd.Byte() != 0;
                case 0x3B: case 0x3E:
                    return Float(rd.Bytes(m_length));
                case 0x3D:
                    return DateTime(rd.Bytes(8));
                case 0xE7: case 0xA7: case 0xEF: case 0xAF: case 0xA5: case 0xAD:
                    byte[] data;
                    if (m_length == 0xFFFF)
                    {
                        data = rd.Plp();
                    }
                    else
                    {
                        int length = rd.UShort();
                        data = length == 0xFFFF ? null : rd.Bytes(length);
                    }
                    return data == null ? DBNull.Value : Text(data);
                case 0x63: case 0x23:
                    int size = rd.Int();
                    return size == -1 ? DBNull.Value : Text(rd.Bytes(size));
                case 0xF3:
                    return Table(rd);
            }
            int n = rd.Byte();
            if (n == 0)
                return DBNull.Value;
            var value = rd.Bytes(n);
            switch (m_type)
            {
                case 0x26: return Integer(value);
                case 0x68: return value[0] != 0;
                case 0x6D: return Float(value);
                case 0x6F: return DateTime(value);
                case 0x24: return new Guid(value);
                case 0x2A:
                    var ticks = Unsigned(value, 0, n - 3) * (long)Math.Pow(10, 7 - m_scale);
                    return new DateTime(1, 1, 1).AddDays(Unsigned(value, n - 3, 3)).AddTicks(ticks);
                default:
                    var magnitude = new BigInteger(Pad(value, 1, n - 1));
                    var result = (decimal)magnitude / (decimal)Math.Pow(10, m_scale);
                    return value[0] == 1 ? result : -result;
            }
        }

        private object Text(byte[] data)
        {
            if (m_type == 0xA5 || m_type == 0xAD)
                return data;
            // Non-Unicode text is decoded as ASCII here, and the collation bytes skipped in Read
            // are ignored, whereas SQL Server decodes such text by the collation's code page.
            return m_type == 0xA7 || m_type == 0xAF || m_type == 0x23 ? Encoding.ASCII.GetString(data) : Encoding.Unicode.GetString(data);
        }

        private static byte[] Pad(byte[] source, int offset, int count)
        {
            var result = new byte[Math.Max(count, 8) + 1];
            Buffer.BlockCopy(source, offset, result, 0, count);
            return result;
        }

        private static long Unsigned(byte[] value, int offset, int count) => BitConverter.ToInt64(Pad(value, offset, count), 0);

        private static long Integer(byte[] value)
        {
            switch (value.Length)
            {
                case 1: return value[0];
                case 2: return BitConverter.ToInt16(value, 0);
                case 4: return BitConverter.ToInt32(value, 0);
                default: return BitConverter.ToInt64(value, 0);
            }
        }

        private static double Float(byte[] value) => value.Length == 4 ? BitConverter.ToSingle(value, 0) : BitConverter.ToDouble(value, 0);

        private static DateTime DateTime(byte[] value)
        {
            if (value.Length == 4)
                return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(value, 0)).AddMinutes(BitConverter.ToUInt16(value, 2));
            return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(value, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(value, 4) * 10 / 3.0));
        }

        private DataTable Table(TdsReader rd)
        {
            var table = new DataTable();
            for (int i = 0; i < m_columns.Count; i++)
                table.Columns.Add("c" + i, typeof(object));
            while (rd.Byte() == 0x01)
            {
                var row = table.NewRow();
                for (int i = 0; i < m_columns.Count; i++)
                    row[i] = m_columns[i].ReadValue(rd);
                table.Rows.Add(row);
            }
            return table;
        }
    }
}
