/*
 * Wraps Windows CNG (BCrypt) AES handles to encrypt and decrypt byte ranges in ECB, CBC, CFB, a
 * counter mode built on ECB, and XTS, and also holds a Triple DES algorithm class and an
 * ICryptoTransform adapter over a transform core. Initialize opens the provider, sets the chaining
 * mode and imports the key from a key-data blob. XTS setup goes through ImportKeyMaterial instead,
 * which either uses the XTS-AES provider or imports separate data and tweak keys for a manual XEX
 * path with ciphertext stealing. Encrypt and Decrypt dispatch on the stored mode. The IV buffer,
 * counter position, keystream block and sector number are instance state carried between calls, so
 * calls on one instance must stay in stream order.
 */
using System;
using System.Text;
using System.Security;
using System.Security.Cryptography;

using System.Runtime.InteropServices;
using nsoftware.Sys.Internal.Public;

namespace AeadCiphers {
	internal partial class NativeCipher {
		/// <summary>
		/// Both the AES block and the IV buffer are this many bytes; XorBlock and the counter
		/// keystream assume it.
		/// </summary>
		public const int BlockLength = 16; //block size.
		/// <summary>
		/// XTS data-unit length used when Initialize or ImportDefaultKey sets up XTS; manual XTS
		/// starts a fresh tweak every 512 / 16 = 32 blocks.
		/// </summary>
		public const int MessageBlockSize = 512; //default xts message block length.

		//available modes.
		private const int ModeDefault = 0; //default xts selection.
		/// <summary>
		/// These values match the literals 1 and 2 that SetXtsOverride stores in _xtsMode and
		/// UseNativeXts tests; 0 leaves the choice to XtsSupported.
		/// </summary>
		private const int ModeNative = 1; //native xts allowed.
		private const int ModeManual = 2; //xts built on ecb.
		/// <summary>
		/// Mode values outside the standard CipherMode members: counter mode runs on an ECB key
		/// through ProcessCounter, and XTS is routed to ProcessXts before any other mode handling.
		/// </summary>
		private const CipherMode CounterMode = ( CipherMode )6;
		private const CipherMode XtsMode = ( CipherMode )7;
		private CipherMode _cipherMode;
		private PaddingMode _paddingMode;
		/// <summary>
		/// Null for ECB. For the other modes it is a 16-byte buffer passed to each BCrypt call, and
		/// in counter mode it is the big-endian counter that IncrementCounter advances.
		/// </summary>
		private byte[] _iv;
		private int _ivLength;
		/// <summary>
		/// ProcessXts advances this by the number of whole data units written; SetStreamPosition
		/// overwrites it.
		/// </summary>
		private long _sector; //current sector number.
		private int _dataUnitLength;
		private byte[] _originalKey; //store original key so it can be used to re-initialize the cipher.
		/// <summary>
		/// Starts at 0, so UseNativeXts depends only on XtsSupported until SetXtsOverride stores 1
		/// or 2.
		/// </summary>
		private int _xtsMode; //selects the xts implementation.

		public static bool FallbackEnabled = false;
		/// <summary>
		/// Read by UseNativeXts on every call, so it must be set before keys are imported: the
		/// handles ImportKeyMaterial creates belong to the path chosen at that time.
		/// </summary>
		public static bool XtsSupported = true;

		int _blockSize = BlockLength;
		/// <summary>
		/// Provider, key and key-object handles. The key objects are unmanaged buffers from
		/// Marshal.AllocHGlobal that must stay allocated while their key handles are in use, and
		/// only the manual XTS path sets the tweak pair.
		/// </summary>
		IntPtr _algorithm = IntPtr.Zero;
		IntPtr _key = IntPtr.Zero;
		IntPtr _keyObject = IntPtr.Zero;
		IntPtr _tweakKey = IntPtr.Zero; //key2.
		IntPtr _tweakKeyObject = IntPtr.Zero; //object2.

		/// <summary>
		/// Offset into _keyStream of the next unused keystream byte; 0 means a fresh counter block
		/// must be encrypted first.
		/// </summary>
		int _counterPosition; //block index used by counter block processing.
		/// <summary>
		/// Holds the encrypted counter block whose bytes are XORed with data. It persists across
		/// calls so that a partial block continues where the previous call stopped.
		/// </summary>
		byte[] _keyStream = new byte[BlockLength]; //backup counter value used by counter block processing.

		#region "Import"
		/// <summary>
		/// The finalizer passes false to Release; ReleaseResources suppresses finalization after an
		/// explicit release.
		/// </summary>
		~NativeCipher() {
			Release( false );
		}
		#endregion

		#region "Constructors"
		/// <summary>
		/// For XTS, only imports key material with the 512-byte data unit. For other modes the
		/// order is fixed: IV, provider, chaining mode, CFB segment size, PrepareCipher, and then
		/// key import into a key object sized by the provider.
		/// </summary>
		public void Initialize( byte[] key, byte[] iv, bool decrypting,
			CipherMode mode, PaddingMode padding, int feedbackSize ) {
			int status = 0;

			_paddingMode = padding;
			_cipherMode = mode;

			// XTS returns here before IV handling, so iv, feedbackSize and the chaining setup
			// below play no part in it.
			if ( _cipherMode == XtsMode )
			{ ImportKeyMaterial( key, MessageBlockSize ); return; }
			// ECB takes no IV; a zero IV length makes the BCrypt calls run without one.
			if ( mode == CipherMode.ECB ) {
				_iv = null;
				_ivLength = 0;
			} else {
				// setup iv.
				_iv = new byte[BlockLength];
				_ivLength = BlockLength;
				// A private copy is kept because the buffer is passed to every BCrypt call and, in
				// counter mode, incremented in place.
				ThreadWaiter.BlockCopy( iv, 0, _iv, 0, iv.Length );
			}

			status = BCryptNative.OpenAlgorithmProvider( out _algorithm, "AES", null, 0 );
			if ( status != 0 ) { throw new EngineException( 1003, "Cannot open AES algorithm provider." ); }

			byte[] chainMode;
			if ( mode == CipherMode.CBC ) { chainMode = Encoding.Unicode.GetBytes( BCryptNative.ChainModeCbc ); }
			else if ( mode == CipherMode.ECB ) { chainMode = Encoding.Unicode.GetBytes( BCryptNative.ChainModeEcb ); }
			else if ( mode == CipherMode.CFB ) { chainMode = Encoding.Unicode.GetBytes( BCryptNative.ChainModeCfb ); }
			else if ( mode == CounterMode ) { chainMode = Encoding.Unicode.GetBytes( BCryptNative.ChainModeEcb ); }
			else { throw new EngineException( 1001, "Invalid cipher mode." ); }

			BCryptNative.SetProperty( _algorithm, BCryptNative.ChainingModeProperty, chainMode );

			if ( mode == CipherMode.CFB ) {
				// feedbackSize is in bits: 8 gives a 1-byte segment, 128 gives 16 bytes.
				_blockSize = feedbackSize / 8;
				var feedback = BitConverter.GetBytes( _blockSize );

				status = BCryptNative.SetPropertyValue( _algorithm, BCryptNative.MessageBlockLengthProperty, feedback, 0 );

				// A not-supported status is fatal only for the 16-byte segment, and other segment
				// sizes continue to key import; any other nonzero status throws.
				if ( status == unchecked (( int )0xC00000BB) ) //not supported error.
                {
					if ( _blockSize == BlockLength ) { throw new EngineException( 1001, "CFB 128 cipher mode is not supported." ); }
				} else if ( status != 0 ) { throw new EngineException( 1001, "Failed to set cipher mode. Error code: " + status.ToString() ); }
			} else { _blockSize = BlockLength; }

			PrepareCipher();

			// The provider reports the size of key object it needs; this buffer stays in
			// _keyObject for as long as the key handle exists.
			var objectLength = BitConverter.ToInt32( BCryptNative.GetProperty( _algorithm, BCryptNative.ObjectLengthProperty ), 0 );
			_keyObject = Marshal.AllocHGlobal( objectLength );

			// Blob layout: header, 4-byte version field holding 1, 4-byte key length, then the
			// key. A 32-byte key gives the header length plus 40 bytes.
			var blob = new byte[BCryptNative.KeyDataBlobHeader.Length + 4 + 4 + key.Length];
			var offset = 0;
			ThreadWaiter.BlockCopy( BCryptNative.KeyDataBlobHeader, 0, blob, offset, BCryptNative.KeyDataBlobHeader.Length ); offset += BCryptNative.KeyDataBlobHeader.Length;
			// Only the low byte is written; the other three version bytes stay zero from the array
			// allocation.
			blob[offset] = 1; offset += 4; //version.
			ThreadWaiter.BlockCopy( BitConverter.GetBytes( key.Length ), 0, blob, offset, 4 ); offset += 4; //keylen.
			ThreadWaiter.BlockCopy( key, 0, blob, offset, key.Length ); //key.

			status = ( int )BCryptNative.ImportKey( _algorithm, IntPtr.Zero, BCryptNative.KeyDataBlobType, out _key, _keyObject, objectLength, blob, blob.Length, 0 );
			if ( status != 0 ) { throw new EngineException( 1004, "Cannot import key. Error code: " + status.ToString() ); }
		}

		/// <summary>
		/// Sets up XTS with the default 512-byte data unit.
		/// </summary>
		public void ImportDefaultKey( byte[] key )
		{ ImportKeyMaterial( key, MessageBlockSize ); }
		public void ImportKeyMaterial( byte[] key, int dataUnitLength ) //specifically for set up xts mode
        {
			// Release runs first so that handles from an earlier setup are freed before _algorithm
			// and _key are overwritten; this is also what lets SetXtsOverride call here again.
			Release( false );

			//copy the key to allow for rekeying.
			_originalKey = BufferHelper.Clone( key );

            // Setting the mode here routes Encrypt and Decrypt to ProcessXts even when this method
            // is called directly rather than from Initialize.
            _cipherMode = XtsMode;
			_dataUnitLength = dataUnitLength;

			// Native path: GenerateSymmetricKey receives the whole double-length key on the
			// XTS-AES provider, and the data-unit size becomes the key's message block length.
			if ( UseNativeXts() ) {
				if ( BCryptNative.OpenAlgorithmProvider( out _algorithm, "XTS-AES", null, 0 ) != 0 ) { throw new EngineException( 1003, "Cannot open XTS-AES algorithm provider." ); }

				//convert to symmetric key.
				if ( BCryptNative.GenerateSymmetricKey( _algorithm, out _key, null, 0, key, key.Length, 0 ) != 0 ) { throw new EngineException( 1004, "Failed to generate symmetric key." ); }

				byte[] length = BitConverter.GetBytes( dataUnitLength );
				if ( BCryptNative.SetKeyProperty( _key, BCryptNative.MessageBlockLengthProperty,
					length, length.Length, 0 ) != 0 ) { throw new EngineException( 1005, "Failed to set MessageBlockLength property." ); }
			} else {
				//key is 2x the size necessary to encrypt, so we need to split it up.
				var dataKey = BufferHelper.SubArray( key, 0, key.Length / 2 );
				// The first half is the data key and the second is the tweak key, so a 64-byte key
				// gives two 32-byte keys. An odd length drops the final byte.
				var tweakKey = BufferHelper.SubArray( key, key.Length / 2, key.Length / 2 );

				var status = BCryptNative.OpenAlgorithmProvider( out _algorithm, "AES", null, 0 );
				if ( status != 0 ) { throw new EngineException( 1003, "Cannot open AES algorithm provider." ); }

				// Both halves are imported as ECB keys; ProcessManualXts applies the tweaks around
				// plain block encryption.
				BCryptNative.SetProperty( _algorithm, BCryptNative.ChainingModeProperty, Encoding.Unicode.GetBytes( BCryptNative.ChainModeEcb ) );

				int objectLength = BitConverter.ToInt32( BCryptNative.GetProperty( _algorithm, BCryptNative.ObjectLengthProperty ), 0 );
				_keyObject = Marshal.AllocHGlobal( objectLength );

				// Same blob layout as in Initialize: header, version 1, key length, key bytes.
				ByteQueue2 dataBlob = new ByteQueue2();
				dataBlob.Append(BCryptNative.KeyDataBlobHeader);
				dataBlob.Append(new byte[] { 1, 0, 0, 0 });
				dataBlob.Write(BitConverter.GetBytes(dataKey.Length), 0, 4);
				dataBlob.Write(dataKey, 0, dataKey.Length);

				status = ( int )BCryptNative.ImportKey( _algorithm, IntPtr.Zero, BCryptNative.KeyDataBlobType, out _key, _keyObject, objectLength, dataBlob.GetBuffer(), dataBlob.GetLength(), 0 );
				if ( status != 0 ) { throw new EngineException( 1004, "Cannot import key. Error code: " + status.ToString() ); }

				// The tweak key gets its own key-object buffer of the same size, since each key
				// handle needs its own object buffer.
				_tweakKeyObject = Marshal.AllocHGlobal( objectLength );
				ByteQueue2 tweakBlob = new ByteQueue2();
				tweakBlob.Append(BCryptNative.KeyDataBlobHeader);
				tweakBlob.Append(new byte[] { 1, 0, 0, 0 });
				tweakBlob.Write(BitConverter.GetBytes(tweakKey.Length), 0, 4);
				tweakBlob.Write(tweakKey, 0, tweakKey.Length);

				status = ( int )BCryptNative.ImportKey( _algorithm, IntPtr.Zero, BCryptNative.KeyDataBlobType, out _tweakKey, _tweakKeyObject, objectLength, tweakBlob.GetBuffer(), tweakBlob.GetLength(), 0 );
				if ( status != 0 ) { throw new EngineException( 1004, "Cannot import key. Error code: " + status.ToString() ); }
			}
		}

		public CipherMode GetCipherMode() { return _cipherMode; }
		public PaddingMode GetPaddingMode() { return _paddingMode; }
		public int GetBlockSize() { return _blockSize; }
        #endregion

		#region "Processing"
		/// <summary>
		/// Returns the number of bytes written. Counter mode with no padding skips the block
		/// checks. Otherwise non-final calls must be whole blocks, and a final padded call adds one
		/// padded block, so 20 bytes give 16 + 16 = 32 and 32 bytes give 48.
		/// </summary>
		public int Encrypt( byte[] input, int inputOffset, int length, byte[] output, int outputOffset, bool final ) {
			if ( _cipherMode == XtsMode ) { return ProcessXts( input, inputOffset, length, output, outputOffset, _sector, true, final ); }

			var counter = _cipherMode == CounterMode;
			//early processing if chipering with CTR.
			if ( counter && _paddingMode == PaddingMode.None ) { return ProcessCounter( input, inputOffset, length, output, outputOffset ); }

			//if we are using no padding, we don't want to try and process it, we just want to do the entire amount as will be most efficient.
			var status = 0; int remainder;
			// With no padding the remainder is taken against the segment size, so CFB with a
			// one-byte segment accepts any length.
			if ( _paddingMode == PaddingMode.None ) { remainder = length % _blockSize; } else { remainder = length % BlockLength; }

			if ( final ) {
				if ( remainder > 0 && _paddingMode == PaddingMode.None && !counter ) { throw new EngineException( 1002, "Length is not a multiple of InputBlockSize and Padding is set to None." ); }
				// Room for the rounded-up output: 20 bytes with remainder 4 need 20 + 16 - 4 = 32
				// bytes.
				if ( _paddingMode != PaddingMode.None && output.Length - outputOffset < length + _blockSize - remainder ) { throw new EngineException( 1005, "The output buffer is too small." ); }
			} else if ( remainder > 0 ) { throw new EngineException( 1005, "Length must be a multiple of InputBlockSize." ); }

			var processed = 0; var written = 0;
			//kept seperate from encrypted length checks on previous in case somone passes in weird values.
			var count = length - remainder; var source = input; var target = output;
			// BCrypt handles the whole count in one call, so this loop normally ends after a
			// single pass; written advances both offsets.
			while ( count > processed )
            {
				count = length - remainder - processed;
				if ( counter ) { written = ProcessCounter( input, inputOffset, count, output, outputOffset ); }
				else {
					// Offsets are handled with temporary arrays because the BCrypt calls take
					// arrays from index 0; results are copied back at outputOffset.
					if ( inputOffset > 0 ) { source = new byte[count]; Array.Copy( input, inputOffset, source, 0, source.Length ); }
					if ( outputOffset > 0 ) { target = new byte[count]; }
					// _iv is passed on each call so that chained modes continue from the state
					// left by the previous call.
					status = BCryptNative.Encrypt( _key, source, count, IntPtr.Zero, _iv, _ivLength, target, target.Length, out written, 0 );
					if ( status != 0 ) { throw new EngineException( 1005, "Encrypt Error: " + status.ToString() ); }
					if ( outputOffset > 0 ) { Array.Copy( target, 0, output, outputOffset, written ); }
				}
				processed += written; inputOffset += written; outputOffset += written;
			}

			//process any remaning bytes up to inputblocksize sized blocks.
			if ( final && _paddingMode != PaddingMode.None ) {
				// The last partial block is padded to 16 bytes and encrypted in place; with
				// remainder 0 the whole block is padding.
				source = new byte[BlockLength]; Array.Copy( input, inputOffset, source, 0, remainder );
				PaddingHelper.Pad( source, remainder, BlockLength - remainder, _paddingMode );
				if ( counter ) { written = ProcessCounter( source, 0, source.Length, source, 0 ); } else {
					status = BCryptNative.Encrypt( _key, source, source.Length, IntPtr.Zero, _iv, _ivLength, source, source.Length, out written, 0 );
					if ( status != 0 ) { throw new EngineException( 1005, "Encrypt Error: " + status.ToString() ); }
				}
				Array.Copy( source, 0, output, outputOffset, written ); processed += written;
			}

			return processed;
		}

		/// <summary>
		/// Requires a length in multiples of _blockSize and writes at outputOffset + processed. On
		/// a final padded call, the returned count becomes the unpadded length from
		/// PaddingHelper.Unpad.
		/// </summary>
		public int Decrypt( byte[] input, int inputOffset, int length, byte[] output, int outputOffset, bool final ) {
			if ( _cipherMode == XtsMode ) { return ProcessXts( input, inputOffset, length, output, outputOffset, _sector, false, final ); }
			if ( length == 0 ) { return 0; }

			var counter = _cipherMode == CounterMode;
			//early processing if chipering with CTR.
			if ( counter && _paddingMode == PaddingMode.None ) { return ProcessCounter( input, inputOffset, length, output, outputOffset ); }

			var status = 0;
			// A final call needs at least one segment of output room.
			if ( final && output.Length - outputOffset < _blockSize ) { throw new EngineException( 1005, "The output buffer is too small." ); }
			if ( length % _blockSize > 0 ) { throw new EngineException( 1005, "Length must be a multiple of InputBlockSize." ); }

			var processed = 0; var written = 0;
			var count = length; var source = input; var target = output;
			while ( count > processed )
            {
				count = length - processed;
				if ( counter ) { written = ProcessCounter( input, inputOffset, count, output, outputOffset + processed ); } else {
					if ( inputOffset > 0 ) { source = new byte[count]; Array.Copy( input, inputOffset, source, 0, source.Length ); }
					if ( outputOffset > 0 ) { target = new byte[count]; }

					status = BCryptNative.Decrypt( _key, source, count, IntPtr.Zero, _iv, _ivLength, target, target.Length, out written, 0 );
					if ( status != 0 ) { throw new EngineException( 1005, "Decrypt Error: " + status.ToString() ); }
					if ( outputOffset > 0 ) { Array.Copy( target, 0, output, outputOffset + processed, written ); }
				}
				processed += written; inputOffset += written;
			}

			if ( final && _paddingMode != PaddingMode.None ) {
				// Unpad works over the bytes produced in this call only, so the padded last block
				// must arrive in the final call.
				target = PaddingHelper.Unpad( output, outputOffset, processed, _paddingMode );
				Array.Copy( target, 0, output, outputOffset, target.Length ); processed = target.Length;
			}

			return processed;
		}

		/// <summary>
		/// XORs data with a keystream made by ECB-encrypting the counter in _iv, 16 bytes per
		/// counter value; encryption and decryption are the same operation. Example from position 0
		/// with 20 bytes: the first block uses all 16 bytes and increments the counter. The second
		/// block encrypts the new counter, uses 4 bytes and leaves _counterPosition at 4, so the
		/// next call starts at keystream byte 4.
		/// </summary>
		private int ProcessCounter( byte[] input, int inputOffset, int length, byte[] output, int outputOffset ) {
			var total = 0;
			while ( length > 0 ) {
				int start, count, end; //setup loop variables.
				if ( _counterPosition == 0 ) { var written = 0;
					Array.Copy(_iv,0,_keyStream,0,BlockLength);
					var status = BCryptNative.Encrypt(_key,_keyStream,BlockLength,IntPtr.Zero,null,0,_keyStream,BlockLength,out written,0);
					if ( status != 0 ) { throw new EngineException( 1005, "ProcessCTR Error: " + status.ToString() ); }
				}

				start = _counterPosition;
				count = BlockLength-start;
				// When the request ends inside the block, only the position moves. Reaching the
				// block end exactly increments the counter and resets the position, so the next
				// byte triggers a new encryption.
				if ( count > length ) { count = length; _counterPosition += count; } else {
					IncrementCounter( _iv, 1 ); //increment by 1.
					_counterPosition = 0;
				}

				for ( end = start + count; start<end; start++ ) {
					output[outputOffset++] = ( byte )( _keyStream[start] ^ input[inputOffset++] );
				}

				length -= count; total += count;
			}

			return total;
		}

		/// <summary>
		/// Adds amount to the counter as a big-endian number, wrapping to zero past all-0xFF.
		/// </summary>
		private void IncrementCounter( byte[] counter, int amount ) {
			if ( amount == 1 ) {
				for ( var index = counter.Length-1; index>=0; index-- ) {
					// Example: ...00 FF FF becomes ...01 00 00; trailing 0xFF bytes carry into the
					// byte to their left.
					if ( ( counter[index] & 0xFF )==0xFF ) { counter[index]=0; }
					else { counter[index]=( byte )( counter[index]+1 ); return; }
				}
			} else {
				// Adds one byte of amount at a time from the right and folds any carry back into
				// amount: adding 0x0102 to ...00 FF FF gives ...01 01 01.
				for ( int index=counter.Length-1;index>=0;index-- ) {
					int add = amount&0xFF;
					amount >>= 8;
					int current = counter[index];
					if ( current+add>0xFF ) { counter[index]=( byte )( ( current+add )&0xFF ); ++amount; }
					else { counter[index]+=( byte )add; if ( amount==0 ) { break; } }
				}
			}
		}

		public void SetStreamPosition( long sector ) { _sector=sector; } //set counter.
		/// <summary>
		/// The manual path reads _dataUnitLength on each call, so only the native path needs the
		/// key property updated.
		/// </summary>
		public void SetMessageBlockLength( int length ) { //set length.
			_dataUnitLength=length;
			if ( UseNativeXts() ) {
				byte[] value = BitConverter.GetBytes( length );
				if ( BCryptNative.SetKeyProperty(_key,BCryptNative.MessageBlockLengthProperty,
					value,value.Length,0)!=0 ) { throw new EngineException( 1005,"Failed to set MessageBlockLength property." ); }
			}
		}

		/// <summary>
		/// Reimports from the saved key so that the handles match the chosen path; this needs an
		/// earlier ImportKeyMaterial to have stored _originalKey and _dataUnitLength.
		/// </summary>
		public void SetXtsOverride( bool native ) { _xtsMode=native ? 1 : 2; ImportKeyMaterial( _originalKey,_dataUnitLength ); } //switch xts implementation.

		/// <summary>
		/// Native unless XtsSupported is false or SetXtsOverride chose manual (2).
		/// </summary>
		bool UseNativeXts() { return XtsSupported && !( _xtsMode==2 ); }

		/// <summary>
		/// Requires at least one 16-byte block. Input is copied when only part of the array is
		/// used, and output goes to a temporary array when outputOffset is nonzero. Afterwards
		/// _sector advances by whole data units: with a 512-byte unit, 1024 bytes add 2 and 600
		/// bytes add 1.
		/// </summary>
		public int ProcessXts( byte[] input,int inputOffset,int length,byte[] output,int outputOffset,long sector,bool encrypt,bool final ) {
			if ( length==0 ) { return 0; }
			if ( length<BlockLength ) { throw new EngineException( 1005,"Invalid Input." ); }

			var written = 0;
			var source = input; var target = output;
			if ( inputOffset > 0 || length != input.Length ) { //redimension if we can't just use entire array (offset specified).
				source = new byte[length]; Array.Copy( input, inputOffset, source, 0, source.Length );
			} //outbuffer can't be the same buffer as input, preallocate if needed.
			if ( outputOffset > 0 ) { target = new byte[length]; }

			if ( UseNativeXts() ) { ProcessNativeXts( source, target, sector, encrypt, out written ); } else { ProcessManualXts( source, target, sector, encrypt, final, out written ); }

			if ( outputOffset > 0 ) { Array.Copy( target, 0, output, outputOffset, length ); } //copy back into original buffer.
			_sector+=written/_dataUnitLength; return written;
		}

		/// <summary>
		/// Processes one buffer in place at an explicit sector as a final call; unlike ProcessXts,
		/// it leaves _sector unchanged.
		/// </summary>
		public void EncryptXtsSector( byte[] data, long sector ) {
			var written = 0;

			if ( UseNativeXts() ) { ProcessNativeXts( data, data, sector, true, out written ); return; }
			ProcessManualXts( data, data, sector, true, true, out written );
		}

		public void DecryptXtsSector( byte[] data, long sector ) {
			var written = 0;

			if ( UseNativeXts() ) { ProcessNativeXts( data, data, sector, false, out written ); return; }
			ProcessManualXts( data, data, sector, false, true, out written );
		}

		/// <summary>
		/// The tweak is the sector's 8 bytes in BitConverter's machine byte order. input.Length
		/// serves as both the input size and the output capacity, so output must be at least as
		/// long as input.
		/// </summary>
		void ProcessNativeXts( byte[] input, byte[] output, long sector, bool encrypt, out int written ) {
			byte[] tweak = BitConverter.GetBytes( sector );
			int status; if ( encrypt ) { status = BCryptNative.Encrypt( _key, input, input.Length, IntPtr.Zero, tweak, tweak.Length, output, input.Length, out written, 0 ); } else { status = BCryptNative.Decrypt( _key, input, input.Length, IntPtr.Zero, tweak, tweak.Length, output, input.Length, out written, 0 ); }
			if ( status != 0 ) { throw new EngineException( 1005, "Encrypt Error: "+status.ToString() ); }
		}

		/// <summary>
		/// Builds XTS from ECB: one tweak per data unit, multiplied for each following block, XORed
		/// before and after one bulk ECB call. A trailing partial block uses ciphertext stealing
		/// over the last full block, so 40 bytes run as one bulk block plus a stolen pair, and
		/// written totals 16 + 16 + 8 = 40.
		/// </summary>
		void ProcessManualXts( byte[] input, byte[] output, long sector, bool encrypt, bool final, out int written ) {
			long unit = sector; var status = 0; var total = 0;
			var blocks = input.Length/BlockLength; var remainder = input.Length%BlockLength;
			if ( remainder>0&&!final ) { throw new EngineException( 1005,"Length is not a multiple of InputBlockSize." ); }

			var fullBlocks = remainder==0 ? blocks : blocks-1;

			// tweaks holds one 16-byte slot per block, rounded up: 40 bytes give 3 slots, the last
			// one for the partial block.
			var tweak = new byte[BlockLength]; var tweaks = new byte[( input.Length+BlockLength-1 )/BlockLength*BlockLength];
			var index = 0;
			// The index==0 test forces one tweak to be computed even when the input has no full
			// block.
			for ( ; index<blocks || index==0; index++ ) {
				// A new data unit starts every _dataUnitLength / 16 blocks (32 for 512 bytes). The
				// unit number goes into the first 8 bytes of a zeroed block, which is encrypted
				// with the tweak key, and then unit is incremented.
				if ( index%( _dataUnitLength/BlockLength )==0 ) {
					Array.Clear( tweak, 0, BlockLength );
					BufferHelper.WriteInteger( unit++, tweak, 0, 8 );
					status = BCryptNative.Encrypt( _tweakKey,tweak,tweak.Length,IntPtr.Zero,null,0,tweak,tweak.Length,out written,0 );
					if ( status != 0 ) { throw new EngineException( 1005,"Encrypt Error: "+status.ToString() ); }
				}

				Array.Copy( tweak, 0, tweaks, index*BlockLength, BlockLength );
				MultiplyTweak( tweak );
			}

			// By now tweak has been multiplied once more, giving the slot after the last full
			// block.
			if ( remainder>0 ) { Array.Copy( tweak, 0, tweaks, index*BlockLength, BlockLength ); }

			for ( index = 0; index<fullBlocks; index++ ) { var position = index*BlockLength; XorBlock( input,position,tweaks,position,output,position ); }

			// One ECB call processes, in place in output, all full blocks except the one held back
			// for stealing.
			if ( encrypt ) { status = BCryptNative.Encrypt( _key,output,fullBlocks*BlockLength,IntPtr.Zero,null,0,output,fullBlocks*BlockLength,out written,0 ); } else { status = BCryptNative.Decrypt( _key,output,fullBlocks*BlockLength,IntPtr.Zero,null,0,output,fullBlocks*BlockLength,out written,0 ); }
			if ( status != 0 ) { throw new EngineException( 1005,"Encrypt Error: "+status.ToString() ); }
			total+=written;

			for ( index = 0; index<fullBlocks; index++ ) {
				var position = index*BlockLength; XorBlock( output,position,tweaks,position,output,position );
			}

			if ( remainder != 0 ) {
				var firstTweak = new byte[BlockLength];
				byte[] secondTweak;
				// Decryption uses the two tweaks in swapped order relative to encryption.
				if ( encrypt ) { Array.Copy( tweaks,fullBlocks*BlockLength,firstTweak,0,BlockLength ); Array.Copy( tweaks,( fullBlocks+1 )*BlockLength,secondTweak=new byte[BlockLength],0,BlockLength ); } else { Array.Copy( tweaks,( fullBlocks+1 )*BlockLength,firstTweak,0,BlockLength ); Array.Copy( tweaks,fullBlocks*BlockLength,secondTweak=new byte[BlockLength],0,BlockLength ); }

				var block = new byte[BlockLength];
				// The last full block is processed with firstTweak and placed at fullBlocks * 16.
				XorBlock( input,fullBlocks*BlockLength,firstTweak,0,output,fullBlocks*BlockLength );
				Array.Copy( output,fullBlocks*BlockLength,block,0,BlockLength );
				if ( encrypt ) { status = BCryptNative.Encrypt( _key,block,BlockLength,IntPtr.Zero,null,0,block,block.Length,out written,0 ); } else { status = BCryptNative.Decrypt( _key,block,BlockLength,IntPtr.Zero,null,0,block,block.Length,out written,0 ); }
				if ( status != 0 ) { throw new EngineException( 1005,"Encrypt Error: "+status.ToString() ); }
				total+=written;

				XorBlock( block,0,firstTweak,0,output,fullBlocks*BlockLength );
				var last = block;
				// The first remainder bytes of that block move to the tail of output, and the tail
				// input bytes take their place in last.
				for ( index = 0; index<remainder; index++ ) { last[index]=input[index+( fullBlocks+1 )*BlockLength]; output[index+( fullBlocks+1 )*BlockLength]=output[index+fullBlocks*BlockLength]; }
				// The rest of last is filled from the processed block to make 16 bytes.
				for ( index = remainder; index<BlockLength; index++ ) { last[index]=output[index+fullBlocks*BlockLength]; }

				XorBlock( last,0,secondTweak,0,last,0 );
				if ( encrypt ) { status = BCryptNative.Encrypt( _key,last,BlockLength,IntPtr.Zero,null,0,last,BlockLength,out written,0 ); } else { status = BCryptNative.Decrypt( _key,last,BlockLength,IntPtr.Zero,null,0,last,BlockLength,out written,0 ); }
				if ( status != 0 ) { throw new EngineException( 1005,"Encrypt Error: "+status.ToString() ); }
				total+=remainder;

				// The combined block, processed with secondTweak, overwrites the full-block slot.
				XorBlock( last,0,secondTweak,0,output,fullBlocks*BlockLength );
			}

			written = total;
		}

		/// <summary>
		/// XORs exactly 16 bytes, so every offset must have 16 bytes available. result may be one
		/// of the inputs, since each byte is read before it is written.
		/// </summary>
		static void XorBlock( byte[] first,int firstOffset,byte[] second,int secondOffset,byte[] result,int resultOffset ) {
			result[resultOffset]=( byte )( first[firstOffset]^second[secondOffset] );
			result[1+resultOffset]=( byte )( first[1+firstOffset]^second[1+secondOffset] );
			result[2+resultOffset]=( byte )( first[2+firstOffset]^second[2+secondOffset] );
			result[3+resultOffset]=( byte )( first[3+firstOffset]^second[3+secondOffset] );
			result[4+resultOffset]=( byte )( first[4+firstOffset]^second[4+secondOffset] );
			result[5+resultOffset]=( byte )( first[5+firstOffset]^second[5+secondOffset] );
			result[6+resultOffset]=( byte )( first[6+firstOffset]^second[6+secondOffset] );
			result[7+resultOffset]=( byte )( first[7+firstOffset]^second[7+secondOffset] );
			result[8+resultOffset]=( byte )( first[8+firstOffset]^second[8+secondOffset] );
			result[9+resultOffset]=( byte )( first[9+firstOffset]^second[9+secondOffset] );
			result[10+resultOffset]=( byte )( first[10+firstOffset]^second[10+secondOffset] );
			result[11+resultOffset]=( byte )( first[11+firstOffset]^second[11+secondOffset] );
			result[12+resultOffset]=( byte )( first[12+firstOffset]^second[12+secondOffset] );
			result[13+resultOffset]=( byte )( first[13+firstOffset]^second[13+secondOffset] );
			result[14+resultOffset]=( byte )( first[14+firstOffset]^second[14+secondOffset] );
			result[15+resultOffset]=( byte )( first[15+firstOffset]^second[15+secondOffset] );
		}

		/// <summary>
		/// Updates the tweak in place to the value used for the next block.
		/// </summary>
		void MultiplyTweak( byte[] tweak ) { SystemCrypto.Mul2( tweak ); }
		#endregion

		/// <summary>
		/// Explicit release; suppressing finalization keeps the finalizer from calling Release
		/// again.
		/// </summary>
		public void ReleaseResources() {
			Release(true);
			GC.SuppressFinalize(this);
		}
	}

	#region "triple des algorithm."
	/// <summary>
	/// Triple DES defaults: 16- or 24-byte keys, 8-byte blocks, CBC, no padding; transforms come
	/// from CipherTransform.
	/// </summary>
	class TripleDesAlgorithm:SymmetricAlgorithmBase {
		public TripleDesAlgorithm() { LegalKeySizesValue=new KeySizes[]{ new KeySizes(128,192,64) };
			LegalBlockSizesValue=new KeySizes[] { new KeySizes( 64, 64, 0 ) };
			KeySizeValue = 192;
			BlockSizeValue = 64;
			FeedbackSizeValue=64;
			ModeValue=CipherMode.CBC;
			PaddingValue=PaddingMode.None;
		}

		/// <summary>
		/// The third argument is the decrypt flag: false for encryptors and true for decryptors.
		/// </summary>
		public override ICryptoTransform CreateEncryptor( byte[] key,byte[] iv ) { return new CipherTransform(key,iv,false,ModeValue,PaddingValue,FeedbackSize); }
		public override ICryptoTransform CreateDecryptor( byte[] key,byte[] iv ) { return new CipherTransform(key,iv,true,ModeValue,PaddingValue,FeedbackSize); }

		public override void SetKey( byte[] key ) {
			// A two-key 16-byte key K1K2 becomes K1K2K1, meaning bytes 0-15 followed by bytes 0-7
			// again.
			if ( key.Length==16 ) { //if it's 16 bytes, we need to expand it.
				var expanded = new byte[24];
				Array.Copy( key, 0, expanded, 0, 16 );
				Array.Copy( key, 0, expanded, 16, 8 );
				key = expanded;
			}

			base.SetKey( key );
		}
        /// <summary>
        /// BlockSizeValue / 8 gives 8 IV bytes; KeySizeValue / 8 gives 24 key bytes by default.
        /// </summary>
        public override void GenerateIV() { SetIV( RandomGenerator.GetBytes( BlockSizeValue/8 ) ); }
        public override void GenerateKey() { SetKey( RandomGenerator.GetBytes( KeySizeValue/8 ) ); }
    }

	/// <summary>
	/// Adapts _core to ICryptoTransform: TransformBlock makes non-final calls and
	/// TransformFinalBlock makes a final one, choosing Encrypt or Decrypt by the flag fixed at
	/// construction.
	/// </summary>
	class CipherTransform:ICryptoTransform,IDisposable {
		/// <summary>
		/// Fixed values, not taken from the core's block size.
		/// </summary>
		public int InputBlockSize { get { return 64; } }
		public int OutputBlockSize { get { return 64; } }
		public bool CanTransformMultipleBlocks { get { return true; } }
		public bool CanReuseTransform { get { return true; } }
		TransformCore _core = new TransformCore(); bool _decrypt;

		public CipherTransform( byte[] key,byte[] iv,bool decrypt,CipherMode mode,PaddingMode padding,int feedbackSize ) {
			_decrypt=decrypt;
			_core.Initialize( key,iv,decrypt,mode,padding,feedbackSize );
		}

		public int TransformBlock( byte[] inputBuffer,int inputOffset,int inputCount,byte[] outputBuffer,int outputOffset ) {
			if ( _decrypt ) { return _core.Decrypt( inputBuffer,inputOffset,inputCount,outputBuffer,outputOffset,false ); }
			return _core.Encrypt( inputBuffer,inputOffset,inputCount,outputBuffer,outputOffset,false );
		}

		public byte[] TransformFinalBlock( byte[] inputBuffer,int inputOffset,int inputCount ) {
			var written = 0;

			//cfb without padding must be processed in whole blocks.
			if ( _core.GetCipherMode()==CipherMode.CFB&&_core.GetPaddingMode()==PaddingMode.None ) {
				var blockSize = _core.GetBlockSize();

				//if length is not a multiple of blocksize, copy to a byte array that is, process it, then cut off the end.
				if ( inputCount%blockSize!=0 ) {
					// Example with an 8-byte segment and 13 bytes: a zero-filled 16-byte buffer is
					// processed, and the first 13 result bytes are returned.
					var padded = new byte[( inputCount/blockSize+1 )*blockSize];
					Array.Copy( inputBuffer,inputOffset,padded,0,inputCount );

					var processed = new byte[padded.Length];
					if ( _decrypt ) { written=_core.Decrypt( padded,0,padded.Length,processed,0,true ); }
					else { written=_core.Encrypt( padded,0,padded.Length,processed,0,true ); }

					var trimmed = new byte[inputCount];
					Array.Copy( processed,0,trimmed,0,inputCount );
					return trimmed;
				}
			}

			byte[] output;
			// Decryption output gets 8 extra bytes of room. The result is cut to the count the
			// core reports, which after unpadding can be smaller than inputCount.
			if ( _decrypt ) { output = new byte[inputCount+8]; written=_core.Decrypt( inputBuffer,inputOffset,inputCount,output,0,true ); }
			else { output = new byte[inputCount]; written=_core.Encrypt( inputBuffer,inputOffset,inputCount,output,0,true ); }

			var result = new byte[written];
			Array.Copy( output,0,result,0,written );

			return result;
		}

		/// <summary>
		/// Calls the core's ReleaseResources, then suppresses finalization for this object.
		/// </summary>
		public void Dispose() { _core.ReleaseResources(); GC.SuppressFinalize( this ); }
	}
	#endregion
}
