/*
 * Pairs a text value with its owning Channel; Clone keeps both but not index, and a null text
 * reads as empty.
 */
namespace AeadCiphers
{
	class ScpArgument:ArgumentBase
	{
		public Channel owner;
		public int index;
		public string text = "";

		public ScpArgument(string value,Channel channel)
		{
			text = value;
			owner = channel;
		}

		public string GetTextOrEmpty()
		{
			return text==null?"":text;
		}

		public override object Clone()
		{
			return new ScpArgument(this.text, this.owner);
		}
	}
}
