using System.Text;
using AeadCiphers;
using FileTransfer;

namespace nsoftware.RaldaRix.Tests;

/// <summary>
/// The shell channels match the prompt over the previous chunk of output and the new one; each
/// chunk is taken into the match buffer once, so output that never held the prompt does not
/// end the wait.
/// </summary>
public class ShellPromptMatchingTests
{
    private static byte[] Text(string s) => Encoding.ASCII.GetBytes(s);

    [Fact]
    public void SyncShellChannelTakesEachChunkOnce()
    {
        var channel = new ShellChannel("0");
        channel.SetFailurePattern(Text("abab"));

        channel.OnStdout(Text("ab"));
        channel.OnStdout(Text("cd"));

        Assert.False(channel.IsClosed());
    }

    [Fact]
    public async Task AsyncTerminalSessionTakesEachChunkOnce()
    {
        var session = new TerminalSession("0");
        session.SetFallbackMatch(Text("abab"));

        await session.SendPayloadAsync(Text("ab"));
        await session.SendPayloadAsync(Text("cd"));

        Assert.False(session.IsOpen());
    }
}
