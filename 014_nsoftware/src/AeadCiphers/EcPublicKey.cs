/*
 * Wraps an EC public point with its curve parameters and OID. GetPayload rebuilds the point
 * through EcdsaKey and wraps the encoded point with the curve OID in an EdKeyInfo.
 */
using System;

namespace AeadCiphers
{
	internal class EcPublicKey : ISshSession, CertificateKeyInfo, IPayloadSource, IKeyHolder
	{
		private SessionState _point;
		private KeyPairInfo _keyInfo;
		private string _curveOid;

		public EcPublicKey(Asn1Integer x, Asn1Integer y, KeyPairInfo keyInfo, string curveOid)
		{
			_point = new SessionState(x, y);
			_keyInfo = keyInfo;
			_curveOid = curveOid;
		}

		public SessionState GetSessionState()
		{
			return _point;
		}

		public string GetAlgorithm()
		{
			return "IdEcPublicKey";
		}

		public string GetAlgorithmParameterName()
		{
			return "";
		}

		public byte[] GetPayload()
		{
			EcdsaKey key = new EcdsaKey();
			// The curve must be set before GetKeySize is used to pad the coordinates.
			key.SetCurve(_curveOid);

			key.X = EcdsaKey.PadTo(_point.GetX().ToByteArray(), key.GetKeySize());

			key.Y = EcdsaKey.PadTo(_point.GetY().ToByteArray(), key.GetKeySize());

			byte[] bytes = key.EncodePoint(false);

			return new EdKeyInfo() { CurveOid = _curveOid, Point = bytes }.GetEncoding();
		}

		public KeyPairInfo GetKeyInfo()
		{
			return _keyInfo;
		}

		/// <summary>
		/// Compares X, Y and the curve OID, and any object that is not an EcPublicKey, null
		/// included, gives false. It is a separate method, not an override of Equals.
		/// </summary>
		public bool Equals2(object other)
		{
			if (!(other is EcPublicKey)) 
				return false;

			EcPublicKey objB = (EcPublicKey) other;

			if (_point.GetX().Equals(objB._point.GetX()) &&
				_point.GetY().Equals(objB._point.GetY()) &&
				_curveOid.Equals(objB._curveOid))
			{
				return true;
			}

			return false;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	} // ECPublicKey
}
