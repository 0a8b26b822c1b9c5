// Stand-in for the game: a connected player's user id.
namespace RoR2
{
    public struct NetworkUserId
    {
        public ulong value;

        public NetworkUserId(ulong value) => this.value = value;

        public override string ToString() => value.ToString();
    }
}
