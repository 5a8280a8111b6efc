using System.Net;
using System.Net.Sockets;
using AsyncSftpClient = nsoftware.async.RaldaRix.SFTPClient;
using AsyncRaldaRixException = nsoftware.async.RaldaRix.RaldaRixException;

namespace nsoftware.RaldaRix.Tests;

/// <summary>
/// The async components check the runtime licence as the sync ones do: with a key set or without,
/// the connecting call ends at the licence refusal (code 9000) before any socket is opened.
/// </summary>
public class AsyncRuntimeLicenseTests
{
    [Theory]
    [InlineData(null, false)]
    [InlineData("any-runtime-key", false)]
    [InlineData(null, true)]
    [InlineData("any-runtime-key", true)]
    public async Task AsyncSftpConnectingCallIsRefusedBeforeAnySocket(string? key, bool logon)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            using var sftp = new AsyncSftpClient();
            if (key != null) sftp.RuntimeLicense = key;
            sftp.SSHHost = "127.0.0.1";
            sftp.SSHPort = port;

            var error = await Assert.ThrowsAsync<AsyncRaldaRixException>(() => logon ? sftp.SSHLogon("127.0.0.1", port) : sftp.Connect());

            Assert.Equal(9000, error.Code);
            Assert.Contains("SFTPClient", error.Message);
            Assert.False(listener.Pending());
        }
        finally
        {
            listener.Stop();
        }
    }
}
