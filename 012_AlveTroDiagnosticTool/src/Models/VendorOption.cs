namespace AlveTro.DiagnosticTool.Models;

/// <summary>
/// Represents a vendor option for selection in the identification step.
/// </summary>
/// <param name="Id">Vendor identifier.</param>
/// <param name="Name">Display name.</param>
public record VendorOption(string Id, string Name);
