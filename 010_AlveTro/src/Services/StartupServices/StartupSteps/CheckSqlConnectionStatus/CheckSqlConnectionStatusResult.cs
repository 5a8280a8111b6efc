/*
 * Immutable result: the active connection string, whether it is valid, and its
 * CheckSqlConnectionSourceType.
 */
using AlveTro.Common.Models;

namespace AlveTro.Services.StartupServices.StartupSteps.CheckSqlConnectionStatus;

public record CheckSqlConnectionStatusResult(string ActiveConnectionString,
    bool ActiveConnectionIsValid,
    CheckSqlConnectionSourceType CheckSqlConnectionSourceType);
