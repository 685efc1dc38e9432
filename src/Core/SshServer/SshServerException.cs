/*
 * The one exception type the transport throws for a peer that breaks the protocol: a bad version
 * line, packet or key exchange. IO and end-of-stream failures keep their own types.
 */
namespace Daldevel.Protocols.Core.SshServer;

/// <summary>
/// A protocol failure on an SSH connection. The session ends when it is thrown.
/// </summary>
internal sealed class SshServerException : Exception
{
    public SshServerException(string message)
        : base(message)
    {
    }
}
