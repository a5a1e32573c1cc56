// Part of the SQL Server stand-in (see Program.cs): reading and writing TDS 7.4 data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// The kinds of column the stand-in sends back.
    /// </summary>
    public enum ColumnKind
    {
        Int, BigInt, Bit, Float, NVarChar, DateTime, VarBinary
    }

    /// <summary>
    /// Builds the tokens of one TDS response message.
    /// </summary>
    public class TdsWriter
    {
        public const ushort DoneMore = 0x0001;
        public const ushort DoneError = 0x0002;
        public const ushort DoneCount = 0x0010;
        public const ushort DoneAttention = 0x0020;
        public const ushort CommandSelect = 0xC1;

        static readonly DateTime s_SqlEpoch = new DateTime(1900, 1, 1);
        /// <summary>Latin1_General, case-insensitive (LCID 0x0409, sort id 52: code page 1252).</summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        MemoryStream m_Data = new MemoryStream();

        public byte[] ToArray()
        {
            return m_Data.ToArray();
        }

        public void Byte(int value)
        {
            m_Data.WriteByte((byte)value);
        }

        public void Bytes(byte[] value)
        {
            m_Data.Write(value, 0, value.Length);
        }

        public void UInt16(int value)
        {
            Bytes(BitConverter.GetBytes((ushort)value));
        }

        public void Int32(int value)
        {
            Bytes(BitConverter.GetBytes(value));
        }

        public void Int64(long value)
        {
            Bytes(BitConverter.GetBytes(value));
        }

        /// <summary>A string with a one-byte length in characters.</summary>
        public void BVarChar(string value)
        {
            value = value ?? string.Empty;
            Byte(value.Length);
            Bytes(Encoding.Unicode.GetBytes(value));
        }

        /// <summary>A string with a two-byte length in characters.</summary>
        public void UsVarChar(string value)
        {
            value = value ?? string.Empty;
            UInt16(value.Length);
            Bytes(Encoding.Unicode.GetBytes(value));
        }

        /// <summary>Writes a token whose body starts with its two-byte length.</summary>
        public void Token(int token, Action<TdsWriter> body)
        {
            TdsWriter inner = new TdsWriter();
            body(inner);
            byte[] data = inner.ToArray();
            Byte(token);
            UInt16(data.Length);
            Bytes(data);
        }

        public void EnvChange(int type, string newValue, string oldValue)
        {
            Token(0xE3, t => { t.Byte(type); t.BVarChar(newValue); t.BVarChar(oldValue); });
        }

        public void EnvChangeBytes(int type, byte[] newValue)
        {
            Token(0xE3, t => { t.Byte(type); t.Byte(newValue.Length); t.Bytes(newValue); t.Byte(0); });
        }

        public void Error(int number, int errorClass, string message)
        {
            Token(0xAA, t =>
            {
                t.Int32(number);
                t.Byte(1);
                t.Byte(errorClass);
                t.UsVarChar(message);
                t.BVarChar("VALROVIO-STANDIN");
                t.BVarChar(string.Empty);
                t.Int32(1);
            });
        }

        public void Done(int token, ushort status, ushort command, long count)
        {
            Byte(token);
            UInt16(status);
            UInt16(command);
            Int64(count);
        }

        public void ColumnMetadata(IList<string> names, IList<ColumnKind> kinds)
        {
            Byte(0x81);
            UInt16(names.Count);
            for (int i = 0; i < names.Count; i++)
            {
                Int32(0);
                // Every column goes out with user type 0 and only the nullable flag, whatever the
                // source column allows.
                UInt16(0x0001);
                switch (kinds[i])
                {
                    case ColumnKind.Int: Byte(0x26); Byte(4); break;
                    case ColumnKind.BigInt: Byte(0x26); Byte(8); break;
                    case ColumnKind.Bit: Byte(0x68); Byte(1); break;
                    case ColumnKind.Float: Byte(0x6D); Byte(8); break;
                    case ColumnKind.DateTime: Byte(0x6F); Byte(8); break;
                    // Text and binary columns are always declared as max-length types, and their
                    // values are sent as PLP, not as the sized types a real server may use.
                    case ColumnKind.NVarChar: Byte(0xE7); UInt16(0xFFFF); Bytes(Collation); break;
                    case ColumnKind.VarBinary: Byte(0xA5); UInt16(0xFFFF); break;
                }
                BVarChar(names[i]);
            }
        }

        public void Row(IList<ColumnKind> kinds, object[] values)
        {
            Byte(0xD1);
            for (int i = 0; i < kinds.Count; i++)
            {
                object value = values[i];
                bool isNull = value == null || value is DBNull;
                switch (kinds[i])
                {
                    case ColumnKind.Int:
                        if (isNull) Byte(0); else { Byte(4); Int32(Convert.ToInt32(value, CultureInfo.InvariantCulture)); }
                        break;
                    case ColumnKind.BigInt:
                        if (isNull) Byte(0); else { Byte(8); Int64(Convert.ToInt64(value, CultureInfo.InvariantCulture)); }
                        break;
                    case ColumnKind.Bit:
                        if (isNull) Byte(0); else { Byte(1); Byte(Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? 1 : 0); }
                        break;
                    case ColumnKind.Float:
                        if (isNull) Byte(0); else { Byte(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(value, CultureInfo.InvariantCulture))); }
                        break;
                    case ColumnKind.DateTime:
                        if (isNull)
                        {
                            Byte(0);
                        }
                        else
                        {
                            DateTime date = value is DateTime ? (DateTime)value : DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                            TimeSpan sinceEpoch = date - s_SqlEpoch;
                            Byte(8);
                            Int32(sinceEpoch.Days);
                            Int32((int)Math.Round((sinceEpoch - TimeSpan.FromDays(sinceEpoch.Days)).TotalMilliseconds * 0.3));
                        }
                        break;
                    case ColumnKind.NVarChar:
                        Plp(isNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture)));
                        break;
                    case ColumnKind.VarBinary:
                        Plp(isNull ? null : (byte[])value);
                        break;
                }
            }
        }

        /// <summary>A value of a max-length type, sent as one chunk.</summary>
        void Plp(byte[] data)
        {
            if (data == null)
            {
                Int64(-1);
                return;
            }
            Int64(data.Length);
            if (data.Length > 0)
            {
                Int32(data.Length);
                Bytes(data);
            }
            Int32(0);
        }
    }

    /// <summary>
    /// Reads the fields of a TDS request message.
    /// </summary>
    public class TdsReader
    {
        static readonly DateTime s_SqlEpoch = new DateTime(1900, 1, 1);
        byte[] m_Data;
        int m_Pos;

        public TdsReader(byte[] data, int position)
        {
            m_Data = data;
            m_Pos = position;
        }

        public int Position
        {
            get { return m_Pos; }
        }

        public bool AtEnd
        {
            get { return m_Pos >= m_Data.Length; }
        }

        public byte Peek()
        {
            return m_Data[m_Pos];
        }

        public byte Byte()
        {
            return m_Data[m_Pos++];
        }

        public byte[] Bytes(int count)
        {
            byte[] value = new byte[count];
            Array.Copy(m_Data, m_Pos, value, 0, count);
            m_Pos += count;
            return value;
        }

        public int UInt16()
        {
            int value = BitConverter.ToUInt16(m_Data, m_Pos);
            m_Pos += 2;
            return value;
        }

        public int Int32()
        {
            int value = BitConverter.ToInt32(m_Data, m_Pos);
            m_Pos += 4;
            return value;
        }

        public long Int64()
        {
            long value = BitConverter.ToInt64(m_Data, m_Pos);
            m_Pos += 8;
            return value;
        }

        public string Unicode(int characters)
        {
            return Encoding.Unicode.GetString(Bytes(characters * 2));
        }

        public string BVarChar()
        {
            return Unicode(Byte());
        }

        /// <summary>Skips the ALL_HEADERS block that starts batches and RPC requests.</summary>
        public void SkipAllHeaders()
        {
            int length = BitConverter.ToInt32(m_Data, m_Pos);
            m_Pos += length;
        }

        /// <summary>Reads a TYPE_INFO and the value that follows it; null stands for NULL.</summary>
        public object TypedValue()
        {
            byte type = Byte();
            int length;
            switch (type)
            {
                case 0x26: // INTN
                    Byte();
                    length = Byte();
                    if (length == 0) return null;
                    if (length == 1) return (int)Byte();
                    if (length == 2) return (int)(short)UInt16();
                    if (length == 4) return Int32();
                    return Int64();
                case 0x68: // BITN
                    Byte();
                    length = Byte();
                    return length == 0 ? null : (object)(Byte() != 0);
                case 0x6D: // FLTN
                    Byte();
                    length = Byte();
                    if (length == 0) return null;
                    return length == 4 ? (double)BitConverter.ToSingle(Bytes(4), 0) : BitConverter.ToDouble(Bytes(8), 0);
                case 0x6E: // MONEYN
                    Byte();
                    length = Byte();
                    if (length == 0) return null;
                    if (length == 4) return Int32() / 10000m;
                    long high = Int32();
                    long low = (uint)Int32();
                    return ((high << 32) | low) / 10000m;
                case 0x6F: // DATETIMN
                    Byte();
                    length = Byte();
                    if (length == 0) return null;
                    if (length == 4)
                    {
                        int smallDays = UInt16();
                        return s_SqlEpoch.AddDays(smallDays).AddMinutes(UInt16());
                    }
                    int days = Int32();
                    uint ticks = (uint)Int32();
                    return s_SqlEpoch.AddDays(days).AddMilliseconds(Math.Round(ticks / 0.3));
                case 0x28: // DATEN
                    length = Byte();
                    return length == 0 ? null : (object)Date();
                case 0x2A: // DATETIME2N
                    int scale = Byte();
                    length = Byte();
                    if (length == 0) return null;
                    long units = 0;
                    byte[] time = Bytes(length - 3);
                    for (int i = time.Length - 1; i >= 0; i--) units = (units << 8) | time[i];
                    for (int i = scale; i < 7; i++) units *= 10;
                    return Date().AddTicks(units);
                case 0x6A: // DECIMALN
                case 0x6C: // NUMERICN
                    Byte();
                    Byte();
                    int decimalScale = Byte();
                    length = Byte();
                    if (length == 0) return null;
                    bool positive = Byte() == 1;
                    byte[] magnitude = new byte[16];
                    Array.Copy(Bytes(length - 1), magnitude, length - 1);
                    return new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4), BitConverter.ToInt32(magnitude, 8), !positive, (byte)decimalScale);
                case 0x24: // GUID
                    Byte();
                    length = Byte();
                    return length == 0 ? null : (object)new Guid(Bytes(16));
                case 0xE7: // NVARCHAR
                case 0xEF: // NCHAR
                    return Text(Encoding.Unicode, true);
                case 0xA7: // BIGVARCHAR
                case 0xAF: // BIGCHAR
                    // The collation is skipped in Text and the bytes are decoded as ISO-8859-1,
                    // where a real server decodes them by the collation's code page.
                    return Text(Encoding.GetEncoding(28591), true);
                case 0xA5: // BIGVARBINARY
                case 0xAD: // BIGBINARY
                    return Binary(UInt16());
                case 0x63: // NTEXT
                case 0x23: // TEXT
                case 0x22: // IMAGE
                    Int32();
                    if (type != 0x22) Bytes(5);
                    int pointer = Byte();
                    if (pointer == 0) return null;
                    Bytes(pointer + 8);
                    byte[] data = Bytes(Int32());
                    if (type == 0x22) return data;
                    return (type == 0x63 ? Encoding.Unicode : Encoding.GetEncoding(28591)).GetString(data);
                // Parameter types not handled above, such as time, datetimeoffset, xml,
                // sql_variant or table-valued ones, throw here, while a real server accepts them.
                default:
                    throw new NotSupportedException("The stand-in does not read parameters of TDS type 0x" + type.ToString("X2") + ".");
            }
        }

        DateTime Date()
        {
            byte[] date = Bytes(3);
            return new DateTime(1, 1, 1).AddDays(date[0] | (date[1] << 8) | (date[2] << 16));
        }

        object Text(Encoding encoding, bool hasCollation)
        {
            int maxLength = UInt16();
            if (hasCollation) Bytes(5);
            byte[] data = maxLength == 0xFFFF ? Plp() : Sized();
            return data == null ? null : encoding.GetString(data);
        }

        object Binary(int maxLength)
        {
            return maxLength == 0xFFFF ? Plp() : Sized();
        }

        byte[] Sized()
        {
            int length = UInt16();
            return length == 0xFFFF ? null : Bytes(length);
        }

        byte[] Plp()
        {
            long total = Int64();
            if (total == -1) return null;
            MemoryStream data = new MemoryStream();
            for (int chunk = Int32(); chunk != 0; chunk = Int32())
            {
                data.Write(Bytes(chunk), 0, chunk);
            }
            return data.ToArray();
        }
    }
}
