/*
 * Implements the SHA-512 digest as a HashAlgorithm, a Keccak sponge hash family on top of
 * SpongeHashAlgorithm, and an enumerator that sieves an arithmetic progression for prime
 * candidates. Sha512Hash takes bytes through HashCore into a 128-byte buffer and compresses each
 * full block into eight chaining words. HashFinal then pads once and emits those words big-endian.
 * KeccakBase squeezes output from the sponge lanes after padding its pending input, and its
 * subclasses only change the sizes. PrimeCandidateEnumerator builds a table of small divisors
 * once, then hands out unmarked values window by window until it passes the upper bound.
 */
using System;
using System.Security.Cryptography;

namespace FileTransfer
{
	/// <summary>
	/// The Sha512Hash class implements the SHA-512 hash algorithm.
	/// </summary>
	internal class Sha512Hash : HashAlgorithm
	{
		/// <summary>
		/// Count of bytes held in buffer. It always returns to 0 when ProcessBlock runs at 128.
		/// </summary>
		private int bufferOffset;
		private const int BlockBytes = 128;
		/// <summary>
		/// The high and low words together hold a 128-bit message length in bits. The low word
		/// carries into the high word when it wraps.
		/// </summary>
		private ulong bitCountHigh;
		private ulong bitCountLow;
		/// <summary>
		/// Once HashFinal has padded, later HashFinal calls re-read hashState without padding a
		/// second time.
		/// </summary>
		private bool finalized;
		/// <summary>
		/// Set when the 128-bit bit count wraps to zero. HashCore then stops taking input.
		/// </summary>
		private bool lengthOverflow;
		
		protected ulong[] hashState=new ulong[8];
		private byte[] buffer = new byte[128];
		public Sha512Hash()
		{
			HashSizeValue = 512;
			Initialize();
		}
		
		/// <summary>
		/// Copies element by element into the target's own arrays, so the target can keep hashing
		/// independently of this instance.
		/// </summary>
		protected void CopyStateTo(Sha512Hash target)
		{
			for (int i = 0; i < hashState.Length; i++)
				target.hashState[i] = hashState[i];
			target.bufferOffset = bufferOffset;
			for (int i = 0; i < buffer.Length; i++)
				target.buffer[i] = buffer[i];
			target.bitCountHigh = bitCountHigh;
			target.bitCountLow = bitCountLow;
			target.finalized = finalized;
			target.lengthOverflow = lengthOverflow;
		}
		
		/// <summary>
		/// The new instance's constructor runs Initialize first, and CopyStateTo then overwrites
		/// that state so the copy resumes mid-message.
		/// </summary>
		public virtual object Clone()
		{
			Sha512Hash copy = new Sha512Hash();
			CopyStateTo(copy);
			return copy;
		}
		
		/// <summary>
		/// The old buffer bytes are not cleared here. With bufferOffset at 0, HashCore or
		/// AppendPadding overwrites every byte before ProcessBlock reads it.
		/// </summary>
		public override void Initialize()
		{
			bitCountLow = 0;
			bitCountHigh = 0;
			bufferOffset = 0;
			hashState[0] = 0x6A09E667F3BCC908;
			hashState[1] = 0xBB67AE8584CAA73B;
			hashState[2] = 0x3C6EF372FE94F82B;
			hashState[3] = 0xA54FF53A5F1D36F1;
			hashState[4] = 0x510E527FADE682D1;
			hashState[5] = 0x9B05688C2B3E6C1F;
			hashState[6] = 0x1F83D9ABFB41BD6B;
			hashState[7] = 0x5BE0CD19137E2179;
			finalized = false;
			lengthOverflow = false;
		}
		
		/// <summary>
		/// ProcessBlock only passes counts from 1 to 63.
		/// </summary>
		private ulong RotateRight(ulong value, int count)
		{
			return (value >> count) | (value << (64 - count));
		}
		
		/// <summary>
		/// After padding, the buffer and counters are zeroed. Byte i of the digest comes from word
		/// i&gt;&gt;3, shifted by (7 - (i&amp;7))*8. For example, i = 9 reads word 1 shifted by 48,
		/// its second-highest byte.
		/// </summary>
		protected override byte[] HashFinal()
		{
			if (!finalized)
			{
				AppendPadding();
				for (int i = 0; i < buffer.Length; i++)
					buffer[i] = 0;
				bitCountLow = 0;
				bitCountHigh = 0;
				finalized = true;
			}
			HashValue = new byte[HashSizeValue / 8];
			for (int i = 0; i < HashValue.Length; i++)
				HashValue[i] = (byte) (hashState[i >> 3] >> ((7 - (i & 7)) * 8));
			return HashValue;
		}
		
		/// <summary>
		/// Consumes one byte at a time and adds 8 to the bit count per byte. A block is compressed
		/// as soon as it fills, so the buffer never holds 128 bytes after this returns.
		/// </summary>
		protected override void HashCore(byte[] data, int offset, int count)
		{
			if (data is null)
				throw new ArgumentNullException("data");
			while (count-- > 0 && !lengthOverflow)
			{
				buffer[bufferOffset++] = data[offset++];
				bitCountLow += 8;
				if (bitCountLow == 0)
				{
					bitCountHigh++;
					if (bitCountHigh == 0)
					{
						lengthOverflow = true;
					}
				}
				if (bufferOffset == BlockBytes)
				{
					ProcessBlock();
				}
			}
		}
		
		/// <summary>
		/// Compresses the 128 buffered bytes into hashState and empties the buffer.
		/// </summary>
		private void ProcessBlock()
		{
			ulong[] w = new ulong[80];
			ulong a, b, c, d, e, f, g, h, sigma0, sigma1, choose, majority, temp1, temp2;
			for (int i = 0; i < 16; i++)
			{
				// Loads word i big-endian from bytes i*8 to i*8+7.
				w[i] = ((ulong) buffer[i * 8]) << 56 & 0xff00000000000000;
				w[i] |= ((ulong) buffer[(i * 8) + 1]) << 48 & 0xff000000000000;
				w[i] |= ((ulong) buffer[(i * 8) + 2]) << 40 & 0xff0000000000;
				w[i] |= ((ulong) buffer[(i * 8) + 3]) << 32 & 0xff00000000;
				// For these shifts the byte is promoted to int first. A byte of 0x80 shifted by 24
				// gives a negative int, which becomes 0xFFFFFFFF80000000 as a ulong, and the mask
				// cuts that back to 0x80000000.
				w[i] |= ((ulong) (buffer[(i * 8) + 4] << 24)) & 0xff000000;
				w[i] |= ((ulong) (buffer[(i * 8) + 5] << 16)) & 0xff0000;
				w[i] |= ((ulong) (buffer[(i * 8) + 6] << 8)) & 0xff00;
				w[i] |= ((ulong) buffer[(i * 8) + 7]) & 0xff;
			}
			// Expands the 16 loaded words to the 80-word message schedule.
			for (int t = 16; t < 80; t++)
			{
				sigma0 = RotateRight(w[t - 15], 1) ^ RotateRight(w[t - 15], 8) ^ (w[t - 15] >> 7);
				sigma1 = RotateRight(w[t - 2], 19) ^ RotateRight(w[t - 2], 61) ^ (w[t - 2] >> 6);
				w[t] = w[t - 16] + sigma0 + w[t - 7] + sigma1;
			}
			a = hashState[0];
			b = hashState[1];
			c = hashState[2];
			d = hashState[3];
			e = hashState[4];
			f = hashState[5];
			g = hashState[6];
			h = hashState[7];
			for (int round = 0; round < 80; round++)
			{
				sigma0 = RotateRight(a, 28) ^ RotateRight(a, 34) ^ RotateRight(a, 39);
				majority = (a & b) ^ (a & c) ^ (b & c);
				temp2 = sigma0 + majority;
				sigma1 = RotateRight(e, 14) ^ RotateRight(e, 18) ^ RotateRight(e, 41);
				choose = (e & f) ^ (~e & g);
				temp1 = h + sigma1 + choose + RoundConstants[round] + w[round];
				h = g;
				g = f;
				f = e;
				e = d + temp1;
				d = c;
				c = b;
				b = a;
				a = temp1 + temp2;
			}
			// Feed-forward addition, which wraps modulo 2^64.
			hashState[0] += a;
			hashState[1] += b;
			hashState[2] += c;
			hashState[3] += d;
			hashState[4] += e;
			hashState[5] += f;
			hashState[6] += g;
			hashState[7] += h;
			bufferOffset = 0;
		}
		
		/// <summary>
		/// Writes the 0x80 marker, zeros up to byte 112, and the 16-byte bit length at bytes 112 to
		/// 127. With 100 bytes buffered, one block is processed. With 115 bytes, the marker and
		/// zeros fill block one, and a second block carries zeros 0 to 111 plus the length.
		/// </summary>
		private void AppendPadding()
		{
			if (bufferOffset > 111)
			{
				buffer[bufferOffset++] = 0x80;
				while (bufferOffset < 128)
					buffer[bufferOffset++] = 0x00;
				ProcessBlock();
				while (bufferOffset < 112)
					buffer[bufferOffset++] = 0x00;
			}
			else
			{
				buffer[bufferOffset++] = 0x80;
				while (bufferOffset < 112)
					buffer[bufferOffset++] = 0x00;
			}
			// The length is written big-endian, high word first.
			buffer[112] = (byte) (bitCountHigh >> 56);
			buffer[113] = (byte) (bitCountHigh >> 48);
			buffer[114] = (byte) (bitCountHigh >> 40);
			buffer[115] = (byte) (bitCountHigh >> 32);
			buffer[116] = (byte) (bitCountHigh >> 24);
			buffer[117] = (byte) (bitCountHigh >> 16);
			buffer[118] = (byte) (bitCountHigh >> 8);
			buffer[119] = (byte) bitCountHigh;
			buffer[120] = (byte) (bitCountLow >> 56);
			buffer[121] = (byte) (bitCountLow >> 48);
			buffer[122] = (byte) (bitCountLow >> 40);
			buffer[123] = (byte) (bitCountLow >> 32);
			buffer[124] = (byte) (bitCountLow >> 24);
			buffer[125] = (byte) (bitCountLow >> 16);
			buffer[126] = (byte) (bitCountLow >> 8);
			buffer[127] = (byte) bitCountLow;
			ProcessBlock();
		}
		
		/// <summary>
		/// One constant per round, indexed by round in ProcessBlock, so there must be exactly 80.
		/// </summary>
		public static ulong[] RoundConstants =
		{
				0x428a2f98d728ae22, 0x7137449123ef65cd, 
				0xb5c0fbcfec4d3b2f, 0xe9b5dba58189dbbc, 
				0x3956c25bf348b538, 0x59f111f1b605d019, 
				0x923f82a4af194f9b, 0xab1c5ed5da6d8118, 
				0xd807aa98a3030242, 0x12835b0145706fbe, 
				0x243185be4ee4b28c, 0x550c7dc3d5ffb4e2, 
				0x72be5d74f27b896f, 0x80deb1fe3b1696b1, 
				0x9bdc06a725c71235, 0xc19bf174cf692694, 
				0xe49b69c19ef14ad2, 0xefbe4786384f25e3, 
				0xfc19dc68b8cd5b5, 0x240ca1cc77ac9c65, 
				0x2de92c6f592b0275, 0x4a7484aa6ea6e483, 
				0x5cb0a9dcbd41fbd4, 0x76f988da831153b5, 
				0x983e5152ee66dfab, 0xa831c66d2db43210, 
				0xb00327c898fb213f, 0xbf597fc7beef0ee4, 
				0xc6e00bf33da88fc2, 0xd5a79147930aa725, 
				0x6ca6351e003826f, 0x142929670a0e6e70, 
				0x27b70a8546d22ffc, 0x2e1b21385c26c926, 
				0x4d2c6dfc5ac42aed, 0x53380d139d95b3df, 
				0x650a73548baf63de, 0x766a0abb3c77b2a8, 
				0x81c2c92e47edaee6, 0x92722c851482353b, 
				0xa2bfe8a14cf10364, 0xa81a664bbc423001, 
				0xc24b8b70d0f89791, 0xc76c51a30654be30, 
				0xd192e819d6ef5218, 0xd69906245565a910, 
				0xf40e35855771202a, 0x106aa07032bbd1b8, 
				0x19a4c116b8d2d0c8, 0x1e376c085141ab53, 
				0x2748774cdf8eeb99, 0x34b0bcb5e19b48a8, 
				0x391c0cb3c5c95a63, 0x4ed8aa4ae3418acb, 
				0x5b9cca4f7763e373, 0x682e6ff3d6b2b8a3, 
				0x748f82ee5defb2fc, 0x78a5636f43172f60, 
				0x84c87814a1f0ab72, 0x8cc702081a6439ec, 
				0x90befffa23631e28, 0xa4506cebde82bde9, 
				0xbef9a3f7b2c67915, 0xc67178f2e372532b, 
				0xca273eceea26619c, 0xd186b8c721c0c207, 
				0xeada7dd6cde0eb1e, 0xf57d4f7fee6ed178, 
				0x6f067aa72176fba, 0xa637dc5a2c898a6, 
				0x113f9804bef90dae, 0x1b710b35131c471b, 
				0x28db77f523047d84, 0x32caab7b40c72493, 
				0x3c9ebe0a15c9bebc, 0x431d67c49c100d4c, 
				0x4cc5d4becb3e42b6, 0x597f299cfc657e2a, 
				0x5fcb6fab3ad6faec, 0x6c44198c4a475817
		};
	}
	
	/// <summary>
	/// The Keccak256Hash class is a Keccak based hash with a 256-bit output.
	/// </summary>
	internal class Keccak256Hash : KeccakBase
	{
		/// <summary>
		/// With RateBytes 168, SqueezeOutput reads lanes whose index is below 21. The 32-byte
		/// output therefore fills from the first four lanes in one pass.
		/// </summary>
		public Keccak256Hash()
		{
			HashSizeValue = 256;
			RateBytes = 168;
			capacityBits = 128;
		}
	}
	
	/// <summary>
	/// The KeccakBase is the base class for the Keccak (SHA-3 family)
	/// hash algorithms.
	/// </summary>
	internal class KeccakBase : SpongeHashAlgorithm
	{
		protected int capacityBits = 256;
		
		/// <summary>
		/// These defaults give 64 output bytes and a 136-byte rate. Subclass constructors run after
		/// this and overwrite them.
		/// </summary>
		public KeccakBase()
		{
			HashSizeValue = 512;
			RateBytes = 136;
		}
		
		/// <summary>
		/// The size is in bits. SqueezeOutput returns hashSize/8 bytes, so any remainder bits are
		/// dropped.
		/// </summary>
		public void SetHashSize(int hashSize)
		{
			HashSizeValue = hashSize;
		}
		
		/// <summary>
		/// Pads the buffered input, then copies lanes from Lanes least significant byte first,
		/// taking only lanes whose index column + 5 * row is below RateBytes / 8. Example: with RateBytes =
		/// 136, that is 17 lanes, 136 bytes per pass, so a 64-byte output needs one pass. Later
		/// passes give AbsorbBlock a fresh zeroed block.
		/// </summary>
		protected override byte[] SqueezeOutput()
		{
			// The padded block length is a multiple of RateBytes. It holds the pending input plus
			// at least one padding byte.
			byte[] block = PadMessage(PendingInput, PendingLength);
			HashValue = new byte[HashSizeValue/8];
			int outputOffset = 0;
			while (outputOffset < HashSizeValue/8)
			{
				AbsorbBlock(block, RateBytes);
				for (int row = 0; row < 5; row++)
					for (int column = 0; column < 5; column++)
						if (column + 5 * row < RateBytes/8)
						{
							var lane = Lanes[column][row];
							// The inner loop stops mid-lane once the output is full.
							for (int i = 0; i < 8 && outputOffset < HashSizeValue/8; i++)
							{
								HashValue[outputOffset] = (byte) lane;
								outputOffset++;
								lane >>= 8;
							}
						}
				block = new byte[RateBytes];
			}
			return HashValue;
		}
		
		private byte[] PadMessage(byte[] data, int length)
		{
			// Always rounds up by at least one byte. With RateBytes = 136, length 0 gives 136 and
			// length 136 gives 272.
			byte[] padded = new byte[length + RateBytes - (length % RateBytes)];
			Array.Copy(data, 0, padded, 0, length);
			padded[length] = 0x1F;
			// XOR rather than assignment, so when the marker sits at byte RateBytes - 1 the two combine
			// into 0x9F.
			padded[RateBytes-1] ^= 0x80;
			return padded;
		}
	}
	
	/// <summary>
	/// The Keccak512Hash class is a Keccak based hash with a 512-bit output.
	/// </summary>
	internal class Keccak512Hash : KeccakBase
	{
		public Keccak512Hash()
		{
			HashSizeValue = 512;
			RateBytes = 136;
			capacityBits = 256;
		}
	}
	
	/// <summary>
	/// The PrimeCandidateEnumerator walks an arithmetic progression and returns
	/// the values that are not divisible by any of the small primes.
	/// </summary>
	internal class PrimeCandidateEnumerator
	{
		/// <summary>
		/// Size of smallPrimes. BuildSieve visits every slot, including the 1 stored at index 0.
		/// </summary>
		private const int SmallPrimeCount = 3511;
		private const int SmallPrimeLimit = 32719;
		private const int MaxSieveSize = 32768;
		
		/// <summary>
		/// The first value of the current sieve window. Slot k stands for current + k*step.
		/// </summary>
		private BigNumber current;
		private BigNumber upperBound;
		private BigNumber step;
		
		/// <summary>
		/// The next slot NextCandidate examines.
		/// </summary>
		private int sieveIndex;
		private int[] smallPrimes;
		/// <summary>
		/// A true slot was marked as a multiple of some table entry.
		/// </summary>
		private bool[] sieve;
		
		/// <summary>
		/// BuildSieve throws when stepValue is zero.
		/// </summary>
		public PrimeCandidateEnumerator(BigNumber start, BigNumber end, BigNumber stepValue)
		{
			smallPrimes = new int[SmallPrimeCount];
			current=start; upperBound=end; step=stepValue;
			sieveIndex=0;
			BuildSmallPrimes();
			BuildSieve();
		}
		
		/// <summary>
		/// Slot 0 holds 1. Each odd candidate from 3 to SmallPrimeLimit is trial-divided by the
		/// stored entries at indices 1 up to divisorCount - 1, which is capped so at most 53
		/// divisors are used. A candidate is kept when none of them divides it.
		/// </summary>
		private void BuildSmallPrimes()
		{
			int divisorCount = 1;
			int count = 0;
			int divisor = 0;
			smallPrimes[count++] = 1;
			for (int candidate = 3; candidate <= SmallPrimeLimit; candidate+=2)
			{
				divisor = 1;
				for (; divisor < divisorCount; divisor++)
				{
					if (candidate % smallPrimes[divisor] == 0)
						break;
				}
				if (divisor == divisorCount)
				{
					smallPrimes[count] = candidate;
					divisorCount = 54 < count ? 54 : count;
					count++;
				}
			}
		}
		
		/// <summary>
		/// Returns the next unmarked value, or null once a new window would start beyond
		/// upperBound. For example, with current 1001, step 2 and slot 3 first unmarked, it returns
		/// 1007.
		/// </summary>
		public BigNumber NextCandidate()
		{
			int i;
			for (i = sieveIndex; i < sieve.Length; i++)
			{
				if (!sieve[i])
				{
					sieveIndex = i;
					break;
				}
			}
			sieveIndex = i;
			if (sieveIndex == sieve.Length)
			{
				// The exhausted window is skipped as a whole: current advances by sieve.Length
				// steps.
				current=current.Add(step.Multiply(BigNumber.ValueOf(sieve.Length)));
				if (current.CompareTo(upperBound) > 0)
					return null;
                sieveIndex = 0;
				BuildSieve();
				return NextCandidate();
			}
			// Incremented before use, so sieveIndex - 1 is the slot just found.
			sieveIndex++;
			return current.Add(step.Multiply(BigNumber.ValueOf(sieveIndex - 1)));
		}
		
		private void BuildSieve()
		{
			if (step.Equals(BigNumber.Zero))
			{
				throw new System.Security.Cryptography.CryptographicException("m_Step should not be ZERO.");
			}
			// Counts the progression values left, capped at MaxSieveSize. With current 1001,
			// upperBound 1101 and step 2, that gives 100/2 + 1 = 51 slots.
			int size = upperBound.Subtract(current).Divide(step).Add(BigNumber.One).IntValue();
			size = size < MaxSieveSize ? size : MaxSieveSize;
			sieve = new bool[size];
			
			BigNumber inverse;
			for (int i = 0; i < SmallPrimeCount; i++)
			{
				inverse=step.ModInverse(BigNumber.ValueOf(smallPrimes[i]));
				MarkMultiples(sieve, smallPrimes[i], current, step, inverse.IntValue());
			}
		}
		
		/// <summary>
		/// Solves start + index*step ≡ 0 (mod prime) for the first index, then marks every prime-th
		/// slot. For example, with start 1001, step 2 and prime 3: remainder 2, inverse 2, and
		/// index (3-2)*2 % 3 = 2, which is 1005 = 3*335. Slots 2, 5, 8 and so on are marked. A
		/// non-positive inverse marks nothing.
		/// </summary>
		private void MarkMultiples(bool[] flags, int prime, BigNumber start, BigNumber stepValue, int inverse)
		{
			if (inverse > 0)
			{
				BigNumber remainder = start.Mod(BigNumber.ValueOf(prime));
				int index = ((prime - remainder.IntValue()) * inverse) % prime;
				// When start fits in one 32-bit word and the first hit is the prime itself, that
				// hit is skipped so the prime is not excluded. For example, with start 3, step 2
				// and prime 3, index 0 (value 3) becomes 3, and value 9 is marked instead.
				if ((start.BitLength() + 31)/32 <= 1 && start.Add(stepValue.Multiply(BigNumber.ValueOf(index))).IntValue() == prime)
					index += prime;
				while (index < sieve.Length)
				{
					flags[index] = true;
					index += prime;
				}
			}
		}
	}
}
