/*
 * DSA key lifecycle and signing: import, clear, export or generate DSAParameters, then sign and
 * verify bytes against a hash OID.
 */
using System.Numerics;
using System.Security.Cryptography;

namespace FileTransfer {
	public interface IDsaKeyOps {
		void ImportKey(DSAParameters rsaParams);
		void ClearDsaKey();
		DSAParameters ExportKey();
		DSAParameters GenerateKey(int keyBits);
		byte[] DsaSign(byte[] bytes, string hashOID, int paddingFlag);
		bool DsaVerify(byte[] bytes, byte[] signature, string hashOID);
	}
}
