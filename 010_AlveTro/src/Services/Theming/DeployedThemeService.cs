using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace AlveTro.Services.Theming;

/// <summary>
/// Presupostos de layout que usam Style.Setters.Add no XAML carregado em tempo de execução
/// resolvem as customizações da skin no load inicial. Quando a skin não é uma das que foram
/// copiadas no build (ver DevExpressThemeAssembliesToCopy), o WPF interpola o que sobra de
/// skin + default do Fluent — chips, cores e paleta saem misturados mesmo depois do
/// SetThemeName corrigir. Cair para o tema padrão deixa o runtime consistente em vez de
/// exibir Frankenstein.
/// </summary>
public static class DeployedThemeService
{
    public const string DefaultThemeName = "Office2019Colorful";

    /// <summary>
    /// Assemblies <c>DevExpress.Xpf.Themes.NomeDoTema.vXX.Y.dll</c> presentes ao lado do
    /// executável. Cacheado no primeiro acesso — o pacote Velopack muda a pasta da instalação
    /// entre várias execuções ao aplicar um update, mas dentro de uma sessão não.
    /// </summary>
    public static IReadOnlySet<string> DeployedThemeNames => _deployedThemeNames.Value;

    /// <summary>
    /// Lazy match on the name so the version suffix is left out:
    /// "DevExpress.Xpf.Themes.Win11Light.v24.1" yields "Win11Light". Files without a ".vN.N" suffix
    /// are skipped.
    /// </summary>
    private static readonly Regex ThemeAssemblyPattern = new(
        @"^DevExpress\.Xpf\.Themes\.(?<name>.+?)\.v\d+\.\d+$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The folder is scanned once per session; later lookups reuse the set.
    /// </summary>
    private static readonly Lazy<IReadOnlySet<string>> _deployedThemeNames = new(ScanDeployedThemes);

    /// <summary>
    /// Null, empty or whitespace names are never deployed, so they resolve to the default.
    /// </summary>
    public static bool IsDeployed(string themeName) =>
        !string.IsNullOrWhiteSpace(themeName) && DeployedThemeNames.Contains(themeName);

    public static string ResolveDeployedOrDefault(string themeName) =>
        IsDeployed(themeName) ? themeName : DefaultThemeName;

    private static IReadOnlySet<string> ScanDeployedThemes()
    {
        // Theme names are compared ignoring case, so a stored name differing only in case still
        // counts as deployed.
        var names = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        try
        {
            var baseDir = System.AppDomain.CurrentDomain.BaseDirectory;
            foreach (var file in Directory.EnumerateFiles(baseDir, "DevExpress.Xpf.Themes.*.dll"))
            {
                var assemblyName = Path.GetFileNameWithoutExtension(file);
                var match = ThemeAssemblyPattern.Match(assemblyName);
                if (match.Success)
                    names.Add(match.Groups["name"].Value);
            }
        }
        catch
        {
            // Falha de IO no scan: cair para DefaultThemeName (mínimo seguro).
        }

        // Added after the scan so the set is never empty and the fallback always counts as
        // deployed, even when the scan failed.
        names.Add(DefaultThemeName);
        return names;
    }
}
