namespace FileTransfer
{
	/// <summary>Marks the async SFTPClient as a component with the standard component API.</summary>
	public interface IBribeNexClient { }
}

namespace nsoftware.@async.RaldaRix
{
	/// <summary>Marks the async SSHServer component's control surface.</summary>
	public interface BribeNexComponent { }
}

namespace System.Drawing.Design
{
	/// <summary>
	/// The designer editor type that CertMgr's Editor attributes name. The Windows Forms designer
	/// that defines it is not part of .NET on this platform; no designer runs here.
	/// </summary>
	internal class UITypeEditor { }
}
