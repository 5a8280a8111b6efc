using System.Net;
using System.Net.Sockets;

namespace nsoftware.RaldaRix.Tests;

/// <summary>
/// A server's shutdown closes the connections still open and returns once they are gone: each
/// connection that has reported itself connected is counted, and its disconnect takes it out of
/// the table.
/// </summary>
public class ServerShutdownTests
{
    private static (Socket server, Socket client) ConnectedPair()
    {
        using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        listener.Listen(1);
        var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        client.Connect(listener.LocalEndPoint!);
        return (listener.Accept(), client);
    }

    [Fact]
    public async Task AsyncSshServerShutdownClosesAConnectedSession()
    {
        var (accepted, client) = ConnectedPair();
        using (client)
        {
            var server = new FileTransfer.SshServer(null, null);
            var session = new FileTransfer.SshSession2(server, accepted, "1");
            server.connections["1"] = session;
            await server.OnWarningAsync("1", 0, "OK");

            Task shutdown = server.ShutdownAsync();

            Assert.Same(shutdown, await Task.WhenAny(shutdown, Task.Delay(5000)));
            Assert.Empty(server.connections);
        }
    }
    [Fact]
    public async Task SyncSshServerKeepsAConnectedSessionUntilShutdownClosesIt()
    {
        var (accepted, client) = ConnectedPair();
        using (client)
        {
            var server = new AeadCiphers.SshServer(null, null);
            var session = new AeadCiphers.SshServerConnection(server, accepted, "1");
            server.Connections["1"] = session;
            // The connection thread's serve loop: reports the session connected, then pumps it.
            Task serving = Task.Run(() => session.Close(true, false));
            SpinWait.SpinUntil(() => serving.IsCompleted || server.PendingRemovals.Count == 1, 5000);

            Assert.Same(session, server.Connections["1"]);
            Task shutdown = Task.Run(server.CloseAllConnections);

            Assert.Same(shutdown, await Task.WhenAny(shutdown, Task.Delay(5000)));
            Assert.Empty(server.Connections);
        }
    }

    [Fact]
    public void SyncSshServerServesAnAcceptedSession()
    {
        var (accepted, client) = ConnectedPair();
        client.Close();
        var server = new AeadCiphers.SshServer(null, null);
        var session = new AeadCiphers.SshServerConnection(server, accepted, "1");
        server.Connections["1"] = session;

        server.ApplyCulture(session);

        Assert.Empty(server.Connections);
    }
}
