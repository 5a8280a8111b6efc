using AlveTro.Common;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DRAVEZA;
using AlveTro.Common.Models.DTO;
using AlveTro.Ftp;
using AlveTro.Helper;
using AlveTro.Models;
using AlveTro.ViewModels;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlveTro.Services;

/// <summary>
/// Lists, downloads, identifies and imports files from DRAVEZA FTP mailboxes and their local folder
/// copies.
/// </summary>
public interface IDIBMailboxService
{
    /// <summary>
    /// On success, the Result carries a list of ints built from the items requested for download.
    /// </summary>
    Task<Result<List<int>>> DownloadDRAVEZAMailboxItemsFromFTPMailboxAsync(DRAVEZAMailboxConnection mailbox, List<DRAVEZAMailboxItem> dravezaMailboxItemsToDownload, Action<string> setSplashScreenState);
    Task<List<DRAVEZAMailBoxDataModel>> GetDRAVEZAMailBoxDataModelsAsync();
    List<DRAVEZAMailboxConnection> GetDRAVEZAMailboxes();
    Task<List<DRAVEZAMailboxConnection>> GetDRAVEZAMailboxesAsync();
    /// <summary>
    /// Works out the file type from the file name alone, so no file content is read.
    /// </summary>
    DRAVEZAMailboxFileType GetDRAVEZAMailboxFileType(string fileName);
    /// <summary>
    /// One of two ways to get a DRAVEZAMailboxItem: this one starts from a file on the FTP mailbox, and
    /// the next starts from a local file.
    /// </summary>
    Task<Result<DRAVEZAMailboxItem>> GetDRAVEZAMailboxItemFromDIBFTPFileAsync(DRAVEZAMailboxConnection dravezaMailboxConnectionSelected, DIBFTPFile dravezaFtpFile, Action<string> setSplashScreenState);
    Task<Result<DRAVEZAMailboxItem>> GetDRAVEZAMailboxItemFromLocalFileAsync(string localFile, Action<string> setSplashScreenState);
    Task<List<DRAVEZAMailboxItemViewModel>> GetDRAVEZAMailboxItemsFromLocalFoldersAsync(List<DRAVEZAMailboxConnection> dravezaMailboxConnections, Action<string> setSplashScreenState);
    Task<Result<List<DIBFTPFile>>> GetFilesFromMailboxAsync(DRAVEZAMailboxConnection mailbox, Action<string> setSplashScreenState);
    Task<Result<DRAVEZAMailboxFileIdentity>> GetMailboxFileIdentityAsync(DRAVEZAMailboxItem dravezaMailboxItem, Action<string> setSplashScreenState);
    /// <summary>
    /// The reverse of GetDRAVEZAMailboxFileType: it gives the standard FTP file name for a file type.
    /// </summary>
    string GetStandardFTPFileName(DRAVEZAMailboxFileType fileType);
    /// <summary>
    /// General import entry point, kept apart from the two type-specific imports that follow.
    /// </summary>
    Task<Result<DRAVEZAMailboxFileImportResult>> ImportDRAVEZAMailboxFileToSQLFromFileAsync(string fileName, Action<string> setSplashScreenState);
    Task<Result<DRAVEZAMailboxFileImportResult>> ImportORDCNFMFileToSQLAsync(string fileName, Action<string> setSplashScreenState);
    Task<Result<DRAVEZAMailboxFileImportResult>> ImportPOSLoadFileToSQLAsync(string fileName, Action<string> setSplashScreenState);
    Task<string> MailboxDataFromPOSStoreAsync(string posStoreNumber);
    Task<Result<ProcessMailboxFileResult>> ProcessMailboxFileAsync(DRAVEZAMailboxItem dravezaMailboxItem, Action<string> setSplashScreenState);
    /// <summary>
    /// Both splash callbacks are optional and default to null, so this can run without a splash
    /// screen.
    /// </summary>
    Task UpdateTorlaTecCostsAsync(Action<string>? SetSplashScreenState = null, Action<SetSplashScreenProgressEventArgs>? SetSplashScreenProgress = null);
    /// <summary>
    /// Takes the connection values as loose strings, with the port as a string too, so they can be
    /// checked before any DRAVEZAMailboxConnection is saved.
    /// </summary>
    Task<Result<bool>> ValidateMailboxConnectionAsync(string mailBoxName, string mailBoxPassword, string URL, string port, Action<string> SetSplashScreenState, Action<SetSplashScreenProgressEventArgs> SetSplashScreenProgress);

    /// <summary>
    /// Three members exposed as properties: the known mailbox connections and the two folder paths
    /// used for mailbox and temporary files.
    /// </summary>
    List<DRAVEZAMailboxConnection> DRAVEZAMailboxConnections { get; }
    string MailboxFilePath { get; }
    string TempFilePath { get; }
}
