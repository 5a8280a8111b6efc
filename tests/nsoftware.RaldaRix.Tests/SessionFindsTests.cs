using System.Reflection;
using FileTransfer;

namespace nsoftware.RaldaRix.Tests;

/// <summary>The async SSH and SFTP client sessions.</summary>
public class SessionFindsTests
{
    private sealed class Stop : Exception { }

    /// <summary>Keys in place, packets logged; the first packet log is kept and ends the call.</summary>
    private sealed class LoggingSftpSession : SftpSession2
    {
        public string Logged;

        public LoggingSftpSession() : base(null, null) { }

        public override int GetProtocolMinor() => 3;

        protected internal override bool IsKeyExchangeComplete() => true;

        public override Task ReportStatusAsync(int level, string message, string category, CancellationToken cancellationToken)
        {
            Logged = message;
            throw new Stop();
        }
    }

    [Fact]
    public async Task SendSftpPacketSendsTheGivenBytesAsThePacket()
    {
        // SSH_FXP_STAT (17), request id 0, path "/"
        var session = new LoggingSftpSession();
        var send = typeof(SftpSession2).GetMethod("ResolvePathAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;

        await Assert.ThrowsAsync<Stop>(() => (Task)send.Invoke(session, new object[] { "1100000000000000012f" })!);

        Assert.Contains("Outgoing packet type (17)", session.Logged);
    }

    [Fact]
    public async Task ExchangeHashIsTheLatestExchangesAfterARekey()
    {
        // ExchangeHash keeps the first exchange's hash (the session id), SessionId the latest.
        var session = new SftpSession2(null, null);
        session.ExchangeHash = new byte[] { 1 };
        session.SessionId = new byte[] { 2 };

        Assert.Equal(new byte[] { 2 }, await session.ReadDataAsync());
        Assert.Equal(new byte[] { 1 }, await session.ReadAllAsync());
    }
}
