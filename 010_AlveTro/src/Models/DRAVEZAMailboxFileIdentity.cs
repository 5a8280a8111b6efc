using AlveTro.Common.Extensions;
using AlveTro.Common.Models.DRAVEZA;
using AlveTro.Common.Models.DTO;
using AlveTro.Services;
using System.IO;

namespace AlveTro.Models;

public class DRAVEZAMailboxFileIdentity
{
    private readonly IDIBMailboxService dravezaMailboxService;

    public DRAVEZAMailboxFileIdentity(DRAVEZAMailboxItem dravezaMailboxItem, IDIBMailboxService draveZaMailboxService)
    {
        dravezaMailboxService = draveZaMailboxService;
        DRAVEZAMailboxItem = dravezaMailboxItem;
    }

    public string ProperFileName { get; set; } = string.Empty;
    public string MemberNumber { get; set; } = string.Empty;
    public DRAVEZAMailboxItem DRAVEZAMailboxItem { get; }
    public DateTime FileDate { get; set; }

    public DRAVEZAMailboxFileType DRAVEZAMailboxFileType
    {
        get
        {
            // Worked out from the current local file name on every read, so it follows the file
            // once it is moved.
            return dravezaMailboxService.GetDRAVEZAMailboxFileType(DRAVEZAMailboxItem.LocalFileName);
        }
    }

    // Extracted path-compute logic so it can be unit-tested
    internal static string BuildFiledPath(string mailboxRoot, string memberNumber, DRAVEZAMailboxFileType fileType, string properFileName)
    {
        // Only the file name part is kept, so folder parts inside properFileName cannot change the
        // target folder.
        var fileName = Path.GetFileName(properFileName);
        // Layout is root, then member number, then file type name, then file name.
        return Path.Combine(mailboxRoot, memberNumber, fileType.ToString(), fileName);
    }

    public bool TryMailboxFileMoveName()
    {
        try
        {
            // Without a proper file name nothing moves, and the method returns false.
            if (!string.IsNullOrEmpty(ProperFileName))
            {
                // Determine destination folder using the central mailbox root from the service.
                var filedPath = BuildFiledPath(dravezaMailboxService.MailboxFilePath, MemberNumber, DRAVEZAMailboxFileType, ProperFileName);

                // If the file is already in the desired destination, consider this a success (no-op).
                if (DRAVEZAMailboxItem.LocalFileName.Equals(filedPath, StringComparison.OrdinalIgnoreCase))
                    return true;

                // Creates the member and type folders if they are missing; it does nothing when
                // they already exist.
                Directory.CreateDirectory(Path.GetDirectoryName(filedPath)!);

                // Move the file instead of copying then deleting
                if (!DRAVEZAMailboxItem.LocalFileName.TryMove(filedPath, true))
                    return false;

                // Track new local file name
                DRAVEZAMailboxItem.LocalFileName = filedPath;

                // Success is reported only when TryMove succeeded.
                return true;
            }
        }
        catch (Exception)
        {
            // Intentionally swallow: TryMailboxFileMoveName is a best-effort operation.
        }

        // Return false to signal failure so callers can handle this gracefully
        return false;
    }
}
