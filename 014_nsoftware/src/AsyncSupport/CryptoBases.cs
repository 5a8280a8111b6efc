using System;
using System.Security.Cryptography;
using AeadCiphers;

namespace FileTransfer
{
	/// <summary>
	/// The async half's authenticated-cipher base: the sync half's AeadAlgorithmBase, creating the
	/// async IEncryptionTransform. The ciphers override either CreateEncryptor/CreateDecryptor with
	/// associated data or CreateEncryptorWithAad/CreateDecryptorWithTag; each pair leads to the
	/// other.
	/// </summary>
	internal abstract partial class AeadCipherBase : AeadAlgorithmBase
	{

		public new virtual IEncryptionTransform CreateEncryptor(byte[] key, byte[] iv, byte[] aad) { return CreateEncryptorWithAad(key, iv, aad); }
		public new virtual IEncryptionTransform CreateDecryptor(byte[] key, byte[] iv, byte[] aad, byte[] tag) { return CreateDecryptorWithTag(key, iv, aad, tag); }
		public virtual IEncryptionTransform CreateEncryptorWithAad(byte[] key, byte[] iv, byte[] aad) { return CreateEncryptor(key, iv, aad); }
		public virtual IEncryptionTransform CreateDecryptorWithTag(byte[] key, byte[] iv, byte[] aad, byte[] tag) { return CreateDecryptor(key, iv, aad, tag); }

		public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV) { return CreateEncryptor(rgbKey, rgbIV, GetAssociatedData()); }
		public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV) { return CreateDecryptor(rgbKey, rgbIV, GetAssociatedData(), GetExpectedTag()); }
	}

	/// <summary>
	/// The async half's encrypting block-mode transform: the sync half's BlockModeTransform. The
	/// block primitive, which works on chainBlock (the chain block) in place, goes by several names in
	/// the ciphers (EncryptBlock, DecryptBlock, ProcessEncryptBlock, ResetState, FinalizeBlock),
	/// each leading to the next, so a cipher overrides any one of them; ProcessBlock is
	/// the direct path and ProcessChunk the associated-data call.
	/// </summary>
	internal abstract partial class CipherEncryptorBase : BlockModeTransform
	{
		protected CipherEncryptorBase(byte[] iv, int inputSize, int outputSize, CipherMode cipherMode, PaddingMode paddingMode, int feedback)
			: base(iv, inputSize, outputSize, cipherMode, paddingMode, feedback)
		{
		}

		protected override void ComputeKeystream() { EncryptBlock(); }
		protected virtual void EncryptBlock() { DecryptBlock(); }
		protected virtual void DecryptBlock() { ProcessEncryptBlock(); }
		protected virtual void ProcessEncryptBlock() { ResetState(); }
		protected virtual void ResetState() { FinalizeBlock(); }
		protected virtual void FinalizeBlock() { }

		protected override void ProcessDirect(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			ProcessBlock(input, inputOffset, count, output, outputOffset);
		}

		protected virtual void ProcessBlock(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			base.ProcessDirect(input, inputOffset, count, output, outputOffset);
		}

		public override void ProcessAdditionalData(byte[] iv, byte[] aad, int tagLength) { ProcessChunk(iv, aad, tagLength); }
		public virtual void ProcessChunk(byte[] iv, byte[] aad, int tagLength) { }
		public virtual void Reinitialize(byte[] iv, byte[] aad, int tagBits) { }
	}

	/// <summary>
	/// The async half's decrypting block-mode transform: the sync half's CngDecryptorBase, with
	/// the same names as CipherEncryptorBase (DecryptBlock, EncryptBlock, ProcessDecryptBlock,
	/// ResetState, FinalizeBlock for the block primitive).
	/// </summary>
	internal abstract partial class CipherDecryptorBase : CngDecryptorBase
	{
		protected CipherDecryptorBase(byte[] iv, int inputSize, int outputSize, CipherMode cipherMode, PaddingMode paddingMode, int feedback)
			: base(iv, inputSize, outputSize, cipherMode, paddingMode, feedback)
		{
		}

		protected override void DecryptBlock() { EncryptBlock(); }
		protected virtual void EncryptBlock() { ProcessDecryptBlock(); }
		protected virtual void ProcessDecryptBlock() { ResetState(); }
		protected virtual void ResetState() { FinalizeBlock(); }
		protected virtual void FinalizeBlock() { }

		protected override void ProcessDirect(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			ProcessBlock(input, inputOffset, count, output, outputOffset);
		}

		protected virtual void ProcessBlock(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			base.ProcessDirect(input, inputOffset, count, output, outputOffset);
		}

		public override void ProcessBlock(byte[] nonce, byte[] aad, byte[] tag, int tagSize) { ProcessChunk(nonce, aad, tag, tagSize); }
		public virtual void ProcessChunk(byte[] iv, byte[] aad, byte[] tag, int tagLength) { }
		public virtual void Reinitialize(byte[] iv, byte[] aad, byte[] tag, int tagBits) { }
	}
}

namespace FileTransfer
{
	/// <summary>
	/// The async half's symmetric-algorithm base: the sync half's SymmetricAlgorithmBase, where
	/// GenerateIv is the IV generator's name.
	/// </summary>
	internal abstract partial class ICipherCore : SymmetricAlgorithmBase
	{
		public override void GenerateIVCore() { GenerateIv(); }
		public virtual void GenerateIv() { base.GenerateIVCore(); }
	}

	/// <summary>
	/// The async half's Keccak sponge: the sync half's SpongeAlgorithm. RateBytes is the rate in bytes,
	/// PendingInput/PendingLength the pending input and its length, Lanes the lane state, AbsorbBlock the absorb step, and
	/// SqueezeOutput the hash's final step.
	/// </summary>
	internal abstract class SpongeHashAlgorithm : SpongeAlgorithm
	{

		protected override byte[] HashFinal() { return SqueezeOutput(); }
		protected abstract byte[] SqueezeOutput();
	}
}

namespace FileTransfer
{
	/// <summary>
	/// The async half's DER reader/writer: the sync half's DerEncoder. (A FileTransfer class, not a
	/// global alias, so System.Formats.Asn1.AsnWriter keeps its meaning elsewhere.)
	/// </summary>
	internal partial class AsnWriter : DerEncoder
	{
		private readonly byte[] source;

		public AsnWriter() { }
		public AsnWriter(byte[] data) : base(data) { source = data; }

		/// <summary>The mechanism OID of the GSS-API token the reader was made over.</summary>
		public string GetMechanismOid() { return new GssApiToken(source).GetMechanismOid(); }
	}
}

namespace FileTransfer
{
	/// <summary>DSA private-key parameters in the async half's order: x, p, g, q.</summary>
	internal class DsaKeyParameters2 : DsaKeyParameters
	{
		public DsaKeyParameters2(BigNumber x, BigNumber p, BigNumber g, BigNumber q) : base(x, p, q, g) { }
	}
}
