// Stand-in for SQL Server: one client connection: pre-login, login, batches, RPCs, transactions.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

public sealed class Session
{
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private static int _nextSpid = 51;
    private readonly TcpClient _client;
    private readonly Catalog _catalog;
    private readonly Settings _settings;
    private TdsChannel _ch;
    private Engine _engine;
    private long _tranId;

    public Session(TcpClient client, Catalog catalog, Settings settings)
    {
        _client = client;
        _catalog = catalog;
        _settings = settings;
    }

    public void Run()
    {
        using var _ = _client;
        _ch = new TdsChannel(_client.GetStream());
        try
        {
            while (true)
            {
                var msg = _ch.ReadMessage();
                if (msg == null) break;
                var (type, data) = msg.Value;
                if (_ch.ResetRequested && _engine != null) _engine.ResetConnection();
                try
                {
                    switch (type)
                    {
                        case PacketType.PreLogin: PreLogin(data); break;
                        case PacketType.Login7: if (!Login(data)) return; break;
                        case PacketType.SqlBatch: Reply(_engine.ExecuteBatch(Batch(data)), rpc: false); break;
                        case PacketType.Rpc: Rpc(data); break;
                        case PacketType.TransactionManager: TransactionManager(data); break;
                        case PacketType.Attention: Send(w => w.Done(0xFD, TokenWriter.DoneAttn, 0, 0)); break;
                        default: Send(w => { w.Message(true, 50000, 1, 16, $"The stand-in does not take TDS messages of type {type}.", Server, "", 1); w.Done(0xFD, TokenWriter.DoneError, 0, 0); }); break;
                    }
                }
                catch (Exception e) when (e is not IOException and not SocketException && _engine != null)
                {
                    // what the stand-in cannot run is answered as a SQL error; the session stays up
                    var text = e is TsqlException ? e.Message : "The stand-in cannot run this request: " + e.Message;
                    Send(w => { w.Message(true, (e as TsqlException)?.Number ?? 50000, 1, 16, text, Server, "", 1); w.Done(0xFD, TokenWriter.DoneError, 0, 0); });
                }
            }
        }
        catch (IOException) { }
        catch (SocketException) { }
        catch (Exception) { }       // a failure before login ends this connection only
        finally { _engine?.Dispose(); }
    }

    private string Server => Environment.MachineName;

    private void Send(Action<TokenWriter> build)
    {
        var w = new TokenWriter();
        build(w);
        _ch.WriteMessage(PacketType.Reply, w.ToArray());
    }

    // ───────────────────────────────────────────── pre-login and login

    private void PreLogin(byte[] data)
    {
        byte clientEncryption = 2;
        var r = new TdsReader(data);
        while (!r.End)
        {
            byte token = r.U8();
            if (token == 0xFF) break;
            int off = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(r.Pos)); r.Pos += 2;
            int len = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(r.Pos)); r.Pos += 2;
            if (token == 0x01 && len > 0) clientEncryption = data[off];
        }
        // encryption is answered only when the client demands it
        bool encrypt = clientEncryption is 1 or 3;
        // VERSION, ENCRYPTION, INSTOPT, THREADID, MARS
        var opts = new (byte Token, byte[] Data)[]
        {
            (0x00, new byte[] { 16, 0, 0x03, 0xE8, 0, 0 }),
            (0x01, new byte[] { encrypt ? (byte)1 : (byte)2 }),
            (0x02, new byte[] { 0 }),
            (0x03, Array.Empty<byte>()),
            (0x04, new byte[] { 0 }),
        };
        var body = new MemoryStream();
        int offset = opts.Length * 5 + 1;
        foreach (var (tok, d) in opts)
        {
            body.WriteByte(tok);
            body.WriteByte((byte)(offset >> 8)); body.WriteByte((byte)offset);
            body.WriteByte((byte)(d.Length >> 8)); body.WriteByte((byte)d.Length);
            offset += d.Length;
        }
        body.WriteByte(0xFF);
        foreach (var (_, d) in opts) body.Write(d);
        _ch.WriteMessage(PacketType.Reply, body.ToArray());
        if (!encrypt) return;
        var wrapper = new PreLoginTlsStream(_ch.Inner);
        var ssl = new System.Net.Security.SslStream(wrapper, leaveInnerStreamOpen: true);
        ssl.AuthenticateAsServer(ServerCertificate.Get(_settings.CertificateFile), clientCertificateRequired: false, System.Security.Authentication.SslProtocols.Tls12, checkCertificateRevocation: false);
        wrapper.PassThrough = true;
        _ch = new TdsChannel(ssl) { PacketSize = _ch.PacketSize };
    }

    private bool Login(byte[] data)
    {
        var r = new TdsReader(data);
        r.Pos = 4;
        r.U32();                    // TDS version
        int packetSize = (int)r.U32();
        r.Pos = 36;
        var fields = new (int Off, int Len)[9];
        for (int i = 0; i < 9; i++) fields[i] = (r.U16(), r.U16());
        string Field(int i) => fields[i].Len == 0 ? "" : Encoding.Unicode.GetString(data, fields[i].Off, fields[i].Len * 2);
        string user = Field(1);
        var pwdBytes = data.AsSpan(fields[2].Off, fields[2].Len * 2).ToArray();
        for (int i = 0; i < pwdBytes.Length; i++) { byte b = (byte)(pwdBytes[i] ^ 0xA5); pwdBytes[i] = (byte)((b << 4) | (b >> 4)); }
        string password = Encoding.Unicode.GetString(pwdBytes);
        string database = Field(8);
        if (string.IsNullOrEmpty(database)) database = "master";

        if (!_settings.Accepts(user, password))
        {
            Send(w => { w.Message(true, 18456, 1, 14, $"Login failed for user '{user}'.", Server, "", 1); w.Done(0xFD, TokenWriter.DoneError, 0, 0); });
            return false;
        }
        if (_catalog.Refused(database))
        {
            Send(w => { w.Message(true, 4060, 1, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.", Server, "", 1); w.Done(0xFD, TokenWriter.DoneError, 0, 0); });
            return false;
        }
        try { _engine = new Engine(_catalog, database, user); }
        catch (TsqlException e)
        {
            Send(w => { w.Message(true, e.Number, 1, 11, e.Message, Server, "", 1); w.Done(0xFD, TokenWriter.DoneError, 0, 0); });
            return false;
        }
        _engine.Connected(Field(0), Field(3));
        if (packetSize is >= 512 and <= 32767) _ch.PacketSize = packetSize;
        Interlocked.Increment(ref _nextSpid);
        Send(w =>
        {
            w.EnvChange(1, _engine.CurrentDb, "master");
            w.EnvChangeBytes(7, Collation, Array.Empty<byte>());
            w.EnvChange(2, "us_english", "");
            w.Message(false, 5701, 2, 0, $"Changed database context to '{_engine.CurrentDb}'.", Server, "", 1);
            w.LoginAck("Microsoft SQL Server");
            w.EnvChange(4, _ch.PacketSize.ToString(), "4096");
            w.Done(0xFD, TokenWriter.DoneFinal, 0, 0);
        });
        return true;
    }

    // ───────────────────────────────────────────── requests

    private static int SkipHeaders(byte[] data)
    {
        if (data.Length < 4) return 0;
        int total = (int)BinaryPrimitives.ReadUInt32LittleEndian(data);
        return total >= 4 && total <= data.Length ? total : 0;
    }

    private static string Batch(byte[] data)
    {
        int start = SkipHeaders(data);
        return Encoding.Unicode.GetString(data, start, data.Length - start);
    }

    private void Rpc(byte[] data)
    {
        var r = new TdsReader(data, SkipHeaders(data));
        var outputs = new List<Output>();
        while (!r.End)
        {
            string proc;
            ushort len = r.U16();
            if (len == 0xFFFF)
            {
                ushort id = r.U16();
                proc = id switch { 10 => "sp_executesql", _ => "sp_procid_" + id };
            }
            else proc = r.Ucs2(len);
            r.U16();                // option flags
            var args = new List<RpcParam>();
            while (!r.End && data[r.Pos] != 0xFF && data[r.Pos] != 0x80 && data[r.Pos] != 0xFE)
                args.Add(ReadParam(r));
            List<Output> result;
            try { result = _engine.ExecuteRpc(proc, args); }
            catch (TsqlException e) { result = new List<Output> { new MessageOutput { Error = true, Number = e.Number, Severity = e.Severity, Text = e.Message } }; }
            outputs.AddRange(result);
            outputs.Add(null);      // end of one RPC
            if (!r.End) r.U8();     // batch separator
        }
        Reply(outputs, rpc: true);
    }

    private void TransactionManager(byte[] data)
    {
        var r = new TdsReader(data, SkipHeaders(data));
        ushort request = r.U16();
        try
        {
            switch (request)
            {
                case 5:     // begin
                    _engine.BeginTransaction();
                    var id = BitConverter.GetBytes(Interlocked.Increment(ref _tranId));
                    Send(w => { w.EnvChangeBytes(8, id, Array.Empty<byte>()); w.Done(0xFD, TokenWriter.DoneFinal, 0, 0); });
                    return;
                case 7:     // commit
                    _engine.CommitTransaction();
                    Send(w => { w.EnvChangeBytes(9, Array.Empty<byte>(), BitConverter.GetBytes(_tranId)); w.Done(0xFD, TokenWriter.DoneFinal, 0, 0); });
                    return;
                case 8:     // rollback
                    _engine.RollbackTransaction();
                    Send(w => { w.EnvChangeBytes(10, Array.Empty<byte>(), BitConverter.GetBytes(_tranId)); w.Done(0xFD, TokenWriter.DoneFinal, 0, 0); });
                    return;
                default:
                    Send(w => w.Done(0xFD, TokenWriter.DoneFinal, 0, 0));
                    return;
            }
        }
        catch (Exception e)
        {
            Send(w => { w.Message(true, 50000, 1, 16, e.Message, Server, "", 1); w.Done(0xFD, TokenWriter.DoneError, 0, 0); });
        }
    }

    // ───────────────────────────────────────────── replies

    private void Reply(List<Output> outputs, bool rpc)
    {
        var w = new TokenWriter();
        bool error = false;
        for (int i = 0; i < outputs.Count; i++)
        {
            var o = outputs[i];
            switch (o)
            {
                case null:
                    w.Done(0xFE, (ushort)((i + 1 < outputs.Count ? TokenWriter.DoneMore : 0) | (error ? TokenWriter.DoneError : 0)), 0xE0, 0);
                    error = false;
                    break;
                case ResultSetOutput rs:
                    WriteResult(w, rs);
                    break;
                case CountOutput c:
                    bool last = !rpc && i == outputs.Count - 1;
                    w.Done(rpc ? (byte)0xFF : (byte)0xFD, (ushort)((last ? 0 : TokenWriter.DoneMore) | (c.HasCount ? TokenWriter.DoneCount : 0)), c.Select ? (ushort)0xC1 : (ushort)0xC3, c.Rows);
                    break;
                case MessageOutput m:
                    w.Message(m.Error, m.Number, 1, m.Severity, m.Text, Server, m.Proc ?? "", 1);
                    if (m.Error)
                    {
                        error = true;
                        if (!rpc) w.Done(0xFD, (ushort)(TokenWriter.DoneError | (i == outputs.Count - 1 ? 0 : TokenWriter.DoneMore)), 0, 0);
                    }
                    break;
                case ReturnStatusOutput s:
                    w.ReturnStatus(s.Value);
                    break;
                case ReturnValueOutput v:
                    WriteReturnValue(w, v);
                    break;
            }
        }
        if (!rpc && (outputs.Count == 0 || outputs[^1] is not CountOutput && !(outputs[^1] is MessageOutput { Error: true })))
            w.Done(0xFD, 0, 0, 0);
        _ch.WriteMessage(PacketType.Reply, w.ToArray());
    }

    private static void WriteResult(TokenWriter w, ResultSetOutput rs)
    {
        w.U8(0x81);
        w.U16(rs.Columns.Count);
        foreach (var c in rs.Columns)
        {
            w.U32(0);
            w.U16(0x0001 | 0x0008);     // nullable, updatable unknown
            WriteTypeInfo(w, c.Kind, c.Scale);
            w.BVarchar(c.Name ?? "");
        }
        foreach (var row in rs.Rows)
        {
            w.U8(0xD1);
            for (int i = 0; i < rs.Columns.Count; i++) WriteValue(w, rs.Columns[i].Kind, rs.Columns[i].Scale, row[i]);
        }
    }

    private static void WriteReturnValue(TokenWriter w, ReturnValueOutput v)
    {
        w.U8(0xAC);
        w.U16(v.Ordinal);
        w.BVarchar(v.Name ?? "");
        w.U8(0x01);
        w.U32(0);
        w.U16(0x0001);
        WriteTypeInfo(w, v.Kind, v.Scale);
        WriteValue(w, v.Kind, v.Scale, v.Value);
    }

    private static void WriteTypeInfo(TokenWriter w, SqlKind kind, byte scale)
    {
        switch (kind)
        {
            case SqlKind.TinyInt: w.U8(0x26); w.U8(1); break;
            case SqlKind.SmallInt: w.U8(0x26); w.U8(2); break;
            case SqlKind.Int: w.U8(0x26); w.U8(4); break;
            case SqlKind.BigInt: w.U8(0x26); w.U8(8); break;
            case SqlKind.Bit: w.U8(0x68); w.U8(1); break;
            case SqlKind.Float: w.U8(0x6D); w.U8(8); break;
            case SqlKind.Decimal: w.U8(0x6A); w.U8(17); w.U8(38); w.U8(scale); break;
            case SqlKind.DateTime: w.U8(0x6F); w.U8(8); break;
            case SqlKind.DateTime2: w.U8(0x2A); w.U8(7); break;
            case SqlKind.Date: w.U8(0x28); break;
            case SqlKind.Guid: w.U8(0x24); w.U8(16); break;
            case SqlKind.VarBinary: w.U8(0xA5); w.U16(0xFFFF); break;
            default: w.U8(0xE7); w.U16(0xFFFF); w.Bytes(Collation); break;
        }
    }

    private static void WriteValue(TokenWriter w, SqlKind kind, byte scale, object v)
    {
        switch (kind)
        {
            case SqlKind.TinyInt: if (v == null) w.U8(0); else { w.U8(1); w.U8((byte)Convert.ToInt64(v)); } break;
            case SqlKind.SmallInt: if (v == null) w.U8(0); else { w.U8(2); w.U16((ushort)(short)Convert.ToInt64(v)); } break;
            case SqlKind.Int: if (v == null) w.U8(0); else { w.U8(4); w.I32((int)Convert.ToInt64(v)); } break;
            case SqlKind.BigInt: if (v == null) w.U8(0); else { w.U8(8); w.U64((ulong)Convert.ToInt64(v)); } break;
            case SqlKind.Bit: if (v == null) w.U8(0); else { w.U8(1); w.U8(Convert.ToBoolean(v) ? (byte)1 : (byte)0); } break;
            case SqlKind.Float: if (v == null) w.U8(0); else { w.U8(8); w.U64((ulong)BitConverter.DoubleToInt64Bits(Convert.ToDouble(v))); } break;
            case SqlKind.Decimal:
                if (v == null) { w.U8(0); break; }
                {
                    var d = Math.Round(Convert.ToDecimal(v), scale, MidpointRounding.AwayFromZero);
                    var unscaled = (System.Numerics.BigInteger)(d * (decimal)Math.Pow(10, scale));
                    w.U8(17);
                    w.U8(unscaled.Sign < 0 ? (byte)0 : (byte)1);
                    var mag = System.Numerics.BigInteger.Abs(unscaled).ToByteArray(isUnsigned: true, isBigEndian: false);
                    var buf = new byte[16];
                    Buffer.BlockCopy(mag, 0, buf, 0, Math.Min(16, mag.Length));
                    w.Bytes(buf);
                }
                break;
            case SqlKind.DateTime:
                if (v == null) { w.U8(0); break; }
                {
                    var dt = (DateTime)v;
                    if (dt < new DateTime(1753, 1, 1)) dt = new DateTime(1753, 1, 1);
                    var baseDate = new DateTime(1900, 1, 1);
                    int days = (int)(dt.Date - baseDate).TotalDays;
                    uint ticks = (uint)Math.Round((dt - dt.Date).TotalMilliseconds * 0.3);
                    w.U8(8); w.I32(days); w.U32(ticks);
                }
                break;
            case SqlKind.DateTime2:
                if (v == null) { w.U8(0); break; }
                {
                    var dt = (DateTime)v;
                    w.U8(8);
                    long time = (dt - dt.Date).Ticks;
                    var tb = BitConverter.GetBytes(time);
                    w.Bytes(tb.AsSpan(0, 5));
                    int days = (int)(dt.Date - DateTime.MinValue).TotalDays;
                    w.Bytes(BitConverter.GetBytes(days).AsSpan(0, 3));
                }
                break;
            case SqlKind.Date:
                if (v == null) { w.U8(0); break; }
                {
                    int days = (int)(((DateTime)v).Date - DateTime.MinValue).TotalDays;
                    w.U8(3); w.Bytes(BitConverter.GetBytes(days).AsSpan(0, 3));
                }
                break;
            case SqlKind.Guid: if (v == null) w.U8(0); else { w.U8(16); w.Bytes(((Guid)v).ToByteArray()); } break;
            case SqlKind.VarBinary: Plp(w, v == null ? null : (byte[])v); break;
            default: Plp(w, v == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(v))); break;
        }
    }

    private static void Plp(TokenWriter w, byte[] data)
    {
        if (data == null) { w.U64(ulong.MaxValue); return; }
        w.U64((ulong)data.Length);
        if (data.Length > 0) { w.U32((uint)data.Length); w.Bytes(data); }
        w.U32(0);
    }

    // ───────────────────────────────────────────── RPC parameters

    private RpcParam ReadParam(TdsReader r)
    {
        var p = new RpcParam { Name = r.BVarchar() };
        byte status = r.U8();
        p.Output = (status & 0x01) != 0;
        byte type = r.U8();
        switch (type)
        {
            case 0x26: { byte len = r.U8(); p.Kind = len switch { 1 => SqlKind.TinyInt, 2 => SqlKind.SmallInt, 4 => SqlKind.Int, _ => SqlKind.BigInt }; p.TypeName = p.Kind.ToString().ToUpperInvariant(); byte n = r.U8(); p.Value = n switch { 0 => null, 1 => r.U8(), 2 => (short)r.U16(), 4 => (int)r.U32(), _ => (long)r.U64() }; break; }
            case 0x68: { r.U8(); p.Kind = SqlKind.Bit; p.TypeName = "BIT"; byte n = r.U8(); p.Value = n == 0 ? null : r.U8() != 0; break; }
            case 0x6D: { r.U8(); p.Kind = SqlKind.Float; p.TypeName = "FLOAT"; byte n = r.U8(); p.Value = n switch { 0 => null, 4 => (double)BitConverter.Int32BitsToSingle((int)r.U32()), _ => BitConverter.Int64BitsToDouble((long)r.U64()) }; break; }
            case 0x6A: case 0x6C:
                {
                    r.U8(); byte prec = r.U8(); p.Scale = r.U8(); p.Kind = SqlKind.Decimal; p.TypeName = $"DECIMAL({prec},{p.Scale})";
                    byte n = r.U8();
                    if (n == 0) { p.Value = null; break; }
                    byte sign = r.U8();
                    var mag = new System.Numerics.BigInteger(r.Bytes(n - 1), isUnsigned: true, isBigEndian: false);
                    var d = (decimal)mag / (decimal)Math.Pow(10, p.Scale);
                    p.Value = sign == 0 ? -d : d;
                    break;
                }
            case 0x6E: { r.U8(); p.Kind = SqlKind.Decimal; p.Scale = 4; p.TypeName = "MONEY"; byte n = r.U8(); if (n == 0) p.Value = null; else if (n == 4) p.Value = (int)r.U32() / 10000m; else { long hi = (int)r.U32(); long lo = r.U32(); p.Value = ((hi << 32) | lo) / 10000m; } break; }
            case 0x6F:
                {
                    r.U8(); p.Kind = SqlKind.DateTime; p.TypeName = "DATETIME";
                    byte n = r.U8();
                    if (n == 0) { p.Value = null; break; }
                    if (n == 4) { ushort days = r.U16(); ushort mins = r.U16(); p.Value = new DateTime(1900, 1, 1).AddDays(days).AddMinutes(mins); break; }
                    int d = (int)r.U32(); uint t = r.U32();
                    p.Value = new DateTime(1900, 1, 1).AddDays(d).AddMilliseconds(t / 0.3);
                    break;
                }
            case 0x28: { p.Kind = SqlKind.Date; p.TypeName = "DATE"; byte n = r.U8(); p.Value = n == 0 ? null : DateTime.MinValue.AddDays(ReadInt(r.Bytes(3))); break; }
            case 0x29: { byte sc = r.U8(); p.Kind = SqlKind.NVarChar; p.TypeName = "TIME"; byte n = r.U8(); p.Value = n == 0 ? null : TimeSpan.FromTicks(ReadLong(r.Bytes(n)) * (long)Math.Pow(10, 7 - sc)).ToString(); break; }
            case 0x2A:
                {
                    byte sc = r.U8(); p.Kind = SqlKind.DateTime2; p.TypeName = "DATETIME2";
                    byte n = r.U8();
                    if (n == 0) { p.Value = null; break; }
                    var b = r.Bytes(n);
                    long time = ReadLong(b.AsSpan(0, n - 3).ToArray()) * (long)Math.Pow(10, 7 - sc);
                    p.Value = DateTime.MinValue.AddDays(ReadInt(b.AsSpan(n - 3).ToArray())).AddTicks(time);
                    break;
                }
            case 0x2B:
                {
                    byte sc = r.U8(); p.Kind = SqlKind.DateTime2; p.TypeName = "DATETIMEOFFSET";
                    byte n = r.U8();
                    if (n == 0) { p.Value = null; break; }
                    var b = r.Bytes(n);
                    long time = ReadLong(b.AsSpan(0, n - 5).ToArray()) * (long)Math.Pow(10, 7 - sc);
                    short offset = BitConverter.ToInt16(b, n - 2);
                    p.Value = DateTime.MinValue.AddDays(ReadInt(b.AsSpan(n - 5, 3).ToArray())).AddTicks(time).AddMinutes(offset);
                    break;
                }
            case 0x24: { r.U8(); p.Kind = SqlKind.Guid; p.TypeName = "UNIQUEIDENTIFIER"; byte n = r.U8(); p.Value = n == 0 ? null : new Guid(r.Bytes(16)); break; }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF:
                {
                    ushort max = r.U16(); r.Bytes(5);
                    bool unicode = type is 0xE7 or 0xEF;
                    p.Kind = SqlKind.NVarChar; p.TypeName = unicode ? "NVARCHAR" : "VARCHAR";
                    var bytes = max == 0xFFFF ? ReadPlp(r) : ReadShortLen(r);
                    p.Value = bytes == null ? null : (unicode ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes));
                    break;
                }
            case 0xA5: case 0xAD:
                {
                    ushort max = r.U16(); p.Kind = SqlKind.VarBinary; p.TypeName = "VARBINARY";
                    p.Value = max == 0xFFFF ? ReadPlp(r) : ReadShortLen(r);
                    break;
                }
            case 0x63: case 0x23: case 0x22:
                {
                    // ntext/text/image: 4-byte maximum length, collation (text only), then a 4-byte length
                    r.U32(); if (type != 0x22) r.Bytes(5);
                    uint len = r.U32();
                    if (len == uint.MaxValue) p.Value = null;
                    else { var b = r.Bytes((int)len); p.Value = type == 0x22 ? b : (type == 0x63 ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b)); }
                    p.Kind = type == 0x22 ? SqlKind.VarBinary : SqlKind.NVarChar; p.TypeName = p.Kind == SqlKind.VarBinary ? "VARBINARY" : "NVARCHAR";
                    break;
                }
            case 0xF1:
                {
                    byte schemaPresent = r.U8();
                    if (schemaPresent != 0) { r.BVarchar(); r.BVarchar(); r.UsVarchar(); }
                    p.Kind = SqlKind.NVarChar; p.TypeName = "XML";
                    var b = ReadPlp(r);
                    p.Value = b == null ? null : Encoding.Unicode.GetString(b);
                    break;
                }
            case 0xF3: ReadTvp(r, p); break;
            default: throw new TsqlException(8016, $"The stand-in cannot read a parameter of TDS type 0x{type:X2} ({p.Name}).");
        }
        return p;
    }

    private void ReadTvp(TdsReader r, RpcParam p)
    {
        r.BVarchar(); r.BVarchar();
        var typeName = r.BVarchar();
        p.TypeName = typeName;
        var declared = _engine.TableTypeDefinition(typeName);
        ushort count = r.U16();
        var cols = new List<(byte Type, ushort Max, byte Scale, byte Len)>();
        if (count != 0xFFFF)
        {
            for (int i = 0; i < count; i++)
            {
                r.U32(); r.U16();
                byte t = r.U8(); ushort max = 0; byte scale = 0, len = 0;
                switch (t)
                {
                    case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24: case 0x6E: len = r.U8(); break;
                    case 0x6A: case 0x6C: len = r.U8(); r.U8(); scale = r.U8(); break;
                    case 0x28: break;
                    case 0x29: case 0x2A: case 0x2B: scale = r.U8(); break;
                    case 0xE7: case 0xEF: case 0xA7: case 0xAF: max = r.U16(); r.Bytes(5); break;
                    case 0xA5: case 0xAD: max = r.U16(); break;
                    case 0xF1: r.U8(); break;
                    default: throw new TsqlException(8016, $"The stand-in cannot read a table-valued parameter column of TDS type 0x{t:X2}.");
                }
                r.BVarchar();
                cols.Add((t, max, scale, len));
            }
        }
        // optional metadata tokens (order, unique) end with 0x00
        while (true) { byte tok = r.U8(); if (tok == 0x00) break; if (tok == 0x10) { ushort n = r.U16(); r.Bytes(n * 3); } else if (tok == 0x11) { ushort n = r.U16(); r.Bytes(n * 2); } }
        p.TvpColumns = declared;
        p.TvpRows = new List<object[]>();
        while (true)
        {
            byte tok = r.U8();
            if (tok == 0x00) break;
            var row = new object[cols.Count];
            for (int i = 0; i < cols.Count; i++)
            {
                var c = cols[i];
                var fake = new TokenWriter();
                row[i] = ReadTvpValue(r, c.Type, c.Max, c.Scale);
            }
            p.TvpRows.Add(row.Take(declared.Count).ToArray());
        }
    }

    private static object ReadTvpValue(TdsReader r, byte t, ushort max, byte scale)
    {
        switch (t)
        {
            case 0x26: { byte n = r.U8(); return n switch { 0 => null, 1 => (long)r.U8(), 2 => (long)(short)r.U16(), 4 => (long)(int)r.U32(), _ => (long)r.U64() }; }
            case 0x68: { byte n = r.U8(); return n == 0 ? null : r.U8() != 0; }
            case 0x6D: { byte n = r.U8(); return n switch { 0 => null, 4 => (double)BitConverter.Int32BitsToSingle((int)r.U32()), _ => BitConverter.Int64BitsToDouble((long)r.U64()) }; }
            case 0x6A: case 0x6C:
                {
                    byte n = r.U8(); if (n == 0) return null;
                    byte sign = r.U8();
                    var d = (decimal)new System.Numerics.BigInteger(r.Bytes(n - 1), isUnsigned: true) / (decimal)Math.Pow(10, scale);
                    return sign == 0 ? -d : d;
                }
            case 0x6E: { byte n = r.U8(); if (n == 0) return null; if (n == 4) return (int)r.U32() / 10000m; long hi = (int)r.U32(); long lo = r.U32(); return ((hi << 32) | lo) / 10000m; }
            case 0x6F: { byte n = r.U8(); if (n == 0) return null; if (n == 4) { ushort d4 = r.U16(); ushort m = r.U16(); return new DateTime(1900, 1, 1).AddDays(d4).AddMinutes(m); } int d = (int)r.U32(); uint tt = r.U32(); return new DateTime(1900, 1, 1).AddDays(d).AddMilliseconds(tt / 0.3); }
            case 0x28: { byte n = r.U8(); return n == 0 ? null : DateTime.MinValue.AddDays(ReadInt(r.Bytes(3))); }
            case 0x29: { byte n = r.U8(); return n == 0 ? null : TimeSpan.FromTicks(ReadLong(r.Bytes(n)) * (long)Math.Pow(10, 7 - scale)).ToString(); }
            case 0x2A: { byte n = r.U8(); if (n == 0) return null; var b = r.Bytes(n); return DateTime.MinValue.AddDays(ReadInt(b.AsSpan(n - 3).ToArray())).AddTicks(ReadLong(b.AsSpan(0, n - 3).ToArray()) * (long)Math.Pow(10, 7 - scale)); }
            case 0x2B: { byte n = r.U8(); if (n == 0) return null; var b = r.Bytes(n); return DateTime.MinValue.AddDays(ReadInt(b.AsSpan(n - 5, 3).ToArray())).AddTicks(ReadLong(b.AsSpan(0, n - 5).ToArray()) * (long)Math.Pow(10, 7 - scale)).AddMinutes(BitConverter.ToInt16(b, n - 2)); }
            case 0x24: { byte n = r.U8(); return n == 0 ? null : new Guid(r.Bytes(16)); }
            case 0xE7: case 0xEF: { var b = max == 0xFFFF ? ReadPlp(r) : ReadShortLen(r); return b == null ? null : Encoding.Unicode.GetString(b); }
            case 0xA7: case 0xAF: { var b = max == 0xFFFF ? ReadPlp(r) : ReadShortLen(r); return b == null ? null : Encoding.Latin1.GetString(b); }
            case 0xA5: case 0xAD: return max == 0xFFFF ? ReadPlp(r) : ReadShortLen(r);
            case 0xF1: { var b = ReadPlp(r); return b == null ? null : Encoding.Unicode.GetString(b); }
            default: throw new TsqlException(8016, $"TVP column type 0x{t:X2} is not supported by the stand-in.");
        }
    }

    private static byte[] ReadShortLen(TdsReader r)
    {
        ushort n = r.U16();
        return n == 0xFFFF ? null : r.Bytes(n);
    }

    private static byte[] ReadPlp(TdsReader r)
    {
        ulong total = r.U64();
        if (total == ulong.MaxValue) return null;
        var m = new MemoryStream();
        while (true)
        {
            uint chunk = r.U32();
            if (chunk == 0) break;
            m.Write(r.Bytes((int)chunk));
        }
        return m.ToArray();
    }

    private static int ReadInt(byte[] b) { int v = 0; for (int i = b.Length - 1; i >= 0; i--) v = (v << 8) | b[i]; return v; }
    private static long ReadLong(byte[] b) { long v = 0; for (int i = b.Length - 1; i >= 0; i--) v = (v << 8) | b[i]; return v; }
}
