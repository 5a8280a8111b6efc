namespace AeadCiphers
{
	/// <summary>The names the async channel classes use for members of DateFormatter (ChunkInfo).</summary>
	partial class DateFormatter
	{
		public static DateFormatter Empty() { return Now(); }
		public DateFormatter Create(int seconds) { return Start(seconds); }
		public long Append(DateFormatter now) { return GetRemainingDelay(now); }
	}
}
