using System;

namespace FileTransfer
{
	/// <summary>The names the async half uses for members of AsnWriter.</summary>
	partial class AsnWriter
	{
		/// <summary>An OBJECT IDENTIFIER (tag 6) in dotted form.</summary>
		public void WriteOid(string oid) { WritePrimitive(AeadCiphers.DerTlv.EncodeOidContent(oid), 6); }
	}
}
