using System.Security.Cryptography;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using Microsoft.Data.SqlClient;

namespace AlveTro.Helper;

/// <summary>
/// Creates (or verifies) a SQL Server login and gives it read access to the database of the
/// connection string.
/// </summary>
public static class SqlUserCreator
{
    private const string CreateLoginSql = """
        IF SUSER_ID(@Login) IS NULL
        BEGIN
            DECLARE @create nvarchar(max) = N'CREATE LOGIN ' + QUOTENAME(@Login)
                + N' WITH PASSWORD = ' + QUOTENAME(@Password, '''')
                + N', DEFAULT_DATABASE = ' + QUOTENAME(DB_NAME())
                + N', CHECK_POLICY = OFF, CHECK_EXPIRATION = OFF;';
            EXEC (@create);
        END
        IF USER_ID(@Login) IS NULL
        BEGIN
            DECLARE @user nvarchar(max) = N'CREATE USER ' + QUOTENAME(@Login) + N' FOR LOGIN ' + QUOTENAME(@Login) + N';';
            EXEC (@user);
        END
        DECLARE @role nvarchar(max) = N'ALTER ROLE [db_datareader] ADD MEMBER ' + QUOTENAME(@Login) + N';';
        EXEC (@role);
        """;

    /// <summary>
    /// Creates the login when it is missing (an existing login keeps its password), maps it to a
    /// user in the connection's database and adds that user to db_datareader. When no password is
    /// given a random one is used. If SQL Server refuses for lack of permission, the statements are
    /// written to a script a DBA can run in SSMS, and the failure carries PermissionDenied and the
    /// script's path.
    /// </summary>
    public static async Task<Result<CreateSqlUserResult>> CreateFenteBexqlUserAsync(
        string connectionString,
        string username = "AlveTro",
        string? password = null)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
            return Result<CreateSqlUserResult>.Failure("No connection string is configured.");

        password ??= NewPassword();
        string database = string.Empty;
        try
        {
            await using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync();
            database = connection.Database;

            await using var command = new SqlCommand(CreateLoginSql, connection);
            command.Parameters.AddWithValue("@Login", username);
            command.Parameters.AddWithValue("@Password", password);
            await command.ExecuteNonQueryAsync();

            return Result<CreateSqlUserResult>.Success(
                new CreateSqlUserResult($"Login {username} has read access to {database}."));
        }
        catch (SqlException ex) when (SqlTransientRetry.IsPermissionDenied(ex))
        {
            string? scriptPath = null;
            try
            {
                scriptPath = WriteRemediationScript(username, password, database);
            }
            catch (Exception)
            {
                // The failure is still reported, only without a script path.
            }
            var value = new CreateSqlUserResult($"Permission denied creating login {username}: {ex.Message}")
            {
                PermissionDenied = true,
                RemediationScriptPath = scriptPath
            };
            return Result<CreateSqlUserResult>.Failure(value, ex);
        }
        catch (Exception ex)
        {
            return Result<CreateSqlUserResult>.Failure(ex);
        }
    }

    private static string WriteRemediationScript(string username, string password, string database)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlveTro", "Scripts");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"Create_{string.Concat(username.Split(Path.GetInvalidFileNameChars()))}_Login.sql");
        var db = string.IsNullOrEmpty(database) ? "master" : database;
        var script =
            $"-- Run in SSMS connected as a sysadmin.\r\n" +
            $"DECLARE @Login sysname = N'{username.Replace("'", "''")}';\r\n" +
            $"DECLARE @Password nvarchar(128) = N'{password.Replace("'", "''")}';\r\n" +
            $"USE {QuoteName(db)};\r\n" +
            CreateLoginSql.Replace("\n", "\r\n") + "\r\n";
        File.WriteAllText(path, script);
        return path;
    }

    private static string QuoteName(string name) => "[" + name.Replace("]", "]]") + "]";

    private static string NewPassword()
    {
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789!#%*+-=?@_";
        var buffer = new char[24];
        for (int i = 0; i < buffer.Length; i++)
            buffer[i] = chars[RandomNumberGenerator.GetInt32(chars.Length)];
        return new string(buffer);
    }
}
