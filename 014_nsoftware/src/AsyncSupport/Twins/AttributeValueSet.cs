using System;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of AttributeValueSet.</summary>
	partial class AttributeValueSet
	{
		public DerValue GetItem(int index) { return GetChild(index); }
	}
}
