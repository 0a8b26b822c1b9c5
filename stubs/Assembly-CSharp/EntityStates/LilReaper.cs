// Stand-in for the game: the Soul Storm states of Acolyte's form.
namespace EntityStates.LilReaper.Weapon
{
    public class SoulStorm : EntityState
    {
        public static float projectileDamageCoefficient;
    }

    public class ReactivateSoulStorm : EntityState
    {
        public static float projectileDamageCoefficient;
    }
}
