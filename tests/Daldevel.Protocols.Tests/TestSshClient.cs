/*
 * The client side of the transport, only as far as the tests need it: the version line, KEXINIT,
 * the curve25519 exchange (RFC 8731), key derivation (RFC 4253 §7.2) and AES-GCM packets
 * (RFC 5647). It trusts the server's host key without checking its signature; the OpenSSH test
 * covers that.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Daldevel.Protocols.Core.SshServer;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Daldevel.Protocols.Tests;

/// <summary>
/// A test's SSH client over a loopback socket, beside the server transport it talks to.
/// </summary>
internal sealed class TestSshClient : IDisposable
{
    public const string Version = "SSH-2.0-TestClient";

    private readonly TcpClient tcp, accepted;
    private readonly Stream stream;
    // Bounds every read and write of both sides, so a broken rule fails a test instead of hanging it.
    private readonly CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));
    private string serverVersion = string.Empty;
    private AesGcm? aesIn, aesOut;
    private byte[] nonceIn = [], nonceOut = [];

    private TestSshClient(TcpClient tcp, TcpClient accepted)
    {
        this.tcp = tcp;
        this.accepted = accepted;
        stream = tcp.GetStream();
        Server = new SshServerTransport(accepted.GetStream(), SshEd25519Key.Generate());
    }

    public SshServerTransport Server { get; }

    public CancellationToken Token => timeout.Token;

    /// <summary>The exchange hash of the client's first key exchange.</summary>
    public byte[]? SessionId { get; private set; }

    /// <summary>A server transport on one end of a loopback connection, this client on the other.</summary>
    public static async Task<TestSshClient> ConnectAsync()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        return new TestSshClient(tcp, await listener.AcceptTcpClientAsync());
    }

    /// <summary>A KEXINIT payload offering the given kex and cipher lists.</summary>
    public static byte[] KexInit(string kex = "curve25519-sha256,kex-strict-c-v00@openssh.com", string ciphers = "aes256-gcm@openssh.com")
    {
        var writer = new SshWriter().Byte(SshServerTransport.MsgKexInit).Raw(new byte[16])
            .String(kex).String("ssh-ed25519").String(ciphers).String(ciphers)
            .String("hmac-sha2-256").String("hmac-sha2-256").String("none").String("none")
            .String(string.Empty).String(string.Empty);
        return writer.Bool(false).UInt32(0).ToArray();
    }

    /// <summary>Sends the given version line and reads the server's.</summary>
    public async Task SendVersionAsync(string version = Version)
    {
        await stream.WriteAsync(Encoding.ASCII.GetBytes(version + "\r\n"), Token);
        var line = new List<byte>();
        var one = new byte[1];
        while (await stream.ReadAsync(one, Token) == 1 && one[0] != '\n')
            line.Add(one[0]);
        serverVersion = Encoding.ASCII.GetString(line.ToArray()).TrimEnd('\r');
    }

    /// <summary>The version lines and the first key exchange, with StartAsync running beside it.</summary>
    public async Task HandshakeAsync()
    {
        Task start = Server.StartAsync(Token);
        await SendVersionAsync();
        await KeyExchangeAsync(KexInit());
        await start;
    }

    /// <summary>One curve25519-sha256 exchange, ending with both directions under the new keys.</summary>
    public async Task KeyExchangeAsync(byte[] clientKexInit)
    {
        await SendAsync(clientKexInit);
        byte[] serverKexInit = await ReadAsync();
        var privateKey = new X25519PrivateKeyParameters(new SecureRandom());
        byte[] clientEphemeral = privateKey.GeneratePublicKey().GetEncoded();
        await SendAsync(new SshWriter().Byte(SshServerTransport.MsgKexEcdhInit).String(clientEphemeral).ToArray());
        byte[] reply = await ReadAsync();
        var reader = new SshReader(reply.AsSpan(1));
        byte[] hostKeyBlob = reader.String().ToArray();
        byte[] serverEphemeral = reader.String().ToArray();
        var agreement = new X25519Agreement();
        agreement.Init(privateKey);
        var shared = new byte[agreement.AgreementSize];
        agreement.CalculateAgreement(new X25519PublicKeyParameters(serverEphemeral), shared, 0);
        byte[] secret = new SshWriter().MPInt(shared).ToArray();
        byte[] hash = SHA256.HashData(new SshWriter().String(Version).String(serverVersion)
            .String(clientKexInit).String(serverKexInit).String(hostKeyBlob)
            .String(clientEphemeral).String(serverEphemeral).Raw(secret).Span);
        SessionId ??= hash;

        Assert.Equal(SshServerTransport.MsgNewKeys, (await ReadAsync())[0]);
        // A rekey replaces the keys of the exchange before, which are disposed here.
        aesIn?.Dispose();
        (aesIn, nonceIn) = (new AesGcm(Derive(secret, hash, 'D', 32), 16), Derive(secret, hash, 'B', 12));
        await SendAsync([SshServerTransport.MsgNewKeys]);
        aesOut?.Dispose();
        (aesOut, nonceOut) = (new AesGcm(Derive(secret, hash, 'C', 32), 16), Derive(secret, hash, 'A', 12));
    }

    /// <summary>
    /// Frames, pads and, under keys, seals one packet. With tamper set, one sealed byte is changed.
    /// </summary>
    public async Task SendAsync(byte[] payload, bool tamper = false)
    {
        int block = aesOut == null ? 8 : 16;
        int padding = block - (1 + payload.Length + (aesOut == null ? 4 : 0)) % block;
        if (padding < 4)
            padding += block;
        int length = 1 + payload.Length + padding;
        var packet = new byte[4 + length + (aesOut == null ? 0 : 16)];
        BinaryPrimitives.WriteUInt32BigEndian(packet, (uint)length);
        packet[4] = (byte)padding;
        payload.CopyTo(packet, 5);
        if (aesOut != null)
        {
            byte[] body = packet[4..(4 + length)];
            aesOut.Encrypt(nonceOut, body, packet.AsSpan(4, length), packet.AsSpan(4 + length), packet.AsSpan(0, 4));
            Next(nonceOut);
        }
        if (tamper)
            packet[5] ^= 1;
        await stream.WriteAsync(packet, Token);
    }

    /// <summary>The next packet's payload.</summary>
    public async Task<byte[]> ReadAsync()
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, Token);
        int length = (int)BinaryPrimitives.ReadUInt32BigEndian(header);
        var body = new byte[length];
        if (aesIn == null)
            await stream.ReadExactlyAsync(body, Token);
        else
        {
            var sealedBody = new byte[length + 16];
            await stream.ReadExactlyAsync(sealedBody, Token);
            aesIn.Decrypt(nonceIn, sealedBody.AsSpan(0, length), sealedBody.AsSpan(length), body, header);
            Next(nonceIn);
        }
        return body[1..(length - body[0])];
    }

    /// <summary>HASH(K || H || letter || session_id); one SHA-256 output covers every size used.</summary>
    private byte[] Derive(byte[] secret, byte[] hash, char letter, int size)
        => SHA256.HashData(new SshWriter().Raw(secret).Raw(hash).Byte((byte)letter).Raw(SessionId).Span)[..size];

    private static void Next(byte[] nonce)
        => BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), BinaryPrimitives.ReadUInt64BigEndian(nonce.AsSpan(4)) + 1);

    public void Dispose()
    {
        Server.Dispose();
        tcp.Dispose();
        accepted.Dispose();
        timeout.Dispose();
        aesIn?.Dispose();
        aesOut?.Dispose();
    }
}
