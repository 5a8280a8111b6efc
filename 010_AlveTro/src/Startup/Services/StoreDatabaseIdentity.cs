using AlveTro.Common.Helper;

namespace AlveTro.Startup.Services;

/// <summary>
/// Identity of one store database: vendor short name, store number, store name and POS type,
/// from which the suggested database name is derived.
/// </summary>
public record StoreDatabaseIdentity(
	string VendorShort,
	string StoreNumber,
	string StoreName,
	string PosTypeName)
{
	/// <summary>
	/// Derived on each access, so it follows any change made with a with-expression.
	/// </summary>
	public string SuggestedDatabaseName => DatabaseNameBuilder.BuildStoreDatabaseName(VendorShort, StoreNumber, StoreName, PosTypeName);
}
