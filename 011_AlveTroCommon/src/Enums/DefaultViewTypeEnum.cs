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
	MM,
	AlveTro_DOIT_FIELDNAMESVIEW,
	AlveTro_DOIT_NOPOS_FIELDNAMESVIEW,
	AlveTro_FIELDNAMESVIEW,
	AlveTro_SYBEFEN_FIELDNAMESVIEW,
	AlveTro_SYBEFEN_NOPOS_FIELDNAMESVIEW,
	AlveTro_TRUSERV_FIELDNAMESVIEW,
	Default,
	MileRio,
	None,
	SybefenBackAwayPriceRule,
}
