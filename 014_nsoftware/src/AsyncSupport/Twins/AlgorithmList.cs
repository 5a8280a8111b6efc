using ScpIO;
using AeadCiphers;
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace CertificateModel
{
	/// <summary>The names the async half uses for members of AlgorithmList.</summary>
	partial class AlgorithmList
	{
		public object Get(int index) { return GetAt(index); }
	}
}
