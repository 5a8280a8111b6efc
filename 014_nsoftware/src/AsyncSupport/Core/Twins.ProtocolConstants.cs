using System;
using AeadCiphers;
using ScpIO;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of ProtocolConstants.</summary>
	partial class ProtocolConstants
	{
		/// <summary>The name of the running platform.</summary>
			public static byte[] EmptyBytes { get { return AeadCiphers.EmptyBytes.Empty; } }
}
}
