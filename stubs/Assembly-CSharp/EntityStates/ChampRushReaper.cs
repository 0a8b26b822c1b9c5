// Stand-in for the game: the Anima Harvester's own states (the lightning storm's charge).
namespace EntityStates.ChampRushReaper
{
    public class BrambleStormCharge : EntityState
    {
    }
}
