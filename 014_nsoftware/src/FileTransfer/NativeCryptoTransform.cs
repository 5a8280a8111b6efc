/*
 * Adapts ICryptoTransform to a TripleDesCipher instance. The constructor passes key, IV, mode,
 * padding and feedback size to its Initialize, TransformBlock forwards to EncryptBlocks or
 * DecryptBlocks with final false, and TransformFinalBlock calls them with final true and returns a
 * fresh array trimmed to what was written. The encrypting flag, fixed at construction, picks the
 * direction for every call.
 */
using System;
using System.Security.Cryptography;

namespace FileTransfer {

internal class NativeCryptoTransform : System.Security.Cryptography.ICryptoTransform, IDisposable {
private bool encrypting;
private TripleDesCipher cipher = new TripleDesCipher();

public int InputBlockSize {
get {
return 64;
}
}
public int OutputBlockSize {
get {
return 64;
}
}
public bool CanTransformMultipleBlocks {
get {
return true;
}
}
public bool CanReuseTransform {
get {
return true;
}
}

public NativeCryptoTransform(byte[] key, byte[] iv, bool encrypt, CipherMode mode, PaddingMode padding, int feedbackSize)
 {
encrypting = encrypt;
cipher.Initialize(key, iv, encrypt, mode, padding, feedbackSize);
}

public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
 {
if (encrypting) {
return cipher.EncryptBlocks(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, false);
}
else {
return cipher.DecryptBlocks(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, false);
}
}

public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
 {
int written = 0;
byte[] output;
// CFB without padding may end on a partial segment. The input is zero-filled up to the next
// multiple of the segment size, transformed and cut back, so 13 bytes with an 8-byte segment are
// processed as 16 and 13 are returned.
if ((cipher.GetCipherMode()) == CipherMode.CFB && (cipher.GetPaddingMode() == PaddingMode.None)) {
int blockSize = cipher.GetBlockSize();
if ((inputCount % blockSize) != 0) {
byte[] padded = new byte[((inputCount / blockSize) + 1) * blockSize];
System.Array.Copy(inputBuffer, inputOffset, padded, 0, inputCount);
output = new byte[padded.Length];
if (encrypting) {
written = cipher.EncryptBlocks(padded, 0, padded.Length, output, 0, true);
}
else {
written = cipher.DecryptBlocks(padded, 0, padded.Length, output, 0, true);
}
var trimmed = new byte[inputCount];
System.Array.Copy(output, 0, trimmed, 0, inputCount);
return trimmed;
}
}
if (encrypting) {
// The eight extra bytes leave room for the padding added on encryption.
output = new byte[inputCount + 8];
written = cipher.EncryptBlocks(inputBuffer, inputOffset, inputCount, output, 0, true);
}
else {
output = new byte[inputCount];
written = cipher.DecryptBlocks(inputBuffer, inputOffset, inputCount, output, 0, true);
}
var result = new byte[written];
System.Array.Copy(output, 0, result, 0, written);
return result;
}

public void Dispose()
 {
cipher.Dispose();
System.GC.SuppressFinalize(this);
}
}
}
