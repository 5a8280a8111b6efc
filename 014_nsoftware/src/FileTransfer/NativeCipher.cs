/*
 * Runs AES through native provider handles in ECB, CBC, CFB, counter and XTS modes, for callers
 * that feed data in chunks. Configure or InitializeKeyMaterial must run before any EncryptBlocks
 * or DecryptBlocks call: they open the provider, import the key into an unmanaged key object and
 * set the mode fields that the block methods branch on. Counter mode keeps its keystream state in
 * counterBlock, counterPosition and the incremented ivBuffer across calls, so a stream may be
 * split at any byte. XTS uses either a native XTS-AES provider or, when XtsSupported is false or
 * the direction is decrypt, an emulation built from two ECB keys, with ciphertext stealing for a
 * short last block. streamOffset holds the data-unit number and advances after each
 * ProcessXtsBlocks call.
 */
using System;
using System.Security.Cryptography;
using nsoftware.Sys.Internal.Public;

namespace FileTransfer {
internal partial class NativeCipher {
/// <summary>
/// AES block length in bytes; counter blocks, XTS tweaks and the single padding block are all this
/// size.
/// </summary>
public const int AesBlockSize = 16;
/// <summary>
/// Bytes per XTS data unit unless SetMessageBlockLength changes it; each data unit gets its own
/// tweak number, so 512 means a fresh tweak every 32 AES blocks.
/// </summary>
public const int DefaultMessageBlockLength = 512;
/// <summary>
/// Values stored in direction; only DirectionDecrypt changes behaviour, by turning off the native
/// XTS path in UseNativeXts.
/// </summary>
private const int DirectionNone = 0;
private const int DirectionEncrypt = 1;
private const int DirectionDecrypt = 2;
private const CipherMode XtsMode = (CipherMode)7;
private const CipherMode CtrMode = (CipherMode)6;
private CipherMode cipherMode;
private PaddingMode paddingMode;
/// <summary>
/// Holds the IV for CBC and CFB and the running big-endian counter for counter mode; it is null for
/// ECB and otherwise allocated at AesBlockSize bytes in Configure.
/// </summary>
private byte[] ivBuffer;
private int ivLength;
/// <summary>
/// XTS data-unit number that EncryptBlocks and DecryptBlocks pass as the sector; it is set by
/// SetStreamOffset and advanced by ProcessXtsBlocks.
/// </summary>
private long streamOffset;
/// <summary>
/// XTS data-unit length in bytes; it must be a nonzero multiple of 16, because ProcessXtsBlocks
/// divides by it and the emulation divides by messageBlockLength / AesBlockSize.
/// </summary>
private int messageBlockLength;
/// <summary>
/// Bytes per transform step: the CFB segment size (feedbackSize / 8), or 16 for every other mode;
/// the length checks in EncryptBlocks and DecryptBlocks use it.
/// </summary>
private int blockSize = 16;
/// <summary>
/// Copy of the full XTS key, kept so that SetDirection can rebuild the key handles.
/// </summary>
private byte[] xtsKey;
private int direction = 0;
/// <summary>
/// keyObject and tweakKeyObject are unmanaged AllocHGlobal buffers handed to ImportKey for
/// keyHandle and tweakKeyHandle; the tweak pair is used only by the emulated XTS path.
/// </summary>
private IntPtr algorithmHandle = IntPtr.Zero;
private IntPtr keyHandle = IntPtr.Zero;
private IntPtr keyObject = IntPtr.Zero;
private IntPtr tweakKeyHandle = IntPtr.Zero;
private IntPtr tweakKeyObject = IntPtr.Zero;
public static bool DebugTraceEnabled;
/// <summary>
/// Process-wide switch read by UseNativeXts; when it is false, every XTS call uses the ECB-based
/// emulation.
/// </summary>
public static bool XtsSupported;
/// <summary>
/// Current counter-mode keystream block; counterPosition counts how many of its bytes have been
/// used, and 0 means a new block must be generated.
/// </summary>
private byte[] counterBlock = new byte[AesBlockSize];
private int counterPosition;
/// <summary>
/// Covers instances that are never disposed; it passes false, where Dispose passes true.
/// </summary>
~NativeCipher() {
ReleaseResources(false);
}
/// <summary>
/// Sets mode and padding. For non-XTS modes it opens an AES provider, selects the chaining mode and
/// imports key as a raw key blob. XTS returns early through InitializeKeyMaterial and ignores iv
/// and feedbackSize.
/// </summary>
public void Configure(byte[] key, byte[] iv, bool encrypt, CipherMode mode, PaddingMode padding, int feedbackSize)
 {
int status = 0;
paddingMode = padding;
cipherMode = mode;

if (cipherMode == XtsMode) {
InitializeKeyMaterial(key, DefaultMessageBlockLength);
return;
}
else if(mode == CipherMode.ECB) {
// ECB chains nothing, so no IV is passed to the provider.
ivBuffer = null;
ivLength = 0;
}
else {
ivBuffer = new byte[AesBlockSize];
ivLength = AesBlockSize;
CollectionHelper.CopyBytes(iv, 0, ivBuffer, 0, iv.Length);
}

status = ChecksumTypes.OpenAlgorithmProvider(out algorithmHandle, "AES", null, 0);
if (status != 0) {
throw new SshException(1003, "Cannot open AES algorithm provider.");
}

byte[] chainingMode;
if (mode == CipherMode.CBC) {
chainingMode = System.Text.Encoding.Unicode.GetBytes(ChecksumTypes.ChainingModeCbc);
}
else if (mode == CipherMode.ECB) {
chainingMode = System.Text.Encoding.Unicode.GetBytes(ChecksumTypes.ChainingModeEcb);
}
else if (mode == CipherMode.CFB) {
chainingMode = System.Text.Encoding.Unicode.GetBytes(ChecksumTypes.ChainingModeCfb);
}
else if (mode == CtrMode) {
// Counter mode runs the provider in ECB: the provider only encrypts counter blocks, and
// ProcessCounter XORs that keystream with the data.
chainingMode = System.Text.Encoding.Unicode.GetBytes(ChecksumTypes.ChainingModeEcb);
}
else {
throw new SshException(1001, "Invalid cipher mode.");
}

ChecksumTypes.SetProperty(algorithmHandle, ChecksumTypes.ChainingModeProperty, chainingMode);

if (mode == CipherMode.CFB) {
// The feedback size arrives in bits; for example 8 gives a 1-byte segment and 128 gives a full
// 16-byte block.
blockSize = feedbackSize / 8;
byte[] blockLengthBytes = BitConverter.GetBytes(blockSize);
status = ChecksumTypes.SetAlgorithmProperty(algorithmHandle, ChecksumTypes.MessageBlockLengthProperty, blockLengthBytes, 0);
// This one status is fatal only for a 16-byte segment; with any other segment size it is passed
// over and setup continues.
if (status == -1073741637) {
if (blockSize == AesBlockSize) {
throw new SshException(1001, "CFB 128 cipher mode is not supported.");
}
}
else if (status != 0) {
throw new SshException(1001, "Failed to set cipher mode. Error code: " + status.ToString());
}
}
else {
blockSize = AesBlockSize;
}
// Runs after the chaining mode and segment length are set and before the object length is read for
// key import.
PrepareProvider();

// The provider reports how many bytes its key object needs; that many bytes are allocated
// unmanaged, handed to ImportKey and held in keyObject.
var objectLength = BitConverter.ToInt32(ChecksumTypes.GetProperty(algorithmHandle, ChecksumTypes.ObjectLengthProperty), 0);
keyObject = System.Runtime.InteropServices.Marshal.AllocHGlobal(objectLength);
// Blob layout: the magic, a 4-byte field whose first byte is 1, the key length as 4 bytes in
// BitConverter's machine order, then the key. A 32-byte key therefore gives the magic length plus
// 40 bytes.
byte[] keyBlob = new byte[ChecksumTypes.KeyDataBlobMagic.Length + 4 + 4 + key.Length];
var position = 0;
CollectionHelper.CopyBytes(ChecksumTypes.KeyDataBlobMagic, 0, keyBlob, position, ChecksumTypes.KeyDataBlobMagic.Length);
position += ChecksumTypes.KeyDataBlobMagic.Length;
keyBlob[position] = 1;
// Skips the remaining three bytes of the field, which stay zero in the new array.
position += 4;
CollectionHelper.CopyBytes(BitConverter.GetBytes(key.Length), 0, keyBlob, position, 4);
position += 4;
CollectionHelper.CopyBytes(key, 0, keyBlob, position, key.Length);
status = (int)ChecksumTypes.ImportKey(algorithmHandle, IntPtr.Zero, ChecksumTypes.KeyDataBlob, out keyHandle, keyObject, objectLength, keyBlob, keyBlob.Length, 0);
if (status != 0) {
throw new SshException(1004, "Cannot import key. Error code: " + status.ToString());
}
}

/// <summary>
/// XTS setup with the default 512-byte data unit.
/// </summary>
public void InitializeXts(byte[] key) {
InitializeKeyMaterial(key, DefaultMessageBlockLength);
}

/// <summary>
/// Builds XTS key state for the current direction: one native XTS-AES key, or two AES-ECB keys for
/// the emulation. SetDirection also calls it, so xtsKey must already be set when it runs that way.
/// </summary>
public void InitializeKeyMaterial(byte[] key, int blockLength)
 {
            // Comes first because this method can run again on an instance that is already set up
            // (through SetDirection), and the handle fields are overwritten below.
            ReleaseResources(false);
xtsKey = StringHelper.CloneBytes(key);
cipherMode = XtsMode;
messageBlockLength = blockLength;
if (UseNativeXts()) {
if (ChecksumTypes.OpenAlgorithmProvider(out algorithmHandle, "XTS-AES", null, 0) != 0) {
throw new SshException(1003, "Cannot open XTS-AES algorithm provider.");
}
// The native provider takes the whole key at once, data and tweak halves together.
if (ChecksumTypes.GenerateSymmetricKey(algorithmHandle, out keyHandle, null, 0, key, key.Length, 0) != 0) {
throw new SshException(1004, "Failed to generate symmetric key.");
}
// On this path the data-unit length is a property of the key, which is why SetMessageBlockLength
// must update the key as well.
var lengthBytes = BitConverter.GetBytes(blockLength);
if (ChecksumTypes.SetKeyProperty(keyHandle, ChecksumTypes.MessageBlockLengthProperty, lengthBytes, lengthBytes.Length, 0) != 0) {
throw new SshException(1005, "Failed to set MessageBlockLength property.");
}
}
else {
// The emulation splits the key in halves: the first encrypts data and the second encrypts tweak
// numbers. A 64-byte key gives two 32-byte AES keys.
byte[] dataKey = StringHelper.SubArray(key, 0, key.Length / 2);
byte[] tweakKey = StringHelper.SubArray(key, key.Length / 2, key.Length / 2);
int status = ChecksumTypes.OpenAlgorithmProvider(out algorithmHandle, "AES", null, 0);
if (status != 0) {
throw new SshException(1003, "Cannot open AES algorithm provider.");
}
// Both halves run AES in plain ECB; the XTS chaining is done by hand in ProcessEmulatedXts.
ChecksumTypes.SetProperty(algorithmHandle, ChecksumTypes.ChainingModeProperty, System.Text.Encoding.Unicode.GetBytes(ChecksumTypes.ChainingModeEcb));
int objectLength = System.BitConverter.ToInt32(ChecksumTypes.GetProperty(algorithmHandle, ChecksumTypes.ObjectLengthProperty), 0);
keyObject = System.Runtime.InteropServices.Marshal.AllocHGlobal(objectLength);
ByteAccumulator dataBlob = new ByteAccumulator();
dataBlob.Append(ChecksumTypes.KeyDataBlobMagic);
// Same blob layout as in Configure, built with ByteAccumulator.
dataBlob.Append(new byte[] { 1, 0, 0, 0});
dataBlob.AppendRange(BitConverter.GetBytes(dataKey.Length), 0, 4);
dataBlob.AppendRange(dataKey, 0, dataKey.Length);
status = (int)ChecksumTypes.ImportKey(algorithmHandle, IntPtr.Zero, ChecksumTypes.KeyDataBlob, out keyHandle, keyObject, objectLength, dataBlob.GetBuffer(), dataBlob.GetLength(), 0);
if (status != 0) {
throw new SshException(1004, "Cannot import key. Error code: " + status.ToString());
}
// The tweak key gets its own unmanaged object of the same size and is imported into the same
// provider.
tweakKeyObject = System.Runtime.InteropServices.Marshal.AllocHGlobal(objectLength);
ByteAccumulator tweakBlob = new ByteAccumulator();
tweakBlob.Append(ChecksumTypes.KeyDataBlobMagic);
tweakBlob.Append(new byte[] { 1, 0, 0, 0});
tweakBlob.AppendRange(BitConverter.GetBytes(tweakKey.Length), 0, 4);
tweakBlob.AppendRange(tweakKey, 0, tweakKey.Length);
status = (int)ChecksumTypes.ImportKey(algorithmHandle, IntPtr.Zero, ChecksumTypes.KeyDataBlob, out tweakKeyHandle, tweakKeyObject, objectLength, tweakBlob.GetBuffer(), tweakBlob.GetLength(), 0);
if (status != 0) {
throw new SshException(1004, "Cannot import key. Error code: " + status.ToString());
}
}
}

public CipherMode GetCipherMode()
 {
return cipherMode;
}

public PaddingMode GetPaddingMode()
 {
return paddingMode;
}

public int GetBlockSize()
 {
return blockSize;
}

/// <summary>
/// Encrypts inputCount bytes into output at outputOffset and returns the bytes written. Non-final
/// calls need whole blocks. A final call with padding appends one padded 16-byte block, so output
/// needs room for it.
/// </summary>
public int EncryptBlocks(byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset, bool final)
 {
// XTS ignores padding and uses streamOffset as the starting data unit.
if (cipherMode == XtsMode) {
return ProcessXtsBlocks(input, inputOffset, inputCount, output, outputOffset, streamOffset, true, final);
}
var isCounter = (cipherMode == CtrMode);
// Unpadded counter mode is a pure stream: any length is accepted and there is no final step.
if (isCounter && (paddingMode == PaddingMode.None)) {
return ProcessCounter(input, inputOffset, inputCount, output, outputOffset);
}
int status = 0;
int remainder;
// With no padding the remainder is taken against the segment size, so a 1-byte CFB block takes any length.
if (paddingMode == PaddingMode.None) {
remainder = inputCount % blockSize;
} else {
remainder = inputCount % AesBlockSize;
}
if (final) {
if ((remainder > 0) && (paddingMode == PaddingMode.None) && !isCounter) {
throw new SshException(1002, "Length is not a multiple of InputBlockSize and Padding is set to None.");
}
// Needs room for the whole blocks plus one padded block; inputCount 20 with remainder 4 needs 20 +
// 16 - 4 = 32 bytes.
if ((paddingMode != PaddingMode.None) && ((output.Length - outputOffset) < (inputCount + blockSize - remainder))) {
throw new SshException(1005, "The output buffer is too small.");
}
}
else {
// Partial blocks are accepted only on the final call, where padding completes them.
if (remainder > 0) {
throw new SshException(1005, "Length must be a multiple of InputBlockSize.");
}
}
var total = 0;
int processed = 0;
// Only whole blocks go through the loop; the remainder waits for the padding step. Input shorter
// than one block gives chunkLength 0, and the loop is skipped.
int chunkLength = inputCount - remainder;
byte[] inputChunk = input;
byte[] outputChunk = output;
// Each pass resends everything not yet done, and both offsets advance by the count the provider
// reports as processed.
while (chunkLength > total) {
chunkLength = inputCount - remainder - total;
if (isCounter) {
processed = ProcessCounter(input, inputOffset, chunkLength, output, outputOffset);
}
else {
// The provider call takes arrays from index 0, so data at an offset is first copied into a fresh
// array; with offset 0 the caller's array is passed as is, with chunkLength as the count.
if (inputOffset > 0) {
inputChunk = new byte[chunkLength];
Array.Copy(input, inputOffset, inputChunk, 0, inputChunk.Length);
}
// The same applies to output: a temporary array receives the result, which is then copied to
// outputOffset.
if (outputOffset > 0) {
outputChunk = new byte[chunkLength];
}
status = ChecksumTypes.Encrypt(keyHandle, inputChunk, chunkLength, IntPtr.Zero, ivBuffer, ivLength, outputChunk, outputChunk.Length, out processed, 0);
if (status != 0) {
throw new SshException(1005, "Encrypt Error: " + status.ToString());
}
if (outputOffset > 0) {
Array.Copy(outputChunk, 0, output, outputOffset, processed);
}
}
total += processed;
inputOffset += processed;
outputOffset += processed;
}
// The leftover bytes plus padding form exactly one 16-byte block. Remainder 4 gets 12 padding
// bytes, and remainder 0 gets a whole block of padding.
if (final && (paddingMode != PaddingMode.None)) {
inputChunk = new byte[AesBlockSize];
Array.Copy(input, inputOffset, inputChunk, 0, remainder);
PaddingHelper.AddPadding(inputChunk, remainder, (AesBlockSize - remainder), paddingMode);
if (isCounter) {
// Counter mode encrypts the padded block by XOR in place, continuing the same keystream.
processed = ProcessCounter(inputChunk, 0, inputChunk.Length, inputChunk, 0);
}
else {
status = ChecksumTypes.Encrypt(keyHandle, inputChunk, inputChunk.Length, IntPtr.Zero, ivBuffer, ivLength, inputChunk, inputChunk.Length, out processed, 0);
if (status != 0) {
throw new SshException(1005, "Encrypt Error: " + status.ToString());
}
}
Array.Copy(inputChunk, 0, output, outputOffset, processed);
total += processed;
}
return total;
}

/// <summary>
/// Decrypts whole blocks into output at outputOffset, strips padding on the final call and returns
/// the bytes left. Unlike EncryptBlocks, it needs the input length to be a multiple of blockSize
/// even on the final call.
/// </summary>
public int DecryptBlocks(byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset, bool final)
 {
if (cipherMode == XtsMode) {
return ProcessXtsBlocks(input, inputOffset, inputCount, output, outputOffset, streamOffset, false, final);
}
// Empty input returns before any length or buffer check.
if (inputCount == 0) {
return 0;
}
var isCounter = (cipherMode == CtrMode);
if (isCounter && (paddingMode == PaddingMode.None)) {
return ProcessCounter(input, inputOffset, inputCount, output, outputOffset);
}
int status = 0;
// Output for a final call must hold at least one block.
if (final && ((output.Length - outputOffset) < blockSize)) {
throw new SshException(1005, "The output buffer is too small.");
}
if ((inputCount % blockSize) > 0) {
throw new SshException(1005, "Length must be a multiple of InputBlockSize.");
}
var total = 0;
int processed = 0;
int chunkLength = inputCount;
byte[] inputChunk = input;
byte[] outputChunk = output;
while (chunkLength > total) {
chunkLength = inputCount - total;
if (isCounter) {
// The output position is outputOffset + total; outputOffset itself is not advanced, unlike in
// EncryptBlocks.
processed = ProcessCounter(input, inputOffset, chunkLength, output, outputOffset + total);
}
else {
if (inputOffset > 0) {
inputChunk = new byte[chunkLength];
Array.Copy(input, inputOffset, inputChunk, 0, inputChunk.Length);
}
if (outputOffset > 0) {
outputChunk = new byte[chunkLength];
}
status = ChecksumTypes.Decrypt(keyHandle, inputChunk, chunkLength, IntPtr.Zero, ivBuffer, ivLength, outputChunk, outputChunk.Length, out processed, 0);
if (status != 0) {
throw new SshException(1005, "Decrypt Error: " + status.ToString());
}
if (outputOffset > 0) {
Array.Copy(outputChunk, 0, output, outputOffset + total, processed);
}
}
total += processed;
inputOffset += processed;
}
// Padding is removed from everything decrypted in this call, and the result is moved back to
// outputOffset; 32 bytes ending in 12 padding bytes return 20.
if (final && (paddingMode != PaddingMode.None)) {
outputChunk = PaddingHelper.RemovePadding(output, outputOffset, total, paddingMode);
Array.Copy(outputChunk, 0, output, outputOffset, outputChunk.Length);
total = outputChunk.Length;
}
return total;
}

/// <summary>
/// Counter-mode XOR over count bytes; returns count. The keystream state survives between calls, so
/// splitting a stream at any byte gives the same output as one call. From position 0 with count 20,
/// the first pass uses all 16 bytes and steps the counter, and the second encrypts a new block,
/// uses 4 bytes and leaves counterPosition at 4.
/// </summary>
private int ProcessCounter(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
 {
var total = 0;
while (count > 0) {
if (counterPosition == 0) {
int encrypted = 0;
// The current counter is encrypted with ECB and no IV into counterBlock; ivBuffer itself remains
// the counter.
Array.Copy(ivBuffer, 0, counterBlock, 0, AesBlockSize);
int status = ChecksumTypes.Encrypt(keyHandle, counterBlock, AesBlockSize, IntPtr.Zero, null, 0, counterBlock, AesBlockSize, out encrypted, 0);
if (status != 0) {
throw new SshException(1005, "ProcessCTR Error: " + status.ToString());
}
}
var start = (counterPosition);
var available = (AesBlockSize - start);
// Enough keystream is left, so only count bytes are consumed and the resume point is recorded.
if (available > count) {
available = count;
counterPosition += available;
}
else {
// The block is used up, an exact fit included: the counter steps and the position resets so that
// the next pass generates a fresh block. The XOR below still reads the old keystream from
// counterBlock.
IncrementCounter(ivBuffer, 1);
counterPosition = 0;
}
for (int i = start; i < (start + available); i++) {
output[outputOffset++] = (byte)(counterBlock[i] ^ input[inputOffset++]);
}
count -= available;
total += available;
}
return total;
}

/// <summary>
/// Adds amount to counter as a big-endian number, wrapping to zero once every byte has been 0xFF.
/// </summary>
private void IncrementCounter(byte[] counter, int amount)
 {
// Fast path: trailing 0xFF bytes become 0 and the first lower byte is raised by one, so ..12 FF
// becomes ..13 00.
if (amount == 1) {
for (int i = (counter.Length - 1); i >= 0; i--) {
if ((counter[i] & 0xff) == 0xff) {
counter[i] = 0;
}
else {
counter[i] = (byte)(counter[i] + 1);
break;
}
}
}
else {
// Adds amount one byte at a time from the end and carries by incrementing what is left of amount;
// adding 0x1FF to 00 01 gives 02 00.
for (int i = (counter.Length - 1); i >= 0; i--) {
int addend = (amount & 0xff);
amount >>= 8;
int current = counter[i];
if (current + addend > 0xff) {
counter[i] = (byte)((current + addend) & 0xff);
amount++;
}
else {
counter[i] = (byte)(counter[i] + addend);
if (amount == 0) {
break;
}
}
}
}
}

/// <summary>
/// Sets the data-unit number for the next XTS call made through EncryptBlocks or DecryptBlocks.
/// </summary>
public void SetStreamOffset(long offset)
 {
streamOffset = offset;
}

/// <summary>
/// On the emulated path this only changes how often a new tweak is made; on the native path the key
/// property must change too.
/// </summary>
public void SetMessageBlockLength(int length)
 {
messageBlockLength = length;
if (UseNativeXts()) {
var lengthBytes = BitConverter.GetBytes(length);
if (ChecksumTypes.SetKeyProperty(keyHandle, ChecksumTypes.MessageBlockLengthProperty, lengthBytes, lengthBytes.Length, 0) != 0) {
throw new SshException(1005, "Failed to set MessageBlockLength property.");
}
}
}

/// <summary>
/// Rebuilds the key state because UseNativeXts depends on direction: choosing decrypt moves to the
/// emulated two-key path. It needs xtsKey from an earlier InitializeKeyMaterial.
/// </summary>
public void SetDirection(bool encrypt)
 {
direction = encrypt ? DirectionEncrypt : DirectionDecrypt;
InitializeKeyMaterial(xtsKey, messageBlockLength);
}

/// <summary>
/// Native XTS needs the static switch and a direction other than decrypt, so a fresh instance,
/// whose direction is none, uses native XTS when it is supported.
/// </summary>
private bool UseNativeXts()
 {
return XtsSupported && (direction != DirectionDecrypt);
}

/// <summary>
/// Runs XTS over one buffer starting at data unit sector, then advances streamOffset by the whole
/// data units processed. final reaches only the emulation, as permission for a partial last block.
/// </summary>
public int ProcessXtsBlocks(byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset, long sector, bool encrypt, bool final)
 {
if (inputCount == 0) {
return 0;
}
// At least one full block is required; inputs of 1 to 15 bytes are rejected.
if (inputCount < AesBlockSize) {
throw new SshException(1005, "Invalid Input.");
}
int processed = 0;
byte[] source = input;
byte[] target = output;
// Both XTS routines work on whole arrays, so a slice is copied into an array of exactly inputCount
// bytes.
if ((inputOffset > 0) || (inputCount != input.Length)) {
source = new byte[inputCount];
Array.Copy(input, inputOffset, source, 0, source.Length);
}
if (outputOffset > 0) {
target = new byte[inputCount];
}
if (UseNativeXts()) {
ProcessNativeXts(source, target, sector, encrypt, out processed);
}
else {
ProcessEmulatedXts(source, target, sector, encrypt, final, out processed);
}
if (outputOffset > 0) {
Array.Copy(target, 0, output, outputOffset, inputCount);
}
// Counts only whole data units: 2048 bytes at 512 adds 4, while 700 bytes adds 1.
streamOffset += processed / messageBlockLength;
return processed;
}

/// <summary>
/// Processes the whole array at the given sector, allows a partial last block and leaves
/// streamOffset unchanged.
/// </summary>
public void EncryptInPlace(byte[] data, long sector)
 {
int processed = 0;
if (UseNativeXts()) {
ProcessNativeXts(data, data, sector, true, out processed);
}
else {
ProcessEmulatedXts(data, data, sector, true, true, out processed);
}
}

/// <summary>
/// Inverse of EncryptInPlace, with the same sector handling.
/// </summary>
public void DecryptInPlace(byte[] data, long sector)
 {
int processed = 0;
if (UseNativeXts()) {
ProcessNativeXts(data, data, sector, false, out processed);
}
else {
ProcessEmulatedXts(data, data, sector, false, true, out processed);
}
}

/// <summary>
/// The sector number, as 8 bytes in BitConverter order, goes to the provider as its IV, and the
/// whole input array is processed in one call.
/// </summary>
private void ProcessNativeXts(byte[] input, byte[] output, long sector, bool encrypt, out int processed)
 {
byte[] tweakBytes = BitConverter.GetBytes(sector);
int status;
if (encrypt) {
status = ChecksumTypes.Encrypt(keyHandle, input, input.Length, IntPtr.Zero, tweakBytes, tweakBytes.Length, output, input.Length, out processed, 0);
}
else {
status = ChecksumTypes.Decrypt(keyHandle, input, input.Length, IntPtr.Zero, tweakBytes, tweakBytes.Length, output, input.Length, out processed, 0);
}
if (status != 0) {
throw new SshException(1005, "Encrypt Error: " + status.ToString());
}
}

/// <summary>
/// Builds XTS from ECB calls. Tweaks for every block are computed first, then the full blocks go
/// through XOR-tweak, one batched AES call and XOR-tweak again. A trailing partial block brings in
/// ciphertext stealing over the last full block and the tail; processed returns the total bytes
/// handled.
/// </summary>
private void ProcessEmulatedXts(byte[] input, byte[] output, long sector, bool encrypt, bool allowPartial, out int processed)
 {
var tweakNumber = sector;
int status = 0;
var total = 0;
int blockCount = (input.Length / AesBlockSize);
int tailLength = (input.Length % AesBlockSize);
if ((tailLength > 0) && !allowPartial) {
throw new SshException(1005, "Length is not a multiple of InputBlockSize.");
}
// With a tail, the last complete block is held back for ciphertext stealing; 40 bytes give
// blockCount 2, tailLength 8 and fullBlocks 1.
int fullBlocks = tailLength == 0 ? blockCount : (blockCount - 1);
byte[] tweak = new byte[AesBlockSize];
// Leaves room for one tweak per block, with a partial block rounded up; 40 bytes give 48 bytes, or
// three tweaks.
byte[] tweaks = new byte[((input.Length + AesBlockSize - 1) / AesBlockSize) * AesBlockSize];
int index = 0;
// Runs at least once. Every messageBlockLength / 16 blocks, a new tweak is made from the next
// tweak number. With 512 that is every 32 blocks, so 1024 bytes at sector 5 use units 5 and 6. In
// between, each block's tweak comes from MultiplyTweak on the previous one.
while (index < blockCount || index == 0) {
if ((index % (messageBlockLength / AesBlockSize)) == 0) {
Array.Clear(tweak, 0, AesBlockSize);
// The tweak number fills the first 8 bytes in WriteLong's byte order, and the rest stays zero from
// the clear; the block is then encrypted with the tweak key.
StringHelper.WriteLong(tweakNumber++, tweak, 0, 8);
status = ChecksumTypes.Encrypt(tweakKeyHandle, tweak, tweak.Length, IntPtr.Zero, null, 0, tweak, tweak.Length, out processed, 0);
if (status != 0) {
throw new SshException(1005, "Encrypt Error: " + status.ToString());
}
}
Array.Copy(tweak, 0, tweaks, index * AesBlockSize, AesBlockSize);
MultiplyTweak(tweak);
index++;
}
// After the loop, index equals blockCount, so this stores one extra tweak for the position after
// the last full block, for use in stealing.
if (tailLength > 0) {
Array.Copy(tweak, 0, tweaks, index * AesBlockSize, AesBlockSize);
}
index = 0;
while (index < fullBlocks) {
var offset = (index * AesBlockSize);
XorBlock(input, offset, tweaks, offset, output, offset);
index++;
}
// All full blocks go to the provider in a single ECB call, in place in output.
if (encrypt) {
status = ChecksumTypes.Encrypt(keyHandle, output, fullBlocks * AesBlockSize, IntPtr.Zero, null, 0, output, fullBlocks * AesBlockSize, out processed, 0);
}
else {
status = ChecksumTypes.Decrypt(keyHandle, output, fullBlocks * AesBlockSize, IntPtr.Zero, null, 0, output, fullBlocks * AesBlockSize, out processed, 0);
}
if (status != 0) {
throw new SshException(1005, "Encrypt Error: " + status.ToString());
}
total += processed;
index = 0;
while (index < fullBlocks) {
var offset = (index * AesBlockSize);
XorBlock(output, offset, tweaks, offset, output, offset);
index++;
}
if (tailLength != 0) {
byte[] secondTweak = new byte[AesBlockSize];
byte[] firstTweak = new byte[AesBlockSize];
// Encryption uses the held-back block's own tweak first and the next tweak for the final pass;
// decryption swaps them.
if (encrypt) {
Array.Copy(tweaks, fullBlocks * AesBlockSize, firstTweak, 0, AesBlockSize);
Array.Copy(tweaks, ((fullBlocks + 1) * AesBlockSize), secondTweak, 0, AesBlockSize);
}
else {
Array.Copy(tweaks, ((fullBlocks + 1) * AesBlockSize), firstTweak, 0, AesBlockSize);
Array.Copy(tweaks, fullBlocks * AesBlockSize, secondTweak, 0, AesBlockSize);
}
byte[] block = new byte[AesBlockSize];
// First pass: the held-back full block goes through XOR-tweak, AES and XOR-tweak and is written at
// its own position.
XorBlock(input, fullBlocks * AesBlockSize, firstTweak, 0, output, fullBlocks * AesBlockSize);
Array.Copy(output, fullBlocks * AesBlockSize, block, 0, AesBlockSize);
if (encrypt) {
status = ChecksumTypes.Encrypt(keyHandle, block, AesBlockSize, IntPtr.Zero, null, 0, block, block.Length, out processed, 0);
}
else {
status = ChecksumTypes.Decrypt(keyHandle, block, AesBlockSize, IntPtr.Zero, null, 0, block, block.Length, out processed, 0);
}
if (status != 0) {
throw new SshException(1005, "Encrypt Error: " + status.ToString());
}
total += processed;
XorBlock(block, 0, firstTweak, 0, output, fullBlocks * AesBlockSize);
// finalBlock reuses the block array, which is free once its result has been written to output.
byte[] finalBlock = block;
index = 0;
// Tail bytes of input enter finalBlock, while the matching leading bytes of the first-pass result
// move to the tail position and become the short last output block.
while (index < tailLength) {
finalBlock[index] = input[index + ((fullBlocks + 1) * AesBlockSize)];
output[index + ((fullBlocks + 1) * AesBlockSize)] = output[index + fullBlocks * AesBlockSize];
index++;
}
// The rest of finalBlock comes from the first-pass result, filling it to 16 bytes.
index = tailLength;
while (index < AesBlockSize) {
finalBlock[index] = output[index + fullBlocks * AesBlockSize];
index++;
}
// Second pass with secondTweak; its result overwrites the held-back block's slot.
XorBlock(finalBlock, 0, secondTweak, 0, finalBlock, 0);
if (encrypt) {
status = ChecksumTypes.Encrypt(keyHandle, finalBlock, AesBlockSize, IntPtr.Zero, null, 0, finalBlock, AesBlockSize, out processed, 0);
}
else {
status = ChecksumTypes.Decrypt(keyHandle, finalBlock, AesBlockSize, IntPtr.Zero, null, 0, finalBlock, AesBlockSize, out processed, 0);
}
if (status != 0) {
throw new SshException(1005, "Encrypt Error: " + status.ToString());
}
// The total is the batch bytes plus 16 for the held block plus the tail; 40 bytes give 16 + 16 +
// 8.
total += tailLength;
XorBlock(finalBlock, 0, secondTweak, 0, output, fullBlocks * AesBlockSize);
}
processed = total;
}

/// <summary>
/// XORs exactly 16 bytes. result may be the same array at the same offset as left, since each byte
/// is read before it is written.
/// </summary>
private static void XorBlock(byte[] left, int leftOffset, byte[] right, int rightOffset, byte[] result, int resultOffset)
 {
result[resultOffset] = ((byte)(left[leftOffset] ^ right[rightOffset]));
result[1 + resultOffset] = ((byte)(left[1 + leftOffset] ^ right[1 + rightOffset]));
result[2 + resultOffset] = ((byte)(left[2 + leftOffset] ^ right[2 + rightOffset]));
result[3 + resultOffset] = ((byte)(left[3 + leftOffset] ^ right[3 + rightOffset]));
result[4 + resultOffset] = ((byte)(left[4 + leftOffset] ^ right[4 + rightOffset]));
result[5 + resultOffset] = ((byte)(left[5 + leftOffset] ^ right[5 + rightOffset]));
result[6 + resultOffset] = ((byte)(left[6 + leftOffset] ^ right[6 + rightOffset]));
result[7 + resultOffset] = ((byte)(left[7 + leftOffset] ^ right[7 + rightOffset]));
result[8 + resultOffset] = ((byte)(left[8 + leftOffset] ^ right[8 + rightOffset]));
result[9 + resultOffset] = ((byte)(left[9 + leftOffset] ^ right[9 + rightOffset]));
result[10 + resultOffset] = ((byte)(left[10 + leftOffset] ^ right[10 + rightOffset]));
result[11 + resultOffset] = ((byte)(left[11 + leftOffset] ^ right[11 + rightOffset]));
result[12 + resultOffset] = ((byte)(left[12 + leftOffset] ^ right[12 + rightOffset]));
result[13 + resultOffset] = ((byte)(left[13 + leftOffset] ^ right[13 + rightOffset]));
result[14 + resultOffset] = ((byte)(left[14 + leftOffset] ^ right[14 + rightOffset]));
result[15 + resultOffset] = ((byte)(left[15 + leftOffset] ^ right[15 + rightOffset]));
}

/// <summary>
/// Steps the tweak to the next block's value; the result is read back from tweak itself, because
/// nothing is returned.
/// </summary>
private void MultiplyTweak(byte[] tweak)
 {
SystemCrypto.Mul2(tweak);
}

/// <summary>
/// Frees resources through ReleaseResources(true) and suppresses finalization, so the finalizer
/// path does not also run.
/// </summary>
public void Dispose()
 {
ReleaseResources(true);
System.GC.SuppressFinalize(this);
}
}
}
