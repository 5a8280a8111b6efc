/*
 * Downloads, lists and uploads files over FTP/FTPS through the BribeNex FTP client, and over SFTP
 * through the RaldaRix SFTP client; it also checks logins and whether a remote file exists.
 * Downloads and listings use the From* connection settings, and uploads use the To* settings. A
 * port of "NONE" leaves the port unset: the FTP library's default port is used, and SFTP uses 22.
 * Initialize must run first, because it creates the queue and the list and sets both ports to
 * "NONE". GetFileListSSL fills FTPList and processingQueue through OnDirList, and
 * CheckDownloadQueueFTPSBrad later drains that queue one file at a time. Failures never propagate:
 * each method logs the error, records it through Exception/ErrorMessage, and returns false or a
 * list holding an error entry.
 */
using Microsoft.Extensions.Logging;
using AlveTro.Common;
using AlveTro.Common.Helper;
using AlveTro.Common.Services;
using AlveTro.Common.Extensions;
using AlveTro.Ftp.Licensing;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace AlveTro.Ftp
{
    public class FTPHelperSync : IFTPHelperSync, IFTPHelper
    {
        private readonly ILogger<FTPHelperSync> logger;

        private readonly IGlobalFileConfigService globalFileConfigService;
        private readonly IBribeNexLicenseService bribeNexLicenseService;

        /// <summary>
        /// Filled by OnDirList during GetFileListSSL and drained by CheckDownloadQueueFTPSBrad. It
        /// is not cleared when a new listing starts, so names from repeated listings pile up until
        /// they are dequeued.
        /// </summary>
        public Queue processingQueue;

        private Exception exception;
        /// <summary>
        /// Shared FTP client that is replaced by each method assigning it, so it holds the client
        /// created most recently; some methods use a local FTP client instead.
        /// </summary>
        private nsoftware.BribeNex.FTP FTPClient;
        private nsoftware.RaldaRix.SFTPClient sftp;
        /// <summary>
        /// Comma-separated list of SSH cipher names, passed in this order to every SFTP client that
        /// CreateSftpClient builds.
        /// </summary>
        public const string SshEncryptionAlgorithms = "aes256-ctr,aes192-ctr,aes128-ctr,3des-ctr,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com,aes256-cbc,aes192-cbc,aes128-cbc,3des-cbc";

        public FTPHelperSync(ILogger<FTPHelperSync> logger, IGlobalFileConfigService globalFileConfigService, IBribeNexLicenseService bribeNexLicenseService)
        {
            this.logger = logger;
            this.globalFileConfigService = globalFileConfigService;
            this.bribeNexLicenseService = bribeNexLicenseService;
        }

        /// <summary>
        /// All SFTP paths go through here, so the license and cipher list are set in one place;
        /// callers attach handlers and credentials afterwards.
        /// </summary>
        internal static nsoftware.RaldaRix.SFTPClient CreateSftpClient(string runtimeLicense)
        {
            return new nsoftware.RaldaRix.SFTPClient
            {
                RuntimeLicense = runtimeLicense,
                SSHEncryptionAlgorithms = SshEncryptionAlgorithms
            };
        }

        /// <summary>
        /// Holds only the names accepted by OnDirList; GetFileListSSL clears it before each
        /// listing. It stays null until Initialize runs.
        /// </summary>
        public List<string> FTPList { get; private set; }

        /// <summary>
        /// Filters the FTP directory entries parsed by <see cref="OnDirList"/> before they
        /// are added to <see cref="FTPList"/>: an entry is kept when its name matches this
        /// pattern. The pattern is either a literal name or a name with wildcards — a leading
        /// <c>*</c> and a trailing <c>*</c> denote contains-match; otherwise the wildcard decides
        /// whether the pattern is treated as a suffix (<c>*.bin</c>) or a prefix (<c>abc*</c>).
        /// When left null/empty every entry is kept.
        /// </summary>
        public string FTPListFilter { get; set; }
        private Action<string> setSplashScreenState;
        private Action<SetSplashScreenProgressEventArgs> setSplashScreenProgress;

        /// <summary>
        /// Set to true just before ListDirectoryLong in GetFileListSSL; the end-of-transfer
        /// handlers set it back to false.
        /// </summary>
        public bool GettingFiles { get; private set; }

        /// <summary>
        /// Written only by DownloadFileSSHAsync: it is reset to null at the start and holds the
        /// RaldaRix error code after a library failure. Any other exception type leaves it null.
        /// </summary>
        public int? LastErrorCode { get; private set; }

        public void Initialize(Action<string> setSplashScreenState, Action<SetSplashScreenProgressEventArgs> setSplashScreenProgress)
        {
            // Both callbacks may be null; every use goes through ?.Invoke, so progress and status
            // reporting is simply skipped.
            this.setSplashScreenState = setSplashScreenState;
            this.setSplashScreenProgress = setSplashScreenProgress;
            processingQueue = new Queue();
            // The raw queue is replaced by its synchronized wrapper, so single Enqueue/Dequeue
            // calls from the list event and the download loop are locked.
            processingQueue = Queue.Synchronized(processingQueue);
            FromFtpPort = "NONE";
            ToFtpPort = "NONE";
            FTPList = new List<string>();
        }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// The setter copies the exception message into ErrorMessage only while ErrorMessage is
        /// empty. The first recorded message is therefore kept across later failures until the
        /// caller clears ErrorMessage.
        /// </summary>
        public Exception Exception
        {
            get { return exception; }
            set
            {
                exception = value;
                if (string.IsNullOrEmpty(ErrorMessage))
                {
                    ErrorMessage = exception.Message;
                }
            }
        }
        /// <summary>
        /// Source server settings used by downloads, listings and the queue loop; FromFtpPort must
        /// be "NONE" or an integer string, because any other value makes int.Parse throw inside the
        /// caught block.
        /// </summary>
        public string FromFtpIP { get; set; }
        public string FromFtpPass { get; set; }
        public string FromFtpPort { get; set; }
        public string FromFtpUser { get; set; }
        /// <summary>
        /// Target server settings used by UploadFileFTP and UploadFileFTPS.
        /// </summary>
        public string ToFtpIP { get; set; }
        public string ToFtpPass { get; set; }
        public string ToFtpPort { get; set; }
        public string ToFtpUser { get; set; }

        /// <summary>
        /// Drains processingQueue, opening a new FTPS connection for each name and downloading it
        /// into zipFileFolder; it can then extract it into localUnzipFolder and delete the archive.
        /// A failed download skips extraction for that item only; extraction or delete errors land
        /// in the outer catch, and the loop continues either way.
        /// </summary>
        public void CheckDownloadQueueFTPSBrad(string zipFileFolder, string localUnzipFolder, string inRemotePath, bool inUnzip, bool inDelete)
        {
            while (processingQueue.Count > 0)
            {
                string inQueueItem = (string)processingQueue.Dequeue();
				try
				{
					// The local path is built from the full queued name before it is shortened
					// below, so for "a/b/c.zip" the local file keeps its subfolders as
					// zipFileFolder\a/b/c.zip.
					string path = Path.Combine(zipFileFolder, inQueueItem);
					try
					{
						FTPClient = new nsoftware.BribeNex.FTP
						{
							RuntimeLicense = bribeNexLicenseService.BribeNex
						};

						FTPClient.OnSSLServerAuthentication += OnSSLServerAuthentication;
						FTPClient.OnSSLStatus += OnSSLStatus;
						FTPClient.OnPITrail += OnPITrail;
						FTPClient.RemoteHost = FromFtpIP;
						FTPClient.User = FromFtpUser;
						// Timeout in seconds, matching the 300-second value UploadFileFTPS derives
						// from a TimeSpan.
						FTPClient.Timeout = 300;
						// With "NONE" the client's own default port stays in effect.
						if (FromFtpPort != "NONE")
						{
							FTPClient.RemotePort = int.Parse(FromFtpPort);
						}

						FTPClient.SSLStartMode = nsoftware.BribeNex.FTPSSLStartModes.sslmAllow;
						FTPClient.Password = FromFtpPass;
						FTPClient.Logon();
						FTPClient.ChangeTransferMode((int)nsoftware.BribeNex.FTPTransferModes.smBinary);
						FTPClient.Passive = true;
						FTPClient.ChangeRemotePath(inRemotePath);
						// The server side is addressed relative to inRemotePath, so only the last
						// segment is sent: "a/b/c.zip" splits into three parts, upper bound 2,
						// giving "c.zip".
						if (inQueueItem.Contains('/'))
						{
							inQueueItem = inQueueItem.Split('/')[inQueueItem.Split('/').GetUpperBound(0)];
						}

						FTPClient.LocalFile = path;
						FTPClient.RemoteFile = inQueueItem;
						FTPClient.Overwrite = true;
						FTPClient.Download();
					}
					catch (Exception ex)
					{
						Exception = ex;
						logger.LogWarning($"DalrevoFTP : ERROR 310 : {ex}");
						// Skips extraction and deletion for this item and moves to the next queued
						// name.
						continue;
					}

					if (inUnzip)
					{
						ZipFileHelper.ExtractAll(path, localUnzipFolder);
						// Deletion is only reached when extraction ran and did not throw, so an
						// archive that failed to extract is kept.
						if (inDelete)
						{
							Thread.Sleep(2500);
							path.TryDelete();
						}
					}
				}
				catch (Exception ex)
				{
					Exception = ex;
					logger.LogWarning($"ERROR 661 : DownloadFileSSLList: {ex}");
				}
			}
        }

        /// <summary>
        /// Downloads one file to downloadFolder, creating the folder if needed; the remote name is
        /// remoteFolderPrefix followed directly by the name, so the prefix must carry its own
        /// trailing separator.
        /// </summary>
        public bool DownloadEpicorFile(string fileName, string downloadFolder, string remoteFolderPrefix)
        {
            try
            {
                Thread.Sleep(100);
                // Strips a leading "SPL/" (4 characters) or bare "SPL" (3 characters):
                // "SPL/X1.TXT" becomes "X1.TXT" and "SPLX1.TXT" becomes "X1.TXT". The stripped
                // name is used both locally and remotely.
                if (fileName.StartsWith("SPL"))
                {
                    fileName = fileName.Substring(fileName.StartsWith("SPL/") ? 4 : 3);
                }
                try
                {
                    Directory.CreateDirectory(downloadFolder);
                    // This local client is separate from the FTPClient field, and no port is set,
                    // so FromFtpPort is not used here.
                    nsoftware.BribeNex.FTP FTPClient = new nsoftware.BribeNex.FTP
                    {
                        RuntimeLicense = bribeNexLicenseService.BribeNex,
                        User = FromFtpUser,
                        Password = FromFtpPass,
                        RemoteHost = FromFtpIP,
                        LocalFile = Path.Combine(downloadFolder, fileName),
                        RemoteFile = remoteFolderPrefix + fileName
                    };
                    FTPClient.Download();

                    return true;
                }
                catch (Exception ex)
                {
                    Exception = ex;
                    logger.LogWarning($"DalrevoFTP : ERROR 319 : {ex}");

                    return false;
                }
            }
            catch (Exception ex)
            {
                Exception = ex;
                logger.LogWarning($"ERROR 332 : DownloadEpicorFile : {ex}");

                return false;
            }
        }

        public const string EagleInFileRemotePath = "/u1/SIF1/IN";

        /// <summary>
        /// Downloads over SFTP to downloadFolder\fileName, reporting progress through the splash
        /// screen callbacks. On failure it records LastErrorCode.
        /// </summary>
        public async Task<bool> DownloadFileSSHAsync(string fileName, string downloadFolder, string remoteFolderPrefix)
        {
            try
            {
                LastErrorCode = null;
                try
                {
                    // Task.Delay(0) returns a completed task, so the await continues at once and
                    // the whole download runs synchronously on the caller's thread.
                    await Task.Delay(0);
                    sftp = CreateSftpClient(bribeNexLicenseService.RaldaRix);
                    sftp.OnSSHServerAuthentication += (sender, e) => e.Accept = true;
                    // Two handlers are attached to the same event, and both set Accept to true.
                    sftp.OnSSHServerAuthentication += OnSSHServerAuthentication;
                    sftp.OnTransfer += SFTP_OnTransfer;
                    sftp.OnStartTransfer += SFTP_OnStartTransfer;
                    sftp.OnEndTransfer += SFTP_OnEndTransfer;
                    sftp.SSHUser = FromFtpUser;
                    sftp.SSHAuthMode = nsoftware.RaldaRix.SFTPClientSSHAuthModes.amPassword;
                    sftp.SSHPassword = FromFtpPass;
                    sftp.Overwrite = true;
                    sftp.LocalFile = Path.Combine(downloadFolder, fileName);
                    sftp.RemoteFile = remoteFolderPrefix + fileName;
                    // The SFTP client has no default-port sentinel of its own, so "NONE" is turned
                    // into the standard SSH port 22 here.
                    if (FromFtpPort == "NONE")
                    {
                        sftp.SSHLogon(FromFtpIP, 22);
                    }
                    else
                    {
                        sftp.SSHLogon(FromFtpIP, int.Parse(FromFtpPort));
                    }

                    sftp.Download();

                    return true;
                }
                catch (Exception ex)
                {
                    Exception = ex;
                    LastErrorCode = (ex as nsoftware.RaldaRix.RaldaRixException)?.Code;
                    logger.LogWarning($"DalrevoFTP : ERROR 318 : {ex}");

                    return false;
                }
                finally
                {
                    // Logoff runs on both success and failure; its own errors are swallowed so
                    // they cannot replace the result returned above.
                    try { sftp?.SSHLogoff(); } catch { }
                }
            }
            catch (Exception ex)
            {
                Exception = ex;
                logger.LogWarning($"ERROR 664 : DownloadFileSSH : {ex}");

                return false;
            }
        }

        /// <summary>
        /// Downloads into CommonApplicationData\LorraBex\&lt;folderPrefix&gt;temp, creating that
        /// folder first. folderPrefix is concatenated without a separator, so "Orders\" gives
        /// ...\LorraBex\Orders\temp while "Orders" gives ...\LorraBex\Orderstemp.
        /// </summary>
        public bool DownloadFileFTP(string fileName, string folderPrefix, string remoteFolderPrefix)
        {
            try
            {
                Thread.Sleep(100);
                try
                {
                    string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\LorraBex\" + folderPrefix;
                    string text = path + @"temp";
                    Directory.CreateDirectory(text);
                    nsoftware.BribeNex.FTP FTPClient = new nsoftware.BribeNex.FTP
                    {
                        RuntimeLicense = bribeNexLicenseService.BribeNex,
                        User = FromFtpUser,
                        Password = FromFtpPass,
                        RemoteHost = FromFtpIP,
                        LocalFile = text + "\\" + fileName,
                        RemoteFile = remoteFolderPrefix + fileName
                    };
                    FTPClient.Download();

                    return true;
                }
                catch (Exception ex)
                {
                    Exception = ex;
                    logger.LogWarning($"DalrevoFTP : ERROR 319 : {ex}");

                    return false;
                }
            }
            catch (Exception ex)
            {
                Exception = ex;
                logger.LogWarning($"ERROR 112 : DownloadFile : {ex}");

                return false;
            }
        }

        /// <summary>
        /// Same target folder layout as DownloadFileFTP, but this method does not create the
        /// folder, and it stores the client in the shared FTPClient field.
        /// </summary>
        public bool DownloadReportFile(string fileName, string folderPrefix, string remoteFolderPrefix)
        {
            try
            {
                try
                {
                    string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\LorraBex\" + folderPrefix;
                    FTPClient = new nsoftware.BribeNex.FTP
                    {
                        RuntimeLicense = bribeNexLicenseService.BribeNex,
                        User = FromFtpUser,
                        Password = FromFtpPass,
                        RemoteHost = FromFtpIP,
                        LocalFile = path + "temp\\" + fileName,
                        RemoteFile = remoteFolderPrefix + fileName
                    };

                    FTPClient.Download();

                    return true;
                }
                catch (Exception ex)
                {
                    Exception = ex;
                    logger.LogWarning($"DalrevoFTP : ERROR 319 : {ex}");

                    return false;
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning($"ERROR 332 : DownloadReportFile : {ex}");
                Exception = ex;

                return false;
            }
        }

        /// <summary>
        /// SFTP counterpart of DownloadFileFTP that targets the same
        /// ...\LorraBex\&lt;folderPrefix&gt;temp\ folder. Unlike DownloadFileSSHAsync it attaches
        /// no progress handlers, does not set Overwrite and does not touch LastErrorCode.
        /// </summary>
        public bool DownloadSFTPFile(string fileName, string folderPrefix, string remoteFolderPrefix)
        {
            try
            {
                Thread.Sleep(100);
                try
                {
                    string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\LorraBex\" + folderPrefix;
                    sftp = CreateSftpClient(bribeNexLicenseService.RaldaRix);
                    sftp.OnSSHServerAuthentication += OnSSHServerAuthentication;
                    sftp.SSHUser = FromFtpUser;
                    sftp.SSHAuthMode = nsoftware.RaldaRix.SFTPClientSSHAuthModes.amPassword;
                    sftp.SSHPassword = FromFtpPass;
                    sftp.LocalFile = path + "temp\\" + fileName;
                    sftp.RemoteFile = remoteFolderPrefix + fileName;
                    if (FromFtpPort == "NONE")
                    {
                        sftp.SSHLogon(FromFtpIP, 22);
                    }
                    else
                    {
                        sftp.SSHLogon(FromFtpIP, int.Parse(FromFtpPort));
                    }

                    sftp.Download();

                    return true;
                }
                catch (Exception ex)
                {
                    Exception = ex;
                    logger.LogWarning($"DalrevoFTP : ERROR 319 : {ex}");

                    return false;
                }
                finally
                {
                    try { sftp?.SSHLogoff(); } catch { }
                }
            }
            catch (Exception ex)
            {
                Exception = ex;
                logger.LogWarning($"ERROR 112 : DownloadFile : {ex}");

                return false;
            }
        }

        /// <summary>
        /// Logs on over FTPS and runs a long directory listing; each entry raises OnDirList, which
        /// applies FTPListFilter and fills FTPList and processingQueue. It returns true once the
        /// listing call finishes.
        /// </summary>
        public bool GetFileListSSL(string inRemotePath)
        {
            // Cleared first so a failure before the listing starts leaves it false.
            GettingFiles = false;
            try
            {
                try
                {
                    FTPClient = new nsoftware.BribeNex.FTP
                    {
                        RuntimeLicense = bribeNexLicenseService.BribeNex
                    };

                    FTPClient.OnSSLServerAuthentication += OnSSLServerAuthentication;
                    FTPClient.OnDirList += OnDirList;
                    FTPClient.OnSSLStatus += OnSSLStatus;
                    FTPClient.OnEndTransfer += OnEndTransfer;
                    FTPClient.RemoteHost = FromFtpIP;
                    FTPClient.User = FromFtpUser;
                    FTPClient.Passive = true;
                    if (FromFtpPort != "NONE")
                    {
                        FTPClient.RemotePort = int.Parse(FromFtpPort);
                    }

                    if (!string.IsNullOrEmpty(inRemotePath))
                    {
                        FTPClient.ChangeRemotePath(inRemotePath);
                    }

                    FTPClient.SSLStartMode = nsoftware.BribeNex.FTPSSLStartModes.sslmAllow;
                    FTPClient.Password = FromFtpPass;
                    FTPClient.Logon();
                    // Cleared only after a successful logon, so a failed call leaves the previous
                    // listing's names in FTPList.
                    FTPList.Clear();
                    GettingFiles = true;
                    FTPClient.ListDirectoryLong();

                    return true;
                }
                catch (Exception ex)
                {
                    Exception = ex;
                    logger.LogWarning($"DalrevoFTP : ERROR 310 : {ex}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning($"ERROR 661 : DownloadFileSSLList: {ex}");
                Exception = ex;
                return false;
            }
        }

        /// <summary>
        /// Returns the raw directory entries of inPath. On failure the returned list ends with an
        /// "ERROR ..." text entry, so a non-empty list does not mean the listing succeeded.
        /// </summary>
        public List<string> GetFTPList(string inPath)
        {
            List<string> returnArray = new List<string>();

            try
            {
                try
                {
                    nsoftware.BribeNex.FTP ftpInstance = new nsoftware.BribeNex.FTP
                    {
                        RuntimeLicense = bribeNexLicenseService.BribeNex,
                        User = FromFtpUser,
                        Password = FromFtpPass,
                        RemoteHost = FromFtpIP
                    };

                    ftpInstance.ChangeRemotePath(inPath);
                    // The handler is attached after ChangeRemotePath but before ListDirectory, so
                    // it collects the entries of that call; it waits 100 ms per entry, which adds
                    // to the listing time.
                    ftpInstance.OnDirList += new nsoftware.BribeNex.FTP.OnDirListHandler((object sender, nsoftware.BribeNex.FTPDirListEventArgs e) =>
                    {
                        returnArray.Add(e.DirEntry);
                        Thread.Sleep(100);
                    });
                    ftpInstance.ListDirectory();

                    return returnArray;
                }
                catch (Exception ex)
                {
                    Exception = ex;
                    logger.LogWarning($"DalrevoFTP : ERROR 713 : {ex}");
                    returnArray.Add($"ERROR 713: {ex}");
                    return returnArray;
                }
            }
            catch (Exception ex)
            {
                Exception = ex;
                logger.LogWarning($"ERROR 663 : GetList : {ex}");
                returnArray.Add($"ERROR 663 : GetList : {ex}");
                return returnArray;
            }
        }

        /// <summary>
        /// Checks FTPS credentials by logging on only, in active mode (Passive is false); the
        /// shared FTPClient field keeps the connected client afterwards.
        /// </summary>
        public bool TestFTPSSL(string hostURL, string port, string useName, string password)
        {
            try
            {
                try
                {
                    FTPClient = new nsoftware.BribeNex.FTP
                    {
                        RuntimeLicense = bribeNexLicenseService.BribeNex
                    };
                    FTPClient.OnSSLServerAuthentication += OnSSLServerAuthentication;
                    FTPClient.User = useName;
                    FTPClient.RemoteHost = hostURL;
                    FTPClient.SSLStartMode = nsoftware.BribeNex.FTPSSLStartModes.sslmAllow;
                    FTPClient.Password = password;
                    FTPClient.Passive = false;
                    if (port != "NONE")
                    {
                        FTPClient.RemotePort = int.Parse(port);
                    }

                    logger.LogInformation("TestSFTP : Attempting Login");
                    FTPClient.Logon();
                    logger.LogInformation("TestSFTP : Login Success");
                    return true;
                }
                catch (Exception ex)
                {
                    logger.LogWarning($"ERROR 652 : TestSFTP : {ex}");
                    Exception = ex;
                    return false;
                }
            }
            catch (Exception ex)
            {
                Exception = ex;
                logger.LogWarning($"ERROR 654 : TestSFTP : {ex}");
                return false;
            }
        }

        // Read-only probe: returns true when the given remote file exists in the remote directory.
        // Never uploads and never removes/overwrites anything, so it is safe on production hosts.
        public bool TestSFTPFileExists(string host, string port, string user, string password, string remoteFilePath, out string fileDetail)
        {
            // Assigned up front because out parameters must be set on every path; it stays null
            // unless the file is found with a non-negative size.
            fileDetail = null;
            // This local variable hides the sftp field, so this probe never replaces the client
            // used by the download methods.
            nsoftware.RaldaRix.SFTPClient sftp = null;
            try
            {
                sftp = CreateSftpClient(bribeNexLicenseService.RaldaRix);
                sftp.OnSSHServerAuthentication += (sender, e) => { e.Accept = true; };
                sftp.OnSSHServerAuthentication += OnSSHServerAuthentication;
                sftp.SSHUser = user;
                sftp.SSHAuthMode = nsoftware.RaldaRix.SFTPClientSSHAuthModes.amPassword;
                sftp.SSHPassword = password;

                // Splits the path at its last slash: "/data/in/a.txt" gives "/data/in" and
                // "a.txt". "/a.txt" (slash at 0) and "a.txt" (no slash, -1) both give directory
                // "/" and name "a.txt".
                int lastSlash = remoteFilePath.LastIndexOf('/');
                string remoteDir = lastSlash > 0 ? remoteFilePath.Substring(0, lastSlash) : "/";
                string remoteName = remoteFilePath.Substring(lastSlash + 1);

                bool found = false;
                long fileSize = -1;
                string fileTime = null;
                sftp.OnDirList += (sender, e) =>
                {
                    // Exact, case-sensitive match on the file name only; directories with the same
                    // name are ignored.
                    if (!e.IsDir && string.Equals(e.FileName, remoteName, StringComparison.Ordinal))
                    {
                        found = true;
                        fileSize = e.FileSize;
                        fileTime = e.FileTime;
                    }
                };

                logger.LogInformation("TestSFTPFileExists : Attempting SSH login and listing of " + remoteDir);
                if (string.IsNullOrWhiteSpace(port) || port == "NONE")
                {
                    sftp.SSHLogon(host, 22);
                }
                else
                {
                    sftp.SSHLogon(host, int.Parse(port));
                }

                sftp.ChangeRemotePath(remoteDir);
                sftp.ListDirectory();
                logger.LogInformation($"TestSFTPFileExists : {remoteFilePath} found={found}");
                if (found && fileSize >= 0)
                {
                    // Example: size 1234567 with time "T" yields "1,234,567 bytes, modified T";
                    // the thousands separator follows the current culture, and the time part is
                    // omitted when blank.
                    fileDetail = $"{fileSize:N0} bytes{(string.IsNullOrWhiteSpace(fileTime) ? string.Empty : ", modified " + fileTime)}";
                }
                return found;
            }
            catch (Exception ex)
            {
                Exception = ex;
                logger.LogWarning($"ERROR 657 : TestSFTPFileExists : {ex}");
                return false;
            }
            finally
            {
                try { sftp?.SSHLogoff(); } catch { }
            }
        }

        /// <summary>
        /// Checks SSH credentials by logging on and off, without transferring anything; a blank
        /// port is treated like "NONE" and becomes 22.
        /// </summary>
        public bool TestSFTP(string host, string port, string user, string password)
        {
            nsoftware.RaldaRix.SFTPClient sftp = null;
            try
            {
                sftp = CreateSftpClient(bribeNexLicenseService.RaldaRix);
                sftp.OnSSHServerAuthentication += (sender, e) => { e.Accept = true; };
                sftp.OnSSHServerAuthentication += OnSSHServerAuthentication;
                sftp.SSHUser = user;
                sftp.SSHAuthMode = nsoftware.RaldaRix.SFTPClientSSHAuthModes.amPassword;
                sftp.SSHPassword = password;

                logger.LogInformation("TestSFTP : Attempting SSH Login");
                if (string.IsNullOrWhiteSpace(port) || port == "NONE")
                {
                    sftp.SSHLogon(host, 22);
                }
                else
                {
                    sftp.SSHLogon(host, int.Parse(port));
                }

                logger.LogInformation("TestSFTP : SSH Login Success");
                return true;
            }
            catch (Exception ex)
            {
                Exception = ex;
                logger.LogWarning($"ERROR 656 : TestSFTP : {ex}");
                return false;
            }
            finally
            {
                try { sftp?.SSHLogoff(); } catch { }
            }
        }

        /// <summary>
        /// Uploads localFilePath + "/" + name to remoteFolderPrefix + "/" + name, adding the
        /// missing leading slashes. For example, ("C:\out", "a.txt", "in") gives local
        /// "C:\out/a.txt" and remote "/in/a.txt".
        /// </summary>
        public bool UploadFileFTP(string localFilePath, string localFileName, string remoteFolderPrefix, bool overwrite = false)
        {
            try
            {
                try
                {
                    // No port is set, so ToFtpPort is not used by this upload.
                    FTPClient = new nsoftware.BribeNex.FTP
                    {
                        RuntimeLicense = bribeNexLicenseService.BribeNex,
                        User = ToFtpUser,
                        Password = ToFtpPass,
                        Overwrite = overwrite,
                        RemoteHost = ToFtpIP
                    };
                    if (!localFileName.StartsWith('/'))
                    {
                        localFileName = "/" + localFileName;
                    }

                    FTPClient.LocalFile = localFilePath + localFileName;
                    if (!remoteFolderPrefix.StartsWith('/'))
                    {
                        remoteFolderPrefix = "/" + remoteFolderPrefix;
                    }

                    FTPClient.RemoteFile = remoteFolderPrefix + localFileName;
                    FTPClient.Upload();
                    return true;
                }
                catch (Exception ex)
                {
                    Exception = ex;
                    logger.LogWarning($"DalrevoFTP : ERROR 374 : {ex}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Exception = ex;
                logger.LogWarning($"ERROR 791 : UploadFile : {ex}");
                return false;
            }
        }

        /// <summary>
        /// Accepts every SSH host key presented to the SFTP clients that attach it.
        /// </summary>
        private void OnSSHServerAuthentication(object sender, nsoftware.RaldaRix.SFTPClientSSHServerAuthenticationEventArgs e) => e.Accept = true;

        /// <summary>
        /// Called by the SFTP client during a transfer: it reports the byte count as text and the
        /// percentage as progress. Negative percentages are skipped, so only known values move the
        /// progress bar.
        /// </summary>
        private void SFTP_OnTransfer(object sender, nsoftware.RaldaRix.SFTPClientTransferEventArgs e)
        {
            SetSplashScreenState("Transferred " + FormatBytes(e.BytesTransferred) + "...");
            if (e.PercentDone >= 0)
            {
                SetSplashScreenProgressComplete(e.PercentDone);
            }
        }

        private void SFTP_OnStartTransfer(object sender, nsoftware.RaldaRix.SFTPClientStartTransferEventArgs e)
        {
            SetSplashScreenState("Transfer Started...");
        }

        /// <summary>
        /// Runs inside the download call, so the one-second pause delays the return of Download by
        /// that much.
        /// </summary>
        private void SFTP_OnEndTransfer(object sender, nsoftware.RaldaRix.SFTPClientEndTransferEventArgs e)
        {
            GettingFiles = false;
            SetSplashScreenState("Transfer Completed...");
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Scales by powers of 1024 with one decimal: 512 gives "512 B", 1536 gives "1.5 KB" and
        /// 1048576 gives "1.0 MB". The decimal separator follows the current culture.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes >= 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024 * 1024)).ToString("F1") + " GB";
            if (bytes >= 1024L * 1024) return (bytes / (1024.0 * 1024)).ToString("F1") + " MB";
            if (bytes >= 1024L) return (bytes / 1024.0).ToString("F1") + " KB";
            return bytes + " B";
        }

        /// <summary>
        /// Does not change e.Accept; it only logs the certificate status when the library has not
        /// accepted the certificate.
        /// </summary>
        private void OnSSLServerAuthentication(object sender, nsoftware.BribeNex.FTPSSLServerAuthenticationEventArgs e)
        {
            if (!e.Accept)
            {
                logger.LogWarning("DalrevoFTP : server certificate not accepted: {status}", e.Status);
            }
        }

        /// <summary>
        /// Forwards each protocol trace line to the status callback as "direction:message", without
        /// logging it.
        /// </summary>
        private void OnPITrail(object sender, nsoftware.BribeNex.FTPPITrailEventArgs e)
        {
            setSplashScreenState?.Invoke($"{e.Direction}:{e.Message}");
        }

        private void OnSSLStatus(object sender, nsoftware.BribeNex.FTPSSLStatusEventArgs e)
        {
            setSplashScreenState?.Invoke(e.Message);
        }

        /// <summary>
        /// Decides, per listed entry, whether to keep its name; a kept name goes into both FTPList
        /// and processingQueue. With a filter, only the matching branch adds the name; without one,
        /// every entry is kept.
        /// </summary>
        private void OnDirList(object sender, nsoftware.BribeNex.FTPDirListEventArgs e)
        {
            string fileName = e.FileName;
            bool addFile = false;
            if (!string.IsNullOrEmpty(FTPListFilter))
            {
                // A filter without '*' must equal the file name exactly, including case.
                if (!FTPListFilter.Contains('*'))
                {
                    if (FTPListFilter == e.FileName)
                    {
                        FTPList.Add(fileName);
                        addFile = true;
                        setSplashScreenState?.Invoke(e.FileName + " added!");
                    }
                }
                else if (FTPListFilter.StartsWith('*') && FTPListFilter.EndsWith('*'))
                {
                    // Replacing each '*' with a space and trimming strips the outer stars: "*INV*"
                    // becomes "INV", which must occur anywhere in the name.
                    if (e.FileName.Contains(FTPListFilter.Replace('*', ' ').Trim()))
                    {
                        FTPList.Add(fileName);
                        addFile = true;
                        setSplashScreenState?.Invoke(e.FileName + " added!");
                    }
                }
                else if (FTPListFilter.StartsWith('*'))
                {
                    // "*.bin" becomes ".bin", which must end the name.
                    if (e.FileName.EndsWith(FTPListFilter.Replace('*', ' ').Trim()))
                    {
                        FTPList.Add(fileName);
                        addFile = true;
                        setSplashScreenState?.Invoke(e.FileName + " added!");
                    }
                }
                else if (FTPListFilter.EndsWith('*'))
                {
                    // "abc*" becomes "abc", which must start the name.
                    if (e.FileName.StartsWith(FTPListFilter.Replace('*', ' ').Trim()))
                    {
                        FTPList.Add(fileName);
                        addFile = true;
                        setSplashScreenState?.Invoke(e.FileName + " added!");
                    }
                }
            }
            else
            {
                // When the parsed name is empty but the raw entry text mentions MIGRATION.TXT,
                // that fixed name is used instead; any other empty name is still added as an empty
                // string.
                if (string.IsNullOrEmpty(fileName) && e.DirEntry != null && e.DirEntry.Contains("MIGRATION.TXT"))
                {
                    fileName = "MIGRATION.TXT";
                    FTPList.Add(fileName);
                    addFile = true;
                }
                else
                {
                    FTPList.Add(fileName);
                    addFile = true;
                }

                setSplashScreenState?.Invoke(e.FileName + " added!");
            }

            if (addFile)
            {
                // Enqueued only for kept names, so CheckDownloadQueueFTPSBrad downloads exactly
                // what this listing accepted.
                processingQueue.Enqueue(fileName);
            }
        }

        /// <summary>
        /// Clears GettingFiles when the listing or transfer ends, which is how GetFileListSSL's
        /// flag returns to false.
        /// </summary>
        private void OnEndTransfer(object sender, nsoftware.BribeNex.FTPEndTransferEventArgs e)
        {
            GettingFiles = false;
            SetSplashScreenState("Transfer Completed...");
            Thread.Sleep(1000);
        }

        private void OnStartTransfer(object sender, nsoftware.BribeNex.FTPStartTransferEventArgs e)
        {
            SetSplashScreenState("Transfer Started...");
        }

        private void OnTransfer(object sender, nsoftware.BribeNex.FTPTransferEventArgs e)
        {
            SetSplashScreenState("Transferred " + FormatBytes(e.BytesTransferred) + "...");

            if (e.PercentDone >= 0)
            {
                SetSplashScreenProgressComplete(e.PercentDone);
            }
        }

        private void SetSplashScreenProgress(SetSplashScreenProgressEventArgs splashScreenProgressEventArgs)
            => setSplashScreenProgress?.Invoke(splashScreenProgressEventArgs);
        /// <summary>
        /// Reports the percentage against a fixed total of 100.
        /// </summary>
        private void SetSplashScreenProgressComplete(int percentComplete) => SetSplashScreenProgress(new SetSplashScreenProgressEventArgs(percentComplete, 100d));

        /// <summary>
        /// Status text is both logged and forwarded, unlike OnPITrail and OnSSLStatus, which only
        /// forward.
        /// </summary>
        private void SetSplashScreenState(string state)
        {
            logger.LogInformation("DalrevoFTP: {state}", state);
            setSplashScreenState?.Invoke(state);
        }

        /// <summary>
        /// Uploads the local file over FTPS into remoteFolderPrefix under its bare file name,
        /// reporting progress through the splash screen callbacks.
        /// </summary>
        public bool UploadFileFTPS(string fileName, string remoteFolderPrefix, bool overwrite, bool useBinary)
        {
            try
            {
                try
                {
                    FTPClient = new nsoftware.BribeNex.FTP
                    {
                        RuntimeLicense = bribeNexLicenseService.BribeNex
                    };
                    FTPClient.OnSSLServerAuthentication += OnSSLServerAuthentication;
                    FTPClient.User = ToFtpUser;
                    FTPClient.Overwrite = overwrite;

                    FTPClient.OnStartTransfer += OnStartTransfer;
                    FTPClient.OnTransfer += OnTransfer;
                    FTPClient.OnEndTransfer += OnEndTransfer;

                    if (useBinary)
                    {
                        FTPClient.ChangeTransferMode((int)nsoftware.BribeNex.FTPTransferModes.smBinary);
                    }

                    FTPClient.LocalFile = fileName;
                    // 300 seconds, expressed through TimeSpan; the client timeout is given in
                    // seconds.
                    FTPClient.Timeout = (int)TimeSpan.FromSeconds(300).TotalSeconds;

                    FTPClient.SSLStartMode = nsoftware.BribeNex.FTPSSLStartModes.sslmAllow;
                    FTPClient.Password = ToFtpPass;
                    // A trailing slash is ensured so the prefix compares equal to the reported
                    // remote path and joins cleanly with the file name: "/in" becomes "/in/", and
                    // "C:\out\r.csv" is sent to "/in/r.csv".
                    if (!remoteFolderPrefix.EndsWith('/'))
                    {
                        remoteFolderPrefix = remoteFolderPrefix + "/";
                    }

                    FTPClient.RemoteHost = ToFtpIP;
                    FTPClient.Passive = true;
                    string justFileName = Path.GetFileName(fileName);

                    // The directory is only changed when the reported current path differs from
                    // the target folder.
                    if (FTPClient.QueryRemotePath() != remoteFolderPrefix)
                    {
                        FTPClient.ChangeRemotePath(remoteFolderPrefix);
                    }

                    FTPClient.RemoteFile = remoteFolderPrefix + justFileName;
                    if (ToFtpPort != "NONE")
                    {
                        FTPClient.RemotePort = int.Parse(ToFtpPort);
                    }

                    if (ToFtpPort == "NONE")
                    {
                        FTPClient.Logon();
                    }
                    else
                    {
                        FTPClient.Logon();
                    }

                    FTPClient.Upload();
                    return true;
                }
                catch (nsoftware.BribeNex.BribeNexException ex)
                {
                    // A library failure overwrites ErrorMessage directly and leaves the Exception
                    // property unchanged, whereas other exceptions go through the setter, which
                    // keeps any earlier message.
                    ErrorMessage = ex.Message;
                    logger.LogWarning($"DalrevoFTP : ERROR 311 : {ex}");
                    return false;
                }
                catch (Exception ex)
                {
                    Exception = ex;
                    logger.LogWarning($"DalrevoFTP : ERROR 311 : {ex}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Exception = ex;
                logger.LogWarning($"ERROR 999 : UploadFileSSH : {ex}");
                return false;
            }
        }
    }
}
