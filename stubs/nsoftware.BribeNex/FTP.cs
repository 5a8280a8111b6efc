// Stand-in for the nsoftware BribeNex FTP component, not the real library. Only the members
// AlveTro.Ftp (013) calls exist. Transfers are handed to FluentFTP (FtpClient): plain FTP, or TLS
// started by AUTH (explicit, or "allow" = try TLS and go on in clear text without it), passive or
// active data connections, name and long directory listings, download and upload, with the
// transfer, listing, certificate and protocol-trail events raised from FluentFTP's callbacks.
//
// Runtime licence: the RuntimeLicense setter only stores the key (like the sibling RaldaRix
// components). Every method that needs the licence checks it first and fails with a
// BribeNexException before any network traffic. The key format of the real component is not known
// here and no key may be made, so this stand-in accepts no key at all.
using System.ComponentModel;
using System.Net.Security;
using System.Text.RegularExpressions;
using FluentFTP;
using FluentFTP.Client.BaseClient;
using FluentFTP.Exceptions;

namespace nsoftware.BribeNex;

public class FTP : Component
{
    public delegate void OnDirListHandler(object sender, FTPDirListEventArgs e);
    public delegate void OnEndTransferHandler(object sender, FTPEndTransferEventArgs e);
    public delegate void OnStartTransferHandler(object sender, FTPStartTransferEventArgs e);
    public delegate void OnTransferHandler(object sender, FTPTransferEventArgs e);
    public delegate void OnSSLServerAuthenticationHandler(object sender, FTPSSLServerAuthenticationEventArgs e);
    public delegate void OnSSLStatusHandler(object sender, FTPSSLStatusEventArgs e);
    public delegate void OnPITrailHandler(object sender, FTPPITrailEventArgs e);

    /// <summary>One event per line of ListDirectory / ListDirectoryLong.</summary>
    public event OnDirListHandler? OnDirList;
    public event OnEndTransferHandler? OnEndTransfer;
    public event OnStartTransferHandler? OnStartTransfer;
    public event OnTransferHandler? OnTransfer;
    public event OnSSLServerAuthenticationHandler? OnSSLServerAuthentication;
    public event OnSSLStatusHandler? OnSSLStatus;
    public event OnPITrailHandler? OnPITrail;

    // The stand-in's own code for a refused runtime licence.
    private const int LicenseErrorCode = 1;
    private const int GeneralErrorCode = -1;

    private static readonly Regex UnixLine = new(
        @"^[\-dlbcps][\-rwxsStTl]{9}\S*\s+\d+\s+\S+(?:\s+\S+)?\s+(?<size>\d+)\s+(?<month>[A-Za-z]{3})\s+(?<day>\d{1,2})\s+(?<time>\d{1,2}:\d{2}|\d{4})\s+(?<name>.+)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex DosLine = new(
        @"^(?<date>\d{2}-\d{2}-\d{2,4})\s+(?<time>\d{1,2}:\d{2}\s*(?:[AaPp][Mm])?)\s+(?:(?<dir><DIR>)|(?<size>\d+))\s+(?<name>.+)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private string? rtk;
    private FtpClient? client;
    private string? pendingRemotePath;
    private FtpDataType transferType = FtpDataType.Binary;
    private FTPSSLStartModes? sslStartMode;

    public FTP()
    {
    }

    /// <summary>
    /// The runtime licence key. Setting it only stores it; "-" clears it, and null or empty is
    /// ignored. It is checked by the first method that needs it.
    /// </summary>
    public string RuntimeLicense
    {
        get => rtk ?? string.Empty;
        set
        {
            if (!string.IsNullOrEmpty(value)) rtk = value;
            if (value == "-") rtk = null;
        }
    }

    public string RemoteHost { get; set; } = string.Empty;

    public int RemotePort { get; set; } = 21;

    public string User { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    /// <summary>Seconds for connecting and for each read or write; 0 means no limit.</summary>
    public int Timeout { get; set; } = 60;

    /// <summary>Passive (PASV/EPSV) data connections when true, active (PORT/EPRT) when false. Read at each transfer.</summary>
    public bool Passive { get; set; }

    /// <summary>Download only: an existing LocalFile is replaced when true and makes Download fail when false.</summary>
    public bool Overwrite { get; set; }

    public string LocalFile { get; set; } = string.Empty;

    public string RemoteFile { get; set; } = string.Empty;

    /// <summary>How TLS is started by the next Logon. Until it is set, the connection is plain FTP.</summary>
    public FTPSSLStartModes SSLStartMode
    {
        set => sslStartMode = value;
    }

    /// <summary>True while logged on to the server.</summary>
    public bool Connected => client is { IsConnected: true, IsAuthenticated: true };

    /// <summary>Connects to RemoteHost:RemotePort and logs on as User.</summary>
    public void Logon()
    {
        CheckRuntimeLicense();
        if (string.IsNullOrWhiteSpace(RemoteHost))
            throw new BribeNexException(GeneralErrorCode, "RemoteHost is not set.");

        CloseClient();
        var config = new FtpConfig
        {
            EncryptionMode = sslStartMode switch
            {
                FTPSSLStartModes.sslExplicit => FtpEncryptionMode.Explicit,
                FTPSSLStartModes.sslmAllow => FtpEncryptionMode.Auto,
                _ => FtpEncryptionMode.None,
            },
            ValidateAnyCertificate = false,
            LogToConsole = false,
            LogPassword = false,
        };
        if (Timeout > 0)
        {
            int ms = checked(Timeout * 1000);
            config.ConnectTimeout = ms;
            config.ReadTimeout = ms;
            config.WriteTimeout = ms;
            config.DataConnectionConnectTimeout = ms;
            config.DataConnectionReadTimeout = ms;
            config.DataConnectionWriteTimeout = ms;
        }

        var ftp = new FtpClient(RemoteHost, User, Password, RemotePort, config, null);
        ftp.ValidateCertificate += ValidateServerCertificate;
        ftp.LegacyLogger = Trail;
        client = ftp;
        try
        {
            Run(() => ftp.Connect());
        }
        catch
        {
            CloseClient();
            throw;
        }

        if (ftp.IsEncrypted)
            OnSSLStatus?.Invoke(this, new FTPSSLStatusEventArgs($"TLS negotiated: {ftp.SslProtocol}, {ftp.SslCipherSuite}"));

        if (pendingRemotePath != null)
        {
            var path = pendingRemotePath;
            pendingRemotePath = null;
            Run(() => ftp.SetWorkingDirectory(path));
        }
    }

    /// <summary>Closes the connection, if any. Without a connection there is nothing to do.</summary>
    public void Disconnect()
    {
        CloseClient();
    }

    /// <summary>Downloads RemoteFile to LocalFile, logging on first when not connected.</summary>
    public void Download()
    {
        CheckRuntimeLicense();
        if (string.IsNullOrEmpty(LocalFile))
            throw new BribeNexException(GeneralErrorCode, "LocalFile is not set.");
        if (!Overwrite && File.Exists(LocalFile))
            throw new BribeNexException(GeneralErrorCode, $"Local file {LocalFile} already exists and Overwrite is false.");
        var ftp = LoggedOnClient();

        OnStartTransfer?.Invoke(this, new FTPStartTransferEventArgs());
        var status = Run(() => ftp.DownloadFile(LocalFile, RemoteFile, FtpLocalExists.Overwrite, FtpVerify.None, Progress));
        if (status != FtpStatus.Success)
            throw new BribeNexException(GeneralErrorCode, $"Download of {RemoteFile} failed.");
        OnEndTransfer?.Invoke(this, new FTPEndTransferEventArgs());
    }

    /// <summary>Uploads LocalFile to RemoteFile, logging on first when not connected.</summary>
    public void Upload()
    {
        CheckRuntimeLicense();
        if (string.IsNullOrEmpty(LocalFile) || !File.Exists(LocalFile))
            throw new BribeNexException(GeneralErrorCode, $"Local file {LocalFile} was not found.");
        var ftp = LoggedOnClient();

        OnStartTransfer?.Invoke(this, new FTPStartTransferEventArgs());
        var status = Run(() => ftp.UploadFile(LocalFile, RemoteFile, FtpRemoteExists.NoCheck, false, FtpVerify.None, Progress));
        if (status != FtpStatus.Success)
            throw new BribeNexException(GeneralErrorCode, $"Upload of {LocalFile} failed.");
        OnEndTransfer?.Invoke(this, new FTPEndTransferEventArgs());
    }

    /// <summary>Names in the current remote directory (NLST), one OnDirList each.</summary>
    public void ListDirectory()
    {
        CheckRuntimeLicense();
        var ftp = LoggedOnClient();

        OnStartTransfer?.Invoke(this, new FTPStartTransferEventArgs());
        foreach (var line in Run(() => ftp.ExecuteDownloadText("NLST")))
        {
            if (line.Length > 0)
                OnDirList?.Invoke(this, new FTPDirListEventArgs(line, line, -1, string.Empty));
        }
        OnEndTransfer?.Invoke(this, new FTPEndTransferEventArgs());
    }

    /// <summary>The long listing of the current remote directory (LIST), one OnDirList per line.</summary>
    public void ListDirectoryLong()
    {
        CheckRuntimeLicense();
        var ftp = LoggedOnClient();

        OnStartTransfer?.Invoke(this, new FTPStartTransferEventArgs());
        foreach (var line in Run(() => ftp.ExecuteDownloadText("LIST")))
        {
            if (line.Length == 0 || line.StartsWith("total ", StringComparison.Ordinal))
                continue;
            var (name, size, time) = ParseListLine(line);
            OnDirList?.Invoke(this, new FTPDirListEventArgs(line, name, size, time));
        }
        OnEndTransfer?.Invoke(this, new FTPEndTransferEventArgs());
    }

    /// <summary>Changes the remote directory; before Logon the path is kept and applied at Logon.</summary>
    public void ChangeRemotePath(string remotePath)
    {
        CheckRuntimeLicense();
        if (Connected)
            Run(() => client!.SetWorkingDirectory(remotePath));
        else
            pendingRemotePath = remotePath;
    }

    /// <summary>The current remote directory (PWD); before Logon, the path ChangeRemotePath kept, or "".</summary>
    public string QueryRemotePath()
    {
        CheckRuntimeLicense();
        return Connected ? Run(() => client!.GetWorkingDirectory()) : pendingRemotePath ?? string.Empty;
    }

    /// <summary>Sets the data type of later transfers: 1 = ASCII, any other value (e.g. FTPTransferModes.smBinary) = binary.</summary>
    public void ChangeTransferMode(int transferMode)
    {
        CheckRuntimeLicense();
        transferType = transferMode == 1 ? FtpDataType.ASCII : FtpDataType.Binary;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            CloseClient();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The runtime licence check, run before any work. The real component's key format is not
    /// known to this stand-in and no key may be made, so no key passes.
    /// </summary>
    private void CheckRuntimeLicense()
    {
        if (string.IsNullOrEmpty(rtk))
            throw new BribeNexException(LicenseErrorCode, "BribeNex FTP: no runtime license is set.");
        if (!IsRuntimeLicenseAccepted(rtk))
            throw new BribeNexException(LicenseErrorCode, "BribeNex FTP: the runtime license was not accepted (this stand-in accepts no license key).");
    }

    private static bool IsRuntimeLicenseAccepted(string key) => false;

    private FtpClient LoggedOnClient()
    {
        if (!Connected)
            Logon();
        var ftp = client!;
        // Passive and the transfer mode may change between transfers, so they are applied each time.
        ftp.Config.DataConnectionType = Passive ? FtpDataConnectionType.AutoPassive : FtpDataConnectionType.AutoActive;
        ftp.Config.DownloadDataType = transferType;
        ftp.Config.UploadDataType = transferType;
        return ftp;
    }

    private void Progress(FtpProgress progress)
    {
        int percent = progress.Progress < 0 ? -1 : (int)Math.Min(100, progress.Progress);
        OnTransfer?.Invoke(this, new FTPTransferEventArgs(progress.TransferredBytes, percent));
    }

    private void ValidateServerCertificate(BaseFtpClient control, FtpSslValidationEventArgs e)
    {
        var args = new FTPSSLServerAuthenticationEventArgs(
            e.PolicyErrors == SslPolicyErrors.None,
            e.PolicyErrors == SslPolicyErrors.None ? "OK" : e.PolicyErrors.ToString());
        OnSSLServerAuthentication?.Invoke(this, args);
        e.Accept = args.Accept;
    }

    private void Trail(FtpTraceLevel level, string message)
    {
        var handler = OnPITrail;
        if (handler == null) return;
        var text = message.Trim();
        int direction = 2;
        if (text.StartsWith("Command:", StringComparison.Ordinal)) { direction = 0; text = text["Command:".Length..].Trim(); }
        else if (text.StartsWith("Response:", StringComparison.Ordinal)) { direction = 1; text = text["Response:".Length..].Trim(); }
        else if (text.StartsWith('>')) { direction = 0; text = text[1..].Trim(); }
        else if (text.StartsWith('<')) { direction = 1; text = text[1..].Trim(); }
        handler(this, new FTPPITrailEventArgs(direction, text));
    }

    /// <summary>Name, size and listed time of one LIST line (Unix or DOS style); ("", -1, "") when neither fits.</summary>
    private static (string Name, long Size, string Time) ParseListLine(string line)
    {
        var unix = UnixLine.Match(line);
        if (unix.Success)
        {
            var name = unix.Groups["name"].Value;
            int link = line[0] == 'l' ? name.IndexOf(" -> ", StringComparison.Ordinal) : -1;
            if (link > 0) name = name[..link];
            var time = $"{unix.Groups["month"].Value} {unix.Groups["day"].Value.PadLeft(2, '0')} {unix.Groups["time"].Value}";
            return (name, long.Parse(unix.Groups["size"].Value, System.Globalization.CultureInfo.InvariantCulture), time);
        }
        var dos = DosLine.Match(line);
        if (dos.Success)
        {
            long size = dos.Groups["dir"].Success ? 0 : long.Parse(dos.Groups["size"].Value, System.Globalization.CultureInfo.InvariantCulture);
            return (dos.Groups["name"].Value, size, $"{dos.Groups["date"].Value} {dos.Groups["time"].Value}");
        }
        return (string.Empty, -1, string.Empty);
    }

    private void Run(Action action) => Run(() => { action(); return true; });

    /// <summary>FluentFTP and socket errors surface as BribeNexException, with the server's reply code when there is one.</summary>
    private static T Run<T>(Func<T> action)
    {
        try
        {
            return action();
        }
        catch (BribeNexException)
        {
            throw;
        }
        catch (FtpCommandException ex)
        {
            int code = int.TryParse(ex.CompletionCode, out var reply) ? reply : GeneralErrorCode;
            throw new BribeNexException(code, ex.Message, ex);
        }
        catch (Exception ex) when (ex is FtpException or IOException or System.Net.Sockets.SocketException or TimeoutException
                                       or System.Security.Authentication.AuthenticationException or UnauthorizedAccessException)
        {
            throw new BribeNexException(GeneralErrorCode, ex.Message, ex);
        }
    }

    private void CloseClient()
    {
        var ftp = client;
        client = null;
        if (ftp == null) return;
        try
        {
            if (ftp.IsConnected)
                ftp.Disconnect();
        }
        catch (Exception)
        {
            // The connection is being dropped anyway; a failed QUIT changes nothing.
        }
        ftp.Dispose();
    }
}
