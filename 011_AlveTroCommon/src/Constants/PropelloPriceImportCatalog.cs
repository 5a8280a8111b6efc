namespace AlveTro.Common.Constants;

// Direct Price Import availability.
public enum PropelloDirectAvailability
{
	/// <summary>
	/// Only these two states; there is no unknown value.
	/// </summary>
	NotAvailable,
	Available,
	Unavailable = NotAvailable,
}

// Import route selection.
public enum PropelloImportRoute
{
	/// <summary>
	/// Chooses whether the price import reads from the import folder or from the cloud.
	/// </summary>
	ImportFolder,
	Cloud
}
