using System.Reflection;
using AlveTro.Common.Services;
using AlveTro.Ftp;
using AlveTro.Ftp.Licensing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using nsoftware.BribeNex;
using nsoftware.RaldaRix;

namespace AlveTro.Ftp.Tests;

/// <summary>
/// FTPHelperSync built as the program registers it, with runtime keys in configuration. Neither
/// component accepts any key, so downloads end in the licence refusal before any connection.
/// </summary>
public class FTPHelperSyncTests
{
    private static FTPHelperSync CreateHelper()
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["NSoftwareLicenses:BribeNex"] = " ftp-runtime-key ",
                ["NSoftwareLicenses:RaldaRix"] = "sftp-runtime-key",
            })
            .Build();
        var provider = new ServiceCollection()
            .AddLogging()
            .AddSingleton<IConfiguration>(configuration)
            .AddSingleton<IGlobalFileConfigService>(_ => null!) // FTPHelperSync never calls it
            .AddSingleton<IBribeNexLicenseService, BribeNexLicenseService>()
            .AddTransient<IFTPHelperSync, FTPHelperSync>()
            .BuildServiceProvider();
        var helper = (FTPHelperSync)provider.GetRequiredService<IFTPHelperSync>();
        helper.Initialize(null, null);
        helper.FromFtpIP = "ftp.invalid";
        helper.FromFtpUser = "user";
        helper.FromFtpPass = "secret";
        return helper;
    }

    [Theory]
    [InlineData("SALES.CSV", "SALES.CSV")]
    [InlineData("*SALES*", "SALES.CSV,SALES.TXT,OLD_SALES.CSV")]
    [InlineData("*.CSV", "SALES.CSV,OLD_SALES.CSV,REPORT.CSV")]
    [InlineData("SALES*", "SALES.CSV,SALES.TXT")]
    public void FtpListFilterKeepsOnlyMatchingEntries(string filter, string expected)
    {
        var helper = CreateHelper();
        helper.FTPListFilter = filter;
        var onDirList = typeof(FTPHelperSync).GetMethod("OnDirList", BindingFlags.NonPublic | BindingFlags.Instance)!;

        foreach (var name in new[] { "SALES.CSV", "SALES.TXT", "OLD_SALES.CSV", "REPORT.CSV" })
        {
            var entry = Activator.CreateInstance(typeof(FTPDirListEventArgs), BindingFlags.NonPublic | BindingFlags.Instance, null,
                new object[] { "-rw-r--r-- 1 u g 10 Mar 05 14:07 " + name, name, 10L, "Mar 05 14:07" }, null);
            onDirList.Invoke(helper, new[] { null, entry });
        }

        Assert.Equal(expected.Split(','), helper.FTPList);
        Assert.Equal(expected.Split(','), helper.processingQueue.Cast<string>());
    }

    [Fact]
    public void MailboxListingEntryShownWithAYearKeepsItsDate()
    {
        var helper = new FTPHelperSync2(Microsoft.Extensions.Logging.Abstractions.NullLogger<FTPHelperSync2>.Instance, null!, null!,
            "ftp.invalid", "user", "secret", FTPDirectionType.Download, "NONE", null!, null!);
        var entry = Activator.CreateInstance(typeof(FTPDirListEventArgs), BindingFlags.NonPublic | BindingFlags.Instance, null,
            new object[] { "-rw-r--r-- 1 u g 10 Mar 05 2023 SALES.ZIP", "SALES.ZIP", 10L, "Mar 05 2023" }, null);

        typeof(FTPHelperSync2).GetMethod("OnDirList", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(helper, new[] { null, entry });

        Assert.Equal(new DateTime(2023, 3, 5), Assert.Single(helper.DIBFTPFiles).FileDate);
    }

    [Fact]
    public void FtpDownloadEndsInTheLicenceRefusal()
    {
        var helper = CreateHelper();

        Assert.False(helper.DownloadEpicorFile("SALES.CSV", Path.Combine(Path.GetTempPath(), "AlveTro.Ftp.Tests"), "/in/"));

        var error = Assert.IsType<BribeNexException>(helper.Exception);
        Assert.Contains("not accepted", error.Message); // a key was set, and refused
        Assert.Equal(error.Message, helper.ErrorMessage);
        Assert.Null(helper.LastErrorCode);
    }

    [Fact]
    public void FailedQueueDownloadLeavesAnOlderZipUnextracted()
    {
        var helper = CreateHelper();
        var root = Path.Combine(Path.GetTempPath(), "AlveTro.Ftp.Tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        using (var zip = System.IO.Compression.ZipFile.Open(Path.Combine(root, "SALES.ZIP"), System.IO.Compression.ZipArchiveMode.Create))
        {
            zip.CreateEntry("SALES.CSV"); // left by an earlier run
        }
        helper.processingQueue.Enqueue("SALES.ZIP");

        helper.CheckDownloadQueueFTPSBrad(root, Path.Combine(root, "out"), "/in", true, false);

        Assert.IsType<BribeNexException>(helper.Exception);
        Assert.False(File.Exists(Path.Combine(root, "out", "SALES.CSV")));
    }

    [Fact]
    public async Task SftpDownloadEndsInTheLicenceRefusal()
    {
        var helper = CreateHelper();

        Assert.False(await helper.DownloadFileSSHAsync("IN.TXT", Path.GetTempPath(), "/u1/"));

        var error = Assert.IsType<RaldaRixException>(helper.Exception);
        Assert.Equal(9000, helper.LastErrorCode);
        Assert.Equal(error.Message, helper.ErrorMessage);
    }

    [Fact]
    public async Task SftpDownloadAsksForTheRequestedFileUnderThePrefix()
    {
        var helper = CreateHelper();

        await helper.DownloadFileSSHAsync("SALES.CSV", Path.GetTempPath(), "/out/");

        var sftp = (SFTPClient)typeof(FTPHelperSync).GetField("sftp", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(helper)!;
        Assert.Equal("/out/SALES.CSV", sftp.RemoteFile);
    }
}
