/*
 * Describes a service that returns SQL text as strings. It has async builders for the Sybefen
 * main-table insert and zone-pricing update steps, plus sync and async loading of named scripts.
 */
using AlveTro.Helper;

namespace AlveTro.Common.Services
{
	public interface ISqlScriptService
	{
		static string PathToSQLScripts { get; }

		/// <summary>
		/// The optional scope parameters default to empty strings, so callers can omit them.
		/// </summary>
		Task<string> SybefenInsertIntoMainTableFromStoreAndSybefenCurrentAsync(string storeNumber, string storeTableName, string mainTableName, string mainTableScope = "");
		Task<string> SybefenUpdateMaintableZonePricingAsync(string mainTableName, string zoneNumber, string grainScope = "");
		Task<string> SybefenUpdateMaintableZonePricingFinalizeAsync(string mainTableName, string grainScope = "");
		/// <summary>
		/// Scripts are located by name, with an optional directory, variable list and
		/// comment-removal flag. The async overload takes the same parameters.
		/// </summary>
		string LoadScript(string scriptName, string directoryName = "", List<ScriptVariable> scriptVariables = null!, bool removeComments = false);
		Task<string> LoadScriptAsync(string scriptName, string directoryName = "", List<ScriptVariable> scriptVariables = null!, bool removeComments = false);
		/// <summary>
		/// Returns no text.
		/// </summary>
		Task SetMissingSQLScriptVersionsAsync();
	}
}
