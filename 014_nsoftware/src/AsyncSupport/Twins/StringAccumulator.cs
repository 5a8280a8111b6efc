using ScpIO;
using AeadCiphers;
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace CertificateModel
{
	/// <summary>The names the async half uses for members of StringAccumulator.</summary>
	partial class StringAccumulator
	{
		public string GetString() { return Build(); }
	}
}
