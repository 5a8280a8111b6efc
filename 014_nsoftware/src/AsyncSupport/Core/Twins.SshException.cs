using System;
using AeadCiphers;
using ScpIO;

namespace FileTransfer
{
	/// <summary>The names the async half uses for members of SshException.</summary>
	partial class SshException
	{
		public int GetErrorCode() { return GetCode(); }
		/// <summary>
		/// These static helpers take code and message from any Exception through EngineException;
		/// three of the names share one message lookup.
		/// </summary>
		public static int ErrorCodeOf(Exception e) { return AeadCiphers.EngineException.CodeOf(e); }
		public static string ErrorMessageOf(Exception e) { return AeadCiphers.EngineException.MessageOf(e); }
		public static string DescribeException(Exception e) { return AeadCiphers.EngineException.MessageOf(e); }
		public static string CaptureErrors(Exception e) { return AeadCiphers.EngineException.MessageOf(e); }
}
}
