using System.Numerics;

namespace AeadCiphers
{
	internal partial class CurveDomain
	{
		/// <summary>
		/// LoadElement for the async half's big integer (LargeInteger): the value reduced modulo p.
		/// </summary>
		public static void LoadElement(byte[] value, FileTransfer.LargeInteger p, ref FileTransfer.LargeInteger result)
		{
			if (result == null) result = new FileTransfer.LargeInteger();
			BigInteger v = new BigInteger(value ?? new byte[0], true, true);
			BigInteger m = BigInteger.Abs(FileTransfer.LargeInteger.ToSignedInts(p).Value);
			if (!m.IsZero) v %= m;
			FileTransfer.LargeInteger.FromSignedInts(new Asn1Integer(v), result);
		}
	}
}
