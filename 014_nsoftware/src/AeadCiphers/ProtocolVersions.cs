/*
 * Names the SFTP protocol version numbers 1 to 6 as integer constants for version comparisons.
 */
namespace AeadCiphers
{
	internal class ProtocolVersions
	{
		public const int Version6 = 6;
		public const int Version5 = 5;
		public const int Version4 = 4;
		public const int Version3 = 3;
		public const int Version2 = 2;
		public const int Version1 = 1;
	}
}
