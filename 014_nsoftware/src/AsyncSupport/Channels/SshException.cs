namespace FileTransfer
{
	/// <summary>The names the async channel classes use for the code text of an SshException.</summary>
	partial class SshException
	{
		public string GetMessage() { return Message; }
		public string GetDescription() { return Message; }
		public static string Describe(System.Exception e) { return AeadCiphers.EngineException.Describe(e); }
	}
}
