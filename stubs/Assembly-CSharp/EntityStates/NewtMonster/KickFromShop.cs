// Stand-in for the game: the Newt's state that kicks the players out of the Bazaar, through the
// scene's KickOutOfShop object.
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.NewtMonster
{
    public class KickFromShop : EntityState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            var kickOut = SceneInfo.instance ? SceneInfo.instance.transform.Find("KickOutOfShop") : null;
            if (kickOut) kickOut.gameObject.SetActive(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate() => base.FixedUpdate();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExit() => base.OnExit();
    }
}
