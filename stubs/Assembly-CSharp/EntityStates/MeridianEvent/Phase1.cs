// Stand-in for the game: the first phase of the False Son fight on Prime Meridian, which starts the fight.
namespace EntityStates.MeridianEvent
{
    public class Phase1 : EntityState
    {
        public override void OnEnter() => base.OnEnter();
    }
}
