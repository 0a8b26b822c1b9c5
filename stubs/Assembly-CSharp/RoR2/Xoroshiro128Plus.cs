// Stand-in for the game: its random number generator (xoroshiro128+, seeded through splitmix64).
namespace RoR2
{
    public class Xoroshiro128Plus
    {
        ulong state0, state1;

        public Xoroshiro128Plus(ulong seed)
        {
            state0 = SplitMix(ref seed);
            state1 = SplitMix(ref seed);
        }

        static ulong SplitMix(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        ulong Next()
        {
            ulong s0 = state0, s1 = state1, result = s0 + s1;
            s1 ^= s0;
            state0 = (s0 << 55 | s0 >> 9) ^ s1 ^ (s1 << 14);
            state1 = s1 << 36 | s1 >> 28;
            return result;
        }

        public ulong nextUlong => Next();

        // In [0, 1).
        public float nextNormalizedFloat => (Next() >> 40) * (1f / (1UL << 24));

        // In [minInclusive, maxExclusive).
        public int RangeInt(int minInclusive, int maxExclusive)
            => minInclusive + (int)(Next() % (ulong)(maxExclusive - minInclusive));

        // In [minInclusive, maxExclusive).
        public float RangeFloat(float minInclusive, float maxExclusive) => minInclusive + nextNormalizedFloat * (maxExclusive - minInclusive);
    }
}
