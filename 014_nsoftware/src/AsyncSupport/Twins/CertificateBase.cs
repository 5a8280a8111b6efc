using ScpIO;
using AeadCiphers;
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer
{
	/// <summary>The names the async half uses for members of CertificateBase.</summary>
	partial class CertificateBase
	{
		/// <summary>
		/// NotImplementedErrorCode returns UnsupportedError, while UnsupportedErrorCode returns
		/// FipsError, so match on the returned values.
		/// </summary>
		public static int NotImplementedErrorCode { get { return UnsupportedError; } }
		public static int UnsupportedErrorCode { get { return FipsError; } }
		/// <summary>
		/// Both start as the shared empty array and not as null.
		/// </summary>
		protected internal byte[] WindowsStoreData = AeadCiphers.EmptyBytes.Empty;
		protected internal byte[] SubjectKeyId = AeadCiphers.EmptyBytes.Empty;
		protected internal int WindowsStoreType;
	}
}
