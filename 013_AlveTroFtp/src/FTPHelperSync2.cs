/*
 * Wraps one FTPS connection from the FTP component to list, download and upload mailbox files,
 * along with the direction enum, a factory delegate and the helper interfaces. The constructor
 * stores host, user, password and port on either the From or the To side. The first call to
 * DownloadFile, UploadFileFTPS, GetFileListSSL or TestFTPSSL opens the connection through
 * CreateConnection, and later calls reuse it while it stays connected. Listings come back through
 * the OnDirList event, which filters entries with FTPListFilter and appends them to DIBFTPFiles.
 * Failures are logged and kept in the Exception property rather than thrown, and optional splash
 * screen callbacks receive status text and progress.
 */
using AlveTro.Common;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DRAVEZA;
using AlveTro.Ftp.Licensing;
using Microsoft.Extensions.Logging;
using nsoftware.BribeNex;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using AlveTro.Common.Extensions;
using AlveTro.Common.Services;

#pragma warning disable CS0618

namespace AlveTro.Ftp;

/// <summary>
/// Chooses which set of credential properties the constructor fills.
/// </summary>
public enum FTPDirectionType
{
    FROM,
    TO,
    // Names the callers use for the same two directions: a download is from the server, an upload to it.
    Download = FROM,
    Upload = TO
}

/// <summary>
/// Takes the same host, user, password, direction and port as the constructor, with both splash
/// screen callbacks optional.
/// </summary>
public delegate FTPHelperSync2 FTPHelperSync2FactoryDelegate(string inIP, string inUser, string inPass, FTPDirectionType fromTo, string inPort, Action<string> setSplashScreenState = null, Action<SetSplashScreenProgressEventArgs> setSplashScreenProgress = null);

public class FTPHelperSync2 : IFTPHelperSync2
{
    /// <summary>
    /// The single connection every method shares. CreateConnection builds a new one whenever it is
    /// null or not connected, and only Dispose closes it.
    /// </summary>
    private FTP FTPConnecton;

    private bool disposedValue;

    /// <summary>
    /// When empty, every listed entry is kept. Otherwise OnDirList keeps an entry only on an exact
    /// name match or on a match against a pattern with '*' at the start, the end or both.
    /// </summary>
    public string FTPListFilter { get; set; } = string.Empty;

    public string ErrorMessage { get; set; } = string.Empty;

    private readonly Action<string>? setSplashScreenState;

    private readonly Action<SetSplashScreenProgressEventArgs>? setSplashScreenProgress;

    private readonly ILogger<FTPHelperSync2> logger;
    private readonly IBribeNexLicenseService bribeNexLicenseService;

    public string FromFtpIP { get; set; } = string.Empty;
    public string FromFtpPass { get; set; } = string.Empty;
    public string FromFtpPort { get; set; } = string.Empty;
    public string FromFtpUser { get; set; } = string.Empty;

    public string ToFtpIP { get; set; } = string.Empty;
    public string ToFtpPass { get; set; } = string.Empty;
    public string ToFtpPort { get; set; } = string.Empty;
    public string ToFtpUser { get; set; } = string.Empty;

    /// <summary>
    /// Filled by OnDirList. Nothing in this class clears it, so each listing appends to the entries
    /// from earlier ones.
    /// </summary>
    public List<DIBFTPFile> DIBFTPFiles { get; private set; }
    public int MailboxFileCount => DIBFTPFiles?.Count ?? 0;
    public bool GettingFiles { get; private set; } = false;

    /// <summary>
    /// Holds the last failure caught by any method here. Nothing in this class resets it, so
    /// TestFTPSSL can report a failure from an earlier call.
    /// </summary>
    public Exception Exception { get; set; }

    public FTPHelperSync2(
        ILogger<FTPHelperSync2> logger,
        IGlobalFileConfigService globalFileConfigService,
        IBribeNexLicenseService bribeNexLicenseService,
        string inIP, string inUser, string inPass,
        FTPDirectionType fromTo, string inPort,
        Action<string> setSplashScreenState,
        Action<SetSplashScreenProgressEventArgs> setSplashScreenProgress)
    {
        this.logger = logger;
        this.bribeNexLicenseService = bribeNexLicenseService;
        this.setSplashScreenProgress = setSplashScreenProgress;
        this.setSplashScreenState = setSplashScreenState;

        this.DIBFTPFiles = new List<DIBFTPFile>();

        // Only FROM and TO exist, so any value other than FROM fills the To* fields.
        // CreateConnection connects with whichever side was filled here.
        if (fromTo.Equals(FTPDirectionType.FROM))
        {
            FromFtpIP = inIP;
            FromFtpUser = inUser;
            FromFtpPass = inPass;
            FromFtpPort = inPort;
        }
        else
        {
            ToFtpIP = inIP;
            ToFtpUser = inUser;
            ToFtpPass = inPass;
            ToFtpPort = inPort;
        }
    }

    /// <summary>
    /// Appends the server time to the name. For example, a.csv with a time of 14:07:09 becomes
    /// a.csv_ followed by the eight-digit date, a dash and 140709, under localPath. Without a time
    /// the plain name is used.
    /// </summary>
    internal static string BuildDownloadedFilePath(string localPath, string remoteFile, DateTime? remoteFileDateTime)
    {
        if (remoteFileDateTime.HasValue)
        {
            return Path.Combine(localPath, $"{remoteFile}_{remoteFileDateTime.Value:yyyyMMdd-HHmmss}");
        }
        return Path.Combine(localPath, remoteFile);
    }

    /// <summary>
    /// Returns the local path of the downloaded file. Returns null when no connection can be made,
    /// or when any step throws, in which case the error is logged and stored in Exception.
    /// </summary>
    public string DownloadFile(string remotePath, string remoteFile, string localPath, DateTime? remoteFileDateTime = null)
    {
        try
        {
            if (!Directory.Exists(localPath))
            {
                Directory.CreateDirectory(localPath);
            }

            if (FTPConnecton == null || FTPConnecton.Connected == false)
            {
                CreateConnection();
            }

            if (FTPConnecton != null && FTPConnecton.Connected == true)
            {
                var curPath = FTPConnecton.QueryRemotePath();

                if (!remotePath.Equals(curPath))
                {
                    FTPConnecton.ChangeRemotePath(remotePath);
                }

                // Only the last segment is kept and used as RemoteFile, so in/x/a.csv is fetched
                // as a.csv from the remote directory set above.
                if (remoteFile.Contains('/'))
                {
                    remoteFile = remoteFile.Split('/')[remoteFile.Split('/').GetUpperBound(0)];
                }

                //Original download file and path
                string downloadedFilePath = Path.Combine(localPath, remoteFile);

                // The old local copy is removed first, so a failed download does not leave a
                // previous file under this name.
                if (File.Exists(downloadedFilePath))
                {
                    File.Delete(downloadedFilePath);
                }

                FTPConnecton.LocalFile = downloadedFilePath;
                FTPConnecton.RemoteFile = remoteFile;
                FTPConnecton.Overwrite = true;
                FTPConnecton.Download();

                if (remoteFileDateTime != null)
                {
                    File.SetCreationTime(downloadedFilePath, remoteFileDateTime.Value);
                    File.SetLastAccessTime(downloadedFilePath, remoteFileDateTime.Value);
                    File.SetLastWriteTime(downloadedFilePath, remoteFileDateTime.Value);

                    //Timestamped download file and path
                    var asisnDownloadedFilePath = BuildDownloadedFilePath(localPath, remoteFile, remoteFileDateTime);

                    // File.Move throws when the target already exists, so an older timestamped
                    // copy is deleted before the rename.
                    if (File.Exists(asisnDownloadedFilePath))
                    {
                        File.Delete(asisnDownloadedFilePath);
                    }

                    //Move file to the timestamped name
                    File.Move(downloadedFilePath, asisnDownloadedFilePath);

                    return asisnDownloadedFilePath;
                }
                else
                {
                    return downloadedFilePath;
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, $"DalrevoFTP : ERROR 440 : {ex}");
            Exception = ex;
        }

        return null;
    }

    /// <summary>
    /// Reports through the returned result instead of throwing. A missing local file gives a
    /// FileNotFoundException, any thrown error is stored both in the result and in Exception, and a
    /// success fills UploadTime. Progress goes to the splash callback at 1, 25 and 95 of 100.
    /// </summary>
    public DIBFTPUploadResult UploadFileFTPS(string fileName, string remotePath)
    {
        var sendResult = new DIBFTPUploadResult(fileName);

        Stopwatch st = new Stopwatch();

        setSplashScreenProgress?.Invoke(new SetSplashScreenProgressEventArgs(1, 100));
        setSplashScreenState?.Invoke("Connecting to Mailbox...");

        try
        {
            if (File.Exists(fileName))
            {
                if (FTPConnecton == null || FTPConnecton.Connected == false)
                {
                    CreateConnection();
                }

                FTPConnecton.ChangeTransferMode(0x0002);  // must be tmBinary (0x0002)

                if (FTPConnecton != null && FTPConnecton.Connected == true)
                {
                    setSplashScreenState?.Invoke("Connected to Mailbox...");
                    Task.Delay(250);
                    var curPath = FTPConnecton.QueryRemotePath();

                    if (!remotePath.Equals(curPath))
                    {
                        FTPConnecton.ChangeRemotePath(remotePath);
                    }

                    // A trailing slash is needed because RemoteFile is built by plain
                    // concatenation. For example, "/out" plus "a.csv" becomes "/out/a.csv". A
                    // relative folder is not put in front again, as the remote directory is
                    // already that folder.
                    if (!remotePath.EndsWith('/'))
                    {
                        remotePath += "/";
                    }

                    // The stopwatch times only the part from setting the file names to the end of
                    // Upload, not connecting or changing directory.
                    st.Start();

                    FTPConnecton.LocalFile = fileName;
                    FTPConnecton.RemoteFile = (remotePath.StartsWith('/') ? remotePath : string.Empty) + Path.GetFileName(fileName);
                    FTPConnecton.Overwrite = true;
                    setSplashScreenProgress?.Invoke(new SetSplashScreenProgressEventArgs(25, 100));
                    setSplashScreenState?.Invoke("Uploading File...");
                    Task.Delay(250);
                    FTPConnecton.Upload();

                    st.Stop();

                    setSplashScreenProgress?.Invoke(new SetSplashScreenProgressEventArgs(95, 100));

                    sendResult.UploadTime = st.Elapsed;

                    setSplashScreenState?.Invoke("File Uploaded in " + sendResult.UploadTime?.ToHumanReadableString() + "...");
                    Task.Delay(500);

                }
            }
            else
            {
                sendResult.Exception = new FileNotFoundException(fileName);
            }
        }
        catch (Exception ex)
        {
            sendResult.Exception = ex;
            logger.LogError(ex, $"DalrevoFTP : ERROR 440 : {ex}");
            Exception = ex;
        }

        // Also stops the watch on the error paths. Stopping a Stopwatch that is already stopped
        // has no effect.
        st.Stop();

        return sendResult;
    }

    /// <summary>
    /// Listing results arrive through OnDirList into DIBFTPFiles. The remote directory is changed to
    /// inRemotePath first, when one is given, so the listing is of that folder.
    /// </summary>
    public bool GetFileListSSL(string inRemotePath)
    {
        if (FTPConnecton == null || FTPConnecton.Connected == false)
        {
            CreateConnection();
        }

        if (FTPConnecton != null && FTPConnecton.Connected == true)
        {
            if (!string.IsNullOrEmpty(inRemotePath))
            {
                FTPConnecton.ChangeRemotePath(inRemotePath);
            }

            // A true return means only that the listing ran. The entries are whatever OnDirList
            // added to DIBFTPFiles.
            FTPConnecton.ListDirectoryLong();
            return true;
        }
        else
        {
            logger.LogError(Exception, $"DalrevoFTP : ERROR 320 : Unable to list {inRemotePath} — no FTPS connection to {FromFtpIP}:{FromFtpPort}");
        }
        return false;
    }

    /// <summary>
    /// Parses listing times like "Mar 05 14:07", or "Mar  5  2023" for an entry listed with a year
    /// instead of a time; the day may be padded with a space. Without a year the current year is
    /// assumed. Entries in other formats fall back to DateTime.Now.
    /// </summary>
    private DateTime GetFileDateTime(string dateString)
    {
        // A single d also accepts two digits, so 05 and 5 both parse, and AllowWhiteSpaces lets
        // padded days and doubled spaces through.
        string[] dateFormats = { "MMM d H:mm", "MMM d yyyy" };
        CultureInfo invariantCulture = CultureInfo.InvariantCulture;

        if (DateTime.TryParseExact(dateString, dateFormats, invariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime dateTime))
        {
            return dateTime;
        }

        return DateTime.Now;
    }

    /// <summary>
    /// Builds a fresh connection on every call. Failures are not thrown: the connection is disposed
    /// and the error logged and kept in Exception, so callers check the connection state afterwards
    /// instead of catching.
    /// </summary>
    private void CreateConnection()
    {
        try
        {
            FTPConnecton = new()
            {
                RuntimeLicense = bribeNexLicenseService.BribeNex
            };

            // Handlers are attached before Logon, so certificate checks and status events during
            // the handshake reach them.
            FTPConnecton.OnEndTransfer += OnEndTransfer;
            FTPConnecton.OnSSLServerAuthentication += OnSSLServerAuthentication;
            FTPConnecton.OnSSLStatus += OnSSLStatus;
            FTPConnecton.OnPITrail += OnPITrail;
            FTPConnecton.OnDirList += OnDirList;

            // An empty FromFtpIP marks a helper built for the To direction.
            var isTo = string.IsNullOrEmpty(FromFtpIP);
            FTPConnecton.RemoteHost = isTo ? ToFtpIP : FromFtpIP;
            FTPConnecton.User = isTo ? ToFtpUser : FromFtpUser;
            FTPConnecton.Timeout = 45;

            var port = isTo ? ToFtpPort : FromFtpPort;
            // NONE keeps the component's default port. Any other value must be a whole number;
            // otherwise int.Parse throws and the catch below records the failure.
            if (port != "NONE")
            {
                FTPConnecton.RemotePort = int.Parse(port);
            }

            FTPConnecton.SSLStartMode = FTPSSLStartModes.sslExplicit; //Explicit SSL/TLS , AUTH after CONNECT in clear
            FTPConnecton.Password = isTo ? ToFtpPass : FromFtpPass;
            FTPConnecton.Logon();
            FTPConnecton.Passive = true;
            FTPConnecton.Overwrite = true;
        }
        catch (Exception ex)
        {
            FTPConnecton?.Dispose();
            Exception = ex;
            logger.LogError(ex, $"DalrevoFTP : ERROR 310 : FTPS connect/logon failed for {FromFtpUser}@{FromFtpIP}:{FromFtpPort}");
        }
    }

    /// <summary>
    /// Runs once for each listed entry. With a filter, an entry that matches no pattern is dropped.
    /// A filter whose only '*' is inside the name, such as a*b, fits none of the branches and so
    /// keeps nothing.
    /// </summary>
    private void OnDirList(object sender, FTPDirListEventArgs e)
    {
        if (DIBFTPFiles == null)
        {
            DIBFTPFiles = new List<DIBFTPFile>();
        }

        var dlFile = new DIBFTPFile(e.FileName, GetFileDateTime(e.FileTime), e.FileSize);

        if (!string.IsNullOrEmpty(FTPListFilter))
        {
            if (!FTPListFilter.Contains('*'))
            {
                if (FTPListFilter == e.FileName)
                {
                    DIBFTPFiles.Add(dlFile);
                    setSplashScreenState?.Invoke($"{e.FileName} added!");
                    return;
                }
            }
            else if (FTPListFilter.StartsWith('*') && FTPListFilter.EndsWith('*'))
            {
                // Replacing the stars with spaces and trimming removes the outer stars, so *INV*
                // searches for INV and *.csv below checks for the ending .csv.
                if (e.FileName.Contains(FTPListFilter.Replace('*', ' ').Trim()))
                {
                    DIBFTPFiles.Add(dlFile);
                    setSplashScreenState?.Invoke($"{e.FileName} added!");
                    return;
                }
            }
            else if (FTPListFilter.StartsWith('*'))
            {
                if (e.FileName.EndsWith(FTPListFilter.Replace('*', ' ').Trim()))
                {
                    DIBFTPFiles.Add(dlFile);
                    setSplashScreenState?.Invoke($"{e.FileName} added!");
                    return;
                }
            }
            else if (FTPListFilter.EndsWith('*'))
            {
                if (e.FileName.StartsWith(FTPListFilter.Replace('*', ' ').Trim()))
                {
                    DIBFTPFiles.Add(dlFile);
                    setSplashScreenState?.Invoke($"{e.FileName} added!");
                    return;
                }
            }
        }
        else
        {
            // An entry whose name came back empty but whose raw listing line mentions
            // MIGRATION.TXT is stored under that name with the current time.
            if (string.IsNullOrEmpty(dlFile.FileName) && e.DirEntry != null && e.DirEntry.Contains("MIGRATION.TXT"))
            {
                DIBFTPFiles.Add(new DIBFTPFile("MIGRATION.TXT", DateTime.Now));
            }
            else
            {
                DIBFTPFiles.Add(dlFile);
            }
            setSplashScreenState?.Invoke($"{e.FileName} added!");
        }
    }

    /// <summary>
    /// Only logs a rejected certificate. Accept is left unchanged, so the component's own decision
    /// stands.
    /// </summary>
    private void OnSSLServerAuthentication(object sender, FTPSSLServerAuthenticationEventArgs e)
    {
        if (!e.Accept)
        {
            logger.LogWarning($"DalrevoFTP : Server certificate rejected : {e.Status}");
        }
    }

    private void OnSSLStatus(object sender, FTPSSLStatusEventArgs e)
    {
        // Debugging Code: here you can log the message from the server
    }

    private void OnPITrail(object sender, FTPPITrailEventArgs e)
    {
        // Debugging Code: here you can log the PI trail information
    }

    /// <summary>
    /// Clears GettingFiles and tells the splash screen that the transfer has finished.
    /// </summary>
    private void OnEndTransfer(object sender, FTPEndTransferEventArgs e)
    {
        GettingFiles = false;
        setSplashScreenState?.Invoke("Transfer Completed...");
    }

    /// <summary>
    /// Value is true when a live connection exists. Otherwise the result carries the stored
    /// Exception, which CreateConnection sets when logon fails, or a generic connection failure if
    /// none is stored.
    /// </summary>
    public Result<bool> TestFTPSSL()
    {
        Result<bool> result = new();

        try
        {
            if (FTPConnecton == null || FTPConnecton.Connected == false)
            {
                CreateConnection();
            }

            if (FTPConnecton != null && FTPConnecton.Connected == true)
            {
                result.Value = true;
                return result;
            }
        }
        catch (Exception ex)
        {
            Exception = ex;
            logger.LogWarning($"ERROR 654 : TestSFTP : {ex.ToString()}");
        }

        if (Exception != null)
        {
            result.AddException(Exception);
        }
        else
        {
            result.AddException(new Exception("FTP Connection Failed"));
        }

        return result;
    }

    /// <summary>
    /// Disconnects before disposing the connection. After the first call, disposedValue makes any
    /// later call do nothing, and a call with disposing false only marks the instance as disposed.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing == true)
            {
                FTPConnecton?.Disconnect();
                FTPConnecton?.Dispose();
            }
            disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}

public delegate IFTPHelperSync FtpHelperSyncFactoryDelegate();

/// <summary>
/// Connection settings and status shared by both helper contracts.
/// </summary>
public interface IFTPHelper
{
    string FTPListFilter { get; set; }
    bool GettingFiles { get; }
    string ErrorMessage { get; set; }
    Exception Exception { get; set; }
    string FromFtpIP { get; set; }
    string FromFtpPass { get; set; }
    string FromFtpPort { get; set; }
    string FromFtpUser { get; set; }
    string ToFtpIP { get; set; }
    string ToFtpPass { get; set; }
    string ToFtpPort { get; set; }
    string ToFtpUser { get; set; }
}

/// <summary>
/// The older helper contract, which passes host and credentials to its test methods and has
/// separate FTP, FTPS and SFTP operations.
/// </summary>
public interface IFTPHelperSync : IFTPHelper
{
    int? LastErrorCode { get; }
    void CheckDownloadQueueFTPSBrad(string zipFileFolder, string localUnzipFolder, string inRemotePath, bool inUnzip, bool inDelete);
    bool GetFileListSSL(string inRemotePath);
    List<string> GetFTPList(string inPath);
    List<string> FTPList { get; }
    bool UploadFileFTPS(string fileName, string remoteFolderPrefix, bool overwrite, bool useBinary);
    bool UploadFileFTP(string localFilePath, string localFileName, string remoteFolderPrefix, bool overwrite);
    bool TestFTPSSL(string hostURL, string port, string useName, string password);
    bool DownloadFileFTP(string fileName, string folderPrefix, string remoteFolderPrefix);
    bool DownloadEpicorFile(string fileName, string downloadFolder, string remoteFolderPrefix);
    Task<bool> DownloadFileSSHAsync(string fileName, string downloadFolder, string remoteFolderPrefix);
    bool TestSFTP(string host, string port, string user, string password);
    bool TestSFTPFileExists(string host, string port, string user, string password, string remoteFilePath, out string fileDetail);
    void Initialize(Action<string>? setSplashScreenState, Action<SetSplashScreenProgressEventArgs>? setSplashScreenProgress);
}

/// <summary>
/// The contract FTPHelperSync2 fulfils; its Dispose closes the shared connection.
/// </summary>
public interface IFTPHelperSync2 : IFTPHelper, IDisposable
{
    int MailboxFileCount { get; }
    List<DIBFTPFile> DIBFTPFiles { get; }
    string DownloadFile(string remotePath, string remoteFile, string localPath, DateTime? remoteFileDateTime = null);
    bool GetFileListSSL(string inRemotePath);
    DIBFTPUploadResult UploadFileFTPS(string fileName, string remotePath);
    Result<bool> TestFTPSSL();
}
