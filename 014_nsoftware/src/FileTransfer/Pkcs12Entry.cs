/*
 * One parsed key from a PKCS#12 store: an encrypted or plain key, plus its id and name attributes.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace FileTransfer {
internal class Pkcs12Entry {
	internal KeyBag EncryptedKey = null;
	internal PlainPrivateKeyInfo PlainKey = null;
	internal String LocalKeyId = "";
	internal String FriendlyName = "";
}
} //FileTransfer
