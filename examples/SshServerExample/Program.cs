/*
 * Plays the part of the transport's caller, the session, and no more. It listens on 127.0.0.1,
 * runs the transport on every connection, each on its own task, prints what the key exchange
 * settled, answers SERVICE_REQUEST with a DISCONNECT and every other message with UNIMPLEMENTED.
 */
using System.Net;
using System.Net.Sockets;
using Daldevel.Protocols.Core.SshServer;

namespace Daldevel.Protocols.Examples;

/// <summary>
/// Usage: SshServerExample [port]; the port is 2222 when none is given.
/// </summary>
internal static class Program
{
    public static async Task Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 2222;
        var hostKey = SshEd25519Key.Generate();
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"Listening on 127.0.0.1 port {port}");
        while (true)
        {
            TcpClient client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
            _ = Task.Run(() => ServeAsync(client, hostKey));
        }
    }

    /// <summary>
    /// One connection, to its end. An error is printed and ends only this connection.
    /// </summary>
    private static async Task ServeAsync(TcpClient client, SshEd25519Key hostKey)
    {
        try
        {
            using (client)
            using (var transport = new SshServerTransport(client.GetStream(), hostKey, Console.WriteLine))
            {
                await transport.StartAsync(CancellationToken.None).ConfigureAwait(false);
                Console.WriteLine($"Client {transport.ClientVersion}, cipher {transport.Cipher}, strict kex {transport.StrictKex}");
                while (true)
                {
                    byte[] message = await transport.ReadMessageAsync(CancellationToken.None).ConfigureAwait(false);
                    if (message[0] == SshServerTransport.MsgServiceRequest)
                    {
                        Console.WriteLine("Service request: " + new SshReader(message.AsSpan(1)).Ascii());
                        await transport.DisconnectAsync(SshServerTransport.DisconnectServiceNotAvailable, "This example serves no services")
                            .ConfigureAwait(false);
                        return;
                    }
                    Console.WriteLine("Message " + message[0]);
                    await transport.WriteUnimplementedAsync(CancellationToken.None).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Connection ended: " + ex.Message);
        }
    }
}
