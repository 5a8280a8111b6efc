namespace AlveTro.Services.Headless;

/// <summary>
/// The parity harness's run options. Every field defaults to "leave as is": the harness is for
/// measuring a database at a chosen configuration, so a bare run changes nothing and then measures.
/// </summary>
/// <param name="SingleTable">Switch main-table mode after loading data (true = single main table).</param>
/// <param name="Grouping">Switch store grouping after loading data (true = group stores).</param>
/// <param name="Strategy">Activate this strategy before the run (exact script name).</param>
/// <param name="InitStoreManager">Open and finish the Store Manager first — builds the stores and
/// produces the lookup the strategy runs against.</param>
/// <param name="SyncVendor">Run the vendor update and category sync first.</param>
/// <param name="Rebuild">Run the post-import rebuild pipeline — everything a fresh import would
/// rebuild for whichever grain is active.</param>
/// <param name="RunStrategy">Run the active strategy with the post-run validation pass.</param>
/// <param name="OutFile">Where to write the JSON result envelope; <c>null</c> = no file.</param>
public sealed record ParityOptions(
	bool? SingleTable,
	bool? Grouping,
	string? Strategy,
	bool InitStoreManager,
	bool SyncVendor,
	bool Rebuild,
	bool RunStrategy,
	string? OutFile);
