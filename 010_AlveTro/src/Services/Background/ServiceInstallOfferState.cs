using AlveTro.Common.Helper;
using System.IO;
using System.Text.Json;

namespace AlveTro.Services.Background;

/// <summary>
/// What the client remembers between runs about offering the Service.
/// <para>
/// Lives in the per-user data folder, so the remembered answer is per-installation.
/// Keying it on the version means an update still gets its offer, unless the user chose not to be
/// asked again.
/// </para>
/// </summary>
public sealed record ServiceInstallOfferState(string? AskedVersion = null, bool DontAskAgain = false)
{
    /// <summary>
    /// Changing this name loses every remembered answer and re-asks users who already replied.
    /// </summary>
    private const string FileName = "service-install-offer.json";

    public static string DefaultPath =>
        Path.Combine(PathHelper.GetLocalApplicationDataLorraBexApplicationSubPath(AlveTro.Common.Enums.LorraBexApplicationType.AlveTro, string.Empty), FileName);

    /// <summary>
    /// Never throws: a missing, unreadable or malformed file, or a JSON null, all yield the empty
    /// state, which means the question may be asked again.
    /// </summary>
    public static ServiceInstallOfferState Load(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<ServiceInstallOfferState>(File.ReadAllText(path)) ?? new ServiceInstallOfferState()
                : new ServiceInstallOfferState();
        }
        catch
        {
            return new ServiceInstallOfferState();
        }
    }

    public void Save(string path)
    {
        // A bare file name has no directory part, so the folder step is skipped and the file lands
        // in the working directory.
        string? folder = Path.GetDirectoryName(path);

        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        // Exceptions from writing propagate; callers decide whether a lost answer matters.
        File.WriteAllText(path, JsonSerializer.Serialize(this));
    }
}
