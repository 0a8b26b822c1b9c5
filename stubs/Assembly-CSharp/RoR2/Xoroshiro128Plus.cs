// Stand-in for the game: its random number generator, handed on by the parts unused.
namespace RoR2
{
    public class Xoroshiro128Plus
    {
    }
}
