using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace AlveTro.Services.Background;

/// <summary>
///     Makes sure the account the background service runs as can read the database it was told to read.
///
///     It is idempotent, and needs the connecting account to be allowed to create logins and users.
///
///     Integrated security only. An explicit username and password travel in the configuration where the
///     service - and anything running as a user on the machine - can read them, so no database credential
///     is ever placed there.
/// </summary>
public static class ServiceAccountDatabaseAccess
{
    private const string ServiceName = "AlveTroBackgroundService";

    public static async Task EnsureAsync(string connectionString, ILogger logger)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return;
            }

            // A string that cannot be parsed throws here and is swallowed by the catch below,
            // leaving access ungranted.
            var builder = new SqlConnectionStringBuilder(connectionString);

            // Only integrated security needs the service account itself to be granted access.
            if (!builder.IntegratedSecurity)
            {
                return;
            }

            var account = ReadServiceAccount(logger);
            if (account == null)
            {
                return;
            }

            // The account is spliced into dynamic SQL through QUOTENAME. The regex limits it to
            // Windows-style account characters and to at most 128 characters, the length QUOTENAME
            // accepts.
            if (!SafeAccountName.IsMatch(account))
            {
                logger?.LogWarning("Service account '{Account}' has an unexpected shape; not granting database access.", account);
                return;
            }

            await using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            // sysadmin members and existing database users are left untouched. That is what lets
            // the method run on every call without changing anything the second time.
            if (await HasDatabaseAccessAsync(connection, account).ConfigureAwait(false))
            {
                return;
            }

            await GrantAsync(connection, account, logger).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Connection fails or the SQL instance is unreachable — exit silently (caller is advisory).
            logger?.LogDebug(exception, "Could not verify background-service database access");
        }
    }

    /// <summary>
    /// The account the service is actually set to run as, read from the service registry rather than
    /// assumed from the installer's environment — LocalSystem's own ObjectName is stored as "LocalSystem".
    /// </summary>
    private static string ReadServiceAccount(ILogger logger)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey($"SYSTEM\\CurrentControlSet\\Services\\{ServiceName}");
            if (key == null)
            {
                return null;
            }

            var value = key.GetValue("ObjectName") as string;
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            // The ObjectName for LocalSystem is the bare word LocalSystem, but SQL Server knows
            // that principal as NT AUTHORITY\SYSTEM. The name is translated so the login and user
            // match.
            return value.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase)
                ? @"NT AUTHORITY\SYSTEM"
                : value;
        }
        catch (Exception exception)
        {
            logger?.LogDebug(exception, "Could not read the background service account from the registry");
            return null;
        }
    }

    private static async Task<bool> HasDatabaseAccessAsync(SqlConnection connection, string account)
    {
        // The check looks for a database user by name, not for role membership. An existing user
        // without db_owner still counts as having access and is not granted the role.
        var result = await connection.ExecuteScalarAsync<int?>(new CommandDefinition(
            """
            SELECT CASE
                WHEN IS_SRVROLEMEMBER('sysadmin', @Account) = 1 THEN 1
                WHEN EXISTS (SELECT 1 FROM sys.database_principals WHERE name = @Account) THEN 1
                ELSE 0
            END;
            """,
            new { Account = account })).ConfigureAwait(false);

        return result == 1;
    }

    private static async Task GrantAsync(SqlConnection connection, string account, ILogger logger)
    {
        // A failure to create the login is logged and the database user is still attempted.
        try
        {
            await connection.ExecuteAsync(new CommandDefinition(
                """
                IF NOT EXISTS (SELECT 1 FROM sys.server_principals WHERE name = @Account)
                BEGIN
                    DECLARE @createLogin nvarchar(max) = N'CREATE LOGIN ' + QUOTENAME(@Account) + N' FROM WINDOWS;';
                    EXEC sp_executesql @createLogin;
                END
                """,
                new { Account = account })).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            logger?.LogDebug(exception, "Could not create a server login for {Account}; continuing to the database user", account);
        }

        // The login may already exist even when the step above failed. If it does not exist at
        // all, CREATE USER FOR LOGIN throws, and that is caught by EnsureAsync.
        await connection.ExecuteAsync(new CommandDefinition(
            """
            IF NOT EXISTS (SELECT 1 FROM sys.database_principals WHERE name = @Account)
            BEGIN
                DECLARE @createUser nvarchar(max) = N'CREATE USER ' + QUOTENAME(@Account) + N' FOR LOGIN ' + QUOTENAME(@Account) + N';';
                EXEC sp_executesql @createUser;
            END
            DECLARE @addRole nvarchar(max) = N'ALTER ROLE [db_owner] ADD MEMBER ' + QUOTENAME(@Account) + N';';
            EXEC sp_executesql @addRole;
            """,
            new { Account = account })).ConfigureAwait(false);

        logger?.LogInformation(
            "Granted the background service account '{Account}' access to this AlveTro database. Without it the service cannot read its configuration and silently does nothing.",
            account);
    }

    // Windows accounts, domain accounts and service accounts only. Nothing else gets near a GRANT statement.
    private static readonly Regex SafeAccountName = new(
        @"^[A-Za-z0-9 _\.\-\\$]{1,128}$",
        RegexOptions.Compiled);
}
