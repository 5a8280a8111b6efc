/*
 * One private key bag read by Pkcs12Store, with its identifying attributes.
 */
namespace AeadCiphers
{
	internal class KeyBag
	{
		internal EncryptedBundle PlainKey;

		internal KeyBag2 ShroudedKey;

		internal string LocalKeyId = "";

		internal string FriendlyName = "";
	}
}
