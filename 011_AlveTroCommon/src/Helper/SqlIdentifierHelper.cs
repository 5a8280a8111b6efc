using System.Text.RegularExpressions;

namespace AlveTro.Common.Helper;

/// <summary>
/// Helper class for sanitizing and validating SQL identifiers.
/// Ensures step names and other identifiers are safe for use in SQL table/column names.
/// </summary>
public static partial class SqlIdentifierHelper
{
    /// <summary>
    /// Characters that are not allowed in SQL identifiers.
    /// </summary>
    [GeneratedRegex(@"[^a-zA-Z0-9_]")]
    private static partial Regex InvalidCharsRegex();

    /// <summary>
    /// Sanitizes a string to be safe for use as a SQL table/column suffix.
    /// Replaces invalid characters with underscores and ensures the result is valid.
    /// </summary>
    /// <param name="input">The input string to sanitize.</param>
    /// <param name="maxLength">Maximum length of the resulting string (default 128).</param>
    /// <returns>A sanitized string safe for SQL identifiers.</returns>
    public static string SanitizeForSql( string? input, int maxLength = 128 )
    {
        // Blank input and input that sanitizes to nothing both yield the same fixed name.
        if( string.IsNullOrWhiteSpace( input ) )
            return "UnnamedStep";

        // Replace common separators with meaningful text BEFORE removing them
        var result = input
            .Replace( "+", "Plus" )          // +MinMax- becomes PlusMinMaxMinus
            .Replace( "-", "Minus" )         // - becomes Minus
            .Replace( "&", "And" )           // && becomes AndAnd
            .Replace( "%", "Pct" )           // > % at -10% becomes > Pct at -10Pct
            .Replace( "@", "At" )           // @ become At
            .Replace( "#", "Num" )           // #1..3 becomes Num1...3
            .Replace( "$", "Dollar" )        // $ becomes Dollar
            .Replace( "!", "Bang" )          // !Context becomes BangContext
            .Replace( "?", "Question" )      // ? becomes Question
            .Replace( "*", "Star" )          // * becomes Star
            .Replace( "/", "Slash" )         // / becomes Slash
            .Replace( "\\", "Backslash" )    // \ becomes Backslash
            .Replace( "|", "Pipe" )          // | becomes Pipe
            .Replace( "(", "_" )             // = false) becomes = false_
            .Replace( ")", "_" )             // both parens become underscores
            .Replace( "[", "_" )
            .Replace( "]", "_" )
            .Replace( "{", "_" )
            .Replace( "}", "_" )
            .Replace( "<", "Lt" )            // < becomes Lt
            .Replace( ">", "Gt" )            // > becomes Gt
            .Replace( "=", "Eq" )            // = becomes Eq
            .Replace( ":", "_" )             // colons become underscores
            .Replace( ";", "_" )             // semicolons become underscores
            .Replace( ",", "_" )             // commas become underscores
            .Replace( ".", "_" )             // periods become underscores
            .Replace( "'", "" )              // Remove quotes entirely
            .Replace( "\"", "" );            // Remove double quotes entirely

        // Replace any remaining invalid characters with underscores
        result = result.Replace( " ", "_" );  // Spaces become underscores
        // Runs after the word replacements so symbols given names above keep their meaning instead
        // of becoming underscores.
        result = InvalidCharsRegex().Replace( result, "_" );

        // Replace multiple consecutive underscores with a single underscore
        while( result.Contains( "__" ) )
        {
            // Repeats because one pass over "___" leaves "__".
            result = result.Replace( "__", "_" );
        }

        // Trim leading/trailing underscores
        result = result.Trim( '_' );

        // SQL identifiers cannot start with a digit
        if( result.Length > 0 && char.IsDigit( result[0] ) )
        {
            // Prefixing adds one character, so the result can exceed maxLength only until the
            // truncation below.
            result = "_" + result;
        }

        // Truncate if too long
        if( result.Length > maxLength )
        {
            // Truncating can expose a trailing underscore, so it is trimmed again; the result may
            // be shorter than maxLength.
            result = result[ ..maxLength ].TrimEnd( '_' );
        }

        // Ensure we still have something after sanitization
        if( string.IsNullOrWhiteSpace( result ) )
            return "UnnamedStep";

        return result;
    }

    /// <summary>
    /// Bracket-escapes SQL Server identifiers (tables, columns) using the standard <c>[name]</c>
    /// syntax, escaping any embedded <c>]</c> as <c>]]</c> per T-SQL rules.
    /// </summary>
    /// <exception cref="ArgumentException">Thrown if <paramref name="identifier"/> is null or whitespace.</exception>
    public static string BracketIdentifier( string? identifier )
    {
        // A blank name is rejected instead of producing an empty "[]" identifier.
        if( string.IsNullOrWhiteSpace( identifier ) )
            throw new ArgumentException( "Identifier cannot be null or whitespace", nameof( identifier ) );

        // Defend against embedded brackets: ] must become ]] per T-SQL rules
        var safe = identifier.Replace( "]", "]]" );
        return $"[{safe}]";
    }

    /// <summary>
    /// Validates whether a string is a valid SQL identifier (starts with letter or underscore,
    /// contains only letters, digits, and underscores).
    /// </summary>
    /// <param name="input">The string to validate.</param>
    /// <returns>True if the string is a valid SQL identifier.</returns>
    public static bool IsValidSqlIdentifier( string? input )
    {
        if( string.IsNullOrWhiteSpace( input ) )
            return false;

        // First character must be a letter or underscore
        if( !char.IsLetter( input[0] ) && input[0] != '_' )
            return false;

        // Remaining characters must be alphanumeric or underscore
        return !InvalidCharsRegex().IsMatch( input );
    }

    /// <summary>
    /// Generates a unique suffix using a hash of the input string.
    /// This helps ensure uniqueness even when sanitization produces similar results.
    /// </summary>
    /// <param name="input">The input string.</param>
    /// <param name="maxLength">Maximum length for the base portion.</param>
    /// <returns>A sanitized string with unique suffix.</returns>
    public static string SanitizeWithHash( string? input, int maxLength = 120 )
    {
        // Nine characters are kept for "_" plus eight hex digits, so the result stays within
        // maxLength.
        var baseResult = SanitizeForSql( input, maxLength - 9 ); // Reserve space for hash
        // A stable hash keeps the suffix the same between runs for the same input.
        var hash = input is null ? 0 : StableHash( input );
        var hashSuffix = $"_{Math.Abs( hash ):X8}";
        return baseResult + hashSuffix;
    }

    private static int StableHash( string value )
    {
        unchecked
        {
            uint h = 2166136261;
            foreach( var c in value )
                h = ( h ^ c ) * 16777619;
            return (int)( h & 0x7FFFFFFF );
        }
    }
}
