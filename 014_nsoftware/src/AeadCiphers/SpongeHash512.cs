/*
 * Sponge hash with 512-bit output, 136-byte rate and securityBits 256.
 */
namespace AeadCiphers
{
    internal class SpongeHash512 : SpongeHashBase
    {
        public SpongeHash512()
        {
            this.HashSizeValue = 512;
            this.RateBytes = 136;
            this.securityBits = 256;
        }
    }
}
