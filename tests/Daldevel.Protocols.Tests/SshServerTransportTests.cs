/*
 * The transport's jobs beyond the first handshake, driven by the tests' own client: a rekey the
 * client starts, and the refusals of bad version lines, KEXINITs and packets.
 */
using Daldevel.Protocols.Core.SshServer;

namespace Daldevel.Protocols.Tests;

public sealed class SshServerTransportTests
{
    [Fact]
    public async Task RekeyKeepsSessionIdAndCarriesOnUnderNewKeys()
    {
        using var client = await TestSshClient.ConnectAsync();
        await client.HandshakeAsync();
        byte[] sessionId = client.Server.SessionId;
        Assert.Equal(client.SessionId, sessionId);

        // The read is started before the client's KEXINIT, so the server has to run the
        // client-started rekey inside ReadMessageAsync and still return the first real message.
        Task<byte[]> read = client.Server.ReadMessageAsync(client.Token);
        await client.KeyExchangeAsync(TestSshClient.KexInit());
        // This IGNORE goes out under the new keys; the read must skip it, because the awaited
        // result has to equal the later service request.
        await client.SendAsync([SshServerTransport.MsgIgnore, 0, 0, 0, 0]);
        byte[] request = new SshWriter().Byte(SshServerTransport.MsgServiceRequest).String("ssh-userauth").ToArray();
        await client.SendAsync(request);

        Assert.Equal(request, await read);
        // After a rekey the session id stays the first exchange hash; the client keeps its own
        // through ??= in KeyExchangeAsync and Derive mixes it into the new keys.
        Assert.Equal(sessionId, client.Server.SessionId);
    }

    [Theory]
    [InlineData("version")]
    [InlineData("no common cipher")]
    [InlineData("strict kex after IGNORE")]
    public async Task StartRefusesBadClient(string fault)
    {
        using var client = await TestSshClient.ConnectAsync();
        Task start = client.Server.StartAsync(client.Token);
        // "SSH-1.5-Old" is a protocol-1 version line; the other cases send the test client's
        // SSH-2.0 line.
        await client.SendVersionAsync(fault == "version" ? "SSH-1.5-Old" : TestSshClient.Version);
        if (fault == "no common cipher")
        {
            // Offering only aes128-ctr leaves no cipher in common, yet the server's own KEXINIT
            // still arrives first, followed by a DISCONNECT with the key-exchange-failed reason.
            await client.SendAsync(TestSshClient.KexInit(ciphers: "aes128-ctr"));
            Assert.Equal(SshServerTransport.MsgKexInit, (await client.ReadAsync())[0]);
            byte[] disconnect = await client.ReadAsync();
            Assert.Equal(SshServerTransport.MsgDisconnect, disconnect[0]);
            Assert.Equal(SshServerTransport.DisconnectKeyExchangeFailed, new SshReader(disconnect.AsSpan(1)).UInt32());
        }
        else if (fault == "strict kex after IGNORE")
        {
            // The default KexInit offers kex-strict-c-v00, under which the client's KEXINIT must
            // be its first packet, so an IGNORE before it makes StartAsync fail.
            await client.SendAsync([SshServerTransport.MsgIgnore, 0, 0, 0, 0]);
            await client.SendAsync(TestSshClient.KexInit());
        }
        await Assert.ThrowsAsync<SshServerException>(() => start);
    }

    /// <summary>
    /// Tamper flips one sealed byte so the GCM tag check fails; the DISCONNECT payload is reason
    /// 11, string "bye" and an empty language tag; message 21 is NEW_KEYS.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { SshServerTransport.MsgServiceRequest, 0, 0, 0, 0 }, true, typeof(SshServerException), "Packet authentication failed")]
    [InlineData(new byte[] { SshServerTransport.MsgDisconnect, 0, 0, 0, 11, 0, 0, 0, 3, (byte)'b', (byte)'y', (byte)'e', 0, 0, 0, 0 }, false, typeof(EndOfStreamException), "The client disconnected: 11 bye")]
    [InlineData(new byte[] { SshServerTransport.MsgNewKeys }, false, typeof(SshServerException), "Key exchange message 21 outside a key exchange")]
    public async Task ReadMessageRefusesBadPacket(byte[] payload, bool tamper, Type expected, string message)
    {
        using var client = await TestSshClient.ConnectAsync();
        await client.HandshakeAsync();
        Task<byte[]> read = client.Server.ReadMessageAsync(client.Token);
        await client.SendAsync(payload, tamper);
        // ThrowsAnyAsync accepts derived types, so IsType then pins the exact exception type.
        Exception ex = await Assert.ThrowsAnyAsync<Exception>(() => read);
        Assert.IsType(expected, ex);
        Assert.Equal(message, ex.Message);
    }
}
