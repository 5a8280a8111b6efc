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
	/// <summary>The names the async half uses for members of CertificateRecord.</summary>
	partial class CertificateRecord
	{
		public CertificateInfo2 _qRe { get { return Certificate; } set { Certificate = value; } }
	}
}
