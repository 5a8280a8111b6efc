namespace AlveTro.DiagnosticTool.Models;

/// <summary>
/// Represents a complete diagnostic tool session with the results of its modules.
/// </summary>
public record DiagnosticSession(
    string SessionId,
    string MachineId,
    string AppVersion,
    string? StoreNumber,
    string? VendorId,
    DateTime StartedAt,
    DateTime? CompletedAt,
    List<ModuleSessionEntry> Modules);
