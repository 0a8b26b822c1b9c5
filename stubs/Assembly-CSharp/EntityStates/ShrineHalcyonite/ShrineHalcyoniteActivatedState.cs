// Stand-in for the game: the Shrine of Halcyon's state once a player activates it.
namespace EntityStates.ShrineHalcyonite
{
    public class ShrineHalcyoniteActivatedState : EntityState
    {
        public override void OnEnter() => base.OnEnter();
    }
}
