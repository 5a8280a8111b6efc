using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Globalization;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of NativeCertificate.</summary>
	partial class NativeCertificate
	{
		public int GetKeyAlgorithm() { return _qYb(); }
		public byte[] GetNativeHandle() { return _udD(); }
		public string GetPublicKeyAlgorithmName() { return _ywf(); }
		public string _2rd() { return GetOcspUrl(); }
		public NativeCertificate[] _A5e() { return GetChainWithSelf(); }
		public bool _B6A() { return _ypf(); }
		public string _DLb() { return _Fsc(); }
		public string _EXb() { return GetExtendedKeyUsage(); }
		public ISshEngine _F6d() { return GetCertificateStore(); }
		public byte[] _JJF() { return _ACf(); }
		public int _PE(string date) { return CheckValidity(date); }
		public string _SQF() { return _Bvb(); }
		public string _TaC() { return GetSubjectAndAltNames(); }
		public string _X3b() { return GetKeyUsage(); }
		public byte[] _XQf() { return ToPem(); }
		public string _aA() { return GetCaIssuersUrl(); }
		public List<string> _gve() { return GetCrlDistributionPoints(); }
		public string _osA() { return _3pc(); }
		public BasicConstraintsInfo _owC() { return GetBasicConstraints(); }
		public string _qiA() { return GetSerialNumber(); }
		public byte[] _rPC() { return _udD(); }
		public bool _tKF() { return IsSelfIssued(); }
	}
}
