using System.Text;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of Asn1ObjectIdentifier.</summary>
	partial class Asn1ObjectIdentifier
	{
		public string Id { get { return Identifier; } set { Identifier = value; } }
	}
}
