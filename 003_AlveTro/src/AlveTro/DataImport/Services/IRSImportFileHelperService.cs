/*
 * RS import helper. It locates BCP map files, checks the DLL and import files, and imports one
 * file with its processing details. It preloads BisTrack CSV files before building all stores and
 * reads, deletes or lists store data in main tables. Run state is exposed as times, success, an
 * exception and a StringBuilder log. Splash screen updates are raised as events.
 */
using AlveTro.Common;
using AlveTro.DataImport.Abstractions;
using AlveTro.Services;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace AlveTro.DataImport.Services
{
    public interface IRSImportFileHelperService
    {
        bool BuiltMainTablesDuringIngest { get; }
        bool DLLisValid();
        /// <summary>
        /// Each BCP file lookup returns a nullable name, allowing for no matching file; only the
        /// store-specific one is synchronous.
        /// </summary>
        Task<string?> GetBCPFileNameAsync(string pathToBCPMapDirectory, string baseName, string suffix);
        string? GetBCPStoreSpecificFile(string pathToBCPMapDirectory, string baseName, string suffix);
        string? GetFileHelpersSmartFormat();
        string GetSearchPattern();
        Task<string?> GetSharedBCPFileNameAsync(string pathToBCPMapDirectory, string baseName, string suffix);
        Task<bool> ImportAsync(IImportFileInfo importFile, ImportFileProcessingDetailService importFileProcessingDetail);
        Task<bool> PreloadBisTrackBcpAsync(List<string> csvFilePaths);

        /// <summary>
        /// Pairs with PreloadBisTrackBcpAsync, as the Draveza6828 preload pairs with its own build
        /// step.
        /// </summary>
        Task<bool> PostPreloadBuildAllStoresAsync();

        /// <summary>
        /// Follow with PostPreloadBuildAllStoresFromDraveza6828Async.
        /// </summary>
        Task<bool> PreloadBisTrackDraveza6828BcpAsync(List<string> csvFilePaths);

        Task<bool> PostPreloadBuildAllStoresFromDraveza6828Async();
        bool ImportFileIsValid(string fileName);
        List<string> MappingFilesForPOS(string posName);
        List<string> SmartFormatsForPOS(string posName);

        DateTime EndTime { get; }
        Exception? Exception { get; set; }
        bool ImportSuccess { get; }
        /// <summary>
        /// Exception and ProcessingLog are settable, unlike the other run-state properties.
        /// </summary>
        StringBuilder ProcessingLog { get; set; }
        DateTime StartTime { get; }

        event EventHandler<SetSplashScreenProgressEventArgs> OnSetSplashScreenProgress;
        event EventHandler<string> OnSetSplashScreenState;
        event EventHandler<string> OnSetTimeMessage;
        event EventHandler<bool> OnShowSplashScreen;

        /// <summary>
        /// Store numbers come back as a read-only list.
        /// </summary>
        IReadOnlyList<string> ImportedStoreNumbers { get; }

        Task<IReadOnlyList<string>> GetExistingMainTableStoreNumbersAsync();

        Task DeleteStoreDataAsync(string storeNumber);

        /// <summary>
        /// Reads the file at poFilePath into a PurchaseOrderFile.
        /// </summary>
        PurchaseOrderFile ReadPurchaseOrderFile(string poFilePath);
    }
}
