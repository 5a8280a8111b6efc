/*
 * Exposes SftpSession2 as an ISftpRequestSender, passing owner and context to the base
 * constructor.
 */
using System.Runtime.CompilerServices;

namespace FileTransfer
{
	internal class ChannelWrapper : SftpSession2, ISftpRequestSender
	{
		
		public ChannelWrapper(object owner, object context) : base(owner, context)
		{
		}
	}
}
