// Stand-in for the game: the state in which Mithrix's item steal ends.
namespace EntityStates.BrotherMonster
{
    public class SpellChannelExitState : EntityState
    {
    }
}
