using AlveTro.Common.Constants;

namespace AlveTro.Services.Propello;

/// <summary>
/// Decides whether the direct Propello API may be used: the local switch (PropelloDirectEnabled)
/// must be on and the licence option PropelloDirectDisabled must not turn it off. Every other
/// state sends the price import through the import folder.
/// </summary>
public static class PropelloDirectIntegrationPolicy
{
    /// <summary>
    /// Turned off remotely by the licence option wins over the local switch.
    /// </summary>
    public static PropelloDirectAvailability Resolve(bool isEnabled, bool isRemotelyDisabled)
    {
        if (isRemotelyDisabled)
            return PropelloDirectAvailability.Unavailable;

        return isEnabled ? PropelloDirectAvailability.Available : PropelloDirectAvailability.NotAvailable;
    }

    public static bool IsAllowed(PropelloDirectAvailability availability) => availability == PropelloDirectAvailability.Available;

    /// <summary>
    /// The licence option value reads as "disabled" when it is true, yes, on or a non-zero number.
    /// A missing option leaves the integration to the local switch.
    /// </summary>
    public static bool IsRemotelyDisabled(string? optionValue)
    {
        if (string.IsNullOrWhiteSpace(optionValue))
            return false;

        var value = optionValue.Trim();
        if (bool.TryParse(value, out var flag))
            return flag;
        if (int.TryParse(value, out var number))
            return number != 0;

        return value.Equals("yes", StringComparison.OrdinalIgnoreCase) || value.Equals("on", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The direct (cloud) route needs configured connection settings and an allowed integration;
    /// otherwise the import reads the import folder. The second value names the route for display.
    /// </summary>
    public static (PropelloImportRoute Route, string EffectiveRoute) ResolveImportRoute(bool isConfigured, PropelloDirectAvailability availability)
    {
        var route = isConfigured && IsAllowed(availability) ? PropelloImportRoute.Cloud : PropelloImportRoute.ImportFolder;
        return (route, route == PropelloImportRoute.Cloud ? "Propello API" : "Import folder");
    }
}
