/*
 * Immutable record of one connection test: the tested string, the timeout used, the time taken and
 * whether the target looked like an AlveTro database. SuccessMessage turns the last two into
 * display text.
 */
using System;


using AlveTro.Common.Extensions;

namespace AlveTro.Helper;

public class SQLConnectionTestResult
{
    #region Constructors

    public SQLConnectionTestResult(string connectionString, int timeoutInSeconds, TimeSpan elapsedTime, bool isAlveTroDatabase)
    {
        IsAlveTroDatabase = isAlveTroDatabase;
        TimeoutInSeconds = timeoutInSeconds;
        ElapsedTime = elapsedTime;
        ConnectionString = connectionString;
    }

    #endregion Constructors

    #region Properties

    /// <summary>
    /// The duration is supplied by the caller when the result is built.
    /// </summary>
    public TimeSpan ElapsedTime { get; }

    public string ConnectionString { get; }

    public int TimeoutInSeconds { get; }

    public bool IsAlveTroDatabase { get; }

    /// <summary>
    /// Example: "Connected in 1.2 seconds to a AlveTro", with the time text depending on
    /// ToHumanReadableString.
    /// </summary>
    public string SuccessMessage => $"Connected in {ElapsedTime.ToHumanReadableString()} to a {(IsAlveTroDatabase ? "AlveTro" : "Non-AlveTro")}";

    #endregion Properties
}
