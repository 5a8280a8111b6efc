/*
 * Builds 64-bit-block cipher transforms that Rc2Core does the block work for. Rc2Provider sets the
 * key and block size limits and defaults, then hands out transforms built from the current mode,
 * padding and feedback size. Each transform expands its key once, in its constructor, into its own
 * tables. The base class then calls the per-block override on chainBlock.
 */
using System.Security;
using System.Security.Cryptography;

namespace FileTransfer
{
    internal class Rc2Provider : ICipherCore
    {
      internal const int KeyTableWords = 16;

      // public constructors

      public Rc2Provider() {
        // The minimum key size depends on LicenseChecker._SDF: it is 40 bits when set and 112
        // otherwise. Either way the range runs up to 128 bits in 8-bit steps.
        LegalKeySizesValue = new KeySizes[] { new KeySizes(LicenseChecker._SDF ? 40 : 112, 128, 8) };
        // The block size is fixed at 64 bits, which matches the 8-byte block passed to both
        // transform base constructors.
        LegalBlockSizesValue = new KeySizes[] { new KeySizes(64, 64, 0) };
        BlockSizeValue = 64;
        FeedbackSizeValue = 64;
        KeySizeValue = 128;
        ModeValue = CipherMode.CBC;
        PaddingValue = PaddingMode.None;
      }

      // public methods

      public override ICryptoTransform CreateEncryptor(byte[] e, byte[] o) {
        // Despite the names, Rc2Decryptor is the encrypting transform and Rc2Encryptor the decrypting one.
        CipherEncryptorBase o3 = new Rc2Decryptor(e, o, ModeValue, PaddingValue, FeedbackSizeValue);
        return o3;
      }

      public override ICryptoTransform CreateDecryptor(byte[] e, byte[] o) {
        CipherDecryptorBase o3 = new Rc2Encryptor(e, o, ModeValue, PaddingValue, FeedbackSizeValue);
        return o3;
      }

      public override void GenerateKey() {
        // The key length comes from the current key size, so the default of 128 bits gives 16
        // random bytes.
        SetKey(RandomBytes.GetBytes((int)(KeySizeValue / 8)));
      }

      public override void GenerateIV() {
        // The IV is one block long: 64 / 8 = 8 bytes.
        SetIV(RandomBytes.GetBytes((int)(BlockSizeValue / 8)));
      }

      public override void SetKey(byte[] e) {
        base.SetKey(e);
      }
    }

    internal class Rc2Decryptor : CipherEncryptorBase
    {
      //-- fields -----------------
      uint[] _keyTable = new uint[Rc2Provider.KeyTableWords];
      byte[] _keyBytes = new byte[Rc2Provider.KeyTableWords];
      int _keyLength = Rc2Provider.KeyTableWords;
      //-- constructors -----------

      internal Rc2Decryptor(byte[] e, byte[] o, CipherMode @as, PaddingMode by, int ce)
        : base(o, 8, 8, @as, by, ce)
      {
        // The expanded key fills both arrays, and the returned length replaces the default of 16.
        _keyLength = Rc2Core.ExpandKey(e, _keyTable, _keyBytes);
        canReuseTransform = true;
        canTransformMultipleBlocks = true;
      }

      //-- methods ----------------

      protected override void DecryptBlock() {
        Rc2Core.EncryptBlock(chainBlock, _keyTable, _keyBytes, _keyLength);
      }
    }

    internal class Rc2Encryptor : CipherDecryptorBase
    {
      //-- fields -----------------
      uint[] _keyTable = new uint[Rc2Provider.KeyTableWords];
      byte[] _keyBytes = new byte[Rc2Provider.KeyTableWords];
      int _keyLength = Rc2Provider.KeyTableWords;

      //-- constructors -----------
      internal Rc2Encryptor(byte[] e, byte[] o, CipherMode @as, PaddingMode by, int ce)
        : base(o, 8, 8, @as, by, ce)
      {
        _keyLength = Rc2Core.ExpandKey(e, _keyTable, _keyBytes);
        canReuseTransform = true;
        canTransformMultipleBlocks = true;
      }

      //-- methods ----------------

      protected override void EncryptBlock() {
        // CFB and OFB only encrypt the feedback register, so decrypting in these modes still runs
        // the forward cipher.
        if ((mode == CipherMode.CFB) || (mode == CipherMode.OFB))
          Rc2Core.EncryptBlock(chainBlock, _keyTable, _keyBytes, _keyLength);
        else
          Rc2Core.DecryptBlock(chainBlock, _keyTable, _keyBytes, _keyLength);
      }
    }
}
