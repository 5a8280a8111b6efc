namespace AlveTro.ComponentLicensing;

/// <summary>
/// Encrypted bootstrap cache for sub-component licence validations.
/// Survives AlveTro upgrades; preserves Tom Tom SDK activation across version bumps.
/// </summary>
public interface IComponentLicenseCache
{
    /// <summary>
    /// Returns null when no entry exists for the component.
    /// </summary>
    ComponentLicenseEntry? Get(string componentName);
    void Set(string componentName, ComponentLicenseEntry entry);
    void Invalidate(string componentName);
}
