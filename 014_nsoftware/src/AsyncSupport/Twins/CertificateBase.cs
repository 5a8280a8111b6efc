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
		public static int NotImplementedErrorCode { get { return UnsupportedError; } }
		public static int UnsupportedErrorCode { get { return FipsError; } }
		public static int _3Kb { get { return _NGb; } }
		public static int _clA { get { return ErrorReadFile; } }
		public static String _eUF(CertificateInfo2 certificate) { return GetSubjectName(certificate); }
		public string _gfA { get { return Password; } set { Password = value; } }
		public string _kbf { get { return Alias; } set { Alias = value; } }
		public static int _tZ { get { return ErrorOpenFile; } }
		protected internal byte[] _riD = AeadCiphers.EmptyBytes.Empty;
		protected internal byte[] SubjectKeyId = AeadCiphers.EmptyBytes.Empty;
		protected internal int _xZd;
	}
}
