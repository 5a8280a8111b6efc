using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AlveTro.Helper;
using Newtonsoft.Json.Linq;

namespace AlveTro.DataImport.Helpers;

/// <summary>
/// One SQL script file: its text with the given variables filled in, its header version
/// (<c>--Version: {"Version":1.0}</c>) and its declared variables (<c>--Variable: {...}</c>).
/// A script name without a folder is looked up in the given folder, and ".sql" is added when the
/// name has no extension. A missing file gives an invalid model with empty SQL.
/// </summary>
public class ScriptModel
{
    private const string VersionPrefix = "--Version:";

    private ScriptModel(string fileName)
    {
        FileName = fileName;
    }

    /// <summary>Full path of the script file.</summary>
    public string FileName { get; }

    /// <summary>The script text, variables filled in.</summary>
    public string Sql { get; private set; } = string.Empty;

    /// <summary>True when the script file was found and read.</summary>
    public bool Valid { get; private set; }

    /// <summary>The header version, 0 when the script has none.</summary>
    public decimal Version { get; private set; }

    /// <summary>The variables the script declares in its header.</summary>
    public List<ScriptVariable> Variables { get; } = new();

    public static ScriptModel Create(string scriptName, string? directoryName, List<ScriptVariable>? scriptVariables)
    {
        var model = new ScriptModel(ResolveFileName(scriptName, directoryName));
        if (File.Exists(model.FileName))
        {
            model.Load(File.ReadAllText(model.FileName), scriptVariables);
        }
        return model;
    }

    public static async Task<ScriptModel> CreateAsync(string scriptName, string? directoryName, List<ScriptVariable>? scriptVariables)
    {
        var model = new ScriptModel(ResolveFileName(scriptName, directoryName));
        if (File.Exists(model.FileName))
        {
            model.Load(await File.ReadAllTextAsync(model.FileName), scriptVariables);
        }
        return model;
    }

    /// <summary>
    /// Removes whole-line "--" comments and /* */ blocks from <see cref="Sql"/>.
    /// </summary>
    public void RemoveComments()
    {
        var withoutBlocks = Regex.Replace(Sql, @"/\*.*?\*/", string.Empty, RegexOptions.Singleline);
        var lines = withoutBlocks.Split('\n')
            .Where(line => !line.TrimStart().StartsWith("--", StringComparison.Ordinal));
        Sql = string.Join("\n", lines);
    }

    /// <summary>
    /// Writes the version line into the script file (replacing an existing one, else as the first
    /// line) and takes the new version.
    /// </summary>
    public void SetVersion(int version)
    {
        if (!File.Exists(FileName))
            return;

        var versionLine = $"{VersionPrefix} {{\"Version\":{version}.0}} ";
        var lines = File.ReadAllLines(FileName).ToList();
        var index = lines.FindIndex(l => l.StartsWith(VersionPrefix, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
            lines[index] = versionLine;
        else
            lines.Insert(0, versionLine);
        File.WriteAllLines(FileName, lines);
        Version = version;
    }

    /// <summary>
    /// True when every declared variable is written as a "{name}" placeholder with no spaces;
    /// each one that is not is reported to the debug output.
    /// </summary>
    public bool CheckVariableFormat()
    {
        var ok = true;
        foreach (var variable in Variables)
        {
            if (variable.Variable is null || !Regex.IsMatch(variable.Variable, @"^\{[^\s{}]+\}$"))
            {
                ok = false;
                Debug.WriteLine($"{FileName}: variable '{variable.Variable}' is not in {{name}} form.");
            }
        }
        return ok;
    }

    private void Load(string text, List<ScriptVariable>? scriptVariables)
    {
        foreach (var line in text.Split('\n').Select(l => l.TrimEnd('\r')))
        {
            if (line.StartsWith(VersionPrefix, StringComparison.OrdinalIgnoreCase))
            {
                Version = ParseVersion(line.Substring(VersionPrefix.Length));
            }
            else if (ScriptVariable.FromScriptLine(line) is { } declared)
            {
                Variables.Add(declared);
            }
        }

        var sql = new StringBuilder(text);
        foreach (var variable in scriptVariables ?? Enumerable.Empty<ScriptVariable>())
        {
            if (!string.IsNullOrEmpty(variable.Variable))
                sql.Replace(variable.Variable, variable.Value ?? string.Empty);
        }
        Sql = sql.ToString();
        Valid = true;
    }

    private static decimal ParseVersion(string json)
    {
        try
        {
            return JObject.Parse(json.Trim())["Version"]?.Value<decimal>() ?? 0m;
        }
        catch (Exception)
        {
            return 0m;
        }
    }

    private static string ResolveFileName(string scriptName, string? directoryName)
    {
        var fileName = Path.IsPathRooted(scriptName) ? scriptName : Path.Combine(directoryName ?? string.Empty, scriptName);
        if (!File.Exists(fileName) && string.IsNullOrEmpty(Path.GetExtension(fileName)))
            fileName += ".sql";
        return fileName;
    }
}
