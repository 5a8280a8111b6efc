namespace AlveTro.Models;

/// <summary>
/// Result of an uninstall attempt. InstalledAppDetails is fixed at construction and may be null
/// when nothing was found to uninstall.
/// </summary>
public class AlveTroUninstallResult
{
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="installedAppDetails"></param>
    public AlveTroUninstallResult(InstalledAppDetails? installedAppDetails = null)
    {
        // Message starts empty rather than null even though it is declared nullable.
        InstalledAppDetails = installedAppDetails;
        Message = string.Empty;
    }

    /// <summary>
    /// Indicates whether the uninstall operation was successful or not.
    /// </summary>
    /// <remarks>This property can be used to determine the success of uninstallation and handle any
    /// subsequent actions based on the result.</remarks>
    public bool Success { get; set; }
    /// <summary>
    /// Gets or sets the message associated with the current operation or state.
    /// </summary>
    /// <remarks>This property is typically used to retrieve or set informational messages, error
    /// descriptions, or status updates related to the operation of the class.</remarks>
    public string? Message { get; set; }
    /// <summary>
    /// Gets the details of the installed application.
    /// </summary>
    /// <remarks>This property provides information about the application that is currently installed on
    /// the system. Use this data to display relevant details to the user or for application management tasks.</remarks>
    public InstalledAppDetails? InstalledAppDetails { get; }
    /// <summary>
    /// Gets or sets the exit code of the process
    /// </summary>
    /// <remarks>The exit code is a numerical value that indicates the result of a process. A value of
    /// zero typically signifies successful completion, while a non-zero value indicates an error or abnormal
    /// termination. Handle this property to determine the outcome of the process and take appropriate actions based on
    /// its value.</remarks>
    public int ExitCode { get; set; }
    /// <summary>
    /// Indicates the exception that occurred during the processing of a request or operation.
    /// </summary>
    /// <remarks>Use this property to inspect the error details when a request or operation fails.
    /// Handling exceptions appropriately is essential for building resilient and user-friendly
    /// applications.</remarks>
    public Exception? Exception { get; set; }

}
