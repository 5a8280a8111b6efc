using System;
using System.IO;

namespace AeadCiphers
{
	/// <summary>
	/// The error every engine class throws: a numeric code and a message. The public components
	/// turn it into a RaldaRixException carrying the same code.
	/// It is the async half's SshException with the sync half's names, so the async engine's
	/// handlers also catch the errors of the helpers both halves share.
	/// </summary>
	internal class EngineException : FileTransfer.SshException
	{
		public EngineException(string message) : this(-1, message) { }

		public EngineException(int code, string message) : base(code, message) { }

		public EngineException(Exception inner, int code, string message) : base(inner, code, message) { }

		public EngineException(Exception inner, string message) : this(inner, CodeOf(inner), message) { }

		/// <summary>
		/// Wraps another exception, keeping its code when it is an engine error.
		/// </summary>
		public EngineException(Exception inner) : this(inner, CodeOf(inner), MessageOf(inner)) { }

		public int ErrorCode() { return code; }
		public int GetErrorCode() { return code; }

		public string GetMessageText() { return Message; }
		public string GetDescription() { return Message; }
		public string GetErrorText() { return Message; }
		public string GetErrorMessage() { return Message; }

		/// <summary>
		/// The code of an engine error, or -1 for any other exception.
		/// </summary>
		public static int CodeOf(Exception e)
		{
			return e is FileTransfer.SshException se ? se.Code : -1;
		}

		public static int GetErrorCode(Exception e) { return CodeOf(e); }

		/// <summary>
		/// The message of any exception; an empty message falls back to the exception type name.
		/// </summary>
		public static string MessageOf(Exception e)
		{
			if (e == null) return "";
			string message = e.Message;
			return string.IsNullOrEmpty(message) ? e.GetType().Name : message;
		}

		public static string Describe(Exception e) { return MessageOf(e); }
		public static string DescribeError(Exception e) { return MessageOf(e); }
		public static string FormatMessage(Exception e) { return MessageOf(e); }
		public static string GetErrorMessage(Exception e) { return MessageOf(e); }
		public static string GetMessage(IOException e) { return MessageOf(e); }
		public static string GetDescription(IOException e) { return MessageOf(e); }
		public static string GetMessageText(EngineException e) { return MessageOf(e); }

		/// <summary>
		/// The message followed by the stack trace, for I/O failures that are reported as text.
		/// </summary>
		public static string GetStackTrace(Exception e)
		{
			if (e == null) return "";
			return e.StackTrace == null ? MessageOf(e) : MessageOf(e) + Environment.NewLine + e.StackTrace;
		}
	}
}
