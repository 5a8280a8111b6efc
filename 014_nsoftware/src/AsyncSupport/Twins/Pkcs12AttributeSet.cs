using System;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of Pkcs12AttributeSet.</summary>
	partial class Pkcs12AttributeSet
	{
		public ScpIO.ObjectList List { get { return children; } set { children = value; } }
	}
}
