using System.Text.Json;

using AlveTro.Common.Models.DTO;

using Microsoft.Extensions.Logging;

namespace AlveTro.BackgroundService.Services;

/// <summary>
/// Runs a command the platform returned with a check-in. The commands are the app's headless
/// jobs, named as in its HeadlessCommand: <c>DataUpdate</c> (parameter <c>{"vendorOnly": true}</c>
/// for a vendor-only pass), <c>ImportVendor</c>, <c>ImportPos</c> and <c>InstallUpdates</c>.
/// An unknown type is answered as unsupported and an expired command is not run.
/// </summary>
public sealed class ServiceCommandDispatcher
{
    private readonly ILogger<ServiceCommandDispatcher> logger;
    private readonly BackgroundSettingsStore settingsStore;
    private readonly HeadlessLauncher launcher;

    public ServiceCommandDispatcher(
        ILogger<ServiceCommandDispatcher> logger,
        BackgroundSettingsStore settingsStore,
        HeadlessLauncher launcher)
    {
        this.logger = logger;
        this.settingsStore = settingsStore;
        this.launcher = launcher;
    }

    public async Task<ServiceCommandResultDto> ExecuteAsync(ServiceCommandDto command, CancellationToken ct)
    {
        var result = new ServiceCommandResultDto { CommandId = command.CommandId };

        var headlessCommand = HeadlessCommandFor(command.CommandType);
        if (headlessCommand is null)
        {
            logger.LogWarning("Command {CommandId} has an unsupported type '{CommandType}'.", command.CommandId, command.CommandType);
            result.Unsupported = true;
            result.Message = $"Unsupported command type '{command.CommandType}'.";
            return result;
        }

        // A zero expiry means the platform set none.
        if (command.ExpiresUtc != default && command.ExpiresUtc < DateTime.UtcNow)
        {
            result.Message = $"Expired at {command.ExpiresUtc:u}; not run.";
            return result;
        }

        try
        {
            var exePath = launcher.ResolveExePath(await settingsStore.GetExePathAsync(ct).ConfigureAwait(false));
            if (exePath is null)
            {
                result.Message = $"Cannot locate {HeadlessLauncher.ExeName}.";
                return result;
            }

            logger.LogInformation("Running command {CommandId}: {CommandType}.", command.CommandId, command.CommandType);
            await launcher.RunHeadlessAsync(exePath, headlessCommand, ReadVendorOnly(command.ParametersJson), ct).ConfigureAwait(false);

            result.Succeeded = true;
            result.Message = "Completed.";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Command {CommandId} ({CommandType}) failed.", command.CommandId, command.CommandType);
            result.Message = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// The headless command word for a command type, or null when the service does not run it.
    /// </summary>
    internal static string? HeadlessCommandFor(string? commandType) =>
        commandType?.Trim().ToLowerInvariant() switch
        {
            "dataupdate" => "data-update",
            "importvendor" => "import-vendor",
            "importpos" => "import-pos",
            "installupdates" => "install-updates",
            _ => null,
        };

    internal static bool ReadVendorOnly(string? parametersJson)
    {
        if (string.IsNullOrWhiteSpace(parametersJson)) return false;

        using var doc = JsonDocument.Parse(parametersJson);
        foreach (var property in doc.RootElement.EnumerateObject())
        {
            if (property.Name.Equals("vendorOnly", StringComparison.OrdinalIgnoreCase))
            {
                return property.Value.ValueKind == JsonValueKind.True;
            }
        }

        return false;
    }
}
