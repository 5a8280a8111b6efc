namespace AlveTro.Services;

/// <summary>
/// Reads and writes plain text on the clipboard. Exists as an injectable seam rather
/// than calling <c>Clipboard.SetText</c> directly from a view model.
/// </summary>
public interface IClipboardService
{
    /// <summary>
    /// Null when the clipboard holds no text.
    /// </summary>
    string? GetText();

    /// <summary>
    /// May throw on a clipboard failure; use TrySetText where failing is acceptable.
    /// </summary>
    void SetText(string value);

    /// <summary>
    /// Best-effort variant of SetText: returns false instead of throwing on a clipboard failure.
    /// </summary>
    bool TrySetText(string value);
}
