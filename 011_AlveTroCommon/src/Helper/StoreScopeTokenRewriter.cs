namespace AlveTro.Common.Helper;

/// <summary>
/// Rewrites embedded <c>StoreNumber~&lt;value&gt;</c> scope tokens when a store number
/// is renamed, and counts the tokens that refer to a given store.
/// <para>
/// A token's value runs to the next <c>|</c> (or the end of the text).
/// </para>
/// <para>
/// Match rule: leading zeros are insignificant (<c>NormalizeStoreNumber</c>
/// strips them before comparing), comparison ignores case, and only whole tokens
/// are rewritten — the value segment is compared to the normalized old number in
/// full, never substring-matched.
/// </para>
/// </summary>
public static class StoreScopeTokenRewriter
{
    private const string TokenPrefix = "StoreNumber~";
    private const char SegmentSeparator = '|';

    /// <summary>Store numbers compare ignoring leading zeros; blank → empty string.</summary>
    public static string NormalizeStoreNumber( string? storeNumber )
    {
        var trimmed = storeNumber?.Trim() ?? string.Empty;
        if( trimmed.Length == 0 )
            return string.Empty;
        var stripped = trimmed.TrimStart( '0' );
        // An all-zero number such as "000" keeps its trimmed form rather than becoming empty.
        return stripped.Length > 0 ? stripped : trimmed;
    }

    /// <summary>
    /// Rewrite every <c>StoreNumber~oldValue</c> token to
    /// <c>StoreNumber~newValue</c>. Other token types and unmatched StoreNumber
    /// tokens are left untouched. Returns the input unchanged when any value is blank
    /// or the numbers are equal after normalization.
    /// </summary>
    public static string Rewrite( string? ruleText, string? oldStoreNumber, string? newStoreNumber )
    {
        var text = ruleText ?? string.Empty;
        var oldNormalized = NormalizeStoreNumber( oldStoreNumber );
        var newValue = newStoreNumber?.Trim() ?? string.Empty;

        if( text.Length == 0 || oldNormalized.Length == 0 || newValue.Length == 0 )
            return text;

        // Renaming to the same store, such as "07" to "7", changes nothing.
        if( string.Equals( oldNormalized, NormalizeStoreNumber( newValue ), StringComparison.OrdinalIgnoreCase ) )
            return text;

        System.Text.StringBuilder? builder = null;
        var copiedUpTo = 0;
        var searchFrom = 0;
        while( searchFrom < text.Length )
        {
            var tokenStart = text.IndexOf( TokenPrefix, searchFrom, StringComparison.OrdinalIgnoreCase );
            if( tokenStart < 0 )
                break;

            var valueStart = tokenStart + TokenPrefix.Length;
            // A value stops only at '|', so a token at the end of the text runs to the end.
            var valueEnd = text.IndexOf( SegmentSeparator, valueStart );
            if( valueEnd < 0 )
                valueEnd = text.Length;

            if( string.Equals( NormalizeStoreNumber( text[valueStart..valueEnd] ), oldNormalized, StringComparison.OrdinalIgnoreCase ) )
            {
                // The builder is created only on the first match, so text with no match comes back
                // as the same instance.
                builder ??= new System.Text.StringBuilder( text.Length );
                // Copies everything up to the value, keeping the prefix in its original casing.
                builder.Append( text, copiedUpTo, valueStart - copiedUpTo );
                builder.Append( newValue );
                copiedUpTo = valueEnd;
            }

            // Searching goes on after the value, so a prefix inside a value is never taken as a
            // new token.
            searchFrom = valueEnd;
        }

        if( builder == null )
            return text;

        builder.Append( text, copiedUpTo, text.Length - copiedUpTo );
        return builder.ToString();
    }

    /// <summary>How many normalized <c>StoreNumber~</c> tokens in <paramref name="ruleText"/> match <paramref name="storeNumber"/>.</summary>
    public static int CountTokensFor( string? ruleText, string? storeNumber )
    {
        var text = ruleText ?? string.Empty;
        var normalized = NormalizeStoreNumber( storeNumber );
        if( text.Length == 0 || normalized.Length == 0 )
            return 0;

        var count = 0;
        var searchFrom = 0;
        while( searchFrom < text.Length )
        {
            var tokenStart = text.IndexOf( TokenPrefix, searchFrom, StringComparison.OrdinalIgnoreCase );
            if( tokenStart < 0 )
                break;

            var valueStart = tokenStart + TokenPrefix.Length;
            var valueEnd = text.IndexOf( SegmentSeparator, valueStart );
            if( valueEnd < 0 )
                valueEnd = text.Length;

            if( string.Equals( NormalizeStoreNumber( text[valueStart..valueEnd] ), normalized, StringComparison.OrdinalIgnoreCase ) )
                count++;

            searchFrom = valueEnd;
        }
        return count;
    }

    /// <summary>True when the text carries at least one token for the store.</summary>
    public static bool ContainsStore( string? ruleText, string? storeNumber ) =>
        CountTokensFor( ruleText, storeNumber ) > 0;
}
