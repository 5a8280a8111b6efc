namespace AeadCiphers
{
	/// <summary>The name the async CertificateBuilder uses to read a curve id from EC key parameters.</summary>
	internal static partial class CurveNames
	{
		public static int FromKeyMaterial(KeyPairInfo parameters) { return EcKeyData.GetCurveIdFromParameters(parameters); }
	}
}
