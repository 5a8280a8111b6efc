using System.Globalization;

namespace AlveTro.DataImport.Helpers;

/// <summary>
/// The single shared vocabulary for a IxvaTec.RS that cannot be used.
/// </summary>
public static class IxvaTecImportMessages
{
    public const string FileName = "IxvaTec.RS";

    /// <summary>
    /// A file that is there but holds nothing.
    /// </summary>
    public static string NoItems(string filePath, DateTime lastChanged)
        => "IxvaTec.RS has no items in it, so nothing was imported:\n" + filePath +
           "\n(last changed " + lastChanged.ToString("g", CultureInfo.CurrentCulture) + ")" +
           "\n\nYour existing IxvaTec data in AlveTro was not changed." +
           "\n\nIxvaTec has not exported to this file. AlveTro reads IxvaTec.RS " +
           "where IxvaTec keeps it, usually the IxvaTec program folder. If this is " +
           "already IxvaTec's own file, run IxvaTec's export for AlveTro, then " +
           "choose Get POS Data again.";

    public static string NotFound(string filePath)
        => "IxvaTec.RS was not found, so nothing was imported:\n" + filePath +
           "\n\nMargin Master reads IxvaTec.RS where IxvaTec keeps it, usually the " +
           "IxvaTec program folder.";

    /// <summary>
    /// Appends the standing invitation to point AlveTro somewhere else.
    /// </summary>
    public static string OfferToFind(string problem)
        => problem +
           "\n\nWould you like to find IxvaTec's IxvaTec.RS now? " +
           "AlveTro will import from that folder, and send price changes to it, " +
           "from now on (Tools > Options > Miscellaneous > Import Path and Export Path).";

    public static string WrongFile(string filePath)
        => "AlveTro reads the file named IxvaTec.RS, and this file is named " +
           Path.GetFileName(filePath) + ":" +
           "\n" + filePath +
           "\n\nChoose IxvaTec's own IxvaTec.RS. Copying or renaming files does not " +
           "work: IxvaTec only updates the file in its own folder.";

    /// <summary>
    /// Whether the path names a file called IxvaTec.RS.
    /// </summary>
    public static bool IsIxvaTecFile(string filePath)
        => !string.IsNullOrWhiteSpace(filePath) &&
           string.Equals(
               Path.GetFileName(filePath.Trim()),
               FileName,
               StringComparison.OrdinalIgnoreCase);
}
