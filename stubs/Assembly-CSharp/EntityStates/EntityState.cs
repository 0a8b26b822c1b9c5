// Stand-in for the game: the base of every entity state.
namespace EntityStates
{
    public class EntityState
    {
        public virtual void OnEnter() { }
    }
}
