namespace FileTransfer
{
	/// <summary>The name ChannelRequestCodec uses for RuntimeInfo's empty field value.</summary>
	partial class ChannelRequestCodec
	{
		private static readonly byte[] EmptyBytes = EmptyData;
	}
}
