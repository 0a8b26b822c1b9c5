// Stand-in for the game: the first phase of the Echo of Providence fight.
namespace EntityStates.Missions.ProvidenceBossEncounter
{
    public class Phase1 : EntityState
    {
    }
}
