/*
 * Enumerates values current + x·step up to an upper bound, skipping those with a factor among a
 * table of small odd numbers, by sieving a window of x offsets at a time. The constructor builds
 * the small-number table once and then the first window. Next walks the window's unmarked slots.
 * When the window runs out, Next moves current past it and builds a new one. current, step and
 * sieveIndex are shared by Next and BuildSieve, so the sieve always describes offsets from the
 * present value of current.
 */
using System.Security.Cryptography;

namespace AeadCiphers
{
    /// <summary>
    /// The algorithm that supports the generation of prime numbers
    /// </summary>
    internal class CyclicGroupEnumerator 
    {
        private const int PrimeCount = 3511;
        private const int MaxSmallPrime = 32719;
        /// <summary>
        /// Caps each window at this many x offsets; BuildSieve uses the smaller of this and the
        /// number of offsets left before the upper bound.
        /// </summary>
        private const int MaxSieveSize = 32768;
        private Asn1Integer current, upperBound, step;
        private int sieveIndex;
        private int[] smallPrimes;
        private bool[] sieve;

        public CyclicGroupEnumerator(Asn1Integer start, Asn1Integer end, Asn1Integer stepValue)
        {
            smallPrimes = new int[PrimeCount];
            current = start;
            upperBound = end;
            step = stepValue;
            sieveIndex = 0;
            GenerateSmallPrimes();
            BuildSieve();
        }

        /// <summary>
        /// Trial-divides each odd candidate from 3 to MaxSmallPrime by table entries from index 1
        /// up to divisorLimit, which follows the count but never exceeds 54; entry 0 holds 1 and is
        /// never used as a divisor. E.g. 5 and 7 are stored, 9 is rejected by 3 and 11 is stored.
        /// </summary>
        private void GenerateSmallPrimes()
        {
            int divisorLimit = 1;
            int count = 0;
            int divisorIndex = 1;

            smallPrimes[count++] = 1;

            for (int candidate = 3; candidate <= MaxSmallPrime; candidate += 2)
            {
                divisorIndex = 1;
                for (; divisorIndex < divisorLimit; divisorIndex++)
                {
                    if (candidate % smallPrimes[divisorIndex] == 0)
                    {
                        break;
                    }
                }
                if (divisorIndex == divisorLimit)
                {
                    smallPrimes[count] = candidate;
                    divisorLimit = 54 < count ? 54 : count;
                    count++;
                }
            }
        }

        /// <summary>
        /// Scans from sieveIndex for the first unmarked slot x, returns current + x·step and leaves
        /// sieveIndex at x + 1. E.g. with current 100, step 2, slots 0–2 marked and slot 3 clear,
        /// it returns 106 and the next call starts at slot 4.
        /// </summary>
        public Asn1Integer Next()
        {
            /* Find the value x < step, where gcd(current + x * step, predivisor) = 1 */
            int index;
            for (index = sieveIndex; index < sieve.Length; index++)
            {
                if (!sieve[index])
                {
                    sieveIndex = index;
                    break;
                }
            }
            sieveIndex = index;
            // Once the window is used up, current moves past all its slots. The method returns
            // null if the new start lies beyond the upper bound; otherwise it builds a fresh sieve
            // and searches again.
            if (sieveIndex == sieve.Length)
            {
                current = current.Add(step.Multiply(Asn1Integer.ValueOf(sieve.Length)));

                if (current.CompareTo(upperBound) > 0)
                {
                    return null;
                }

                /* Regenerate the sieve */
                sieveIndex = 0;
                BuildSieve();

                /* Try again */
                return Next();
            }
            sieveIndex++;

            return current.Add(step.Multiply(Asn1Integer.ValueOf(sieveIndex - 1)));

        }

        private void BuildSieve()
        {
            if (step.Equals(Asn1Integer.Zero))
            {
                throw new CryptographicException("m_Step should not be ZERO.");
            }

            // Window size is the number of x with current + x·step ≤ upperBound; e.g. current 100,
            // upper 200 and step 2 give 51 slots.
            int sieveSize = upperBound.Subtract(current).Divide(step).Add(Asn1Integer.One).IntValue();
            sieveSize = sieveSize < MaxSieveSize ? sieveSize : MaxSieveSize;
            sieve = new bool[sieveSize];

            Asn1Integer stepInverse;

            /* Fill the table of multiples of divisors */
            for (int index = 0; index < PrimeCount; index++)
            {
                // The inverse of step modulo each table entry lets MarkMultiples solve directly
                // for the first offset that entry divides.
                stepInverse = step.ModInverse(Asn1Integer.ValueOf(smallPrimes[index]));
                MarkMultiples(sieve, smallPrimes[index], current, step, stepInverse.IntValue());
            }
        }

        private void MarkMultiples(bool[] marks, int divisor, Asn1Integer start, Asn1Integer stepValue, int inverse)
        {
            // Solves current + x·step ≡ 0 (mod divisor) for the least x, and only when the inverse
            // is positive. E.g. divisor 3, current 100 (remainder 1), step 2 (inverse 2): (3 −
            // 1)·2 % 3 = 1, and 102 is divisible by 3. If current is below 2^32 and that first hit
            // equals the divisor itself, the hit is skipped.
            if (inverse > 0)
            {
                /* Now mark every divisor`th element starting from this point */
                Asn1Integer remainder = start.Mod(Asn1Integer.ValueOf(divisor));

                /* Find x such that current + x * step = 0 (mod predivisor) */
                int position = (divisor - remainder.IntValue()) * inverse % divisor;

                /* Perform optimization only for values < 2^31 */
                if ((start.BitLength() + 31) / 32 <= 1 && start.Add(stepValue.Multiply(Asn1Integer.ValueOf(position))).IntValue() == divisor)
                {
                    /* Do not strike out the divisor itself */
                    position += divisor;
                }

                // Every divisor-th slot after the first hit is also a multiple, because
                // step·divisor adds a multiple of divisor.
                for (; position < sieve.Length; position += divisor)
                {
                    marks[position] = true;
                }
            }
        }
    }
}
