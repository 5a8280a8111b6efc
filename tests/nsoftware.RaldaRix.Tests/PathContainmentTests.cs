namespace nsoftware.RaldaRix.Tests;

/// <summary>
/// The SFTP servers' root checks (the async FileHelpers and the sync ProtocolHelpers): a path is
/// inside the root only below it, and a folder whose name differs from the root's only by case is
/// a different folder where the file system tells case apart.
/// </summary>
public class PathContainmentTests
{
    private static readonly bool CaseSensitive = !OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS();

    [Theory]
    [InlineData("/srv/root/a.txt", false)]
    [InlineData("/srv/root/sub/../a.txt", false)]
    [InlineData("/srv/rootx/a.txt", true)]
    [InlineData("/srv/other/a.txt", true)]
    public void PathsBelowTheRootAreInsideAndSiblingsOutside(string path, bool outside)
    {
        Assert.Equal(outside, FileTransfer.FileHelpers.IsPathOutside(path, "/srv/root"));
        Assert.Equal(outside, AeadCiphers.ProtocolHelpers.IsOutsideRoot(path, "/srv/root"));
    }

    [Fact]
    public void ASiblingDifferingOnlyByCaseIsOutsideWhereCaseCounts()
    {
        Assert.Equal(CaseSensitive, FileTransfer.FileHelpers.IsPathOutside("/srv/Root/secret.txt", "/srv/root"));
        Assert.Equal(CaseSensitive, AeadCiphers.ProtocolHelpers.IsOutsideRoot("/srv/Root/secret.txt", "/srv/root"));
    }
}
