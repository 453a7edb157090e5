// Stand-in for SQL Server: the TDS 7.4 framing and token encoding the stand-in needs.
using System.Buffers.Binary;
using System.Text;

namespace SqlServerStandIn;

public static class PacketType
{
    public const byte SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, TransactionManager = 0x0E, Login7 = 0x10, PreLogin = 0x12;
}

/// <summary>Reads whole TDS messages (packets up to the end-of-message flag) and writes replies.</summary>
public sealed class TdsChannel
{
    private readonly Stream _s;
    public int PacketSize { get; set; } = 4096;
    /// <summary>The last message asked for a connection reset (a pooled connection taken again).</summary>
    public bool ResetRequested { get; private set; }

    public TdsChannel(Stream s) { _s = s; }

    public Stream Inner => _s;

    /// <summary>Null when the client has closed the connection.</summary>
    public (byte Type, byte[] Data)? ReadMessage()
    {
        var header = new byte[8];
        var body = new MemoryStream();
        byte type;
        ResetRequested = false;
        while (true)
        {
            if (!ReadExact(header, 8)) return null;
            type = header[0];
            if ((header[1] & 0x18) != 0) ResetRequested = true;
            int len = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
            var chunk = new byte[len - 8];
            if (!ReadExact(chunk, chunk.Length)) return null;
            body.Write(chunk);
            if ((header[1] & 0x01) != 0) break;
        }
        return (type, body.ToArray());
    }

    private bool ReadExact(byte[] buf, int count)
    {
        int off = 0;
        while (off < count)
        {
            int n = _s.Read(buf, off, count - off);
            if (n == 0) return false;
            off += n;
        }
        return true;
    }

    public void WriteMessage(byte type, byte[] data)
    {
        int max = PacketSize - 8, off = 0;
        byte id = 1;
        do
        {
            int n = Math.Min(max, data.Length - off);
            var p = new byte[n + 8];
            p[0] = type;
            p[1] = (byte)(off + n >= data.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), (ushort)(n + 8));
            // Header bytes 4–5 are left zero here. SQL Server puts the session's SPID there in the
            // packets it sends.
            p[6] = id++;
            Buffer.BlockCopy(data, off, p, 8, n);
            _s.Write(p);
            off += n;
        } while (off < data.Length);
        _s.Flush();
    }
}

/// <summary>Little-endian reader over a message body.</summary>
public sealed class TdsReader
{
    private readonly byte[] _b;
    public int Pos;
    public TdsReader(byte[] b, int pos = 0) { _b = b; Pos = pos; }
    public bool End => Pos >= _b.Length;
    public int Remaining => _b.Length - Pos;
    public byte U8() => _b[Pos++];
    public ushort U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(_b.AsSpan(Pos)); Pos += 2; return v; }
    public uint U32() { var v = BinaryPrimitives.ReadUInt32LittleEndian(_b.AsSpan(Pos)); Pos += 4; return v; }
    public ulong U64() { var v = BinaryPrimitives.ReadUInt64LittleEndian(_b.AsSpan(Pos)); Pos += 8; return v; }
    public byte[] Bytes(int n) { var r = _b.AsSpan(Pos, n).ToArray(); Pos += n; return r; }
    public string Ucs2(int chars) { var s = Encoding.Unicode.GetString(_b, Pos, chars * 2); Pos += chars * 2; return s; }
    public string BVarchar() => Ucs2(U8());
    public string UsVarchar() => Ucs2(U16());
}

/// <summary>Builds a reply token stream.</summary>
public sealed class TokenWriter
{
    private readonly MemoryStream _m = new();
    public byte[] ToArray() => _m.ToArray();
    public int Length => (int)_m.Length;

    public void U8(byte v) => _m.WriteByte(v);
    public void U16(int v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)v); _m.Write(b); }
    public void U32(uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); _m.Write(b); }
    public void I32(int v) => U32((uint)v);
    public void U64(ulong v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(b, v); _m.Write(b); }
    public void Bytes(ReadOnlySpan<byte> b) => _m.Write(b);
    public void Ucs2(string s) => _m.Write(Encoding.Unicode.GetBytes(s));
    public void BVarchar(string s) { U8((byte)s.Length); Ucs2(s); }
    public void UsVarchar(string s) { U16(s.Length); Ucs2(s); }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        var body = new TokenWriter();
        body.U8(type); body.BVarchar(newValue); body.BVarchar(oldValue);
        U8(0xE3); U16(body.Length); Bytes(body.ToArray());
    }

    public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue)
    {
        var body = new TokenWriter();
        body.U8(type); body.U8((byte)newValue.Length); body.Bytes(newValue); body.U8((byte)oldValue.Length); body.Bytes(oldValue);
        U8(0xE3); U16(body.Length); Bytes(body.ToArray());
    }

    /// <summary>ERROR (0xAA) or INFO (0xAB).</summary>
    public void Message(bool error, int number, byte state, byte severity, string text, string server, string proc, int line)
    {
        var body = new TokenWriter();
        body.I32(number); body.U8(state); body.U8(severity);
        body.UsVarchar(text); body.BVarchar(server); body.BVarchar(proc ?? ""); body.I32(line);
        U8(error ? (byte)0xAA : (byte)0xAB); U16(body.Length); Bytes(body.ToArray());
    }

    public void LoginAck(string progName)
    {
        var body = new TokenWriter();
        body.U8(1);
        body.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        body.BVarchar(progName);
        body.Bytes(new byte[] { 16, 0, 0x10, 0x00 });
        U8(0xAD); U16(body.Length); Bytes(body.ToArray());
    }

    public const ushort DoneFinal = 0x00, DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;

    /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF).</summary>
    public void Done(byte token, ushort status, ushort curCmd, long rows)
    {
        U8(token); U16(status); U16(curCmd); U64((ulong)Math.Max(0, rows));
    }

    public void ReturnStatus(int value) { U8(0x79); I32(value); }
}
