/*
 * Gives names to a fixed set of integer codes, each constant equal to the number in its name, so
 * other code can use the names instead of bare numbers; the class has no state or methods.
 */
namespace FileTransfer
{
	internal class CodeTable
	{
		public const int Code143 = 143;
		public const int Code144 = 144;
		public const int Code221 = 221;
		public const int Code222 = 222;
		public const int Code270 = 270;
		public const int Code271 = 271;
		public const int Code272 = 272;
		public const int Code273 = 273;
		public const int Code274 = 274;
		public const int Code275 = 275;
		public const int Code276 = 276;
		public const int Code279 = 279;
		public const int Code280 = 280;
		/// <summary>
		/// Same value as Code280, so the two names compare equal and cannot both be case labels in
		/// one switch.
		/// </summary>
		public const int Code280Alias = 280;
		public const int Code281 = 281;
		public const int Code282 = 282;
		public const int Code283 = 283;
		/// <summary>
		/// Same value as Code283, so the same equality and switch-label limit applies as for
		/// Code280Alias.
		/// </summary>
		public const int Code283Alias = 283;
		public const int Code284 = 284;
		public const int Code285 = 285;
		public const int Code286 = 286;
		public const int Code287 = 287;
		public const int Code288 = 288;
		public const int Code289 = 289;
		public const int Code290 = 290;
		public const int Code291 = 291;
		public const int Code292 = 292;
		public const int Code293 = 293;
		public const int Code500 = 500;
	}
}
