/*
 * Fetches Epicor .IN files over FTP and decodes them. UI callbacks come in through Initialize. The
 * caller sets delegates that prompt for a new store vendor number and confirm re-importing an
 * existing decoded file. The last run's error text, failure and unmapped store ordinals stay
 * readable after the run.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AlveTro.Common;
using AlveTro.Common.Models;

namespace AlveTro.DataImport.Services;

/// <summary>
/// Service for handling Epicor FTP file operations, downloading .IN files and decoding them
/// </summary>
public interface IEpicorFTPFileExtractorService
{
    Task<bool> GetINDataFileAsync(string passIP, string passUser, string passPass);
    void Initialize(Action showSplashScreen, Action<string> setSplashScreenState, Action<SetSplashScreenProgressEventArgs> setSplashScreenProgress);
    /// <summary>
    /// Caller-set delegate taking two ints and returning the new store vendor number as a string.
    /// </summary>
    Func<int, int, string> PromptForNewStoreVendorNumber { get; set; }
    /// <summary>
    /// Caller-set async confirmation; its bool answer is awaited when a decoded file already
    /// exists.
    /// </summary>
    Func<Task<bool>> ConfirmReimportExistingINDecoded { get; set; }
    IReadOnlyCollection<int> LastUnmappedStoreOrdinals { get; }
    string LastImportError { get; }
    PosImportFailure LastImportFailure { get; }
    bool HasExistingINDecodedFile();
    Task<Dictionary<int, int>> ScanStoreCharactersAsync(string filePath);
    string FindMostRecentINDecodedFilePath();
    Task<bool> CanConnectToFtpAsync();
    /// <summary>
    /// Returns a string result from the combined download and decode.
    /// </summary>
    Task<string> DownloadAndDecodeINFileAsync();
    Task<bool> AutoMapBinaryToAsciiAsync();
}
