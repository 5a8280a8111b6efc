using System.Numerics;

namespace AeadCiphers
{
	/// <summary>
	/// The Ed448-curve steps of the async half's 56-byte Schnorr signatures (EccAlgorithm), on the
	/// same affine points as the Ed448 code above: points are encoded in 56 bytes (the y
	/// coordinate; the x sign is not kept, so points compare by encoding), scalars are 14 words
	/// reduced modulo L.
	/// </summary>
	internal static partial class EdwardsMath2
	{
		/// <summary>The affine point of a computed one.</summary>
		public static void StorePoint(ref EdwardsPointState target, FieldNumber source)
		{
			if (target == null) target = new EdwardsPointState();
			target.Set(source);
		}

		/// <summary>The 56-byte encoding of a point.</summary>
		public static void EncodePoint56(byte[] output, EdwardsPointState point)
		{
			byte[] full = new byte[C448.Bytes];
			Encode(C448, point, full, 0);
			System.Array.Copy(full, 0, output, 0, 56);
		}

		/// <summary>Decodes a 56-byte point encoding.</summary>
		public static bool DecodePoint56(ref EdwardsPointState point, byte[] data)
		{
			byte[] full = new byte[C448.Bytes];
			System.Array.Copy(data, 0, full, 0, 56);
			if (point == null) point = new EdwardsPointState();
			return Decode(C448, full, point);
		}

		/// <summary>1 when two points have the same 56-byte encoding, else 0.</summary>
		public static int PointEncodingsEqual(EdwardsPointState a, EdwardsPointState b)
		{
			byte[] x = new byte[56], y = new byte[56];
			EncodePoint56(x, a);
			EncodePoint56(y, b);
			return System.Linq.Enumerable.SequenceEqual(x, y) ? 1 : 0;
		}

		/// <summary>Loads a decoded point for computing; 1 on success.</summary>
		public static int TryLoadPoint(ref FieldNumber target, EdwardsPointState point)
		{
			LoadPoint(ref target, point);
			return 1;
		}

		/// <summary>target = s * B - k * target, the Schnorr check of a response s and challenge k.</summary>
		public static void SchnorrCheck(FieldNumber target, uint[] k, int kBits, uint[] s, int sBits)
		{
			EdPoint sb = Multiply(C448, C448.B, Words(s));
			EdPoint kt = Multiply(C448, target, Words(k));
			target.Set(Add(C448, sb, Negate(C448, kt)));
		}

		/// <summary>Reduces a scalar modulo L.</summary>
		public static void ReduceScalar448(ref uint[] s, int length)
		{
			s = ToWords(Words(s) % C448.L, length);
		}

		/// <summary>
		/// The subtraction step of a scalar's final reduction: result = a mod L; the borrow
		/// returned is 0 as the value is already reduced.
		/// </summary>
		public static int FinalReduce448(ref uint[] result, uint[] a, int aLength, uint[] b, int bOffset, int bLength, int mode)
		{
			result = ToWords(Words(a) % C448.L, aLength);
			return 0;
		}

		/// <summary>Adds L back after a borrow.</summary>
		public static void AddOrderOnBorrow448(ref uint[] s, int length, uint carry)
		{
			if (carry != 0) s = ToWords((Words(s) + C448.L) % C448.L, length);
		}
	}
}
