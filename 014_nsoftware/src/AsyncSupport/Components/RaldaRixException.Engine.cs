namespace nsoftware.RaldaRix
{
	partial class RaldaRixException
	{
		/// <summary>
		/// An async engine error as this exception type: the async SSHServer component raises the
		/// sync half's RaldaRixException, with the engine error's code and message.
		/// </summary>
		internal RaldaRixException(FileTransfer.SshException e, string ctl) : this(e.GetMessage(), e, ctl) { code = e.GetCode(); }
	}
}
