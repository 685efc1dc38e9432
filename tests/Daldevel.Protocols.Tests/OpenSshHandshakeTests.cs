/*
 * The handshake job against a real client: OpenSSH's ssh connects over loopback, completes the
 * first key exchange (checking the host key's signature over the exchange hash), asks for the
 * ssh-userauth service and is sent away with DISCONNECT reason 7.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Daldevel.Protocols.Core.SshServer;

namespace Daldevel.Protocols.Tests;

public sealed class OpenSshHandshakeTests
{
    [Fact]
    public async Task OpenSshCompletesKeyExchangeAndReceivesDisconnect()
    {
        // One token bounds the accept, the handshake, every read and ssh's exit, so a stalled
        // client fails the test after 30 seconds instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Port 0 lets the system choose a free port, which is read back on the next line and
        // handed to ssh with -p.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var info = new ProcessStartInfo("ssh")
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            RedirectStandardInput = true,
        };
        // -F /dev/null skips any user config, BatchMode stops ssh from prompting, and the two
        // host-key options let it accept the freshly generated key without a known_hosts entry.
        foreach (string arg in new[]
        {
            "-F", "/dev/null", "-o", "BatchMode=yes", "-o", "StrictHostKeyChecking=no",
            "-o", "UserKnownHostsFile=/dev/null", "-p", port.ToString(), "127.0.0.1",
        })
            info.ArgumentList.Add(arg);
        using var ssh = Process.Start(info)!;
        try
        {
            // Reading stderr starts before the handshake so the pipe keeps draining; the
            // disconnect text is checked from it at the end.
            Task<string> stderr = ssh.StandardError.ReadToEndAsync(timeout.Token);
            using TcpClient client = await listener.AcceptTcpClientAsync(timeout.Token);
            // Only one connection is expected, so the listener stops once it is accepted.
            listener.Stop();
            using var transport = new SshServerTransport(client.GetStream(), SshEd25519Key.Generate());

            await transport.StartAsync(timeout.Token);
            Assert.Matches("^aes(128|256)-gcm@openssh.com$", transport.Cipher);
            Assert.True(transport.StrictKex);

            byte[] request = await transport.ReadMessageAsync(timeout.Token);
            Assert.Equal(SshServerTransport.MsgServiceRequest, request[0]);
            Assert.Equal("ssh-userauth", new SshReader(request.AsSpan(1)).Ascii());

            await transport.DisconnectAsync(SshServerTransport.DisconnectServiceNotAvailable, "no services here");
            await ssh.WaitForExitAsync(timeout.Token);
            // Reason 7 is the service-not-available code sent above, which ssh prints after the
            // port.
            Assert.Contains($"Received disconnect from 127.0.0.1 port {port}:7: no services here", await stderr);
        }
        finally
        {
            // Kill in finally ends ssh if an assertion or the timeout leaves it running.
            ssh.Kill();
        }
    }
}
