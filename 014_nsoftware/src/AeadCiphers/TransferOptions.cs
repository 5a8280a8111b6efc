/*
 * A plain holder of public fields, where IsAutoFlush starts true and the four string fields start
 * empty.
 */
using ScpIO;

namespace AeadCiphers
{
	internal class TransferOptions
	{
		public long WindowSize;

		public StreamAdapter Input;

		public bool IsLocal;

		public bool IsAutoFlush = true;

		public string Prefix = "";

		public string Suffix = "";

		public string Label = "";

		public string Description = "";

		public TransferOptions()
		{
		}
	}
}
