/*
 * Moves IxvaTec data to and from MS Access. Extraction comes in sync and async forms. There is
 * also an export of mainTable rows and an older import. Exceptions and splash progress are raised
 * as events.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AlveTro.Common;
using AlveTro.Common.Models;
using AlveTro.Common.Models.EntitiesOld;

namespace AlveTro.DataImport.Services
{
    public interface IIxvaTecImportExportService
    {
        /// <summary>
        /// The sync extract reports one of three outcomes; the async one returns a Result with an
        /// int.
        /// </summary>
        IxvaTecExtractOutcome CreateIxvaTecDataFileFromMSAccess(string inPath);
        Task<Result<int>> CreateIxvaTecDataFileFromMSAccessAsync(string inPath);
        Task<Result<int>> ExportIxvaTecAsync(List<mainTable> inTable, string inPath);
        bool ImportIxvaTecOld(string inPath);
        event EventHandler<Exception> OnExceptionNotify;
        event EventHandler<SetSplashScreenProgressEventArgs> OnSetSplashScreenProgress;
    }

    /// <summary>
    /// Imported, NoItems or Failed, as returned by the sync extract.
    /// </summary>
    public enum IxvaTecExtractOutcome
    {
        Imported,
        NoItems,
        Failed
    }
}
