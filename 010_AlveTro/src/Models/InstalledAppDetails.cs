namespace AlveTro.Models;

/// <summary>
/// Registry-style details of an installed program, with every field defaulting to an empty string.
/// </summary>
public class InstalledAppDetails
{
    /// <summary>
    /// Checks the UninstallString for the ProductId {GUID} that is used by msiexec.exe <br/>
    /// This value is used so that Velopack can kick over to release platform if required to uninstall, update, run ProgramMigrator, etc
    /// </summary>
    public string ProductId
    {
        // Takes the first "{" and the first "}" in UninstallString and returns the text between
        // them, braces included. Given "MsiExec.exe /X{ABC}" it returns "{ABC}". The text inside
        // the braces is not checked to be a GUID.
        get
        {
            // Find the starting and ending braces
            int startIndex = UninstallString.IndexOf("{");
            // If the first "}" comes before the first "{", the getter throws even when a valid
            // braced pair appears later in the string.
            int endIndex = UninstallString.IndexOf("}");

            // If both braces are found, extract the GUID
            if (startIndex != -1 && endIndex != -1 && endIndex > startIndex)
            {
                // The length is computed as end minus start plus one so that the closing brace is
                // kept in the result.
                return UninstallString.Substring(startIndex, endIndex - startIndex + 1);
            }

            // If no GUID is found, throw an exception
            throw new ArgumentException("No valid GUID found in the UninstallString string.");
        }
    }

    public override string ToString()
    {
        string productId;
        // The ProductId getter throws when no braces are found, so the exception is caught here
        // and "N/A" is shown instead.
        try { productId = ProductId; }
        catch (ArgumentException) { productId = "N/A"; }

        // Most fields default to an empty string, so the "?? N/A" fallbacks only apply if a field
        // was explicitly set to null. An empty value prints as blank.
        return $"Found: {DisplayName}\n" +
               $"Version: {Version ?? "N/A"}\n" +
               $"Publisher: {Publisher ?? "N/A"}\n" +
               $"Install Date: {InstallDate ?? "N/A"}\n" +
               $"Install Location: {InstallLocation ?? "N/A"}\n" +
               $"Uninstall Command: {UninstallString ?? "N/A"}\n" +
               $"ProductId: {productId ?? "N/A"}";
    }

    /// <summary>
    /// Gets or sets the display name of the application or entity as presented in the user interface.
    /// </summary>
    /// <remarks>The display name is typically used for labeling or identifying the application or entity
    /// within menus, dialogs, or other UI elements. This property is optional and may be null if no display name is set.</remarks>
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Gets or sets the version identifier of the application or component.
    /// </summary>
    public string Version { get; set; } = string.Empty;
    /// <summary>
    /// Gets or sets the name of the entity that publishes the software.
    /// </summary>
    /// <remarks>The publisher represents the organization or individual responsible for distributing the
    /// software. This property can be useful for identifying the source of the software and for organizing software by
    /// publisher.</remarks>
    public string Publisher { get; set; } = string.Empty;
    /// <summary>
    /// Gets or sets the date on which the application is installed.
    /// </summary>
    /// <remarks>The InstallDate property can be used to determine when the application was initially
    /// installed. This may be useful for tracking installations, managing updates, or as part of a maintenance
    /// process.</remarks>
    public string InstallDate { get; set; } = string.Empty;
    /// <summary>
    /// Gets or sets the file system location where the current installation's files are stored, as specified in the Windows Installer database (InstallLocation property).
    /// </summary>
    /// <remarks>The value is typically set during installation and can be used to locate application files, configuration data, or logs.
    /// If the installation is portable or the location is not defined by the Windows Installer, this property may return an empty string.</remarks>
    public string InstallLocation { get; set; } = string.Empty;
    /// <summary>
    /// Gets or sets the uninstall command string used to remove the application.
    /// </summary>
    /// <remarks>The uninstall command string typically specifies the executable and any required
    /// arguments for uninstalling the application. Ensure that this string is properly quoted if it contains spaces, to
    /// prevent execution errors.</remarks>
    public string UninstallString { get; set; } = string.Empty;
}
