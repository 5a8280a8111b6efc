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
		public string _2rd() { return _cAe(); }
		public NativeCertificate[] _A5e() { return _oiA(); }
		public bool _B6A() { return _ypf(); }
		public string _DLb() { return _Fsc(); }
		public string _EXb() { return _ZWB(); }
		public ISshEngine _F6d() { return _IXC(); }
		public byte[] _JJF() { return _ACf(); }
		public int _PE(string date) { return _ARd(date); }
		public string _SQF() { return _Bvb(); }
		public string _TaC() { return _3Ib(); }
		public string _X3b() { return _xaf(); }
		public byte[] _XQf() { return _D1f(); }
		public string _aA() { return _QNC(); }
		public List<string> _gve() { return _j4B(); }
		public string _osA() { return _3pc(); }
		public BasicConstraintsInfo _owC() { return _dYB(); }
		public string _qiA() { return _cS(); }
		public byte[] _rPC() { return _udD(); }
		public bool _tKF() { return _7of(); }
	}
}
