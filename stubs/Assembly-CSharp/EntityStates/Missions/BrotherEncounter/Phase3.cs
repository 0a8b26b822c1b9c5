// Stand-in for the game: the third phase of the Mithrix fight.
namespace EntityStates.Missions.BrotherEncounter
{
    public class Phase3 : EntityState
    {
    }
}
