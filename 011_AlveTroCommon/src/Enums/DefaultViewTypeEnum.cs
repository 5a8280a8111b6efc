namespace AlveTro.Common.Enums;

/// <summary>
/// Identifies the type of a default view.
/// </summary>
public enum DefaultViewTypeEnum
{
	/// <summary>
	/// Zero is Unknown, so a default-initialised value means no default view was determined.
	/// </summary>
	Unknown   = 0, // not a determinable default view
	Sybefen,
	Sybefen_Standard,
	DRAVEZA,
	DRAVEZA_NoPos,
	Ireland,
	MM
}
