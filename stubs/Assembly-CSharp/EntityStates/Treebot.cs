// Stand-in for the game: REX's states (DIRECTIVE: Harvest, DIRECTIVE: Inject, Bramble Volley).
namespace EntityStates.Treebot
{
    public class TreebotFireFruitSeed : EntityState
    {
        public float baseDuration;
        public float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = baseDuration;
        }
    }
}

namespace EntityStates.Treebot.Weapon
{
    public class FireSyringe : EntityState
    {
        public static float damageCoefficient;

        /// <summary>
        /// Fires nothing here, unlike the game's state, which shoots the syringes.
        /// </summary>
        public override void OnEnter() => base.OnEnter();
    }

    public class FirePlantSonicBoom : EntityState
    {
        public static float damageCoefficient;

        public override void OnEnter() => base.OnEnter();
    }
}
