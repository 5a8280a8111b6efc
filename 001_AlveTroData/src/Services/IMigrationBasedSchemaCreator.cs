/*
 * Contract for building a database schema from migrations, guided by the given schema config;
 * optional callbacks receive created table names and progress messages, and the token can cancel
 * the work.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AlveTro.Data.Entities.Models;
using Microsoft.EntityFrameworkCore;


namespace AlveTro.Data.Services
{
    public interface IMigrationBasedSchemaCreator
    {
        Task<MigrationSchemaCreationResult> CreateSchemaFromMigrationsAsync(
            string connectionString,
            ISchemaConfig schemaConfig,
            Action<string>? logTableCreated = null,
            Action<string>? logMessage = null,
            CancellationToken cancellationToken = default);
    }


}
