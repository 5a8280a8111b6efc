/*
 * Holds the message from an attempt to create a SQL user, along with permission-denied and
 * remediation-script details.
 */
using AlveTro.Common.Models.DapperModels;

namespace AlveTro.Helper;

public class CreateSqlUserResult
{
    public CreateSqlUserResult(string message)
    {
        Message = message;
    }

    public string Message { get; set; }

    public bool PermissionDenied { get; init; }

    public string? RemediationScriptPath { get; init; }
}
