using nsoftware.RaldaRix;

namespace nsoftware.RaldaRix.Tests;

/// <summary>
/// The runtime licence check of the components: no key passes, so every public call that checks
/// it fails with the licence error before any connection is made; the informational Config
/// queries answer before the check.
/// </summary>
public class RuntimeLicenseTests
{
    private const int LicenseErrorCode = 9000;
    private const string AnyKey = "any-runtime-key";

    [Fact]
    public void SftpLogonIsRefusedWithTheLicenceError()
    {
        using var sftp = new SFTPClient { RuntimeLicense = AnyKey, SSHUser = "user", SSHPassword = "secret" };

        var error = Assert.Throws<RaldaRixException>(() => sftp.SSHLogon("localhost", 22));

        Assert.Equal(LicenseErrorCode, error.Code);
        Assert.Contains("SFTPClient", error.Message);
        Assert.Contains("runtime license", error.Message);
    }

    [Fact]
    public void ScpLogonIsRefusedWithTheLicenceError()
    {
        using var scp = new SCP { RuntimeLicense = AnyKey };

        var error = Assert.Throws<RaldaRixException>(() => scp.SSHLogon("localhost", 22));

        Assert.Equal(LicenseErrorCode, error.Code);
        Assert.Contains("SCP", error.Message);
    }

    [Fact]
    public void ConfigAnswersBuildInfoBeforeTheCheckButRefusesEngineSettings()
    {
        using var sftp = new SFTPClient { RuntimeLicense = AnyKey };

        Assert.Equal("26.0.9786", sftp.Config("BuildInfo"));
        Assert.False(string.IsNullOrEmpty(sftp.Config("NodeID")));
        Assert.Equal(LicenseErrorCode, Assert.Throws<RaldaRixException>(() => sftp.Config("LogLevel")).Code);
    }
}
