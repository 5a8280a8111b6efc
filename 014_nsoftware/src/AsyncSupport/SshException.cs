using System;

namespace FileTransfer
{
	/// <summary>
	/// The error the async engine throws: a numeric code and a message. The async components turn
	/// it into their RaldaRixException with the same code. The sync half's EngineException derives
	/// from it, so errors of the helpers both halves share are caught here as well.
	/// </summary>
	internal partial class SshException : Exception
	{
		protected readonly int code;

		public SshException(string message) : this(-1, message) { }

		public SshException(int code, string message) : base(message)
		{
			this.code = code;
		}

		public SshException(Exception inner, int code, string message) : base(message, inner)
		{
			this.code = code;
		}

		/// <summary>Wraps another exception with a new message, keeping its code when it is an engine error.</summary>
		public SshException(Exception inner, string message) : this(inner, AeadCiphers.EngineException.CodeOf(inner), message) { }

		/// <summary>Wraps another exception, keeping its code when it is an engine error.</summary>
		public SshException(Exception inner) : this(inner, AeadCiphers.EngineException.CodeOf(inner), AeadCiphers.EngineException.MessageOf(inner)) { }

		public int Code { get { return code; } }

		public int GetCode() { return code; }

		/// <summary>The message of any exception; an empty one falls back to the exception type name.</summary>
		public static string GetMessage(Exception e) { return AeadCiphers.EngineException.MessageOf(e); }
	}
}
