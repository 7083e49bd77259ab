// Stand-in for SQL Server, for running the web shop link where no SQL Server can be had.
// It listens on 127.0.0.1 and speaks enough TDS 7.4 for Mono's SqlClient (no TLS, any SQL login),
// keeping each catalog (Initial Catalog) in its own SQLite file in the data folder, created on
// first use from schema/system.sql (a catalog whose name contains "system") or schema/company.sql.
//   usage: SqlServerStandIn <port> <data folder> [schema folder]
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

static class Program
{
    static string dataDir, schemaDir;

    static void Main(string[] args)
    {
        var port = int.Parse(args[0]);
        dataDir = Path.GetFullPath(args[1]);
        schemaDir = args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "schema");
        Directory.CreateDirectory(dataDir);
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{port}, data in {dataDir}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client)
    {
        Engine engine = null;
        var packetSize = 4096;
        try
        {
            using var stream = client.GetStream();
            var w = new TdsWriter();
            while (true)
            {
                var (type, payload) = ReadMessage(stream);
                if (payload == null) return;
                switch (type)
                {
                    case 0x12:
                        PreLogin(w); w.Send(stream, 0x04, packetSize);
                        break;
                    case 0x10:
                        var r = new TdsReader(payload);
                        var tdsVersion = BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(4));
                        packetSize = Math.Max(512, BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(8)));
                        r.Pos = 68; var ib = r.UShort(); var cch = r.UShort();
                        var catalog = Encoding.Unicode.GetString(payload, ib, cch * 2);
                        try { engine = new Engine(dataDir, schemaDir, catalog); }
                        catch (Exception e)
                        {
                            w.Message(true, 4060, 11, $"Cannot open database \"{catalog}\" requested by the login. {e.Message}", "");
                            w.Done(0xFD, 0x02, 0, 0); w.Send(stream, 0x04, 4096);
                            return;
                        }
                        Login(w, engine.Catalog, tdsVersion, packetSize);
                        w.Send(stream, 0x04, 4096);
                        break;
                    case 0x01:
                        var br = new TdsReader(payload); br.SkipAllHeaders();
                        Batch(w, engine, Encoding.Unicode.GetString(payload, br.Pos, payload.Length - br.Pos));
                        w.Send(stream, 0x04, packetSize);
                        break;
                    case 0x03:
                        Rpc(w, engine, payload);
                        w.Send(stream, 0x04, packetSize);
                        break;
                    case 0x06:
                        w.Done(0xFD, 0x20, 0, 0); w.Send(stream, 0x04, packetSize);
                        break;
                    default:
                        // SQL Server serves further request types, such as bulk load (0x07) and
                        // transaction manager requests (0x0E); here each one only gets error 50000
                        // and an error DONE.
                        w.Message(true, 50000, 16, "Request type not supported by the stand-in: " + type, "");
                        w.Done(0xFD, 0x02, 0, 0); w.Send(stream, 0x04, packetSize);
                        break;
                }
            }
        }
        catch (IOException) { }
        catch (Exception e) { Console.Error.WriteLine(e); }
        finally { engine?.Dispose(); client.Dispose(); }
    }

    static (byte type, byte[] payload) ReadMessage(NetworkStream s)
    {
        using var ms = new MemoryStream();
        byte type = 0;
        var header = new byte[8];
        while (true)
        {
            if (!ReadExactly(s, header)) return (0, null);
            type = header[0];
            var len = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8;
            var body = new byte[len];
            if (!ReadExactly(s, body)) return (0, null);
            ms.Write(body);
            if ((header[1] & 0x01) != 0 || type == 0x06) return (type, ms.ToArray());
        }
    }

    static bool ReadExactly(NetworkStream s, byte[] buffer)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = s.Read(buffer, read, buffer.Length - read);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    static void PreLogin(TdsWriter w)
    {
        // VERSION, ENCRYPTION (not supported: no TLS), INSTOPT, MARS, then the terminator.
        var options = new (byte token, byte[] data)[] { (0, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (4, new byte[] { 0 }) };
        var offset = options.Length * 5 + 1;
        foreach (var (token, data) in options)
        {
            w.Byte(token);
            w.Byte((byte)(offset >> 8)); w.Byte((byte)offset);
            w.Byte((byte)(data.Length >> 8)); w.Byte((byte)data.Length);
            offset += data.Length;
        }
        w.Byte(0xFF);
        foreach (var (_, data) in options) w.Bytes(data);
    }

    static void Login(TdsWriter w, string catalog, uint tdsVersion, int packetSize)
    {
        w.EnvChange(1, catalog, "master");
        w.Sized(0xE3, t => { t.Byte(7); t.Byte(5); t.Bytes(SqlType.DefaultCollation); t.Byte(0); });
        w.EnvChange(2, "us_english", "");
        w.EnvChange(4, packetSize.ToString(), "4096");
        w.Sized(0xAD, t =>
        {
            t.Byte(1);
            t.Byte((byte)(tdsVersion >> 24)); t.Byte((byte)(tdsVersion >> 16)); t.Byte((byte)(tdsVersion >> 8)); t.Byte((byte)tdsVersion);
            // The product name and version are fixed values; SQL Server puts its own build here,
            // which SqlClient then shows as the server version.
            t.BVarChar("Microsoft SQL Server"); t.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
        });
        w.Done(0xFD, 0, 0, 0);
    }

    static void Batch(TdsWriter w, Engine engine, string sql)
    {
        var items = new List<Item>();
        var failed = false;
        try { engine.RunBatch(sql, new Scope(), items); }
        catch (SqlError e) { items.Add(new MessageItem { Error = true, Number = e.Number, Severity = e.Severity, Text = e.Message }); failed = true; }
        catch (ReturnSignal) { }
        WriteItems(w, items, 0xFD);
        w.Done(0xFD, failed ? (ushort)0x02 : (ushort)0, 0, 0);
    }

    static void Rpc(TdsWriter w, Engine engine, byte[] payload)
    {
        var r = new TdsReader(payload);
        r.SkipAllHeaders();
        while (r.More)
        {
            var nameLen = r.UShort();
            // A procedure sent by id is recognised only for id 10, sp_executesql; SQL Server also
            // runs the other well-known ids, such as sp_prepare (11) and sp_execute (12), which
            // here all become the name unsupported.
            var name = nameLen == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "unsupported") : r.Unicode(nameLen);
            r.UShort();
            var args = new List<RpcParam>();
            while (r.More)
            {
                var peek = payload[r.Pos];
                if (peek == 0x80 || peek == 0xFF) { r.Pos++; break; }
                var pn = r.Unicode(r.Byte());
                var status = r.Byte();
                var type = r.TypeInfo();
                args.Add(new RpcParam { Name = pn, Type = type, Value = r.Value(type), IsOutput = (status & 1) != 0, IsDefault = (status & 2) != 0 });
            }
            var items = new List<Item>();
            var failed = false; var ret = 0;
            try
            {
                if (name == "sp_executesql")
                {
                    var scope = new Scope();
                    foreach (var a in args.Skip(2)) scope.Vars[a.Name] = a.IsDefault ? null : a.Value;
                    engine.RunBatch((string)args[0].Value, scope, items);
                    foreach (var a in args.Skip(2).Where(x => x.IsOutput)) a.Value = scope.Vars.GetValueOrDefault(a.Name);
                }
                else ret = engine.RunProcedure(name, args, items);
            }
            catch (SqlError e) { items.Add(new MessageItem { Error = true, Number = e.Number, Severity = e.Severity, Text = e.Message }); failed = true; }
            WriteItems(w, items, 0xFF);
            w.Byte(0x79); w.Int(failed ? -6 : ret);
            if (!failed)
                for (var i = 0; i < args.Count; i++)
                    if (args[i].IsOutput) w.ReturnValue(i, args[i], args[i].Value);
            w.Done(0xFE, failed ? (ushort)0x02 : (ushort)0, 0, 0);
        }
    }

    static void WriteItems(TdsWriter w, List<Item> items, byte doneToken)
    {
        foreach (var item in items)
            switch (item)
            {
                case ResultItem rs:
                    w.ColMetadata(rs.Columns);
                    foreach (var row in rs.Rows) w.Row(rs.Columns, row);
                    w.Done(doneToken, 0x11, 0xC1, rs.Rows.Count);
                    break;
                case CountItem c:
                    w.Done(doneToken, c.HasCount ? (ushort)0x11 : (ushort)0x01, c.CurCmd, c.Count);
                    break;
                case MessageItem m:
                    w.Message(m.Error, m.Number, m.Severity, m.Text, "");
                    if (m.Error) w.Done(doneToken, 0x03, 0, 0);
                    break;
            }
    }
}
