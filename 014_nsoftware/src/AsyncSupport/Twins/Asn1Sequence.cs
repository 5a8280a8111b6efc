using System;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of Asn1Sequence.</summary>
	partial class Asn1Sequence
	{
		public int GetCount() { return GetChildCount(); }
		public DerValue GetItem(int index) { return GetChild(index); }
	}
}
