using System.Collections;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of DerValue.</summary>
	partial class DerValue
	{
		public byte[] Data { get { return content; } set { content = value; } }
		public int Tag { get { return expectedTag; } set { expectedTag = value; } }
		public byte[] Bytes { get { return RawValue; } }
	}
}
