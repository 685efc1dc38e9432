/*
 * The server's ssh-ed25519 host key (RFC 8709). The public blob is encoded once, when the key is
 * made; Sign wraps BouncyCastle's Ed25519 signature in the SSH signature blob that the key
 * exchange sends to the client.
 */
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Daldevel.Protocols.Core.SshServer;

/// <summary>
/// An Ed25519 host key with its private part, which signs every exchange hash.
/// </summary>
internal sealed class SshEd25519Key
{
    private const string Algorithm = "ssh-ed25519";

    private readonly Ed25519PrivateKeyParameters privateKey;

    private SshEd25519Key(Ed25519PrivateKeyParameters privateKey)
    {
        this.privateKey = privateKey;
        // string "ssh-ed25519", then string of the 32-byte public key.
        PublicBlob = new SshWriter(51)
            .String(Algorithm)
            .String(privateKey.GeneratePublicKey().GetEncoded())
            .ToArray();
    }

    /// <summary>A new random key.</summary>
    public static SshEd25519Key Generate() => new(new Ed25519PrivateKeyParameters(new SecureRandom()));

    /// <summary>
    /// Every key is made with its private part, by <see cref="Generate"/>.
    /// </summary>
    public bool HasPrivateKey => true;

    /// <summary>K_S, the public key blob sent in the key exchange and hashed into H.</summary>
    public byte[] PublicBlob { get; }

    /// <summary>
    /// The signature blob over data: string "ssh-ed25519", then string of the 64-byte signature.
    /// </summary>
    public byte[] Sign(byte[] data)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, privateKey);
        signer.BlockUpdate(data, 0, data.Length);
        return new SshWriter(83).String(Algorithm).String(signer.GenerateSignature()).ToArray();
    }
}
