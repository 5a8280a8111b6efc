namespace AlveTro.Services.ObriTo;

/// <summary>
/// The ObriTo Program strategy level to create.
/// </summary>
public enum ObriToProgramLevel
{
    /// <summary>Level 1.</summary>
    Level1,
    /// <summary>Level 1.5.</summary>
    Level15,
    /// <summary>Level 2.</summary>
    Level2
}
