/*
 * Wraps a mailbox file path and classifies it by name; a missing file leaves fileInfo null and
 * stores an Exception, making IsValid false, the name properties null and CreationTime fall back
 * to the current time.
 */
using AlveTro.Common.Models.DRAVEZA;

namespace AlveTro.Helper;

public class DRAVEZAMailboxFile
{
	public DRAVEZAMailboxFile(string file)
	{
		if (File.Exists(file))
		{
			fileInfo = new FileInfo(file);
		}
		else
		{
			Exception = new Exception("File Not Found");
		}
	}

	public Exception? Exception { get; private set; }
	public bool IsValid => Exception == null;

	public string? FullName => fileInfo?.FullName;
	public string? Name => fileInfo?.Name;
	public string? DirectoryName => fileInfo?.DirectoryName;
	public DateTime CreationTime => fileInfo?.CreationTime ?? DateTime.Now;

	public DRAVEZAMailboxFileType Sequence
	{
		get
		{
			// Name checks run in the order POSLOAD, ORDCNFM, RTL_INV, so a name containing more
			// than one tag takes the first that matches.
			if (IsValid)
			{
				if (Name?.Contains("POSLOAD", StringComparison.OrdinalIgnoreCase) ?? false)
					return DRAVEZAMailboxFileType.POSLOAD;
				else if (Name?.Contains("ORDCNFM", StringComparison.OrdinalIgnoreCase) ?? false)
					return DRAVEZAMailboxFileType.ORDCNFM;
				else if (Name?.Contains("RTL_INV", StringComparison.OrdinalIgnoreCase) ?? false)
					return DRAVEZAMailboxFileType.RTL_INV;
			}

			return DRAVEZAMailboxFileType.Unknown;
		}
	}

	private readonly FileInfo? fileInfo;
}
