/*
 * Immutable records for connection settings, a connection-test outcome and progress reports, with
 * readiness and display text derived from their fields.
 */
namespace AlveTro.Services.Propello;

public sealed record PropelloConnectionSettings(string Url, string Username, string Password)
{
    public static readonly PropelloConnectionSettings Empty = new(string.Empty, string.Empty, string.Empty);

    /// <summary>
    /// All three fields must hold non-whitespace text, so Empty reports false.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Url) && !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(Password);
}

public sealed record PropelloTestResult(string Host, string Username, string ViewName, bool ViewCreated, int ColumnCount)
{
    public string Headline => "Connected to " + Host + " as " + Username;
    /// <summary>
    /// ViewCreated picks "created" over "present".
    /// </summary>
    public string Detail => $"Saved view '{ViewName}' {(ViewCreated ? "created" : "present")} with {ColumnCount} columns.";
}

public sealed record PropelloProgressInfo(string Step, string Message, TimeSpan? Elapsed = null, TimeSpan? EstimatedRemaining = null);
