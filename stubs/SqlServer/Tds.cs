// Stand-in for SQL Server (see Program.cs): the TDS 7.4 wire format, only what Mono's SqlClient
// sends and reads. Packets, PRELOGIN, LOGIN7, request parsing and the response tokens.
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

/// <summary>A SQL Server type as it travels in TYPE_INFO, with its value encoding.</summary>
sealed class SqlType
{
    public const byte IntN = 0x26, BitN = 0x68, DecimalN = 0x6A, NumericN = 0x6C, FltN = 0x6D, MoneyN = 0x6E,
        DateTimeN = 0x6F, Guid = 0x24, VarChar = 0xA7, Char = 0xAF, NVarChar = 0xE7, NChar = 0xEF,
        VarBinary = 0xA5, Binary = 0xAD, Image = 0x22, Text = 0x23, NText = 0x63, Xml = 0xF1,
        Int1 = 0x30, Int2 = 0x34, Int4 = 0x38, Int8 = 0x7F, Bit = 0x32, Flt4 = 0x3B, Flt8 = 0x3E,
        Money = 0x3C, Money4 = 0x7A, DateTime = 0x3D, DateTim4 = 0x3A, DateN = 0x28, DateTime2N = 0x2A;

    public static readonly byte[] DefaultCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    public static readonly Encoding Latin1 = Encoding.Latin1;

    public byte Token;
    public int Size;          // bytes; -1 = max (PLP)
    public byte Precision, Scale;
    public byte[] Collation = DefaultCollation;

    public bool IsUnicode => Token is NVarChar or NChar or NText or Xml;
    public bool IsChar => Token is VarChar or Char or Text or NVarChar or NChar or NText or Xml;
    public bool IsBinary => Token is VarBinary or Binary or Image;
    public bool IsPlp => Size == -1 && Token is VarChar or NVarChar or VarBinary or Xml;

    public static SqlType Int(int size) => new() { Token = IntN, Size = size };
    public static SqlType Decimal(byte p, byte s) => new() { Token = DecimalN, Size = p <= 9 ? 5 : p <= 19 ? 9 : p <= 28 ? 13 : 17, Precision = p, Scale = s };
    public static SqlType NVar(int chars) => new() { Token = NVarChar, Size = chars < 0 || chars > 4000 ? -1 : chars * 2 };

    /// <summary>The type declared in a schema or by the program's DDL, e.g. "varchar(20)", "numeric(18, 8)".</summary>
    public static SqlType FromDeclared(string decl)
    {
        if (string.IsNullOrWhiteSpace(decl)) return null;
        var d = decl.Replace("[", "").Replace("]", "").Trim().ToLowerInvariant();
        var name = d; var args = new int[0];
        var p = d.IndexOf('(');
        if (p >= 0)
        {
            name = d.Substring(0, p).Trim();
            args = d.Substring(p + 1).TrimEnd(')', ' ').Split(',').Select(a => a.Trim() == "max" ? -1 : int.TryParse(a, out var n) ? n : -1).ToArray();
        }
        int Arg(int i, int def) => args.Length > i ? args[i] : def;
        switch (name)
        {
            case "integer": case "int": return Int(4);
            case "smallint": return Int(2);
            case "tinyint": return Int(1);
            case "bigint": return Int(8);
            case "bit": return new SqlType { Token = BitN, Size = 1 };
            case "decimal": case "numeric": return Decimal((byte)Arg(0, 18), (byte)Arg(1, 0));
            case "money": return new SqlType { Token = MoneyN, Size = 8 };
            case "smallmoney": return new SqlType { Token = MoneyN, Size = 4 };
            case "float": return new SqlType { Token = FltN, Size = 8 };
            case "real": return new SqlType { Token = FltN, Size = 4 };
            // date, datetime2 and smalldatetime all travel as an 8-byte datetime, with its
            // narrower range and 1/300-second precision; SQL Server describes them with their own
            // types (DATEN, DATETIME2N, and a 4-byte DATETIMN for smalldatetime).
            case "datetime": case "datetime2": case "smalldatetime": case "date": return new SqlType { Token = DateTimeN, Size = 8 };
            case "uniqueidentifier": return new SqlType { Token = Guid, Size = 16 };
            case "varchar": case "char": var n = Arg(0, 1); return new SqlType { Token = name == "char" && n > 0 ? Char : VarChar, Size = n < 0 || n > 8000 ? -1 : n };
            case "nvarchar": case "nchar": case "sysname": var m = Arg(0, name == "sysname" ? 128 : 1); return new SqlType { Token = name == "nchar" && m > 0 ? NChar : NVarChar, Size = m < 0 || m > 4000 ? -1 : m * 2 };
            // text, ntext, xml and image go out as max-size varchar, nvarchar and varbinary, and
            // binary(n) as varbinary(n); SQL Server describes such columns with the TEXT, NTEXT,
            // XML, IMAGE and BINARY types instead.
            case "text": return new SqlType { Token = VarChar, Size = -1 };
            case "ntext": case "xml": return NVar(-1);
            case "varbinary": case "binary": case "image": case "blob": var b = Arg(0, -1); return new SqlType { Token = VarBinary, Size = b < 0 || b > 8000 ? -1 : b };
            default: return null;
        }
    }

    /// <summary>A type for a value with no declared type (an expression column).</summary>
    public static SqlType Infer(IEnumerable<object> values)
    {
        var v = values.FirstOrDefault(x => x != null && x is not DBNull);
        switch (v)
        {
            case long l: return values.All(x => x is not long y || (y >= int.MinValue && y <= int.MaxValue)) ? Int(4) : Int(8);
            case double: return new SqlType { Token = FltN, Size = 8 };
            case byte[]: return new SqlType { Token = VarBinary, Size = -1 };
            case string s when Engine.LooksLikeDateTime(s): return new SqlType { Token = DateTimeN, Size = 8 };
            // An expression column takes its type from its first non-null value, and an all-null
            // or plain-text column becomes nvarchar(4000) unless a string is longer; SQL Server
            // types such a column from the expression itself.
            default: return NVar(values.Any(x => x is string s && s.Length > 4000) ? -1 : 4000);
        }
    }

    public void WriteTypeInfo(TdsWriter w)
    {
        w.Byte(Token);
        switch (Token)
        {
            case IntN: case BitN: case FltN: case MoneyN: case DateTimeN: case Guid: w.Byte((byte)Size); break;
            case DecimalN: case NumericN: w.Byte((byte)Size); w.Byte(Precision); w.Byte(Scale); break;
            case VarChar: case Char: case NVarChar: case NChar: w.UShort(Size < 0 ? (ushort)0xFFFF : (ushort)Size); w.Bytes(Collation); break;
            case VarBinary: case Binary: w.UShort(Size < 0 ? (ushort)0xFFFF : (ushort)Size); break;
            default: throw new InvalidOperationException("type " + Token);
        }
    }

    public void WriteValue(TdsWriter w, object v)
    {
        var isNull = v == null || v is DBNull;
        switch (Token)
        {
            case IntN:
                if (isNull) { w.Byte(0); break; }
                var l = Engine.ToLong(v); w.Byte((byte)Size);
                if (Size == 1) w.Byte((byte)l); else if (Size == 2) w.UShort((ushort)(short)l); else if (Size == 4) w.Int((int)l); else w.Long(l);
                break;
            case BitN:
                if (isNull) { w.Byte(0); break; }
                w.Byte(1); w.Byte(Engine.ToBool(v) ? (byte)1 : (byte)0); break;
            case FltN:
                if (isNull) { w.Byte(0); break; }
                var d = Engine.ToDouble(v); w.Byte((byte)Size);
                if (Size == 4) w.Int(BitConverter.SingleToInt32Bits((float)d)); else w.Long(BitConverter.DoubleToInt64Bits(d));
                break;
            case MoneyN:
                if (isNull) { w.Byte(0); break; }
                var money = (long)decimal.Round(Engine.ToDecimal(v) * 10000m); w.Byte((byte)Size);
                if (Size == 4) w.Int((int)money); else { w.Int((int)(money >> 32)); w.Int((int)money); }
                break;
            case DateTimeN:
                if (isNull) { w.Byte(0); break; }
                var dt = Engine.ToDateTime(v); var span = dt - new System.DateTime(1900, 1, 1);
                w.Byte(8); w.Int((int)Math.Floor(span.TotalDays)); w.Int((int)Math.Round((dt.TimeOfDay.Ticks) / (TimeSpan.TicksPerMillisecond * 10 / 3.0)));
                break;
            case Guid:
                if (isNull) { w.Byte(0); break; }
                w.Byte(16); w.Bytes(Engine.ToGuid(v).ToByteArray()); break;
            case DecimalN: case NumericN:
                if (isNull) { w.Byte(0); break; }
                var dec = decimal.Round(Engine.ToDecimal(v), Scale);
                var scaled = new System.Numerics.BigInteger(decimal.Truncate(Math.Abs(dec) * Pow10(Scale)));
                var mag = new byte[Size - 1]; scaled.TryWriteBytes(mag, out _, isUnsigned: true);
                w.Byte((byte)Size); w.Byte(dec < 0 ? (byte)0 : (byte)1); w.Bytes(mag); break;
            default:
                byte[] data = isNull ? null : IsBinary ? Engine.ToBytes(v) : (IsUnicode ? Encoding.Unicode : Latin1).GetBytes(Engine.ToText(v));
                if (IsPlp)
                {
                    if (data == null) { w.Long(-1); break; }
                    w.Long(data.Length); if (data.Length > 0) { w.Int(data.Length); w.Bytes(data); } w.Int(0);
                }
                else
                {
                    if (data == null) { w.UShort(0xFFFF); break; }
                    if (Size > 0 && data.Length > Size) data = data.Take(Size).ToArray();
                    w.UShort((ushort)data.Length); w.Bytes(data);
                }
                break;
        }
    }

    static decimal Pow10(int n) { decimal r = 1; for (var i = 0; i < n; i++) r *= 10; return r; }
}

/// <summary>One RPC parameter as the client sent it.</summary>
sealed class RpcParam
{
    public string Name;
    public SqlType Type;
    public object Value;
    public bool IsOutput;
    public bool IsDefault;
}

/// <summary>Builds the payload of one response message; Send splits it into packets.</summary>
sealed class TdsWriter
{
    readonly MemoryStream ms = new();
    public void Byte(byte b) => ms.WriteByte(b);
    public void Bytes(byte[] b) => ms.Write(b, 0, b.Length);
    public void UShort(ushort v) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(s, v); ms.Write(s); }
    public void Int(int v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(s, v); ms.Write(s); }
    public void Long(long v) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(s, v); ms.Write(s); }
    public void BVarChar(string s) { s ??= ""; Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { s ??= ""; UShort((ushort)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    /// <summary>A token whose body starts with its USHORT length.</summary>
    public void Sized(byte token, Action<TdsWriter> body)
    {
        var inner = new TdsWriter(); body(inner);
        var bytes = inner.ms.ToArray();
        Byte(token); UShort((ushort)bytes.Length); Bytes(bytes);
    }

    public void EnvChange(byte type, string newValue, string oldValue) => Sized(0xE3, t => { t.Byte(type); t.BVarChar(newValue); t.BVarChar(oldValue); });

    public void Done(byte token, ushort status, ushort curCmd, long count) { Byte(token); UShort(status); UShort(curCmd); Long(count); }

    public void Message(bool error, int number, byte severity, string text, string proc) => Sized(error ? (byte)0xAA : (byte)0xAB, t =>
    {
        // The server name is always STANDIN and the line number always 1; SQL Server sends its
        // instance name and the line of the failing statement.
        t.Int(number); t.Byte(1); t.Byte(severity); t.UsVarChar(text); t.BVarChar("STANDIN"); t.BVarChar(proc ?? ""); t.Int(1);
    });

    public void ColMetadata(IList<Column> cols)
    {
        Byte(0x81); UShort((ushort)cols.Count);
        // Every column is flagged nullable whatever its declaration; SQL Server clears that flag
        // for NOT NULL columns.
        foreach (var c in cols) { Int(0); UShort(0x0009); c.Type.WriteTypeInfo(this); BVarChar(c.Name); }
    }

    public void Row(IList<Column> cols, object[] values)
    {
        Byte(0xD1);
        for (var i = 0; i < cols.Count; i++) cols[i].Type.WriteValue(this, values[i]);
    }

    public void ReturnValue(int ordinal, RpcParam p, object value)
    {
        Byte(0xAC); UShort((ushort)ordinal); BVarChar(p.Name); Byte(0x01); Int(0); UShort(0x0009);
        p.Type.WriteTypeInfo(this); p.Type.WriteValue(this, value);
    }

    public void Send(NetworkStream stream, byte packetType, int packetSize)
    {
        var data = ms.ToArray();
        var max = packetSize - 8; var offset = 0; byte id = 1;
        do
        {
            var n = Math.Min(max, data.Length - offset);
            var header = new byte[8];
            header[0] = packetType; header[1] = offset + n >= data.Length ? (byte)1 : (byte)0;
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)(n + 8));
            header[6] = id++;
            stream.Write(header); stream.Write(data, offset, n);
            offset += n;
        } while (offset < data.Length);
        stream.Flush();
        ms.SetLength(0);
    }
}

/// <summary>Reads the fields of one request message.</summary>
sealed class TdsReader
{
    readonly byte[] b; int pos;
    public TdsReader(byte[] data, int start = 0) { b = data; pos = start; }
    public bool More => pos < b.Length;
    public int Pos { get => pos; set => pos = value; }
    public byte Byte() => b[pos++];
    public ushort UShort() { var v = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(pos)); pos += 2; return v; }
    public int Int() { var v = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(pos)); pos += 4; return v; }
    public long Long() { var v = BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(pos)); pos += 8; return v; }
    public byte[] Bytes(int n) { var v = b.AsSpan(pos, n).ToArray(); pos += n; return v; }
    public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

    /// <summary>The ALL_HEADERS block that opens SQLBatch and RPC requests.</summary>
    public void SkipAllHeaders() { var total = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(pos)); pos += total; }

    public SqlType TypeInfo()
    {
        var t = new SqlType { Token = Byte() };
        switch (t.Token)
        {
            case SqlType.IntN: case SqlType.BitN: case SqlType.FltN: case SqlType.MoneyN: case SqlType.DateTimeN: case SqlType.Guid: t.Size = Byte(); break;
            case SqlType.DecimalN: case SqlType.NumericN: t.Size = Byte(); t.Precision = Byte(); t.Scale = Byte(); break;
            case SqlType.VarChar: case SqlType.Char: case SqlType.NVarChar: case SqlType.NChar:
                var n = UShort(); t.Size = n == 0xFFFF ? -1 : n; t.Collation = Bytes(5); break;
            case SqlType.VarBinary: case SqlType.Binary: var m = UShort(); t.Size = m == 0xFFFF ? -1 : m; break;
            case SqlType.Text: case SqlType.NText: t.Size = Int(); t.Collation = Bytes(5); break;
            case SqlType.Image: t.Size = Int(); break;
            // A typed xml parameter, one naming a schema collection, throws here, while SQL Server
            // accepts it.
            case SqlType.Xml: t.Size = -1; if (Byte() != 0) throw new NotSupportedException("xml schema"); break;
            case SqlType.DateTime2N: t.Scale = Byte(); break;
            case SqlType.Int1: t.Size = 1; break;
            case SqlType.Int2: t.Size = 2; break;
            case SqlType.Int4: case SqlType.Money4: case SqlType.Flt4: case SqlType.DateTim4: t.Size = 4; break;
            case SqlType.Int8: case SqlType.Money: case SqlType.Flt8: case SqlType.DateTime: t.Size = 8; break;
            case SqlType.Bit: t.Size = 1; break;
            case SqlType.DateN: break;
            // Other parameter types that SQL Server accepts, such as time, datetimeoffset and
            // sql_variant, also throw here.
            default: throw new NotSupportedException("parameter type 0x" + t.Token.ToString("X2"));
        }
        return t;
    }

    /// <summary>A value of the given type, as .NET: long, bool, double, decimal, DateTime, Guid, string, byte[] or null.</summary>
    public object Value(SqlType t)
    {
        switch (t.Token)
        {
            case SqlType.Int1: return (long)Byte();
            case SqlType.Int2: return (long)(short)UShort();
            case SqlType.Int4: return (long)Int();
            case SqlType.Int8: return Long();
            case SqlType.Bit: return Byte() != 0;
            case SqlType.Flt4: return (double)BitConverter.Int32BitsToSingle(Int());
            case SqlType.Flt8: return BitConverter.Int64BitsToDouble(Long());
            case SqlType.Money: { long hi = Int(); long lo = (uint)Int(); return ((hi << 32) | lo) / 10000m; }
            case SqlType.Money4: return Int() / 10000m;
            case SqlType.DateTime: return DateTimeValue(8);
            case SqlType.DateTim4: return DateTimeValue(4);
            case SqlType.DateN: { var len = Byte(); if (len == 0) return null; return Date3(); }
            case SqlType.DateTime2N:
            {
                var len = Byte(); if (len == 0) return null;
                var tb = Bytes(len - 3); long ticks = 0; for (var i = tb.Length - 1; i >= 0; i--) ticks = (ticks << 8) | tb[i];
                for (var i = t.Scale; i < 7; i++) ticks *= 10;
                return Date3().AddTicks(ticks);
            }
            case SqlType.IntN:
            {
                var len = Byte();
                return len switch { 0 => null, 1 => (long)Byte(), 2 => (long)(short)UShort(), 4 => (long)Int(), _ => Long() };
            }
            case SqlType.BitN: { var len = Byte(); return len == 0 ? null : Byte() != 0; }
            case SqlType.FltN:
            {
                var len = Byte();
                return len switch { 0 => null, 4 => (double)BitConverter.Int32BitsToSingle(Int()), _ => BitConverter.Int64BitsToDouble(Long()) };
            }
            case SqlType.MoneyN:
            {
                var len = Byte(); if (len == 0) return null;
                if (len == 4) return Int() / 10000m;
                long hi = Int(); long lo = (uint)Int(); return ((hi << 32) | lo) / 10000m;
            }
            case SqlType.DateTimeN: { var len = Byte(); return len == 0 ? null : DateTimeValue(len); }
            case SqlType.Guid: { var len = Byte(); return len == 0 ? null : new Guid(Bytes(16)); }
            case SqlType.DecimalN: case SqlType.NumericN:
            {
                var len = Byte(); if (len == 0) return null;
                var sign = Byte(); var mag = new System.Numerics.BigInteger(Bytes(len - 1), isUnsigned: true);
                var value = (decimal)mag; for (var i = 0; i < t.Scale; i++) value /= 10;
                return sign == 0 ? -value : value;
            }
            case SqlType.Text: case SqlType.NText: case SqlType.Image:
            {
                var len = Int(); if (len == -1) return null;
                return Decode(t, Bytes(len));
            }
            default:
            {
                byte[] data;
                if (t.Size == -1)
                {
                    var total = Long(); if (total == -1) return null;
                    using var ms = new MemoryStream();
                    for (var chunk = Int(); chunk != 0; chunk = Int()) ms.Write(Bytes(chunk));
                    data = ms.ToArray();
                }
                else
                {
                    var len = UShort(); if (len == 0xFFFF) return null;
                    data = Bytes(len);
                }
                return Decode(t, data);
            }
        }
    }

    static object Decode(SqlType t, byte[] data) => t.IsBinary ? data : (t.IsUnicode ? Encoding.Unicode : SqlType.Latin1).GetString(data);

    DateTime Date3() { var d = Bytes(3); return new DateTime(1, 1, 1).AddDays(d[0] | (d[1] << 8) | (d[2] << 16)); }

    DateTime DateTimeValue(int len)
    {
        if (len == 4) { var days = UShort(); var mins = UShort(); return new DateTime(1900, 1, 1).AddDays(days).AddMinutes(mins); }
        var d = Int(); var ticks = (uint)Int();
        return new DateTime(1900, 1, 1).AddDays(d).AddTicks((long)Math.Round(ticks * (TimeSpan.TicksPerMillisecond * 10 / 3.0)));
    }
}
