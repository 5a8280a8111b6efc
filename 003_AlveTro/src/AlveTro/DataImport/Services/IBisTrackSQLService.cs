/*
 * BisTrack SQL work: loading store tables, bulk uploading to MMDB and reading MM data from a
 * server. Returned rows, connection string and a success flag are exposed as properties.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AlveTro.DataImport.DataMappings.Compiled;

namespace AlveTro.DataImport.Services
{
    public interface IBisTrackSQLService
    {
        Task<bool> LoadStoreTablesAsync();
        Task<bool> BulkUploadDataToMMDB();
        Task<bool> ReadMMDataFromServer();

        List<BisTrackServerSQLReturnDataModel> BisTrackServerSQLReturnData { get; }
        string ConnectionString { get; set; }
        bool Success { get; set; }
    }
}
