/*
 * Builds SQL text through ScriptModel, passing lists of ScriptVariable placeholder and value
 * pairs. Each Sybefen method names a fixed script and returns its Sql, or an empty string when the
 * model is not Valid. LoadScript and LoadScriptAsync load any named script, default the folder to
 * PathToSQLScripts and can strip comments. SetMissingSQLScriptVersionsAsync is a debugger-only
 * pass over script files.
 */
using AlveTro.Common.Helper;
using AlveTro.Common.Services;
using AlveTro.DataImport.Helpers;
using AlveTro.Helper;
using System.Diagnostics;
using System.Reflection;

namespace AlveTro.Services
{
    public class SqlScriptService : ISqlScriptService
    {
         public enum KnownSQLScript
        {
            SybefenInsertIntoMainTableFromStore
        }

        /// <summary>
        /// Cache for PathToSQLScripts; a null or empty value means the path is computed on the next
        /// read.
        /// </summary>
        private static string? pathToSQLScripts = null;

        /// <summary>
        ///     folder location of all sql scripts
        /// </summary>
        public static string PathToSQLScripts
        {
            get
            {
                if (string.IsNullOrEmpty(pathToSQLScripts))
                {
                    // Resolves to a SQLScripts folder beside the executing assembly's file.
                    pathToSQLScripts =
                        Path.Combine(
                            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!,
                            "SQLScripts");
                    if (!Directory.Exists(pathToSQLScripts))
                    {
                        // Creation failures are swallowed, so the path is cached and returned even
                        // if the folder does not exist.
                        try
                        {
                            Directory.CreateDirectory(pathToSQLScripts);
                        }
                        catch
                        {
                        }
                    }
                }

                return pathToSQLScripts;
            }
        }

        public async Task<string> SybefenInsertIntoMainTableFromStoreAndSybefenCurrentAsync(string storeNumber, string storeTableName, string mainTableName, string mainTableScope = "")
        {
            // Placeholder keys are matched exactly as written, including the lower-case first
            // letter of {mainTableName} and {mainTableScope}; an empty scope is passed through as
            // a value.
            List<ScriptVariable> scriptVariables =
            [
                new ScriptVariable { Variable = "{StoreNumber}", Value = storeNumber },
                new ScriptVariable { Variable = "{StoreTableName}", Value = storeTableName },
                new ScriptVariable { Variable = "{mainTableName}", Value = mainTableName },
                new ScriptVariable { Variable = "{mainTableScope}", Value = mainTableScope }
            ];
            // The script name is fixed here, and the empty directory argument is passed on as it
            // is, without the PathToSQLScripts default that LoadScriptAsync applies.
            var scriptModel = await AlveTro.DataImport.Helpers.ScriptModel.CreateAsync("Sybefen_InsertIntoMainTableFromStoreAndSybefenCatalog", "", scriptVariables);
            if (scriptModel.Valid)
            {
                return scriptModel.Sql;
            }

            // Callers receive an empty string rather than an exception when the script model is
            // not valid.
            return string.Empty;
        }

        public async Task<string> SybefenUpdateMaintableZonePricingAsync(string mainTableName, string zoneNumber, string grainScope="")
        {
            List<ScriptVariable> scriptVariables =
            [
                new ScriptVariable { Variable = "{mainTableName}", Value = mainTableName },
                new ScriptVariable {Variable = "{zoneNumber}", Value = zoneNumber },
                new ScriptVariable {Variable = "{grainScope}", Value = grainScope}
            ];

            var scriptModel = await AlveTro.DataImport.Helpers.ScriptModel.CreateAsync("Sybefen_UpdateMaintableZonePricing", "", scriptVariables);
            if (scriptModel.Valid)
            {
                return scriptModel.Sql;
            }

            return string.Empty;
        }

        public async Task<string> SybefenUpdateMaintableZonePricingFinalizeAsync(string mainTableName, string grainScope="")
        {
            List<ScriptVariable> scriptVariables =
            [
                new ScriptVariable { Variable = "{mainTableName}", Value = mainTableName },
                new ScriptVariable { Variable = "{grainScope}", Value = grainScope }
            ];

            var scriptModel = await AlveTro.DataImport.Helpers.ScriptModel.CreateAsync("Sybefen_UpdateMaintableZonePricingFinalize", "", scriptVariables);
            if (scriptModel.Valid)
            {
                return scriptModel.Sql;
            }

            return string.Empty;
        }

        public string LoadScript(string scriptName, string directoryName = "", List<ScriptVariable>? scriptVariables = null, bool removeComments = false)
        {
            // A null or empty folder falls back to PathToSQLScripts.
            if (string.IsNullOrEmpty(directoryName))
            {
                directoryName = PathToSQLScripts;
            }

            var ss = ScriptModel.Create(scriptName, directoryName, scriptVariables);

            // Comments are removed on the model before Sql is read, so the returned text reflects
            // the removal.
            if (removeComments)
            {
                ss.RemoveComments();
            }

            return ss.Sql;
        }

        /// <summary>
        /// Takes the same steps as LoadScript but loads through ScriptModel.CreateAsync.
        /// </summary>
        public async Task<string> LoadScriptAsync(string scriptName, string directoryName = "", List<ScriptVariable>? scriptVariables = null, bool removeComments = false)
        {
            if (string.IsNullOrEmpty(directoryName))
            {
                directoryName = PathToSQLScripts;
            }

            var ss = await ScriptModel.CreateAsync(scriptName, directoryName, scriptVariables);

            if (removeComments)
            {
                ss.RemoveComments();
            }

            return ss.Sql;
        }

        public async Task SetMissingSQLScriptVersionsAsync()
        {
            // Runs only with a debugger attached; otherwise the method returns without touching
            // any file.
            if (Debugger.IsAttached)
            {
                List<string> paths = [ PathToSQLScripts, PathHelper.PathToImportFileLayouts ];

                foreach (var path in paths)
                {
                    // Searches both folders and all their subfolders for .sql files.
                    var files = Directory.GetFiles(path, "*.sql", SearchOption.AllDirectories);

                    foreach (var file in files)
                    {
                        var ss = await ScriptModel.CreateAsync(Path.GetFileName(file), Path.GetDirectoryName(file), null);
                        // A script whose Version reads 0 gets version 1; every file, versioned or
                        // not, then has its variable format checked.
                        if (ss.Version == 0)
                        {
                            ss.SetVersion(1);
                        }

                        ss.CheckVariableFormat();
                    }
                }
            }
        }
    }
}
