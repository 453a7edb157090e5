// Stand-in for SQL Server: MARS, the Session Multiplex Protocol ([MC-SMP]) a client asks for at pre-login.
// After login every TDS packet travels in an SMP DATA packet of one session (16-byte header: SMID 0x53,
// FLAGS, SID, LENGTH, SEQNUM, WNDW); each session has its own TDS channel over the one connection.
using System.Buffers.Binary;

namespace SqlServerStandIn;

public sealed class SmpConnection
{
    private const byte Syn = 0x01, Ack = 0x02, Fin = 0x04, Data = 0x08;
    private readonly Stream _s;
    private readonly int _packetSize;
    private readonly Dictionary<ushort, SmpSession> _sessions = new();

    public SmpConnection(Stream s, int packetSize) { _s = s; _packetSize = packetSize; }

    /// <summary>The next whole TDS message of any session, with the channel that answers on that session; null when the client has gone.</summary>
    public (TdsChannel Channel, byte Type, byte[] Data)? ReadMessage()
    {
        var header = new byte[16];
        while (true)
        {
            if (!ReadExact(header)) return null;
            ushort sid = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2));
            var payload = new byte[BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4)) - 16];
            if (!ReadExact(payload)) return null;
            uint seq = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8)), window = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12));
            if (header[1] == Syn) { _sessions[sid] = new SmpSession(this, sid, window, _packetSize); continue; }
            if (!_sessions.TryGetValue(sid, out var session)) continue;
            if (header[1] == Fin) { _sessions.Remove(sid); Write(session, Fin, Array.Empty<byte>()); continue; }
            session.Window = window;
            Flush(session);
            if (header[1] != Data) continue;
            session.Received = seq;
            session.Message.Write(payload);
            // each DATA packet holds one TDS packet; the last one of a message has the end-of-message status
            if ((payload[1] & 0x01) == 0) { Write(session, Ack, Array.Empty<byte>()); continue; }
            session.Stream.In = new MemoryStream(session.Message.ToArray());
            session.Message.SetLength(0);
            var msg = session.Channel.ReadMessage();
            if (msg != null) return (session.Channel, msg.Value.Type, msg.Value.Data);
        }
    }

    private bool ReadExact(byte[] buf)
    {
        for (int off = 0, n; off < buf.Length; off += n)
            if ((n = _s.Read(buf, off, buf.Length - off)) == 0) return false;
        return true;
    }

    /// <summary>A TDS packet of the session, sent once the client's window takes it.</summary>
    internal void Send(SmpSession session, byte[] tdsPacket)
    {
        session.Waiting.Enqueue(tdsPacket);
        Flush(session);
    }

    private void Flush(SmpSession session)
    {
        while (session.Waiting.Count > 0 && session.Sent + 1 <= session.Window)
        {
            session.Sent++;
            Write(session, Data, session.Waiting.Dequeue());
        }
    }

    private void Write(SmpSession session, byte flags, byte[] payload)
    {
        var p = new byte[16 + payload.Length];
        p[0] = 0x53;
        p[1] = flags;
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(2), session.Id);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(4), (uint)p.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(8), session.Sent);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(12), session.Received + 4);
        payload.CopyTo(p, 16);
        _s.Write(p);
        _s.Flush();
    }
}

/// <summary>One SMP session: its sequence numbers, the client's window, and its TDS channel.</summary>
public sealed class SmpSession
{
    public readonly ushort Id;
    public uint Received, Sent, Window;
    public readonly MemoryStream Message = new();
    public readonly Queue<byte[]> Waiting = new();
    public readonly SmpStream Stream;
    public readonly TdsChannel Channel;

    public SmpSession(SmpConnection connection, ushort id, uint window, int packetSize)
    {
        Id = id;
        Window = window;
        Stream = new SmpStream(connection, this);
        Channel = new TdsChannel(Stream) { PacketSize = packetSize };
    }
}

/// <summary>The session's TDS channel reads its last whole message and writes each TDS packet as one DATA packet.</summary>
public sealed class SmpStream : Stream
{
    private readonly SmpConnection _connection;
    private readonly SmpSession _session;
    public MemoryStream In = new();

    public SmpStream(SmpConnection connection, SmpSession session) { _connection = connection; _session = session; }

    public override int Read(byte[] buffer, int offset, int count) => In.Read(buffer, offset, count);
    public override void Write(byte[] buffer, int offset, int count) => _connection.Send(_session, buffer.AsSpan(offset, count).ToArray());
    public override void Flush() { }
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
