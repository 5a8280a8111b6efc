using System;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of Pkcs12AttributeSet.</summary>
	partial class Pkcs12AttributeSet
	{
		public CertificateModel.AlgorithmList List { get { return new CertificateModel.AlgorithmList(children); } set { children = value; } }
	}
}
