/*
 * Contract for checking a database's schema against a schema config, reporting through an optional
 * message callback and returning a verification result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;


namespace AlveTro.Data.Services
{
    public interface ISchemaVerificationService
    {
        Task<DataSchemaVerificationResult> VerifyDatabaseSchemaAsync(
            string connectionString,
            ISchemaConfig schemaConfig,
            Action<string>? logMessage = null,
            CancellationToken cancellationToken = default);
    }

}
