using System.Security.Cryptography;

namespace AeadCiphers {
/**
* Elliptic Curve Cryptography implementation.
*/
internal class EccAsymmetricAlgorithm : AsymmetricAlgorithm {
	// constants
	private static byte[] _empty = new byte[0];
	/// <summary>
	/// Hashed at the start of both SHA-512 inputs in SignEd25519Ctx and VerifyEd25519Ctx, before
	/// the encoded context length and the context.
	/// </summary>
	private static byte[] _dom2Context = {83, 105, 103, 69, 100, 50, 53, 53, 49, 57, 32, 110, 111, 32, 69, 100, 50, 53, 53, 49, 57, 32, 99, 111, 108, 108, 105, 115, 105, 111, 110, 115, 0};
	/// <summary>
	/// Hashed at the start of both SHA-512 inputs in SignEd25519Ph and VerifyEd25519Ph.
	/// </summary>
	private static byte[] _dom2Prehash = {83, 105, 103, 69, 100, 50, 53, 53, 49, 57, 32, 110, 111, 32, 69, 100, 50, 53, 53, 49, 57, 32, 99, 111, 108, 108, 105, 115, 105, 111, 110, 115, 1};
	/// <summary>
	/// Fed first into every SHAKE input of SignEd448 and VerifyEd448, even when the context is
	/// empty.
	/// </summary>
	private static byte[] _dom4Context = {83, 105, 103, 69, 100, 52, 52, 56, 0};
	/// <summary>
	/// Fed first into every SHAKE input of SignEd448Ph and VerifyEd448Ph.
	/// </summary>
	private static byte[] _dom4Prehash = {83, 105, 103, 69, 100, 52, 52, 56, 1};

	/// <summary>
	/// Besides choosing raw or encoded output in SignEcdsa, format 1 is the only value that lets
	/// _reduceHashModOrder take effect when signing.
	/// </summary>
	internal int _signatureFormat = 0; // pre-defined signature algorithm/format
	// signature type
	// 0 = raw = r followed by s
	// 1 = tls = asn.1 (30 length <r> <s>)
	internal bool _compressedPoints = false;
	/// <summary>
	/// SignEcdsa honours this only when _signatureFormat is 1, and VerifyEcdsa only when
	/// SignatureCodec.TryDecode accepted the signature. In every other case the hash is truncated
	/// to the bit length of the order.
	/// </summary>
	internal bool _reduceHashModOrder = false; // force bare message data into < order

	/// <summary>
	/// SetupEcies reads this to pick the KDF digest, and any value outside 0 to 4 makes it throw.
	/// </summary>
	internal int _kdfHashAlgorithm; // message hashing
	// 0 = sha1
	// 1 = sha224
	// 2 = sha256
	// 3 = sha384
	// 4 = sha512

	internal int _encryptionType = 0; // encrypt type
	// 0 = aes
	// 1 = 3des
	// 2 = xor
	// 3 = aes-gcm

	private int _macKeyBits = 0; // mac key length in bits
	/// <summary>
	/// When _macKeyBits is zero, this is also the length of the second KDF slice in aes-gcm mode.
	/// </summary>
	private const int GcmTagLength = 16; // aes-gcm tag length
	/// <summary>
	/// Zero makes the KDF count from 0, and any other value makes it count from 1.
	/// </summary>
	private int _kdfCounterStart; // first counter value of the kdf
	/// <summary>
	/// Only the ECIES key setup passes this to ComputeSharedSecret. DeriveTlsKey and
	/// DeriveConcatKdf pass false.
	/// </summary>
	private bool _applyCofactor; // multiply the shared secret by the cofactor
	/// <summary>
	/// Used as the KDF shared info for AES, 3DES and XOR. The aes-gcm mode uses the ephemeral
	/// public key in that position instead.
	/// </summary>
	private byte[] _kdfSharedInfo; // kdf shared info
	/// <summary>
	/// FinishMac feeds this into the HMAC after the ciphertext.
	/// </summary>
	private byte[] _macSharedInfo; // mac shared info
	/// <summary>
	/// When this is null or empty, SetupEcies uses a new array of one block length as the IV.
	/// </summary>
	private byte[] _iv; // aes/3des iv
	/// <summary>
	/// Null until SetupEcies runs, and null again after EncryptFinal or the XOR routines.
	/// EncryptUpdate refuses to run while it is null.
	/// </summary>
	private SymmetricCipher2 _cipher; // rijndael/3des encryption type
	/// <summary>
	/// Passed to CryptoEngine.GetBlockSize, which gives block sizes in bits, so every caller
	/// divides the result by 8.
	/// </summary>
	private string _cipherName; // temp storage for symmeric encryption algorithm string
	/// <summary>
	/// ConfigureEcies creates this for the non-GCM modes, and SetupEcies keys it later.
	/// </summary>
	private HmacEngine _mac; // hmac
	/// <summary>
	/// Also sets the tag length through CryptoEngine.GetMacSize, which the buffer sizes treat as a
	/// byte count.
	/// </summary>
	private string _macName; // temporarily stores string representation of the mac algorithm
	// type
	private byte[] _ephemeralPublicKey; // the public vector
	/// <summary>
	/// While encrypting, this holds fewer than one block. While decrypting, once enough data has
	/// arrived it holds the tag plus at least one whole block, so DecryptFinal can strip padding
	/// and check the MAC.
	/// </summary>
	private byte[] _pending; // only way to pass leftover data between function calls
	/// <summary>
	/// Set for decryption by ConfigureEcies from the curve prime (one leading byte plus two
	/// coordinates), and by EncryptXor from the key it encodes.
	/// </summary>
	private int _publicKeyLength; // length of the public key to be read
	/// <summary>
	/// For the non-GCM modes, selects X963KdfAlternate instead of X963Kdf.
	/// </summary>
	private bool _useAlternateKdf; // use the alternate kdf output layout
	/// <summary>
	/// When set, the non-XOR modes copy only the encryption key out of the KDF output.
	/// </summary>
	private bool _skipMacKey; // do not take a mac key from the derived material
	/// <summary>
	/// AES and aes-gcm divide this by 8 to get the key length, so 256 gives 32 bytes. 3DES ignores
	/// it and uses 24 bytes.
	/// </summary>
	private int _keySizeBits = 256; // key size in bits

	/// <summary>
	/// Padding for the AES and 3DES CBC ciphers. The aes-gcm cipher is initialized with
	/// PaddingMode.None.
	/// </summary>
	private PaddingMode _padding = PaddingMode.PKCS7;
	/// <summary>
	/// When true, the non-GCM KDF input is the ephemeral public key followed by the secret,
	/// FinishMac appends the shared-info bit length, and XOR mode takes its MAC key from the front
	/// of the KDF output.
	/// </summary>
	private bool _bindEphemeralKey = true;

	/// <summary>
	/// The value 64 is also the required TLS seed length and the prehash length checked by the
	/// Ed25519ph and Ed448ph routines.
	/// </summary>
	private const	int	SignatureLength25519 	= 64; // signature length
	/// <summary>
	/// An Ed448 signature is a 57-byte R, a 56-byte S at offset 57, and a final byte that must be
	/// zero.
	/// </summary>
	private const int	SignatureLength448 	= 114; // signature length
	// key lengths
	private const int	ScalarLength448 	= 56;
	// Exception messages
	private const string	BadKeyLength  = "Bad key parameter length";
	private const string	BadPublicKeyLength  = "Bad public key parameter length";
	private const string	BadSignatureLength  = "Bad signature parameter length";
	private const string	BadHashLength  = "Bad message hash length";
	private const string	BadContextLength  = "Bad context parameter length";

	/**
  	 * @return a new instance of ECC
  	 */
	public static AsymmetricAlgorithm CreateDefault()
	{
		return Create("ECC");
	}

	/**
   	 * @param algorithm Name of algorithm, must equal "ECC"
   	 * @returns an instance of ECC for valid algorithm names
   */
	public static AsymmetricAlgorithm Create(string algorithm)
	{
		// The comparison is exact and case-sensitive, so "ecc" or any other spelling throws.
		if( algorithm.Equals("ECC") ) {
			return new EccAsymmetricAlgorithm();
		}
		throw new CryptographicException("ECC implementation " + algorithm + " is not supported.");
	}

	// this object encapsulates the necessary key logic
	private EcdsaKey _key = new EcdsaKey();

	/**
   	* Constructs a new ECC instance.
   */
	public EccAsymmetricAlgorithm() : base()
	{
	}

	/* set the desired signature format, defaults to 0 */
	public void SetSignatureFormat( int format )
	{
		// There is no range check here. SignEcdsa treats 0 as raw r||s and every other value as
		// SignatureCodec output.
		_signatureFormat = format;
	}

	public void SetCompressedPoints( bool compressed )
	{
		_compressedPoints = compressed;
	}

	public bool UsesCompressedPoints()
	{
		return _compressedPoints;
	}

	public void SetCurveId( int curveId )
	{
		// Changes only the curve id on the current key object. ExportParameters and the ECIES
		// ephemeral keys generate keys for this id.
		_key.CurveId = curveId;
	}

	public int GetCurveId()
	{
		return _key.CurveId;
	}

	/**
   	* Not supported
   	*/
	public override void FromXmlString( string unused )
	{
	}

	/**
   	* Not supported
   	*/
	public override string ToXmlString( bool unused )
	{
		return "";
	}

	public EcdsaKey GetParameters()
	{
		return _key;
	}

	public EcdsaKey ExportParameters( bool includePrivate )
	{
		// With no public key yet, a fresh key pair for the current curve id replaces _key.
		// Exporting therefore also creates the key this instance later signs and decrypts with.
		if( !_key.HasPublicKey() ) {
			_key = EcdsaKey.Generate( _key.CurveId );
		}
		EcdsaKey copy = new EcdsaKey();
		copy.CopyFrom( _key, includePrivate );
		return copy;
	}

	public void ImportParameters( EcdsaKey parameters )
	{
		// Validation uses the current _compressedPoints setting, so set point compression before
		// importing.
		if( !parameters.IsValid( _compressedPoints ) ) {
			throw new CryptographicException("Specified ECC parameters are invalid.");
		} else {

			_key.CopyFrom( parameters, true );
		}
	}

	public byte[] SignData( byte[] data, string hashAlgorithm )
	{
		// Edwards keys ignore hashAlgorithm and sign the whole message as plain EdDSA with an
		// empty context.
		if( _key.IsEdwards() ) {
			return SignEddsa( data, false, _empty );
		}
		// Non-Edwards keys hash by algorithm name and then go through SignHash's checks.
		return SignHash(DigestEngine.Compute( hashAlgorithm, data ));
	}

	public byte[] SignDataDefaultHash( byte[] data )
	{
		if( _key.IsEdwards() ) {
			return SignEddsa( data, false, _empty );
		}
		// Same as SignData, except that DefaultHashAlgorithm supplies the digest for non-Edwards
		// keys.
		HashAlgorithm hasher = new DefaultHashAlgorithm();
		return SignHash(hasher.ComputeHash(data));
	}

	public bool VerifyData( byte[] data, byte[] signature )
	{
		if( _key.IsEdwards() ) {
			return VerifyEddsa( data, signature, false, _empty );
		}
		// Uses DefaultHashAlgorithm, so it matches SignDataDefaultHash and not SignData with some
		// other hash name.
		HashAlgorithm hasher = new DefaultHashAlgorithm();
		return VerifyHash(hasher.ComputeHash(data), signature);
	}

	public bool VerifyDataWithHash( byte[] data, byte[] signature, HashAlgorithm hasher )
	{
		// Edwards keys ignore the caller's hasher and verify against the whole message.
		if( _key.IsEdwards() ) {
			return VerifyEddsa( data, signature, false, _empty );
		}
		return VerifyHash(hasher.ComputeHash(data), signature);
	}

	public byte[] SignHash( byte[] hash )
	{
		// For Edwards keys the input is treated as a prehash, so it must be exactly 64 bytes or
		// the Ed25519ph/Ed448ph routine throws.
		if( _key.IsEdwards() ) {
			return SignEddsa( hash, true, _empty );
		}
		if( hash==null ) {
			throw new System.ArgumentNullException("rgbHash");
		}
		// Both public coordinates and the private scalar must be present before any arithmetic
		// starts.
		if( _key.X==null || _key.Y==null ) {
			throw new CryptographicException("Specified ECC parameters are invalid.");
		}
		if( _key.D==null ) {
			throw new CryptographicException("Cannot sign without a private key.");
		}
		return SignEcdsa(hash);
	}

	public bool VerifyHash( byte[] hash, byte[] signature )
	{
		if( _key.IsEdwards() ) {
			// Edwards keys verify in prehash form here, so the hash must be 64 bytes.
			return VerifyEddsa( hash, signature, true, _empty );
		}
		if( hash==null ) {
			throw new System.ArgumentNullException("rgbHash");
		}
		// These null checks run only for non-Edwards keys, because the Edwards branch returns
		// first.
		if( signature==null ) {
			throw new System.ArgumentNullException("rgbSignature");
		}
		if( _key.X==null || _key.Y==null ) {
			throw new CryptographicException("Specified ECC parameters are invalid.");
		}
		return VerifyEcdsa(hash,signature);
	}

	/**
   		* Computes a shared secret from the instance's key pair and the peer's
   		* public key and derives key material from it.
   		* @param peerKey
   		* @param algorithm 12 uses the TLS PRF, 99 returns the raw secret, other values select a hash or HMAC
   		* @param label The TLS prf label
   		* @param seed The TLS prf seed
   		* @param hmacKey The HMAC key. Can be null.
   		* @return the derived secret data
   	*/
	public byte[] DeriveKeyBytes( EcdsaKey peerKey, int algorithm, byte[] label, byte[] seed, byte[] hmacKey )
	{
		return DeriveTlsKey( peerKey, algorithm, label, seed, hmacKey );
	}

	/**
   		* Computes the ECDH function in SEC 1: Elliptic Curve Cryptography clause
   		* 3.6.1 using the instance's key pair and the peer's public key to generate
   		* a shared secret. The output is then derived with a concatenation KDF.
   		*
   		* @param peerKey
   		* @param hashAlgorithm The digest to use, SHA256 by default.
   		* @param algorithmId An OID Octet-String
   		* @param partyUInfo
   		* @param partyVInfo
   		* @param suppPubInfo May be null.
   		* @param suppPrivInfo May be null.
   		* @return secret data
   		*/
	public byte[] DeriveConcatenationKey( EcdsaKey peerKey, string hashAlgorithm, byte[] algorithmId, byte[] partyUInfo, byte[] partyVInfo, byte[] suppPubInfo, byte[] suppPrivInfo )
	{
		// Null or empty falls back to SHA256. Any other name goes to DigestEngine.SetAlgorithm
		// unchanged.
		if( hashAlgorithm==null || hashAlgorithm.Length==0 ) {
			hashAlgorithm = "SHA256";
		}
		return DeriveConcatKdf( peerKey, hashAlgorithm, algorithmId, partyUInfo, partyVInfo, suppPubInfo, suppPrivInfo );
	}

	// public methods, overridden from AsymmetricAlgorithm
	public override string SignatureAlgorithm {
		get {
			return "ECDsa";
		}
	}

	public override string KeyExchangeAlgorithm {
		get {
			return null;
		}
	}

	~EccAsymmetricAlgorithm()
	{
	}

	protected override void Dispose( bool unused )
	{
	}

	private void ValidateKey()
	{
		// The curve is checked first so that IsValid never runs against a missing or invalid
		// curve. Both failures throw rather than return false.
		if( _key.GetCurve()==null || !_key.GetCurve().IsValid() ) {
			throw new CryptographicException("Invalid curve parameters");
		}
		if( !_key.IsValid( _compressedPoints ) ) {
			throw new CryptographicException("The key is invalid");
		}
	}

	private byte[] SignEcdsa(byte[] hash)
	{
		// Produces an ECDSA signature with the private scalar D. The hash is fitted to the group
		// order n, a random nonce k gives r as the x-coordinate of k times the base point mod n,
		// and s is (d·r + e)·k⁻¹ mod n.
		CurveDomain curve = _key.GetCurve();
		byte[] order = curve.Order;
		byte[] prime = curve.Prime;
		byte[] privateKey = _key.D;
		byte[] a = curve.A;
		byte[] b = curve.B;
		byte[] gx = curve.Gx;
		byte[] gy = curve.Gy;
		int degree = curve.Degree;
		int fieldType = curve.FieldType;
		// Every curve parameter and the private key must be non-empty. This check runs before
		// ValidateKey, so missing material reports this message.
		if (order == null || order.Length == 0
				|| prime == null || prime.Length == 0
				|| privateKey == null || privateKey.Length == 0
				|| a == null || a.Length == 0
				|| b == null || b.Length == 0
				|| gx == null || gx.Length == 0
				|| gy == null || gy.Length == 0)
		{
			throw new CryptographicException("Bad key material.");
		}
		ValidateKey();
		BigNumber message = new BigNumber();
		BigNumber baseX = new BigNumber();
		BigNumber baseY = new BigNumber();
		BigNumber curveA = new BigNumber();
		BigNumber curveB = new BigNumber();
		BigNumber n = new BigNumber();
		BigNumber p = new BigNumber();
		BigNumber d = new BigNumber();
		BigNumber r = new BigNumber();
		BigNumber s = new BigNumber();
		BigNumber x = new BigNumber();
		BigNumber y = new BigNumber();
		BigNumber k = new BigNumber();
		BigNumber kInverse = new BigNumber();
		BigNumber temp = new BigNumber();
		BigNumber.FromBytesRange(prime, 0, prime.Length, p);

		BigNumber.FromBytesRange(order, 0, order.Length, n);
		// Curve elements are loaded through LoadElement with p, while p, n, the hash and d are
		// loaded as plain numbers through FromBytesRange.
		CurveDomain.LoadElement(gx, p, ref baseX);
		CurveDomain.LoadElement(gy, p, ref baseY);
		CurveDomain.LoadElement(a, p, ref curveA);
		CurveDomain.LoadElement(b, p, ref curveB);

		// The byte length of the order, rounded up. A 163-bit n gives (163+7)>>3 = 21, which is
		// also the width each of r and s is padded to.
		int orderLength = BigNumber.GetBitLength(n);
		orderLength = (orderLength + 7)>>3 ;

		BigNumber.FromBytesRange(hash, 0, hash.Length, message);

		BigNumber.FromBytesRange(privateKey, 0, privateKey.Length, d);
		// In this branch a hash larger than n is replaced by its remainder mod n, and a smaller
		// one is used unchanged.
		if (_signatureFormat == 1 && _reduceHashModOrder) {
			if (BigNumber.IsGreater(message, n)) {
				BigNumber.Modulo(message, n, ref temp);
				BigNumber.CopyFrom(ref message, temp);
			}

		} else {
			// Keeps the leftmost order-bit-length bits of the hash. A 32-byte hash is 256 bits, so
			// against a 163-bit order it is shifted right by 93. A hash no longer than the order
			// is used as is.
			int excess = (int)((long)(hash.Length<<3) - BigNumber.GetBitLength(n));
			if (excess > 0) {
				BigNumber.ShiftRight( message, excess );
			}
		}
		do {
			// Draws (orderLength+3)>>2 units of randomness, which is 6 for a 21-byte order, and
			// then reduces the result mod n.
			BigNumber.FillRandom( k, (orderLength+3)>>2 );
			BigNumber.Modulo( k, n, ref temp );
			// A nonce that reduces to zero becomes 1 instead of being redrawn.
			if (BigNumber.IsZero( temp )) {
				BigNumber.AddUint(temp, 1, k);
			} else {
				BigNumber.CopyFrom( ref k, temp );
			}
			// FieldType 24577 selects BitSerialMultiply and 24578 selects MultiplyWithWindows. Any
			// other value throws, so such a curve cannot sign here.
			if (fieldType == 24577) {
				BinaryFieldMath.BitSerialMultiply( baseX, baseY, p, curveA, k, degree, ref x, ref y );
			} else if (fieldType == 24578) {
				BinaryFieldMath.MultiplyWithWindows( baseX, baseY, curveA, curveB, p, k, degree, ref x, ref y );
			} else {
				throw new CryptographicException( "Unsupported field" );
			}
			// A zero r would make s independent of d, so a new k is drawn until r is non-zero.
			BigNumber.Modulo( x, n, ref r );
		} while (BigNumber.IsZero( r ));

		// The last output of ExtendedGcd serves as k's inverse mod n. The variables y and x are
		// then reused as scratch for d·r and d·r + e.
		BigNumber.ExtendedGcd( k, n, ref temp, ref kInverse );
		BigNumber.Multiply( d, r, ref y );
		BigNumber.Add( y, message, x );
		BigNumber.Multiply( x, kInverse, ref y );
		BigNumber.Modulo( y, n, ref s );
		// Both values are padded to orderLength bytes, so a raw signature has a fixed size: 42
		// bytes for a 21-byte order.
		byte[] rBytes = BinaryFieldMath.ToBytesPadded( r, orderLength );
		byte[] sBytes = BinaryFieldMath.ToBytesPadded( s, orderLength );
		byte[] signature;
		// Format 0 concatenates r and s. Any other format value goes through
		// SignatureCodec.Encode.
		if(_signatureFormat == 0) {
			signature = new byte[rBytes.Length + sBytes.Length];
			System.Array.Copy( rBytes, 0, signature, 0, rBytes.Length );
			System.Array.Copy( sBytes, 0, signature, rBytes.Length, sBytes.Length );
		} else {
			signature = SignatureCodec.Encode( rBytes, sBytes );
		}
		return signature;
	}

	private bool VerifyEcdsa(byte[] hash, byte[] signature)
	{
		// Checks an ECDSA signature. It accepts either a SignatureCodec encoding or raw r||s,
		// computes u1·G + u2·Q, and compares that point's x mod n with r. Malformed signatures
		// yield false, while missing key material or an unsupported field throws.
		CurveDomain curve = _key.GetCurve();
		ValidateKey();
		SignatureComponents components = new SignatureComponents();
		// A successful decode also enables the optional modular reduction of the hash further
		// down.
		bool encoded = SignatureCodec.TryDecode(signature, components);

		if (!encoded) {
			// A raw signature is split in the middle, with any odd byte going to s: 42 bytes give
			// 21 and 21, and 43 give 21 and 22. An empty signature returns false.
			int half = signature.Length>>1;
			int rest = signature.Length - half;
			if (rest <= 0) {
				return false;
			}
			components.R = new byte[half];
			components.S = new byte[rest];
			System.Array.Copy( signature, 0, components.R, 0, half );
			System.Array.Copy( signature, half, components.S, 0, rest );
		}
		// set locals from keys
		byte[] order = curve.Order;
		byte[] prime = curve.Prime;
		byte[] a = curve.A;
		byte[] b = curve.B;
		byte[] gx = curve.Gx;
		byte[] gy = curve.Gy;
		byte[] publicX = _key.X;
		byte[] publicY = _key.Y;
		int degree = curve.Degree;
		int fieldType = curve.FieldType;
		if (order== null || order.Length == 0
				|| prime == null || prime.Length == 0
				|| a == null || a.Length == 0
				|| b == null || b.Length == 0
				|| gx == null || gx.Length == 0
				|| gy == null || gy.Length == 0
				|| publicX == null || publicX.Length == 0
				|| publicY == null || publicY.Length == 0)
		{
			throw new CryptographicException("Bad key material.");
		}
		BigNumber message = new BigNumber();
		BigNumber baseX = new BigNumber();
		BigNumber baseY = new BigNumber();
		BigNumber curveA = new BigNumber();
		BigNumber curveB = new BigNumber();
		BigNumber n = new BigNumber();
		BigNumber p = new BigNumber();
		BigNumber pointX = new BigNumber();
		BigNumber pointY = new BigNumber();
		BigNumber r = new BigNumber();
		BigNumber s = new BigNumber();
		BigNumber sInverse = new BigNumber();
		BigNumber x1 = new BigNumber();
		BigNumber y1 = new BigNumber();
		BigNumber x2 = new BigNumber();
		BigNumber y2 = new BigNumber();
		BigNumber u1 = new BigNumber();
		BigNumber u2 = new BigNumber();
		BigNumber temp = new BigNumber();
		BigNumber.FromBytesRange( prime, 0, prime.Length, p );
		BigNumber.FromBytesRange( order, 0, order.Length, n );
		CurveDomain.LoadElement( gx, p, ref baseX );
		CurveDomain.LoadElement( gy, p, ref baseY );
		CurveDomain.LoadElement( a, p, ref curveA );
		CurveDomain.LoadElement( b, p, ref curveB );
		// A public coordinate longer than the field's byte length (21 bytes for a 163-bit prime)
		// is rejected before it is loaded.
		int fieldLength = BigNumber.GetBitLength( p );
		fieldLength = (fieldLength + 7)>>3;
		if (publicX.Length > fieldLength || publicY.Length > fieldLength) {
			return false;
		}
		CurveDomain.LoadElement( publicX, p, ref pointX );
		CurveDomain.LoadElement( publicY, p, ref pointY );
		BigNumber.FromBytesRange( hash, 0, hash.Length, message );
		BigNumber.FromBytesRange( components.R, 0, components.R.Length, r );
		BigNumber.FromBytesRange( components.S, 0, components.S.Length, s );
		// Mirrors SignEcdsa's choice between reduction and truncation, but decides on whether the
		// signature decoded rather than on _signatureFormat.
		if (encoded && _reduceHashModOrder) {
			if (BigNumber.IsGreater( message, n )) {
				BigNumber.Modulo( message, n, ref temp );
				BigNumber.CopyFrom( ref message, temp );
			}

		} else {
			int excess = (int)((long)(hash.Length<<3) - BigNumber.GetBitLength( n ));
			if (excess > 0) {
				BigNumber.ShiftRight( message, excess );
			}

		}
		// r and s must be non-zero and not greater than n before s is inverted.
		if (BigNumber.IsGreater( r, n )
				|| BigNumber.IsGreater( s, n )
				|| BigNumber.IsZero( r )
				|| BigNumber.IsZero( s ))
		{
			return false;
		}
		// u1 = e·s⁻¹ mod n and u2 = r·s⁻¹ mod n, with temp reused between the steps.
		BigNumber.ExtendedGcd( s, n, ref temp, ref sInverse );
		BigNumber.Multiply( sInverse, message, ref temp );
		BigNumber.Modulo( temp, n, ref u1 );
		BigNumber.Multiply( sInverse, r, ref temp );
		BigNumber.Modulo( temp, n, ref u2 );
		// The two scalar multiples are combined by ExtendedGcdStep or MultiplyStepC into baseX and
		// baseY, which overwrites the generator copies that are no longer needed.
		if (fieldType == 24577) {
			BinaryFieldMath.BitSerialMultiply( baseX, baseY, p, curveA, u1, degree, ref x1, ref y1 );
			BinaryFieldMath.BitSerialMultiply( pointX, pointY, p, curveA, u2, degree, ref x2, ref y2 );
			BinaryFieldMath.ExtendedGcdStep( x1, y1, x2, y2, p, curveA, degree, ref baseX, ref baseY );
		} else if (fieldType == 24578) {
			BinaryFieldMath.MultiplyWithWindows( baseX, baseY, curveA, curveB, p, u1, degree, ref x1, ref y1 );
			BinaryFieldMath.MultiplyWithWindows( pointX, pointY, curveA, curveB, p, u2, degree, ref x2, ref y2 );
			BinaryFieldMath.MultiplyStepC( x1, y1, x2, y2, curveA, p, degree, ref baseX, ref baseY );
		} else {
			throw new CryptographicException( "Unsupported field" );
		}
		// An empty x result from the combining step counts as a failed verification.
		if (baseX.Length == 0) {
			return false;
		}
		BigNumber.Modulo( baseX, n, ref temp );
		return BigNumber.AreEqual( temp, r );
	}

	private byte[] DeriveTlsKey( EcdsaKey peerKey, int algorithm, byte[] label, byte[] seed, byte[] hmacKey )
	{
		// Argument checks apply only to algorithm 12, which runs the TLS PRF to 48 bytes.
		// Algorithm 99 returns the raw shared secret, and every other value goes to HashSecret.
		if (algorithm==12) {
			if( label==null || seed==null || seed.Length==0 || label.Length==0 ) {
				throw new CryptographicException("TLSSeed and TLSLabel must be set.");
			}
			// The seed is checked against the 64-byte constant, so a TLS seed must be exactly 64
			// bytes long.
			if(seed.Length != SignatureLength25519) {
				throw new CryptographicException("TLSSeed must be 64 bytes long.");
			}

			if(label == null || label.Length == 0) {
				throw new CryptographicException("TLSLabel must be specified.");
			}
		}
		ValidateKey();
		// The peer key is checked only after the instance's own key has passed ValidateKey, and
		// before any secret is computed.
		_key.CheckPeerKey( peerKey );

		// The cofactor is not applied on this path.
		byte[] secret = ComputeSharedSecret( _key.GetPrivateKey(), peerKey, false );
		byte[] result;
		if (algorithm==12) {
			result = TlsPrfDerive( secret, label, seed, 48);
		} else if (algorithm==99) {
			result = secret;
		} else {
			result = HashSecret( algorithm, label, secret, seed, hmacKey);
		}
		return result;
	}

	private byte[] DeriveConcatKdf( EcdsaKey peerKey, string hashAlgorithm, byte[] algorithmId, byte[] partyUInfo, byte[] partyVInfo, byte[] suppPubInfo, byte[] suppPrivInfo)
	{
		ValidateKey();
		_key.CheckPeerKey( peerKey );
		// The three identifiers must be non-null, but empty arrays pass. The supplementary info
		// values may be null.
		if (algorithmId==null) {
			throw new CryptographicException("AlgorithmID must be specified.");
		}
		if (partyUInfo==null) {
			throw new CryptographicException("PartyUInfo must be specified.");
		}
		if (partyVInfo==null) {
			throw new CryptographicException("PartyVInfo  must be specified.");
		}
		// BuildOtherInfo assembles the KDF's other-info block, and ConcatKdf hashes it together
		// with the raw secret.
		byte[] secret = ComputeSharedSecret( _key.GetPrivateKey(), peerKey, false );
		byte[] otherInfo = EcdsaKey.BuildOtherInfo(algorithmId, partyUInfo, partyVInfo, suppPubInfo, suppPrivInfo );
		return ConcatKdf(secret, hashAlgorithm, otherInfo);
	}


	private static byte[] ConcatKdf(byte[] secret, string hashAlgorithm, byte[] otherInfo)
	{
		// A single-round concatenation KDF. It hashes a 4-byte counter of 1, the secret and the
		// other info once, so the output is one digest long (32 bytes for SHA256) and there is no
		// length parameter.
		DigestEngine digest = new DigestEngine();
		digest.SetAlgorithm(hashAlgorithm);
		if( otherInfo==null ) {
			otherInfo = _empty;
		}

		// The counter comes before the secret here, while X963Kdf hashes the secret first.
		byte[] counter = BufferHelper.IntToBytes(1, 4);
		digest.Update( counter, false );
		digest.Update( secret, false );
		digest.Update( otherInfo, true );
		return digest.GetHash();
	}

	/* internal methods */

	private static byte[] TlsPrfDerive( byte[] secret, byte[] label, byte[] seed, int length)
	{
		byte[] labelSeed = seed;

		// The label is prepended to the seed because the TLS PRF takes label and seed as one
		// input. A null or empty label leaves the seed alone.
		if( label!=null && label.Length!=0  ) {
			labelSeed = new byte[seed.Length + label.Length];
			System.Array.Copy( label, 0, labelSeed, 0, label.Length );
			System.Array.Copy( seed, 0, labelSeed, label.Length, seed.Length );
		}
		return TlsPrf.Compute(secret, labelSeed, length);
	}


	public static byte[] ComputeSharedSecret( byte[] privateKey, EcdsaKey peerKey, bool applyCofactor )
	{
		// X25519 and X448 peers give fixed 32-byte and 56-byte outputs from EdwardsMath2. Every
		// other curve goes through ComputeSharedSecretPair and keeps only the x-coordinate, and
		// only that path uses applyCofactor.
		if (peerKey.IsX25519()) {
			byte[] secret = new byte[32];
			EdwardsMath2.X25519(privateKey, peerKey.PublicKey, secret);
			return secret;
		}
		if (peerKey.IsX448()) {
			byte[] secret = new byte[56];
			EdwardsMath2.X448(privateKey, peerKey.PublicKey, secret);
			return secret;
		}
		return ComputeSharedSecretPair( privateKey, peerKey, applyCofactor )[0];
	}

	public static byte[][] ComputeSharedSecretPair( byte[] privateKey, EcdsaKey peerKey, bool applyCofactor )
	{
		// Multiplies the peer's public point by the private scalar, optionally times the cofactor.
		// It returns x in slot 0 and y in slot 1, each sized to the field's byte length.
		CurveDomain curve = peerKey.GetCurve();
		byte[] publicX = peerKey.X;
		byte[] publicY = peerKey.Y;
		byte[] scalar = privateKey;
		byte[] order = curve.Order;
		byte[] prime = curve.Prime;
		byte[] a = curve.A;
		byte[] b = curve.B;
		int degree = curve.Degree;
		int fieldType = curve.FieldType;
		BigNumber pointX = new BigNumber();
		BigNumber pointY = new BigNumber();
		BigNumber curveA = new BigNumber();
		BigNumber curveB = new BigNumber();
		BigNumber n = new BigNumber();
		BigNumber p = new BigNumber();
		BigNumber k = new BigNumber();
		BigNumber x = new BigNumber();
		BigNumber y = new BigNumber();
		BigNumber.FromBytesRange( publicX, 0, publicX.Length, pointX );

		BigNumber.FromBytesRange( publicY, 0, publicY.Length, pointY );

		BigNumber.FromBytesRange( order, 0, order.Length, n );

		BigNumber.FromBytesRange( scalar, 0, scalar.Length, k );

		BigNumber.FromBytesRange( prime, 0, prime.Length, p );

		// Unlike the signing paths, coordinates and curve coefficients are loaded here with
		// FromBytesRange rather than LoadElement.
		BigNumber.FromBytesRange( a, 0, a.Length, curveA );

		BigNumber.FromBytesRange( b, 0, b.Length, curveB );

		// Scales k by the cofactor through repeated addition. With a cofactor of 4, the original k
		// is added three times, giving 4k.
		if (applyCofactor && curve.Cofactor>1) {
			BigNumber original = new BigNumber();
			BigNumber.CopyFrom( ref original, k );
			for (int i = 1; i < curve.Cofactor; i++) {
				BigNumber.Add( k, original, k );
			}
		}
		if (fieldType == 24577) {
			BinaryFieldMath.BitSerialMultiply( pointX, pointY, p, curveA, k, degree, ref x, ref y );
		} else if (fieldType == 24578) {
			BinaryFieldMath.MultiplyWithWindows( pointX, pointY, curveA, curveB, p, k, degree, ref x, ref y );
		} else {
			throw new CryptographicException( "Unsupported field" );
		}
		// x is first serialized at four bytes per unit of x.Length and then trimmed from the front
		// to the field's byte length. For a 163-bit field the result is 21 bytes, so a 24-byte
		// serialization loses its first 3 bytes.
		int rawLength = x.Length*4;
		byte[] xBytes = BinaryFieldMath.ToBytesPadded( x, rawLength );
		int fieldLength = curve.GetFieldBits();
		fieldLength = (fieldLength + 7)>>3;
		byte[][] result = new byte[2][];
		if (xBytes.Length > fieldLength) {
			result[0] = new byte[fieldLength];

			System.Array.Copy(xBytes, xBytes.Length - fieldLength, result[0], 0, fieldLength);
		} else {
			result[0] = xBytes;
		}
		result[1] = BinaryFieldMath.ToBytesPadded(y, fieldLength);
		return result;
	}

	public void ConfigureEcies(byte[] iv, int keySizeBits, int macKeyBits, int encryptionType, int kdfHashAlgorithm, int macAlgorithm, byte[] macSharedInfo, int kdfCounterStart, byte[] kdfSharedInfo, bool applyCofactor, bool encrypt, bool useAlternateKdf, bool skipMacKey)
	{
		// Stores all ECIES settings and prepares one message. The MAC engine is created for the
		// non-GCM modes, the sender side generates an ephemeral key pair and derives keys at once,
		// and the recipient side only computes how many leading bytes hold the sender's public
		// key. Keys of the 25519 and 448 families are refused before any state changes.
		if (_key.IsCurve25519Family() || _key.IsCurve448Family()) {
			throw new EngineException("ECIES is not supported for this algorithm.");
		}
		// The sender needs only the recipient's public key, and the recipient needs its own
		// private key.
		if (encrypt && !_key.HasPublicKey()) {
			throw new EngineException("ECC key not set.");
		}
		if (!encrypt && !_key.HasPrivateKey()) {
			throw new EngineException("ECC key not set.");
		}
		_keySizeBits = keySizeBits;
		_macKeyBits = macKeyBits;
		_encryptionType = encryptionType;
		_kdfHashAlgorithm = kdfHashAlgorithm;
		_kdfCounterStart = kdfCounterStart;
		_iv = iv;

		_macSharedInfo = macSharedInfo;
		_kdfSharedInfo = kdfSharedInfo;
		_applyCofactor = applyCofactor;
		_ephemeralPublicKey = null;
		_useAlternateKdf = useAlternateKdf;
		_skipMacKey = skipMacKey;
		// aes-gcm carries its own tag, so no HMAC is set up for type 3 and macAlgorithm is
		// ignored.
		if (encryptionType!=3) {
			if (macAlgorithm==0) {
				_mac = new HmacEngine();
				_macName = "HMACSHA1";
			} else if (macAlgorithm == 1) {
				_mac = new HmacEngine();
				_macName = "HMACSHA224";
			} else if (macAlgorithm == 2) {
				_mac = new HmacEngine();
				_macName = "HMACSHA256";
			} else if (macAlgorithm == 3) {
				_mac = new HmacEngine();
				_macName = "HMACSHA384";
			} else if (macAlgorithm == 4) {
				_mac = new HmacEngine();
				_macName = "HMACSHA512";
			} else if (macAlgorithm == 5) {
				// ripemd160
				_mac = new HmacEngine();
				_macName = "HMACRIPEMD160";
			} else {
				throw new EngineException("Invalid HMAC algorithm.");
			}

		}
		if (encrypt) {
			// XOR key setup waits for EncryptXor, because its keystream must be as long as the
			// message.
			if (_encryptionType!=2) {
				// sender
				EcdsaKey ephemeral = EcdsaKey.Generate(_key.CurveId);
				// The encoded ephemeral key stays in _ephemeralPublicKey so that the first
				// EncryptUpdate or EncryptFinal writes it ahead of the ciphertext.
				_ephemeralPublicKey = ephemeral.EncodePublicKey(false);

				SetupEcies(ephemeral.D, _key, _ephemeralPublicKey, true, 0);
			}
		} else {
			// recipient
			CurveDomain curve = _key.GetCurve();
			// The expected key size is one prefix byte plus two coordinates. The second formula
			// rounds bits minus one up to bytes. For a 256-bit prime both give 2·32+1 = 65.
			if (curve.FieldType==24577) {
				_publicKeyLength = ( (CurveDomain.BitLength(curve.Prime)+7)>>3<<1 )+1;
			} else {
				_publicKeyLength = ((((CurveDomain.BitLength(curve.Prime)+7-1)>>3)<<1)+1);
			}
		}
	}

	public byte[] EncryptData(byte[] data)
	{

		// XOR goes to EncryptXor. Every other mode runs one EncryptUpdate over the whole input and
		// appends EncryptFinal's last block and tag.
		if (_encryptionType==2) {
			return EncryptXor( data );
		}
		byte[] body = EncryptUpdate(data, 0, data.Length);

		byte[] tail = EncryptFinal();
		return BufferHelper.Concat( body, tail );
	}

	public byte[] DecryptData(byte[] data)
	{
		if (_encryptionType==2) {
			return DecryptXor( data );
		}
		byte[] body = DecryptUpdate( data, 0, data.Length );
		byte[] tail = DecryptFinal();
		// When DecryptFinal has nothing to add, the body from DecryptUpdate is the whole result.
		if (tail==null || tail.Length==0){
			return body;
		}
		return BufferHelper.Concat( body, tail );
	}

	public byte[] EncryptUpdate(byte[] data, int offset, int length)
	{
		bool includeKey = false;
		// Encrypts whole blocks of pending plus new data and writes the ephemeral key in front on
		// the first call. For non-GCM modes it feeds each ciphertext chunk into the HMAC, and it
		// keeps any partial block in _pending.
		if (_cipher==null) {
			throw new EngineException("ECIES not initialized.");
		}
		if (_ephemeralPublicKey!=null) {
			includeKey = true;
		}
		// With no key to write and no data, the call returns empty and the pending bytes stay as
		// they are.
		if (!includeKey && length==0) {
			return _empty;
		}
		bool aead = _encryptionType==3;
		int blockSize = CryptoEngine.GetBlockSize(_cipherName)/8;
		int pendingLength = _pending==null ? 0 : _pending.Length;
		int outputLength;
		// On the first call the size is the key plus the whole blocks of the data. A 65-byte key
		// and 40 bytes with 16-byte blocks give 65 + 32 = 97, leaving 8 bytes pending. On later
		// calls, 8 pending plus 30 new bytes give 32 bytes out and 6 left.
		if (includeKey) {
			outputLength = _ephemeralPublicKey.Length + (length/blockSize)*blockSize;
		} else {
			outputLength = ((length+pendingLength)/blockSize)*blockSize;
		}
		byte[] output = new byte[outputLength];
		int position = 0;
		if (includeKey) {
			System.Array.Copy(_ephemeralPublicKey, 0, output, position, _ephemeralPublicKey.Length);
			position += _ephemeralPublicKey.Length;
			// Clearing the key makes it appear only once per message and tells EncryptFinal not to
			// write it again.
			_ephemeralPublicKey = null;
		}
		int processed;
		byte[] input;
		int inputOffset;
		int remaining;
		// Leftover bytes are joined with the new data into one buffer so that blocks can span call
		// boundaries. _pending is cleared now and rebuilt after the loop.
		if (pendingLength > 0) {
			remaining = pendingLength + length;
			inputOffset = 0;
			input = new byte[remaining];
			System.Array.Copy( _pending, 0, input, 0, pendingLength );
			System.Array.Copy( data, offset, input, pendingLength, length );
			_pending = null;
		} else {
			input = data;
			inputOffset = offset;
			remaining = length;
		}

		// The loop advances by the length of ciphertext returned and stops once less than one
		// block remains.
		while ((remaining/blockSize)>0) {
			try {
				byte[] encrypted;
				if (aead) {
					encrypted = _cipher.EncryptAead(input, inputOffset, (remaining/blockSize)*blockSize, false);
				} else {
					encrypted = _cipher.Encrypt(input, inputOffset, (remaining/blockSize)*blockSize, false);
				}
				System.Array.Copy( encrypted, 0, output, position, encrypted.Length );
				processed = encrypted.Length;
			} catch (System.Exception ex) {
				// Cipher errors are rethrown as CryptographicException with the same message.
				throw new CryptographicException(ex.Message);
			}
			if (!aead) {
				// The HMAC covers the ciphertext, not the plaintext, and leaves out the ephemeral
				// key written before it.
				_mac.Update(output, position, processed, false);
			}
			position += processed;
			inputOffset += processed;
			remaining -= processed;
		}
		if (remaining>0) {
			_pending = new byte[remaining];
			System.Array.Copy( input, inputOffset, _pending, 0, remaining );
		}
		return output;
	}

	public byte[] EncryptFinal()
	{
		// Pads and encrypts the last partial block. For non-GCM modes it then appends the HMAC tag
		// over all ciphertext plus shared info. Afterwards the cipher, MAC and pending state are
		// cleared, which ends the message.
		bool includeKey = _ephemeralPublicKey != null;
		int blockSize = CryptoEngine.GetBlockSize( _cipherName )/8;

		int pendingLength = _pending == null ? 0 : _pending.Length;
		bool aead = _encryptionType==3;
		int outputLength;
		if (aead) {
			// aes-gcm yields the pending length plus 16 bytes of tag. CBC with PKCS7 and less than
			// one block pending yields exactly one padded block, so AES with HMACSHA256 yields 16
			// + 32 = 48 bytes.
			outputLength = pendingLength+GcmTagLength;
		} else {
			outputLength = blockSize+CryptoEngine.GetMacSize( _macName );
		}
		// The key is written here only when no EncryptUpdate ran for this message.
		if (includeKey) {
			outputLength += _ephemeralPublicKey.Length;
		}

		byte[] output = new byte[outputLength];
		int position = 0;
		if (includeKey) {
			System.Array.Copy( _ephemeralPublicKey, 0, output, position, _ephemeralPublicKey.Length );
			position += _ephemeralPublicKey.Length;
		}

		// A null buffer becomes the empty array, so the final cipher call still emits the padding
		// block or the GCM tag.
		if( _pending==null ) {
			_pending = _empty;
		}

		byte[] encrypted;
		try {
			if (aead) {
				encrypted = _cipher.EncryptAead( _pending, 0, pendingLength, true );
			} else {
				encrypted = _cipher.Encrypt( _pending, 0, pendingLength, true );
			}
		} catch (System.Exception ex) {
			throw new CryptographicException(ex.Message);
		}
		System.Array.Copy( encrypted, 0, output, position, encrypted.Length );
		position += encrypted.Length;
		if (!aead) {
			_mac.Update( encrypted, false );
			// The tag closes the output, after the key (if any) and the final block.
			byte[] tag = FinishMac( _mac, _macSharedInfo, _bindEphemeralKey );
			System.Array.Copy( tag, 0, output, position, tag.Length );
		}

		// After this, EncryptUpdate and EncryptFinal need a new ConfigureEcies.
		_cipher = null;
		_cipherName = null;
		_mac = null;
		_macName = null;
		_pending = null;
		return output;
	}

	public byte[] DecryptUpdate(byte[] data, int offset, int length)
	{
		// Collects the sender's ephemeral key from the front of the stream, possibly across
		// several calls, and derives the keys once it is complete. It then decrypts only whole
		// blocks that cannot be the last block or part of the tag. An empty chunk changes nothing,
		// even before the key is read.
		if (length==0) {
			return _empty;
		}
		int count;
		byte[] input;
		int inputOffset;
		int available;
		// While key bytes are missing, the call takes up to _publicKeyLength minus the bytes
		// already held. A 65-byte key sent as two 40-byte chunks completes on the second call,
		// with 15 bytes left over.
		if (_ephemeralPublicKey == null || _ephemeralPublicKey.Length < _publicKeyLength) {
			int have = _ephemeralPublicKey == null ? 0 : _ephemeralPublicKey.Length;
			count = System.Math.Min( length, _publicKeyLength-have );
			byte[] keyBytes = new byte[count+have];
			if (have>0) {
				System.Array.Copy( _ephemeralPublicKey, 0, keyBytes, 0, have );
			}
			System.Array.Copy( data, offset, keyBytes, have, count );
			offset += count;
			_ephemeralPublicKey = keyBytes;
			if (_publicKeyLength==_ephemeralPublicKey.Length) {
				// The leading byte must be 4, the uncompressed point marker, and no other form is
				// accepted.
				if (_ephemeralPublicKey[0]!=4) {
					throw new EngineException("Public key not found");
				}
				// XOR needs the total length to size its keystream, so it cannot be streamed and
				// is refused once the key is read.
				if (_encryptionType==2) {
					throw new EngineException( "Stream mode is not supported for XOR." );
				}
				// generate the key
				EcdsaKey peerKey = new EcdsaKey();
				peerKey.CurveId = _key.CurveId;
				peerKey.DecodePublicKey(_ephemeralPublicKey);
				SetupEcies( _key.D, peerKey, _ephemeralPublicKey, false, 0);
			}
			// Whatever follows the key in this chunk becomes the start of the ciphertext. If
			// nothing follows, the call returns empty and later calls take the other branch.
			count = length-count;
			if (count>0) {
				_pending = new byte[count];
				System.Array.Copy( data, offset, _pending, 0, count );
				input = _pending;
				inputOffset = 0;
				available = count;
			} else {
				return _empty;
			}
		} else {
			// Once the key is read, pending bytes and the new chunk are joined, as in
			// EncryptUpdate. _pending is replaced at the end.
			int pendingLength = _pending == null ? 0 : _pending.Length;
			if (pendingLength > 0) {
				available = pendingLength + length;
				inputOffset = 0;
				input = new byte[available];
				System.Array.Copy( _pending, 0, input, 0, pendingLength );
				System.Array.Copy( data, offset, input, pendingLength, length );
			} else {
				input = data;
				inputOffset = offset;
				available = length;
			}
		}
		bool aead = _encryptionType==3;
		int tagLength = aead ? GcmTagLength : CryptoEngine.GetMacSize( _macName );
		byte[] output = _empty;
		// Holds back the tag and one whole block. With 16-byte blocks, a 32-byte tag and 100 bytes
		// available, the payload is 68 and blocks = 68/16 − 1 = 3, so 48 bytes are decrypted and
		// 52 are kept.
		if (available > tagLength) {
			int payload = available-tagLength;
			int blockSize = CryptoEngine.GetBlockSize( _cipherName )/8;
			int blocks = payload/blockSize - 1;
			if (blocks > 0) {
				output = new byte[blocks * blockSize];
				int position = 0;
				// The HMAC is updated with exactly the ciphertext bytes about to be decrypted.
				if (!aead) {
					_mac.Update( input, inputOffset, output.Length, false );
				}
				// When the cipher returns as many bytes as it was given, the recomputed count is 0
				// after one pass, because exactly one block of payload remains.
				while (blocks > 0) {
					try {
						byte[] decrypted;
						if (aead) {
							decrypted = _cipher.DecryptAead( input, inputOffset, output.Length, false );
						} else {
							decrypted = _cipher.Decrypt( input, inputOffset, output.Length, false );
						}
						System.Array.Copy( decrypted, 0, output, position, decrypted.Length );
						count = decrypted.Length;
					} catch (System.Exception ex) {
						throw new CryptographicException(ex.Message);
					}
					position += count;
					inputOffset += count;
					available -= count;
					payload -= count;
					blocks = payload/blockSize - 1;
				}
			}
		}
		// Everything not decrypted is kept for the next call or for DecryptFinal, including a
		// chunk too short to exceed the tag length.
		_pending = new byte[available];
		System.Array.Copy( input, inputOffset, _pending, 0, available );
		return output;
	}

	public byte[] DecryptFinal()
	{
		bool aead = _encryptionType==3;
		// Finishes the message from _pending. aes-gcm decrypts and checks everything, including
		// its 16-byte tag, in one final call. The CBC modes decrypt the data ahead of the tag,
		// removing padding, and compare the recomputed HMAC with the trailing tag.
		if (!aead && _mac==null) {
			throw new CryptographicException("Invalid cipher.");
		}
		int tagLength = aead ? GcmTagLength : CryptoEngine.GetMacSize( _macName );
		// Fewer bytes than one tag means the ciphertext was cut short.
		if (_pending == null || _pending.Length < tagLength) {
			throw new CryptographicException("Invalid cipher.");
		}
		int dataLength = _pending.Length - tagLength;
		if (aead) {
			byte[] result;
			try {
				result = _cipher.DecryptAead(_pending, 0, _pending.Length, true);
			} catch (System.Exception ex) {
				throw new CryptographicException(ex.Message);
			}
			return result;
		}
		byte[] plain = _empty;

		// With only a tag left there is no block to decrypt and the plaintext is empty, but the
		// MAC is still checked.
		if (dataLength>0) {
			try {
				plain = _cipher.Decrypt(_pending, 0, dataLength, true);
			} catch (System.Exception ex) {
				throw new CryptographicException(ex.Message);
			}
			_mac.Update(_pending, 0, dataLength, false);
		}
		byte[] tag = FinishMac( _mac, _macSharedInfo, _bindEphemeralKey );
		// The received tag is the last tag.Length bytes of _pending, starting at dataLength.
		if (!TagEquals( tag, _pending, dataLength, tag.Length )) {
			throw new CryptographicException("Failed to decrypt.");
		}
		return plain;
	}



	private byte[] SetupEcies(byte[] privateKey, EcdsaKey publicKey, byte[] ephemeralPublicKey, bool encrypt, int xorLength)
	{
		string hashName;
		// Derives one message's symmetric keys from ECDH between privateKey and publicKey. It
		// picks the KDF hash and cipher, computes keyLength + macKeyLength bytes of key material,
		// splits them, and initializes the cipher and MAC. XOR returns its slice as the keystream,
		// and the other modes return null.
		if (_kdfHashAlgorithm==0) {
			hashName = "SHA1";
		} else if (_kdfHashAlgorithm==1) {
			hashName = "SHA224";
		} else if (_kdfHashAlgorithm==2) {
			hashName = "SHA256";
		} else if (_kdfHashAlgorithm==3) {
			hashName = "SHA384";
		} else if (_kdfHashAlgorithm==4) {
			hashName = "SHA512";
		} else {
			throw new EngineException("Invalid hash algorithm.");
		}
		// Key lengths are 24 bytes for 3DES, _keySizeBits/8 for AES and aes-gcm, and the message
		// length passed in for XOR.
		int keyLength;
		if (_encryptionType==1) {
			_cipher = new SymmetricCipher2();
			_cipherName = "3DES";
			keyLength = 24;
		} else if (_encryptionType==0){
			_cipher = new SymmetricCipher2();
			_cipherName = "AES";
			keyLength = _keySizeBits/8;
		} else if (_encryptionType==3) {
			_cipher = new SymmetricCipher2();
			_cipherName = "aes-gcm";
			keyLength = _keySizeBits/8;
		} else if (_encryptionType==2) {
			_cipher = null;
			_cipherName = null;
			keyLength = xorLength;
		} else {
			throw new EngineException("Unsupported encryption algorithm.");
		}
		// With AES-256, HMACSHA256 and _macKeyBits at zero, 32 + 32 = 64 bytes of key material are
		// needed.
		int macKeyLength;
		if (_macKeyBits>0) {
			macKeyLength = _macKeyBits/8;
		} else if (_encryptionType==3) {
			macKeyLength = GcmTagLength;
		} else {
			macKeyLength = CryptoEngine.GetMacSize(_macName);
		}

		byte[] keyMaterial;
		byte[] secret = ComputeSharedSecret(privateKey, publicKey, _applyCofactor );
		// aes-gcm puts the ephemeral public key in the KDF's shared-info slot and does not use
		// _kdfSharedInfo or _bindEphemeralKey.
		if (_encryptionType==3) {
			keyMaterial = X963Kdf(secret, ephemeralPublicKey, hashName, keyLength+macKeyLength, _kdfCounterStart );
		} else {
			// Binding makes the KDF input the ephemeral public key followed by the secret, so a
			// 65-byte key and a 32-byte secret give 97 input bytes.
			if (_bindEphemeralKey) {
				keyMaterial = new byte[ephemeralPublicKey.Length + secret.Length];
				System.Array.Copy( ephemeralPublicKey, 0, keyMaterial, 0, ephemeralPublicKey.Length );
				System.Array.Copy( secret, 0, keyMaterial, ephemeralPublicKey.Length, secret.Length );
				secret = keyMaterial;
			}
			if (_useAlternateKdf) {
				keyMaterial = X963KdfAlternate(secret, _kdfSharedInfo, hashName, keyLength+macKeyLength, _kdfCounterStart );
			} else {
				keyMaterial = X963Kdf(secret, _kdfSharedInfo, hashName, keyLength+macKeyLength, _kdfCounterStart );
			}
		}
		byte[] encryptionKey = new byte[keyLength];
		byte[] macKey = new byte[macKeyLength];
		// XOR with binding takes the MAC key from the front and the keystream after it. Without
		// binding the order matches the other modes.
		if (_encryptionType==2) {
			if (_bindEphemeralKey) {
				System.Array.Copy( keyMaterial, 0, macKey, 0, macKeyLength );
				System.Array.Copy( keyMaterial, macKeyLength, encryptionKey, 0, keyLength );
			} else {
				System.Array.Copy( keyMaterial, 0, encryptionKey, 0, keyLength );
				System.Array.Copy( keyMaterial, keyLength, macKey, 0, macKeyLength );
			}

		} else {
			System.Array.Copy( keyMaterial, 0, encryptionKey, 0, keyLength );
			// With _skipMacKey set, the MAC key is not filled from the key material.
			if (!_skipMacKey) {
				System.Array.Copy( keyMaterial, keyLength, macKey, 0, macKeyLength );
			}
		}
		if (_encryptionType==3) {
			// For aes-gcm, the second slice is passed both as the IV argument of Initialize and to
			// SetAeadParameters, together with the 16-byte tag length and an empty array.
			_cipher.Initialize( _cipherName, encryptionKey, macKey, !encrypt, CipherMode.CBC, PaddingMode.None, "");
			_cipher.SetAeadParameters( macKey, GcmTagLength, new byte[0], false );
			return null;
		} else if (_encryptionType==2) {
			_mac.Initialize( _macName, macKey );
			return encryptionKey;
		}

		_mac.Initialize( _macName, macKey );
		byte[] iv;
		// A configured IV is used as given. Otherwise a new array one block long serves as the IV.
		if( _iv!=null && _iv.Length > 0 ) {
			iv = _iv;
		} else {
			iv = new byte[CryptoEngine.GetBlockSize(_cipherName)/8];
		}
		_cipher.Initialize( _cipherName, encryptionKey, iv, !encrypt, CipherMode.CBC, _padding, "");
		return null;
	}



	private byte[] EncryptXor(byte[] data)
	{
		// One-shot XOR encryption. It generates its own ephemeral key, derives a keystream as long
		// as the data, and returns key || data XOR keystream || tag, so a 65-byte key, 10 data
		// bytes and HMACSHA256 give 107 bytes. All message state is cleared afterwards.
		int length = data.Length;
		EcdsaKey ephemeral = EcdsaKey.Generate(_key.CurveId);
		_ephemeralPublicKey = ephemeral.EncodePublicKey(false);
		// The length is recorded from the encoded key. DecryptXor uses the value that
		// ConfigureEcies computed for the recipient.
		_publicKeyLength = _ephemeralPublicKey.Length;
		byte[] keyStream = SetupEcies(ephemeral.D, _key, _ephemeralPublicKey, true, length);
		int macLength = CryptoEngine.GetMacSize(_macName);

		byte[] output = new byte[_publicKeyLength + length + macLength];
		int position = 0;
		System.Array.Copy( _ephemeralPublicKey, 0, output, position, _publicKeyLength );
		position += _publicKeyLength;
		for (int i = 0; i<length; i++) {
			output[position++] = (byte)((data[i]^keyStream[i]) & (byte)255);
		}

		// The MAC covers only the XORed bytes and skips the leading key.
		_mac.Update(output, _publicKeyLength, length, false);
		byte[] tag = FinishMac( _mac, _macSharedInfo, _bindEphemeralKey );
		System.Array.Copy( tag, 0, output, position, tag.Length );
		// The ephemeral private material is cleared once the keystream and tag exist.
		ephemeral.Clear();
		_ephemeralPublicKey = null;
		_cipher = null;
		_cipherName = null;
		_mac = null;
		_macName = null;
		return output;
	}


	private byte[] DecryptXor(byte[] data)
	{
		int macLength = CryptoEngine.GetMacSize(_macName);
		// Splits data into key, XORed payload and tag using _publicKeyLength from ConfigureEcies.
		// With a 65-byte key and a 32-byte tag, 107 input bytes leave 10 payload bytes. Input
		// shorter than key plus tag throws.
		int length = data.Length - _publicKeyLength - macLength;
		if (length<0) {
			throw new EngineException("Invalid cipher.");
		}

		// The first _publicKeyLength bytes are decoded directly as the sender's public key.
		_ephemeralPublicKey = BufferHelper.Copy(data, 0, _publicKeyLength);
		EcdsaKey peerKey = new EcdsaKey();
		peerKey.CurveId = _key.CurveId;
		peerKey.DecodePublicKey(_ephemeralPublicKey);
		byte[] keyStream = SetupEcies(_key.D, peerKey, _ephemeralPublicKey, false, length);
		byte[] output = new byte[length];
		// The plaintext is produced before the tag check but returned only if the tag matches.
		for (int i = 0; i<length; i++) {
			output[i] = (byte)((keyStream[i]^data[_publicKeyLength+i]) & (byte)255);
		}

		_mac.Update(data, _publicKeyLength, length, false);
		byte[] tag = FinishMac( _mac, _macSharedInfo, _bindEphemeralKey );
		if (!TagEquals( tag, data, _publicKeyLength+length, macLength )) {
			throw new CryptographicException("Failed to decrypt.");
		}
		return output;
	}

	private static bool TagEquals(byte[] tag, byte[] data, int offset, int length)
	{
		// ORs together the XOR of every byte pair, so the loop reads all length bytes and the
		// result depends only on whether any pair differed. data must hold at least offset +
		// length bytes.
		int diff = 0;
		for (int i = 0; i<length; i++) {
			diff |= tag[i] ^ data[offset+i];
		}
		return diff == 0;
	}


	/*
	 * EdDSA Functions
	 */
	public byte[] SignEddsa(byte[] data, bool prehashed, byte[] context)
	{
		// Private and public key must both be present and of equal length, which the routines
		// narrow to 32 bytes for Ed25519 and 57 for Ed448. Ed25519 writes 64 bytes and Ed448
		// writes 114, and keys of any other kind throw.
		if (_key.PrivateKey == null || _key.PublicKey == null
				|| _key.PrivateKey.Length != _key.PublicKey.Length)
		{
			throw new CryptographicException("Bad key material.");
		}

		byte[] signature;

		if (_key.IsEd25519()) {
			signature = new byte[SignatureLength25519];
			if (prehashed) {
				SignEd25519Ph( data, 0, data.Length, true, context, _key.PublicKey, _key.PrivateKey, signature );
			} else {
				// A null or empty context selects plain Ed25519, which hashes no domain prefix. A
				// non-empty context selects the context variant, which accepts 1 to 255 bytes.
				// Ed448 always passes its context through, even when it is empty.
				if (context == null || context.Length == 0) {
					SignEd25519( data, 0, data.Length, _key.PublicKey, _key.PrivateKey, signature );
				} else {
					SignEd25519Ctx( data, 0, data.Length, context, _key.PublicKey, _key.PrivateKey, signature );
				}
			}
		} else if (_key.IsEd448()) {
			signature = new byte[SignatureLength448];
			if (prehashed) {
				SignEd448Ph( data, 0, data.Length, true, context, _key.PublicKey, _key.PrivateKey, signature );
			} else {
				SignEd448( data, 0, data.Length, context, _key.PublicKey, _key.PrivateKey, signature );

			}
		} else {
			throw new CryptographicException("Bad key material.");
		}
		return signature;
	}

	public bool VerifyEddsa(byte[] data, byte[] signature, bool prehashed, byte[] context)
	{
		// A public key of the wrong length for the curve, a signature of the wrong length, or a
		// non-Edwards key yields false rather than an exception. An over-long context or a wrong
		// prehash length still throws inside the routines.
		if (_key.PublicKey == null || _key.PublicKey.Length != _key.GetPublicKeyLength())
		{
			return false;
		}
		if (_key.IsEd25519()) {
			if (signature.Length != SignatureLength25519) {
				return false;
			}
			if (prehashed) {
				return VerifyEd25519Ph(data, 0, data.Length, true, context, _key.PublicKey, signature);
			}

			if (context == null || context.Length == 0) {
				return VerifyEd25519(data, 0, data.Length, _key.PublicKey, signature);
			}
			return VerifyEd25519Ctx(data, 0, data.Length, context, _key.PublicKey, signature);
		}
		if (_key.IsEd448()) {
			if (signature.Length != SignatureLength448) {
				return false;
			}
			if (prehashed) {
				return VerifyEd448Ph(data, 0, data.Length, true, context, _key.PublicKey, signature);
			}
			return VerifyEd448(data, 0, data.Length, context, _key.PublicKey, signature);
		}

		return false;
	}

	/*
	 * STATIC FUNCTIONS BELOW
	 */
	private static byte[] FinishMac(HmacEngine mac, byte[] sharedInfo, bool appendLength)
	{

		// Completes an HMAC that was started over ciphertext. It appends the shared info if there
		// is any, and then, when appendLength is set, the info's length in bits as 8 bytes: 10
		// bytes of shared info give 80, and no shared info gives eight zero bytes. It then
		// finalizes and returns the tag.
		if (sharedInfo!=null && sharedInfo.Length!=0) {
			mac.Update( sharedInfo, false );
		}
		if (appendLength) {
			byte[] lengthBytes;

			if (sharedInfo!=null && sharedInfo.Length!=0) {

				lengthBytes = BufferHelper.LongToBytes(sharedInfo.Length * 8L, 8);
			} else {
				lengthBytes = new byte[8];
			}
			mac.Update( lengthBytes, false );
		}
		mac.Update( _empty, true );
		return mac.GetMac();
	}

	private static byte[] X963Kdf(byte[] secret, byte[] sharedInfo, string hashName, int length, int counterStart)
	{
		// Counter-mode KDF. Each block is the hash of the secret, a 4-byte counter and the shared
		// info, and blocks are concatenated until length bytes are filled.
		int hashLength = CryptoEngine.GetHashSize( hashName );
		// The number of blocks, rounded up. With SHA256's 32-byte blocks, both 64 and 48 requested
		// bytes give (length−1)/32 + 1 = 2 blocks.
		int last = (length-1)/hashLength + 1;
		int counter;
		// Starting at 0 also lowers the last counter, so the block count is unchanged: counters 0
		// and 1 instead of 1 and 2.
		if (counterStart==0) {
			counter = 0;
			last--;
		} else {
			counter = 1;
		}
		if (sharedInfo==null) {
			sharedInfo = _empty;
		}
		byte[] output = new byte[length];
		int position = 0;
		DigestEngine digest = new DigestEngine();
		digest.SetAlgorithm(hashName);
		while (counter<=last) {

			byte[] counterBytes = BufferHelper.IntToBytes(counter, 4);
			digest.Reset();
			digest.Update( secret, false );
			digest.Update( counterBytes, false );
			digest.Update( sharedInfo, true );
			byte[] block = digest.GetHash();
			// The last block copies only what is still needed, for example 16 of 32 bytes when 48
			// are requested.
			if (counter==last) {
				System.Array.Copy( block, 0, output, position, length-position );
			} else {
				System.Array.Copy( block, 0, output, position, hashLength );
			}
			position += hashLength;
			counter++;
		}
		return output;
	}

	private static byte[] X963KdfAlternate(byte[] secret, byte[] sharedInfo, string hashName, int length, int counterStart)
	{
		// Uses the same block layout as X963Kdf: the secret, then the 4-byte counter, then the
		// shared info.
		int hashLength = CryptoEngine.GetHashSize( hashName );
		int last = (length-1)/hashLength + 1;
		int counter;
		if (counterStart==0) {
			counter = 0;
			last--;
		} else {
			counter = 1;
		}
		if (sharedInfo==null) {
			sharedInfo = _empty;
		}
		byte[] output = new byte[length];
		int position = 0;

		DigestEngine digest = new DigestEngine();
		digest.SetAlgorithm(hashName);
		while (counter<=last) {

			byte[] counterBytes = BufferHelper.IntToBytes( counter, 4 );
			digest.Reset();
			digest.Update( secret, false );
			digest.Update( counterBytes, false );
			digest.Update( sharedInfo, true );
			byte[] block = digest.GetHash();
			if (counter==last) {
				System.Array.Copy( block, 0, output, position, length-position );
			} else {
				System.Array.Copy( block, 0, output, position, hashLength );
			}
			position += hashLength;
			counter++;
		}
		return output;
	}

	private static byte[] HashSecret(int algorithm, byte[] label, byte[] secret, byte[] seed, byte[] hmacKey)
	{
		string macName;
		// Algorithms 7 to 11 produce an HMAC keyed with hmacKey over label, secret and seed. Every
		// other value hashes the same three inputs with a plain digest. EcdsaKey.GetHashName maps
		// the number to a name in both cases, and label and seed must be non-null because their
		// lengths are read.
		if (algorithm>=7 && algorithm<=11) {
			HmacEngine mac = new HmacEngine();
			macName = EcdsaKey.GetHashName(algorithm);
			mac.Initialize( macName, hmacKey );
			mac.Update(label, 0, label.Length, false);
			mac.Update(secret, 0, secret.Length, false);
			mac.Update(seed, 0, seed.Length, true);
			return mac.GetMac();
		}
		DigestEngine digest = new DigestEngine();
		string hashName = EcdsaKey.GetHashName(algorithm);
		digest.SetAlgorithm(hashName);
		digest.Update( label, 0, label.Length, false );
		digest.Update( secret, 0, secret.Length, false );
		digest.Update( seed, 0, seed.Length, true );
		return digest.GetHash();
	}


	/*
	 * Ed25519 signing
	 */
	private static void SignEd25519(byte[] message, int offset, int length, byte[] publicKey, byte[] privateKey, byte[] signature)
	{

		// Ed25519 signing. SHA-512 of the 32-byte private key is clamped into the secret scalar,
		// and its upper 32 bytes with the message give the nonce. R, the nonce times the base
		// point, fills bytes 0-31, and S, built from the challenge hash of R, the public key and
		// the message, fills bytes 32-63.
		if (privateKey.Length != 32 || publicKey.Length != 32) {
			throw new CryptographicException(BadKeyLength);
		}
		if (signature.Length < SignatureLength25519) {
			throw new CryptographicException(BadSignatureLength);
		}
		CurvePoint point = new CurvePoint();

		DigestEngine digest = new DigestEngine();
		digest.SetAlgorithm("SHA512");
		byte[] expanded = digest.ComputeHash(privateKey);
		// Clamping clears the low three bits of byte 0, and in byte 31 clears the top bit and sets
		// bit 6. 0xFF becomes 0xF8 in byte 0 and 0x7F in byte 31.
		expanded[0] = (byte)(expanded[0] & 248);
		expanded[31] = (byte)(expanded[31] & 63 | 64);
		digest.Reset();
		// The nonce hash uses only the second half of the expanded key, bytes 32 to 63.
		digest.Update( expanded, 32, 32, false );
		digest.Update( message, offset, length, true );
		byte[] nonce = digest.GetHash();
		EdwardsMath2.ReduceScalar( nonce );
		EdwardsMath2.ScalarMultBase(ref point, nonce);
		EdwardsMath2.EncodePoint( signature, point );
		digest.Reset();
		// The challenge hashes the R just written into the signature's first 32 bytes, so the
		// encoding must come first.
		digest.Update( signature, 0, 32, false );
		digest.Update( publicKey, 0, 32, false );
		digest.Update( message, offset, length, true );
		byte[] challenge = digest.GetHash();
		EdwardsMath2.ReduceScalar( challenge );
		// ComputeSignatureScalar combines challenge, clamped key and nonce into S at offset 32.
		EdwardsMath2.ComputeSignatureScalar( signature, 32, challenge, expanded, nonce );
	}

	private static void SignEd25519Ctx(byte[] message, int offset, int length, byte[] context, byte[] publicKey, byte[] privateKey, byte[] signature)
	{

		// Same as SignEd25519, except that both hashes start with _dom2Context, the encoded
		// context length and the context. The context must be 1 to 255 bytes.
		if (privateKey.Length != 32 || publicKey.Length != 32) {
			throw new CryptographicException(BadKeyLength);
		}
		if (context.Length == 0 || context.Length > 255) {
			throw new CryptographicException(BadContextLength);
		}
		if (signature.Length < SignatureLength25519) {
			throw new CryptographicException(BadSignatureLength);
		}
		CurvePoint point = new CurvePoint();

		DigestEngine digest = new DigestEngine();
		digest.SetAlgorithm("SHA512");
		byte[] expanded = digest.ComputeHash(privateKey);
		expanded[0] = (byte)(expanded[0] & 248);
		expanded[31] = (byte)(expanded[31] & 63 | 64);
		digest.Reset();

		digest.Update(_dom2Context, 0, _dom2Context.Length, false);
		byte[] lengthBytes = BufferHelper.EncodeLength( context.Length );
		digest.Update( lengthBytes, 0, lengthBytes.Length, false );
		digest.Update( context, 0, context.Length, false );

		digest.Update( expanded, 32, 32, false );
		digest.Update( message, offset, length, true );
		byte[] nonce = digest.GetHash();
		EdwardsMath2.ReduceScalar( nonce );
		EdwardsMath2.ScalarMultBase(ref point, nonce);
		EdwardsMath2.EncodePoint( signature, point );
		digest.Reset();

		digest.Update(_dom2Context, 0, _dom2Context.Length, false);
		digest.Update( lengthBytes, 0, lengthBytes.Length, false );
		digest.Update( context, 0, context.Length, false );
		digest.Update( signature, 0, 32, false );
		digest.Update( publicKey, 0, 32, false );
		digest.Update( message, offset, length, true );
		byte[] challenge = digest.GetHash();
		EdwardsMath2.ReduceScalar( challenge );
		EdwardsMath2.ComputeSignatureScalar( signature, 32, challenge, expanded, nonce );
	}

	/*
	 * Ed25519ph signing
	 */
	private static void SignEd25519Ph(byte[] message, int offset, int length, bool prehashed, byte[] context, byte[] publicKey, byte[] privateKey, byte[] signature)
	{

		// Ed25519ph. The message is reduced to a 64-byte SHA-512 hash, or taken as already hashed
		// and then required to be exactly 64 bytes. That hash replaces the message in both hashes,
		// which begin with _dom2Prehash, the context length and the context. An empty context is
		// allowed here.
		if (privateKey.Length != 32 || publicKey.Length != 32) {
			throw new CryptographicException(BadKeyLength);
		}
		if (context.Length > 255) {
			throw new CryptographicException(BadContextLength);
		}
		if (signature.Length < SignatureLength25519) {
			throw new CryptographicException(BadSignatureLength);
		}
		CurvePoint point = new CurvePoint();

		DigestEngine digest = new DigestEngine();
		byte[] nonce;
		digest.SetAlgorithm("SHA512");
		byte[] messageHash;
		if (prehashed) {
			if (length!=SignatureLength25519) {
				throw new CryptographicException(BadHashLength);
			}
			messageHash = new byte[length];
			System.Array.Copy( message, offset, messageHash, 0, length );
		} else {
			digest.Update( message, offset, length, true );
			messageHash = digest.GetHash();
			digest.Reset();
		}

		// The same digest object expands the private key. In the non-prehashed branch it was reset
		// after the message hash.
		byte[] expanded = digest.ComputeHash(privateKey);
		expanded[0] = (byte)(expanded[0] & 248);
		expanded[31] = (byte)(expanded[31] & 63 | 64);
		digest.Reset();

		digest.Update(_dom2Prehash, 0, _dom2Prehash.Length, false);
		byte[] lengthBytes = BufferHelper.EncodeLength(context.Length);
		digest.Update( lengthBytes, 0, lengthBytes.Length, false );
		digest.Update( context, 0, context.Length, false );
		digest.Update( expanded, 32, 32, false );
		digest.Update( messageHash, 0, messageHash.Length, true );
		nonce = digest.GetHash();
		EdwardsMath2.ReduceScalar( nonce );
		EdwardsMath2.ScalarMultBase(ref point, nonce);
		EdwardsMath2.EncodePoint( signature, point );
		digest.Reset();

		digest.Update(_dom2Prehash, 0, _dom2Prehash.Length, false);
		digest.Update( lengthBytes, 0, lengthBytes.Length, false );
		digest.Update( context, 0, context.Length, false );
		digest.Update( signature, 0, 32, false );
		digest.Update( publicKey, 0, 32, false );
		digest.Update( messageHash, 0, messageHash.Length, true );
		byte[] challenge = digest.GetHash();
		EdwardsMath2.ReduceScalar( challenge );
		EdwardsMath2.ComputeSignatureScalar( signature, 32, challenge, expanded, nonce );
	}

	/*
	 * Ed25519 verification
	 */
	private static bool VerifyEd25519(byte[] message, int offset, int length, byte[] publicKey, byte[] signature)
	{

		// Rejects an S with any of its top three bits set and a public key that does not decode.
		// It recomputes the challenge from R, the public key and the message, builds a point with
		// DoubleScalarMult from challenge, public point and S, and requires its 32-byte encoding
		// to equal R.
		if (publicKey.Length != 32) {
			throw new CryptographicException(BadPublicKeyLength);
		}
		if (signature.Length != SignatureLength25519) {
			throw new CryptographicException(BadSignatureLength);
		}
		CurvePoint publicPoint = new CurvePoint();

		ScalarValue check = new ScalarValue();
		DigestEngine digest = new DigestEngine();
		digest.SetAlgorithm("SHA512");
		// Any of bits 5-7 of byte 63 set means S is at least 2^253, too large for a reduced
		// scalar.
		if ((signature[63] & 0xe0) != 0 || !EdwardsMath2.DecodePoint(ref publicPoint, publicKey)) {
			return false;
		}
		byte[] s = new byte[32];
		System.Array.Copy( signature, 32, s, 0, 32 );
		digest.Update( signature, 0, 32, false );
		digest.Update( publicKey, 0, publicKey.Length, false );
		digest.Update( message, offset, length, true );
		byte[] challenge = digest.GetHash();
		EdwardsMath2.ReduceScalar( challenge );
		EdwardsMath2.DoubleScalarMult(ref check, challenge, publicPoint, s);
		byte[] encoded = new byte[32];
		EdwardsMath2.EncodeScalarValue( encoded, check );
		for (int i = 0; i < 32; i++) {
			if (encoded[i] != signature[i]) {
				return false;
			}
		}
		return true;
	}

	private static bool VerifyEd25519Ctx(byte[] message, int offset, int length, byte[] context, byte[] publicKey, byte[] signature)
	{
		// Context form of VerifyEd25519, hashing the same domain prefix as SignEd25519Ctx. A
		// context outside 1 to 255 bytes throws.
		if (publicKey.Length != 32) {
			throw new CryptographicException(BadPublicKeyLength);
		}
		if (signature.Length != SignatureLength25519) {
			throw new CryptographicException(BadSignatureLength);
		}
		if (context.Length == 0 || context.Length > 255) {
			throw new CryptographicException(BadContextLength);
		}
		CurvePoint publicPoint = new CurvePoint();

		ScalarValue check = new ScalarValue();
		DigestEngine digest = new DigestEngine();
		digest.SetAlgorithm("SHA512");
		if ((signature[63] & 0xe0) != 0 || !EdwardsMath2.DecodePoint(ref publicPoint, publicKey)) {
			return false;
		}
		byte[] s = new byte[32];
		System.Array.Copy( signature, 32, s, 0, 32 );
		byte[] challenge;
		byte[] lengthBytes = BufferHelper.EncodeLength(context.Length);

		digest.Update(_dom2Context, 0, _dom2Context.Length, false);
		digest.Update( lengthBytes, 0, lengthBytes.Length, false );
		digest.Update( context, 0, context.Length, false );
		digest.Update( signature, 0, 32, false );
		digest.Update( publicKey, 0, 32, false );
		digest.Update( message, offset, length, true );
		challenge = digest.GetHash();
		EdwardsMath2.ReduceScalar( challenge );
		EdwardsMath2.DoubleScalarMult(ref check, challenge, publicPoint, s);
		byte[] encoded = new byte[32];
		EdwardsMath2.EncodeScalarValue( encoded, check );

		for (int i = 0; i < 32; i++) {
			if (encoded[i] != signature[i]) {
				return false;
			}
		}
		return true;
	}

	/*
	 * Ed25519ph verification
	 */
	private static bool VerifyEd25519Ph(byte[] message, int offset, int length, bool prehashed, byte[] context, byte[] publicKey, byte[] signature)
	{

		// Prehash form of VerifyEd25519. The challenge hashes the 64-byte message hash under
		// _dom2Prehash, and an empty context is allowed.
		if (publicKey.Length != 32) {
			throw new CryptographicException(BadPublicKeyLength);
		}
		if (signature.Length != SignatureLength25519) {
			throw new CryptographicException(BadSignatureLength);
		}
		if (context.Length > 255) {
			throw new CryptographicException(BadContextLength);
		}
		CurvePoint publicPoint = new CurvePoint();
		ScalarValue check = new ScalarValue();

		if ((signature[63] & 0xe0) != 0 || !EdwardsMath2.DecodePoint(ref publicPoint, publicKey)) {
			return false;
		}
		byte[] messageHash;
		byte[] s;
		DigestEngine digest = new DigestEngine();
		digest.SetAlgorithm("SHA512");
		if (prehashed) {
			if (length!=SignatureLength25519) {
				throw new CryptographicException(BadHashLength);
			}
			messageHash = new byte[length];
			System.Array.Copy( message, offset, messageHash, 0, length );
		} else {
			digest.Update( message, offset, length, true );
			messageHash = digest.GetHash();
			digest.Reset();
		}
		s = new byte[32];
		System.Array.Copy( signature, 32, s, 0, 32 );
		byte[] lengthBytes = BufferHelper.EncodeLength(context.Length);
		digest.Update(_dom2Prehash, 0, _dom2Prehash.Length, false);
		digest.Update( lengthBytes, 0, lengthBytes.Length, false );
		digest.Update( context, 0, context.Length, false );
		digest.Update( signature, 0, 32, false );
		digest.Update( publicKey, 0, 32, false );
		digest.Update( messageHash, 0, messageHash.Length, true );
		byte[] challenge = digest.GetHash();
		EdwardsMath2.ReduceScalar( challenge );
		EdwardsMath2.DoubleScalarMult(ref check, challenge, publicPoint, s);
		byte[] encoded = new byte[32];
		EdwardsMath2.EncodeScalarValue( encoded, check );
		for (int i = 0; i < 32; i++) {
			if (encoded[i] != signature[i]) {
				return false;
			}
		}
		return true;
	}

	/*
	 * Ed448 signing
	 */
	private static void SignEd448(byte[] message, int offset, int length, byte[] context, byte[] publicKey, byte[] privateKey, byte[] signature)
	{
		// Ed448 signing with 912-bit (114-byte) ShakeHash2 outputs. The 57-byte key expands to 114
		// bytes, and the first half, clamped, becomes the secret scalar. The second half with the
		// prefixed message gives the nonce. R fills bytes 0-56, S fills bytes 57-112, and byte 113
		// is zero.
		if (privateKey.Length != 57 || publicKey.Length != 57) {
			throw new CryptographicException(BadKeyLength);
		}
		if (context.Length > 255) {
			throw new CryptographicException(BadContextLength);
		}
		if (signature.Length != SignatureLength448) {
			throw new CryptographicException(BadSignatureLength);
		}
		EdwardsPointState point = new EdwardsPointState();
		ShakeHash2 shake = new ShakeHash2();
		shake.SetOutputBits(912);

		byte[] expanded = shake.ComputeHash(privateKey, 0, 57);
		// Clamping clears the two low bits of byte 0 and sets the top bit of byte 55.
		expanded[0] = (byte)(expanded[0] & 252);
		expanded[55] = (byte)(expanded[55] | 128);
		uint[] secret = new uint[14];
		EdwardsMath2.DecodeScalar448(ref secret, expanded);
		shake.Initialize();
		shake.SetOutputBits(912);
		// Every SHAKE input starts with _dom4Context, the context length and the context, even
		// when the context is empty.
		shake.TransformBlock( _dom4Context, 0, _dom4Context.Length, null, 0 );
		byte[] lengthBytes = BufferHelper.EncodeLength( context.Length );
		shake.TransformBlock( lengthBytes, 0, lengthBytes.Length, lengthBytes, 0 );
		shake.TransformBlock( context, 0, context.Length, context, 0 );
		// Bytes 57 to 113 of the expansion act as the nonce prefix.
		shake.TransformBlock( expanded, 57, 57, expanded, 57 );
		shake.TransformFinalBlock( message, offset, length );
		byte[] nonceHash = shake.Hash;
		uint[] nonce = new uint[14];
		// The 114-byte hash is reduced to a 14-word scalar before the nonce point is computed and
		// encoded as R.
		EdwardsMath2.ReduceWide448(ref nonce, nonceHash, nonceHash.Length);
		EdwardsMath2.ScalarMultBase448( point, nonce );
		EdwardsMath2.EncodePoint448( signature, point );
		shake.Initialize();
		shake.SetOutputBits(912);
		shake.TransformBlock( _dom4Context, 0, _dom4Context.Length, null, 0 );

		shake.TransformBlock( lengthBytes, 0, lengthBytes.Length, lengthBytes, 0 );
		shake.TransformBlock( context, 0, context.Length, context, 0 );

		shake.TransformBlock( signature, 0, 57, signature, 0 );

		shake.TransformBlock( publicKey, 0, 57, publicKey, 0 );
		shake.TransformFinalBlock( message, offset, length );
		byte[] challengeHash = shake.Hash;
		uint[] challenge = new uint[14];
		EdwardsMath2.ReduceWide448(ref challenge, challengeHash, challengeHash.Length);
		// MultiplyAdd448 updates nonce in place from challenge and secret, and the array then
		// holds the S that is encoded next.
		EdwardsMath2.MultiplyAdd448(ref nonce, 14, challenge, 14, secret, 14, -1);
		byte[] sBytes = new byte[ScalarLength448];

		EdwardsMath2.EncodeScalar448(ref sBytes, nonce, ScalarLength448);
		System.Array.Copy( sBytes, 0, signature, 57, ScalarLength448 );
		// The last byte of an Ed448 signature is zero, and verification rejects anything else.
		signature[113] = 0;
	}



	/*
	 * Ed448ph signing
	 */
	private static void SignEd448Ph(byte[] message, int offset, int length, bool prehashed, byte[] context, byte[] publicKey, byte[] privateKey, byte[] signature)
	{

		// Ed448ph. It works like SignEd448, but the message is first reduced to a 64-byte
		// (512-bit) hash, or taken as one when prehashed, and the hashes begin with _dom4Prehash.
		if (privateKey.Length != 57 || publicKey.Length != 57) {
			throw new CryptographicException(BadKeyLength);
		}
		if (context.Length > 255) {
			throw new CryptographicException(BadContextLength);
		}
		if (signature.Length != SignatureLength448) {
			throw new CryptographicException(BadSignatureLength);
		}
		EdwardsPointState point = new EdwardsPointState();

		ShakeHash2 shake = new ShakeHash2();
		byte[] messageHash;
		if (prehashed) {
			// The 64-byte constant matches the 512-bit output of the non-prehashed branch.
			if (length!=SignatureLength25519) {
				throw new CryptographicException(BadHashLength);
			}
			messageHash = new byte[length];
			System.Array.Copy( message, offset, messageHash, 0, length );
		} else {
			shake.SetOutputBits(512);
			messageHash = shake.ComputeHash( message, offset, length );
		}
		// Initialize resets the SHAKE state, so the key expansion and the hashes below start fresh
		// after the message hash.
		shake.Initialize();
		shake.SetOutputBits(912);
		byte[] expanded = shake.ComputeHash( privateKey, 0, 57 );

		expanded[0] = (byte)(expanded[0] & 252);
		expanded[55] = (byte)(expanded[55] | 128);
		uint[] secret = new uint[14];
		EdwardsMath2.DecodeScalar448(ref secret, expanded);
		shake.Initialize();
		shake.SetOutputBits(912);
		shake.TransformBlock( _dom4Prehash, 0, _dom4Prehash.Length, null, 0 );
		byte[] lengthBytes = BufferHelper.EncodeLength( context.Length );

		shake.TransformBlock( lengthBytes, 0, lengthBytes.Length, lengthBytes, 0 );
		shake.TransformBlock( context, 0, context.Length, context, 0 );
		shake.TransformBlock( expanded, 57, 57, expanded, 57 );
		shake.TransformFinalBlock( messageHash, 0, messageHash.Length );
		byte[] nonceHash = shake.Hash;
		uint[] nonce = new uint[14];
		EdwardsMath2.ReduceWide448(ref nonce, nonceHash, nonceHash.Length);
		EdwardsMath2.ScalarMultBase448( point, nonce );
		EdwardsMath2.EncodePoint448( signature, point );
		shake.Initialize();
		shake.SetOutputBits(912);

		shake.TransformBlock(_dom4Prehash, 0, _dom4Prehash.Length, null, 0 );
		shake.TransformBlock( lengthBytes, 0, lengthBytes.Length, lengthBytes, 0 );
		shake.TransformBlock( context, 0, context.Length, context, 0 );
		shake.TransformBlock( signature, 0, 57, signature, 0 );
		shake.TransformBlock( publicKey, 0, 57, publicKey, 0 );
		shake.TransformFinalBlock( messageHash, 0, messageHash.Length );
		byte[] challengeHash = shake.Hash;
		uint[] challenge = new uint[14];
		EdwardsMath2.ReduceWide448(ref challenge, challengeHash, challengeHash.Length);
		EdwardsMath2.MultiplyAdd448(ref nonce, 14, challenge, 14, secret, 14, -1);
		byte[] sBytes = new byte[ScalarLength448];

		EdwardsMath2.EncodeScalar448(ref sBytes, nonce, ScalarLength448);
		System.Array.Copy(sBytes, 0, signature, 57, ScalarLength448);
		signature[113] = 0;
	}

	/*
	 * Ed448 verification
	 */
	private static bool VerifyEd448(byte[] message, int offset, int length, byte[] context, byte[] publicKey, byte[] signature)
	{

		// Decodes the public point and R, failing on a non-zero byte 113, and decodes S. It
		// recomputes the challenge as SignEd448 does, then compares the point built from S with
		// the public point multiplied by the challenge plus R, after normalizing both.
		if (publicKey.Length != 57) {
			throw new CryptographicException(BadPublicKeyLength);
		}
		if (signature.Length != SignatureLength448) {
			throw new CryptographicException(BadSignatureLength);
		}
		if (context.Length > 255) {
			throw new CryptographicException(BadContextLength);
		}
		FieldNumber check = new FieldNumber();
		FieldNumber rField = new FieldNumber();
		FieldNumber sBase = new FieldNumber();
		FieldContext rContext = new FieldContext();
		EdwardsPointState publicPoint = new EdwardsPointState();
		EdwardsPointState rPoint = new EdwardsPointState();
		if (signature[113] != 0 || !EdwardsMath2.DecodePoint448(ref publicPoint, publicKey)
				|| !EdwardsMath2.DecodePoint448(ref rPoint, signature))
		{
			return false;
		}
		byte[] sBytes = new byte[57];
		uint[] s = new uint[14];
		System.Array.Copy( signature, 57, sBytes, 0, 57 );
		// A zero return from DecodeScalar448 rejects the signature's S bytes.
		if (EdwardsMath2.DecodeScalar448(ref s, sBytes) == 0) {
			return false;
		}
		ShakeHash2 shake = new ShakeHash2();
		shake.SetOutputBits(912);
		shake.TransformBlock(_dom4Context, 0, _dom4Context.Length, null, 0 );
		byte[] challengeHash;
		byte[] lengthBytes = BufferHelper.EncodeLength(context.Length);
		shake.TransformBlock( lengthBytes, 0, lengthBytes.Length, lengthBytes, 0 );
		shake.TransformBlock( context, 0, context.Length, context, 0 );
		shake.TransformBlock( signature, 0, 57, signature, 0 );
		shake.TransformBlock( publicKey, 0, 57, publicKey, 0 );
		shake.TransformFinalBlock( message, offset, length );
		challengeHash = shake.Hash;
		uint[] challenge = new uint[14];
		EdwardsMath2.ReduceWide448(ref challenge, challengeHash, challengeHash.Length);
		EdwardsMath2.ScalarToField(ref sBase, s, 448);
		EdwardsMath2.LoadPoint(ref check, publicPoint);
		EdwardsMath2.MultiplyPoint(ref check, challenge);
		EdwardsMath2.LoadPoint(ref rField, rPoint);
		EdwardsMath2.ToContext(ref rContext, rField);
		EdwardsMath2.AddPoint(ref check, rContext);
		EdwardsMath2.Normalize( sBase );
		EdwardsMath2.Normalize( check );
		return EdwardsMath2.PointsEqual( check, sBase );
	}

	/*
	 * Ed448ph verification
	 */
	private static bool VerifyEd448Ph(byte[] message, int offset, int length, bool prehashed, byte[] context, byte[] publicKey, byte[] signature)
	{

		// Prehash form of VerifyEd448. It uses _dom4Prehash and the 64-byte message hash in place
		// of the message, and a prehashed input of any other length throws.
		if (publicKey.Length != 57) {
			throw new CryptographicException(BadPublicKeyLength);
		}
		if (signature.Length != SignatureLength448) {
			throw new CryptographicException(BadSignatureLength);
		}
		if (context.Length > 255) {
			throw new CryptographicException(BadContextLength);
		}
		FieldNumber check = new FieldNumber();
		FieldNumber rField = new FieldNumber();
		FieldNumber sBase = new FieldNumber();
		FieldContext rContext = new FieldContext();
		EdwardsPointState publicPoint = new EdwardsPointState();
		EdwardsPointState rPoint = new EdwardsPointState();
		if (signature[113] != 0 || !EdwardsMath2.DecodePoint448(ref publicPoint, publicKey)
				|| !EdwardsMath2.DecodePoint448(ref rPoint, signature))
		{
			return false;
		}
		byte[] sBytes = new byte[57];
		uint[] s = new uint[14];
		System.Array.Copy( signature, 57, sBytes, 0, 57 );
		if (EdwardsMath2.DecodeScalar448(ref s, sBytes) == 0) {
			return false;
		}
		byte[] lengthBytes, challengeHash, messageHash;
		ShakeHash2 shake = new ShakeHash2();
		if (prehashed) {
			if (length!=SignatureLength25519) {
				throw new CryptographicException(BadHashLength);
			}
			messageHash = new byte[length];
			System.Array.Copy( message, offset, messageHash, 0, length );
		} else {
			shake.SetOutputBits(512);
			messageHash = shake.ComputeHash( message, offset, length );
		}
		shake.Initialize();
		shake.SetOutputBits(912);
		shake.TransformBlock(_dom4Prehash, 0, _dom4Prehash.Length, null, 0 );
		lengthBytes = BufferHelper.EncodeLength(context.Length);
		shake.TransformBlock( lengthBytes, 0, lengthBytes.Length, lengthBytes, 0 );
		shake.TransformBlock( context, 0, context.Length, context, 0 );
		shake.TransformBlock( signature, 0, 57, signature, 0 );
		shake.TransformBlock( publicKey, 0, 57, publicKey, 0 );
		shake.TransformFinalBlock( messageHash, 0, messageHash.Length );
		challengeHash = shake.Hash;
		uint[] challenge = new uint[14];
		EdwardsMath2.ReduceWide448(ref challenge, challengeHash, challengeHash.Length);
		EdwardsMath2.ScalarToField(ref sBase, s, 448);
		EdwardsMath2.LoadPoint(ref check, publicPoint);
		EdwardsMath2.MultiplyPoint(ref check, challenge);
		EdwardsMath2.LoadPoint(ref rField, rPoint);
		EdwardsMath2.ToContext(ref rContext, rField);
		EdwardsMath2.AddPoint(ref check, rContext);
		EdwardsMath2.Normalize( sBase );
		EdwardsMath2.Normalize( check );
		return EdwardsMath2.PointsEqual( check, sBase );
	}
}
}
