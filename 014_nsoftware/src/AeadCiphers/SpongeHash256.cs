/*
 * Sponge hash with 256-bit output, 168-byte rate and securityBits 128.
 */
namespace AeadCiphers
{
    internal class SpongeHash256 : SpongeHashBase
    {
        public SpongeHash256()
        {
            this.HashSizeValue = 256;
            this.RateBytes = 168;
            this.securityBits = 128;
        }
    }
}
