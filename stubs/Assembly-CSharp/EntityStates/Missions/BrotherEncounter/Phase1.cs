// Stand-in for the game: the first phase of the Mithrix fight, which starts the fight.
namespace EntityStates.Missions.BrotherEncounter
{
    public class Phase1 : EntityState
    {
        public override void OnEnter() => base.OnEnter();
    }
}
