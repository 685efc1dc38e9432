/*
 * Runs the server side of the SSH transport over one stream. StartAsync writes the version line,
 * reads the client's and completes the first key exchange. After that the session calls
 * ReadMessageAsync and WriteMessageAsync for application payloads. Every packet passes through
 * ReadPacketAsync or WritePacketAsync, which frame and pad it and, once a cipher exists for that
 * direction, seal it with AES-GCM. KeyExchangeAsync runs again whenever the client sends KEXINIT
 * mid-session. It replaces the outbound cipher after sending NEWKEYS and the inbound one after
 * receiving the client's, and it keeps sessionId from the first exchange.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Daldevel.Protocols.Core.SshServer;

/// <summary>
/// The transport layer (RFC 4253) of an SSH server: protocol version, key exchange
/// (curve25519-sha256), the host key and packets encrypted with AES-GCM (RFC 5647).
/// </summary>
internal sealed class SshServerTransport : IDisposable
{
    /// <summary>
    /// Choose walks the client's list, so the client's order picks the algorithm. Both curve25519
    /// names lead to the same exchange.
    /// </summary>
    private static readonly string[] KexAlgorithms = ["curve25519-sha256", "curve25519-sha256@libssh.org"];
    private static readonly string[] HostKeyAlgorithms = ["ssh-ed25519"];
    /// <summary>
    /// Offered for both directions. MakeCipher sizes the key from the "aes256" prefix: 32 bytes for
    /// those names, 16 otherwise.
    /// </summary>
    private static readonly string[] Ciphers = ["aes256-gcm@openssh.com", "aes128-gcm@openssh.com"];

    // With GCM the MAC is the packet's tag; the MAC lists are offered but not negotiated.
    private static readonly string[] Macs = ["hmac-sha2-256-etm@openssh.com", "hmac-sha2-256", "hmac-sha2-512"];

    /// <summary>
    /// Sent followed by CRLF, and hashed without the CRLF into every exchange hash.
    /// </summary>
    public const string ServerVersion = "SSH-2.0-DaldevelShare_1.0";

    /// <summary>
    /// Message numbers from RFC 4253 §12. 30 and 31 are the ECDH messages of RFC 5656, used here
    /// for curve25519.
    /// </summary>
    public const byte MsgDisconnect = 1;
    public const byte MsgIgnore = 2;
    public const byte MsgUnimplemented = 3;
    public const byte MsgDebug = 4;
    public const byte MsgServiceRequest = 5;
    public const byte MsgServiceAccept = 6;
    public const byte MsgKexInit = 20;
    public const byte MsgNewKeys = 21;
    public const byte MsgKexEcdhInit = 30;
    public const byte MsgKexEcdhReply = 31;

    // SSH_DISCONNECT_* from RFC 4253 §11.1.
    public const uint DisconnectProtocolError = 2;
    public const uint DisconnectKeyExchangeFailed = 3;
    public const uint DisconnectServiceNotAvailable = 7;
    public const uint DisconnectByApplication = 11;
    public const uint DisconnectNoMoreAuthMethods = 14;

    // The largest packet accepted.
    private const int MaxPacketLength = 307200;
    /// <summary>
    /// Block size while packets are plain. Under AES-GCM the read and write checks use twice this,
    /// the 16-byte AES block.
    /// </summary>
    private const int MinBlock = 8;
    /// <summary>
    /// Strict key exchange markers. StrictServer is appended only to the first KEXINIT's kex list.
    /// Neither can be chosen as an algorithm, because Choose only considers KexAlgorithms.
    /// </summary>
    private const string StrictClient = "kex-strict-c-v00@openssh.com";
    private const string StrictServer = "kex-strict-s-v00@openssh.com";

    private readonly Stream stream;
    private readonly SshEd25519Key hostKey;
    private readonly Action<string>? log;
    // One cipher per direction.
    private GcmCipher? cipherIn;
    private GcmCipher? cipherOut;
    /// <summary>
    /// Counts packets read and written modulo 2^32. Under strict kex each counter is set back to
    /// zero when its direction's new keys take effect.
    /// </summary>
    private uint sequenceIn;
    private uint sequenceOut;
    /// <summary>
    /// Can only become true during the first key exchange, when the client's KEXINIT lists
    /// StrictClient. It then stays true for the connection.
    /// </summary>
    private bool strict;
    /// <summary>
    /// False until the first exchange ends. It decides whether StrictServer is offered and whether
    /// ignorable messages are refused under strict kex.
    /// </summary>
    private bool kexDone;
    /// <summary>
    /// Stays empty until the first exchange hash exists. Derive hashes it in, so it must be set
    /// before MakeCipher runs.
    /// </summary>
    private byte[] sessionId = [];

    // Four bytes of packet_length, reused for every packet: ReadPacketAsync is never concurrent
    // with itself (one session reads on one task).
    private readonly byte[] header = new byte[4];

    public SshServerTransport(Stream stream, SshEd25519Key hostKey, Action<string>? log = null)
    {
        // Every key exchange signs its exchange hash with this key, so a public-only key is
        // refused up front.
        if (!hostKey.HasPrivateKey)
            throw new ArgumentException("The host key needs its private part", nameof(hostKey));
        this.stream = stream;
        this.hostKey = hostKey;
        this.log = log;
    }

    /// <summary>The client's protocol version string, after <see cref="StartAsync"/>.</summary>
    public string ClientVersion { get; private set; } = string.Empty;

    /// <summary>
    /// Session_id, the exchange hash of the first key exchange (RFC 4253 §7.2). Empty until then.
    /// </summary>
    public byte[] SessionId => sessionId;

    /// <summary>
    /// The server-to-client cipher in use, once keys are exchanged.
    /// </summary>
    public string Cipher { get; private set; } = "none";

    /// <summary>
    /// The 32-bit sequence number of the last packet read.
    /// </summary>
    public uint LastSequenceIn { get; private set; }

    /// <summary>Whether the peers negotiated strict key exchange.</summary>
    public bool StrictKex => strict;

    /// <summary>
    /// Swaps the version strings and completes the first key exchange: the point from which the
    /// packets are encrypted.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The server's line goes out before the client's is read, so neither side waits on the
        // other. It is plain ASCII, outside any packet.
        await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(ServerVersion + "\r\n"), cancellationToken)
            .ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        // Stored without CR or LF, because the exchange hash uses the string exactly as kept here.
        ClientVersion = await ReadVersionAsync(cancellationToken).ConfigureAwait(false);
        log?.Invoke("SSH server: client " + ClientVersion);
        // A null KEXINIT tells KeyExchangeAsync to read the client's KEXINIT itself.
        await KeyExchangeAsync(null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The next application packet's payload. Packets the transport owns are answered here:
    /// ignorable messages skipped, new key exchanges completed, disconnects raised.
    /// </summary>
    public async Task<byte[]> ReadMessageAsync(CancellationToken cancellationToken)
    {
        // Loops until a packet that isn't transport-level arrives. A client-started rekey is
        // finished inline before the next read.
        while (true)
        {
            byte[] payload = await ReadPacketAsync(cancellationToken).ConfigureAwait(false);
            // payload[0] always exists, because ReadPacketAsync refuses padding that would leave
            // an empty payload.
            switch (payload[0])
            {
                case MsgDisconnect:
                    throw new EndOfStreamException("The client disconnected: " + DescribeDisconnect(payload));
                case MsgKexInit:
                    // The client's KEXINIT is handed over, so KeyExchangeAsync answers with the
                    // server's instead of reading another.
                    await KeyExchangeAsync(payload, cancellationToken).ConfigureAwait(false);
                    break;
                case MsgIgnore:
                case MsgDebug:
                case MsgUnimplemented:
                    // Ignored (RFC 4253 §11).
                    break;
                case MsgNewKeys:
                case MsgKexEcdhInit:
                    // Inside KeyExchangeAsync these are read through ReadKexPacketAsync, so
                    // reaching this point means the client sent them unprompted.
                    throw new SshServerException("Key exchange message " + payload[0] + " outside a key exchange");
                default:
                    return payload;
            }
        }
    }

    /// <summary>
    /// ToArray copies the written bytes, so the caller may reuse or clear the writer afterwards.
    /// </summary>
    public Task WriteMessageAsync(SshWriter message, CancellationToken cancellationToken)
        => WritePacketAsync(message.Span.ToArray(), cancellationToken);

    /// <summary>An SSH_MSG_UNIMPLEMENTED, for packets the server doesn't want or doesn't know.</summary>
    public Task WriteUnimplementedAsync(CancellationToken cancellationToken)
        => WriteMessageAsync(new SshWriter(8).Byte(MsgUnimplemented).UInt32(LastSequenceIn), cancellationToken);

    /// <summary>
    /// SSH_MSG_DISCONNECT, then the caller closes the connection. Best effort: the peer may be gone.
    /// </summary>
    public async Task DisconnectAsync(uint reason, string description)
    {
        // Bounded by its own two-second timeout rather than a caller token. The listed failures
        // are swallowed, so a dead peer never blocks the caller's cleanup.
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            // Fields: reason code, description, and an empty language tag.
            await WriteMessageAsync(
                new SshWriter(64).Byte(MsgDisconnect).UInt32(reason).String(description).String(string.Empty),
                timeout.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException or SshServerException)
        {
        }
    }

    public void Dispose()
    {
        cipherIn?.Dispose();
        cipherOut?.Dispose();
    }

    /// <summary>
    /// Reads the reason code and the description that follow the message byte. The language tag is
    /// left unread.
    /// </summary>
    private static string DescribeDisconnect(byte[] payload)
    {
        try
        {
            var reader = new SshReader(payload.AsSpan(1));
            uint reason = reader.UInt32();
            return $"{reason} {reader.Utf8()}";
        }
        catch (InvalidDataException)
        {
            // SshReader throws InvalidDataException when a field runs past the payload's end.
            return "(truncated)";
        }
    }

    private async Task<string> ReadVersionAsync(CancellationToken cancellationToken)
    {
        // Bytes are read one at a time, so nothing after the version line (where binary packets
        // start) is taken from the stream.
        var one = new byte[1];
        var line = new List<byte>(64);
        // Up to 50 lines without "SSH-" are skipped before giving up.
        int lines = 0;
        // RFC 4253 §4.2: lines that don't start with "SSH-" may precede the version string.
        while (lines < 50)
        {
            line.Clear();
            while (true)
            {
                await stream.ReadExactlyAsync(one, cancellationToken).ConfigureAwait(false);
                if (one[0] == '\n')
                    break;
                // At most 255 bytes are allowed before the LF, a trailing CR included.
                if (line.Count >= 255)
                    throw new SshServerException("Version line too long");
                line.Add(one[0]);
            }
            // A CR before the LF is dropped. A bare LF also ends the line.
            string text = System.Text.Encoding.ASCII.GetString(line.ToArray()).TrimEnd('\r');
            if (text.StartsWith("SSH-", StringComparison.Ordinal))
            {
                // SSH-1.99 declares compatibility with version 2, so it is accepted alongside
                // SSH-2.0.
                if (!text.StartsWith("SSH-2.0-", StringComparison.Ordinal)
                    && !text.StartsWith("SSH-1.99-", StringComparison.Ordinal))
                    throw new SshServerException("Unsupported protocol version: " + text);
                return text;
            }
            lines++;
        }
        throw new SshServerException("No SSH version line");
    }

    /// <summary>
    /// Reads one packet and returns its payload. The packet is counted in sequenceIn only after
    /// every check has passed.
    /// </summary>
    private async Task<byte[]> ReadPacketAsync(CancellationToken cancellationToken)
    {
        await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
        // packet_length counts the padding_length byte, payload and padding, but not itself or the
        // tag. Under GCM it stays in the clear and is authenticated as associated data.
        uint length = BinaryPrimitives.ReadUInt32BigEndian(header);
        int blockSize = cipherIn == null ? MinBlock : MinBlock * 2;
        // Checked before anything is allocated, so no buffer is ever larger than MaxPacketLength
        // plus the tag. Under GCM the encrypted part must be whole 16-byte blocks.
        if (length < 5 || length > MaxPacketLength || (cipherIn != null && length % blockSize != 0))
            throw new SshServerException($"Bad packet length {length}");

        byte[] body;
        if (cipherIn == null)
        {
            body = new byte[length];
            await stream.ReadExactlyAsync(body, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // The 16-byte tag follows the encrypted bytes and is not counted in the length.
            var sealedBody = new byte[length + GcmCipher.TagSize];
            await stream.ReadExactlyAsync(sealedBody, cancellationToken).ConfigureAwait(false);
            body = new byte[length];
            // Decrypt advances the IV counter only on success. A failed tag ends the session
            // through the exception.
            if (!cipherIn.Decrypt(header, sealedBody.AsSpan(0, (int)length), sealedBody.AsSpan((int)length), body))
                throw new SshServerException("Packet authentication failed");
        }

        int padding = body[0];
        // Padding must leave at least one payload byte. With length 12, padding up to 10 passes
        // and leaves exactly 1 payload byte.
        if (padding < 4 || padding > length - 2)
            throw new SshServerException($"Bad padding length {padding}");
        // The number before the increment belongs to this packet. The counter wraps at 2^32.
        LastSequenceIn = unchecked(sequenceIn++);
        return body.AsSpan(1, (int)length - 1 - padding).ToArray();
    }

    private async Task WritePacketAsync(byte[] payload, CancellationToken cancellationToken)
    {
        // Mirrors the read checks. Without a cipher the whole packet, 4-byte length included, is
        // padded to a multiple of 8; with GCM only the encrypted part is padded to 16.
        int blockSize = cipherOut == null ? MinBlock : MinBlock * 2;
        int overhead = 1 + payload.Length;
        // Example: a 1-byte NEWKEYS in plain gives (4 + 2) % 8 = 6, so padding is 2, raised to 10
        // below, giving length 12 and a 16-byte packet. A 5-byte payload under GCM gives 6 % 16 =
        // 6, padding 10 and length 16.
        int padding = blockSize - (cipherOut == null ? (4 + overhead) % blockSize : overhead % blockSize);
        // At least four padding bytes are required, so one more block is added. Padding therefore
        // never exceeds blockSize + 3 and fits in its byte.
        if (padding < 4)
            padding += blockSize;
        int length = 1 + payload.Length + padding;
        var body = new byte[length];
        body[0] = (byte)padding;
        payload.CopyTo(body, 1);
        RandomNumberGenerator.Fill(body.AsSpan(1 + payload.Length));
        // Length field, then the body, then the tag when encrypting.
        var packet = new byte[4 + length + (cipherOut == null ? 0 : GcmCipher.TagSize)];
        BinaryPrimitives.WriteUInt32BigEndian(packet, (uint)length);
        if (cipherOut == null)
            body.CopyTo(packet, 4);
        else
            cipherOut.Encrypt(packet.AsSpan(0, 4), body, packet.AsSpan(4, length), packet.AsSpan(4 + length));
        unchecked { sequenceOut++; }
        // Each packet is flushed, so a KEXINIT or NEWKEYS is not held back while the server waits
        // for the reply.
        await stream.WriteAsync(packet, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the server's KEXINIT payload. The exact bytes are returned because the exchange hash
    /// covers them.
    /// </summary>
    private byte[] BuildKexInit()
    {
        // The strict key exchange marker is offered in the first key exchange only.
        string[] kexOffer = kexDone
            ? KexAlgorithms
            : [.. KexAlgorithms, StrictServer];
        // Message byte, then the 16-byte random cookie.
        var kexInit = new SshWriter(512)
            .Byte(MsgKexInit)
            .Raw(RandomNumberGenerator.GetBytes(16));
        // Name-lists in RFC 4253 §7.1 order: kex, host key, ciphers client-to-server and
        // server-to-client, MACs in both directions, compression in both directions ("none" only),
        // languages in both directions (empty).
        kexInit.String(string.Join(',', kexOffer))
            .String(string.Join(',', HostKeyAlgorithms))
            .String(string.Join(',', Ciphers))
            .String(string.Join(',', Ciphers))
            .String(string.Join(',', Macs))
            .String(string.Join(',', Macs))
            .String("none").String("none")
            .String(string.Empty).String(string.Empty);
        // first_kex_packet_follows is false because the server never sends a guessed packet. The
        // reserved uint32 zero follows.
        kexInit.Bool(false).UInt32(0);
        return kexInit.ToArray();
    }

    /// <summary>
    /// Returns the first name in the client's list that the server supports, so the client's order
    /// wins. Returns null when nothing matches, including when the list is empty.
    /// </summary>
    private static string? Choose(string clientList, string[] supported)
        => clientList.Split(',').FirstOrDefault(name => Array.IndexOf(supported, name) >= 0);

    /// <summary>
    /// Reads until the awaited kex message arrives. A DISCONNECT ends the exchange, IGNORE and
    /// DEBUG are skipped, and anything else fails it.
    /// </summary>
    private async Task<byte[]> ReadKexPacketAsync(byte expected, CancellationToken cancellationToken)
    {
        while (true)
        {
            byte[] payload = await ReadPacketAsync(cancellationToken).ConfigureAwait(false);
            if (payload[0] == expected)
                return payload;
            if (payload[0] == MsgDisconnect)
                throw new EndOfStreamException("The client disconnected: " + DescribeDisconnect(payload));
            // Ignorable messages pass, except in the first key exchange under strict kex.
            if (!(strict && !kexDone) && payload[0] is MsgIgnore or MsgDebug)
                continue;
            throw new SshServerException($"Unexpected message {payload[0]} during key exchange (expected {expected})");
        }
    }

    /// <summary>
    /// Runs one curve25519 exchange. It serves both the first exchange from StartAsync
    /// (clientKexInit null) and rekeys started by the client (its KEXINIT passed in).
    /// </summary>
    private async Task KeyExchangeAsync(byte[]? clientKexInit, CancellationToken cancellationToken)
    {
        // Sent first in both cases, since a client-started rekey had no server KEXINIT before
        // this.
        byte[] serverKexInit = BuildKexInit();
        await WritePacketAsync(serverKexInit, cancellationToken).ConfigureAwait(false);
        if (clientKexInit == null)
        {
            // The client's KEXINIT, past any ignorable messages.
            do
            {
                // Ignorable messages are skipped here before strictness is known. For a strict
                // client, the sequenceIn check below rejects them afterwards.
                clientKexInit = await ReadPacketAsync(cancellationToken).ConfigureAwait(false);
            }
            while (clientKexInit[0] is MsgIgnore or MsgDebug);
            if (clientKexInit[0] != MsgKexInit)
                throw new SshServerException($"Expected KEXINIT, got {clientKexInit[0]}");
        }

        // Skips the cookie and reads the ten name-lists. The MAC lists are read and dropped
        // because GCM authenticates the packets itself.
        var client = new SshReader(clientKexInit.AsSpan(1));
        _ = client.Raw(16);
        string clientKex = client.Ascii();
        string clientHostKey = client.Ascii();
        string clientCipherCs = client.Ascii();
        string clientCipherSc = client.Ascii();
        _ = client.Ascii(); // MACs, both directions
        _ = client.Ascii();
        string clientCompressionCs = client.Ascii();
        string clientCompressionSc = client.Ascii();
        _ = client.Ascii(); // languages, both directions
        _ = client.Ascii();
        // first_kex_packet_follows: the client may already have sent a guessed exchange packet.
        bool clientGuessed = client.Bool();
        if (!kexDone && clientKex.Split(',').Contains(StrictClient))
        {
            // Strict kex: the KEXINIT must be the very first packet of the connection.
            if (sequenceIn != 1)
                throw new SshServerException("Strict key exchange: KEXINIT was not the first packet");
            strict = true;
        }

        string? kex = Choose(clientKex, KexAlgorithms);
        string? hostKeyAlg = Choose(clientHostKey, HostKeyAlgorithms);
        string? cipherCs = Choose(clientCipherCs, Ciphers);
        string? cipherSc = Choose(clientCipherSc, Ciphers);
        // Both compression lists must contain "none", the only method supported.
        string? compressionCs = Choose(clientCompressionCs, ["none"]);
        string? compressionSc = Choose(clientCompressionSc, ["none"]);
        if (kex == null || hostKeyAlg == null || cipherCs == null || cipherSc == null
            || compressionSc == null || compressionCs == null)
        {
            // The client is told the reason before the exception ends the session.
            await DisconnectAsync(DisconnectKeyExchangeFailed, "No common algorithm").ConfigureAwait(false);
            throw new SshServerException($"No common algorithm (kex {clientKex}; host key {clientHostKey}; ciphers {clientCipherCs})");
        }

        // If the client guessed the kex or host key algorithm wrong, its next packet belongs to an
        // exchange that won't run, so it is read and dropped. A right guess leaves that packet to
        // be read below as the ECDH init.
        if (clientGuessed && (clientKex.Split(',')[0] != kex || clientHostKey.Split(',')[0] != hostKeyAlg))
            _ = await ReadPacketAsync(cancellationToken).ConfigureAwait(false);

        byte[] ecdhInit = await ReadKexPacketAsync(MsgKexEcdhInit, cancellationToken).ConfigureAwait(false);
        var ecdh = new SshReader(ecdhInit.AsSpan(1));
        // Q_C, the client's ephemeral public key, must be exactly 32 bytes.
        byte[] clientEphemeral = ecdh.String().ToArray();
        if (clientEphemeral.Length != X25519PublicKeyParameters.KeySize)
            throw new SshServerException("Bad curve25519 public key length");
        // A fresh ephemeral key pair is made for every exchange.
        var privateKey = new X25519PrivateKeyParameters(new SecureRandom());
        var serverEphemeral = privateKey.GeneratePublicKey().GetEncoded();
        var agreement = new X25519Agreement();
        agreement.Init(privateKey);
        var sharedSecret = new byte[agreement.AgreementSize];
        try
        {
            agreement.CalculateAgreement(new X25519PublicKeyParameters(clientEphemeral, 0), sharedSecret, 0);
        }
        catch (InvalidOperationException)
        {
            throw new SshServerException("curve25519 public key of low order");
        }
        if (sharedSecret.All(b => b == 0))
            throw new SshServerException("curve25519 shared secret is zero");
        // K is encoded once as an mpint and used in that form both in the hash and in key
        // derivation.
        byte[] secret = new SshWriter(40).MPInt(sharedSecret).ToArray();
        CryptographicOperations.ZeroMemory(sharedSecret);

        byte[] hostKeyBlob = hostKey.PublicBlob;
        // H is SHA-256 over V_C, V_S, I_C, I_S, K_S, Q_C, Q_S and K, in that order. I_C and I_S
        // are the whole KEXINIT payloads, message byte included. K is already mpint-encoded, so it
        // goes in raw.
        var hashed = new SshWriter(1024)
            .String(ClientVersion)
            .String(ServerVersion)
            .String(clientKexInit)
            .String(serverKexInit)
            .String(hostKeyBlob)
            .String(clientEphemeral)
            .String(serverEphemeral)
            .Raw(secret);
        byte[] exchangeHash = SHA256.HashData(hashed.Span);
        // Only the first exchange sets session_id; rekeys keep it. It must be set before
        // MakeCipher, because Derive hashes it in.
        if (sessionId.Length == 0)
            sessionId = exchangeHash;

        // Host key blob, the server's ephemeral key, and the host key's signature over H.
        var ecdhReply = new SshWriter(256)
            .Byte(MsgKexEcdhReply)
            .String(hostKeyBlob)
            .String(serverEphemeral)
            .String(hostKey.Sign(exchangeHash));
        await WriteMessageAsync(ecdhReply, cancellationToken).ConfigureAwait(false);
        // NEWKEYS goes out under the old outbound keys, so cipherOut is replaced only after it has
        // been written.
        await WritePacketAsync([MsgNewKeys], cancellationToken).ConfigureAwait(false);

        // Inbound keys wait for the client's NEWKEYS (RFC 4253 §7.3).
        GcmCipher cipherOutNew = MakeCipher(cipherSc, secret, exchangeHash, 'B', 'D');
        cipherOut?.Dispose();
        cipherOut = cipherOutNew;
        // Strict kex restarts the counter at the first packet sent under the new keys.
        if (strict)
            sequenceOut = 0;
        // Until the client's NEWKEYS arrives, its packets are still read with the old inbound
        // cipher.
        await ReadKexPacketAsync(MsgNewKeys, cancellationToken).ConfigureAwait(false);
        GcmCipher cipherInNew = MakeCipher(cipherCs, secret, exchangeHash, 'A', 'C');
        cipherIn?.Dispose();
        cipherIn = cipherInNew;
        if (strict)
            sequenceIn = 0;
        // K is no longer needed once both ciphers exist.
        CryptographicOperations.ZeroMemory(secret);

        Cipher = cipherSc;
        log?.Invoke($"SSH server: keys exchanged ({kex}, {cipherSc}{(strict ? ", strict" : string.Empty)})");
        // Set last, so the StrictServer offer and the strict rule on ignorable messages cover the
        // first exchange to its very end.
        kexDone = true;
    }

    /// <summary>
    /// Builds one direction's cipher from a 12-byte IV and a 16- or 32-byte key, both taken from
    /// Derive.
    /// </summary>
    private GcmCipher MakeCipher(string name, byte[] secret, byte[] hash, char ivLetter, char keyLetter)
    {
        int keyLength = name.StartsWith("aes256", StringComparison.Ordinal) ? 32 : 16;
        byte[] iv = Derive(secret, hash, ivLetter, GcmCipher.IvSize);
        byte[] key = Derive(secret, hash, keyLetter, keyLength);
        var cipher = new GcmCipher(key, iv);
        // Only the key is cleared. The iv array becomes the cipher's nonce and is changed in place
        // for every packet.
        CryptographicOperations.ZeroMemory(key);
        return cipher;
    }

    /// <summary>
    /// Computes HASH(K || H || letter || session_id), extends it with HASH(K || H || all bytes so
    /// far) until size bytes exist, then truncates to size.
    /// </summary>
    private byte[] Derive(byte[] secret, byte[] hash, char letter, int size)
    {
        // RFC 4253 §7.2.
        List<byte> blocks = [.. SHA256.HashData(new SshWriter(128).Raw(secret).Raw(hash).Byte((byte)letter).Raw(sessionId).Span)];
        // One SHA-256 output is 32 bytes, so a 12-byte IV or a 32-byte key needs no extension
        // round.
        while (blocks.Count < size)
        {
            var extend = new SshWriter(128).Raw(secret).Raw(hash).Raw(blocks.ToArray());
            blocks.AddRange(SHA256.HashData(extend.Span));
        }
        return blocks.GetRange(0, size).ToArray();
    }

    /// <summary>
    /// AES-GCM as SSH uses it (RFC 5647): the packet length is Additional Authenticated Data, the
    /// IV's invocation counter increments per packet; 96-bit IV and 128-bit tag.
    /// </summary>
    private sealed class GcmCipher : IDisposable
    {
        public const int TagSize = 16;
        public const int IvSize = 12;

        private readonly AesGcm aes;
        private readonly byte[] nonce;

        public GcmCipher(byte[] key, byte[] iv)
        {
            aes = new AesGcm(key, TagSize);
            // The IV array is kept rather than copied, and becomes the running nonce.
            nonce = iv;
        }

        public void Encrypt(ReadOnlySpan<byte> lengthField, ReadOnlySpan<byte> plain, Span<byte> encrypted, Span<byte> tag)
        {
            // The length field is the associated data: it travels in the clear, but any change to
            // it makes the tag fail.
            aes.Encrypt(nonce, plain, encrypted, tag, lengthField);
            Next();
        }

        /// <returns>Whether the packet was authentic</returns>
        public bool Decrypt(ReadOnlySpan<byte> lengthField, ReadOnlySpan<byte> encrypted, ReadOnlySpan<byte> tag, Span<byte> plain)
        {
            try
            {
                // On a wrong tag the library throws instead of returning. That becomes false, and
                // the counter is left unchanged.
                aes.Decrypt(nonce, encrypted, tag, plain, lengthField);
            }
            catch (AuthenticationTagMismatchException)
            {
                return false;
            }
            Next();
            return true;
        }

        /// <summary>
        /// Both peers advance the same counter once per packet, so each packet is sealed under a
        /// nonce not used before within that key.
        /// </summary>
        private void Next()
        {
            // The last 8 bytes of the IV are the invocation counter (RFC 5647 §7.1).
            var counter = nonce.AsSpan(4);
            // The counter wraps at 2^64. The first four bytes never change.
            BinaryPrimitives.WriteUInt64BigEndian(counter, unchecked(BinaryPrimitives.ReadUInt64BigEndian(counter) + 1));
        }

        public void Dispose() => aes.Dispose();
    }
}
