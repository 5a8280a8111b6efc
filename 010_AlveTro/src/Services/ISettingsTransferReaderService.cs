/*
 * Declares reading a settings backup model from a database by connection string, and validating a
 * source database, returning a flag plus an error message.
 */
using System.Threading.Tasks;
using AlveTro.Common.Models;

namespace AlveTro.Services
{
    public interface ISettingsTransferReaderService
    {
        Task<BackupDataModelV2> ReadSettingsFromDatabaseAsync(string connectionString);
        Task<(bool isValid, string errorMessage)> ValidateSourceDatabaseAsync(string connectionString);
    }
}
