using ScpIO;
using AeadCiphers;
using System;
using CertificateModel;
using FileTransfer;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using nsoftware.Sys.Internal.Public;

namespace FileTransfer
{
	/// <summary>The names the async half uses for members of WindowsCertificate.</summary>
	partial class WindowsCertificate
	{
		public byte[] _An(CertificateInfo2 certificate) { return GetRawCertificate(certificate); }
		public CertificateModel.AlgorithmList _RKC { get { return Certificates; } set { Certificates = value; } }
		public string _kbf { get { return Alias; } set { Alias = value; } }
	}
}
