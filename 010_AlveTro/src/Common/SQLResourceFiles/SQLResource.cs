/*
 * Reads the text of SQL scripts embedded in this assembly as manifest resources. The resource name
 * is built from the assembly's simple name, a folder path and the file name, for example
 * "AsmName.SQLResourceFiles.Script.sql", and matched without regard to case. When nothing matches,
 * a FileNotFoundException is thrown.
 */
using System.IO;
using System.Reflection;

namespace AlveTro.Common.SQLResourceFiles;

public static class SQLResource
{
    private static Assembly assembly => typeof(SQLResource).Assembly;
    private static string rootNameSpace => assemblyName;

    private static string assemblyName => assembly.GetName().Name;

    public static string LoadSQLResourceFile(string name, string path = "SQLResourceFiles")
    {
        // ".sql" is appended unless the extension already contains it, so "Script" becomes
        // "Script.sql" and "Script.sql" stays unchanged.
        var sqlFileName = Path.GetExtension(name).Contains(".sql") ? name : $"{name}.sql";

        var resources = assembly.GetManifestResourceNames();

        var defaultNamespace = Assembly.GetEntryAssembly()?.EntryPoint?.DeclaringType?.Namespace;
        Console.WriteLine($"Default Namespace: {defaultNamespace}");

        // Try to find the resource name that matches our file (accounting for different namespace structures)
        var resourceName = $"{rootNameSpace}.{path}.{sqlFileName}";

        // Only a full-name match counts, compared case-insensitively under the current culture,
        // and the first hit wins.
        var foundResource = resources
          .Where(x => x.Equals(resourceName, StringComparison.CurrentCultureIgnoreCase))
          .FirstOrDefault();

        if (foundResource != null)
        {
            using (var stream = assembly.GetManifestResourceStream(foundResource))
            {
                if (stream != null)
                {
                    using (var reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }

        // Reached both when no name matched and when the stream came back null.
        throw new FileNotFoundException($"SQL resource file '{sqlFileName}' not found in assembly '{assemblyName}'.");
    }

    #region Funcions

    /// <summary>
    /// Already ends in ".sql", so LoadSQLResourceFile uses it unchanged.
    /// </summary>
    public static string CreateGetIncrementRoundedValueFunction { get; } = @"CreateGetIncrementRoundedValueFunction.sql";

    #endregion Funcions
}
