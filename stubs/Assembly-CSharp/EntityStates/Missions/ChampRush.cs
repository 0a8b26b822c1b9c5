// Stand-in for the game: the Anima Harvester fight's mission states (its second phase).
namespace EntityStates.Missions.ChampRush
{
    public class ReaperFightSecondPhase : EntityState
    {
    }
}
