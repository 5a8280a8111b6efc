namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of Asn1OctetString.</summary>
	partial class Asn1OctetString
	{
		public byte[] Data { get { return content; } set { content = value; } }
	}
}
