namespace AlveTro.ComponentLicensing;

/// <summary>
/// In-memory representation of a single cached component-licence entry.
///
/// <para>
/// The <see cref="Values"/> dictionary shape depends on the component the entry
/// describes &#8212; callers are responsible for knowing which keys exist.
/// </para>
/// </summary>
/// <param name="Values">Component-specific licence values.</param>
/// <param name="CachedAtUtc">When the entry was cached.</param>
public record ComponentLicenseEntry(
    Dictionary<string, string> Values,
    DateTimeOffset CachedAtUtc
);
