// The TDS protocol (MS-TDS 7.4) of the SQL Server stand-in, one TdsSession per client connection: PRELOGIN (encryption
// not supported), LOGIN7 (the database it names is the catalog; any user and password), SQL batches, RPC (sp_executesql
// and stored procedures by name, with OUTPUT parameters; the return status is 0), Transaction Manager requests (begin,
// commit, rollback), attention. Results go back as COLMETADATA/ROW/DONE tokens, errors as ERROR tokens.
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

/// <summary>A column or parameter type as it goes on the wire.</summary>
public class WireType
{
    public byte Code;      // 0x26 INTN, 0x68 BITN, 0x6D FLTN, 0x6A DECIMALN, 0x6F DATETIMN, 0xE7 NVARCHAR, 0xA5 BIGVARBINARY
    public int Len;       // INTN: 1, 2, 4 or 8
    public byte Prec, Scale;
    public bool Max;      // nvarchar(max) / varbinary(max): sent as PLP

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The wire type for a declared type (SQLite's decltype or a T-SQL type), checked against the values.</summary>
    public static WireType For(string declared, IEnumerable<object> values)
    {
        var vs = values.Where(v => v != null).ToList();
        string d = (declared ?? "").ToLowerInvariant();
        string name = d.Split('(')[0].Trim();
        int[] args = d.Contains('(') ? d.Substring(d.IndexOf('(') + 1).TrimEnd(')').Split(',').Select(a => int.TryParse(a, out int n) ? n : 0).ToArray() : new int[0];
        WireType w;
        if (name == "bit") w = new WireType { Code = 0x68, Len = 1 };
        else if (name.Contains("int")) w = new WireType { Code = 0x26, Len = 4 };
        else if (name == "decimal") w = new WireType { Code = 0x6A, Prec = (byte)(args.Length > 0 && args[0] > 0 ? args[0] : 18), Scale = (byte)(args.Length > 1 ? args[1] : 0) };
        else if (name == "datetime") w = new WireType { Code = 0x6F, Len = 8 };
        else if (name.Contains("char") || name == "text") w = Text();
        else if (name == "image") w = new WireType { Code = 0xA5 };
        else if (vs.Count > 0 && vs.All(v => v is long)) w = new WireType { Code = 0x26, Len = 4 };
        else if (vs.Count > 0 && vs.All(v => v is long || v is double)) w = new WireType { Code = 0x6D, Len = 8 };
        else if (vs.Count > 0 && vs.All(v => v is byte[])) w = new WireType { Code = 0xA5 };
        else w = Text();
        if (!vs.All(w.Fits)) w = vs.Count > 0 && vs.All(v => v is byte[]) ? new WireType { Code = 0xA5 } : Text();
        if (w.Code == 0x26 && w.Len == 4 && vs.Any(v => Math.Abs(System.Convert.ToDouble(v, Inv)) > int.MaxValue)) w.Len = 8;
        if (w.Code == 0xE7) w.Max = vs.Any(v => Functions.Text(v).Length > 4000);
        if (w.Code == 0xA5) w.Max = vs.Any(v => ((byte[])v).Length > 8000);
        return w;
    }

    static WireType Text() => new WireType { Code = 0xE7 };

    bool Fits(object v) => Code switch
    {
        0x26 or 0x68 => v is long || (v is double d && d == Math.Floor(d)) || (v is string s && long.TryParse(s.Trim(), NumberStyles.AllowLeadingSign, Inv, out _)),
        0x6D or 0x6A => v is long || v is double || (v is string s && decimal.TryParse(s.Trim(), NumberStyles.Float, Inv, out _)),
        0x6F => v is string && Functions.Date(v) != null,
        0xA5 => v is byte[],
        _ => true
    };

    public void WriteType(Writer w)
    {
        w.U8(Code);
        switch (Code)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F: w.U8((byte)Len); break;
            case 0x6A: w.U8(17); w.U8(Prec); w.U8(Scale); break;
            case 0xE7: w.U16(Max ? (ushort)0xFFFF : (ushort)8000); w.Bytes(Tds.Collation); break;
            case 0xA5: w.U16(Max ? (ushort)0xFFFF : (ushort)8000); break;
        }
    }

    public void WriteValue(Writer w, object v)
    {
        if (Code == 0xE7 || Code == 0xA5)
        {
            byte[] b = v == null ? null : Code == 0xA5 ? (byte[])v : Encoding.Unicode.GetBytes(Functions.Text(v));
            if (Max) w.Plp(b);
            else if (b == null) w.U16(0xFFFF);
            else { w.U16((ushort)b.Length); w.Bytes(b); }
            return;
        }
        if (v == null) { w.U8(0); return; }
        switch (Code)
        {
            case 0x26:
                long n = v is string s ? long.Parse(s.Trim(), Inv) : System.Convert.ToInt64(v, Inv);
                w.U8((byte)Len);
                for (int i = 0; i < Len; i++) w.U8((byte)(n >> (8 * i)));
                break;
            case 0x68:
                w.U8(1);
                w.U8((byte)(System.Convert.ToDouble(v, Inv) != 0 ? 1 : 0));
                break;
            case 0x6D:
                w.U8(8);
                w.U64((ulong)BitConverter.DoubleToInt64Bits(System.Convert.ToDouble(v, Inv)));
                break;
            case 0x6A:
                decimal m = Math.Round(v is string t ? decimal.Parse(t.Trim(), NumberStyles.Float, Inv) : System.Convert.ToDecimal(v, Inv), Scale, MidpointRounding.AwayFromZero);
                var scaled = BigInteger.Abs(new BigInteger(m * (decimal)Math.Pow(10, Scale)));
                w.U8(17);
                w.U8((byte)(m < 0 ? 0 : 1));
                var mag = scaled.ToByteArray();
                for (int i = 0; i < 16; i++) w.U8(i < mag.Length ? mag[i] : (byte)0);
                break;
            case 0x6F:
                var d = Functions.Date(v).Value;
                w.U8(8);
                w.U32((uint)(d.Date - new DateTime(1900, 1, 1)).Days);
                w.U32((uint)Math.Min(25919999, Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3)));
                break;
        }
    }
}

/// <summary>A little-endian token writer.</summary>
public class Writer
{
    public readonly MemoryStream Out = new();
    public void U8(byte b) => Out.WriteByte(b);
    public void U16(ushort v) { U8((byte)v); U8((byte)(v >> 8)); }
    public void U32(uint v) { U16((ushort)v); U16((ushort)(v >> 16)); }
    public void U64(ulong v) { U32((uint)v); U32((uint)(v >> 32)); }
    public void Bytes(byte[] b) => Out.Write(b);
    public void BVarchar(string s) { U8((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarchar(string s) { U16((ushort)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    public void Plp(byte[] b)
    {
        if (b == null) { U64(ulong.MaxValue); return; }
        U64((ulong)b.Length);
        if (b.Length > 0) { U32((uint)b.Length); Bytes(b); }
        U32(0);
    }

    public void Done(byte token, ushort status, long count) { U8(token); U16(status); U16(0); U64((ulong)count); }
}

public class Tds
{
    // Chinese_PRC_CI_AS: LCID 0x0804, ignore case, kana and width; sort id 0. VarChar parameters come in code page 936.
    public static readonly byte[] Collation = { 0x04, 0x08, 0xD0, 0x00, 0x00 };
    public const byte DONE = 0xFD, DONEPROC = 0xFE, DONEINPROC = 0xFF;
    public const ushort MORE = 0x01, ERROR = 0x02, COUNT = 0x10, ATTN = 0x20;
}

public class TdsSession
{
    readonly TcpClient client;
    readonly Stream net;
    readonly Catalogs catalogs;
    Engine engine;
    int packetSize = 4096;
    byte packetId;
    long transaction;

    public TdsSession(TcpClient client, Catalogs catalogs)
    {
        this.client = client;
        this.catalogs = catalogs;
        net = client.GetStream();
    }

    public void Run()
    {
        try
        {
            while (Read() is (int type, int status, byte[] data))
            {
                // SQL Server's connection reset also clears session state such as temporary tables
                // and SET options; this stub only rolls back an open transaction and turns NOCOUNT
                // off again.
                if ((status & 0x08) != 0 && engine != null)   // RESETCONNECTION: a pooled connection taken again
                {
                    if (engine.TranCount > 0) engine.Rollback();
                    engine.NoCount = false;
                }
                switch (type)
                {
                    case 18: Prelogin(); break;
                    case 16: Login(data); break;
                    case 1: Batch(data); break;
                    case 3: Rpc(data); break;
                    case 14: TransactionManager(data); break;
                    case 6: var w = new Writer(); w.Done(Tds.DONE, Tds.ATTN, 0); Send(w); break;
                    default: throw new InvalidDataException("TDS packet type " + type + " is not supported");
                }
            }
        }
        catch (Exception e) when (e is IOException || e is SocketException) { }
        catch (Exception e) { Console.Error.WriteLine(e); }
        finally
        {
            engine?.Db.Dispose();
            client.Close();
        }
    }

    (int, int, byte[])? Read()
    {
        var message = new MemoryStream();
        var header = new byte[8];
        int type = -1, status = 0;
        while (true)
        {
            if (!ReadExact(header)) return null;
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            if (!ReadExact(body)) return null;
            if (type < 0) { type = header[0]; status = header[1]; }
            message.Write(body);
            if ((header[1] & 1) != 0) return (type, status, message.ToArray());
        }
    }

    bool ReadExact(byte[] b)
    {
        for (int n = 0, r; n < b.Length; n += r)
            if ((r = net.Read(b, n, b.Length - n)) == 0) return false;
        return true;
    }

    void Send(Writer w)
    {
        var data = w.Out.ToArray();
        int chunk = packetSize - 8, at = 0;
        do
        {
            int n = Math.Min(chunk, data.Length - at);
            var packet = new byte[n + 8];
            packet[0] = 4;
            packet[1] = (byte)(at + n >= data.Length ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)(n + 8));
            packet[5] = 0x33;
            packet[6] = ++packetId;
            Array.Copy(data, at, packet, 8, n);
            net.Write(packet);
            at += n;
        } while (at < data.Length);
    }

    void Prelogin()
    {
        // options VERSION, ENCRYPTION (2 = not supported), INSTOPT, THREADID, MARS, then the terminator
        byte[][] values = { new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
        var w = new Writer();
        int offset = values.Length * 5 + 1;
        for (int i = 0; i < values.Length; i++)
        {
            w.U8((byte)i);
            w.U8((byte)(offset >> 8)); w.U8((byte)offset);
            w.U8(0); w.U8((byte)values[i].Length);
            offset += values[i].Length;
        }
        w.U8(0xFF);
        foreach (var v in values) w.Bytes(v);
        Send(w);
    }

    static string LoginString(byte[] d, int field) =>
        Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, field), BitConverter.ToUInt16(d, field + 2) * 2);

    void Login(byte[] d)
    {
        uint version = BitConverter.ToUInt32(d, 4);
        int requested = (int)BitConverter.ToUInt32(d, 8);
        string database = LoginString(d, 68);
        var w = new Writer();
        try
        {
            engine = new Engine(catalogs, database, catalogs.PathOf(database));
        }
        catch (Exception e)
        {
            Error(w, new TsqlError(4060, $"Cannot open database \"{database}\" requested by the login. The login failed. {e.Message}", 11));
            w.Done(Tds.DONE, Tds.ERROR, 0);
            Send(w);
            return;
        }
        EnvChange(w, 1, database, "master");
        w.U8(0xE3); w.U16(1 + 1 + 5 + 1); w.U8(7); w.U8(5); w.Bytes(Tds.Collation); w.U8(0);
        EnvChange(w, 2, "us_english", "");
        EnvChange(w, 4, requested.ToString(), packetSize.ToString());
        const string program = "Microsoft SQL Server";
        w.U8(0xAD);
        w.U16((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
        w.U8(1);
        // The version in LOGINACK echoes the one the client sent in LOGIN7; SQL Server answers
        // with the TDS version it supports.
        w.U8((byte)(version >> 24)); w.U8((byte)(version >> 16)); w.U8((byte)(version >> 8)); w.U8((byte)version);
        w.BVarchar(program);
        w.Bytes(new byte[] { 16, 0, 0x07, 0xD0 });
        w.Done(Tds.DONE, 0, 0);
        Send(w);
        packetSize = Math.Clamp(requested, 512, 32767);
    }

    static void EnvChange(Writer w, byte type, string now, string old)
    {
        w.U8(0xE3);
        w.U16((ushort)(1 + 1 + now.Length * 2 + 1 + old.Length * 2));
        w.U8(type);
        w.BVarchar(now);
        w.BVarchar(old);
    }

    static void Error(Writer w, TsqlError e)
    {
        const string server = "SqlServerStandIn";
        string text = e.Message.Length > 4000 ? e.Message.Substring(0, 4000) : e.Message;
        w.U8(0xAA);
        // State is always 1, the procedure name always empty and the line number always 1; SQL
        // Server reports the real state, procedure and line of the failing statement.
        w.U16((ushort)(4 + 1 + 1 + 2 + text.Length * 2 + 1 + server.Length * 2 + 1 + 4));
        w.U32((uint)e.Number);
        w.U8(1);
        w.U8(e.Class);
        w.UsVarchar(text);
        w.BVarchar(server);
        w.BVarchar("");
        w.U32(1);
    }

    /// <summary>Runs a request on the engine and writes what it produced, then the error if it failed.</summary>
    TsqlError Produce(Writer w, byte done, Action run)
    {
        engine.Outputs = new List<object>();
        TsqlError error = null;
        try { run(); }
        catch (TsqlError e) { error = e; }
        catch (Exception e) { error = new TsqlError(50000, e.Message); }
        foreach (var o in engine.Outputs)
        {
            if (o is ResultSet rs)
            {
                Results(w, rs);
                // The row count and COUNT flag go out for every result set even under SET NOCOUNT
                // ON, whereas SQL Server drops the count for SELECTs too.
                w.Done(done, Tds.MORE | Tds.COUNT, rs.Rows.Count);
            }
            else if (o is Tran change) Transaction(w, change);
            else w.Done(done, (ushort)(Tds.MORE | (engine.NoCount ? 0 : Tds.COUNT)), (long)o);
        }
        if (error != null)
        {
            Console.Error.WriteLine($"[{engine.Catalog}] error {error.Number}: {error.Message}");
            Error(w, error);
        }
        return error;
    }

    static void Results(Writer w, ResultSet rs)
    {
        var types = new WireType[rs.Names.Count];
        for (int i = 0; i < types.Length; i++)
            types[i] = WireType.For(i < rs.Types.Count ? rs.Types[i] : null, rs.Rows.Select(r => r[i]));
        w.U8(0x81);
        w.U16((ushort)types.Length);
        for (int i = 0; i < types.Length; i++)
        {
            w.U32(0);
            // Bit 0 of these flags marks the column nullable, so every column is reported
            // nullable; SQL Server reports each column's real nullability.
            w.U16(0x0009);
            types[i].WriteType(w);
            string name = rs.Names[i];
            // Any name containing one of these characters is sent empty, even an alias such as [a
            // b]; SQL Server sends an empty name only for an expression with no alias.
            w.BVarchar(name.IndexOfAny("()+-*/|' ,".ToCharArray()) >= 0 ? "" : name);   // an unnamed expression
        }
        foreach (var row in rs.Rows)
        {
            w.U8(0xD1);
            for (int i = 0; i < types.Length; i++) types[i].WriteValue(w, row[i]);
        }
    }

    static int Headers(byte[] d) => (int)BitConverter.ToUInt32(d, 0);

    void Batch(byte[] d)
    {
        int start = Headers(d);
        string text = Encoding.Unicode.GetString(d, start, d.Length - start);
        var w = new Writer();
        var error = Produce(w, Tds.DONE, () => engine.RunBatch(text));
        w.Done(Tds.DONE, error != null ? Tds.ERROR : (ushort)0, 0);
        Send(w);
    }

    void Rpc(byte[] d)
    {
        int p = Headers(d);
        int nameLength = BitConverter.ToUInt16(d, p);
        p += 2;
        // Any procedure id is run as sp_executesql here; SQL Server maps each well-known id to its
        // own system procedure.
        string name = "sp_executesql";   // a procedure id (SqlClient's: 10, sp_executesql)
        if (nameLength == 0xFFFF) p += 2;
        else
        {
            name = Encoding.Unicode.GetString(d, p, nameLength * 2);
            p += nameLength * 2;
        }
        p += 2;   // option flags
        var args = new List<Arg>();
        while (p < d.Length && d[p] != 0x80 && d[p] != 0xFF)
        {
            var a = new Arg();
            int n = d[p++];
            a.Name = Encoding.Unicode.GetString(d, p, n * 2).TrimEnd();   // SqlClient sends "@emp_level " as written; SQL Server matches it
            p += n * 2;
            byte status = d[p++];
            a.Output = (status & 1) != 0;
            a.Default = (status & 2) != 0;
            (a.Type, a.Value) = ParamReader.Read(d, ref p);
            args.Add(a);
        }
        var w = new Writer();
        var error = Produce(w, Tds.DONEINPROC, () =>
        {
            if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)) engine.RunBatch(Functions.Text(args[0].Value), args.Skip(2).ToList());
            else engine.CallProc(name, args);
        });
        if (error == null)
        {
            w.U8(0x79);
            w.U32(0);
            foreach (var a in args.Where(a => a.Output))
            {
                w.U8(0xAC);
                w.U16((ushort)args.IndexOf(a));
                w.BVarchar(a.Name);
                w.U8(1);
                w.U32(0);
                w.U16(0x0009);
                var type = WireType.For(a.Type, new[] { a.Value });
                type.WriteType(w);
                type.WriteValue(w, a.Value);
            }
        }
        w.Done(Tds.DONEPROC, error != null ? Tds.ERROR : (ushort)0, 0);
        Send(w);
    }

    void TransactionManager(byte[] d)
    {
        int request = BitConverter.ToUInt16(d, Headers(d));
        var w = new Writer();
        var error = Produce(w, Tds.DONE, () =>
        {
            // Every request other than begin and commit rolls back here, a save-point request
            // included; the isolation level and name that a begin request carries are not read.
            if (request == 5) engine.Begin();
            else if (request == 7) engine.Commit();
            else engine.Rollback();   // 8
        });
        w.Done(Tds.DONE, error != null ? Tds.ERROR : (ushort)0, 0);
        Send(w);
    }

    /// <summary>ENVCHANGE of a transaction begun (its new descriptor) or ended (the old one).</summary>
    void Transaction(Writer w, Tran change)
    {
        if (change == Tran.Begin) transaction++;
        w.U8(0xE3);
        w.U16(1 + 1 + 8 + 1);
        w.U8((byte)change);
        if (change != Tran.Begin) w.U8(0);
        w.U8(8);
        w.U64((ulong)transaction);
        if (change == Tran.Begin) w.U8(0);
    }
}

/// <summary>Reads a parameter's TYPE_INFO and value; returns its T-SQL type and its value as the engine keeps it.</summary>
static class ParamReader
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static (string, object) Read(byte[] d, ref int p)
    {
        byte type = d[p++];
        switch (type)
        {
            case 0x26:   // int
            {
                p++;
                int len = d[p++];
                p += len;
                return ("int", len == 0 ? null : (long)BitConverter.ToInt32(d, p - 4));
            }
            case 0x6C:
            {
                p++;
                byte prec = d[p++], scale = d[p++];
                int len = d[p++];
                string name = $"decimal({prec},{scale})";
                if (len == 0) return (name, null);
                var mag = new BigInteger(d.AsSpan(p + 1, len - 1), isUnsigned: true);
                double v = (double)((decimal)mag / (decimal)Math.Pow(10, scale)) * (d[p] == 0 ? -1 : 1);
                p += len;
                return (name, v);
            }
            case 0x6F:
            {
                p++;
                int len = d[p++];
                p += len;
                return ("datetime", len == 0 ? null : DateTime8(d, p - 8));
            }
            case 0xA7: case 0xAF: case 0xE7:
            {
                int max = BitConverter.ToUInt16(d, p);
                p += 2;
                bool unicode = type == 0xE7;
                Encoding encoding = unicode ? Encoding.Unicode : Encoding.GetEncoding(936);   // the collation the server announced
                p += 5;
                byte[] bytes = max == 0xFFFF ? Plp(d, ref p) : Short(d, ref p);
                string name = (type == 0xA7 ? "varchar" : type == 0xAF ? "char" : "nvarchar") + (max == 0xFFFF ? "(max)" : $"({(unicode ? max / 2 : max)})");
                return (name, bytes == null ? null : encoding.GetString(bytes));
            }
            case 0x22: case 0x63:   // image; ntext (a statement of sp_executesql over 4000 characters)
            {
                p += type == 0x22 ? 4 : 9;   // the length, and for ntext the collation
                int len = BitConverter.ToInt32(d, p);
                p += 4;
                if (len < 0) return (type == 0x22 ? "image" : "ntext", null);
                var bytes = d.AsSpan(p, len).ToArray();
                p += len;
                return type == 0x22 ? ("image", bytes) : ("ntext", Encoding.Unicode.GetString(bytes));
            }
            default:
                throw new TsqlError(50000, $"Parameter type 0x{type:X2} is not supported by the stand-in.");
        }
    }

    static string DateTime8(byte[] d, int p) =>
        new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(d, p)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(d, p + 4) / 0.3)).ToString(Functions.DateFormat, Inv);

    static byte[] Short(byte[] d, ref int p)
    {
        int len = BitConverter.ToUInt16(d, p);
        p += 2;
        if (len == 0xFFFF) return null;
        p += len;
        return d.AsSpan(p - len, len).ToArray();
    }

    static byte[] Plp(byte[] d, ref int p)
    {
        ulong total = BitConverter.ToUInt64(d, p);
        p += 8;
        if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        while (true)
        {
            int chunk = (int)BitConverter.ToUInt32(d, p);
            p += 4;
            if (chunk == 0) return ms.ToArray();
            ms.Write(d, p, chunk);
            p += chunk;
        }
    }
}
