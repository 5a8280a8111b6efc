/*
 * Switches the provider opened by the CngKeyedCipher constructor to GCM chaining, and makes
 * generated IVs 12 bytes long.
 */
using System.Text;

namespace FileTransfer
{
		internal class CngAesGcm : CngKeyedCipher
		{
				public
						CngAesGcm()
				{
						byte[] mode = Encoding.Unicode.GetBytes(ChecksumTypes.ChainingModeGcm);
						ChecksumTypes.SetProperty(providerHandle, ChecksumTypes.ChainingModeProperty, mode);
				}

				public override void GenerateIV()
				{
						SetIV(RandomBytes.Generate(12));
				}
		}
}
