// Stand-in for SQL Server: TLS for clients that demand encryption. During the handshake the TLS
// records travel inside TDS pre-login packets; afterwards TLS runs directly on the socket.
using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SqlServerStandIn;

public sealed class PreLoginTlsStream : Stream
{
    private readonly Stream _inner;
    private int _remaining;
    public bool PassThrough { get; set; }

    public PreLoginTlsStream(Stream inner) { _inner = inner; }

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (PassThrough) return _inner.Read(buffer, offset, count);
        if (_remaining == 0)
        {
            var header = new byte[8];
            int got = 0;
            while (got < 8) { int n = _inner.Read(header, got, 8 - got); if (n == 0) return 0; got += n; }
            _remaining = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8;
        }
        int read = _inner.Read(buffer, offset, Math.Min(count, _remaining));
        _remaining -= read;
        return read;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        if (PassThrough) { _inner.Write(buffer, offset, count); return; }
        var packet = new byte[count + 8];
        packet[0] = PacketType.PreLogin;
        packet[1] = 0x01;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)(count + 8));
        packet[6] = 1;
        Buffer.BlockCopy(buffer, offset, packet, 8, count);
        _inner.Write(packet, 0, packet.Length);
    }

    public override void Flush() => _inner.Flush();
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}

public static class ServerCertificate
{
    /// <summary>Where the stand-in keeps its certificate when its settings name no other file.</summary>
    public static string DefaultFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SqlServerStandIn", "certificate.pem");

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, X509Certificate2> Loaded = new();

    /// <summary>The certificate kept in the file (PEM, certificate then key), made there once if missing.</summary>
    public static X509Certificate2 Get(string file) => Loaded.GetOrAdd(Path.GetFullPath(file), Load);

    private static X509Certificate2 Load(string file)
    {
        if (!File.Exists(file)) Create(file);
        using var cert = X509Certificate2.CreateFromPemFile(file);
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    /// <summary>A self-signed certificate for 127.0.0.1 and localhost, readable by this user only.</summary>
    private static void Create(string file)
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=127.0.0.1, CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        // Mono's client matches a host given as an address against the DNS names only.
        san.AddDnsName("127.0.0.1");
        san.AddDnsName("localhost");
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var temp = file + "." + Environment.ProcessId;
        File.WriteAllText(temp, cert.ExportCertificatePem() + "\n" + rsa.ExportPkcs8PrivateKeyPem() + "\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        // Stand-ins starting together keep the first one written.
        try { File.Move(temp, file); } catch (IOException) { File.Delete(temp); }
    }
}
