// Stand-in for the game: the Shrine of Halcyon's state once it is beaten.
namespace EntityStates.ShrineHalcyonite
{
    public class ShrineHalcyoniteFinished : EntityState
    {
    }
}
