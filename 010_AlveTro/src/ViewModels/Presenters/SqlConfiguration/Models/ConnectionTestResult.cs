/*
 * Outcome of a connection test: success flag plus error text, empty by default.
 */
namespace AlveTro.ViewModels.Presenters.SqlConfiguration.Models;

public class ConnectionTestResult
{
    public bool IsSuccessful { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
}
