/*
 * Sets the inherited size and mode fields of ICipherCore to 64-bit blocks, 128- or 192-bit keys,
 * CBC and no padding, and hands out NativeCryptoTransform objects built with the current mode,
 * padding and feedback size.
 */
using System;
using System.Security.Cryptography;

namespace FileTransfer {

internal class NativeSymmetricAlgorithm : ICipherCore {
public NativeSymmetricAlgorithm()
 {
LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 192, 64) };
LegalBlockSizesValue = new KeySizes[] { new KeySizes(64, 64, 0) };
KeySizeValue = 192;
BlockSizeValue = 64;
FeedbackSizeValue = 64;
ModeValue = CipherMode.CBC;
PaddingValue = PaddingMode.None;
}

public override System.Security.Cryptography.ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
 {
return new NativeCryptoTransform(key, iv, false, ModeValue, PaddingValue, FeedbackSize);
}

public override System.Security.Cryptography.ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
 {
return new NativeCryptoTransform(key, iv, true, ModeValue, PaddingValue, FeedbackSize);
}

public override byte[] Key {
set {
byte[] key = value;
// A 16-byte key is widened to 24 bytes by repeating its first 8 bytes at the end: K0..K15 becomes
// K0..K15 K0..K7.
if (key.Length == 16) {
var expanded = new byte[24];
Array.Copy(key, 0, expanded, 0, 16);
Array.Copy(key, 0, expanded, 16, 8);
key = expanded;
}
base.Key = key;
}
}

public override void GenerateIV()
 {
// BlockSizeValue / 8 gives 8 IV bytes; GenerateKey likewise makes 24 key bytes at the default
// 192-bit size.
IV = RandomBytes.Generate(BlockSizeValue / 8);
}

public override void GenerateKey()
 {
Key = RandomBytes.Generate(KeySizeValue / 8);
}
}
}
