using System;
using AeadCiphers;
using ScpIO;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of NativeFirewall.</summary>
	partial class NativeFirewall
	{
		/// <summary>The URI a Digest proxy authorization is computed over; empty means host:port.</summary>
		public string DigestUri = "";
		public string GetDigestUri() { return DigestUri; }
		public string GetUser() { return User; }
		public string GetPassword() { return Password; }
	}
}
